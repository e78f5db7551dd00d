
/*
 * Turns the target window into what a caller sees: screenshots with recognized text, outlines of
 * its accessibility elements, and the facts read before an action. Each window has a session,
 * keyed by window id. It holds the tokens shown so far with their fingerprints and first-seen
 * order, the last recognized text lines, and bookkeeping about the last look. DescribeAsync,
 * PointFactsAsync and FocusFactsAsync record shown elements through Remember. SnapshotAsync stores
 * the recognized lines that PointFactsAsync later searches for nearby text. SnapshotAsync and
 * DescribeAsync finish with Looked. Optional reads turn a SystemFailure into null or a skip, and
 * required reads pass it through Translate as a ScreenError.
 */
namespace Zenvivia.Core.Screen;

/// <summary>
/// Screen use-cases over the system boundary: snapshots, outline and action checking.
/// </summary>
public sealed partial class ScreenExecutor
{
    /// <summary>
    /// Lists at most Limits.WindowsPerApplication windows of the process and skips any window whose
    /// attributes cannot be read. With includingSheets, each window's AXSheet children follow it in
    /// the list with a null URL. A SystemFailure while listing children drops only that window's
    /// sheets, and the window itself stays a candidate.
    /// </summary>
    private async Task<IReadOnlyList<WindowCandidate>> WindowCandidatesAsync(int pid, bool includingSheets)
    {
        var result = new List<WindowCandidate>();
        var tokens = await systems.Accessibility.WindowsAsync(pid, cancellation).ConfigureAwait(false);
        foreach (var token in tokens.Take(configuration.Limits.WindowsPerApplication))
        {
            var attributes = await TryAttributesAsync(token).ConfigureAwait(false);
            if (attributes is null) continue;
            result.Add(new WindowCandidate(
                new WindowGeometry.Candidate(token, attributes.Frame, attributes.Title),
                attributes.Url));
            // Windows reporting no children are not asked for them, which saves a call per plain
            // window.
            if (!includingSheets || attributes.ChildCount <= 0) continue;
            IReadOnlyList<ElementToken> children;
            try
            {
                children = await systems.Accessibility.ChildrenAsync(token, 24, cancellation).ConfigureAwait(false);
            }
            catch (SystemFailure)
            {
                continue;
            }
            foreach (var child in children)
            {
                var childAttributes = await TryAttributesAsync(child).ConfigureAwait(false);
                if (childAttributes?.Role == "AXSheet")
                    result.Add(new WindowCandidate(
                        new WindowGeometry.Candidate(child, childAttributes.Frame, childAttributes.Title),
                        null));
            }
        }
        return result;
    }

    private async Task<ElementToken> AccessibilityWindowAsync(Target target)
    {
        // Built before the try so that both the translated failure and the final NotFound can name
        // the window.
        var reference = new WindowRef(target.Window.Id).Text;
        try
        {
            var candidates = await WindowCandidatesAsync(target.App.Pid, false).ConfigureAwait(false);
            // First pass compares against top-level windows only. The sheet pass runs only when
            // this finds nothing, so a plain window match never pays for reading children.
            var match = WindowGeometry.Match(
                target.Window, [.. candidates.Select(item => item.Candidate)], 3);
            if (match.HasValue) return match.Value;
            // A focused sheet (a save panel) belongs to its window.
            candidates = await WindowCandidatesAsync(target.App.Pid, true).ConfigureAwait(false);
            match = WindowGeometry.Match(
                target.Window, [.. candidates.Select(item => item.Candidate)], 3);
            if (match.HasValue) return match.Value;
        }
        catch (SystemFailure failure)
        {
            // Any SystemFailure from either pass ends the search here. No match in both passes
            // falls through to NotFound, which advises a snapshot instead.
            throw Translate(failure, $"Окна {reference}");
        }
        throw new ScreenError(ScreenErrorCode.NotFound, $"Программа не сообщает об элементах окна {reference}. Посмотрите его снимком: screen_snapshot.");
    }

    private async Task<Page> ReadPageAsync(ElementToken window, string fallbackTitle)
    {
        // The attribute read tolerates failure, but a failure from PageUrlAsync is not caught here
        // and reaches the caller.
        var attributes = await TryAttributesAsync(window).ConfigureAwait(false);
        var document = await reader.PageUrlAsync(window, cancellation).ConfigureAwait(false);
        var title = attributes?.Title;
        // A null or empty window title falls back to fallbackTitle. For example, an attribute read
        // that returned null gives the fallback.
        return new Page(document, string.IsNullOrEmpty(title) ? fallbackTitle : title);
    }

