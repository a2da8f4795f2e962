/*
 * Exercises the cloud share, live gallery, connectivity and quiz clients against the
 * ShareWorkerStub and QuizScreenStub routes that StubHost serves. Most tests first archive an AI
 * session in a temporary folder, then upload its share files and fetch the gallery page and the
 * files back through one shared HttpClient. ShareWorkerStub.UploadSecret is static, so each test
 * that needs it sets a fresh value; tests run one at a time.
 */
using System.Net;
using System.Net.Sockets;
using SelnoTia.Core.Data;
using SelnoTia.Core.Models;
using SelnoTia.Core.Share;
using SelnoTia.Stubs.Server;
using SkiaSharp;

namespace SelnoTia.Tests;

public class ShareTests
{
    private static readonly HttpClient Http = new();

    /// <summary>
    /// Cloud-mode settings pointed at StubHost; the token and secret are blank unless given.
    /// </summary>
    private static BoothCloudShareSettings Cloud(string deviceToken = "", string uploadSecret = "") => new()
    {
        Mode = BoothQRShareMode.Cloud, WorkerBaseUrl = StubHost.BaseUrl, DeviceToken = deviceToken, UploadSecret = uploadSecret,
    };

    /// <summary>
    /// Solid 64×48 frames in different colours give each file different bytes, so byte-for-byte
    /// checks can tell them apart.
    /// </summary>
    private static byte[] Jpeg(SKColor color)
    {
        using var bitmap = new SKBitmap(64, 48);
        bitmap.Erase(color);
        using var image = SKImage.FromBitmap(bitmap);
        return image.Encode(SKEncodedImageFormat.Jpeg, 90).ToArray();
    }

    /// <summary>An archived AI session: print, two camera shots and one AI variant (the second failed).</summary>
    private static async Task<SessionPhotoArchive.SavedSession> ArchivedSessionAsync() =>
        (await SessionPhotoArchive.SaveAsync(Directory.CreateTempSubdirectory().FullName, Jpeg(SKColors.White),
            [Jpeg(SKColors.Red), []], shotsAreAi: true, cameraRaws: [Jpeg(SKColors.Green), Jpeg(SKColors.Blue)]))!;

    private static async Task<(string Url, SessionPhotoArchive.SavedSession Saved)> GalleryAsync()
    {
        var saved = await ArchivedSessionAsync();
        // Each spec is named after its archive file and points at it.
        var specs = saved.ShareFiles.Select(f => new BoothShareFileSpec { Name = Path.GetFileName(f), LocalPath = f }).ToList();
        // The device token comes from DeviceTokens.Issue, and the gallery must come back with an
        // expiry.
        var (url, expires) = await BoothCloudQRShareClient.UploadSpecsAndCreateGalleryAsync(
            specs, Cloud(DeviceTokens.Issue("booth@example.com")), "Sesja");
        Assert.NotNull(expires);
        return (url, saved);
    }

    /// <summary>
    /// Swaps the /g/ segment for /f/ and appends the file name: base/g/abc becomes
    /// base/f/abc/name.jpg.
    /// </summary>
    private static string FileUrl(string galleryUrl, string path) =>
        galleryUrl.Replace("/g/", "/f/") + "/" + Path.GetFileName(path);

    [Fact]
    public async Task ArchivedSessionUploadsToAGalleryServedByteForByte()
    {
        var (url, saved) = await GalleryAsync();

        var page = await Http.GetStringAsync(url);
        Assert.Equal(4, saved.ShareFiles.Count);
        foreach (var file in saved.ShareFiles)
        {
            Assert.Contains(Path.GetFileName(file), page);
            // Each file name must be listed on the page, and each download must equal the local
            // bytes.
            Assert.Equal(await File.ReadAllBytesAsync(file), await Http.GetByteArrayAsync(FileUrl(url, file)));
        }
        // The upload also records a feed URL on the same host.
        Assert.StartsWith(StubHost.BaseUrl + "/feed/", BoothCloudQRShareClient.LastFeedUrl);
    }

