/*
 * Tests manifest checks in two layers. Strict checks run on the raw JSON before parsing, and
 * semantic checks run on the parsed fields against the expected channel, the URL policy, the
 * manifest origin and a required file. Smaller tests pin down the canonical-path, reserved-path
 * and SHA-256 hex rules.
 */
using System.Text;
using Lordemex.UpdateSecurity;

namespace Tests;

public sealed class ManifestValidationTests
{
    private static readonly string Sha = new('a', 64);

    /// <summary>
    /// This minimal manifest passes the strict check, which shows that the check only tests
    /// structure: file entries need no sha256 at that stage.
    /// </summary>
    private const string Good = """
        {"channel":"game","manifestSeq":3,"files":[{"path":"a","size":1},{"path":"b","size":2}],"deletedFiles":[]}
        """;

    /// <summary>
    /// The rows are duplicate keys at the top level or inside a file entry, a deletedFiles that is
    /// missing, null, an object or only nested, a trailing comma, and truncated JSON.
    /// </summary>
    [Theory]
    [InlineData("""{"channel":"game","channel":"game","deletedFiles":[]}""")]
    [InlineData("""{"files":[{"path":"a","path":"b"}],"deletedFiles":[]}""")]
    [InlineData("""{"files":[]}""")]
    [InlineData("""{"deletedFiles":null}""")]
    [InlineData("""{"deletedFiles":{}}""")]
    [InlineData("""{"meta":{"deletedFiles":[]}}""")]
    [InlineData("""{"deletedFiles":[],}""")]
    [InlineData("""{"deletedFiles":[]""")]
    public void Strict_json_refuses_ambiguous_or_incomplete_manifests(string json)
    {
        // Control case: the good manifest must pass, so a throw on the row comes from the row
        // itself.
        ManifestSecurity.ValidateRawManifestJsonStrict(Encoding.UTF8.GetBytes(Good));
        Assert.Throws<UpdateSecurityException>(() => ManifestSecurity.ValidateRawManifestJsonStrict(Encoding.UTF8.GetBytes(json)));
    }

    /// <summary>
    /// A baseline manifest that passes validation, with each row changing one field. Its Total of
    /// 30 is the sum of the file sizes 10 and 20.
    /// </summary>
    private sealed class Manifest
    {
        public string Channel = "game";
        public long Seq = 7;
        public string Version = "1.2.0";
        public string BaseUrl = "https://cdn.example.test/r/";
        public long Total = 30;
        public List<ManifestFileValidationItem> Files =
        [
            new("game.exe", Sha, 10, "", ""),
            new("data/a.wdf", Sha, 20, "wdf_entries/a.wdf.emap.json", Sha),
        ];
        public List<string>? Deleted = ["old.dll"];
        public string Required = "game.exe";

        public void Validate() => ManifestSecurity.ValidateManifestSemantics("game", Channel, Seq, Version, BaseUrl, Total, Files, Deleted,
            UpdateUrlPolicy.Production, new Uri("https://cdn.example.test/r/manifest.json"), Required);
    }

