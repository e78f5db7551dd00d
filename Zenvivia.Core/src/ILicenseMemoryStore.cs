namespace Zenvivia.Core;

/// <summary>Keeps what the client remembers about its license between runs.</summary>
public interface ILicenseMemoryStore
{
    /// <summary>
    /// A null result means there is no remembered license to restore.
    /// </summary>
    LicenseMemory? Load();

    void Save(LicenseMemory memory);
}
