namespace Zenvivia.Core.Knowledge;

/// <summary>What the account may do with a folder's contents.</summary>
public sealed record RagCapabilities(bool Read = true, bool Contribute = false, bool Manage = false)
{
    /// <summary>
    /// The default constructor gives read-only; Full allows everything.
    /// </summary>
    public static RagCapabilities Full { get; } = new(true, true, true);
}
