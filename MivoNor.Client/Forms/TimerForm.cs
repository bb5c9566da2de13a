/*
 * Shows a borderless, always-on-top countdown window for a user session and turns user actions
 * into events that the owning code handles; the form itself ends no session. The owner pushes
 * state in through properties such as SecondsLeft, Paused, IsAdmin and ServerConnected, then calls
 * Render to redraw the text, while RefreshButtons decides which buttons are visible and enabled.
 * The window can switch between a full layout and a compact bar layout, or collapse into a small
 * circular mini timer, and only one of the main window and the mini timer is shown at a time. A
 * 750 ms timer and activation handlers move both windows into or out of the topmost band depending
 * on whether the server process owns the foreground window. Global Ctrl+H and Ctrl+L hotkeys and a
 * tray icon give restore and log-off actions even while the main window is hidden.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Diagnostics;
using MivoNor.Client.Controls;
using MivoNor.Client.Settings;
namespace MivoNor.Client.Forms;
public sealed class TimerForm:Form
{
/// <summary>
/// Win32 insert-after handles for SetWindowPos: -1 puts a window into the topmost band and -2 takes
/// it out.
/// </summary>
static readonly IntPtr HWND_TOPMOST=new IntPtr(-1),HWND_NOTOPMOST=new IntPtr(-2);
/// <summary>
/// PauseRed and PauseText replace the normal body, bar and accent colors while paused; the two
/// Logoff colors apply only to the Log Off button.
/// </summary>
static readonly Color Bg=Color.FromArgb(14,17,24),BodyBg=Color.FromArgb(18,21,30),ButtonBarBg=Color.FromArgb(11,14,21),AccentGold=Color.FromArgb(224,184,70),Muted=Color.FromArgb(154,163,180),TextPrimary=Color.FromArgb(245,247,250),ButtonBg=Color.FromArgb(40,48,67),ButtonHover=Color.FromArgb(51,60,82),ButtonDown=Color.FromArgb(32,38,52),Border=Color.FromArgb(49,57,73),PauseRed=Color.FromArgb(105,38,42),PauseText=Color.FromArgb(255,166,166),LogoffBg=Color.FromArgb(48,22,28),LogoffBorder=Color.FromArgb(90,35,42);
/// <summary>
/// Sizes in design units at 96 DPI; each one is converted to pixels through S before use.
/// </summary>
const float DesignDpi=96f,FullWidth=400f,FullHeight=170f,BarHeight=122f,BarMinWidth=360f,FullButtonWidth=78f,FullButtonHeight=38f,BarButtonWidth=78f,BarButtonHeight=32f,MiniSize=48f;
/// <summary>
/// The two hotkey ids are passed to RegisterHotKey and come back in the WM_HOTKEY wParam. The SWP
/// flags keep position and size and avoid activation, so a z-order change never steals focus.
/// </summary>
const int HotKeyRestore=0x0501,HotKeyLogoff=0x0502,WM_HOTKEY=0x0312;const uint MOD_CONTROL=0x0002,SWP_NOSIZE=0x0001,SWP_NOMOVE=0x0002,SWP_NOACTIVATE=0x0010,SWP_SHOWWINDOW=0x0040;
readonly AppConfig _cfg;readonly System.Windows.Forms.Timer _serverWindowWatch=new(){Interval=750};readonly Label _user=new(),_timeCaption=new(),_time=new(),_rates=new();readonly DpiButton _pause=new(){Text="Pause"},_addTicket=new(){Text="Add Ticket"},_logoff=new(){Text="Log Off"},_hide=new(){Text="Hide"},_options=new(){Text="Options"},_print=new(){Text="Print"};readonly Panel _accent=new(),_body=new();readonly TableLayoutPanel _root=new(),_bodyLayout=new(),_captionStatus=new();readonly Label _connectionDot=new();readonly FlowLayoutPanel _btnRow=new();readonly NotifyIcon _trayIcon=new();readonly ContextMenuStrip _trayMenu=new();readonly ToolStripMenuItem _trayRestore=new("Restore Timer"),_trayLogoff=new("Log Off");readonly Form _miniForm=new();readonly Label _miniTime=new();readonly ToolTip _miniTip=new();
/// <summary>
/// _serverWindowWasForeground records what the previous watch tick saw, so topmost is restored once
/// on the change rather than on every tick. _miniMoved tells a drag of the mini timer from a click.
/// A null _disconnectCountdown means no offline caption.
/// </summary>
bool _serverWindowWasForeground;Icon? _clientIcon;bool _miniDragging,_miniMoved;Point _miniDragOffset,_dragStart;bool _dragging,_isAdmin,_allowPrint,_allowTime,_showRates,_hourFormat,_serverConnected;int? _disconnectCountdown;bool _disposed;
/// <summary>
/// The form owns these fonts and releases them in Dispose.
/// </summary>
Font _fontSmall=new("Segoe UI",8.5F,FontStyle.Regular,GraphicsUnit.Point),_fontUser=new("Segoe UI Semibold",9.5F,FontStyle.Bold,GraphicsUnit.Point),_fontButton=new("Segoe UI",9.5F,FontStyle.Bold,GraphicsUnit.Point),_fontTimeLarge=new("Segoe UI",21F,FontStyle.Bold,GraphicsUnit.Point),_fontTimeMedium=new("Segoe UI",14F,FontStyle.Bold,GraphicsUnit.Point),_fontMini=new("Segoe UI Semibold",10F,FontStyle.Bold,GraphicsUnit.Point);

/// <summary>
/// user32 imports for hotkeys, z-order and finding the process that owns the foreground window.
/// </summary>
[DllImport("user32.dll",SetLastError=true)] static extern bool RegisterHotKey(IntPtr hWnd,int id,uint fsModifiers,uint vk);
[DllImport("user32.dll",SetLastError=true)] static extern bool UnregisterHotKey(IntPtr hWnd,int id);
[DllImport("user32.dll",SetLastError=true)] static extern bool SetWindowPos(IntPtr hWnd,IntPtr hWndInsertAfter,int X,int Y,int cx,int cy,uint uFlags);
[DllImport("user32.dll")] static extern IntPtr GetForegroundWindow();
[DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr hWnd,out uint processId);

/// <summary>
/// Falls back to a scale of 1 while the DPI is not known. At 144 DPI the scale is 1.5, so
/// S(78) gives 117.
/// </summary>
float DpiScale{get{using var g=CreateGraphics();return g.DpiX<=0?1F:g.DpiX/DesignDpi;}}
/// <summary>
/// Rounds and never returns less than 1, so a tiny value such as S(0.4) at 96 DPI gives 1 rather
/// than 0.
/// </summary>
int S(float value)=>Math.Max(1,(int)Math.Round(value*DpiScale));
Size DS(float width,float height)=>new(S(width),S(height));

/// <summary>
/// Can change only through TogglePause, which keeps the colors and events in step with it.
/// </summary>
[Browsable(false),DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]public bool Paused{get;private set;}
[Browsable(false),DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]public bool Unlimited{get;set;}
/// <summary>
/// Null becomes an empty string, and an unchanged name returns early. A new name refreshes the
/// buttons, tray text and mini tooltip. In bar mode it also resizes the width, because the measured
/// name is part of the bar width.
/// </summary>
[Browsable(false),DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]public string UserName{get=>_user.Text;set{string next=value??string.Empty;if(_user.Text==next)return;_user.Text=next;RefreshButtons();UpdateTrayText();UpdateMiniText();if(IsBarMode&&IsHandleCreated)ResizeBarPreserveLocation();}}
/// <summary>
/// Only the buttons are refreshed here; the time text changes on the next Render call. Add Ticket
/// depends on this value being above 30.
/// </summary>
int _secondsLeft;[Browsable(false),DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]public int SecondsLeft{get=>_secondsLeft;set{_secondsLeft=value;RefreshButtons();}}
[Browsable(false),DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]public bool AllowTime{get=>_allowTime;set{_allowTime=value;RefreshButtons();}}
[Browsable(false),DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]public bool ShowRates{get=>_showRates;set{if(_showRates==value)return;_showRates=value;UpdateRatesVisibility();}}
[Browsable(false),DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]public bool AllowPause{get;set;}=true;
[Browsable(false),DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]public bool AllowUnpause{get;set;}=true;
[Browsable(false),DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]public bool Movable{get;set;}=true;
[Browsable(false),DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]public bool AllowPrint{get=>_allowPrint;set{if(_allowPrint==value)return;_allowPrint=value;RefreshButtons();}}
/// <summary>
/// Also sets Unlimited to the same value, so an admin always shows the unlimited view and
/// TogglePause does nothing. Clearing IsAdmin clears Unlimited as well.
/// </summary>
[Browsable(false),DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]public bool IsAdmin{get=>_isAdmin;set{_isAdmin=value;Unlimited=value;RefreshButtons();}}
/// <summary>
/// Green when connected and muted when not. The accessible name is set for screen readers, because
/// the dot alone carries no text meaning.
/// </summary>
[Browsable(false),DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]public bool ServerConnected{get=>_serverConnected;set{_serverConnected=value;_connectionDot.ForeColor=value?Color.FromArgb(66,205,132):Muted;_connectionDot.Text="●";_connectionDot.Visible=true;_connectionDot.AccessibleName=value?"Connected to server":"Disconnected from server";}}
/// <summary>
/// Negative values clamp to 0, and null removes the offline caption. Redraws at once with the hour
/// format from the last Render call.
/// </summary>
public void SetDisconnectCountdown(int? seconds){_disconnectCountdown=seconds==null?null:Math.Max(0,seconds.Value);Render(_hourFormat);}
/// <summary>
/// Read live from the config, so a changed flag takes effect on the next ApplyCurrentLayout.
/// </summary>
public bool IsBarMode=>_cfg.SkinMode||_cfg.TopBar;
public event Action? LogOffRequested;public event Action? EndTimerRequested;public event Action<bool>? PauseChanged;public event Action? HideRequested;public event Action? OptionsRequested;public event Action? PrintRequested;public event Action? AddTicketRequested;
/// <summary>
/// The icon is optional: a load failure is swallowed and the tray falls back to the system
/// application icon. BuildUi must run before ConfigureButtons, which fills the button row it
/// creates. ClientSize is set before PositionInitialWindow, which uses Width. RegisterGlobalHotKeys
/// returns early here when no handle exists yet, and OnHandleCreated registers them later.
/// </summary>
public TimerForm(AppConfig cfg){_cfg=cfg??throw new ArgumentNullException(nameof(cfg));try{_clientIcon=new Icon(Path.Combine(AppContext.BaseDirectory,"gc.ico"));Icon=(Icon)_clientIcon.Clone();}catch{}ConfigureForm();BuildUi();ConfigureButtons();ConfigureTray();ConfigureMiniTimer();ConfigureEvents();_serverWindowWatch.Tick+=(_,_)=>RespectServerWindowZOrder();_serverWindowWatch.Start();ClientSize=DS(FullWidth,FullHeight);PositionInitialWindow();ApplyCurrentLayout();RefreshButtons();UpdateMiniText();UpdateTrayText();RegisterGlobalHotKeys();Movable=_cfg.TopBarMovable;}

/// <summary>
/// Automatic scaling is off because every size is scaled by hand through S. A manual start position
/// lets PositionInitialWindow choose the location.
/// </summary>
void ConfigureForm(){Text="Timer · MivoNor";FormBorderStyle=FormBorderStyle.None;ControlBox=false;ShowInTaskbar=false;ShowIcon=false;MinimizeBox=false;MaximizeBox=false;TopMost=true;BackColor=Bg;ForeColor=TextPrimary;AutoScaleMode=AutoScaleMode.None;StartPosition=FormStartPosition.Manual;DoubleBuffered=true;SetStyle(ControlStyles.OptimizedDoubleBuffer|ControlStyles.AllPaintingInWmPaint|ControlStyles.UserPaint,true);}
/// <summary>
/// Three rows: a 3-unit gold accent strip, the body, and a 54-unit button bar. The row does not
/// wrap, so extra buttons scroll sideways.
/// </summary>
void BuildUi(){_root.Dock=DockStyle.Fill;_root.BackColor=Bg;_root.ColumnCount=1;_root.RowCount=3;_root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100F));_root.RowStyles.Add(new RowStyle(SizeType.Absolute,S(3F)));_root.RowStyles.Add(new RowStyle(SizeType.Percent,100F));_root.RowStyles.Add(new RowStyle(SizeType.Absolute,S(54F)));Controls.Add(_root);_accent.Dock=DockStyle.Fill;_accent.BackColor=AccentGold;_root.Controls.Add(_accent,0,0);_body.Dock=DockStyle.Fill;_body.BackColor=BodyBg;_body.Padding=new Padding(S(14),S(7),S(14),S(3));_root.Controls.Add(_body,0,1);BuildBody();_btnRow.Dock=DockStyle.Fill;_btnRow.BackColor=ButtonBarBg;_btnRow.Padding=new Padding(S(10),S(8),S(6),S(8));_btnRow.FlowDirection=FlowDirection.LeftToRight;_btnRow.WrapContents=false;_btnRow.AutoScroll=true;_root.Controls.Add(_btnRow,0,2);}
/// <summary>
/// The caption fills the row and the connection dot gets a fixed 18-unit column at its right.
/// </summary>
void BuildBody(){_bodyLayout.Dock=DockStyle.Fill;_bodyLayout.BackColor=Color.Transparent;_bodyLayout.ColumnCount=1;_bodyLayout.RowCount=4;_bodyLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100F));_body.Controls.Add(_bodyLayout);_captionStatus.Dock=DockStyle.Fill;_captionStatus.BackColor=Color.Transparent;_captionStatus.ColumnCount=2;_captionStatus.RowCount=1;_captionStatus.ColumnStyles.Clear();_captionStatus.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100F));_captionStatus.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,S(18F)));_captionStatus.RowStyles.Clear();_captionStatus.RowStyles.Add(new RowStyle(SizeType.Percent,100F));_connectionDot.AutoSize=false;_connectionDot.Dock=DockStyle.Fill;_connectionDot.Text="●";_connectionDot.TextAlign=ContentAlignment.MiddleCenter;_connectionDot.Font=_fontSmall;_connectionDot.ForeColor=Muted;_connectionDot.Visible=true;_captionStatus.Controls.Add(_timeCaption,0,0);_captionStatus.Controls.Add(_connectionDot,1,0);ConfigureLabels();}
void ConfigureLabels(){_user.AutoSize=true;_user.ForeColor=TextPrimary;_user.Font=_fontUser;_user.Text="USER";_timeCaption.AutoSize=false;_timeCaption.Dock=DockStyle.Fill;_timeCaption.ForeColor=Muted;_timeCaption.Font=_fontSmall;_timeCaption.Text="TIME REMAINING";_timeCaption.TextAlign=ContentAlignment.MiddleRight;_time.AutoSize=false;_time.Dock=DockStyle.Fill;_time.TextAlign=ContentAlignment.MiddleCenter;_time.ForeColor=TextPrimary;_time.Font=_fontTimeLarge;_rates.AutoSize=false;_rates.Dock=DockStyle.Fill;_rates.TextAlign=ContentAlignment.MiddleCenter;_rates.ForeColor=AccentGold;_rates.Font=_fontSmall;_rates.Visible=false;BuildFullBody();}
/// <summary>
/// Clears and rebuilds the four body rows (user, caption with dot, time, rates), so it also serves
/// to return from the two-column bar layout.
/// </summary>
void BuildFullBody(){_bodyLayout.Controls.Clear();_bodyLayout.ColumnCount=1;_bodyLayout.RowCount=4;_bodyLayout.ColumnStyles.Clear();_bodyLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100F));_bodyLayout.RowStyles.Clear();_bodyLayout.RowStyles.Add(new RowStyle(SizeType.Absolute,S(20F)));_bodyLayout.RowStyles.Add(new RowStyle(SizeType.Absolute,S(17F)));_bodyLayout.RowStyles.Add(new RowStyle(SizeType.Absolute,S(40F)));_bodyLayout.RowStyles.Add(new RowStyle(SizeType.Absolute,S(17F)));_bodyLayout.Controls.Add(_user,0,0);_bodyLayout.Controls.Add(_captionStatus,0,1);_bodyLayout.Controls.Add(_time,0,2);_bodyLayout.Controls.Add(_rates,0,3);}
/// <summary>
/// Sets the left-to-right order of the buttons. Log Off gets its own darker red colors instead of
/// StyleButton.
/// </summary>
void ConfigureButtons(){ConfigureButton(_pause);ConfigureButton(_addTicket);ConfigureButton(_options);ConfigureButton(_print);ConfigureButton(_hide);ConfigureButton(_logoff);_btnRow.Controls.Clear();_btnRow.Controls.Add(_pause);_btnRow.Controls.Add(_addTicket);_btnRow.Controls.Add(_options);_btnRow.Controls.Add(_print);_btnRow.Controls.Add(_hide);_btnRow.Controls.Add(_logoff);StyleButton(_pause);StyleButton(_addTicket);StyleButton(_options);StyleButton(_print);StyleButton(_hide);_logoff.BackColor=LogoffBg;_logoff.ForeColor=TextPrimary;_logoff.BorderColor=LogoffBorder;_logoff.HoverBackColor=ButtonHover;_logoff.DownBackColor=ButtonDown;}
void ConfigureButton(DpiButton button){button.AutoSize=false;button.Size=DS(FullButtonWidth,FullButtonHeight);button.MinimumSize=DS(FullButtonWidth,FullButtonHeight);button.Font=_fontButton;button.TextAlign=ContentAlignment.MiddleCenter;button.Margin=new Padding(0,0,S(6F),0);}
void StyleButton(DpiButton button){button.BackColor=ButtonBg;button.ForeColor=TextPrimary;button.BorderColor=Border;button.HoverBackColor=ButtonHover;button.DownBackColor=ButtonDown;}
/// <summary>
/// Admins see Options and Print but not Pause or Add Ticket. Add Ticket is enabled only when time
/// can be added, the timer is limited and running, and more than 30 seconds remain: 30 disables it
/// and 31 enables it. The SHUTTIMER user name turns Pause into End Now. Bar mode resizes because
/// the number of visible buttons changes the width.
/// </summary>
void RefreshButtons(){bool shut=string.Equals(UserName,"SHUTTIMER",StringComparison.OrdinalIgnoreCase);_pause.Text=shut?"End Now":Paused?"Resume":"Pause";_pause.Visible=!IsAdmin;_addTicket.Visible=AllowTime&&!IsAdmin;_addTicket.Enabled=AllowTime&&!IsAdmin&&!Unlimited&&!Paused&&SecondsLeft>30;_options.Visible=IsAdmin;_print.Visible=IsAdmin||AllowPrint;_hide.Visible=true;_logoff.Visible=true;_btnRow.PerformLayout();if(IsBarMode)ResizeBarPreserveLocation();_btnRow.Invalidate(true);}
/// <summary>
/// Each click handler checks the same conditions again, so a click that arrives after the state has
/// changed does nothing. The SHUTTIMER path asks for confirmation before EndTimerRequested. Drag is
/// wired to the background surfaces and labels only, so pressing a button never starts a move.
/// </summary>
void ConfigureEvents(){_pause.Click+=(_,_)=>{if(string.Equals(UserName,"SHUTTIMER",StringComparison.OrdinalIgnoreCase)){if(MessageBox.Show(this,"End ShutTimer and close the client now? The program will exit immediately.","End ShutTimer",MessageBoxButtons.YesNo,MessageBoxIcon.Warning)==DialogResult.Yes)EndTimerRequested?.Invoke();return;}if(!Paused&&!AllowPause)return;if(Paused&&!AllowUnpause)return;TogglePause();};_addTicket.Click+=(_,_)=>{if(AllowTime&&!IsAdmin&&!Unlimited&&!Paused&&SecondsLeft>30)AddTicketRequested?.Invoke();};_options.Click+=(_,_)=>{if(IsAdmin)OptionsRequested?.Invoke();};_print.Click+=(_,_)=>{if(IsAdmin||AllowPrint)PrintRequested?.Invoke();};_logoff.Click+=(_,_)=>LogOffRequested?.Invoke();_hide.Click+=(_,_)=>HideToMiniTimer();WireDrag(_body);WireDrag(_bodyLayout);WireDrag(_root);WireDrag(_user);WireDrag(_timeCaption);WireDrag(_time);WireDrag(_rates);WireDrag(_accent);Paint+=PaintMainBorder;}
void WireDrag(Control control){control.MouseDown+=MainMouseDown;control.MouseMove+=MainMouseMove;control.MouseUp+=MainMouseUp;}
/// <summary>
/// Stores the cursor's offset from the window origin in screen coordinates, so a drag started on
/// any child control moves the whole form.
/// </summary>
void MainMouseDown(object? sender,MouseEventArgs e){if(!Movable||e.Button!=MouseButtons.Left)return;Point screen=(sender as Control??this).PointToScreen(e.Location);_dragStart=new Point(screen.X-Location.X,screen.Y-Location.Y);_dragging=true;}
/// <summary>
/// Truncates instead of rounding and has no minimum of 1: at 120 DPI (scale 1.25), AutoDPI(15)
/// gives 18 while S(15) gives 19.
/// </summary>
private int AutoDPI(int value = 1)
{
    return (int)(value * DpiScale);
}
/// <summary>
/// Uses the screen cursor minus the stored offset, so the grabbed point stays under the pointer
/// whatever control raised the event.
/// </summary>
void MainMouseMove(object? sender,MouseEventArgs e){if(!_dragging||!Movable)return;Point p=Cursor.Position;Location=new Point(p.X-_dragStart.X,p.Y-_dragStart.Y);}
void MainMouseUp(object? sender,MouseEventArgs e){if(e.Button==MouseButtons.Left)_dragging=false;}
/// <summary>
/// Draws the outline inside the client edge and skips windows too small to hold it.
/// </summary>
void PaintMainBorder(object? sender,PaintEventArgs e){if(Width<=2||Height<=2)return;using var pen=new Pen(Border,S(1F));e.Graphics.DrawRectangle(pen,0,0,Width-1,Height-1);}
/// <summary>
/// Unlimited blocks pausing, and each direction needs its own permission. The red palette swaps in
/// while paused. PauseChanged fires after the visuals update. The time label shows Paused only
/// after the next Render call. RefreshButtons then disables Add Ticket while paused.
/// </summary>
public void TogglePause(){if(Unlimited)return;if(!Paused&&!AllowPause)return;if(Paused&&!AllowUnpause)return;Paused=!Paused;_pause.Text=string.Equals(UserName,"SHUTTIMER",StringComparison.OrdinalIgnoreCase)?"End Now":Paused?"Resume":"Pause";if(Paused){_time.ForeColor=PauseText;_body.BackColor=PauseRed;_btnRow.BackColor=PauseRed;_root.BackColor=PauseRed;_accent.BackColor=PauseText;}else{_time.ForeColor=TextPrimary;_body.BackColor=BodyBg;_btnRow.BackColor=ButtonBarBg;_root.BackColor=Bg;_accent.BackColor=AccentGold;}UpdateMiniText();PauseChanged?.Invoke(Paused);_time.Invalidate();RefreshButtons();_pause.Invalidate();}
/// <summary>
/// Both values blank gives empty text, which hides the label. Otherwise, for example, "1.2 MB/s"
/// and "300 KB/s" become "↓ 1.2 MB/s   ↑ 300 KB/s".
/// </summary>
public void SetRates(string down,string up){string text=string.IsNullOrWhiteSpace(down)&&string.IsNullOrWhiteSpace(up)?string.Empty:"↓ "+down+"   ↑ "+up;_rates.Text=text;UpdateRatesVisibility();}
/// <summary>
/// Shown only when rates are switched on and there is text to show.
/// </summary>
void UpdateRatesVisibility(){bool visible=ShowRates&&!string.IsNullOrWhiteSpace(_rates.Text);_rates.Visible=visible;_rates.Invalidate();}
/// <summary>
/// Unlimited comes before Paused, which comes before the countdown. With hourFormat set, 3725
/// seconds shows "01:02:05"; 125 seconds shows "02:05" either way. An offline countdown replaces
/// the caption in every mode, and the window title copies the time.
/// </summary>
public void Render(bool hourFormat){_hourFormat=hourFormat;if(Unlimited){_time.Text="Unlimited";_timeCaption.Text="ADMIN MODE";}else if(Paused){_time.Text="Paused";_timeCaption.Text="TIME REMAINING";}else{var span=TimeSpan.FromSeconds(Math.Max(0,SecondsLeft));_time.Text=hourFormat&&span.TotalHours>=1?span.ToString(@"hh\:mm\:ss"):span.ToString(@"mm\:ss");_timeCaption.Text="TIME REMAINING";}if(_disconnectCountdown is int offline)_timeCaption.Text=$"OFFLINE · LOGOUT IN {offline}s";Text=Unlimited?"Admin mode · MivoNor":_time.Text+" · MivoNor";UpdateMiniText();UpdateTrayText();_time.Invalidate();}
/// <summary>
/// Builds a 48-unit semi-transparent circle. Mouse handlers go on both the form and its label,
/// because the label fills the form and receives most input. The VisibleChanged guard hides the
/// mini timer whenever the main window is showing.
/// </summary>
void ConfigureMiniTimer(){_miniForm.FormBorderStyle=FormBorderStyle.None;_miniForm.ShowInTaskbar=false;_miniForm.ShowIcon=false;_miniForm.StartPosition=FormStartPosition.Manual;_miniForm.TopMost=true;_miniForm.ClientSize=DS(MiniSize,MiniSize);_miniForm.BackColor=Color.FromArgb(25,29,40);_miniForm.Opacity=.78;_miniForm.Cursor=Cursors.Hand;_miniTime.Dock=DockStyle.Fill;_miniTime.AutoSize = true;_miniTime.Padding=new Padding(AutoDPI(10), AutoDPI(15), AutoDPI(10), AutoDPI(10));_miniTime.Font=_fontMini;_miniTime.ForeColor=AccentGold;_miniTime.BackColor=Color.Transparent;_miniTime.TextAlign=ContentAlignment.MiddleCenter;_miniForm.Controls.Add(_miniTime);_miniTip.SetToolTip(_miniForm,"MivoNor Timer");_miniTip.SetToolTip(_miniTime,"MivoNor Timer");_miniForm.MouseDown+=MiniMouseDown;_miniForm.MouseMove+=MiniMouseMove;_miniForm.MouseUp+=MiniMouseUp;_miniTime.MouseDown+=MiniMouseDown;_miniTime.MouseMove+=MiniMouseMove;_miniTime.MouseUp+=MiniMouseUp;_miniForm.DoubleClick+=(_,_)=>RestoreFromMiniTimer();_miniTime.DoubleClick+=(_,_)=>RestoreFromMiniTimer();_miniForm.Paint+=MiniPaint;_miniForm.VisibleChanged+=(_,_)=>{if(_miniForm.Visible&&Visible)_miniForm.Hide();};ApplyMiniRegion();}
/// <summary>
/// The ellipse is inset by one scaled pixel so the pen stays inside the circular region.
/// </summary>
void MiniPaint(object? sender,PaintEventArgs e){e.Graphics.SmoothingMode=System.Drawing.Drawing2D.SmoothingMode.AntiAlias;using var pen=new Pen(AccentGold,S(1.2F));e.Graphics.DrawEllipse(pen,S(1),S(1),_miniForm.Width-S(2),_miniForm.Height-S(2));}
/// <summary>
/// At an hour or more the circle shows hours and minutes, so 3725 seconds becomes "1:02". The
/// tooltip keeps the full time through FormatTime and adds the user name when there is one.
/// </summary>
void UpdateMiniText(){if(_miniForm.IsDisposed)return;if(Unlimited)_miniTime.Text="∞";else if(Paused)_miniTime.Text="||";else{int seconds=Math.Max(0,SecondsLeft);var miniSpan=TimeSpan.FromSeconds(seconds);_miniTime.Text=seconds>=3600?miniSpan.ToString(@"h\:mm"):miniSpan.ToString(@"mm\:ss");}string tip=Unlimited?"MivoNor · Unlimited":Paused?"MivoNor · Paused · "+FormatTime(SecondsLeft):"MivoNor · "+FormatTime(SecondsLeft)+" remaining";if(!string.IsNullOrWhiteSpace(UserName))tip+=" · "+UserName;_miniTip.SetToolTip(_miniForm,tip);_miniTip.SetToolTip(_miniTime,tip);_miniTime.Invalidate();}
/// <summary>
/// Negative input clamps to 0. 3725 gives "1:02:05" and 125 gives "02:05".
/// </summary>
static string FormatTime(int seconds){seconds=Math.Max(0,seconds);var span=TimeSpan.FromSeconds(seconds);return span.TotalHours>=1?span.ToString(@"h\:mm\:ss"):span.ToString(@"mm\:ss");}
/// <summary>
/// Clips the mini form to an ellipse of its current size, and skips this while the size is zero.
/// </summary>
void ApplyMiniRegion(){if(_miniForm.Width<=0||_miniForm.Height<=0)return;using var path=new System.Drawing.Drawing2D.GraphicsPath();path.AddEllipse(0,0,_miniForm.Width,_miniForm.Height);_miniForm.Region=new Region(path);}
/// <summary>
/// Resetting _miniMoved makes a press that never moves count as a click in MiniMouseUp.
/// </summary>
void MiniMouseDown(object? sender,MouseEventArgs e){if(!Movable||e.Button!=MouseButtons.Left)return;Point screen=(sender as Control??_miniForm).PointToScreen(e.Location);_miniDragOffset=new Point(screen.X-_miniForm.Left,screen.Y-_miniForm.Top);_miniDragging=true;_miniMoved=false;}
/// <summary>
/// The move threshold is 2 pixels on either axis from where the press began; the circle stays put
/// until it is passed. This keeps hand jitter on a click from being treated as a drag. Topmost is
/// re-applied after every move so the circle stays above other windows.
/// </summary>
void MiniMouseMove(object? sender,MouseEventArgs e){if(!_miniDragging||!Movable)return;Point p=Cursor.Position;int newLeft=p.X-_miniDragOffset.X,newTop=p.Y-_miniDragOffset.Y;if(Math.Abs(newLeft-_miniForm.Left)>2||Math.Abs(newTop-_miniForm.Top)>2)_miniMoved=true;if(!_miniMoved)return;_miniForm.Location=new Point(newLeft,newTop);MakeMiniAlwaysTopMost();}
/// <summary>
/// A release without movement restores the main window, so one click on the circle is enough. After
/// a drag it only re-asserts topmost.
/// </summary>
void MiniMouseUp(object? sender,MouseEventArgs e){if(e.Button!=MouseButtons.Left)return;bool restore=!_miniMoved;_miniDragging=false;_miniMoved=false;if(restore)RestoreFromMiniTimer();else MakeMiniAlwaysTopMost();}
/// <summary>
/// Centres the circle over where the main window was. At 96 DPI a 400x170 window at (1000,16) with
/// a 48-pixel circle gives (1176,77), which is then clamped to the working area. The main form is
/// hidden first because the mini VisibleChanged guard hides the circle while the main window is
/// visible.
/// </summary>
public void HideToMiniTimer(){if(_disposed)return;Point mainLocation=Location;_dragging=false;Hide();int miniSize=_miniForm.Width;int x=mainLocation.X + Math.Max(0,(Width-miniSize)/2);int y=mainLocation.Y + Math.Max(0,(Height-miniSize)/2);_miniForm.Location=new Point(x,y);KeepMiniOnScreen();UpdateMiniText();_miniForm.TopMost=true;_miniForm.Show();_miniForm.BringToFront();MakeMiniAlwaysTopMost();HideRequested?.Invoke();}
/// <summary>
/// Hides the circle, shows the main window and forces it back to the top and active.
/// </summary>
public void RestoreFromMiniTimer(){if(_disposed)return;_miniForm.Hide();if(!Visible)Show();WindowState=FormWindowState.Normal;ShowInTaskbar=false;TopMost=true;BringToFront();Activate();RefreshButtons();UpdateMiniText();}
/// <summary>
/// Hides both windows without raising any event; the try block covers a mini form that is already
/// gone.
/// </summary>
public void HideTimerForSessionEnd(){try{_miniForm.Hide();}catch{}Hide();}
/// <summary>
/// Never keeps the circle while the main window is visible, and needs a handle before SetWindowPos
/// can be called.
/// </summary>
void MakeMiniAlwaysTopMost(){if(_miniForm.IsDisposed)return;
if(Visible){_miniForm.Hide();return;}
if(!_miniForm.IsHandleCreated)return;
// While the server process is in front, the circle leaves the topmost band so it does not cover
// that window; otherwise both the property and the Win32 z-order are set to topmost.
if(IsServerWindowForeground()){_miniForm.TopMost=false;SetWindowPos(_miniForm.Handle,HWND_NOTOPMOST,0,0,0,0,SWP_NOMOVE|SWP_NOSIZE|SWP_NOACTIVATE|SWP_SHOWWINDOW);return;}
_miniForm.TopMost=true;SetWindowPos(_miniForm.Handle,HWND_TOPMOST,0,0,0,0,SWP_NOMOVE|SWP_NOSIZE|SWP_NOACTIVATE|SWP_SHOWWINDOW);}
/// <summary>
/// Runs on every watch tick. While the server is in front it drops topmost from whichever window is
/// not already visible as the mini timer. On the first tick after the server loses the foreground
/// it restores topmost once, to the main window if shown and to the circle if shown.
/// </summary>
void RespectServerWindowZOrder(){if(_disposed)return;if(IsServerWindowForeground()){_serverWindowWasForeground=true;if(TopMost&&!_miniForm.Visible){TopMost=false;if(IsHandleCreated)SetWindowPos(Handle,HWND_NOTOPMOST,0,0,0,0,SWP_NOMOVE|SWP_NOSIZE|SWP_NOACTIVATE|SWP_SHOWWINDOW);}if(!_miniForm.IsDisposed&&_miniForm.TopMost&&!_miniForm.Visible){_miniForm.TopMost=false;if(_miniForm.IsHandleCreated)SetWindowPos(_miniForm.Handle,HWND_NOTOPMOST,0,0,0,0,SWP_NOMOVE|SWP_NOSIZE|SWP_NOACTIVATE|SWP_SHOWWINDOW);}return;}if(!_serverWindowWasForeground)return;_serverWindowWasForeground=false;if(Visible)TopMost=true;if(!_miniForm.IsDisposed&&_miniForm.Visible)MakeMiniAlwaysTopMost();}
/// <summary>
/// Identifies the server by the foreground window's process name, ignoring case. A missing window,
/// a zero process id or a failed lookup counts as not the server.
/// </summary>
static bool IsServerWindowForeground(){IntPtr hwnd=GetForegroundWindow();if(hwnd==IntPtr.Zero)return false;GetWindowThreadProcessId(hwnd,out uint pid);if(pid==0)return false;try{using var process=Process.GetProcessById((int)pid);return process.ProcessName.Equals("MivoNor.Server",StringComparison.OrdinalIgnoreCase);}catch{return false;}}
/// <summary>
/// The tray menu restores or logs off, and a double-click restores. The icon is shown at once, even
/// before the main window.
/// </summary>
void ConfigureTray(){_trayIcon.Icon=_clientIcon??SystemIcons.Application;_trayIcon.Text="MivoNor Timer";_trayIcon.ContextMenuStrip=_trayMenu;_trayMenu.Items.Add(_trayRestore);_trayMenu.Items.Add(new ToolStripSeparator());_trayMenu.Items.Add(_trayLogoff);_trayRestore.Click+=(_,_)=>RestoreFromMiniTimer();_trayLogoff.Click+=(_,_)=>LogOffRequested?.Invoke();_trayIcon.DoubleClick+=(_,_)=>RestoreFromMiniTimer();_trayIcon.Visible=true;}
/// <summary>
/// Truncates the tooltip to 63 characters before assigning it.
/// </summary>
void UpdateTrayText(){string text=string.IsNullOrWhiteSpace(UserName)?"MivoNor Timer":"MivoNor Timer - "+UserName;if(text.Length>63)text=text.Substring(0,63);_trayIcon.Text=text;}
/// <summary>
/// Clamps to the working area of the screen under the circle's top-left corner. Left and top are
/// applied last, so they win when the circle is larger than the area.
/// </summary>
void KeepMiniOnScreen(){Rectangle work=Screen.FromPoint(_miniForm.Location).WorkingArea;int left=_miniForm.Left,top=_miniForm.Top;if(_miniForm.Right>work.Right)left=work.Right-_miniForm.Width;if(_miniForm.Bottom>work.Bottom)top=work.Bottom-_miniForm.Height;if(left<work.Left)left=work.Left;if(top<work.Top)top=work.Top;_miniForm.Location=new Point(left,top);}
/// <summary>
/// The layout comes from the config flags through IsBarMode, so the config must be updated before
/// calling either method.
/// </summary>
public void ApplySkinMode(bool skin){ApplyCurrentLayout();}
public void ApplyTopBar(bool topBar){ApplyCurrentLayout();}
/// <summary>
/// Saves and restores Location, so changing the size never moves the window.
/// </summary>
void ApplyCurrentLayout(){Point location=Location;if(IsBarMode)ApplyBarLayout(); else ApplyFullLayout();RefreshButtons();Location=location;}
void ApplyFullLayout(){_timeCaption.Visible=true;_body.Padding=new Padding(S(14),S(7),S(14),S(3));_root.RowStyles[2]=new RowStyle(SizeType.Absolute,S(54F));BuildFullBody();_time.Font=_fontTimeLarge;_time.TextAlign=ContentAlignment.MiddleCenter;ClientSize=DS(FullWidth,FullHeight);UpdateRatesVisibility();RefreshButtons();}
/// <summary>
/// Lays the body out as a 2x2 grid: name and caption with dot on top, time and rates below, with
/// columns sharing the width 48 to 52. The button bar shrinks to 48 units, and the width follows
/// CalculateBarWidth with a minimum of 360.
/// </summary>
void ApplyBarLayout(){_timeCaption.Visible=true;UpdateRatesVisibility();_body.Padding=new Padding(S(12),S(7),S(10),S(3));_root.RowStyles[2]=new RowStyle(SizeType.Absolute,S(MiniSize));_bodyLayout.Controls.Clear();_bodyLayout.ColumnCount=2;_bodyLayout.RowCount=2;_bodyLayout.ColumnStyles.Clear();_bodyLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,MiniSize));_bodyLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,52F));_bodyLayout.RowStyles.Clear();_bodyLayout.RowStyles.Add(new RowStyle(SizeType.Absolute,S(19F)));_bodyLayout.RowStyles.Add(new RowStyle(SizeType.Absolute,S(34F)));_user.Dock=DockStyle.Fill;_user.TextAlign=ContentAlignment.MiddleLeft;_timeCaption.Dock=DockStyle.Fill;_timeCaption.TextAlign=ContentAlignment.MiddleRight;_time.Dock=DockStyle.Fill;_time.TextAlign=ContentAlignment.MiddleLeft;_time.Font=_fontTimeMedium;_rates.Dock=DockStyle.Fill;_rates.TextAlign=ContentAlignment.MiddleRight;_bodyLayout.Controls.Add(_user,0,0);_bodyLayout.Controls.Add(_captionStatus,1,0);_bodyLayout.Controls.Add(_time,0,1);_bodyLayout.Controls.Add(_rates,1,1);ConfigureBarButtons();ClientSize=DS(Math.Max(BarMinWidth,CalculateBarWidth()),BarHeight);RefreshButtons();}
/// <summary>
/// Shrinks each button to 78x32 with a 5-unit gap for the shorter bar.
/// </summary>
void ConfigureBarButtons(){foreach(Control c in _btnRow.Controls){if(c is DpiButton button){button.Size=DS(BarButtonWidth,BarButtonHeight);button.MinimumSize=DS(BarButtonWidth,BarButtonHeight);button.Margin=new Padding(0,0,S(5F),0);}}}
/// <summary>
/// Works in design units, dividing measured pixels by DpiScale. With four visible buttons: 4*78 +
/// 3*5 + 32 = 359. A 60-unit name and a 70-unit time give 60 + 70 + 64 = 194. The result is the
/// largest of 360, 194 and 359, which is 360.
/// </summary>
float CalculateBarWidth(){int count=0;if(_pause.Visible)count++;if(_addTicket.Visible)count++;if(_options.Visible)count++;if(_print.Visible)count++;if(_hide.Visible)count++;if(_logoff.Visible)count++;float buttonsWidth=count*BarButtonWidth;float gaps=Math.Max(0,count-1)*5F;float leftWidth=TextRenderer.MeasureText(UserName,_fontUser).Width/DpiScale;float rightWidth=Math.Max(TextRenderer.MeasureText(_time.Text,_fontTimeMedium).Width/DpiScale,TextRenderer.MeasureText(_rates.Text,_fontSmall).Width/DpiScale);float contentWidth=leftWidth+rightWidth+64F;return Math.Max(BarMinWidth,Math.Max(contentWidth,buttonsWidth+gaps+BarButtonHeight));}
/// <summary>
/// Returns early when the size already matches, and otherwise resizes while keeping the location.
/// </summary>
void ResizeBarPreserveLocation(){if(!IsBarMode)return;int width=S(Math.Max(BarMinWidth,CalculateBarWidth()));if(ClientSize.Width==width&&ClientSize.Height==S(BarHeight))return;Point location=Location;ClientSize=new Size(width,S(BarHeight));Location=location;}
/// <summary>
/// Places the window 20 units from the right and 16 from the top of the primary working area, or of
/// the form's own screen when there is no primary screen.
/// </summary>
void PositionInitialWindow(){Rectangle area=Screen.PrimaryScreen?.WorkingArea??Screen.GetWorkingArea(this);Location=new Point(area.Right-Width-S(20F),area.Top+S(16F));}
/// <summary>
/// Hotkeys need a window handle, so they are registered here and again whenever the handle is
/// recreated.
/// </summary>
protected override void OnHandleCreated(EventArgs e){base.OnHandleCreated(e);RegisterGlobalHotKeys();}
/// <summary>
/// Unregisters first so registering the same ids on the same handle is not refused as a duplicate.
/// Ctrl+H restores and Ctrl+L logs off.
/// </summary>
void RegisterGlobalHotKeys(){if(!IsHandleCreated)return;UnregisterHotKey(Handle,HotKeyRestore);UnregisterHotKey(Handle,HotKeyLogoff);RegisterHotKey(Handle,HotKeyRestore,MOD_CONTROL,(uint)Keys.H);RegisterHotKey(Handle,HotKeyLogoff,MOD_CONTROL,(uint)Keys.L);}void UnregisterGlobalHotKeys(){if(!IsHandleCreated)return;UnregisterHotKey(Handle,HotKeyRestore);UnregisterHotKey(Handle,HotKeyLogoff);}
/// <summary>
/// The WM_HOTKEY wParam carries the id given to RegisterHotKey.
/// </summary>
protected override void WndProc(ref Message m){if(m.Msg==WM_HOTKEY){int id=m.WParam.ToInt32();if(id==HotKeyRestore){RestoreFromMiniTimer();return;}if(id==HotKeyLogoff){LogOffRequested?.Invoke();return;}}base.WndProc(ref m);}
/// <summary>
/// Handles the same Ctrl+H and Ctrl+L actions when they arrive as normal key input to the focused
/// form.
/// </summary>
protected override bool ProcessCmdKey(ref Message msg,Keys keyData){Keys key=keyData&Keys.KeyCode;Keys modifiers=keyData&Keys.Modifiers;if(modifiers==Keys.Control&&key==Keys.H){RestoreFromMiniTimer();return true;}if(modifiers==Keys.Control&&key==Keys.L){LogOffRequested?.Invoke();return true;}return base.ProcessCmdKey(ref msg,keyData);}
/// <summary>
/// Activation hides the circle and takes back topmost, unless the server window is in front.
/// </summary>
protected override void OnActivated(EventArgs e){base.OnActivated(e);if(Visible&&_miniForm.Visible)_miniForm.Hide();if(!IsServerWindowForeground())TopMost=true;if(!Visible&&_miniForm.Visible)MakeMiniAlwaysTopMost();}
/// <summary>
/// Showing the main window always hides the circle and refreshes the buttons and layout.
/// </summary>
protected override void OnVisibleChanged(EventArgs e){base.OnVisibleChanged(e);if(!Visible)return;_miniForm.Hide();RefreshButtons();PerformLayout();}
/// <summary>
/// _disposed is set first so later timer ticks and hide or restore calls return early. Hotkeys are
/// unregistered while the handle still exists. The tray icon is hidden before it is disposed so it
/// leaves the notification area. The fonts are released last.
/// </summary>
protected override void Dispose(bool disposing){if(disposing){_disposed=true;_serverWindowWatch.Stop();_serverWindowWatch.Dispose();UnregisterGlobalHotKeys();try{_miniForm.Hide();_miniForm.Dispose();}catch{}try{_miniTip.Dispose();}catch{}try{_trayIcon.Visible=false;_trayIcon.Dispose();}catch{}try{_clientIcon?.Dispose();}catch{}try{_trayMenu.Dispose();}catch{}_fontSmall.Dispose();_fontUser.Dispose();_fontButton.Dispose();_fontTimeLarge.Dispose();_fontTimeMedium.Dispose();_fontMini.Dispose();}base.Dispose(disposing);}
}
