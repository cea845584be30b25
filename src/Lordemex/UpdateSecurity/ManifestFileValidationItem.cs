/*
 * Holds one manifest file entry: its path, SHA-256, size, plus EmapPath and EmapSha256 values.
 */
namespace Lordemex.UpdateSecurity;

public sealed record ManifestFileValidationItem(
    string Path,
    string Sha256,
    long Size,
    string EmapPath,
    string EmapSha256);
