/*
 * Drives the chat, file, media and voice models end to end against the in-process server, with a
 * fresh session for each test through xUnit's IAsyncLifetime. Tests seed the server's chat state
 * under its Gate lock, act through the models, poll with ChatSession.Until, and read the server
 * state back under the same lock. All conversations share one ChatStack so the library, turn and
 * file services talk to the same server. FrameDelay slows streamed replies so a test can act in
 * the middle of a turn.
 */
using System.Net.Http;
using System.Text.Json.Nodes;
using Xunit;
using Zenvivia.Core;
using Zenvivia.Core.Chat;
using Zenvivia.StubServer;
using Zenvivia.UI.App;
using Zenvivia.UI.Voice;

namespace Zenvivia.Tests.Chat;

/// <summary>The chat jobs through the core models, joined as the app joins them, against the stand-in.</summary>
public sealed class ChatJobTests : IAsyncLifetime
{
    /// <summary>
    /// Set in InitializeAsync; null until then.
    /// </summary>
    private ChatSession session = null!;
    private ChatStack stack = null!;
    private ChatLibraryServices services = null!;

    public async ValueTask InitializeAsync()
    {
        session = await ChatSession.StartAsync();
        stack = ChatStack.Over(session.Api);
        services = stack.Library;
    }

    public async ValueTask DisposeAsync() => await session.DisposeAsync();

    /// <summary>
    /// This session's server-side chat state; every access in these tests takes State.Gate.
    /// </summary>
    private ChatStand Stand => session.Stub.State.Chat;

    private ConversationModel Conversation(string chatId, bool isNew = false, bool needsTitle = false) =>
        new(chatId, stack.Chats, stack.Turns, new SendContext(), isNew, needsTitle);

    /// <summary>
    /// Waits for the model to be idle with at least one message. Some tests wait further for the
    /// reply row to be final.
    /// </summary>
    private static Task Settled(ConversationModel model) => ChatSession.Until(() => model.Phase == ConversationPhase.Idle && model.Messages.Count > 0);

    [Fact]
    public async Task LibraryLoadsAndPinsMarksViewedAndDeletesChats()
    {
        // Two chats are seeded for user-1 under Gate.
        lock (session.Stub.State.Gate) { Stand.Open("a", "user-1").Title = "Первый"; Stand.Open("b", "user-1").Title = "Второй"; }
        using var library = new ChatLibraryModel(services);
        await library.LoadAsync();
        // Sorting the titles descending makes the check independent of the order the library
        // returns.
        Assert.Equal(["Первый", "Второй"], library.Chats.Select(chat => chat.Title).Order().Reverse());
        // The model list includes the auto choice.
        Assert.Contains(library.ChatModels, model => model.Id == "auto");
        Assert.NotNull(library.User);

        await library.TogglePinAsync("a");
        await library.MarkViewedAsync("a");
        await library.DeleteAsync("b");
        // After pinning a, marking it viewed and deleting b, only a remains and it is pinned, both
        // in the model and on the server.
        Assert.True(library.Chats.Single().IsPinned);
        lock (session.Stub.State.Gate) Assert.Equal(["a"], Stand.Chats.Keys);
    }

    [Fact]
    public async Task SentMessageStreamsTheReplyTitlesTheChatAndStaysInTheHistory()
    {
        // needsTitle makes the first message the chat title, which is checked on the server below.
        using var model = Conversation("new-chat", isNew: true, needsTitle: true);
        await model.LoadAsync();
        model.Send("Привет, стенд");
        await Settled(model);
        // Being idle does not mean the reply row is final, so this also waits for the second
        // message to be Complete.
        await ChatSession.Until(() => model.Messages.Count == 2 && model.Messages[1].State == MessageState.Complete);
        Assert.Equal("Вы написали: «Привет, стенд»", model.Messages[1].Text);
        // The reply carries exactly one reasoning entry.
        Assert.Single(model.Messages[1].Reasoning);

        // A second model on the same id reloads both messages from the server, which proves the
        // turn was stored.
        using var reopened = Conversation("new-chat");
        await reopened.LoadAsync();
        Assert.Equal(["Привет, стенд", "Вы написали: «Привет, стенд»"], reopened.Messages.Select(message => message.Text));
        lock (session.Stub.State.Gate) Assert.Equal("Привет, стенд", Stand.Chats["new-chat"].Title);
    }

