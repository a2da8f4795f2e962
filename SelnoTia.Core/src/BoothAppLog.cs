namespace SelnoTia.Core;

/// <summary>
/// Cichy szczegółowy dziennik do znajdowania powtarzających się wyjątków.
/// Nie blokuje pracy aplikacji, log nie jest widoczny w interfejsie.
/// </summary>
public static class BoothAppLog
{
    /// <summary>
    /// Serializes the size check, delete and append across threads so two writers cannot race on
    /// rotation or interleave lines.
    /// </summary>
    private static readonly object Gate = new();

    public static void Write(string where, Exception ex)
        => Write(where, ex.GetType().Name + ": " + ex.Message);

    public static void Write(string where, string message)
    {
        try
        {
            var folder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SelnoTia");
            Directory.CreateDirectory(folder);
            var file = Path.Combine(folder, "booth.log");

            // Past 2,097,152 bytes (2 MiB) the whole file is deleted, not trimmed, so older
            // entries are lost at that point and the log starts empty.
            lock (Gate)
            {
                // ~2 MB, żeby nie rósł bez końca.
                if (File.Exists(file) && new FileInfo(file).Length > 2_097_152)
                {
                    File.Delete(file);
                }

                File.AppendAllText(file,
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{where}] {message}{Environment.NewLine}");
            }
        }
        catch
        {
            // Logowanie nie może wysypać aplikacji.
        }
    }
}
