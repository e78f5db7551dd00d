using Avalonia.Threading;
using Zenvivia.Core;
using Zenvivia.Core.Local;
using CoreCheckpoint = Zenvivia.Core.Local.CheckpointTurn;
using CoreFileChange = Zenvivia.Core.Local.TurnFileChange;
using CoreFolder = Zenvivia.Core.Local.FolderMode;
using CoreAnswer = Zenvivia.Core.Local.ApprovalAnswer;
using CoreApproval = Zenvivia.Core.Local.ApprovalRequest;
using CoreJournal = Zenvivia.Core.Local.JournalEntry;
using CoreLink = Zenvivia.Core.Local.LinkState;
using CoreNetwork = Zenvivia.Core.Local.NetworkAccess;
using CoreRunning = Zenvivia.Core.Local.RunningAction;
using CoreRule = Zenvivia.Core.Local.PermissionRule;
using CoreState = Zenvivia.Core.Local.LocalEnvironmentState;
using LineKind = Zenvivia.Core.Local.DiffLineKind;
using UiApproval = Zenvivia.UI.Local.ApprovalRequest;
using UiFolder = Zenvivia.UI.Local.WorkspaceFolder;
using UiJournal = Zenvivia.UI.Local.JournalEntry;
using UiLink = Zenvivia.UI.Local.LinkState;
using UiRunning = Zenvivia.UI.Local.RunningAction;
using UiRule = Zenvivia.UI.Local.PermissionRule;
using UiState = Zenvivia.UI.Local.LocalEnvironmentState;

namespace Zenvivia.UI.App;

/// <summary>
/// Runs off the UI isolate, so it publishes through the dispatcher, has a latest
/// snapshot the moment the window opens, and owns the engine once told to dispose. The
/// handler is removed before the engine is disposed, so the closing state the engine raises
/// on its way down is not delivered.
/// </summary>
public sealed class LocalEnvironmentAdapter : Local.ILocalEnvironment, IAsyncDisposable
{
    /// <summary>
    /// Raises StateChanged; it is disposed only through DisposeAsync, after the handler has been
    /// removed.
    /// </summary>
    private readonly LocalEnvironment engine;
    private readonly Action<Action> post;
    /// <summary>
    /// Guards translated and translatedFrom together, so a reader never sees a cache paired with
    /// the wrong source state.
    /// </summary>
    private readonly Lock gate = new();
    // No network policy to close, so changing the slider cannot change what runs.
    private readonly bool closesNetwork;

    /// <summary>
    /// Translation is paid once per state that actually exists: changes are rare and observers
    /// read far more. The comparison is to the state the cache was built from, and any other
    /// read refreshes it, so translation can never run twice on one state and every result is
    /// the result of a state the engine really held.
    /// </summary>
    private CoreState? translatedFrom;
    private UiState translated = new();
    /// <summary>
    /// The last state handed to StateChanged. It is touched only inside Deliver, which runs on the
    /// post target.
    /// </summary>
    private UiState? delivered;

    /// <summary>
    /// Set by the engine's notification and cleared on the UI thread. One notification from a
    /// burst is delivered, and the state it carries is the latest one, so the rest waste a trip
    /// through the dispatcher.
    /// </summary>
    private int isDeliveryPending;
    /// <summary>
    /// Volatile because the engine's thread reads it in the handler while DisposeAsync sets it from
    /// another thread.
    /// </summary>
    private volatile bool isDisposed;

    public LocalEnvironmentAdapter(LocalEnvironment engine, Action<Action>? post = null)
    {
        this.engine = engine;
        // Without a post delegate, delivery goes to the Avalonia UI thread. A caller can pass one
        // that runs the action at once.
        this.post = post ?? (action => Dispatcher.UIThread.Post(action));
        // Read once here, so a sandbox setting that changes later is not reflected in translated
        // folders.
        closesNetwork = engine.Sandbox.NetworkIsolation;
        // Subscribes last, so a notification raised at once already finds post and closesNetwork
        // assigned.
        engine.StateChanged += OnEngineStateChanged;
    }

    public event Action<UiState>? StateChanged;

    /// <summary>
    /// Read back defensively however it is read: one that guessed while translating it would
    /// carry a fresh timestamp no poll ever sees, and every poll would then announce a change
    /// that is not one, rather than one that happened.
    /// </summary>
    public UiState CurrentState
    {
        get
        {
            // Read outside the lock. The reference alone decides whether to translate, so a state
            // changed in place rather than replaced would keep its old translation.
            var from = engine.State;
            using (gate.EnterScope())
            {
                if (!ReferenceEquals(from, translatedFrom))
                {
                    translated = State(from);
                    translatedFrom = from;
                }
                return translated;
            }
        }
    }

