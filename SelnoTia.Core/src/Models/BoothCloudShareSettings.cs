/*
 * Holds the QR photo-sharing mode, the worker base URL and its credentials, and describes one file
 * to share. Cloud sharing counts as configured only when the mode is Cloud, the trimmed URL parses
 * as absolute, and an upload secret or device token exists. The device token is never stored here
 * and is filled in from the account during BoothConfiguration.Normalize.
 */
using System.Text.Json.Serialization;

namespace SelnoTia.Core.Models;

public sealed class BoothCloudShareSettings
{
    public const string DefaultWorkerBaseUrl = "https://booth-share.example";

    public BoothQRShareMode Mode { get; set; }

    /// <summary>Baza trwałego linku do udostępniania zdjęć.</summary>
    public string WorkerBaseUrl { get; set; } = DefaultWorkerBaseUrl;

    public string UploadSecret { get; set; } = "";

    /// <summary>
    /// The token is excluded from JSON and stays empty until Normalize copies it in from Account.
    /// </summary>
    [JsonIgnore]
    public string DeviceToken { get; set; } = "";

    public bool HasCredentials => !string.IsNullOrWhiteSpace(DeviceToken) || !string.IsNullOrWhiteSpace(UploadSecret);

    /// <summary>
    /// This only restores a blank or null URL and does not trim a non-blank one.
    /// </summary>
    public void Normalize()
    {
        if (string.IsNullOrWhiteSpace(WorkerBaseUrl))
        {
            WorkerBaseUrl = DefaultWorkerBaseUrl;
        }
    }

    /// <summary>
    /// A relative value such as "share" fails the absolute-URI check, so cloud sharing stays
    /// unconfigured.
    /// </summary>
    public bool IsCloudConfigured =>
        Mode == BoothQRShareMode.Cloud &&
        !string.IsNullOrWhiteSpace(WorkerBaseUrl.Trim()) &&
        HasCredentials &&
        Uri.TryCreate(WorkerBaseUrl.Trim().TrimEnd('/'), UriKind.Absolute, out _);

    /// <summary>
    /// Trailing slashes are removed so callers can append paths, and the result is null when
    /// nothing is left.
    /// </summary>
    public string? NormalizedWorkerBaseUrl()
    {
        var t = WorkerBaseUrl.Trim().TrimEnd('/');
        return string.IsNullOrEmpty(t) ? null : t;
    }
}

/// <summary>
/// The type does not require either location, so LocalPath and ExternalUrl may both be null.
/// </summary>
public sealed class BoothShareFileSpec
{
    public required string Name { get; init; }
    public string? LocalPath { get; init; }
    public string? ExternalUrl { get; init; }
}
