using Zenvivia.Core.Chat;
using System.Collections.Generic;
using System.Linq;
using Zenvivia;

namespace Zenvivia.UI.Local;

/// <summary>
/// What one composer needs to know about its chat: whether it has begun, what kind of chat it is,
/// whether this computer runs it, the link's state, the folders this computer has, the mode picked for
/// each workspace and how a new chat would start. <see cref="Commands"/> and <see cref="Context"/> are
/// both decided from it.
/// </summary>
public sealed record ComposerSituation
{
    private readonly ValueList<ComposerContext.Folder> folders = ValueList.Create<ComposerContext.Folder>();
    private readonly Zenvivia.Core.Customization.ValueMap<PermissionMode> modes = Zenvivia.Core.Customization.ValueMap<PermissionMode>.Empty;

    /// <summary>This chat has begun.</summary>
    public bool IsStarted { get; init; }
    /// <summary>Which workspace's chat is open here, or <c>null</c> the ordinary one.</summary>
    public string? WorkspaceId { get; init; }
    /// <summary>This chat belongs to a workspace's agent.</summary>
    public bool IsAgentChat { get; init; }
    /// <summary>This chat is a new agent chat; it cannot start in a folder on this computer.</summary>
    public bool IsNewAgentChat { get; init; }
    /// <summary>This chat is one of a section's.</summary>
    public bool IsSectionChat { get; init; }
    /// <summary>This chat can only be read.</summary>
    public bool IsReadOnly { get; init; }
    /// <summary>This chat is still loading.</summary>
    public bool IsLoading { get; init; }
    /// <summary>Local work is running on this computer.</summary>
    public bool IsLocalWorkRunning { get; init; }
    /// <summary>The id of this computer, or <c>null</c> when it has none.</summary>
    public string? DeviceId { get; init; }
    /// <summary>The state of this chat's link; stopped until set.</summary>
    public LinkState Link { get; init; } = LinkState.Stopped;
    /// <summary>This chat's commands are allowed.</summary>
    public bool AllowsChatCommands { get; init; }

    /// <summary>The folders this computer has, each named and located.</summary>
    public IReadOnlyList<ComposerContext.Folder> Folders
    {
        get => folders;
        init => folders = ValueList.From(value);
    }

    /// <summary>The mode the user picked for each workspace's chat; <c>""</c> is the ordinary chat.</summary>
    public IReadOnlyDictionary<string, PermissionMode> Modes
    {
        get => modes;
        init => modes = new Zenvivia.Core.Customization.ValueMap<PermissionMode>(value);
    }

    /// <summary>This computer's default folder.</summary>
    public string? DefaultFolderPath { get; init; }

    /// <summary>Why local work is not offered, shown when a new chat cannot start in a folder here.</summary>
    public string? LocalWorkHint { get; init; }

    /// <summary>The place a new chat in this conversation starts in.</summary>
    public ExecutionPlace NewChatPlace { get; init; } = ExecutionPlace.Conversation;

    /// <summary>The folder a new chat in this conversation starts in.</summary>
    public string? NewChatFolderId { get; init; }

    /// <summary>The folder attached to a chat that has begun.</summary>
    public string? AttachedFolderId { get; init; }

    /// <summary>An ordinary chat: not a workspace's, not an agent's and not read-only.</summary>
    public bool IsOrdinaryChat => WorkspaceId == null && !IsAgentChat && !IsReadOnly && (!IsSectionChat || !IsLoading);

    /// <summary>A new chat may start in a folder on this computer.</summary>
    private bool CanStartInFolder => IsLocalWorkRunning && !IsNewAgentChat;

    /// <summary>This chat has not begun and starts in a folder on this computer.</summary>
    public bool StartsWorkspaceChat => !IsStarted && !IsSectionChat && CanStartInFolder && NewChatPlace == ExecutionPlace.ThisComputer;

    /// <summary>The link has not crashed.</summary>
    private bool IsLinkUsable
    {
        get
        {
            // Only the two crashed kinds make the link unusable; every other kind, including the
            // default Stopped, counts as usable.
            var kind = Link.Kind;
            return kind is not (LinkStateKind.TerminalCrashed or LinkStateKind.BrowserCrashed);
        }
    }

    /// <summary>This computer runs this chat's commands.</summary>
    public bool RunsCommands => IsOrdinaryChat && !StartsWorkspaceChat && AllowsChatCommands && IsLocalWorkRunning && DeviceId != null && DefaultFolderPath != null && IsLinkUsable;

    /// <summary>A folder pick attaches a folder to this chat instead of starting one.</summary>
    public bool AttachesFolders => (IsStarted || IsSectionChat) && RunsCommands;

    /// <summary>A workspace chat is about to start here but has no folder yet.</summary>
    public bool NeedsFolderToStart => StartsWorkspaceChat && NewChatFolderId == null;

    /// <summary>
    /// The attached folder, while folders attach and this computer still has it; else <c>null</c>.
    /// </summary>
    public string? AttachedFolder
    {
        get
        {
            // An attached id that this computer no longer lists yields null, so neither Commands
            // nor Context names a folder that is gone.
            if (AttachesFolders && AttachedFolderId is { } id
                && Folders.Any(folder => folder.Id == id))
            {
                return id;
            }
            return null;
        }
    }

