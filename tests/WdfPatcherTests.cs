/*
 * Tests incremental patching of PFDW archives. Setup writes a local archive to disk. It serves the
 * target archive's JSON entry map (emap) and one blob per content hash from a LoopbackServer. It
 * then returns a manifest item that ties together the path, archive hash, size and emap hash.
 * BuildPlanAsync compares local entries with the emap to pick the blobs to fetch, and ApplyAsync
 * downloads and checks them before the rebuilt archive replaces the live file. Further tests cover
 * emap contract checks, the self-test helpers and malformed archives.
 */
using System.Text;
using System.Text.Json;
using Lordemex.UpdateSecurity;
using RalveZa;

namespace Tests;

public sealed class WdfPatcherTests : IDisposable
{
    private const string EmapRel = "wdf_entries/a.wdf.emap.json";
    private readonly TempDir _dir = new();
    private readonly LoopbackServer _server = new();
    private readonly UpdateUrlPolicy _policy = UpdateUrlPolicy.ForDevLoopbackTest();

    /// <summary>
    /// The local entries are out of hash order. The target keeps 1 and 3, changes 2, adds 4 and 6
    /// and drops 5. Entries 2 and 4 share the content "shared".
    /// </summary>
    private static readonly (uint, byte[])[] Local = [(3, B("ccc")), (1, B("aaa")), (2, B("bbb")), (5, B("old"))];
    private static readonly (uint, byte[])[] Target = [(1, B("aaa")), (2, B("shared")), (3, B("ccc")), (4, B("shared")), (6, B("brand new"))];

    public void Dispose() { _server.Dispose(); _dir.Dispose(); }

    private static byte[] B(string s) => Encoding.UTF8.GetBytes(s);

    /// <summary>
    /// Layout: the magic, the entry count and the index offset (12 header bytes plus all data),
    /// then the data in the given order, then a 16-byte index record per entry: hash, offset, and
    /// the length written twice. BinaryWriter writes little-endian. For example, Pfdw((7, "only"))
    /// puts data at 12..15 and the index at 16, with record (7, 12, 4, 4), for 32 bytes in total.
    /// </summary>
    private static byte[] Pfdw(params (uint H, byte[] Data)[] entries)
    {
        using var ms = new MemoryStream();
        using var w = new BinaryWriter(ms);
        w.Write("PFDW"u8);
        w.Write((uint)entries.Length);
        w.Write((uint)(12 + entries.Sum(e => e.Data.Length)));
        foreach (var e in entries) w.Write(e.Data);
        uint off = 12;
        foreach (var e in entries)
        {
            w.Write(e.H); w.Write(off); w.Write((uint)e.Data.Length); w.Write((uint)e.Data.Length);
            off += (uint)e.Data.Length;
        }
        w.Flush();
        return ms.ToArray();
    }

    /// <summary>
    /// The emap records the entry count, the archive name, the SHA-256 of the whole built archive,
    /// and for each entry its hash H, size S and content hash C, in the given order.
    /// </summary>
    private static Emap EmapOf((uint H, byte[] Data)[] entries) => new()
    {
        Count = entries.Length, Wdf = "a.wdf", Sha256 = ManifestSecurity.ComputeSha256Hex(Pfdw(entries)),
        Entries = entries.Select(e => new EmapEntry { H = e.H, S = e.Data.Length, C = ManifestSecurity.ComputeSha256Hex(e.Data) }).ToList(),
    };

    /// <summary>Writes the local archive and serves the target's emap and changed blobs.</summary>
    private ManifestFileValidationItem Setup()
    {
        Directory.CreateDirectory(_dir.File("data"));
        File.WriteAllBytes(_dir.File("data/a.wdf"), Pfdw(Local));
        byte[] target = Pfdw(Target);
        byte[] emapBytes = JsonSerializer.SerializeToUtf8Bytes(EmapOf(Target));
        _server.Serve("/" + EmapRel, emapBytes);
        // Blobs are served by content hash, so the two "shared" entries map to one URL.
        foreach (var (_, data) in Target) _server.Serve($"/wdf_entries/blobs/{ManifestSecurity.ComputeSha256Hex(data)}.bin", data);
        // The item carries the relative path, the target archive's hash and length, the emap path
        // and the hash of the exact emap bytes served.
        return new ManifestFileValidationItem("data/a.wdf", ManifestSecurity.ComputeSha256Hex(target), target.Length, EmapRel, ManifestSecurity.ComputeSha256Hex(emapBytes));
    }

