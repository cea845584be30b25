/*
 * Tests the URL policy applied to update requests. Redirects are followed by SendWithPolicyAsync
 * against a local LoopbackServer, and ValidateUri checks scheme, host, credentials and port. Hosts
 * are classified as loopback or private, and safe file, manifest and signature URIs are built. The
 * dev loopback policy admits the local server and Production does not, so the same request can
 * show both outcomes.
 */
using System.Text;
using Lordemex.UpdateSecurity;

namespace Tests;

public sealed class UpdateUrlPolicyTests : IDisposable
{
    private readonly LoopbackServer _server = new();
    private readonly UpdateUrlPolicy _dev = UpdateUrlPolicy.ForDevLoopbackTest();

    public void Dispose() => _server.Dispose();

    /// <summary>
    /// The requested URI is also passed as the origin. The factory builds a fresh
    /// HttpRequestMessage for every hop, because HttpClient refuses to send one message twice. The
    /// tuple returns the response together with the URI reached after the redirects.
    /// </summary>
    private async Task<(HttpResponseMessage, Uri)> Get(string path, UpdateUrlPolicy policy)
    {
        using var client = UpdateUrlPolicy.CreatePolicyHttpClient();
        var uri = new Uri(_server.BaseUrl + path);
        return await policy.SendWithPolicyAsync(client, u => new HttpRequestMessage(HttpMethod.Get, u), uri, uri, HttpCompletionOption.ResponseContentRead, default);
    }

    [Fact]
    public async Task Requests_follow_checked_redirects_to_the_final_uri()
    {
        // The relative Location "hop/../final" resolves against /start to /final once the dot
        // segments are removed.
        _server.Routes["/start"] = _ => new(302, [], "hop/../final");
        _server.Serve("/final", Encoding.UTF8.GetBytes("done"));

        var (resp, final) = await Get("start", _dev);

        Assert.Equal(_server.BaseUrl + "final", final.AbsoluteUri);
        Assert.Equal("done", await resp.Content.ReadAsStringAsync());
        // Production rejects the loopback server, so the same request fails there.
        await Assert.ThrowsAsync<UpdateSecurityException>(() => Get("start", UpdateUrlPolicy.Production));
    }

    [Fact]
    public async Task Redirect_chains_are_limited_and_kept_on_the_origin()
    {
        // /loop redirects to itself. The expected hit count of DefaultMaxRedirects + 1 is the
        // first request plus every redirect allowed before the limit stops the chain.
        _server.Routes["/loop"] = _ => new(307, [], "/loop");
        _server.Routes["/away"] = _ => new(301, [], _server.BaseUrl.Replace("127.0.0.1", "localhost") + "final");

        await Assert.ThrowsAsync<UpdateSecurityException>(() => Get("loop", _dev));
        Assert.Equal(UpdateUrlPolicy.DefaultMaxRedirects + 1, _server.HitCount("/loop"));
        await Assert.ThrowsAsync<UpdateSecurityException>(() => Get("away", _dev));
        Assert.Equal(0, _server.HitCount("/final"));
    }

    /// <summary>
    /// The rows that pass are a private 10.x address over http with no origin, https on another
    /// port when the origin is the same host over http, and the allow-listed mirror host even
    /// though the origin host differs.
    /// </summary>
    [Theory]
    [InlineData("http://10.1.2.3/m.json", null)]
    [InlineData("https://cdn.example.test:8443/f", "http://cdn.example.test/m.json")]
    [InlineData("https://mirror.example.test/f", "https://cdn.example.test/m.json")]
    public void Allowed_uris_pass(string uri, string? origin)
        => UpdateUrlPolicy.FromConfig(true, false, ["mirror.example.test"]).ValidateUri(new Uri(uri), origin is null ? null : new Uri(origin));

    [Theory]
    [InlineData("http://example.com/m.json", null)]
    [InlineData("http://172.32.0.1/m.json", null)]
    [InlineData("https://user:pw@cdn.example.test/m.json", null)]
    [InlineData("ftp://cdn.example.test/m.json", null)]
    [InlineData("https://evil.example.test/f", "https://cdn.example.test/m.json")]
    [InlineData("http://cdn.example.test:8080/f", "https://cdn.example.test/m.json")]
    [InlineData("https://cdn.example.test:444/f", "https://cdn.example.test/m.json")]
    public void Refused_uris_throw(string uri, string? origin)
        => Assert.Throws<UpdateSecurityException>(() => _dev.ValidateUri(new Uri(uri), origin is null ? null : new Uri(origin)));

    /// <summary>
    /// Giving the https URI as the previous hop makes the move to plain http a downgrade, so it is
    /// refused.
    /// </summary>
    [Fact]
    public void Https_to_http_redirect_is_refused()
        => Assert.Throws<UpdateSecurityException>(() => _dev.ValidateUri(new Uri("http://127.0.0.1/f"), null, true, new Uri("https://127.0.0.1/f")));

    [Theory]
    [InlineData("localhost", true)]
    [InlineData("[::1]", true)]
    [InlineData("::ffff:10.0.0.1", true)]
    [InlineData("172.16.0.1", true)]
    [InlineData("169.254.1.1", true)]
    [InlineData("172.32.0.1", false)]
    [InlineData("8.8.8.8", false)]
    [InlineData("intranet.local", false)]
    [InlineData("", false)]
    public void Loopback_and_private_hosts_are_recognised(string host, bool expected)
        => Assert.Equal(expected, UpdateUrlPolicy.IsLoopbackOrPrivateIntranetHost(host));

    [Fact]
    public void File_uris_are_escaped_and_manifest_uris_normalised()
    {
        // The space becomes %20 and # becomes %23 instead of starting a fragment. A base without a
        // trailing slash still gets "/" before the relative path.
        Assert.Equal("https://cdn.example.test/r/a%20b/c%23d.bin",
            UpdateUrlPolicy.BuildSafeFileUri("https://cdn.example.test/r", "a b/c#d.bin", UpdateUrlPolicy.Production).AbsoluteUri);
        // A dot segment in the relative path is refused even when it would stay under the base.
        Assert.Throws<UpdateSecurityException>(() => UpdateUrlPolicy.BuildSafeFileUri("https://cdn.example.test/r/", "a/../b", UpdateUrlPolicy.Production));
        // The base host differs from the given origin.
        Assert.Throws<UpdateSecurityException>(() => UpdateUrlPolicy.BuildSafeFileUri("https://evil.example.test/", "a", UpdateUrlPolicy.Production, new Uri("https://cdn.example.test/")));

        // The last path segment version.json becomes manifest.json and the query is kept. The
        // signature URI appends .sig to the path, ahead of the query.
        var manifest = UpdateUrlPolicy.NormalizeManifestUri("https://cdn.example.test/r/version.json?v=2");
        Assert.Equal("https://cdn.example.test/r/manifest.json?v=2", manifest.AbsoluteUri);
        Assert.Equal("https://cdn.example.test/r/manifest.json.sig?v=2", UpdateUrlPolicy.DeriveSignatureUri(manifest).AbsoluteUri);
        Assert.Throws<UpdateSecurityException>(() => UpdateUrlPolicy.NormalizeManifestUri("not a url"));
    }
}