    /// <summary>
    /// The argument is ignored: Deliver reads CurrentState, so the newest state is sent even when
    /// this notification is stale.
    /// </summary>
    private void OnEngineStateChanged(CoreState changed)
    {
        // Only the caller that flips the flag from 0 to 1 posts. The others in the burst return
        // here.
        if (isDisposed || Interlocked.Exchange(ref isDeliveryPending, 1) == 1)
            return;
        post(Deliver);
    }

    private void Deliver()
    {
        // Cleared before the state is read. A change arriving after the read then posts a fresh
        // delivery instead of finding the flag still set and being dropped.
        Volatile.Write(ref isDeliveryPending, 0);
        if (isDisposed)
            return;
        // Delivered by value: a cached instance would redraw whenever something reads it
        // before the event is delivered, delivering a change that is not one.
        var state = CurrentState;
        // Two deliveries can see the same translated instance, for example when the state changed
        // between a post and an earlier read. The repeat is skipped.
        if (ReferenceEquals(state, delivered))
            return;
        delivered = state;
        StateChanged?.Invoke(state);
    }

    public async ValueTask DisposeAsync()
    {
        // A second call returns without disposing the engine again.
        if (isDisposed)
            return;
        isDisposed = true;
        engine.StateChanged -= OnEngineStateChanged;
        await engine.DisposeAsync().ConfigureAwait(false);
    }

    public Task StartAsync() => Call(engine.StartAsync);
    public Task StopAsync() => Call(engine.StopAsync);

    public Task<UiFolder> AddFolderAsync(string path) =>
        Call(() => engine.AddFolderAsync(path), Folder);

    public Task<string> ValidateFolderAsync(string path) =>
        Call(() => engine.ValidateFolderAsync(path), real => real);

    public Task<UiFolder> BindFolderAsync(string path, string workspaceId) =>
        Call(() => engine.BindFolderAsync(path, workspaceId), Folder);

    public Task RemoveFolderAsync(string workspaceId, bool deletingWorkspace) =>
        Call(() => engine.RemoveFolderAsync(workspaceId, deletingWorkspace));

    public Task SetModeAsync(Local.FolderMode mode, string? workspaceId) =>
        Call(() => engine.SetModeAsync(Mode(mode), workspaceId));

    public Task SetNetworkAsync(Local.NetworkAccess? network, string? workspaceId) =>
        Call(() => engine.SetNetworkAsync(network switch
        {
            Local.NetworkAccess.Open => CoreNetwork.Open,
            Local.NetworkAccess.Closed => CoreNetwork.Closed,
            _ => null,
        }, workspaceId));

    public Task SetChatCommandsAsync(bool isOn) => Call(() => engine.SetChatCommandsAsync(isOn));

    public Task<IReadOnlyList<UiRule>> RulesAsync(string workspaceId) =>
        Call(() => engine.RulesAsync(workspaceId), rules => List(rules, Rule));

    public Task RemoveRuleAsync(string id, string? workspaceId) =>
        Call(() => engine.RemoveRuleAsync(id, workspaceId));

    public Task AnswerAsync(string requestId, Local.ApprovalAnswer answer) =>
        Call(() => engine.AnswerAsync(requestId, answer switch
        {
            Local.ApprovalAnswer.AllowOnce => CoreAnswer.AllowOnce,
            Local.ApprovalAnswer.AllowAlwaysInFolder => CoreAnswer.AllowAlwaysInFolder,
            _ => CoreAnswer.Deny,
        }));

    public Task<IReadOnlyList<Local.CheckpointTurn>> TurnsAsync(string? workspaceId = null) =>
        Call(() => engine.TurnsAsync(workspaceId),
            turns => List(turns, turn => new Local.CheckpointTurn(turn.Id, turn.TurnId, turn.WorkspaceId)));

    public Task<IReadOnlyList<Local.TurnFileChange>> ChangesAsync(string turn) =>
        Call(() => engine.ChangesAsync(turn), changes => List(changes, Change));

    public Task<Local.RollbackReport> RollbackAsync(string turn) =>
        Call(() => engine.RollbackAsync(turn), report => new Local.RollbackReport
        {
            Restored = [.. report.Restored],
            Removed = [.. report.Removed],
            Failed = new Dictionary<string, string>(report.Failed),
        });

    public Task StopAllAsync() => Call(engine.StopAllAsync);