    [Fact]
    public async Task OpeningAChatShowsTheLastPageAndPagesBackThroughTheRest()
    {
        lock (session.Stub.State.Gate)
        {
            var chat = Stand.Open("long", "user-1");
            // Twenty messages are seeded, alternating user and assistant.
            for (var index = 0; index < 20; index++)
                chat.Messages.Add(new JsonObject { ["id"] = $"m{index}", ["role"] = index % 2 == 0 ? "user" : "assistant", ["content"] = $"Сообщение {index}" });
        }
        using var model = Conversation("long");
        await model.LoadAsync();
        // The first load shows the last 15 and flags earlier ones. One LoadEarlierAsync brings the
        // remaining five, oldest first.
        Assert.Equal((15, true), (model.Messages.Count, model.HasEarlierMessages));
        await model.LoadEarlierAsync();
        Assert.Equal((20, false), (model.Messages.Count, model.HasEarlierMessages));
        Assert.Equal("Сообщение 0", model.Messages[0].Text);
    }

    [Fact]
    public async Task OpeningAChatWhileItsReplyRunsAttachesToTheReply()
    {
        // Frames arrive 150 ms apart, so a second model can open while the reply is still
        // streaming.
        Stand.FrameDelay = TimeSpan.FromMilliseconds(150);
        using var sender = Conversation("busy", isNew: true);
        await sender.LoadAsync();
        sender.Send("Долгий вопрос");
        // Waits until the server has emitted at least one frame for the run.
        await ChatSession.Until(() => { lock (session.Stub.State.Gate) return Stand.Chats.TryGetValue("busy", out var chat) && chat.Run?.Frames.Count > 0; });

        using var watcher = Conversation("busy");
        await watcher.LoadAsync();
        // Loading mid-run puts the watcher straight into a responding phase, and it then follows
        // the reply to its end.
        Assert.True(watcher.Phase.IsResponding);
        await ChatSession.Until(() => watcher.Phase == ConversationPhase.Idle && watcher.Messages[^1].Text == "Вы написали: «Долгий вопрос»");
    }

    [Fact]
    public async Task StoppingAReplyCancelsTheTurn()
    {
        // Frames are slowed to 200 ms so Stop lands before the reply completes.
        Stand.FrameDelay = TimeSpan.FromMilliseconds(200);
        using var model = Conversation("stop", isNew: true);
        await model.LoadAsync();
        model.Send("Остановите меня");
        await ChatSession.Until(() => { lock (session.Stub.State.Gate) return Stand.Chats.TryGetValue("stop", out var chat) && chat.Run?.Frames.Count > 0; });
        // Stop ends the local phase and the server records the run as cancelled, so the full echo
        // text never arrives.
        model.Stop();
        await ChatSession.Until(() => model.Phase == ConversationPhase.Idle);
        await ChatSession.Until(() => { lock (session.Stub.State.Gate) return (string?)Stand.Chats["stop"].Run!.Stored["status"] == "cancelled"; });
        Assert.NotEqual("Вы написали: «Остановите меня»", model.Messages[^1].Text);
    }

    [Fact]
    public async Task AnAgentQuestionIsShownAndAnsweredByTheNextTurn()
    {
        using var model = Conversation("ask", isNew: true);
        await model.LoadAsync();
        model.Send("Как дела?");
        // Answered only once the server's row has replaced the streamed one, as the reload runs off the test's thread.
        await ChatSession.Until(() => { lock (session.Stub.State.Gate) return model.Phase == ConversationPhase.Idle && model.PendingQuestion is not null && model.Messages[^1].Id == Stand.Chats["ask"].Run!.MessageId; });
        // The server asks with two options.
        Assert.Equal(["Кратко", "Подробно"], model.PendingQuestion.Options);

        model.Answer("Кратко");
        await ChatSession.Until(() => model.Phase == ConversationPhase.Idle && model.Messages[^1].Text == "Вы написали: «Кратко»");
        // Answering sends a new turn and clears the pending question once the reply settles.
        Assert.Null(model.PendingQuestion);
        // Reopened, the answered question's turn reads complete, not stopped.
        using var reopened = Conversation("ask");
        await reopened.LoadAsync();
        Assert.Equal(MessageState.Complete, reopened.Messages[1].State);
    }

