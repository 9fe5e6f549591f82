using System;
using System.Collections.Generic;
using System.Linq;

namespace MetalLauncher;

/// <summary>
/// Canonical language list and mapping of stored names to its entries.
/// </summary>
public static class Languages
{
    public const string DefaultId = "en-US";
    public const string SubDir = "lang";
    public const string EnglishTarget = "mas_en.cvf";
    public const string ChineseTarget = "mas.cvf";
    public const string EnglishMaster = "mas_en.en.cvf";
    public const string ChineseMaster = "mas.zh.cvf";
    public const string StateFile = "active-language.json";

    public const string AdminId = "adm";
    /// <summary>
    /// Evaluated on each access; First throws if no entry in All has DefaultId.
    /// </summary>
    public static LanguageOption AdminBase => All.First(language => language.Id == DefaultId);
    public static readonly LanguageOption Admin = new(AdminId, "ADM", "ADM", "Multiple windows", "english", EnglishMaster, "ENG", "en");

    public static readonly IReadOnlyList<LanguageOption> All = new[]
    {
        new LanguageOption(DefaultId, "EN", "English", "Original internacional", "english", EnglishMaster, "ENG", "en"),
        new LanguageOption("zh-CN", "中", "中文", "简体中文", "korean", ChineseMaster, "CN", "zh-CN"),
    };

    /// <summary>
    /// All, then Admin. Must stay declared after both: static initializers run in textual
    /// order, so moving it up would leave them null.
    /// </summary>
    public static IReadOnlyList<LanguageOption> Selectable { get; } = [.. All, Admin];

    public static LanguageOption Get(string? value)
    {
        // Null becomes empty, which matches nothing and falls through to the English default.
        var normalized = (value ?? "").Trim();
        var exact = Selectable.FirstOrDefault(language =>
            language.Id.Equals(normalized, StringComparison.OrdinalIgnoreCase)
            || language.Display.Equals(normalized, StringComparison.OrdinalIgnoreCase));
        // AdminId matches Admin here; unknown values resolve to DefaultId, so the result is never null.
        if (exact != null) return exact;

        // Compatibilidade com configs/atalhos antigos que gravavam o nome
        // do idioma Steam ("english", "korean", etc.) ou
        // etiquetas locais. O launcher usa IDs canonicos da lista.
        return normalized.ToLowerInvariant() switch
        {
            "pt-br" or "pt" or "português (br)" or "português" or "portugues" or "portuguese" => All.First(language => language.Id == DefaultId),
            "english" => All.First(language => language.Id == DefaultId),
            "chinese" or "中文 (chinês)" or "中文 (chines)" or "korean" => All.First(language => language.Id == "zh-CN"),
            _ => All.First(language => language.Id == DefaultId),
        };
    }
}