    /// <summary>
    /// Null page title and null bundle id become empty strings, so the header never carries null
    /// text.
    /// </summary>
    private WindowHeader Header(Target target, Page page) => new(
        new WindowRef(target.Window.Id),
        ScreenText.Clean(page.Title ?? "", configuration.Limits.TitleLength),
        ScreenText.Clean(target.App.Name, configuration.Limits.TitleLength),
        target.App.BundleId ?? "",
        target.Window.Frame.Size);

    /// <summary>
    /// Creates the session on first use and stores it, so later calls for the same window id share
    /// its state.
    /// </summary>
    private WindowSession Session(uint window)
    {
        if (!sessions.TryGetValue(window, out var session))
        {
            session = new WindowSession();
            sessions[window] = session;
        }
        return session;
    }

    /// <summary>
    /// ShownOrder keeps each token once, in order of first sighting. A token seen again gets its
    /// fingerprint refreshed but keeps its place, so eviction drops the earliest first-seen tokens,
    /// not the least recently seen.
    /// </summary>
    private void Remember(IEnumerable<OutlineShown> shown, uint window)
    {
        var session = Session(window);
        foreach (var element in shown)
        {
            if (!session.Shown.ContainsKey(element.Token)) session.ShownOrder.Add(element.Token);
            session.Shown[element.Token] = element.Fingerprint;
        }
        // A window can grow to thousands of named elements; the oldest fall off first.
        if (session.ShownOrder.Count <= 6000) return;
        // Example: 6010 tokens gives dropped = 10. The first ten tokens lose their Shown and
        // Attempted entries, and then the same ten leave ShownOrder, leaving 6000.
        var dropped = session.ShownOrder.Count - 6000;
        foreach (var token in session.ShownOrder.Take(dropped))
        {
            session.Shown.Remove(token);
            session.Attempted.Remove(token);
        }
        session.ShownOrder.RemoveRange(0, dropped);
    }

    /// <summary>Снимок окна: картинка программы и распознанный мелкий текст в его координатах.</summary>
    private async Task<SnapshotResult> SnapshotAsync(SnapshotRequest request, Target target, Page page)
    {
        var limits = configuration.Limits;
        // Read before any await, so Looked records the intervention count as it stood when the
        // snapshot began.
        var interventions = control.Snapshot.Interventions;
        ScreenImage image;
        try
        {
            image = await CaptureAsync(target.Window.Id).ConfigureAwait(false);
        }
        catch (SystemFailure failure)
        {
            // A failure to capture fails the whole snapshot. There is no image-less result without
            // a capture.
            throw Translate(failure, "Окна");
        }
        IReadOnlyList<RecognizedText> recognized;
        try
        {
            recognized = await systems.Recognition.RecognizeAsync(image, cancellation).ConfigureAwait(false);
        }
        catch (SystemFailure failure)
        {
            throw Translate(failure, "Текста на снимке");
        }
        var windowSize = target.Window.Frame.Size;
        // Recognized text is reduced to lines within the window size and limits. textTruncated
        // reports that the limits cut some off.
        var (lines, textTruncated) = WindowGeometry.TextLines(recognized, windowSize, limits);
        SnapshotImage? picture = null;
        // The scale is computed even when no image is requested, so the response always carries
        // one. An encoded image replaces it with the encoder's own scale.
        var scale = ImageCoding.TargetSize(windowSize, limits.ImageEdge).Item2;
        if (request.IncludeImage)
        {
            // Encode yielding no pair ends the request with Internal, and the message suggests
            // retrying with image=false.
            if (ImageCoding.Encode(image, windowSize, limits) is not (var encoded, var encodedScale))
                throw new ScreenError(ScreenErrorCode.Internal, "Не удалось подготовить изображение окна. Запросите снимок без изображения: image=false.");
            picture = encoded;
            scale = encodedScale;
        }
        // Replaces the previous recognized lines of this window. PointFactsAsync reads them for
        // nearby text until the next snapshot.
        Session(target.Window.Id).Recognized = lines;
        Looked(target.Window.Id, interventions);
        return new SnapshotResult(Header(target, page), picture, scale, lines, textTruncated);
    }

