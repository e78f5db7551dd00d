/*
 * The constructor wires one storage directory into the folder list, the default folder, the rules,
 * the checkpoints, the journal and the device link, then recovers the sandbox. StartAsync loads
 * the device record, starts background loops that republish link states and dispatch link events,
 * and starts the link; StopAsync tears these down and withdraws pending approvals, processes and
 * screen calls. Each incoming call passes through HandleAsync: it is acknowledged, its server
 * release is verified, it is routed to the screen performer, the capacity report or a folder
 * action, and then a result and a journal entry are delivered. Shared mutable fields sit behind
 * one lock, and most changes end in Publish, which raises StateChanged only when the snapshot
 * differs from the last one.
 */
using System.Text.Json.Nodes;
using Zenvivia.Core.Chat;

namespace Zenvivia.Core.Local;

/// <summary>
/// The local engine: this computer as a device. It keeps the link to the server, checks the
/// server's signed release of every call, asks the permission rules and, where they say so, the
/// person, runs the file and command tools (or hands <c>screen_*</c> calls to the screen
/// performer) and answers on the link, keeping one <see cref="LocalEnvironmentState"/> of it all.
/// </summary>
public sealed class LocalEnvironment : IAsyncDisposable
{
    /// <summary>
    /// Settings fixed for the engine's life. The constructor reads them once to build storage
    /// paths, the sandbox, the executor and the link.
    /// </summary>
    public sealed record Configuration
    {
        public required ServerAddress Server { get; init; }

        public required string AppVersion { get; init; }

        /// <summary>The licence text in force, read when it is needed.</summary>
        public Func<string?> CharterText { get; init; } = () => null;

        /// <summary>Device record, outbox, folders, rules, journal and checkpoints live here.</summary>
        public required string StorageDirectory { get; init; }

        public required SandboxDefaults Sandbox { get; init; }

        public required string HomeDirectory { get; init; }

        public required DeviceDescription Device { get; init; }

        /// <summary>
        /// Every path comes from two roots, the user profile and the local application data folder.
        /// Storage ends up under Zenvivia/Local there, and the sandbox defaults are built from the
        /// same two roots.
        /// </summary>
        public static Configuration Standard(ServerAddress server, string appVersion)
        {
            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            var application = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zenvivia");
            return new Configuration
            {
                Server = server,
                AppVersion = appVersion,
                StorageDirectory = Path.Combine(application, "Local"),
                Sandbox = SandboxDefaults.Standard(home, application),
                HomeDirectory = home,
                Device = DeviceDescription.Current(appVersion),
            };
        }
    }

    /// <summary>How long a person has to answer when the call names no deadline.</summary>
    private static readonly TimeSpan ApprovalWindow = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Record keeps only the newest entries. With 201 entries it removes the first one, which is
    /// the oldest.
    /// </summary>
    private const int JournalLimit = 200;

    private readonly Configuration configuration;
    private readonly IWorkspaceProvisioning provisioning;
    private readonly IScreenActionPerformer? screen;
    private readonly DeviceLink link;
    private readonly WorkspaceFolders folders;
    private readonly DefaultFolderStore defaultFolder;
    private readonly PermissionEngine permissions;
    /// <summary>
    /// Holds the person's pending approval requests. PermitAsync waits on it, and folder removal,
    /// call cancels and StopAsync withdraw from it.
    /// </summary>
    private readonly ApprovalBroker approvals = new();
    private readonly Checkpoints checkpoints;
    /// <summary>
    /// Tracks started processes by call id, so a cancel, a stop action or StopAsync can reach them.
    /// </summary>
    private readonly ProcessRegistry processes = new();
    private readonly ActionExecutor executor;
    private readonly string journalPath;
    /// <summary>
    /// Guards running, screenCalls, journal, state, screenLocked and watching. It is held only for
    /// short sections that contain no await.
    /// </summary>
    private readonly Lock gate = new();
    /// <summary>
    /// Calls between acceptance and their result. They are shown in the state, and any entry makes
    /// the reported activity Busy.
    /// </summary>
    private readonly List<RunningAction> running = [];
    /// <summary>
    /// The cancellation source of each screen call in progress, so a server cancel or a stop can
    /// reach the performer.
    /// </summary>
    private readonly Dictionary<string, CancellationTokenSource> screenCalls = [];
    /// <summary>
    /// Kept oldest first; Publish reverses it for display.
    /// </summary>
    private readonly List<JournalEntry> journal;
    /// <summary>
    /// Null until a device record with a server key is known. Every Connected event replaces it.
    /// </summary>
    private AccessDecisionVerifier? verifier;
    private DeviceRecord? device;
    /// <summary>
    /// Non-null between StartAsync and StopAsync. A second StartAsync while it is set returns at
    /// once.
    /// </summary>
    private CancellationTokenSource? watching;
    private bool screenLocked;
    /// <summary>
    /// The last published snapshot. Publish compares against it to skip identical updates.
    /// </summary>
    private LocalEnvironmentState state = new();

