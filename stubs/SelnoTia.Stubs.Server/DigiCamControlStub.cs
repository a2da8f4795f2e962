// Stand-in for the web server of the digiCamControl program (a camera attached to it over USB):
// the single-line and window commands the booth sends, live-view frames and captured files, all
// drawn here. Not digiCamControl.
using System.Collections.Concurrent;
using SelnoTia.Stubs.Camera;

namespace SelnoTia.Stubs.Server;

public static class DigiCamControlStub
{
    private static readonly ConcurrentDictionary<string, byte[]> Files = new();
    private static int _shots;

    /// <summary>ISO last set by the booth; 0 until set.</summary>
    public static int Iso { get; private set; }

    /// <summary>Whether the last capture was asked to focus first.</summary>
    public static bool LastCaptureFocused { get; private set; }

    public static bool LiveViewShown { get; private set; }

    public static string LastCaptured { get; private set; } = "-";

    public static void Map(WebApplication app)
    {
        app.MapGet("/", (string? cmd, string? slc, string? param1, string? param2) =>
        {
            switch (cmd ?? slc)
            {
                case null: return Results.Text("<html><body>digiCamControl</body></html>", "text/html");
                case "LiveViewWnd_Show": LiveViewShown = true; return Results.Text("OK");
                case "LiveViewWnd_Hide": LiveViewShown = false; return Results.Text("OK");
                case "set" when param1 == "iso" && int.TryParse(param2, out var iso) && iso > 0:
                    Iso = iso;
                    return Results.Text("OK");
                case "get" when param1 == "lastcaptured": return Results.Text(LastCaptured);
                case "capture" or "capturenoaf":
                    int shot = Interlocked.Increment(ref _shots);
                    var name = $"DSC_{shot:0000}.jpg";
                    Files[name] = StandInCamera.Draw(1800, 1200, $"digiCamControl #{shot} ISO {Iso} {DateTime.Now:HH:mm:ss.fff}", shot);
                    LastCaptureFocused = slc == "capture";
                    LastCaptured = name;
                    return Results.Text("OK");
                default: return Results.BadRequest($"Unknown command {cmd ?? slc} {param1}");
            }
        });
        // The program only refreshes the frame while its live-view window is open.
        app.MapGet("/liveview.jpg", () => LiveViewShown
            ? Results.Bytes(StandInCamera.Draw(640, 426, "digiCamControl LIVE " + DateTime.Now.ToString("HH:mm:ss.f"), _shots), "image/jpeg")
            : Results.NotFound());
        app.MapGet("/image/{name}", (string name) =>
            Files.TryGetValue(name, out var jpeg) ? Results.Bytes(jpeg, "image/jpeg") : Results.NotFound());
    }
}