    [Theory]
    [InlineData("channel")]
    [InlineData("sequence")]
    [InlineData("version")]
    [InlineData("base url")]
    [InlineData("no files")]
    [InlineData("deleted missing")]
    [InlineData("canonical path")]
    [InlineData("reserved path")]
    [InlineData("duplicate ignoring case")]
    [InlineData("negative size")]
    [InlineData("bad sha256")]
    [InlineData("total size")]
    [InlineData("half emap pair")]
    [InlineData("emap outside wdf_entries")]
    [InlineData("file and folder")]
    [InlineData("deleted and installed")]
    [InlineData("deleted twice")]
    [InlineData("required entry")]
    public void Semantic_faults_are_refused(string fault)
    {
        var m = new Manifest();
        // Proves the baseline is valid, so the later throw is caused by the fault alone.
        m.Validate();
        var exe = m.Files[0];
        switch (fault)
        {
            case "channel": m.Channel = "launcher"; break;
            case "sequence": m.Seq = 0; break;
            case "version": m.Version = " "; break;
            // A host other than the manifest's own origin.
            case "base url": m.BaseUrl = "https://evil.example.test/r/"; break;
            case "no files": m.Files.Clear(); break;
            case "deleted missing": m.Deleted = null; break;
            case "canonical path": m.Files[0] = exe with { Path = "bin/../game.exe" }; break;
            case "reserved path": m.Files[1] = m.Files[1] with { Path = "data/a.wdf.mxy_stage" }; break;
            // A size of 0 keeps the total at 30, so only the case-insensitive duplicate of
            // game.exe can cause the failure.
            case "duplicate ignoring case": m.Files.Add(exe with { Path = "GAME.exe", Size = 0 }); break;
            // A Total of 19 equals -1 + 20, so the size sum still matches and only the negative
            // size fails.
            case "negative size": m.Files[0] = exe with { Size = -1 }; m.Total = 19; break;
            // 'g' is not a hex digit.
            case "bad sha256": m.Files[0] = exe with { Sha256 = Sha[..63] + "g" }; break;
            case "total size": m.Total = 31; break;
            case "half emap pair": m.Files[0] = exe with { EmapPath = "wdf_entries/x.emap.json" }; break;
            case "emap outside wdf_entries": m.Files[1] = m.Files[1] with { EmapPath = "emaps/a.wdf.emap.json" }; break;
            // A file named "data" clashes with data/a.wdf, which needs data to be a folder.
            case "file and folder": m.Files.Add(exe with { Path = "data", Size = 0 }); break;
            // Game.exe matches the installed game.exe when case is ignored.
            case "deleted and installed": m.Deleted!.Add("Game.exe"); break;
            case "deleted twice": m.Deleted!.Add("OLD.dll"); break;
            // The required executable must be listed in files.
            case "required entry": m.Required = "launcher.exe"; break;
        }
        Assert.Throws<UpdateSecurityException>(m.Validate);
    }

    /// <summary>
    /// Paths with spaces, and names that merely start like a device name such as con_x, pass.
    /// Absolute, empty-segment, dot-segment, drive-rooted and trailing-dot paths fail, as do
    /// device-named paths such as NUL.txt.
    /// </summary>
    [Theory]
    [InlineData("data/a b.wdf", true)]
    [InlineData("consoles/con_x.txt", true)]
    [InlineData("/a", false)]
    [InlineData("a//b", false)]
    [InlineData("a/./b", false)]
    [InlineData("C:/a", false)]
    [InlineData("a/b.", false)]
    [InlineData("logs/NUL.txt", false)]
    public void Canonical_relative_paths(string path, bool valid)
    {
        var ex = Record.Exception(() => ManifestSecurity.ValidateCanonicalRelativePath(path));
        Assert.Equal(valid, ex is null);
        if (!valid) Assert.IsType<UpdateSecurityException>(ex);
    }

    /// <summary>
    /// Reserved names match ignoring case and in any folder, and the empty path counts as reserved.
    /// .wdfcache2 is not reserved because the name must match a whole segment.
    /// </summary>
    [Theory]
    [InlineData(".update_state.json", true)]
    [InlineData(".WDFCACHE/blobs", true)]
    [InlineData("data/a.wdf.1234.mxy_stage", true)]
    [InlineData("sub/.update_tx.json", true)]
    [InlineData("", true)]
    [InlineData(".wdfcache2", false)]
    [InlineData("data/a.wdf", false)]
    public void Reserved_updater_paths(string path, bool reserved)
        => Assert.Equal(reserved, ManifestSecurity.IsReservedUpdaterPath(path));

    /// <summary>
    /// Exactly 64 hex digits in either case are accepted; 63 digits, a non-hex digit or null are
    /// rejected.
    /// </summary>
    [Theory]
    [InlineData("ABCDEF0123456789abcdef0123456789ABCDEF0123456789abcdef0123456789", true)]
    [InlineData("abcdef0123456789abcdef0123456789abcdef0123456789abcdef012345678", false)]
    [InlineData("gbcdef0123456789abcdef0123456789abcdef0123456789abcdef0123456789", false)]
    [InlineData(null, false)]
    public void Sha256_hex(string? hex, bool valid) => Assert.Equal(valid, ManifestSecurity.IsValidSha256Hex(hex));
}
