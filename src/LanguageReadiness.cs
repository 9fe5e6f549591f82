/*
 * Positional record pairing a readiness flag with a message; instances compare by value.
 */
namespace MetalLauncher;

public sealed record LanguageReadiness(bool IsReady, string Message);
