namespace Zenvivia.Core.Screen;

/// <summary>
/// The acting step and the commands that act on windows: the gate's verdict over the gathered facts, the
/// element action or synthetic input itself, and what the window shows afterwards.
/// </summary>
public sealed partial class ScreenExecutor
{
    /// <summary>Press, set_text, pointer and keys: gather, gate, ask where needed, act, read back.</summary>
    private async Task<ActionResult> ActAsync(ScreenCall call, Target target, ElementToken window, Page page, ScreenPolicy policy, Trace trace)
    {
        (ActionFacts facts, target) = await GatherAsync(call.Request, target, window, policy).ConfigureAwait(false);
        trace.Summary = Summary(call.Request, facts);
        var session = Session(target.Window.Id);
        var clipboardIsOwn = ownClipboardChange is { } own
            && await systems.Clipboard.ChangeCountAsync(cancellation).ConfigureAwait(false) == own;
        var verdict = ScreenGate.Decide(new GateInput(policy, target.App, facts)
        {
            IsOwnProcess = target.IsOwnProcess,
            PageUrl = page.Url,
            WindowTitle = page.Title,
            IsScreenLocked = isScreenLocked,
            History = session.History,
            Interventions = control.Snapshot.Interventions,
            Now = now(),
            LookFreshness = configuration.LookFreshness,
            ConfirmUnidentifiedPoint = configuration.ConfirmUnidentifiedPoint,
            ClipboardIsOwn = clipboardIsOwn,
        });
        switch (verdict)
        {
            case GateVerdict.Allow allow:
                trace.ApprovedBy = allow.By;
                break;
            case GateVerdict.Deny deny:
                trace.ApprovedBy = deny.By;
                throw deny.Error;
            case GateVerdict.Confirm confirm:
                var (intent, subject) = ApprovalText(call.Request, facts);
                await AwaitApprovalAsync(call, intent, subject, Place(target.App.Name, target.Window.Title),
                    confirm.Confirmation, trace).ConfigureAwait(false);
                break;
        }

        control.SetActivity(Activity(call.Request, facts));
        await indicator.PresentAsync(control.Snapshot).ConfigureAwait(false);
        Checkpoint();
        // Whatever follows may change the window, so its last look no longer vouches for it.
        session.ActedSinceLook = true;
        ElementToken? acted = null;
        switch (call.Request, facts)
        {
            case (ScreenRequest.Press(var press), ActionFacts.Press(var element, _)):
                // An attempt through the element is what later lets the mouse or keys try the same.
                session.Attempted.Add(element.Token);
                await ElementActionAsync(press.Action, element).ConfigureAwait(false);
                acted = element.Token;
                break;
            case (ScreenRequest.SetText(var setText), ActionFacts.SetText(var element, _)):
                session.Attempted.Add(element.Token);
                try
                {
                    await systems.Accessibility.SetTextAsync(setText.Text,
                        setText.Mode == SetTextMode.Replace ? ElementSettable.Value : ElementSettable.SelectedText,
                        element.Token, cancellation).ConfigureAwait(false);
                }
                catch (SystemFailure failure)
                {
                    throw Translate(failure, $"Элемента {element.Token.Ref}");
                }
                acted = element.Token;
                break;
            case (ScreenRequest.Pointer(var pointer), _):
                await TryPerformAsync("AXRaise", window).ConfigureAwait(false);
                await PointerAsync(pointer, target.Window.Frame).ConfigureAwait(false);
                break;
            case (ScreenRequest.Keyboard(var keyboard), _):
                await TryPerformAsync("AXRaise", window).ConfigureAwait(false);
                await PostAsync(keyboard.Input switch
                {
                    KeyboardInput.Text text => SyntheticPlan.Typing(text.Value),
                    KeyboardInput.Keys keys => SyntheticPlan.Chords(keys.Chords),
                    _ => [],
                }).ConfigureAwait(false);
                // What the assistant copied or cut is its own to paste.
                if (keyboard.Input is KeyboardInput.Keys { Chords: var chords }
                    && chords.Any(chord => chord.HasPrimary && (chord.IsKey('c') || chord.IsKey('x'))))
                    ownClipboardChange = await systems.Clipboard.ChangeCountAsync(cancellation).ConfigureAwait(false);
                break;
        }

        await sleep(configuration.Settle).ConfigureAwait(false);
        return await AfterAsync(trace.Summary, call.Request, target, window, acted, policy).ConfigureAwait(false);
    }

    /// <summary>Performs an element action through the accessibility API.</summary>
    private async Task ElementActionAsync(ElementAction action, ElementFacts element)
    {
        try
        {
            switch (action)
            {
                case ElementAction.Select:
                    await systems.Accessibility.SetFlagAsync(true, ElementSettable.Selected, element.Token, cancellation).ConfigureAwait(false);
                    break;
                case ElementAction.Focus:
                    await systems.Accessibility.SetFlagAsync(true, ElementSettable.Focused, element.Token, cancellation).ConfigureAwait(false);
                    break;
                default:
                    await systems.Accessibility.PerformAsync(action.AccessibilityAction() ?? "AXPress", element.Token, cancellation).ConfigureAwait(false);
                    break;
            }
        }
        catch (SystemFailure failure)
        {
            throw Translate(failure, $"Элемента {element.Token.Ref}");
        }
    }

