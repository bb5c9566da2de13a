using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using MivoNor.Client;
using MivoNor.Client.Forms;
using MivoNor.Client.Protocol;
using MivoNor.Client.Settings;
using Xunit;

namespace MivoNor.Tests;

/// <summary>
/// A real TimerForm and Dispatcher joined by ClientSession as Main joins them, talking to a server
/// end on a loopback port.
/// </summary>
public sealed class ClientTests : IDisposable
{
    /// <summary>
    /// Port 0 lets the system choose a free port; the config reads it back from LocalEndpoint.
    /// </summary>
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly ConcurrentQueue<string> _received = new();
    private StreamWriter? _toClient;
    private TcpClient? _connection;
    private readonly AppConfig _config;
    private readonly TimerForm _timer;
    private readonly ClientSession _session;

    public ClientTests()
    {
        Ui.Init();
        _listener.Start();
        _config = new AppConfig { ServerIp = "127.0.0.1", ServerPort = ((IPEndPoint)_listener.LocalEndpoint).Port.ToString() };
        // The accept thread sets _toClient and _connection, which are how the tests talk to the
        // client and drop its connection.
        AcceptOne();
        _timer = new TimerForm(_config);
        _session = new ClientSession(_config, _timer, new Dispatcher());
        _session.Start();
        _timer.Show();
        // Construction waits for both sides, because Send dereferences _toClient and would fail if
        // the accept thread had not set it yet.
        Ui.PumpUntil(() => _timer.ServerConnected && _toClient != null);
    }

    private void AcceptOne()
    {
        // The thread is a background thread, so a reader blocked in ReadLine does not keep the
        // test process alive. The empty catch ends it quietly when the connection or listener
        // closes.
        new Thread(() =>
        {
            try
            {
                var client = _listener.AcceptTcpClient();
                var reader = new StreamReader(client.GetStream());
                _connection = client;
                _toClient = new StreamWriter(client.GetStream()) { AutoFlush = true };
                string? line;
                while ((line = reader.ReadLine()) != null) _received.Enqueue(Codec.Decrypt(line));
            }
            catch (Exception) { }
        }) { IsBackground = true }.Start();
    }

    private void Send(string command) => _toClient!.WriteLine(Codec.Encrypt(command));

    private void SendAndWait(string command, Func<bool> condition) { Send(command); Ui.PumpUntil(condition); }

    /// <summary>
    /// Scans the whole queue, so the order of arrival does not matter.
    /// </summary>
    private bool Got(string line) => _received.Contains(line);

    /// <summary>
    /// Fields are joined by "||" and the pause flag is TRUE or FALSE, e.g. Status(0, false) gives
    /// STATUS||machine||user||0||FALSE.
    /// </summary>
    private string Status(int seconds, bool paused) => $"STATUS||{Environment.MachineName}||{_timer.UserName}||{seconds}||{(paused ? "TRUE" : "FALSE")}";

    private string TimeText => Ui.Field<Label>(_timer, "_time").Text;

    private Button Button(string name) => Ui.Field<Button>(_timer, name);

    [Fact]
    public void Start_connects_and_reports_status()
    {
        Ui.PumpUntil(() => Got(Status(0, false)));
        Assert.True(_timer.ServerConnected);
        Assert.True(_timer.Visible);
    }

    [Fact]
    public void Server_time_is_set_added_taken_and_counts_down()
    {
        // 3725 s is 1 h 2 min 5 s, so the first seven characters read 01:02:0 for the first few
        // seconds of countdown.
        SendAndWait("SETTIME||3725", () => _timer.SecondsLeft >= 3720);
        Assert.Equal("01:02:0", TimeText[..7]);
        SendAndWait("ALLOCATE||100", () => _timer.SecondsLeft > 3800);
        // Taking more than remains leaves zero, never a negative time.
        SendAndWait("DEALLOCATE||99999", () => _timer.SecondsLeft == 0);
        // ADDTIME counts minutes: 2 adds 120 s, hence the check for more than 100.
        SendAndWait("ADDTIME||TRUE||2", () => _timer.SecondsLeft > 100);
        int before = _timer.SecondsLeft;
        Ui.PumpUntil(() => _timer.SecondsLeft < before);
        // With the hour format off, the display has no hour part: 3725 s shows as 02:05 and counts
        // down within 02:0x.
        SendAndWait("TIMEFORMAT||FALSE||SETTIME||3725", () => _timer.SecondsLeft >= 3720);
        Assert.Matches(@"^02:0\d$", TimeText);
    }

