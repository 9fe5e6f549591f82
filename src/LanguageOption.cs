namespace MetalLauncher;

/// <summary>
/// One choice of the language list: canonical id, short badge, full name, a line that
/// describes it, the client's first command-line argument, its master file in lang/, the
/// Update.ini <c>Code</c> and the gp2_lang.ini <c>target_lang</c>.
/// </summary>
public sealed record LanguageOption(
    string Id,
    string Badge,
    string Display,
    string Description,
    string Arg,
    string Master,
    string CountryCode,
    string ChatLocale);
