using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MetalLauncher.AntiCheat;

/// <summary>
/// Resposta do <c>POST /api/anticheat/heartbeat</c>: próximo intervalo e a
/// assinatura devolvida pelo backend.
/// </summary>
public sealed record RespostaHeartbeat(
    [property: JsonPropertyName("intervalo_s")] int IntervaloSegundos,
    [property: JsonPropertyName("assinatura")] string Assinatura);

/// <summary>
/// Corpo do relatório enviado em <c>heartbeat</c> e <c>alerta</c>. Mesmo formato nos
/// dois: a diferença fica no caller (manda <c>achados</c> só quando tem algo).
/// </summary>
internal sealed record RelatorioAntiCheat(
    [property: JsonPropertyName("hwid")] string Hwid,
    [property: JsonPropertyName("launcher")] string Launcher,
    [property: JsonPropertyName("sessao")] string Sessao,
    [property: JsonPropertyName("jogo")] bool Jogo,
    [property: JsonPropertyName("achados")] IReadOnlyList<AntiCheatFinding> Achados);

/// <summary>
/// Falando com o backend do anti-cheat. Cada envio é assinado:
///
/// <code>assinatura =HMAC-SHA256(SIGNING_SECRET, carimbo + "\n" + corpo)</code>
///
/// em hex minúsculo no header <c>X-AC-Sig</c>, com o carimbo em <c>X-AC-Ts</c>.
/// </summary>
public sealed class AntiCheatClient : IDisposable
{
    // SIGNING_SECRET compartilhado com o backend do anti-cheat.
    private const string Segredo = "<AC_SIGNING_SECRET>";

    // Rota do catálogo assinado, relativa a "/api/anticheat/".
    private const string RotaCatalogo = "regras";

    private readonly HttpClient _http;
    private readonly bool _meuHttp;
    private readonly Uri? _base;

    public AntiCheatClient(LauncherConfig config, HttpClient? httpClient = null)
    {
        // Records ownership. Dispose releases only a client built here, so a caller-supplied
        // HttpClient stays usable afterwards.
        _meuHttp = httpClient is null;
        _http = httpClient ?? CriarHttpSomenteIPv4();
        // A null base turns every request into an immediate no-op result, and Disponivel reports
        // that state.
        _base = ResolveBaseUri(config.UpdateUrl);
    }

    /// <summary>
    /// <paramref name="updateUrl"/> é a base do manifesto do update; o anti-cheat fica em
    /// <c>/api/anticheat/</c> no mesmo host. <c>null</c> quando vazio/malformado - a chamada
    /// vira no-op e o resto do launcher roda igual. URL não-HTTPS fora do localhost
    /// também é descartada: mandar hwid em claro contradiz o propósito da coleta.
    /// </summary>
    public static Uri? ResolveBaseUri(string? updateUrl)
    {
        if (string.IsNullOrWhiteSpace(updateUrl)) return null;
        if (!Uri.TryCreate(updateUrl, UriKind.Absolute, out var baseUri)) return null;
        if (baseUri.Scheme != Uri.UriSchemeHttps && baseUri.Scheme != Uri.UriSchemeHttp)
            return null;
        // Plain HTTP passes only when the host is one of the listed loopback names. Any other HTTP
        // host disables the client.
        if (baseUri.Scheme == Uri.UriSchemeHttp
            && baseUri.Host is not ("127.0.0.1" or "localhost" or "[::1]"))
            return null;

        return new Uri(baseUri, "/api/anticheat/");
    }

    public bool Disponivel => _base is not null;

