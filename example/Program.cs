// Example: the launcher's part of one update, from a settings file to "launch ready".
// Usage: dotnet run --project example -- <settings file> [<release public key hex>]
using System.Text.Json;
using Lordemex.UpdateSecurity;
using RalveZa;

if (args.Length < 1)
{
    Console.Error.WriteLine("usage: dotnet run --project example -- <settings file> [<release public key hex>]");
    return 2;
}
var config = LauncherConfig.Load(args[0]);
string root = config.GameDir;
#if DEBUG
var policy = config.BuildUrlPolicy(isProductionOverride: false);
#else
var policy = config.BuildUrlPolicy();
#endif
try
{
    using var client = UpdateUrlPolicy.CreatePolicyHttpClient();
    byte[]? key = args.Length > 1 ? Ed25519Verifier.ParsePublicKeyHex(args[1]) : null;
    var payload = await ManifestSecurity.FetchSignedManifestRawAsync(client, config.VersionUrl, policy, key);
    ManifestSecurity.ValidateRawManifestJsonStrict(payload.JsonBytesWithoutBom);
    using var doc = JsonDocument.Parse(payload.JsonBytesWithoutBom);
    var m = doc.RootElement;
    static string Str(JsonElement e, string name) => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";
    long seq = m.GetProperty("manifestSeq").GetInt64();
    string version = Str(m, "version"), baseUrl = Str(m, "baseUrl"), manifestSha = payload.RawSha256Hex;
    var files = m.GetProperty("files").EnumerateArray()
        .Select(f => new ManifestFileValidationItem(Str(f, "path"), Str(f, "sha256"), f.GetProperty("size").GetInt64(), Str(f, "emapPath"), Str(f, "emapSha256")))
        .ToList();
    var deleted = m.GetProperty("deletedFiles").EnumerateArray().Select(d => d.GetString()!).ToList();
    ManifestSecurity.ValidateManifestSemantics("game", Str(m, "channel"), seq, version, baseUrl, m.GetProperty("totalSize").GetInt64(),
        files, deleted, policy, payload.FinalManifestUri, config.GameExe);

    ManifestSecurity.RecordAccepted(root, "game", seq, version, manifestSha);
    ManifestSecurity.MarkPendingUpdate(root, "game", "updating to " + version);
    foreach (var f in files)
    {
        string target = ManifestSecurity.ResolveSafePath(root, f.Path);
        if (File.Exists(target) && string.Equals(ManifestSecurity.ComputeFileSha256Hex(target), f.Sha256, StringComparison.OrdinalIgnoreCase)) continue;
        var plan = await WdfPatcher.BuildPlanAsync(baseUrl, f, root, default, policy, payload.FinalManifestUri);
        if (plan != null)
        {
            await WdfPatcher.ApplyAsync(baseUrl, f, plan, root, null, default, policy, payload.FinalManifestUri, manifestSha);
            Console.WriteLine($"{f.Path}: entry sync ({plan.NeedBlobs.Count} entries changed)");
            continue;
        }
        string stage = $"{target}.{Guid.NewGuid():N}.mxy_stage";
        Directory.CreateDirectory(Path.GetDirectoryName(stage)!);
        var uri = UpdateUrlPolicy.BuildSafeFileUri(baseUrl, f.Path, policy, payload.FinalManifestUri);
        await UpdateService.DownloadRawAsync(uri.AbsoluteUri, stage, null, default, f.Size, f.Sha256, policy, payload.FinalManifestUri);
        AtomicFileSwapper.CommitFileReplace(root, f.Path, stage, f.Size, f.Sha256, "game", manifestSha);
        Console.WriteLine($"{f.Path}: download");
    }
    foreach (var d in deleted)
    {
        if (!File.Exists(ManifestSecurity.ResolveSafePath(root, d))) continue;
        AtomicFileSwapper.CommitFileDelete(root, d, "game", manifestSha);
        Console.WriteLine($"{d}: delete");
    }
    ManifestSecurity.RecordApplied(root, "game", seq, version, manifestSha);
    Console.WriteLine($"launch ready: {ManifestSecurity.CanLaunchExistingInstall(root, config.GameExe, requireAppliedState: true)}");
    return 0;
}
catch (Exception ex)
{
    Console.Error.WriteLine(ex.Message);
    return 1;
}
