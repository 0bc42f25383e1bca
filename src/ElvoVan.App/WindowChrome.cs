/*
 * A borderless Windows Forms window that draws its own title bar, caption buttons and one-pixel
 * border, and gets native resizing, dragging, maximizing and system commands back through Win32
 * messages and DWM attributes. SytetoWindow hosts a SytetoTitleBar at the top and a single content
 * control below it, placing both inside a DPI-scaled margin in OnLayout. The title bar forwards
 * drag, double-click and right-click to its owner, and its three CaptionButtons call owner methods
 * to minimize, toggle maximize or close. A Resize handler on the owner keeps the maximize button's
 * restore glyph and tooltip in step with the window state. All three controls share one screen DPI
 * value that is read once and cached.
 */
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;

namespace ElvoVan;

/// <summary>
/// Content passed to SetWindowContent is placed under the title bar by OnLayout; controls added any
/// other way are not positioned by it.
/// </summary>
internal class SytetoWindow : Form
{
    private readonly SytetoTitleBar _titleBar;
    /// <summary>
    /// Null until SetWindowContent runs, and OnLayout skips it while null.
    /// </summary>
    private Control? _body;
    /// <summary>
    /// The last menu built, kept so that the next build and Dispose can free it.
    /// </summary>
    private ContextMenuStrip? _windowMenu;

    [DllImport("user32.dll")] private static extern bool ReleaseCapture();
    [DllImport("user32.dll", CharSet = CharSet.Auto)] private static extern nint SendMessage(nint window, int message, nint wParam, nint lParam);
    [DllImport("user32.dll")] private static extern bool PostMessage(nint window, int message, nint wParam, nint lParam);
    [DllImport("user32.dll", CharSet = CharSet.Auto)] private static extern nint DefWindowProc(nint window, int message, nint wParam, nint lParam);
    [DllImport("dwmapi.dll")] private static extern int DwmSetWindowAttribute(nint window, int attribute, ref int value, int size);

    // Mono's Windows Forms has no Control.DeviceDpi: the three controls read the screen's DPI here.
    private static int? _screenDpi;
    /// <summary>
    /// Computed on first access and then reused; for example 144 DPI makes every "x * DeviceDpi /
    /// 96" size below 1.5 times larger.
    /// </summary>
    internal static int ScreenDpi => _screenDpi ??= ReadScreenDpi();
    /// <summary>
    /// Hides Control.DeviceDpi so every scaling expression in this class uses the cached screen
    /// value.
    /// </summary>
    private new int DeviceDpi => ScreenDpi;
    private static int ReadScreenDpi() { using var screen = Graphics.FromHwnd(IntPtr.Zero); return (int)screen.DpiX; }