    public LocalEnvironment(
        Configuration configuration,
        IAccessTokenProvider tokens,
        DeviceKey deviceKey,
        IWorkspaceProvisioning provisioning,
        IScreenActionPerformer? screen,
        IDeviceTransport? transport,
        IHttpTransport http)
    {
        this.configuration = configuration;
        this.provisioning = provisioning;
        this.screen = screen;
        var storage = configuration.StorageDirectory;
        // The sandbox is chosen for the running platform. Its facts are exposed as Sandbox and
        // given to the rules engine.
        var sandbox = Sandboxes.ForCurrentPlatform(storage);
        Sandbox = sandbox.Facts;
        // The sandbox's closed paths are also the places a work folder may not be or hold.
        folders = new WorkspaceFolders(Path.Combine(storage, "folders.json"), configuration.HomeDirectory,
            configuration.Sandbox.DeniedPaths);
        defaultFolder = new DefaultFolderStore(Path.Combine(storage, "default-folder.json"),
            configuration.HomeDirectory, configuration.Sandbox.DeniedPaths);
        permissions = new PermissionEngine(Path.Combine(storage, "rules.json"), sandbox: Sandbox);
        checkpoints = new Checkpoints(Path.Combine(storage, "checkpoints"));
        // BaseEnvironment copies the process environment once, at construction. Variables with a
        // null value become empty strings.
        executor = new ActionExecutor(new ActionExecutor.Configuration
        {
            AppVersion = configuration.AppVersion,
            HomePath = configuration.HomeDirectory,
            BaseEnvironment = Environment.GetEnvironmentVariables().Cast<System.Collections.DictionaryEntry>()
                .ToDictionary(entry => (string)entry.Key, entry => (string?)entry.Value ?? ""),
            Sandbox = configuration.Sandbox,
            GitPath = GitLocator.SystemGit(),
        }, processes, checkpoints, sandbox);
        // Without a transport, the link opens its channel with the WebSocket transport.
        link = new DeviceLink(
            new DeviceLink.Configuration { Server = configuration.Server, Device = configuration.Device },
            tokens, deviceKey, transport ?? new WebSocketDeviceTransport(), http, storage);
        journalPath = Path.Combine(storage, "journal.json");
        // Stored data that is not an array gives an empty journal. Entries that
        // JournalEntry.FromJson cannot read are dropped rather than failing the load.
        journal = LocalStorage.Read(journalPath, node => node is JsonArray entries
            ? entries.Select(JournalEntry.FromJson).OfType<JournalEntry>().ToList()
            : null) ?? [];
        // Recovery runs once here, before the link starts, so no command is confined before it.
        sandbox.Recover();
        Publish();
    }

    public LocalEnvironmentState State
    {
        // Returns the snapshot under the lock, so a reader never sees a half-assigned state.
        get { using (gate.EnterScope()) return state; }
    }

    public event Action<LocalEnvironmentState>? StateChanged;

    /// <summary>What this computer's command sandbox can do.</summary>
    public SandboxFacts Sandbox { get; }

    public async Task StartAsync()
    {
        CancellationTokenSource cancellation;
        using (gate.EnterScope())
        {
            if (watching is not null) return;
            // The source is claimed under the lock before any await, so two concurrent starts
            // cannot both get past this point.
            watching = cancellation = new CancellationTokenSource();
        }
        // The record may be null on a device that is not registered yet. Then the verifier stays
        // null until a Connected event brings one, and calls fail as Missing.
        device = await link.RecordAsync().ConfigureAwait(false);
        if (device is not null) verifier = new AccessDecisionVerifier(device.ServerKey, device.Id);
        // Both loops run until the token from watching is cancelled. Checkpoint cleanup runs once
        // in the background.
        _ = Task.Run(() => WatchStatesAsync(cancellation.Token));
        _ = Task.Run(() => ReadEventsAsync(cancellation.Token));
        _ = Task.Run(() => checkpoints.CleanUp());
        await link.StartAsync().ConfigureAwait(false);
        Publish();
    }

