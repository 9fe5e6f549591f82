using System.IO;
using System.Text;

namespace MetalLauncher.AntiCheat;

/// <summary>
/// Procura indícios de injeção no jogo vigiado. Usa só o que o Windows oferece
/// aos processos comuns: "quem segura um handle para o jogo", a lista de
/// regiões de memória e o código que o Windows carregou de verdade. Onde faltar
/// permissão, nada é marcado.
/// </summary>
public static class AntiCheatInjecao
{
    private static readonly HashSet<string> RegioesConhecidas = [];
    private static int _pidDaLinhaDeBase;
    private static DateTime _ultimaConferenciaDeCodigo = DateTime.MinValue;
    private static string _arquivoDoCodigo = "";

    // PROCESS_VM_OPERATION + PROCESS_VM_WRITE + PROCESS_CREATE_THREAD +
    // PROCESS_DUP_HANDLE + PROCESS_SUSPEND_RESUME: o que injeção ou leitura de memória alheia exige.
    private const uint DireitosDeEscrita = AntiCheatNative.AcessoOperarMemoria | AntiCheatNative.AcessoEscreverMemoria
        | AntiCheatNative.AcessoCriarThread | AntiCheatNative.AcessoDuplicarHandle | AntiCheatNative.AcessoSuspender;

    public static IReadOnlyList<AntiCheatFinding> Examinar(
        AntiCheatRuleSet regras, int jogoPid, HashSet<string> jaVisto)
    {
        var achados = new List<AntiCheatFinding>();
        var deteccao = regras.Deteccao;
        if (!deteccao.Ativo || jogoPid <= 0)
            return achados;

        // Disposing the target closes the process handle once every check has run. If it cannot be
        // opened, nothing is reported.
        using var alvo = AntiCheatNative.Alvo.Abrir(jogoPid);
        if (!alvo.Aberto)
            return achados;

        var (baseDoModulo, caminhoDoJogo) = alvo.ModuloPrincipal(jogoPid);
        // The fallback name keeps findings labelled when the main module path cannot be read.
        var nomeDoJogo = caminhoDoJogo.Length > 0 ? Path.GetFileName(caminhoDoJogo) : "jogo";

        if (deteccao.Depurador)
            Depurador(achados, jaVisto, alvo, nomeDoJogo);

        if (deteccao.Handles)
            Handles(achados, jaVisto, alvo, regras, deteccao, jogoPid, nomeDoJogo);

        if (deteccao.Memoria)
            Memoria(achados, jaVisto, alvo, deteccao, jogoPid, nomeDoJogo);

        if (deteccao.Codigo && baseDoModulo != 0)
            Codigo(achados, jaVisto, alvo, deteccao, baseDoModulo, caminhoDoJogo, nomeDoJogo);

        return achados;
    }

    /// <summary>Esquecido ao trocar de jogo ou ao zerar a sessão.</summary>
    public static void Esquecer()
    {
        lock (RegioesConhecidas)
        {
            RegioesConhecidas.Clear();
            _pidDaLinhaDeBase = 0;
            _ultimaConferenciaDeCodigo = DateTime.MinValue;
        }
    }

    // ------------------------------------------------------------- depurador

    private static void Depurador(
        List<AntiCheatFinding> achados, HashSet<string> jaVisto, AntiCheatNative.Alvo alvo,
        string nomeDoJogo)
    {
        // Both false and null (unknown) count as no debugger, so a failed query never produces a
        // finding.
        if (alvo.DepuradorAnexado() != true)
            return;

        Somar(achados, jaVisto, "depurador", "Depurador anexado ao jogo", "alto", nomeDoJogo,
            "um processo anexou-se ao jogo como depurador (CheckRemoteDebuggerPresent)");
    }

    // ---------------------------------------------------------------- handles

