// Part of the stand-in for the AI-assistant backend (a stand-in, not the real server): chats, turns, files, media, dictation and voice.
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;

namespace Zenvivia.StubServer;

/// <summary>
/// Chats and their messages, turns streamed as SSE (with current/resume/cancel), models, masking, files,
/// video predictions, dictation (config, audio socket, final transcription) and voice mode. Where the
/// real server runs a model, the answer quotes what it was given: a turn replies with the user's last
/// message (a step, a reasoning block and the quoted text), a question mark in it makes the turn ask a
/// clarification first, a request for a video starts one, a device action in a turn from a device runs there and
/// its result is the reply, a transcription tells how much audio it heard, and speech is silence as long as
/// the text.
/// </summary>
public static class ChatEndpoints
{
    public static void Map(WebApplication app, StubState state)
    {
        var chat = state.Chat;
        MapChats(app, state, chat);
        MapTurns(app, state, chat);
        MapFiles(app, state, chat);
        MapSpeech(app, state);
    }

    private static void MapChats(WebApplication app, StubState state, ChatStand chat)
    {
        app.MapGet("/api/v1/chats/list", () =>
        {
            lock (state.Gate)
                return Results.Json(new JsonArray([.. chat.Chats.Values.OrderByDescending(c => c.UpdatedAt).Select(c => c.Info(state.Projects.ChatLinks.GetValueOrDefault(c.Id)))]));
        });

        app.MapGet("/api/v1/chats/statuses", (string? ids) =>
        {
            var statuses = new JsonObject();
            lock (state.Gate)
                foreach (var id in (ids ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries))
                    if (chat.Chats.TryGetValue(id, out var entry))
                        statuses[id] = entry.Info();
            return Results.Json(new JsonObject { ["statuses"] = statuses });
        });

        app.MapGet("/api/v1/chats/{id}", (string id, int? messages_limit, string? before) =>
        {
            lock (state.Gate)
            {
                if (!chat.Chats.TryGetValue(id, out var entry)) return Error(404, "Чат не найден.");
                var end = entry.Messages.Count;
                if (before is not null)
                {
                    end = entry.Messages.FindIndex(message => (string?)message["id"] == before);
                    if (end < 0) return Error(409, "Курсор устарел.");
                }
                var start = Math.Max(0, end - Math.Clamp(messages_limit ?? 15, 1, 100));
                var page = entry.Messages.GetRange(start, end - start);
                var info = entry.Info();
                info["chat"] = new JsonObject
                {
                    ["messages"] = new JsonArray([.. page.Select(message => message.DeepClone())]),
                    ["has_more"] = start > 0,
                    ["next_cursor"] = start > 0 ? (string?)page[0]["id"] : null,
                };
                return Results.Json(info);
            }
        });

        app.MapPost("/api/v1/chats/{id}", async (HttpContext context, string id) =>
        {
            var body = await Body(context);
            lock (state.Gate)
            {
                // A new chat is titled before its first turn, so renaming creates it.
                var entry = chat.Open(id, AuthEndpoints.UserOf(context));
                if (body["chat"]?["title"]?.GetValue<string>() is { } title) entry.Title = title;
                entry.UpdatedAt = Now();
                return Results.Json(entry.Info());
            }
        });

        app.MapDelete("/api/v1/chats/{id}", (string id) =>
        {
            lock (state.Gate)
                return chat.Chats.Remove(id) ? Results.Json(true) : Error(404, "Чат не найден.");
        });

        app.MapPost("/api/v1/chats/{id}/pin", (string id) =>
        {
            lock (state.Gate)
            {
                if (!chat.Chats.TryGetValue(id, out var entry)) return Error(404, "Чат не найден.");
                entry.Pinned = !entry.Pinned;
                return Results.Json(new JsonObject { ["pinned"] = entry.Pinned });
            }
        });

        app.MapPost("/api/v1/chats/{id}/viewed", (string id) =>
        {
            lock (state.Gate)
            {
                if (!chat.Chats.TryGetValue(id, out var entry)) return Error(404, "Чат не найден.");
                entry.ViewedAt = Now();
                if (entry.Display is "done" or "error") entry.Display = "viewed";
                return Results.Json(entry.Info());
            }
        });

        app.MapPost("/api/v1/chats/new", async (HttpContext context) =>
        {
            var body = await Body(context);
            lock (state.Gate)
            {
                var entry = chat.Open(StubState.NewId(), AuthEndpoints.UserOf(context));
                entry.Title = body["chat"]?["title"]?.GetValue<string>() ?? "Новый чат";
                entry.AgentId = body["agent_id"]?.GetValue<string>();
                return Results.Json(entry.Info());
            }
        });

        // The agents' own area serves these when it is there; these answers stand in otherwise.
        app.MapGet("/api/models", () => Results.Json(new JsonObject
        {
            ["data"] = new JsonArray(
                new JsonObject { ["id"] = "auto", ["name"] = "Авто", ["type"] = "chat" },
                new JsonObject { ["id"] = "stand-in-chat", ["name"] = "Модель стенда", ["type"] = "chat", ["owned_by"] = "stand-in" },
                new JsonObject { ["id"] = "stand-in-image", ["name"] = "Картинки стенда", ["type"] = "image", ["owned_by"] = "stand-in" }),
        })).WithOrder(1);

        app.MapPut("/api/v1/users/me/chat-masking-preference", async (HttpContext context) =>
        {
            var body = await Body(context);
            lock (state.Gate)
            {
                var required = state.User["masking_required"]?.GetValue<bool>() ?? false;
                state.User["chat_masking_enabled"] = required || (body["chat_masking_enabled"]?.GetValue<bool>() ?? false);
                return Results.Json(new JsonObject
                {
                    ["chat_masking_enabled"] = state.User["chat_masking_enabled"]!.DeepClone(),
                    ["masking_required"] = required,
                    ["can_disable_masking"] = !required,
                });
            }
        });
    }

