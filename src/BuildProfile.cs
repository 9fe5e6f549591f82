namespace MetalLauncher;

/// <summary>Values fixed for this build of the launcher.</summary>
public static class BuildProfile
{
    /// <summary>
    /// The launcher's own update info file, relative to UpdateUrl (so beside the manifest);
    /// empty turns the self-update off.
    /// </summary>
    public static string UpdateInfoPath { get; } = "launcher.json";
}
