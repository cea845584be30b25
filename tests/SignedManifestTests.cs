/*
 * Tests fetching a manifest and its detached .sig from a loopback server and checking the pair
 * with Ed25519, and tests the verifier itself on published vectors. Fetch uses the loopback
 * development policy and a fixed key, and the server returns the manifest and signature as raw
 * bytes.
 */
using System.Numerics;
using System.Text;
using Lordemex.UpdateSecurity;

namespace Tests;

public sealed class SignedManifestTests : IDisposable
{
    // RFC 8032 test 1 key; the manifest below was signed by it once, with a UTF-8 BOM.
    private const string KeyHex = "d75a980182b10ab7d54bfed3c964073a0ee172f3daa62325af021a68f707511a";
    /// <summary>
    /// The BOM is part of the signed bytes, so verification must run on the raw body.
    /// </summary>
    private static readonly byte[] Manifest = [0xEF, 0xBB, 0xBF, .. """{"channel":"game","manifestSeq":1}"""u8];
    private static readonly byte[] Signature = Convert.FromHexString(
        "5262d7dbbc921c80c9cc96ab29f297880aca9d54b04847b7407bdfb413d3c3c6a871915803324fd18f4a084687b8f8a681ef12a13f2d2146703e35b4666dce0e");

    private readonly LoopbackServer _server = new();

    public void Dispose() => _server.Dispose();

    private async Task<SignedManifestPayload> Fetch(string url = "r/manifest.json", long max = ManifestSecurity.DefaultMaxManifestBytes)
    {
        using var client = UpdateUrlPolicy.CreatePolicyHttpClient();
        return await ManifestSecurity.FetchSignedManifestRawAsync(client, _server.BaseUrl + url, UpdateUrlPolicy.ForDevLoopbackTest(),
            Ed25519Verifier.ParsePublicKeyHex(KeyHex), max, 10);
    }

    [Fact]
    public async Task Signed_manifest_is_fetched_and_verified()
    {
        _server.Serve("/r/manifest.json", Manifest);
        _server.Serve("/r/manifest.json.sig", Signature);

        // Asking for r/version.json still ends at r/manifest.json in the same folder, which
        // FinalManifestUri reports.
        var payload = await Fetch("r/version.json");

        Assert.Equal(Manifest, payload.RawBytes);
        // The payload keeps the raw bytes, BOM included, for hashing, and strips the three-byte
        // BOM only for parsing.
        Assert.Equal(Manifest[3..], payload.JsonBytesWithoutBom);
        Assert.Equal(ManifestSecurity.ComputeSha256Hex(Manifest), payload.RawSha256Hex);
        Assert.Equal(_server.BaseUrl + "r/manifest.json", payload.FinalManifestUri.AbsoluteUri);
        // Input without a BOM comes back unchanged.
        Assert.Equal(Manifest[3..], ManifestSecurity.StripSingleUtf8Bom(Manifest[3..]));
    }

    [Fact]
    public async Task Bad_signature_is_retried_once_without_cache_then_refused()
    {
        byte[] bad = (byte[])Signature.Clone();
        bad[0] ^= 1;
        var noCache = new List<bool>();
        _server.Serve("/r/manifest.json", Manifest);
        // The first signature request gets the corrupted signature and the retry gets the good
        // one. The route records whether each request carried Cache-Control no-cache.
        _server.Routes["/r/manifest.json.sig"] = req =>
        {
            noCache.Add(req.Headers["Cache-Control"]?.Contains("no-cache") == true);
            return new(200, noCache.Count == 1 ? bad : Signature);
        };

        await Fetch();
        // The first request allows caches; only the retry asks for no-cache.
        Assert.Equal([false, true], noCache);

        _server.Serve("/r/manifest.json.sig", bad);
        await Assert.ThrowsAsync<UpdateSecurityException>(() => Fetch());
        // Each Fetch reads the manifest twice when its first signature check fails. That makes two
        // reads for the retried success and two for the refused fetch, 4 in all.
        Assert.Equal(4, _server.HitCount("/r/manifest.json"));
    }

    [Theory]
    [InlineData("missing signature")]
    [InlineData("short signature")]
    [InlineData("manifest over the limit")]
    public async Task Broken_pairs_are_refused(string fault)
    {
        _server.Serve("/r/manifest.json", Manifest);
        // The "missing signature" row adds no route, so its .sig request gets a 404.
        if (fault == "short signature") _server.Serve("/r/manifest.json.sig", Signature[..63]);
        if (fault == "manifest over the limit") _server.Serve("/r/manifest.json.sig", Signature);

        // The limit is one byte under the manifest's length; the other rows use 1024, which the
        // manifest fits.
        await Assert.ThrowsAsync<UpdateSecurityException>(() => Fetch(max: fault == "manifest over the limit" ? Manifest.Length - 1 : 1024));
    }

