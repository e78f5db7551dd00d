namespace Zenvivia.Core.Local;

/// <summary>
/// На системах без песочницы команды в изоляции не запускаются; они идут только в режиме «Разрешено всё».
/// </summary>
internal sealed class UnavailableSandbox : ISandbox
{
    public SandboxFacts Facts => SandboxFacts.None;

    /// <summary>
    /// This always throws. Callers must handle SandboxException to run commands without isolation.
    /// </summary>
    public SandboxedCommand Confine(SandboxConfiguration configuration, CommandSpec command) =>
        throw new SandboxException("на этой системе нет песочницы для команд; команды идут только в режиме «Разрешено всё»");

    public void Release(string? workspace = null) { }

    public void Recover() { }
}
