/*
 * Checks running processes, visible windows, kernel drivers and, when a game process id is given,
 * the game's loaded modules against the rule set, and returns the findings. Varrer takes one
 * process snapshot up front and reuses it for the process, path, company and hash rules, and later
 * to name the owners of windows. Rules are grouped by target, so each check runs only the rules
 * aimed at it. A single jaVisto set is shared with the module and injection checks, so the same
 * rule and name, or the same module path, is reported only once.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace MetalLauncher.AntiCheat;

/// Examina o nome canônico de cada processo em execução, o caminho de
/// onde veio, o hash do arquivo e as janelas visíveis, e cruza tudo com a lista publicada
/// no servidor.
public static partial class AntiCheatScanner
{
    /// <summary>
    /// 128 × 1024 × 1024 = 134,217,728 bytes; the L suffix keeps the product in 64-bit arithmetic.
    /// </summary>
    private const long TamanhoMaximoParaHash = 128L * 1024 * 1024;

    public static IReadOnlyList<AntiCheatFinding> Varrer(AntiCheatRuleSet regras, int jogoPid,
        string diretorioDoCliente)
    {
        // An inactive rule set returns an empty list before any process, window or driver is
        // enumerated.
        if (!regras.Ativo) return [];
        var achados = new List<AntiCheatFinding>();
        // Keys ignore case, so "Foo.exe" and "foo.exe" matched by the same rule count once.
        var jaVisto = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var euMesmo = Environment.ProcessId;
        var processos = Processos(euMesmo);
        // Targets are grouped without regard to case; a target with no rules yields an empty
        // sequence from the lookup, so its loop below does nothing.
        var porAlvo = regras.Regras.ToLookup(regra => regra.Alvo, StringComparer.OrdinalIgnoreCase);
        // Hash rules are materialized once so that their count can gate the per-process hash step.
        var comHash = porAlvo["hash"].ToList();

        foreach (var processo in processos)
        {
            foreach (var regra in porAlvo["processo"])
                if (Casa(regra.Modo, processo.Nome, regra.Padrao))
                    Registrar(achados, jaVisto, regra, "processo", processo.Nome, processo.Caminho,
                        Hash(processo, regras, false));

            foreach (var regra in porAlvo["caminho"])
                if (processo.CaminhoMinusculo.Length > 0 &&
                    Casa(regra.Modo, processo.CaminhoMinusculo, regra.Padrao))
                    Registrar(achados, jaVisto, regra, "caminho", processo.Nome, processo.Caminho,
                        Hash(processo, regras, false));

            foreach (var regra in porAlvo["empresa"])
                if (processo.Identidade.Length > 0 && Casa(regra.Modo, processo.Identidade, regra.Padrao))
                    Registrar(achados, jaVisto, regra, "empresa", processo.Nome,
                        processo.Caminho + " · " + processo.Identidade,
                        Hash(processo, regras, false));

            // Hash(..., true) is requested only when hash rules exist and the rule set does not
            // ignore this path.
            if (comHash.Count > 0 && !regras.Ignorado(processo.CaminhoMinusculo))
            {
                var hash = Hash(processo, regras, true);
                foreach (var regra in comHash)
                    if (hash.Length > 0 && Casa(regra.Modo, hash, regra.Padrao))
                        Registrar(achados, jaVisto, regra, "hash", processo.Nome, processo.Caminho, hash);
            }
        }

        var janelasCheat = porAlvo["janela"].ToList();
        var classesCheat = porAlvo["classe"].ToList();
        if (janelasCheat.Count > 0 || classesCheat.Count > 0)
        {
            // Cada janela traz só o PID do dono. Para o nome do processo e o caminho do
            // executável sem abrir um OpenProcess por janela, aproveita a foto que ja foi
            // tirada acima e indexa pelo PID.
            var processoPorPid = processos.ToDictionary(processo => processo.Id);
            foreach (var janela in Janelas())
            {
                // Windows owned by the launcher itself are skipped.
                if (janela.ProcessId == euMesmo) continue;
                // An owner missing from the snapshot leaves dono null, for example when the
                // process exited or has an id of 4 or below; the detail then falls back to "pid
                // N".
                processoPorPid.TryGetValue(janela.ProcessId, out var dono);
                // Title and class are lowercased once per window rather than once per rule.
                var titulo = janela.Title.ToLowerInvariant();
                var classe = janela.ClassName.ToLowerInvariant();
                foreach (var regra in janelasCheat)
                    if (titulo.Length > 0 && Casa(regra.Modo, titulo, regra.Padrao))
                        Registrar(achados, jaVisto, regra, "janela", janela.Title,
                            dono?.Caminho ?? $"pid {janela.ProcessId}");
                foreach (var regra in classesCheat)
                    if (classe.Length > 0 && Casa(regra.Modo, classe, regra.Padrao))
                        Registrar(achados, jaVisto, regra, "classe", janela.ClassName,
                            $"{janela.Title} · {dono?.Caminho ?? $"pid {janela.ProcessId}"}");
            }
        }

        var driversCheat = porAlvo["driver"].ToList();
        if (driversCheat.Count > 0)
            foreach (var driver in Drivers())
            {
                // Matching uses the lowercased name, while the finding keeps the driver name as
                // reported.
                var minusculo = driver.ToLowerInvariant();
                foreach (var regra in driversCheat)
                    if (Casa(regra.Modo, minusculo, regra.Padrao))
                        Registrar(achados, jaVisto, regra, "driver", driver, "driver carregado no kernel");
            }

        // The module and injection checks run only for a positive game pid and reuse jaVisto, so
        // findings are not duplicated across checks.
        if (jogoPid > 0)
        {
            achados.AddRange(ModulosEstranhos(jogoPid, diretorioDoCliente, regras, jaVisto));
            achados.AddRange(AntiCheatInjecao.Examinar(regras, jogoPid, jaVisto));
        }

        return achados;
    }

    /// <summary>
    /// Keyed by path without regard to case; being static, entries outlive a single call to Varrer.
    /// </summary>
    private static readonly Dictionary<string, string> HashCache =
        new(StringComparer.OrdinalIgnoreCase);

    /// Uma foto do processo na hora da varredura. O caminho chega em minúsculas já aqui,
    /// porque cada checagem o compara ao menos uma vez contra dezenas de regras.
    private sealed record ProcessoVisto(int Id, string Nome, string Caminho, string CaminhoMinusculo,
        string Identidade);

    /// <summary>
    /// Each Process object is disposed as soon as its id, name, path and identity are copied into a
    /// record. A process that exits mid-enumeration throws on Id or ProcessName and is dropped; if
    /// the enumeration itself fails, an empty list is returned.
    /// </summary>
    private static List<ProcessoVisto> Processos(int euMesmo)
    {
        var processos = new List<ProcessoVisto>();
        Process[] todos;
        try { todos = Process.GetProcesses(); }
        catch (InvalidOperationException) { return processos; }

        foreach (var processo in todos)
            using (processo)
            {
                int id;
                string nome;
                try { id = processo.Id; nome = processo.ProcessName; }
                catch (InvalidOperationException) { continue; }
                // Skips the launcher's own process and every id of 4 or below.
                if (id == euMesmo || id <= 4) continue;
                var caminho = AntiCheatNative.ProcessPath(id);
                processos.Add(new ProcessoVisto(id, nome.ToLowerInvariant(), caminho,
                    caminho.ToLowerInvariant(), Identidade(caminho)));
            }
        return processos;
    }

    /// Empresa, produto, descrição e nomes originais gravados nos recursos de versão do
    /// executável, em minúsculas e separados por " | ".
    private static string Identidade(string caminho)
    {
        // An empty path yields "", which makes the company checks in Varrer skip the process.
        if (caminho.Length == 0) return "";
        try
        {
            var versao = FileVersionInfo.GetVersionInfo(caminho);
            string[] partes =
                [versao.CompanyName, versao.ProductName, versao.FileDescription,
                 versao.OriginalFilename, versao.InternalName];
            // Blank fields are dropped; for example, with only CompanyName "Abc" and
            // FileDescription "Tool" set, the result is "abc | tool".
            return string.Join(" | ", partes.Where(parte => !string.IsNullOrWhiteSpace(parte)))
                .ToLowerInvariant();
        }
        catch (Exception excecao) when (excecao is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return "";
        }
    }

    private static IReadOnlyList<AntiCheatNative.WindowInfo> Janelas()
    {
        // Any failure of the native call yields an empty list, so the scan continues without
        // window findings.
        try { return AntiCheatNative.VisibleWindows(); }
        catch (Exception) { return []; }
    }

    private static IReadOnlyList<string> Drivers()
    {
        // Any failure yields an empty list, so the driver rules are simply not applied.
        try { return AntiCheatNative.LoadedDrivers(); }
        catch (Exception) { return []; }
    }

    /// Módulos carregados no jogo que não vêm da pasta do cliente, nem de uma raiz de
    /// confiança, nem de um caminho ignorado pelas regras.
    private static IEnumerable<AntiCheatFinding> ModulosEstranhos(int jogoPid, string diretorioDoCliente,
        AntiCheatRuleSet regras, HashSet<string> jaVisto)
    {
        // The prefix test ends in one backslash, so a sibling folder whose name starts the same is
        // not taken for the client's. An empty directory turns off the client-folder exemption.
        var doCliente = string.IsNullOrWhiteSpace(diretorioDoCliente)
            ? "" : diretorioDoCliente.TrimEnd('\\', '/').ToLowerInvariant() + "\\";
        var confiaveis = regras.RaizesDeConfianca();
        IReadOnlyList<string> modulos;
        try { modulos = AntiCheatNative.ProcessModules(jogoPid); }
        catch (Exception) { yield break; }

        foreach (var modulo in modulos)
        {
            var minusculo = modulo.ToLowerInvariant();
            // An ordinal comparison is enough here because both the module path and the prefix are
            // already lowercase.
            if (doCliente.Length > 0 && minusculo.StartsWith(doCliente, StringComparison.Ordinal)) continue;
            if (regras.Ignorado(minusculo)) continue;
            if (confiaveis.Any(raiz => minusculo.StartsWith(raiz, StringComparison.Ordinal))) continue;
            // The "modulo|" prefix keeps these keys apart from the rule-id|name keys that
            // Registrar adds to the same set.
            if (!jaVisto.Add("modulo|" + minusculo)) continue;
            yield return new AntiCheatFinding("modulo", "", "DLL de pasta do usuário carregada no jogo", "medio",
                Path.GetFileName(modulo), modulo, "").Cortado();
        }
    }

    /// <summary>
    /// The mode is compared without regard to case: "igual" tests equality, "prefixo" tests the
    /// start, and any other mode falls back to containment; for example, mode "x" with text
    /// "abc.exe" and pattern "c.e" matches.
    /// </summary>
    private static bool Casa(string modo, string texto, string padrao) => modo.ToLowerInvariant() switch
    {
        "igual" => string.Equals(texto, padrao, StringComparison.OrdinalIgnoreCase),
        "prefixo" => texto.StartsWith(padrao, StringComparison.OrdinalIgnoreCase),
        _ => texto.Contains(padrao, StringComparison.OrdinalIgnoreCase),
    };

    private static void Registrar(List<AntiCheatFinding> achados, HashSet<string> jaVisto,
        AntiCheatRule regra, string tipo, string nome, string detalhe, string hash = "")
    {
        // The key is rule id plus name in lowercase, so two processes with the same name matched
        // by one rule give one finding, while two rules matching that name give two.
        if (!jaVisto.Add((regra.Id + "|" + nome).ToLowerInvariant())) return;
        achados.Add(new AntiCheatFinding(tipo, regra.Id, regra.Rotulo, regra.Nivel, nome, detalhe, hash).Cortado());
    }
}
