/*
 * Checks the screen-control rules, both through the ScreenDesk harness and through the pure
 * helpers for keys, pointer plans, stroke paths, outlines, capture plans and image coding. The
 * async tests pass a tool name and a JsonObject of arguments to desk.CallAsync, whose outcome
 * carries an error and a report, or to desk.DataAsync, whose return value goes to ScreenDesk.Ref.
 * A press or set_text therefore needs a screen_describe first, because element references come out
 * of its result. When an action needs approval, the call is started without awaiting it.
 * ScreenJobTests.RequestAsync then waits for the pending request, and desk.Bridge answers it
 * before the call is awaited.
 */
using System.Text.Json.Nodes;
using Xunit;
using Zenvivia.Core.Screen;
using Zenvivia.StubDesktop;

namespace Zenvivia.Tests.Screen;

/// <summary>The screen rules that can go wrong: the gate, keys, pointer plans, outlines, captures, approvals, pauses.</summary>
public sealed class ScreenRuleTests
{
    [Fact]
    public async Task GateRefusesClosedProgramsViewOnlyActionsAndSecretFields()
    {
        // AllowsAllApps is switched on so that the refusals below come from the gate's own rules
        // and not from a missing grant.
        using var desk = new ScreenDesk();
        desk.Policy = desk.Policy with { AllowsAllApps = true };
        // A window reference is the letter w followed by the window's numeric id. The keepass.exe
        // window is refused even with every app allowed, and the report credits the refusal to a
        // rule rather than to a person's answer.
        var vault = await desk.CallAsync("screen_describe", new() { ["window"] = "w" + desk.Desktop.WindowOf("keepass.exe").Id });
        Assert.Equal(ScreenErrorCode.Denied, vault.Result.Error!.Code);
        Assert.Equal(ScreenApprovalSource.Rule, vault.Report.ApprovedBy);

        // A field whose Subrole marks it as secure text is added to the notepad window. Describe
        // then lists it, and setting text in it must be denied with a message that mentions a
        // password.
        desk.Desktop.WindowOf("notepad.exe").Add(new DesktopElement("AXTextField", "Пароль") { Subrole = "AXSecureTextField", Frame = new(300, 530, 200, 28) });
        var described = await desk.DataAsync("screen_describe", new() { ["window"] = desk.Notepad });
        var secret = await desk.CallAsync("screen_set_text", new() { ["window"] = desk.Notepad, ["element"] = ScreenDesk.Ref(described, "SecureTextField"), ["text"] = "1234" });
        Assert.Equal(ScreenErrorCode.Denied, secret.Result.Error!.Code);
        Assert.Contains("пароля", secret.Result.Error.Message);

        // Narrowing notepad.exe to View access turns a press into a denial that the report credits
        // to the access mode. The element's press counter of zero shows that nothing reached the
        // desktop. The earlier describe result is reused, so references stay valid across the
        // policy change.
        desk.Policy = desk.Policy with { Apps = [new AppGrant("notepad.exe", ScreenAccessLevel.View)] };
        var viewOnly = await desk.CallAsync("screen_press", new() { ["window"] = desk.Notepad, ["element"] = ScreenDesk.Ref(described, "Сохранить") });
        Assert.Equal(ScreenErrorCode.Denied, viewOnly.Result.Error!.Code);
        Assert.Equal(ScreenApprovalSource.Mode, viewOnly.Report.ApprovedBy);
        Assert.Equal(0, desk.Desktop.Element("notepad.exe", "Сохранить").Presses);
    }

    [Fact]
    public async Task PastingWhatThePersonCopiedAsksWhatTheAssistantCopiedDoesNot()
    {
        using var desk = new ScreenDesk();
        var described = await desk.DataAsync("screen_describe", new() { ["window"] = desk.Notepad });
        var field = ScreenDesk.Ref(described, "TextArea");
        await desk.DataAsync("screen_set_text", new() { ["window"] = desk.Notepad, ["element"] = field, ["text"] = "мой текст" });
        await desk.DataAsync("screen_press", new() { ["window"] = desk.Notepad, ["element"] = field, ["action"] = "focus" });

        // PersonCopies fills the clipboard as if the person had copied. A cmd+v then raises an
        // approval request, and denying it makes the paste fail with Denied.
        desk.Desktop.PersonCopies("чужое");
        var paste = desk.CallAsync("screen_keys", new() { ["window"] = desk.Notepad, ["keys"] = new JsonArray("cmd+v") });
        var request = await ScreenJobTests.RequestAsync(desk);
        desk.Bridge.Answer(request.Id, ScreenApprovalAnswer.Deny);
        Assert.Equal(ScreenErrorCode.Denied, (await paste).Result.Error!.Code);

        // Once the assistant itself has copied with cmd+c, cmd+v runs without a request. The
        // expected value shows the field's whole text pasted after the existing text.
        await desk.DataAsync("screen_keys", new() { ["window"] = desk.Notepad, ["keys"] = new JsonArray("cmd+c") });
        await desk.DataAsync("screen_keys", new() { ["window"] = desk.Notepad, ["keys"] = new JsonArray("cmd+v") });
        Assert.Equal("мой текстмой текст", desk.Desktop.WindowOf("notepad.exe").Root.Children[0].Value);
    }

