/*
 * Checks AntiCheatClient against a StubHandler that answers with fixed JSON and records each
 * request. Each test builds a fresh client through Client, whose config sets UpdateUrl to an https
 * address on the service host. Each test then checks the parsed answer, the request that was sent,
 * or that nothing was sent.
 */
using System.Net.Http;
using MetalLauncher.AntiCheat;

namespace MetalLauncher.Tests;

public class AntiCheatClientTests
{
    private static AntiCheatClient Client(StubHandler handler) =>
        new(new LauncherConfig { UpdateUrl = "https://play.portal-host.example/stable/manifest.json" }, new HttpClient(handler));

    [Fact]
    public async Task RegrasAsync_drops_the_invalid_rules()
    {
        // Of the three entries only r1 comes back: r2 and r3 are dropped, while r1 is kept even
        // though its alvo is capitalised.
        using var client = Client(new StubHandler(_ => StubHandler.Json("""
            {"assinatura": "v1", "regras": [
              {"id": "r1", "rotulo": "Cheat", "alvo": "Processo", "modo": "igual", "padrao": "cheat.exe", "nivel": "alto"},
              {"id": "r2", "rotulo": "Bad", "alvo": "teclado", "modo": "igual", "padrao": "abc", "nivel": "alto"},
              {"id": "r3", "rotulo": "Short", "alvo": "processo", "modo": "igual", "padrao": " ab ", "nivel": "alto"}]}
            """)));

        var regras = await client.RegrasAsync();

        Assert.Equal("v1", regras!.Assinatura);
        Assert.Equal("r1", Assert.Single(regras.Regras).Id);
    }

    [Fact]
    public async Task HeartbeatAsync_signs_the_body_it_sends()
    {
        var handler = new StubHandler(_ => StubHandler.Json("""{"intervalo_s": 45, "assinatura": "v2"}"""));
        using var client = Client(handler);

        // The intervalo_s and assinatura fields of the answer must land in RespostaHeartbeat as 45
        // and "v2".
        Assert.Equal(new RespostaHeartbeat(45, "v2"), await client.HeartbeatAsync("hw", "1.0", "s1", true));

        var (request, body) = handler.Requests.Single();
        Assert.Equal("/api/anticheat/heartbeat", request.RequestUri!.AbsolutePath);
        var ts = request.Headers.GetValues("X-AC-Ts").Single();
        // The X-AC-Sig header must equal Assinar applied to the X-AC-Ts header and the exact bytes
        // the handler captured. So the signature covers the serialized body actually sent,
        // together with the timestamp placed in the header.
        Assert.Equal(AntiCheatClient.Assinar(ts, body), request.Headers.GetValues("X-AC-Sig").Single());
        Assert.Contains("\"hwid\":\"hw\"", System.Text.Encoding.UTF8.GetString(body));
    }

    [Fact]
    public async Task AlertaAsync_with_no_findings_sends_nothing()
    {
        // The handler throws on any call, so a true result with an empty findings list shows
        // AlertaAsync succeeds without contacting the server.
        var handler = new StubHandler(_ => throw new InvalidOperationException("no request expected"));
        using var client = Client(handler);

        Assert.True(await client.AlertaAsync("hw", "1.0", "s1", true, []));
        Assert.Empty(handler.Requests);
    }
}
