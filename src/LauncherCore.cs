/*
 * Prepares a game client's language and connection files, then starts it against a chosen host and
 * judges whether it really started. LaunchAsync drives the flow: it checks the configured client
 * and host, resolves the host, and either picks a free administrator copy or refuses when the
 * client is already running. It then runs EnsureLanguage, which keeps master copies in a lang
 * subfolder and copies the chosen master over the client's own file, and ConfigureClient, which
 * rewrites Update.ini and gp2_lang.ini. The started process is then watched by
 * WaitForGameStartupAsync through a StartupLogProbe that reads only log text written after launch.
 * The lang folder also holds active.txt and a state file with the master's length and write time,
 * so later runs can skip content hashing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace MetalLauncher;

public sealed class LauncherCore
{
    public LauncherConfig Config { get; }

    public LauncherCore(LauncherConfig? config = null)
    {
        // Without a supplied config, settings come from LauncherConfig.Load.
        Config = config ?? LauncherConfig.Load();
    }

    public async Task<bool> IsServerOnlineAsync(string host)
    {
        if (string.IsNullOrWhiteSpace(host)) return false;
        try
        {
            // The client is disposed on every path, which also abandons a connect still pending
            // after the timeout.
            using var client = new TcpClient();
            var connect = client.ConnectAsync(host, Config.GamePort);
            // Waits at most 2000 ms. On a timeout the delay task completes first, so the result is
            // false even if the connect would succeed later.
            var completed = await Task.WhenAny(connect, Task.Delay(2000));
            return completed == connect && !connect.IsFaulted && client.Connected;
        }
        catch
        {
            // Exceptions thrown by the connect call itself, such as a bad host name, count as
            // offline.
            return false;
        }
    }

    public IReadOnlyList<string> AdminClients()
    {
        return AdminClientFactory.Existing(Config.ClientExe);
    }

    /// <summary>
    /// Reports readiness without changing any file, using the same paths EnsureLanguage relies on:
    /// an installed master, or an English or Chinese client original it can copy from.
    /// </summary>
    public LanguageReadiness InspectLanguage(string? languageValue)
    {
        if (string.IsNullOrWhiteSpace(Config.ClientExe) || !File.Exists(Config.ClientExe))
            return new LanguageReadiness(false, I18n.T(languageValue, "language_client_missing"));
        var clientDir = Path.GetDirectoryName(Config.ClientExe)!;
        var language = Languages.Get(languageValue);
        // The administrator option always counts as ready; existing copies are counted, or the
        // message says they will be prepared at launch.
        if (language.Id == Languages.AdminId)
        {
            var available = AdminClients();
            return available.Count > 0
                ? new LanguageReadiness(true, I18n.T(languageValue, "admin_ready", available.Count))
                : new LanguageReadiness(true, I18n.T(languageValue, "admin_will_prepare"));
        }
        if (File.Exists(Path.Combine(clientDir, Languages.SubDir, language.Master)))
            return new LanguageReadiness(true, I18n.T(languageValue, "language_installed", language.Display));
        // Only English and Chinese can be built from files the client ships with; any other
        // language needs its master already in lang.
        var adminOriginalName = language.Id switch
        {
            Languages.DefaultId => Languages.EnglishTarget,
            "zh-CN" => Languages.ChineseTarget,
            _ => ""
        };
        var adminOriginal = adminOriginalName.Length > 0 ? Path.Combine(clientDir, adminOriginalName) : "";
        if (adminOriginal.Length > 0 && File.Exists(adminOriginal))
            return new LanguageReadiness(true, I18n.T(languageValue, "language_bootstrap", language.Display));
        return new LanguageReadiness(false, I18n.T(languageValue, "language_missing", "lang\\" + language.Master));
    }

    public (bool Ok, string? Error) EnsureLanguage(string clientDir, string? languageValue, IProgress<string>? progress = null)
    {
        var language = Languages.Get(languageValue);
        var langDir = Path.Combine(clientDir, Languages.SubDir);
        var englishOrigin = Path.Combine(clientDir, Languages.EnglishTarget);
        var chineseOrigin = Path.Combine(clientDir, Languages.ChineseTarget);
        var englishMaster = Path.Combine(langDir, Languages.EnglishMaster);
        var chineseMaster = Path.Combine(langDir, Languages.ChineseMaster);
        try
        {
            Directory.CreateDirectory(langDir);
            progress?.Report(I18n.T(language.Id, "copy_originals"));

            var activeLanguageFile = Path.Combine(langDir, "active.txt");
            // A missing or empty active.txt is treated as English, the state before the launcher
            // ever switched languages.
            var previousId = File.Exists(activeLanguageFile) ? File.ReadAllText(activeLanguageFile).Trim() : "";
            var previousWasEnglish = previousId.Length == 0 || Languages.Get(previousId).Id == Languages.DefaultId;

            // The only English original needed by the launcher is the
            // fixed master. Do not compare the user's possibly modified
            // mas_en.cvf once a master exists.
            if (!File.Exists(englishMaster))
            {
                // When another language was active, the English target file may hold that
                // language, so it cannot be copied as the English master.
                if (!previousWasEnglish)
                    return (false, I18n.T(language.Id, "english_master_missing", "lang\\mas_en.en.cvf"));
                if (!File.Exists(englishOrigin))
                    return (false, I18n.T(language.Id, "original_missing", Languages.EnglishTarget));
                CopyFileAtomically(englishOrigin, englishMaster);
            }

            if (!File.Exists(chineseMaster))
            {
                // The state file exists only after a successful preparation, so a missing Chinese
                // master then is reported instead of being rebuilt from the client file.
                if (File.Exists(Path.Combine(langDir, Languages.StateFile)))
                    return (false, I18n.T(language.Id, "chinese_master_missing", "lang\\mas.zh.cvf"));
                if (!File.Exists(chineseOrigin))
                    return (false, I18n.T(language.Id, "original_missing", Languages.ChineseTarget));
                CopyFileAtomically(chineseOrigin, chineseMaster);
            }

            var selectedMaster = Path.Combine(langDir, language.Master);
            if (!File.Exists(selectedMaster))
                return (false, I18n.T(language.Id, "package_not_installed", language.Display, "lang\\" + language.Master));

            // The cheap length-and-time check runs first; the SHA-256 comparison runs only when
            // those differ. A changed Chinese client file is restored from its master.
            if (!HasSameFileMetadata(chineseMaster, chineseOrigin)
                && !HasSameFileContent(chineseMaster, chineseOrigin))
            {
                progress?.Report(I18n.T(language.Id, "copy_originals"));
                CopyFileAtomically(chineseMaster, chineseOrigin);
            }

            // Chinese uses its own target file, so only other languages copy their master over the
            // English target.
            if (language.Id != "zh-CN")
            {
                progress?.Report(I18n.T(language.Id, "copy_language", language.Display, 1, 1));
                var stateMatchesSelection = StateMatchesSelection(langDir, language, selectedMaster);
                var originalIsSelected = HasSameFileMetadata(selectedMaster, englishOrigin);
                // Copies when length or write time differ. When they match but the state file
                // describes another selection, the hash decides. Example: two masters with equal
                // length and time, switching from one to the other, gives a state mismatch, the
                // hashes differ, and the file is copied.
                if (!originalIsSelected ||
                    (!stateMatchesSelection && !HasSameFileContent(selectedMaster, englishOrigin)))
                {
                    CopyFileAtomically(selectedMaster, englishOrigin);
                }
            }

            // The state file and active.txt are written only after every copy succeeded, so an
            // earlier failure leaves the previous record in place.
            ConfigureLanguageFiles(clientDir, language);
            SaveLanguageState(langDir, language, selectedMaster);
            File.WriteAllText(activeLanguageFile, language.Id, new UTF8Encoding(false));
            progress?.Report(I18n.T(language.Id, "language_ready", language.Display));
            return (true, null);
        }
        catch (IOException ex)
        {
            // IOException here usually means a file is held open, so the message asks to close the
            // game.
            return (false, I18n.T(language.Id, "close_game_error", ex.Message));
        }
        catch (UnauthorizedAccessException ex)
        {
            return (false, I18n.T(language.Id, "permission_error", ex.Message));
        }
        catch (Exception ex)
        {
            return (false, I18n.T(language.Id, "prepare_error", ex.Message));
        }
    }

    public void ConfigureClient(
        string exe,
        string host,
        string? languageValue,
        IReadOnlyDictionary<string, string>? news = null)
    {
        var clientDir = Path.GetDirectoryName(exe)!;
        var language = Languages.Get(languageValue);
        var updateIni = Path.Combine(clientDir, "Update.ini");
        if (File.Exists(updateIni))
        {
            // Keys match by prefix on the trimmed, lowercased line, so any line beginning with
            // these letters is replaced as a whole, losing its original spacing. News lines are
            // checked last.
            RewriteIni(updateIni, line =>
            {
                var key = line.TrimStart().ToLowerInvariant();
                // Host and port go into one quoted value, separated by a space.
                if (key.StartsWith("svrname")) return $"SvrName = \"{host} {Config.GamePort}\"";
                if (key.StartsWith("host0")) return $"Host0 = \"{host}\"";
                if (key.StartsWith("port0")) return $"Port0 = {Config.GamePort}";
                if (key.StartsWith("code")) return $"Code = {language.CountryCode}";
                if (key.StartsWith("register")) return "register = https://game-portal.example/";
                if (key.StartsWith("forget")) return "forget = https://game-portal.example/";
                if (key.StartsWith("service")) return "service = https://game-portal.example/";
                if (key.StartsWith("poster")) return "poster = https://game-portal.example/";
                var newsLine = NewsLineFor(key, news);
                if (newsLine is not null) return newsLine;
                return line;
            });
        }
        ConfigureLanguageFiles(clientDir, language);
    }

    /// Builds one news line for Update.ini from the given announcements.
    /// The URL is trimmed and rejected unless it is a plain http(s) address
    /// without spaces, quotes or control characters.
    public static string? NewsLineFor(
        string lowercaseKey,
        IReadOnlyDictionary<string, string>? news)
    {
        // Returns null to leave the line unchanged. Example: the line "news2 = old" yields group
        // "2", looks up "news2", and with a valid URL returns news2="URL". A URL of 0 or more than
        // 300 characters keeps the old line.
        if (news is null || news.Count == 0) return null;
        // The caller passes the line already lowercased, so only lowercase "news" followed by
        // digits, optional spaces and "=" matches.
        var match = Regex.Match(lowercaseKey, @"^news(\d+)\s*=");
        if (!match.Success) return null;
        var key = "news" + match.Groups[1].Value;
        if (!news.TryGetValue(key, out var url)) return null;
        url = (url ?? "").Trim();
        if (url.Length > 300 || url.Length == 0) return null;
        if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            && !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            return null;
        if (url.Any(c => char.IsControl(c) || c == ' ' || c == '"')) return null;
        return $"{key}=\"{url}\"";
    }

    public async Task<(bool Ok, string? Error)> LaunchAsync(
        string host,
        string? languageValue,
        IProgress<string>? progress = null,
        IReadOnlyDictionary<string, string>? news = null)
    {
        var exe = Config.ClientExe;
        var language = Languages.Get(languageValue);
        // Cleared first so a value from an earlier launch is not shown for this one.
        AntivirusBlockedFolder = null;
        if (string.IsNullOrWhiteSpace(exe))
            return (false, I18n.T(language.Id, "client_not_selected", I18n.T(language.Id, "change")));
        if (!File.Exists(exe)) return (false, I18n.T(language.Id, "client_not_found", exe));
        host = host.Trim();
        // Whitespace and quotes are refused because the host goes into quoted ini values and a
        // space-separated argument list.
        if (host.Length == 0 || host.Any(char.IsWhiteSpace) || host.Contains('"'))
            return (false, I18n.T(language.Id, "host_required"));
        // Resolution runs on the thread pool so a slow lookup does not block the caller.
        host = await Task.Run(() => LauncherConfig.ResolveGameHost(host));

        var isAdmin = language.Id == Languages.AdminId;
        // Administrator launches use the base language's files and argument; language.Id still
        // chooses the message language.
        var clientLanguage = isAdmin ? Languages.AdminBase : language;
        var clientDir = Path.GetDirectoryName(exe)!;

        if (isAdmin)
        {
            // Returns the copy to start or null with a notice. firstUse marks the folder for
            // antivirus help even when the copy is ready.
            var (target, notice, firstUse) = await Task.Run(() =>
                AdminClientFactory.PrepareNextFree(exe, language.Id, progress));
            if (firstUse) AntivirusBlockedFolder = clientDir;
            if (target is null) return (false, notice);
            // clientDir stays the configured client's folder, so language files are prepared
            // there, while Update.ini is rewritten beside the chosen copy.
            exe = target;
        }
        else if (IsGameRunning(exe))
        {
            return (false, I18n.T(language.Id, "game_already_running"));
        }

        // Administrator clients share one copy of the language files, so
        // they must never rewrite it while another client is still running.
        if (isAdmin && AnyClientRunning())
            progress?.Report(I18n.T(language.Id, "admin_keep_language"));
        else
        {
            var (ok, error) = await Task.Run(() => EnsureLanguage(clientDir, clientLanguage.Id, progress));
            if (!ok) return (false, error);
        }

        try
        {
            ConfigureClient(exe, host, clientLanguage.Id, news);
            progress?.Report(I18n.T(language.Id, "starting_game"));
            // Rotation happens before the probe records the log length, so a truncated log does
            // not leave the probe's offset past the file's end.
            RotateDiagnosticLog(clientDir);
            var diagnosticPath = Path.Combine(clientDir, "gp2_diag.log");
            var startupLog = StartupLogProbe.Capture(diagnosticPath);

            // Disposing the Process object after waiting releases the handle; it does not stop the
            // game.
            using var process = Process.Start(CreateGameStartInfo(
                exe,
                host,
                Config.GamePort,
                clientLanguage.Arg));
            if (process is null)
                return (false, I18n.T(language.Id, "launch_failed", "Process.Start returned null"));
            return await WaitForGameStartupAsync(process, language.Id, startupLog);
        }
        catch (Exception ex)
        {
            // The folder is recorded so the front end can offer antivirus help next to the
            // message.
            if (Antivirus.Blocked(ex)) AntivirusBlockedFolder = clientDir;
            return (false, DescribeLaunchFailure(ex, exe, clientDir, language.Id));
        }
    }

    /// Set to the client folder when a launch may have been blocked by
    /// antivirus, so the front end can offer the matching help.
    public string? AntivirusBlockedFolder { get; private set; }

    /// True when the launcher itself was started from the system temporary
    /// folder. Most browsers and unpackers open a downloaded ZIP through
    /// that folder, where antivirus and SmartScreen are strictest. A real
    /// installation lives somewhere stable instead.
    public static bool RunningFromTemporaryFolder(string? exePath = null)
    {
        exePath ??= Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(exePath)) return false;
        var directory = Path.GetDirectoryName(Path.GetFullPath(exePath));
        if (directory is null) return false;
        // The separator is trimmed so the checks work whether or not the temp path ends with one.
        // Adding it back in the prefix test stops a sibling such as Temp2 from matching Temp.
        var temporary = Path.TrimEndingDirectorySeparator(Path.GetFullPath(Path.GetTempPath()));
        return directory.Equals(temporary, StringComparison.OrdinalIgnoreCase)
            || directory.StartsWith(temporary + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    /// Builds the user-facing reason for a failed launch. When antivirus
    /// blocking is detected, the message points at the likely fix instead
    /// of repeating the raw Windows error.
    public static string DescribeLaunchFailure(
        Exception exception, string exe, string clientDir, string? languageId)
    {
        return Antivirus.Blocked(exception)
            ? I18n.T(languageId, "launch_antivirus", Path.GetFileName(exe), clientDir)
            : I18n.T(languageId, "launch_failed", exception.Message);
    }

    public static ProcessStartInfo CreateGameStartInfo(
        string exe,
        string host,
        int port,
        string languageArg)
    {
        // The executable starts directly, not through the shell, with the client folder as its
        // working directory.
        var startInfo = new ProcessStartInfo
        {
            FileName = exe,
            WorkingDirectory = Path.GetDirectoryName(exe)!,
            UseShellExecute = false
        };
        // The arguments are positional: language argument, login mode, host, port in invariant
        // digits, then three fixed values.
        var compatibilityArguments = new[]
        {
            languageArg,
            "accessclientlogin",
            host,
            port.ToString(CultureInfo.InvariantCulture),
            "100",
            "0",
            "nonecrypt"
        };
        startInfo.Arguments = string.Join(' ', compatibilityArguments);
        return startInfo;
    }

    /// True while any client started by this launcher is still running —
    /// the configured client counts as well as the administrator copies.
    private bool AnyClientRunning()
        => (!string.IsNullOrWhiteSpace(Config.ClientExe) && IsGameRunning(Config.ClientExe))
            || AdminClients().Any(IsGameRunning);

    /// The running game this launcher started, searching its own clients
    /// and the administrator's. The pid is zero when nothing is running.
    public (int Pid, string Directory) RunningGame()
    {
        // The configured client is checked before the administrator copies, and the first live
        // process found wins. The returned folder is the candidate's, found by process name only.
        foreach (var candidate in new[] { Config.ClientExe }.Concat(AdminClients()))
        {
            if (string.IsNullOrWhiteSpace(candidate)) continue;
            foreach (var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(candidate)))
            {
                // Each Process returned by the lookup is disposed, whether or not it is returned.
                using var owner = process;
                try
                {
                    if (!process.HasExited)
                        return (process.Id, Path.GetDirectoryName(candidate) ?? "");
                }
                catch { }
            }
        }
        return (0, "");
    }

    internal static bool IsGameRunning(string exe)
    {
        // Matches by file name without extension, so any process with that name counts.
        foreach (var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exe)))
        {
            using var owner = process;
            try
            {
                // HasExited can throw for processes this user cannot inspect; those are skipped.
                if (!process.HasExited) return true;
            }
            catch
            {
            }
        }
        return false;
    }

    /// Waits until the client shows that it really started: the render log
    /// reports DirectX, its window stays visible for two seconds, or no log
    /// session for it appears within twenty seconds. A live process alone is
    /// not enough; a client still starting after the deadline is stopped.
    private static async Task<(bool Ok, string? Error)> WaitForGameStartupAsync(
        Process process, string? languageId, StartupLogProbe startupLog)
    {
        var startedAt = DateTime.UtcNow;
        // The loop polls every 250 ms, in this order: exit, log marker, visible window, then the
        // no-log fallback. Only the 45-second deadline ends it without a result.
        var deadline = startedAt + TimeSpan.FromSeconds(45);
        DateTime? visibleSince = null;
        while (DateTime.UtcNow < deadline)
        {
            await Task.Delay(250);
            process.Refresh();
            if (process.HasExited)
                return (false, I18n.T(languageId, "game_exited_early", process.ExitCode));

            var newText = startupLog.ReadNewText(process.Id);
            if (newText.Contains("Directx Created", StringComparison.OrdinalIgnoreCase))
                return (true, null);

            if (process.MainWindowHandle != IntPtr.Zero)
            {
                // visibleSince resets whenever the window disappears, so the two seconds must be
                // continuous.
                visibleSince ??= DateTime.UtcNow;
                if (DateTime.UtcNow - visibleSince.Value >= TimeSpan.FromSeconds(2))
                    return (true, null);
            }
            else visibleSince = null;

            // If 20 seconds pass with no log line naming this pid, the client is taken as started,
            // since no log will confirm it. Once its session appears, only DirectX or a visible
            // window counts, up to the deadline.
            if (!startupLog.SawCurrentSession
                && DateTime.UtcNow - startedAt >= TimeSpan.FromSeconds(20))
            {
                return (true, null);
            }
        }

        try
        {
            if (!process.HasExited)
            {
                // The whole process tree is stopped so no half-started client stays behind.
                process.Kill(entireProcessTree: true);
                await process.WaitForExitAsync();
            }
        }
        catch
        {
        }
        return (false, I18n.T(languageId, "game_window_timeout"));
    }

    /// When the diagnostic log has grown past its limit, keeps its last part
    /// as the previous log and empties the current one, so diagnostics do not
    /// grow without limit. A rotation failure must never block a launch.
    private static void RotateDiagnosticLog(string clientDir)
    {
        var path = Path.Combine(clientDir, "gp2_diag.log");
        try
        {
            var info = new FileInfo(path);
            // Rotation starts only above 64 MiB (67,108,864 bytes). Example: a 70 MiB log keeps
            // its last 2 MiB in gp2_diag.previous.log and is cut to zero length in place.
            if (!info.Exists || info.Length <= 67_108_864) return;

            var retained = (int)Math.Min(info.Length, 2_097_152);
            var tail = new byte[retained];
            using (var source = new FileStream(
                path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete))
            {
                // Reads from the end so only the newest 2,097,152 bytes are kept.
                source.Position = source.Length - retained;
                source.ReadExactly(tail);
            }
            File.WriteAllBytes(Path.Combine(clientDir, "gp2_diag.previous.log"), tail);
            using var cleared = new FileStream(
                path,
                FileMode.Open,
                FileAccess.Write,
                FileShare.ReadWrite | FileShare.Delete);
            cleared.SetLength(0);
        }
        catch
        {
        }
    }

    /// Watches only the log produced by the client currently being started.
    /// Existing history is ignored, so an earlier session cannot be taken
    /// for this one.
    private sealed class StartupLogProbe
    {
        /// <summary>
        /// At most 4 MiB is read per poll; the rest is read on later polls, because the offset only
        /// advances by what was read.
        /// </summary>
        private const int MaxReadPerPoll = 4_194_304;
        private readonly string _path;
        /// <summary>
        /// Byte position after the last text read; it starts at the log's length when the probe is
        /// created.
        /// </summary>
        private long _offset;
        /// <summary>
        /// The last 512 characters of the previous read are put in front of the next one, so a
        /// marker split across two reads is still found.
        /// </summary>
        private string _tail = "";

        private StartupLogProbe(string path, long offset)
        {
            _path = path;
            _offset = offset;
        }

        public bool SawCurrentSession { get; private set; }

        /// <summary>
        /// Recording the current length skips all earlier history. If the length cannot be read,
        /// the whole file is read from its start.
        /// </summary>
        public static StartupLogProbe Capture(string path)
        {
            try
            {
                return new StartupLogProbe(
                    path,
                    File.Exists(path) ? new FileInfo(path).Length : 0);
            }
            catch
            {
                return new StartupLogProbe(path, 0);
            }
        }

        public string ReadNewText(int processId)
        {
            try
            {
                if (!File.Exists(_path)) return "";
                using var stream = new FileStream(
                    _path,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete);
                // Another launch may have rotated this bounded file. Restart
                // from its beginning rather than seeking beyond the end.
                if (stream.Length < _offset) _offset = 0;
                if (stream.Length == _offset) return "";

                stream.Position = _offset;
                var count = (int)Math.Min(stream.Length - _offset, MaxReadPerPoll);
                var bytes = new byte[count];
                stream.ReadExactly(bytes);
                _offset += count;

                // Each poll returns the carried tail plus the new text, so a marker near the end
                // of one read can appear again in the next.
                var text = _tail + Encoding.UTF8.GetString(bytes);
                _tail = text.Length <= 512 ? text : text[^512..];
                if (!SawCurrentSession
                    && text.Contains($"pid={processId}", StringComparison.OrdinalIgnoreCase))
                {
                    SawCurrentSession = true;
                }
                // Nothing is returned until this process's pid has been seen, so a DirectX line
                // from another session cannot count as success.
                return SawCurrentSession ? text : "";
            }
            catch
            {
                return "";
            }
        }
    }

    private static void ConfigureLanguageFiles(string clientDir, LanguageOption language)
    {
        var iniPath = Path.Combine(clientDir, "gp2_lang.ini");
        // A missing file is created with just a [Chat] section holding the chat locale.
        if (!File.Exists(iniPath))
        {
            File.WriteAllText(iniPath, $"[Chat]{Environment.NewLine}target_lang={language.ChatLocale}{Environment.NewLine}", new UTF8Encoding(false));
            return;
        }

        var foundTargetLanguageSetting = false;
        RewriteIni(
            iniPath,
            line =>
            {
                // Every target_lang line is replaced, whatever section it is in.
                if (!line.TrimStart().StartsWith("target_lang", StringComparison.OrdinalIgnoreCase))
                    return line;
                foundTargetLanguageSetting = true;
                return "target_lang=" + language.ChatLocale;
            },
            lines =>
            {
                // Without any target_lang line, a new [Chat] section is appended, after a blank
                // line when the file does not end with one.
                if (foundTargetLanguageSetting) return;
                if (lines.Count > 0 && lines[^1].Length > 0) lines.Add("");
                lines.Add("[Chat]");
                lines.Add("target_lang=" + language.ChatLocale);
            });
    }


    private static void RewriteIni(
        string path,
        Func<string, string> rewrite,
        Action<List<string>>? finish = null)
    {
        // ToList runs rewrite over every line before finish is called, so flags set while
        // rewriting are visible there. The result is written as UTF-8 without a byte order mark.
        var lines = File.ReadAllLines(path).Select(rewrite).ToList();
        finish?.Invoke(lines);
        File.WriteAllLines(path, lines, new UTF8Encoding(false));
    }

    /// <summary>
    /// True when both files have the same length and last write time; a missing target gives false.
    /// </summary>
    private static bool HasSameFileMetadata(string source, string target)
    {
        if (!File.Exists(target)) return false;
        var sourceInfo = new FileInfo(source);
        var targetInfo = new FileInfo(target);
        return sourceInfo.Length == targetInfo.Length
            && sourceInfo.LastWriteTimeUtc == targetInfo.LastWriteTimeUtc;
    }

    /// <summary>
    /// Compares SHA-256 hashes of both files, but only after their lengths match.
    /// </summary>
    private static bool HasSameFileContent(string source, string target)
    {
        if (!File.Exists(target)) return false;
        if (new FileInfo(source).Length != new FileInfo(target).Length) return false;
        using var left = File.OpenRead(source);
        using var right = File.OpenRead(target);
        var leftHash = SHA256.HashData(left);
        var rightHash = SHA256.HashData(right);
        return leftHash.AsSpan().SequenceEqual(rightHash);
    }

    private static bool StateMatchesSelection(
        string langDir,
        LanguageOption language,
        string selectedMaster)
    {
        var statePath = Path.Combine(langDir, Languages.StateFile);
        if (!File.Exists(statePath)) return false;
        try
        {
            var saved = JsonSerializer.Deserialize<ActiveLanguageState>(File.ReadAllText(statePath));
            var expectedLength = new FileInfo(selectedMaster).Length;
            // Matches only a version 3 record whose language, master name, master length and
            // write-time ticks all equal the current master. Any read or parse error counts as no
            // match.
            return saved is not null
                && saved.Version == 3
                && saved.Language.Equals(language.Id, StringComparison.OrdinalIgnoreCase)
                && saved.Master.Equals(language.Master, StringComparison.OrdinalIgnoreCase)
                && saved.MasterLength == expectedLength
                && saved.MasterLastWriteUtcTicks == File.GetLastWriteTimeUtc(selectedMaster).Ticks;
        }
        catch
        {
            return false;
        }
    }

    private static void CopyFileAtomically(string source, string target)
    {
        // The copy first goes to a temp file beside the target, so the target is replaced only by
        // the final move, never by a partial copy.
        var temp = target + ".language.tmp";
        try
        {
            File.Copy(source, temp, overwrite: true);
            // Carry the source's write time over so later metadata
            // comparisons see the copy as identical to its source.
            File.SetLastWriteTimeUtc(temp, File.GetLastWriteTimeUtc(source));
            File.Move(temp, target, overwrite: true);
        }
        finally
        {
            try
            {
                // Removes the temp file when the copy or move failed.
                if (File.Exists(temp)) File.Delete(temp);
            }
            catch
            {
            }
        }
    }

    private static void SaveLanguageState(string langDir, LanguageOption language, string master)
    {
        // Records the master's length and write time, the values StateMatchesSelection compares on
        // later runs.
        var masterInfo = new FileInfo(master);
        var state = new ActiveLanguageState
        {
            Language = language.Id,
            Master = language.Master,
            MasterLength = masterInfo.Length,
            MasterLastWriteUtcTicks = masterInfo.LastWriteTimeUtc.Ticks
        };
        File.WriteAllText(
            Path.Combine(langDir, Languages.StateFile),
            JsonSerializer.Serialize(state, new JsonSerializerOptions { WriteIndented = true }),
            new UTF8Encoding(false));
    }
}
