// Stand-in for the game server and the portal server, for running the launcher on this machine.
// It is not the real servers: it accepts TCP connections on the game port (so the server shows
// online), serves the launcher's own update, registers accounts in memory (a form of its own
// stands in for the Discord sign-in) and takes the anti-cheat reports, all on 127.0.0.1.
//
//   dotnet run --project stubs/Portal -- --Port 8080 --GamePort 3101
//     [--UpdatePath /stable/manifest.json] [--Launcher path/to/MetalLauncher.exe --Version 1.2.0]
//     [--Secret <AC_SIGNING_SECRET>] [--Regras stubs/Portal/regras.json]
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using MetalLauncher;

var builder = WebApplication.CreateBuilder(args);
var settings = builder.Configuration;
var port = settings.GetValue("Port", 8080);
var gamePort = settings.GetValue("GamePort", 3101);
var updatePath = settings["UpdatePath"] ?? "/stable/manifest.json";
var launcher = settings["Launcher"];
var version = settings["Version"] ?? "0.0.0";
// The same secret string the launcher is built with.
var secret = settings["Secret"] ?? "<AC_SIGNING_SECRET>";
var regrasPath = settings["Regras"] ?? Path.Combine(AppContext.BaseDirectory, "regras.json");
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
var app = builder.Build();
var log = app.Logger;

// The game server: every connection is accepted and closed.
var game = new TcpListener(IPAddress.Loopback, gamePort);
game.Start();
_ = Task.Run(async () =>
{
    while (true) (await game.AcceptTcpClientAsync()).Dispose();
});
log.LogInformation("game port {GamePort} open", gamePort);

// The launcher's self-update: the info file beside UpdateUrl's path, and the file it names.
var infoPath = new Uri(new Uri("http://127.0.0.1" + updatePath), BuildProfile.UpdateInfoPath).AbsolutePath;
app.MapGet(infoPath, (HttpRequest request) =>
{
    if (launcher is null || !File.Exists(launcher)) return Results.NotFound();
    using var file = File.OpenRead(launcher);
    var sha256 = Convert.ToHexString(SHA256.HashData(file)).ToLowerInvariant();
    var url = $"{request.Scheme}://{request.Host}/launcher/{Uri.EscapeDataString(Path.GetFileName(launcher))}";
    return Results.Json(new { version, url, sha256, size = file.Length });
});
app.MapGet("/launcher/{name}", (string name) =>
    launcher is not null && File.Exists(launcher) && name == Path.GetFileName(launcher)
        ? Results.File(Path.GetFullPath(launcher), "application/octet-stream", enableRangeProcessing: true)
        : Results.NotFound());

// Registration. Tickets and accounts live in memory.
var registro = new RegistroConfig(true, false, "https://discord.example/invite", 4, 16, 6);
var tickets = new Dictionary<string, (DateTime Criado, string Estado, string? Discord)>();
var contas = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
var validade = TimeSpan.FromMinutes(10);
IResult Recusa(string motivo, int status = 400) => Results.Json(new RegistroErro(motivo), statusCode: status);
bool Valido(string? ticket, out (DateTime Criado, string Estado, string? Discord) estado) =>
    tickets.TryGetValue(ticket ?? "", out estado) && DateTime.UtcNow - estado.Criado <= validade;

app.MapGet("/api/registro/config", () => registro);
app.MapPost("/api/registro/iniciar", (HttpRequest request) =>
{
    if (!registro.Aberto) return Recusa("registro fechado", 403);
    var ticket = Guid.NewGuid().ToString("N");
    lock (tickets) tickets[ticket] = (DateTime.UtcNow, RegistroEstado.Aguardando, null);
    return Results.Json(new RegistroTicket(ticket,
        $"{request.Scheme}://{request.Host}/api/registro/verificar?ticket={ticket}"));
});
// Stands in for the Discord sign-in: a form asks for the name, and sending it verifies the ticket.
app.MapGet("/api/registro/verificar", (string ticket, string? nome) =>
{
    lock (tickets)
    {
        if (!Valido(ticket, out var estado)) return Results.Content("Ticket unknown or expired.");
        if (string.IsNullOrWhiteSpace(nome))
            return Results.Content($"""
                <form><input type="hidden" name="ticket" value="{WebUtility.HtmlEncode(ticket)}">
                Discord name (stand-in): <input name="nome" autofocus> <button>Authorize</button></form>
                """, "text/html");
        tickets[ticket] = estado with { Estado = RegistroEstado.Verificado, Discord = nome.Trim() };
    }
    log.LogInformation("ticket {Ticket} verified as {Nome}", ticket, nome);
    return Results.Content($"Verified as {nome.Trim()}. Go back to the launcher.");
});
app.MapGet("/api/registro/estado", (string ticket) =>
{
    lock (tickets)
    {
        return Valido(ticket, out var estado)
            ? new RegistroEstado(estado.Estado, estado.Discord)
            : new RegistroEstado(RegistroEstado.Expirado, null);
    }
});
app.MapPost("/api/registro/concluir", (Conclusao pedido) =>
{
    lock (tickets)
    {
        if (!Valido(pedido.Ticket, out var estado)) return Recusa("ticket expirado", 410);
        if (estado.Estado != RegistroEstado.Verificado) return Recusa("ticket não verificado", 403);
        var login = pedido.Login ?? "";
        if (login.Length < registro.LoginMinimo || login.Length > registro.LoginMaximo
            || !login.All(char.IsAsciiLetterOrDigit))
            return Recusa("login inválido");
        if ((pedido.Senha ?? "").Length < registro.SenhaMinima) return Recusa("senha curta");
        lock (contas)
        {
            if (!contas.TryAdd(login, pedido.Senha!)) return Recusa("login em uso", 409);
        }
        tickets.Remove(pedido.Ticket!);
        log.LogInformation("account {Login} created for {Discord} ({Idioma})", login, estado.Discord, pedido.Idioma);
        return Results.Ok();
    }
});

// Anti-cheat: the rule set from its file, and the signed reports.
app.MapGet("/api/anticheat/regras", () => Results.Text(File.ReadAllText(regrasPath), "application/json"));
async Task<IResult> Relatorio(HttpRequest request, string rota)
{
    using var corpo = new MemoryStream();
    await request.Body.CopyToAsync(corpo);
    var ts = request.Headers["X-AC-Ts"].ToString();
    byte[] assinado = [.. Encoding.ASCII.GetBytes(ts + "\n"), .. corpo.ToArray()];
    var esperado = Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret), assinado)).ToLowerInvariant();
    if (request.Headers["X-AC-Sig"].ToString() != esperado)
    {
        log.LogWarning("{Rota}: bad signature", rota);
        return Recusa("assinatura inválida", 401);
    }
    log.LogInformation("{Rota}: {Corpo}", rota, Encoding.UTF8.GetString(corpo.ToArray()));
    using var regras = JsonDocument.Parse(File.ReadAllText(regrasPath));
    return rota == "alerta"
        ? Results.Ok()
        : Results.Json(new Dictionary<string, object>
        {
            ["intervalo_s"] = regras.RootElement.GetProperty("intervalo_s").GetInt32(),
            ["assinatura"] = regras.RootElement.GetProperty("assinatura").GetString()!,
        });
}
app.MapPost("/api/anticheat/heartbeat", (HttpRequest request) => Relatorio(request, "heartbeat"));
app.MapPost("/api/anticheat/alerta", (HttpRequest request) => Relatorio(request, "alerta"));

app.Run();

/// <summary>The body of POST /api/registro/concluir.</summary>
internal sealed record Conclusao(string? Ticket, string? Login, string? Senha, string? Idioma);
