/*
 * Plain data records that System.Text.Json reads and writes under the fixed camelCase names set by
 * JsonPropertyName, plus three exception types. UpdateStateRecord holds two optional
 * ChannelTrustSnapshot values for one channel. UpdateTransactionRecord describes one file
 * operation: its target, optional stage and backup paths, and original and expected sizes and
 * hashes. No member has logic; the classes only carry values.
 */
using System;
using System.Text.Json.Serialization;

namespace Lordemex.UpdateSecurity
{
    public sealed class ChannelTrustSnapshot
    {
        [JsonPropertyName("manifestSeq")]
        public long ManifestSeq { get; set; }

        [JsonPropertyName("version")]
        public string Version { get; set; } = "";

        [JsonPropertyName("manifestSha256")]
        public string ManifestSha256 { get; set; } = "";

        /// <summary>
        /// The timestamp is kept as text, so its format is whatever the writer supplies, and
        /// nothing here parses or checks it.
        /// </summary>
        [JsonPropertyName("recordedAtUtc")]
        public string RecordedAtUtc { get; set; } = "";
    }

    public sealed class UpdateStateRecord
    {
        /// <summary>
        /// The deserializer builds the object first and overwrites only the properties present in
        /// the JSON, so a document without schemaVersion reads back as 1.
        /// </summary>
        [JsonPropertyName("schemaVersion")]
        public int SchemaVersion { get; set; } = 1;

        [JsonPropertyName("channel")]
        public string Channel { get; set; } = "";

        /// <summary>
        /// Accepted and Applied are set independently and either may be null, so readers must check
        /// each before use.
        /// </summary>
        [JsonPropertyName("accepted")]
        public ChannelTrustSnapshot? Accepted { get; set; }

        [JsonPropertyName("applied")]
        public ChannelTrustSnapshot? Applied { get; set; }

        [JsonPropertyName("pendingUpdate")]
        public bool PendingUpdate { get; set; }

        [JsonPropertyName("pendingReason")]
        public string? PendingReason { get; set; }
    }

    public sealed class UpdateTransactionRecord
    {
        [JsonPropertyName("schemaVersion")]
        public int SchemaVersion { get; set; } = 1;

        [JsonPropertyName("txId")]
        public string TxId { get; set; } = "";

        [JsonPropertyName("channel")]
        public string Channel { get; set; } = "";

        [JsonPropertyName("manifestSha256")]
        public string ManifestSha256 { get; set; } = "";

        [JsonPropertyName("state")]
        public string State { get; set; } = "";

        [JsonPropertyName("operation")]
        public string Operation { get; set; } = "";

        [JsonPropertyName("targetRelPath")]
        public string TargetRelPath { get; set; } = "";

        [JsonPropertyName("stageRelPath")]
        public string? StageRelPath { get; set; }

        [JsonPropertyName("backupRelPath")]
        public string? BackupRelPath { get; set; }

        /// <summary>
        /// HadOriginal and the original* values below are separate properties, and the class does
        /// not make them agree.
        /// </summary>
        [JsonPropertyName("hadOriginal")]
        public bool HadOriginal { get; set; }

        [JsonPropertyName("originalSize")]
        public long? OriginalSize { get; set; }

        [JsonPropertyName("originalSha256")]
        public string? OriginalSha256 { get; set; }

        [JsonPropertyName("originalFingerprint")]
        public string? OriginalFingerprint { get; set; }

        [JsonPropertyName("expectedNewSize")]
        public long? ExpectedNewSize { get; set; }

        [JsonPropertyName("expectedNewSha256")]
        public string? ExpectedNewSha256 { get; set; }

        [JsonPropertyName("createdAtUtc")]
        public string CreatedAtUtc { get; set; } = "";
    }

    /// <summary>
    /// Derives from InvalidOperationException, so a catch for that base type also catches it;
    /// UpdateRecoveryException does the same.
    /// </summary>
    public sealed class UpdateSecurityException : InvalidOperationException
    {
        public UpdateSecurityException(string message) : base(message) { }
        public UpdateSecurityException(string message, Exception inner) : base(message, inner) { }
    }

    public sealed class UpdateRecoveryException : InvalidOperationException
    {
        public UpdateRecoveryException(string message) : base(message) { }
        public UpdateRecoveryException(string message, Exception inner) : base(message, inner) { }
    }

    /// <summary>
    /// Derives from IOException instead, so I/O error handlers catch it and handlers for
    /// InvalidOperationException do not.
    /// </summary>
    public sealed class UpdateFileTransactionException : System.IO.IOException
    {
        public UpdateFileTransactionException(string message) : base(message) { }
        public UpdateFileTransactionException(string message, Exception inner) : base(message, inner) { }
    }
}
