namespace SelnoTia.Windows.Controls;

/// <summary>Skala treści kiosku zaprojektowanej na ekran 780×1080.</summary>
public static class BoothViewport
{
    public const double DesignWidth = 780;
    public const double DesignHeight = 1080;

    public static double Scale { get; private set; } = 1;

    public static void Update(double width, double height)
    {
        // Before the first layout the window reports zero size; the last scale is kept until then.
        if (width < 1 || height < 1) return;
        // Uniform fit: the whole design stays visible, letterboxed on the longer side.
        Scale = Math.Min(width / DesignWidth, height / DesignHeight);
    }
}
