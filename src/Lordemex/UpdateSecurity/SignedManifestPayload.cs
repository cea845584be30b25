namespace Lordemex.UpdateSecurity;

/// <summary>清单签名校验后的原始产物。后续解析/切换必须且只能消费
/// 本载荷内的字节，不得再从磁盘或网络二次读取。</summary>
public sealed record SignedManifestPayload(
    byte[] RawBytes,
    byte[] JsonBytesWithoutBom,
    string RawSha256Hex,
    Uri FinalManifestUri,
    byte[] SignatureBytes);
