using Zenvivia.Core.Chat;
namespace Zenvivia.UI.Local;

/// Composer state. The empty id is the no-folder default.
public sealed record ComposerContext
{
    public const string DefaultFolderId = "";

    public IReadOnlyList<Folder> Folders
    {
        get => folders;
        init => folders = ValueList.From(value);
    }
    private readonly ValueList<Folder> folders = ValueList.Create<Folder>();

    public string? FolderId { get; init; }
    /// <summary>
    /// Works in a new worktree unless a place is given.
    /// </summary>
    public ExecutionPlace Place { get; init; } = ExecutionPlace.NewWorktree;

    /// The mode chip's value. `Ask` is the default.
    public PermissionMode Mode { get; init; } = PermissionMode.Ask;

    public IReadOnlyList<ExecutionPlace> AvailablePlaces
    {
        get => availablePlaces;
        init => availablePlaces = ValueList.From(value);
    }
    private readonly ValueList<ExecutionPlace> availablePlaces = ValueList.From(ExecutionPlaces.All);

    public IReadOnlyList<PermissionMode> AvailableModes
    {
        get => availableModes;
        init => availableModes = ValueList.From(value);
    }
    private readonly ValueList<PermissionMode> availableModes = ValueList.From(PermissionModes.All);

    public bool CanChangePlace { get; init; } = true;
    public bool IsLocalWorkAvailable { get; init; } = true;
    public string? LocalWorkHint { get; init; }
    public string? DefaultFolderPath { get; init; }

    /// The folder id the chat commands use: the chosen folder when working on
    /// this computer, otherwise the empty id when a fixed folder is configured,
    /// else null.
    public string? CommandsFolderId =>
        Place == ExecutionPlace.ThisComputer && FolderId != null ? FolderId
        : DefaultFolderPath is not null ? DefaultFolderId
        : null;

    /// <summary>
    /// Null when FolderId is null or matches no folder; with duplicate ids the first match wins.
    /// </summary>
    public string? FolderName => Folders.FirstOrDefault(folder => folder.Id == FolderId)?.Name;
    public string? FolderPath => Folders.FirstOrDefault(folder => folder.Id == FolderId)?.Path;

    public sealed record Folder(string Id, string Name, string Path);
}