    private static void Handles(
        List<AntiCheatFinding> achados, HashSet<string> jaVisto, AntiCheatNative.Alvo alvo,
        AntiCheatRuleSet regras, AntiCheatDeteccao config, int jogoPid, string nomeDoJogo)
    {
        var caminhos = new Dictionary<int, string>();
        var contados = 0;
        // The filter drops holders whose path cannot be read or that the rules ignore. Paths are
        // cached by pid so the loop below does not query them again.
        IEnumerable<AntiCheatNative.DonoDeHandle> segurados = alvo.QuemMeSegura(jogoPid, pid =>
        {
            if (!caminhos.TryGetValue(pid, out var caminho))
                caminhos[pid] = caminho = AntiCheatNative.ProcessPath(pid);
            return caminho.Length > 0 && !regras.Ignorado(caminho);
        });

        // Holders with any write-type right sort first, so the per-type cap keeps the most serious
        // ones when there are many.
        foreach (var (pid, acesso) in segurados.OrderByDescending(dono => dono.Acesso & DireitosDeEscrita))
        {
            if (contados >= config.MaximoPorTipo)
                break;

            if (!caminhos.TryGetValue(pid, out var caminho))
                caminhos[pid] = caminho = AntiCheatNative.ProcessPath(pid);
            if (caminho.Length == 0)
                continue;

            var escrita = (acesso & DireitosDeEscrita) != 0;
            var leitura = (acesso & AntiCheatNative.AcessoLerMemoria) != 0;

            // Handles with neither read nor write-type rights, such as query-only handles, are not
            // reported.
            if (!escrita && !leitura)
                continue;

            var rotulo = escrita
                ? "Programa com acesso de ESCRITA à memória do jogo"
                : "Programa lendo a memória do jogo";

            // Only a holder actually reported counts toward the cap; a repeat takes no slot.
            if (Somar(achados, jaVisto, "handle", rotulo,
                escrita ? "alto" : "medio", Path.GetFileName(caminho),
                $"{caminho} · pid {pid} · {Direitos(acesso)} · alvo {nomeDoJogo}"))
                contados++;
        }
    }

    private static string Direitos(uint acesso)
    {
        var partes = new List<string>(5);
        if ((acesso & AntiCheatNative.AcessoLerMemoria) != 0) partes.Add("ler");
        if ((acesso & AntiCheatNative.AcessoEscreverMemoria) != 0) partes.Add("escrever");
        if ((acesso & AntiCheatNative.AcessoOperarMemoria) != 0) partes.Add("alterar protecao");
        if ((acesso & AntiCheatNative.AcessoCriarThread) != 0) partes.Add("criar thread");
        if ((acesso & AntiCheatNative.AcessoDuplicarHandle) != 0) partes.Add("duplicar handle");
        if ((acesso & AntiCheatNative.AcessoSuspender) != 0) partes.Add("suspender");
        // When none of the listed bits is present, the raw mask is shown in hex so the detail is
        // never empty.
        return partes.Count > 0 ? string.Join("+", partes) : $"acesso 0x{acesso:X}";
    }

    // ----------------------------------------------------------------- memória

