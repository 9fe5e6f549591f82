/*
 * Enumerations for an update check's outcome and its current stage.
 */
namespace MetalLauncher;

public enum UpdateStatus
{
    Disabled,
    UpToDate,
    Available,
    Failed
}
public enum UpdateStage { ContactingServer, VerifyingFiles, Downloading, Applying }