    private static void MapTurns(WebApplication app, StubState state, ChatStand chat)
    {
        app.MapPost("/api/chat/agent", async (HttpContext context) =>
        {
            var body = await Body(context);
            var chatId = body["chat_id"]?.GetValue<string>() ?? StubState.NewId();
            var requestId = body["request_id"]?.GetValue<string>() ?? StubState.NewId();
            var interruptId = body["metadata"]?["interrupt_id"]?.GetValue<string>();
            var deviceId = body["metadata"]?["device_id"]?.GetValue<string>();
            var projectId = body["metadata"]?["project_id"]?.GetValue<string>();
            var workspaceId = body["metadata"]?["workspace_id"]?.GetValue<string>();
            var said = body["messages"]?.AsArray().LastOrDefault(m => (string?)m?["role"] == "user")?["content"]?.GetValue<string>() ?? "";
            TurnRun run;
            lock (state.Gate)
            {
                var entry = chat.Open(chatId, AuthEndpoints.UserOf(context));
                if (entry.Run is { IsOver: false } running)
                {
                    if (running.RequestId == requestId)
                        return Sse(context, state, TurnRun.Single(new JsonObject { ["duplicate"] = true, ["done"] = true, ["runId"] = running.RunId, ["messageId"] = running.MessageId }), "0");
                    return Results.Json(new JsonObject
                    {
                        ["detail"] = new JsonObject { ["code"] = "chat_busy", ["message"] = "В этом чате уже идёт ответ." },
                        ["status"] = "running", ["runId"] = running.RunId, ["messageId"] = running.MessageId,
                    }, statusCode: 409);
                }
                if (interruptId is not null && interruptId != entry.PendingInterrupt)
                    return Results.Json(new JsonObject { ["detail"] = new JsonObject { ["code"] = "interrupt_not_found", ["message"] = "Вопрос не найден." } }, statusCode: 409);
                entry.PendingInterrupt = null;
                // An answered question's row is complete.
                if (interruptId is not null && entry.Messages.LastOrDefault(m => (string?)m["status"] == "awaiting_clarification") is { } asked) asked["status"] = "complete";
                // A turn in a folder on this computer names only its workspace: the device whose runner holds it runs it.
                if (deviceId is null && state.Projects.Workspaces.GetValueOrDefault(workspaceId ?? "")?.Json["runner_id"]?.GetValue<string>() is { } runner)
                    deviceId = state.Devices.Registered.Values.FirstOrDefault(device => device.RunnerId == runner)?.Id;
                // A chat started from a project or workspace is listed in its history.
                if (projectId is not null || workspaceId is not null) state.Projects.Link(chatId, projectId, workspaceId);
                entry.Messages.Add(new JsonObject { ["id"] = StubState.NewId(), ["role"] = "user", ["content"] = said, ["timestamp"] = Now() });
                run = new TurnRun(entry, requestId, StubState.NewId());
                entry.Run = run;
                entry.Messages.Add(run.Stored);
                entry.UpdatedAt = Now();
            }
            // A chat given another folder names it as its desktop folder.
            var folder = workspaceId ?? body["metadata"]?["desktop_folder"]?.GetValue<string>();
            _ = Task.Run(() => run.PlayAsync(state, said, asking: interruptId is null && said.TrimEnd().EndsWith('?'), chat.FrameDelay, deviceId, folder));
            return Sse(context, state, run, "0");
        });

        app.MapGet("/api/chat/agent/{chatId}/current", (string chatId) =>
        {
            lock (state.Gate)
            {
                if (!chat.Chats.TryGetValue(chatId, out var entry) || entry.Run is not { } run) return Error(404, "Ответа нет.");
                return Results.Json(new JsonObject
                {
                    ["status"] = run.IsOver ? "done" : "running",
                    ["runId"] = run.RunId,
                    ["messageId"] = run.MessageId,
                    ["lastEventId"] = run.Frames.Count.ToString(),
                    ["partialText"] = run.Text.ToString(),
                    ["partialContent"] = run.Text.ToString(),
                });
            }
        });

        app.MapGet("/api/chat/agent/{chatId}/resume", (HttpContext context, string chatId, string? since) =>
        {
            lock (state.Gate)
                if (!chat.Chats.TryGetValue(chatId, out var entry) || entry.Run is not { } run) return Error(404, "Ответа нет.");
                else return Sse(context, state, run, since ?? "0");
        });

        app.MapPost("/api/chat/agent/{chatId}/cancel", (string chatId) =>
        {
            lock (state.Gate)
            {
                if (!chat.Chats.TryGetValue(chatId, out var entry) || entry.Run is not { IsOver: false } run)
                    return Results.Json(new JsonObject { ["status"] = false });
                run.IsCancelled = true;
                return Results.Json(new JsonObject { ["status"] = true });
            }
        });
    }