    public SytetoWindow()
    {
        // Dropping the border removes the native frame; CreateParams and WndProc restore resizing
        // and hit testing.
        FormBorderStyle = FormBorderStyle.None;
        DoubleBuffered = true;
        BackColor = Color.FromArgb(15, 11, 9);
        SetStyle(ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        _titleBar = new SytetoTitleBar(this);
        Controls.Add(_titleBar);
    }

    protected internal void SetWindowContent(Control content)
    {
        _body = content;
        // Docking is cleared because OnLayout sets the body's bounds itself.
        content.Dock = DockStyle.None;
        Controls.Add(content);
        _titleBar.BringToFront();
        // Lays out at once, so the content gets its bounds without waiting for a resize.
        PerformLayout();
    }

    /// <summary>
    /// 0x000F0000 is WS_SYSMENU, WS_THICKFRAME, WS_MINIMIZEBOX and WS_MAXIMIZEBOX, which keep the
    /// system resize and minimize/maximize behaviour; WM_NCCALCSIZE in WndProc hides the frame
    /// these styles would draw.
    /// </summary>
    protected override CreateParams CreateParams { get { var p = base.CreateParams; p.Style |= 0x000F0000; return p; } }
    /// <summary>
    /// Treats a requested client size as the whole window size, since with no non-client area the
    /// two are the same.
    /// </summary>
    protected override void SetClientSizeCore(int width, int height) { SetBoundsCore(Left, Top, width, height, BoundsSpecified.Size); UpdateBounds(Left, Top, Width, Height, Width, Height); }

    protected override void OnLayout(LayoutEventArgs e)
    {
        base.OnLayout(e);
        // The base constructor can trigger layout before _titleBar is assigned.
        if (_titleBar is null) return;
        // A maximized window gets a 1px margin; otherwise 6 logical px, never less than 6, so 144
        // DPI gives 9.
        var margin = WindowState == FormWindowState.Maximized ? 1 : Math.Max(6, 6 * DeviceDpi / 96);
        // The title bar is 46 logical px tall: 46 at 96 DPI, 69 at 144.
        _titleBar.SetBounds(margin, margin, Math.Max(0, ClientSize.Width - margin * 2), 46 * DeviceDpi / 96);
        // The body fills the rest with the same side and bottom margin; Math.Max keeps sizes
        // non-negative on tiny windows.
        _body?.SetBounds(margin, _titleBar.Bottom, Math.Max(0, ClientSize.Width - margin * 2), Math.Max(0, ClientSize.Height - _titleBar.Bottom - margin));
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        using var pen = new Pen(Color.FromArgb(125, 89, 39));
        // Width and height minus 1, because DrawRectangle also covers its end pixel.
        e.Graphics.DrawRectangle(pen, 0, 0, Math.Max(0, ClientSize.Width - 1), Math.Max(0, ClientSize.Height - 1));
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // DWM attributes need a handle, so they are applied once it exists and again when
        // composition changes.
        DisableNativeFrame();
    }

    private void DisableNativeFrame()
    {
        var renderingPolicy = 1; // DWMNCRP_DISABLED
        // Attribute 2 is DWMWA_NCRENDERING_POLICY, and disabling it stops DWM rendering the
        // non-client area; return codes are ignored, so a system lacking attribute 34
        // (DWMWA_BORDER_COLOR) keeps its default border.
        DwmSetWindowAttribute(Handle, 2, ref renderingPolicy, sizeof(int));
        var noBorderColor = -2; // DWMWA_COLOR_NONE leaves the border crisp.
        DwmSetWindowAttribute(Handle, 34, ref noBorderColor, sizeof(int));
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        // Invalidates the children too, so the title bar and buttons repaint at the new size.
        Invalidate(true);
    }

    /// <summary>
    /// Returns WM_NCHITTEST codes: 1 client, 10/11 left/right, 12 top, 13/14 top corners, 15
    /// bottom, 16/17 bottom corners. For example, with size 800x600, border 6 and point (2,598),
    /// the point is both left and bottom, giving 16. A maximized window returns 1, so its edges
    /// cannot resize.
    /// </summary>
    internal static int ResizeHitTest(Point point, Size size, int border, bool maximized)
    {
        if (maximized) return 1;
        bool left = point.X < border, right = point.X >= size.Width - border, top = point.Y < border, bottom = point.Y >= size.Height - border;
        return top ? left ? 13 : right ? 14 : 12 : bottom ? left ? 16 : right ? 17 : 15 : left ? 10 : right ? 11 : 1;
    }

    internal void ToggleMaximize() => WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized;

    internal ContextMenuStrip BuildWindowMenu()
    {
        // Rebuilt on each opening so the enabled states match the current WindowState; the
        // previous menu is disposed first.
        _windowMenu?.Dispose();
        var menu = new ContextMenuStrip { BackColor = Color.FromArgb(29, 22, 16), ForeColor = Color.FromArgb(239, 207, 149), ShowImageMargin = false, Renderer = new ToolStripProfessionalRenderer(new SytetoMenuColors()) };
        void Add(string text, bool enabled, Action action, string? shortcut = null) { var item = new ToolStripMenuItem(text) { Enabled = enabled, ShortcutKeyDisplayString = shortcut }; item.Click += (_, _) => action(); menu.Items.Add(item); }
        Add("Restore", WindowState != FormWindowState.Normal, () => WindowState = FormWindowState.Normal);
        // 0x0112 is WM_SYSCOMMAND, and SC_MOVE (0xF010) and SC_SIZE (0xF000) start the keyboard
        // move and size loops; posting queues them to run after the click handler returns.
        Add("Move", WindowState == FormWindowState.Normal, () => PostMessage(Handle, 0x0112, 0xF010, IntPtr.Zero));
        Add("Size", WindowState == FormWindowState.Normal, () => PostMessage(Handle, 0x0112, 0xF000, IntPtr.Zero));
        Add("Minimize", WindowState != FormWindowState.Minimized, () => WindowState = FormWindowState.Minimized);
        Add("Maximize", WindowState != FormWindowState.Maximized, () => WindowState = FormWindowState.Maximized);
        menu.Items.Add(new ToolStripSeparator()); Add("Close", true, Close, "Alt+F4");
        return _windowMenu = menu;
    }

    /// <summary>
    /// Opens just below the title bar's left edge.
    /// </summary>
    internal void ShowWindowMenu() => BuildWindowMenu().Show(_titleBar, new Point(0, _titleBar.Height));

    protected override bool ProcessCmdKey(ref Message message, Keys keyData)
    {
        // Intercepts these chords before default key processing and reports them as handled.
        if (keyData == (Keys.Alt | Keys.Space)) { ShowWindowMenu(); return true; }
        if (keyData == (Keys.Alt | Keys.F4)) { Close(); return true; }
        return base.ProcessCmdKey(ref message, keyData);
    }

    protected override void Dispose(bool disposing) { if (disposing) _windowMenu?.Dispose(); base.Dispose(disposing); }
    /// <summary>
    /// Releases mouse capture and sends WM_NCLBUTTONDOWN with HTCAPTION (2), so Windows runs its
    /// own drag loop as if the caption were pressed.
    /// </summary>
    internal void DragWindow() { ReleaseCapture(); SendMessage(Handle, 0xA1, 2, IntPtr.Zero); }

    protected override void WndProc(ref Message message)
    {
        const int nchittest = 0x0084, ncpaint = 0x0085, ncactivate = 0x0086, nccalcsize = 0x0083, dwmCompositionChanged = 0x031E, getMinMaxInfo = 0x0024;
        // Swallowing WM_NCPAINT stops any native frame from being painted.
        if (message.Msg == ncpaint) { message.Result = IntPtr.Zero; return; }
        if (message.Msg == ncactivate && WindowState != FormWindowState.Minimized)
        {
            // An lParam of -1 keeps the default activation handling but skips repainting the
            // non-client area; minimized windows fall through to the base handler.
            message.Result = DefWindowProc(message.HWnd, message.Msg, message.WParam, new IntPtr(-1));
            Invalidate();
            return;
        }
        // Returning 0 makes the client area cover the whole window, which hides the thick frame
        // the style bits add.
        if (message.Msg == nccalcsize) { message.Result = IntPtr.Zero; return; }
        base.WndProc(ref message);
        if (message.Msg == dwmCompositionChanged) { DisableNativeFrame(); Invalidate(true); }
        if (message.Msg == nchittest)
        {
            // lParam packs screen coordinates as two signed 16-bit halves; the short casts keep
            // negative coordinates on monitors left of or above the primary one.
            var position = unchecked((int)message.LParam.ToInt64());
            var point = PointToClient(new Point((short)position, (short)(position >> 16)));
            // The hit border is at least 5px: 6 at 96 DPI and 9 at 144. Base handling has already
            // run, so a result of 1 leaves its answer in place.
            var result = ResizeHitTest(point, ClientSize, Math.Max(5, 6 * DeviceDpi / 96), WindowState == FormWindowState.Maximized);
            if (result != 1) message.Result = (nint)result;
        }
        else if (message.Msg == getMinMaxInfo && message.LParam != IntPtr.Zero)
        {
            var screen = Screen.FromHandle(message.HWnd); var mi = Marshal.PtrToStructure<MinMaxInfo>(message.LParam);
            // The maximized position is relative to the monitor's origin, so the working-area
            // offset keeps the window clear of the taskbar; the size fills the working area.
            mi.MaxPosition = new Point(screen.WorkingArea.Left - screen.Bounds.Left, screen.WorkingArea.Top - screen.Bounds.Top);
            mi.MaxSize = screen.WorkingArea.Size; mi.MinTrackSize = new Point(MinimumSize.Width, MinimumSize.Height);
            Marshal.StructureToPtr(mi, message.LParam, false);
        }
    }

    /// <summary>
    /// Mirrors the Win32 MINMAXINFO layout of five two-int pairs; System.Drawing Point and Size
    /// each hold two ints, so the sequential layout matches.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] private struct MinMaxInfo { public Point Reserved; public Size MaxSize; public Point MaxPosition, MinTrackSize, MaxTrackSize; }
}

/// <summary>
/// Colours for the window menu's professional renderer; every other entry keeps the default.
/// </summary>
internal sealed class SytetoMenuColors : ProfessionalColorTable
{
    public override Color ToolStripDropDownBackground => Color.FromArgb(29, 22, 16);
    public override Color MenuItemSelected => Color.FromArgb(77, 53, 26);
    public override Color MenuItemBorder => Color.FromArgb(160, 116, 51);
    public override Color MenuBorder => Color.FromArgb(125, 89, 39);
}

internal sealed class SytetoTitleBar : Panel
{
    private readonly SytetoWindow _owner;
    private readonly CaptionButton[] _buttons;
    private readonly ToolTip _tips = new();
    private new int DeviceDpi => SytetoWindow.ScreenDpi;

