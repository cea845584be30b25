using System;
using System.Collections.Generic;
using System.IO;
using System.Numerics;
using System.Security.Cryptography;

namespace Lordemex.UpdateSecurity
{
    /// <summary>
    /// C# implementation of Ed25519 cryptographic verification using System.Numerics.BigInteger.
    ///
    /// Verification rules:
    ///  - Decompresses points with canonical sqrt decompression
    ///  - Enforces strict canonical scalar s < L
    ///  - Rejects small-order points and trivial zero-scalar identity-point forgeries!
    /// </summary>
    public static class Ed25519Verifier
    {
        // Pinned trusted production public key.
        // Its canonical byte encoding is:
        //
        // b7 87 a6 7a 8c 89 3d 47 81 e8 7a 81 d9 41 73 f4
        // b3 46 f2 9e 58 cd ac e1 67 83 82 5c df dc 80 f4

        private static readonly byte[] PinnedReleasePublicKeyBytes = new byte[]
        {
            0xB7, 0x87, 0xA6, 0x7A, 0x8C, 0x89, 0x3D, 0x47,
            0x81, 0xE8, 0x7A, 0x81, 0xD9, 0x41, 0x73, 0xF4,
            0xB3, 0x46, 0xF2, 0x9E, 0x58, 0xCD, 0xAC, 0xE1,
            0x67, 0x83, 0x82, 0x5C, 0xDF, 0xDC, 0x80, 0xF4
        };

        public const int PublicKeyLength = 32;
        public const int SignatureLength = 64;

        public static ReadOnlySpan<byte> DefaultReleasePublicKey => PinnedReleasePublicKeyBytes;

        // p = 2^255 - 19
        private static readonly BigInteger P = (BigInteger.One << 255) - 19;

        // L = 2^252 + 27742317777372353535851937790883648493
        private static readonly BigInteger L = (BigInteger.One << 252) + BigInteger.Parse("27742317777372353535851937790883648493");

        // d = -121665 / 121666 mod p
        private static readonly BigInteger D = ModP(BigInteger.Negate(121665) * ModInverse(121666));

        // 2 * d mod p
        private static readonly BigInteger TwoD = ModP(D * 2);

        // sqrt(-1) mod p = 2^((p-1)/4) mod p
        private static readonly BigInteger SqrtMinusOne = BigInteger.ModPow(2, (P - 1) >> 2, P);

        // Square root exponent = (p - 5) / 8
        private static readonly BigInteger ExpPMinus5Div8 = (P - 5) >> 3;

        // Base point B:
        // By = 4/5 mod p, Bx = sqrt((By^2 - 1) / (d*By^2 + 1)) mod p (positive root)
        private static readonly ExtendedPoint BasePoint;

        // Identity point I = (0, 1, 1, 0)
        private static readonly ExtendedPoint Identity;

        static Ed25519Verifier()
        {
            // Precompute the Base Point B / X, Y coordinates and verify that the default pinned 
            // public key represents a valid elliptical-curve point (defends against copy/transcribe drift)
            var b = CreateBasePoint();
            // T is x*y because Z is 1. This keeps the T*Z = X*Y invariant that PointAdd needs.
            BasePoint = new ExtendedPoint(b.x, b.y, BigInteger.One, ModP(b.x * b.y));
            
            Identity = new ExtendedPoint(BigInteger.Zero, BigInteger.One, BigInteger.One, BigInteger.Zero);

            // The static constructor throws here, so a malformed pinned key makes the whole type
            // unusable (TypeInitializationException) rather than letting verification run against
            // it.
            if (!IsValidPublicKey(PinnedReleasePublicKeyBytes, requirePrimeSubgroup: true))
            {
                throw new InvalidOperationException("Pinned Ed25519 release public key is not a valid prime-order curve point.");
            }
        }

        private static (BigInteger x, BigInteger y) CreateBasePoint()
        {
            BigInteger bx = BigInteger.Parse("15112221349535400772501151409588531511454012693041857206046113283949847762202");
            BigInteger by = BigInteger.Parse("46316835694926478169428394003475163141307993866256225615783033603165251855960");
            return (bx, by);
        }

