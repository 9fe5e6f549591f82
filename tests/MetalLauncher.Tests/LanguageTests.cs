/*
 * Checks the language catalogue in Languages and I18n, and how LauncherCore inspects and switches
 * the client's language files. Client creates a temp folder with a lang subfolder. It writes the
 * given files, each with its own name as content, plus a client executable. It returns the folder
 * with a core aimed at that executable, and the caller disposes the folder.
 */
namespace MetalLauncher.Tests;

public class LanguageTests
{
    private static (TempDir Dir, LauncherCore Core) Client(params string[] files)
    {
        var dir = new TempDir();
        Directory.CreateDirectory(Path.Combine(dir.Path, "lang"));
        foreach (var file in files) dir.File(file, file);
        var exe = dir.File(LauncherConfig.DefaultClientExeName, "exe");
        return (dir, new LauncherCore(new LauncherConfig { ClientExe = exe }));
    }

    [Fact]
    public void Get_answers_the_admin_option_and_T_fills_a_chinese_text()
    {
        // Get resolves "adm" to the Admin entry, which is also selectable, and resolves "korean"
        // to zh-CN. T formats its argument into the zh-CN text.
        Assert.Same(Languages.Admin, Languages.Get("adm"));
        Assert.Contains(Languages.Admin, Languages.Selectable);
        Assert.Equal("zh-CN", Languages.Get("korean").Id);
        Assert.Equal("中文语言已就绪", I18n.T("zh-CN", "language_ready", "中文"));
    }

    [Fact]
    public void InspectLanguage_tells_each_state_of_the_client()
    {
        // A config with no ClientExe is reported as not ready, with the client-missing message.
        var none = new LauncherCore(new LauncherConfig()).InspectLanguage("en-US");
        Assert.Equal(new LanguageReadiness(false, I18n.T("en-US", "language_client_missing")), none);

        // With mas_en.cvf in the client folder and the Chinese master under lang, zh-CN reads as
        // installed and en-US as ready to bootstrap. Deleting the Chinese master turns zh-CN to
        // not ready and names its relative path.
        var (dir, core) = Client("mas_en.cvf", Path.Combine("lang", Languages.ChineseMaster));
        using (dir)
        {
            Assert.Equal(new LanguageReadiness(true, I18n.T("zh-CN", "language_installed", "中文")),
                core.InspectLanguage("zh-CN"));
            Assert.Equal(new LanguageReadiness(true, I18n.T("en-US", "language_bootstrap", "English")),
                core.InspectLanguage("en-US"));
            File.Delete(Path.Combine(dir.Path, "lang", Languages.ChineseMaster));
            Assert.Equal(new LanguageReadiness(false, I18n.T("zh-CN", "language_missing", "lang\\mas.zh.cvf")),
                core.InspectLanguage("zh-CN"));

            // Before any copies exist, adm reports admin_will_prepare; two d_mas_noac_admN.exe
            // files make it ready with a count of 2.
            Assert.Equal(I18n.T("adm", "admin_will_prepare"), core.InspectLanguage("adm").Message);
            dir.File("d_mas_noac_adm1.exe", "copy");
            dir.File("d_mas_noac_adm2.exe", "copy");
            Assert.Equal(new LanguageReadiness(true, I18n.T("adm", "admin_ready", 2)), core.InspectLanguage("adm"));
        }
    }

    [Fact]
    public void EnsureLanguage_keeps_the_masters_and_swaps_the_played_file()
    {
        var (dir, core) = Client();
        using var _ = dir;
        dir.File("mas_en.cvf", "english");
        dir.File("mas.cvf", "chinese");
        var lang = Path.Combine(dir.Path, "lang");

        // Switching to zh-CN copies the top-level mas_en.cvf and mas.cvf into the lang masters,
        // writes zh-CN to active.txt and puts target_lang into gp2_lang.ini.
        Assert.Equal((true, null), core.EnsureLanguage(dir.Path, "zh-CN"));
        Assert.Equal("english", File.ReadAllText(Path.Combine(lang, Languages.EnglishMaster)));
        Assert.Equal("chinese", File.ReadAllText(Path.Combine(lang, Languages.ChineseMaster)));
        Assert.Equal("zh-CN", File.ReadAllText(Path.Combine(lang, "active.txt")));
        Assert.Contains("target_lang=zh-CN", File.ReadAllText(Path.Combine(dir.Path, "gp2_lang.ini")));

        // The played English file is altered first, and switching to en-US restores it from the
        // master instead of keeping the edit. The state file then records the language as JSON.
        File.WriteAllText(Path.Combine(dir.Path, "mas_en.cvf"), "other");
        Assert.Equal((true, null), core.EnsureLanguage(dir.Path, "en-US"));
        Assert.Equal("english", File.ReadAllText(Path.Combine(dir.Path, "mas_en.cvf")));
        Assert.Equal("en-US", File.ReadAllText(Path.Combine(lang, "active.txt")));
        Assert.Contains("\"Language\": \"en-US\"", File.ReadAllText(Path.Combine(lang, Languages.StateFile)));
    }

    [Fact]
    public void EnsureLanguage_reports_a_lost_english_master_after_another_language()
    {
        var (dir, core) = Client("mas_en.cvf", "mas.cvf");
        using var _ = dir;
        Assert.True(core.EnsureLanguage(dir.Path, "zh-CN").Ok);
        var master = Path.Combine(dir.Path, "lang", Languages.EnglishMaster);
        // After switching to zh-CN, losing the English master makes en-US fail with the master's
        // relative path, and the failure leaves the master absent.
        File.Delete(master);

        Assert.Equal((false, I18n.T("en-US", "english_master_missing", "lang\\mas_en.en.cvf")),
            core.EnsureLanguage(dir.Path, "en-US"));
        Assert.False(File.Exists(master));
    }
}
