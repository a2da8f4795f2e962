// Stand-in for the booth's account site (BoothAccountSettings.OfficialSite): sign-in by e-mail and
// password or Google, temporary passwords, account status, token spends and promo codes.
// Every account is unpaid; only a test's own in-process MarkPaid call gives one a subscription.
// A new account gets 10 welcome tokens at its first sign-in. No e-mail is sent: each temporary
// password is written to the server's console, which stands in for the mailbox.
using System.Collections.Concurrent;
using System.Security.Cryptography;

namespace SelnoTia.Stubs.Server;

public static class AccountSiteStub
{
    private sealed class SiteAccount
    {
        public string Password = "";
        public int Tokens;
        public DateTime? PaidUntil;
        public bool Welcomed;
    }

    /// <summary>The free tokens a new account gets once, at its first sign-in.</summary>
    public const int WelcomeTokens = 10;

    private sealed record LoginReq(string Email, string Password, string BoothId, bool BindBooth);
    private sealed record EmailReq(string Email);
    private sealed record BoothReq(string BoothId);
    private sealed record SpendReq(int Count);
    private sealed record PromoReq(string Code);

    private static readonly ConcurrentDictionary<string, SiteAccount> Accounts = new(StringComparer.OrdinalIgnoreCase);
    private static readonly ConcurrentDictionary<string, string> BoothOwners = new(StringComparer.OrdinalIgnoreCase);
    private static readonly ConcurrentDictionary<string, (string Email, string Booth)> GoogleDone = new();
    private static readonly ConcurrentDictionary<string, int> Promos = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The password the last temporary-password request set (stands in for the mailbox).</summary>
    public static string LastPassword { get; private set; } = "";

    /// <summary>While true the site answers 503, as when it cannot be reached.</summary>
    public static bool Down { get; set; }

    public static void MarkPaid(string email, DateTime until) => Accounts.GetOrAdd(email, _ => new()).PaidUntil = until;

    public static void AddPromo(string code, int tokens) => Promos[code] = tokens;

    public static void Map(WebApplication app)
    {
        var site = app.MapGroup("/api/booth").AddEndpointFilter(async (ctx, next) => Down ? Results.StatusCode(503) : await next(ctx));

        site.MapPost("/login", (LoginReq req) =>
            Accounts.TryGetValue(req.Email.Trim(), out var a) && a.Password.Length > 0 && a.Password == req.Password
                ? Claim(req.Email.Trim(), req.BoothId, req.BindBooth) ?? Results.Json(Snapshot(req.Email.Trim(), DeviceTokens.Issue(req.Email.Trim()), true))
                : Error(401, "Nieprawidłowy e-mail lub hasło."));

        site.MapPost("/password", (EmailReq req) =>
        {
            var email = req.Email.Trim();
            if (!email.Contains('@'))
            {
                return Error(400, "Podaj poprawny adres e-mail.");
            }

            LastPassword = Convert.ToHexString(RandomNumberGenerator.GetBytes(5)).ToLowerInvariant();
            Accounts.GetOrAdd(email, _ => new()).Password = LastPassword;
            Console.WriteLine($"Hasło tymczasowe dla {email}: {LastPassword}");
            return Results.Json(new { message = $"Hasło tymczasowe wysłaliśmy na {email}. Sprawdź skrzynkę." });
        });

        // The browser page: opening it signs in with Google (the e-mail is the Google account picked).
        site.MapGet("/google/start", (string state, string booth, string? email) =>
        {
            email = string.IsNullOrWhiteSpace(email) ? "google.user@example.com" : email.Trim();
            Accounts.GetOrAdd(email, _ => new());
            GoogleDone[state] = (email, booth);
            return Results.Text("Zalogowano. Wróć do fotobudki.");
        });

        // A state the site has not seen yet is still waiting for the browser.
        site.MapGet("/google/poll", (string state) =>
            GoogleDone.TryRemove(state, out var done)
                ? Claim(done.Email, done.Booth, true) ?? Results.Json(new { pending = false, account = Snapshot(done.Email, DeviceTokens.Issue(done.Email), true) })
                : Results.Json(new { pending = true }));

        site.MapPost("/status", (BoothReq req, HttpRequest http) =>
            WithAccount(http, (email, _) => Claim(email, req.BoothId, false) ?? Results.Json(Snapshot(email, ""))));

        // The photos are made already: the balance goes down to zero at most.
        site.MapPost("/spend", (SpendReq req, HttpRequest http) => WithAccount(http, (_, a) =>
        {
            if (req.Count < 1)
            {
                return Error(400, "Nieprawidłowa liczba tokenów.");
            }

            lock (a)
            {
                a.Tokens = Math.Max(0, a.Tokens - req.Count);
                return Results.Json(new { tokens = a.Tokens });
            }
        }));

        site.MapPost("/promo", (PromoReq req, HttpRequest http) => WithAccount(http, (_, a) =>
        {
            if (!Promos.TryRemove(req.Code.Trim(), out var added))
            {
                return Error(404, "Nieznany albo wykorzystany kod.");
            }

            lock (a)
            {
                a.Tokens += added;
                return Results.Json(new { message = $"Dodano {added} tokenów.", tokens = a.Tokens });
            }
        }));
    }

    /// <summary>The refusal when the booth belongs to another account; otherwise binds a free booth when asked.</summary>
    private static IResult? Claim(string email, string boothId, bool bind)
    {
        if (BoothOwners.TryGetValue(boothId, out var owner) && !owner.Equals(email, StringComparison.OrdinalIgnoreCase))
        {
            return Results.Json(new { error = $"Ta fotobudka jest przypisana do konta {owner}. Zaloguj się tym kontem.", boundEmail = owner }, statusCode: 409);
        }

        if (bind && boothId.Length > 0)
        {
            BoothOwners.TryAdd(boothId, email);
        }

        return null;
    }

    private static object Snapshot(string email, string token, bool signIn = false)
    {
        var a = Accounts[email];
        var paid = a.PaidUntil > DateTime.UtcNow;
        var welcome = 0;
        lock (a)
        {
            // Only the first sign-in reports the welcome tokens; they stay in the balance.
            if (signIn && !a.Welcomed)
            {
                a.Welcomed = true;
                a.Tokens += welcome = WelcomeTokens;
            }

            return new { deviceToken = token, email, tokens = a.Tokens, welcomeTokens = welcome, subscriptionActive = paid, subscriptionEndsAt = a.PaidUntil, planName = paid ? "Abonament" : "" };
        }
    }

    private static IResult WithAccount(HttpRequest http, Func<string, SiteAccount, IResult> answer) =>
        DeviceTokens.EmailOf(http) is { } email && Accounts.TryGetValue(email, out var a)
            ? answer(email, a)
            : Error(401, "Zaloguj się ponownie.");

    private static IResult Error(int status, string message) => Results.Json(new { error = message }, statusCode: status);
}
