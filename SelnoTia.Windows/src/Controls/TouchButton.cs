using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SelnoTia.Windows.UI;

namespace SelnoTia.Windows.Controls;

/// <summary>
/// Fires Click exactly once per tap, with one tap sound, whether input comes from touch, mouse,
/// keyboard or UI Automation.
/// </summary>
public class TouchButton : Button
{
    /// <summary>
    /// Set when the touch handler raised Click; cleared by the mouse-up promoted from that same
    /// touch.
    /// </summary>
    private bool _raisedFromTouch;

    static TouchButton()
    {
        DefaultStyleKeyProperty.OverrideMetadata(
            typeof(TouchButton),
            new FrameworkPropertyMetadata(typeof(TouchButton)));

        // Większy domyślny cel dotknięcia (UX kiosku)
        MinHeightProperty.OverrideMetadata(
            typeof(TouchButton),
            new FrameworkPropertyMetadata(72.0));
        MinWidthProperty.OverrideMetadata(
            typeof(TouchButton),
            new FrameworkPropertyMetadata(200.0));
    }

    /// <summary>
    /// Opcjonalny sygnał dźwiękowy przy odpaleniu przycisku.
    /// </summary>
    public static Action? TapFeedback { get; set; }

    /// <summary>
    /// Sound errors must never stop the click from firing.
    /// </summary>
    private static void PlayTapFeedback()
    {
        try
        {
            TapFeedback?.Invoke();
        }
        catch
        {
        }
    }

    protected override void OnClick()
    {
        // Przy dotyku dźwięk zagrał już w OnPreviewTouchUp — tu tylko mysz, klawiatura i UIA
        if (!_raisedFromTouch)
        {
            PlayTapFeedback();
        }

        base.OnClick();
    }

    public TouchButton()
    {
        // Bez gestów stylusa „przytrzymaj” i flicków
        Stylus.SetIsPressAndHoldEnabled(this, false);
        Stylus.SetIsFlicksEnabled(this, false);
        SetCurrentValue(BorderThicknessProperty, new Thickness(0));
        SetCurrentValue(PaddingProperty, new Thickness(36, 22, 36, 22));
        SetCurrentValue(FontSizeProperty, 24.0);
        Cursor = Cursors.Hand;
        Focusable = true;
        // Focusable but out of the Tab order.
        IsTabStop = false;

        PreviewTouchUp += OnPreviewTouchUp;
        // Zdarzenia myszy promowane z dotyku są blokowane — przy dotyku Click wywołuje OnPreviewTouchUp
        PreviewMouseLeftButtonDown += OnPreviewMouseLeftButtonDown;
        PreviewMouseLeftButtonUp += OnPreviewMouseLeftButtonUp;
    }

    private void OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Mysz promowana z dotyku: blokuj, Click przyjdzie z dotyku (inaczej podwójny dźwięk)
        if (e.StylusDevice != null)
        {
            e.Handled = true;
        }
    }

    private void OnPreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // Mouse-up promoted from the stylus or touch; reset the flag here so a later real mouse
        // click plays its sound.
        if (e.StylusDevice != null)
        {
            _raisedFromTouch = false;
            e.Handled = true;
            return;
        }

        // Mouse-up po aktywacji dotykiem pochodzi z tego samego dotknięcia
        if (_raisedFromTouch)
        {
            _raisedFromTouch = false;
            e.Handled = true;
        }
    }

    private void OnPreviewTouchUp(object? sender, TouchEventArgs e)
    {
        // TouchKiosk pilnuje, by jedno dotknięcie odpaliło przycisk tylko raz
        if (!TouchKiosk.TryConsumeTap(this))
        {
            e.Handled = true;
            return;
        }

        // Disabled button: tap is consumed but no click, no sound, and the event stays unhandled.
        if (!IsEnabled)
        {
            return;
        }

        _raisedFromTouch = true;
        TouchKiosk.NoteTouchActivation(this);
        PlayTapFeedback();
        // Called directly because the promoted mouse events that would normally produce Click are
        // blocked; OnClick raises Click and runs a bound Command, and skips the sound played above.
        OnClick();
        e.Handled = true;
    }
}