    /// <summary>Moves the mouse along the request, in global points, and shows the trail.</summary>
    private async Task PointerAsync(PointerRequest pointer, ScreenRect frame)
    {
        ScreenPoint Global(ScreenPoint point) => new(frame.MinX + point.X, frame.MinY + point.Y);
        var start = Global(pointer.Point);
        ScreenPoint? end = pointer.Destination is { } destination ? Global(destination) : null;
        var plan = pointer.Kind == PointerKind.Draw
            ? SyntheticPlan.Drawing([.. pointer.Strokes.Select(stroke => (IReadOnlyList<ScreenPoint>)[.. stroke.Select(Global)])])
            : SyntheticPlan.Pointer(pointer.Kind, start, end, pointer.Scroll);
        await indicator.TraceAsync(new PointerTrail(pointer.Kind, lastPointer, start, end)).ConfigureAwait(false);
        await PostAsync(plan).ConfigureAwait(false);
        lastPointer = pointer.Kind == PointerKind.Draw && pointer.Strokes.LastOrDefault(stroke => stroke.Count > 0) is { } last
            ? Global(last[^1])
            : end ?? start;
    }

    /// <summary>
    /// Posts the plan chunk by chunk, checking for a pause or stop before each. Whatever is left pressed when
    /// posting stops early is released.
    /// </summary>
    private async Task PostAsync(IReadOnlyList<IReadOnlyList<SyntheticEvent>> plan)
    {
        var posted = new List<SyntheticEvent>();
        control.BeginOwnAction();
        try
        {
            foreach (var chunk in plan)
            {
                Checkpoint();
                await systems.Input.PostAsync(chunk, cancellation).ConfigureAwait(false);
                posted.AddRange(chunk);
            }
        }
        catch
        {
            if (SyntheticPlan.Cleanup(posted) is { Count: > 0 } release)
                await systems.Input.PostAsync(release, CancellationToken.None).ConfigureAwait(false);
            throw;
        }
        finally
        {
            control.EndOwnAction();
        }
    }

    /// <summary>What the action left: the element acted on, the focus, the title, and a window opened above.</summary>
    private async Task<ActionResult> AfterAsync(string done, ScreenRequest request, Target target, ElementToken window, ElementToken? acted, ScreenPolicy policy)
    {
        if (await TryResolveAsync(new WindowRef(target.Window.Id)).ConfigureAwait(false) is not { } after)
            return new ActionResult(done, request.Rung ?? 3)
            {
                Note = "Окна больше нет: оно закрылось после действия. Список окон — в ответе screen_apps.",
            };
        string? element = null;
        if (acted is { } token && await TrySingleAsync(token).ConfigureAwait(false) is { } node)
        {
            element = ElementOutline.Line(node, new OutlineOptions(configuration.Limits));
            Remember([new OutlineShown(token, ElementOutline.Fingerprint(node))], target.Window.Id);
        }
        var focus = await FocusFactsAsync(after with { IsOwnProcess = target.IsOwnProcess }, window).ConfigureAwait(false);
        var attributes = await TryAttributesAsync(window).ConfigureAwait(false);
        var opened = WindowAbove.Opened(await WindowsAboveAsync(after, policy).ConfigureAwait(false));
        return new ActionResult(done, request.Rung ?? 3)
        {
            Element = element,
            Focused = focus is null ? null
                : focus.Token.Ref + " " + focus.Attributes.DisplayRole
                  + (focus.Label.Length > 0 ? " " + ScreenText.Quoted(focus.Label, configuration.Limits.LabelLength) : ""),
            WindowTitle = ScreenText.Clean(attributes?.Title ?? after.Window.Title ?? "", configuration.Limits.TitleLength),
            Note = opened.Length > 0 ? opened : null,
        };
    }

    /// <summary>Writes the call's journal entry: what it was, where, who let it through and how it ended.</summary>
    private Task RecordAsync(ScreenCall call, Trace trace, ScreenOutcome<ScreenResult> result)
    {
        var error = result.Error;
        return journal.RecordAsync(new ScreenJournalEntry
        {
            CallId = call.Id,
            Action = call.Request.Action,
            Summary = trace.Summary,
            Place = trace.Place,
            ApplicationId = trace.ApplicationId,
            Rung = call.Request.Rung,
            ChatId = call.ChatId,
            TurnId = call.TurnId,
            Actor = call.Actor,
            ApprovedBy = trace.ApprovedBy,
            Outcome = error is null ? ScreenJournalOutcome.Ok
                : error.Code == ScreenErrorCode.Denied ? ScreenJournalOutcome.Denied
                : ScreenJournalOutcome.Failed,
            ErrorCode = error is null ? null : ScreenErrorCodes.WireName(error.Code),
            Detail = error?.Message,
            At = now(),
        });
    }