    [Fact]
    public async Task Body_over_the_limit_is_refused_without_a_content_length()
    {
        var content = new ByteArrayContent(new byte[66]);
        // With no Content-Length, the cap can only be enforced by counting bytes as they are read:
        // here 66 against a cap of 65.
        content.Headers.ContentLength = null;
        await Assert.ThrowsAsync<UpdateSecurityException>(() => ManifestSecurity.ReadBoundedBytesAsync(content, 65, default));
    }

    [Theory]
    [InlineData(KeyHex, "",
        "e5564300c360ac729086e2cc806e828a84877f1eb8e5d974d873e065224901555fb8821590a33bacc61e39701cf9b46bd25bf5f0595bbe24655141438e7a100b")]
    [InlineData("3d4017c3e843895a92b70aa74d1b7ebc9c982ccf2ec4968cc0cd55f12af4660c", "72",
        "92a009a9f0d4cab8720e820b5f642540a2b27b5416503f8fb3762223ebdb69da085ac1e43e15996e458f3613d0f11d8c387b2eaeb4302aeeb00d291612bb0c00")]
    public void Rfc8032_vectors_verify_and_forgeries_do_not(string keyHex, string messageHex, string signatureHex)
    {
        byte[] key = Convert.FromHexString(keyHex), message = Convert.FromHexString(messageHex), sig = Convert.FromHexString(signatureHex);
        Assert.True(Ed25519Verifier.Verify(message, sig, key));

        // Each forgery must fail: an extra message byte, the other vector's key, the two-argument
        // overload and a 63-byte signature.
        Assert.False(Ed25519Verifier.Verify([.. message, 0], sig, key));
        Assert.False(Ed25519Verifier.Verify(message, sig, Convert.FromHexString(keyHex == KeyHex ? "3d4017c3e843895a92b70aa74d1b7ebc9c982ccf2ec4968cc0cd55f12af4660c" : KeyHex)));
        Assert.False(Ed25519Verifier.Verify(message, sig));
        Assert.False(Ed25519Verifier.Verify(message, sig[..63], key));

        var L = (BigInteger.One << 252) + BigInteger.Parse("27742317777372353535851937790883648493");
        // Adding L to S gives a different encoding of the same scalar modulo L. Verification must
        // reject an S that is not below L rather than reduce it.
        var sPlusL = new BigInteger(sig.AsSpan(32), isUnsigned: true) + L;
        byte[] malleable = (byte[])sig.Clone();
        Assert.True(sPlusL.TryWriteBytes(malleable.AsSpan(32), out _, isUnsigned: true));
        Assert.False(Ed25519Verifier.Verify(message, malleable, key));
    }

    [Theory]
    [InlineData("0000000000000000000000000000000000000000000000000000000000000000")]
    [InlineData("0100000000000000000000000000000000000000000000000000000000000000")]
    [InlineData("ecffffffffffffffffffffffffffffffffffffffffffffffffffffffffffff7f")]
    public void Small_order_and_identity_keys_are_refused(string keyHex)
    {
        // Both the checker and the parser must reject these keys.
        Assert.False(Ed25519Verifier.IsValidPublicKey(Convert.FromHexString(keyHex)));
        Assert.Throws<InvalidDataException>(() => Ed25519Verifier.ParsePublicKeyHex(keyHex));
    }

    [Fact]
    public void Public_key_hex_is_parsed_strictly()
    {
        // Surrounding whitespace and upper case are accepted.
        Assert.Equal(Convert.FromHexString(KeyHex), Ed25519Verifier.ParsePublicKeyHex("  " + KeyHex.ToUpperInvariant() + "\n"));
        Assert.Throws<ArgumentException>(() => Ed25519Verifier.ParsePublicKeyHex(" "));
        // 62 hex digits decode to only 31 bytes, which is not a key.
        Assert.Throws<FormatException>(() => Ed25519Verifier.ParsePublicKeyHex(KeyHex[..62]));
        Assert.Throws<FormatException>(() => Ed25519Verifier.ParsePublicKeyHex("zz" + KeyHex[2..]));
        // The built-in release key passes even with the prime-order subgroup check.
        Assert.True(Ed25519Verifier.IsValidPublicKey(Ed25519Verifier.DefaultReleasePublicKey, requirePrimeSubgroup: true));
    }
}
