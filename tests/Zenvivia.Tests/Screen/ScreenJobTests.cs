/*
 * Runs each screen_* action end to end through a ScreenDesk, checking both the JSON answer and the
 * StandInDesktop's state afterwards. Each test builds and disposes its own desk. Answers are read
 * through DataAsync, which fails on an unsuccessful call, except where a refusal or a pending
 * approval is being tested, which go through CallAsync directly. RequestAsync polls the runtime's
 * approvals for the first pending request while a press waits on it.
 */
using Xunit;
using System.Text.Json.Nodes;
using Zenvivia.Core.Screen;

namespace Zenvivia.Tests.Screen;

/// <summary>Each screen_* job end to end through ScreenBridge and ScreenExecutor over the stand-in desktop.</summary>
public sealed class ScreenJobTests
{
    [Fact]
    public async Task AppsListsGrantedProgramsTheirWindowsAndPermissions()
    {
        using var desk = new ScreenDesk();
        var apps = await desk.DataAsync("screen_apps", []);
        // Listed apps follow the policy's grants; keepass.exe has no grant, so it is absent from
        // the list.
        var notepad = apps["apps"]!.AsArray().Single(app => app!["bundle_id"]!.GetValue<string>() == "notepad.exe")!;
        Assert.Equal(desk.Notepad, notepad["windows"]![0]!["window"]!.GetValue<string>());
        Assert.Equal("Без имени — Блокнот", notepad["windows"]![0]!["title"]!.GetValue<string>());
        Assert.Equal("granted", apps["permissions"]!["accessibility"]!.GetValue<string>());
        Assert.DoesNotContain(apps["apps"]!.AsArray(), app => app!["bundle_id"]!.GetValue<string>() == "keepass.exe");
    }

    [Fact]
    public async Task AllProgramsListsInstalledOnesButNeverClosedOnes()
    {
        using var desk = new ScreenDesk();
        // With no grants but AllowsAllApps set, notepad.exe is listed, keepass.exe still is not,
        // and msedge.exe shows up in the separate installed list.
        desk.Policy = desk.Policy with { Apps = [], AllowsAllApps = true };
        var apps = await desk.DataAsync("screen_apps", []);
        var listed = apps["apps"]!.AsArray().Select(app => app!["bundle_id"]!.GetValue<string>()).ToList();
        Assert.Contains("notepad.exe", listed);
        Assert.DoesNotContain("keepass.exe", listed);
        Assert.Contains(apps["installed"]!.AsArray(), app => app!["bundle_id"]!.GetValue<string>() == "msedge.exe");
    }

    [Fact]
    public async Task DescribeOutlinesTheWindowTheMenuAndAQuery()
    {
        using var desk = new ScreenDesk();
        var described = await desk.DataAsync("screen_describe", new() { ["window"] = desk.Notepad });
        var outline = described["outline"]!.GetValue<string>();
        Assert.Contains("Button \"Сохранить\"", outline);
        Assert.True(outline.Contains("CheckBox \"Перенос по словам\" = off"), outline);
        // The plain outline leaves out the menu bar; scope "menu" returns it instead.
        Assert.DoesNotContain("Файл", outline);

        var menu = await desk.DataAsync("screen_describe", new() { ["window"] = desk.Notepad, ["scope"] = "menu" });
        Assert.Contains("MenuBarItem \"Правка\"", menu["outline"]!.GetValue<string>());

        var found = await desk.DataAsync("screen_describe", new() { ["window"] = desk.Notepad, ["query"] = "сохран" });
        // A query narrows the outline to matching elements, one here.
        Assert.Equal(1, found["shown"]!.GetValue<int>());
    }

    [Fact]
    public async Task SnapshotGivesAJpegWithinTheLimits()
    {
        using var desk = new ScreenDesk();
        var snapshot = await desk.DataAsync("screen_snapshot", new() { ["window"] = desk.Notepad });
        var image = snapshot["image"]!;
        Assert.Equal("image/jpeg", image["mime"]!.GetValue<string>());
        // The snapshot is 800 wide, and its bytes must be within the size bounds and begin with
        // the first byte of a JPEG start marker.
        Assert.Equal(800, image["width"]!.GetValue<double>());
        var bytes = Convert.FromBase64String(image["data_b64"]!.GetValue<string>());
        Assert.True(bytes.Length is > 100 and <= 500_000);
        Assert.Equal(0xFF, bytes[0]);
    }

