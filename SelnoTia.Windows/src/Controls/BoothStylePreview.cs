using System.IO;
using System.Windows.Media.Imaging;

namespace SelnoTia.Windows.Controls;

/// <summary>
/// Podglądy stylów AI dostarczane z programem: Assets/Styles/&lt;nazwa stylu&gt;.jpg|.png obok SelnoTia.exe.
/// </summary>
public static class BoothStylePreview
{
    private static readonly string Folder = Path.Combine(AppContext.BaseDirectory, "Assets", "Styles");
    private static readonly string[] Extensions = [".jpg", ".jpeg", ".png"];

    public static string? FindImagePath(string displayName)
    {
        var name = displayName.Trim();
        return Extensions.Select(ext => Path.Combine(Folder, name + ext)).FirstOrDefault(File.Exists);
    }

    /// <summary>Decodes at the given pixel width; null when the file is unreadable.</summary>
    public static BitmapSource? Decode(string path, int px)
    {
        // Reading the bytes first leaves the file unlocked.
        try { return Decode(File.ReadAllBytes(path), px); }
        catch (Exception ex)
        {
            App.Log("Podgląd " + path + ": " + ex.Message);
            return null;
        }
    }

    /// <summary>Frozen, so any thread may use it; also used for camera shots held in memory.</summary>
    public static BitmapSource Decode(byte[] jpeg, int px)
    {
        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        bitmap.StreamSource = new MemoryStream(jpeg);
        // Decoding at display width keeps full-size camera JPEGs from taking hundreds of megabytes.
        bitmap.DecodePixelWidth = px;
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.EndInit();
        bitmap.Freeze();
        return bitmap;
    }
}