        public static bool Verify(ReadOnlySpan<byte> message, ReadOnlySpan<byte> signature)
        {
            return Verify(message, signature, DefaultReleasePublicKey);
        }

        public static bool Verify(ReadOnlySpan<byte> message, ReadOnlySpan<byte> signature, ReadOnlySpan<byte> publicKey)
        {
            // Wrong lengths return false rather than throwing, so callers can treat bad input like
            // a failed signature.
            if (signature.Length != SignatureLength || publicKey.Length != PublicKeyLength)
            {
                return false;
            }

            // 1. Decode public key A and reject identity / small-order points
            var rBytes = signature.Slice(0, PublicKeyLength);
            // Identity and small-order keys are refused because a signature over them can verify
            // without any knowledge of a secret scalar.
            if (!TryDecodeCanonicalPoint(publicKey, out ExtendedPoint A) ||
                IsIdentity(A) ||
                IsSmallOrder(A))
            {
                return false;
            }

            // 2. Decode R (slice 1) and check canonical decode
            if (!TryDecodeCanonicalPoint(rBytes, out ExtendedPoint R))
            {
                return false;
            }

            // 3. Decode S (slice 2) and check strict canonical range S < L
            var sBytes = signature.Slice(PublicKeyLength, PublicKeyLength);
            // S is read as unsigned little-endian bytes. Requiring s < L gives each signature one
            // accepted S value instead of s and s + L both passing.
            BigInteger s = new BigInteger(sBytes, isUnsigned: true, isBigEndian: false);
            if (s.Sign < 0 || s >= L)
            {
                return false;
            }

            // 4. Compute message digest H = SHA512(R_bytes || A_bytes || message)
            Span<byte> hBytes = stackalloc byte[64];
            // The hash input order must be R, then A, then the message. Any other order produces a
            // different h and every valid signature fails.
            using (var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA512))
            {
                sha.AppendData(rBytes);
                sha.AppendData(publicKey);
                sha.AppendData(message);
                if (!sha.TryGetHashAndReset(hBytes, out int written) || written != 64)
                {
                    return false;
                }
            }

            // Parse H as little-endian integer
            // H mod L
            BigInteger hLittle = new BigInteger(hBytes, isUnsigned: true, isBigEndian: false);
            // The 512-bit digest is reduced mod L before being used as a scalar, so [h]A works on
            // a value below L.
            BigInteger h = hLittle % L;

            // 5. Compute [s]B
            ExtendedPoint sB = ScalarMul(BasePoint, s);

            // 6. Compute [h]A
            ExtendedPoint hA = ScalarMul(A, h);

            // 7. Compute R + [h]A
            ExtendedPoint rhA = PointAdd(R, hA);

            // 8. Check [s]B == R + [h]A
            return PointEquals(sB, rhA);
        }

        /// <summary>
        /// requirePrimeSubgroup adds the check [L]A == identity. It costs a full 253-bit scalar
        /// multiplication, so it is off by default.
        /// </summary>
        public static bool IsValidPublicKey(ReadOnlySpan<byte> publicKey, bool requirePrimeSubgroup = false)
        {
            if (publicKey.Length != PublicKeyLength)
            {
                return false;
            }

            if (!TryDecodeCanonicalPoint(publicKey, out ExtendedPoint pt) ||
                IsIdentity(pt) ||
                IsSmallOrder(pt))
            {
                return false;
            }

            if (requirePrimeSubgroup)
            {
                ExtendedPoint lP = ScalarMul(pt, L);
                if (!IsIdentity(lP))
                {
                    return false;
                }
            }

            return true;
        }

