namespace SelnoTia.Core;

/// <summary>
/// Surowy dziennik sesji diagnostycznej: jeden wiersz JSON na wpis, dopisywany do stałego pliku.
/// </summary>
public static class DebugSessionLog
{
    /// <summary>
    /// dataJson is inserted raw and must already be valid JSON; the other arguments are not
    /// escaped, so quotes in them break the line.
    /// </summary>
    public static void Write(string hypothesisId, string location, string message, string dataJson)
    {
        try
        {
            var line = "{\"sessionId\":\"0cde86\",\"hypothesisId\":\"" + hypothesisId +
                       "\",\"location\":\"" + location +
                       "\",\"message\":\"" + message +
                       "\",\"data\":" + dataJson +
                       ",\"timestamp\":" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() +
                       ",\"runId\":\"pre-fix\"}\n";
            // Appends to a fixed path; any failure, such as a missing folder, is swallowed by the
            // catch below.
            File.AppendAllText("/Users/test/Documents/SelnoTia/.cursor/debug-0cde86.log", line);
        }
        catch
        {
            // Logowanie nie może wysypać aplikacji.
        }
    }
}
