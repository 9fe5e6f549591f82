namespace MetalLauncher;

/// <summary>The launcher release described by the update info file.</summary>
public sealed record LauncherUpdateInfo(string Version, string Url, string Sha256, long Size);