    /// <summary>The run's frames after <paramref name="since"/>, as they come, up to its last one.</summary>
    private static IResult Sse(HttpContext context, StubState state, TurnRun run, string since) => Results.Stream(async output =>
    {
        var next = int.TryParse(since, out var after) ? Math.Max(0, after) : 0;
        var abort = context.RequestAborted;
        while (!abort.IsCancellationRequested)
        {
            string? frame = null;
            bool over;
            lock (state.Gate)
            {
                if (next < run.Frames.Count) frame = run.Frames[next];
                over = run.IsOver && next >= run.Frames.Count;
            }
            if (over) break;
            if (frame is null)
            {
                await Task.Delay(10, CancellationToken.None);
                continue;
            }
            next++;
            await output.WriteAsync(Encoding.UTF8.GetBytes($"id: {next}\ndata: {frame}\n\n"), abort);
            await output.FlushAsync(abort);
        }
    }, "text/event-stream");

    private static void MapFiles(WebApplication app, StubState state, ChatStand chat)
    {
        // A prediction is known once a reply has started it; it has settled by the first poll.
        app.MapGet("/api/v1/videos/predictions/{id}/status", (string id) =>
        {
            lock (state.Gate)
            {
                if (!chat.Predictions.TryGetValue(id, out var fileId)) return Error(404, "Генерация не найдена.");
                return Results.Json(new JsonObject
                {
                    ["status"] = "succeeded", ["file_id"] = fileId, ["prediction_id"] = id,
                    ["content_type"] = "video/mp4", ["media_type"] = "video",
                });
            }
        });
    }

    private static IResult FileResult(StubState state, ChatStand chat, string id)
    {
        lock (state.Gate)
            return state.Files.TryGetValue(id, out var file)
                ? Results.Bytes(file.Data, file.ContentType)
                : Error(404, "Файл не найден.");
    }

