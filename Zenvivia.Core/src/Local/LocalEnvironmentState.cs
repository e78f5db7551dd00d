using Zenvivia.Core.Chat;
using Zenvivia.Core.Local;

namespace Zenvivia.Core.Local;

/// <summary>
/// Everything the device knows about itself right now, as ONE value.
/// <para>
/// There must be one source of truth shared by the desktop application, the
/// local service and the MCP module. A single snapshot travels that one path:
/// the MCP module fetches it, the desktop paints it, the status bar summarises
/// it. Nothing else is allowed to keep a parallel account of what is running
/// or what may be done here.
/// </para>
/// </summary>
public sealed record LocalEnvironmentState
{
    /// <summary>
    /// Defaults to Stopped, so a snapshot built before any link exists reports a stopped link
    /// rather than null.
    /// </summary>
    public LinkState Link { get; init; } = new LinkState.Stopped();

    /// <summary>Null until this computer has signed in.</summary>
    public DeviceRecord? Device { get; init; }

    /// <summary>
    /// Lists here and below default to empty rather than null, so a freshly built snapshot can be
    /// enumerated without null checks.
    /// </summary>
    public IReadOnlyList<WorkspaceFolder> Folders { get; init; } = ValueList<WorkspaceFolder>.Empty;

    /// <summary>
    /// Where relative paths resolve, and the single writable folder of a
    /// <see cref="WorkspaceKind.Chat"/> workspace: the chosen folder, else the
    /// personal area (<see cref="ChatPersonalArea"/>). Null while there is no
    /// chat workspace yet — an interactive chat cannot create one itself.
    /// </summary>
    public WorkspaceFolder? DefaultFolder { get; init; }

    /// <summary>
    /// Whether an interactive chat may currently carry commands
    /// (local commands are asked for in an interactive chat, and a
    /// chat which was never linked to this computer lets WHOEVER is connected
    /// use it — so the interactive path may only run while one is).
    /// </summary>
    public bool AllowsChatCommands { get; init; }

    /// <summary>
    /// What is waiting for a viewer's decision — execution deliberately
    /// removes each entry in the same transaction that records the decision
    /// (9.5), so this is populated and must not be dropped.
    /// </summary>
    public IReadOnlyList<ApprovalRequest> PendingRequests { get; init; } = ValueList<ApprovalRequest>.Empty;

    /// <summary>
    /// Holds actions whether or not they needed approval. An entry leaves this list when its action
    /// completes, not when the turn that asked for it ends.
    /// </summary>
    public IReadOnlyList<RunningAction> RunningActions { get; init; } = ValueList<RunningAction>.Empty;

    public IReadOnlyList<JournalEntry> RecentJournal { get; init; } = ValueList<JournalEntry>.Empty;
}
