using System;

namespace SelnoTia.Core.Account;

/// <summary>The account state gathered from the site.</summary>
public sealed record BoothAccountSnapshot
{
    /// <summary>Device key.</summary>
    public string DeviceToken { get; init; } = "";
    /// <summary>
    /// Init-only, so a changed balance needs a new snapshot, for example through a with expression.
    /// </summary>
    public int Tokens { get; init; }
    public bool SubscriptionActive { get; init; }
    public string PlanName { get; init; } = "";
    /// <summary>
    /// Null when no end date was set.
    /// </summary>
    public DateTime? SubscriptionEndsAt { get; init; }
    public string Email { get; init; } = "";
    /// <summary>fal.ai key.</summary>
    public string FalKey { get; init; } = "";
    /// <summary>Subscription licence.</summary>
    public string License { get; init; } = "";
    /// <summary>
    /// Signature kept beside License; both default to empty rather than null.
    /// </summary>
    public string LicenseSig { get; init; } = "";
    /// <summary>Welcome stock of tokens.</summary>
    public int WelcomeTokens { get; init; }
}
