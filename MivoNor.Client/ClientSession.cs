using System.Net.Sockets;
using System.Text;
using MivoNor.Client.Forms;
using MivoNor.Client.Protocol;
using MivoNor.Client.Settings;

namespace MivoNor.Client;

/// <summary>
/// Joins the timer window, the Dispatcher and the connection to the MivoNor Server. Lines are read
/// on a background thread and handled on the timer's UI thread; every other member runs there too.
/// </summary>
public sealed class ClientSession : IDisposable
{
    private const int OfflineSeconds = 60;
    private const int RetrySeconds = 3;
    private readonly AppConfig _cfg;
    private readonly TimerForm _timer;
    private readonly Dispatcher _dispatcher;
    /// <summary>
    /// A Windows Forms timer raises Tick on the UI thread, so Tick can touch the window directly.
    /// </summary>
    private readonly System.Windows.Forms.Timer _tick = new() { Interval = 1000 };
    private readonly CancellationTokenSource _stop = new();
    private readonly object _sendLock = new();
    private TcpClient? _client;
    private StreamWriter? _writer;
    private bool _hourFormat = true;
    private bool _sessionEnded;
    private int _offlineLeft = OfflineSeconds;

    public ClientSession(AppConfig cfg, TimerForm timer, Dispatcher dispatcher)
    {
        _cfg = cfg;
        _timer = timer;
        _dispatcher = dispatcher;
        WireDispatcher();
        _timer.AddTicketRequested += AskForTicket;
        _timer.LogOffRequested += EndSession;
        _timer.EndTimerRequested += _timer.Close;
        _timer.PauseChanged += _ => SendStatus();
        _tick.Tick += (_, _) => Tick();
    }

    public void Start()
    {
        // The network thread hands lines over with BeginInvoke, which needs the window handle.
        _ = _timer.Handle;
        _timer.ServerConnected = false;
        _timer.Render(_hourFormat);
        _tick.Start();
        new Thread(ConnectLoop) { IsBackground = true, Name = "MivoNor server connection" }.Start();
    }

    private void WireDispatcher()
    {
        _dispatcher.SetTimeSeconds += SetTime;
        // ALLOCATE and DEALLOCATE are in seconds, and ADDTIME is in minutes: 15 minutes adds 900
        // seconds.
        _dispatcher.AllocateSeconds += seconds => SetTime(_timer.SecondsLeft + seconds);
        _dispatcher.DeallocateSeconds += seconds => SetTime(_timer.SecondsLeft - seconds);
        _dispatcher.AddTime += minutes => SetTime(_timer.SecondsLeft + minutes * 60);
        _dispatcher.AddTimeFailed += ShowMessage;
        _dispatcher.Pause += () => SetPaused(true);
        _dispatcher.Unpause += () => SetPaused(false);
        _dispatcher.AllowPause += value => _timer.AllowPause = value;
        // NOUNPAUSE TRUE forbids unpausing, so the flag is inverted here.
        _dispatcher.NoUnpause += value => _timer.AllowUnpause = !value;
        _dispatcher.AllowTime += value => _timer.AllowTime = value;
        _dispatcher.AllowPrint += value => _timer.AllowPrint = value;
        _dispatcher.ShowAdminTools += value => { _timer.IsAdmin = value; _timer.Render(_hourFormat); };
        _dispatcher.TimeFormat += value => _timer.Render(_hourFormat = value);
        _dispatcher.Validated += (accepted, payload) => { if (accepted) _timer.UserName = payload; };
        _dispatcher.Skin += value => { _cfg.SkinMode = value; _cfg.Save(); _timer.ApplySkinMode(value); };
        _dispatcher.TopBar += value => { _cfg.TopBar = value; _cfg.Save(); _timer.ApplyTopBar(value); };
        _dispatcher.TopBarMov += value => { _cfg.TopBarMovable = value; _cfg.Save(); _timer.Movable = value; };
        // The new address is used at the next connect.
        _dispatcher.ServerIp += ip => { _cfg.ServerIp = ip; _cfg.Save(); };
        // Only PORT is acted on; other SAVESETTING keys are ignored here. The stored text is
        // parsed at the next connect.
        _dispatcher.SaveSettingCmd += (key, value) => { if (key == "PORT") { _cfg.ServerPort = value; _cfg.Save(); } };
        _dispatcher.Message += ShowMessage;
        _dispatcher.HideClient += _timer.HideToMiniTimer;
        _dispatcher.ShowClient += _timer.RestoreFromMiniTimer;
        _dispatcher.EndTimer += EndSession;
    }

