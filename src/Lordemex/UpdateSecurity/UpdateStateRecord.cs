using System.Text.Json.Serialization;

namespace Lordemex.UpdateSecurity;

/// <summary>
/// Per-channel updater state holding the accepted and applied manifest snapshots separately, so the
/// two can differ.
/// </summary>
public sealed class UpdateStateRecord
{
    [JsonPropertyName("schemaVersion")]
    public int SchemaVersion { get; set; }

    [JsonPropertyName("channel")]
    public string? Channel { get; set; }

    [JsonPropertyName("accepted")]
    public ChannelTrustSnapshot? Accepted { get; set; }

    [JsonPropertyName("applied")]
    public ChannelTrustSnapshot? Applied { get; set; }

    /// <summary>
    /// A pending flag with its reason, kept alongside the snapshots in the same saved record.
    /// </summary>
    [JsonPropertyName("pendingUpdate")]
    public bool PendingUpdate { get; set; }

    [JsonPropertyName("pendingReason")]
    public string? PendingReason { get; set; }
}