    internal SytetoTitleBar(SytetoWindow owner)
    {
        _owner = owner;
        DoubleBuffered = true;
        AccessibleName = "ElvoVan title bar";
        // OnLayout places the buttons from the right edge in array order, so Close ends up
        // rightmost.
        _buttons = [new("Minimize"), new("Maximize"), new("Close")];
        _buttons[0].Click += (_, _) => owner.WindowState = FormWindowState.Minimized;
        _buttons[1].Click += (_, _) => owner.ToggleMaximize();
        _buttons[2].Click += (_, _) => owner.Close();
        foreach (var button in _buttons) { Controls.Add(button); _tips.SetToolTip(button, button.AccessibleName); }
        // Runs on every owner resize, including maximize and restore, to swap the glyph,
        // accessible name and tooltip.
        owner.Resize += (_, _) => { _buttons[1].Restore = owner.WindowState == FormWindowState.Maximized; _buttons[1].AccessibleName = _buttons[1].Restore ? "Restore window" : "Maximize"; _tips.SetToolTip(_buttons[1], _buttons[1].AccessibleName); _buttons[1].Invalidate(); };
        // Only single clicks start a drag; the second click of a pair reaches MouseDoubleClick and
        // toggles maximize instead.
        MouseDown += (_, e) => { if (e.Button == MouseButtons.Left && e.Clicks == 1) owner.DragWindow(); };
        MouseDoubleClick += (_, e) => { if (e.Button == MouseButtons.Left) owner.ToggleMaximize(); };
        MouseUp += (_, e) => { if (e.Button == MouseButtons.Right) owner.ShowWindowMenu(); };
    }

