/*
 * A Windows Forms operator console that signs in to a server over TCP, polls it once a second for
 * a list of client slots, and shows them in a searchable list. Buttons send commands such as
 * pause, allocate time or message for the selected slot. Each request opens a new TCP connection
 * and sends one line: the prefix followed by the encoded JSON request. It then reads one encoded
 * line back. The token obtained at sign-in is attached to every later request. When a reply
 * mentions signing in, the token is cleared and the sign-in dialog is shown again. The first
 * refresh and the timer start only after sign-in succeeds.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace MivoNor.FrontDesk;

internal sealed class FrontDeskForm : Form
{
	/// <summary>
	/// Marks both outgoing and incoming lines; SendAsync rejects any reply line that does not start
	/// with it.
	/// </summary>
	private const string TcpPrefix = "FD62:";
	/// <summary>
	/// Loaded once; the sign-in dialog overwrites ServerIp and ServerPort and saves them, and
	/// SendAsync reads both on every connection.
	/// </summary>
	private readonly FrontDeskConfig _config = FrontDeskConfig.Load();
	private readonly ListView _clients = new();
	private readonly TextBox _search = new();
	private readonly Label _connected = new();
	private readonly Label _inUse = new();
	private readonly Label _serverState = new();
	private readonly Label _status = new();
	/// <summary>
	/// A UI-thread timer, so Tick handlers can update controls directly without marshalling.
	/// </summary>
	private readonly System.Windows.Forms.Timer _timer = new() { Interval = 1000 };
	/// <summary>
	/// Last successful client list, replaced as a whole on each refresh; a failed refresh leaves it
	/// in place, so the old rows stay visible.
	/// </summary>
	private FrontDeskClient[] _snapshot = [];
	/// <summary>
	/// Stops overlapping refreshes when a timer tick, the Refresh button or an action fires while
	/// an earlier request is still awaiting.
	/// </summary>
	private bool _refreshing;
	/// <summary>
	/// Null until sign-in succeeds; RefreshAsync does nothing while it is empty.
	/// </summary>
	private string? _authToken;
	private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };
	/// <summary>
	/// Requests that target no client (SNAPSHOT, LOGIN, LOGOUT) keep the defaults Slot -1 and
	/// Minutes 0.
	/// </summary>
	private sealed record FrontDeskRequest(string Action, int Slot = -1, int Minutes = 0, string? Text = null, string? Username = null, string? Password = null, string? AuthToken = null);
	private sealed record FrontDeskClient(int Slot, string Computer, string User, string TimeLeft, string State, string Ip, bool Authenticated);
	/// <summary>
	/// Every field after Message has a default, so a reply that omits it still deserializes.
	/// </summary>
	private sealed record FrontDeskResponse(bool Success, string Message, bool Listening = false, int Port = 0, FrontDeskClient[]? Clients = null, string? AuthToken = null, string? OperatorName = null);

	public FrontDeskForm()
	{
		Text = "MivoNor FrontDesk";
		StartPosition = FormStartPosition.CenterScreen;
		AutoScaleMode = AutoScaleMode.Dpi;
		ClientSize = new Size(1180, 700);
		MinimumSize = new Size(850, 480);
		Font = new Font("Segoe UI", 9F);
		BackColor = Color.FromArgb(16, 18, 28);
		ForeColor = Color.FromArgb(236, 240, 248);

		// A missing or unreadable icon file is ignored and the form keeps its default icon.
		try
		{
			Icon = new Icon(Path.Combine(AppContext.BaseDirectory, "gs.ico"));
		}
		catch { }

		Panel statusBar = new()
		{
			Dock = DockStyle.Bottom,
			Height = 70,
			BackColor = Color.FromArgb(24, 28, 40)
		};
		_status.Dock = DockStyle.Fill;
		_status.Padding = new Padding(10, 0, 0, 0);
		_status.TextAlign = ContentAlignment.MiddleLeft;
		_status.ForeColor = Color.FromArgb(148, 156, 176);
		_status.Text = "Connecting to MivoNor Server…";
		statusBar.Controls.Add(_status);

		Panel header = BuildHeader();

		Panel actionColumn = BuildRightActionPanel();

		Panel center = BuildCenterPanel();


		// Docking runs from the last added control to the first, so the status bar and header
		// claim the edges, then the action column, and the Fill panel added first takes what is
		// left.
		Controls.Add(center);
		Controls.Add(actionColumn);
		Controls.Add(header);
		Controls.Add(statusBar);

		// Errors cannot escape this handler because RefreshAsync catches them itself.
		_timer.Tick += async (_, _) => await RefreshAsync();
		Shown += async (_, _) =>
		{
			// Cancelling sign-in closes the whole form, so nothing is polled without a token.
			if (!await SignInAsync())
			{
				Close();
				return;
			}
			await RefreshAsync();
			_timer.Start();
		};
		FormClosed += async (_, _) =>
		{
			_timer.Stop();
			// Logout is best-effort: failures are ignored, and the request is bounded by the
			// 2-second timeout in SendAsync.
			if (!string.IsNullOrWhiteSpace(_authToken))
			{
				try { await SendAsync(new FrontDeskRequest("LOGOUT", AuthToken: _authToken)); }
				catch { }
			}
		};
	}

	private Panel BuildCenterPanel()
	{
		Panel panel = new()
		{
			Dock = DockStyle.Fill,
			BackColor = BackColor,
			Padding = new Padding(12, 12, 12, 12)
		};
		Panel searchWrap = new()
		{
			Dock = DockStyle.Top,
			Height = 50,
			Margin = new Padding(0, 8, 0, 8),
			BackColor = Color.Transparent
		};
		_search.AccessibleDescription = "Search clients by computer, username, IP, state...";
		_search.Dock = DockStyle.Fill;
		_search.Font = new Font("Segoe UI", 10f);
		StyleInput(_search);
		// Filtering reuses the cached snapshot, so typing makes no network call.
		_search.TextChanged += (_, _) => RenderRows();
		searchWrap.Controls.Add(_search);

		_clients.Dock = DockStyle.Fill;
		_clients.View = View.Details;
		_clients.FullRowSelect = true;
		_clients.GridLines = true;
		_clients.HideSelection = false;
		_clients.BackColor = BackColor;
		_clients.ForeColor = Color.FromArgb(236, 240, 248);
		_clients.Columns.Add("#", 50);
		_clients.Columns.Add("Computer", 380);
		_clients.Columns.Add("Username", 300);
		_clients.Columns.Add("Time Left", 250);
		_clients.Columns.Add("State", 250);
		_clients.Columns.Add("IP", 250);

		// The Fill list is added first so the search box, added last, docks on top before the list
		// fills the rest.
		panel.Controls.Add(_clients);
		panel.Controls.Add(searchWrap);
		return panel;
	}

	private Panel BuildHeader()
	{
		Panel header = new()
		{
			Dock = DockStyle.Top,
			Height = 100,
			BackColor = Color.FromArgb(24, 28, 40),
			Padding = new Padding(16, 10, 16, 10)
		};
		FlowLayoutPanel left = new()
		{
			Dock = DockStyle.Left,
			AutoSize = true,
			FlowDirection = FlowDirection.TopDown,
			WrapContents = false,
			BackColor = Color.Transparent
		};
		Label title = new()
		{
			Text = "MivoNor FrontDesk",
			AutoSize = true,
			Font = new Font("Segoe UI Semibold", 16f, FontStyle.Bold),
			ForeColor = Color.FromArgb(236, 240, 248),
			Margin = new Padding(0, 0, 0, 2)
		};
		Label subtitle = new()
		{
			Text = "Live client view from the MivoNor Server",
			AutoSize = true,
			ForeColor = Color.FromArgb(148, 156, 176),
			Margin = Padding.Empty
		};
		left.Controls.AddRange([title, subtitle]);
		header.Controls.Add(left);

		FlowLayoutPanel stats = new()
		{
			Dock = DockStyle.Right,
			AutoSize = true,
			FlowDirection = FlowDirection.LeftToRight,
			WrapContents = false,
			Padding = new Padding(0, 10, 0, 0),
			BackColor = Color.Transparent
		};
		StyleStat(_connected, "Connected: 0");
		StyleStat(_inUse, "In use: 0");
		StyleStat(_serverState, "Server offline");
		stats.Controls.AddRange([_connected, _inUse, _serverState]);
		header.Controls.Add(stats);
		return header;
	}

	private Panel BuildRightActionPanel()
	{
		Panel column = new()
		{
			Dock = DockStyle.Right,
			Width = 250,
			BackColor = Color.FromArgb(24, 28, 40),
			Padding = new Padding(12, 14, 12, 14)
		};

		FlowLayoutPanel flow = new()
		{
			Dock = DockStyle.Fill,
			FlowDirection = FlowDirection.TopDown,
			WrapContents = false,
			BackColor = Color.Transparent
		};

		// Buttons are added to the top-down flow in call order, which sets their vertical order.
		Button AddButton(string text, Action action)
		{
			Button button = new()
			{
				Text = text,
				Size = new Size(230, 60),
				Margin = new Padding(0, 0, 0, 8),
				FlatStyle = FlatStyle.Flat,
				BackColor = Color.FromArgb(36, 42, 58),
				ForeColor = Color.FromArgb(236, 240, 248),
				Font = new Font("Segoe UI Semibold", 9.5f, FontStyle.Bold)
			};
			button.FlatAppearance.BorderColor = Color.FromArgb(48, 54, 72);
			button.Click += (_, _) => action();
			flow.Controls.Add(button);
			return button;
		}

		AddButton("Allocate Time", () => Allocate());
		AddButton("Pause Client", () => SendAction("PAUSE"));
		AddButton("Unpause Client", () => SendAction("UNPAUSE"));
		AddButton("Send Message", () => MessageClient());
		AddButton("End Timer", () => SendAction("ENDTIMER"));

		Panel spacer = new()
		{
			Height = 10,
			Width = 250
		};
		flow.Controls.Add(spacer);
		// The returned Task is discarded here; RefreshAsync handles its own errors.
		AddButton("Refresh Data", () => RefreshAsync());

		column.Controls.Add(flow);
		return column;
	}

	private static void StyleStat(Label label, string text)
	{
		label.Text = text;
		label.AutoSize = true;
		label.ForeColor = Color.FromArgb(212, 175, 55);
		label.Font = new Font("Segoe UI Semibold", 10f, FontStyle.Bold);
		label.Margin = new Padding(4, 4, 12, 0);
	}

	private static void StyleInput(TextBox input)
	{
		input.BackColor = Color.FromArgb(36, 42, 58);
		input.ForeColor = Color.FromArgb(236, 240, 248);
		input.BorderStyle = BorderStyle.FixedSingle;
	}

	private async Task RefreshAsync()
	{
		// Bails out on re-entry or once the form is disposed, where touching controls would throw.
		if (_refreshing || IsDisposed) return;
		_refreshing = true;
		try
		{
			// This return still passes through finally, so the guard flag is reset.
			if (string.IsNullOrWhiteSpace(_authToken)) return;
			FrontDeskResponse response = await SendAsync(new FrontDeskRequest("SNAPSHOT", AuthToken: _authToken));
			if (!response.Success)
			{
				_serverState.Text = "Server offline";
				_status.Text = response.Message;
				return;
			}
			// A reply without Clients yields an empty list rather than null.
			_snapshot = response.Clients ?? [];
			// A client counts as in use if authenticated or its state text contains either phrase.
			// For example, clients flagged true/"Idle", false/"In use" and false/"Idle" give 2.
			int inUse = _snapshot.Count(client => client.Authenticated || client.State.Contains("logged in", StringComparison.OrdinalIgnoreCase) || client.State.Contains("in use", StringComparison.OrdinalIgnoreCase));
			_connected.Text = $"Connected: {_snapshot.Length}";
			_inUse.Text = $"In use: {inUse}";
			// For example, a listener on port 1001 shows "Listening · 1001".
			_serverState.Text = response.Listening ? $"Listening · {response.Port}" : "Server offline";
			_status.Text = response.Listening ? "Connected to the MivoNor Server" : "The server listener is offline";
			RenderRows();
		}
		catch (Exception ex)
		{
			// Connection, timeout, port-validation and parse errors all land here; the previous
			// snapshot is kept.
			_serverState.Text = "Server offline";
			_status.Text = "Could not connect to MivoNor Server: " + ex.Message;
		}
		finally
		{
			_refreshing = false;
		}
	}

	private void RenderRows()
	{
		// The selection is captured by slot before the rows are cleared so it can be restored on
		// the rebuilt rows.
		int? selectedSlot = Selected()?.Slot;
		_clients.BeginUpdate();
		try
		{
			_clients.Items.Clear();
			string filter = _search.Text.Trim();
			// An empty filter shows every client. Otherwise there is a case-insensitive substring
			// match on computer, user, IP or state; slot and time left are not searched.
			foreach (FrontDeskClient client in _snapshot.Where(client => filter.Length == 0 ||
				client.Computer.Contains(filter, StringComparison.OrdinalIgnoreCase) ||
				client.User.Contains(filter, StringComparison.OrdinalIgnoreCase) ||
				client.Ip.Contains(filter, StringComparison.OrdinalIgnoreCase) ||
				client.State.Contains(filter, StringComparison.OrdinalIgnoreCase)))
			{
				// Slots display 1-based (slot 0 shows "1"). Tag keeps the record so Selected can
				// read it back.
				ListViewItem item = new((client.Slot + 1).ToString()) { Tag = client, UseItemStyleForSubItems = true };
				item.SubItems.Add(client.Computer);
				item.SubItems.Add(client.User);
				item.SubItems.Add(client.TimeLeft);
				item.SubItems.Add(client.State);
				item.SubItems.Add(client.Ip);
				// Striping follows slot parity rather than row position, so a client keeps its
				// shade when the filter hides others.
				item.BackColor = client.Slot % 2 == 0 ? Color.FromArgb(24, 28, 40) : BackColor;
				if (selectedSlot == client.Slot)
					item.Selected = true;
				_clients.Items.Add(item);
			}
		}
		finally
		{
			_clients.EndUpdate();
		}
	}

	private FrontDeskClient? Selected()
	{
		// Only the first selected row is used.
		return _clients.SelectedItems.Count == 0 ? null : _clients.SelectedItems[0].Tag as FrontDeskClient;
	}

	/// <summary>
	/// async void because it is called from button Action lambdas; every failure is caught here and
	/// shown in the status bar.
	/// </summary>
	private async void SendAction(string action, int minutes = 0, string? text = null)
	{
		FrontDeskClient? client = Selected();
		if (client == null)
		{
			_status.Text = "Select a client first.";
			return;
		}

		try
		{
			FrontDeskResponse response = await SendAsync(new FrontDeskRequest(action, client.Slot, minutes, text, AuthToken: _authToken));
			_status.Text = response.Message;
			// An expired session is detected only from the message text. The token is cleared and
			// sign-in is shown again, and cancelling closes the form.
			if (response.Message.Contains("Sign in", StringComparison.OrdinalIgnoreCase))
			{
				_authToken = null;
				if (!await SignInAsync()) { Close(); return; }
			}
			// Refreshes after every action, including after re-sign-in; the action that failed is
			// not resent.
			await RefreshAsync();
		}
		catch (Exception ex)
		{
			_status.Text = ex.Message;
		}
	}

	private void Allocate()
	{
		FrontDeskClient? client = Selected();
		if (client == null)
		{
			_status.Text = "Select a client first.";
			return;
		}

		using Form dialog = new()
		{
			Text = "Allocate time",
			StartPosition = FormStartPosition.CenterParent,
			FormBorderStyle = FormBorderStyle.FixedDialog,
			MinimizeBox = false,
			MaximizeBox = false,
			ClientSize = new Size(500, 230),
			BackColor = Color.FromArgb(24, 28, 40),
			ForeColor = ForeColor
		};
		Label label = new() 
		{ 
			Text = "Minutes for " + client.Computer, 
			AutoSize = true, 
			Location = new Point(16, 16),
			Width = 440
		};
		// Range is 1 to 10080 minutes (7 × 24 × 60), defaulting to 60.
		NumericUpDown minutes = new() 
		{ 
			Minimum = 1, 
			Maximum = 10080, 
			Value = 60, 
			Location = new Point(36, 88),
			Width = 430
		};
		Button ok = new() 
		{ 
			Text = "Allocate", 
			DialogResult = DialogResult.OK, 
			Location = new Point(260, 148),
			Width = 200,
			Height = 50
		};
		dialog.Controls.AddRange([label, minutes, ok]);
		dialog.AcceptButton = ok;
		// Timer refreshes keep running while the dialog is modal; SendAction re-reads the
		// selection, which RenderRows preserves by slot.
		if (dialog.ShowDialog(this) == DialogResult.OK) SendAction("ALLOCATE", (int)minutes.Value);
	}

	private void MessageClient()
	{
		FrontDeskClient? client = Selected();
		if (client == null)
		{
			_status.Text = "Select a client first.";
			return;
		}

		using Form message = new()
		{
			Text = "Message " + client.Computer,
			StartPosition = FormStartPosition.CenterParent,
			FormBorderStyle = FormBorderStyle.FixedDialog,
			MinimizeBox = false,
			MaximizeBox = false,
			ClientSize = new Size(380, 180),
			BackColor = Color.FromArgb(24, 28, 40),
			ForeColor = ForeColor
		};
		TextBox text = new() { Location = new Point(16, 20), Width = 348 };
		Button send = new() { Text = "Send", DialogResult = DialogResult.OK, Location = new Point(264, 88), Width = 100, Height = 50 };
		message.Controls.AddRange([text, send]);
		message.AcceptButton = send;
		// Blank or whitespace-only text sends nothing; otherwise the text is trimmed before
		// sending.
		if (message.ShowDialog(this) == DialogResult.OK && !string.IsNullOrWhiteSpace(text.Text)) SendAction("MESSAGE", text: text.Text.Trim());
	}

	private async Task<FrontDeskResponse> SendAsync(FrontDeskRequest request)
	{
		using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(2));
		// A blank address or "." falls back to the loopback address.
		string ip = string.IsNullOrWhiteSpace(_config.ServerIp) || _config.ServerIp.Trim() == "." ? "127.0.0.1" : _config.ServerIp.Trim();
		// The port is checked on every call; the exception reaches the caller's catch and is shown
		// as status text.
		if (!int.TryParse(_config.ServerPort, out int port) || port is < 1 or > 65535) throw new InvalidOperationException("Enter a valid server TCP port between 1 and 65535.");
		using TcpClient client = new();
		await client.ConnectAsync(ip, port, timeout.Token);
		using NetworkStream stream = client.GetStream();
		using StreamReader reader = new(stream, Encoding.ASCII, false, 1024, leaveOpen: true);
		using StreamWriter writer = new(stream, Encoding.ASCII, 1024, leaveOpen: true) { AutoFlush = true };
		string encryptedRequest = TcpPrefix + Encrypt(JsonSerializer.Serialize(request, JsonOptions));
		await writer.WriteLineAsync(encryptedRequest.AsMemory(), timeout.Token);
		string? encryptedLine = await reader.ReadLineAsync(timeout.Token);
		// Null means the server closed the connection without replying.
		if (encryptedLine == null || !encryptedLine.StartsWith(TcpPrefix, StringComparison.Ordinal))
			throw new IOException("The server did not return a valid FrontDesk response. Confirm the server is updated and listening on this port.");
		string cipher = encryptedLine[TcpPrefix.Length..];
		// A JSON "null" body becomes a failed response instead of null.
		return JsonSerializer.Deserialize<FrontDeskResponse>(Decrypt(cipher), JsonOptions) ?? new FrontDeskResponse(false, "The server returned no response.", false, 0, null, null, null);
	}

	/// <summary>
	/// Reverses the string, then writes each character as three digits: its code plus 500, with the
	/// digits reversed. For example, 'z' (122) becomes 622, written "226"; 'A' (65) becomes 565,
	/// written "565".
	/// </summary>
	private static string Encrypt(string value)
	{
		char[] chars = value.ToCharArray();
		Array.Reverse(chars);
		StringBuilder builder = new(chars.Length * 3);
		foreach (char ch in chars)
		{
			char[] digits = (ch + 500).ToString().ToCharArray();
			Array.Reverse(digits);
			// PadLeft and the last-three slice force exactly three digits per character, which
			// Decrypt relies on.
			builder.Append(new string(digits).PadLeft(3, '0')[^3..]);
		}
		return builder.ToString();
	}

	/// <summary>
	/// Reverses Encrypt: it reads three-digit groups, reverses each, subtracts 500 and finally
	/// reverses the whole string. For example, "226" gives 622 − 500 = 122, which is 'z'. Groups
	/// that fail to parse, and 1–2 trailing characters, are dropped.
	/// </summary>
	private static string Decrypt(string cipher)
	{
		StringBuilder builder = new();
		for (int i = 0; i + 2 < cipher.Length; i += 3)
		{
			char[] digits = cipher.Substring(i, 3).ToCharArray();
			Array.Reverse(digits);
			if (int.TryParse(new string(digits), out int value))
				builder.Append((char)(value - 500));
		}
		char[] chars = builder.ToString().ToCharArray();
		Array.Reverse(chars);
		return new string(chars);
	}

	/// <summary>
	/// Returns true only when the dialog result is OK, which is set only after a successful login
	/// that returned a token.
	/// </summary>
	private async Task<bool> SignInAsync()
	{
		using Form dialog = new()
		{
			Text = "Sign in to MivoNor Server",
			StartPosition = FormStartPosition.CenterParent,
			FormBorderStyle = FormBorderStyle.FixedDialog,
			MinimizeBox = false,
			MaximizeBox = false,
			ShowInTaskbar = false,
			ClientSize = new Size(650, 420),
			BackColor = BackColor,
			ForeColor = ForeColor,
			Font = Font
		};
		FlowLayoutPanel root = new() { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(20), BackColor = Color.Transparent };
		dialog.Controls.Add(root);
		Label prompt = new() { Text = "Use an enabled Server Operator account.", AutoSize = true, ForeColor = ForeColor, Margin = new Padding(0, 0, 0, 14) };
		root.Controls.Add(prompt);
		FlowLayoutPanel ipRow = new() { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, Margin = new Padding(0, 0, 0, 10), BackColor = Color.Transparent };
		Label ipLabel = new() { Text = "Server IP", AutoSize = true, ForeColor = ForeColor, Padding = new Padding(0, 6, 8, 0), Width = 80 };
		TextBox ipInput = new() { Text = _config.ServerIp, Width = 260, Height=28 };
		StyleInput(ipInput);
		Label portLabel = new() { Text = "Port", AutoSize = true, ForeColor = ForeColor, Padding = new Padding(12, 6, 6, 0) };
		// A blank saved port is shown as 1001, matching the default used on save.
		TextBox portInput = new() { Text = string.IsNullOrWhiteSpace(_config.ServerPort) ? "1001" : _config.ServerPort, Width = 80, Height = 28 };
		StyleInput(portInput);
		ipRow.Controls.AddRange([ipLabel, ipInput, portLabel, portInput]);
		root.Controls.Add(ipRow);
		FlowLayoutPanel userRow = new() { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, Margin = new Padding(0, 0, 0, 10), BackColor = Color.Transparent };
		Label userLabel = new() { Text = "Username", AutoSize = true, ForeColor = ForeColor, Padding = new Padding(0, 6, 8, 0), Width = 80 };
		// Prefilled with the current Windows account name.
		TextBox username = new() { Text = Environment.UserName, Width = 396, Height = 28 };
		StyleInput(username);
		userRow.Controls.AddRange([userLabel, username]);
		root.Controls.Add(userRow);
		FlowLayoutPanel passwordRow = new() { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, Margin = new Padding(0, 0, 0, 10), BackColor = Color.Transparent };
		Label passwordLabel = new() { Text = "Password", AutoSize = true, ForeColor = ForeColor, Padding = new Padding(0, 6, 8, 0), Width = 80 };
		TextBox password = new() { Width = 396, Height = 28, UseSystemPasswordChar = true};
		StyleInput(password);
		passwordRow.Controls.AddRange([passwordLabel, password]);
		root.Controls.Add(passwordRow);
		Label status = new() { AutoSize = false, Size = new Size(670, 50), ForeColor = Color.FromArgb(255, 191, 105), Margin = new Padding(0, 2, 0, 10) };
		root.Controls.Add(status);
		FlowLayoutPanel actions = new() { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, WrapContents = false, Width = 670, Margin = new Padding(0, 4, 0, 0), BackColor = Color.Transparent };
		// DialogResult None keeps a click from closing the dialog; the Click handler closes it
		// only on success.
		Button signIn = new() { Text = "Sign in", Size = new Size(130, 50), DialogResult = DialogResult.None, Margin = new Padding(0), BackColor = Color.FromArgb(212, 175, 55), ForeColor = Color.FromArgb(16, 18, 28), FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI Semibold", 9.5f, FontStyle.Bold) };
		signIn.FlatAppearance.BorderSize = 0;
		Button cancel = new() { Text = "Cancel", Size = new Size(130, 50), DialogResult = DialogResult.Cancel, Margin = new Padding(0, 0, 10, 0), BackColor = Color.FromArgb(36, 42, 58), ForeColor = ForeColor, FlatStyle = FlatStyle.Flat };
		actions.Controls.AddRange([signIn, cancel]);
		root.Controls.Add(actions);
		// Cancel or Escape gives DialogResult.Cancel, so SignInAsync returns false.
		dialog.CancelButton = cancel;
		signIn.Click += async (_, _) =>
		{
			signIn.Enabled = false;
			try
			{
				// The address is saved before the login attempt, so it persists even when sign-in
				// fails.
				_config.ServerIp = string.IsNullOrWhiteSpace(ipInput.Text) ? "127.0.0.1" : ipInput.Text.Trim();
				_config.ServerPort = string.IsNullOrWhiteSpace(portInput.Text) ? "1001" : portInput.Text.Trim();
				_config.Save();
				// The username is trimmed but the password is sent as typed; no AuthToken is
				// attached.
				FrontDeskResponse response = await SendAsync(new FrontDeskRequest("LOGIN", Username: username.Text.Trim(), Password: password.Text));
				if (response.Success && !string.IsNullOrWhiteSpace(response.AuthToken))
				{
					_authToken = response.AuthToken;
					_status.Text = response.Message;
					dialog.DialogResult = DialogResult.OK;
					dialog.Close();
				}
				else
				{
					status.Text = response.Message;
				}
			}
			catch (Exception ex)
			{
				status.Text = "Cannot reach the server: " + ex.Message;
			}
			finally
			{
				// The button is re-enabled only if the dialog is still alive, allowing a retry
				// after failure.
				if (!dialog.IsDisposed)
					signIn.Enabled = true;
			}
		};
		// Enter triggers the same handler as clicking Sign in.
		dialog.AcceptButton = signIn;
		return dialog.ShowDialog(this) == DialogResult.OK;
	}
}
