/*
 * Drives the local engine through the device link of a running session and checks what each
 * command returns and what the engine's state records. The covered cases are device registration,
 * a second connection replacing the first, folders becoming workspaces, the file and exec tools,
 * folder modes and approvals, journal entries, rollback, capacity and usage reports, and the
 * default folder for ordinary chats. The last test wraps the engine in the window's adapter, which
 * delivers state as UI types and raises its own exception type when a call fails. Asynchronous
 * effects are awaited by polling with LocalSession.Until instead of by fixed delays.
 */
using Xunit;
using Zenvivia.Core.Chat;
using Zenvivia.Core.Local;
using Zenvivia.UI.App;

namespace Zenvivia.Tests.Local;

/// <summary>The local engine as the program joins it, commanded through the stand-in's device link.</summary>
public sealed class LocalWorkTests
{
    [Fact]
    public async Task StartRegistersThisComputerAndLinksItOnline()
    {
        await using var session = await LocalSession.StartAsync();
        var device = session.Engine.State.Device!;
        // The server's device registry is read under its Gate lock, which guards the shared server
        // state while the engine's link may be writing to it.
        lock (session.Stub.State.Gate)
            Assert.Equal(device.RunnerId, session.Stub.State.Devices.Registered[device.Id].RunnerId);
        Assert.IsType<LinkState.Online>(session.Engine.State.Link);
    }

    [Fact]
    public async Task ASecondConnectionOfThisComputerReplacesTheFirst()
    {
        await using var session = await LocalSession.StartAsync();
        await using var second = session.Create("second");
        // The second engine is created for the same computer, so it registers under the same
        // device id instead of as a new device.
        await second.StartAsync();
        await LocalSession.Until(() => second.State is { Link: LinkState.Online, Device: not null });
        Assert.Equal(session.DeviceId, second.State.Device!.Id);
        // The first engine stays running but goes offline with the Replaced reason once the second
        // one links.
        await LocalSession.Until(() => session.Engine.State.Link is LinkState.Offline { Reason: OfflineReason.Replaced });
    }

    [Fact]
    public async Task AddedFolderBecomesAWorkspaceAndTheFileToolsWorkInIt()
    {
        await using var session = await LocalSession.StartAsync();
        var folder = await session.Engine.AddFolderAsync(session.Folder);
        lock (session.Stub.State.Gate) Assert.Contains(folder.WorkspaceId, session.Stub.State.Projects.Workspaces.Keys);
        // AutoEdit lets the writes below run without waiting for an approval.
        await session.Engine.SetModeAsync(FolderMode.AutoEdit, folder.WorkspaceId);

        // "привет" is six Cyrillic letters, each two bytes in UTF-8, so the write reports 12
        // bytes.
        Assert.Contains("\"bytes\": 12", await session.RunAsync("write_file notes.txt\nпривет", folder.WorkspaceId));
        // The file was written as notes.txt but is read back as /work/notes.txt, so paths under
        // /work resolve to the folder's root.
        Assert.Equal("привет", await session.RunAsync("read_file /work/notes.txt", folder.WorkspaceId));
        Assert.Contains("notes.txt", await session.RunAsync("tree", folder.WorkspaceId));
        // One journal entry is expected per command (write, read and tree), and each is polled for
        // because the entries arrive asynchronously.
        await LocalSession.Until(() => session.Engine.State.RecentJournal.Count == 3);
        Assert.All(session.Engine.State.RecentJournal, entry => Assert.Equal(JournalOutcome.Ok, entry.Outcome));
    }

    [Fact]
    public async Task ExecRunsInFullModeAndItsOutputComesBack()
    {
        await using var session = await LocalSession.StartAsync();
        var folder = await session.Engine.AddFolderAsync(session.Folder);
        await session.Engine.SetModeAsync(FolderMode.Full, folder.WorkspaceId);
        // The command writes to stdout and then to stderr and exits with status 3, so the check
        // covers output ordering and the exit status.
        var reply = await session.RunAsync("exec echo hi && echo oops >&2; exit 3", folder.WorkspaceId);
        // Both streams come back together in the order written, then a blank line and the exit
        // status in parentheses.
        Assert.Equal("hi\noops\n\n(код выхода 3)", reply);
    }

