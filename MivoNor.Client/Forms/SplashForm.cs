/*
 * Shows a borderless, topmost splash window: a centred card holding a logo, title, version text, a
 * status line, credit lines and a looping progress bar. The constructor builds the controls once.
 * LayoutSplash then places them relative to the card size, converting logical pixels to device
 * pixels through ScalePx and ScaleF, and it runs again on Shown and on every Resize. A WinForms
 * timer raises _progress every 35 ms, and UpdateProgressBar turns that value into the fill width.
 * ShowBrief shows the form without blocking on a modal loop and pumps messages until a second
 * timer closes it.
 */
using System.Drawing;
using System.Drawing.Drawing2D;

namespace MivoNor.Client.Forms;

public sealed class SplashForm : Form
{
    /// <summary>
    /// Bitmap taken from the packaged icon; it stays null if loading fails and is disposed in
    /// Dispose.
    /// </summary>
    private Image? _brandImage;
    private readonly System.Windows.Forms.Timer _animationTimer;
    /// <summary>
    /// Fill percentage of the bar, raised by 2 per tick; past 100 it wraps to 8 instead of 0, so
    /// 100 becomes 102 and then 8.
    /// </summary>
    private int _progress;

    private static readonly Color Bg = Color.FromArgb(9, 11, 17);
    private static readonly Color Surface = Color.FromArgb(16, 19, 28);
    private static readonly Color Surface2 = Color.FromArgb(20, 24, 35);
    private static readonly Color Gold = Color.FromArgb(212, 175, 55);
    private static readonly Color GoldLight = Color.FromArgb(238, 207, 102);
    private static readonly Color TextPrimary = Color.FromArgb(240, 243, 248);
    private static readonly Color TextMuted = Color.FromArgb(145, 154, 174);
    private static readonly Color TextDim = Color.FromArgb(100, 109, 128);
    private static readonly Color Border = Color.FromArgb(43, 49, 64);

    private readonly Panel _card = new();
    private readonly Panel _accent = new();
    private readonly Panel _progressTrack = new();
    private readonly Panel _progressBar = new();
    private readonly PictureBox _brandIcon = new();
    private readonly Label _brand = new();
    private readonly Label _version = new();
    private readonly Label _status = new();
    private readonly Label _statusDot = new();
    private readonly Label _credit = new();
    private readonly Label _copyright = new();
    /// <summary>
    /// The form owns these fonts and disposes them in Dispose, since the labels only reference
    /// them.
    /// </summary>
    private readonly Font _brandFont = new("Segoe UI", 30.0f, FontStyle.Bold, GraphicsUnit.Pixel);
    private readonly Font _versionFont = new("Segoe UI", 10.0f, FontStyle.Regular, GraphicsUnit.Pixel);
    private readonly Font _statusFont = new("Segoe UI", 8.5f, FontStyle.Regular, GraphicsUnit.Pixel);
    private readonly Font _statusDotFont = new("Segoe UI", 8.0f, FontStyle.Regular, GraphicsUnit.Pixel);
    private readonly Font _creditFont = new("Segoe UI", 7.5f, FontStyle.Regular, GraphicsUnit.Pixel);

    public SplashForm()
    {
        AutoScaleMode = AutoScaleMode.Dpi;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(720, 320);
        MinimumSize = new Size(640, 280);
        BackColor = Bg;
        ForeColor = TextPrimary;
        TopMost = true;
        ShowInTaskbar = false;
        DoubleBuffered = true;
        // UserPaint with AllPaintingInWmPaint routes all drawing through Paint, where PaintSplash
        // draws the outer border into the double buffer.
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true);

        // BuildUi runs before the timer exists; its LayoutSplash call only reads _progress, which
        // is 0, so the bar starts empty.
        BuildUi();

        _animationTimer = new System.Windows.Forms.Timer { Interval = 35 };
        _animationTimer.Tick += AnimateProgress;