    private static void Memoria(
        List<AntiCheatFinding> achados, HashSet<string> jaVisto, AntiCheatNative.Alvo alvo,
        AntiCheatDeteccao config, int jogoPid, string nomeDoJogo)
    {
        // The size floor is at least one 4096-byte page, even if the configuration asks for less.
        var (total, regioes) = alvo.RegioesExecutaveis(
            (ulong)Math.Max(4096, config.MemoriaMinimoBytes));

        // A primeira leitura depois de abrir o jogo vira a linha de base: são as
        // regiões que o próprio jogo, o Windows e os controladores já deixaram
        // disponíveis. Depois disso, o que aparece de novo é o que foi posto lá
        // depois que o jogo começou.
        bool novaLinhaDeBase;
        var novas = new List<AntiCheatNative.RegiaoExecutavel>();
        lock (RegioesConhecidas)
        {
            // A change of pid starts a new baseline. A reused set from another process would
            // report every region as new.
            novaLinhaDeBase = _pidDaLinhaDeBase != jogoPid;
            if (novaLinhaDeBase)
            {
                RegioesConhecidas.Clear();
                _pidDaLinhaDeBase = jogoPid;
            }

            foreach (var regiao in regioes)
            {
                // The key includes size and protection. A region at the same address that grows or
                // changes protection counts as new.
                var chave = $"{regiao.Endereco:X}|{regiao.Tamanho:X}|{regiao.Protecao:X}";
                // During the baseline pass every region is recorded but none goes into the new
                // list.
                if (RegioesConhecidas.Add(chave) && !novaLinhaDeBase)
                    novas.Add(regiao);
            }

            // Jogos abrem e fecham muita memória; o conjunto cresceria sem fim.
            // Zerado, a próxima passada refaz a linha de base.
            if (RegioesConhecidas.Count > 4096)
            {
                RegioesConhecidas.Clear();
                _pidDaLinhaDeBase = 0;
            }
        }

        // On the baseline pass only regions that look like PE images are reported. The rest of
        // what is already mapped is accepted as the baseline.
        var candidatas = novaLinhaDeBase ? regioes.Where(regiao => regiao.ParecePE).ToList() : novas;

        // DLL mapeada à mão primeiro, depois regiões maiores e de execução mais
        // ousada: o que mais tem cara de injeção.
        var contadas = 0;
        foreach (var regiao in candidatas.OrderByDescending(regiao => regiao.ParecePE)
                                         .ThenByDescending(regiao => regiao.Tamanho))
        {
            if (contadas >= config.MaximoPorTipo)
                break;

            // The first matching arm wins. A PE-looking region is "alto" even if it is also
            // writable and executable.
            var (nivel, motivo) = regiao switch
            {
                { ParecePE: true } => ("alto", "DLL mapeada à mão dentro do jogo"),
                { EscritaEExecucao: true } => ("alto", "Memória com escrita e execução no jogo"),
                { Tamanho: >= 64 * 1024 } => ("medio", "Memória executável sem arquivo no jogo"),
                _ => ("informativo", "Memória executável sem arquivo no jogo"),
            };

            // A region folded into an earlier finding of the same label takes no slot.
            if (Somar(achados, jaVisto, "memoria", motivo, nivel,
                $"{nomeDoJogo} · {Protecao(regiao.Protecao)} {Tamanho(regiao.Tamanho)}",
                $"0x{regiao.Endereco:X} · {(regiao.Mapeada ? "mapeada" : "privada")} · " +
                $"primeiros bytes {Convert.ToHexString(regiao.Primeiros)}"))
                contadas++;
        }

        // This summary notes how many new regions the cap left out of the individual findings.
        if (!novaLinhaDeBase && novas.Count > config.MaximoPorTipo)
            Somar(achados, jaVisto, "memoria", "Várias regiões executáveis novas no jogo", "medio",
                $"{nomeDoJogo} · {novas.Count} regiões novas",
                $"{total} região(ões) executável(is) sem arquivo no total");
    }

    private static string Protecao(uint protecao)
    {
        // Only the low byte holds the base protection. Modifier bits above it are ignored for the
        // short name but kept in the hex fallback.
        var basica = protecao & 0xFF;
        return basica switch
        {
            0x10 => "X",
            0x20 => "RX",
            0x40 => "RWX",
            0x80 => "WCX",
            _ => $"0x{protecao:X}",
        };
    }

    /// <summary>
    /// Integer division rounds down: 1536 bytes shows as "1 KB" and 500 bytes as "0 KB".
    /// </summary>
    private static string Tamanho(ulong bytes) =>
        bytes < 1024 * 1024 ? $"{bytes / 1024} KB" : $"{bytes / (1024 * 1024)} MB";

    // ------------------------------------------------------------------ código

