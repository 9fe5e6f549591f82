using System.IO;
using System.Security.Cryptography;

namespace MetalLauncher.AntiCheat;

public static partial class AntiCheatScanner
{
    /// SHA-256 do arquivo do processo, em hex minúsculo; vazio sem caminho, acima de
    /// TamanhoMaximoParaHash ou quando o arquivo não abre. Guardado por caminho, tamanho e
    /// data de gravação. <paramref name="jaConferido"/> diz que o caller já viu que as
    /// regras não ignoram o caminho.
    private static string Hash(ProcessoVisto processo, AntiCheatRuleSet regras, bool jaConferido)
    {
        if (processo.Caminho.Length == 0) return "";
        if (!jaConferido && regras.Ignorado(processo.CaminhoMinusculo)) return "";
        try
        {
            var arquivo = new FileInfo(processo.Caminho);
            if (!arquivo.Exists || arquivo.Length > TamanhoMaximoParaHash) return "";
            var chave = $"{processo.Caminho}|{arquivo.Length}|{arquivo.LastWriteTimeUtc.Ticks}";
            if (HashCache.TryGetValue(chave, out var guardado)) return guardado;
            using var conteudo = arquivo.OpenRead();
            var hash = Convert.ToHexString(SHA256.HashData(conteudo)).ToLowerInvariant();
            HashCache[chave] = hash;
            return hash;
        }
        catch (Exception excecao) when (excecao is IOException or UnauthorizedAccessException)
        {
            return "";
        }
    }
}