    public Task SetScreenLockedAsync(bool locked) =>
        Call(() => engine.SetScreenLockedAsync(locked));

    public Task SetScreenCapabilityAsync(bool isOn) =>
        Call(() => engine.SetScreenCapabilityAsync(isOn));

    #region Failures

    /// <summary>
    /// Only errors accepted by IsForThePerson are wrapped. Every other exception propagates
    /// unchanged.
    /// </summary>
    private static async Task Call(Func<Task> request)
    {
        try
        {
            await request().ConfigureAwait(false);
        }
        catch (Exception error) when (IsForThePerson(error))
        {
            throw new Local.LocalEnvironmentException(error.Message);
        }
    }

    private static async Task<Result> Call<Answer, Result>(
        Func<Task<Answer>> request, Func<Answer, Result> translate)
    {
        // The translation runs outside the try, so a failure while translating is not reported as
        // an engine error.
        Answer answer;
        try
        {
            answer = await request().ConfigureAwait(false);
        }
        catch (Exception error) when (IsForThePerson(error))
        {
            throw new Local.LocalEnvironmentException(error.Message);
        }
        return translate(answer);
    }

    /// <summary>
    /// <see cref="ApiException"/> reaches here once the folder picker is chosen from inside a
    /// chat: the workspace is fetched there, so a workspace that cannot be reached surfaces
    /// the same way as one the local engine already knows. Anything else is a defect in this
    /// code and is left to be one.
    /// </summary>
    internal static bool IsForThePerson(Exception error) =>
        error is LocalEnvironmentException or WorkspaceFolderException or CheckpointException
            or LocalStorageException or ActionException or ApiException;

    #endregion

    #region Translation

    /// <summary>
    /// An instance method because Folder depends on closesNetwork.
    /// </summary>
    private UiState State(CoreState state) => new()
    {
        Link = Link(state.Link),
        Device = state.Device is { } device ? new Local.DeviceRecord(device.Id, device.Name, device.RunnerId) : null,
        Folders = List(state.Folders, Folder),
        DefaultFolder = state.DefaultFolder is { } folder ? Folder(folder) : null,
        AllowsChatCommands = state.AllowsChatCommands,
        PendingRequests = List(state.PendingRequests, Request),
        RunningActions = List(state.RunningActions, Running),
        RecentJournal = List(state.RecentJournal, Entry),
    };

    private static IReadOnlyList<UiResult> List<Source, UiResult>(
        IReadOnlyList<Source> source, Func<Source, UiResult> translate)
    {
        // Sized to the source, so an empty list yields an empty array and never null.
        var result = new UiResult[source.Count];
        for (var index = 0; index < result.Length; index++)
            result[index] = translate(source[index]);
        return result;
    }

    /// <summary>
    /// Any link state not listed shows as Stopped, and any offline reason not listed shows as
    /// Unreachable.
    /// </summary>
    internal static UiLink Link(CoreLink link) => link switch
    {
        CoreLink.SignedOut => UiLink.SignedOut,
        CoreLink.Connecting => UiLink.Connecting,
        CoreLink.Online => UiLink.Online,
        CoreLink.Offline offline => UiLink.Offline(offline.RetryAt, offline.Reason switch
        {
            OfflineReason.Replaced => Local.OfflineReason.Replaced,
            OfflineReason.ServerError => Local.OfflineReason.ServerError,
            _ => Local.OfflineReason.Unreachable,
        }),
        CoreLink.Disabled => UiLink.Disabled,
        CoreLink.UpdateRequired => UiLink.UpdateRequired,
        _ => UiLink.Stopped,
    };

    /// <summary>
    /// Without network isolation, every folder shows Open whatever the engine stored.
    /// </summary>
    private UiFolder Folder(Zenvivia.Core.Local.WorkspaceFolder folder) => new(
        folder.WorkspaceId, folder.Name, folder.Path)
    {
        Mode = Mode(folder.Mode),
        // Under local-only routing the platform's policy is not applied to the action at all,
        // so a slider that still offered the choice would promise a boundary nothing enforces.
        Network = closesNetwork ? Network(folder.Network) : Local.NetworkAccess.Open,
        AddedAt = folder.AddedAt,
    };

    /// <summary>
    /// Any mode not listed becomes Ask. The reverse mapping below falls back the same way.
    /// </summary>
    internal static Local.FolderMode Mode(CoreFolder mode) => mode switch
    {
        CoreFolder.Plan => Local.FolderMode.Plan,
        CoreFolder.AutoEdit => Local.FolderMode.AutoEdit,
        CoreFolder.Sandbox => Local.FolderMode.Sandbox,
        CoreFolder.Full => Local.FolderMode.Full,
        _ => Local.FolderMode.Ask,
    };

