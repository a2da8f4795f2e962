/*
 * Talks to the account website over JSON HTTP for temporary passwords, login, Google sign-in
 * polling, status refresh, token spending and promo codes. Every call goes through SendAsync,
 * which serializes the body, adds a Bearer header when a device token is passed and turns failures
 * into exceptions. The settings object is the shared state: the calls read BoothId and DeviceToken
 * from it, Apply copies a login or status snapshot into it, and the spend and promo calls update
 * Tokens. Spends are counted in PendingSpends before they are sent, so a failed send keeps them
 * for a later FlushPendingSpendsAsync.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using SelnoTia.Core.Models;

namespace SelnoTia.Core.Account;

/// <summary>Logowanie fotobudki, stan konta i tokeny na stronie konta.</summary>
public static class BoothAccountClient
{
    /// <summary>
    /// One client serves every call. When the 30-second timeout runs out, the call throws
    /// TaskCanceledException while the caller's token is still not cancelled.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>
    /// Web defaults write camelCase names and read properties without regard to case, so the
    /// records here match the site's JSON.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>The booth is bound to another account; the message is the site's, for the guest.</summary>
    public sealed class BoothBoundException(string message, string boundEmail) : Exception(message)
    {
        public string BoundEmail { get; } = boundEmail;
    }

    public sealed record GooglePoll(bool Pending, BoothAccountSnapshot? Account);

    /// <summary>
    /// One shape for the site's simple replies. Refusals fill Error and BoundEmail, successful
    /// calls fill Message and Tokens, and a field the site leaves out reads as null or 0.
    /// </summary>
    private sealed record SiteReply(string? Error, string? BoundEmail, string? Message, int Tokens);

    public static async Task<string> RequestTemporaryPasswordAsync(string email, CancellationToken ct = default)
    {
        // A new settings object is built only to get the URL. The empty token means no
        // Authorization header is sent.
        var reply = await SendAsync<SiteReply>(HttpMethod.Post, new BoothAccountSettings().PasswordUrl(), new { email }, "", ct)
            .ConfigureAwait(false);
        return reply.Message ?? "";
    }

    /// <summary>bindBooth asks the site to bind this booth to the account when it is free.</summary>
    public static Task<BoothAccountSnapshot> LoginAsync(
        BoothAccountSettings account, string email, string password, CancellationToken ct, bool bindBooth) =>
        SendAsync<BoothAccountSnapshot>(HttpMethod.Post, account.LoginUrl(),
            new { email, password, boothId = account.BoothId, bindBooth }, "", ct);

    /// <summary>
    /// Copies every field of the snapshot, the device token included, and stamps the check time in
    /// UTC. BoothId and PendingSpends are left as they are.
    /// </summary>
    public static void Apply(BoothAccountSettings account, BoothAccountSnapshot snapshot)
    {
        account.DeviceToken = snapshot.DeviceToken;
        account.Tokens = snapshot.Tokens;
        account.SubscriptionActive = snapshot.SubscriptionActive;
        account.SubscriptionEndsAt = snapshot.SubscriptionEndsAt;
        account.PlanName = snapshot.PlanName;
        account.Email = snapshot.Email;
        account.FalKey = snapshot.FalKey;
        account.License = snapshot.License;
        account.LicenseSig = snapshot.LicenseSig;
        account.StatusCheckedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// 32 hex digits with no dashes. The same value is passed to GoogleStartUrl and later to
    /// PollGoogleAsync.
    /// </summary>
    public static string NewGoogleState() => Guid.NewGuid().ToString("N");

    public static string GoogleStartUrl(BoothAccountSettings account, string state) => account.GoogleStartUrl(state);

    /// <summary>
    /// A GET with no body and no token. Pending stays true until the reply carries the account
    /// snapshot.
    /// </summary>
    public static Task<GooglePoll> PollGoogleAsync(string state, CancellationToken ct) =>
        SendAsync<GooglePoll>(HttpMethod.Get, BoothAccountSettings.GooglePollUrl(state), null, "", ct);

    public static async Task<BoothAccountSnapshot> RefreshStatusAsync(BoothAccountSettings account, CancellationToken ct = default)
    {
        // The status call is authorized with the booth's current device token.
        var snapshot = await SendAsync<BoothAccountSnapshot>(HttpMethod.Post, account.StatusUrl(),
            new { boothId = account.BoothId }, account.DeviceToken, ct).ConfigureAwait(false);
        // Status carries no new device token; the booth stays signed in with the one it has.
        return snapshot with { DeviceToken = account.DeviceToken };
    }

    /// <summary>The photo is made already, so its spend is counted first and kept until the site takes it.</summary>
    public static Task SpendAsync(BoothAccountSettings account, CancellationToken ct = default)
    {
        // Counting comes before sending, so a failed send loses nothing. For example,
        // PendingSpends goes from 0 to 1 and the flush then sends count 1.
        account.PendingSpends++;
        return FlushPendingSpendsAsync(account, ct);
    }

    public static async Task FlushPendingSpendsAsync(BoothAccountSettings account, CancellationToken ct = default)
    {
        // The count is read once. For example, if 2 are sent and a third spend arrives in flight,
        // a success subtracts 2 and leaves 1 pending.
        var count = account.PendingSpends;
        if (count <= 0)
        {
            return;
        }

        // Caller cancellation and refusals, which throw InvalidOperationException or
        // BoothBoundException, still propagate, and the count stays pending.
        try
        {
            var reply = await SendAsync<SiteReply>(HttpMethod.Post, account.SpendUrl(), new { count }, account.DeviceToken, ct)
                .ConfigureAwait(false);
            // The balance the site returns replaces the local one.
            account.Tokens = reply.Tokens;
            // Spends counted while this one was on the way stay pending.
            account.PendingSpends -= count;
        }
        catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException && !ct.IsCancellationRequested)
        {
            // Site unreachable or failing: the spends wait for the next flush.
        }
    }

    public static async Task<string> RedeemPromoAsync(BoothAccountSettings account, string code, CancellationToken ct = default)
    {
        var reply = await SendAsync<SiteReply>(HttpMethod.Post, account.PromoUrl(), new { code }, account.DeviceToken, ct)
            .ConfigureAwait(false);
        // The site's new balance replaces the local one, and its message goes back to the caller.
        account.Tokens = reply.Tokens;
        return reply.Message ?? "";
    }

    /// <summary>
    /// No connection and a failing site (5xx) both throw HttpRequestException; a refusal throws
    /// the site's own message.
    /// </summary>
    private static async Task<T> SendAsync<T>(HttpMethod method, string url, object? body, string token, CancellationToken ct)
    {
        // The request is disposed after the call. A null body sends no content.
        using var request = new HttpRequestMessage(method, url);
        if (body is not null)
        {
            request.Content = JsonContent.Create(body, options: Json);
        }

        // An empty token means the call is made without a Bearer header.
        if (token.Length > 0)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }

        HttpResponseMessage response;
        try
        {
            response = await Http.SendAsync(request, ct).ConfigureAwait(false);
        }
        catch (HttpRequestException ex)
        {
            // Only connection failures are rewrapped here, with the original as the inner
            // exception. A timeout still escapes as TaskCanceledException.
            throw new HttpRequestException("Brak połączenia ze stroną konta. Sprawdź internet.", ex);
        }

        using (response)
        {
            // The body is read before the status check so that a refusal's JSON can be parsed.
            var text = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            // A 5xx answer becomes HttpRequestException carrying the status code, which
            // FlushPendingSpendsAsync treats as a failure to retry later.
            if ((int)response.StatusCode >= 500)
            {
                throw new HttpRequestException("Strona konta nie odpowiada. Spróbuj za chwilę.", null, response.StatusCode);
            }

            if (!response.IsSuccessStatusCode)
            {
                SiteReply? refusal = null;
                // A body that is not JSON is ignored, and the message then falls back to the
                // numbered one, for example code 403.
                try { refusal = JsonSerializer.Deserialize<SiteReply>(text, Json); } catch (JsonException) { }
                var message = string.IsNullOrWhiteSpace(refusal?.Error)
                    ? $"Strona konta odmówiła (kod {(int)response.StatusCode})."
                    : refusal.Error;
                // A refusal that names a bound email becomes BoothBoundException, so the caller
                // can show which account owns the booth.
                if (!string.IsNullOrWhiteSpace(refusal?.BoundEmail))
                {
                    throw new BoothBoundException(message, refusal.BoundEmail);
                }

                throw new InvalidOperationException(message);
            }

            // A JSON null body would deserialize to null and is turned into an error instead.
            return JsonSerializer.Deserialize<T>(text, Json)
                   ?? throw new InvalidOperationException("Strona konta oddała pustą odpowiedź.");
        }
    }
}
