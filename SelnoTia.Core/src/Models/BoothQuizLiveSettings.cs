/*
 * Holds flags and a push base URL. Clamp only trims the URL and turns null into an empty string;
 * it leaves the flags untouched.
 */
using System;

namespace SelnoTia.Core.Models;

public sealed class BoothQuizLiveSettings
{
    public bool Enabled { get; set; }

    public void Clamp()
    {
        PushBaseUrl = (PushBaseUrl ?? "").Trim();
    }

    public string PushBaseUrl { get; set; } = "";

    public bool SharePrint { get; set; } = true;
    public bool SharePhotos { get; set; } = true;
    public bool ShareAi { get; set; } = true;
}