    internal static CoreFolder Mode(Local.FolderMode mode) => mode switch
    {
        Local.FolderMode.Plan => CoreFolder.Plan,
        Local.FolderMode.AutoEdit => CoreFolder.AutoEdit,
        Local.FolderMode.Sandbox => CoreFolder.Sandbox,
        Local.FolderMode.Full => CoreFolder.Full,
        _ => CoreFolder.Ask,
    };

    private static Local.NetworkAccess? Network(CoreNetwork? network) => network switch
    {
        CoreNetwork.Open => Local.NetworkAccess.Open,
        CoreNetwork.Closed => Local.NetworkAccess.Closed,
        _ => null,
    };

    internal static UiApproval Request(CoreApproval request)
    {
        // A kind that is neither Write nor Read is shown as a command request.
        Local.ApprovalKind kind = request.Kind switch
        {
            Zenvivia.Core.Local.ApprovalKind.Write write => new Local.ApprovalKind.Write(write.Before, write.After),
            Zenvivia.Core.Local.ApprovalKind.Read read => new Local.ApprovalKind.Read(read.LooksSecret),
            _ => new Local.ApprovalKind.Command(),
        };
        return new UiApproval(request.Id, request.WorkspaceId, kind, request.Intent, request.Command, request.Folder)
        {
            ChatId = request.ChatId,
            TurnId = request.TurnId,
            Network = Network(request.Network),
            CanAllowAlways = request.CanAllowAlways,
        };
    }

    internal static UiRunning Running(CoreRunning action) => new(
        action.Id, action.Action, action.Summary, action.WorkspaceId, action.Phase switch
        {
            Zenvivia.Core.Local.RunningPhase.WaitingForApproval => Local.RunningPhase.WaitingForApproval,
            Zenvivia.Core.Local.RunningPhase.Running => Local.RunningPhase.Running,
            Zenvivia.Core.Local.RunningPhase.Paused => Local.RunningPhase.Paused,
            _ => Local.RunningPhase.Checking,
        })
    {
        ChatId = action.ChatId,
        TurnId = action.TurnId,
    };

    internal static UiJournal Entry(CoreJournal entry) => new(
        entry.Id, entry.Action, entry.Summary, entry.WorkspaceId, entry.Outcome switch
        {
            JournalOutcome.Ok => Local.JournalOutcome.Ok,
            JournalOutcome.Denied => Local.JournalOutcome.Denied,
            _ => Local.JournalOutcome.Failed,
        }, entry.At)
    {
        ChatId = entry.ChatId,
        TurnId = entry.TurnId,
        Folder = entry.Folder,
        ApprovedBy = entry.ApprovedBy switch
        {
            ApprovalSource.User => Local.ApprovalSource.User,
            ApprovalSource.Rule => Local.ApprovalSource.Rule,
            ApprovalSource.Mode => Local.ApprovalSource.Mode,
            _ => null,
        },
        ErrorCode = entry.ErrorCode,
        Detail = entry.Detail,
    };

    internal static UiRule Rule(CoreRule rule)
    {
        // An effect not listed is shown as Deny.
        var effect = rule.Effect switch
        {
            Zenvivia.Core.Local.RuleEffect.Ask => Local.RuleEffect.Ask,
            Zenvivia.Core.Local.RuleEffect.Allow => Local.RuleEffect.Allow,
            _ => Local.RuleEffect.Deny,
        };
        // A subject not listed becomes a command rule with an empty prefix.
        Local.RuleSubject subject = rule.Subject switch
        {
            Zenvivia.Core.Local.RuleSubject.Read read => new Local.RuleSubject.Read(read.Path),
            Zenvivia.Core.Local.RuleSubject.Write write => new Local.RuleSubject.Write(write.Path),
            Zenvivia.Core.Local.RuleSubject.Command command => new Local.RuleSubject.Command(command.Prefix),
            _ => new Local.RuleSubject.Command([]),
        };
        return new UiRule(rule.Id, effect, subject);
    }

    internal static Local.TurnFileChange Change(CoreFileChange change) => new(change.Path, List(change.Lines, line =>
        new Local.TextDiff.Line(line.Kind switch
        {
            LineKind.Added => Local.TextDiff.LineKind.Added,
            LineKind.Removed => Local.TextDiff.LineKind.Removed,
            _ => Local.TextDiff.LineKind.Context,
        }, line.Text)));

    #endregion
}
