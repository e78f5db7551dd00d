namespace Zenvivia.Core.Local;

/// <summary>
/// Как запускать команду изнутри рабочего места.
/// </summary>
internal sealed record SandboxedCommand(CommandSpec Spec, IDisposable Lease);