        // Restarts from 0 and relayouts once the handle exists, when the DPI reflects the actual
        // monitor.
        Shown += (_, _) =>
        {
            _progress = 0;
            _animationTimer.Start();
            LayoutSplash();
        };
        Resize += (_, _) =>
        {
            LayoutSplash();
            Invalidate();
        };
        // Stops further ticks once the form is closed; AnimateProgress also returns early on a
        // disposed form.
        FormClosed += (_, _) => _animationTimer.Stop();
    }

    private void BuildUi()
    {
        _card.BackColor = Surface;
        _card.BorderStyle = BorderStyle.None;
        Controls.Add(_card);

        _accent.BackColor = Gold;
        _card.Controls.Add(_accent);

        _brand.Text = "MivoNor";
        _brand.Font = _brandFont;
        _brand.ForeColor = Gold;
        _brand.AutoSize = true;
        _brand.BackColor = Color.Transparent;
        _card.Controls.Add(_brand);

        _brandIcon.Size = new Size(ScalePx(48), ScalePx(48));
        _brandIcon.SizeMode = PictureBoxSizeMode.Zoom;
        _brandIcon.BackColor = Color.Transparent;
        // If the icon cannot be read, the picture box is still added but stays empty, and its
        // 48-pixel slot is still reserved in the layout.
        try
        {
            var logoPath = System.IO.Path.Combine(AppContext.BaseDirectory, "gc.ico");
            // The Icon is disposed at the end of the block, while the bitmap from ToBitmap is kept
            // in _brandImage.
            using var icon = new Icon(logoPath);
            _brandImage = icon.ToBitmap();
            _brandIcon.Image = _brandImage;
        }
        catch
        {
            // Keep the text fallback if the packaged icon cannot be loaded.
        }
        _card.Controls.Add(_brandIcon);

        _version.Text = "CLIENT  ·  6.2";
        _version.Font = _versionFont;
        _version.ForeColor = TextMuted;
        _version.AutoSize = true;
        _version.BackColor = Color.Transparent;
        _card.Controls.Add(_version);

        _statusDot.Text = "●";
        _statusDot.Font = _statusDotFont;
        _statusDot.ForeColor = Gold;
        _statusDot.AutoSize = true;
        _statusDot.BackColor = Color.Transparent;
        _card.Controls.Add(_statusDot);

        _status.Text = "Starting MivoNor Client…";
        _status.Font = _statusFont;
        _status.ForeColor = TextMuted;
        _status.AutoSize = true;
        _status.BackColor = Color.Transparent;
        _card.Controls.Add(_status);

        _credit.Text = "Designed by Birchline";
        _credit.Font = _creditFont;
        _credit.ForeColor = TextDim;
        _credit.AutoSize = true;
        _credit.BackColor = Color.Transparent;
        _card.Controls.Add(_credit);

        _copyright.Text = "© 2002–2026 Birchline Co.";
        _copyright.Font = _creditFont;
        _copyright.ForeColor = TextDim;
        _copyright.AutoSize = true;
        _copyright.BackColor = Color.Transparent;
        _card.Controls.Add(_copyright);

        _progressTrack.BackColor = Color.FromArgb(32, 37, 50);
        _card.Controls.Add(_progressTrack);

        _progressBar.BackColor = Gold;
        _progressBar.Width = 0;
        _progressTrack.Controls.Add(_progressBar);

        LayoutSplash();

        Paint += PaintSplash;
        _card.Paint += PaintCard;
    }

    /// <summary>
    /// Clamps the card to at most 460x280 logical pixels and to 16-pixel margins, then raises it to
    /// at least 360x230. Because the Max comes last, the minimum wins on a small window. At 96 DPI
    /// with a 720x320 client, cw = min(688, 460) = 460 and ch = min(288, 280) = 280, so the card
    /// sits at (130, 20).
    /// </summary>
    private void LayoutSplash()
    {
        if (IsDisposed) return;

        var w = ClientSize.Width;
        var h = ClientSize.Height;
        var cw = Math.Min(w - ScalePx(32), ScalePx(460));
        var ch = Math.Min(h - ScalePx(32), ScalePx(280));
        cw = Math.Max(cw, ScalePx(360));
        ch = Math.Max(ch, ScalePx(230));

        _card.Size = new Size(cw, ch);
        _card.Location = new Point((w - cw) / 2, (h - ch) / 2);

        _accent.Location = new Point(0, 0);
        _accent.Size = new Size(cw, ScalePx(3));

        var brandY = ScalePx(50);
        var logoSpacing = ScalePx(12);
        // Icon and title are centred as one group, using the auto-sized label's PreferredWidth,
        // because its Width may not be updated yet.
        var brandGroupWidth = _brandIcon.Width + logoSpacing + _brand.PreferredWidth;
        var brandGroupX = (cw - brandGroupWidth) / 2;
        _brandIcon.Location = new Point(brandGroupX, brandY);
        _brand.Location = new Point(brandGroupX + _brandIcon.Width + logoSpacing, brandY);

        _version.Location = new Point((cw - _version.PreferredWidth) / 2, _brand.Bottom + ScalePx(3));

        var dotGap = ScalePx(7);
        var statusGroupWidth = _statusDot.PreferredWidth + dotGap + _status.PreferredWidth;
        var statusGroupX = (cw - statusGroupWidth) / 2;
        // The status row is anchored 100 pixels above the card bottom, so the lower rows follow
        // the card height while the brand stays 50 pixels from the top.
        var statusY = ch - ScalePx(100);
        _statusDot.Location = new Point(statusGroupX, statusY);
        _status.Location = new Point(statusGroupX + _statusDot.PreferredWidth + dotGap, statusY);

        // The track is at most 330 logical pixels wide and keeps at least 30 on each side; with cw
        // 460, it is min(330, 400) = 330 wide at x = 65.
        var barMaxWidth = Math.Min(ScalePx(330), cw - ScalePx(60));
        var barHeight = ScalePx(3);
        _progressTrack.Size = new Size(barMaxWidth, barHeight);
        _progressTrack.Location = new Point((cw - barMaxWidth) / 2, statusY + _status.PreferredHeight + ScalePx(12));

        _credit.Location = new Point((cw - _credit.PreferredWidth) / 2, ch - ScalePx(43));
        _copyright.Location = new Point((cw - _copyright.PreferredWidth) / 2, ch - ScalePx(27));

        // The track width may have changed, so the fill is resized to keep the same percentage.
        UpdateProgressBar();
    }

    private void AnimateProgress(object? sender, EventArgs e)
    {
        if (IsDisposed) return;

        _progress += 2;
        if (_progress > 100) _progress = 8;
        UpdateProgressBar();
    }

    private void UpdateProgressBar()
    {
        // Skips the update until the track has a width, which would otherwise give a zero-width
        // bar.
        if (_progressTrack.Width <= 0) return;
        _progressBar.Location = Point.Empty;
        _progressBar.Height = _progressTrack.Height;
        // For example, a 330-pixel track at 50 percent gives a 165-pixel fill.
        _progressBar.Width = (int)Math.Round(_progressTrack.Width * (_progress / 100.0f));
    }

    private void PaintSplash(object? sender, PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using var borderPen = new Pen(Border, ScaleF(1));
        // The one-pixel reduction keeps the right and bottom edges of the outline inside the
        // client area.
        var rect = new Rectangle(0, 0, Width - 1, Height - 1);
        g.DrawRectangle(borderPen, rect);
    }

    private void PaintCard(object? sender, PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;

        var penWidth = ScalePx(1);
        using var pen = new Pen(Border, penWidth);
        // Inset by half the pen width so a thicker pen at high DPI stays within the card; with
        // penWidth 2 the rectangle starts at (1, 1).
        var rect = new Rectangle(penWidth / 2, penWidth / 2, _card.Width - penWidth, _card.Height - penWidth);
        g.DrawRectangle(pen, rect);

        // A faint white line (alpha 24) one pixel inside the border.
        using var hlPen = new Pen(Color.FromArgb(24, 255, 255, 255), ScaleF(1));
        var hlRect = new Rectangle(ScalePx(1), ScalePx(1), _card.Width - ScalePx(2), _card.Height - ScalePx(2));
        g.DrawRectangle(hlPen, hlRect);
    }

    private int ScalePx(float logicalPixels) => (int)Math.Round(ScaleF(logicalPixels));

    /// <summary>
    /// Multiplies by the DPI of a freshly created Graphics over 96; at 144 DPI, 12 becomes 18. Each
    /// call creates and disposes a Graphics.
    /// </summary>
    private float ScaleF(float logicalPixels) { using var g = CreateGraphics(); return logicalPixels * g.DpiX / 96.0f; }

    /// <summary>
    /// Blocks the caller for about ms milliseconds, 1200 by default, while keeping the message loop
    /// running.
    /// </summary>
    public static void ShowBrief(int ms = 1200)
    {
        using var splash = new SplashForm();
        splash.Show();
        // Lets the form paint once before the wait loop starts.
        Application.DoEvents();

        using var timer = new System.Windows.Forms.Timer { Interval = ms };
        var finished = false;
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            finished = true;
            splash.Close();
        };
        timer.Start();

        // Exits when the timer fires or the form is hidden some other way; on exit, the using
        // declarations dispose the timer and the splash.
        while (!finished && splash.Visible)
        {
            Application.DoEvents();
        }
    }

    /// <summary>
    /// Child panels and labels are released through the base dispose; this override frees the
    /// timer, the fonts and the bitmap the form holds itself.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _animationTimer?.Dispose();
            _brandFont.Dispose();
            _versionFont.Dispose();
            _statusFont.Dispose();
            _statusDotFont.Dispose();
            _creditFont.Dispose();
            _brandImage?.Dispose();
        }
        base.Dispose(disposing);
    }
}