    private void ConnectLoop()
    {
        while (!_stop.IsCancellationRequested)
        {
            try
            {
                using var client = new TcpClient();
                // Any failure, including a non-numeric stored port, lands in the catch below. The
                // attempt is then retried every RetrySeconds.
                client.Connect(_cfg.ServerIp, int.Parse(_cfg.ServerPort));
                using var stream = client.GetStream();
                using var reader = new StreamReader(stream, Encoding.ASCII);
                // The writer is published under the same lock that Send uses, so the UI thread
                // sees either no writer or a complete one.
                lock (_sendLock)
                {
                    _client = client;
                    _writer = new StreamWriter(stream, Encoding.ASCII) { AutoFlush = true };
                }
                Post(OnConnected);
                string? line;
                while ((line = reader.ReadLine()) != null)
                {
                    string command = Codec.Decrypt(line);
                    // command is a new local on each pass, so every posted closure handles its own
                    // line.
                    Post(() => _dispatcher.Handle(command));
                }
            }
            catch
            {
                // A refused or dropped connection is retried below.
            }
            // This is cleared before the disconnected flag is posted, so sends after a drop find
            // no writer and do nothing.
            lock (_sendLock)
            {
                _client = null;
                _writer = null;
            }
            Post(() => _timer.ServerConnected = false);
            // Cancelling _stop in Dispose ends this wait early.
            _stop.Token.WaitHandle.WaitOne(TimeSpan.FromSeconds(RetrySeconds));
        }
    }

    private void Post(Action action)
    {
        // The IsDisposed check does not cover a window that closes before BeginInvoke runs. The
        // catch drops that action instead.
        try { if (!_timer.IsDisposed) _timer.BeginInvoke(action); }
        catch (InvalidOperationException) { }
    }

    private void OnConnected()
    {
        _timer.ServerConnected = true;
        // Each reconnect gives a full OfflineSeconds again for the next outage.
        _offlineLeft = OfflineSeconds;
        _timer.SetDisconnectCountdown(null);
        SendStatus();
    }

    /// <summary>
    /// Runs each second: the time left counts down unless paused or unlimited, and while the server
    /// is unreachable the offline countdown runs; either reaching 0 ends the session.
    /// </summary>
    private void Tick()
    {
        if (_timer.SecondsLeft > 0 && !_timer.Paused && !_timer.Unlimited)
        {
            _timer.SecondsLeft--;
            if (_timer.SecondsLeft == 0) EndSession();
        }
        // Once the countdown reaches 0 it stays there until a reconnect, so EndSession runs once
        // per outage.
        if (!_timer.ServerConnected && _offlineLeft > 0)
        {
            _timer.SetDisconnectCountdown(--_offlineLeft);
            if (_offlineLeft == 0) EndSession();
        }
        _timer.Render(_hourFormat);
        SendStatus();
    }

    /// <summary>
    /// Time given while the timer is hidden for a session end shows it again.
    /// </summary>
    private void SetTime(int seconds)
    {
        // Time never goes below 0: 30 seconds left minus 100 gives 0. Reaching 0 here does not end
        // the session, because only Tick's own decrement does.
        _timer.SecondsLeft = Math.Max(0, seconds);
        if (_sessionEnded && _timer.SecondsLeft > 0)
        {
            _sessionEnded = false;
            _timer.RestoreFromMiniTimer();
        }
        _timer.Render(_hourFormat);
        SendStatus();
    }

    private void SetPaused(bool paused)
    {
        // Toggling only on a change makes a repeated PAUSE or UNPAUSE do nothing.
        if (_timer.Paused != paused) _timer.TogglePause();
    }

    private void EndSession()
    {
        _timer.SecondsLeft = 0;
        _sessionEnded = true;
        // When the server is unreachable, the LOGOFF line is dropped.
        Send("LOGOFF");
        _timer.HideTimerForSessionEnd();
    }

    private void AskForTicket()
    {
        using var dialog = new TicketCredentialsForm();
        if (dialog.ShowDialog(_timer) == DialogResult.OK)
            Send($"TICKET||{dialog.TicketUsername}||{dialog.TicketPassword}");
    }

    private void ShowMessage(string text)
    {
        MessageBox.Show(_timer, text, "MivoNor", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private void SendStatus()
    {
        Send($"STATUS||{Environment.MachineName}||{_timer.UserName}||{_timer.SecondsLeft}||{(_timer.Paused ? "TRUE" : "FALSE")}");
    }

    private void Send(string line)
    {
        lock (_sendLock)
        {
            // A failed write is dropped; only ConnectLoop replaces the connection.
            try { _writer?.WriteLine(Codec.Encrypt(line)); }
            catch (IOException) { }
        }
    }

    public void Dispose()
    {
        // Cancelling first lets ConnectLoop exit instead of reconnecting.
        _stop.Cancel();
        _tick.Dispose();
        // Closing the client ends the ReadLine blocked on the network thread.
        lock (_sendLock) _client?.Close();
    }
}
