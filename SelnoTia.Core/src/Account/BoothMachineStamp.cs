using System.Globalization;
using SelnoTia.Core.Models;

namespace SelnoTia.Core.Account;

/// <summary>Dwutygodniowe demo liczone od pierwszego uruchomienia na tym komputerze.</summary>
public static class BoothMachineStamp
{
    private static readonly TimeSpan DemoLength = TimeSpan.FromDays(14);

    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "SelnoTia", "first-run.txt");

    /// <summary>Writes the first run once; later runs never move it.</summary>
    public static void Touch()
    {
        if (File.Exists(FilePath))
        {
            return;
        }

        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// A paid subscription, or the demo's two weeks; tokens alone never extend the demo.
    /// </summary>
    public static bool AllowsSession(BoothAccountSettings account)
    {
        var now = DateTime.UtcNow;
        if (account.SubscriptionActive && (account.SubscriptionEndsAt is null || account.SubscriptionEndsAt > now))
        {
            return true;
        }

        try
        {
            Touch();
            // Read after Touch, so a stamp written just now is not dated after now.
            now = DateTime.UtcNow;
            // An unreadable stamp, or one dated after now, ends the demo instead of extending it.
            return DateTime.TryParse(File.ReadAllText(FilePath), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var firstRun)
                   && firstRun <= now && now - firstRun < DemoLength;
        }
        catch
        {
            return false;
        }
    }
}
