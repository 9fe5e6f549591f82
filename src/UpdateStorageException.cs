using System.IO;

namespace MetalLauncher;

/// <summary>
/// Falha ao gravar no disco durante o update. Carrega o caminho em questão para
/// o log distinguir "permissão negada" de "sem espaço", e marca se o erro original
/// foi de disco cheio para essa informação não se perder no meio do wrap.
/// </summary>
public sealed class UpdateStorageException(string path, Exception inner)
    : IOException($"could not write to disk: {inner.Message}", inner)
{
    /// <summary>HResult que o Win32 atribui a <c>ERROR_HANDLE_DISK_FULL</c>.</summary>
    private const int HandleDiskFull = unchecked((int)0x80070027);

    private const int DiskFullHResult = unchecked((int)0x80070070);

    /// <summary>
    /// The caller's path is kept as given, so the log can name the file that failed.
    /// </summary>
    public string Path { get; } = path;

    /// <summary>
    /// True only when the wrapped error's HResult is one of the two codes above. Any other write
    /// failure leaves it false.
    /// </summary>
    public bool DiskFull { get; } =
        inner.HResult is HandleDiskFull or DiskFullHResult;
}
