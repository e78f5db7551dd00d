/*
 * Verifies Ed25519 signatures using BigInteger arithmetic modulo 2^255−19. Points are held in
 * extended twisted Edwards coordinates (X, Y, Z, T), where x = X/Z, y = Y/Z and T = XY/Z. Verify
 * decodes the public key into a point and hashes R, the key and the message with SHA-512 into a
 * scalar reduced mod L. It then checks that S·B − k·A encodes back to R. Static fields initialize
 * in textual order, so D and SqrtMinusOne must stay above Base, whose construction needs them.
 */
using System;
using System.Globalization;
using System.Numerics;
using System.Security.Cryptography;

namespace Zenvivia.Core;

internal static class Ed25519
{
    internal static readonly BigInteger P = BigInteger.Pow(2, 255) - 19;
    internal static readonly BigInteger L = BigInteger.Pow(2, 252) +
                                           BigInteger.Parse("27742317777372353535851937790883648493",
                                               CultureInfo.InvariantCulture);

    /// <summary>
    /// D = −121665/121666 mod P, the curve constant used in Add and RecoverX.
    /// </summary>
    private static readonly BigInteger D = Mod(-121665 * Inverse(121666));
    /// <summary>
    /// This is a square root of −1 mod P. RecoverX uses it when its first candidate squares to −xx
    /// instead of xx.
    /// </summary>
    private static readonly BigInteger SqrtMinusOne = BigInteger.ModPow(2, (P - 1) / 4, P);
    
    internal static readonly Point Identity = new(0, 1, 1, 0);
    internal static readonly Point Base = BasePoint();

    public const int KeySize = 32;
    public const int SignatureSize = 64;

    private static Point BasePoint()
    {
        // The base point has y = 4/5 and even x.
        var y = Mod(4 * Inverse(5));
        var x = RecoverX(y, false) ?? throw new InvalidOperationException("Образующая точка кривой не восстановлена.");
        return new Point(x, y, 1, Mod(x * y));
    }

    #region math

    private static BigInteger Mod(BigInteger value)
    {
        // C# % keeps the dividend's sign, so −3 % P yields −3, which is shifted up to P − 3.
        var result = value % P;
        return result.Sign >= 0 ? result : result + P;
    }

    /// <summary>
    /// By Fermat's little theorem with P prime, value^(P−2) is the inverse. Zero maps to zero.
    /// </summary>
    private static BigInteger Inverse(BigInteger value) => BigInteger.ModPow(Mod(value), P - 2, P);

    /// <summary>
    /// This addition formula for a = −1 also handles doubling, which Multiply relies on through
    /// Add(addend, addend).
    /// </summary>
    internal static Point Add(Point first, Point second)
    {
        var a = Mod((first.Y - first.X) * (second.Y - second.X));
        var b = Mod((first.Y + first.X) * (second.Y + second.X));
        var c = Mod(first.T * 2 * D * second.T);
        var d = Mod(first.Z * 2 * second.Z);
        var e = b - a;
        var f = d - c;
        var g = d + c;
        var h = b + a;

        return new Point(Mod(e * f), Mod(g * h), Mod(f * g), Mod(e * h));
    }

    internal static Point Negate(Point point) => new(Mod(-point.X), point.Y, point.Z, Mod(-point.T));

    /// <summary>
    /// Double-and-add from the lowest bit: 5 (binary 101) adds addend at P and at 4P. Zero or
    /// negative scalars return Identity.
    /// </summary>
    internal static Point Multiply(BigInteger scalar, Point point)
    {
        var result = Identity;
        var addend = point;

        while (scalar.Sign > 0)
        {
            if (!scalar.IsEven) result = Add(result, addend);
            addend = Add(addend, addend);
            scalar >>= 1;
        }

        return result;
    }

    #endregion

    #region encoding

    internal static byte[] Encode(Point point)
    {
        var zInverse = Inverse(point.Z);
        var x = Mod(point.X * zInverse);
        var y = Mod(point.Y * zInverse);

        var bytes = new byte[KeySize];
        y.TryWriteBytes(bytes, out _, isUnsigned: true, isBigEndian: false);
        // Since y < P < 2^255, bit 255 is free to carry x's parity.
        if (!x.IsEven) bytes[31] |= 0b1000_0000;
        return bytes;
    }

    internal static Point? Decode(ReadOnlySpan<byte> bytes)
    {
        if (bytes.Length != KeySize) return null;
        Span<byte> stack = stackalloc byte[KeySize];
        bytes.CopyTo(stack);

        var isOdd = (stack[31] & 0b1000_0000) != 0;
        stack[31] &= 0b0111_1111;

        var y = new BigInteger(stack, isUnsigned: true, isBigEndian: false);
        // Non-canonical y values are rejected.
        if (y >= P) return null;

        var x = RecoverX(y, isOdd);
        if (x is not { } coordinate) return null;
        return new Point(coordinate, y, 1, Mod(coordinate * y));
    }

    private static BigInteger? RecoverX(BigInteger y, bool isOdd)
    {
        // From −x² + y² = 1 + d·x²·y², it follows that x² = (y² − 1)/(d·y² + 1).
        var xx = Mod((y * y - 1) * Inverse(D * y * y + 1));
        // x = 0 has no odd form, so a set sign bit fails.
        if (xx.IsZero) return isOdd ? null : BigInteger.Zero;

        var result = BigInteger.ModPow(xx, (P + 3) / 8, P);
        if (Mod(result * result - xx) != 0) result = Mod(result * SqrtMinusOne);
        if (Mod(result * result - xx) != 0) return null;
        // Picks whichever of ±root has the requested parity.
        return result.IsEven == isOdd ? P - result : result;
    }

    internal static BigInteger Number(ReadOnlySpan<byte> bytes) => new(bytes, isUnsigned: true, isBigEndian: false);

    #endregion

    #region verify

    public static bool Verify(ReadOnlySpan<byte> publicKey, ReadOnlySpan<byte> message, ReadOnlySpan<byte> signature)
    {
        if (signature.Length != SignatureSize || Decode(publicKey) is not { } point) return false;

        var encodedR = signature[..KeySize];
        var scalarS = Number(signature[KeySize..]);
        // S must lie below the group order L.
        if (scalarS >= L) return false;

        // The challenge buffer is laid out as R ‖ A ‖ M, with A at byte 32 and M at byte 64.
        var challenge = new byte[SignatureSize + message.Length];
        encodedR.CopyTo(challenge);
        publicKey.CopyTo(challenge.AsSpan(KeySize));
        message.CopyTo(challenge.AsSpan(SignatureSize));
        var scalarK = Number(SHA512.HashData(challenge)) % L;


        // When S = r + k·a mod L, this equals R.
        var calculated = Add(Multiply(scalarS, Base), Multiply(scalarK, Negate(point)));
        return Encode(calculated).AsSpan().SequenceEqual(encodedR);
    }

    #endregion

    internal readonly record struct Point(BigInteger X, BigInteger Y, BigInteger Z, BigInteger T);
}