    [Fact]
    public async Task AChatTurnInAFolderOfThisComputerNamingAnActionRepliesWithItsResult()
    {
        await using var session = await LocalSession.StartAsync();
        var folder = await session.Engine.AddFolderAsync(session.Folder);
        // Full mode is needed for exec; the Ask-mode test shows that other modes can hold a
        // command for approval.
        await session.Engine.SetModeAsync(FolderMode.Full, folder.WorkspaceId);
        var stack = ChatStack.Over(session.Api);
        // As the window sends it: the folder's workspace and this computer's commands, which a workspace turn leaves out.
        using var chat = new ConversationModel("device-chat", stack.Chats, stack.Turns,
            new SendContext { ShellDeviceId = session.DeviceId, WorkspaceId = folder.WorkspaceId }, isNew: true, needsTitle: false);
        await chat.LoadAsync();
        chat.Send("exec pwd");
        // Two messages means the sent text plus one reply, and the reply is polled until it is
        // Complete before its text is read.
        await LocalSession.Until(() => chat.Messages.Count == 2 && chat.Messages[1].State == MessageState.Complete);
        // pwd prints the folder's path, which shows the command ran in the chosen folder on this
        // computer.
        Assert.Equal(session.Folder + "\n\n(код выхода 0)", chat.Messages[1].Text);
        // The chat list tells the chat's folder, as reopening it reads it.
        Assert.Equal(folder.WorkspaceId, (await stack.Chats.ListAsync()).Single().WorkspaceId);

        // A chat given this folder after it has run names it as its desktop folder, and runs there.
        using var moved = new ConversationModel("moved-chat", stack.Chats, stack.Turns,
            new SendContext { ShellDeviceId = session.DeviceId, ShellFolderId = folder.WorkspaceId }, isNew: true, needsTitle: false);
        await moved.LoadAsync();
        moved.Send("exec pwd");
        await LocalSession.Until(() => moved.Messages.Count == 2 && moved.Messages[1].State == MessageState.Complete);
        Assert.Equal(session.Folder + "\n\n(код выхода 0)", moved.Messages[1].Text);
    }

    [Fact]
    public async Task AskModeWaitsForThePersonAndTheAnswerDecides()
    {
        await using var session = await LocalSession.StartAsync();
        // The mode is not set, so the folder keeps its initial mode and the write waits for an
        // answer.
        var folder = await session.Engine.AddFolderAsync(session.Folder);

        var always = session.RunAsync("write_file a.txt\nx", folder.WorkspaceId);
        await LocalSession.Until(() => session.Engine.State.PendingRequests.Count == 1);
        // Answering AllowAlwaysInFolder lets this write run and also stores a rule for the folder.
        await session.Engine.AnswerAsync(session.Engine.State.PendingRequests[0].Id, ApprovalAnswer.AllowAlwaysInFolder);
        Assert.Contains("\"bytes\": 1", await always);
        var rule = Assert.Single(await session.Engine.RulesAsync(folder.WorkspaceId));
        // The rule's subject is the path relative to the folder root, so a.txt becomes /a.txt.
        Assert.Equal(new RuleSubject.Write("/a.txt"), rule.Subject);
        // This write to the same path is awaited directly; it finishes only because the stored
        // rule approves it without a new request.
        Assert.Contains("\"bytes\": 1", await session.RunAsync("write_file a.txt\ny", folder.WorkspaceId));

        var refused = session.RunAsync("write_file b.txt\nx", folder.WorkspaceId);
        await LocalSession.Until(() => session.Engine.State.PendingRequests.Count == 1);
        await session.Engine.AnswerAsync(session.Engine.State.PendingRequests[0].Id, ApprovalAnswer.Deny);
        // b.txt has no rule, so it waits again, and a Deny answer turns into an error reply whose
        // text begins with the denied code.
        Assert.StartsWith("Ошибка denied", await refused);
        Assert.False(File.Exists(Path.Combine(session.Folder, "b.txt")));
    }

