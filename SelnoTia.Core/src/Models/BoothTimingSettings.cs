using System;
using System.Collections.Generic;
using System.Linq;

namespace SelnoTia.Core.Models;

/// <summary>
/// Odliczanie i sterowanie wyzwalaczem aparatu.
/// </summary>
public sealed class BoothTimingSettings
{
    public bool MirrorSelfieLikePreview { get; set; }

    public int PrefocusLeadMs { get; set; }

    /// <summary>
    /// CountdownSeconds and ShutterLagMs are declared lower in the class but clamped here with the
    /// rest.
    /// </summary>
    public void Clamp()
    {
        CountdownSeconds = Math.Clamp(CountdownSeconds, 1, 10);
        ShutterLagMs = Math.Clamp(ShutterLagMs, 0, 5000);
        PrefocusLeadMs = Math.Clamp(PrefocusLeadMs, 0, 10000);
    }

    /// <summary>Numery wyświetlane w odliczaniu — od najwyższego do <c>1</c>.</summary>
    public static IReadOnlyList<int> CountdownTicks(int seconds) =>
        Enumerable.Range(1, Math.Clamp(seconds, 1, 10)).Reverse().ToArray();

    /// <summary>Sekundy widziane przez gościa — od ostatniej cyfry do uśmiechu.</summary>
    public int CountdownSeconds { get; set; } = 3;

    /// <summary>Ile czasu mija od komendy spustu do chwili, gdy kamera faktycznie naświetli klatkę.</summary>
    public int ShutterLagMs { get; set; } = 700;
}