    [Fact]
    public void KeyChordsParseStrictlyAndPrintCanonically()
    {
        // Parsing ignores case. The canonical Text puts shift before cmd, while Display shows cmd
        // as Ctrl.
        Assert.Equal("shift+cmd+s", KeyChord.Parse("CMD+Shift+S")!.Value.Text);
        Assert.Equal("Ctrl+Shift+S", KeyChord.Parse("cmd+shift+s")!.Value.Display);
        // Aliases resolve to named keys, here enter to Return. f10 yields VirtualKey 0x79.
        Assert.Equal(KeyChord.Of(NamedKey.Return), KeyChord.Parse("enter"));
        Assert.Equal(KeyChord.Of(NamedKey.PageDown), KeyChord.Parse("pagedown"));
        Assert.Equal((ushort)0x79, KeyChord.Parse("f10")!.Value.VirtualKey);
        // Malformed chords return null rather than throwing. This covers a modifier given twice
        // under two spellings, an empty key after the plus, spaces around the plus, and an unknown
        // modifier.
        Assert.Null(KeyChord.Parse("cmd+command+t"));
        Assert.Null(KeyChord.Parse("cmd++"));
        Assert.Null(KeyChord.Parse("cmd + t"));
        Assert.Null(KeyChord.Parse("hyper+t"));
    }

    [Fact]
    public void KeyPolicyForbidsSystemChordsAndAsksBeforeEnterOnAControl()
    {
        // ctrl+alt+del is forbidden outright. A bare Return needs confirmation when a control has
        // focus but is allowed in a TextInput(true). cmd+return in a TextInput(false) asks for
        // confirmation and classes the action as Send.
        Assert.IsType<KeyVerdict.Forbidden>(KeyPolicy.Verdict(KeyChord.Parse("ctrl+alt+del")!.Value, new FocusKind.Other()));
        Assert.IsType<KeyVerdict.Confirm>(KeyPolicy.Verdict(KeyChord.Of(NamedKey.Return), new FocusKind.Control()));
        Assert.IsType<KeyVerdict.Allow>(KeyPolicy.Verdict(KeyChord.Of(NamedKey.Return), new FocusKind.TextInput(true)));
        Assert.Equal(IrreversibleKind.Send, Assert.IsType<KeyVerdict.Confirm>(KeyPolicy.Verdict(KeyChord.Parse("cmd+return")!.Value, new FocusKind.TextInput(false))).Kind);
    }

    [Fact]
    public void PointerPlansDragThroughWaypointsAndReleaseWhatIsHeld()
    {
        // A drag from (0,0) to (80,0) becomes chunks of events. The moves step in 10-pixel
        // waypoints, 10 through 80, and the last event of the last chunk releases the left button
        // at the end point.
        var plan = SyntheticPlan.Pointer(PointerKind.Drag, new ScreenPoint(0, 0), new ScreenPoint(80, 0), null);
        var drags = plan.SelectMany(chunk => chunk).OfType<SyntheticEvent.MouseDrag>().Select(drag => drag.To.X).ToList();
        Assert.Equal([10, 20, 30, 40, 50, 60, 70, 80], drags);
        Assert.Equal(new SyntheticEvent.MouseUp(MouseButton.Left, new ScreenPoint(80, 0), 1), plan[^1][^1]);

        // Taking only the first four chunks acts like a plan cut short. Cleanup returns exactly
        // one MouseUp at the last position those chunks reached, (20,0).
        var halfway = plan.Take(4).SelectMany(chunk => chunk).ToList();
        Assert.Equal([new SyntheticEvent.MouseUp(MouseButton.Left, new ScreenPoint(20, 0), 1)], SyntheticPlan.Cleanup(halfway));
        var chord = KeyChord.Parse("cmd+a")!.Value;
        // A key left down is released by the matching key-up, with the same chord and false.
        Assert.Equal([new SyntheticEvent.Key(chord, false)], SyntheticPlan.Cleanup([new SyntheticEvent.Key(chord, true)]));

        // "ab\r\ncd" yields three chunks, and the middle one starts with a Return key press. So
        // CRLF counts as a single Return, not two line breaks.
        var typing = SyntheticPlan.Typing("ab\r\ncd");
        Assert.Equal(3, typing.Count);
        Assert.Equal(new SyntheticEvent.Key(KeyChord.Of(NamedKey.Return), true), typing[1][0]);
    }

