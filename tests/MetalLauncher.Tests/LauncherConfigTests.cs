/*
 * Checks LauncherConfig.Load: a stored file with outdated values is migrated on load, and a
 * missing or unparsable file falls back to the Production values.
 */
namespace MetalLauncher.Tests;

public class LauncherConfigTests
{
    [Fact]
    public void Load_migrates_a_stored_file_with_retired_host_update_address_and_language_name()
    {
        using var dir = new TempDir();
        var path = dir.File("launcher.config.json", """
            {"Host": "localhost", "UpdateUrl": "https://play.legacy-wiki.example/stable/manifest.json", "Language": "korean"}
            """);

        // The stored localhost becomes GameHost, the legacy update host is replaced while its path
        // stays, and korean becomes zh-CN.
        var config = LauncherConfig.Load(path);

        Assert.Equal("https://play.portal-host.example/stable/manifest.json", config.UpdateUrl);
        Assert.Equal(LauncherConfig.GameHost, config.Host);
        Assert.Equal("zh-CN", config.Language);
    }

    [Fact]
    public void Load_gives_production_for_a_missing_or_broken_file()
    {
        using var dir = new TempDir();
        var broken = dir.File("broken.json", "{ not json");

        // dir.File without text returns a path but creates nothing, so this loop covers both the
        // missing file and the broken one.
        foreach (var path in new[] { dir.File("missing.json"), broken })
        {
            var config = LauncherConfig.Load(path);
            Assert.Equal(LauncherConfig.Production().Host, config.Host);
            Assert.Equal(LauncherConfig.Production().UpdateUrl, config.UpdateUrl);
            Assert.Equal(Languages.DefaultId, config.Language);
        }
    }
}
