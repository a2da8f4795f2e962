// Stand-in for the update site (BoothUpdateClient.UpdateHost): answers the update check with the
// version on offer and serves its file; the offer is set in-process by the tests, or on the server's
// command line: --update-version 1.4.2 --update-file PATH.
using System.Security.Cryptography;

namespace SelnoTia.Stubs.Server;

public static class UpdateSiteStub
{
    /// <summary>The version on offer; null answers 404 (nothing published).</summary>
    public static string? Version { get; set; }
    public static string Changelog { get; set; } = "";
    public static string FileName { get; set; } = "SelnoTia-Setup.exe";
    public static byte[] File { get; set; } = [];

    /// <summary>Where the answer says the file lies; null means this site.</summary>
    public static string? DownloadOrigin { get; set; }

    public static void Map(WebApplication app)
    {
        if (app.Configuration["update-version"] is { } version && app.Configuration["update-file"] is { } path)
        {
            Version = version;
            FileName = Path.GetFileName(path);
            File = System.IO.File.ReadAllBytes(path);
        }

        app.MapGet("/api/booth/update", (HttpRequest req) => Version is null
            ? Results.NotFound()
            : Results.Ok(new
            {
                version = Version,
                changelog = Changelog,
                url = $"{DownloadOrigin ?? $"{req.Scheme}://{req.Host}"}/downloads/{Uri.EscapeDataString(FileName)}",
                sha256 = Convert.ToHexString(SHA256.HashData(File)),
            }));

        app.MapGet("/downloads/{name}", (string name) =>
            name == FileName ? Results.File(File, "application/octet-stream", name) : Results.NotFound());
    }
}
