/*
 * Drives DigiCamControlCamera against the server StubHost starts and against a loopback port where
 * nothing listens. The first test runs initialise, live view, parking and two captures, then
 * checks the returned bytes and the state the server side recorded. The second checks that an
 * unreachable address surfaces as an InvalidOperationException whose message names that address.
 * ClosedPort is also used by SessionTests for the same unreachable case.
 */
using System.Net;
using System.Net.Sockets;
using SelnoTia.Cameras.DigiCamControl;
using SelnoTia.Core.Models;
using SelnoTia.Stubs.Server;

namespace SelnoTia.Tests;

public class CameraTests
{
    [Fact]
    public async Task DigiCamControlStreamsLiveViewAndCapturesJpegs()
    {
        using var camera = new DigiCamControlCamera(new BoothCameraSettings
        {
            DigiCamControlBaseUrl = StubHost.BaseUrl, Iso = 800, CaptureWithoutAutofocus = false,
        });
        // RunContinuationsAsynchronously keeps the awaiting test from resuming inline inside the
        // LiveViewFrame handler, and TrySetResult ignores every frame after the first.
        var frame = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
        camera.LiveViewFrame += f => frame.TrySetResult(f);

        await camera.InitializeAsync();
        await camera.StartLiveViewAsync();
        // The 10-second bound makes a camera that never sends a frame fail the test instead of
        // hanging it.
        var live = await frame.Task.WaitAsync(TimeSpan.FromSeconds(10));
        await camera.ParkLiveViewAsync();
        var first = await camera.CapturePhotoAsync();
        var second = await camera.CapturePhotoAsync();

        // 0xFF 0xD8 is the JPEG start-of-image marker, checked on the live frame and on both
        // captures.
        Assert.All(new[] { live, first, second }, jpeg => Assert.Equal([0xFF, 0xD8], jpeg[..2]));
        Assert.NotEqual(first, second);
        // After ParkLiveViewAsync the server must report live view as off, and the ISO and
        // autofocus choices from the settings must have reached it.
        Assert.False(DigiCamControlStub.LiveViewShown);
        Assert.Equal(800, DigiCamControlStub.Iso);
        Assert.True(DigiCamControlStub.LastCaptureFocused);
    }

    [Fact]
    public async Task DigiCamControlUnreachableFailsWithItsOwnMessage()
    {
        var url = "http://127.0.0.1:" + ClosedPort();
        using var camera = new DigiCamControlCamera(new BoothCameraSettings { DigiCamControlBaseUrl = url });

        // No InitializeAsync call comes first, so the failure comes from the capture's own
        // request.
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => camera.CapturePhotoAsync());

        Assert.StartsWith("digiCamControl nie odpowiada pod adresem " + url, ex.Message);
    }

    /// <summary>A loopback port that was free a moment ago, so nothing listens on it.</summary>
    internal static int ClosedPort()
    {
        // Port 0 lets the system pick a free port, and stopping the listener releases it again.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
