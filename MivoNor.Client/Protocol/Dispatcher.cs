/*
 * Turns one decrypted panel message into typed event calls. Handle splits the text on "||" and
 * walks the tokens from left to right. Each token that names a command fires one or more events.
 * The private Next, Bool, Int and Long helpers read that command's parameters by moving a shared
 * index, so the loop's own step then lands on the next command. One message can therefore carry
 * several commands in sequence, and tokens that match no case, including leftover parameters, are
 * passed over. Handlers run synchronously inside Handle, in token order.
 */
namespace MivoNor.Client.Protocol;

/// <summary>
/// Routes decrypted "||"-delimited commands to typed events.
/// </summary>
public sealed class Dispatcher
{
    /// <summary>
    /// Carries the PASSCHECK result and a grace value. The grace value is the first positive
    /// integer found anywhere after the result token, or 0 when there is none.
    /// </summary>
    public event Action<bool, int>? PassCheck;
    public event Action<string>? State;
    public event Action? Authenticate;
    public event Action<bool>? Disconnect;
    public event Action? EndTimer;
    /// <summary>
    /// AllocateSeconds, DeallocateSeconds and SetTimeSeconds receive whatever Int parses, so a
    /// missing or non-numeric value arrives as 0; no unit conversion happens here.
    /// </summary>
    public event Action<int>? AllocateSeconds;
    public event Action<int>? DeallocateSeconds;
    public event Action<int>? SetTimeSeconds;
    public event Action? Pause;
    public event Action? Unpause;
    public event Action<string>? Message;
    public event Action? Shutdown;
    public event Action? Restart;
    public event Action? ReloadClient;
    public event Action<bool>? ReloadConfirmation;
    /// <summary>
    /// Raised by ADDTIME in both its TRUE and its plain-number forms, and by ADDQUOTA when the
    /// amount fits an int.
    /// </summary>
    public event Action<int>? AddTime;
    /// <summary>
    /// Receives the token after ADDTIME||FALSE as text, or "" when that token is absent.
    /// </summary>
    public event Action<string>? AddTimeFailed;
    public event Action<string>? Advert;
    public event Action? RequestXView;
    /// <summary>
    /// Always receives a value from 1 to 100; see the DOWNSPEED case.
    /// </summary>
    public event Action<int>? DownSpeed;
    public event Action? ClearDownSpeed;
    public event Action<bool>? BlockCover;
    public event Action? DownloadMode;
    public event Action? ServerMode;
    public event Action? SelfTimerMode;
    public event Action? HideClient;
    public event Action? ShowClient;
    public event Action? EnableClient;
    public event Action? DisableClient;
    public event Action<bool>? LoadIe;
    /// <summary>
    /// Receives the upper-cased command token itself; INFO reads no parameter.
    /// </summary>
    public event Action<string>? InfoRequest;
    public event Action<bool>? AllowPrint;
    public event Action<int>? PrintRequest;
    public event Action<string>? PrintStatus;
    /// <summary>
    /// Receives the rejection reason that follows APRINTX||FALSE.
    /// </summary>
    public event Action<string>? PrintConfirmation;
    public event Action<int>? PrintTimeDeducted;
    /// <summary>
    /// Raised true by PRINTING||TRUE and by every APRINTX||TRUE. Raised false by PRINTING||FALSE
    /// and by PRINTING||MESSAGE texts that contain one of the listed keywords.
    /// </summary>
    public event Action<bool>? PrintJobDecision;
    /// <summary>
    /// True only for a "0" or TRUE parameter, which reads "0" the opposite way from Bool.
    /// </summary>
    public event Action<bool>? Skin;
    public event Action<bool>? TopBar;
    public event Action<bool>? TopBarMov;
    public event Action<bool>? AllowPause;
    public event Action<bool>? TimeFormat;
    public event Action<string>? ServerIp;
    public event Action<string>? ComputerNameCmd;
    /// <summary>
    /// Arguments are (kind, key path, value name, data), where kind is "DWORD" or "STRING" and the
    /// data is always passed as text. Several commands raise it twice, once per registry hive.
    /// </summary>
    public event Action<string, string, string, string>? RegistryCommand;
    /// <summary>
    /// Takes the mode text plus X and Y; unparseable coordinates arrive as 0.
    /// </summary>
    public event Action<string, int, int>? MouseCommand;
    /// <summary>
    /// Takes the key, then the modifier, both read through Int, so a missing value arrives as 0.
    /// </summary>
    public event Action<int, int>? KeyCommand;
    public event Action? VersionRequest;
    public event Action<string>? VersionTest;
    public event Action<bool>? AdminSoloDisabled;
    public event Action<bool>? ShowAdminTools;
    public event Action<bool>? AllowTime;
    public event Action<bool>? NoUnpause;
    public event Action<bool>? DisableMessage;
    public event Action<string>? IePage;
    /// <summary>
    /// QuotaSet and QuotaAdd use long, so amounts beyond the int range still get through. QUOTA
    /// falls back to 0 when its value does not parse.
    /// </summary>
    public event Action<long>? QuotaSet;
    public event Action<long>? QuotaAdd;
    public event Action? DeletePics;
    public event Action<string>? AdvertsStart;
    public event Action? UpdateStop;
    public event Action? LoadUpdater;
    public event Action? ListPrograms;
    public event Action<string>? Colour;
    public event Action<int, int>? Relocate;
    public event Action<string>? Background;
    public event Action? HideBackground;
    public event Action<bool>? HideTaskbar;
    public event Action<bool>? AllowAltCtrlDel;
    public event Action<bool>? StopMusic;
    public event Action<string>? ChangePass;
    public event Action<string>? ChangeName;
    public event Action? Monitor;
    public event Action? StillConnected;
    /// <summary>Fired for UPDATING||step.</summary>
    public event Action<int>? UpdatingStep;
    /// <summary>
    /// Fired for VALIDATED. accepted is true for any non-empty payload.
    /// Carries the raw panel payload.
    /// </summary>
    public event Action<bool, string>? Validated;
    public event Action? ClearDesktop;
    public event Action? ReloadAsk;
    public event Action? LogOffWindows;
    public event Action? RestartAdmin;
    /// <summary>
    /// True for THINMODE and false for NOTHINMODE; neither command reads a parameter.
    /// </summary>
    public event Action<bool>? ThinModeChanged;
    /// <summary>
    /// Fired for LOGOFF, NOTOOLBAR, TASKBAR and the other policy toggles.
    /// Value is "Key=TRUE" or "Key=FALSE" where Key is the upper-cased command name.
    /// </summary>
    public event Action<string>? PolicyFlag;
    /// <summary>
    /// Raised with the key "DOWNTYPE" or "SAVE", with the following token as the value.
    /// </summary>
    public event Action<string, string>? PolicyValue;

