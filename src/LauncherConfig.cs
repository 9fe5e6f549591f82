using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;

namespace MetalLauncher;

/// <summary>Config do launcher (persistida em launcher.config.json ao lado do exe).</summary>
public sealed class LauncherConfig
{
    /// <summary>Endpoint canonico do server-portal em producao.</summary>
    public const string GameHost = "game.portal-host.example";

    /// <summary>Nome default do binario do client legacy.</summary>
    public const string DefaultClientExeName = "d_mas_noac.exe";

    /// <summary>Pasta do launcher (exe) — app focado no exe; Client é resolvida relativamente.</summary>
    private static string AppDir => Path.GetDirectoryName(Environment.ProcessPath) ?? AppContext.BaseDirectory;
    /// <summary>
    /// Always beside the running exe, not the working directory; Save writes here even when Load
    /// read another path.
    /// </summary>
    private static string ConfigPath => Path.Combine(AppDir, "launcher.config.json");

    public string Host { get; set; } = "127.0.0.1";
    public int GamePort { get; set; } = 3101;
    public string ClientExe { get; set; } = "";
    public string ClientDirectory { get; set; } = "";
    public string Language { get; set; } = Languages.DefaultId;
    public string UpdateUrl { get; set; } = "";
    public bool RequireUpdates { get; set; } = true;
    public string ApiUrl { get; set; } = "";

    /// <summary>
    /// Defaults de produção. Caminhos do cliente são auto-detectados ao lado do
    /// launcher — os mesmos caminhos internos funcionam em qualquer máquina.
    /// </summary>
    public static LauncherConfig Production()
        => new()
        {
            Host = GameHost,
            UpdateUrl = "https://play.portal-host.example/stable/manifest.json",
        };

    /// <summary>
    /// A missing, unreadable or invalid file yields Production(); properties absent from the JSON
    /// keep their initializers, so Host starts as 127.0.0.1.
    /// </summary>
    public static LauncherConfig Load(string? path = null)
    {
        path ??= ConfigPath;
        LauncherConfig config;
        try
        {
            // JSON gravado pode estar incompleto ou ter host antigo.
            config = File.Exists(path)
                ? JsonSerializer.Deserialize<LauncherConfig>(File.ReadAllText(path)) ?? Production()
                : Production();
        }
        catch
        {
            config = Production();
        }

        // Stored names such as "korean" become canonical ids like "zh-CN".
        config.Language = Languages.Get(config.Language).Id;
        // Must run before MigrateHost, which checks the already migrated update URL.
        config.UpdateUrl = MigrateUpdateUrl(config.UpdateUrl);
        config.Host = MigrateHost(config.Host, config.UpdateUrl);

        // Paths do config.json podem ter sido gerados em outra máquina. Aproveita
        // a posição do launcher para corrigir a configuração sem exigir edição
        // manual dos usuários.
        if (!string.IsNullOrWhiteSpace(config.ClientExe))
        {
            config.ClientExe = ResolveAppPath(config.ClientExe);
        }
        if (!string.IsNullOrWhiteSpace(config.ClientDirectory))
        {
            config.ClientDirectory = ResolveAppPath(config.ClientDirectory);
        }
        // Fallback order: stored exe, then the default exe inside ClientDirectory, then the
        // candidate list.
        if (string.IsNullOrWhiteSpace(config.ClientExe) || !File.Exists(config.ClientExe))
        {
            if (!string.IsNullOrWhiteSpace(config.ClientDirectory))
            {
                var dirExe = Path.Combine(config.ClientDirectory, DefaultClientExeName);
                if (File.Exists(dirExe)) config.ClientExe = dirExe;
            }
        }
        if (string.IsNullOrWhiteSpace(config.ClientExe) || !File.Exists(config.ClientExe))
        {
            // If nothing is found the stale path is kept, so ClientExe may name a missing file.
            config.ClientExe = AutoDetectClient() ?? config.ClientExe;
        }
        // Derived from the exe when one is set, otherwise from auto-detection.
        if (string.IsNullOrWhiteSpace(config.ClientDirectory))
        {
            config.ClientDirectory = string.IsNullOrWhiteSpace(config.ClientExe)
                ? AutoDetectClientDirectory()
                : Path.GetDirectoryName(Path.GetFullPath(config.ClientExe)) ?? "";
        }
        return config;
    }

    // migração de IPs/domínios aposentados que sobrevivem em cópias antigas: IP
    // antigo de produção -> DNS oficial e loopback antigo -> produção pública,
    // apenas quando o manifesto de update aponta para fora do loopback.
    private static readonly string[] IpsDeProducaoAntigos = { "203.0.113.8" };
    private static readonly string[] EnderecosDeDesenvolvimento = { "127.0.0.1", "localhost", "::1" };