    [Fact]
    public void StrokePathsSplitIntoStrokesAndRefuseBadInput()
    {
        // M starts a new stroke, while L and V extend the current one. "M 0 0 L 10 0" ends at
        // (10,0), and "M 5 5 V 15" keeps x at 5 and ends at (5,15).
        var strokes = StrokePath.Parse("M 0 0 L 10 0 M 5 5 V 15");
        Assert.Equal(2, strokes.Count);
        Assert.Equal(new ScreenPoint(10, 0), strokes[0][^1]);
        Assert.Equal(new ScreenPoint(5, 15), strokes[1][^1]);
        // Input Parse cannot handle throws ScreenError with code Unsupported instead of returning
        // partial strokes.
        Assert.Equal(ScreenErrorCode.Unsupported, Assert.Throws<ScreenError>(() => StrokePath.Parse("L 10 10 X")).Code);

        var drawing = PointerRequest.Drawing(new WindowRef(1), strokes);
        Assert.Equal(PointerKind.Draw, drawing.Kind);
    }

    /// <summary>
    /// Builds a test node with a random positive token, so the nodes of one tree almost surely
    /// differ. Every node gets the same 10×10 frame, and only AXButton nodes carry the AXPress
    /// action.
    /// </summary>
    private static ElementNode Node(string role, string? title = null, params ElementNode[] children) =>
        new(new ElementToken((ulong)Random.Shared.NextInt64(1, long.MaxValue)), new ElementAttributes(role)
        {
            Title = title, Frame = new ScreenRect(0, 0, 10, 10), Actions = role == "AXButton" ? ["AXPress"] : [],
        }, children);

    [Fact]
    public void OutlinesFoldWrappersHideDecorationAndFollowQueries()
    {
        // The AXGroup wrapper holds two buttons and is folded away, and the scroll bar counts as
        // decoration and is hidden. With the root excluded, the three buttons are what remain.
        var root = Node("AXWindow", "Окно",
            Node("AXGroup", null, Node("AXButton", "Открыть"), Node("AXButton", "Закрыть")),
            Node("AXScrollBar", "Полоса"),
            Node("AXButton", "Справка"));
        var outline = ElementOutline.Render(root, includeRoot: false);
        Assert.Equal(3, outline.ShownCount);
        Assert.DoesNotContain("Полоса", outline.Text);
        Assert.DoesNotContain("Group", outline.Text);
        Assert.Equal(3, outline.Shown.Count);

        // The lowercase query "закр" matches the title "Закрыть", so matching ignores case. The
        // matched title appears quoted in the text.
        var found = ElementOutline.Render(root, false, new OutlineOptions(query: "закр"));
        Assert.Equal(1, found.ShownCount);
        Assert.Contains("\"Закрыть\"", found.Text);

        // MaxElements of 1 truncates the outline, and the text states how many were shown out of
        // the total: 1 of the 3 buttons.
        var cut = ElementOutline.Render(root, false, new OutlineOptions() with { MaxElements = 1 });
        Assert.True(cut.Truncated);
        Assert.Contains("показано 1 из 3", cut.Text);
    }

    [Fact]
    public void CapturePlansPadWindowsOffTheDisplayAndImagesKeepTheirBudget()
    {
        // The window starts at x -100 and is 400 wide, so only 300 pixels lie on the 1920-wide
        // display. The plan captures 300 wide and composes onto a 400-wide canvas at offset
        // (100,0), padding the part that was off the left edge.
        var plan = CapturePlan.Make(new ScreenRect(-100, 0, 400, 300), new ScreenRect(0, 0, 1920, 1080), 1, 3200)!;
        Assert.False(plan.CoversWindow);
        Assert.Equal((300, 400, new ScreenPoint(100, 0)), (plan.OutputWidth, plan.CanvasWidth, plan.Offset));
        Assert.Equal(400, plan.Compose(new ScreenImage(300, 300, new byte[300 * 300 * 4])).Width);
        // A window lying wholly to the right of the display gets no plan at all.
        Assert.Null(CapturePlan.Make(new ScreenRect(2000, 0, 100, 100), new ScreenRect(0, 0, 1920, 1080), 1, 3200));

        // Fitting 2880×1800 to a long side of 1568 gives a scale of 1568/2880 ≈ 0.5444, and 1800 ×
        // 0.5444 = 980.
        Assert.Equal((new ScreenSize(1568, 980), 0.5444444444444444), ImageCoding.TargetSize(new ScreenSize(2880, 1800), 1568));
        // Random bytes barely compress, so a 60,000-byte budget can only be met by shrinking the
        // image, which is why Scale drops below 1. A 10-byte budget cannot be met, and Encode
        // returns null.
        var noise = new byte[1000 * 800 * 4];
        Random.Shared.NextBytes(noise);
        var image = new ScreenImage(1000, 800, noise);
        var small = ImageCoding.Encode(image, new ScreenSize(1000, 800), ScreenLimits.Standard with { ImageBytes = 60_000 });
        Assert.True(small!.Value.Image.Data.Length <= 60_000);
        Assert.True(small.Value.Scale < 1);
        Assert.Null(ImageCoding.Encode(image, new ScreenSize(1000, 800), ScreenLimits.Standard with { ImageBytes = 10 }));
    }

