using System.Security.Cryptography;
using System.Text;

namespace Zenvivia.Core.Local;

/// <summary>
/// This computer's one key pair (ECDSA P-256). The public half goes into the device registration; the
/// private half signs the link's hello and the session's refresh proofs and never leaves the key file.
/// </summary>
public sealed class DeviceKey
{
    private readonly ECDsa key;

    private DeviceKey(ECDsa key)
    {
        this.key = key;
        PublicKey = Base64Url.Encode(key.ExportSubjectPublicKeyInfo());
    }

    /// <summary>Base64url SubjectPublicKeyInfo.</summary>
    public string PublicKey { get; }

    /// <summary>Base64url r‖s over the UTF-8 message with SHA-256 (the ES256 form).</summary>
    public string Sign(string message) => Base64Url.Encode(key.SignData(
        Encoding.UTF8.GetBytes(message), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation));

    /// <summary>The stored key, or a new one saved to the store first.</summary>
    public static DeviceKey LoadOrCreate(FileDeviceKeyStore store)
    {
        var stored = store.Load();
        var key = ECDsa.Create();
        try
        {
            if (stored is not null)
            {
                key.ImportPkcs8PrivateKey(stored, out _);
            }
            else
            {
                key.GenerateKey(ECCurve.NamedCurves.nistP256);
                store.Save(key.ExportPkcs8PrivateKey());
            }
        }
        catch (CryptographicException error)
        {
            key.Dispose();
            throw new DeviceKeyException("Ключ устройства повреждён.", error);
        }
        return new DeviceKey(key);
    }
}

/// <summary>Keeps the device key in one file readable only by this user.</summary>
public sealed class FileDeviceKeyStore(string folder, string name)
{
    private string FilePath => Path.Combine(folder, name);

    public byte[]? Load()
    {
        try
        {
            return File.Exists(FilePath) ? File.ReadAllBytes(FilePath) : null;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            throw new DeviceKeyException("Не удалось прочитать ключ устройства.", error);
        }
    }

    public void Save(byte[] key)
    {
        try
        {
            LocalStorage.Write(key, FilePath);
        }
        catch (LocalStorageException error)
        {
            throw new DeviceKeyException("Не удалось сохранить ключ устройства.", error);
        }
    }
}

/// <summary>The device key could not be loaded or made.</summary>
public sealed class DeviceKeyException(string message, Exception? inner) : Exception(message, inner);
