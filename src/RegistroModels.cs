namespace MetalLauncher;

/// <summary>
/// Textos e limites do serviço de registro (GET /config): se está aberto, se exige o cargo
/// no Discord, o convite do Discord e os tamanhos de login e senha.
/// </summary>
public sealed record RegistroConfig(
    bool Aberto,
    bool ExigeCargo,
    string Convite,
    int LoginMinimo,
    int LoginMaximo,
    int SenhaMinima);

/// <summary>O ticket aberto (POST /iniciar) e o endereço que o navegador abre para verificar no Discord.</summary>
public sealed record RegistroTicket(string Ticket, string Url);

/// <summary>
/// Estado do ticket (GET /estado): <c>aguardando</c>, <c>verificado</c>, <c>negado</c> ou
/// <c>expirado</c>, e o nome verificado no Discord.
/// </summary>
public sealed record RegistroEstado(string Estado, string? Discord)
{
    public const string Aguardando = "aguardando";
    public const string Verificado = "verificado";
    public const string Negado = "negado";
    public const string Expirado = "expirado";
}

/// <summary>Corpo de uma recusa: <c>{"motivo": "..."}</c>.</summary>
public sealed record RegistroErro(string? Motivo);