    /// <summary>
    /// Fired when the panel sends STAFFCHECK.
    /// bool[0]=DisableTouchKeyboard, [1..3]=the flags following the skipped field, int=quota.
    /// </summary>
    public event Action<bool, bool, bool, bool, int>? StaffCheck;
    /// <summary>Fired for DTASKMGR — panel disables Task Manager.</summary>
    public event Action<bool>? DisableTaskMgr;
    /// <summary>Fired for DREGTOOLS — panel disables regedit/cmd/msconfig.</summary>
    public event Action<bool>? DisableRegTools;
    /// <summary>
    /// Fired for TASKMGR.
    /// </summary>
    public event Action<bool>? TaskMgrCoolSwitch;
    /// <summary>
    /// Fired for SAVESETTING — key|value (or just key for delete) — and for PORT.
    /// </summary>
    public event Action<string, string>? SaveSettingCmd;
    /// <summary>Fired for F-INFO — panel requests extended machine info.</summary>
    public event Action? MachineInfoRequest;
    /// <summary>Fired for REMOVER.</summary>
    public event Action? Remover;

    /// <summary>
    /// Fired for DSTAFF — when on, Staff Functions button is disabled.
    /// </summary>
    public event Action<bool>? StaffUiDisabled;

    /// <summary>
    /// Fired for DCLEAR — when on, Clear Downloads button is disabled.
    /// </summary>
    public event Action<bool>? DownloadClearUiDisabled;

    /// <summary>
    /// Fired for CPROG || prog|type where type is 0=Blocked 1=Kiosk 2=Custom.
    /// </summary>
    public event Action<string, string>? ControlledProg;