    private static void MapSpeech(WebApplication app, StubState state)
    {
        app.MapGet("/api/v1/tone/config", () => Results.Json(new JsonObject
        {
            ["sampleRate"] = 8000, ["streaming"] = true, ["finalTranscription"] = true, ["finalMaxDurationSeconds"] = 300,
        }));

        // Each binary frame is audio (PCM16 mono at the configured rate); an empty one ends the phrase,
        // which is answered with how long the audio was.
        app.Map("/api/v1/tone/ws", async (HttpContext context) =>
        {
            if (!context.WebSockets.IsWebSocketRequest) return Error(400, "Нужен WebSocket.");
            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            await SendText(socket, "{\"event\":\"ready\"}");
            var buffer = new byte[16 * 1024];
            long bytes = 0, messageBytes = 0;
            while (socket.State == WebSocketState.Open)
            {
                WebSocketReceiveResult received;
                try { received = await socket.ReceiveAsync(buffer, context.RequestAborted); }
                catch (Exception) { break; }
                if (received.MessageType == WebSocketMessageType.Close) break;
                messageBytes += received.Count;
                if (!received.EndOfMessage) continue;
                if (messageBytes == 0)
                {
                    await SendText(socket, new JsonObject { ["event"] = "transcript", ["phrase"] = new JsonObject { ["text"] = Heard(bytes, 8000) } }.ToJsonString());
                    bytes = 0;
                }
                bytes += messageBytes;
                messageBytes = 0;
            }
            if (socket.State is WebSocketState.Open or WebSocketState.CloseReceived)
                await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
            return Results.Empty;
        });

        app.MapPost("/api/v1/audio/transcriptions", async (HttpRequest request) => Results.Json(new JsonObject { ["text"] = await Transcribed(request) }));

        app.MapGet("/api/v1/voice/config", (HttpContext context) =>
        {
            lock (state.Gate)
            {
                state.Chat.VoiceSession ??= (StubState.NewId(), StubState.NewId());
                return Results.Json(new JsonObject
                {
                    ["enabled"] = true,
                    ["greeting"] = "Здравствуйте! Я слушаю.",
                    ["about"] = "Я голосовой помощник стенда: повторяю то, что вы сказали.",
                    ["model"] = "stand-in-voice",
                    ["session_id"] = state.Chat.VoiceSession.Value.Id,
                    ["grant"] = state.Chat.VoiceSession.Value.Grant,
                });
            }
        });

        app.MapPost("/api/v1/voice/session", async (HttpContext context) =>
        {
            var body = await Body(context);
            lock (state.Gate)
                return (string?)body["grant"] == state.Chat.VoiceSession?.Grant
                    ? Results.Json(new JsonObject { ["session_id"] = body["session_id"]?.DeepClone() })
                    : Error(403, "Сессия не найдена.");
        });

        app.MapPost("/api/v1/voice/session/local-turn", async (HttpContext context) =>
        {
            var body = await Body(context);
            var utterance = (string?)body["utterance"] ?? "";
            var answer = (string?)body["event"] switch
            {
                "about" => "Я голосовой помощник стенда: повторяю то, что вы сказали.",
                "no_window" => "Окно не открыто.",
                var other => $"Команда «{other}» на фразу «{utterance}» принята.",
            };
            lock (state.Gate)
                state.Chat.VoiceTurns.Add(utterance);
            return Results.Json(new JsonObject { ["answer"] = answer });
        });

        app.MapPost("/api/v1/voice/transcribe", async (HttpRequest request) => Results.Json(new JsonObject { ["text"] = await Transcribed(request) }));

        app.MapPost("/api/v1/voice/reply", async (HttpContext context) =>
        {
            var body = await Body(context);
            var said = body["messages"]?.AsArray().LastOrDefault(m => (string?)m?["role"] == "user")?["content"]?.GetValue<string>() ?? "";
            lock (state.Gate)
                state.Chat.VoiceTurns.Add(said);
            string[] chunks = [JsonChunk("delta", "Вы сказали: "), JsonChunk("delta", $"«{said}»."), "{\"done\":true}"];
            return Results.Stream(async output =>
            {
                foreach (var chunk in chunks)
                    await output.WriteAsync(Encoding.UTF8.GetBytes($"data: {chunk}\n\n"));
            }, "text/event-stream");
        });

        app.MapPost("/api/v1/voice/speech", async (HttpContext context) =>
        {
            var text = (string?)(await Body(context))["text"] ?? "";
            context.Response.Headers["x-voice-request-id"] = StubState.NewId();
            // 60 ms of silence per character at 16 kHz.
            return Results.Bytes(Wav(new byte[text.Length * 16_000 * 2 * 60 / 1000], 16_000), "audio/wav");
        });
    }

    private static string JsonChunk(string key, string value) => new JsonObject { [key] = value }.ToJsonString();

    private static async Task<string> Transcribed(HttpRequest request)
    {
        if (!request.HasFormContentType || (await request.ReadFormAsync()).Files["file"] is not { } file) return "";
        // A WAV header is 44 bytes; the rest is 16 kHz PCM16 mono.
        return Heard(Math.Max(0, file.Length - 44), 16_000);
    }