    /// <summary>
    /// Compara as seções executáveis do jogo, lidas de volta do processo, com o
    /// que está no arquivo, aplicando as realocações quando o jogo foi carregado
    /// em outro endereço. Editor de memória troca estes bytes sem mexer no
    /// arquivo, e a injeção convencional os redireciona para uma DLL.
    /// </summary>
    private static void Codigo(
        List<AntiCheatFinding> achados, HashSet<string> jaVisto, AntiCheatNative.Alvo alvo,
        AntiCheatDeteccao config, ulong baseDoModulo, string caminhoDoJogo, string nomeDoJogo)
    {
        // The comparison runs at most once every 60 seconds or more. The timestamp is shared by
        // all games; Esquecer resets it to MinValue so the next call checks at once.
        if (DateTime.UtcNow - _ultimaConferenciaDeCodigo <
            TimeSpan.FromSeconds(Math.Max(60, config.CodigoACadaSegundos)))
            return;

        _ultimaConferenciaDeCodigo = DateTime.UtcNow;
        var imagem = ImagemDoArquivo(caminhoDoJogo);
        if (imagem == null || imagem.Secoes.Count == 0)
            return;

        // This is the load shift. For example, a file base of 0x140000000 loaded at 0x7FF600000000
        // gives 0x7FF4C0000000. A negative shift wraps, and adding it back as ulong or uint still
        // lands on the right address modulo the width.
        var deslocamento = unchecked((long)(baseDoModulo - imagem.Base));
        var divergencias = 0;
        var exemplos = new List<string>(4);

        foreach (var secao in imagem.Secoes)
        {
            var lida = LerEmPedacos(alvo, baseDoModulo + secao.Rva, secao.Bytes.Length);
            // One unreadable section abandons the whole comparison, with no finding, rather than
            // comparing a partial image.
            if (lida.Length == 0)
                return;   // sem leitura da imagem, não há o que comparar

            var esperado = deslocamento == 0 ? secao.Bytes : Realocar(secao, imagem.Realocacoes, deslocamento);

            // lida has the same length as the section bytes because exactly that many were
            // requested, so esperado[i] is always in range.
            for (var i = 0; i < lida.Length; i++)
                if (lida[i] != esperado[i])
                {
                    divergencias++;
                    if (exemplos.Count < 4)
                        exemplos.Add($"{secao.Nome}+0x{i:X}");
                }
        }

        if (divergencias == 0)
            return;

        // A count up to the limit (at least 64 bytes) is "alto". Above it, the finding drops to
        // "informativo".
        var relevante = divergencias <= Math.Max(64, config.CodigoLimiarBytes);
        Somar(achados, jaVisto, "codigo",
            relevante ? "Código do jogo alterado em memória" : "Código do jogo diverge do arquivo",
            relevante ? "alto" : "informativo", nomeDoJogo,
            $"{divergencias} byte(s) diferentes do arquivo em disco · {string.Join(", ", exemplos)}");
    }

    /// <summary>
    /// Lê em pedaços de 64 KB; para quando um pedaço vem incompleto: não
    /// comparamos com algo que não lemos.
    /// </summary>
    private static byte[] LerEmPedacos(AntiCheatNative.Alvo alvo, ulong endereco, int tamanho)
    {
        var buffer = new byte[tamanho];
        var feito = 0;
        while (feito < tamanho)
        {
            const int passo = 64 * 1024;
            var pedido = Math.Min(passo, tamanho - feito);
            var lido = alvo.Ler(endereco + (uint)feito, pedido);
            // A short read of any chunk discards everything read so far, and the caller treats an
            // empty result as unreadable.
            if (lido.Length != pedido)
                return [];

            lido.CopyTo(buffer, feito);
            feito += pedido;
        }

        return buffer;
    }

    private static Imagem? ImagemDoArquivo(string caminho)
    {
        if (caminho.Length == 0)
            return null;

        try
        {
            var info = new FileInfo(caminho);
            if (!info.Exists)
                return null;

            // The file is parsed again only when its path, length or last write time changes.
            var chave = $"{caminho}|{info.Length}|{info.LastWriteTimeUtc.Ticks}";
            if (chave == _arquivoDoCodigo)
                return _imagem;

            _imagem = Analisar(File.ReadAllBytes(caminho));
            _arquivoDoCodigo = chave;
            return _imagem;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or ArgumentException or OutOfMemoryException)
        {
            return null;
        }
    }
    private static Imagem? _imagem;

    /// <summary>O trecho do arquivo que o jogo carrega para a memória: as seções executáveis.</summary>
    private sealed record Secao(string Nome, uint Rva, byte[] Bytes);

    /// <summary>Onde o arquivo aponta endereços: o que o Windows ajusta ao carregá-lo em outro lugar.</summary>
    private sealed record Realocacao(uint Rva, bool Longa);

    private sealed record Imagem(ulong Base, List<Secao> Secoes, List<Realocacao> Realocacoes);

