using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SelnoTia.Core.Data;
using SelnoTia.Windows.Controls;

namespace SelnoTia.Windows.Archive;

/// <summary>Galeria dla gości: dzisiejsze sesje z archiwum, dotknięcie pokazuje zdjęcie w dużym widoku.</summary>
public partial class ArchiveGalleryView : UserControl
{
    public enum GalleryMode { GuestToday }

    public event EventHandler? CloseRequested;

    public ArchiveGalleryView()
    {
        InitializeComponent();
    }

    public void Open(BoothConfigurationStore store, GalleryMode mode)
    {
        // GuestToday is the only mode: guests see the current booth day, never older days.
        var sessions = SessionPhotoArchive.ListToday(store.Configuration.Operational.ArchiveFolder);
        Thumbs.Children.Clear();
        foreach (var session in sessions.Where(s => s.ThumbnailPath is not null))
        {
            var path = session.ThumbnailPath!;
            var card = new Button
            {
                Content = new Image { Source = BoothStylePreview.Decode(path, 360), Stretch = System.Windows.Media.Stretch.Uniform },
                Width = 360,
                Margin = new Thickness(8),
                Padding = new Thickness(0),
                Background = System.Windows.Media.Brushes.Transparent,
                BorderThickness = new Thickness(0)
            };
            // A plain Button: the window's TouchKiosk turns a tap into one Click.
            card.Click += (_, _) => ShowLarge(path);
            Thumbs.Children.Add(card);
        }

        EmptyText.Visibility = Thumbs.Children.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ShowLarge(string path)
    {
        LargeImage.Source = BoothStylePreview.Decode(path, 1600);
        LargeView.Visibility = Visibility.Visible;
    }

    private void LargeView_Close(object sender, InputEventArgs e)
    {
        e.Handled = true;
        LargeView.Visibility = Visibility.Collapsed;
    }

    private void Close_Click(object sender, RoutedEventArgs e) => CloseRequested?.Invoke(this, EventArgs.Empty);
}