    [Fact]
    public async Task AnAttachedFileIsUploadedAndSentWithTheMessage()
    {
        // Uploaded before sending, the returned file is passed with the message, and its bytes can
        // be read back by id.
        var file = await stack.Files.UploadAsync("notes.txt", "text/plain", "заметки"u8.ToArray());
        using var model = Conversation("files", isNew: true);
        await model.LoadAsync();
        model.Send("Посмотри файл", [file]);
        await Settled(model);

        using var reopened = Conversation("files");
        await reopened.LoadAsync();
        Assert.Equal("notes.txt", reopened.Messages[0].Attachments.Single().Name);
        Assert.Equal("заметки"u8.ToArray(), await stack.Files.ContentAsync(file.Id));
    }

    [Fact]
    public async Task AFileLinkedInAUserMessageIsKeptOnReopening()
    {
        lock (session.Stub.State.Gate)
            Stand.Open("linked", "user-1").Messages.Add(new JsonObject { ["id"] = "m0", ["role"] = "user", ["content"] = "Вот отчёт [отчёт.pdf](/api/v1/files/a1b2c3/content)" });
        using var model = Conversation("linked");
        await model.LoadAsync();
        Assert.Equal("отчёт.pdf", model.Messages[0].Files.Single().Name);
    }

    [Fact]
    public async Task AnAskedForVideoIsPolledUntilReadyAndItsFileLoads()
    {
        using var model = Conversation("video", isNew: true);
        await model.LoadAsync();
        model.Send("Сделай видео про море");
        // The reply finishes with one media item that is still pending.
        await ChatSession.Until(() => model.Phase == ConversationPhase.Idle && model.Messages.Count == 2 && model.Messages[1].Media.Count == 1);
        var pending = model.Messages[1].Media.Single();
        Assert.True(pending.IsPending);

        // Polling the prediction returns succeeded with a file id, whose content loads through the
        // media library.
        var ready = await stack.Media.VideoStatusAsync(pending.PredictionId!);
        Assert.Equal(MediaStatus.Succeeded, ready.Status);
        Assert.Equal("Видео: Сделай видео про море"u8.ToArray(), await stack.MediaLibrary.Content(ready.FileId!).Load(default));
        // An unknown prediction id reports the Expired failure class.
        Assert.Equal(MediaFailureClass.Expired, (await stack.Media.VideoStatusAsync("forgotten")).FailureClass);
    }

    [Fact]
    public async Task TheChosenModelIsRememberedForTheNextStart()
    {
        // The same preference store carries the choice from a disposed library to a new one, which
        // then uses it as its default.
        var store = new MemoryModelPreference();
        string chosen;
        using (var library = new ChatLibraryModel(services, store))
        {
            await library.LoadAsync();
            // The first non-auto model is chosen so the remembered value differs from the default.
            chosen = library.ChatModels.First(model => !model.IsAuto).Id;
            library.RememberModel(chosen);
        }
        using var next = new ChatLibraryModel(services, store);
        await next.LoadAsync();
        Assert.Equal(chosen, next.DefaultModelId);
    }

    [Fact]
    public async Task MaskingIsSwitchedOnTheServer()
    {
        using var library = new ChatLibraryModel(services);
        await library.LoadAsync();
        await library.SetMaskingAsync(true);
        Assert.True(library.IsMaskingEnabled);
        // The switch reaches the server's user record, not only the local flag.
        lock (session.Stub.State.Gate) Assert.True((bool)session.Stub.State.User["chat_masking_enabled"]!);
    }

