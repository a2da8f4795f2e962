/*
 * Camera options for the booth; Clamp snaps the stored ISO value onto a fixed ladder of steps.
 */
using System;

namespace SelnoTia.Core.Models;

public sealed class BoothCameraSettings
{
    public CameraBackendKind Backend { get; set; } = CameraBackendKind.CanonSdk;

    public string DigiCamControlBaseUrl { get; set; } = "http://127.0.0.1:5513";

    public bool MirrorPreview { get; set; } = true;

    public bool ExternalFlash { get; set; } = true;

    public bool CaptureWithoutAutofocus { get; set; } = true;

    public int WebcamDeviceIndex { get; set; }

    /// <summary>Czułość ustawiana z boku. Wartości <c>0</c> i mniejsze dają 1600.</summary>
    public int Iso { get; set; } = 1600;

    public void Clamp()
    {
        Iso = SnapIso(Iso);
    }

    /// <summary>Suwak budki — wartość przyciągana do najbliższego stopnia z drabinki ISO.</summary>
    public static int SnapIso(int iso)
    {
        ReadOnlySpan<int> ladder = [100, 200, 400, 800, 1600, 3200, 6400];
        if (iso <= 0)
        {
            return 1600;
        }

        var best = ladder[0];
        var bestDistance = Math.Abs(best - iso);
        // Strict less-than keeps the lower step on a tie. For example, 300 is 100 away from both
        // 200 and 400 and snaps to 200, while 5000 snaps to 6400 (1400 away versus 1800). Any
        // value above 6400 snaps to 6400.
        foreach (var value in ladder)
        {
            var distance = Math.Abs(value - iso);
            if (distance < bestDistance)
            {
                best = value;
                bestDistance = distance;
            }
        }

        return best;
    }
}