    /// <summary>
    /// Conexões só em IPv4: rede de internet café costuma anunciar rota IPv6 nominal sem
    /// tê-la (RAS / 6to4 / Teredo), e aí a primeira tentativa do .NET pelo IPv6 estoura o
    /// ConnectTimeout antes do fallback pro IPv4 funcionar.
    /// </summary>
    private static HttpClient CriarHttpSomenteIPv4()
    {
        var handler = new SocketsHttpHandler
        {
            ConnectTimeout = TimeSpan.FromSeconds(10),
            ConnectCallback = async (contexto, cancelamento) =>
            {
                // Só IPv4 MESMO - pedido explícito de AddressFamily.InterNetwork.
                // Em rede dual-stack (endereço global IPv6 configurado, sem
                // conectividade v6 real) o Dns resolveria AAAA na frente e cada
                // conexão ficaria estourando o ConnectTimeout antes de cair pro v4.
                IPAddress[] enderecos = IPAddress.TryParse(
                        contexto.DnsEndPoint.Host, out var literal)
                    ? [literal]
                    : await Dns.GetHostAddressesAsync(
                        contexto.DnsEndPoint.Host,
                        AddressFamily.InterNetwork,
                        cancelamento);

                // An empty A-record lookup is reported as host-not-found rather than attempting a
                // connection with no endpoints.
                if (enderecos.Length == 0)
                    throw new SocketException((int)SocketError.HostNotFound);

                var socket = new Socket(
                    AddressFamily.InterNetwork,
                    SocketType.Stream,
                    ProtocolType.Tcp)
                { NoDelay = true };

                try
                {
                    await socket.ConnectAsync(
                        enderecos,
                        contexto.DnsEndPoint.Port,
                        cancelamento);
                    // The stream owns the socket, so disposing the connection closes the socket
                    // too. From here on the handler owns both.
                    return new NetworkStream(socket, ownsSocket: true);
                }
                catch
                {
                    // If the connect fails or is cancelled, the socket is never handed off, so it
                    // is released here before rethrowing.
                    socket.Dispose();
                    throw;
                }
            },
        };

        // This 20-second limit covers the whole request, including the connect attempt capped at
        // 10 seconds above.
        return new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(20) };
    }

    /// <summary>
    /// Catálogo de regras assinado pelo backend. <c>null</c> em falha de rede, status
    /// não-OK ou JSON inválido - o resto do launcher segue sem o catálogo.
    /// </summary>
    public async Task<AntiCheatRuleSet?> RegrasAsync(CancellationToken cancelamento = default)
    {
        if (_base is null) return null;
        try
        {
            using var resposta = await _http.GetAsync(new Uri(_base, RotaCatalogo), cancelamento);
            if (!resposta.IsSuccessStatusCode) return null;
            var texto = await resposta.Content.ReadAsStringAsync(cancelamento);
            return AntiCheatRuleSet.Parse(texto);
        }
        catch (Exception exc) when (exc is HttpRequestException
                                     or TaskCanceledException
                                     or JsonException)
        {
            // Caller cancellation also surfaces as TaskCanceledException, so it yields null
            // instead of propagating. Exception types not listed still escape.
            return null;
        }
    }

    /// <summary>
    /// Heartbeat de telemetria reforçada. Manda HWID + versão do launcher + sessão e
    /// estado do jogo, sem achados; recebe o próximo intervalo e a assinatura do
    /// backend. <c>null</c> em falha: o keepalive falha silencioso.
    /// </summary>
    public async Task<RespostaHeartbeat?> HeartbeatAsync(
        string hwid,
        string versao,
        string sessao,
        bool jogo,
        CancellationToken cancelamento = default)
    {
        var resposta = await EnviarAsync(
            "heartbeat",
            new RelatorioAntiCheat(hwid, versao, sessao, jogo, []),
            cancelamento);

        // The response must be disposed on every path. Failures are disposed here, and the success
        // path is disposed in finally.
        if (resposta is null || !resposta.IsSuccessStatusCode)
        {
            resposta?.Dispose();
            return null;
        }

        try
        {
            // A body consisting of the JSON literal null also comes back as null.
            return await resposta.Content.ReadFromJsonAsync<RespostaHeartbeat>(cancelamento);
        }
        catch (Exception exc) when (exc is JsonException
                                     or HttpRequestException
                                     or TaskCanceledException
                                     or NotSupportedException)
        {
            return null;
        }
        finally
        {
            resposta.Dispose();
        }
    }

    /// <summary>
    /// Reporta achados locais na rota de alerta. Só faz sentido com a lista
    /// não-vazia - com lista vazia nada é enviado e o retorno é <c>true</c>.
    /// </summary>
    public async Task<bool> AlertaAsync(
        string hwid,
        string versao,
        string sessao,
        bool jogo,
        IReadOnlyList<AntiCheatFinding> achados,
        CancellationToken cancelamento = default)
    {
        // The empty-list check runs before the base check, so true is returned even when the
        // client is unavailable.
        if (achados.Count == 0) return true;

        using var resposta = await EnviarAsync(
            "alerta",
            new RelatorioAntiCheat(hwid, versao, sessao, jogo, achados),
            cancelamento);

        // An unavailable client or a failed send both yield false.
        return resposta is not null && resposta.IsSuccessStatusCode;
    }

    private async Task<HttpResponseMessage?> EnviarAsync(
        string rota,
        RelatorioAntiCheat relatorio,
        CancellationToken cancelamento)
    {
        if (_base is null) return null;

        try
        {
            // The same bytes are signed and sent, so the signature covers exactly what goes on the
            // wire.
            var carga = JsonSerializer.SerializeToUtf8Bytes(relatorio);
            // Unix seconds in decimal digits only, so the ASCII byte count equals the character
            // count. Assinar relies on this.
            var carimbo = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();

            using var pedido = new HttpRequestMessage(HttpMethod.Post, new Uri(_base, rota))
            {
                Content = new ByteArrayContent(carga),
            };
            pedido.Content.Headers.ContentType =
                new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");
            pedido.Headers.TryAddWithoutValidation("X-AC-Ts", carimbo);
            pedido.Headers.TryAddWithoutValidation("X-AC-Sig", Assinar(carimbo, carga));

            // The response is returned undisposed, and the caller owns it. The request is disposed
            // when this method exits.
            return await _http.SendAsync(pedido, cancelamento);
        }
        catch (Exception exc) when (exc is HttpRequestException
                                     or TaskCanceledException
                                     or NotSupportedException
                                     or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// HMAC-SHA256 sobre <c>carimbo + "\n" + corpo</c>, hex minúsculo. Exposto para
    /// teste de ponta a ponta contra um envio real.
    /// </summary>
    public static string Assinar(string carimbo, byte[] corpo)
    {
        // Each stamp character takes one byte. A 10-digit stamp plus a 5-byte body gives 16 bytes,
        // with the newline at index 10.
        var mensagem = new byte[carimbo.Length + 1 + corpo.Length];
        Encoding.ASCII.GetBytes(carimbo.AsSpan(), mensagem);
        mensagem[carimbo.Length] = (byte)'\n';
        corpo.CopyTo(mensagem, carimbo.Length + 1);
        // Convert emits uppercase hex, so it is lowered to match the lowercase form expected in
        // X-AC-Sig.
        return Convert.ToHexString(
                HMACSHA256.HashData(Encoding.UTF8.GetBytes(Segredo), mensagem))
            .ToLowerInvariant();
    }

    public void Dispose()
    {
        if (_meuHttp) _http.Dispose();
    }
}