    /// <summary>
    /// The commands this chat may be given: this computer's, with the attached folder, where it runs
    /// them; otherwise none.
    /// </summary>
    public ChatCommands Commands => RunsCommands
        ? new ChatCommands(DeviceId!, AttachedFolder)
        : ChatCommands.Off;

    /// <summary>
    /// The folder change the user asks for by choosing <paramref name="chosen"/>: an attachment where
    /// folders attach, nothing where the place cannot change, else a start at the chosen place.
    /// </summary>
    public FolderChange FolderChangeTo(ComposerContext chosen)
    {
        // Here a pick never starts a chat. Choosing any place other than this computer detaches
        // the folder, and any folder id picked alongside that place is ignored.
        if (AttachesFolders)
        {
            return new FolderChange.Attach(
                chosen.Place == ExecutionPlace.ThisComputer ? chosen.FolderId : null);
        }
        // Context sets CanChangePlace to false for begun chats and section chats. Those reach this
        // check only when they do not attach folders.
        if (!Context.CanChangePlace)
        {
            return new FolderChange.None();
        }
        // Fallback order: the picked folder, then the new chat's folder, then the first listed
        // folder. The result is null when all three are missing.
        return new FolderChange.Start(chosen.Place, chosen.FolderId ?? NewChatFolderId ?? chosen.Folders.FirstOrDefault()?.Id);
    }

    /// <summary>The mode recorded for <paramref name="workspaceId"/>, or <c>null</c> when none is.</summary>
    private PermissionMode? ModeOf(string? workspaceId) =>
        workspaceId is not null && Modes.TryGetValue(workspaceId, out var mode) ? mode : null;

    /// <summary>What the screen shows of this chat: its folders, place and mode, and how a new chat would start.</summary>
    public ComposerContext Context
    {
        get
        {
            // The default folder is only shown where this computer runs the chat's commands.
            var path = RunsCommands ? DefaultFolderPath : null;
            // The ordinary chat's mode is recorded under the "" key. When none is recorded, Ask
            // adjusted for the default folder is used.
            var defaultMode = ModeOf("") ?? PermissionModes.InDefaultFolder(PermissionMode.Ask);
            // Checked before IsStarted and IsSectionChat, so a begun chat or section chat that
            // attaches folders takes this branch.
            if (AttachesFolders)
            {
                // An attached folder's own mode, else the default folder's.
                var attached = AttachedFolder;
                // With no attached folder the place is Conversation and only the default folder's
                // modes are offered.
                return new ComposerContext
                {
                    Folders = Folders,
                    FolderId = attached,
                    Place = attached != null ? ExecutionPlace.ThisComputer : ExecutionPlace.Conversation,
                    Mode = ModeOf(attached) ?? defaultMode,
                    AvailablePlaces = [ExecutionPlace.Conversation, ExecutionPlace.ThisComputer],
                    AvailableModes = attached == null ? PermissionModes.DefaultFolderModes : PermissionModes.All,
                    DefaultFolderPath = path,
                };
            }
            if (IsStarted)
            {
                // A begun chat's workspace id is also looked up as a folder id; if this computer
                // lists it, the chat is shown on this computer.
                var folderId = WorkspaceId;
                var inFolder = folderId != null && Folders.Any(folder => folder.Id == folderId);
                return new ComposerContext
                {
                    Folders = Folders,
                    FolderId = inFolder ? WorkspaceId : null,
                    Place = inFolder ? ExecutionPlace.ThisComputer : WorkspaceId != null ? ExecutionPlace.Workspace : ExecutionPlace.Conversation,
                    Mode = ModeOf(WorkspaceId) ?? PermissionMode.Ask,
                    CanChangePlace = false,
                };
            }
            // Reached only by section chats that have not begun. Their mode is always Ask,
            // whatever mode is recorded.
            if (IsSectionChat)
            {
                // A section chat's place cannot be changed.
                return new ComposerContext
                {
                    Folders = Folders,
                    FolderId = null,
                    Place = WorkspaceId != null ? ExecutionPlace.Workspace : ExecutionPlace.Conversation,
                    Mode = PermissionMode.Ask,
                    CanChangePlace = false,
                };
            }
            // When a new chat cannot start in a folder here, the place is forced to Conversation
            // whatever NewChatPlace says.
            var place = CanStartInFolder ? NewChatPlace : ExecutionPlace.Conversation;
            // True when a default folder exists and the chat does not start in a folder here. The
            // mode then comes from the "" entry and only the default folder's modes are offered.
            var defaultFolder = DefaultFolderPath != null && place != ExecutionPlace.ThisComputer;
            return new ComposerContext
            {
                Folders = Folders,
                FolderId = NewChatFolderId,
                Place = place,
                Mode = defaultFolder
                    ? defaultMode
                    : ModeOf(NewChatFolderId) ?? PermissionMode.Ask,
                AvailablePlaces = !CanStartInFolder ? [ExecutionPlace.Conversation] : [ExecutionPlace.Conversation, ExecutionPlace.ThisComputer],
                AvailableModes = defaultFolder ? PermissionModes.DefaultFolderModes : PermissionModes.All,
                IsLocalWorkAvailable = CanStartInFolder,
                LocalWorkHint = CanStartInFolder ? null : LocalWorkHint,
                DefaultFolderPath = path,
            };
        }
    }
}