    public async Task StopAsync()
    {
        CancellationTokenSource? cancellation;
        using (gate.EnterScope())
        {
            // Clearing watching under the lock lets a later StartAsync begin again.
            cancellation = watching;
            watching = null;
        }
        // The link is stopped first, then the loops are cancelled, and then pending approvals,
        // processes and screen calls are ended.
        await link.StopAsync().ConfigureAwait(false);
        cancellation?.Cancel();
        approvals.WithdrawAll();
        processes.StopAll();
        CancelScreen(null);
        Publish();
    }

    public async ValueTask DisposeAsync()
    {
        // Stopping comes first because StopAsync still uses the link, which is disposed only
        // afterwards.
        await StopAsync().ConfigureAwait(false);
        await link.DisposeAsync().ConfigureAwait(false);
    }

    #region Folders, modes and rules

    /// <summary>Grants a folder: a server workspace is made for it on this computer's runner.</summary>
    public async Task<WorkspaceFolder> AddFolderAsync(string path)
    {
        // A folder cannot be added before the device is registered. The workspace is created on
        // the runner id, or on the device id when no runner id is known.
        var record = device ?? throw LocalEnvironmentException.DeviceNotRegistered();
        // Validate returns the resolved path. That path, and its last segment as the name, are
        // what get stored.
        var real = folders.Validate(path);
        var name = Path.GetFileName(real);
        var workspaceId = await provisioning.CreateWorkspaceAsync(name, record.RunnerId ?? record.Id).ConfigureAwait(false);
        return Changed(folders.Add(workspaceId, name, real));
    }

    public Task<string> ValidateFolderAsync(string path) => Task.Run(() => folders.Validate(path));

    /// <summary>Binds a folder to a workspace the server already has.</summary>
    public Task<WorkspaceFolder> BindFolderAsync(string path, string workspaceId) => Task.Run(() =>
        Changed(folders.Add(workspaceId, Path.GetFileName(folders.Validate(path)), path)));

    public async Task RemoveFolderAsync(string workspaceId, bool deletingWorkspace)
    {
        // An unknown id throws before anything changes. Pending approvals and stored rules for the
        // workspace go next, and the state is published.
        if (folders.Remove(workspaceId) is null) throw WorkspaceFolderException.UnknownWorkspace(workspaceId);
        approvals.WithdrawWorkspace(workspaceId);
        permissions.RemoveRules(workspaceId);
        Publish();
        // The server workspace is deleted last, and only on request. If that fails, the folder is
        // still gone locally.
        if (deletingWorkspace) await provisioning.DeleteWorkspaceAsync(workspaceId).ConfigureAwait(false);
    }

    /// <summary>A null or empty workspace id names the default folder.</summary>
    public Task SetModeAsync(FolderMode mode, string? workspaceId) => Task.Run(() =>
    {
        // A null or empty id goes to the default folder's store; any other id goes to the folder
        // list.
        if (string.IsNullOrEmpty(workspaceId)) defaultFolder.SetMode(mode);
        else folders.SetMode(mode, workspaceId);
        Publish();
    });

    public Task SetNetworkAsync(NetworkAccess? network, string? workspaceId) => Task.Run(() =>
    {
        // A closed network needs sandbox network isolation. The check runs before either store is
        // touched, so a refused request changes nothing.
        if (network == NetworkAccess.Closed && !Sandbox.NetworkIsolation)
            throw LocalEnvironmentException.NetworkIsolationUnavailable();
        if (string.IsNullOrEmpty(workspaceId)) defaultFolder.SetNetwork(network);
        else folders.SetNetwork(network, workspaceId);
        Publish();
    });

    public Task SetChatCommandsAsync(bool isOn) => Task.Run(() =>
    {
        // FolderFor refuses default-folder calls while this switch is off.
        defaultFolder.SetEnabled(isOn);
        Publish();
    });

    public Task<IReadOnlyList<PermissionRule>> RulesAsync(string workspaceId) =>
        Task.Run(() => permissions.Rules(workspaceId));

