/*
 * Shows a borderless, topmost window that never takes activation and draws a recording capsule:
 * stacked shadows, a black shell, a row of waveform bars, cancel and confirm buttons, and a status
 * label. Present switches between the recording and recognizing layouts, can clear level state for
 * a new capture, shows and positions the window and starts a render timer. Audio levels come in
 * through PushLevelFrame under levelLock, and each timer tick takes the accumulated level, feeds
 * it to the envelope with the real elapsed time and resizes the bars. Evidence events report each
 * show, hide and frame. CaptureElapsedClock separately counts recorded seconds and freezes the
 * count when recognition starts.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using FreeVoice.Platform;
using Path = System.Windows.Shapes.Path;

namespace FreeVoice.Windows;

public sealed class CapsuleWindow : Window
{
    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    private static extern nint GetWindowLongPtr(nint hwnd, int index);
    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    private static extern nint SetWindowLongPtr(nint hwnd, int index, nint value);

    /// <summary>
    /// Called from SourceInitialized; the learning panel keeps focus in the target the same way.
    /// </summary>
    internal static void NeverActivate(Window window)
    {
        // The handle is zero until the HWND exists, so this only works once the source is
        // initialized. OR-ing into the current extended style keeps the bits WPF already set, and
        // the hook answers message 0x21 with 3 and marks it handled, while every other message
        // falls through with 0.
        nint h = new WindowInteropHelper(window).Handle;
        // WS_EX_NOACTIVATE + WS_EX_TOPMOST + WS_EX_TOOLWINDOW.
        SetWindowLongPtr(h, -20, GetWindowLongPtr(h, -20) | 0x08000000 | 0x08 | 0x80);
        HwndSource.FromHwnd(h)?.AddHook((nint _, int msg, nint _, nint _, ref bool handled) => {
            if (msg == 0x21) { handled = true; return 3; } return 0;
        });
    }

    /// <summary>
    /// The button clicks raise StopRequested and CancelRequested with null-conditional calls, so a
    /// click with no subscriber does nothing. Evidence carries anonymous diagnostic objects.
    /// </summary>
    public event Action? StopRequested, CancelRequested;
    public event Action<object>? Evidence;

    private readonly Canvas surface;
    private readonly Rectangle[] bars = new Rectangle[CompactCapsuleGeometry.BarCount];
    private readonly Button cancel, confirm;
    private readonly TextBlock status;
    private readonly DispatcherTimer timer;
    private readonly WaveformEnvelope envelope = new(CompactCapsuleGeometry.BarCount);
    private readonly WaveformLevelSink levels = new();
    /// <summary>
    /// Present resets this just before starting the timer, so the first tick after a show does not
    /// count the time the window was hidden.
    /// </summary>
    private long lastAnimationTimestamp = Stopwatch.GetTimestamp();
    /// <summary>
    /// Guards levels, bindingGeneration and resetEnvelope, which PushLevelFrame writes and Animate
    /// reads.
    /// </summary>
    private readonly object levelLock = new();
    /// <summary>
    /// Null means no frame has arrived since the last new capture, so the next frame is accepted
    /// whatever its generation.
    /// </summary>
    private long? bindingGeneration;
    /// <summary>
    /// Set under the lock when the generation changes, so the envelope itself is only reset inside
    /// Animate.
    /// </summary>
    private bool resetEnvelope;
    /// <summary>
    /// While this is true, Animate returns at once and the bars stay hidden.
    /// </summary>
    private bool recognizing;

    public CapsuleWindow()
    {
        WindowStyle = WindowStyle.None; ResizeMode = ResizeMode.NoResize; AllowsTransparency = true;
        Background = Brushes.Transparent; ShowInTaskbar = false; ShowActivated = false;
        Topmost = true; Focusable = false; Width = 156; Height = 114;
        var itemHost = new Canvas();
        surface = new Canvas { Width = CompactCapsuleGeometry.Width, Height = CompactCapsuleGeometry.Height };
        Content = itemHost;
        Canvas.SetLeft(surface, CompactCapsuleGeometry.MarginX);
        Canvas.SetTop(surface, CompactCapsuleGeometry.MarginTop);
        itemHost.Children.Add(surface);
        AutomationProperties.SetAutomationId(surface, "mac-capsule");

        // Canvas children paint in insertion order, so the shadows go in first and render beneath
        // the shell.
        Shadow("shadow-far", 30, 0.25, 25);
        Shadow("shadow-near", 20, 0.15);
        var shell = new Border
        {
            Width = CompactCapsuleGeometry.Width, Height = CompactCapsuleGeometry.Height, CornerRadius = new CornerRadius(CompactCapsuleGeometry.CornerRadius),
            Background = Brushes.Black, BorderBrush = new SolidColorBrush(Colors.White) { Opacity = 0.32 },
            BorderThickness = new Thickness(CompactCapsuleGeometry.StrokeWidth), IsHitTestVisible = false
        };
        AutomationProperties.SetAutomationId(shell, "shell");
        surface.Children.Add(shell);
        for (int i = 0; i < bars.Length; ++i)
        {
            // Every bar starts at its zero-level height, and PlaceBar has to follow each height
            // change to keep the bar vertically centred.
            bars[i] = new Rectangle { Width = CompactCapsuleGeometry.BarWidth, Height = CompactCapsuleGeometry.BarHeight(i, 0), RadiusX = 1, RadiusY = 1,
                Fill = Brushes.White, IsHitTestVisible = false };
            AutomationProperties.SetAutomationId(bars[i], "bar-" + i);
            PlaceBar(i);
            surface.Children.Add(bars[i]);
        }
        cancel = ActionButton(false, () => CancelRequested?.Invoke());
        confirm = ActionButton(true, () => StopRequested?.Invoke());
        // The label stays collapsed until Present is called with isRecognizing true.
        status = new TextBlock { Text = "识别中", Width = 64, Height = 22, FontFamily = new FontFamily(new Uri("pack://application:,,,/"), "./Assets/Fonts/#Noto Sans SC"), FontSize = 14, FontWeight = FontWeights.Medium, Foreground = new SolidColorBrush(Color.FromRgb(242, 241, 240)) { Opacity = .55 }, TextAlignment = TextAlignment.Center, IsHitTestVisible = false, Visibility = Visibility.Collapsed };
        AutomationProperties.SetAutomationId(status, "recognizing-label"); Canvas.SetLeft(status, 37); Canvas.SetTop(status, 6); surface.Children.Add(status);
        // NeverActivate needs the real window handle, so it waits for SourceInitialized rather
        // than running in the constructor.
        SourceInitialized += (_, _) => NeverActivate(this);
        // 1000 × 10000 / 30 = 333,333 ticks, about 33.3 ms, which gives roughly 30 frames a
        // second. The timer stays stopped until Present starts it.
        timer = new DispatcherTimer(DispatcherPriority.Render, Dispatcher) { Interval = TimeSpan.FromTicks(1000L*10000/30) };
        timer.Tick += (_, _) => Animate();
        timer.Stop();
    }

    private void Shadow(string id, double blur, double opacity, double y = 0)
    {
        // Each shadow is a black copy of the shell, so the drop shadow follows its rounded
        // outline. Direction 270 casts it downward by the given depth.
        var b = new Border {
            Width = CompactCapsuleGeometry.Width, Height = CompactCapsuleGeometry.Height, CornerRadius = new CornerRadius(CompactCapsuleGeometry.CornerRadius), Background = Brushes.Black,
            IsHitTestVisible = false, Effect = new DropShadowEffect {
                Color = Colors.Black, BlurRadius = blur, Opacity = opacity, ShadowDepth = y,
                Direction = 270, RenderingBias = RenderingBias.Quality }
        };
        AutomationProperties.SetAutomationId(b, id); surface.Children.Add(b);
    }

    private Button ActionButton(bool finish, Action action)
    {
        // The button is non-focusable and has no tab stop, so clicking it does not pull keyboard
        // focus into the capsule.
        var b = new Button { Width = CompactCapsuleGeometry.ButtonSize, Height = CompactCapsuleGeometry.ButtonSize, Focusable = false, IsTabStop = false, Background = Brushes.Transparent, BorderThickness = new Thickness(0), Cursor = Cursors.Hand };
        AutomationProperties.SetAutomationId(b, finish ? "confirm" : "cancel"); AutomationProperties.SetName(b, finish ? "结束录音" : "取消录音");
        var tree = new FrameworkElementFactory(typeof(Grid));
        var disc = new FrameworkElementFactory(typeof(Ellipse));
        disc.SetValue(AutomationProperties.AutomationIdProperty, finish ? "confirm-face" : "cancel-face");
        disc.SetValue(Shape.FillProperty, DesignSurface.Brush(finish ? "#f5f4f3" : "#424242"));
        tree.AppendChild(disc);
        var glyph = new FrameworkElementFactory(typeof(Path));
        glyph.SetValue(AutomationProperties.AutomationIdProperty, finish ? "confirm-glyph" : "cancel-glyph");
        glyph.SetValue(Shape.StrokeProperty, finish ? DesignSurface.Brush("#1d1a1a") : Brushes.White);
        glyph.SetValue(Shape.StrokeThicknessProperty, finish ? 1.8 : 1.6);
        glyph.SetValue(Shape.StrokeStartLineCapProperty, PenLineCap.Round);
        glyph.SetValue(Shape.StrokeEndLineCapProperty, PenLineCap.Round);
        glyph.SetValue(Shape.StrokeLineJoinProperty, PenLineJoin.Round);
        // The confirm button draws a tick and the cancel button draws a cross; the nudge below
        // moves the tick half a DIP right and up inside its 11 by 8 box.
        glyph.SetValue(Path.DataProperty, Geometry.Parse(finish ? "M .5,4 L 3.8,7.5 L 10.5,.5" : "M 0,0 L 10,10 M 10,0 L 0,10"));
        glyph.SetValue(WidthProperty, finish ? 11d : 10d); glyph.SetValue(HeightProperty, finish ? 8d : 10d);
        glyph.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center); glyph.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);

        if (finish) glyph.SetValue(RenderTransformProperty, new TranslateTransform(.5, -.5));
        tree.AppendChild(glyph);
        b.Template = new ControlTemplate(typeof(Button)) { VisualTree = tree };
        // Pressing dims the button. Releasing it or losing mouse capture, as when the pointer is
        // dragged away, brings it back to full opacity.
        b.PreviewMouseLeftButtonDown += (_, _) => b.Opacity = .72;
        b.PreviewMouseLeftButtonUp += (_, _) => b.Opacity = 1;
        b.LostMouseCapture += (_, _) => b.Opacity = 1;
        b.Click += (_, _) => action();
        Canvas.SetLeft(b, finish ? CompactCapsuleGeometry.ConfirmX : CompactCapsuleGeometry.CancelX); Canvas.SetTop(b, CompactCapsuleGeometry.ButtonY); surface.Children.Add(b);
        return b;
    }

    /// <summary>
    /// With newCapture the level sink and generation are cleared under the lock, and the envelope
    /// and bars go back to rest directly, since this runs on the UI thread. Without it, the bars
    /// keep their current shape.
    /// </summary>
    public void Present(HotkeyMode mode, bool isRecognizing, bool newCapture = false, bool isRecording = false)
    {
        recognizing = isRecognizing;
        foreach (var b in bars) b.Visibility = isRecognizing ? Visibility.Collapsed : Visibility.Visible;
        confirm.Visibility = isRecognizing ? Visibility.Collapsed : Visibility.Visible;
        cancel.Visibility = Visibility.Visible; AutomationProperties.SetName(cancel, isRecognizing ? "取消识别" : "取消录音");
        status.Visibility = isRecognizing ? Visibility.Visible : Visibility.Collapsed;
        if (newCapture) {
            lock (levelLock) { levels.Reset(); bindingGeneration = null; resetEnvelope = false; }
            envelope.Reset();
            for (int i = 0; i < bars.Length; ++i) { bars[i].Height = CompactCapsuleGeometry.BarHeight(i, 0); PlaceBar(i); }
        }
        // The foreground window is read before Show and again in the evidence, so a show that
        // changed the foreground window can be seen.
        nint foreground = WindowPlacement.Foreground;
        // Show runs only when hidden, so repeated Present calls just switch the layout, reposition
        // the window and restart the timer.
        if (!IsVisible) Show();
        var placement = WindowPlacement.CenterCapsuleOnPointerMonitor(this);
        lastAnimationTimestamp = Stopwatch.GetTimestamp(); timer.Start();
        Evidence?.Invoke(new { e = "capsule-show", foreground = foreground.ToInt64(), foregroundAfter = WindowPlacement.Foreground.ToInt64(), handle = new WindowInteropHelper(this).Handle.ToInt64(), width = Width, height = Height, surfaceWidth = surface.Width, surfaceHeight = surface.Height, recognizing, answer=true, mode=mode.ToString(), placement });
    }

    /// <summary>
    /// This hides Window.Hide with new, so only calls made through a CapsuleWindow reference stop
    /// the timer and raise evidence.
    /// </summary>
    public new void Hide() { timer.Stop(); base.Hide(); Evidence?.Invoke(new { e = "capsule-hide", visible = IsVisible, foreground = WindowPlacement.Foreground.ToInt64() }); }
    public void CancelElapsed() { }

    public void ExportFields(string directory, bool testMode)
    {
        // Exporting is refused while the capsule is hidden.
        if (!IsVisible) throw new InvalidOperationException("真实录音胶囊不可见，不能导出字段。");
        RuntimeFieldEvidence.Write(this, surface, directory, testMode);
    }

    public object MotionSnapshot(bool testMode)
    {
        // Allowed only in test mode, on this window's UI thread and while visible. It reports
        // laid-out ActualHeight, whereas frame evidence reports the Height that was set.
        if (!testMode || !Dispatcher.CheckAccess() || !IsVisible)
            throw new InvalidOperationException("波形快照只允许本窗口test-mode UI线程。");
        return new {
            t = (double)Stopwatch.GetTimestamp() / Stopwatch.Frequency,
            values = bars.Select(b => b.ActualHeight).ToArray(), recognizing,
            placement = WindowPlacement.CapsuleMonitorSnapshot(this)
        };
    }

    public void PushLevelFrame(AudioLevelFrame frame)
    {
        lock (levelLock) {
            // With generation 5 current, a frame of generation 4 is dropped. A frame of generation
            // 6 clears the sink and flags an envelope reset, and its own RMS is pushed after the
            // clear, so it survives.
            if (bindingGeneration is { } current && frame.BindingGeneration < current) return;
            if (bindingGeneration is { } previous && previous != frame.BindingGeneration) { levels.Reset(); resetEnvelope = true; }
            bindingGeneration = frame.BindingGeneration;
            levels.PushRms(frame.Rms, frame.DurationSeconds);
        }
    }

    private void PlaceBar(int index)
    {
        Canvas.SetLeft(bars[index], CompactCapsuleGeometry.BarCenterX(index) - 1);
        // This centres the bar vertically: a surface height of 40 and a bar height of 10 give a
        // top of 15.
        Canvas.SetTop(bars[index], (CompactCapsuleGeometry.Height - bars[index].Height) / 2);
    }

    private void Animate()
    {
        if (recognizing) return;
        double level;
        lock (levelLock) {
            // A reset flagged by a generation change is applied here on the UI thread before the
            // new level is taken.
            if (resetEnvelope) { envelope.Reset(); resetEnvelope = false; }
            level = levels.Take();
        }
        long currentTimestamp = Stopwatch.GetTimestamp();
        // Real render interval. A skipped/slow callback must advance
        // its physical position rather than being treated as a 33.3 ms frame.
        double t = Stopwatch.GetElapsedTime(lastAnimationTimestamp, currentTimestamp).TotalSeconds;
        lastAnimationTimestamp = currentTimestamp;
        // When the system turns off client-area animation, the envelope is told to reduce its
        // motion.
        envelope.ReduceMotion = !SystemParameters.ClientAreaAnimation;
        var values = envelope.Update(level, t);
        for (int i = 0; i < bars.Length; ++i) { bars[i].Height = CompactCapsuleGeometry.BarHeight(i, values[i]); PlaceBar(i); }
        // Keep evidence to timestamps/positions/height; never a waveform buffer or audio frame.
        var (idle, speech) = levels.References();
        Evidence?.Invoke(new { e = "waveform-frame", values = bars.Select(b => b.Height).ToArray(),
            t = (double)currentTimestamp / Stopwatch.Frequency, elapsed = t,
            maxDip = (bars.Max(b => b.Height) - 2) / 16, level, idle, speech,
            surfaceWidth=surface.Width, surfaceHeight=surface.Height });
    }
}

public sealed class CaptureElapsedClock
{
    private readonly Func<long> now;
    private readonly long frequency;
    private long? began;
    private double frozen;
    private bool running;

    public CaptureElapsedClock(Func<long>? timestamp = null, long? ticksPerSecond = null)
    {
        now = timestamp ?? Stopwatch.GetTimestamp;
        frequency = ticksPerSecond ?? Stopwatch.Frequency;
        if (frequency <= 0) throw new ArgumentOutOfRangeException(nameof(ticksPerSecond));
    }

    public bool IsRunning => running;
    /// <summary>
    /// While running, this is the elapsed time since Recording, clamped at zero. Otherwise it is
    /// the value frozen by Recognizing, or 0 after Reset.
    /// </summary>
    public double Seconds => running && began is { } x ? Math.Max(0, (now() - x) / (double)frequency) : frozen;
    /// <summary>
    /// Minutes do not wrap at 60: 125.7 s floors to 125 and gives "02:05", and 3725 s gives
    /// "62:05".
    /// </summary>
    public string Text { get { long s = (long)Math.Floor(Seconds); return $"{s/60:00}:{s%60:00}"; } }
    public void Reset() => (began, frozen, running) = (null, 0, false);
    public void Recording()
    {
        // A repeated call while running keeps the original start. A call after Recognizing starts
        // again from zero.
        if (running) return;
        began = now(); frozen = 0; running = true;
    }
    /// <summary>
    /// Seconds is read before running is cleared, so the live value gets frozen. If the clock was
    /// not running, the earlier frozen value stays.
    /// </summary>
    public void Recognizing() { frozen = Seconds; running = false; }
}
