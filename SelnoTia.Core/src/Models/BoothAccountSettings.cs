/*
 * Keeps a booth's account state (booth id, device token, token balance, subscription, license
 * fields, queued spends) and builds every booth endpoint and purchase page address from the static
 * OfficialSite base. Clamp repairs loaded values, and BoothConfiguration.Normalize runs it before
 * copying the trimmed DeviceToken into the cloud share settings.
 */
namespace SelnoTia.Core.Models;

public sealed class BoothAccountSettings
{
    /// <summary>
    /// This is static and settable, so changing it redirects the URLs built by every instance at
    /// once.
    /// </summary>
    public static string OfficialSite { get; set; } = "https://booth-shop.example";

    public string BoothId { get; set; } = "";
    public string Email { get; set; } = "";
    public string DeviceToken { get; set; } = "";
    public int Tokens { get; set; }
    public bool SubscriptionActive { get; set; }
    public DateTime? SubscriptionEndsAt { get; set; }
    public DateTime? StatusCheckedAt { get; set; }
    public string PlanName { get; set; } = "";
    public string FalKey { get; set; } = "";
    public string License { get; set; } = "";
    public string LicenseSig { get; set; } = "";
    public int PendingSpends { get; set; }

    /// <summary>
    /// A whitespace-only token counts as signed out even before Clamp trims it.
    /// </summary>
    public bool IsSignedIn => !string.IsNullOrWhiteSpace(DeviceToken);

    public void Clamp()
    {
        // An unparsable or empty id is replaced by a fresh GUID. A valid one is rewritten in
        // lowercase hyphenated form, so "{0F8FAD5B-D9CB-469F-A165-70867728950E}" becomes
        // "0f8fad5b-d9cb-469f-a165-70867728950e" and the booth query parameter stays uniform.
        if (!Guid.TryParse(BoothId, out _))
        {
            BoothId = Guid.NewGuid().ToString("D");
        }
        else
        {
            BoothId = Guid.Parse(BoothId).ToString("D");
        }

        // Deserialized data can carry null despite the initializers, and null here becomes an
        // empty string.
        Email = Email?.Trim() ?? "";
        DeviceToken = DeviceToken?.Trim() ?? "";
        FalKey = FalKey?.Trim() ?? "";
        Tokens = Math.Max(0, Tokens);
        License = License?.Trim() ?? "";
        LicenseSig = LicenseSig?.Trim() ?? "";
        // The value is kept within 0–30, so 45 becomes 30 and -2 becomes 0.
        PendingSpends = Math.Clamp(PendingSpends, 0, 30);
        PlanName = PlanName?.Trim() ?? "";
    }

    public string LoginUrl() => $"{OfficialSite}/api/booth/login";
    public string PasswordUrl() => $"{OfficialSite}/api/booth/password";
    public string PasswordChangeUrl() => $"{OfficialSite}/api/booth/password-change";
    public string StatusUrl() => $"{OfficialSite}/api/booth/status";
    public string UpdateUrl() => $"{OfficialSite}/api/booth/update";
    public string SpendUrl() => $"{OfficialSite}/api/booth/spend";
    public string PromoUrl() => $"{OfficialSite}/api/booth/promo";
    /// <summary>
    /// Both values are escaped, and the booth id is a canonical GUID only after Clamp has run.
    /// GooglePollUrl is static and carries just the state.
    /// </summary>
    public string GoogleStartUrl(string state) => $"{OfficialSite}/api/booth/google/start?state={Uri.EscapeDataString(state)}&booth={Uri.EscapeDataString(BoothId)}";
    public static string GooglePollUrl(string state) => $"{OfficialSite}/api/booth/google/poll?state={Uri.EscapeDataString(state)}";
    /// <summary>Strona płatności żetonów: zakup jest przypisany do fotobudki.</summary>
    public string BuyTokensUrl() => $"{OfficialSite}/kup/tokeny?booth={Uri.EscapeDataString(BoothId)}";
    /// <summary>Strona płatności abonamentu: płatność i przypisanie do fotobudki.</summary>
    public string BuySubscriptionUrl() => $"{OfficialSite}/kup/subskrypcja?booth={Uri.EscapeDataString(BoothId)}";
}