    protected override void OnLayout(LayoutEventArgs e)
    {
        base.OnLayout(e);
        // Null while the base constructor runs.
        if (_buttons is null) return;
        var width = 46 * DeviceDpi / 96;
        for (var index = 0; index < _buttons.Length; index++)
            _buttons[index].SetBounds(Width - (_buttons.Length - index) * width, 0, width, Height - 1);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        using var background = new LinearGradientBrush(ClientRectangle, Color.FromArgb(49, 33, 20), Color.FromArgb(22, 17, 13), 0f);
        e.Graphics.FillRectangle(background, ClientRectangle);
        var scale = DeviceDpi / 96f;
        var iconSize = (int)(25 * scale);
        if (_owner.Icon is not null) e.Graphics.DrawIcon(_owner.Icon, new Rectangle((int)(14 * scale), (Height - iconSize) / 2, iconSize, iconSize));
        using var font = new Font("Segoe UI", 9f, FontStyle.Bold);
        // Text starts 49 logical px in, after the icon, and leaves 200 logical px on the right for
        // the buttons, ending in an ellipsis when too narrow.
        TextRenderer.DrawText(e.Graphics, "ELVOVAN", font, new Rectangle((int)(49 * scale), 0, Math.Max(0, Width - (int)(200 * scale)), Height), Color.FromArgb(229, 190, 113), TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        using var border = new Pen(Color.FromArgb(112, 77, 31));
        e.Graphics.DrawLine(border, 0, Height - 1, Width, Height - 1);
    }

    protected override void Dispose(bool disposing) { if (disposing) _tips.Dispose(); base.Dispose(disposing); }
}

internal sealed class CaptionButton : Button
{
    private readonly string _action;
    private bool _hover;
    private new int DeviceDpi => SytetoWindow.ScreenDpi;

