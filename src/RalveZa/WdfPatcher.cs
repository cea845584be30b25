/*
 * Synchronizes one PFDW archive entry by entry. BuildPlanAsync downloads an emap and checks its
 * SHA-256. It then hashes every local entry, or reuses a cache keyed on file size and mtime, and
 * lists the emap entries whose content sha differs locally. ApplyAsync stages those blobs and
 * calls Rebuild. Rebuild streams a new archive in emap order, reusing local bytes for unchanged
 * entries and hashing the output as it writes. The result is checked against the manifest size and
 * sha before AtomicFileSwapper commits it. The plan's LocalShas must describe the same local file
 * Rebuild reads, because Rebuild trusts that table and only checks lengths.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Lordemex.UpdateSecurity;

namespace RalveZa;

/// <summary>
/// WDF / PFDW 条目级同步。
/// 差分资产：emap（条目级 manifest）+ blobs/&lt;sha256&gt;.bin。
/// 整包按 emap 条目序重建：数据区逐条写入，索引区写 (h,off,sz,sz)，off 按条目大小累加。
/// </summary>
public static class WdfPatcher
{
    /// <summary>
    /// The header is a 4-byte magic, a uint32 entry count and a uint32 index offset, so entry data
    /// starts at byte 12 and each index record that follows is 16 bytes.
    /// </summary>
    private const int HEADER_LEN = 12;
    /// <summary>
    /// Remote blob paths are this prefix plus the lowercase content sha plus ".bin", so one blob
    /// serves every entry with that content.
    /// </summary>
    private const string BlobPrefix = "wdf_entries/blobs/";
    /// <summary>
    /// This folder is relative to gameDir and holds both the per-target blob staging folders and
    /// the per-archive entry sha cache files.
    /// </summary>
    private const string CacheDirName = ".wdfcache";

    /// <summary>
    /// PFDW 条目枚举器 · 只读索引 (h,off,sz) · 再由 GetRaw 按需读条目字节。
    /// </summary>
    private sealed class PfdwLocal : IDisposable
    {
        /// <summary>
        /// Kept open for the reader's lifetime so GetRaw can seek into the data region on demand.
        /// </summary>
        private readonly FileStream _fs;
        /// <summary>
        /// If two index records share a hash, the later one overwrites the earlier, so Hashes can
        /// yield fewer keys than the header count.
        /// </summary>
        private readonly Dictionary<uint, (uint off, uint sz)> _idx = new();
        public IEnumerable<uint> Hashes => _idx.Keys;

        /// <summary>
        /// Reads only the 12-byte header and the index region into memory, validating every bound
        /// before trusting any offset.
        /// </summary>
        public PfdwLocal(string path)
        {
            // 大文件走 FileStream + seek + 索引区单独读 · 内存只占索引表 · 快照/校验不 OOM、不 UI 假死。
            FileStream? fs = null;
            try
            {
                fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                long fileLen = fs.Length;
                if (fileLen < HEADER_LEN) throw new InvalidOperationException("PFDW 文件长度不足 12 字节");
                Span<byte> header = stackalloc byte[HEADER_LEN];
                if (fs.Read(header) != HEADER_LEN || header[0] != (byte)'P' || header[1] != (byte)'F' || header[2] != (byte)'D' || header[3] != (byte)'W')
                    throw new InvalidOperationException("非 PFDW · 条目同步不适用");
                uint count = BitConverter.ToUInt32(header.Slice(4, 4));
                uint indexOff = BitConverter.ToUInt32(header.Slice(8, 4));
                // Computed in 64-bit so a huge count cannot wrap. For example, count=3 gives 48
                // index bytes.
                long idxBytes = count * 16L;
                // The index must start at or after the header and end within the file, and its
                // size must fit a single byte array.
                if (indexOff < HEADER_LEN || indexOff + idxBytes > fileLen || idxBytes > int.MaxValue)
                    throw new InvalidOperationException($"PFDW 索引区越界: count={count}, indexOff={indexOff}, fileLen={fileLen}");
                fs.Seek(indexOff, SeekOrigin.Begin);
                var idxBuf = new byte[(int)idxBytes];
                ReadExactly(fs, idxBuf);
                for (int i = 0; i < count; i++)
                {
                    int o = i * 16;
                    uint h = BitConverter.ToUInt32(idxBuf, o);
                    uint off = BitConverter.ToUInt32(idxBuf, o + 4);
                    uint sz = BitConverter.ToUInt32(idxBuf, o + 8);
                    // The sum is taken in long so off+sz cannot wrap past uint. An entry must lie
                    // wholly inside the file and fit in a byte array.
                    if (off < HEADER_LEN || (long)off + sz > fileLen || sz > int.MaxValue)
                        throw new InvalidOperationException($"PFDW 条目偏移或长度越界: h=0x{h:X8}, off={off}, sz={sz}, fileLen={fileLen}");
                    _idx[h] = (off, sz);
                }
                // Ownership passes to the field only after full validation. Nulling the local
                // stops the finally from closing it, while any earlier throw still disposes the
                // stream.
                _fs = fs;
                fs = null;
            }
            finally { fs?.Dispose(); }
        }

        /// <summary>
        /// Returns null for a hash not in the index. It seeks the single shared stream, so calls
        /// must not overlap on one instance.
        /// </summary>
        public byte[]? GetRaw(uint hash)
        {
            if (!_idx.TryGetValue(hash, out var v)) return null;
            _fs.Seek(v.off, SeekOrigin.Begin);
            var buf = new byte[(int)v.sz];
            ReadExactly(_fs, buf);
            return buf;
        }

        /// <summary>
        /// Loops because Stream.Read may return fewer bytes than asked. A zero read before the
        /// buffer is full means the file was truncated.
        /// </summary>
        private static void ReadExactly(Stream s, byte[] buf)
        {
            int read = 0;
            while (read < buf.Length)
            {
                int n = s.Read(buf, read, buf.Length - read);
                if (n <= 0) throw new EndOfStreamException();
                read += n;
            }
        }

        public void Dispose() => _fs.Dispose();
    }

    // ===== 统一同步入口：内容扫描 + 条目 diff =====

    /// <summary>
    /// 条目级差分计划(内容驱动 · emap + 本机条目 SHA)。
    /// </summary>
    public static async Task<EntrySyncPlan?> BuildPlanAsync(
        string baseUrl, ManifestFileValidationItem f, string gameDir, CancellationToken ct,
        UpdateUrlPolicy? policy = null, Uri? originUri = null)
    {
        // An item with neither emap field is not an entry-synced archive and yields null. Having
        // only one of the two is rejected as a malformed manifest.
        bool hasUrl = !string.IsNullOrEmpty(f.EmapPath);
        bool hasSha = !string.IsNullOrEmpty(f.EmapSha256);
        if (!hasUrl && !hasSha) return null; // 非 WDF
        if (hasUrl != hasSha) throw new UpdateSecurityException("WDF 清单条目 emapPath 与 emapSha256 必须成对出现: " + f.Path);
        var effectivePolicy = policy ?? UpdateUrlPolicy.Production;

        string localPath = ManifestSecurity.ResolveSafePath(gameDir, f.Path);
        // With no local archive there is nothing to diff against, so no plan is produced.
        if (!File.Exists(localPath)) return null;

        // The download is size-capped, and its hash must match the manifest before the JSON is
        // parsed or used.
        byte[] emapBytes = await UpdateService.HttpGetBytesAsync(UpdateUrlPolicy.BuildSafeFileUri(baseUrl, f.EmapPath!, effectivePolicy, originUri).AbsoluteUri, ct, effectivePolicy, originUri, maxBytes: ManifestSecurity.DefaultMaxEmapBytes).ConfigureAwait(false);
        if (!string.Equals(Sha256Hex(emapBytes), f.EmapSha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("emap sha 不符 · " + f.EmapPath);
        Emap emap = JsonSerializer.Deserialize<Emap>(emapBytes) ?? throw new InvalidOperationException("emap 解析为 null");
        ValidateEmapContract(emap, f);

        // 本机条目 SHA:按「文件大小 + mtime」复用上次扫描结果 · 仅文件变了才重扫全量(37.52 GB 首次约 8 分钟)
        var fi = new FileInfo(localPath);
        // A null result means no usable cache, and a full scan follows. The FileInfo gives the
        // size and mtime used as the cache key.
        var localShas = TryReadEntryCache(gameDir, f.Path, fi);
        if (localShas == null)
        {
            // The token only stops the scan from starting. Once running, the full hash pass is not
            // interrupted.
            localShas = await Task.Run(() => ReadLocalEntryShas(localPath), ct).ConfigureAwait(false);
            try { WriteEntryCache(gameDir, f.Path, fi, localShas); } catch { /* 缓存写失败不影响同步 */ }
        }

        var need = new List<EmapEntry>();
        long bytes = 0;
        foreach (var ent in emap.Entries)
        {
            // An entry is needed when the local archive lacks its hash or holds different content.
            // Example: local {1:aa, 2:bb} and emap {1:aa, 2:cc, 3:dd} give need = [2, 3] and bytes
            // = S2 + S3. Local entries absent from the emap are simply not written by Rebuild.
            if (!localShas.TryGetValue((uint)ent.H, out var ls) || !string.Equals(ls, ent.C, StringComparison.OrdinalIgnoreCase))
            {
                need.Add(ent);
                // Counted per entry, so a blob shared by several entries adds its size once for
                // each of them, matching how ApplyAsync reports progress.
                checked { bytes += ent.S; }
            }
        }
        return new EntrySyncPlan { Emap = emap, NeedBlobs = need, DownloadBytes = bytes, LocalShas = localShas };
    }

    /// <summary>
    /// Rejects an emap whose shape could not rebuild the manifest's target. It runs both when
    /// planning and again before applying.
    /// </summary>
    public static void ValidateEmapContract(Emap emap, ManifestFileValidationItem targetEntry)
    {
        if (emap.Entries == null) throw new InvalidOperationException("emap.entries 缺失");
        if (emap.Count < 0 || emap.Count != emap.Entries.Count)
            throw new InvalidOperationException($"emap count 不一致: count={emap.Count}, entries={emap.Entries.Count}");
        // The emap's declared archive sha is only checked when the manifest supplies one.
        if (!string.IsNullOrEmpty(targetEntry.Sha256) &&
            !string.Equals(emap.Sha256, targetEntry.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("emap.sha256 与清单目标 sha256 不一致: " + targetEntry.Path);

        // Starting at -1 lets hash 0 pass first. Strictly ascending order also guarantees unique
        // hashes in the rebuilt index.
        long prevHash = -1L;
        long payloadBytes = 0L;
        var blobLens = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        foreach (var ent in emap.Entries)
        {
            // Each hash must fit uint32 because it is written as a 4-byte index field.
            if (ent.H is < 0 or > uint.MaxValue)
                throw new InvalidOperationException($"emap 条目 hash 越界: {ent.H}");
            if (ent.H <= prevHash)
                throw new InvalidOperationException($"emap 条目 hash 必须严格升序唯一: prev={prevHash}, cur={ent.H}");
            prevHash = ent.H;
            // Sizes must fit int because every entry is held as one byte array during rebuild.
            if (ent.S is < 0 or > int.MaxValue)
                throw new InvalidOperationException($"emap 条目大小越界: h=0x{(uint)ent.H:X8}, s={ent.S}");
            if (!ManifestSecurity.IsValidSha256Hex(ent.C))
                throw new InvalidOperationException($"emap 条目内容 sha256 非法: h=0x{(uint)ent.H:X8}");
            // One staged blob file serves all entries with the same content sha, so those entries
            // must agree on length.
            if (blobLens.TryGetValue(ent.C, out var oldLen) && oldLen != ent.S)
                throw new InvalidOperationException("emap 相同内容 sha256 声明了不同长度: " + ent.C);
            blobLens[ent.C] = ent.S;
            checked
            {
                payloadBytes += ent.S;
            }
        }
        // Derived size = 12 + Σsz + 16·count. Entries of 100 and 50 bytes give indexOff 162 and
        // size 194. The offset must fit the uint32 header field.
        long indexOff = checked(HEADER_LEN + payloadBytes);
        if (indexOff > uint.MaxValue)
            throw new InvalidOperationException($"emap 重建索引偏移超出 UInt32 上限: {indexOff}");
        long rebuiltSize = checked(indexOff + 16L * emap.Count);
        // A manifest size of zero or less skips this comparison.
        if (targetEntry.Size > 0 && rebuiltSize != targetEntry.Size)
            throw new InvalidOperationException(
                $"emap 推导整包大小({rebuiltSize})与清单声明大小({targetEntry.Size})不符: {targetEntry.Path}");
    }

    /// <summary>
    /// 条目级差分应用：按需下载变更 blob → 复用未变条目 → 临时重建 → staged sha 校验 → 原子换入。
    /// </summary>
    public static async Task ApplyAsync(
        string baseUrl, ManifestFileValidationItem f, EntrySyncPlan plan, string gameDir,
        IProgress<long>? bytesProgress, CancellationToken ct,
        UpdateUrlPolicy? policy = null, Uri? originUri = null,
        string manifestSha256 = "", Action<string>? crashPoint = null)
    {
        // The plan is passed in, so its emap is checked again against this exact manifest item
        // before any download or write.
        var effectivePolicy = policy ?? UpdateUrlPolicy.Production;
        ValidateEmapContract(plan.Emap, f);
        string localPath = ManifestSecurity.ResolveSafePath(gameDir, f.Path);
        // 暂存目录名用小写路径的哈希 · 清单 path 可能混大小写 · 同项目同机须同名
        string pathSuffix = ManifestSecurity.ComputeSha256Hex(Encoding.UTF8.GetBytes(f.Path.ToLowerInvariant())).Substring(0, 16);
        string hashSuffix = ManifestSecurity.IsValidSha256Hex(f.Sha256) ? f.Sha256.ToLowerInvariant() : Guid.NewGuid().ToString("N");
        string blobTmpRel = CacheDirName + "/blobs_stage_" + pathSuffix + "_" + hashSuffix;
        string blobTmpDir = ManifestSecurity.ResolveSafePath(gameDir, blobTmpRel, true);
        Directory.CreateDirectory(blobTmpDir);
        // 暂存 sidecar 放 gameDir 内且用 mxy_stage 后缀 · 避免依赖系统 %TEMP%(可能被策略禁写)。
        string rebuildTmp = localPath + "." + Guid.NewGuid().ToString("N") + ".mxy_stage";
        ManifestSecurity.EnsureNotReparsePoint(rebuildTmp);
        try
        {
            // 仅下载本机没有的 blob(同一 blob 可能被多条目引用 · 下载一次)
            await Parallel.ForEachAsync(plan.NeedBlobs.GroupBy(e => e.C.ToLowerInvariant(), StringComparer.OrdinalIgnoreCase).ToList(), new ParallelOptions { MaxDegreeOfParallelism = 4, CancellationToken = ct }, async (grp, token) =>
            {
                var first = grp.First();
                string blobRel = BlobPrefix + first.C.ToLowerInvariant() + ".bin";
                Uri blobUrl = UpdateUrlPolicy.BuildSafeFileUri(baseUrl, blobRel, effectivePolicy, originUri);
                string blobTmp = ManifestSecurity.ResolveSafePath(gameDir, blobTmpRel + "/" + first.C.ToLowerInvariant() + ".bin", true);
                // 复用已暂存 blob:大小 + sha256 双校验通过才跳过下载。
                if (File.Exists(blobTmp) && new FileInfo(blobTmp).Length == first.S &&
                    string.Equals(ManifestSecurity.ComputeFileSha256Hex(blobTmp), grp.Key, StringComparison.OrdinalIgnoreCase))
                {
                    bytesProgress?.Report(grp.Count() * first.S); // 已缓存 · 直接计入进度
                    return;
                }
                // The download is checked against the expected size and content sha.
                await UpdateService.DownloadRawAsync(blobUrl.AbsoluteUri, blobTmp, bytesProgress, token, expectedSize: first.S, sha256: grp.Key, policy: effectivePolicy, originUri: originUri)
                    .ConfigureAwait(false); // 按内容 sha256 逐 blob 校验
                int n = grp.Count();
                // Adds progress for the other entries sharing this blob, to match DownloadBytes.
                // With three entries of 1000 bytes this adds 2000 on top of what the download
                // reports.
                if (n > 1) bytesProgress?.Report((n - 1) * first.S);
            }).ConfigureAwait(false);

            // 按 emap 条目序写数据区 + 索引区 → 完整重建
            string rebuildSha = await Task.Run(() => Rebuild(localPath, plan, blobTmpDir, rebuildTmp), ct).ConfigureAwait(false);

            // Both the size and the streamed sha must match the manifest before the swap. On a
            // mismatch the finally removes the staged file, but staged blobs stay for a retry.
            long actualSize = new FileInfo(rebuildTmp).Length;
            if (actualSize != f.Size)
                throw new InvalidOperationException($"重建后整包大小不符 · {f.Path} · expected={f.Size} actual={actualSize}");
            if (!string.Equals(rebuildSha, f.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException($"重建后整包 sha 不符 · {f.Path} · expected={f.Sha256} actual={rebuildSha}");

            // Replaces the live file with the verified rebuild. crashPoint is passed through
            // unchanged.
            AtomicFileSwapper.CommitFileReplace(gameDir, f.Path, rebuildTmp, f.Size, f.Sha256, "game", manifestSha256, crashPoint);

            // 换入成功后清理 blob 暂存区
            try { if (Directory.Exists(blobTmpDir)) Directory.Delete(blobTmpDir, recursive: true); } catch { }

            // 条目 manifest 缓存:post-sync 条目 SHA = 清单(hash→content sha) · 跳过昂贵全量重扫
            try
            {
                // The new cache is built from the emap's content shas instead of rescanning. The
                // fresh FileInfo captures the committed file's size and mtime as the key.
                var post = new Dictionary<uint, string>(plan.Emap.Entries.Count);
                foreach (var ent in plan.Emap.Entries) post[(uint)ent.H] = ent.C;
                WriteEntryCache(gameDir, f.Path, new FileInfo(localPath), post);
            }
            catch { /* 缓存写失败不影响同步 · 下轮重扫兜底 */ }
        }
        finally
        {
            // Cleans up the staged rebuild on any failure path, ignoring delete errors.
            if (File.Exists(rebuildTmp))
            {
                try { File.Delete(rebuildTmp); } catch { }
            }
        }
    }

    /// <summary>
    /// Hashes entries one at a time, so peak memory is the index plus the largest single entry.
    /// </summary>
    private static Dictionary<uint, string> ReadLocalEntryShas(string wdfPath)
    {
        var shas = new Dictionary<uint, string>();
        using var rdr = new PfdwLocal(wdfPath);
        foreach (uint h in rdr.Hashes)
        {
            var raw = rdr.GetRaw(h); // 字节精确(长度 = 索引 sz)
            if (raw is not null) shas[h] = Sha256Hex(raw);
        }
        return shas;
    }

    /// <summary>
    /// 按 emap 条目序重建整包 · 流式写 + 流式 sha。未变条目复用本机字节,
    /// 变更条目读暂存 blob;索引区写 (h,off,sz,sz) · off 按条目大小累加。
    /// </summary>
    private static string Rebuild(string localPath, EntrySyncPlan plan, string blobTmpDir, string outTmp)
    {
        // 校验条目大小并求数据区总长
        var srcIdx = plan.Emap.Entries;
        // Repeats the size bounds from ValidateEmapContract because the self tests call Rebuild
        // without that check.
        long payloadBytes = 0;
        foreach (var ent in srcIdx)
        {
            if (ent.S < 0 || ent.S > int.MaxValue) throw new InvalidOperationException($"重建条目大小非法: {ent.S}");
            checked { payloadBytes += ent.S; }
        }
        long indexOff = checked(HEADER_LEN + payloadBytes); // 索引起始 = 12 + Σsz
        if (indexOff > uint.MaxValue) // 索引偏移须在 UInt32 内
            throw new InvalidOperationException($"重建索引偏移溢出 UInt32: {indexOff}");

        // 本机档用于复用未变条目字节
        using var local = new PfdwLocal(localPath);
        using var sha = SHA256.Create();

        // CreateNew throws if outTmp already exists, so callers must pass a fresh path.
        using (var outFile = new FileStream(outTmp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        using (var cs = new CryptoStream(outFile, sha, CryptoStreamMode.Write))
        using (var bw = new BinaryWriter(cs))
        {
            // BinaryWriter writes little-endian, which matches PfdwLocal's BitConverter reads on
            // little-endian machines.
            bw.Write(new byte[] { 0x50, 0x46, 0x44, 0x57 }); // "PFDW"
            bw.Write((uint)srcIdx.Count);
            bw.Write((uint)indexOff);

            // 数据区:按 emap 条目序写入
            foreach (var ent in srcIdx)
            {
                // Reuse trusts plan.LocalShas without rehashing the local bytes, and only the
                // length is checked below.
                bool reuse = plan.LocalShas.TryGetValue((uint)ent.H, out var localSha)
                          && string.Equals(localSha, ent.C, StringComparison.OrdinalIgnoreCase);
                byte[] raw;
                if (reuse)
                {
                    raw = local.GetRaw((uint)ent.H)!; // 取本机字节
                }
                else
                {
                    // The staged blob is found by lowercase content sha, the same name ApplyAsync
                    // downloads to.
                    var blobFile = Path.Combine(blobTmpDir, ent.C.ToLowerInvariant() + ".bin");
                    ManifestSecurity.EnsureNotReparsePoint(blobFile);
                    raw = File.ReadAllBytes(blobFile);
                }
                // Catches a hash missing from the local archive (GetRaw returns null) or a blob of
                // the wrong length.
                if (raw is null || raw.Length != ent.S) throw new InvalidOperationException($"重建条目字节缺/长度不符 · h=0x{(uint)ent.H:X8} reuse={reuse}");
                bw.Write(raw);
            }
            // 索引区:条目按 (h,off,sz,sz) 写 16 字节 · off 累加确定性
            uint curOff = HEADER_LEN;
            foreach (var ent in srcIdx)
            {
                bw.Write((uint)ent.H);
                bw.Write(curOff);
                bw.Write((uint)ent.S);
                bw.Write((uint)ent.S); // 第四字段同写 sz
                checked { curOff += (uint)ent.S; }
            }
            // FlushFinalBlock 刷 CryptoStream 残余后 · 再 flush 底层 FileStream 到盘
            bw.Flush();
            cs.FlushFinalBlock();
            outFile.Flush(true);
        }
        return Convert.ToHexString(sha.Hash!).ToLowerInvariant();
    }

    // ===== utils =====

    private static string Sha256Hex(byte[] data) => ManifestSecurity.ComputeSha256Hex(data);

    // ============================================================
    // WDF 条目 SHA 缓存(.wdfcache/<相对路径>.json)
    //   key = 文件大小 + mtime(100ns) · 命中则跳过 37.52 GB 全量扫描。
    // ============================================================
    private static string CacheRelPath(string relPath)
    {
        var safe = new System.Text.StringBuilder(relPath.Length);
        foreach (char c in relPath)
            safe.Append(c is '/' or '\\' or ':' or '*' or '?' or '"' or '<' or '>' or '|' ? '_' : c);
        return CacheDirName + "/" + safe + ".json";
    }

    /// <summary>
    /// Returns null when the cache file is absent, unreadable or unparsable, or when its size and
    /// mtime ticks differ from the current file. Keys that are not decimal uint values are skipped.
    /// UpdateSecurityException is rethrown instead of being treated as a miss.
    /// </summary>
    private static Dictionary<uint, string>? TryReadEntryCache(string gameDir, string relPath, FileInfo fi)
    {
        try
        {
            string cp = ManifestSecurity.ResolveSafePath(gameDir, CacheRelPath(relPath), true);
            if (!File.Exists(cp)) return null;
            var co = JsonSerializer.Deserialize<EntryCacheFile>(File.ReadAllText(cp));
            if (co is null || co.Size != fi.Length || co.MtimeTicks != fi.LastWriteTimeUtc.Ticks) return null;
            var d = new Dictionary<uint, string>(co.Entries.Count);
            foreach (var kv in co.Entries) if (uint.TryParse(kv.Key, out var h)) d[h] = kv.Value;
            return d;
        }
        catch (UpdateSecurityException) { throw; }
        catch { return null; } // 缓存损坏 → 重扫
    }

    /// <summary>
    /// Hashes are stored as decimal string keys because JSON object keys are strings. The size and
    /// mtime come from the FileInfo passed in.
    /// </summary>
    private static void WriteEntryCache(string gameDir, string relPath, FileInfo fi, Dictionary<uint, string> entries)
    {
        string cp = CacheRelPath(relPath);
        var co = new EntryCacheFile { Size = fi.Length, MtimeTicks = fi.LastWriteTimeUtc.Ticks };
        foreach (var kv in entries) co.Entries[kv.Key.ToString()] = kv.Value;
        byte[] data = JsonSerializer.SerializeToUtf8Bytes(co);
        AtomicFileSwapper.WriteMetadataAtomically(gameDir, cp, data); // 原子写入
    }

    /// <summary>删除条目缓存(重建后旧缓存已无意义)。</summary>
    public static void DeleteEntryCache(string gameDir, string relPath)
    {
        try
        {
            string cp = ManifestSecurity.ResolveSafePath(gameDir, CacheRelPath(relPath), true);
            if (File.Exists(cp)) File.Delete(cp);
        }
        catch { /* 缓存 best-effort · 失败不阻断 */ }
    }

    // ============================================================
    // 重建自测(无网 · 全量复用 / 单条目变更 / 单条目删除 三路径)
    // ============================================================

    /// <summary>
    /// 全量重建自测:以本机 WDF 全部条目构造 emap(按 hash 升序),
    /// 全部复用本机字节重建到 outWdf。
    /// </summary>
    public static void SelfTestRebuild(string canonWdf, string outWdf)
    {
        var localShas = ReadLocalEntryShas(canonWdf);
        var items = new List<EmapEntry>();
        using (var r = new PfdwLocal(canonWdf))
        {
            foreach (uint h in r.Hashes.OrderBy(x => x))
            {
                var raw = r.GetRaw(h)!;
                items.Add(new EmapEntry { H = h, C = Sha256Hex(raw), S = raw.Length });
            }
        }
        var emap = new Emap { Wdf = Path.GetFileName(canonWdf), Sha256 = "", Count = items.Count, Entries = items };

        // The temp folder stays empty because no blob is needed, and it is deleted afterwards.
        string tmpDir = Path.Combine(Path.GetTempPath(), "wdfst_" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(tmpDir);
        try
        {
            // 全部条目复用本机字节 · 无需 blob
            var plan = new EntrySyncPlan { Emap = emap, NeedBlobs = new List<EmapEntry>(), DownloadBytes = 0, LocalShas = localShas };
            Rebuild(canonWdf, plan, tmpDir, outWdf);
        }
        finally { try { Directory.Delete(tmpDir, true); } catch { } }
    }

    /// <summary>
    /// 增量重建自测:取 hash 最小的条目,在其内容末尾追加 "CHG" 作为变更 blob,
    /// 其余条目复用本机字节;重建后校验整包 sha、条目数、变更条目与未变条目内容。
    /// </summary>
    public static bool SelfTestChange(string canonWdf)
    {
        // 1. 读本机条目
        var idx = new Dictionary<uint, byte[]>();
        using (var src = new PfdwLocal(canonWdf))
            foreach (uint h in src.Hashes) idx[h] = src.GetRaw(h)!;
        if (idx.Count == 0) return false;

        // 2. 选 hash 最小的条目作为变更条目
        uint changedHash = idx.Keys.Min();
        // The new payload is the old bytes plus three ASCII bytes, so its length grows by 3 and
        // its sha differs.
        byte[] newPayload = new byte[idx[changedHash].Length + 3];
        Array.Copy(idx[changedHash], newPayload, idx[changedHash].Length);
        newPayload[newPayload.Length - 3] = (byte)'C'; newPayload[newPayload.Length - 2] = (byte)'H'; newPayload[newPayload.Length - 1] = (byte)'G';
        string newSha = Sha256Hex(newPayload);

        string tmpDir = Path.Combine(Path.GetTempPath(), "wdfstc_" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(tmpDir);
        string outWdf = Path.Combine(tmpDir, "out.wdf");
        try
        {
            // 3. 写变更 blob(文件名 = 新内容 sha · Rebuild 按 emap.C.ToLowerInvariant() 匹配文件名)
            File.WriteAllBytes(Path.Combine(tmpDir, newSha + ".bin"), newPayload);

            // 4. 本机 SHA 表 + 目标 emap(变更条目 C=新 sha S=新长度 · 其余原样)
            var localShas = new Dictionary<uint, string>();
            foreach (var kv in idx) localShas[kv.Key] = Sha256Hex(kv.Value);

            var items = new List<EmapEntry>();
            foreach (uint h in idx.Keys.OrderBy(x => x))
            {
                bool isChanged = h == changedHash;
                items.Add(new EmapEntry { H = h, C = isChanged ? newSha : localShas[h], S = isChanged ? newPayload.Length : idx[h].Length });
            }
            var emap = new Emap { Wdf = "t", Sha256 = "", Count = items.Count, Entries = items };

            // Rebuild ignores NeedBlobs. The changed entry comes from the blob only because its C
            // differs from the LocalShas value.
            var plan = new EntrySyncPlan { Emap = emap, NeedBlobs = new List<EmapEntry> { new EmapEntry { H = changedHash, C = newSha, S = newPayload.Length } }, DownloadBytes = newPayload.Length, LocalShas = localShas };
            string rebuiltSha = Rebuild(canonWdf, plan, tmpDir, outWdf);
            // The streamed hash must equal a fresh hash of the written file.
            if (!string.Equals(rebuiltSha, ManifestSecurity.ComputeFileSha256Hex(outWdf), StringComparison.OrdinalIgnoreCase)) return false;

            // 5. 解析重建结果 · 条目数不变 · 变更条目正确 · 未变条目与本机一致
            using var built = new PfdwLocal(outWdf);
            int cnt = 0; foreach (uint h in built.Hashes) cnt++;
            if (cnt != idx.Count) return false;
            var chgBytes = built.GetRaw(changedHash);
            if (chgBytes is null || !chgBytes.SequenceEqual(newPayload)) return false;
            foreach (var kv in idx)
            {
                if (kv.Key == changedHash) continue;
                var b = built.GetRaw(kv.Key);
                if (b is null || !b.SequenceEqual(kv.Value)) return false;
            }
            return true;
        }
        finally { try { Directory.Delete(tmpDir, true); } catch { } }
    }

    /// <summary>
    /// 条目缩小自测：删除 hash 最小的条目，Rebuild 按目标清单重建 ·
    /// 校验整包 sha、大小减少(条目字节 + 16 字节索引)、条目数与其余条目内容。
    /// </summary>
    public static bool SelfTestDelete(string canonWdf)
    {
        var idx = new Dictionary<uint, byte[]>();
        using (var src = new PfdwLocal(canonWdf))
            foreach (uint h in src.Hashes) idx[h] = src.GetRaw(h)!;
        if (idx.Count < 2) return false;

        uint droppedHash = idx.Keys.Min();
        string tmpDir = Path.Combine(Path.GetTempPath(), "wdfstd_" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(tmpDir);
        string outWdf = Path.Combine(tmpDir, "out.wdf");
        try
        {
            var localShas = new Dictionary<uint, string>();
            foreach (var kv in idx) localShas[kv.Key] = Sha256Hex(kv.Value);

            var items = new List<EmapEntry>();
            foreach (uint h in idx.Keys.OrderBy(x => x))
            {
                if (h == droppedHash) continue;
                items.Add(new EmapEntry { H = h, C = localShas[h], S = idx[h].Length });
            }
            var emap = new Emap { Wdf = "t", Sha256 = "", Count = items.Count, Entries = items };

            // The dropped hash is simply absent from the emap. Rebuild writes only emap entries,
            // so no deletion step exists.
            var plan = new EntrySyncPlan { Emap = emap, NeedBlobs = new List<EmapEntry>(), DownloadBytes = 0, LocalShas = localShas };
            string rebuiltSha = Rebuild(canonWdf, plan, tmpDir, outWdf);
            if (!string.Equals(rebuiltSha, ManifestSecurity.ComputeFileSha256Hex(outWdf), StringComparison.OrdinalIgnoreCase)) return false;

            // Expected shrink is the dropped entry's bytes plus its 16-byte index record. A
            // 1000-byte archive dropping a 100-byte entry should give 884.
            var expectedLen = new FileInfo(canonWdf).Length - idx[droppedHash].Length - 16;
            if (new FileInfo(outWdf).Length != expectedLen) return false;

            using var built = new PfdwLocal(outWdf);
            int cnt = 0; foreach (uint h in built.Hashes) cnt++;
            if (cnt != idx.Count - 1) return false;
            // The dropped hash must be absent from the rebuilt index.
            if (built.GetRaw(droppedHash) is not null) return false;

            foreach (var kv in idx)
            {
                if (kv.Key == droppedHash) continue;
                var got = built.GetRaw(kv.Key);
                if (got is null || !got.SequenceEqual(kv.Value)) return false;
            }
            return true;
        }
        finally { try { Directory.Delete(tmpDir, true); } catch { } }
    }

    // 条目 SHA 缓存文件(.wdfcache/<relpath>.json)· 比对键=大小+mtime · 大文件扫 ~8 min 省下次
    private sealed class EntryCacheFile
    {
        [JsonPropertyName("size")] public long Size { get; set; }
        [JsonPropertyName("mtime")] public long MtimeTicks { get; set; }
        [JsonPropertyName("entries")] public Dictionary<string, string> Entries { get; set; } = new();
    }
}