    /// <summary>
    /// A null workspace id means the default folder's rules. No Publish follows, because rules are
    /// not part of the state.
    /// </summary>
    public Task RemoveRuleAsync(string id, string? workspaceId) =>
        Task.Run(() => permissions.RemoveRule(id, workspaceId ?? DefaultFolder.WorkspaceId));

    #endregion

    #region Approvals, checkpoints, stop, screen

    public Task AnswerAsync(string requestId, ApprovalAnswer answer)
    {
        // The broker completes the waiting PermitAsync. Publish then drops the answered request
        // from the state.
        approvals.Answer(requestId, answer);
        Publish();
        return Task.CompletedTask;
    }

    public Task<IReadOnlyList<CheckpointTurn>> TurnsAsync(string? workspaceId = null) =>
        Task.Run(() => checkpoints.Turns(workspaceId));

    public Task<IReadOnlyList<TurnFileChange>> ChangesAsync(string turn) => Task.Run(() => checkpoints.Changes(turn));

    public Task<RollbackReport> RollbackAsync(string turn) => Task.Run(() => checkpoints.Rollback(turn));

    /// <summary>
    /// Unlike StopAsync, this leaves the link and the pending approvals in place and only ends
    /// processes and screen calls.
    /// </summary>
    public Task StopAllAsync()
    {
        processes.StopAll();
        CancelScreen(null);
        return Task.CompletedTask;
    }

    /// <summary>A locked screen is reported to the server, which then sends no screen work.</summary>
    public async Task SetScreenLockedAsync(bool locked)
    {
        // The flag is set before reporting, so the report already reads Locked. ScreenAsync
        // refuses new screen calls while it is set.
        using (gate.EnterScope()) screenLocked = locked;
        await ReportActivityAsync().ConfigureAwait(false);
    }

    public Task SetScreenCapabilityAsync(bool isOn)
    {
        // The configured capability list is copied, not changed. The screen capability is removed
        // and then added back only when it is on, so it appears at most once.
        var capabilities = configuration.Device.Capabilities.Where(each => each != ScreenActions.Capability).ToList();
        if (isOn) capabilities.Add(ScreenActions.Capability);
        return link.SetCapabilitiesAsync(capabilities);
    }

    /// <summary>
    /// A null call id cancels every screen call. The sources stay in the dictionary; ScreenAsync
    /// removes its own when it ends.
    /// </summary>
    private void CancelScreen(string? callId)
    {
        using (gate.EnterScope())
        {
            foreach (var (id, cancellation) in screenCalls)
                if (callId is null || id == callId) cancellation.Cancel();
        }
    }

    #endregion

    #region The link

    private async Task WatchStatesAsync(CancellationToken cancellation)
    {
        try
        {
            // The state value itself is discarded, because Publish reads link.State directly.
            await foreach (var _ in link.States(cancellation).ConfigureAwait(false)) Publish();
        }
        catch (OperationCanceledException)
        {
        }
    }

