/*
 * Runs LaunchAsync end to end on the client files copied from the Client folder of the test
 * output. Afterwards it reads back what the launcher wrote and checks AntivirusBlockedFolder. Each
 * launch is followed by StopClients in a finally block, so started processes are ended even when
 * the launch assertion fails.
 */
using System.ComponentModel;
using System.Diagnostics;

namespace MetalLauncher.Tests;

/// <summary>LaunchAsync through the client stand-in of stubs/Client, copied into a temporary folder.</summary>
public class LaunchTests
{
    private static (TempDir Dir, LauncherCore Core) Client()
    {
        var dir = new TempDir();
        foreach (var file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "Client")))
            File.Copy(file, Path.Combine(dir.Path, Path.GetFileName(file)));
        var exe = Path.Combine(dir.Path, LauncherConfig.DefaultClientExeName);
        // GamePort 3101 is the value the Port0 assertion expects back in Update.ini.
        return (dir, new LauncherCore(new LauncherConfig { ClientExe = exe, GamePort = 3101 }));
    }

    /// <summary>Ends the clients that the stand-in's log names.</summary>
    private static void StopClients(string dir)
    {
        // Only lines starting with pid= are read, and the text after that four-character prefix is
        // parsed as the process id. A process that has already exited makes GetProcessById throw
        // ArgumentException, which is ignored.
        foreach (var line in File.ReadAllLines(Path.Combine(dir, "gp2_diag.log")).Where(line => line.StartsWith("pid=")))
        {
            try { Process.GetProcessById(int.Parse(line[4..])).Kill(); } catch (ArgumentException) { }
        }
    }

    [Fact]
    public async Task LaunchAsync_starts_the_client_with_its_settings_written()
    {
        var (dir, core) = Client();
        using var _ = dir;
        try
        {
            // The host arrives with spaces around it, and the Host0 check below shows it is
            // trimmed before being written.
            Assert.Equal((true, null), await core.LaunchAsync(" 127.0.0.1 ", "en-US"));
        }
        finally { StopClients(dir.Path); }

        var updateIni = File.ReadAllText(Path.Combine(dir.Path, "Update.ini"));
        Assert.Contains("Host0 = \"127.0.0.1\"", updateIni);
        Assert.Contains("Port0 = 3101", updateIni);
        Assert.Contains("target_lang=en", File.ReadAllLines(Path.Combine(dir.Path, "gp2_lang.ini")));
        Assert.Equal(File.ReadAllText(Path.Combine(dir.Path, "lang", Languages.EnglishMaster)),
            File.ReadAllText(Path.Combine(dir.Path, "mas_en.cvf")));
        Assert.Null(core.AntivirusBlockedFolder);
    }

    [Fact]
    public async Task LaunchAsync_through_the_adm_choice_starts_a_copy()
    {
        var (dir, core) = Client();
        using var _ = dir;
        try
        {
            Assert.Equal((true, null), await core.LaunchAsync("127.0.0.1", "adm"));
        }
        finally { StopClients(dir.Path); }

        // The adm choice starts a copy named d_mas_noac_adm1.exe, which AdminClients then lists.
        // It also sets AntivirusBlockedFolder to the client folder, which the en-US launch leaves
        // null.
        Assert.Equal([Path.Combine(dir.Path, "d_mas_noac_adm1.exe")], core.AdminClients());
        Assert.Equal(dir.Path, core.AntivirusBlockedFolder);
    }

    [Fact]
    public async Task LaunchAsync_refuses_a_bad_host_and_a_missing_client()
    {
        var (dir, core) = Client();
        using var _ = dir;
        // A host containing a space is refused with host_required. A missing executable is
        // reported with its path. A config with no ClientExe asks for one through the change text.
        Assert.Equal((false, I18n.T("en-US", "host_required")), await core.LaunchAsync("game host", "en-US"));

        var missing = Path.Combine(dir.Path, "gone.exe");
        var noClient = new LauncherCore(new LauncherConfig { ClientExe = missing });
        Assert.Equal((false, I18n.T("zh-CN", "client_not_found", missing)), await noClient.LaunchAsync("127.0.0.1", "zh-CN"));
        Assert.Equal((false, I18n.T("en-US", "client_not_selected", I18n.T("en-US", "change"))),
            await new LauncherCore(new LauncherConfig()).LaunchAsync("127.0.0.1", "en-US"));
    }

    [Fact]
    public void DescribeLaunchFailure_points_at_the_antivirus_for_its_errors_only()
    {
        var exe = Path.Combine("client", "d_mas_noac.exe");
        // Error 225 yields launch_antivirus with the file name and folder, and 226 is also treated
        // as blocked. Error 5 falls back to launch_failed with the exception's message.
        Assert.Equal(I18n.T("en-US", "launch_antivirus", "d_mas_noac.exe", "client"),
            LauncherCore.DescribeLaunchFailure(new Win32Exception(225), exe, "client", "en-US"));
        Assert.True(Antivirus.Blocked(new Win32Exception(226)));
        Assert.Equal(I18n.T("en-US", "launch_failed", "denied"),
            LauncherCore.DescribeLaunchFailure(new Win32Exception(5, "denied"), exe, "client", "en-US"));
    }
}