    /// <summary>
    /// Interlocked.Add keeps the total correct even if Report is called from several threads at
    /// once.
    /// </summary>
    private sealed class Sum : IProgress<long>
    {
        public long Total;
        public void Report(long value) => Interlocked.Add(ref Total, value);
    }

    [Fact]
    public async Task Sync_fetches_only_changed_entries_and_rebuilds_the_target()
    {
        var f = Setup();
        var plan = await WdfPatcher.BuildPlanAsync(_server.BaseUrl, f, _dir.Path, default, _policy);

        Assert.NotNull(plan);
        // Entries 1 and 3 already match locally, 2 changed, and 4 and 6 are new. Entry 5 is absent
        // from the target, so nothing is fetched for it.
        Assert.Equal(new long[] { 2, 4, 6 }, plan.NeedBlobs.Select(e => e.H));
        var progress = new Sum();
        await WdfPatcher.ApplyAsync(_server.BaseUrl, f, plan, _dir.Path, progress, default, _policy);

        Assert.Equal(Pfdw(Target), File.ReadAllBytes(_dir.File("data/a.wdf")));
        Assert.Equal(plan.DownloadBytes, progress.Total);
        // Shared content is downloaded once even though two entries need it.
        Assert.Equal(1, _server.HitCount($"/wdf_entries/blobs/{ManifestSecurity.ComputeSha256Hex(B("shared"))}.bin"));
        Assert.Equal(1, _server.HitCount($"/wdf_entries/blobs/{ManifestSecurity.ComputeSha256Hex(B("brand new"))}.bin"));
        Assert.Equal(0, _server.HitCount($"/wdf_entries/blobs/{ManifestSecurity.ComputeSha256Hex(B("aaa"))}.bin"));
        // The rebuild leaves no .mxy_stage staging files behind.
        Assert.Empty(Directory.GetFiles(_dir.Path, "*.mxy_stage", SearchOption.AllDirectories));

        // The entry cache written after the swap makes the next plan empty; dropping it forces a rescan.
        var again = await WdfPatcher.BuildPlanAsync(_server.BaseUrl, f, _dir.Path, default, _policy);
        Assert.Empty(again!.NeedBlobs);
        // The cache name flattens "data/a.wdf" into data_a.wdf.json under .wdfcache.
        Assert.True(File.Exists(_dir.File(".wdfcache/data_a.wdf.json")));
        WdfPatcher.DeleteEntryCache(_dir.Path, f.Path);
        Assert.False(File.Exists(_dir.File(".wdfcache/data_a.wdf.json")));
    }

    [Fact]
    public async Task Tampered_blob_leaves_the_live_archive_unchanged()
    {
        var f = Setup();
        // The blob served for "brand new" is replaced with other bytes, so its content hash no
        // longer matches.
        _server.Serve($"/wdf_entries/blobs/{ManifestSecurity.ComputeSha256Hex(B("brand new"))}.bin", B("brand NEW"));
        var plan = await WdfPatcher.BuildPlanAsync(_server.BaseUrl, f, _dir.Path, default, _policy);

        await Assert.ThrowsAsync<UpdateSecurityException>(() => WdfPatcher.ApplyAsync(_server.BaseUrl, f, plan!, _dir.Path, null, default, _policy));
        // The archive stays byte-identical to Local, because the failed check stops the rebuilt
        // file from replacing it.
        Assert.Equal(Pfdw(Local), File.ReadAllBytes(_dir.File("data/a.wdf")));
    }