    [Fact]
    public async Task LiveGalleryResumesFinishesAndPurges()
    {
        ShareWorkerStub.UploadSecret = "sekret-" + Guid.NewGuid();
        var settings = Cloud(uploadSecret: ShareWorkerStub.UploadSecret);
        var saved = await ArchivedSessionAsync();

        // A non-null result means the worker accepted the secret and opened a live gallery.
        var gallery = await BoothCloudQRShareClient.TryBeginAsync(settings, "Na żywo");
        Assert.NotNull(gallery);
        await gallery.PutAsync(saved.ShareFiles[1]);
        // While the gallery is unfinished, the page shows the in-progress text.
        Assert.Contains("wgrywają", await Http.GetStringAsync(gallery.GalleryUrl));
        // After a restart the app carries on from the values it stored.
        var resumed = BoothCloudQRShareClient.Resume(gallery.BaseUrl, gallery.SessionId, gallery.Token, gallery.GalleryUrl);
        await resumed.PutAsync(saved.ShareFiles[0]);
        await resumed.FinishAsync();

        var page = await Http.GetStringAsync(gallery.GalleryUrl);
        // FinishAsync removes the in-progress text.
        Assert.DoesNotContain("wgrywają", page);
        Assert.Contains(Path.GetFileName(saved.ShareFiles[0]), page);
        Assert.Equal(await File.ReadAllBytesAsync(saved.ShareFiles[1]), await Http.GetByteArrayAsync(FileUrl(gallery.GalleryUrl, saved.ShareFiles[1])));

        // Purging by file name removes only that file: it answers 404 and the other file is still
        // served.
        await BoothCloudQRShareClient.PurgeFilesAsync([Path.GetFileName(saved.ShareFiles[1])], settings);
        var gone = await Http.GetAsync(FileUrl(gallery.GalleryUrl, saved.ShareFiles[1]));
        Assert.Equal(HttpStatusCode.NotFound, gone.StatusCode);
        Assert.True((await Http.GetAsync(FileUrl(gallery.GalleryUrl, saved.ShareFiles[0]))).IsSuccessStatusCode);
    }

    [Fact]
    public async Task UnknownCredentialIsRefusedWithTheWorkersMessage()
    {
        ShareWorkerStub.UploadSecret = "sekret-" + Guid.NewGuid();
        var saved = await ArchivedSessionAsync();
        var specs = new[] { new BoothShareFileSpec { Name = "x.jpg", LocalPath = saved.ComposedFilePath } };

        // The forged token and unknown secret make the upload throw with the worker's refusal
        // text, while TryBeginAsync returns null instead of throwing.
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            BoothCloudQRShareClient.UploadSpecsAndCreateGalleryAsync(specs, Cloud("dev_forged", "obcy-klucz")));
        Assert.Contains("nie jest zalogowana", ex.Message);
        Assert.Null(await BoothCloudQRShareClient.TryBeginAsync(Cloud("dev_forged"), null));
    }

    [Fact]
    public async Task ShareIsReachableOnlyWhileTheWorkerAnswers()
    {
        // Same free-then-release port as CameraTests.ClosedPort, so the second probe is refused.
        var closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        var port = ((IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();

        // Forget is called before each probe and after the last one, so no result is kept from one
        // check to the next.
        BoothConnectivity.Forget();
        Assert.True(await BoothConnectivity.CanReachShareAsync(StubHost.BaseUrl));
        BoothConnectivity.Forget();
        Assert.False(await BoothConnectivity.CanReachShareAsync($"http://127.0.0.1:{port}"));
        BoothConnectivity.Forget();
    }

    [Fact]
    public async Task QuizGetsTheSessionPairedUpAndLosesItOnRemove()
    {
        var (url, saved) = await GalleryAsync();
        var quiz = new BoothQuizLiveSettings { Enabled = true, PushBaseUrl = StubHost.BaseUrl };
        // The composed file name minus "_wydruk.jpg" is the key prefix: "X_wydruk.jpg" gives "X".
        var prefix = Path.GetFileName(saved.ComposedFilePath)[..^"_wydruk.jpg".Length];

        Assert.True(await BoothQuizLiveClient.NotifyFromGalleryAsync(quiz, url, saved.ShareFiles, StubHost.BaseUrl));

        var print = QuizScreenStub.Items[prefix + ":wydruk"];
        var pair = QuizScreenStub.Items[prefix + "_01"];
        var single = QuizScreenStub.Items[prefix + "_02"];
        // Shot 01 has a raw and an AI file, so it is an ai-pair. Shot 02 lost its AI edit and
        // stays classic, like the print.
        Assert.Equal(("classic", "ai-pair", "classic"), (print.Kind, pair.Kind, single.Kind));
        Assert.Equal((prefix + "_01_raw.jpg", prefix + "_01_ai.jpg"), (pair.Raw!.FileName, pair.Ai!.FileName));
        Assert.Equal(prefix + "_02_raw.jpg", single.File!.FileName);
        // The pushed Base64 must match the bytes the gallery serves at the AI image's URL.
        Assert.Equal(Convert.ToBase64String(await Http.GetByteArrayAsync(pair.Ai.ImageUrl)), pair.Ai.Base64);

        // PairKeys rebuilds the keys from the share files, and afterwards no key starting with the
        // prefix remains.
        await BoothQuizLiveClient.RemoveAsync(quiz, BoothQuizLiveClient.PairKeys(saved.ShareFiles));
        Assert.DoesNotContain(QuizScreenStub.Items.Keys, k => k.StartsWith(prefix, StringComparison.Ordinal));
    }
}
