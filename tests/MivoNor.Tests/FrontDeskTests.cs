/*
 * Drives the FrontDesk form end to end against a StandInServer. The constructor runs in a fixed
 * order: it starts the server on a loopback port with one operator account, writes a FrontDesk
 * config that points at that port, connects two TCP clients that each send a STATUS line, and only
 * then creates the form. SignIn answers the form's own sign-in dialog through Ui.WatchDialogs.
 * Tests then read the form's private fields or the commands each client queued. Snapshot asks the
 * server directly, so the server's state can be checked apart from the form.
 */
extern alias server;
using System.Collections.Concurrent;
using System.Net.Sockets;
using MivoNor.Client.Protocol;
using Xunit;
using StandInServer = server::MivoNor.Server.StandInServer;

namespace MivoNor.Tests;

/// <summary>
/// A real FrontDeskForm, signed in through its own dialog, against the server stand-in on a
/// loopback port with two connected clients.
/// </summary>
public sealed class FrontDeskTests : IDisposable
{
    private static readonly Type FormType = Type.GetType("MivoNor.FrontDesk.FrontDeskForm, MivoNor.FrontDesk")!;
    private readonly StandInServer _server = new();
    /// <summary>
    /// One entry per Connect call, in order: index 0 is PC-1 and index 1 is PC-2, which the action
    /// tests rely on.
    /// </summary>
    private readonly List<(TcpClient Tcp, ConcurrentQueue<string> Received)> _clients = [];
    private readonly Form _form;

