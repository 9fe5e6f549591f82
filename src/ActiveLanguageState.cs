/*
 * Holds a chosen language plus its master file's size and last-write time (UTC ticks); Version
 * starts at 3.
 */
using System.Text.Json;

namespace MetalLauncher;

internal sealed class ActiveLanguageState
{
    public int Version { get; set; } = 3;
    public string Language { get; set; } = "";
    public string Master { get; set; } = "";
    public long MasterLength { get; set; }
    public long MasterLastWriteUtcTicks { get; set; }
}
