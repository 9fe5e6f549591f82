using System.Buffers.Binary;
using System.IO;

namespace MetalLauncher;

/// <summary>
/// The extra game windows of the ADM choice. Each window runs its own copy of the client exe,
/// written beside it in the client's folder: the copies share that folder's language files,
/// and LauncherCore finds running clients by file name. Two clients on one machine must not
/// share a UDP port, so the client's default UDP port (<see cref="DefaultUdpPort"/>), stored
/// in the exe as a 16-bit little-endian value that must occur exactly once, becomes
/// DefaultUdpPort + N in copy N.
/// </summary>
public static class AdminClientFactory
{
    /// <summary>The client's default UDP port.</summary>
    public const ushort DefaultUdpPort = 3102;

    /// <summary>The most extra windows that can be open at once.</summary>
    public const int MaxWindows = 8;

    /// <summary>The full paths of the copies already there, in order; empty without a client.</summary>
    public static IReadOnlyList<string> Existing(string? clientExe)
    {
        if (string.IsNullOrWhiteSpace(clientExe)) return [];
        return Enumerable.Range(1, MaxWindows)
            .Select(number => CopyPath(clientExe, number))
            .Where(File.Exists)
            .ToList();
    }

    /// <summary>
    /// The first copy that is not running: an existing one is reused, a missing one is written
    /// now (FirstUse). A null target comes with the notice that says why.
    /// </summary>
    public static (string? Target, string? Notice, bool FirstUse) PrepareNextFree(
        string exe, string? languageId, IProgress<string>? progress)
    {
        for (var number = 1; number <= MaxWindows; number++)
        {
            var copy = CopyPath(exe, number);
            if (File.Exists(copy))
            {
                if (LauncherCore.IsGameRunning(copy)) continue;
                return (copy, null, false);
            }

            progress?.Report(I18n.T(languageId, "admin_preparing", number));
            try
            {
                var offset = PortOffset(File.ReadAllBytes(exe));
                if (offset < 0) return (null, I18n.T(languageId, "admin_unsupported"), false);
                // Copied, not rewritten, so the copy keeps the exe's file attributes; the port is
                // patched in a temporary file so a failure never leaves a copy on the default port.
                var temp = copy + ".tmp";
                File.Copy(exe, temp, overwrite: true);
                using (var stream = new FileStream(temp, FileMode.Open, FileAccess.Write))
                {
                    stream.Position = offset;
                    stream.Write(PortBytes(DefaultUdpPort + number));
                }
                File.Move(temp, copy);
                return (copy, null, true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return (null, I18n.T(languageId, "admin_build_failed", ex.Message), false);
            }
        }
        return (null, I18n.T(languageId, "admin_all_open", MaxWindows), false);
    }

    private static string CopyPath(string exe, int number) =>
        Path.Combine(
            Path.GetDirectoryName(Path.GetFullPath(exe))!,
            $"{Path.GetFileNameWithoutExtension(exe)}_adm{number}{Path.GetExtension(exe)}");

    /// <summary>Where the default port stands in the exe; -1 unless it occurs exactly once.</summary>
    private static int PortOffset(byte[] exe)
    {
        var port = PortBytes(DefaultUdpPort);
        var first = exe.AsSpan().IndexOf(port);
        if (first < 0 || exe.AsSpan(first + 1).IndexOf(port) >= 0) return -1;
        return first;
    }

    private static byte[] PortBytes(int port)
    {
        var bytes = new byte[2];
        BinaryPrimitives.WriteUInt16LittleEndian(bytes, (ushort)port);
        return bytes;
    }
}