        public static byte[] ParsePublicKeyHex(string hex)
        {
            if (string.IsNullOrWhiteSpace(hex))
            {
                throw new ArgumentException("Public key hex cannot be empty.", nameof(hex));
            }

            string cleaned = hex.Trim();
            // Trim runs before the length check, so surrounding whitespace is tolerated but inner
            // spaces or separators fail the 64-character rule.
            if (cleaned.Length != PublicKeyLength * 2)
            {
                throw new FormatException($"Ed25519 public key hex must be exactly {PublicKeyLength * 2} hex characters.");
            }

            // Convert.FromHexString accepts either letter case and throws FormatException on
            // non-hex characters.
            byte[] decoded = Convert.FromHexString(cleaned);
            // Only the small-order check runs here, not the prime-subgroup check applied to the
            // pinned key.
            if (!IsValidPublicKey(decoded))
            {
                throw new InvalidDataException("Decoded Ed25519 public key is not a valid non-small-order curve point.");
            }

            return decoded;
        }

        /// <summary>
        /// On any failure, point is left as Identity, so callers must check the return value before
        /// using it.
        /// </summary>
        private static bool TryDecodeCanonicalPoint(ReadOnlySpan<byte> encoded, out ExtendedPoint point)
        {
            point = Identity;
            if (encoded.Length != PublicKeyLength)
            {
                return false;
            }

            Span<byte> temp = stackalloc byte[PublicKeyLength];
            encoded.CopyTo(temp);

            // Sign of X is the MSB of the 32nd byte
            int signX = (temp[31] >> 7) & 1;
            // The sign bit is cleared before y is parsed. Otherwise bit 255 would push y past P
            // and every key with an odd x would be rejected.
            temp[31] &= 0x7F; // clear sign bit

            BigInteger y = new BigInteger(temp, isUnsigned: true, isBigEndian: false);
            // Values in [P, 2^255) would alias a smaller y. Rejecting them gives each point
            // exactly one accepted encoding.
            if (y >= P)
            {
                return false; // Non-canonical Y coordinate
            }

            // Compute u = y^2 - 1 mod p, v = d*y^2 + 1 mod p
            BigInteger y2 = ModP(y * y);
            BigInteger u = ModP(y2 - BigInteger.One);
            BigInteger v = ModP(D * y2 + BigInteger.One);

            // Compute candidate x = (u * v^3) * (u * v^7)^((p-5)/8) mod p
            BigInteger v3 = ModP(ModP(v * v) * v);
            BigInteger v7 = ModP(ModP(v3 * v3) * v);
            BigInteger uv7 = ModP(u * v7);
            // This is the single-exponentiation square-root candidate for u/v. It is either a root
            // of u/v or a root of -u/v, and the checks below tell which.
            BigInteger x = ModP(ModP(u * v3) * BigInteger.ModPow(uv7, ExpPMinus5Div8, P));

            // Check x^2 * v == u
            BigInteger vxx = ModP(v * ModP(x * x));
            // If the candidate fails but v*x^2 == -u, multiplying by sqrt(-1) flips the sign of
            // x^2. If neither holds, u/v is not a square and y is not on the curve.
            if (vxx != u)
            {
                // Check x^2 * v == -u mod p
                if (vxx == ModP(P - u))
                {
                    x = ModP(x * SqrtMinusOne);
                    // Check again
                    if (ModP(v * ModP(x * x)) != u)
                    {
                        return false;
                    }
                }
                else
                {
                    return false;
                }
            }

            // Ed25519 canonical zero representation: x=0 implies sign==0
            if (x.IsZero && signX == 1)
            {
                return false;
            }

            // Choose x with sign of parity signX
            if ((x.IsEven ? 0 : 1) != signX)
            {
                x = ModP(P - x);
            }

            // Decoded points start affine (Z = 1) with T = x*y, which is the extended-coordinate
            // invariant T*Z = X*Y that PointAdd relies on.
            point = new ExtendedPoint(x, y, BigInteger.One, ModP(x * y));
            return true;
        }

        private static bool IsIdentity(in ExtendedPoint pt)
        {
            return PointEquals(pt, Identity);
        }

