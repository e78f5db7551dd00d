/*
 * Runs the window's local-work model and coordinator end to end against a live local session: a
 * folder is picked, joins in Ask mode, and a file write sent through the server's device endpoint
 * waits until the coordinator's decision lets it through. The same write then shows in the journal
 * and in the turn's changes, and rolling it back removes the file. Dispatchers are passed as
 * action => action(), so model updates run inline on the calling thread and the polling checks see
 * them at once.
 */
using Xunit;
using Zenvivia.UI.Activity;
using Zenvivia.UI.Local;

namespace Zenvivia.Tests.Local;

/// <summary>The window's local work: the model and coordinator over the adapter and the engine, against the stand-in.</summary>
public sealed class LocalWorkModelTests
{
    /// <summary>
    /// Answers every folder prompt with one fixed path and ignores reveal requests, so adding a
    /// folder needs no dialog and always yields the session's folder.
    /// </summary>
    internal sealed class Picker(string path) : IFolderPicker, IFolderRevealer
    {
        public Task<string?> PickFolderAsync(string message) => Task.FromResult<string?>(path);
        public void Reveal(string directory) { }
    }

    [Fact]
    public async Task AChosenFolderJoinsAndARequestIsAnsweredFromTheInspector()
    {
        await using var session = await LocalSession.StartAsync();
        var picker = new Picker(session.Folder);
        // The same picker object serves as both the folder picker and the revealer.
        var model = new LocalWorkModel(picker, picker, action => action());
        var known = "";
        // Captured so the test can check that starting the coordinator reports this computer's
        // device id to the model.
        model.OnDeviceKnown = id => known = id;
        // The coordinator reads the open chat through this delegate; requests are then filed under
        // chat-1, which is the chat id the write below sends.
        var coordinator = new LocalWorkCoordinator(model, () => new OpenChat { ChatId = "chat-1", IsStarted = true });
        await coordinator.StartAsync(new Zenvivia.UI.App.LocalEnvironmentAdapter(session.Engine, action => action()), Path.Combine(session.Root, "ui"));
        Assert.Equal(session.DeviceId, known);

        // With the picker above this always adds session.Folder, and a newly joined folder starts
        // in Ask mode.
        await coordinator.AddFolderAsync();
        var row = Assert.Single(model.FolderRows);
        Assert.Equal(PermissionMode.Ask, row.Mode);

        // Not awaited here: in Ask mode the write stays pending until a decision is made, so
        // awaiting it now would never return.
        var write = Zenvivia.StubServer.DeviceEndpoints.TryRunAsync(session.Stub.State, session.DeviceId, "write_file a.txt\nhello", row.Id, "chat-1", "turn-1");
        await LocalSession.Until(() => model.RequestsOf("chat-1").Count == 1);
        Assert.Equal(1, coordinator.PendingRequestCount);
        var request = model.RequestsOf("chat-1")[0];
        // "hello" is one line, so the write preview holds exactly one line with that text.
        Assert.Equal(["hello"], ((PermissionRequestKind.Write)request.Kind).Preview.Lines.Select(line => line.Text));
        coordinator.Decide(request, PermissionDecision.AllowOnce);
        // "hello" is 5 ASCII characters, so the write reports 5 bytes.
        Assert.Contains("\"bytes\": 5", await write);
        await LocalSession.Until(() => model.JournalRows.Count == 1);
        Assert.Equal("разрешил человек", model.JournalRows[0].Approval);

        // Changes are looked up by folder and turn id; turn-1 is the turn id the write was sent
        // with.
        var changes = await model.ChangesAsync(row.Id, "turn-1");
        Assert.Equal("a.txt", Assert.Single(changes!.Changes).Path);
        Assert.StartsWith("Правки отменены", await model.RollbackAsync(changes.At));
        // a.txt did not exist before the turn, so rolling the turn back deletes it rather than
        // restoring older content.
        Assert.False(File.Exists(Path.Combine(session.Folder, "a.txt")));

        await coordinator.StopAsync();
        Assert.False(model.IsAttached);
    }
}
