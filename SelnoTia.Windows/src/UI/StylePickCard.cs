/*
 * Builds one selectable card for a prompt picker and reports the chosen item through the supplied
 * pick callback. A custom entry becomes a single styled button, and any other entry becomes an
 * image with its title underneath. On non-custom cards, touch input is read by hand: a small
 * movement counts as a tap, and a larger vertical drag scrolls the nearest enclosing ScrollViewer.
 * The photo loads only when EnsureImage is called, and FitPhoto gives it a 16:9 height once the
 * card has a Width.
 */
using SelnoTia.Core.AI;
using SelnoTia.Windows.Controls;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Brushes = System.Windows.Media.Brushes;
using Cursors = System.Windows.Input.Cursors;
using Thickness = System.Windows.Thickness;

namespace SelnoTia.Windows.UI;

public sealed class StylePickCard : Border
{
    private readonly System.Windows.Controls.Image? _image;
    private readonly TouchButton? _customButton;
    private readonly Action<PromptPickerItem> _pick;
    /// <summary>
    /// _origin and _offset are recorded at touch-down, and the later move and up handlers measure
    /// everything against them.
    /// </summary>
    private Point _origin;
    private double _offset;
    private bool _tracking;
    private bool _loaded;

    public StylePickCard(PromptPickerItem item, string? imagePath, Action<PromptPickerItem> pick)
    {
        Item = item;
        ImagePath = imagePath;
        _pick = pick;
        Margin = new Thickness(8, 8, 8, 4);
        Background = Brushes.Transparent;
        BorderThickness = new Thickness(0);
        Padding = new Thickness(0);
        Cursor = Cursors.Hand;
        var stack = new StackPanel();
        // A custom entry gets only a button, so _image stays null and EnsureImage never loads a
        // picture for it.
        if (item.IsCustomEntry)
        {
            _customButton = new TouchButton
            {
                Content = new TextBlock
                {
                    Text = item.Title,
                    TextWrapping = TextWrapping.Wrap,
                    TextAlignment = System.Windows.TextAlignment.Center,
                    Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(232, 185, 35)),
                    FontSize = 18,
                    FontWeight = FontWeights.Bold
                },
                MinWidth = 0,
                MinHeight = 0,
                Padding = new Thickness(12),
                FontSize = 18,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(232, 185, 35)),
                Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(44, 44, 56)),
                HorizontalContentAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center
            };
            _customButton.Click += (_, _) => _pick(Item);
            stack.Children.Add(_customButton);
        }
        else
        {
            _image = new System.Windows.Controls.Image
            {
                Stretch = System.Windows.Media.Stretch.Uniform,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                VerticalAlignment = System.Windows.VerticalAlignment.Top
            };
            stack.Children.Add(_image);
            stack.Children.Add(new TextBlock
            {
                Text = item.Title,
                Foreground = Brushes.White,
                FontSize = 16,
                FontWeight = FontWeights.Bold,
                TextAlignment = System.Windows.TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 6, 0, 8)
            });
        }
        Child = stack;
        // Custom cards stop here and attach no touch handlers, so their button handles its own
        // taps and clicks.
        if (item.IsCustomEntry) return;
        PreviewTouchDown += (_, e) =>
        {
            // Absolute coordinates, since the card itself moves while the list scrolls.
            _origin = e.GetTouchPoint(null).Position;
            // Storing the scroll position at the start lets each move set an absolute offset from
            // the total drag, instead of adding up small steps.
            _offset = FindScroll()?.VerticalOffset ?? 0;
            _tracking = true;
            // Capturing the touch keeps move and up events coming to this card even after the
            // finger leaves it.
            CaptureTouch(e.TouchDevice);
            e.Handled = true;
        };
        PreviewTouchMove += (_, e) =>
        {
            if (!_tracking) return;
            var d = e.GetTouchPoint(null).Position.Y - _origin.Y;
            var scroll = FindScroll();
            // Scrolling starts only after a 56 px dead zone, and then it applies the whole drag.
            // For example, a start offset of 300 and a finger moved 80 px down scroll to 220.
            if (scroll is not null && Math.Abs(d) > 56) scroll.ScrollToVerticalOffset(_offset - d);
            e.Handled = true;
        };
        PreviewTouchUp += (_, e) =>
        {
            if (!_tracking) return;
            _tracking = false;
            ReleaseTouchCapture(e.TouchDevice);
            var p = e.GetTouchPoint(null).Position;
            var dx = p.X - _origin.X;
            var dy = p.Y - _origin.Y;
            // This is a tap when the finger ends within a 56 px radius of where it started. For
            // example, dx 30 and dy 40 give 2500, which is at most 3136, so the item is picked.
            if (dx * dx + dy * dy <= 56 * 56) _pick(Item);
            e.Handled = true;
        };
        // If capture is lost, tracking is cleared, so the following touch-up returns early and
        // picks nothing.
        LostTouchCapture += (_, _) => _tracking = false;
        MouseLeftButtonUp += (_, e) =>
        {
            // Mouse events raised from stylus or touch are ignored because the touch handlers
            // already picked, so only a real mouse click picks here.
            if (e.StylusDevice is not null) return;
            _pick(Item);
        };
    }

    public PromptPickerItem Item { get; }
    public string? ImagePath { get; }

    public void FitPhoto()
    {
        // A card narrower than 1 is left alone. At 320 wide, both the image and the button become
        // 180 high.
        if (Width < 1) return;
        var h = Width * 9 / 16;
        if (_image is not null) _image.Height = h;
        if (_customButton is not null) _customButton.Height = h;
    }

    public bool HasPhoto => _loaded;

    public void EnsureImage()
    {
        // If decoding fails, _loaded stays false, so a later call tries again.
        if (_loaded || _image == null || string.IsNullOrWhiteSpace(ImagePath)) return;
        var bitmap = BoothStylePreview.Decode(ImagePath, 480);
        if (bitmap is null) return;
        _image.Source = bitmap;
        _loaded = true;
    }

    private ScrollViewer? FindScroll()
    {
        // Walks up the visual tree from the card and returns the nearest ScrollViewer. If it finds
        // none, drags do not scroll, but taps still pick.
        DependencyObject? current = this;
        while (current is not null)
        {
            if (current is ScrollViewer result) return result;
            current = VisualTreeHelper.GetParent(current);
        }
        return null;
    }
}