    /// <summary>The program's windows once it has come forward, as screen_apps lists them.</summary>
    private async Task<string> WindowsAfterActivationAsync(string bundleId)
    {
        var wanted = bundleId.ToLowerInvariant();
        var started = now();
        IReadOnlyList<SystemWindow> windows = [];
        // A program just launched needs a moment for its first window.
        while (true)
        {
            var pids = (await systems.Applications.RunningApplicationsAsync(cancellation).ConfigureAwait(false))
                .Where(application => application.BundleId?.ToLowerInvariant() == wanted)
                .Select(application => application.Pid).ToHashSet();
            windows = [.. (await systems.Windows.WindowsAsync(cancellation).ConfigureAwait(false))
                .Where(window => pids.Contains(window.Pid) && window.OnScreen && IsRegular(window))];
            if (windows.Count > 0 || now() - started >= configuration.ActivationWait) break;
            await sleep(configuration.Settle).ConfigureAwait(false);
            CheckCancelled();
        }
        if (windows.Count == 0) return "Программа впереди, но её окон на экране пока нет.";
        return string.Join("\n", windows.Take(configuration.Limits.WindowsPerApplication).Select(window =>
            $"{new WindowRef(window.Id).Text} {ScreenText.Quoted(window.Title ?? "", configuration.Limits.TitleLength)} "
            + $"{Whole(window.Frame.Width)}×{Whole(window.Frame.Height)}"));
    }

    /// <summary>Puts a window of the program in a place on the screen it mostly stands on.</summary>
    private async Task<string> PlaceWindowAsync(WindowRef reference, WindowPlace place, string bundleId, ScreenPolicy policy, Trace trace)
    {
        var target = await ResolveAsync(reference).ConfigureAwait(false);
        if (!string.Equals(target.App.BundleId, bundleId, StringComparison.OrdinalIgnoreCase))
            throw new ScreenError(ScreenErrorCode.Unsupported, $"Окно {reference.Text} принадлежит другой программе. Список окон — в ответе screen_apps.");
        Admit(policy, target, new Page(null, target.Window.Title ?? ""), trace, isLook: false);
        var areas = await systems.Windows.WorkAreasAsync(cancellation).ConfigureAwait(false);
        var frame = target.Window.Frame;
        // The screen that holds most of the window; the first when it stands on none.
        var area = areas.OrderByDescending(item => item.Intersection(frame) is { } common ? common.Width * common.Height : 0)
            .Cast<ScreenRect?>().FirstOrDefault()
            ?? throw new ScreenError(ScreenErrorCode.Internal, "Не удалось узнать размер экрана.");
        var placed = place.Frame(area, frame.Size);
        var element = await AccessibilityWindowAsync(target).ConfigureAwait(false);
        await systems.Accessibility.SetFrameAsync(placed, element, cancellation).ConfigureAwait(false);
        control.SetTargetFrame(placed);
        return $"Окно {reference.Text} {place.Title()}: {Whole(placed.Width)}×{Whole(placed.Height)} точек.";
    }

    /// <summary>Captures the windows and hands the joined picture to the person.</summary>
    private async Task<string> TakeScreenshotAsync(IReadOnlyList<WindowRef> windows, ScreenPolicy policy, Trace trace)
    {
        await RequireAsync(new SystemPermission.ScreenRecording()).ConfigureAwait(false);
        var images = new List<ScreenImage>();
        foreach (var reference in windows)
        {
            var target = await ResolveAsync(reference).ConfigureAwait(false);
            // Every window is admitted on its own: a closed program's window never reaches the picture.
            Admit(policy, target, new Page(null, target.Window.Title ?? ""), trace, isLook: true);
            images.Add(await CaptureAsync(target.Window.Id).ConfigureAwait(false));
        }
        return await DeliverAsync(images, images.Count == 1 ? "Снимок окна" : $"Снимок окон ({images.Count})").ConfigureAwait(false);
    }

    /// <summary>Joins screenshots made earlier, by their file names, into one picture.</summary>
    private async Task<string> JoinScreenshotsAsync(IReadOnlyList<string> names, Trace trace)
    {
        var images = new List<ScreenImage>();
        foreach (var name in names)
        {
            var png = await systems.Screenshots.StoredAsync(name, cancellation).ConfigureAwait(false);
            images.Add((png is null ? null : ScreenshotComposer.ImageFromPng(png))
                ?? throw new ScreenError(ScreenErrorCode.NotFound, $"Снимка {ScreenText.Quoted(name, 80)} нет среди сделанных."));
        }
        return await DeliverAsync(images, $"Снимки соединены ({images.Count})").ConfigureAwait(false);
    }
}