    [Fact]
    public async Task PressAndSetTextChangeTheElements()
    {
        using var desk = new ScreenDesk();
        var described = await desk.DataAsync("screen_describe", new() { ["window"] = desk.Notepad });
        // Pressing the checkbox sets its desktop value to "1", and the answer's after state shows
        // it as on.
        var pressed = await desk.DataAsync("screen_press", new() { ["window"] = desk.Notepad, ["element"] = ScreenDesk.Ref(described, "Перенос") });
        Assert.Equal("1", desk.Desktop.Element("notepad.exe", "Перенос по словам").Value);
        Assert.Contains("= on", pressed["after"]!["element"]!.GetValue<string>());

        var field = ScreenDesk.Ref(described, "TextArea");
        await desk.DataAsync("screen_set_text", new() { ["window"] = desk.Notepad, ["element"] = field, ["text"] = "Привет" });
        Assert.Equal("Привет", desk.Desktop.WindowOf("notepad.exe").Root.Children[0].Value);
    }

    [Fact]
    public async Task PointerClickFocusesWhatItHitsAndKeysTypeIntoIt()
    {
        using var desk = new ScreenDesk();
        var described = await desk.DataAsync("screen_describe", new() { ["window"] = desk.Notepad });
        var field = desk.Desktop.WindowOf("notepad.exe").Root.Children[0];
        // An element action through the field is tried first, as the ladder asks.
        await desk.DataAsync("screen_set_text", new() { ["window"] = desk.Notepad, ["element"] = ScreenDesk.Ref(described, "TextArea"), ["text"] = "" });
        // A snapshot without image data comes before the pointer click at window coordinates; the
        // click then focuses the field and leaves one indicator trail.
        await desk.DataAsync("screen_snapshot", new() { ["window"] = desk.Notepad, ["image"] = false });
        await desk.DataAsync("screen_pointer", new() { ["window"] = desk.Notepad, ["kind"] = "click", ["x"] = 200, ["y"] = 200 });
        Assert.Same(field, desk.Desktop.Focused);
        Assert.Single(desk.Indicator.Trails);

        await desk.DataAsync("screen_keys", new() { ["window"] = desk.Notepad, ["text"] = "abc" });
        Assert.Equal("abc", field.Value);
        // Named keys act on the focused field: backspace removes the last typed character.
        await desk.DataAsync("screen_keys", new() { ["window"] = desk.Notepad, ["keys"] = new JsonArray("backspace") });
        Assert.Equal("ab", field.Value);
    }

    [Fact]
    public async Task CommandsActivatePlaceShootAndJoin()
    {
        using var desk = new ScreenDesk();
        var launched = await desk.DataAsync("screen_command", new() { ["app"] = "msedge.exe", ["name"] = "activate" });
        // Activating an app by name returns output that names the launched program.
        Assert.Contains("Microsoft Edge", launched["output"]!.GetValue<string>());

        await desk.DataAsync("screen_command", new() { ["app"] = "notepad.exe", ["name"] = "place_window",
            ["params"] = new JsonObject { ["window"] = desk.Notepad, ["place"] = "left" } });
        // Placing the window on the left gives this exact frame at the desktop's origin.
        Assert.Equal(new ScreenRect(0, 0, 960, 1040), desk.Desktop.WindowOf("notepad.exe").Frame);

        var shot = await desk.DataAsync("screen_command", new() { ["app"] = "notepad.exe", ["name"] = "screenshot",
            ["params"] = new JsonObject { ["windows"] = desk.Notepad } });
        // With no upload hook set, the screenshot stays in the folder and the output says it
        // didn't reach the chat.
        Assert.Contains("В чат снимок не загрузился", shot["output"]!.GetValue<string>());
        // Uploaded into the chat the way the app wires it: through the files service of the signed-in client.
        await using var server = await Zenvivia.Tests.Chat.ChatSession.StartAsync();
        var uploads = new Zenvivia.Core.Chat.FilesService(server.Api);
        // The hook uploads the PNG through the chat session's files service and returns the file
        // id, which the output then builds into a link of the matched form.
        desk.Outbox.SetUpload(async (name, png, cancellation) => (await uploads.UploadAsync(name, "image/png", png, cancellation)).Id);
        await Task.Delay(5);
        var uploaded = await desk.DataAsync("screen_command", new() { ["app"] = "notepad.exe", ["name"] = "screenshot",
            ["params"] = new JsonObject { ["windows"] = desk.Notepad } });
        Assert.Matches(@"\[Снимок экрана\]\(/api/v1/files/[\w-]+/content/zenvivia-screenshot-[\d-]+\.png\)", uploaded["output"]!.GetValue<string>());
        var files = Directory.GetFiles(desk.Folder, "*.png").Select(Path.GetFileName).ToList();
        // Both screenshots, the one that failed to upload and the one that succeeded, remain as
        // PNG files in the folder.
        Assert.Equal(2, files.Count);

        var joined = await desk.DataAsync("screen_command", new() { ["app"] = "notepad.exe", ["name"] = "join_screenshots",
            ["params"] = new JsonObject { ["files"] = string.Join(",", files) } });
        // Joining the two files reports the combined image size in its output.
        Assert.Contains("1944×1040", joined["output"]!.GetValue<string>());

        // front_folder returns the path of the desktop's front explorer folder.
        var folder = await desk.DataAsync("screen_command", new() { ["app"] = "explorer.exe", ["name"] = "front_folder" });
        Assert.Equal("C:\\Users\\person\\Documents", folder["output"]!.GetValue<string>());
    }

