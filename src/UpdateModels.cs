/*
 * Defines the data shapes for checking, downloading and applying updates. UpdateManifest and its
 * UpdateManifestFile entries carry JSON-serializable properties, and the check, apply and progress
 * records carry outcomes. UpdateVerificationState keeps per-path hash, size and write-time records
 * under a manifest version.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MetalLauncher;

public sealed record UpdateProgress(
    UpdateStage Stage,
    string? FileName = null,
    int CompletedFiles = 0,
    int TotalFiles = 0,
    long CompletedBytes = 0,
    long TotalBytes = 0);

public sealed class UpdateManifest
{
    public int SchemaVersion { get; set; } = 1;
    public string Version { get; set; } = "";
    public string Channel { get; set; } = "stable";
    public string BaseUrl { get; set; } = "files/";
    public string LaunchExecutable { get; set; } = LauncherConfig.DefaultClientExeName;
    public DateTimeOffset PublishedAt { get; set; }
    public List<UpdateManifestFile> Files { get; set; } = [];
    public Dictionary<string, string> News { get; set; } = new();
}

public sealed class UpdateManifestFile
{
    public string Path { get; set; } = "";
    public long Size { get; set; }
    public string Sha256 { get; set; } = "";
    public string? Url { get; set; }
    public string Policy { get; set; } = "managed";
    public int BlockSize { get; set; }
    public List<string> Blocks { get; set; } = [];

    /// <summary>
    /// True only when BlockSize is positive and at least one block hash is listed, so a BlockSize
    /// of 4096 with an empty Blocks list gives false.
    /// </summary>
    public bool HasBlocks => BlockSize > 0 && Blocks.Count > 0;
    /// <summary>
    /// Policy is compared ignoring case, so "INSTALLONLY" also matches, while "managed" or any
    /// other value gives false. JsonIgnore keeps this computed flag out of serialized JSON.
    /// </summary>
    [JsonIgnore]
    public bool IsInstallOnly => Policy.Equals("installOnly", StringComparison.OrdinalIgnoreCase);
}

public sealed record UpdateCheckResult(
    UpdateStatus Status,
    UpdateManifest? Manifest = null,
    IReadOnlyList<UpdateManifestFile>? ChangedFiles = null,
    long DownloadBytes = 0,
    long WorkBytes = 0,
    string? Error = null)
{
    /// <summary>
    /// Never null: a null ChangedFiles becomes an empty list.
    /// </summary>
    public IReadOnlyList<UpdateManifestFile> Files => ChangedFiles ?? [];
}

public sealed record UpdateDiskShortage(string Volume, long Required, long Free);

public sealed record UpdateApplyResult(
    bool Success,
    string? Error = null,
    string? VanishedFile = null,
    UpdateDiskShortage? Shortage = null);

internal sealed class UpdateVerificationState
{
    public int SchemaVersion { get; set; } = 1;
    public string ManifestVersion { get; set; } = "";
    /// <summary>
    /// Keys compare ignoring case, so paths differing only in letter case share one entry.
    /// </summary>
    public Dictionary<string, VerifiedFileState> Files { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);
}

internal sealed class VerifiedFileState
{
    public string Sha256 { get; set; } = "";
    public long Size { get; set; }
    public long LastWriteUtcTicks { get; set; }
}
