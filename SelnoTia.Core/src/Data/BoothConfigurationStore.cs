/*
 * Keeps one BoothConfiguration in memory and stores it as indented, camel-case JSON in a per-user
 * local application data folder. The constructor loads the file, falling back to defaults when it
 * is missing, unreadable or deserializes to null. It then normalizes the result and writes it back
 * only when normalization changed the account's booth id. Update applies the caller's change,
 * normalizes, saves and then raises ConfigurationChanged; Reload reads the file again and raises
 * the event without saving.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using SelnoTia.Core.Models;

namespace SelnoTia.Core.Data;

public sealed class BoothConfigurationStore
{
    /// <summary>
    /// Enums are written as camel-case strings but can also be read from integers, because the
    /// second converter argument allows integer values. Null properties are left out when writing.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, true) },
    };

    public BoothConfiguration Configuration { get; private set; }

    public event Action? ConfigurationChanged;

    public BoothConfigurationStore()
    {
        Configuration = LoadOrDefault();
        var beforeNormalize = Configuration.Account?.BoothId;
        Configuration.Normalize();
        var afterNormalize = Configuration.Account.BoothId;
        // The comparison ignores case, so an id that normalization only re-cased does not cause a
        // save. A change from null to any value does cause one.
        if (!string.Equals(beforeNormalize, afterNormalize, StringComparison.OrdinalIgnoreCase))
        {
            Save();
        }
    }

    public static string ConfigFilePath()
    {
        var root = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SelnoTia");
        // CreateDirectory does nothing when the folder already exists, so every caller gets a path
        // whose parent folder exists.
        Directory.CreateDirectory(root);
        return Path.Combine(root, "config.json");
    }

    public void Update(Action<BoothConfiguration> mutate)
    {
        mutate(Configuration);
        // Normalizing before Save means values set through Update reach the file already
        // normalized, and listeners are only notified after the write.
        Configuration.Normalize();
        Save();
        ConfigurationChanged?.Invoke();
    }

    public void Save()
    {
        var json = JsonSerializer.Serialize(Configuration, JsonOptions);
        File.WriteAllText(ConfigFilePath(), json);
    }

    public BoothConfiguration Reload()
    {
        Configuration = LoadOrDefault();
        Configuration.Normalize();
        // Reload does not save, so any corrections made by normalization stay in memory until the
        // next Save or Update.
        ConfigurationChanged?.Invoke();
        return Configuration;
    }

    /// <summary>
    /// Makes a deep copy by round-tripping through JSON with the same options. Because nulls are
    /// skipped on write, a null property in the source comes back with its initializer default
    /// rather than null.
    /// </summary>
    public static BoothConfiguration Clone(BoothConfiguration source)
    {
        var json = JsonSerializer.Serialize(source, JsonOptions);
        return JsonSerializer.Deserialize<BoothConfiguration>(json, JsonOptions)
               ?? BoothConfiguration.CreateDefault();
    }

    private static BoothConfiguration LoadOrDefault()
    {
        try
        {
            var path = ConfigFilePath();
            if (!File.Exists(path))
            {
                return BoothConfiguration.CreateDefault();
            }

            var json = File.ReadAllText(path);
            return JsonSerializer.Deserialize<BoothConfiguration>(json, JsonOptions)
                   ?? BoothConfiguration.CreateDefault();
        }
        catch
        {
            // Any exception, including malformed JSON, silently yields defaults; the next Save
            // then overwrites the whole file.
            return BoothConfiguration.CreateDefault();
        }
    }
}