    [Fact]
    public async Task IrreversiblePressWaitsForThePersonAndTheReportCreditsThem()
    {
        using var desk = new ScreenDesk();
        var described = await desk.DataAsync("screen_describe", new() { ["window"] = desk.Notepad });
        var progress = new List<ScreenActionProgress>();
        var pressing = desk.CallAsync("screen_press", new() { ["window"] = desk.Notepad, ["element"] = ScreenDesk.Ref(described, "Удалить") }, progress);
        var request = await RequestAsync(desk);
        // The pending request's intent names the press; approving it lets the awaited press
        // finish.
        Assert.Equal("Хочет нажать", request.Intent);
        desk.Bridge.Answer(request.Id, ScreenApprovalAnswer.Approve);
        var outcome = await pressing;

        Assert.True(outcome.Result.IsSuccess);
        Assert.Equal(1, desk.Desktop.Element("notepad.exe", "Удалить файл").Presses);
        // The report credits the user as approver, at rung 2.
        Assert.Equal(ScreenApprovalSource.User, outcome.Report.ApprovedBy);
        Assert.Equal(2, outcome.Report.Rung);
        // Progress includes a WaitingForPerson update sent while the approval was pending.
        Assert.Contains(progress, update => update is ScreenActionProgress.WaitingForPerson);
    }

    [Fact]
    public async Task ControlEndsWithTheTurnAndALockedScreenRefusesEverything()
    {
        using var desk = new ScreenDesk();
        await desk.DataAsync("screen_describe", new() { ["window"] = desk.Notepad });
        // A first action puts control into Controlling; ending the chat's turn returns it to Idle.
        Assert.Equal(ControlPhase.Controlling, desk.Runtime.Control.Snapshot.Phase);
        await desk.Bridge.TurnEndedAsync(ScreenDesk.Chat);
        Assert.Equal(ControlPhase.Idle, desk.Runtime.Control.Snapshot.Phase);

        // While the screen is locked, even listing apps is denied, and the report credits the
        // decision to a rule rather than a person.
        desk.Bridge.SetScreenLocked(true);
        var locked = await desk.CallAsync("screen_apps", []);
        Assert.Equal(ScreenErrorCode.Denied, locked.Result.Error!.Code);
        Assert.Equal(ScreenApprovalSource.Rule, locked.Report.ApprovedBy);
    }

    internal static async Task<ScreenApprovalRequest> RequestAsync(ScreenDesk desk)
    {
        // Polls up to 200 times at 10 ms intervals (about two seconds), returning the first
        // pending request or throwing TimeoutException.
        for (var wait = 0; wait < 200; wait++)
        {
            if (desk.Runtime.Approvals.Requests() is [var request, ..]) return request;
            await Task.Delay(10);
        }
        throw new TimeoutException("no approval request");
    }
}
