using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Lordemex.UpdateSecurity;

/// <summary>
/// Record of one file replacement in progress, written as JSON with its staged file and backup
/// paths.
/// </summary>
public sealed class UpdateTransactionRecord
{
    [JsonPropertyName("schemaVersion")]
    public int SchemaVersion { get; set; }

    [JsonPropertyName("txId")]
    public string? TxId { get; set; }

    [JsonPropertyName("channel")]
    public string? Channel { get; set; }

    [JsonPropertyName("manifestSha256")]
    public string? ManifestSha256 { get; set; }

    [JsonPropertyName("state")]
    public string? State { get; set; }

    [JsonPropertyName("operation")]
    public string? Operation { get; set; }

    [JsonPropertyName("targetRelPath")]
    public string? TargetRelPath { get; set; }

    [JsonPropertyName("stageRelPath")]
    public string? StageRelPath { get; set; }

    [JsonPropertyName("backupRelPath")]
    public string? BackupRelPath { get; set; }

    /// <summary>
    /// Whether the target existed before replacement; the original size, hash and fingerprint are
    /// nullable to allow for its absence.
    /// </summary>
    [JsonPropertyName("hadOriginal")]
    public bool HadOriginal { get; set; }

    [JsonPropertyName("originalSize")]
    public long? OriginalSize { get; set; }

    [JsonPropertyName("originalSha256")]
    public string? OriginalSha256 { get; set; }

    [JsonPropertyName("originalFingerprint")]
    public string? OriginalFingerprint { get; set; }

    /// <summary>
    /// Expected size and SHA-256 of the new file, nullable and set per record.
    /// </summary>
    [JsonPropertyName("expectedNewSize")]
    public long? ExpectedNewSize { get; set; }

    [JsonPropertyName("expectedNewSha256")]
    public string? ExpectedNewSha256 { get; set; }

    [JsonPropertyName("createdAtUtc")]
    public string? CreatedAtUtc { get; set; }
}
