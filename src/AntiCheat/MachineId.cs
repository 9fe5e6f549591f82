using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace MetalLauncher.AntiCheat;

/// Identificador estável da máquina, calculado uma vez por processo.
/// Vai dentro das provas para o servidor distinguir "a mesma máquina relatando duas
/// vezes" de "duas máquinas relatando ao mesmo tempo". O valor é hasheado com um sal
/// fixo e cortado para ninguém reverter.
public static class MachineId
{
    /// <summary>
    /// This is computed on first access and then reused for the life of the process.
    /// </summary>
    private static string? _valor;

    public static string Value => _valor ??= Calcular();

    private static string Calcular()
    {
        var bruto = DoRegistro();
        // A missing or blank MachineGuid falls back to the launcher's own stored identifier.
        if (string.IsNullOrWhiteSpace(bruto)) bruto = DoArquivo();
        // The fixed prefix makes the same raw value always give the same identifier.
        var digerido = SHA256.HashData(Encoding.UTF8.GetBytes("projectmetal|" + bruto));
        // The 64 hex characters of the SHA-256 digest are cut to the first 32, which is 16 bytes.
        return Convert.ToHexString(digerido).ToLowerInvariant()[..32];
    }

    /// MachineGuid do Windows. Só leitura, e o valor nunca sai na prova: vai
    /// hasheado com um sal fixo e cortado.
    private static string DoRegistro()
    {
        try
        {
            // The 64-bit view is opened so that a 32-bit process reads the real key instead of the
            // redirected one.
            using var raiz = Microsoft.Win32.RegistryKey.OpenBaseKey(
                Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64);
            using var chave = raiz.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return chave?.GetValue("MachineGuid") as string ?? "";
        }
        catch (Exception excecao) when (excecao is System.Security.SecurityException
                                             or UnauthorizedAccessException
                                             or IOException)
        {
            return "";
        }
    }

    /// Identificador do launcher, gerado na primeira execução e guardado em AppData.
    private static string DoArquivo()
    {
        try
        {
            var pasta = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ProjectMetal");
            Directory.CreateDirectory(pasta);
            var arquivo = Path.Combine(pasta, "machine.id");
            if (File.Exists(arquivo))
            {
                var salvo = File.ReadAllText(arquivo).Trim();
                // An empty or whitespace-only file is treated as absent and overwritten.
                if (salvo.Length > 0) return salvo;
            }
            // The "N" format gives 32 hex digits with no hyphens.
            var novo = Guid.NewGuid().ToString("N");
            File.WriteAllText(arquivo, novo);
            return novo;
        }
        catch (Exception excecao) when (excecao is IOException or UnauthorizedAccessException)
        {
            return Environment.MachineName;   // último recurso nunca nulo
        }
    }
}
