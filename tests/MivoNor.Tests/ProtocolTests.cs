/*
 * Tests the client protocol. Each test subscribes to the Dispatcher events it covers, feeds Handle
 * lines of ||-separated commands, and compares the record that On builds, in firing order. Since
 * one line can chain several commands, the expected lists also fix how many fields each command
 * consumes and how its arguments are read. The Codec test checks a round trip and that FrontDesk's
 * private Encrypt gives identical text.
 */
using MivoNor.Client.Protocol;
using Xunit;

namespace MivoNor.Tests;

/// <summary>
/// Dispatcher's routing, a family of commands a test, and the Codec that every part speaks.
/// </summary>
public sealed class ProtocolTests
{
    /// <summary>
    /// xunit builds a new instance for each test, so every test starts with an empty dispatcher and
    /// an empty event list.
    /// </summary>
    private readonly Dispatcher _dispatcher = new();
    private readonly List<string> _events = [];

    /// <summary>
    /// A value is appended through its string form, so bools read True or False.
    /// </summary>
    private void On(string name, object? value = null) => _events.Add(value is null ? name : name + ":" + value);

    [Fact]
    public void Codec_round_trips_and_matches_the_FrontDesk_encoding()
    {
        // Non-ASCII letters check that the encoding survives text beyond ASCII.
        const string line = "STATUS||PC-1||Ünïcode user||3600||FALSE";
        Assert.Equal(line, Codec.Decrypt(Codec.Encrypt(line)));
        // A fixed expected output pins the encoding, so any change to it fails here.
        Assert.Equal("565", Codec.Encrypt("A"));
        // Fetched by reflection because FrontDesk's Encrypt is private and static; the two
        // programs must encode alike.
        var frontDeskEncrypt = Type.GetType("MivoNor.FrontDesk.FrontDeskForm, MivoNor.FrontDesk")!
            .GetMethod("Encrypt", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!;
        Assert.Equal(Codec.Encrypt(line), frontDeskEncrypt.Invoke(null, [line]));
    }

    [Fact]
    public void Time_commands_carry_their_seconds()
    {
        _dispatcher.SetTimeSeconds += n => On("set", n);
        _dispatcher.AllocateSeconds += n => On("allocate", n);
        _dispatcher.DeallocateSeconds += n => On("deallocate", n);
        _dispatcher.EndTimer += () => On("end");
        // Lowercase allocate still matches, and DEALLOCATE with x raises 0.
        _dispatcher.Handle("SETTIME||3600||allocate||60||DEALLOCATE||x||ENDTIMER");
        Assert.Equal(["set:3600", "allocate:60", "deallocate:0", "end"], _events);
    }

    [Fact]
    public void Pause_commands_and_permissions()
    {
        _dispatcher.Pause += () => On("pause");
        _dispatcher.Unpause += () => On("unpause");
        _dispatcher.AllowPause += v => On("allow", v);
        _dispatcher.NoUnpause += v => On("nounpause", v);
        // ALLOWPAUSE reads 0 as False and, with no field left at the end of the line, raises True.
        _dispatcher.Handle("PAUSE||UNPAUSE||ALLOWPAUSE||0||NOUNPAUSE||TRUE||ALLOWPAUSE");
        Assert.Equal(["pause", "unpause", "allow:False", "nounpause:True", "allow:True"], _events);
    }

    [Fact]
    public void Message_kin_all_raise_Message()
    {
        _dispatcher.Message += text => On("msg", text);
        // Each message keyword takes one text field and all of them raise the same event.
        _dispatcher.Handle("MESSAGE||a||WMESSAGE||b||IMESSAGE||c||CMESSAGE||d");
        Assert.Equal(["msg:a", "msg:b", "msg:c", "msg:d"], _events);
    }

    [Fact]
    public void ADDTIME_and_ADDQUOTA_modes()
    {
        _dispatcher.AddTime += n => On("add", n);
        _dispatcher.AddTimeFailed += r => On("failed", r);
        _dispatcher.QuotaAdd += n => On("quota", n);
        _dispatcher.Handle("ADDTIME||TRUE||30");
        _dispatcher.Handle("ADDTIME||FALSE||Used ticket");
        // Without a TRUE or FALSE flag, the number itself is added.
        _dispatcher.Handle("ADDTIME||15");
        // ADDQUOTA||20 raises QuotaAdd and then AddTime with 20, while 9999999999 raises only
        // QuotaAdd.
        _dispatcher.Handle("ADDQUOTA||20");
        _dispatcher.Handle("ADDQUOTA||9999999999");
        Assert.Equal(["add:30", "failed:Used ticket", "add:15", "quota:20", "add:20", "quota:9999999999"], _events);
    }

    [Fact]
    public void Printing_permissions_requests_and_decisions()
    {
        _dispatcher.AllowPrint += v => On("allow", v);
        _dispatcher.PrintJobDecision += v => On("decision", v);
        _dispatcher.PrintRequest += n => On("request", n);
        _dispatcher.PrintStatus += s => On("status", s);
        _dispatcher.PrintTimeDeducted += n => On("deducted", n);
        _dispatcher.PrintConfirmation += s => On("confirm", s);
        _dispatcher.Handle("PRINTER||FALSE");
        _dispatcher.Handle("PRINTING||TRUE");
        // PRINTING with TRUE gives a decision, with a number a request, and with MESSAGE a status
        // followed by a False decision.
        _dispatcher.Handle("PRINTING||4");
        _dispatcher.Handle("PRINTING||MESSAGE||Printing is disabled");
        // APRINTX TRUE with 1.2 raises 2 as time deducted and then a True decision; FALSE raises
        // only a confirmation with its text.
        _dispatcher.Handle("APRINTX||TRUE||1.2");
        _dispatcher.Handle("APRINTX||FALSE||No paper");
        Assert.Equal(["allow:False", "allow:True", "decision:True", "request:4", "status:Printing is disabled", "decision:False",
            "deducted:2", "decision:True", "confirm:No paper"], _events);
    }

    [Fact]
    public void Registry_writes_name_their_key_and_value()
    {
        // Only the last segment of the key path is recorded, so HKCU\X gives X.
        _dispatcher.RegistryCommand += (kind, key, name, value) => On("reg", $"{kind} {key.Split('\\').Last()} {name}={value}");
        // Six commands are sent but five writes are expected, so the test also fixes which input
        // writes nothing.
        _dispatcher.Handle("NORUN||RUN||TRUE||FILEDOWNLOAD||TRUE||SNCHANGE||TRUE||SNCHANGE||FALSE||SETSTRINGVALUE||HKCU\\X||N||V");
        Assert.Equal(["reg:DWORD Explorer NoRun=1", "reg:DWORD 3 1803=3", "reg:DWORD 3 1803=3",
            "reg:DWORD Explorer NoSaveSetting=0", "reg:STRING X N=V"], _events);
    }

    [Fact]
    public void Policy_flags_are_keyed_by_command()
    {
        // PolicyFlag gets a KEY=BOOL string with 0 shown as FALSE, while DOWNTYPE passes its list
        // through PolicyValue.
        _dispatcher.PolicyFlag += f => On(f);
        _dispatcher.PolicyValue += (k, v) => On(k, v);
        _dispatcher.Handle("LOGOFF||FALSE||TASKBAR||TRUE||AUTORUN||0||DOWNTYPE||jpg,pdf");
        Assert.Equal(["LOGOFF=FALSE", "TASKBAR=TRUE", "AUTORUN=FALSE", "DOWNTYPE:jpg,pdf"], _events);
    }

    [Fact]
    public void Settings_layout_and_address_commands()
    {
        _dispatcher.Skin += v => On("skin", v);
        _dispatcher.TopBar += v => On("topbar", v);
        _dispatcher.TopBarMov += v => On("mov", v);
        _dispatcher.TimeFormat += v => On("hours", v);
        _dispatcher.ServerIp += ip => On("ip", ip);
        _dispatcher.SaveSettingCmd += (k, v) => On(k, v);
        _dispatcher.Validated += (ok, user) => On("validated", ok + " " + user);
        // TOPBARMOV reads 1 as True.
        _dispatcher.Handle("SKIN||TRUE||TOPBAR||FALSE||TOPBARMOV||1||TIMEFORMAT||FALSE||SERVERIP||10.0.0.5");
        // PORT 70000 raises nothing while 1002 arrives through SaveSettingCmd; SAVESETTING splits
        // its field on a single |, and VALIDATED with a user raises True.
        _dispatcher.Handle("PORT||70000||PORT||1002||SAVESETTING||Key|Value||VALIDATED||bob");
        Assert.Equal(["skin:True", "topbar:False", "mov:True", "hours:False", "ip:10.0.0.5", "PORT:1002", "Key:Value", "validated:True bob"], _events);
    }
}
