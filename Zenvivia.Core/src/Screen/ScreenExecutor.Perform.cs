/*
 * Runs screen-automation requests one at a time against the windows of running applications, and
 * turns every result into a success or a typed error. PerformAsync takes the single-slot queue,
 * cancels the idle timer and checks the deadline, cancellation, control admission and policy. It
 * then either answers directly (app listing, commands) or resolves the target window, admits it
 * twice, begins control and dispatches to describe, snapshot or act. Each call is journaled and
 * re-arms an idle timer; when that timer fires outside a pause, FinishAsync clears the window
 * sessions and ends control. The cancellation field holds the current call's token only while the
 * queue is held, and the helpers read it from there.
 */
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;

namespace Zenvivia.Core.Screen;

public sealed partial class ScreenExecutor(
    ScreenSystems systems,
    Func<Task<ScreenPolicy>> policy,
    ScreenControl control,
    ScreenApprovalBroker approvals,
    IControlIndicating indicator,
    IScreenJournaling journal,
    ScreenExecutorConfiguration? configuration = null,
    Func<DateTimeOffset>? now = null,
    Func<TimeSpan, Task>? sleep = null) {
    private readonly ScreenSystems systems = systems;
    private readonly ScreenExecutorConfiguration configuration = configuration ?? new();
    private readonly ScreenControl control = control;
    private readonly ScreenApprovalBroker approvals = approvals;
    private readonly IControlIndicating indicator = indicator;
    private readonly IScreenJournaling journal = journal;
    private readonly Func<Task<ScreenPolicy>> policy = policy;
    /// <summary>
    /// The default clock is local time. It is used for deadline checks, pause timeouts and journal
    /// timestamps.
    /// </summary>
    private readonly Func<DateTimeOffset> now = now ?? (() => DateTimeOffset.Now);
    /// <summary>
    /// Negative durations are clamped to zero because Task.Delay rejects negative spans other than
    /// minus one millisecond, which it treats as an infinite wait.
    /// </summary>
    private readonly Func<TimeSpan, Task> sleep = sleep ?? (duration => Task.Delay(duration > TimeSpan.Zero ? duration : TimeSpan.Zero));
    /// <summary>
    /// This uses the constructor parameter rather than the field, so the same local-time fallback
    /// is written out again here.
    /// </summary>
    private readonly AccessibilityReader reader = new(systems.Accessibility, now ?? (() => DateTimeOffset.Now));
    /// <summary>
    /// This semaphore has one slot, so calls and finishing never overlap. PerformAsync waits for
    /// the slot, while FinishAsync only tries to take it.
    /// </summary>
    private readonly SemaphoreSlim queue = new(1, 1);
    /// <summary>
    /// This lock guards swaps of idleTimer. ScheduleIdle also runs from IdleAsync, which does not
    /// hold the queue.
    /// </summary>
    private readonly Lock idleGate = new();
    /// <summary>
    /// Per-window state kept across calls; FinishAsync empties it.
    /// </summary>
    private readonly Dictionary<uint, WindowSession> sessions = [];
    private ScreenPoint? lastPointer;
    private int? ownClipboardChange;
    /// <summary>
    /// Marked volatile because SetScreenLocked can be called from another thread while a running
    /// call reads the flag in its gate checks.
    /// </summary>
    private volatile bool isScreenLocked;
    private CancellationTokenSource? idleTimer;
    /// <summary>
    /// This holds the running call's token, so helpers can pass it on without taking a parameter.
    /// Outside a call it is CancellationToken.None.
    /// </summary>
    private CancellationToken cancellation;

    internal const string ShellProcess = "explorer.exe";

    // StoppedError, ElevatedError and WorkLayers: the copies built are those in ScreenExecutor.Types.cs.

    public event Action<SystemPermission>? PermissionNeeded;

    /// <summary>
    /// The slot is awaited with CancellationToken.None. A caller that is already cancelled still
    /// gets its turn, and then receives a Cancelled outcome that is also journaled, instead of an
    /// exception.
    /// </summary>
    public async Task<ScreenOutcome<ScreenResult>> PerformAsync(ScreenCall call, CancellationToken cancellation = default) {
        await queue.WaitAsync(CancellationToken.None).ConfigureAwait(false);
        try {
            // The idle timer is stopped first so it cannot end the session while this call runs.
            CancelIdle();
            this.cancellation = cancellation;
            // The trace starts with the request summary. The approval source, application id and
            // place are filled in during the run, and RecordAsync journals them.
            Trace trace = new() { Summary = Summary(call.Request) };
            ScreenOutcome<ScreenResult> result;
            try {
                ScreenResult value = await RunAsync(call, trace).ConfigureAwait(false);
                result = ScreenOutcome<ScreenResult>.Success(value);
            } catch (ScreenError error) {
                // A ScreenError is passed through as it was raised, together with its code and
                // message.
                result = ScreenOutcome<ScreenResult>.Failure(error);
            } catch (OperationCanceledException) {
                // This covers token cancellation that surfaces as an exception from system calls;
                // CheckCancelled raises a ScreenError for the same case instead.
                result = ScreenOutcome<ScreenResult>.Failure(new ScreenError(ScreenErrorCode.Cancelled, "Вызов отменён."));
            } catch (SystemFailure failure) {
                // Failures from the system layers are mapped by Translate, with the word for an
                // action as the subject of the Gone and NotSupported messages.
                result = ScreenOutcome<ScreenResult>.Failure(Translate(failure, "Действия"));
            } catch (Exception error) when (error is not OutOfMemoryException) {
                // Any other exception except OutOfMemoryException becomes Internal, with its
                // message cleaned and clipped to 200 characters.
                result = ScreenOutcome<ScreenResult>.Failure(new ScreenError(ScreenErrorCode.Internal, "Не получилось: " + ScreenText.Clean(error.Message, 200) + "."));
            }
            // This runs after successes and failures alike. The indicator shows the thinking
            // state, the outcome is journaled, and the idle timer is re-armed before the caller
            // gets its answer.
            control.SetActivity("Думает над следующим шагом");
            await indicator.PresentAsync(control.Snapshot).ConfigureAwait(false);
            await RecordAsync(call, trace, result).ConfigureAwait(false);
            ScheduleIdle();
            return result;
        } finally {
            // The token is reset before the slot is released, so work started outside a call sees
            // no stale cancellation.
            this.cancellation = CancellationToken.None;
            queue.Release();
        }
    }

    /// <summary>An undecoded request and its wire-format answer.</summary>
    public async Task<ScreenOutcome<JsonNode>> PerformAsync(
        string callId,
        string action,
        JsonNode? arguments,
        ScreenCallActor? actor = null,
        string? chatId = null,
        string? turnId = null,
        DateTimeOffset? deadline = null,
        bool skipsConfirmations = false,
        CancellationToken cancellation = default) {
        // Parse failures are journaled here because they never reach the other overload, which
        // does its own recording. The summary is empty because no request exists yet, and this
        // path does not wait for the queue.
        ScreenRequest request;
        try {
            request = ScreenRequest.Parse(action, arguments, configuration.Limits);
        } catch (ScreenError error) {
            await journal.RecordAsync(new ScreenJournalEntry {
                CallId = callId,
                Action = action,
                Summary = "",
                ChatId = chatId,
                TurnId = turnId,
                Actor = actor,
                ApprovedBy = null,
                Outcome = ScreenJournalOutcome.Failed,
                ErrorCode = ScreenErrorCodes.WireName(error.Code),
                Detail = error.Message,
                At = now(),
            }).ConfigureAwait(false);
            return ScreenOutcome<JsonNode>.Failure(error);
        }
        ScreenCall call = new(callId, request) {
            Actor = actor,
            ChatId = chatId,
            TurnId = turnId,
            Deadline = deadline,
            SkipsConfirmations = skipsConfirmations,
        };
        // Map turns a successful ScreenResult into its wire JSON; failures pass through unchanged.
        return (await PerformAsync(call, cancellation).ConfigureAwait(false)).Map<JsonNode>(result => result.Wire);
    }

    public async Task FinishAsync() {
        // WaitAsync(0) returns false at once when a call holds the queue. In that case finishing
        // is dropped rather than waited for, which also lets IdleAsync call this without blocking.
        if (!await queue.WaitAsync(0).ConfigureAwait(false)) {
            return;
        }
        try {
            CancelIdle();
            sessions.Clear();
            ownClipboardChange = null;
            // After the sessions and the clipboard marker are cleared, control is ended and the
            // indicator is refreshed from the new snapshot.
            control.End();
            await indicator.PresentAsync(control.Snapshot).ConfigureAwait(false);
        } finally {
            queue.Release();
        }
    }

    public void SetScreenLocked(bool locked) => isScreenLocked = locked;

    /// <summary>
    /// The timer is swapped out under the lock and then cancelled and disposed outside it, so the
    /// lock is never held while cancellation callbacks run.
    /// </summary>
    private void CancelIdle() {
        CancellationTokenSource? previous;
        lock (idleGate) {
            previous = idleTimer;
            idleTimer = null;
        }
        previous?.Cancel();
        previous?.Dispose();
    }

    /// <summary>
    /// A fresh source is installed before the old one is cancelled, so at most one IdleAsync is
    /// live. The task is started and not awaited.
    /// </summary>
    private void ScheduleIdle() {
        CancellationTokenSource mine = new();
        CancellationTokenSource? previous;
        lock (idleGate) {
            previous = idleTimer;
            idleTimer = mine;
        }
        previous?.Cancel();
        previous?.Dispose();
        _ = IdleAsync(mine.Token);
    }

    private async Task IdleAsync(CancellationToken stop) {
        try {
            // Cancellation by CancelIdle or by a newer ScheduleIdle ends this wait quietly.
            await Task.Delay(configuration.IdleTimeout, stop).ConfigureAwait(false);
        } catch (OperationCanceledException) {
            return;
        }
        // While a human has paused control, the session is kept and a new full timeout starts. For
        // example, with a five-minute IdleTimeout and a pause lasting twelve minutes, the timer
        // fires three times, and only the third firing after the pause ends can finish.
        if (control.Snapshot.Phase == ControlPhase.Paused) {
            ScheduleIdle();
            return;
        }
        await FinishAsync().ConfigureAwait(false);
    }

    private async Task<ScreenResult> RunAsync(ScreenCall call, Trace trace) {
        // A deadline equal to or earlier than the current time counts as expired before any system
        // work is done.
        if (call.Deadline is { } deadline && deadline <= now()) {
            throw new ScreenError(ScreenErrorCode.Cancelled, "Срок вызова истёк до начала выполнения.");
        }
        CheckCancelled();
        // Control admission for this turn is checked before the policy is even loaded.
        if (control.Admission(call.TurnId) != ControlAdmission.Proceed) {
            throw StoppedError;
        }
        // The `with` copy applies this call's SkipsConfirmations flag without touching the policy
        // that the provider returned.
        ScreenPolicy current = await policy().ConfigureAwait(false) with { SkipsConfirmations = call.SkipsConfirmations };
        // General refusals such as a locked screen stop every request type, and they are journaled
        // as decided by a rule.
        if (ScreenGate.GeneralRefusal(current, isScreenLocked) is { } refusal) {
            trace.ApprovedBy = ScreenApprovalSource.Rule;
            throw refusal;
        }
        switch (call.Request) {
        case ScreenRequest.Apps:
            trace.ApprovedBy = ScreenApprovalSource.Mode;
            return new ScreenResult.Apps(await AppsAsync(current).ConfigureAwait(false));
        // This guarded case must come before the plain Command case. A command that
        // DrawingRequestAsync maps to a pointer action is rerouted as a Pointer request through
        // the window path, so it gets the window admission and control checks.
        case ScreenRequest.Command command when await DrawingRequestAsync(command.Request).ConfigureAwait(false) is { } pointer:
            ScreenCall forwarded = call with { Request = new ScreenRequest.Pointer(pointer) };
            return await RunInWindowAsync(forwarded, current, trace).ConfigureAwait(false);
        case ScreenRequest.Command command:
            return new ScreenResult.Command(await RunCommandAsync(command.Request, call, current, trace).ConfigureAwait(false));
        default:
            return await RunInWindowAsync(call, current, trace).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// The page first holds only the window title. The first Admit can then refuse the window
    /// before its accessibility tree is read, and the second Admit re-checks it with the page URL
    /// and title that were read. A request without a Rung counts as a look.
    /// </summary>
    private async Task<ScreenResult> RunInWindowAsync(ScreenCall call, ScreenPolicy policy, Trace trace) {
        WindowRef window = call.Request.Window ?? throw new ScreenError(ScreenErrorCode.Internal, "У операции нет окна.");
        Target target = await ResolveAsync(window).ConfigureAwait(false);
        trace.ApplicationId = target.App.BundleId;
        trace.Place = Place(target.App.Name, target.Window.Title);
        Page page = new(null, target.Window.Title);
        bool isLook = call.Request.Rung is null;
        Admit(policy, target, page, trace, isLook);
        ElementToken? windowElement = null;
        ScreenError? windowError = null;
        // Reading the page is optional. Without the accessibility permission, or on a read error,
        // the title-only page stays in use and the error is kept for the branches that need the
        // element.
        if (await StatusAsync(new SystemPermission.Accessibility()).ConfigureAwait(false) == PermissionStatus.Granted) {
            try {
                ElementToken element = await AccessibilityWindowAsync(target).ConfigureAwait(false);
                windowElement = element;
                page = await ReadPageAsync(element, target.Window.Title).ConfigureAwait(false);
            } catch (ScreenError error) {
                windowError = error;
            }
        }
        Admit(policy, target, page, trace, isLook);
        // Control is begun on the resolved window only after both admissions pass. The indicator
        // is then shown, and the call waits out any pause before acting.
        if (control.Begin(call.TurnId, new ControlTarget(target.Window.Id, target.Window.Frame, target.App.Name), Activity(call.Request)) != ControlAdmission.Proceed) {
            throw StoppedError;
        }
        await indicator.PresentAsync(control.Snapshot).ConfigureAwait(false);
        await WaitWhilePausedAsync(call).ConfigureAwait(false);
        switch (call.Request) {
        case ScreenRequest.Describe describe:
            await RequireAsync(new SystemPermission.Accessibility()).ConfigureAwait(false);
            // This reuses the element read before admission. If that read failed, its ScreenError
            // is rethrown here.
            DescribeResult result = await DescribeAsync(describe.Request, target, windowElement ?? throw windowError!, page).ConfigureAwait(false);
            // Describe and snapshot answers both report same-app windows that cover the target, so
            // the caller can see what hides part of it.
            IReadOnlyList<WindowAbove> above = await WindowsAboveAsync(target, policy).ConfigureAwait(false);
            return new ScreenResult.Describe(result with { Window = result.Window with { Above = above } });
        case ScreenRequest.Snapshot snapshot:
            await RequireAsync(new SystemPermission.ScreenRecording()).ConfigureAwait(false);
            SnapshotResult picture = await SnapshotAsync(snapshot.Request, target, page).ConfigureAwait(false);
            IReadOnlyList<WindowAbove> covering = await WindowsAboveAsync(target, policy).ConfigureAwait(false);
            return new ScreenResult.Snapshot(picture with { Window = picture.Window with { Above = covering } });
        case ScreenRequest.Press or ScreenRequest.SetText or ScreenRequest.Pointer or ScreenRequest.Keyboard:
            await RequireAsync(new SystemPermission.Accessibility()).ConfigureAwait(false);
            return new ScreenResult.Acted(await ActAsync(call, target, windowElement ?? throw windowError!, page, policy, trace).ConfigureAwait(false));
        default:
            throw new ScreenError(ScreenErrorCode.Internal, "Операция не относится к окну.");
        }
    }

    private void CheckCancelled() {
        // Cancellation is reported as a ScreenError so it keeps the Cancelled code and message; no
        // exception is thrown from the token itself.
        if (cancellation.IsCancellationRequested) {
            throw new ScreenError(ScreenErrorCode.Cancelled, "Вызов отменён.");
        }
    }

    /// <summary>Called before every act over the display.</summary>
    private void Checkpoint() {
        CheckCancelled();
        switch (control.Snapshot.Phase) {
        case ControlPhase.Controlling:
            return;
        case ControlPhase.Paused:
            throw new ScreenError(ScreenErrorCode.Paused, "Человек взял управление: действие прервано. Когда он нажмёт «Продолжить», посмотрите окно заново.");
        default:
            throw StoppedError;
        }
    }

    private TimeSpan PauseTimeout(ScreenCall call) {
        TimeSpan wait = configuration.PauseWait;
        // The pause wait is shortened to the time left before the deadline. For example, with
        // PauseWait at 30 seconds and the deadline 10 seconds away, the wait is 10 seconds.
        if (call.Deadline is { } deadline && deadline - now() < wait) {
            wait = deadline - now();
        }
        return wait;
    }

    private async Task WaitWhilePausedAsync(ScreenCall call) {
        switch (await control.WaitWhilePausedAsync(PauseTimeout(call), cancellation).ConfigureAwait(false)) {
        case ControlWaitOutcome.Clear:
            CheckCancelled();
            break;
        case ControlWaitOutcome.Stopped:
            throw StoppedError;
        default:
            // Cancellation is checked before the Paused error is raised, so a call cancelled
            // during the wait reports Cancelled rather than Paused.
            CheckCancelled();
            throw new ScreenError(ScreenErrorCode.Paused, "Человек взял управление и пока не вернул его. Продолжить можно будет, когда он нажмёт «Продолжить».");
        }
    }

    // MARK: - Permissions

    private Task<PermissionStatus> StatusAsync(SystemPermission permission) => systems.Permissions.StatusAsync(permission, cancellation);

    private async Task RequireAsync(SystemPermission permission, string? applicationName = null) {
        if (await StatusAsync(permission).ConfigureAwait(false) == PermissionStatus.Granted) {
            return;
        }
        // Listeners hear about the missing permission before the error is thrown, so a prompt can
        // be shown while the caller gets the advice text.
        PermissionNeeded?.Invoke(permission);
        string advice = permission switch {
            SystemPermission.Accessibility => "Нет системного разрешения на доступ к элементам окон: описание окна и действия в нём недоступны. Выдать его может только человек в настройках системы — попросите его об этом. Снимок окна (screen_snapshot) от этого разрешения не зависит.",
            SystemPermission.ScreenRecording => "Нет системного разрешения на снимки окон: снимок окна недоступен. Выдать его может только человек в настройках системы — попросите его об этом. Описание окна (screen_describe) от этого разрешения не зависит.",
            _ => "Нет системного разрешения на команды программе " + ScreenText.Named(applicationName ?? "", 60) + ". Выдать его может только человек — попросите его об этом. То же можно сделать через окно программы: screen_describe и screen_press.",
        };
        throw new ScreenError(ScreenErrorCode.PermissionRequired, advice, permission);
    }

    // MARK: - Admission

    private void Admit(ScreenPolicy policy, Target target, Page page, Trace trace, bool isLook) {
        // The gate always judges a Look action here, whatever the request is. This checks only
        // whether the window may be seen at all.
        GateVerdict verdict = ScreenGate.Decide(new GateInput(policy, target.App, new ActionFacts.Look()) {
            IsOwnProcess = target.IsOwnProcess,
            PageUrl = page.Url,
            WindowTitle = page.Title,
            IsScreenLocked = isScreenLocked,
        });
        switch (verdict) {
        case GateVerdict.Allow allow:
            // The approval source is recorded only for looks. A Deny records its source for every
            // request, and any other verdict passes without effect here.
            if (isLook) {
                trace.ApprovedBy = allow.By;
            }
            break;
        case GateVerdict.Deny deny:
            trace.ApprovedBy = deny.By;
            throw deny.Error;
        }
    }

    // MARK: - Errors

    private ScreenError Translate(SystemFailure failure, string what) {
        // PermissionMissing raises PermissionNeeded when the failure names the permission. The
        // `what` text is the subject of the Gone and NotSupported messages.
        switch (failure.Kind) {
        case SystemFailureKind.PermissionMissing:
            if (failure.Permission is { } permission) {
                PermissionNeeded?.Invoke(permission);
            }
            return new ScreenError(ScreenErrorCode.PermissionRequired, "Нет системного разрешения: выдать его может только человек.", failure.Permission);
        case SystemFailureKind.Gone:
            return new ScreenError(ScreenErrorCode.Stale, what + " больше нет. Посмотрите окно заново.");
        case SystemFailureKind.NotSupported:
            return new ScreenError(ScreenErrorCode.Unsupported, what + ": программа это действие не поддерживает.");
        case SystemFailureKind.Timeout:
            return new ScreenError(ScreenErrorCode.Internal, "Программа не ответила вовремя. Попробуйте ещё раз или посмотрите окно заново.");
        case SystemFailureKind.Elevated:
            return ElevatedError;
        default:
            return new ScreenError(ScreenErrorCode.Internal, "Не получилось: " + ScreenText.Clean(failure.Detail ?? "", 200) + ".");
        }
    }

    // MARK: - Listing

    /// <summary>The app's normal windows: on the work layers and of a sane size.</summary>
    internal static bool IsRegular(SystemWindow window) => WorkLayers.Contains(window.Layer) && window.Frame.Width >= 60 && window.Frame.Height >= 40;

    /// <summary>
    /// This helper and the three below it turn a SystemFailure into null or a no-op, so optional
    /// reads never fail the call; other exceptions still propagate.
    /// </summary>
    private async Task<ElementAttributes?> TryAttributesAsync(ElementToken token) {
        try {
            return await systems.Accessibility.AttributesAsync(token, cancellation).ConfigureAwait(false);
        } catch (SystemFailure) {
            return null;
        }
    }

    private async Task<ElementToken?> TryFocusedWindowAsync(int pid) {
        try {
            return await systems.Accessibility.FocusedWindowAsync(pid, cancellation).ConfigureAwait(false);
        } catch (SystemFailure) {
            return null;
        }
    }

    private async Task<ElementNode?> TrySingleAsync(ElementToken token) {
        try {
            // ReadLimits.Single limits the read to what the name suggests, and only the root node
            // is returned.
            return (await reader.TreeAsync(token, ReadLimits.Single, cancellation).ConfigureAwait(false)).Root;
        } catch (SystemFailure) {
            return null;
        }
    }

    private async Task TryPerformAsync(string action, ElementToken element) {
        try {
            await systems.Accessibility.PerformAsync(action, element, cancellation).ConfigureAwait(false);
        } catch (SystemFailure) {
        }
    }

    private async Task<(string, string?)> ShownTitleAsync(SystemWindow window, IReadOnlyList<WindowCandidate> candidates, string bundleId, ScreenPolicy policy) {
        SystemWindow current = window;
        // The system window is matched to an accessibility candidate by geometry, with 3 passed to
        // WindowGeometry.Match. The candidate's title is preferred, and the system title or an
        // empty string is the fallback.
        ElementToken? matched = WindowGeometry.Match(current, candidates.Select(item => item.Candidate).ToList(), 3);
        WindowCandidate? found = candidates.FirstOrDefault(item => matched is { } token && item.Candidate.Token == token);
        string title = found?.Candidate.Title ?? window.Title ?? "";
        string? url = found?.Url;
        // For browsers with no URL on the candidate, the URL is read from the matched element, so
        // the closed-host check can apply to the page.
        if (url is null && matched is { } content && AppCommandCatalog.IsBrowser(bundleId)) {
            url = await reader.PageUrlAsync(content, cancellation).ConfigureAwait(false);
        }
        // A closed host or title hides the title and returns the explanation. The page reason is
        // checked before the title reason. Otherwise the title is cleaned and clipped to
        // TitleLength.
        if ((ClosedApplications.ReasonForPage(url, policy.ClosedHosts) ?? ClosedApplications.ReasonForWindowTitle(title)) is { } reason) {
            return ("", ClosedReasons.Explanation(reason));
        }
        return (ScreenText.Clean(title, configuration.Limits.TitleLength), null);
    }

    /// <summary>Regular windows of the same app stacked above the target, front first.</summary>
    internal static IReadOnlyList<SystemWindow> Overlapping(Target target) =>
        target.Windows.TakeWhile(window => window.Id != target.Window.Id)
            .Where(window => window.Pid == target.App.Pid && IsRegular(window))
            .Where(window => window.Frame.Intersection(target.Window.Frame) is { } overlap && !overlap.IsEmpty)
            .ToList();

    /// <summary>
    /// The overlap is given relative to the target's origin. For example, a target at (100, 50) and
    /// an intersection at (150, 80) give an overlap at (50, 30). The window is flagged as focused
    /// when its matched token equals the app's focused window.
    /// </summary>
    private async Task<WindowAbove> SiblingAsync(SystemWindow window, Target target, IReadOnlyList<WindowCandidate> candidates, ElementToken? focused, ScreenPolicy policy) {
        SystemWindow current = window;
        ElementToken? token = WindowGeometry.Match(current, candidates.Select(item => item.Candidate).ToList(), 3);
        (string title, _) = await ShownTitleAsync(window, candidates, target.App.BundleId, policy).ConfigureAwait(false);
        ScreenPoint origin = target.Window.Frame.Origin;
        ScreenRect overlap = window.Frame.Intersection(target.Window.Frame) is { } rect ? rect.OffsetBy(-origin.X, -origin.Y) : ScreenRect.Zero;
        return new WindowAbove(new WindowRef(window.Id), title, overlap, token is not null && token == focused);
    }

    private async Task<IReadOnlyList<WindowAbove>> WindowsAboveAsync(Target target, ScreenPolicy policy) {
        IReadOnlyList<SystemWindow> above = Overlapping(target);
        // Returning early skips the accessibility queries when nothing covers the target.
        if (above.Count == 0) {
            return [];
        }
        IReadOnlyList<WindowCandidate> candidates;
        try {
            candidates = await WindowCandidatesAsync(target.App.Pid, false).ConfigureAwait(false);
        } catch (SystemFailure) {
            // Without candidates, sibling titles fall back to the system window titles and no
            // sibling can be marked focused.
            candidates = [];
        }
        ElementToken? focused = await TryFocusedWindowAsync(target.App.Pid).ConfigureAwait(false);
        List<WindowAbove> result = [];
        // Only the first four covering windows are reported, front first.
        foreach (SystemWindow window in above.Take(4)) {
            result.Add(await SiblingAsync(window, target, candidates, focused, policy).ConfigureAwait(false));
        }
        return result;
    }

    /// <summary>The sibling that holds the app's focus while the target window doesn't — usually a sheet.</summary>
    private async Task<WindowAbove?> FocusHolderAsync(Target target, ScreenPolicy policy) {
        ElementToken focused;
        // The result is null when the app's focused window cannot be read, the candidates fail,
        // the focused token is not among the candidates, or no listed system window matches it
        // geometrically.
        if (await TryFocusedWindowAsync(target.App.Pid).ConfigureAwait(false) is { } token) {
            focused = token;
        } else {
            return null;
        }
        IReadOnlyList<WindowCandidate> candidates;
        try {
            candidates = await WindowCandidatesAsync(target.App.Pid, false).ConfigureAwait(false);
        } catch (SystemFailure) {
            return null;
        }
        WindowCandidate? holder = candidates.FirstOrDefault(item => item.Candidate.Token == focused);
        if (holder is null) {
            return null;
        }
        SystemWindow? window = target.Windows.FirstOrDefault(item => WindowGeometry.Match(item, [holder.Candidate], 3) == focused);
        return window is null ? null : await SiblingAsync(window, target, candidates, focused, policy).ConfigureAwait(false);
    }

    // MARK: - Target

    private async Task<Target> ResolveAsync(WindowRef reference) {
        // The window is looked up by id in a fresh window list, and its application by process id.
        // The whole list is kept in Target so that Overlapping can see the stacking order.
        IReadOnlyList<SystemWindow> windows = await systems.Windows.WindowsAsync(cancellation).ConfigureAwait(false);
        SystemWindow? window = windows.FirstOrDefault(item => item.Id == reference.Id);
        if (window is null) {
            throw new ScreenError(ScreenErrorCode.NotFound, "Окна " + reference.Text + " нет на экране: оно закрыто или свёрнуто. Список окон — в ответе screen_apps.");
        }
        RunningApplication? app = (await systems.Applications.RunningApplicationsAsync(cancellation).ConfigureAwait(false))
            .FirstOrDefault(item => item.Pid == window.Pid);
        if (app is null) {
            throw new ScreenError(ScreenErrorCode.NotFound, "Программа окна " + reference.Text + " уже не запущена. Список окон — в ответе screen_apps.");
        }
        // IsOwnProcess is true when the window belongs to the process set as OwnProcessId in the
        // configuration.
        return new Target(window, new AppIdentity(app.Pid, app.BundleId, app.Name), app.Pid == configuration.OwnProcessId, windows);
    }

    private async Task<Target?> TryResolveAsync(WindowRef reference) {
        try {
            // Only ScreenError (a window or app not found) becomes null. A SystemFailure from the
            // window or application listing still propagates.
            return await ResolveAsync(reference).ConfigureAwait(false);
        } catch (ScreenError) {
            return null;
        }
    }
}
