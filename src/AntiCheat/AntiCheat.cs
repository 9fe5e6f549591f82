using System.Text.Json.Serialization;

namespace MetalLauncher.AntiCheat;

/// <summary>
/// Uma regra de detecção de processo externo: o padrão a buscar e o
/// tipo de alvo a comparar com ele.
/// </summary>
public sealed record AntiCheatRule(
    [property: JsonPropertyName("id")]     string Id,
    [property: JsonPropertyName("rotulo")] string Rotulo,
    [property: JsonPropertyName("alvo")]   string Alvo,
    [property: JsonPropertyName("modo")]   string Modo,
    [property: JsonPropertyName("padrao")] string Padrao,
    [property: JsonPropertyName("nivel")]  string Nivel)
{
    /// <summary>
    /// Alvo is matched case-insensitively, so "Processo" is accepted. Modo and Nivel are not
    /// checked.
    /// </summary>
    private static readonly HashSet<string> Alvos =
        new(StringComparer.OrdinalIgnoreCase)
        { "processo", "caminho", "janela", "classe", "empresa", "hash", "driver" };

    /// <summary>Regra carregável: alvo conhecido e padrão com corpo de busca.</summary>
    public bool Valida =>
        !string.IsNullOrWhiteSpace(Id) &&
        !string.IsNullOrWhiteSpace(Padrao) &&
        Padrao.Trim().Length >= 3 &&
        Alvos.Contains(Alvo);
}

/// <summary>
/// Configuração do scanner anti-cheat, no formato da rede:
/// <c>ativo</c>, <c>intervalo_s</c>, <c>assinatura</c>, <c>regras[]</c> e
/// <c>ignorar[]</c>.
/// </summary>
public sealed class AntiCheatRuleSet
{
    /// <summary>Desligado vale igual a ausente: scanner e telas ficam quietos.</summary>
    [JsonPropertyName("ativo")]
    public bool Ativo { get; init; } = true;

    /// <summary>Assinatura própria do JSON.</summary>
    [JsonPropertyName("assinatura")]          public string Assinatura          { get; init; } = "";

    /// <summary>Intervalo do scanner entre uma varredura e a seguinte.</summary>
    [JsonPropertyName("intervalo_s")]         public int IntervaloSegundos      { get; init; } = 60;
    [JsonPropertyName("regras")]              public List<AntiCheatRule> Regras { get; init; } = new();
    [JsonPropertyName("ignorar")]
    public List<string> Ignorar { get; init; } = new();
    [JsonPropertyName("raizes_confiaveis")]
    public List<string> RaizesConfiaveis { get; init; } = new();
    [JsonPropertyName("deteccao")]
    public AntiCheatDeteccao Deteccao { get; init; } = new();

    /// <summary>
    /// Intervalo do scanner entre uma varredura e a seguinte, limitado a
    /// [20s, 300s]: abaixo de 20s vira 20s; acima de 300s vira 300s.
    /// </summary>
    public TimeSpan Intervalo => TimeSpan.FromSeconds(
        Math.Clamp(IntervaloSegundos, 20, 300));

    /// <summary>
    /// true se o caminho for vazio ou bater com alguma fração ignorada
    /// (comparada com o caminho em minúsculas).
    /// </summary>
    public bool Ignorado(string? caminho)
    {
        // A missing path counts as ignored, so entries without a path are never flagged.
        if (string.IsNullOrEmpty(caminho)) return true;

        // Ignore entries must already be lowercase to match. Only the path is lowered, and the
        // ordinal comparison is case-sensitive.
        string minusculo = caminho.ToLowerInvariant();
        return Ignorar.Any(trecho =>
            !string.IsNullOrWhiteSpace(trecho) &&
            minusculo.Contains(trecho, StringComparison.Ordinal));
    }

    /// <summary>
    /// Prefixos de caminho (minúsculos) que já são confiança por si só —
    /// Windows e Program Files, resolvidos do próprio ambiente e terminados
    /// em <c>\</c>, mais as raízes confiáveis da configuração. Calculado uma vez.
    /// </summary>
    public IReadOnlyList<string> RaizesDeConfianca()
    {
        // The first result is cached, so later changes to RaizesConfiaveis are not seen.
        if (_raizes is not null) return _raizes;

        var raizes = new List<string>();
        foreach (Environment.SpecialFolder pasta in new[]
        {
            Environment.SpecialFolder.Windows,
            Environment.SpecialFolder.ProgramFiles,
            Environment.SpecialFolder.ProgramFilesX86
        })
        {
            string caminho = Environment.GetFolderPath(pasta);
            // GetFolderPath returns an empty string for a folder the system lacks. Skipping it
            // avoids adding a bare "\" prefix.
            if (caminho.Length == 0) continue;

            // Trailing backslashes are stripped and exactly one is added, so "C:\Windows\" becomes
            // "c:\windows\". A prefix test then won't also match "c:\windowsold".
            raizes.Add(caminho.TrimEnd('\\').ToLowerInvariant() + "\\");
        }

        // Configured roots are only lowercased. No separator is added, so they match exactly as
        // written.
        raizes.AddRange(RaizesConfiaveis
            .Where(raiz => !string.IsNullOrWhiteSpace(raiz))
            .Select(raiz => raiz.ToLowerInvariant()));

        _raizes = raizes;
        return raizes;
    }
    private List<string>? _raizes;