        private static bool IsSmallOrder(in ExtendedPoint pt)
        {
            // Three doublings multiply by 8, the curve cofactor. Any point whose order divides 8
            // lands on the identity.
            ExtendedPoint d1 = PointDouble(pt);
            ExtendedPoint d2 = PointDouble(d1);
            ExtendedPoint d3 = PointDouble(d2);
            return IsIdentity(d3);
        }

        private static ExtendedPoint PointAdd(in ExtendedPoint p1, in ExtendedPoint p2)
        {
            // Extended twisted-Edwards addition for a = -1. It assumes both inputs keep T*Z = X*Y,
            // and the result keeps that invariant too.
            BigInteger A = ModP((p1.Y - p1.X) * (p2.Y - p2.X));
            BigInteger B = ModP((p1.Y + p1.X) * (p2.Y + p2.X));
            BigInteger C = ModP(ModP(p1.T * TwoD) * p2.T);
            BigInteger D = ModP(ModP(p1.Z * 2) * p2.Z);

            BigInteger E = ModP(B - A);
            BigInteger F = ModP(D - C);
            BigInteger G = ModP(D + C);
            BigInteger H = ModP(B + A);

            return new ExtendedPoint(ModP(E * F), ModP(G * H), ModP(F * G), ModP(E * H));
        }

        private static ExtendedPoint PointDouble(in ExtendedPoint p1)
        {
            BigInteger A = ModP(p1.X * p1.X);
            BigInteger B = ModP(p1.Y * p1.Y);
            // The doubling does not read T, but the T it outputs is still consistent, so a doubled
            // point can be fed to PointAdd.
            BigInteger C = ModP(2 * ModP(p1.Z * p1.Z));
            BigInteger H = ModP(A + B);
            BigInteger E = ModP(p1.X + p1.Y);
            BigInteger F = ModP(H - ModP(E * E));
            BigInteger G = ModP(A - B);
            BigInteger G2 = ModP(C + G);

            return new ExtendedPoint(ModP(F * G2), ModP(G * H), ModP(G2 * G), ModP(F * H));
        }

        private static ExtendedPoint ScalarMul(ExtendedPoint point, BigInteger scalar)
        {
            // Plain double-and-add from the lowest bit up. A zero scalar returns the identity.
            // Running time depends on the scalar bits, which here are public verification values.
            ExtendedPoint q = Identity;
            ExtendedPoint p = point;
            BigInteger s = scalar;

            while (s.Sign > 0)
            {
                if (!s.IsEven) // checks s & 1 == 1
                {
                    q = PointAdd(q, p);
                }
                s >>= 1;
                // The final doubling is skipped once no bits remain, because its result would
                // never be used.
                if (s.Sign > 0)
                {
                    p = PointDouble(p);
                }
            }
            return q;
        }

        private static bool PointEquals(in ExtendedPoint p1, in ExtendedPoint p2)
        {
            // Projective comparison by cross-multiplying with the other point's Z, so equal points
            // with different Z still match. T is not compared.
            if (ModP(p1.X * p2.Z - p2.X * p1.Z) != BigInteger.Zero)
            {
                return false;
            }
            if (ModP(p1.Y * p2.Z - p2.Y * p1.Z) != BigInteger.Zero)
            {
                return false;
            }
            return true;
        }

        private static BigInteger ModP(BigInteger value)
        {
            // C# % keeps the dividend's sign, so a negative remainder is shifted into [0, P). For
            // example, -3 becomes P - 3.
            BigInteger res = value % P;
            if (res.Sign < 0)
            {
                res += P;
            }
            return res;
        }

        private static BigInteger ModInverse(BigInteger value)
        {
            // Fermat inversion: value^(P-2) mod P. Because P is prime, this is the inverse for
            // every nonzero value. A zero input yields zero.
            return BigInteger.ModPow(ModP(value), P - 2, P);
        }

        private readonly struct ExtendedPoint
        {
            public readonly BigInteger X, Y, Z, T;

            public ExtendedPoint(BigInteger x, BigInteger y, BigInteger z, BigInteger t)
            {
                X = x;
                Y = y;
                Z = z;
                T = t;
            }
        }
    }
}