    /// <summary>
    /// Set by the title bar while the owner is maximized; it selects the two-square glyph in
    /// OnPaint.
    /// </summary>
    internal bool Restore { get; set; }

    internal CaptionButton(string action)
    {
        _action = action;
        Name = "window" + action;
        AccessibleName = action;
        AccessibleRole = AccessibleRole.PushButton;
        TabStop = false;
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
    }

    protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        // Hover uses red for Close and brown for the others; without hover, the plain dark fill.
        e.Graphics.Clear(_hover ? _action == "Close" ? Color.FromArgb(125, 45, 32) : Color.FromArgb(74, 51, 26) : Color.FromArgb(27, 20, 14));
        // The glyph is a 10-logical-px box centred in the button: a 46x45 button at 96 DPI gives
        // box=18 and middle=17.
        var size = Math.Max(10, 10 * DeviceDpi / 96);
        var box = (Width - size) / 2;
        var middle = (Height - size) / 2;
        using var pen = new Pen(Color.FromArgb(238, 208, 151), Math.Max(1f, DeviceDpi / 96f));
        if (_action == "Close")
        {
            e.Graphics.DrawLine(pen, box, middle, box + size, middle + size);
            e.Graphics.DrawLine(pen, box + size, middle, box, middle + size);
        }
        else if (_action == "Minimize")
        {
            e.Graphics.DrawLine(pen, box, middle + size, box + size, middle + size);
        }
        else if (Restore)
        {
            // The back square is drawn first, then the front square is filled with the normal
            // background to hide overlapping lines and outlined; size 10 gives 7px squares offset
            // by 2.
            e.Graphics.DrawRectangle(pen, box + size / 4, middle, size * 3 / 4, size * 3 / 4);
            using var fill = new SolidBrush(Color.FromArgb(27, 20, 14));
            e.Graphics.FillRectangle(fill, box, middle + size / 4, size * 3 / 4, size * 3 / 4);
            e.Graphics.DrawRectangle(pen, box, middle + size / 4, size * 3 / 4, size * 3 / 4);
        }
        else
        {
            e.Graphics.DrawRectangle(pen, box, middle, size, size);
        }

        // The focus rectangle is inset 4px and drawn in the glyph colour.
        if (Focused) ControlPaint.DrawFocusRectangle(e.Graphics, new Rectangle(4, 4, Width - 8, Height - 8), pen.Color, BackColor);
    }
}
