using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AiRunner;

/// <summary>Persisted settings (%APPDATA%\AiRunner\config.json): theme, language,
/// selected provider, and the user's own API key per provider — stored locally,
/// never bundled with the app.</summary>
public class AppConfig
{
    /// <summary>
    /// Values other than "dark" or "light" are not normalized here; MainWindow draws any value but
    /// "light" as dark.
    /// </summary>
    public string Theme { get; set; } = "dark";                 // dark | light
    public string Lang { get; set; } = "tr";                     // tr | en
    public string SelectedProvider { get; set; } = "gemini";
    public Dictionary<string, ProviderSettings> Providers { get; set; } = new();

    [JsonIgnore]
    public static string ConfigDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AiRunner");
    [JsonIgnore]
    public static string ConfigPath => Path.Combine(ConfigDir, "config.json");

    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// Creates and stores an empty entry on first access, so later edits through the returned
    /// object land in Providers and are written by Save.
    /// </summary>
    public ProviderSettings GetSettings(string providerId)
    {
        if (!Providers.TryGetValue(providerId, out var s))
        {
            s = new ProviderSettings();
            Providers[providerId] = s;
        }
        return s;
    }

    public static AppConfig Load()
    {
        try
        {
            // A missing, unreadable or malformed file, or JSON null, falls back to defaults;
            // errors are swallowed so startup never fails on config.
            if (File.Exists(ConfigPath))
            {
                var cfg = JsonSerializer.Deserialize<AppConfig>(File.ReadAllText(ConfigPath), JsonOpts);
                if (cfg != null) return cfg;
            }
        }
        catch { }
        return new AppConfig();
    }

    public void Save()
    {
        try
        {
            // Creates the folder on first save; any IO failure is ignored and the in-memory
            // settings stay as they are.
            Directory.CreateDirectory(ConfigDir);
            var txt = JsonSerializer.Serialize(this, JsonOpts);
            File.WriteAllText(ConfigPath, txt);
        }
        catch { }
    }
}

public class ProviderSettings
{
    public string ApiKey { get; set; } = "";
    public string Model { get; set; } = "";
    public string BaseUrl { get; set; } = "";   // only used by the "custom" provider
}