    private static Imagem? Analisar(byte[] bytes)
    {
        if (bytes.Length < 64 || bytes[0] != 'M' || bytes[1] != 'Z')
            return null;

        // The offset of the PE signature is stored at 60.
        var deslocamento = BitConverter.ToInt32(bytes, 60);
        // 264 bytes past the signature cover the 24-byte file header plus a full 240-byte PE32+
        // optional header, so every fixed read below stays in bounds.
        if (deslocamento <= 0 || deslocamento + 264 > bytes.Length)
            return null;

        if (bytes[deslocamento] != 'P' || bytes[deslocamento + 1] != 'E')
            return null;

        // Number of sections is at +6 and SizeOfOptionalHeader at +20 of the file header.
        var numeroDeSecoes = BitConverter.ToUInt16(bytes, deslocamento + 6);
        var tamanhoDoCabecalho = BitConverter.ToUInt16(bytes, deslocamento + 20);

        var opcional = deslocamento + 24;
        // PE32+ começa em 0x20b; PE32, em 0x10b.
        var magia = BitConverter.ToUInt16(bytes, opcional);
        ulong baseImagem = magia == 0x20B
            ? BitConverter.ToUInt64(bytes, opcional + 24)   // ImageBase em PE32+
            : BitConverter.ToUInt32(bytes, opcional + 28);  // ImageBase em PE32

        // The data directories start 112 bytes into a PE32+ optional header and 96 into a PE32
        // one. Each entry is 8 bytes: RVA, then size.
        var pastas = opcional + (magia == 0x20B ? 112 : 96);
        // Diretório 5: tabela de base relocations.
        var relocRva = BitConverter.ToUInt32(bytes, pastas + 5 * 8);
        var relocTamanho = BitConverter.ToUInt32(bytes, pastas + 5 * 8 + 4);

        var secoes = new List<Secao>();
        var secoesBrutas = new List<(uint Rva, uint Bruto, uint Tamanho)>();
        // The section table follows the optional header at its declared size. Each entry is 40
        // bytes.
        var tabela = opcional + tamanhoDoCabecalho;
        for (var i = 0; i < numeroDeSecoes; i++)
        {
            var reg = tabela + i * 40;
            if (reg + 40 > bytes.Length)
                break;

            // VirtualSize, VirtualAddress, SizeOfRawData, PointerToRawData, Characteristics
            var tamanhoVirtual = BitConverter.ToUInt32(bytes, reg + 8);
            var secaoVirtual = BitConverter.ToUInt32(bytes, reg + 12);
            var tamanhoBruto = BitConverter.ToUInt32(bytes, reg + 16);
            var posicaoBruta = BitConverter.ToUInt32(bytes, reg + 20);
            var caracteristicas = BitConverter.ToUInt32(bytes, reg + 36);

            // Every section is recorded, not only executable ones, because the relocation table
            // usually sits in a non-executable section.
            secoesBrutas.Add((secaoVirtual, posicaoBruta, tamanhoBruto));

            // Só as seções executáveis (IMAGE_SCN_MEM_EXECUTE) são comparadas.
            if ((caracteristicas & 0x20000000) == 0)
                continue;

            // Only bytes present both in the file and in memory are compared. A VirtualSize of 0
            // falls back to the raw size.
            var copiar = (int)Math.Min(tamanhoBruto, tamanhoVirtual == 0 ? tamanhoBruto : tamanhoVirtual);
            if (copiar <= 0 || (ulong)posicaoBruta + (uint)copiar > (ulong)bytes.Length)
                continue;

            var nome = Encoding.ASCII.GetString(bytes, reg, 8).TrimEnd('\0', ' ');
            secoes.Add(new Secao(
                nome.Length > 0 ? nome : $"secao{i}",
                secaoVirtual,
                bytes[(int)posicaoBruta..((int)posicaoBruta + copiar)]));
        }

        return new Imagem(baseImagem, secoes, Realocacoes(bytes, secoesBrutas, relocRva, relocTamanho));
    }

