/*
 * Turns raw WPF touch on kiosk windows into taps, drags and scrolls, with the platform's
 * press-and-hold and flick recognition turned off. ConfigureWindow hooks window-level preview
 * touch handlers. Touch-down decides what the finger landed on and may start the single shared
 * Gesture (vertical scrollbar, slider, combo box or panning ScrollViewer). Touch-move promotes a
 * pending gesture once movement passes TapSlop. Three touch-up handlers then run in registration
 * order: gesture end, plain-button click, combo select or toggle. All state is static and shared
 * by every window, including the last tap time and source that TryConsumeTap and IsGhostMouseClick
 * use to drop duplicate and mouse-promoted clicks.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace SelnoTia.Windows.UI;

/// <summary>
/// Dotyk na ekranie produkcyjnym. Gest robimy sami: przemieszczenie > próg = przesuwanie
/// albo przeciąganie, puszczenie w miejscu = kliknięcie. Wałek i suwak dostają przeciąganie
/// na przechwyceniu dotyku. Obsługujemy też pola tekstowe (fokus) i listy rozwijane.
/// </summary>
public static class TouchKiosk
{
    /// <summary>
    /// Element of the last accepted tap. It is compared by reference to choose between the
    /// DebounceMs and GhostMs windows, and it is reset to null by the parameterless TryConsumeTap.
    /// </summary>
    private static object? _lastTouchSource;
    /// <summary>
    /// A repeat tap on the same source inside this many milliseconds is dropped. IsGhostMouseClick
    /// also only looks back this far.
    /// </summary>
    private const int DebounceMs = 350;
    /// <summary>
    /// A shorter window: a tap on a different source is dropped only if it comes this soon after
    /// the last accepted one.
    /// </summary>
    private const int GhostMs = 120;
    /// <summary>
    /// Per-axis movement, in device-independent pixels, below which a touch stays a tap. Plain
    /// buttons allow twice this, 28.
    /// </summary>
    private const double TapSlop = 14;

    /// <summary>
    /// Until this UTC time, every stylus-promoted left mouse press or release anywhere in the
    /// window is marked handled. It is pushed forward 300 ms after a scrollbar drag and 450 ms
    /// after a scroll, a plain-button click or a combo toggle.
    /// </summary>
    private static DateTime _suppressStylusMouseUntil = DateTime.MinValue;

    /// <summary>
    /// MinValue, so the very first tap always passes the debounce checks.
    /// </summary>
    private static DateTime _lastTouchUtc = DateTime.MinValue;
    /// <summary>
    /// Combo box that captured the current touch. It is cleared when a scroll takes over, or on
    /// touch-up.
    /// </summary>
    private static ComboBox? _touchCombo;
    private static Window? _plainTouchWindow;
    /// <summary>
    /// Recorded in window coordinates on each touch-down that gets past the single-gesture check,
    /// and compared on release by OnPlainButtonTouchUp.
    /// </summary>
    private static Point _plainTouchStart;
    private static bool _plainTouchTracking;
    /// <summary>
    /// At most one gesture exists at a time. While it is set, touches from any other device are
    /// swallowed.
    /// </summary>
    private static Gesture? _gesture;

    public static void ConfigureWindow(Window window)
    {
        // With press-and-hold and flicks off, a held or quickly dragged finger reaches the
        // handlers below as plain touch events.
        Stylus.SetIsPressAndHoldEnabled(window, false);
        Stylus.SetIsFlicksEnabled(window, false);
        Stylus.SetIsTapFeedbackEnabled(window, true);
        window.PreviewTouchDown += OnPreviewTouchDown;
        window.PreviewTouchMove += OnPreviewTouchMove;
        // Handlers on one element run in the order added, and a handler that sets Handled keeps
        // the later ones here from running. So a finished scroll or slider drag never reaches the
        // button or combo handlers.
        window.PreviewTouchUp += OnGestureTouchUp;
        window.PreviewTouchUp += OnPlainButtonTouchUp;
        window.PreviewTouchUp += OnComboTouchUp;
        // Capture can be lost without a TouchUp. Ending the gesture here frees _gesture for the
        // next finger and restores the ScrollViewer's panning.
        window.LostTouchCapture += (_, e) =>
        {
            // Gest, którego dotyk zniknął bez TouchUp, kończymy od razu
            if (_gesture != null && ReferenceEquals(_gesture.Device, e.TouchDevice) &&
                !e.TouchDevice.IsActive)
                EndGesture();
        };
        // Bramka dla zdarzeń myszy syntezowanych z dotyku nad kontrolkami obsługiwanymi dotykiem.
        void SuppressStylusMouse(object sender, MouseButtonEventArgs e)
        {
            // Only mouse events promoted from stylus or touch carry a StylusDevice, so a real
            // mouse always passes.
            if (e.StylusDevice == null) return;
            if (DateTime.UtcNow < _suppressStylusMouseUntil || FindParent<SelnoTia.Windows.Controls.TouchButton>(e.OriginalSource as DependencyObject) != null ||
                FindParent<ComboBox>(e.OriginalSource as DependencyObject) != null ||
                FindParent<ComboBoxItem>(e.OriginalSource as DependencyObject) != null ||
                FindParent<Slider>(e.OriginalSource as DependencyObject) != null ||
                FindParent<ScrollBar>(e.OriginalSource as DependencyObject) != null)
                e.Handled = true;
        }

        // Registered with handledEventsToo, as a tunnelling handler on the window, so the gate
        // runs before the target control sees the press, even when the event is already marked.
        window.AddHandler(UIElement.PreviewMouseLeftButtonDownEvent, (MouseButtonEventHandler)SuppressStylusMouse, true);
        window.AddHandler(UIElement.PreviewMouseLeftButtonUpEvent, (MouseButtonEventHandler)SuppressStylusMouse, true);
    }

    /// Root kiosku wyłącza reakcję "press and hold" i flicks na stylusie.
    public static void ConfigureInteractiveRoot(FrameworkElement root)
    {
        Stylus.SetIsPressAndHoldEnabled(root, false);
        Stylus.SetIsFlicksEnabled(root, false);
    }

    public static void PrepareElement(FrameworkElement element, bool focusable = false)
    {
        Stylus.SetIsPressAndHoldEnabled(element, false);
        Stylus.SetIsFlicksEnabled(element, false);
        // Non-focusable by default, so tapping the element does not take keyboard focus. A
        // TextBlock becomes hit-test invisible, so touches on its text resolve to what lies
        // beneath.
        element.Focusable = focusable;

        if (element is TextBlock textBlock)
            textBlock.IsHitTestVisible = false;
    }

    /// <summary>
    /// Time-only debounce that ignores the source. Example: accepted at t=0, rejected at t=200 (the
    /// stamp is not moved), accepted at t=360.
    /// </summary>
    public static bool TryConsumeTap()
    {
        var now = DateTime.UtcNow;
        if ((now - _lastTouchUtc).TotalMilliseconds < DebounceMs)
            return false;

        _lastTouchUtc = now;
        _lastTouchSource = null;
        return true;
    }

    /// Ten sam element w odstępie DebounceMs to duplikat tapnięcia; inny element
    /// jest odrzucany tylko w krótszym odstępie GhostMs.
    public static bool TryConsumeTap(object? source)
    {
        // Example: button A is accepted at t=0. A again at t=200 is rejected (under 350). B at
        // t=200 is accepted (at least 120), but B at t=100 is rejected. Rejected calls leave the
        // stamp unchanged.
        var now = DateTime.UtcNow;
        var elapsedMs = (now - _lastTouchUtc).TotalMilliseconds;
        bool duplicate = ReferenceEquals(source, _lastTouchSource)
            ? elapsedMs < DebounceMs
            : elapsedMs < GhostMs;
        if (duplicate)
            return false;

        _lastTouchUtc = now;
        _lastTouchSource = source;
        return true;
    }

    /// Zapamiętuje element i czas aktywacji dotykiem, żeby ten sam fizyczny tap
    /// nie został obsłużony drugi raz.
    public static void NoteTouchActivation(object source)
    {
        // The callers here invoke this right after an accepted TryConsumeTap with the same source,
        // so in practice it only refreshes the timestamp.
        _lastTouchSource = source;
        _lastTouchUtc = DateTime.UtcNow;
    }

    /// <summary>
    /// Within 350 ms of the last touch, a click from any other sender counts as a ghost and one
    /// from the same sender does not. Example: a touch on A at t=0, then a click on B at t=100,
    /// gives true. After the parameterless TryConsumeTap the source is null, so any non-null sender
    /// in the window counts.
    /// </summary>
    public static bool IsGhostMouseClick(object? clickSender)
    {
        var elapsed = (DateTime.UtcNow - _lastTouchUtc).TotalMilliseconds;
        if (elapsed > DebounceMs)
            return false;

        return !ReferenceEquals(_lastTouchSource, clickSender);
    }

    /// Styl przycisku kiosku zastosowany bezpośrednio na przycisku.
    public static void ApplyTouchButtonStyle(Button button)
    {
        button.MinWidth = 220;
        button.MinHeight = 72;
        button.Padding = new Thickness(36, 22, 36, 22);
        // Math.Max keeps a font that is already larger than 24.
        button.FontSize = Math.Max(button.FontSize, 24);
        button.BorderThickness = new Thickness(0);
        button.Cursor = System.Windows.Input.Cursors.Hand;
        // Przyciski kiosku nie biorą udziału w nawigacji klawiszem TAB.
        button.SetValue(Button.IsTabStopProperty, false);
    }

    /// Przycisk dotykowy z gwarancją, że dotknięcie nie daje dwojenia.
    /// `PreviewTouchUp` jest źródłem prawdy: wywołuje Click raz, a syntezowane
    /// z dotyku zdarzenia myszy są odrzucane.
    public static void WireTouchClick(System.Windows.Controls.Button button, RoutedEventHandler clickHandler)
    {
        // Unlike the default, the button stays focusable.
        PrepareElement(button, focusable: true);
        button.Click += clickHandler;
        // This handler is added with +=, so it runs only if the window's tunnelling touch-up
        // handlers left the event unhandled. OnPlainButtonTouchUp marks it handled after clicking,
        // and the shared debounce keeps the two from both clicking.
        button.PreviewTouchUp += (_, e) =>
        {
            // A rejected duplicate is still marked handled, so nothing else acts on it.
            if (!TryConsumeTap(button)) { e.Handled = true; return; }
            NoteTouchActivation(button);
            // Raising ClickEvent runs clickHandler together with any other Click subscribers.
            button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent, button));
            e.Handled = true;
        };
        button.PreviewMouseUp += (_, e) =>
        {
            // Mysz syntezowana z dotyku — obsłużył ją już PreviewTouchUp.
            if (e.StylusDevice != null)
                e.Handled = true;
        };
        // Swallowing the promoted press too keeps the button from starting its own mouse click, so
        // only a real mouse reaches Click through the native path.
        button.PreviewMouseLeftButtonDown += (_, e) => { if (e.StylusDevice != null) e.Handled = true; };
    }

    /// Tapnięcie w dowolnym miejscu warstwy uruchamia akcję — raz na tap.
    public static void WireFullScreenTap(UIElement layer, Func<Task> action)
    {
        // The cast throws if the layer is not a FrameworkElement.
        PrepareElement((FrameworkElement)layer);
        layer.PreviewTouchUp += async (_, e) =>
        {
            // The debounce here ignores the source, so a tap within 350 ms of any other accepted
            // tap is dropped.
            if (!TryConsumeTap()) { e.Handled = true; return; }
            // Handled is set before the await, because the async handler returns to event routing
            // at its first await.
            e.Handled = true;
            // ConfigureAwait(true) resumes on the UI thread after the action.
            await action().ConfigureAwait(true);
        };
        layer.PreviewMouseUp += async (_, e) =>
        {
            // Mysz syntezowana z dotyku pomijamy; obsługujemy tylko prawdziwą mysz
            if (e.StylusDevice != null) return;
            if (e.ChangedButton != MouseButton.Left) return;
            if (!TryConsumeTap()) { e.Handled = true; return; }
            e.Handled = true;
            await action().ConfigureAwait(true);
        };
    }

    /// <summary>
    /// State of the one finger being tracked. Start is in window coordinates. StartOffset is the
    /// vertical scroll baseline that moves are measured from. SavedPanning is the container's
    /// PanningMode to put back at the end.
    /// </summary>
    private sealed class Gesture
    {
        public required TouchDevice Device { get; init; }
        public required Window Window { get; init; }
        public required Point Start { get; init; }
        public GestureKind Kind { get; set; } = GestureKind.Pending;
        public bool Moved { get; set; }
        /// null gdy w dotknietym pojemniku nie ma scrolla do przesuwania.
        public ScrollViewer? Scroll { get; init; }
        public PanningMode SavedPanning { get; init; }
        public double StartOffset { get; set; }
        public Slider? Slider { get; init; }
        /// <summary>
        /// Distance along the slider axis from the thumb's centre to where the finger grabbed it,
        /// so dragging does not snap the thumb centre to the finger.
        /// </summary>
        public double SliderGrab { get; set; }
        public bool SliderGrabbedThumb { get; set; }
        /// Pionowy pasek przewijania przeciągany palcem.
        public ScrollBar? Bar { get; init; }
        /// <summary>
        /// Scroll offset per pixel of finger travel on the bar. It is fixed when the drag starts.
        /// </summary>
        public double BarPixelsToOffset { get; set; }
        public double BarStartY { get; set; }
        /// <summary>
        /// Read on the next touch-down to drop a gesture older than 30 seconds.
        /// </summary>
        public DateTime StartedUtc { get; } = DateTime.UtcNow;
    }

    /// <summary>
    /// Pending until movement passes TapSlop. A scrollbar drag starts directly as ScrollBar.
    /// </summary>
    private enum GestureKind
    {
        Pending,
        Scroll,
        Slider,
        ScrollBar
    }

    private static void OnPreviewTouchDown(object sender, TouchEventArgs e)
    {
        if (sender is not Window window) return;

        // A gesture whose device went inactive, or that is older than 30 s, is ended so it cannot
        // block new touches.
        if (_gesture is { } stale && (!stale.Device.IsActive || (DateTime.UtcNow - stale.StartedUtc).TotalSeconds > 30))
            EndGesture();
        // A second finger is swallowed while another device owns the gesture.
        if (_gesture is { } current && !ReferenceEquals(current.Device, e.TouchDevice))
        {
            e.Handled = true;
            return;
        }

        // Kazdy dotyk: tap jest rozpoznawany dopiero w PreviewTouchUp,
        // a ruch powyzej progu pozostaje przesuwaniem.
        _plainTouchWindow = window;
        _plainTouchTracking = true;
        _plainTouchStart = e.GetTouchPoint(window).Position;

        var source = e.OriginalSource as DependencyObject;
        var point = e.GetTouchPoint(window).Position;
        // Text and password fields take focus on the press itself. Handling continues, so a drag
        // that starts in a field can still scroll its container.
        var textBox = FindParent<TextBox>(source);
        if (textBox != null)
        {
            textBox.Focus();
            Keyboard.Focus(textBox);
        }
        else if (FindParent<PasswordBox>(source) is { } passwordBox)
        {
            passwordBox.Focus();
            Keyboard.Focus(passwordBox);
        }

        // Karty wyboru stylu pomijamy.
        if (FindParent<StylePickCard>(source) != null)
            return;

        // Pionowy pasek przewijania: od razu przechwytujemy dotyk.
        if (FindParent<ScrollBar>(source) is { Orientation: Orientation.Vertical } bar &&
            bar.TemplatedParent is ScrollViewer barScroll && BeginScrollBar(window, e, bar, barScroll, point))
        {
            // BeginScrollBar has captured the touch. Marking the press handled keeps the bar's own
            // parts from reacting. If BeginScrollBar declines (no track, or nothing to scroll),
            // the press falls through to the checks below.
            e.Handled = true;
            return;
        }

        var slider = FindParent<Slider>(source);
        if (slider is { IsEnabled: true })
        {
            // The slider gesture also carries the nearest panning container, so a mainly vertical
            // drag started off the thumb can still become a scroll.
            var panning = FindPanningScroll(slider);
            _gesture = new Gesture
            {
                Device = e.TouchDevice,
                Window = window,
                Start = point,
                Kind = GestureKind.Pending,
                Slider = slider,
                Scroll = panning,
                SavedPanning = panning?.PanningMode ?? PanningMode.None,
                StartOffset = panning?.VerticalOffset ?? 0
            };
            // The container's own panning is switched off so it does not compete with these
            // handlers. EndGesture puts SavedPanning back.
            if (panning != null)
                panning.PanningMode = PanningMode.None;
            PrepareSliderGrab(_gesture, e);
            // With capture, moves and the release keep arriving even after the finger leaves the
            // slider.
            slider.CaptureTouch(e.TouchDevice);
            e.Handled = true;
            return;
        }

        var combo = FindParent<ComboBox>(source);
        if (combo is { IsEnabled: true })
        {
            // Remembered so OnComboTouchUp can toggle the drop-down. The capture keeps the release
            // routed to the combo.
            _touchCombo = combo;
            var panning = FindPanningScroll(combo);
            _gesture = new Gesture
            {
                Device = e.TouchDevice,
                Window = window,
                Start = point,
                Kind = GestureKind.Pending,
                Scroll = panning,
                SavedPanning = panning?.PanningMode ?? PanningMode.None,
                StartOffset = panning?.VerticalOffset ?? 0
            };
            if (panning != null)
                panning.PanningMode = PanningMode.None;
            combo.CaptureTouch(e.TouchDevice);
            e.Handled = true;
            return;
        }

        // Over plain content no gesture starts, and the ScrollViewer's own panning stays on.
        if (!IsInteractive(source))
            return;

        var scroll = FindPanningScroll(source);
        if (scroll == null)
            return;

        // Over a button or field inside a panning container, a pending gesture starts without
        // capture, so the control still gets the press unless the finger drags past TapSlop.
        _gesture = new Gesture
        {
            Device = e.TouchDevice,
            Window = window,
            Start = point,
            Kind = GestureKind.Pending,
            Scroll = scroll,
            SavedPanning = scroll.PanningMode,
            StartOffset = scroll.VerticalOffset
        };
        scroll.PanningMode = PanningMode.None;
        // PreviewTouchMove w oknie odbierze dalszy ruch dotyku.
    }

    private static void OnPreviewTouchMove(object sender, TouchEventArgs e)
    {
        var gesture = _gesture;
        if (gesture == null) return;
        // Moves from any other finger are swallowed while a gesture is active.
        if (!ReferenceEquals(gesture.Device, e.TouchDevice)) { e.Handled = true; return; }

        var point = e.GetTouchPoint(gesture.Window).Position;
        var delta = point - gesture.Start;

        switch (gesture.Kind)
        {
            case GestureKind.ScrollBar:
                // Example: ScrollableHeight 900 and travel 300 give a factor of 3, so moving the
                // finger 20 px down adds 60 to the offset.
                gesture.Scroll?.ScrollToVerticalOffset(gesture.StartOffset + (point.Y - gesture.BarStartY) * gesture.BarPixelsToOffset);
                e.Handled = true;
                return;
            case GestureKind.Slider:
                SetSliderFromTouch(gesture, e);
                e.Handled = true;
                return;
            case GestureKind.Scroll:
                // Naturalny scroll dotykowy: ciągnięcie do góry przewija widok w dół.
                gesture.Scroll?.ScrollToVerticalOffset(gesture.StartOffset - delta.Y);
                e.Handled = true;
                return;
        }

        // Within the slop the gesture stays pending. For a slider the move is still swallowed, so
        // the control does not react early.
        if (Math.Abs(delta.X) < TapSlop && Math.Abs(delta.Y) < TapSlop)
        {
            if (gesture.Slider != null)
                e.Handled = true;
            return;
        }

        gesture.Moved = true;
        // Ties count as horizontal. The slider wins for horizontal drags, when there is no
        // container to scroll, or when the thumb itself was grabbed. A vertical drag that starts
        // off the thumb scrolls.
        var horizontal = Math.Abs(delta.X) >= Math.Abs(delta.Y);
        if (gesture.Slider != null && (horizontal || gesture.Scroll == null || gesture.SliderGrabbedThumb))
        {
            gesture.Kind = GestureKind.Slider;
            SetSliderFromTouch(gesture, e);
            e.Handled = true;
            return;
        }

        if (gesture.Scroll != null)
        {
            gesture.Kind = GestureKind.Scroll;
            // Przewijanie przejmuje dotyk od suwaka i listy rozwijanej.
            gesture.Slider?.ReleaseTouchCapture(e.TouchDevice);
            if (_touchCombo != null)
            {
                _touchCombo.ReleaseTouchCapture(e.TouchDevice);
                _touchCombo = null;
            }
            // Any mouse capture taken by the pressed control is dropped so it stops tracking.
            if (Mouse.Captured != null)
                Mouse.Capture(null);
            gesture.Scroll.CaptureTouch(e.TouchDevice);
            // The baseline is rebased so scrolling starts from the current position with no jump.
            // Example: offset 200 and delta.Y -20 give StartOffset 180. Later, delta.Y -50 gives
            // 230, so 30 px more finger travel adds 30 to the offset.
            gesture.StartOffset = gesture.Scroll.VerticalOffset + delta.Y;
            gesture.Scroll.ScrollToVerticalOffset(gesture.StartOffset - delta.Y);
            e.Handled = true;
        }
    }

    private static void OnGestureTouchUp(object sender, TouchEventArgs e)
    {
        var gesture = _gesture;
        if (gesture == null) return;
        if (!ReferenceEquals(gesture.Device, e.TouchDevice)) { e.Handled = true; return; }

        if (gesture.Kind == GestureKind.ScrollBar)
        {
            gesture.Bar?.ReleaseTouchCapture(e.TouchDevice);
            EndGesture();
            // The mouse press and release promoted from this touch are dropped for the next 300
            // ms.
            _suppressStylusMouseUntil = DateTime.UtcNow.AddMilliseconds(300);
            e.Handled = true;
            return;
        }

        if (gesture.Kind == GestureKind.Slider)
        {
            // The final touch point is applied before capture is released.
            SetSliderFromTouch(gesture, e);
            gesture.Slider?.ReleaseTouchCapture(e.TouchDevice);
            EndGesture();
            e.Handled = true;
            return;
        }

        if (gesture.Kind == GestureKind.Scroll)
        {
            gesture.Scroll?.ReleaseTouchCapture(e.TouchDevice);
            EndGesture();
            // Przewinięcie to nie tap: bez kliknięcia przycisku ani listy
            _touchCombo = null;
            _plainTouchTracking = false;
            // The 450 ms window also drops the mouse events promoted from this touch.
            _suppressStylusMouseUntil = DateTime.UtcNow.AddMilliseconds(450);
            e.Handled = true;
            return;
        }

        // A slider that was tapped without moving: off the thumb, the grab is zeroed and the value
        // jumps to the tap point. On the thumb, the value is left unchanged.
        if (gesture.Slider != null)
        {
            if (!gesture.SliderGrabbedThumb)
            {
                gesture.SliderGrab = 0;
                SetSliderFromTouch(gesture, e);
            }
            gesture.Slider.ReleaseTouchCapture(e.TouchDevice);
            EndGesture();
            e.Handled = true;
            return;
        }

        // A pending gesture with no slider is ended but left unhandled, so the plain-button and
        // combo handlers still see the release.
        EndGesture();
    }

    private static void EndGesture()
    {
        var gesture = _gesture;
        if (gesture == null) return;
        // Cleared first, so repeated calls do nothing. PanningMode is restored only when a
        // container was saved.
        _gesture = null;
        if (gesture.Scroll != null)
            gesture.Scroll.PanningMode = gesture.SavedPanning;
    }

    private static bool BeginScrollBar(Window window, TouchEventArgs e, ScrollBar bar, ScrollViewer scroll, Point start)
    {
        // Returns false with nothing changed when there is no track or thumb, when travel is under
        // 1 px, or when there is nothing to scroll.
        if (bar.Template?.FindName("PART_Track", bar) is not Track track || track.Thumb is not { } thumb)
            return false;
        var travel = track.ActualHeight - thumb.ActualHeight;
        if (travel < 1 || scroll.ScrollableHeight <= 0) return false;

        var gesture = new Gesture
        {
            Device = e.TouchDevice,
            Window = window,
            Start = start,
            Kind = GestureKind.ScrollBar,
            Bar = bar,
            Scroll = scroll,
            SavedPanning = scroll.PanningMode,
            StartOffset = scroll.VerticalOffset,
            BarPixelsToOffset = scroll.ScrollableHeight / travel,
            BarStartY = start.Y
        };
        scroll.PanningMode = PanningMode.None;

        // Tapnięcie obok suwaka: wałek skacze pod palec i od razu ciągnie dalej
        var point = e.GetTouchPoint(track).Position;
        var thumbTop = thumb.TranslatePoint(new Point(0, 0), track).Y;
        if (point.Y < thumbTop || point.Y > thumbTop + thumb.ActualHeight)
        {
            // The thumb is centred under the finger. Example: with point.Y 250, thumb 100 and
            // travel 300, (250-50)/300 ≈ 0.667, which gives an offset of 600. That becomes the
            // baseline for the moves that follow.
            var offset = Math.Clamp((point.Y - thumb.ActualHeight / 2) / travel, 0, 1) * scroll.ScrollableHeight;
            scroll.ScrollToVerticalOffset(offset);
            gesture.StartOffset = offset;
        }

        _gesture = gesture;
        bar.CaptureTouch(e.TouchDevice);
        return true;
    }

    private static void PrepareSliderGrab(Gesture g, TouchEventArgs e)
    {
        g.SliderGrab = 0;
        g.SliderGrabbedThumb = false;
        if (g.Slider?.Template?.FindName("PART_Track", g.Slider) is not Track track ||
            track.Thumb is not { } thumb)
            return;

        var thumbPoint = e.GetTouchPoint(thumb).Position;
        // A touch within 10 px around the thumb counts as a grab.
        if (thumbPoint.X < -10 || thumbPoint.Y < -10 ||
            thumbPoint.X > thumb.ActualWidth + 10 || thumbPoint.Y > thumb.ActualHeight + 10)
            return;

        g.SliderGrabbedThumb = true;
        // The offset from the thumb's centre along the slider axis. Example: a touch at X=15 on a
        // 20 px wide thumb gives 5.
        g.SliderGrab = g.Slider.Orientation == System.Windows.Controls.Orientation.Vertical
            ? thumbPoint.Y - thumb.ActualHeight / 2
            : thumbPoint.X - thumb.ActualWidth / 2;
    }

    private static void SetSliderFromTouch(Gesture g, TouchEventArgs e)
    {
        var slider = g.Slider;
        if (slider == null) return;

        double ratio;
        // With a template track, position maps over the travel left after the thumb's size.
        // Without one, it maps over the whole slider length. Example: a 220 px track and a 20 px
        // thumb give 200 px of travel, so X=115 with a grab of 5 gives (115-5-10)/200 = 0.5.
        if (slider.Template?.FindName("PART_Track", slider) is Track track &&
            track.Thumb is { } thumb &&
            track.ActualWidth > 1 &&
            track.ActualHeight > 1)
        {
            var point = e.GetTouchPoint(track).Position;
            if (slider.Orientation == System.Windows.Controls.Orientation.Vertical)
            {
                var travel = track.ActualHeight - thumb.ActualHeight;
                // If there is under 1 px of travel, the value is left unchanged.
                if (travel < 1) return;
                // Vertical sliders grow upward, so the ratio is inverted.
                ratio = 1 - (point.Y - g.SliderGrab - thumb.ActualHeight / 2) / travel;
            }
            else
            {
                var travel = track.ActualWidth - thumb.ActualWidth;
                if (travel < 1) return;
                ratio = (point.X - g.SliderGrab - thumb.ActualWidth / 2) / travel;
            }
        }
        else
        {
            var point = e.GetTouchPoint(slider).Position;
            var length = slider.Orientation == System.Windows.Controls.Orientation.Vertical
                ? slider.ActualHeight
                : slider.ActualWidth;
            if (length < 1) return;

            ratio = slider.Orientation == System.Windows.Controls.Orientation.Vertical
                ? 1 - point.Y / length
                : point.X / length;
        }

        if (slider.IsDirectionReversed)
            ratio = 1 - ratio;
        ratio = Math.Clamp(ratio, 0, 1);

        var value = slider.Minimum + (slider.Maximum - slider.Minimum) * ratio;
        if (slider.IsSnapToTickEnabled && slider.TickFrequency > 0)
            value = slider.Minimum + Math.Round((value - slider.Minimum) / slider.TickFrequency) * slider.TickFrequency;
        slider.Value = Math.Clamp(value, slider.Minimum, slider.Maximum);
    }

    private static bool IsInteractive(DependencyObject? source)
    {
        // Any enabled ButtonBase counts, including toggle buttons. A text or password field counts
        // whether or not it is enabled.
        var button = FindParent<ButtonBase>(source);
        if (button?.IsEnabled == true)
            return true;

        return FindParent<TextBoxBase>(source) != null ||
               FindParent<PasswordBox>(source) != null;
    }

    /// Najbliższy przodek ScrollViewer z włączonym panningiem, pomijając
    /// wewnętrzne scrolle pól tekstowych, haseł i list rozwijanych.
    private static ScrollViewer? FindPanningScroll(DependencyObject? node)
    {
        // The start node itself is checked. Containers whose panning is already None are passed
        // over, so an outer one can be found.
        for (; node != null; node = ParentOf(node))
        {
            if (node is ScrollViewer scroll &&
                scroll.PanningMode != PanningMode.None &&
                scroll.TemplatedParent is not TextBoxBase and not PasswordBox and not ComboBox)
                return scroll;
        }
        return null;
    }

    /// Tap na zwykłym przycisku: jedno kliknięcie po puszczeniu palca w miejscu.
    private static void OnPlainButtonTouchUp(object sender, TouchEventArgs e)
    {
        // Each touch-down is treated at most once. A finished scroll clears the flag first, so it
        // never clicks.
        if (!_plainTouchTracking) return;
        _plainTouchTracking = false;

        var source = e.OriginalSource as DependencyObject;
        // Touches inside a TouchButton are skipped here.
        if (FindParent<SelnoTia.Windows.Controls.TouchButton>(source) != null) return;

        // Only Button itself and its subclasses match. Toggle buttons and other ButtonBase types
        // do not.
        var button = FindParent<Button>(source);
        if (button is not { IsEnabled: true }) return;
        if (FindParent<ScrollBar>(source) != null) return;

        if (_plainTouchWindow != null)
        {
            var point = e.GetTouchPoint(_plainTouchWindow).Position;
            double dx = point.X - _plainTouchStart.X;
            double dy = point.Y - _plainTouchStart.Y;
            // Example: a release 20 px from the start still clicks, while 30 px on either axis
            // does not.
            const double buttonTapSlop = TapSlop * 2;
            if (Math.Abs(dx) > buttonTapSlop || Math.Abs(dy) > buttonTapSlop) return;
        }

        // Debounce oddziela nasz Click od zsyntezowanego kliknięcia myszy.
        if (!TryConsumeTap(button)) { e.Handled = true; return; }
        NoteTouchActivation(button);
        button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent, button));
        _suppressStylusMouseUntil = DateTime.UtcNow.AddMilliseconds(450);
        e.Handled = true;
    }

    private static void OnComboTouchUp(object sender, TouchEventArgs e)
    {
        var source = e.OriginalSource as DependencyObject;
        // A tapped item is selected and its owning combo closed, whether or not a combo captured
        // this touch.
        var item = FindParent<ComboBoxItem>(source);
        if (item != null)
        {
            item.IsSelected = true;
            if (ItemsControl.ItemsControlFromItemContainer(item) is ComboBox hitCombo)
                hitCombo.IsDropDownOpen = false;
            e.Handled = true;
            return;
        }

        if (_touchCombo is { } c)
        {
            _touchCombo = null;
            c.ReleaseTouchCapture(e.TouchDevice);
            // The drop-down toggles only if the release is still over the same combo. A release
            // elsewhere just cancels, but the event is still marked handled.
            if (c.IsEnabled && FindParent<ComboBox>(source) == c)
            {
                c.IsDropDownOpen = !c.IsDropDownOpen;
                _suppressStylusMouseUntil = DateTime.UtcNow.AddMilliseconds(450);
            }
            e.Handled = true;
        }
    }

    /// <summary>
    /// The node itself is tested first. The search returns null when no ancestor matches.
    /// </summary>
    private static T? FindParent<T>(DependencyObject? node) where T : DependencyObject
    {
        while (node != null)
        {
            if (node is T match)
                return match;
            node = ParentOf(node);
        }
        return null;
    }

    /// <summary>
    /// Visual and Visual3D nodes follow the visual tree. Content elements such as text runs are not
    /// visuals, so they follow the logical tree.
    /// </summary>
    private static DependencyObject? ParentOf(DependencyObject node) =>
        node is Visual or Visual3D ? VisualTreeHelper.GetParent(node) : LogicalTreeHelper.GetParent(node);
}
