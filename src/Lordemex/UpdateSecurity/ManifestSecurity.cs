/*
 * Downloads an update manifest and its detached signature, and checks the signature with Ed25519
 * before any parsing. It then validates the manifest twice: strictly at the JSON token level, and
 * for meaning (channel, sequence, paths, sizes, hashes). Relative paths from the manifest go
 * through canonical-path checks and ResolveSafePath, which refuses reserved updater files, reparse
 * points and escapes from the install root. A JSON state file in the root holds an accepted and an
 * applied snapshot of sequence, version and raw-manifest hash. RecordAccepted, MarkPendingUpdate
 * and RecordApplied rewrite that file under a root lock, and CheckAntiDowngrade judges each new
 * manifest against the higher of the two snapshots.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Lordemex.UpdateSecurity;

public static class ManifestSecurity
{
    public const string UpdateStateFileName = ".update_state.json";
    public const string UpdateTxFileName = ".update_tx.json";
    /// <summary>
    /// Default cap on a manifest body: 64 × 1024 × 1024 bytes (64 MiB).
    /// </summary>
    public const long DefaultMaxManifestBytes = 64L * 1024 * 1024;
    /// <summary>
    /// Default cap of 32 × 1024 × 1024 bytes (32 MiB) for emap payloads.
    /// </summary>
    public const long DefaultMaxEmapBytes = 32L * 1024 * 1024;

    /// <summary>
    /// Makes at most two attempts to get a manifest and signature pair that verify together; the
    /// second attempt sends no-cache headers, so a stale cached pair can be replaced. On success it
    /// returns the raw bytes, the BOM-stripped bytes for parsing, the SHA-256 of the raw bytes, the
    /// URI the manifest came from in the end, and the signature.
    /// </summary>
    public static async Task<SignedManifestPayload> FetchSignedManifestRawAsync(
        HttpClient client,
        string manifestUrl,
        UpdateUrlPolicy policy,
        byte[]? publicKeyOverride = null,
        long maxManifestBytes = DefaultMaxManifestBytes,
        int timeoutSec = 30,
        CancellationToken ct = default)
    {
        Uri normalizedUri = UpdateUrlPolicy.NormalizeManifestUri(manifestUrl);
        // The key is checked before any network traffic, so a bad override fails without
        // downloading anything.
        byte[] pubKey = publicKeyOverride ?? Ed25519Verifier.DefaultReleasePublicKey.ToArray();
        if (!Ed25519Verifier.IsValidPublicKey(pubKey, false)) throw new UpdateSecurityException("更新验签公钥无效。");

        for (int attempt = 0; attempt < 2; attempt++)
        {
            // Only the retry bypasses caches; the first attempt may be served from an intermediate
            // cache.
            bool noCache = attempt > 0;
            // Each attempt gets its own timeout that covers both requests and both body reads; the
            // caller's token can still cancel at any point.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(TimeSpan.FromSeconds(timeoutSec));

            // The request factory builds a new HttpRequestMessage for each send, because one
            // message can't be sent twice. The returned URI, not the one requested, becomes the
            // base and origin for the signature fetch.
            var (resp, finalMfUri) = await policy.SendWithPolicyAsync(client, u => BuildGetRequest(u, noCache), normalizedUri, normalizedUri, HttpCompletionOption.ResponseHeadersRead, cts.Token).ConfigureAwait(false);
            byte[] rawManifest;
            using (resp)
            {
                resp.EnsureSuccessStatusCode();
                // ResponseHeadersRead leaves the body unread until here, so the size cap applies
                // while streaming rather than after full buffering.
                rawManifest = await ReadBoundedBytesAsync(resp.Content, maxManifestBytes, cts.Token).ConfigureAwait(false);
            }

            // The signature location is taken from the final manifest URI, so both files come from
            // the same place.
            Uri sigUri = UpdateUrlPolicy.DeriveSignatureUri(finalMfUri);
            var (sigResp, _) = await policy.SendWithPolicyAsync(client, u => BuildGetRequest(u, noCache), sigUri, finalMfUri, HttpCompletionOption.ResponseHeadersRead, cts.Token).ConfigureAwait(false);
            byte[] sigRaw;
            using (sigResp)
            {
                // A missing signature fails at once and is not retried.
                if (sigResp.StatusCode == System.Net.HttpStatusCode.NotFound) throw new UpdateSecurityException($"清单签名文件缺失 (404): {sigUri}");
                sigResp.EnsureSuccessStatusCode();
                // Bodies over 65 bytes throw inside the reader; shorter bodies of the wrong length
                // reach the length check below and can trigger the retry.
                sigRaw = await ReadBoundedBytesAsync(sigResp.Content, 65L, cts.Token).ConfigureAwait(false);
            }

            // On the first attempt a wrong length is treated like a possibly stale cached copy and
            // retried; on the second it is fatal.
            if (sigRaw.Length != Ed25519Verifier.SignatureLength)
            {
                if (attempt == 0) continue;
                throw new UpdateSecurityException($"清单签名长度非法 (expected={Ed25519Verifier.SignatureLength}, actual={sigRaw.Length}): {sigUri}");
            }
            // Verification covers the exact downloaded bytes, including any BOM, so a BOM added or
            // removed breaks the signature.
            if (Ed25519Verifier.Verify(rawManifest, sigRaw, pubKey))
            {
                byte[] parsedBytes = StripSingleUtf8Bom(rawManifest);
                // The hash is taken over the raw signed bytes, not the stripped ones; this is the
                // value the anti-downgrade check and the state file compare.
                string sha = ComputeSha256Hex(rawManifest);
                return new SignedManifestPayload(rawManifest, parsedBytes, sha, finalMfUri, sigRaw);
            }
            else
            {
                // A failed verification on the first attempt is retried without caches before
                // being reported as tampering.
                if (attempt == 0) continue;
                throw new UpdateSecurityException($"清单 Ed25519 验签失败（清单或签名可能被篡改）: {finalMfUri}");
            }
        }
        throw new UpdateSecurityException("清单 Ed25519 验签失败。");
    }

    private static HttpRequestMessage BuildGetRequest(Uri uri, bool noCache)
    {
        var req = new HttpRequestMessage(HttpMethod.Get, uri);
        if (noCache)
        {
            req.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true, NoStore = true };
            req.Headers.Pragma.ParseAdd("no-cache");
        }
        return req;
    }

    /// <summary>
    /// Enforces the cap twice: a declared Content-Length above it fails before reading, and a
    /// running total catches bodies with no length or a wrong one. With maxBytes 65 and a 70-byte
    /// body, the first read gives total 70 and throws before anything is written. An empty body
    /// returns an empty array.
    /// </summary>
    public static async Task<byte[]> ReadBoundedBytesAsync(HttpContent content, long maxBytes, CancellationToken ct)
    {
        long? len = content.Headers.ContentLength;
        if (len.HasValue && len.Value > maxBytes) throw new UpdateSecurityException($"响应体积超过安全上限 ({len.Value} > {maxBytes})");

        await using Stream stream = await content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        using var ms = new MemoryStream();
        byte[] buf = new byte[16384];
        long total = 0;
        while (true)
        {
            int n = await stream.ReadAsync(buf.AsMemory(0, buf.Length), ct).ConfigureAwait(false);
            if (n <= 0) break;
            total += n;
            // The check comes before the write, so the memory stream never holds more than
            // maxBytes.
            if (total > maxBytes) throw new UpdateSecurityException($"响应流超过安全上限 ({total} > {maxBytes})");
            ms.Write(buf, 0, n);
        }
        return ms.ToArray();
    }

    /// <summary>
    /// Removes at most one leading UTF-8 BOM; a body starting with two BOMs keeps the second. The
    /// return value is always a new array.
    /// </summary>
    public static byte[] StripSingleUtf8Bom(ReadOnlySpan<byte> raw)
    {
        if (raw.Length >= 3 && raw[0] == 0xEF && raw[1] == 0xBB && raw[2] == 0xBF) return raw.Slice(3).ToArray();
        return raw.ToArray();
    }

    /// <summary>
    /// Scans tokens without building a document and enforces rules a normal parse would let
    /// through. No comments, trailing commas or depth above 32 are allowed; a property name
    /// repeated in the same object is rejected; and a top-level deletedFiles must be an array. With
    /// requireDeletedFilesProperty false, a missing deletedFiles is allowed, but one that is
    /// present must still be an array.
    /// </summary>
    public static void ValidateRawManifestJsonStrict(ReadOnlySpan<byte> jsonUtf8, bool requireDeletedFilesProperty = true)
    {
        var reader = new Utf8JsonReader(jsonUtf8, isFinalBlock: true, state: new JsonReaderState(new System.Text.Json.JsonReaderOptions { AllowTrailingCommas = false, CommentHandling = System.Text.Json.JsonCommentHandling.Disallow, MaxDepth = 32 }));
        var scopeStack = new Stack<HashSet<string>>();
        bool foundDeletedFilesProp = false;
        bool deletedFilesIsValidArray = false;
        bool expectDeletedFilesArray = false;

        try
        {
            while (reader.Read())
            {
                switch (reader.TokenType)
                {
                    case System.Text.Json.JsonTokenType.StartObject:
                        if (expectDeletedFilesArray) throw new UpdateSecurityException("manifest.deletedFiles 必须是字符串数组。");
                        // Each object gets its own name set, compared ordinally, so "a" and "A"
                        // count as different names and the same name may appear in sibling or
                        // nested objects.
                        scopeStack.Push(new HashSet<string>(StringComparer.Ordinal));
                        break;
                    case System.Text.Json.JsonTokenType.EndObject:
                        // Arrays push no scope, so the top of the stack is always the nearest
                        // enclosing object.
                        if (scopeStack.Count > 0) scopeStack.Pop();
                        break;
                    case System.Text.Json.JsonTokenType.PropertyName:
                        string propName = reader.GetString() ?? "";
                        // HashSet.Add returns false for a name already seen in this object; that
                        // is how a duplicate is detected.
                        if (scopeStack.Count == 0 || !scopeStack.Peek().Add(propName)) throw new UpdateSecurityException("manifest JSON 包含重复属性: " + propName);
                        // A stack depth of 1 means the property belongs to the outermost object; a
                        // deletedFiles key in a nested object is not checked.
                        if (scopeStack.Count == 1 && propName == "deletedFiles")
                        {
                            foundDeletedFilesProp = true;
                            expectDeletedFilesArray = true; // next token MUST be start array
                        }
                        break;
                    case System.Text.Json.JsonTokenType.StartArray:
                        if (expectDeletedFilesArray)
                        {
                            deletedFilesIsValidArray = true;
                            expectDeletedFilesArray = false;
                        }
                        break;
                    // Any scalar right after the deletedFiles name (null, string, number, boolean)
                    // lands here and fails; an object is caught at the StartObject case.
                    default:
                        if (expectDeletedFilesArray)
                        {
                            throw new UpdateSecurityException("manifest.deletedFiles 必须是字符串数组（不能为 null 或非数组）。");
                        }
                        break;
                }
            }
        }
        catch (System.Text.Json.JsonException ex)
        {
            // Reader syntax errors, including depth overflow, are rewrapped so callers only need
            // to handle UpdateSecurityException.
            throw new UpdateSecurityException("manifest JSON 语法非法: " + ex.Message, ex);
        }

        if (requireDeletedFilesProperty && (!foundDeletedFilesProp || !deletedFilesIsValidArray))
        {
            throw new UpdateSecurityException("manifest 缺少必填的 deletedFiles 数组字段。");
        }
    }

    /// <summary>
    /// Semantic checks run on the parsed fields in a fixed order: channel, sequence, version,
    /// baseUrl (which must also pass the URL policy against the manifest's origin), then each file
    /// entry, file/directory clashes, total size, deletedFiles, and the optional entry file. The
    /// first failure throws. Path sets ignore case, so two paths differing only in case count as
    /// the same file.
    /// </summary>
    public static void ValidateManifestSemantics(
        string expectedChannel,
        string? actualChannel,
        long manifestSeq,
        string version,
        string baseUrl,
        long declaredTotalSize,
        IReadOnlyList<ManifestFileValidationItem> files,
        IReadOnlyList<string>? deletedFiles,
        UpdateUrlPolicy urlPolicy,
        Uri manifestOriginUri,
        string? requiredEntryPath = null)
    {
        if (!string.Equals(actualChannel, expectedChannel, StringComparison.Ordinal)) throw new UpdateSecurityException("清单频道不匹配: expected=" + expectedChannel + ", actual=" + (actualChannel ?? "<null>"));
        // Sequence numbers start at 1; zero and negatives are rejected, so a valid manifest always
        // has a sequence above 0.
        if (manifestSeq <= 0) throw new UpdateSecurityException($"清单序号 manifestSeq 必须为正整数: {manifestSeq}");
        if (string.IsNullOrWhiteSpace(version)) throw new UpdateSecurityException("清单缺少版本号 version。");
        if (string.IsNullOrWhiteSpace(baseUrl) || !Uri.TryCreate(baseUrl.Trim(), UriKind.Absolute, out Uri? baseUri)) throw new UpdateSecurityException("清单 baseUrl 非法: " + baseUrl);
        urlPolicy.ValidateUri(baseUri, manifestOriginUri, false);
        if (files == null || files.Count == 0) throw new UpdateSecurityException("清单 files 不能为空。");
        if (deletedFiles == null) throw new UpdateSecurityException("清单缺少必填的 deletedFiles 字段。");

        var seenPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var implicitDirPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long computedTotalSize = 0;

        foreach (var item in files)
        {
            // Paths are validated before use as set keys, so the sets below contain only canonical
            // forward-slash paths.
            ValidateCanonicalRelativePath(item.Path);
            if (IsReservedUpdaterPath(item.Path)) throw new UpdateSecurityException("清单禁止包含更新器保留路径: " + item.Path);
            if (!seenPaths.Add(item.Path)) throw new UpdateSecurityException("清单包含重复路径(忽略大小写): " + item.Path);
            if (item.Size < 0) throw new UpdateSecurityException($"清单文件大小不能为负: {item.Path} ({item.Size})");
            if (!IsValidSha256Hex(item.Sha256)) throw new UpdateSecurityException("清单文件 sha256 非法: " + item.Path);

            // Sizes are already known to be non-negative here; the checked addition turns a sum
            // past long.MaxValue into a security error rather than a wrapped value.
            try { checked { computedTotalSize += item.Size; } }
            catch (OverflowException ex) { throw new UpdateSecurityException("清单文件总大小发生整数溢出。", ex); }

            bool hasEmapPath = !string.IsNullOrEmpty(item.EmapPath);
            bool hasEmapSha256 = !string.IsNullOrEmpty(item.EmapSha256);
            // emapPath and emapSha256 must both be present or both absent; only one of them fails.
            if (hasEmapPath != hasEmapSha256) throw new UpdateSecurityException("清单 WDF 条目 emapPath 与 emapSha256 必须成对出现: " + item.Path);
            if (hasEmapPath)
            {
                ValidateCanonicalRelativePath(item.EmapPath!);
                if (!item.EmapPath!.StartsWith("wdf_entries/", StringComparison.OrdinalIgnoreCase)) throw new UpdateSecurityException("emapPath 必须位于 wdf_entries/ 下: " + item.EmapPath);
                if (!IsValidSha256Hex(item.EmapSha256!)) throw new UpdateSecurityException("emapSha256 非法: " + item.Path);
            }

            // Records every ancestor directory of the path. For "a/b/c.txt" this adds "a" and
            // "a/b"; the last segment is the file itself and is skipped.
            string[] segments = item.Path.Split('/');
            if (segments.Length > 1)
            {
                string ancestorDir = segments[0];
                implicitDirPaths.Add(ancestorDir);
                for (int s = 1; s < segments.Length - 1; s++)
                {
                    ancestorDir = ancestorDir + "/" + segments[s];
                    implicitDirPaths.Add(ancestorDir);
                }
            }
        }

        // Runs after all files are seen, so the order does not matter: a file "a/b" together with
        // a file "a/b/c.txt" fails whichever comes first.
        foreach (string fp in seenPaths)
        {
            if (implicitDirPaths.Contains(fp)) throw new UpdateSecurityException("清单存在文件与目录路径冲突: " + fp);
        }
        // The declared total must match exactly; files of 10 and 20 bytes need a totalSize of 30.
        if (computedTotalSize != declaredTotalSize) throw new UpdateSecurityException($"清单 totalSize 与文件大小总和不符: declared={declaredTotalSize}, computed={computedTotalSize}");

        var deletedSeen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (string dp in deletedFiles)
        {
            ValidateCanonicalRelativePath(dp);
            if (IsReservedUpdaterPath(dp)) throw new UpdateSecurityException("deletedFiles 禁止包含更新器保留路径: " + dp);
            if (!deletedSeen.Add(dp)) throw new UpdateSecurityException("deletedFiles 包含重复路径: " + dp);
            // A path may not be both delivered and deleted; the comparison ignores case like the
            // other path sets.
            if (seenPaths.Contains(dp)) throw new UpdateSecurityException("清单 files 与 deletedFiles 存在交集: " + dp);
        }

        // The entry lookups use the sets' case-insensitive comparison, and the entry path itself
        // is not validated here.
        if (!string.IsNullOrWhiteSpace(requiredEntryPath))
        {
            if (!seenPaths.Contains(requiredEntryPath)) throw new UpdateSecurityException("清单缺少必须的启动入口文件: " + requiredEntryPath);
            if (deletedSeen.Contains(requiredEntryPath)) throw new UpdateSecurityException("清单禁止删除启动入口文件: " + requiredEntryPath);
        }
    }

    /// <summary>
    /// Accepts exactly 64 hex characters of either case; null, empty or any other length fails.
    /// </summary>
    public static bool IsValidSha256Hex(string? s)
    {
        if (string.IsNullOrEmpty(s) || s.Length != 64) return false;
        for (int i = 0; i < 64; i++)
        {
            char c = s[i];
            bool valid = (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F');
            if (!valid) return false;
        }
        return true;
    }

    /// <summary>
    /// Anchored to the whole string, so it matches only an exact device name such as "com1", not
    /// "com10" or "console".
    /// </summary>
    private static readonly Regex WindowsReservedNameRegex = new Regex("^(con|prn|aux|nul|com[1-9]|lpt[1-9])$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Accepts only relative paths that use forward slashes and map to one file location on
    /// Windows. Control characters, colons (drive letters, alternate data streams), backslashes and
    /// wildcard characters fail, as do empty, "." and ".." segments and segments ending in a space
    /// or dot. The device-name test uses the text before the first dot, so "con.txt" and
    /// "CON.tar.gz" fail while "console.txt" passes; "a//b" fails on its empty segment.
    /// </summary>
    public static void ValidateCanonicalRelativePath(string relPath)
    {
        if (string.IsNullOrWhiteSpace(relPath)) throw new UpdateSecurityException("路径不能为空。");
        if (relPath.StartsWith('/') || relPath.EndsWith('/')) throw new UpdateSecurityException("路径不能以斜杠开头或结尾: " + relPath);
        for (int i = 0; i < relPath.Length; i++)
        {
            char c = relPath[i];
            if (c < ' ' || c == ':' || c == '\\' || c == '<' || c == '>' || c == '|' || c == '"' || c == '?' || c == '*')
            {
                throw new UpdateSecurityException("路径包含非法字符或 Windows 盘符/ADS/UNC 语法: " + relPath);
            }
        }
        string[] segments = relPath.Split('/');
        foreach (string seg in segments)
        {
            if (seg.Length == 0 || seg == "." || seg == "..") throw new UpdateSecurityException("路径包含越界或空分段: " + relPath);
            if (seg.EndsWith(' ') || seg.EndsWith('.')) throw new UpdateSecurityException("路径分段包含尾随空格或尾随点: " + relPath);
            string baseName = seg.Split('.')[0];
            if (WindowsReservedNameRegex.IsMatch(baseName)) throw new UpdateSecurityException("路径包含 Windows 保留设备名: " + relPath);
        }
    }

    /// <summary>
    /// Matched against the whole relative path, so these names are reserved only in the root
    /// directory; "sub/.notice_cache.txt" is not caught by this set.
    /// </summary>
    private static readonly HashSet<string> ReservedRootFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        ".manifest.local.json", ".launcher_manifest.local.json", UpdateStateFileName, UpdateTxFileName,
        ".notice_cache.txt", ".wdf_sha_cache.json"
    };

    /// <summary>
    /// Null or empty counts as reserved. The .wdfcache tree is reserved only at the root, while
    /// backup and stage suffixes and the .update_tx prefix are reserved in any segment, so
    /// "data/x.mxy_bak" is reserved.
    /// </summary>
    public static bool IsReservedUpdaterPath(string? relPath)
    {
        if (string.IsNullOrEmpty(relPath)) return true;
        if (ReservedRootFiles.Contains(relPath)) return true;
        if (relPath.Equals(".wdfcache", StringComparison.OrdinalIgnoreCase) || relPath.StartsWith(".wdfcache/", StringComparison.OrdinalIgnoreCase)) return true;

        string[] segments = relPath.Split('/');
        foreach (string seg in segments)
        {
            if (seg.EndsWith(".mxy_bak", StringComparison.OrdinalIgnoreCase) ||
                seg.EndsWith(".mxy_stage", StringComparison.OrdinalIgnoreCase) ||
                seg.StartsWith(".update_tx", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// A path that does not exist yet passes, since there is no link to follow. Any other failure
    /// to read its attributes counts as a rejection.
    /// </summary>
    public static void EnsureNotReparsePoint(string fullPath)
    {
        try
        {
            FileAttributes fa = File.GetAttributes(fullPath);
            if ((fa & FileAttributes.ReparsePoint) != 0) throw new UpdateSecurityException("拒绝访问重解析点/符号链接/目录联接: " + fullPath);
        }
        catch (FileNotFoundException) { }
        catch (DirectoryNotFoundException) { }
        catch (UpdateSecurityException) { throw; }
        catch (Exception ex) { throw new UpdateSecurityException("无法核验路径属性（按安全默认拒绝）: " + fullPath + " · " + ex.Message, ex); }
    }

    /// <summary>
    /// Gives the prefix used by ResolveSafePath: with root "C:\game" the prefix is "C:\game\", so
    /// "C:\gamex\f" does not count as inside the root.
    /// </summary>
    public static string EnsureTrailingSeparator(string fullPath)
    {
        if (string.IsNullOrEmpty(fullPath)) return fullPath;
        if (!fullPath.EndsWith(Path.DirectorySeparatorChar) && !fullPath.EndsWith(Path.AltDirectorySeparatorChar)) return fullPath + Path.DirectorySeparatorChar;
        return fullPath;
    }

    /// <summary>
    /// Maps a validated relative path to a full path under the root. It checks the root and each
    /// intermediate and final component for reparse points, so a link at any level is refused, not
    /// just one at the target. The final prefix test compares ignoring case. Since relPath cannot
    /// be empty, the result is always strictly below the root.
    /// </summary>
    public static string ResolveSafePath(string rootDir, string relPath, bool allowReservedUpdaterPath = false)
    {
        if (string.IsNullOrWhiteSpace(rootDir)) throw new UpdateSecurityException("安装根目录不能为空。");
        ValidateCanonicalRelativePath(relPath);
        if (!allowReservedUpdaterPath && IsReservedUpdaterPath(relPath)) throw new UpdateSecurityException("拒绝操作更新器保留路径: " + relPath);

        // Trimming and then adding one separator means a root given with or without a trailing
        // slash yields the same prefix.
        string rootFull = Path.TrimEndingDirectorySeparator(Path.GetFullPath(rootDir));
        string prefix = EnsureTrailingSeparator(rootFull);
        EnsureNotReparsePoint(rootFull);

        string[] segments = relPath.Split('/');
        string cur = rootFull;
        for (int i = 0; i < segments.Length; i++)
        {
            // Segments are validated and cannot be rooted, so each Combine goes exactly one level
            // deeper.
            cur = Path.Combine(cur, segments[i]);
            EnsureNotReparsePoint(cur);
        }
        string final = Path.GetFullPath(cur);
        if (!final.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) throw new UpdateSecurityException("目标路径越界逃逸根目录: " + relPath);
        return final;
    }

    /// <summary>
    /// Reports true for any rejection by ResolveSafePath, including a malformed path or an escape,
    /// not only for a reparse point; reserved paths are allowed here.
    /// </summary>
    public static bool IsPathInsideReparsePoint(string rootDir, string relPath)
    {
        try { ResolveSafePath(rootDir, relPath, true); return false; } catch (UpdateSecurityException) { return true; }
    }

    /// <summary>
    /// Returns negative, zero or positive as newVersion sorts below, equal to or above oldVersion.
    /// The "launcher" channel uses plain numeric tuples; other channels use a SemVer-like form with
    /// prerelease tags. If either side fails to parse, it falls back to an ordinal case-insensitive
    /// string comparison, where "1.10" sorts below "1.9", unlike the numeric paths. Example:
    /// "1.2.0-beta" vs "1.2.0" on a non-launcher channel gives -1.
    /// </summary>
    public static int CompareVersions(string channel, string newVersion, string oldVersion)
    {
        if (string.Equals(newVersion, oldVersion, StringComparison.OrdinalIgnoreCase)) return 0;
        if (string.Equals(channel, "launcher", StringComparison.OrdinalIgnoreCase))
        {
            if (TryParseNumericTuple(newVersion, out var newNums) && TryParseNumericTuple(oldVersion, out var oldNums)) return CompareTuple(newNums, oldNums);
        }
        else
        {
            if (TryParseSemVerLike(newVersion, out var newMain, out var newPre) && TryParseSemVerLike(oldVersion, out var oldMain, out var oldPre))
            {
                int c = CompareTuple(newMain, oldMain);
                if (c != 0) return c;
                return ComparePrerelease(newPre, oldPre);
            }
        }
        return string.Compare(newVersion.Trim(), oldVersion.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    private static bool TryParseNumericTuple(string ver, out long[] nums)
    {
        nums = Array.Empty<long>();
        string cur = ver.Trim();
        if (cur.StartsWith('v') || cur.StartsWith('V')) cur = cur[1..];
        if (cur.Length == 0) return false;
        string[] parts = cur.Split('.');
        var arr = new long[parts.Length];
        for (int i = 0; i < parts.Length; i++)
        {
            // NumberStyles.None allows digits only, with no sign or spaces. An empty part ("1..2")
            // or a value beyond long fails the whole parse.
            if (!long.TryParse(parts[i], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out arr[i])) return false;
        }
        nums = arr;
        return true;
    }

    /// <summary>
    /// "v1.2.3-rc.1+b5" becomes main [1,2,3] and prerelease "rc.1"; build metadata after '+' is
    /// dropped first. The main part needs at least two numbers, so "5" fails. "1.2-" gives an empty
    /// prerelease, which ComparePrerelease treats as none.
    /// </summary>
    private static bool TryParseSemVerLike(string ver, out long[] mainParts, out string? prerelease)
    {
        mainParts = Array.Empty<long>(); prerelease = null;
        string cur = ver.Trim();
        if (cur.StartsWith('v') || cur.StartsWith('V')) cur = cur[1..];
        int plus = cur.IndexOf('+');
        if (plus >= 0) cur = cur[..plus];
        int dash = cur.IndexOf('-');
        string main = dash >= 0 ? cur[..dash] : cur;
        if (dash >= 0) prerelease = cur[(dash + 1)..];
        if (!TryParseNumericTuple(main, out mainParts)) return false;
        return mainParts.Length >= 2;
    }

    /// <summary>
    /// Missing trailing parts count as 0, so [1,2] equals [1,2,0] and [1,2] is less than [1,2,1].
    /// </summary>
    private static int CompareTuple(long[] a, long[] b)
    {
        int maxLen = Math.Max(a.Length, b.Length);
        for (int i = 0; i < maxLen; i++)
        {
            long va = i < a.Length ? a[i] : 0;
            long vb = i < b.Length ? b[i] : 0;
            int cmp = va.CompareTo(vb); if (cmp != 0) return cmp;
        }
        return 0;
    }

    /// <summary>
    /// A version without a prerelease ranks above one with it. Numeric identifiers compare as
    /// numbers and rank below text ones, and text compares ignoring case. When the shared
    /// identifiers are equal, the longer list wins, so "rc.2" &lt; "rc.10" and "alpha" &lt;
    /// "alpha.1".
    /// </summary>
    private static int ComparePrerelease(string? a, string? b)
    {
        bool ea = string.IsNullOrEmpty(a); bool eb = string.IsNullOrEmpty(b);
        if (ea && eb) return 0; if (ea) return 1; if (eb) return -1;
        string[] ta = a!.Split('.'); string[] tb = b!.Split('.');
        int minLen = Math.Min(ta.Length, tb.Length);
        for (int i = 0; i < minLen; i++)
        {
            bool aNum = long.TryParse(ta[i], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out long va);
            bool bNum = long.TryParse(tb[i], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out long vb);
            int cmp;
            if (aNum && bNum) cmp = va.CompareTo(vb);
            else if (aNum) cmp = -1;
            else if (bNum) cmp = 1;
            else cmp = string.Compare(ta[i], tb[i], StringComparison.OrdinalIgnoreCase);
            if (cmp != 0) return cmp;
        }
        return ta.Length.CompareTo(tb.Length);
    }

    /// <summary>
    /// Returns null when the root or the state file is absent. The file goes through
    /// ResolveSafePath, so reparse checks still apply to it. A literal JSON null throws, and
    /// deserializer errors are not caught here.
    /// </summary>
    public static UpdateStateRecord? ReadUpdateState(string rootDir)
    {
        if (!Directory.Exists(rootDir)) return null;
        string stateFile = ResolveSafePath(rootDir, UpdateStateFileName, allowReservedUpdaterPath: true);
        if (!File.Exists(stateFile)) return null;
        byte[] data = File.ReadAllBytes(stateFile);
        var rec = JsonSerializer.Deserialize(data, UpdateSecurityJsonContext.Default.UpdateStateRecord);
        return rec ?? throw new UpdateRecoveryException("状态文件 .update_state.json 解析为空。");
    }

    /// <summary>
    /// Accepts anything when there is no state. Otherwise the stored channel must match, and the
    /// snapshot with the higher sequence is the baseline. A lower sequence fails; the same sequence
    /// passes only with the same raw hash, so re-accepting one manifest is allowed. A higher
    /// sequence still fails if its version compares lower: stored seq 7 / 2.1.0 against incoming
    /// seq 8 / 2.0.9 is rejected.
    /// </summary>
    public static void CheckAntiDowngrade(UpdateStateRecord? state, string channel, long manifestSeq, string version, string manifestRawSha256)
    {
        if (state == null) return;
        if (!string.IsNullOrEmpty(state.Channel) && !state.Channel.Equals(channel, StringComparison.Ordinal)) throw new UpdateSecurityException("本地状态频道不匹配: expected=" + channel + ", stored=" + state.Channel);
        ChannelTrustSnapshot? oldSnap = SelectHighWater(state.Accepted, state.Applied);
        if (oldSnap == null) return;
        if (manifestSeq < oldSnap.ManifestSeq) throw new UpdateSecurityException($"拒绝降级清单：远端序号 {manifestSeq} 低于本机已接受序号 {oldSnap.ManifestSeq}（频道 {channel}）。");
        if (manifestSeq == oldSnap.ManifestSeq)
        {
            // Only the first 12 characters of the stored hash go into the message.
            if (!string.Equals(manifestRawSha256, oldSnap.ManifestSha256, StringComparison.OrdinalIgnoreCase)) throw new UpdateSecurityException($"拒绝同序号篡改/重放清单：seq={manifestSeq} 摘要不符（expected={oldSnap.ManifestSha256[..Math.Min(12, oldSnap.ManifestSha256.Length)]}）。");
            return;
        }
        if (!string.IsNullOrEmpty(oldSnap.Version) && CompareVersions(channel, version, oldSnap.Version) < 0) throw new UpdateSecurityException($"拒绝版本回退：远端版本 {version} (seq={manifestSeq}) 低于本机版本 {oldSnap.Version} (seq={oldSnap.ManifestSeq})。");
    }

    /// <summary>
    /// On equal sequences the first argument wins; callers pass Accepted first.
    /// </summary>
    private static ChannelTrustSnapshot? SelectHighWater(ChannelTrustSnapshot? a, ChannelTrustSnapshot? b)
    {
        if (a == null) return b;
        if (b == null) return a;
        return a.ManifestSeq < b.ManifestSeq ? b : a;
    }

    /// <summary>
    /// Takes no lock of its own. It checks that the hash of a running session still equals the hash
    /// of the stored high-water snapshot, and any difference rejects. A missing session hash,
    /// missing state or empty stored hash skips the check.
    /// </summary>
    internal static void AssertSessionMatchesAcceptedUnlocked(string rootDir, string channel, string? manifestSha256)
    {
        if (string.IsNullOrEmpty(manifestSha256)) return;
        UpdateStateRecord? state = ReadUpdateState(rootDir);
        if (state == null) return;
        if (!string.IsNullOrEmpty(channel) && !string.IsNullOrEmpty(state.Channel) && !string.Equals(state.Channel, channel, StringComparison.Ordinal)) throw new UpdateSecurityException("更新会话频道冲突: expected=" + channel + ", stored=" + state.Channel);
        ChannelTrustSnapshot? highWater = SelectHighWater(state.Accepted, state.Applied);
        if (highWater != null && !string.IsNullOrEmpty(highWater.ManifestSha256) && !string.Equals(highWater.ManifestSha256, manifestSha256, StringComparison.OrdinalIgnoreCase)) throw new UpdateSecurityException($"当前更新会话已过期（已被更高序号会话 seq={highWater.ManifestSeq} 接管），拒绝覆盖落盘: active={highWater.ManifestSha256[..Math.Min(12, highWater.ManifestSha256.Length)]}, stale={manifestSha256[..Math.Min(12, manifestSha256.Length)]}");
    }

    public static void RecordAccepted(string rootDir, string channel, long manifestSeq, string version, string manifestRawSha256)
    {
        using IDisposable lockHandle = AtomicFileSwapper.AcquireRootLock(rootDir);
        // Read, check and write all happen under the same root lock, so two sessions cannot both
        // pass the check against the same old state.
        var state = ReadUpdateState(rootDir) ?? new UpdateStateRecord { SchemaVersion = 1, Channel = channel };
        CheckAntiDowngrade(state, channel, manifestSeq, version, manifestRawSha256);
        state.Channel = channel;
        // Only the accepted snapshot changes; Applied and the pending flags keep their earlier
        // values. The timestamp uses the round-trip "O" format.
        state.Accepted = new ChannelTrustSnapshot { ManifestSeq = manifestSeq, Version = version, ManifestSha256 = manifestRawSha256, RecordedAtUtc = DateTimeOffset.UtcNow.ToString("O") };
        byte[] data = JsonSerializer.SerializeToUtf8Bytes(state, UpdateSecurityJsonContext.Default.UpdateStateRecord);
        AtomicFileSwapper.WriteMetadataAtomicallyUnlocked(rootDir, UpdateStateFileName, data);
    }

    /// <summary>
    /// Does no anti-downgrade check. Setting the pending flag makes CanLaunchExistingInstall return
    /// false until RecordApplied clears it, and a null reason overwrites any earlier one.
    /// </summary>
    public static void MarkPendingUpdate(string rootDir, string channel, string? reason = null)
    {
        using IDisposable lockHandle = AtomicFileSwapper.AcquireRootLock(rootDir);
        var state = ReadUpdateState(rootDir) ?? new UpdateStateRecord { SchemaVersion = 1, Channel = channel };
        state.Channel = channel;
        state.PendingUpdate = true;
        state.PendingReason = reason;
        byte[] data = JsonSerializer.SerializeToUtf8Bytes(state, UpdateSecurityJsonContext.Default.UpdateStateRecord);
        AtomicFileSwapper.WriteMetadataAtomicallyUnlocked(rootDir, UpdateStateFileName, data);
    }

    public static void RecordApplied(string rootDir, string channel, long manifestSeq, string version, string manifestRawSha256)
    {
        using IDisposable lockHandle = AtomicFileSwapper.AcquireRootLock(rootDir);
        var state = ReadUpdateState(rootDir) ?? new UpdateStateRecord { SchemaVersion = 1, Channel = channel };
        CheckAntiDowngrade(state, channel, manifestSeq, version, manifestRawSha256);
        // One snapshot object is stored as both accepted and applied, so after this call they
        // agree and the pending flag is cleared.
        var snap = new ChannelTrustSnapshot { ManifestSeq = manifestSeq, Version = version, ManifestSha256 = manifestRawSha256, RecordedAtUtc = DateTimeOffset.UtcNow.ToString("O") };
        state.Channel = channel;
        state.Accepted = snap;
        state.Applied = snap;
        state.PendingUpdate = false;
        state.PendingReason = null;
        byte[] data = JsonSerializer.SerializeToUtf8Bytes(state, UpdateSecurityJsonContext.Default.UpdateStateRecord);
        AtomicFileSwapper.WriteMetadataAtomicallyUnlocked(rootDir, UpdateStateFileName, data);
    }

    /// <summary>
    /// Returns false rather than throwing on any failure. Transaction recovery runs before the
    /// state is read, so the read sees what recovery leaves. Missing state is fine unless
    /// requireAppliedState is set; the entry path must resolve safely, must not be a reserved path,
    /// and must exist as a file.
    /// </summary>
    public static bool CanLaunchExistingInstall(string rootDir, string requiredEntryRelPath, bool requireAppliedState = false)
    {
        try
        {
            if (!Directory.Exists(rootDir)) return false;
            AtomicFileSwapper.RecoverPendingTransaction(rootDir);
            var state = ReadUpdateState(rootDir);
            if (state != null)
            {
                if (state.PendingUpdate) return false;
                if (requireAppliedState && state.Applied == null) return false;
            }
            else if (requireAppliedState) return false;
            string entry = ResolveSafePath(rootDir, requiredEntryRelPath, allowReservedUpdaterPath: false);
            return File.Exists(entry);
        }
        catch { return false; }
    }

    /// <summary>
    /// Hex output is lower-cased; the stored-hash comparisons elsewhere ignore case anyway.
    /// </summary>
    public static string ComputeSha256Hex(ReadOnlySpan<byte> data) => Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();

    public static string ComputeFileSha256Hex(string filePath)
    {
        using var sha = SHA256.Create();
        // FileShare.ReadWrite lets hashing run while other handles have the file open for writing;
        // the hash covers whatever bytes are read.
        using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        return Convert.ToHexString(sha.ComputeHash(fs)).ToLowerInvariant();
    }
}
