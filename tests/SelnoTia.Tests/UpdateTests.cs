/*
 * Tests BoothUpdateClient against UpdateSiteStub, whose static release fields Publish fills in
 * while pointing the client at StubHost. CheckAsync must offer only a version newer than the one
 * given and keep it in Available. It must also refuse a release whose download origin is
 * elsewhere. DownloadAsync must write the announced file and, once the served bytes no longer
 * match the announced hash, throw and leave no file.
 */
using SelnoTia.Core.Updates;
using SelnoTia.Stubs.Server;

namespace SelnoTia.Tests;

public class UpdateTests
{
    private static void Publish(string version, byte[] file, string? downloadOrigin = null)
    {
        // UpdateHost is static, so every Publish sets it again.
        BoothUpdateClient.UpdateHost = StubHost.BaseUrl;
        UpdateSiteStub.Version = version;
        UpdateSiteStub.Changelog = "Poprawki galerii.";
        UpdateSiteStub.FileName = "SelnoTia-Setup-" + version + ".exe";
        UpdateSiteStub.File = file;
        UpdateSiteStub.DownloadOrigin = downloadOrigin;
    }

    [Fact]
    public async Task CheckOffersOnlyANewerVersionFromTheUpdateHost()
    {
        Publish("2.4.0", [1, 2, 3]);
        // 2.3.9 is older than 2.4.0, so the release is offered.
        var offer = await BoothUpdateClient.CheckAsync(new Version(2, 3, 9));
        Assert.Equal(new Version(2, 4, 0), offer?.Version);
        Assert.Equal("Poprawki galerii.", offer!.Changelog);
        Assert.Same(offer, BoothUpdateClient.Available);

        // An equal version is not newer, so nothing is offered.
        Assert.Null(await BoothUpdateClient.CheckAsync(new Version(2, 4, 0)));
        Publish("2.5.0", [1, 2, 3], downloadOrigin: "https://mirror.example");
        // 2.5.0 is newer, but its download origin is another host, so nothing is offered and
        // Available is cleared.
        Assert.Null(await BoothUpdateClient.CheckAsync(new Version(2, 4, 0)));
        Assert.Null(BoothUpdateClient.Available);
    }

    [Fact]
    public async Task DownloadWritesTheFileAndRejectsAHashMismatch()
    {
        // Random bytes make the expected file content unique to this run.
        var installer = Guid.NewGuid().ToByteArray();
        Publish("3.0.0", installer);
        var offer = (await BoothUpdateClient.CheckAsync(new Version(2, 0)))!;

        var path = await BoothUpdateClient.DownloadAsync(offer);
        Assert.StartsWith(Path.GetTempPath(), path); // the tests' temporary home
        Assert.Equal(installer, await File.ReadAllBytesAsync(path));

        // The site now serves other bytes than the hash it announced.
        UpdateSiteStub.File = [9, 9, 9];
        // The offer still holds the hash from the earlier check, but the site now serves other
        // bytes.
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => BoothUpdateClient.DownloadAsync(offer));
        Assert.Contains("nie zgadza", ex.Message);
        // No file remains at the path the good download returned.
        Assert.False(File.Exists(path));
    }
}
