using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace MetalLauncher;

/// <summary>
/// The launcher's client for the registration service: fetch the texts,
/// open the ticket, poll it, complete it.
///
/// Off by default: without a configured URL there is no base to call and
/// every method answers as if the service were down.
/// </summary>
public sealed class RegistroClient : IDisposable
{
    private readonly HttpClient _http;
    private readonly bool _ownsHttp;
    private readonly Uri? _base;

    /// <param name="httpClient">Injected for tests; otherwise a client with
    /// a 20 second timeout is created.</param>
    public RegistroClient(LauncherConfig config, HttpClient? httpClient = null)
    {
        // Only a client created here is disposed by Dispose; an injected one stays owned by the
        // caller.
        _ownsHttp = httpClient is null;
        _http = httpClient ?? new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        _base = ResolveBaseUri(config.UpdateUrl, config.ApiUrl);
    }

    /// <summary>
    /// The service root. An API URL, when set, wins and gets <c>registro/</c>
    /// appended to its path; otherwise it is the host part of UpdateUrl plus
    /// <c>/api/registro/</c>. Plain http:// is only accepted on loopback.
    /// </summary>
    public static Uri? ResolveBaseUri(string? updateUrl, string? apiUrl = "")
    {
        if (!string.IsNullOrWhiteSpace(apiUrl))
        {
            if (!Uri.TryCreate(apiUrl, UriKind.Absolute, out Uri? api)) return null;
            if (!Aceitavel(api)) return null;
            string path = api.AbsolutePath.EndsWith('/') ? api.AbsolutePath : api.AbsolutePath + "/";
            return new Uri(api, path + "registro/");
        }
        if (string.IsNullOrWhiteSpace(updateUrl)) return null;
        if (!Uri.TryCreate(updateUrl, UriKind.Absolute, out Uri? uri)) return null;
        if (!Aceitavel(uri)) return null;
        return new Uri(uri, "/api/registro/");
    }

    // HTTPS anywhere, plain HTTP only on loopback.
    private static bool Aceitavel(Uri uri)
    {
        if (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp) return false;
        // Past the first check the scheme is either https, which is accepted, or http, which must
        // be loopback.
        if (uri.Scheme != Uri.UriSchemeHttp) return true;
        return string.Equals(uri.Host, "127.0.0.1", StringComparison.Ordinal)
            || string.Equals(uri.Host, "localhost", StringComparison.Ordinal)
            || string.Equals(uri.Host, "[::1]", StringComparison.Ordinal);
    }

    /// <summary>False when no service is configured.</summary>
    public bool Disponivel => _base is not null;

    /// <summary>The service's texts and field limits. Null means "behave as
    /// if there were no service": unreachable, timed out or unreadable.</summary>
    public async Task<RegistroConfig?> ConfigAsync(CancellationToken cancellationToken = default)
    {
        if (_base is null) return null;
        try
        {
            // "config" resolves beneath the base only because the base always ends in a slash.
            return await _http.GetFromJsonAsync<RegistroConfig>(
                new Uri(_base, "config"), cancellationToken);
        }
        catch (Exception e) when (e is HttpRequestException
                                      or TaskCanceledException
                                      or JsonException)
        {
            // Timeouts and caller cancellation both surface as TaskCanceledException here, so
            // cancelling yields null rather than throwing.
            return null;
        }
    }

    /// <summary>Opens a ticket (POST /iniciar). On a non-success status the
    /// reason comes back instead of the ticket.</summary>
    public async Task<(RegistroTicket? Ticket, string? Motivo)> IniciarAsync(
        CancellationToken cancellationToken = default)
    {
        // (null, null) means no service is configured, as distinct from a refusal, which carries a
        // reason.
        if (_base is null) return (null, null);
        using HttpResponseMessage response =
            await _http.PostAsync(new Uri(_base, "iniciar"), null, cancellationToken);
        // Transport errors are not caught here; they propagate to the caller.
        if (!response.IsSuccessStatusCode)
            return (null, await MotivoAsync(response, cancellationToken));
        RegistroTicket? ticket = await response.Content
            .ReadFromJsonAsync<RegistroTicket>(cancellationToken);
        return (ticket, null);
    }

    /// <summary>One poll. Transport, status and parse errors and timeouts read
    /// as null, so a flapping connection does not end the wait.</summary>
    public async Task<RegistroEstado?> EstadoAsync(
        string ticket, CancellationToken cancellationToken = default)
    {
        if (_base is null) return null;
        try
        {
            using HttpResponseMessage response = await _http.GetAsync(
                new Uri(_base, "estado?ticket=" + Uri.EscapeDataString(ticket)),
                cancellationToken);
            // An error status, with or without a JSON body, is no state either.
            if (!response.IsSuccessStatusCode) return null;
            return await response.Content.ReadFromJsonAsync<RegistroEstado>(cancellationToken);
        }
        // A timeout is a TaskCanceledException too; only the caller's cancellation goes on up.
        catch (Exception e) when (e is HttpRequestException or JsonException
                                      || (e is TaskCanceledException && !cancellationToken.IsCancellationRequested))
        {
            return null;
        }
    }

    /// <summary>Completes the ticket (POST /concluir). Returns null on ok,
    /// else the reason the service gave.</summary>
    public async Task<string?> ConcluirAsync(
        string ticket, string login, string senha, string idioma,
        CancellationToken cancellationToken = default)
    {
        // The result must be non-null here, because null means success.
        if (_base is null) return "registro indisponível";
        using HttpResponseMessage response = await _http.PostAsJsonAsync(
            new Uri(_base, "concluir"),
            new { ticket, login, senha, idioma },
            cancellationToken);
        return response.IsSuccessStatusCode ? null : await MotivoAsync(response, cancellationToken);
    }

    // {"motivo":"..."} on failure; absent/unreadable body = generic.
    private static async Task<string> MotivoAsync(HttpResponseMessage response,
        CancellationToken cancellationToken)
    {
        try
        {
            // NotSupportedException covers a body whose content type is not JSON.
            RegistroErro? erro = await response.Content
                .ReadFromJsonAsync<RegistroErro>(cancellationToken);
            if (!string.IsNullOrWhiteSpace(erro?.Motivo)) return erro!.Motivo!;
        }
        catch (Exception e) when (e is JsonException or HttpRequestException
                                      or NotSupportedException) { }
        // With no usable reason, only the status code is reported, for example "HTTP 503".
        return $"HTTP {(int)response.StatusCode}";
    }

    public void Dispose()
    {
        if (_ownsHttp) _http.Dispose();
    }
}
