namespace Zenvivia.Core;

/// <summary>Память, которая живет только пока живо приложение.</summary>
/// <param name="memory">Уже запомненное.</param>
public sealed class MemoryLicenseStore(LicenseMemory? memory = null) : ILicenseMemoryStore
{
    /// <summary>
    /// Starts from empty memory when none is given; everything is lost when the app exits.
    /// </summary>
    private LicenseMemory value = memory ?? new();

    /// <summary>Что запоминалось за это время.</summary>
    public LicenseMemory Load() => value;

    /// <summary>Запоминает после каждого обращения.</summary>
    public void Save(LicenseMemory memory) => value = memory;
}
