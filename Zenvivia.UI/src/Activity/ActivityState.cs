/*
 * Models the activity panel's data: tool steps, a pending permission request, a system permission
 * notice and per-file diffs, plus the callbacks that act on them. ActivityState holds the raw data
 * and builds display rows and prompt objects anew on each property read, wiring in the callbacks
 * from its ActivityActions. The records override equality to compare lists by content, so states
 * built from equal data compare equal when they share one ActivityActions instance.
 */
using Zenvivia.Core.ToolActions;
using Zenvivia.UI.Chat;

namespace Zenvivia.UI.Activity;

public sealed record SystemPermissionNotice(
    string Id,
    string Title,
    string Reason,
    string Location,
    string ActionTitle);

public sealed class SystemPermissionPrompt
{
    private readonly Action<string> request;
    private readonly Action dismiss;

    public SystemPermissionPrompt(
        SystemPermissionNotice notice,
        Action<string> request,
        Action dismiss)
    {
        Notice = notice;
        this.request = request;
        this.dismiss = dismiss;
    }

    public SystemPermissionNotice Notice { get; }
    /// <summary>
    /// Passes only the notice's Id to the request callback, not the whole notice.
    /// </summary>
    public void Request() => request(Notice.Id);
    public void Dismiss() => dismiss();
}

public sealed record DiffLine(DiffLineKind Kind, string Text)
{
    public string Sign => Kind switch
    {
        DiffLineKind.Added => "+",
        DiffLineKind.Removed => "−",
        _ => " "
    };

    /// <summary>
    /// An empty Text yields a single space instead of an empty string.
    /// </summary>
    public string DisplayText => Text.Length == 0 ? " " : Text;
    public bool IsAdded => Kind == DiffLineKind.Added;
    public bool IsRemoved => Kind == DiffLineKind.Removed;
}

public sealed record FileChange(string Path, IReadOnlyList<DiffLine> Lines)
{
    public int AddedCount => Lines.Count(line => line.Kind == DiffLineKind.Added);
    public int RemovedCount => Lines.Count(line => line.Kind == DiffLineKind.Removed);
    public string AddedText => $"+{AddedCount}";
    public string RemovedText => $"−{RemovedCount}";
    public bool HasLines => Lines.Count > 0;
    public string AccessibleName => $"{Path}: добавлено строк {AddedCount}, удалено {RemovedCount}";

    /// <summary>
    /// Compares Lines element by element rather than by list reference, so separately built lists
    /// with equal lines still match.
    /// </summary>
    public bool Equals(FileChange? other) =>
        other is not null
        && Path == other.Path
        && Lines.SequenceEqual(other.Lines);

    /// <summary>
    /// Hashes only Path and line count, which equal changes always share, so the hash stays
    /// consistent with Equals.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Path, Lines.Count);
}

public sealed record StepRow(ActionSummary Step, bool IsLast)
{
    public bool HasConnector => !IsLast;
    public bool IsFailed => Step.State == ActionState.Failed;
    public bool IsDenied => Step.State == ActionState.Denied;

    /// <summary>
    /// The default arm covers Denied and any other state.
    /// </summary>
    public string StateName => Step.State switch
    {
        ActionState.Running => "Выполняется",
        ActionState.Done => "Выполнено",
        ActionState.Failed => "Ошибка",
        ActionState.WaitingForApproval => "Ждёт разрешения",
        _ => "Отклонено"
    };
}

public sealed class ActivityActions
{
    public Action<PermissionRequest, PermissionDecision> Decide { get; init; } = (_, _) => { };
    public Action Rollback { get; init; } = () => { };
    public Action<string> RequestPermission { get; init; } = _ => { };
    public Action DismissPermissionNotice { get; init; } = () => { };

    /// <summary>
    /// Shared instance whose callbacks do nothing; states that both use it pass the reference check
    /// on Actions in ActivityState.Equals.
    /// </summary>
    public static ActivityActions None { get; } = new();
}

public sealed record ActivityState
{
    public IReadOnlyList<ActionSummary> Steps { get; init; } = Array.Empty<ActionSummary>();
    public PermissionRequest? Request { get; init; }
    public SystemPermissionNotice? SystemPermission { get; init; }
    public IReadOnlyList<FileChange> Changes { get; init; } = Array.Empty<FileChange>();
    public bool CanRollback { get; init; }
    public ActivityActions Actions { get; init; } = ActivityActions.None;

    public bool HasRequest => Request is not null;
    public bool HasSystemPermission => SystemPermission is not null;
    public bool HasSteps => Steps.Count > 0;
    public bool HasChanges => Changes.Count > 0;
    /// <summary>
    /// CanRollback is not considered, so a state with only rollback enabled still counts as empty.
    /// </summary>
    public bool IsEmpty => !HasRequest && !HasSystemPermission && !HasSteps && !HasChanges;
    public bool HasContent => !IsEmpty;

    /// <summary>
    /// Builds a new list on each read, and only the final step gets IsLast: three steps give false,
    /// false, true.
    /// </summary>
    public IReadOnlyList<StepRow> StepRows =>
        Steps.Select((step, index) => new StepRow(step, index == Steps.Count - 1)).ToList();

    /// <summary>
    /// Binds the current Request into the callback, so the prompt only supplies a decision.
    /// </summary>
    public PermissionPrompt? RequestPrompt => Request is null
        ? null
        : new(Request, decision => Actions.Decide(Request, decision));

    public SystemPermissionPrompt? SystemPermissionPrompt => SystemPermission is null
        ? null
        : new(
            SystemPermission,
            Actions.RequestPermission,
            Actions.DismissPermissionNotice);

    /// <summary>
    /// Actions is compared by reference, so two states holding separately created ActivityActions
    /// are unequal even when their callbacks match.
    /// </summary>
    public bool Equals(ActivityState? other) =>
        other is not null
        && Steps.SequenceEqual(other.Steps)
        && Equals(Request, other.Request)
        && Equals(SystemPermission, other.SystemPermission)
        && Changes.SequenceEqual(other.Changes)
        && CanRollback == other.CanRollback
        && ReferenceEquals(Actions, other.Actions);

    public override int GetHashCode() => HashCode.Combine(
        Steps.Count,
        Request,
        SystemPermission,
        Changes.Count,
        CanRollback);
}