    [Fact]
    public async Task Plain_files_get_no_plan_and_broken_emap_pairs_are_refused()
    {
        var f = Setup();
        // An item with no emap path and hash is a plain file. A missing local archive also yields
        // no plan.
        Assert.Null(await WdfPatcher.BuildPlanAsync(_server.BaseUrl, f with { EmapPath = "", EmapSha256 = "" }, _dir.Path, default, _policy));
        Assert.Null(await WdfPatcher.BuildPlanAsync(_server.BaseUrl, f with { Path = "data/missing.wdf" }, _dir.Path, default, _policy));
        // An emap path without a hash is a security error. A well-formed hash that does not match
        // the served emap bytes gives InvalidOperationException.
        await Assert.ThrowsAsync<UpdateSecurityException>(() => WdfPatcher.BuildPlanAsync(_server.BaseUrl, f with { EmapSha256 = "" }, _dir.Path, default, _policy));
        await Assert.ThrowsAsync<InvalidOperationException>(() => WdfPatcher.BuildPlanAsync(_server.BaseUrl, f with { EmapSha256 = new string('0', 64) }, _dir.Path, default, _policy));
    }

    [Theory]
    [InlineData("order")]
    [InlineData("count")]
    [InlineData("content sha")]
    [InlineData("two lengths")]
    [InlineData("archive sha")]
    [InlineData("size")]
    public void Emap_contract_breaks_are_refused(string fault)
    {
        // The baseline passes first, so each row breaks exactly one rule. "order" duplicates hash
        // 1 at index 1. "count" disagrees with the entry list. "content sha" is not a hex digest.
        // "two lengths" raises one entry size and the manifest size together. "archive sha" and
        // "size" change only the manifest item.
        var emap = EmapOf(Target);
        byte[] target = Pfdw(Target);
        var f = new ManifestFileValidationItem("a.wdf", ManifestSecurity.ComputeSha256Hex(target), target.Length, EmapRel, new string('0', 64));
        WdfPatcher.ValidateEmapContract(emap, f);
        switch (fault)
        {
            case "order": emap.Entries[1].H = 1; break;
            case "count": emap.Count++; break;
            case "content sha": emap.Entries[0].C = "xyz"; break;
            case "two lengths": emap.Entries[3].S++; f = f with { Size = f.Size + 1 }; break;
            case "archive sha": f = f with { Sha256 = new string('0', 64) }; break;
            case "size": f = f with { Size = f.Size + 1 }; break;
        }
        Assert.Throws<InvalidOperationException>(() => WdfPatcher.ValidateEmapContract(emap, f));
    }

    [Fact]
    public void Self_tests_pass_on_a_generated_archive()
    {
        File.WriteAllBytes(_dir.File("a.wdf"), Pfdw(Local));
        WdfPatcher.SelfTestRebuild(_dir.File("a.wdf"), _dir.File("out.wdf"));

        // The rebuilt archive equals the local one with its entries sorted by hash.
        Assert.Equal(Pfdw(Local.OrderBy(e => e.Item1).ToArray()), File.ReadAllBytes(_dir.File("out.wdf")));
        Assert.True(WdfPatcher.SelfTestChange(_dir.File("a.wdf")));
        Assert.True(WdfPatcher.SelfTestDelete(_dir.File("a.wdf")));
        File.WriteAllBytes(_dir.File("one.wdf"), Pfdw((7, B("only"))));
        // An archive with a single entry fails the delete self-test.
        Assert.False(WdfPatcher.SelfTestDelete(_dir.File("one.wdf")));
    }

    [Theory]
    [InlineData("not an archive at all")]
    [InlineData("index past the end")]
    [InlineData("entry past the end")]
    public void Broken_archives_are_refused(string fault)
    {
        byte[] bytes = Pfdw(Local);
        // The first fault is plain text. The second points the index offset at byte 8 to 1000,
        // past the file. The third sets the offset field of the last index record, 12 bytes from
        // the end, to 1000.
        if (fault == "not an archive at all") bytes = B(fault);
        else if (fault == "index past the end") BitConverter.GetBytes(1000u).CopyTo(bytes, 8);
        else BitConverter.GetBytes(1000u).CopyTo(bytes, bytes.Length - 12);
        File.WriteAllBytes(_dir.File("bad.wdf"), bytes);

        Assert.Throws<InvalidOperationException>(() => WdfPatcher.SelfTestRebuild(_dir.File("bad.wdf"), _dir.File("out.wdf")));
    }
}
