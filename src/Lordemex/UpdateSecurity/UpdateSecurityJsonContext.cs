using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Lordemex.UpdateSecurity;

[JsonSerializable(typeof(UpdateStateRecord))]
[JsonSerializable(typeof(ChannelTrustSnapshot))]
[JsonSerializable(typeof(UpdateTransactionRecord))]
[JsonSourceGenerationOptions(WriteIndented = true)]
internal partial class UpdateSecurityJsonContext : JsonSerializerContext;