    private async Task<ScreenImage> CaptureAsync(uint windowId)
    {
        // Only a return or an uncaught exception ends this loop. With a Failed kind, attempts 1
        // and 2 wait and retry, and the third failure, like any other kind, propagates.
        for (var attempt = 1;; attempt += 1)
        {
            try
            {
                return await systems.Capture.CaptureAsync(windowId, configuration.Limits.CaptureEdge, cancellation).ConfigureAwait(false);
            }
            catch (SystemFailure failure) when (failure.Kind == SystemFailureKind.Failed && attempt < 3)
            {
                // A fading transient can still be on screen when the program asks; the image is
                // what it will ask about, so wait for the screen to settle before looking again.
                var gap = TimeSpan.FromSeconds(0.3);
                // Waits the longer of configuration.Settle and 0.3 seconds. For example, a Settle
                // of 0.1 s still waits 0.3 s.
                await sleep(configuration.Settle > gap ? configuration.Settle : gap).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Записывает осмотр окна. Пока других действий не было с этого осмотра, ссылки из
    /// описания годятся и без нового: так работает цикл «нашёл и значёк, и ссылку в одном
    /// описании — нажал по ссылке». Иначе ссылка это могла быть уже другая.
    /// </summary>
    private void Looked(uint window, int interventions)
    {
        var session = Session(window);
        // The time comes from the injected now clock, so it follows whatever clock the executor
        // was built with.
        session.LastLookAt = now();
        // The reset lets references from the outline just produced be used without another look
        // until an action sets this again.
        session.ActedSinceLook = false;
        session.InterventionsAtLook = interventions;
    }

    private async Task<ElementFacts?> TryElementFactsAsync(ElementToken token, uint windowId)
    {
        try
        {
            // Reads without the flag that the Press path passes as true. Only SystemFailure
            // becomes null, and other exceptions still propagate.
            return await ReadElementFactsAsync(token, windowId, false).ConfigureAwait(false);
        }
        catch (SystemFailure)
        {
            return null;
        }
    }

    /// <summary>
    /// Walks parents from token until it reaches window, at most 80 steps. A repeated token, a
    /// missing parent or running out of steps gives false. A SystemFailure from ParentAsync is not
    /// caught here and reaches the caller.
    /// </summary>
    private async Task<bool> BelongsAsync(ElementToken token, ElementToken window)
    {
        var current = token;
        var seen = new HashSet<ElementToken>();
        for (var step = 0; step < 80; step++)
        {
            if (current == window) return true;
            if (!seen.Add(current)) return false;
            var parent = await systems.Accessibility.ParentAsync(current, cancellation).ConfigureAwait(false);
            if (parent is not { } next) return false;
            current = next;
        }
        return false;
    }

    /// <summary>
    /// Окна, сквозь которые щелчок проходит к цели: если точка лежит на рабочей области,
    /// к переданным добавляются неосновные окна оболочки рабочего стола.
    /// </summary>
    private async Task<IReadOnlySet<uint>> ClickThroughWindowsAsync(ScreenPoint global, Target target, IReadOnlyList<RunningApplication> running, IReadOnlySet<uint> passthrough)
    {
        var areas = await systems.Windows.WorkAreasAsync(cancellation).ConfigureAwait(false);
        // A point outside every work area leaves passthrough untouched and returns the same set
        // instance.
        if (!areas.Any(area => area.Contains(global))) return passthrough;
        // Only the bundle id is lowercased, so ShellProcess has to be written in lowercase to
        // match. Applications with no bundle id never match.
        var shells = running.Where(application => application.BundleId?.ToLowerInvariant() == ShellProcess)
            .Select(application => application.Pid).ToHashSet();
        // The set is copied, so the caller's passthrough set is never changed.
        var firm = new HashSet<uint>(passthrough);
        foreach (var item in target.Windows)
            if (item.Layer is not 0 && shells.Contains(item.Pid)) firm.Add(item.Id);
        return firm;
    }

    /// <summary>Что лежит в точке окна программы: связка элементов по порядку и окна, перекрывающие программу.</summary>
    private async Task<PointFacts> PointFactsAsync(ScreenPoint point, Target target, ElementToken window, IReadOnlySet<uint> passthrough, ScreenPolicy policy, bool isDropPoint = false)
    {
        var frame = target.Window.Frame;
        // Converts from window coordinates to screen coordinates. For example, a frame at (100,
        // 200) and a point (10, 20) give (110, 220).
        var global = new ScreenPoint(frame.MinX + point.X, frame.MinY + point.Y);
        // An outside point that is not a drop returns before any system call is made.
        if (!new ScreenRect(ScreenPoint.Zero, frame.Size).Contains(point) && !isDropPoint)
            return new PointFacts(point) { IsInsideWindow = false };
        var running = await systems.Applications.RunningApplicationsAsync(cancellation).ConfigureAwait(false);
        if (!new ScreenRect(ScreenPoint.Zero, frame.Size).Contains(point))
        {
            // A drop may legitimately land outside the window frame: the whole desktop is answered.
            var firmPassthrough = await ClickThroughWindowsAsync(global, target, running, passthrough).ConfigureAwait(false);
            // The desktop case considers only regular windows. If no window is found, or its
            // process is not in the running list, the answer is the desktop.
            var under = WindowGeometry.Topmost(global, [.. target.Windows.Where(IsRegular)], firmPassthrough);
            var who = under is null ? null : running.FirstOrDefault(application => application.Pid == under.Pid);
            if (under is null || who is null) return new PointFacts(point) { IsInsideWindow = false, Outside = new OutsideSpot.Desktop() };
            return new PointFacts(point) { IsInsideWindow = false, Outside = new OutsideSpot.Window(
                new AppIdentity(who.Pid, who.BundleId, who.Name), who.Pid == configuration.OwnProcessId, under.Title) };
        }
        string? coveredBy = null;
        WindowAbove? coverWindow = null;
        var firm = await ClickThroughWindowsAsync(global, target, running, passthrough).ConfigureAwait(false);
        // Unlike the drop case, every window of the target is considered here, so non-regular
        // windows can also cover the point.
        var top = WindowGeometry.Topmost(global, target.Windows, firm);
        // A null top also counts as covered. The name lookup then finds nothing, and the generic
        // text is used.
        if (top?.Id != target.Window.Id)
        {
            coveredBy = running.FirstOrDefault(application => application.Pid == top?.Pid)?.Name ?? "другая программа";
            // Details of the covering window are fetched only for a regular window of the same
            // application. coverWindow stays null if WindowsAboveAsync does not list it.
            if (top is not null && top.Pid == target.App.Pid && IsRegular(top))
            {
                var above = await WindowsAboveAsync(target, policy).ConfigureAwait(false);
                coverWindow = above.FirstOrDefault(item => item.Ref.Id == top.Id);
            }
        }
        var chain = new List<ElementFacts>();
        // The element chain is read only for an uncovered point, so a covered point has an empty
        // chain.
        if (coveredBy is null)
        {
            ElementToken? found;
            try
            {
                // A failed hit test leaves found null and the chain empty rather than failing the
                // request.
                found = await systems.Accessibility.ElementAtAsync(global, target.App.Pid, cancellation).ConfigureAwait(false);
            }
            catch (SystemFailure)
            {
                found = null;
            }
            // Elements that belong to some other window are ignored, so their references never
            // enter this window's session.
            if (found is { } start && await BelongsAsync(start, window).ConfigureAwait(false))
            {
                ElementToken? current = start;
                // Collects at most four elements, from the hit element upward. It stops at the
                // window itself, at a null parent or at an element whose facts cannot be read.
                for (var step = 0; step < 4; step++)
                {
                    if (current is not { } token || token == window) break;
                    var facts = await TryElementFactsAsync(token, target.Window.Id).ConfigureAwait(false);
                    if (facts is null) break;
                    chain.Add(facts);
                    current = await systems.Accessibility.ParentAsync(token, cancellation).ConfigureAwait(false);
                }
                // Remembering the chain lets its references be used later like those from an
                // outline, and setting ShownFingerprint marks each fact as just shown.
                Remember(chain.Select(facts => new OutlineShown(facts.Token, facts.Fingerprint)), target.Window.Id);
                chain = [.. chain.Select(facts => facts with { ShownFingerprint = facts.Fingerprint })];
            }
        }
        // Nearby text comes from the last snapshot of this window. A window never snapshotted has
        // no session lines and gives an empty list.
        IReadOnlyList<TextLine> recognized = sessions.TryGetValue(target.Window.Id, out var session) ? session.Recognized : [];
        return new PointFacts(point)
        {
            IsInsideWindow = true,
            CoveredBy = coveredBy,
            CoverWindow = coverWindow,
            Chain = chain,
            NearbyText = WindowGeometry.NearbyText(point, recognized, 6),
        };
    }

    /// <summary>Элемент окна, который поймал бы клавиатуру сейчас, если он принадлежит этому окну.</summary>
    private async Task<ElementFacts?> FocusFactsAsync(Target target, ElementToken window)
    {
        ElementToken token;
        try
        {
            // Null means the application reports no focused element. A SystemFailure is treated
            // the same way.
            if (await systems.Accessibility.FocusedElementAsync(target.App.Pid, cancellation).ConfigureAwait(false) is not { } found)
                return null;
            token = found;
        }
        catch (SystemFailure)
        {
            return null;
        }
        // Focus inside another window of the application gives null here. The Keyboard case checks
        // the focused window before calling this method.
        if (!await BelongsAsync(token, window).ConfigureAwait(false)) return null;
        if (await TryElementFactsAsync(token, target.Window.Id).ConfigureAwait(false) is not { } facts) return null;
        // The focused element is remembered like an outline entry, so its reference is usable in
        // the next request.
        Remember(new[] { new OutlineShown(token, facts.Fingerprint) }, target.Window.Id);
        return facts with { ShownFingerprint = facts.Fingerprint };
    }

    /// <summary>Прочитанные факты о цели действия.</summary>
    private async Task<(ActionFacts facts, Target target)> GatherAsync(ScreenRequest request, Target target, ElementToken window, ScreenPolicy policy)
    {
        switch (request)
        {
            // Press reads facts with the flag set to true and SetText with it false. Both name the
            // element in a translated failure.
            case ScreenRequest.Press(var press):
                try
                {
                    return (
                        new ActionFacts.Press(await ReadElementFactsAsync(press.Element, target.Window.Id, true).ConfigureAwait(false), press.Action),
                        target);
                }
                catch (SystemFailure failure)
                {
                    throw Translate(failure, $"Элемента {press.Element.Ref}");
                }
            case ScreenRequest.SetText(var setText):
                try
                {
                    return (
                        new ActionFacts.SetText(await ReadElementFactsAsync(setText.Element, target.Window.Id, false).ConfigureAwait(false), setText.Mode),
                        target);
                }
                catch (SystemFailure failure)
                {
                    throw Translate(failure, $"Элемента {setText.Element.Ref}");
                }
            case ScreenRequest.Pointer(var pointer):
                // The whole path is re-resolved: the window and whatever covers it change with time.
                target = await ResolveAsync(new WindowRef(target.Window.Id)).ConfigureAwait(false) with { IsOwnProcess = target.IsOwnProcess };
                // The control layer is given the freshly resolved frame before any point facts are
                // read.
                control.SetTargetFrame(target.Window.Frame);
                var passthrough = await indicator.PassthroughWindowIdsAsync().ConfigureAwait(false);
                if (pointer.Kind == PointerKind.Draw)
                {
                    // The whole drawing is checked before the mouse takes its first step.
                    var bounds = new ScreenRect(ScreenPoint.Zero, target.Window.Frame.Size);
                    // Every point of every stroke must lie inside the window. A single point
                    // outside rejects the whole drawing, and the message reports its coordinates
                    // in whole numbers.
                    foreach (var point in pointer.Strokes.SelectMany(stroke => stroke))
                        if (!bounds.Contains(point))
                            throw new ScreenError(ScreenErrorCode.Unsupported,
                                $"Рисунок выходит за окно: точка {Whole(point.X)}, {Whole(point.Y)}, а окно — {Whole(bounds.Width)}×{Whole(bounds.Height)} точек. Координаты считаются от левого верхнего угла окна.");
                    var starts = new List<PointFacts>();
                    // Only the first point of each non-empty stroke gets point facts. Empty
                    // strokes add nothing.
                    foreach (var stroke in pointer.Strokes)
                        if (stroke.Count > 0)
                            starts.Add(await PointFactsAsync(stroke[0], target, window, passthrough, policy).ConfigureAwait(false));
                    return (new ActionFacts.Pointer(PointerKind.Draw, starts), target);
                }
                var points = new List<PointFacts>
                {
                    await PointFactsAsync(pointer.Point, target, window, passthrough, policy).ConfigureAwait(false),
                };
                // A drag with a destination reads a second point marked as a drop, which may lie
                // outside the window. A drag without one gets only its start.
                if (pointer.Kind == PointerKind.Drag && pointer.Destination is { } drop)
                    points.Add(await PointFactsAsync(drop, target, window, passthrough, policy, isDropPoint: true).ConfigureAwait(false));
                return (new ActionFacts.Pointer(pointer.Kind, points), target);
            case ScreenRequest.Keyboard(var keyboard):
                var focused = await TryFocusedWindowAsync(target.App.Pid).ConfigureAwait(false);
                // Keys go to the application's focused window, so typing is refused unless that is
                // the target window.
                if (focused != window)
                {
                    // When another window of the application holds focus, the error names that
                    // window and passes on its advice. Otherwise a generic stale error asks for a
                    // new look.
                    var nested = await FocusHolderAsync(target, policy).ConfigureAwait(false);
                    if (nested is not null)
                        throw new ScreenError(ScreenErrorCode.Stale,
                            $"Фокус программы перешёл в другое её окно — {nested.Named}: клавиши попали бы в него. Работайте с ним: {nested.Advice}");
                    throw new ScreenError(ScreenErrorCode.Stale,
                        "Фокус программы перешёл в другое окно: клавиши попали бы не туда. Посмотрите окно заново.");
                }
                // The focused element may be null, and keyboard facts are still returned in that
                // case.
                var end = await FocusFactsAsync(target, window).ConfigureAwait(false);
                return (new ActionFacts.Keyboard(keyboard.Input, end), target);
            default:
                // Every other request kind gathers nothing and is treated as a plain look.
                return (new ActionFacts.Look(), target);
        }
    }

    /// <summary>
    /// Formats coordinates in error messages the same way ScreenJson does.
    /// </summary>
    private static string Whole(double value) => ScreenJson.Whole(value);

    /// <summary>Описание окна: ссылка, заголовок, справка об элементах и нужен ли снимок.</summary>
    private async Task<DescribeResult> DescribeAsync(DescribeRequest request, Target target, ElementToken window, Page page)
    {
        var limits = configuration.Limits;
        // Read before the tree scan, like in SnapshotAsync, so Looked records the count from the
        // start of the describe.
        var interventions = control.Snapshot.Interventions;
        ElementToken root;
        bool includeRoot;
        if (request.Root is { } specified)
        {
            // An explicit root must still be in this window's Shown map. A token evicted by
            // Remember's cap, or never shown, is rejected with NotFound.
            if (sessions.TryGetValue(target.Window.Id, out var session) && session.Shown.ContainsKey(specified))
            {
                root = specified;
                includeRoot = true;
            }
            else
            {
                throw new ScreenError(ScreenErrorCode.NotFound, $"Элемента {specified.Ref} нет в описании этого окна. Возьмите ссылку из ответа screen_describe.");
            }
        }
        else if (request.Scope == DescribeScope.Menu)
        {
            try
            {
                // The NotFound raised here is not a SystemFailure, so the catch below lets it
                // through unchanged.
                if (await systems.Accessibility.MenuBarAsync(target.App.Pid, cancellation).ConfigureAwait(false) is not { } bar)
                    throw new ScreenError(ScreenErrorCode.NotFound, $"У программы {ScreenText.Named(target.App.Name, 60)} нет строки меню.");
                root = bar;
            }
            catch (SystemFailure failure)
            {
                throw Translate(failure, "Строки меню");
            }
            includeRoot = false;
        }
        else
        {
            root = window;
            includeRoot = false;
        }
        ElementTree scan;
        try
        {
            // A SystemFailure while reading the tree names the element when a root was given, and
            // the window otherwise.
            scan = await reader.TreeAsync(root, ReadLimits.From(limits), cancellation).ConfigureAwait(false);
        }
        catch (SystemFailure failure)
        {
            throw Translate(failure, request.Root is { } element ? $"Элемента {element.Ref}" : "Окна");
        }
        // Menu filtering applies only to a whole menu bar. A menu scope with an explicit root is
        // rendered unfiltered.
        var pruned = request.Scope == DescribeScope.Menu && request.Root is null
            ? MenuFilter.Pruned(scan.Root)
            : scan.Root;
        var outline = ElementOutline.Render(pruned, includeRoot,
            new OutlineOptions(limits, request.Query, request.Scope == DescribeScope.Menu));
        // Only elements the outline actually shows are remembered. Elements cut by the limits or
        // the query get no usable reference.
        Remember(outline.Shown, target.Window.Id);
        Looked(target.Window.Id, interventions);
        string? note = null;
        // An empty outline gets a note. With a query it says nothing matched, and without one it
        // points to a snapshot.
        if (outline.Text.Length == 0)
        {
            note = request.Query is not null
                ? "По этому запросу в окне ничего не найдено."
                : "Программа не сообщает об элементах этого окна. Посмотрите его снимком: screen_snapshot.";
        }
        // The result counts as truncated if either the rendering or the tree read was cut short.
        return new DescribeResult(
            Header(target, page), request.Scope, outline.Text,
            outline.ShownCount, outline.TotalCount, outline.Truncated || scan.Truncated, note);
    }
}