    [Fact]
    public void Paused_and_unlimited_time_does_not_count_down()
    {
        SendAndWait("SETTIME||600||PAUSE", () => _timer.Paused);
        // 1300 ms spans at least one countdown second.
        Ui.Pump(1300);
        Assert.Equal(600, _timer.SecondsLeft);
        // For an admin the time shows Unlimited and does not count down even when unpaused.
        SendAndWait("UNPAUSE||SHOWADMIN||TRUE", () => _timer.IsAdmin && !_timer.Paused);
        Ui.Pump(1300);
        Assert.Equal(600, _timer.SecondsLeft);
        Assert.Equal("Unlimited", TimeText);
    }

    [Fact]
    public void Log_off_ends_the_session_and_new_time_shows_the_timer_again()
    {
        SendAndWait("SETTIME||600", () => _timer.SecondsLeft > 590);
        Button("_logoff").PerformClick();
        Ui.PumpUntil(() => Got("LOGOFF"));
        Assert.False(_timer.Visible);
        Assert.Equal(0, _timer.SecondsLeft);
        SendAndWait("ALLOCATE||300", () => _timer.Visible);
    }

    [Fact]
    public void Time_running_out_or_ENDTIMER_ends_the_session()
    {
        SendAndWait("SETTIME||1", () => _timer.SecondsLeft == 1);
        Ui.PumpUntil(() => Got("LOGOFF") && !_timer.Visible);
        // Drains the queue so the next LOGOFF check sees only the one caused by ENDTIMER.
        while (_received.TryDequeue(out _)) { }
        SendAndWait("SETTIME||600", () => _timer.Visible);
        SendAndWait("ENDTIMER", () => Got("LOGOFF") && !_timer.Visible);
    }

    [Fact]
    public void Pause_button_and_server_commands_pause_and_resume_as_permitted()
    {
        SendAndWait("SETTIME||600", () => _timer.SecondsLeft > 590);
        Button("_pause").PerformClick();
        Ui.PumpUntil(() => Got(Status(_timer.SecondsLeft, true)));
        SendAndWait("UNPAUSE", () => !_timer.Paused);
        SendAndWait("ALLOWPAUSE||FALSE", () => !_timer.AllowPause);
        // With pausing disallowed the button does nothing.
        Button("_pause").PerformClick();
        Assert.False(_timer.Paused);
        SendAndWait("ALLOWPAUSE||TRUE||NOUNPAUSE||TRUE||PAUSE", () => _timer.Paused);
        // With NOUNPAUSE set, the button does not unpause.
        Button("_pause").PerformClick();
        Assert.True(_timer.Paused);
    }

    [Fact]
    public void Messages_and_refused_tickets_are_shown()
    {
        using var dialogs = Ui.WatchDialogs(form => form.Close());
        SendAndWait("MESSAGE||Your coffee is ready", () => dialogs.Saw("Your coffee is ready"));
        SendAndWait("ADDTIME||FALSE||Ticket already used", () => dialogs.Saw("Ticket already used"));
    }

    [Fact]
    public void Add_ticket_asks_for_both_fields_and_sends_the_ticket()
    {
        SendAndWait("ALLOWTIME||TRUE||SETTIME||30", () => _timer.SecondsLeft == 30);
        // With 30 s left the add-ticket button is disabled; at 600 s it is usable again.
        Assert.False(Button("_addTicket").Enabled);
        SendAndWait("SETTIME||600", () => _timer.SecondsLeft > 590);
        using var dialogs = Ui.WatchDialogs(form =>
        {
            if (form is not TicketCredentialsForm) { form.Close(); return; }
            var boxes = Ui.All(form).OfType<TextBox>().ToArray();
            var add = Ui.All(form).OfType<Button>().First(b => b.Text == "Add time");
            // The first click has only the username and must be refused with a message; the
            // second, with both fields, sends the ticket.
            boxes[0].Text = "T1";
            add.PerformClick();
            boxes[1].Text = "pw";
            add.PerformClick();
        });
        Button("_addTicket").PerformClick();
        Ui.PumpUntil(() => Got("TICKET||T1||pw"));
        Assert.True(dialogs.Saw("Enter both ticket username and password."));
        int before = _timer.SecondsLeft;
        // 30 minutes adds 1800 s; the 1700 margin allows for countdown while waiting.
        SendAndWait("ADDTIME||TRUE||30", () => _timer.SecondsLeft > before + 1700);
    }

