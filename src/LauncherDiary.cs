namespace MetalLauncher;

using System;
using System.IO;

/// Appends one line to a small diary file. Once the file has grown past its
/// limit it is deleted before the next line rather than rotated or tailed.
internal static class LauncherDiary
{
    private const long MaxBytes = 131_072;

    public static void Append(string path, string line)
    {
        try
        {
            var directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            var current = new FileInfo(path);
            // A file over 131,072 bytes (128 KiB) is deleted first, so it restarts with this line
            // and the earlier entries are lost.
            if (current.Exists && current.Length > MaxBytes) current.Delete();
            File.AppendAllText(
                path,
                $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss zzz} {line}{Environment.NewLine}");
        }
        catch
        {
            // A diagnostic must never break the caller.
        }
    }
}
