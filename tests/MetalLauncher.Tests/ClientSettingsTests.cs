/*
 * Checks how LauncherCore prepares the client folder and probes the game server. ConfigureClient
 * rewrites Update.ini and gp2_lang.ini beside the executable. NewsLineFor decides which news lines
 * may take a supplied address. IsServerOnlineAsync connects to the configured GamePort.
 */
using System.Net;
using System.Net.Sockets;

namespace MetalLauncher.Tests;

public class ClientSettingsTests
{
    [Fact]
    public void ConfigureClient_rewrites_update_ini_and_writes_then_rewrites_gp2_lang_ini()
    {
        using var dir = new TempDir();
        var exe = dir.File(LauncherConfig.DefaultClientExeName, "exe");
        // The expected output shows what ConfigureClient does to this input. The indented key
        // loses its spaces. SvrName, Host0 and Port0 are rebuilt from the host and GamePort 4100,
        // and Code becomes ENG for en-US. The four portal links are replaced. Only news1 takes its
        // trimmed new address, while news2 keeps its old one.
        dir.File("Update.ini", string.Join("\n",
            "[Update]", "  SvrName = \"old 1\"", "Host0 = \"old\"", "Port0 = 1", "Code = XX",
            "register = x", "forget = x", "service = x", "poster = x",
            "news1=\"https://old.example/1\"", "news2=\"https://old.example/2\""));
        var core = new LauncherCore(new LauncherConfig { GamePort = 4100 });

        core.ConfigureClient(exe, "game.example", "en-US", new Dictionary<string, string> { ["news1"] = " https://news.example/a " });

        Assert.Equal(new[]
        {
            "[Update]", "SvrName = \"game.example 4100\"", "Host0 = \"game.example\"", "Port0 = 4100", "Code = ENG",
            "register = https://game-portal.example/", "forget = https://game-portal.example/",
            "service = https://game-portal.example/", "poster = https://game-portal.example/",
            "news1=\"https://news.example/a\"", "news2=\"https://old.example/2\"",
        }, File.ReadAllLines(Path.Combine(dir.Path, "Update.ini")));
        var langIni = Path.Combine(dir.Path, "gp2_lang.ini");
        // With no gp2_lang.ini present, ConfigureClient creates one holding only a [Chat] section,
        // and en-US is written as the short code en.
        Assert.Equal(new[] { "[Chat]", "target_lang=en" }, File.ReadAllLines(langIni));

        // On an existing file, other keys are kept and the target_lang line is replaced even when
        // indented and upper-case; zh-CN is written in full.
        File.WriteAllText(langIni, "[Chat]\ncolor=1\n TARGET_LANG=en\n");
        core.ConfigureClient(exe, "game.example", "zh-CN");
        Assert.Equal(new[] { "[Chat]", "color=1", "target_lang=zh-CN" }, File.ReadAllLines(langIni));
    }

    [Fact]
    public void NewsLineFor_refuses_what_is_no_plain_web_address()
    {
        static string? For(string key, string url) =>
            LauncherCore.NewsLineFor(key, new Dictionary<string, string> { ["news1"] = url, ["news02"] = url });

        // A line matches only if its key has an entry in the dictionary; the rebuilt line drops
        // the spaces and the old value. The other cases return null: a null dictionary, a non-news
        // key, a key with no entry, a non-http scheme, an address containing a space, quote or
        // tab, a very long address, and a blank one.
        Assert.Equal("news02=\"https://n.example/\"", For("news02 = \"\"", "https://n.example/"));
        Assert.Null(LauncherCore.NewsLineFor("news1=", null));
        Assert.Null(For("host0 = x", "https://n.example/"));
        Assert.Null(For("news3=", "https://n.example/"));
        Assert.Null(For("news1=", "ftp://n.example/"));
        Assert.Null(For("news1=", "https://n.example/a b"));
        Assert.Null(For("news1=", "https://n.example/\"x"));
        Assert.Null(For("news1=", "https://n.example/\tx"));
        Assert.Null(For("news1=", "https://n.example/" + new string('a', 300)));
        Assert.Null(For("news1=", "   "));
    }

    [Fact]
    public async Task IsServerOnlineAsync_sees_a_listener_on_the_game_port_only()
    {
        // Port 0 lets the system pick a free loopback port, which becomes GamePort. The check is
        // true while the listener runs and false once it stops, and a blank host gives false.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        var core = new LauncherCore(new LauncherConfig { GamePort = port });

        Assert.True(await core.IsServerOnlineAsync("127.0.0.1"));
        listener.Stop();
        Assert.False(await core.IsServerOnlineAsync("127.0.0.1"));
        Assert.False(await core.IsServerOnlineAsync(" "));
    }
}
