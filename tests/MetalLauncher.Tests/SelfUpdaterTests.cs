/*
 * Checks SelfUpdater's update check and the rule, shared by the three clients' address resolvers,
 * that plain http is allowed only on loopback. It also checks how ResumableDownload resumes a
 * partial file. Check serves one update-info JSON and asserts the request goes to
 * BuildProfile.UpdateInfoPath beside the manifest.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using MetalLauncher.AntiCheat;

namespace MetalLauncher.Tests;

public class SelfUpdaterTests
{
    private const string UpdateUrl = "https://play.portal-host.example/stable/manifest.json";
    /// <summary>
    /// 64 hex characters, the length of a SHA-256 digest written in hex.
    /// </summary>
    private static readonly string Hash = new('a', 64);

    private static async Task<LauncherUpdateInfo?> Check(string version, string url, string sha256)
    {
        var handler = new StubHandler(request =>
        {
            Assert.Equal("https://play.portal-host.example/stable/" + BuildProfile.UpdateInfoPath, request.RequestUri!.ToString());
            // The $$ raw string makes {{...}} the interpolation, so the single JSON braces stay
            // literal.
            return StubHandler.Json($$"""{"version": "{{version}}", "url": "{{url}}", "sha256": "{{sha256}}", "size": 1234}""");
        });
        using var updater = new SelfUpdater(new LauncherConfig { UpdateUrl = UpdateUrl }, new HttpClient(handler));
        return await updater.CheckAsync();
    }

    [Fact]
    public async Task CheckAsync_returns_only_a_newer_valid_launcher_from_the_same_origin()
    {
        const string download = "https://play.portal-host.example/stable/launcher.exe";
        // Each null case breaks one rule: the download lies on another origin, the sha256 is
        // malformed, or the version 0.0.1 is not newer.
        Assert.Equal(new LauncherUpdateInfo("99.0.0", download, Hash, 1234), await Check("99.0.0", download, Hash));
        Assert.Null(await Check("99.0.0", "https://other.example/launcher.exe", Hash));
        Assert.Null(await Check("99.0.0", download, "xyz"));
        Assert.Null(await Check("0.0.1", download, Hash));
    }

    [Fact]
    public void Plain_http_is_accepted_on_loopback_only_ipv6_too()
    {
        Assert.NotNull(SelfUpdater.ResolveInfoUri("http://[::1]:5000/stable/manifest.json"));
        Assert.NotNull(RegistroClient.ResolveBaseUri("http://[::1]:5000/stable/manifest.json"));
        Assert.NotNull(AntiCheatClient.ResolveBaseUri("http://[::1]:5000/stable/manifest.json"));
        // The same http addresses on a non-loopback host are refused by all three resolvers, while
        // [::1] shows IPv6 loopback is accepted.
        Assert.Null(SelfUpdater.ResolveInfoUri("http://play.portal-host.example/stable/manifest.json"));
        Assert.Null(RegistroClient.ResolveBaseUri("http://play.portal-host.example/"));
        Assert.Null(AntiCheatClient.ResolveBaseUri("http://play.portal-host.example/"));
    }

    [Fact]
    public async Task FetchAsync_resumes_a_partial_file_with_a_range_request()
    {
        using var dir = new TempDir();
        var content = Enumerable.Range(0, 1000).Select(i => (byte)i).ToArray();
        var destination = dir.File("launcher.exe.new");
        // The first 300 bytes are already in place, so FetchAsync must request a range starting at
        // 300. The handler serves from that offset with a matching Content-Range, and the file
        // must end up as all 1000 bytes.
        File.WriteAllBytes(destination, content[..300]);
        var handler = new StubHandler(request =>
        {
            var from = (int)request.Headers.Range!.Ranges.Single().From!.Value;
            var response = new HttpResponseMessage(HttpStatusCode.PartialContent) { Content = new ByteArrayContent(content[from..]) };
            response.Content.Headers.ContentRange = new ContentRangeHeaderValue(from, content.Length - 1, content.Length);
            return response;
        });

        await ResumableDownload.FetchAsync(new HttpClient(handler), new Uri("https://play.portal-host.example/launcher.exe"),
            destination, content.Length, "the launcher update", null, CancellationToken.None);

        Assert.Equal(300, handler.Requests.Single().Request.Headers.Range!.Ranges.Single().From);
        Assert.Equal(content, File.ReadAllBytes(destination));
    }
}