    /// <summary>Lê a tabela de relocações do próprio arquivo, já convertida para endereços virtuais.</summary>
    private static List<Realocacao> Realocacoes(
        byte[] bytes, List<(uint Rva, uint Bruto, uint Tamanho)> secoes, uint relocRva, uint relocTamanho)
    {
        var lista = new List<Realocacao>();
        if (relocRva == 0 || relocTamanho == 0)
            return lista;

        // O diretório de relocação aponta para endereço VIRTUAL; no arquivo ele
        // mora numa seção, e é por lá que os blocos precisam ser lidos.
        int inicio = -1;
        foreach (var (rva, bruto, tamanho) in secoes)
        {
            // The file offset is found through the raw size of the section that holds the RVA. If
            // several match, the last one wins.
            if (relocRva >= rva && relocRva < rva + tamanho)
                inicio = (int)(bruto + (relocRva - rva));
        }

        if (inicio < 0 || inicio + (long)relocTamanho > bytes.Length)
            return lista;

        var fim = inicio + (int)relocTamanho;
        var pos = inicio;
        while (pos + 8 <= fim)
        {
            var paginaRva = BitConverter.ToUInt32(bytes, pos);
            var blocoTamanho = BitConverter.ToUInt32(bytes, pos + 4);
            // A block shorter than its own 8-byte header would never advance the loop, so parsing
            // stops there.
            if (blocoTamanho < 8 || pos + blocoTamanho > fim)
                break;

            for (var i = pos + 8; i + 2 <= pos + blocoTamanho; i += 2)
            {
                var item = BitConverter.ToUInt16(bytes, i);
                // The top 4 bits hold the type and the low 12 bits the offset within the page.
                // Other types, such as padding entries, are skipped.
                var tipo = item >> 12;

                // HIGHLOW (3) em 32 bits; DIR64 (10) em 64 bits.
                if (tipo == 3 || tipo == 10)
                    lista.Add(new Realocacao(paginaRva + (uint)(item & 0x0FFF), tipo == 10));
            }

            pos += (int)blocoTamanho;
        }

        return lista;
    }

    private static readonly Dictionary<string, byte[]> Realocadas = new();

    private static byte[] Realocar(Secao secao, List<Realocacao> realocacoes, long deslocamento)
    {
        var chave = $"{secao.Nome}|{secao.Rva}|{deslocamento}";
        // The lock is not held while copying. Two threads may build the same entry, but both
        // produce identical bytes.
        lock (Realocadas)
        {
            if (Realocadas.TryGetValue(chave, out var pronta))
                return pronta;
        }

        var copia = (byte[])secao.Bytes.Clone();
        foreach (var reloc in realocacoes)
        {
            // Relocations outside the section, or straddling its end, are skipped so the writes
            // stay inside the copy.
            if (reloc.Rva < secao.Rva)
                continue;

            var onde = (long)reloc.Rva - secao.Rva;
            var largura = reloc.Longa ? 8 : 4;
            if (onde + largura > copia.Length)
                continue;

            if (reloc.Longa)
                BitConverter.TryWriteBytes(copia.AsSpan((int)onde),
                    BitConverter.ToUInt64(copia, (int)onde) + (ulong)deslocamento);
            else
                BitConverter.TryWriteBytes(copia.AsSpan((int)onde),
                    BitConverter.ToUInt32(copia, (int)onde) + (uint)deslocamento);
        }

        lock (Realocadas)
        {
            // The cache is cleared whole once it passes 8 entries, so it holds at most 9 relocated
            // sections.
            if (Realocadas.Count > 8)
                Realocadas.Clear();
            Realocadas[chave] = copia;
        }
        return copia;
    }

    // ----------------------------------------------------------------- achados

    /// <summary>False when the same finding was already counted.</summary>
    private static bool Somar(
        List<AntiCheatFinding> achados, HashSet<string> jaVisto, string tipo, string rotulo,
        string nivel, string nome, string detalhe)
    {
        // O mesmo programa segurando várias vezes, ou a mesma região marcada a
        // cada passada, vira um achado só; caso contrário a lista repete cada um.
        if (!jaVisto.Add((tipo + "|" + nome).ToLowerInvariant()))
            return false;

        achados.Add(new AntiCheatFinding(tipo, "", rotulo, nivel, nome, detalhe, "").Cortado());
        return true;
    }
}
