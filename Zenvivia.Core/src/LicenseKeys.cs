using System.Linq;
using System.Security.Cryptography;

namespace Zenvivia.Core;

/// <summary>Открытые ключи, которыми приложение проверяет лицензию, вшитые в него.</summary>
/// <remarks>Ключи хранятся под маской и открываются при первом обращении; ключи не той длины пропускаются.</remarks>
public static class LicenseKeys
{
    /// <summary>
    /// Each sealed entry is XORed byte by byte with this mask. Only entries of exactly its length
    /// are opened, and null results of FromRaw are dropped.
    /// </summary>
    private static readonly byte[] Mask = new byte[32];

    /// <summary>
    /// Recorded counts every entry here, so it can exceed Embedded.Count when an entry is skipped.
    /// </summary>
    private static readonly byte[][] Sealed = [new byte[32]];

    /// <summary>Сколько ключей вшито в приложение, не открывая их.</summary>
    public static int Recorded => Sealed.Length;

    /// <summary>Открытые ключи, вшитые в приложение.</summary>
    public static IReadOnlyList<LicensePublicKey> Embedded { get; } = [.. Sealed.Where(bytes => bytes.Length == Mask.Length).Select(bytes => LicensePublicKey.FromRaw(bytes.Zip(Mask, (value, mask) => (byte)(value ^ mask)).ToArray())).OfType<LicensePublicKey>()];

    /// <summary>Проверка ключа открытым ключом, вшитым в приложение.</summary>
    public static LicenseVerifier Verifier { get; } = new(Embedded);
}
