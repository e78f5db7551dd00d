namespace Zenvivia.Core.Local;

/// <summary>Confines one command to its folder, where the platform has a way to.</summary>
internal interface ISandbox
{
    SandboxFacts Facts { get; }

    SandboxedCommand Confine(SandboxConfiguration configuration, CommandSpec command);

    void Release(string? workspace = null);

    void Recover();
}

/// <summary>Reads and sets Windows mandatory integrity labels.</summary>
internal interface IIntegrityLabeler
{
    IntegrityLabel Get(string path);

    void Set(string path, IntegrityLabel label, bool isDirectory);

    void Clear(string path);
}

/// <summary>Holds a file or directory open so it cannot be swapped while labels change.</summary>
internal interface IPathPinner
{
    IDisposable Pin(string path, bool isDirectory);
}
