/*
 * Shows the archive gallery in guest-today mode in a kiosk-configured window, closing when the
 * gallery asks.
 */
using SelnoTia.Core.Data;
using SelnoTia.Windows.UI;
using System.Windows;

namespace SelnoTia.Windows.Archive;

public partial class GuestGalleryWindow : Window
{
    public GuestGalleryWindow(BoothConfigurationStore store)
    {
        // This must run first, since it creates the named Gallery element used below.
        InitializeComponent();
        TouchKiosk.ConfigureWindow(this);
        Gallery.Open(store, ArchiveGalleryView.GalleryMode.GuestToday);
        Gallery.CloseRequested += (_, _) => Close();
    }
}