    [Fact]
    public async Task AChatStartedWithAnAgentIsListedAmongTheAgentsChats()
    {
        using var library = new ChatLibraryModel(services);
        // The agent is created with a raw API request, and its id is read straight from the
        // response.
        var agent = (string)(await session.Api.SendAsync(ApiRequest.Json(HttpMethod.Post, "/api/v1/agents",
            new JsonObject { ["name"] = "Помощник", ["slug"] = "helper" })))!["id"]!;
        var chat = await library.NewAgentChatAsync(agent);
        Assert.Equal(agent, chat.AgentId);
        Assert.Contains(chat.Id, (await library.ChatsOfAgentAsync(agent)).Select(found => found.Id));
    }

    [Fact]
    public async Task DictationStreamsAudioAndSendsTheFinalTranscription()
    {
        var audio = new ScriptedVoiceAudio();
        var sent = new List<string>();
        // The list passed as the first Compose argument records what dictation sends.
        using var voice = VoiceStack.Over(session.Api, session.Auth, audio, session.Responder).Compose(sent.Add, () => true, () => "chat", () => { });
        await voice.StartDictationAsync();
        await ChatSession.Until(() => voice.Dictation.IsRecording && audio.DictationMicrophone.IsOpen);
        // Feeding the scripted microphone yields a transcription of 500 ms of speech.
        audio.DictationMicrophone.Feed(0.5, 0.3f);
        // A short wait lets the fed audio be streamed before dictation is finished.
        await Task.Delay(200);
        await voice.FinishDictationAsync();
        // Finishing hands exactly the final transcription to the send callback.
        Assert.Equal(["Услышано 500 мс речи"], sent);
    }

    [Fact]
    public async Task VoiceModeGreetsRepliesAloudAndAnswersTheCapabilityQuestionLocally()
    {
        var audio = new ScriptedVoiceAudio();
        using var voice = VoiceStack.Over(session.Api, session.Auth, audio, session.Responder).Compose(_ => { }, () => true, () => "", () => { });
        voice.OpenVoiceMode();
        var model = voice.VoiceMode!.Model;
        var player = audio.Player;
        // The greeting arrives first, while the session is still connecting.
        await ChatSession.Until(() => model.Reply == "Здравствуйте! Я слушаю." && model.Phase != VoicePhase.Connecting);

        await ChatSession.Until(() => model.Phase == VoicePhase.Speaking);
        // Once a reply is being spoken, a new message must produce another reply and another
        // played clip.
        var spoken = player.Played.Count;
        model.Send("Привет");
        await ChatSession.Until(() => model.Reply == "Вы сказали: «Привет».");
        await ChatSession.Until(() => player.Played.Count > spoken);

        model.Send("Что ты умеешь?");
        await ChatSession.Until(() => model.Reply.StartsWith("Я голосовой помощник стенда"));
        model.Send("Сделай окно побольше");
        // With no window open, the resize request gets a reply saying so.
        await ChatSession.Until(() => model.Reply == "Окно не открыто.");
        voice.CloseVoiceMode();
        Assert.Equal(VoicePhase.Idle, model.Phase);
        // The server records all three spoken turns, in order.
        lock (session.Stub.State.Gate) Assert.Equal(["Привет", "Что ты умеешь?", "Сделай окно побольше"], Stand.VoiceTurns);
    }

    [Fact]
    public async Task WithoutALicenceASendIsRefusedWithTheLicenceNotice()
    {
        // Turning the gate off makes the server refuse work.
        session.Gate.AllowsWork = false;
        using var model = Conversation("refused", isNew: true);
        await model.LoadAsync();
        model.Send("Можно?");
        await ChatSession.Until(() => model.Notice is not null);
        // The refusal shows the licence notice and keeps the text as an unsent draft so it is not
        // lost.
        Assert.Equal(LicenseGate.RefusalMessage, model.Notice.Message);
        Assert.Equal("Можно?", model.UnsentDraft?.Text);
    }
}
