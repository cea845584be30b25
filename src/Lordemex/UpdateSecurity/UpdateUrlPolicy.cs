/*
 * Decides whether update URLs may be used and sends requests under those rules. ValidateUri is the
 * single gate: Production, FromConfig and ForDevLoopbackTest build policies, BuildSafeFileUri runs
 * it on both the base and the assembled file URL, and SendWithPolicyAsync runs it before every
 * hop. Redirects are followed by hand, which needs the non-redirecting client from
 * CreatePolicyHttpClient. Each Location is resolved, checked against the fixed origin and the
 * previous hop, and counted against MaxRedirects. Policy properties are init-only, so one policy
 * can serve many requests.
 */
using System.Net;
using System.Net.Sockets;

namespace Lordemex.UpdateSecurity;

/// <summary>
/// 更新 URL / 重定向 安全策略。
///
/// 默认行为：生产环境强制 HTTPS；禁止 userinfo（URI 中的凭证）；
/// HttpClient 手动接管重定向，每次跳转重新校验；
/// 跨源 / 降级重定向直接拒绝；允许同主机的 HTTP→HTTPS 升级。
///
/// 在明确打开 <see cref="AllowInsecureHttp"/> 后（生产构建会被忽略），
/// 才允许 HTTP 更新源；开发调试场景下仅允许 loopback、内网 IP 等地址，
/// 生产构建一律强制 HTTPS。
/// </summary>
public sealed class UpdateUrlPolicy
{
    /// <summary>
    /// Default cap that all three factories use.
    /// </summary>
    public const int DefaultMaxRedirects = 5;

    /// <summary>
    /// Shared production preset. Its values equal the property defaults, so a bare new() behaves
    /// the same.
    /// </summary>
    public static UpdateUrlPolicy Production { get; } = new()
    {
        IsProduction = true,
        AllowInsecureHttp = false,
        MaxRedirects = DefaultMaxRedirects
    };

    /// <summary>true 表示生产构建，强制 HTTPS。</summary>
    public bool IsProduction { get; init; } = true;

    /// <summary>单次请求允许跟随的最大重定向次数。</summary>
    public int MaxRedirects { get; init; } = DefaultMaxRedirects;

    /// <summary>
    /// 调用方显式 opt-in 开关。即使为 true，生产构建
    /// 也不会放行 HTTP：<see cref="EffectiveAllowInsecureHttp"/> 会将
    /// 生产构建强制归零。
    /// </summary>
    public bool AllowInsecureHttp { get; init; }

    /// <summary>
    /// 额外允许的目标主机集合（大小写不敏感）。
    /// null 表示仅允许与 origin 相同的 host；非空时列表中的主机可以作为
    /// 跨源目标，其余第三方主机仍然被拒绝。
    /// </summary>
    public IReadOnlyCollection<string>? AllowedHosts { get; init; }

    /// <summary>有效允许明文 HTTP = 非生产构建 && 用户显式 opt-in。</summary>
    public bool EffectiveAllowInsecureHttp => !IsProduction && AllowInsecureHttp;

    /// <summary>从用户配置构造策略（便捷方法，默认生产环境）。
    ///
    /// 注意：参数 `isProductionBuild` 仅是开发意图的声明。任何消费方
    /// 必须调用 <see cref="EffectiveAllowInsecureHttp"/> 而非直接读
    /// <see cref="AllowInsecureHttp"/>，否则生产构建会被绕过。</summary>
    public static UpdateUrlPolicy FromConfig(bool allowInsecureHttp, bool isProductionBuild, IReadOnlyCollection<string>? allowedHosts = null)
        => new() { IsProduction = isProductionBuild, AllowInsecureHttp = !isProductionBuild && allowInsecureHttp, MaxRedirects = DefaultMaxRedirects, AllowedHosts = allowedHosts };

    /// <summary>开发/本地测试专用（显式 loopback 明文夹具）：生产构建仍禁止明文 HTTP。
    /// SecurityChecks 等必须通过 `localhost` / `127.0.0.1`；
    /// 第三方主机（例如 `example.com:8080/...`）仍必须拒绝。</summary>
    public static UpdateUrlPolicy ForDevLoopbackTest(IReadOnlyCollection<string>? allowedHosts = null)
        => new() { IsProduction = false, AllowInsecureHttp = true, MaxRedirects = DefaultMaxRedirects, AllowedHosts = allowedHosts };

