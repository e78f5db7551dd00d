namespace Zenvivia.UI.Local;

/// UI-only callbacks for Zenvivia's local-work
/// mode. Kept out of the serialized Codex view models. Each property
/// defaults to a noop: a `with { ... }` reconstruction therefore preserves
/// siblings that were threaded earlier in a fall-through chain.
public sealed record LocalWorkUIActions
{
    /// <summary>
    /// The default ignores its flag, so callers never need a null check.
    /// </summary>
    public Action<bool> SetChatCommands { get; init; } = _ => { };
    public Action AddFolder { get; init; } = () => { };
}
