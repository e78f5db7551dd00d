/*
 * Wires a screen runtime and bridge over a StandInDesktop and gives helpers that call screen_*
 * actions through the bridge. The constructor creates the screenshot outbox in a temporary folder,
 * creates and starts the runtime with a policy read through a lambda, opens the one chat, and then
 * installs the runtime's executor, approvals and control into the bridge. Dispose deletes the
 * folder.
 */
using Xunit;
using System.Text.Json.Nodes;
using Zenvivia.Core.Screen;
using Zenvivia.StubDesktop;

namespace Zenvivia.Tests.Screen;

/// <summary>The screen runtime and bridge as the program joins them, over the stand-in desktop.</summary>
internal sealed class ScreenDesk : IDisposable
{
    public const string Chat = "chat-1";

    public StandInDesktop Desktop { get; } = new();
    public StandInIndicator Indicator { get; } = new();
    public ScreenJournalCatcher Journal { get; } = new();
    public ScreenChatGate Chats { get; } = new();
    public ScreenBridge Bridge { get; }
    public ScreenRuntime Runtime { get; }
    public string Folder { get; } = Directory.CreateTempSubdirectory().FullName;
    public ScreenshotOutbox Outbox { get; }
    /// <summary>
    /// Policy is a settable property that the runtime's lambda reads when it is called, so a test
    /// can replace it after construction and later calls see the change.
    /// </summary>
    public ScreenPolicy Policy { get; set; } = new()
    {
        IsEnabled = true,
        Apps = [new AppGrant("notepad.exe"), new AppGrant("explorer.exe"), new AppGrant("msedge.exe")],
    };

    public ScreenDesk(ScreenExecutorConfiguration? configuration = null, Func<ScreenControl, IWindowSystem, IControlIndicating>? indicator = null)
    {
        // The same temporary folder serves as both outbox folders.
        Outbox = new ScreenshotOutbox(Folder, Folder);
        // Settle defaults to zero, so actions don't pause between their steps; a test can pass its
        // own configuration or indicator factory instead.
        Runtime = ScreenRuntime.Create(Desktop.Systems(Outbox), () => Task.FromResult(Policy), Journal,
            indicator ?? ((_, _) => Indicator), Desktop, configuration: configuration ?? new ScreenExecutorConfiguration { Settle = TimeSpan.Zero });
        Runtime.Start();
        // The chat gate is told that chat-1 is open before any call names that chat.
        Chats.Update(true, [Chat]);
        Bridge = new ScreenBridge(Journal, Chats);
        Bridge.Install(new ScreenBridgeParts(Runtime.Executor, Runtime.Approvals, Runtime.Control));
    }

    /// <summary>
    /// Window references are "w" followed by the desktop window's id.
    /// </summary>
    public string Notepad => "w" + Desktop.WindowOf("notepad.exe").Id;

    /// <summary>One screen_* call through the bridge; progress updates are collected.</summary>
    public async Task<ScreenActionOutcome> CallAsync(string action, JsonObject arguments, List<ScreenActionProgress>? progress = null,
        string turn = "turn-1")
    {
        // An 8-character slice of a fresh Guid keeps call ids distinct within a test.
        var call = new ScreenActionCall("call-" + Guid.NewGuid().ToString("N")[..8], action, arguments, Chat) { TurnId = turn };
        return await Bridge.PerformAsync(call, update =>
        {
            // With no list given, the lock is taken on a fresh empty list and Add is skipped; with
            // a list, the lock guards it against updates arriving concurrently.
            lock (progress ?? []) progress?.Add(update);
            return Task.CompletedTask;
        });
    }

    /// <summary>The answer's data, failing the test when the call failed.</summary>
    public async Task<JsonObject> DataAsync(string action, JsonObject arguments)
    {
        var outcome = await CallAsync(action, arguments);
        Assert.True(outcome.Result.IsSuccess, outcome.Result.Error?.Message);
        return outcome.Result.Value!.AsObject();
    }

    /// <summary>The reference the last outline gave an element, by the words of its line.</summary>
    public static string Ref(JsonObject described, string words) =>
        described["outline"]!.GetValue<string>().Split('\n').First(line => line.Contains(words)).Trim().Split(' ')[0];

    public void Dispose() => Directory.Delete(Folder, true);
}