    /// <summary>
    /// 与 <see cref="AutoUpdater"/> 一致的策略（JSON 预检 / 详情联动 / version.json 核验共用凭据）：
    /// 关闭自动跳转、限制连接池生命周期，避免详情/核验退回裸 <c>HttpClient</c>。
    /// </summary>
    public static HttpClient CreatePolicyHttpClient()
    {
        // Auto-redirect is off so 3xx responses reach SendWithPolicyAsync for per-hop validation.
        // Pooled connections are recycled after five minutes, and the handler is disposed with the
        // client.
        return new HttpClient(new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            PooledConnectionLifetime = TimeSpan.FromMinutes(5)
        }, disposeHandler: true)
        {
            // There is no client-level timeout, so a request ends only when the server finishes or
            // the caller's CancellationToken fires.
            Timeout = System.Threading.Timeout.InfiniteTimeSpan
        };
    }

    /// <summary>
    /// 校验单个 URI（初始或重定向）。
    /// <list type="bullet">
    /// <item><paramref name="originUri"/>：更新源。目标必须与来源同 scheme 且同 host+port，
    /// 或为同主机的 HTTP→HTTPS 升级，或在 <see cref="AllowedHosts"/> 中，否则拒绝。</item>
    /// <item><paramref name="previousUri"/>：上一跳，用于在重定向时拒绝 HTTPS 降级。</item>
    /// </list></summary>
    public void ValidateUri(Uri uri, Uri? originUri = null, bool isRedirect = false, Uri? previousUri = null)
    {
        // Checks run in a fixed order: shape, userinfo, downgrade, scheme, then origin. The first
        // failure throws UpdateSecurityException.
        if (uri == null || !uri.IsAbsoluteUri)
            throw new UpdateSecurityException("更新地址必须是合法的绝对 URI。");

        // 禁止把用户名/密码嵌入 URI（防诱导型 URI 钓鱼）
        if (!string.IsNullOrEmpty(uri.UserInfo))
            throw new UpdateSecurityException("拒绝包含凭证信息(userinfo)的更新地址: " + uri.GetLeftPart(UriPartial.Authority));

        // 重定向时 HTTPS 降级到 HTTP 必须拒绝
        if (isRedirect && previousUri != null &&
            previousUri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) &&
            !uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            // This runs before the scheme check, so an https-to-http hop is rejected even when a
            // dev policy would accept the plain HTTP target.
            throw new UpdateSecurityException($"拒绝 HTTPS 降级重定向: {previousUri.Scheme} -> {uri.Scheme} ({uri})");
        }

        if (uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            // HTTPS 一律允许
        }
        else if (uri.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase))
        {
            // Uses the effective flag, so a production policy rejects HTTP whatever
            // AllowInsecureHttp says.
            if (!EffectiveAllowInsecureHttp)
                throw new UpdateSecurityException($"生产环境禁止明文 HTTP 更新源（{uri}）。请将配置切换为 https:// 更新地址，或通过官方可信渠道更新客户端。");

            if (!IsLoopbackOrPrivateIntranetHost(uri.Host))
                throw new UpdateSecurityException($"开发调试开关 allow_insecure_http=true 仅允许 loopback 或内网 IP，拒绝公网明文 HTTP: {uri}");
        }
        else
        {
            // Any scheme other than http or https, such as ftp or file, is rejected.
            throw new UpdateSecurityException($"不支持的更新地址协议({uri.Scheme}): {uri}");
        }

        // 跨源检查
        if (originUri != null)
        {
            // Same origin here means the same host (compared case-insensitively) and the same
            // port; the scheme is compared separately.
            bool sameOrigin =
                uri.Host.Equals(originUri.Host, StringComparison.OrdinalIgnoreCase) &&
                uri.Port == originUri.Port;

            bool sameScheme = uri.Scheme.Equals(originUri.Scheme, StringComparison.OrdinalIgnoreCase);

            bool isAllowedUpgrade =
                originUri.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) &&
                uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) &&
                uri.Host.Equals(originUri.Host, StringComparison.OrdinalIgnoreCase);
            // Entries are trimmed and blank ones are skipped. Matching is by host alone, so a
            // listed host passes this check on any port or scheme, though the HTTP rules above
            // still apply.
            bool inAllowedHostList = AllowedHosts is not null
                && AllowedHosts.Any(h => !string.IsNullOrWhiteSpace(h) && h.Trim().Equals(uri.Host, StringComparison.OrdinalIgnoreCase));

            if (!((sameOrigin && sameScheme) || isAllowedUpgrade || inAllowedHostList))
                throw new UpdateSecurityException(
                    $"拒绝未批准的跨源{(isRedirect ? "重定向" : "地址")}: " +
                    $"origin={originUri.GetLeftPart(UriPartial.Authority)} target={uri.GetLeftPart(UriPartial.Authority)}");
        }
    }

    /// <summary>判断 URI 主机是否 loopback 或内网 IP（仅 开发意图（<see cref="IsProduction"/>=false）+ 显式
    /// <see cref="AllowInsecureHttp"/>=true 时拿来放宽 HTTP，公网明文仍会被拒绝）。</summary>
    public static bool IsLoopbackOrPrivateIntranetHost(string? host)
    {
        // A null, empty or whitespace host is never treated as local.
        if (string.IsNullOrWhiteSpace(host)) return false;
        // 去掉 URI IPv6 方括号包裹（[::1] → ::1）后，localhost 及 IP 判定才能生效
        var h = host.Trim().Trim('[', ']');
        // Only the literal name localhost is accepted. Any other DNS name, such as intranet.corp,
        // fails IP parsing below and returns false.
        if (h.Equals("localhost", StringComparison.OrdinalIgnoreCase))
            return true;

        if (!IPAddress.TryParse(h, out var ip))
            return false;

        if (IPAddress.IsLoopback(ip))
            return true;

        // IPv4-mapped IPv6 → 还原到 IPv4 检查
        if (ip.IsIPv4MappedToIPv6)
            ip = ip.MapToIPv4();

        if (ip.AddressFamily == AddressFamily.InterNetwork)
        {
            var b = ip.GetAddressBytes();
            if (b[0] == 10) return true;                          // 10.0.0.0/8
            if (b[0] == 172 && b[1] >= 16 && b[1] <= 31) return true; // 172.16.0.0/12
            if (b[0] == 192 && b[1] == 168) return true;          // 192.168.0.0/16
            if (b[0] == 169 && b[1] == 254) return true;          // 169.254.0.0/16 link-local
            if (b[0] == 127) return true;                         // 127.0.0.0/8
        }

        return false;
    }

    /// <summary>将指向 version.json 的更新地址规范化为 manifest.json 清单地址。</summary>
    public static Uri NormalizeManifestUri(string? rawUrl)
    {
        // Empty, whitespace-only or non-absolute input throws before any rewriting.
        if (string.IsNullOrWhiteSpace(rawUrl) || !Uri.TryCreate(rawUrl.Trim(), UriKind.Absolute, out var uri))
            throw new UpdateSecurityException("无效的清单更新地址: " + rawUrl);

        var builder = new UriBuilder(uri);
        if (builder.Path.EndsWith("/version.json", StringComparison.OrdinalIgnoreCase))
            builder.Path = builder.Path[..^"version.json".Length] + "manifest.json";
        else if (builder.Path.Equals("version.json", StringComparison.OrdinalIgnoreCase))
            builder.Path = "manifest.json";
        return builder.Uri;
    }

    /// <summary>
    /// Appends .sig to the path of the final (post-redirect) manifest URI and keeps the query:
    /// /app/manifest.json becomes /app/manifest.json.sig.
    /// </summary>
    public static Uri DeriveSignatureUri(Uri finalManifestUri)
    {
        var builder = new UriBuilder(finalManifestUri);
        builder.Path += ".sig";
        return builder.Uri;
    }

    /// <summary>构造安全的更新文件 URI：先校验 baseUrl 与路径片段，再逐段转义，
    /// 随后原样校验最终 URI，防止追加式拼接绕过重定向/地址校验。</summary>
    public static Uri BuildSafeFileUri(string baseUrl, string relPath, UpdateUrlPolicy policy, Uri? originUri = null)
    {
        // The relative path is checked before any URI work, so a rejected path never reaches the
        // builder.
        ManifestSecurity.ValidateCanonicalRelativePath(relPath);

        if (string.IsNullOrWhiteSpace(baseUrl) || !Uri.TryCreate(baseUrl.Trim(), UriKind.Absolute, out var uri))
            throw new UpdateSecurityException("无效的 baseUrl: " + baseUrl);

        // The base URL is checked against the origin, or on its own when no origin is given.
        policy.ValidateUri(uri, originUri);

        var builder = new UriBuilder(uri);
        // Without a trailing slash, the file name would be glued onto the last base segment:
        // /files plus a.dll would give /filesa.dll.
        if (!builder.Path.EndsWith('/'))
            builder.Path += "/";

        // Each segment is escaped on its own, so slashes stay separators while spaces, # or ?
        // cannot change the URI's structure. EscapeDataString turns "a b#.dll" into a%20b%23.dll.
        var escaped = string.Join("/", relPath.Split('/').Select(Uri.EscapeDataString));
        builder.Path += escaped;

        var result = builder.Uri;
        // The assembled URI is checked again, using the base as origin when none was passed, so
        // its final host and scheme must still satisfy the policy.
        policy.ValidateUri(result, originUri ?? uri);
        return result;
    }

    /// <summary>按重定向策略发送请求，逐跳校验并返回最终响应与最终 URI。</summary>
    public async Task<(HttpResponseMessage Response, Uri FinalUri)> SendWithPolicyAsync(
        HttpClient client,
        Func<Uri, HttpRequestMessage> requestFactory,
        Uri initialUri,
        Uri originUri,
        HttpCompletionOption completionOption,
        CancellationToken ct)
    {
        // effectiveOrigin never changes, so every hop is judged against the first origin rather
        // than the previous hop. previousUri only feeds the downgrade check.
        var currentUri = initialUri;
        Uri? previousUri = null;
        Uri effectiveOrigin = originUri ?? initialUri;
        int hop = 0;

        while (true)
        {
            // Hop 0 is checked as an initial address; later hops are checked as redirects with
            // previousUri set.
            ValidateUri(currentUri, originUri: effectiveOrigin, isRedirect: hop > 0, previousUri: previousUri);

            // Each hop gets a fresh request, because HttpClient will not send the same
            // HttpRequestMessage twice. The request is disposed at the end of each iteration.
            using var req = requestFactory(currentUri);
            var response = await client.SendAsync(req, completionOption, ct).ConfigureAwait(false);

            if (IsRedirectStatus(response.StatusCode))
            {
                var location = response.Headers.Location;
                // The redirect response is disposed before any check, so the throws below leave no
                // response open.
                response.Dispose();

                // With MaxRedirects at 5, redirects at hops 0 through 4 are followed; a sixth
                // redirect response throws.
                if (hop >= MaxRedirects)
                    throw new UpdateSecurityException($"更新请求重定向次数超过上限 ({MaxRedirects}): {initialUri}");

                if (location == null)
                    throw new UpdateSecurityException($"重定向响应缺少 Location 头: {currentUri}");

                var nextUri = location.IsAbsoluteUri ? location : new Uri(currentUri, location);
                previousUri = currentUri;
                currentUri = nextUri;
                // 回到循环顶部，由 ValidateUri 重新校验下一跳目标。
                hop++;
                continue;
            }

            // Any non-redirect status is returned as final, and the caller owns the response and
            // must dispose it.
            return (response, currentUri);
        }
    }

    /// <summary>
    /// Matches 301, 302, 303, 307 and 308. Other 3xx codes, such as 300 or 304, are returned as
    /// final responses.
    /// </summary>
    private static bool IsRedirectStatus(System.Net.HttpStatusCode code)
        => code is HttpStatusCode.Moved or HttpStatusCode.SeeOther or HttpStatusCode.TemporaryRedirect
            or HttpStatusCode.Redirect or HttpStatusCode.PermanentRedirect;
}