    public FrontDeskTests()
    {
        Ui.Init();
        // The only account that the sign-in dialog can match; SignIn types "desk" and then each
        // given password.
        _server.Operators["desk"] = "s3cret";
        // Port 0 lets the OS choose a free port, and _server.Port is read afterwards for the
        // config and for every socket.
        _server.Start(0);
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MivoNor", "FrontDesk");
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "FrontDeskConfig.json"), $"{{\"ServerIp\":\"127.0.0.1\",\"ServerPort\":\"{_server.Port}\"}}");
        // PC-1 reports 3725 seconds, which the snapshot test expects as 1:02:05 (3600 + 120 + 5).
        Connect("STATUS||PC-1||alice||3725||FALSE");
        Connect("STATUS||PC-2||guest||0||FALSE");
        _form = (Form)Activator.CreateInstance(FormType)!;
    }

    private void Connect(string status)
    {
        var tcp = new TcpClient("127.0.0.1", _server.Port);
        var received = new ConcurrentQueue<string>();
        // Statuses go out Codec-encrypted, one per line; AutoFlush sends the line at once.
        new StreamWriter(tcp.GetStream()) { AutoFlush = true }.WriteLine(Codec.Encrypt(status));
        var reader = new StreamReader(tcp.GetStream());
        // A background thread decrypts every line that the server pushes to this client into its
        // queue, and it ends quietly once the socket is closed in Dispose.
        new Thread(() => { try { string? line; while ((line = reader.ReadLine()) != null) received.Enqueue(Codec.Decrypt(line)); } catch (IOException) { } }) { IsBackground = true }.Start();
        _clients.Add((tcp, received));
        // Gives the server time to register this client before the next client or the form
        // connects.
        Thread.Sleep(100);
    }

    /// <summary>A SNAPSHOT request as FrontDesk sends it; returns the decrypted answer.</summary>
    private string Snapshot(string token)
    {
        using var tcp = new TcpClient("127.0.0.1", _server.Port) { ReceiveTimeout = 5000 };
        // A FrontDesk request is FD62: followed by the encrypted JSON that carries the action and
        // the token.
        new StreamWriter(tcp.GetStream()) { AutoFlush = true }.WriteLine("FD62:" + Codec.Encrypt($"{{\"Action\":\"SNAPSHOT\",\"AuthToken\":\"{token}\"}}"));
        // The reply's first five characters are cut off before decrypting; ReceiveTimeout turns a
        // silent server into a failure after five seconds.
        return Codec.Decrypt(new StreamReader(tcp.GetStream()).ReadLine()![5..]);
    }

    private string Text(string field) => Ui.Field<Control>(_form, field).Text;

    private ListView Rows => Ui.Field<ListView>(_form, "_clients");

    private void Click(string text) => Ui.All(_form).OfType<Button>().First(b => b.Text == text).PerformClick();

    /// <summary>Shows the form and answers its sign-in dialog; returns what the dialog showed.</summary>
    private List<string> SignIn(params string[] passwords)
    {
        var shown = new List<string>();
        using var dialogs = Ui.WatchDialogs(dialog =>
        {
            // Text boxes are taken by their position in the control tree, with index 2 used as the
            // username and index 3 as the password.
            var boxes = Ui.All(dialog).OfType<TextBox>().ToArray();
            boxes[2].Text = "desk";
            foreach (string password in passwords)
            {
                boxes[3].Text = password;
                Ui.All(dialog).OfType<Button>().First(b => b.Text == "Sign in").PerformClick();
                // Waits for either outcome: the dialog closes on success, or a "not correct" label
                // appears and the dialog stays open for the next password.
                Ui.PumpUntil(() => dialog.IsDisposed || !dialog.Visible || Ui.All(dialog).OfType<Label>().Any(l => l.Text.Contains("not correct")));
                // Only a dialog that is still open is recorded, so shown holds the texts seen
                // after a refusal.
                if (!dialog.IsDisposed) shown.AddRange(Ui.All(dialog).Select(c => c.Text));
            }
        });
        _form.Show();
        // Sign-in counts as finished once the form holds a token and shows both clients as
        // connected.
        Ui.PumpUntil(() => Ui.Field<string?>(_form, "_authToken") != null && Text("_connected") == "Connected: 2");
        return shown;
    }

    [Fact]
    public void Sign_in_shows_a_refusal_then_signs_in_and_closing_signs_out()
    {
        var shown = SignIn("wrong", "s3cret");
        Assert.Contains("The username or password is not correct.", shown);
        string token = Ui.Field<string>(_form, "_authToken");
        Assert.Contains("In use", Snapshot(token));
        _form.Close();
        // The server's snapshot switching to "Sign in" shows that closing the form signed the
        // operator out.
        Ui.PumpUntil(() => Snapshot(token).Contains("Sign in"));
        // Lets the closing handler, which xunit waits for, finish on this thread.
        Ui.Pump(500);
    }

    [Fact]
    public void Snapshot_counts_rows_and_search_filter()
    {
        SignIn("s3cret");
        Ui.PumpUntil(() => Rows.Items.Count == 2);
        Assert.Equal(("In use: 1", "Listening · " + _server.Port), (Text("_inUse"), Text("_serverState")));
        var first = Rows.Items[0].SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text);
        Assert.Equal(["1", "PC-1", "alice", "1:02:05", "In use", "127.0.0.1"], first);
        // The filter applies as Text is set, without pumping; IDLE leaves only the PC-2 row.
        Ui.Field<TextBox>(_form, "_search").Text = "IDLE";
        Assert.Equal("PC-2", Assert.Single(Rows.Items.Cast<ListViewItem>()).SubItems[1].Text);
        // An address fragment keeps both rows, since both clients connect from 127.0.0.1.
        Ui.Field<TextBox>(_form, "_search").Text = "127.0";
        Assert.Equal(2, Rows.Items.Count);
    }

    [Fact]
    public void Actions_reach_the_selected_client_only_when_one_is_selected()
    {
        SignIn("s3cret");
        // Nothing is selected yet, so no command may be sent.
        Click("End Timer");
        Assert.Equal("Select a client first.", Text("_status"));
        Ui.PumpUntil(() => Rows.Items.Count == 2);
        Rows.Items[1].Selected = true;
        using var dialogs = Ui.WatchDialogs(dialog =>
        {
            // Answers every action's dialog the same way, so 5 minutes arrives as ALLOCATE||300.
            foreach (var minutes in Ui.All(dialog).OfType<NumericUpDown>()) minutes.Value = 5;
            foreach (var text in Ui.All(dialog).OfType<TextBox>()) text.Text = "Closing soon";
            Ui.All(dialog).OfType<Button>().Single().PerformClick();
        });
        foreach (string action in new[] { "Allocate Time", "Pause Client", "Unpause Client", "Send Message", "End Timer" }) Click(action);
        string[] expected = ["ALLOCATE||300", "PAUSE", "UNPAUSE", "MESSAGE||Closing soon", "ENDTIMER"];
        Ui.PumpUntil(() => _clients[1].Received.Count == expected.Length);
        // Sorted before comparing because the commands may arrive in any order.
        Assert.Equal(expected.OrderBy(x => x), _clients[1].Received.OrderBy(x => x));
        Assert.Empty(_clients[0].Received);
    }

    [Fact]
    public void An_expired_sign_in_asks_again_and_cancel_closes()
    {
        SignIn("s3cret");
        Ui.PumpUntil(() => Rows.Items.Count == 2);
        Rows.Items[0].Selected = true;
        // A token that the server does not know makes the next action fail its check.
        Ui.SetField(_form, "_authToken", "expired");
        using var dialogs = Ui.WatchDialogs(dialog => Ui.All(dialog).OfType<Button>().First(b => b.Text == "Cancel").PerformClick());
        Click("Pause Client");
        Ui.PumpUntil(() => _form.IsDisposed);
        Assert.True(dialogs.Saw("Sign in to MivoNor Server"));
        Assert.Empty(_clients[0].Received);
    }

    public void Dispose()
    {
        // The form goes first, while the server is still up; closing the sockets ends the reader
        // threads.
        if (!_form.IsDisposed) _form.Dispose();
        _server.Stop();
        foreach (var client in _clients) client.Tcp.Close();
    }
}
