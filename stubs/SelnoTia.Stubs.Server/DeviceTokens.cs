using System.Collections.Concurrent;

namespace SelnoTia.Stubs.Server;

/// <summary>
/// Device tokens issued by the account-site stand-in; the AI proxy and share worker stand-ins
/// accept only these.
/// </summary>
public static class DeviceTokens
{
    private static readonly ConcurrentDictionary<string, string> EmailByToken = new();

    public static string Issue(string email)
    {
        var token = "dev_" + Guid.NewGuid().ToString("N");
        EmailByToken[token] = email;
        return token;
    }

    public static bool IsValid(string? token) => token is not null && EmailByToken.ContainsKey(token);

    /// <summary>The e-mail behind the request's "Authorization: Bearer" token, or null.</summary>
    public static string? EmailOf(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        var token = header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..].Trim() : null;
        return token is not null && EmailByToken.TryGetValue(token, out var email) ? email : null;
    }
}
