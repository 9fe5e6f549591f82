/*
 * Checks RegistroClient's four calls against a StubHandler routed by request path. It covers how
 * each answer is parsed and how EstadoAsync encodes its ticket. It also covers how ConcluirAsync
 * builds its body, how refusals surface a motivo or the HTTP code, and how a failed or timed-out
 * poll gives null.
 */
using System.Net;
using System.Net.Http;
using System.Text;

namespace MetalLauncher.Tests;

public class RegistroClientTests
{
    private static RegistroClient Client(StubHandler handler) =>
        new(new LauncherConfig { UpdateUrl = "https://play.portal-host.example/stable/manifest.json" }, new HttpClient(handler));

    [Fact]
    public async Task Its_four_calls_read_what_the_service_answers()
    {
        // Any other path, here the ConcluirAsync call, gets an empty 200.
        var handler = new StubHandler(request => request.RequestUri!.AbsolutePath switch
        {
            "/api/registro/config" => StubHandler.Json("""{"aberto":true,"exigeCargo":true,"convite":"https://discord.example/x","loginMinimo":4,"loginMaximo":12,"senhaMinima":6}"""),
            "/api/registro/iniciar" => StubHandler.Json("""{"ticket":"t1","url":"https://play.portal-host.example/verify?t1"}"""),
            "/api/registro/estado" => StubHandler.Json("""{"estado":"verificado","discord":"ana"}"""),
            _ => new HttpResponseMessage(HttpStatusCode.OK),
        });
        using var client = Client(handler);

        Assert.Equal(new RegistroConfig(true, true, "https://discord.example/x", 4, 12, 6), await client.ConfigAsync());
        Assert.Equal(new RegistroTicket("t1", "https://play.portal-host.example/verify?t1"), (await client.IniciarAsync()).Ticket);
        Assert.Equal(new RegistroEstado(RegistroEstado.Verificado, "ana"), await client.EstadoAsync("t 1"));
        Assert.Null(await client.ConcluirAsync("t1", "ana", "secret", "en-US"));

        // Requests are kept in call order, so index 2 is EstadoAsync, whose "t 1" ticket is
        // URL-encoded into the query. Index 3 is ConcluirAsync, whose JSON body must have these
        // fields in this order.
        Assert.Equal("ticket=t%201", handler.Requests[2].Request.RequestUri!.Query.TrimStart('?'));
        Assert.Equal("""{"ticket":"t1","login":"ana","senha":"secret","idioma":"en-US"}""", Encoding.UTF8.GetString(handler.Requests[3].Body));
    }

    [Fact]
    public async Task A_refusal_gives_its_motivo_or_the_http_code()
    {
        // On a 409 carrying a motivo, ConcluirAsync returns that text. On a bare 503, IniciarAsync
        // gives no ticket and "HTTP 503", and ConfigAsync gives null.
        var withReason = Client(new StubHandler(_ => StubHandler.Json("""{"motivo":"login em uso"}""", HttpStatusCode.Conflict)));
        Assert.Equal("login em uso", await withReason.ConcluirAsync("t1", "ana", "secret", "en-US"));

        var bare = Client(new StubHandler(_ => new HttpResponseMessage(HttpStatusCode.ServiceUnavailable)));
        Assert.Equal((null, "HTTP 503"), await bare.IniciarAsync());
        Assert.Null(await bare.ConfigAsync());
    }

    [Fact]
    public async Task A_poll_that_fails_or_times_out_reads_as_no_answer_yet()
    {
        var errorPage = Client(new StubHandler(_ => new HttpResponseMessage(HttpStatusCode.BadGateway)
            { Content = new StringContent("<html><body>Bad Gateway</body></html>", Encoding.UTF8, "text/html") }));
        // Neither an HTML error page nor a JSON error body is read as a state; both give null.
        Assert.Null(await errorPage.EstadoAsync("t1"));

        var jsonError = Client(new StubHandler(_ => StubHandler.Json("""{"motivo":"ticket desconhecido"}""", HttpStatusCode.NotFound)));
        Assert.Null(await jsonError.EstadoAsync("t1"));

        // HttpClient reports its own timeout as a TaskCanceledException around a TimeoutException.
        var timeout = Client(new StubHandler(_ => throw new TaskCanceledException("timeout", new TimeoutException())));
        Assert.Null(await timeout.EstadoAsync("t1"));
        // A timeout reads as null, but cancellation through the caller's own token still surfaces
        // as OperationCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => timeout.EstadoAsync("t1", new CancellationToken(true)));
    }
}
