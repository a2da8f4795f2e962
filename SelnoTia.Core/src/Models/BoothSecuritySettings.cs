using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace SelnoTia.Core.Models;

/// <summary>
/// Ochrona PIN-em — nie trzyma jawnego PIN-u (tylko hash SHA256 jako hex lowercase, 64 znaki).
/// </summary>
public sealed class BoothSecuritySettings
{
    public bool IsEnabled { get; set; }

    public string PinHash { get; set; } = "";

    public bool HasPin => !string.IsNullOrEmpty(PinHash);

    /// <summary>
    /// Lowercase hex of SHA-256 over the UTF-8 bytes gives the 64-character form stored in PinHash.
    /// </summary>
    public static string HashPin(string pin) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(pin))).ToLowerInvariant();

    /// <summary>
    /// Rejects anything but exactly four digits before hashing, so a longer input never matches
    /// even if its hash were stored.
    /// </summary>
    public bool Matches(string pin)
    {
        // char.IsDigit also accepts non-ASCII Unicode digits.
        if (pin.Length != 4 || !pin.All(char.IsDigit))
        {
            return false;
        }

        return HashPin(pin) == PinHash;
    }
}