    private async Task ReadEventsAsync(CancellationToken cancellation)
    {
        try
        {
            await foreach (var linkEvent in link.Events.ReadAllAsync(cancellation).ConfigureAwait(false))
            {
                switch (linkEvent)
                {
                    case DeviceLink.Event.Connected connected:
                        // After every (re)connection the record and verifier are replaced with the
                        // ones the server just sent, and the current activity is reported again.
                        device = connected.Record;
                        verifier = new AccessDecisionVerifier(connected.Record.ServerKey, connected.Record.Id);
                        Publish();
                        await ReportActivityAsync().ConfigureAwait(false);
                        break;
                    case DeviceLink.Event.Call call:
                        // Each call runs on its own task, so a call waiting for the person does
                        // not block this loop, including the cancel meant for that call.
                        _ = Task.Run(() => HandleAsync(call.Value));
                        break;
                    case DeviceLink.Event.Cancel cancel:
                        // A cancel goes to all three places, because the call may be running a
                        // process, waiting for approval or driving the screen.
                        processes.Stop(cancel.CallId);
                        approvals.WithdrawCall(cancel.CallId);
                        CancelScreen(cancel.CallId);
                        break;
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private Task ReportActivityAsync()
    {
        DeviceActivityState activity;
        using (gate.EnterScope())
            activity = screenLocked ? DeviceActivityState.Locked
                : running.Count > 0 ? DeviceActivityState.Busy
                : DeviceActivityState.Online;
        return link.SendAsync(DeviceMessage.State(activity));
    }

    #endregion

    #region One call

    private async Task HandleAsync(ActionCall call)
    {
        // Acceptance is sent before the release is checked, so a refused call is still
        // acknowledged and then answered with an error result.
        await link.SendAsync(DeviceMessage.Accepted(call.Id)).ConfigureAwait(false);
        var arguments = call.Args is { } text ? Json.Parse(text) : null;
        var started = new RunningAction
        {
            Id = call.Id,
            Action = call.Action,
            Summary = Summary(call.Action, arguments),
            WorkspaceId = call.WorkspaceId,
            ChatId = call.ChatId,
            TurnId = call.TurnId,
            Actor = call.Actor,
            StartedAt = DateTimeOffset.UtcNow,
        };
        // The call counts as running before verification, so Busy is reported even for a call that
        // is refused a moment later.
        using (gate.EnterScope()) running.Add(started);
        Publish();
        await ReportActivityAsync().ConfigureAwait(false);

        // The entry starts as a success, and the catch below overwrites its outcome on failure.
        var entry = new JournalEntry
        {
            CallId = call.Id,
            Action = call.Action,
            Summary = started.Summary,
            WorkspaceId = call.WorkspaceId,
            ChatId = call.ChatId,
            TurnId = call.TurnId,
            Actor = call.Actor,
            Outcome = JournalOutcome.Ok,
        };
        JsonNode reply;
        // The release is checked before anything else. With no verifier the failure is Missing,
        // and every failure becomes DecisionInvalid with the failure's name in the message.
        try
        {
            // Until the device is known there is no server key, so no release can be checked.
            if ((verifier is null ? AccessDecisionFailure.Missing : verifier.Verify(call)) is { } failure)
            {
                throw new ActionException(ActionErrorCode.DecisionInvalid,
                    $"Сервер не подтвердил это действие ({failure.Name()}).");
            }
            JsonNode data;
            // Screen actions are routed first, whatever workspace the call names.
            if (ScreenActions.Contains(call.Action))
            {
                (data, entry) = await ScreenAsync(call, arguments, entry).ConfigureAwait(false);
            }
            else if (call.Action == "capacity" && call.WorkspaceId == DefaultFolder.WorkspaceId)
            {
                // The device's own report needs no folder; without one the network reads as open.
                data = executor.Capacity(null);
            }
            else
            {
                // The folder is recorded before the action runs, so a failed call still journals
                // its folder. ApprovedBy is set only on success.
                var folder = FolderFor(call);
                entry = entry with { Folder = folder.Path };
                (data, var approvedBy) = await RunAsync(call, folder, arguments).ConfigureAwait(false);
                entry = entry with { ApprovedBy = approvedBy };
            }
            reply = DeviceMessage.Result(call.Id, data);
        }
        catch (Exception error) when (error is ActionException or WorkspaceFolderException or LocalStorageException)
        {
            // Only these three exception kinds become an error result. Folder and storage errors
            // are reported as Internal with their own message.
            var failure = error is ActionException action
                ? action.Error
                : new ActionError(ActionErrorCode.Internal, error.Message);
            reply = DeviceMessage.Result(call.Id, failure);
            // Only Denied is journalled as Denied; every other code, SecretBlocked included, is
            // journalled as Failed.
            entry = entry with
            {
                Outcome = failure.Code == ActionErrorCode.Denied ? JournalOutcome.Denied : JournalOutcome.Failed,
                ErrorCode = failure.Code.Wire(),
                Detail = failure.Message,
            };
        }
        finally
        {
            // This runs on success and on failure, so neither the process registry nor the running
            // list keeps a finished call.
            processes.Unregister(call.Id);
            using (gate.EnterScope()) running.RemoveAll(action => action.Id == call.Id);
        }

        var now = DateTimeOffset.UtcNow;
        // The reply keeps the call's deadline if it is still ahead. Otherwise it gets ten minutes
        // from now; for example, a deadline one second past becomes now plus ten minutes.
        await link.DeliverAsync(reply, call.Deadline is { } deadline && deadline > now ? deadline : now + ApprovalWindow)
            .ConfigureAwait(false);
        // The journal is updated locally before the journal message is delivered, and that message
        // may wait up to a day.
        Record(entry);
        await link.DeliverAsync(DeviceMessage.Journal(entry.Wire), now + TimeSpan.FromDays(1)).ConfigureAwait(false);
        // Reported after the call left the running list, so the device can go back to Online.
        await ReportActivityAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// A call with no workspace is an ordinary chat's: it may use the default folder, only while the
    /// person has chat commands on, and only for the default folder's actions.
    /// </summary>
    private WorkspaceFolder FolderFor(ActionCall call)
    {
        // A call that names a workspace needs that folder to still be bound here. The default
        // folder's switch and action list do not apply to it.
        if (call.WorkspaceId != DefaultFolder.WorkspaceId)
        {
            return folders.Folder(call.WorkspaceId) ?? throw new ActionException(ActionErrorCode.WorkspaceUnknown,
                "Эта папка больше не подключена к этому компьютеру.");
        }
        if (!defaultFolder.IsEnabled) throw new ActionException(ActionErrorCode.Denied, DefaultFolder.SwitchedOff);
        if (!DefaultFolder.Actions.Contains(call.Action))
            throw new ActionException(ActionErrorCode.Unsupported, $"Действие «{call.Action}» не поддерживается.");
        // The default folder is prepared only after both checks pass.
        return defaultFolder.Prepare();
    }

    private async Task<(JsonNode Data, ApprovalSource? ApprovedBy)> RunAsync(
        ActionCall call, WorkspaceFolder folder, JsonNode? arguments)
    {
        // Tree, usage, capacity, diff and stop run without asking. Read, write and exec go through
        // PermitAsync.
        switch (call.Action)
        {
            case "tree":
                return (executor.Tree(folder, arguments), null);
            case "usage":
                return (executor.Usage(folder), null);
            case "capacity":
                // With a folder, capacity reports that folder's network setting, unlike the
                // default-workspace capacity call in HandleAsync.
                return (executor.Capacity(permissions.Network(folder)), null);
            case "diff":
                return (await executor.DiffAsync(folder, arguments, call.TurnId).ConfigureAwait(false), null);
            case "stop":
            {
                // call_id is preferred over id. With neither, every process stops and the count is
                // returned. With one, stopped is 1 whether or not a process was found.
                var id = ActionExecutor.OptionalString(arguments, "call_id") ?? ActionExecutor.OptionalString(arguments, "id");
                var stopped = 1;
                if (id is null) stopped = processes.StopAll();
                else processes.Stop(id);
                return (new JsonObject { ["ok"] = true, ["stopped"] = stopped }, null);
            }
            case "read_file":
            {
                // The target is resolved and checked before asking and read only after permission.
                // A file that looks secret is refused as SecretBlocked instead of Denied.
                var prepared = executor.PrepareRead(folder, arguments);
                var source = await PermitAsync(call, folder,
                    new PermissionSubject.Read(prepared.Target.Relative, prepared.LooksSecret),
                    new ApprovalKind.Read(prepared.LooksSecret), "Прочитать файл", prepared.Target.Relative, null,
                    prepared.LooksSecret ? ActionErrorCode.SecretBlocked : ActionErrorCode.Denied).ConfigureAwait(false);
                return (executor.FinishRead(prepared), source);
            }
            case "write_file":
            {
                // The approval shows the current content and the new data. Nothing is written
                // until permission is given.
                var prepared = executor.PrepareWrite(folder, arguments);
                var source = await PermitAsync(call, folder, new PermissionSubject.Write(prepared.Target.Relative),
                    new ApprovalKind.Write(prepared.Before, prepared.Data), "Записать файл", prepared.Target.Relative, null,
                    ActionErrorCode.Denied).ConfigureAwait(false);
                return (executor.CommitWrite(prepared, folder, call), source);
            }
            case "exec":
            {
                var prepared = executor.PrepareExec(folder, arguments);
                // The network setting is read once, shown in the approval and then used to run the
                // command. The sandbox flag comes from the folder's effective mode.
                var network = permissions.Network(folder);
                var source = await PermitAsync(call, folder,
                    new PermissionSubject.Command(prepared.Command, prepared.Environment),
                    new ApprovalKind.Command(prepared.Environment), "Выполнить команду", prepared.Command, network,
                    ActionErrorCode.Denied).ConfigureAwait(false);
                var result = await executor.ExecAsync(prepared, network, call.Id, folder.WorkspaceId,
                    permissions.EffectiveMode(folder).IsSandboxed()).ConfigureAwait(false);
                return (result, source);
            }
            default:
                throw new ActionException(ActionErrorCode.Unsupported, $"Действие «{call.Action}» не поддерживается.");
        }
    }

    /// <summary>
    /// The rules and mode decide; where they ask, the person answers in the approval queue. "Allow
    /// always" stores the rule the engine offered; a refusal, a lapse and a withdrawal each fail the call.
    /// </summary>
    private async Task<ApprovalSource> PermitAsync(ActionCall call, WorkspaceFolder folder, PermissionSubject subject,
        ApprovalKind kind, string intent, string command, NetworkAccess? network, ActionErrorCode refusal)
    {
        // Allow returns the source that allowed it, and Deny throws the engine's error. Only an
        // Ask verdict reaches the person.
        var verdict = permissions.Verdict(subject, folder);
        if (verdict is PermissionVerdict.Allow allow) return allow.By;
        if (verdict is PermissionVerdict.Deny deny) throw new ActionException(deny.Error);
        // Remembering is possible only when the engine's Ask verdict offers it.
        var canRemember = verdict is PermissionVerdict.Ask { CanRemember: true };
        var now = DateTimeOffset.UtcNow;
        // The request takes the same deadline rule as the reply: the call's deadline if still
        // ahead, otherwise ten minutes from now.
        var request = new ApprovalRequest
        {
            Id = StubId(),
            CallId = call.Id,
            WorkspaceId = folder.WorkspaceId,
            ChatId = call.ChatId,
            TurnId = call.TurnId,
            Kind = kind,
            Intent = intent,
            Command = command,
            Folder = folder.Path,
            Network = network,
            Actor = call.Actor,
            CreatedAt = now,
            ExpiresAt = call.Deadline is { } deadline && deadline > now ? deadline : now + ApprovalWindow,
            CanAllowAlways = canRemember,
        };
        // The phase changes and the server is told before the request is queued. Once the person
        // answers, the call goes back to running and the server is told, even on a refusal.
        SetPhase(call.Id, new RunningPhase.WaitingForApproval(request.Id));
        await link.SendAsync(DeviceMessage.WaitingUser(call.Id, request.Wire)).ConfigureAwait(false);
        var waiting = approvals.RequestAsync(request);
        Publish();
        var outcome = await waiting.ConfigureAwait(false);
        SetPhase(call.Id, new RunningPhase.Running());
        await link.SendAsync(DeviceMessage.Running(call.Id)).ConfigureAwait(false);
        switch (outcome)
        {
            // Allow-always stores a rule only when one was offered. Otherwise it falls to the next
            // case and acts as allow-once.
            case ApprovalOutcome.Answered { Answer: ApprovalAnswer.AllowAlwaysInFolder } when canRemember:
                permissions.Remember(subject, folder.WorkspaceId);
                return ApprovalSource.User;
            case ApprovalOutcome.Answered { Answer: ApprovalAnswer.AllowOnce or ApprovalAnswer.AllowAlwaysInFolder }:
                return ApprovalSource.User;
            // Deny throws the refusal code the caller chose, for example SecretBlocked for a
            // secret-looking read.
            case ApprovalOutcome.Answered:
                throw new ActionException(refusal, "Человек не разрешил это действие.");
            case ApprovalOutcome.Expired:
                throw new ActionException(ActionErrorCode.ApprovalTimeout, "Человек не ответил на запрос вовремя.");
            // Every other outcome, such as a withdrawal by a cancel or a stop, fails the call as
            // Cancelled.
            default:
                throw new ActionException(ActionErrorCode.Cancelled, "Запрос отменён.");
        }
    }

    private async Task<(JsonNode Data, JournalEntry Entry)> ScreenAsync(ActionCall call, JsonNode? arguments, JournalEntry entry)
    {
        bool locked;
        // The lock flag is read once. A lock that happens after this check does not stop a call
        // that has already started.
        using (gate.EnterScope()) locked = screenLocked;
        if (screen is null)
            throw new ActionException(ActionErrorCode.Unsupported, "Управление экраном на этом компьютере не подключено.");
        if (locked) throw new ActionException(ActionErrorCode.Paused, "Экран этого компьютера заблокирован.");
        // Registered under the call id, so CancelScreen can reach it while the performer runs.
        var cancellation = new CancellationTokenSource();
        using (gate.EnterScope()) screenCalls[call.Id] = cancellation;
        try
        {
            // Missing arguments become an empty object, and a null chat or turn becomes an empty
            // string. Progress is relayed to the server: waiting for the person sends the
            // performer's request, paused sends paused, and anything else sends running.
            var outcome = await screen.PerformAsync(new ScreenActionCall
            {
                Id = call.Id,
                Action = call.Action,
                Arguments = arguments ?? new JsonObject(),
                Actor = call.Actor!,
                ChatId = call.ChatId ?? "",
                TurnId = call.TurnId ?? "",
                Deadline = call.Deadline,
            }, progress => progress switch
            {
                ScreenActionProgress.WaitingForPerson waiting =>
                    link.SendAsync(DeviceMessage.WaitingUser(call.Id, waiting.Request)),
                ScreenActionProgress.Paused => link.SendAsync(DeviceMessage.Paused(call.Id)),
                _ => link.SendAsync(DeviceMessage.Running(call.Id)),
            }, cancellation.Token).ConfigureAwait(false);
            // A non-empty summary from the report replaces the call's own summary. Place,
            // application, rung and approver come from the report.
            entry = entry with
            {
                Summary = outcome.Report.Summary.Length > 0 ? outcome.Report.Summary : entry.Summary,
                Folder = outcome.Report.Place,
                Application = outcome.Report.Application,
                Rung = outcome.Report.Rung,
                ApprovedBy = outcome.Report.ApprovedBy,
            };
            // The entry changes above reach the journal only if Get returns; if it throws,
            // HandleAsync keeps its earlier entry.
            var value = outcome.Result.Get();
            return (value, entry);
        }
        finally
        {
            // Removed however the call ended, so later cancels no longer find it.
            using (gate.EnterScope()) screenCalls.Remove(call.Id);
        }
    }

    /// <summary>
    /// A random GUID written as 32 hex digits without dashes.
    /// </summary>
    private static string StubId() => Guid.NewGuid().ToString("N");

    /// <summary>
    /// A command is preferred over a path. For example, exec with cmd "ls" gives "exec ls". A call
    /// with neither, or with an empty one, gives just the action name.
    /// </summary>
    private static string Summary(string action, JsonNode? arguments) =>
        (Json.Str(Json.At(arguments, "cmd")) ?? Json.Str(Json.At(arguments, "path"))) is { Length: > 0 } subject
            ? action + " " + subject
            : action;

    private void SetPhase(string callId, RunningPhase phase)
    {
        using (gate.EnterScope())
        {
            // A call no longer in the list is ignored, but the state is still published.
            var index = running.FindIndex(action => action.Id == callId);
            if (index >= 0) running[index] = running[index] with { Phase = phase };
        }
        Publish();
    }

    private void Record(JournalEntry entry)
    {
        JsonArray stored;
        using (gate.EnterScope())
        {
            journal.Add(entry);
            // Trims from the front. For example, 203 entries lose the oldest 3.
            if (journal.Count > JournalLimit) journal.RemoveRange(0, journal.Count - JournalLimit);
            // The JSON is built under the lock, and the file is written outside it.
            stored = new JsonArray([.. journal.Select(each => (JsonNode)each.Json)]);
        }
        try
        {
            LocalStorage.Write(stored, journalPath);
        }
        catch (LocalStorageException)
        {
            // The journal on screen still holds the entry; only its copy across restarts is lost.
        }
        Publish();
    }

    #endregion

    private WorkspaceFolder Changed(WorkspaceFolder folder)
    {
        Publish();
        return folder;
    }

    private void Publish()
    {
        LocalEnvironmentState next;
        using (gate.EnterScope())
        {
            // Built under the lock from copies of the lists, so later changes never alter a
            // published snapshot.
            next = new LocalEnvironmentState
            {
                Link = link.State,
                Device = device,
                Folders = new ValueList<WorkspaceFolder>([.. folders.All()]),
                DefaultFolder = defaultFolder.Folder(),
                AllowsChatCommands = defaultFolder.IsEnabled,
                PendingRequests = new ValueList<ApprovalRequest>([.. approvals.Requests()]),
                RunningActions = new ValueList<RunningAction>([.. running]),
                RecentJournal = new ValueList<JournalEntry>([.. Enumerable.Reverse(journal)]),
            };
            // When the new snapshot equals the last one, neither the field nor any listener is
            // touched.
            if (next == state) return;
            state = next;
        }
        // Raised after the lock is released, on whichever thread published, so handlers never run
        // while other threads wait on the gate.
        StateChanged?.Invoke(next);
    }
}
