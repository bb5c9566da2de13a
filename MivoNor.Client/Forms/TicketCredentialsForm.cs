/*
 * Shows a modal dialog that collects a ticket username and password, each limited to 32
 * characters, in a single top-down flow panel. After a DialogResult of OK, the caller reads
 * TicketUsername, which is trimmed, and TicketPassword, which is returned as typed. The Add button
 * keeps the dialog open until both fields are filled. Enter and Escape map to Add and Cancel
 * through AcceptButton and CancelButton.
 */
using System.Drawing;

namespace MivoNor.Client.Forms;

public sealed class TicketCredentialsForm : Form
{
    private readonly TextBox _username = new() { MaxLength = 32 };
    private readonly TextBox _password = new() { MaxLength = 32, UseSystemPasswordChar = true };

    /// <summary>
    /// Leading and trailing spaces are dropped from the username but not from the password, so
    /// spaces in a password count.
    /// </summary>
    public string TicketUsername => _username.Text.Trim();
    public string TicketPassword => _password.Text;

    public TicketCredentialsForm()
    {
        Text = "Add Ticket Time";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        MaximizeBox = false;
        ShowInTaskbar = false;
        ClientSize = new Size(560, 480);
        MinimumSize = new Size(520, 470);
        AutoScaleMode = AutoScaleMode.Dpi;
        BackColor = Color.FromArgb(16, 18, 28);
        ForeColor = Color.FromArgb(236, 240, 248);
        Font = new Font("Segoe UI", 9.5F);
        TopMost = true;

        var layout = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            Padding = new Padding(22),
            BackColor = BackColor
        };
        Controls.Add(layout);

        // 516 equals the 560-pixel client width minus the layout's 22-pixel padding on each side.
        const int contentWidth = 516;
        // A MaximumSize height of 0 leaves the height open, so this auto-sized label wraps at the
        // content width instead of widening the panel.
        layout.Controls.Add(new Label
        {
            Text = "Enter an unused standard ticket to add its time to this session.",
            AutoSize = true,
            MaximumSize = new Size(contentWidth, 0),
            ForeColor = Color.FromArgb(148, 156, 176),
            Margin = new Padding(0, 0, 0, 14)
        });

        layout.Controls.Add(new Label
        {
            Text = "Ticket username",
            AutoSize = true,
            ForeColor = Color.FromArgb(148, 156, 176),
            Margin = new Padding(0, 0, 0, 3)
        });

        _username.Width = contentWidth;
        _username.MinimumSize = new Size(0, 36);
        StyleInput(_username);
        layout.Controls.Add(_username);

        layout.Controls.Add(new Label
        {
            Text = "Ticket password",
            AutoSize = true,
            ForeColor = Color.FromArgb(148, 156, 176),
            Margin = new Padding(0, 4, 0, 3)
        });

        _password.Width = contentWidth;
        _password.MinimumSize = new Size(0, 36);
        StyleInput(_password);
        layout.Controls.Add(_password);

        // With RightToLeft flow, the first control added (Add) ends up rightmost and Cancel sits
        // to its left.
        var actions = new FlowLayoutPanel
        {
            Width = contentWidth,
            Height = 75,
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents = false,
            Padding = new Padding(0, 8, 0, 0),
            BackColor = BackColor,
            Margin = new Padding(0, 4, 0, 0)
        };
        var add = new Button
        {
            Text = "Add time",
            Width = 200,
            Height = 75,
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(212, 175, 55),
            ForeColor = Color.FromArgb(16, 18, 28)
        };
        add.FlatAppearance.BorderSize = 0;
        var cancel = new Button
        {
            Text = "Cancel",
            DialogResult = DialogResult.Cancel,
            Width = 150,
            Height = 70,
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(36, 42, 58),
            ForeColor = ForeColor
        };
        cancel.FlatAppearance.BorderColor = Color.FromArgb(48, 54, 72);
        actions.Controls.Add(add);
        actions.Controls.Add(cancel);
        layout.Controls.Add(actions);

        AcceptButton = add;
        CancelButton = cancel;

        Shown += (_, _) =>
        {
            _username.Focus();
        };
        add.Click += (_, _) =>
        {
            // A whitespace-only username is rejected, but only an empty password is, so a password
            // of spaces passes. Setting DialogResult to None keeps the dialog open after the
            // message.
            if (string.IsNullOrWhiteSpace(TicketUsername) || string.IsNullOrEmpty(TicketPassword))
            {
                DialogResult = DialogResult.None;
                MessageBox.Show(this, "Enter both ticket username and password.", Text,
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else
            {
                // Setting OK first makes ShowDialog return OK to the caller when the form closes.
                DialogResult = DialogResult.OK;
                Close();
            }
        };
    }

    /// <summary>
    /// Applies the shared margin, colours and flat border to both text boxes.
    /// </summary>
    private static void StyleInput(TextBox input)
    {
        input.Margin = new Padding(0, 0, 0, 10);
        input.BackColor = Color.FromArgb(36, 42, 58);
        input.ForeColor = Color.FromArgb(236, 240, 248);
        input.BorderStyle = BorderStyle.FixedSingle;
    }
}
