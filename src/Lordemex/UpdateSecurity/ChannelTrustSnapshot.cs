using System.Text.Json.Serialization;

namespace Lordemex.UpdateSecurity;

/// <summary>
/// Trust state of one manifest for a channel; the property names fix the JSON keys, so renaming
/// them breaks saved files.
/// </summary>
public sealed class ChannelTrustSnapshot
{
    [JsonPropertyName("manifestSeq")]
    public long ManifestSeq { get; set; }

    [JsonPropertyName("version")]
    public string? Version { get; set; }

    [JsonPropertyName("manifestSha256")]
    public string? ManifestSha256 { get; set; }

    [JsonPropertyName("recordedAtUtc")]
    public string? RecordedAtUtc { get; set; }
}