    [Fact]
    public async Task AnUnansweredRequestExpiresAndAStopWithdrawsIt()
    {
        // With an ApprovalLifetime of 150 ms, the press on the delete element waits for an answer
        // that never comes. It ends in ApprovalTimeout and leaves no pending request behind.
        using var desk = new ScreenDesk(new ScreenExecutorConfiguration { Settle = TimeSpan.Zero, ApprovalLifetime = TimeSpan.FromMilliseconds(150) });
        var described = await desk.DataAsync("screen_describe", new() { ["window"] = desk.Notepad });
        var delete = new JsonObject { ["window"] = desk.Notepad, ["element"] = ScreenDesk.Ref(described, "Удалить") };
        var expired = await desk.CallAsync("screen_press", delete);
        Assert.Equal(ScreenErrorCode.ApprovalTimeout, expired.Result.Error!.Code);
        Assert.Empty(desk.Runtime.Approvals.Requests());

        // The second desk uses the default configuration. Once its request exists, Control.Stop
        // ends the press as Cancelled, withdraws the request and leaves the element unpressed.
        using var patient = new ScreenDesk();
        described = await patient.DataAsync("screen_describe", new() { ["window"] = patient.Notepad });
        var pressing = patient.CallAsync("screen_press", new() { ["window"] = patient.Notepad, ["element"] = ScreenDesk.Ref(described, "Удалить") });
        await ScreenJobTests.RequestAsync(patient);
        patient.Runtime.Control.Stop();
        var stopped = await pressing;
        Assert.Equal(ScreenErrorCode.Cancelled, stopped.Result.Error!.Code);
        Assert.Empty(patient.Runtime.Approvals.Requests());
        Assert.Equal(0, patient.Desktop.Element("notepad.exe", "Удалить файл").Presses);
    }

    [Fact]
    public async Task ThePersonsOwnInputPausesControlUntilResumed()
    {
        // PauseWait is 100 ms. The loop simulates the person's own input every 10 ms, up to 200
        // times, until control reports Paused.
        using var desk = new ScreenDesk(new ScreenExecutorConfiguration { Settle = TimeSpan.Zero, PauseWait = TimeSpan.FromMilliseconds(100) });
        var described = await desk.DataAsync("screen_describe", new() { ["window"] = desk.Notepad });
        for (var wait = 0; wait < 200 && desk.Runtime.Control.Snapshot.Phase != ControlPhase.Paused; wait++)
        {
            desk.Desktop.PersonActs();
            await Task.Delay(10);
        }
        Assert.Equal(ControlPhase.Paused, desk.Runtime.Control.Snapshot.Phase);

        var progress = new List<ScreenActionProgress>();
        // A press while paused fails with Paused and also reports a Paused update through the
        // progress list.
        var paused = await desk.CallAsync("screen_press", new() { ["window"] = desk.Notepad, ["element"] = ScreenDesk.Ref(described, "Сохранить") }, progress);
        Assert.Equal(ScreenErrorCode.Paused, paused.Result.Error!.Code);
        Assert.Contains(progress, update => update is ScreenActionProgress.Paused);

        // After Resume, a fresh describe supplies the reference, and the press reaches the element
        // exactly once.
        desk.Runtime.Control.Resume();
        described = await desk.DataAsync("screen_describe", new() { ["window"] = desk.Notepad });
        await desk.DataAsync("screen_press", new() { ["window"] = desk.Notepad, ["element"] = ScreenDesk.Ref(described, "Сохранить") });
        Assert.Equal(1, desk.Desktop.Element("notepad.exe", "Сохранить").Presses);
    }
}