    private static string Heard(long bytes, int rate) => $"Услышано {bytes * 1000 / 2 / rate} мс речи";

    private static byte[] Wav(byte[] pcm, int rate)
    {
        using var memory = new MemoryStream();
        using var writer = new BinaryWriter(memory);
        writer.Write("RIFF"u8); writer.Write(36 + pcm.Length); writer.Write("WAVE"u8);
        writer.Write("fmt "u8); writer.Write(16); writer.Write((short)1); writer.Write((short)1);
        writer.Write(rate); writer.Write(rate * 2); writer.Write((short)2); writer.Write((short)16);
        writer.Write("data"u8); writer.Write(pcm.Length); writer.Write(pcm);
        writer.Flush();
        return memory.ToArray();
    }

    private static Task SendText(WebSocket socket, string text) =>
        socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None);

    internal static long Now() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    private static async Task<JsonObject> Body(HttpContext context)
    {
        try { return context.Request.ContentLength is > 0 ? (await JsonNode.ParseAsync(context.Request.Body))?.AsObject() ?? [] : []; }
        catch (System.Text.Json.JsonException) { return []; }
    }

    private static IResult Error(int status, string detail) => Results.Json(new JsonObject { ["detail"] = detail }, statusCode: status);
}

/// <summary>The chat area's part of the stand-in's state.</summary>
public sealed partial class StubState
{
    public ChatStand Chat { get; } = new();
}

public sealed class ChatStand
{
    public Dictionary<string, StandChat> Chats { get; } = [];
    /// <summary>Video predictions a reply named, with the file each one makes.</summary>
    public Dictionary<string, string> Predictions { get; } = [];
    /// <summary>How long a turn takes between two of its frames (tests stretch it to catch a turn running).</summary>
    public TimeSpan FrameDelay { get; set; } = TimeSpan.FromMilliseconds(5);
    public (string Id, string Grant)? VoiceSession { get; set; }
    /// <summary>What was said in voice mode, in order, as the voice session's history keeps it.</summary>
    public List<string> VoiceTurns { get; } = [];

    public StandChat Open(string id, string? userId)
    {
        if (!Chats.TryGetValue(id, out var entry))
            Chats[id] = entry = new StandChat(id) { UserId = userId };
        return entry;
    }
}


public sealed class StandChat(string id)
{
    public string Id { get; } = id;
    public string Title { get; set; } = "Новый чат";
    public bool Pinned { get; set; }
    public string? UserId { get; set; }
    public string? AgentId { get; set; }
    /// <summary>The channel an agent's run started the chat on, and whether a run (not a person) started it.</summary>
    public string? Channel { get; set; }
    public bool Scheduled { get; set; }
    public long CreatedAt { get; } = ChatEndpoints.Now();
    public long UpdatedAt { get; set; } = ChatEndpoints.Now();
    public long? ViewedAt { get; set; }
    public string RunStatus { get; set; } = "idle";
    public string Display { get; set; } = "viewed";
    public List<JsonObject> Messages { get; } = [];
    public TurnRun? Run { get; set; }
    public string? PendingInterrupt { get; set; }

    /// <summary>The list item, with the project and folder the chat is linked to.</summary>
    public JsonObject Info(ChatLink? link = null) => new()
    {
        ["id"] = Id, ["title"] = Title, ["pinned"] = Pinned, ["created_at"] = CreatedAt, ["updated_at"] = UpdatedAt,
        ["run_status"] = RunStatus, ["display_status"] = Display, ["status_updated_at"] = UpdatedAt,
        ["last_activity_at"] = UpdatedAt, ["viewed_at"] = ViewedAt, ["user_id"] = UserId, ["agent_id"] = AgentId,
        ["channel"] = Channel, ["scheduled"] = Scheduled, ["project_id"] = link?.ProjectId, ["workspace_id"] = link?.WorkspaceId,
    };
}

/// <summary>One turn: its frames as they are produced, and the stored assistant message they build.</summary>
public sealed class TurnRun(StandChat chat, string requestId, string messageId)
{
    public string RequestId { get; } = requestId;
    public string MessageId { get; } = messageId;
    public string RunId => chat.Id + ":" + MessageId;
    public List<string> Frames { get; } = [];
    public StringBuilder Text { get; } = new();
    public bool IsOver { get; private set; }
    public bool IsCancelled { get; set; }
    public JsonObject Stored { get; } = new() { ["id"] = messageId, ["role"] = "assistant", ["content"] = "", ["status"] = "in_progress", ["model"] = "stand-in-chat" };

