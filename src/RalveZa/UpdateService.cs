/*
 * Downloads update content under the URL policy. Both public methods go through SendGetAsync,
 * which sends on the shared client through the policy and turns any non-success status into an
 * HttpRequestException. HttpGetBytesAsync reads a whole body up to a byte cap. DownloadRawAsync
 * instead streams the body to a file and checks its size and SHA-256 as it goes.
 */
using System.Security.Cryptography;
using Lordemex.UpdateSecurity;

namespace RalveZa;

/// <summary>
/// 更新下载：每次请求经 URL 策略逐跳校验，共用一个关闭自动跳转的 HttpClient。
/// </summary>
public static class UpdateService
{
    /// <summary>
    /// Every call in this class shares this one client, so its connections are reused.
    /// </summary>
    private static readonly HttpClient Client = UpdateUrlPolicy.CreatePolicyHttpClient();

    public static async Task<byte[]> HttpGetBytesAsync(string url, CancellationToken ct, UpdateUrlPolicy policy, Uri? originUri, long maxBytes)
    {
        using var resp = await SendGetAsync(url, ct, policy, originUri).ConfigureAwait(false);
        // The response is disposed only after the bounded read finishes, because the body is read
        // from its content.
        return await ManifestSecurity.ReadBoundedBytesAsync(resp.Content, maxBytes, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// 流式写入 destPath 并逐块按增量上报进度；长度或 sha256 不符时删除残留文件并拒绝。
    /// </summary>
    public static async Task DownloadRawAsync(
        string url, string destPath, IProgress<long>? progress, CancellationToken ct,
        long expectedSize, string sha256, UpdateUrlPolicy policy, Uri? originUri)
    {
        try
        {
            using var resp = await SendGetAsync(url, ct, policy, originUri).ConfigureAwait(false);
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            long total = 0;
            await using (var body = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false))
            await using (var fs = new FileStream(destPath, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                byte[] buf = new byte[81920];
                int n;
                while ((n = await body.ReadAsync(buf, ct).ConfigureAwait(false)) > 0)
                {
                    total += n;
                    // This check runs before hashing and writing, so a chunk that crosses the
                    // declared size never reaches the file. For example, with expectedSize 11, a
                    // single 12-byte chunk throws with nothing written.
                    if (total > expectedSize) throw new UpdateSecurityException($"下载超过声明大小 ({total} > {expectedSize}): {url}");
                    hash.AppendData(buf, 0, n);
                    await fs.WriteAsync(buf.AsMemory(0, n), ct).ConfigureAwait(false);
                    // Reports only the bytes of this chunk, not a running total, so a caller must
                    // add them up.
                    progress?.Report(n);
                }
                // Flushes to disk before the size and hash checks, so a file that passes them is
                // fully written.
                fs.Flush(true);
            }
            // Catches bodies that end early; the loop above only guards against going over the
            // declared size.
            if (total != expectedSize) throw new UpdateSecurityException($"下载大小不符: expected={expectedSize}, actual={total}: {url}");
            string actual = Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
            if (!string.Equals(actual, sha256, StringComparison.OrdinalIgnoreCase)) throw new UpdateSecurityException($"下载 sha256 校验失败: expected={sha256}, actual={actual}: {url}");
        }
        catch
        {
            // Any failure deletes the partial file, including a cancellation or a failed check
            // above. A failing delete is ignored so that the original exception is rethrown.
            try { File.Delete(destPath); } catch { }
            throw;
        }
    }

    private static async Task<HttpResponseMessage> SendGetAsync(string url, CancellationToken ct, UpdateUrlPolicy policy, Uri? originUri)
    {
        var uri = new Uri(url);
        // Without an originUri, the request URL serves as its own origin for the policy check.
        var (resp, _) = await policy.SendWithPolicyAsync(Client, u => new HttpRequestMessage(HttpMethod.Get, u), uri, originUri ?? uri, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode)
        {
            // The response is disposed before throwing, since the caller never receives it.
            resp.Dispose();
            throw new HttpRequestException($"更新请求失败 ({(int)resp.StatusCode}): {url}", null, resp.StatusCode);
        }
        return resp;
    }
}
