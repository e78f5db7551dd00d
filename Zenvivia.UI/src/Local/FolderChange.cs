using Zenvivia;

namespace Zenvivia.UI.Local;

/// <summary>The folder change a pick in the composer asks for.</summary>
public abstract record FolderChange
{
    /// <summary>
    /// Only the nested records can derive from this type, so Attach, Start and None are the only
    /// changes a pick can produce.
    /// </summary>
    private FolderChange()
    {
    }

    /// <summary>Attach a folder to a chat that runs here, or detach with <c>null</c>.</summary>
    public sealed record Attach(string? FolderId) : FolderChange;

    /// <summary>Start the new chat at a place, in a folder.</summary>
    public sealed record Start(ExecutionPlace Place, string? FolderId) : FolderChange;

    /// <summary>The pick changes nothing.</summary>
    public sealed record None : FolderChange;
}