    /// <summary>
    /// C# evaluates the arguments of a null-conditional call only when the event has a handler. So
    /// a Next, Bool or Int written inside an ?.Invoke consumes its parameter only when someone
    /// subscribes. Cases that first read into a local, such as LOGOFF, ADDTIME or PORT, consume
    /// their parameters either way. Moving a read into or out of an invocation therefore changes
    /// which tokens the loop later treats as commands.
    /// </summary>
    public void Handle(string decrypted)
    {
        // e.g. "AUTHENTICATE||Secret||MachineID||60||"
        string[] p = decrypted.Split(new[] { "||" }, StringSplitOptions.None);
        // The cursor shared with the helpers by ref. Each helper call moves it onto the token it
        // reads, so the i++ at the bottom steps past any consumed parameters.
        int i = 0;
        while (i < p.Length)
        {
            // Upper-casing makes command matching case-insensitive, so "pause" fires Pause.
            // Parameters are read from the raw tokens and keep their original case.
            string op = p[i].ToUpperInvariant();

            // Treat non-command tokens (parameters) as no-ops:
            // literal "" (from a leading "||") and bare TRUE/FALSE values.
            if (op.Length != 0 && op is not ("TRUE" or "FALSE"))
                switch (op)
                {
                    // Reads no parameters. In the sample message above, Secret, MachineID and 60
                    // are each visited afterwards as commands of their own and fall through the
                    // switch unmatched.
                    case "AUTHENTICATE":
                        Authenticate?.Invoke();
                        break;

                    case "PASSCHECK":
                        {
                            // PASSCHECK||<result>[||<graceInterval>]
                            bool result = Next(ref p, ref i).Equals("TRUE", StringComparison.OrdinalIgnoreCase);
                            // The scan below looks ahead without moving i, so the grace token
                            // stays in the stream and is later visited as an unmatched command.
                            // Only positive integers count: "PASSCHECK||TRUE||0||300" gives a
                            // grace of 300, and with no positive number the grace stays 0. The
                            // scan runs to the end of the message, so a number that belongs to a
                            // later command can be picked up.
                            int grace = 0;
                            for (int k = i + 1; k < p.Length; k++)
                            {
                                if (int.TryParse(p[k], out int g) && g > 0) { grace = g; break; }
                            }
                            PassCheck?.Invoke(result, grace);
                            break;
                        }

                    case "STATE":
                        // The raw token is passed through; it is "" when STATE is the last token.
                        State?.Invoke(Next(ref p, ref i));
                        break;

                    case "DISCONNECT":
                        // Bool treats a missing parameter as true, so a bare DISCONNECT at the end
                        // of a message raises Disconnect(true).
                        Disconnect?.Invoke(Bool(ref p, ref i));
                        break;

                    case "ALLOCATE":
                        // ALLOCATE||90 raises AllocateSeconds(90), while ALLOCATE||abc raises it
                        // with 0.
                        AllocateSeconds?.Invoke(Int(ref p, ref i));
                        break;

                    case "DEALLOCATE":
                        DeallocateSeconds?.Invoke(Int(ref p, ref i));
                        break;

                    case "SETTIME":
                        SetTimeSeconds?.Invoke(Int(ref p, ref i));
                        break;

                    case "PAUSE":
                        Pause?.Invoke();
                        break;

                    case "UNPAUSE":
                        Unpause?.Invoke();
                        break;

                    // All four message variants raise the same event with one text parameter;
                    // which variant arrived is not passed on.
                    case "WMESSAGE":
                    case "IMESSAGE":
                    case "CMESSAGE":
                    case "MESSAGE":
                        Message?.Invoke(Next(ref p, ref i));
                        break;

                    // POWEROFF is an alias; both raise Shutdown and read nothing.
                    case "SHUTDOWN":
                    case "POWEROFF":
                        Shutdown?.Invoke();
                        break;

                    case "LOGOFFWINDOWS":
                        LogOffWindows?.Invoke();
                        break;

                    case "LOGOFF":
                        {
                            // LOGOFF||TRUE / LOGOFF||FALSE, passed on through PolicyFlag.
                            bool enabled = Bool(ref p, ref i);
                            // The flag is read into a local first, so the parameter is consumed
                            // even with no subscriber; LOGOFF||0 yields "LOGOFF=FALSE".
                            PolicyFlag?.Invoke("LOGOFF=" + (enabled ? "TRUE" : "FALSE"));
                            break;
                        }

                    case "RESTART":
                        Restart?.Invoke();
                        break;

                    case "RELOAD":
                        ReloadClient?.Invoke();
                        break;

                    case "RELOADYESNO":
                        ReloadConfirmation?.Invoke(Bool(ref p, ref i));
                        break;

                    // ADDTIME is multi-mode: ADDTIME||TRUE||<min> (live add),
                    // ADDTIME||FALSE||<min> (offline), ADDTIME||<min> (offline seed).
                    case "ADDTIME":
                        {
                            // The second token picks the mode and is always consumed.
                            // ADDTIME||TRUE||15 raises AddTime(15) and ADDTIME||20 raises
                            // AddTime(20). ADDTIME||FALSE||text passes the text to AddTimeFailed.
                            // Any other second token is dropped and nothing is raised.
                            string secondSeg = Next(ref p, ref i);
                            if (secondSeg.Equals("TRUE", StringComparison.OrdinalIgnoreCase))
                                AddTime?.Invoke(Int(ref p, ref i));
                            else if (secondSeg.Equals("FALSE", StringComparison.OrdinalIgnoreCase))
                                AddTimeFailed?.Invoke(Next(ref p, ref i));
                            else if (int.TryParse(secondSeg, out int addPlain))
                                AddTime?.Invoke(addPlain);
                            break;
                        }

                    // ADDQUOTA||<minutes> — add extra quota minutes
                    case "ADDQUOTA":
                        {
                            // For example, ADDQUOTA||45 raises both events with 45, while
                            // 3000000000 overflows int and raises only QuotaAdd. A non-numeric
                            // token raises neither but is still consumed.
                            string secondSeg = Next(ref p, ref i);
                            // A numeric value raises QuotaAdd and, when it fits an int, AddTime as well.
                            if (long.TryParse(secondSeg, out long addQuota))
                                QuotaAdd?.Invoke(addQuota);
                            if (int.TryParse(secondSeg, out int addMinutes))
                                AddTime?.Invoke(addMinutes);
                            break;
                        }

                    // QUOTA||<minutes> — absolute quota set
                    case "QUOTA":
                        // Long returns 0 for a missing or non-numeric amount, so QUOTA||x sets the
                        // quota to 0.
                        QuotaSet?.Invoke(Long(ref p, ref i));
                        break;

                    // ADVERTXT and SADVERT share Advert with INCADVERT below, so handlers cannot
                    // tell the three apart.
                    case "ADVERTXT":
                    case "SADVERT":
                        Advert?.Invoke(Next(ref p, ref i));
                        break;

                    case "ADVERTS":
                        // Only the single following token is passed on; any further tokens are
                        // visited as commands.
                        AdvertsStart?.Invoke(Next(ref p, ref i));
                        break;

                    case "INCADVERT":
                        Advert?.Invoke(Next(ref p, ref i));
                        break;

                    case "DELPIC":
                        DeletePics?.Invoke();
                        break;

                    case "ENDTIMER":
                        EndTimer?.Invoke();
                        break;

                    // Three aliases for one request; none of them reads a parameter.
                    case "XVIEW":
                    case "XBMPX":
                    case "XBMP":
                        RequestXView?.Invoke();
                        break;

                    case "MOUSE":
                        {
                            // MOUSE||Mode||X||Y
                            string mode = Next(ref p, ref i);
                            // Declaration order fixes the read order, X before Y, and both locals
                            // are read even with no subscriber. MOUSE||m||10||20 yields ("m", 10,
                            // 20).
                            int mx = Int(ref p, ref i), my = Int(ref p, ref i);
                            MouseCommand?.Invoke(mode, mx, my);
                            break;
                        }

                    // C# evaluates arguments left to right, so the first Int reads the key and the
                    // second the modifier; KEY||65||2 raises KeyCommand(65, 2).
                    case "KEY":
                        // KEY||Key||Modifier
                        KeyCommand?.Invoke(Int(ref p, ref i), Int(ref p, ref i));
                        break;

                    // A missing or non-numeric value defaults to 100 before clamping.
                    // DOWNSPEED||abc gives 100, DOWNSPEED||0 gives 1 and DOWNSPEED||250 gives 100.
                    case "DOWNSPEED":
                        // Throttle download to N% of available bandwidth.
                        DownSpeed?.Invoke(Math.Clamp(Int(ref p, ref i, 100), 1, 100));
                        break;

                    case "CLEARDOWNSPEED":
                        ClearDownSpeed?.Invoke();
                        break;

                    // The list text is passed through unchanged; nothing here splits or checks it.
                    case "DOWNTYPE":
                        // Restrict download types (file extensions that are allowed/blocked).
                        // PolicyValue carries (key, value) = ("DOWNTYPE", "jpg,pdf,...")
                        PolicyValue?.Invoke("DOWNTYPE", Next(ref p, ref i));
                        break;

                    case "BLOCKCOVER":
                        BlockCover?.Invoke(Bool(ref p, ref i));
                        break;

                    case "DOWNLOADMODE":
                        DownloadMode?.Invoke();
                        break;

                    case "SERVERMODE":
                        ServerMode?.Invoke();
                        break;

                    case "SELFTIMERMODE":
                        SelfTimerMode?.Invoke();
                        break;

                    // HIDE, SHOW, ENABLE and DISABLE read no parameters.
                    case "HIDE":
                        HideClient?.Invoke();
                        break;

                    case "SHOW":
                        ShowClient?.Invoke();
                        break;

                    case "ENABLE":
                        EnableClient?.Invoke();
                        break;

                    case "DISABLE":
                        DisableClient?.Invoke();
                        break;

                    case "LOADIE":
                        LoadIe?.Invoke(Bool(ref p, ref i));
                        break;

                    case "IEPAGE":
                        // IE mode: navigate to specific URL.
                        IePage?.Invoke(Next(ref p, ref i));
                        break;

                    // Passes op, which is always "INFO" here, and reads nothing, so any token
                    // after it is visited as a command.
                    case "INFO":
                        InfoRequest?.Invoke(op);
                        break;

                    // PRINTER||x and PRINTING||TRUE/FALSE both reach AllowPrint; only PRINTING
                    // also raises PrintJobDecision.
                    case "PRINTER":
                        AllowPrint?.Invoke(Bool(ref p, ref i));
                        break;

                    case "PRINTING":
                        // PRINTING||TRUE|FALSE (permission), PRINTING||{pages} (premium print
                        // request), PRINTING||MESSAGE||{text} (rejection reason, e.g. disabled
                        // printing, no-print policy, insufficient balance).
                        {
                            // The first parameter is always consumed and picks one of three forms.
                            // Anything else, such as an empty token, raises nothing.
                            string val = Next(ref p, ref i);
                            if (val.Equals("MESSAGE", StringComparison.OrdinalIgnoreCase))
                            {
                                // Message text follows; treat as a rejection and present the
                                // message to the customer.
                                string msg = Next(ref p, ref i);
                                PrintStatus?.Invoke(msg);
                                // Keywords are matched after lower-casing, so "Printing DISABLED"
                                // raises PrintStatus and then PrintJobDecision(false). A text with
                                // none of the four phrases raises only PrintStatus.
                                var lower = msg.ToLowerInvariant();
                                if (lower.Contains("disabled") || lower.Contains("not authorized")
                                    || lower.Contains("not enough") || lower.Contains("unavailable"))
                                    PrintJobDecision?.Invoke(false);
                            }
                            else if (val.Equals("TRUE", StringComparison.OrdinalIgnoreCase)
                                  || val.Equals("FALSE", StringComparison.OrdinalIgnoreCase))
                            {
                                // TRUE or FALSE feeds the same value to both the permission event
                                // and the decision event.
                                bool allow = val.Equals("TRUE", StringComparison.OrdinalIgnoreCase);
                                AllowPrint?.Invoke(allow);
                                PrintJobDecision?.Invoke(allow);
                            }
                            else if (int.TryParse(val, out int pages))
                                PrintRequest?.Invoke(pages);
                            break;
                        }

                    case "APRINTX":
                        {
                            // APRINTX||TRUE||{minutes} — print approved, {minutes} deducted from quota.
                            // APRINTX||FALSE||{reason} — print rejected, {reason} shown as a message box.
                            string approve = Next(ref p, ref i);
                            // A numeric first token is handled like PRINTING||{pages} and raises
                            // PrintRequest; any other token raises nothing.
                            if (approve.Equals("TRUE", StringComparison.OrdinalIgnoreCase))
                            {
                                // Parsed with the invariant culture, so "1.5" reads with a dot on
                                // every locale. 1.5 rounds up to 2 and 0.2 rounds up to 1. Zero,
                                // negative or unparseable minutes skip the deduction, but the job
                                // is still approved below.
                                string minutesStr = Next(ref p, ref i);
                                if (double.TryParse(minutesStr, System.Globalization.NumberStyles.Float,
                                        System.Globalization.CultureInfo.InvariantCulture, out double printMinutes)
                                    && printMinutes > 0)
                                {
                                    // Round up any fractional minutes.
                                    PrintTimeDeducted?.Invoke((int)Math.Ceiling(printMinutes));
                                }
                                // Approval is raised for every TRUE form, whether or not minutes
                                // were deducted.
                                PrintJobDecision?.Invoke(true);
                            }
                            else if (approve.Equals("FALSE", StringComparison.OrdinalIgnoreCase))
                                PrintConfirmation?.Invoke(Next(ref p, ref i));
                            else if (int.TryParse(approve, out int aPages))
                                PrintRequest?.Invoke(aPages);
                            break;
                        }

                    case "SKIN":
                        {
                            string val = Next(ref p, ref i);
                            // Unlike Bool, "0" means true here and "1" or an empty token means
                            // false. Only "0" and TRUE, in any case, give true.
                            Skin?.Invoke(val == "0" || val.Equals("TRUE", StringComparison.OrdinalIgnoreCase));
                            break;
                        }

                    case "TOPBAR":
                        // Switch to or from the bar layout
                        TopBar?.Invoke(Bool(ref p, ref i));
                        break;

                    case "TOPBARMOV":
                        // Whether the timer may be dragged
                        TopBarMov?.Invoke(Bool(ref p, ref i));
                        break;

                    case "ALLOWPAUSE":
                        // Whether the customer can use the Time→Pause/Resume menu.
                        AllowPause?.Invoke(Bool(ref p, ref i));
                        break;

                    case "NOUNPAUSE":
                        // Whether the customer may resume a paused session themselves.
                        NoUnpause?.Invoke(Bool(ref p, ref i));
                        break;

                    case "TIMEFORMAT":
                        // False = minutes and seconds only, True = hours as well
                        TimeFormat?.Invoke(Bool(ref p, ref i));
                        break;

                    case "SERVERIP":
                        ServerIp?.Invoke(Next(ref p, ref i));
                        break;

                    case "COMPUTERNAME":
                    case "CHANGENAME":
                        {
                            // COMPUTERNAME||<new>
                            string newName = Next(ref p, ref i);
                            // Both events fire with the same name, ComputerNameCmd first, for
                            // either alias. The name is read into a local, so it is consumed even
                            // without subscribers.
                            ComputerNameCmd?.Invoke(newName);
                            ChangeName?.Invoke(newName);
                            break;
                        }

                    case "CHANGEPASS":
                        ChangePass?.Invoke(Next(ref p, ref i));
                        break;

                    case "SETDWORDVALUE":
                        // The three tokens after the command fill key path, value name and data in
                        // that order. These are the same positions the fixed-path cases below
                        // pass.
                        RegistryCommand?.Invoke("DWORD", Next(ref p, ref i), Next(ref p, ref i), Next(ref p, ref i));
                        break;

                    case "SETSTRINGVALUE":
                        // Same layout as SETDWORDVALUE, but with the kind "STRING".
                        RegistryCommand?.Invoke("STRING", Next(ref p, ref i), Next(ref p, ref i), Next(ref p, ref i));
                        break;

                    case "VER":
                        VersionRequest?.Invoke();
                        break;

                    case "VERTEST":
                        VersionTest?.Invoke(Next(ref p, ref i));
                        break;

                    case "ADMINSOLO":
                        AdminSoloDisabled?.Invoke(Bool(ref p, ref i));
                        break;

                    case "SHOWADMIN":
                        ShowAdminTools?.Invoke(Bool(ref p, ref i));
                        break;

                    case "ALLOWTIME":
                        // When TRUE: customer may self-add time (enables quota-add UI)
                        AllowTime?.Invoke(Bool(ref p, ref i));
                        break;

                    case "DISABLEMESSAGE":
                        // When TRUE: customer cannot send chat messages
                        DisableMessage?.Invoke(Bool(ref p, ref i));
                        break;

                    case "UPDATESTOP":
                        UpdateStop?.Invoke();
                        break;

                    case "LOADUPDATER":
                        LoadUpdater?.Invoke();
                        break;

                    case "LISTPROG":
                        ListPrograms?.Invoke();
                        break;

                    case "COLOR":
                    case "COLOUR":
                        // Both spellings raise Colour with the raw token.
                        Colour?.Invoke(Next(ref p, ref i));
                        break;

                    case "RELOCATE":
                        // X is read before Y because arguments are evaluated left to right;
                        // missing values become 0.
                        Relocate?.Invoke(Int(ref p, ref i), Int(ref p, ref i));
                        break;

                    case "BACKGROUND":
                        Background?.Invoke(Next(ref p, ref i));
                        break;

                    case "HIDEBACKGROUND":
                        HideBackground?.Invoke();
                        break;

                    case "HIDETASKBAR":
                        HideTaskbar?.Invoke(Bool(ref p, ref i));
                        break;

                    case "ALLOWALTCTRLDEL":
                        AllowAltCtrlDel?.Invoke(Bool(ref p, ref i));
                        break;

                    case "STOPMUSIC":
                        StopMusic?.Invoke(Bool(ref p, ref i));
                        break;

                    case "MONITOR":
                        Monitor?.Invoke();
                        break;

                    case "STILLCONNECTED":
                    // Matches a single token that contains a space, such as "Still Connected"
                    // after upper-casing.
                    case "STILL CONNECTED":
                        StillConnected?.Invoke();
                        break;

                    case "THINMODE":
                        ThinModeChanged?.Invoke(true);
                        break;

                    case "NOTHINMODE":
                        ThinModeChanged?.Invoke(false);
                        break;

                    case "UPDATING":
                        {
                            // UPDATING || step
                            int.TryParse(Next(ref p, ref i), out int updateStep);
                            // TryParse leaves updateStep at 0 when the token is missing or
                            // non-numeric, so UpdatingStep(0) is raised rather than nothing.
                            UpdatingStep?.Invoke(updateStep);
                            break;
                        }

                    case "RELOADSYSTEMYESNO":
                        // Server asks: reload the remote system?
                        ReloadAsk?.Invoke();
                        break;

                    case "RESTARTADMIN":
                        // Restart the client in admin mode
                        RestartAdmin?.Invoke();
                        break;

                    case "PORT":
                        // PORT||<number> — validate 1..65535 then store via SaveSettingCmd
                        {
                            string portVal = Next(ref p, ref i);
                            // The original text is forwarded, not the parsed number.
                            // int.TryParse's default style allows surrounding whitespace, so " 80"
                            // passes and is stored as " 80", while "70000" or "0" is dropped.
                            if (int.TryParse(portVal, out int port) && port > 0 && port < 65536)
                                SaveSettingCmd?.Invoke("PORT", portVal);
                            break;
                        }

                    case "VALIDATED":
                        {
                            // Panel confirms the client is authorised.
                            // Fire Validated(accepted, rawPayload).
                            string valPayload = Next(ref p, ref i);
                            // VALIDATED||x gives (true, "x"). An empty token, as in "VALIDATED||"
                            // or VALIDATED as the last token, gives (false, ""), and that is the
                            // only way to get false.
                            bool accepted = valPayload.Equals("TRUE", StringComparison.OrdinalIgnoreCase)
                                         || valPayload.Length > 0; // any non-empty payload = validated
                            Validated?.Invoke(accepted, valPayload);
                            break;
                        }

                    case "CLEARDESKTOP":
                        // Server wants to clear the desktop
                        ClearDesktop?.Invoke();
                        break;

                    case "CLIENTSTATE":
                        // Alias for STATE
                        State?.Invoke(Next(ref p, ref i));
                        break;

                    // The value token is forwarded unparsed, so whatever text follows becomes the
                    // data argument.
                    case "NODRIVES":
                        // NODRIVES||<value> — written as the NoDrives policy value via RegistryCommand.
                        RegistryCommand?.Invoke("DWORD",
                            @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Policies\Explorer",
                            "NoDrives", Next(ref p, ref i));
                        break;

                    // This case and the fixed-path cases after it map Bool to "1" or "0". Only
                    // FALSE or "0" writes "0"; a missing parameter writes "1".
                    case "NOWINKEYS":
                        RegistryCommand?.Invoke("DWORD",
                            @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Policies\Explorer",
                            "NoWinKeys", Bool(ref p, ref i) ? "1" : "0");
                        break;

                    case "FILEMENU":
                        RegistryCommand?.Invoke("DWORD",
                            @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Policies\Explorer",
                            "NoFileMenu", Bool(ref p, ref i) ? "1" : "0");
                        break;

                    case "CONTROLPANEL":
                    // CONTROLPANEL and NOCPLS write the same value.
                    case "NOCPLS":
                        RegistryCommand?.Invoke("DWORD",
                            @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Policies\Explorer",
                            "NoControlPanel", Bool(ref p, ref i) ? "1" : "0");
                        break;

                    case "NORECYCLE":
                        RegistryCommand?.Invoke("DWORD",
                            @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Policies\Explorer",
                            "NoRecycleBin", Bool(ref p, ref i) ? "1" : "0");
                        break;

                    case "RUN":
                        RegistryCommand?.Invoke("DWORD",
                            @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Policies\Explorer",
                            "NoRun", Bool(ref p, ref i) ? "1" : "0");
                        break;

                    case "FIND":
                        RegistryCommand?.Invoke("DWORD",
                            @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Policies\Explorer",
                            "NoFind", Bool(ref p, ref i) ? "1" : "0");
                        break;

                    case "NOCOMPUTER":
                        RegistryCommand?.Invoke("DWORD",
                            @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Policies\Explorer",
                            "NoPropertiesMyComputer", Bool(ref p, ref i) ? "1" : "0");
                        break;

                    case "NOTOOLBAR":
                    // op is already upper-case, so NOTOOLBAR||false raises "NOTOOLBAR=FALSE".
                    case "TASKBAR":
                        // "Key=TRUE/FALSE" keyed by the command name.
                        PolicyFlag?.Invoke(op + "=" + (Bool(ref p, ref i) ? "TRUE" : "FALSE"));
                        break;

                    // Each listed command raises PolicyFlag keyed by its own upper-cased name, so
                    // "autorun||1" raises "AUTORUN=TRUE".
                    case "NOPRINTERTAB":
                    case "FOLDERCHANGE":
                    case "DLOCKSTATION":
                    case "EXHISTORY":
                    case "AUTOCLEAR":
                    case "NOPROFILE":
                    case "COOLSWITCH":
                    case "NOAUTODIAL":
                    case "ONSCREENIP":
                    case "PSHARING":
                    case "DISALLOW":
                    case "RESTRICT":
                    case "NEIGHOOD":
                    case "FSHARING":
                    case "HIDESHUT":
                    case "AUTORUN":
                    case "DISALLOWFILES":
                    case "RESTRICTFILES":
                    case "LOADSERVICE":
                    case "NOINTERNETICON":
                    case "STOPAUTOSEARCH":
                        // PolicyFlag carries "NormalizedKey=TRUE/FALSE".
                        PolicyFlag?.Invoke(op + "=" + (Bool(ref p, ref i) ? "TRUE" : "FALSE"));
                        break;

                    // The name token is stored as a string value under a fixed key and value name.
                    case "REGISTER":
                        // Store the customer-assigned name in HKCU\Software\MivoNor
                        RegistryCommand?.Invoke("STRING",
                            @"HKEY_CURRENT_USER\Software\MivoNor",
                            "RegisteredName", Next(ref p, ref i));
                        break;

                    case "STAFFCHECK":
                        {
                            // STAFFCHECK||DisableTouchKeyboard||<skipped>||flag||flag||flag||quota
                            bool tk = Next(ref p, ref i).Equals("TRUE", StringComparison.OrdinalIgnoreCase);
                            // The second field is read and ignored.
                            _ = Next(ref p, ref i);
                            // Only a TRUE token counts in these reads, which is stricter than
                            // Bool: "1" or a missing field gives false.
                            bool tm = Next(ref p, ref i).Equals("TRUE", StringComparison.OrdinalIgnoreCase);
                            bool fm = Next(ref p, ref i).Equals("TRUE", StringComparison.OrdinalIgnoreCase);
                            bool pr = Next(ref p, ref i).Equals("TRUE", StringComparison.OrdinalIgnoreCase);
                            // A missing, non-numeric, zero or negative quota falls back to 30.
                            // STAFFCHECK||TRUE||x||FALSE||TRUE||TRUE||0 raises StaffCheck(true,
                            // false, true, true, 30).
                            int.TryParse(Next(ref p, ref i), out int qt);
                            StaffCheck?.Invoke(tk, tm, fm, pr, qt > 0 ? qt : 30);
                            break;
                        }

                    case "DTASKMGR":
                        DisableTaskMgr?.Invoke(Bool(ref p, ref i));
                        break;

                    case "DREGTOOLS":
                        DisableRegTools?.Invoke(Bool(ref p, ref i));
                        break;

                    case "TASKMGR":
                        TaskMgrCoolSwitch?.Invoke(Bool(ref p, ref i));
                        break;

                    case "SAVESETTING":
                        {
                            // "SAVESETTING||{key}|{value}" or just key for delete.
                            // Pipe inside the payload, not another || token.
                            string saveParam = Next(ref p, ref i);
                            // Splits on the first single pipe only. "Theme|Dark|Blue" gives key
                            // "Theme" and value "Dark|Blue", "Theme" alone gives ("Theme", ""),
                            // and an empty token gives ("", ""). Split always returns at least one
                            // element, so one branch always runs.
                            var sv = saveParam.Split('|', 2);
                            if (sv.Length >= 2) SaveSettingCmd?.Invoke(sv[0], sv[1]);
                            else if (sv.Length == 1) SaveSettingCmd?.Invoke(sv[0], "");
                            break;
                        }

                    // SAVE||<name>: panel asks the client to save the named config.
                    // Mapped to PolicyValue("SAVE", name).
                    case "SAVE":
                        PolicyValue?.Invoke("SAVE", Next(ref p, ref i));
                        break;

                    case "FILEDOWNLOAD":
                        {
                            // FILEDOWNLOAD||bool — controls Internet Zone 3 value 1803 (file download).
                            // TRUE → 3 (blocked), FALSE → 0, written to CU and LM.
                            bool blocked = Bool(ref p, ref i);
                            // The same value goes to the current-user key and then the
                            // local-machine key. FILEDOWNLOAD||TRUE writes 3 to both, and anything
                            // Bool reads as false writes 0.
                            int regValue = blocked ? 3 : 0;
                            RegistryCommand?.Invoke("DWORD",
                                @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Internet Settings\Zones\3",
                                "1803", regValue.ToString());
                            RegistryCommand?.Invoke("DWORD",
                                @"HKEY_LOCAL_MACHINE\Software\Microsoft\Windows\CurrentVersion\Internet Settings\Zones\3",
                                "1803", regValue.ToString());
                            break;
                        }

                    case "ADDREMOVE":
                        {
                            // ADDREMOVE||bool — hides Add/Remove Programs.
                            bool hide = Bool(ref p, ref i);
                            // hide maps to "1" or "0", and both hives get the same value.
                            RegistryCommand?.Invoke("DWORD",
                                @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Policies\Uninstall",
                                "NoAddRemovePrograms", hide ? "1" : "0");
                            RegistryCommand?.Invoke("DWORD",
                                @"HKEY_LOCAL_MACHINE\Software\Microsoft\Windows\CurrentVersion\Policies\Uninstall",
                                "NoAddRemovePrograms", hide ? "1" : "0");
                            break;
                        }

                    case "CLEARLIST":
                        // CLEARLIST||bool — clear most-recently-used file list on exit.
                        RegistryCommand?.Invoke("DWORD",
                            @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Policies\Explorer",
                            "ClearRecentDocsOnExit", Bool(ref p, ref i) ? "1" : "0");
                        break;

                    case "SNCHANGE":
                        // SNCHANGE||bool — when FALSE, writes NoSaveSetting=0.
                        {
                            // Only a false value writes anything: SNCHANGE||FALSE writes 0, while
                            // TRUE or a missing parameter raises no event. The parameter is
                            // consumed either way.
                            bool show = Bool(ref p, ref i);
                            if (!show)
                                RegistryCommand?.Invoke("DWORD",
                                    @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Policies\Explorer",
                                    "NoSaveSetting", "0");
                            break;
                        }

                    case "CPROG":
                        {
                            // CPROG||prog|type where type: 0=Blocked, 1=Kiosk, 2=Custom
                            string cprogPayload = Next(ref p, ref i);
                            // With a count of 2, the type keeps any further pipes, and a payload
                            // without a pipe defaults the type to "1". "calc.exe" gives
                            // ("calc.exe", "1") and "notepad.exe|0" gives ("notepad.exe", "0").
                            var cparts = cprogPayload.Split(new[] { '|' }, 2);
                            string cpProg = cparts.Length > 0 ? cparts[0] : cprogPayload;
                            string cpType = cparts.Length > 1 ? cparts[1] : "1";
                            ControlledProg?.Invoke(cpProg, cpType);
                            break;
                        }

                    case "DCLEAR":
                        // DCLEAR||bool — disable (TRUE) or enable the Clear Downloads button.
                        DownloadClearUiDisabled?.Invoke(Bool(ref p, ref i));
                        break;

                    // The value is read once into val before either write. Both hives get the same
                    // data, and the parameter is consumed even without a subscriber.
                    case "DCLICK":
                        {
                            // DCLICK||bool — disable IE context menu (right-click).
                            string val = Bool(ref p, ref i) ? "1" : "0";
                            // Write to CU and LM.
                            RegistryCommand?.Invoke("DWORD",
                                @"HKEY_CURRENT_USER\Software\Policies\Microsoft\Internet Explorer\Restrictions",
                                "NoContextMenu", val);
                            RegistryCommand?.Invoke("DWORD",
                                @"HKEY_LOCAL_MACHINE\Software\Policies\Microsoft\Internet Explorer\Restrictions",
                                "NoContextMenu", val);
                            break;
                        }

                    case "DOPTION":
                        {
                            // DOPTION||bool — disable IE Internet Options entry.
                            string val = Bool(ref p, ref i) ? "1" : "0";
                            // DOPTION writes three values: two browser restrictions in both hives,
                            // plus the Explorer NoOptions value in the current user only.
                            RegistryCommand?.Invoke("DWORD",
                                @"HKEY_CURRENT_USER\Software\Policies\Microsoft\Internet Explorer\Restrictions",
                                "NoBrowserOptions", val);
                            RegistryCommand?.Invoke("DWORD",
                                @"HKEY_LOCAL_MACHINE\Software\Policies\Microsoft\Internet Explorer\Restrictions",
                                "NoBrowserOptions", val);
                            RegistryCommand?.Invoke("DWORD",
                                @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Policies\Explorer",
                                "NoOptions", val);
                            break;
                        }

                    case "DCPASS":
                        {
                            // DCPASS||bool — hide Change Password.
                            string val = Bool(ref p, ref i) ? "1" : "0";
                            // Writes the same value to the current user and then to the local
                            // machine.
                            RegistryCommand?.Invoke("DWORD",
                                @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Policies\System",
                                "DisableChangePassword", val);
                            RegistryCommand?.Invoke("DWORD",
                                @"HKEY_LOCAL_MACHINE\Software\Microsoft\Windows\CurrentVersion\Policies\System",
                                "DisableChangePassword", val);
                            break;
                        }

                    case "DSTAFF":
                        // DSTAFF||bool — disable Staff Functions button.
                        StaffUiDisabled?.Invoke(Bool(ref p, ref i));
                        break;

                    case "SDDIR":
                        {
                            // SDDIR||bool — disable IE Download Directory selection.
                            string val = Bool(ref p, ref i) ? "1" : "0";
                            RegistryCommand?.Invoke("DWORD",
                                @"HKEY_CURRENT_USER\Software\Policies\Microsoft\Internet Explorer\Restrictions",
                                "NoSelectDownloadDir", val);
                            RegistryCommand?.Invoke("DWORD",
                                @"HKEY_LOCAL_MACHINE\Software\Policies\Microsoft\Internet Explorer\Restrictions",
                                "NoSelectDownloadDir", val);
                            break;
                        }

                    // The token contains a hyphen and must match exactly after upper-casing; no
                    // parameter is read.
                    case "F-INFO":
                        // F-INFO — extended machine report request.
                        MachineInfoRequest?.Invoke();
                        break;

                    case "REMOVER":
                        Remover?.Invoke();
                        break;
                }

            // Steps past the command token, or past the last parameter a helper consumed. Helpers
            // never move beyond the final token, so the loop always ends.
            i++;
        }
    }

