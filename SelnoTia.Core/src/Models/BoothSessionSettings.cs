using System;

namespace SelnoTia.Core.Models;

/// <summary>Ile zdjęć składa się na jedną sesję.</summary>
public sealed class BoothSessionSettings
{
    /// <summary>
    /// One to six shots per session; out-of-range values are pulled to the nearest limit.
    /// </summary>
    public void Clamp()
    {
        SessionShotCount = Math.Clamp(SessionShotCount, 1, 6);
    }

    /// <summary>Domyślnie 3 zdjęcia — klasyczny fotopasek.</summary>
    public int SessionShotCount { get; set; } = 3;

    public bool ClassicModeEnabled { get; set; } = true;

    public bool AiModeEnabled { get; set; } = true;
}
