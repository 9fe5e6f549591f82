using System.ComponentModel;
using System.Diagnostics;

namespace MetalLauncher;

/// <summary>What an antivirus does to the client, and the help the launcher can offer.</summary>
public static class Antivirus
{
    /// <summary>ERROR_VIRUS_INFECTED and ERROR_VIRUS_DELETED.</summary>
    private const int VirusInfected = 225;
    private const int VirusDeleted = 226;

    /// <summary>ERROR_CANCELLED: the user refused the elevation.</summary>
    private const int ElevationCancelled = 1223;

    /// <summary>True when starting the client failed because an antivirus blocked or removed the file.</summary>
    public static bool Blocked(Exception exception) =>
        exception is Win32Exception { NativeErrorCode: VirusInfected or VirusDeleted };

    /// <summary>
    /// Adds the folder to Windows Defender's exclusions through an elevated PowerShell
    /// Add-MpPreference, and tells how that went. Blocks until PowerShell ends.
    /// </summary>
    public static string Allow(string folder, string? languageId)
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = "-NoProfile -NonInteractive -Command \"Add-MpPreference -ExclusionPath '"
                    + folder.Replace("'", "''") + "'\"",
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden,
            });
            if (process is null)
                return I18n.T(languageId, "antivirus_allow_failed", "Process.Start returned null");
            process.WaitForExit();
            return process.ExitCode == 0
                ? I18n.T(languageId, "antivirus_allowed")
                : I18n.T(languageId, "antivirus_allow_manual", folder);
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == ElevationCancelled)
        {
            return I18n.T(languageId, "antivirus_allow_cancelled");
        }
        catch (Exception ex)
        {
            return I18n.T(languageId, "antivirus_allow_failed", ex.Message);
        }
    }
}
