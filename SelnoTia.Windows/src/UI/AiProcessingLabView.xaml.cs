using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using SelnoTia.Core.AI;
using SelnoTia.Windows.Controls;

namespace SelnoTia.Windows.UI;

/// <summary>Ekran oczekiwania na AI: zrobione zdjęcia, stan i czas (upłynęło / przewidywane).</summary>
public partial class AiProcessingLabView : UserControl
{
    private readonly DispatcherTimer _clock = new() { Interval = TimeSpan.FromSeconds(1) };
    private IReadOnlyList<byte[]> _shown = Array.Empty<byte[]>();
    private DateTime? _waitStartedUtc;
    private double? _predictedSeconds;

    public AiProcessingLabView()
    {
        InitializeComponent();
        _clock.Tick += (_, _) => PaintClock();
        // The clock only ticks while the wait screen is shown.
        IsVisibleChanged += (_, _) => { if (IsVisible) _clock.Start(); else _clock.Stop(); };
    }

    public void Show(IReadOnlyList<byte[]> images, string? status, DateTime? waitStartedUtc, double? predictedSeconds)
    {
        // Shots are decoded again only when the list holds other photos than last time.
        if (!images.SequenceEqual(_shown))
        {
            _shown = images.ToList();
            ShotsPanel.Children.Clear();
            foreach (var jpeg in _shown)
                ShotsPanel.Children.Add(new Image { Source = jpeg.Length == 0 ? null : BoothStylePreview.Decode(jpeg, 440), Width = 220, Margin = new Thickness(8) });
        }

        StatusText.Text = status ?? "";
        _waitStartedUtc = waitStartedUtc;
        _predictedSeconds = predictedSeconds;
        PaintClock();
    }

    private void PaintClock()
    {
        if (_waitStartedUtc is not { } started)
        {
            ClockText.Text = "";
            return;
        }

        var elapsed = BoothFalTiming.FormatClock((DateTime.UtcNow - started).TotalSeconds);
        ClockText.Text = _predictedSeconds is double predicted && predicted > 0
            ? $"{elapsed} / ok. {BoothFalTiming.FormatClock(predicted)}"
            : elapsed;
    }
}
