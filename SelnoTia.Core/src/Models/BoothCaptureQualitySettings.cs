/*
 * Three photobooth sliders that each default to the midpoint 50; Clamp pulls any stored value
 * outside 0..100 to the nearest end.
 */
using System;

namespace SelnoTia.Core.Models;

/// <summary>
/// Suwaki fotobudki — jaśniej/ciemniej i ostrość.
/// </summary>
public sealed class BoothCaptureQualitySettings
{
    public int Dark { get; set; } = 50;
    public int Bright { get; set; } = 50;
    public int Sharpness { get; set; } = 50;

    public void Clamp()
    {
        Dark = Math.Clamp(Dark, 0, 100);
        Bright = Math.Clamp(Bright, 0, 100);
        Sharpness = Math.Clamp(Sharpness, 0, 100);
    }
}