    [Fact]
    public void Hide_and_restore_through_button_server_and_keys()
    {
        Button("_hide").PerformClick();
        Assert.False(_timer.Visible);
        Assert.True(Ui.Field<Form>(_timer, "_miniForm").Visible);
        SendAndWait("SHOW", () => _timer.Visible);
        SendAndWait("HIDE", () => !_timer.Visible);
        var message = new Message();
        // Ctrl+H through ProcessCmdKey restores the hidden timer.
        Ui.Call(_timer, "ProcessCmdKey", message, Keys.Control | Keys.H);
        Assert.True(_timer.Visible);
    }

    [Fact]
    public void Layout_rights_and_settings_from_the_server_apply_and_persist()
    {
        SendAndWait("SKIN||TRUE||TOPBARMOV||FALSE", () => _timer.IsBarMode && !_timer.Movable);
        Assert.Equal(122, _timer.ClientSize.Height);
        SendAndWait("PRINTER||TRUE||VALIDATED||alice", () => _timer.UserName == "alice");
        Assert.True(Button("_print").Visible);
        // Address and port changes are saved, so AppConfig.Load reads back the values sent here.
        SendAndWait("SERVERIP||127.0.0.2||PORT||1234", () => _config.ServerPort == "1234");
        var saved = AppConfig.Load();
        Assert.Equal(("127.0.0.2", "1234", true, false), (saved.ServerIp, saved.ServerPort, saved.SkinMode, saved.TopBarMovable));
        SendAndWait("SKIN||FALSE||SHOWADMIN||TRUE", () => _timer.IsAdmin && !_timer.IsBarMode);
        Assert.True(Button("_options").Visible);
    }

    [Fact]
    public void Shut_timer_turns_pause_into_end_now_which_closes_the_client()
    {
        SendAndWait("VALIDATED||SHUTTIMER", () => Button("_pause").Text == "End Now");
        using var dialogs = Ui.WatchDialogs(form => { form.DialogResult = DialogResult.Yes; form.Close(); });
        Button("_pause").PerformClick();
        Assert.True(dialogs.Saw("End ShutTimer"));
        Ui.PumpUntil(() => _timer.IsDisposed);
    }

    [Fact]
    public void Offline_counts_down_to_logout_and_reconnects()
    {
        SendAndWait("SETTIME||600", () => _timer.SecondsLeft > 590);
        // _toClient is cleared and a new accept started before the drop, so a non-null _toClient
        // later proves the client reconnected.
        _toClient = null;
        AcceptOne();
        _connection!.Close();
        Ui.PumpUntil(() => !_timer.ServerConnected);
        Ui.PumpUntil(() => Ui.Field<Label>(_timer, "_timeCaption").Text.StartsWith("OFFLINE · LOGOUT IN 5"));
        Ui.PumpUntil(() => _timer.ServerConnected && _toClient != null);
        Assert.Equal("TIME REMAINING", Ui.Field<Label>(_timer, "_timeCaption").Text);
        // With the listener stopped the client cannot reconnect. Setting _offlineLeft to 1 brings
        // the offline logout within about a second.
        _listener.Stop();
        _connection!.Close();
        Ui.PumpUntil(() => !_timer.ServerConnected);
        Ui.SetField(_session, "_offlineLeft", 1);
        Ui.PumpUntil(() => !_timer.Visible && _timer.SecondsLeft == 0);
    }

    public void Dispose()
    {
        // The session is disposed first, so it stops reconnecting before the listener goes away.
        _session.Dispose();
        _listener.Stop();
        _connection?.Close();
        if (!_timer.IsDisposed) _timer.Dispose();
    }
}
