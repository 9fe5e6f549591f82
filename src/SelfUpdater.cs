using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Diagnostics;

namespace MetalLauncher;

/// <summary>
/// Keeps the launcher executable current without an installer: reads a
/// small info file next to the update URL, downloads the new executable
/// beside the running one, checks its SHA-256 and size, swaps it in and
/// can restart it. The label plus the HTTPS trust are the tamper control.
/// </summary>
public sealed class SelfUpdater : IDisposable
{
    // A real info file is a handful of lines; a longer body is rejected.
    private const int InfoLimitBytes = 64 * 1024;

    // Far above the real launcher, far below anything that could fill the
    // install drive if a compromised label pointed at a big file.
    private const long MaxExeBytes = 1024L * 1024 * 1024;

    private readonly LauncherConfig _config;
    private readonly HttpClient _http;
    private readonly bool _ownsHttp;

    /// <param name="httpClient">Injected for tests; otherwise a client with
    /// a 30 second timeout is created.</param>
    public SelfUpdater(LauncherConfig config, HttpClient? httpClient = null)
    {
        _config = config;
        _ownsHttp = httpClient is null;
        _http = httpClient ?? new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
    }

    /// <summary>Version of the running executable, from its assembly identity.</summary>
    public static Version CurrentVersion =>
        Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0, 0);

    /// <summary>
    /// Where to look for the update info file, derived from the one URL the
    /// launcher has. An empty info path in the build profile turns the
    /// check off.
    /// </summary>
    public static Uri? ResolveInfoUri(string? updateUrl)
    {
        if (string.IsNullOrWhiteSpace(updateUrl)) return null;
        // An empty info path is the profile's off switch.
        if (BuildProfile.UpdateInfoPath.Length == 0) return null;
        if (!Uri.TryCreate(updateUrl, UriKind.Absolute, out Uri? uri)
            || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
            return null;

        // Plain HTTP is a http:// UpdateUrl; never let that downgrade the
        // check to anywhere but loopback (tests) — same rule that keeps the
        // registration client off plain HTTP.
        bool loopback =
            string.Equals(uri.Host, "127.0.0.1", StringComparison.Ordinal) ||
            string.Equals(uri.Host, "localhost", StringComparison.Ordinal) ||
            string.Equals(uri.Host, "[::1]", StringComparison.Ordinal);
        if (uri.Scheme == Uri.UriSchemeHttp && !loopback) return null;

        // A leading slash in the info path replaces UpdateUrl's path; otherwise it resolves
        // against UpdateUrl's last segment.
        return new Uri(uri, BuildProfile.UpdateInfoPath);
    }

    /// <summary>
    /// True only when the remote version is strictly greater than current.
    /// <see cref="Version"/>'s ordering is already right here (major.minor
    /// .build, missing parts compare as 0), and an unparseable remote is
    /// "not newer" — never an update prompt off a garbage metadata file.
    /// </summary>
    public static bool IsNewer(string remoteVersion, Version current)
    {
        if (!Version.TryParse(remoteVersion, out Version? remote))
            return false;
        return Normalize(remote) > Normalize(current);
    }

    private static Version Normalize(Version value) =>
        new(value.Major, Math.Max(value.Minor, 0), Math.Max(value.Build, 0));

    /// <summary>
    /// Fetches the info file and returns it only when it describes a valid,
    /// newer launcher served from the same origin; null otherwise.
    /// </summary>
    public async Task<LauncherUpdateInfo?> CheckAsync(CancellationToken cancellationToken = default)
    {
        Uri? uri = ResolveInfoUri(_config.UpdateUrl);
        if (uri is null) return null;

        using HttpResponseMessage response = await _http.GetAsync(uri, cancellationToken);
        if (!response.IsSuccessStatusCode) return null;

        string body = await response.Content.ReadAsStringAsync(cancellationToken);
        if (body.Length > InfoLimitBytes) return null;

        LauncherUpdateInfo? info;
        try
        {
            info = JsonSerializer.Deserialize<LauncherUpdateInfo>(body,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        }
        catch (JsonException)
        {
            return null;
        }
        // A missing field deserializes to null or 0; the checks below reject those values.
        if (info is null || string.IsNullOrWhiteSpace(info.Url)) return null;

        // The download follows the same HTTPS-or-loopback rule as the info file.
        if (!Uri.TryCreate(info.Url, UriKind.Absolute, out Uri? download)) return null;
        if (download.Scheme != Uri.UriSchemeHttps)
        {
            bool downloadLoopback =
                string.Equals(download.Host, "127.0.0.1", StringComparison.Ordinal) ||
                string.Equals(download.Host, "localhost", StringComparison.Ordinal) ||
                string.Equals(download.Host, "[::1]", StringComparison.Ordinal);
            if (download.Scheme != Uri.UriSchemeHttp || !downloadLoopback) return null;
        }

        // And it must come from the origin that served the info file.
        if (!string.Equals(uri.Scheme, download.Scheme, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(uri.Host, download.Host, StringComparison.OrdinalIgnoreCase)
            || uri.Port != download.Port)
            return null;

        // 64 hex digits are exactly the 32 bytes of a SHA-256 digest.
        if (info.Sha256 is null || info.Sha256.Length != 64 || !info.Sha256.All(Uri.IsHexDigit))
            return null;
        // Size must be positive, because it becomes the divisor for progress and the resume
        // target.
        if (info.Size <= 0 || info.Size > MaxExeBytes) return null;

        return IsNewer(info.Version, CurrentVersion) ? info : null;
    }

    /// <summary>
    /// Downloads the new executable next to the running one, verifies its
    /// hash, and swaps it in, keeping the old copy as <c>.old</c>.
    /// </summary>
    public async Task<UpdateApplyResult> ApplyAsync(LauncherUpdateInfo info,
        IProgress<double>? progress = null, CancellationToken cancellationToken = default)
    {
        // ProcessPath can be null, for instance when the host cannot resolve its own image path.
        string? currentExe = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(currentExe))
            return new UpdateApplyResult(false, "process path unavailable", null, null);

        string newExe = currentExe + ".new";
        string oldExe = currentExe + ".old";
        // Logged before the try, so even a rejected URL leaves a start line.
        Log(currentExe, $"inicio {CurrentVersion} -> {info.Version} ({info.Size} bytes)");
        try
        {
            if (!Uri.TryCreate(info.Url, UriKind.Absolute, out Uri? download))
                return new UpdateApplyResult(false, "invalid launcher download URL", null, null);

            await ResumableDownload.FetchAsync(_http, download, newExe, info.Size,
                "the launcher update",
                bytes => progress?.Report(Math.Clamp(bytes * 100d / info.Size, 0d, 100d)),
                cancellationToken);

            await using (FileStream staged = new(newExe, FileMode.Open, FileAccess.Read,
                FileShare.Read, 1024 * 1024, useAsync: true))
            {
                byte[] hash = await SHA256.HashDataAsync(staged, cancellationToken);
                // ToHexString yields uppercase, while the info file may use lowercase, hence the
                // ignore-case comparison.
                if (!string.Equals(Convert.ToHexString(hash), info.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("launcher SHA-256 mismatch");
            }

            // The running executable is renamed out of the way rather than overwritten; the staged
            // file then takes its name.
            File.Move(currentExe, oldExe, true);
            try
            {
                File.Move(newExe, currentExe);
            }
            catch
            {
                // If the new file cannot take the name, the old one is put back before the error
                // propagates, so the executable name never stays empty after a failed move.
                File.Move(oldExe, currentExe, true);
                throw;
            }

            // Something (typically an antivirus) may remove the fresh file right away.
            FileInfo installed = new(currentExe);
            // The size is checked after the swap because the file can be removed or altered
            // moments after the move.
            if (!installed.Exists || installed.Length != info.Size)
            {
                bool restored = TryRestore(oldExe, currentExe);
                Log(currentExe, restored
                    ? $"o exe novo sumiu depois da troca (antivirus?); voltei para {CurrentVersion}"
                    : "o exe novo sumiu depois da troca (antivirus?) e o .old nao voltou");
                return new UpdateApplyResult(false, "the new launcher vanished right after install",
                    Path.GetFileName(currentExe), null);
            }

            Log(currentExe, "ok versao=" + info.Version);
            return new UpdateApplyResult(true, null, null, null);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // The partial .new is deleted on cancel and on failure, so the next attempt downloads
            // from zero.
            TryDelete(newExe);
            throw;
        }
        catch (Exception e)
        {
            TryDelete(newExe);
            Log(currentExe, "falhou: " + e.GetType().Name + ": " + e.Message);
            return new UpdateApplyResult(false, e.Message, null, null);
        }
    }

    /// <summary>
    /// The working directory is set to the executable's folder, so the restarted process does not
    /// inherit the caller's current directory.
    /// </summary>
    public static ProcessStartInfo CreateRestartInfo(string exePath) => new()
    {
        FileName = exePath,
        WorkingDirectory = Path.GetDirectoryName(Path.GetFullPath(exePath)) ?? "",
        UseShellExecute = false,
    };

    /// <summary>Starts the (updated) launcher; returns the failure, or null.</summary>
    public static Exception? TryRestart(string? exePath = null)
    {
        exePath ??= Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(exePath))
            return new InvalidOperationException("process path unavailable");
        try
        {
            if (!File.Exists(exePath))
                return new FileNotFoundException("the updated launcher is not on disk", exePath);

            using Process? process = Process.Start(CreateRestartInfo(exePath));
            if (process is null)
                return new InvalidOperationException("Process.Start returned null");
            Log(exePath, "reiniciado");
            return null;
        }
        catch (Exception e)
        {
            Log(exePath, "nao consegui reiniciar: " + e.GetType().Name + ": " + e.Message);
            return e;
        }
    }

    private static bool TryRestore(string oldExe, string currentExe)
    {
        try
        {
            if (!File.Exists(oldExe)) return false;
            File.Move(oldExe, currentExe, true);
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static void Log(string exePath, string line)
    {
        string? directory = Path.GetDirectoryName(Path.GetFullPath(exePath));
        if (directory is null) return;
        LauncherDiary.Append(Path.Combine(directory, ".launcher", "launcher.log"), line);
    }

    /// <summary>Removes the <c>.old</c> and <c>.new</c> copies a previous update left behind.</summary>
    public static void CleanupLeftovers()
    {
        string? currentExe = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(currentExe)) return;
        // A leftover that is still locked makes TryDelete fail silently; it stays until a later
        // start.
        TryDelete(currentExe + ".old");
        TryDelete(currentExe + ".new");
    }

    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path)) File.Delete(path);
        }
        catch { }
    }

    public void Dispose()
    {
        if (_ownsHttp) _http.Dispose();
    }
}
