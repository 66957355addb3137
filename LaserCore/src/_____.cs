/*
 * Runs an on-screen laser pointer for a presenter: a small topmost control window shows or hides a
 * transparent full-screen board, and pen, touch-pen or mouse drags on that board leave glowing
 * strokes. Each stroke fades out and is removed a set time after it is released. The control owns
 * the board and sends it the width, colour, lifetime and tip-cursor settings from its menu. It
 * also sizes the board to the monitor the control is on. Escape on either window turns the board
 * off through the same SetMode path the toggle button uses.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;

/// <summary>
/// Draws one glowing stroke as stacked polylines, from widest and faintest to a thin white core;
/// later children paint on top, so the bright core stays visible.
/// </summary>
internal sealed class GlowStroke : Canvas
{
    /// <summary>
    /// Shared by every layer's polyline, so one point added here extends all layers at once.
    /// </summary>
    internal readonly PointCollection Samples = new PointCollection();

    /// <summary>
    /// With width 6 the layers are 14.4, 12, 9.9, 7.92, 6, 2.52 and 1.08 wide; the white core never
    /// drops below 0.75.
    /// </summary>
    internal GlowStroke(Brush ink, double width)
    {
        IsHitTestVisible = false;
        Layer(ink, width * 2.4, 0.045);
        Layer(ink, width * 2.0, 0.080);
        Layer(ink, width * 1.65, 0.150);
        Layer(ink, width * 1.32, 0.340);
        Layer(ink, width, 1.0);
        Layer(Brushes.MistyRose, width * 0.42, 0.85);
        Layer(Brushes.White, Math.Max(0.75, width * 0.18), 1.0);
    }

    /// <summary>
    /// The brush is cloned before its opacity is set, so the caller's brush, often a shared system
    /// brush, is left unchanged; freezing the clone makes it read-only.
    /// </summary>
    private void Layer(Brush color, double thickness, double opacity)
    {
        Brush clone = color.Clone();
        clone.Opacity = opacity;
        clone.Freeze();
        Children.Add(new Polyline
        {
            Points = Samples,
            Stroke = clone,
            StrokeThickness = thickness,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round
        });
    }
}

/// <summary>
/// Draws one active stroke at a time and keeps released strokes in a list until their lifetime runs
/// out.
/// </summary>
internal class LaserBoard : Window
{
    public readonly Canvas Surface;

    private readonly DispatcherTimer timer;
    private readonly List<Trail> fading = new List<Trail>();
    private Trail active;
    /// <summary>
    /// Id of the stylus drawing the active stroke, or -1 when the mouse is drawing.
    /// </summary>
    private int source = -1;
    public Brush Color = Brushes.Red;
    public double InkWidth = 6; // drawing width setting
    public int Lifetime = 2500; // stroke stays visible for this many ms
    public Action Cancel; // escape requests the floating control to close the board

    [DllImport("user32.dll")]
    private static extern bool SetWindowFeedbackSetting(IntPtr window, int feedback, uint flags, uint size, ref int value);

    internal bool ShowTipCursor { get; private set; }

    /// <summary>
    /// Also switches the tap and touch feedback marks the system draws, so a hidden cursor leaves
    /// no other marker under the pen.
    /// </summary>
    internal void SetTipCursor(bool visible)
    {
        ShowTipCursor = visible;
        Cursor = visible ? Cursors.Arrow : Cursors.None;
        ForceCursor = true;
        Stylus.SetIsTapFeedbackEnabled(this, visible);
        Stylus.SetIsTouchFeedbackEnabled(this, visible);
        ApplyTipFeedback();
        if (IsMouseOver) Mouse.UpdateCursor();
    }

    /// <summary>
    /// Does nothing until the window has a handle; the SourceInitialized hook calls this again once
    /// the handle exists.
    /// </summary>
    private void ApplyTipFeedback()
    {
        IntPtr handle = new WindowInteropHelper(this).Handle;
        if (handle == IntPtr.Zero) return;
        int value = ShowTipCursor ? 1 : 0;
        // Writes the same on or off value to each feedback kind numbered 1 to 10.
        for (int feedback = 1; feedback <= 10; feedback++)
        {
            SetWindowFeedbackSetting(handle, feedback, 0, 4, ref value);
        }
    }

    /// <summary>
    /// Converts Stopwatch ticks to milliseconds; with a frequency of 10,000,000, a timestamp of
    /// 25,000,000 gives 2500.
    /// </summary>
    private static long Now
    {
        get { return Stopwatch.GetTimestamp() * 1000 / Stopwatch.Frequency; }
    }

    public LaserBoard()
    {
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Topmost = true;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        ShowActivated = false;
        Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(1, 0, 0, 0)); // full-surface hit area

        // Applies the tip-cursor choice made before the handle existed.
        SourceInitialized += delegate { ApplyTipFeedback(); };

        Surface = new Canvas();
        Content = Surface;

        Stylus.SetIsPressAndHoldEnabled(this, false);
        Stylus.SetIsFlicksEnabled(this, false);
        // All stylus events are marked handled so pen input does not also start a mouse stroke;
        // only one stroke can be active, so a second pen is ignored until the first lifts.
        PreviewStylusDown += delegate(object s, StylusDownEventArgs e)
        {
            e.Handled = true;
            if (active == null) { Begin(e.GetPosition(this), e.StylusDevice.Id); e.StylusDevice.Capture(this); }
        };
        PreviewStylusMove += delegate(object s, StylusEventArgs e)
        {
            e.Handled = true;
            // Moves from a stylus other than the one that began the stroke are dropped.
            if (active == null || source != e.StylusDevice.Id) return;
            foreach (StylusPoint sp in e.GetStylusPoints(this))
                Add(new Point(sp.X, sp.Y));
        };
        PreviewStylusUp += delegate(object s, StylusEventArgs e)
        {
            e.Handled = true;
            if (active == null || source != e.StylusDevice.Id) return;
            Add(e.GetPosition(this));
            End();
            e.StylusDevice.Capture(null);
        };
        // Ending the stroke here keeps it from staying active when capture is lost without a
        // stylus-up.
        LostStylusCapture += delegate(object s, StylusEventArgs e)
        {
            if (active != null && source == e.StylusDevice.Id) End();
        };
        PreviewMouseLeftButtonDown += delegate(object s, MouseButtonEventArgs e)
        {
            e.Handled = true;
            // Mouse events raised from stylus input have a StylusDevice, so this check keeps a pen
            // from starting a second stroke through the mouse path.
            if (active == null && e.StylusDevice == null) { Begin(e.GetPosition(this), -1); CaptureMouse(); }
        };
        PreviewMouseMove += delegate(object s, MouseEventArgs e)
        {
            if (active != null && source == -1) Add(e.GetPosition(this));
        };
        PreviewMouseLeftButtonUp += delegate(object s, MouseButtonEventArgs e)
        {
            e.Handled = true;
            if (active == null || source != -1) return;
            Add(e.GetPosition(this));
            End();
            ReleaseMouseCapture();
        };
        LostMouseCapture += delegate(object s, MouseEventArgs e)
        {
            if (active != null && source == -1) End();
        };
        PreviewKeyDown += delegate(object s, KeyEventArgs e)
        {
            if (e.Key == Key.Escape && Cancel != null) Cancel();
        };

        // Created stopped; End starts it and Advance stops it once nothing is fading.
        timer = new DispatcherTimer();
        timer.Interval = TimeSpan.FromMilliseconds(32); // ~30 fps fade
        timer.Tick += delegate { Advance(); };
    }

    /// <summary>
    /// Lifetime is copied into the trail here, so a changed Lifetime only affects strokes begun
    /// afterwards.
    /// </summary>
    public void Begin(Point p, int id = -1)
    {
        source = id;
        var line = new GlowStroke(Color, InkWidth);
        active = new Trail { Line = line, Duration = Lifetime };
        line.Samples.Add(p);
        // A short segment gives a round tip something to stamp immediately.
        line.Samples.Add(new Point(p.X + 0.1, p.Y));
        Surface.Children.Add(line);
    }

    // Only material movements enter the stored path, so a stationary hover
    // height cannot redraw or accumulate a small pressure-free mark.
    internal void Add(Point p)
    {
        PointCollection pts = active.Line.Samples;
        // The new point is compared with the last stored point: a move of (0.5, 0.5) gives 0.5 and
        // is dropped, while (0.6, 0.6) gives 0.72 and is kept.
        if ((p - pts[pts.Count - 1]).LengthSquared >= 0.64) // 0.8 canvas pixels
            pts.Add(p);
    }

    /// <summary>
    /// Stamps the release time that Advance counts the lifetime from.
    /// </summary>
    public void End()
    {
        if (active == null) return;
        active.Released = Now;
        fading.Add(active);
        active = null;
        timer.Start();
    }

    /// <summary>
    /// Walks backward so RemoveAt does not shift entries still to be visited.
    /// </summary>
    private void Advance()
    {
        for (int i = fading.Count - 1; i >= 0; i--)
        {
            Trail t = fading[i];
            // With Duration 2500, release at 1000 ms and now at 3300 ms, 200 ms remain and opacity
            // becomes 200/350, about 0.57; opacity only changes in the last 350 ms.
            long remaining = t.Duration - (Now - t.Released);
            if (remaining <= 0)
            {
                Surface.Children.Remove(t.Line);
                fading.RemoveAt(i);
            }
            else if (remaining < 350)
                t.Line.Opacity = remaining / 350.0;
        }
        // Stopping here leaves the timer idle while no strokes are fading.
        if (fading.Count == 0) timer.Stop();
    }

    /// <summary>
    /// Drops the active stroke without calling End, so it never joins the fading list.
    /// </summary>
    private void ClearMarks()
    {
        timer.Stop();
        active = null;
        fading.Clear();
        Surface.Children.Clear();
    }

    public void ResetBoard()
    {
        // Marks are cleared before capture is released, so the LostMouseCapture and
        // LostStylusCapture handlers find no active stroke and call nothing.
        ClearMarks();
        if (Mouse.Captured == this) Mouse.Capture(null); // releasing a stationary point must not draw
        if (Stylus.Captured == this) Stylus.Capture(null);
        Hide();
    }

    private class Trail
    {
        public GlowStroke Line;
        public long Released;
        public int Duration; // ms this stroke stays visible
    }
}

// Floating control plus the full-screen pointer surface.
internal class Dock : Window
{
    /// <summary>
    /// Created with the control and closed when the control closes.
    /// </summary>
    public readonly LaserBoard Board = new LaserBoard();

    internal Button MenuButton;
    internal RawScreen TouchListener;
    internal ContextMenu SettingsMenu;
    /// <summary>
    /// Its checked state mirrors whether the preference file exists.
    /// </summary>
    internal readonly MenuItem TipCursorOption = new MenuItem
        { Header = "显示笔尖光标", IsCheckable = true };

    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(IntPtr w, IntPtr z, int x, int y, int cx, int cy, uint flags);

    private readonly Button toggle = new Button();
    /// <summary>
    /// Snaps to whole widths from 2 to 24; the start value 6 matches the board's default InkWidth.
    /// </summary>
    private readonly Slider widthSlider = new Slider { Minimum = 2, Maximum = 24, Value = 6,
                                           TickFrequency = 1, IsSnapToTickEnabled = true, IsMoveToPointEnabled = true,
                                           Height = 36, VerticalContentAlignment = VerticalAlignment.Center };
    private readonly Canvas sample = new Canvas { Width = 178, Height = 58, Background = Brushes.Black, ClipToBounds = true };
    private readonly TextBlock widthLabel = new TextBlock { Margin = new Thickness(2, 2, 2, 4) };

    public IntPtr Hwnd { get { return new WindowInteropHelper(this).Handle; } }
    internal Slider WidthSlider { get { return widthSlider; } }

    private void AddWidthControl(ContextMenu menu)
    {
        var panel = new StackPanel { Width = 178, Margin = new Thickness(3) };
        panel.Children.Add(widthLabel);
        panel.Children.Add(sample);
        panel.Children.Add(widthSlider);
        // StaysOpenOnClick keeps the menu open while the slider is dragged.
        var row = new MenuItem { Header = panel, StaysOpenOnClick = true };
        menu.Items.Add(row);
        widthSlider.ValueChanged += delegate { Board.InkWidth = widthSlider.Value; RefreshSample(); };
        RefreshSample();
    }

    /// <summary>
    /// Rebuilds the preview from scratch with the board's current colour and width, so it follows
    /// both settings.
    /// </summary>
    private void RefreshSample()
    {
        widthLabel.Text = "笔迹粗细   " + Board.InkWidth.ToString("0");
        var line = new GlowStroke(Board.Color, Board.InkWidth);
        line.Samples.Add(new Point(32, 34)); line.Samples.Add(new Point(74, 24));
        line.Samples.Add(new Point(108, 32)); line.Samples.Add(new Point(146, 24));
        sample.Children.Clear(); sample.Children.Add(line);
    }

    /// <summary>
    /// A null preferenceFile falls back to a file under the user's local application data folder.
    /// </summary>
    public Dock(string preferenceFile = null)
    {
        preferenceFile = preferenceFile ??
            System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "MelsaLio", "ClassLaser", "tip-cursor.enabled");
        Title = "课堂激光笔";
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        Topmost = true;
        ShowInTaskbar = true; // floating window

        toggle.FontWeight = FontWeights.Bold;
        toggle.FontSize = 15;
        toggle.Focusable = false;
        // Board visibility is the on/off state, so the button flips whatever the board currently
        // shows.
        toggle.Click += delegate { SetMode(!Board.IsVisible); };

        Width = 148; Height = 48; // a compact, draggable power button
        // Starts 18 units in from the right edge of the work area and 120 below its top.
        Left = SystemParameters.WorkArea.Right - Width - 18;
        Top = SystemParameters.WorkArea.Top + 120;

        var panel = new DockPanel();
        var menuBtn = new Button { Content = "▾", Width = 32, FontSize = 16,
                                   Focusable = false, ToolTip = "笔迹粗细、颜色和停留时间" };
        DockPanel.SetDock(menuBtn, System.Windows.Controls.Dock.Right);
        panel.Children.Add(menuBtn);
        var grip = new DragGrip(this);
        DockPanel.SetDock(grip, System.Windows.Controls.Dock.Left); panel.Children.Add(grip);
        panel.Children.Add(toggle);
        Content = panel;

        var menu = new ContextMenu();
        SettingsMenu = menu;
        MenuButton = menuBtn;
        AddWidthControl(menu);
        // IsChecked is set before the Checked and Unchecked handlers are attached, so loading the
        // saved choice does not rewrite the file.
        TipCursorOption.IsChecked = File.Exists(preferenceFile);
        Board.SetTipCursor(TipCursorOption.IsChecked);
        menu.Items.Add(TipCursorOption);
        // The choice is kept as the presence of an empty file; failures to write or delete it are
        // ignored and only the current session's setting changes.
        Action changeCursor = delegate
        {
            Board.SetTipCursor(TipCursorOption.IsChecked);
            try
            {
                if (Board.ShowTipCursor)
                {
                    Directory.CreateDirectory(System.IO.Path.GetDirectoryName(preferenceFile));
                    using (FileStream stream = File.Open(preferenceFile, FileMode.OpenOrCreate,
                        FileAccess.Write, FileShare.Read)) { }
                }
                else if (File.Exists(preferenceFile)) File.Delete(preferenceFile);
            }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
        };
        TipCursorOption.Checked += delegate { changeCursor(); };
        TipCursorOption.Unchecked += delegate { changeCursor(); };
        MenuItem gesture = new MenuItem { Header = "三指触屏切换激光", IsCheckable = true, IsChecked = true };
        menu.Items.Add(gesture);
        MenuItem status = new MenuItem { IsEnabled = false };
        menu.Items.Add(status);
        // Listener is null until the window handle exists, so a click before that only changes the
        // check mark.
        gesture.Click += delegate { if (TouchListener != null) TouchListener.Enabled = gesture.IsChecked; };
        menu.Opened += delegate { status.Header = TouchListener == null ? "等待初始化" : TouchListener.Status; };
        // The listener needs the window's HwndSource, which exists only from SourceInitialized on;
        // its callback does not toggle the board while the settings menu is open.
        SourceInitialized += delegate { TouchListener = new RawScreen(
            (HwndSource)PresentationSource.FromVisual(this),
            delegate { if (!menu.IsOpen) SetMode(!Board.IsVisible); }); };
        // Disposing on Closing releases the listener while the window handle still exists.
        Closing += delegate { if (TouchListener != null) { TouchListener.Dispose(); TouchListener = null; } };

        MenuItem color = new MenuItem { Header = "笔迹颜色" };
        menu.Items.Add(color);
        var colors = new[] { Tuple.Create("玫红", Brushes.DeepPink),
                             Tuple.Create("亮黄", Brushes.Gold),
                             Tuple.Create("青蓝", Brushes.DeepSkyBlue),
                             Tuple.Create("鲜红", Brushes.Red),
                             Tuple.Create("草绿", Brushes.LimeGreen) };
        foreach (Tuple<string, SolidColorBrush> c in colors)
            Item(color.Items, c.Item1, delegate { Board.Color = c.Item2; RefreshSample(); });

        MenuItem life = new MenuItem { Header = "松手后保留" };
        menu.Items.Add(life);
        foreach (int sec in new[] { 2, 3, 5 })
            Item(life.Items, sec + " 秒", delegate { Board.Lifetime = sec * 1000; });

        Item(menu.Items, "移到屏幕另一侧", delegate
        {
            System.Drawing.Rectangle b = System.Windows.Forms.Screen.FromHandle(Hwnd).WorkingArea;
            Point here = PointFromScreen(new Point(b.Left, b.Top));
            Point far = PointFromScreen(new Point(b.Right, b.Top));
            // here.X is minus the distance from the work area's left edge and far.X the distance
            // to its right edge; a window nearer the left jumps to 18 units from the right edge,
            // otherwise to 18 from the left edge.
            Left += -here.X < far.X ? far.X - Width - 18 : here.X + 18;
        });
        Item(menu.Items, "退出激光笔", delegate { Close(); });
        menuBtn.Click += delegate
        {
            menu.PlacementTarget = menuBtn;
            menu.IsOpen = true;
        };

        // Keeps the board on the control's monitor when the control is dragged to another screen.
        LocationChanged += delegate { if (Board.IsVisible) PositionBoard(); };
        PreviewKeyDown += delegate(object s, KeyEventArgs e)
        {
            if (e.Key == Key.Escape && Board.IsVisible) { e.Handled = true; SetMode(false); }
        };
        // Escape on the board routes here, so both windows turn off the same way.
        Board.Cancel = delegate { SetMode(false); };
        // The board is reset and then closed so it does not outlive the control.
        Closed += delegate { Board.ResetBoard(); Board.Close(); };

        Paint(false);
    }

    private static void Item(ItemCollection list, string label, Action action)
    {
        var m = new MenuItem { Header = label };
        m.Click += delegate { action(); };
        list.Add(m);
    }

    private void Paint(bool on)
    {
        toggle.Content = on ? "关闭激光" : "开启激光";
        toggle.Background = on ? Brushes.DarkMagenta : Brushes.DarkSlateGray;
        toggle.Foreground = Brushes.White;
    }

    private void PositionBoard()
    {
        // The transparent board remains the full-screen hit and input surface.
        System.Drawing.Rectangle bounds = System.Windows.Forms.Screen.FromHandle(Hwnd).Bounds;
        // -1 is HWND_TOPMOST and 0x0010 is SWP_NOACTIVATE, so the board covers the whole monitor
        // without taking focus.
        SetWindowPos(new WindowInteropHelper(Board).Handle, new IntPtr(-1),
            bounds.X, bounds.Y, bounds.Width, bounds.Height, 0x0010);
        // If the cutout cannot be applied, the board is hidden and the button shows off.
        if (!SwitchCutout.Apply(Board, this))
        {
            Board.ResetBoard(); Paint(false); return;
        }
        // Re-raises the control as topmost without moving, sizing or activating it, so it stays
        // above the board.
        SetWindowPos(Hwnd, new IntPtr(-1), 0, 0, 0, 0, 0x0001 | 0x0002 | 0x0010);
    }

    public void SetMode(bool on)
    {
        if (on) { Board.Show(); PositionBoard(); }
        else Board.ResetBoard();
        // The label follows actual visibility rather than the request, so a failed PositionBoard
        // leaves the button showing off.
        Paint(Board.IsVisible);
    }
}