    /// <summary>Texto JSON → conjunto; null se não montar o formato.</summary>
    public static AntiCheatRuleSet? Parse(string json)
    {
        try
        {
            AntiCheatRuleSet? ruleSet = System.Text.Json.JsonSerializer.Deserialize<AntiCheatRuleSet>(json);
            // A JSON literal null deserializes to null rather than throwing.
            if (ruleSet is null) return null;
            // Invalid or null rules are dropped one by one, so one bad entry doesn't reject the
            // whole set. Fields missing from the JSON keep their initializer defaults.
            ruleSet.Regras.RemoveAll(regra => regra is null || !regra.Valida);
            return ruleSet;
        }
        catch (System.Text.Json.JsonException) { return null; }
    }

    /// <summary>
    /// O que o scanner toma como "sem regras": desligado, com a detecção
    /// também desligada.
    /// </summary>
    public static readonly AntiCheatRuleSet Vazio = new()
    {
        Ativo = false,
        Deteccao = AntiCheatDeteccao.Desligada
    };
}

/// <summary>
/// Opções de detecção — o que o agente procura, e o quanto gasta até achar.
/// <see cref="Desligada"/> é a opção com tudo inativo.
/// </summary>
public sealed class AntiCheatDeteccao
{
    [JsonPropertyName("ativo")]            public bool Ativo                 { get; init; } = true;
    [JsonPropertyName("handles")]          public bool Handles               { get; init; } = true;
    [JsonPropertyName("memoria")]          public bool Memoria               { get; init; } = true;
    [JsonPropertyName("depurador")]        public bool Depurador             { get; init; } = true;
    [JsonPropertyName("codigo")]                   public bool Codigo                { get; init; } = true;
    [JsonPropertyName("memoria_minimo_bytes")]     public int  MemoriaMinimoBytes    { get; init; } = 4096;
    /// <summary>Código: a cada quantos segundos vale repetir.</summary>
    [JsonPropertyName("codigo_a_cada_s")]          public int  CodigoACadaSegundos   { get; init; } = 300;
    /// <summary>Código: a partir de quantos bytes de diferença vale aviso.</summary>
    [JsonPropertyName("codigo_limiar_bytes")]      public int  CodigoLimiarBytes     { get; init; } = 4096;
    [JsonPropertyName("maximo_por_tipo")]  public int  MaximoPorTipo         { get; init; } = 5;

    /// <summary>
    /// Only the master switch is off. Handles, Memoria and the other flags keep their true
    /// defaults, so readers must test Ativo first.
    /// </summary>
    public static readonly AntiCheatDeteccao Desligada = new()
        { Ativo = false };
}

/// <summary>
/// O recurso (<c>tipo</c>) que casou a regra, com o nome que a máquina
/// mostrou. <see cref="Cortado"/> limita o tamanho de cada campo.
/// </summary>
public sealed record AntiCheatFinding(
    [property: JsonPropertyName("tipo")]    string Tipo,
    [property: JsonPropertyName("regra")]   string Regra,
    [property: JsonPropertyName("rotulo")]  string Rotulo,
    [property: JsonPropertyName("nivel")]   string Nivel,
    [property: JsonPropertyName("nome")]    string Nome,
    [property: JsonPropertyName("detalhe")] string Detalhe,
    [property: JsonPropertyName("hash")]    string Hash)
{
    /// <summary>
    /// Tipo is copied unchanged. For example, a 300-character Nome keeps its first 260.
    /// </summary>
    public AntiCheatFinding Cortado() => this with
    {
        Regra   = Corta(Regra,   64),
        Rotulo  = Corta(Rotulo,  96),
        Nivel   = Corta(Nivel,   16),
        Nome    = Corta(Nome,   260),
        Detalhe = Corta(Detalhe,512),
        Hash    = Corta(Hash,    64)
    };

    /// <summary>
    /// Null becomes an empty string, and values within the limit are returned as they are.
    /// </summary>
    private static string Corta(string valor, int limite) =>
        !string.IsNullOrEmpty(valor) && valor.Length > limite
            ? valor[..limite]
            : valor ?? "";
}