    [Fact]
    public async Task RollbackRestoresWhatTheTurnChanged()
    {
        await using var session = await LocalSession.StartAsync();
        var folder = await session.Engine.AddFolderAsync(session.Folder);
        await session.Engine.SetModeAsync(FolderMode.AutoEdit, folder.WorkspaceId);
        var state = session.Stub.State;
        // Turns t1 and t2 both write a.txt, and t2 also creates b.txt inside a new directory, so
        // rolling back t2 must restore a value written by an earlier turn.
        await Zenvivia.StubServer.DeviceEndpoints.TryRunAsync(state, session.DeviceId, "write_file a.txt\none", folder.WorkspaceId, "c", "t1");
        await Zenvivia.StubServer.DeviceEndpoints.TryRunAsync(state, session.DeviceId, "write_file a.txt\ntwo", folder.WorkspaceId, "c", "t2");
        await Zenvivia.StubServer.DeviceEndpoints.TryRunAsync(state, session.DeviceId, "write_file new/b.txt\nb", folder.WorkspaceId, "c", "t2");

        // Turn records carry their own Id apart from the TurnId sent with the command, and changes
        // and rollback are looked up by that Id.
        var turn = (await session.Engine.TurnsAsync(folder.WorkspaceId)).Single(each => each.TurnId == "t2");
        // Each path appears once for the turn, and the paths are ordered before comparing.
        Assert.Equal(["a.txt", "new/b.txt"], (await session.Engine.ChangesAsync(turn.Id)).Select(change => change.Path).Order());
        var report = await session.Engine.RollbackAsync(turn.Id);
        Assert.Empty(report.Failed);
        // Rolling back t2 brings a.txt back to what t1 wrote, not to an empty or missing file.
        Assert.Equal("one", File.ReadAllText(Path.Combine(session.Folder, "a.txt")));
        // The new directory was created only by t2, so rollback removes it along with b.txt.
        Assert.False(Directory.Exists(Path.Combine(session.Folder, "new")));
    }

    [Fact]
    public async Task TheDeviceReportsWhatItIsAndHowMuchItsFolderHolds()
    {
        await using var session = await LocalSession.StartAsync();
        // capacity is sent with no workspace and returns a JSON object describing the device.
        var capacity = System.Text.Json.Nodes.JsonNode.Parse((await session.RunAsync("capacity"))!)!;
        Assert.Equal(("device", "linux", "none"), ((string?)capacity["kind"], (string?)capacity["platform"], (string?)capacity["sandbox"]));
        var folder = await session.Engine.AddFolderAsync(session.Folder);
        // Writes 5000 zero bytes so the folder holds at least that much.
        File.WriteAllBytes(Path.Combine(session.Folder, "data.bin"), new byte[5000]);
        var usage = System.Text.Json.Nodes.JsonNode.Parse((await session.RunAsync("usage", folder.WorkspaceId))!)!;
        // The check uses a lower bound because the folder may hold other files besides data.bin.
        Assert.True((long)usage["disk_bytes"]! >= 5000);
    }

    [Fact]
    public async Task OrdinaryChatsUseTheDefaultFolderOnlyWhileCommandsAreOn()
    {
        await using var session = await LocalSession.StartAsync();
        // tree without a workspace runs in a default folder and returns a JSON listing with an
        // entries field.
        Assert.Contains("\"entries\"", await session.RunAsync("tree"));
        // The default folder is the Zenvivia directory under the session's home, and it exists
        // after that first command.
        Assert.True(Directory.Exists(Path.Combine(session.Home, "Zenvivia")));
        await session.Engine.SetChatCommandsAsync(false);
        // Turning chat commands off makes the same command with no workspace come back as a denied
        // error.
        Assert.StartsWith("Ошибка denied", await session.RunAsync("tree"));
    }

    [Fact]
    public async Task TheWindowSeesTheEngineThroughTheAdapterAndItsFailuresAsItsOwn()
    {
        await using var session = await LocalSession.StartAsync();
        var adapter = new Zenvivia.UI.App.LocalEnvironmentAdapter(session.Engine, action => action());
        Zenvivia.UI.Local.LocalEnvironmentState? delivered = null;
        // The last state delivered by the event is kept so it can be compared with what
        // AddFolderAsync returned.
        adapter.StateChanged += state => delivered = state;

        var folder = await adapter.AddFolderAsync(session.Folder);
        // CurrentState is already in the UI's own types, and here the link is expected to be
        // Online.
        Assert.Equal(Zenvivia.UI.Local.LinkStateKind.Online, adapter.CurrentState.Link.Kind);
        Assert.Equal(session.DeviceId, adapter.CurrentState.Device!.Id);
        Assert.Equal(folder, Assert.Single(delivered!.Folders));
        // A SetNetworkAsync call to Closed is expected to fail, and the engine's failure must
        // reach the window as LocalEnvironmentException.
        await Assert.ThrowsAsync<Zenvivia.UI.Local.LocalEnvironmentException>(
            () => adapter.SetNetworkAsync(Zenvivia.UI.Local.NetworkAccess.Closed, folder.WorkspaceId));
        // Adding the home directory as a folder is also expected to fail, and that failure arrives
        // as the same exception type.
        await Assert.ThrowsAsync<Zenvivia.UI.Local.LocalEnvironmentException>(() => adapter.AddFolderAsync(session.Home));
    }
}