    /// <summary>
    /// Advances i and returns the token it lands on. At the end of the array it returns "" and
    /// leaves i where it is, so reading past the end never throws. With tokens ["STATE","busy"] and
    /// i=0, it returns "busy" and sets i to 1; a second call returns "".
    /// </summary>
    private static string Next(ref string[] p, ref int i) =>
        i + 1 < p.Length ? p[++i] : "";

    /// <summary>
    /// Only FALSE, in any case, and "0" are false. Everything else is true, including "" for a
    /// missing token and words such as "no".
    /// </summary>
    private static bool Bool(ref string[] p, ref int i)
    {
        string v = Next(ref p, ref i);
        return !v.Equals("FALSE", StringComparison.OrdinalIgnoreCase) && v != "0";
    }

    /// <summary>
    /// dflt covers both a missing token and unparseable text. DOWNSPEED is the only caller that
    /// passes a non-zero default.
    /// </summary>
    private static int Int(ref string[] p, ref int i, int dflt = 0) =>
        int.TryParse(Next(ref p, ref i), out int n) ? n : dflt;

    /// <summary>
    /// Same contract as Int, but with the long range; QUOTA relies on the default of 0.
    /// </summary>
    private static long Long(ref string[] p, ref int i, long dflt = 0) =>
        long.TryParse(Next(ref p, ref i), out long n) ? n : dflt;
}