    public static TurnRun Single(JsonObject frame)
    {
        var run = new TurnRun(new StandChat(""), "", "");
        run.Frames.Add(frame.ToJsonString());
        run.IsOver = true;
        return run;
    }

    public async Task PlayAsync(StubState state, string said, bool asking, TimeSpan delay, string? deviceId = null, string? workspaceId = null)
    {
        lock (state.Gate) { chat.RunStatus = "running"; chat.Display = "in_progress"; }
        // A turn from a device whose message names a device action replies with what the device answered.
        var ran = deviceId is null ? null : await DeviceEndpoints.TryRunAsync(state, deviceId, said, workspaceId, chat.Id, MessageId, CancellationToken.None);
        if (ran is not null) asking = false;
        var words = said.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length;
        var interrupt = StubState.NewId();
        List<JsonObject> frames =
        [
            new() { ["type"] = "start", ["messageId"] = MessageId },
            new() { ["type"] = "step", ["id"] = "tool:read_message|" + MessageId, ["status"] = "done", ["label"] = "Чтение сообщения", ["summary"] = $"{words} слов" },
            Delta($"<thinking data-step-id=\"reasoning\" data-step-title=\"Размышление\">В сообщении {words} слов.</thinking>"),
        ];
        if (asking)
            frames.Add(new()
            {
                ["type"] = "clarification_request", ["interrupt_id"] = interrupt, ["turn_id"] = MessageId,
                ["question"] = $"Уточните, что ответить на «{said}»?", ["options"] = new JsonArray("Кратко", "Подробно"), ["allow_free_text"] = true,
            });
        else if (ran is not null)
            frames.Add(Delta(ran));
        else
        {
            frames.Add(Delta("Вы написали: "));
            frames.Add(Delta($"«{said}»"));
            // Asked for a video, the reply starts one: a generation the client polls until its file is ready.
            if (said.Contains("видео", StringComparison.OrdinalIgnoreCase))
            {
                var prediction = StubState.NewId();
                var file = new StoredFile(StubState.NewId(), "video.mp4", "video/mp4", Encoding.UTF8.GetBytes($"Видео: {said}"), ChatEndpoints.Now(), null);
                lock (state.Gate)
                {
                    state.Files[file.Id] = file;
                    state.Chat.Predictions[prediction] = file.Id;
                }
                frames.Add(Delta($"\n\n```video\n{new JsonObject { ["status"] = "pending", ["prediction_id"] = prediction, ["media_type"] = "video" }.ToJsonString()}\n```"));
            }
        }
        frames.Add(new() { ["done"] = true });

        foreach (var frame in frames)
        {
            await Task.Delay(delay);
            lock (state.Gate)
            {
                if (IsCancelled)
                {
                    Frames.Add(new JsonObject { ["type"] = "cancelled", ["done"] = true }.ToJsonString());
                    Settle("cancelled", "idle", "viewed");
                    return;
                }
                if (frame["choices"]?[0]?["delta"]?["content"]?.GetValue<string>() is { } text) Text.Append(text);
                Frames.Add(frame.ToJsonString());
            }
        }
        lock (state.Gate)
        {
            if (asking)
            {
                // The stored reply keeps the open question, as the client reads it back on reopening.
                var pause = (JsonObject)frames[3].DeepClone();
                pause["type"] = "interrupt";
                pause["kind"] = "clarification_request";
                pause["status"] = "awaiting";
                pause["prompt"] = pause["question"]?.DeepClone();
                Text.Append("<interrupt-data>").Append(Convert.ToBase64String(Encoding.UTF8.GetBytes(pause.ToJsonString()))).Append("</interrupt-data>");
                chat.PendingInterrupt = interrupt;
                Settle("awaiting_clarification", "awaiting_user", "needs_answer");
            }
            else Settle("complete", "completed", "done");
        }
    }

    private void Settle(string status, string run, string display)
    {
        Stored["content"] = Text.ToString();
        Stored["status"] = status;
        chat.RunStatus = run;
        chat.Display = display;
        chat.UpdatedAt = ChatEndpoints.Now();
        IsOver = true;
    }

    private static JsonObject Delta(string text) => new()
    {
        ["choices"] = new JsonArray(new JsonObject { ["delta"] = new JsonObject { ["content"] = text } }),
    };
}
