/*
 * Checks that AppConfig keeps settings on disk and recovers from a damaged file, giving each test
 * its own empty settings folder. The constructor points XDG_CONFIG_HOME at a fresh temporary
 * directory. Dispose restores the old value and deletes that directory, so the tests never touch
 * real settings. xUnit creates a new instance for each test.
 */
namespace AiRunner.Tests;

/// <summary>Points the settings folder at a temporary directory (ApplicationData follows XDG_CONFIG_HOME here).</summary>
public class AppConfigTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory().FullName;
    /// <summary>
    /// Read before the constructor overwrites it. It may be null, in which case Dispose removes the
    /// variable again.
    /// </summary>
    private readonly string? _oldHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

    public AppConfigTests() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _dir);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _oldHome);
        Directory.Delete(_dir, true);
    }

    [Fact]
    public void Settings_are_kept_across_a_restart()
    {
        var config = AppConfig.Load();
        config.Theme = "light";
        config.SelectedProvider = "custom";
        var ps = config.GetSettings("custom");
        ps.ApiKey = "c-key";
        ps.BaseUrl = "http://localhost:1234/v1";
        config.Save();

        // A second Load reads the saved file back as a restart would.
        var again = AppConfig.Load();
        Assert.Equal(("light", "custom"), (again.Theme, again.SelectedProvider));
        Assert.Equal(("c-key", "http://localhost:1234/v1"), (again.Providers["custom"].ApiKey, again.Providers["custom"].BaseUrl));
    }

    [Fact]
    public void A_malformed_file_loads_as_defaults()
    {
        Directory.CreateDirectory(AppConfig.ConfigDir);
        // Truncated JSON: Load must absorb the parse error and return the defaults with no
        // providers.
        File.WriteAllText(AppConfig.ConfigPath, "{ \"Theme\": ");

        var config = AppConfig.Load();
        Assert.Equal(("dark", "gemini"), (config.Theme, config.SelectedProvider));
        Assert.Empty(config.Providers);
    }
}