    private static readonly (string HostAntigo, string HostNovo)[] HostsAposentados =
    {
        ("play.legacy-wiki.example", "play.portal-host.example"),
    };

    internal static string MigrateUpdateUrl(string url)
    {
        if (string.IsNullOrWhiteSpace(url)) return url;
        foreach (var (hostAntigo, hostNovo) in HostsAposentados)
        {
            // A non-absolute URL stops the loop and is returned unchanged; only the host is
            // replaced, path and query stay.
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) break;
            if (!string.Equals(uri.Host, hostAntigo, StringComparison.OrdinalIgnoreCase)) continue;
            return new UriBuilder(uri) { Host = hostNovo }.Uri.ToString();
        }
        return url;
    }

    public static string MigrateHost(string host, string updateUrl = "")
    {
        var value = host?.Trim() ?? "";
        if (IpsDeProducaoAntigos.Contains(value))
        {
            return GameHost;
        }

        if (EnderecosDeDesenvolvimento.Contains(value.ToLowerInvariant())
            && ApontaParaProducao(updateUrl))
        {
            return GameHost;
        }

        // Unmatched hosts come back as given, untrimmed; null becomes empty.
        return host ?? "";
    }

    private static bool ApontaParaProducao(string updateUrl)
    {
        // No update URL means no sign of production, so loopback hosts stay.
        if (string.IsNullOrWhiteSpace(updateUrl))
        {
            return false;
        }

        return Uri.TryCreate(updateUrl.Trim(), UriKind.Absolute, out var uri)
            && !uri.IsLoopback;
    }

    public static string ResolveGameHost(string host)
    {
        if (string.IsNullOrWhiteSpace(host)) return host;
        if (IPAddress.TryParse(host, out _)) return host;
        try
        {
            // Blocking lookup; IPv4 is preferred, then any family; empty results or failures
            // return the name unchanged.
            var addresses = Dns.GetHostAddresses(host);
            var ipv4 = addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
            return (ipv4 ?? addresses.FirstOrDefault())?.ToString() ?? host;
        }
        catch
        {
            return host;
        }
    }

    public void Save()
    {
        // Write errors are swallowed; the resolved absolute client paths are what gets saved.
        try { File.WriteAllText(ConfigPath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true })); } catch { }
    }

    // exes candidatos do cliente, em ordem de preferência
    private static readonly string[] ClientCandidates =
    {
        @"..\Client\d_mas_noac.exe",  // launcher em launcher/ -> vizinho ../Client
        @"..\..\Client\d_mas_noac.exe", // launcher em *\work\launcher\ -> vizinho ../../Client
        @"..\..\..\Client\d_mas_noac.exe", // layouts extraídos/versionados um nível abaixo
        @"Client\d_mas_noac.exe",     // launcher na raiz plana (install folder) -> subpasta Client
        DefaultClientExeName,
    };

    /// <summary>Primeiro d_mas_noac.exe encontrado na posição relativa conhecida.</summary>
    public static string? AutoDetectClient() => ClientCandidates
        .Select(c => Path.GetFullPath(Path.Combine(AppDir, c)))
        .FirstOrDefault(File.Exists);

    /// <summary>Pasta do cliente (d_mas_noac.exe).</summary>
    public string ResolveClientDirectory()
    {
        // An explicit ClientDirectory wins over the exe's folder.
        if (!string.IsNullOrWhiteSpace(ClientDirectory))
        {
            return ResolveAppPath(ClientDirectory);
        }
        if (!string.IsNullOrWhiteSpace(ClientExe))
        {
            return Path.GetDirectoryName(ResolveAppPath(ClientExe)) ?? AppDir;
        }
        return AutoDetectClientDirectory();
    }

    /// <summary>
    /// Relative values resolve against the launcher folder, whatever the working directory is.
    /// </summary>
    private static string ResolveAppPath(string value)
    {
        if (!Path.IsPathRooted(value))
        {
            return Path.GetFullPath(Path.Combine(AppDir, value));
        }
        return Path.GetFullPath(value);
    }

    private static string AutoDetectClientDirectory()
    {
        var exe = AutoDetectClient();
        if (exe is not null)
        {
            return Path.GetDirectoryName(exe)!;
        }

        // Same order as ClientCandidates, so the nearest existing Client folder wins.
        string[] caminhos = { @"..\Client", @"..\..\Client", @"..\..\..\Client", "Client" };
        foreach (var caminho in caminhos)
        {
            var dir = Path.GetFullPath(Path.Combine(AppDir, caminho));
            if (Directory.Exists(dir)) return dir;
        }
        // May not exist; callers always get a path even when nothing was found.
        return Path.GetFullPath(Path.Combine(AppDir, "Client"));
    }
}
