/*
 * Runs BoothAccountClient against AccountSiteStub over real HTTP: sign-in by temporary password or
 * Google, the booth's binding to one account, the two-week demo gate in BoothMachineStamp, and
 * spends made while the site is down. Each password sign-in first requests a temporary password
 * and only then reads the stub's LastPassword, so the two calls must stay in that order. A login
 * snapshot reaches the settings the asserts read only through Apply.
 */
using SelnoTia.Core.Account;
using SelnoTia.Core.Models;
using SelnoTia.Stubs.Server;

namespace SelnoTia.Tests;

public class AccountTests
{
    /// <summary>
    /// OfficialSite is static, so each test's constructor points it at the shared stub host before
    /// any client call.
    /// </summary>
    public AccountTests() => BoothAccountSettings.OfficialSite = StubHost.BaseUrl;

    private static BoothAccountSettings NewBooth()
    {
        var account = new BoothAccountSettings();
        account.Clamp();
        return account;
    }

    /// <summary>
    /// LastPassword is read only after RequestTemporaryPasswordAsync, so it holds the password just
    /// sent for this e-mail.
    /// </summary>
    private static async Task<BoothAccountSettings> SignInAsync(string email)
    {
        var account = NewBooth();
        await BoothAccountClient.RequestTemporaryPasswordAsync(email);
        BoothAccountClient.Apply(account, await BoothAccountClient.LoginAsync(account, email, AccountSiteStub.LastPassword, default, true));
        return account;
    }

    [Fact]
    public async Task PasswordSignInBindsTheBoothAndRefusesWrongPasswordAndOtherAccounts()
    {
        var account = NewBooth();
        Assert.Contains("ala@example.com", await BoothAccountClient.RequestTemporaryPasswordAsync("ala@example.com"));
        var snapshot = await BoothAccountClient.LoginAsync(account, "ala@example.com", AccountSiteStub.LastPassword, default, true);
        BoothAccountClient.Apply(account, snapshot);

        Assert.True(account.IsSignedIn);
        Assert.True(DeviceTokens.IsValid(account.DeviceToken));
        Assert.Equal("ala@example.com", account.Email);
        Assert.False(account.SubscriptionActive);

        var wrong = await Assert.ThrowsAsync<InvalidOperationException>(
            () => BoothAccountClient.LoginAsync(account, "ala@example.com", "zle-haslo", default, true));
        Assert.Equal("Nieprawidłowy e-mail lub hasło.", wrong.Message);

        // Ola gets a valid password of her own, so the refusal that follows comes from the booth
        // already being bound to ala, not from a wrong password.
        await BoothAccountClient.RequestTemporaryPasswordAsync("ola@example.com");
        var bound = await Assert.ThrowsAsync<BoothAccountClient.BoothBoundException>(
            () => BoothAccountClient.LoginAsync(account, "ola@example.com", AccountSiteStub.LastPassword, default, true));
        Assert.Equal("ala@example.com", bound.BoundEmail);
        Assert.Contains("ala@example.com", bound.Message);
    }

    [Fact]
    public async Task GoogleSignInIsPendingUntilTheStartPageIsOpened()
    {
        var account = NewBooth();
        // The state ties the poll to the start page opened below; a plain HttpClient GET stands in
        // for the guest's browser, and only after it does the poll carry an account for Apply.
        var state = BoothAccountClient.NewGoogleState();
        Assert.True((await BoothAccountClient.PollGoogleAsync(state, default)).Pending);

        using (var browser = new HttpClient())
        {
            (await browser.GetAsync(BoothAccountClient.GoogleStartUrl(account, state))).EnsureSuccessStatusCode();
        }

        var poll = await BoothAccountClient.PollGoogleAsync(state, default);
        Assert.False(poll.Pending);
        BoothAccountClient.Apply(account, poll.Account!);
        Assert.True(account.IsSignedIn);
    }

    [Fact]
    public async Task DemoEndsAfterTwoWeeksUnlessTheSubscriptionIsPaid()
    {
        // The demo clock is the first-run stamp under the user's local application data; deleting
        // it makes the machine look fresh, and the finally block deletes it again so later runs
        // also start without it.
        var stamp = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SelnoTia", "first-run.txt");
        // A fresh machine: no stamp yet.
        if (File.Exists(stamp)) File.Delete(stamp);
        try
        {
            var account = await SignInAsync("demo@example.com");
            Assert.True(BoothMachineStamp.AllowsSession(account));

            // A stamp 15 days old is past the two-week demo, so even with 50 tokens the next check
            // refuses a session.
            File.WriteAllText(stamp, DateTime.UtcNow.AddDays(-15).ToString("O"));
            BoothMachineStamp.Touch();
            account.Tokens = 50;
            Assert.False(BoothMachineStamp.AllowsSession(account));

            // Marking the account paid for 30 days reaches the booth only after RefreshStatusAsync
            // fetches the status and Apply stores it.
            AccountSiteStub.MarkPaid("demo@example.com", DateTime.UtcNow.AddDays(30));
            BoothAccountClient.Apply(account, await BoothAccountClient.RefreshStatusAsync(account));
            Assert.True(account.IsSignedIn);
            Assert.True(BoothMachineStamp.AllowsSession(account));
        }
        finally
        {
            File.Delete(stamp);
        }
    }

    [Fact]
    public async Task SpendsWhileTheSiteIsDownAreKeptAndSentLater()
    {
        var account = await SignInAsync("spend@example.com");
        var start = account.Tokens;
        AccountSiteStub.AddPromo("START5", 5);
        Assert.Contains("5", await BoothAccountClient.RedeemPromoAsync(account, "START5"));
        Assert.Equal(start + 5, account.Tokens);

        // While the site is down, SpendAsync does not throw; each spend is held back, giving two
        // pending spends.
        AccountSiteStub.Down = true;
        try
        {
            await BoothAccountClient.SpendAsync(account);
            await BoothAccountClient.SpendAsync(account);
            Assert.Equal(2, account.PendingSpends);
        }
        finally
        {
            AccountSiteStub.Down = false;
        }

        // Worked: start + 5 from the promo, minus the 2 spends sent by the flush, leaves start + 3
        // and no pending spends.
        await BoothAccountClient.FlushPendingSpendsAsync(account);
        Assert.Equal(0, account.PendingSpends);
        Assert.Equal(start + 3, account.Tokens);
    }
}
