using System.ComponentModel;

namespace MetalLauncher;

/// <summary>What an antivirus does to the client, and the help the launcher can offer.</summary>
public static class Antivirus
{
    /// <summary>ERROR_VIRUS_INFECTED and ERROR_VIRUS_DELETED.</summary>
    private const int VirusInfected = 225;
    private const int VirusDeleted = 226;

    /// <summary>True when starting the client failed because an antivirus blocked or removed the file.</summary>
    public static bool Blocked(Exception exception) =>
        exception is Win32Exception { NativeErrorCode: VirusInfected or VirusDeleted };
}
