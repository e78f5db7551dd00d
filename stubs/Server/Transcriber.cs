// Part of the stand-in for the AI-assistant backend (a stand-in, not the real server): meetings recorded by the Telemost bot, their transcripts, summaries and recordings, and the connected calendars.
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.Json.Nodes;

namespace Zenvivia.StubServer;

/// <summary>The transcriber's clock: tests may move it to watch a meeting go through its statuses.</summary>
public sealed partial class StubState
{
    public Func<DateTimeOffset> TranscriberClock { get; set; } = () => DateTimeOffset.UtcNow;
}

/// <summary>
/// <c>/api/v1/meetings…</c> and <c>/api/v1/meetings/calendar/*</c>. Responses are camelCase, request bodies
/// snake_case. A meeting's status follows from the time it was asked for, as the bot would move it:
/// joining, recording for <c>recordSeconds</c> (or until stopped), saving, transcribing, published. A
/// published meeting carries the transcript and the recording named in the data file (key
/// <c>transcriber</c>); its summary is built from the transcript's text.
/// </summary>
public static class TranscriberEndpoints
{
    private sealed class Meeting
    {
        public required string Id { get; init; }
        public string RequestId { get; init; } = "";
        public string UserId { get; init; } = "";
        public string OwnerName { get; init; } = "";
        public string Title { get; set; } = "";
        public string TelemostUrl { get; set; } = "";
        public string JoinMode { get; init; } = "now";
        public string RecipientMode { get; init; } = "me";
        public bool IncludeOrganizer { get; init; } = true;
        public List<string> RecipientIds { get; } = [];
        public List<string> ParticipantNames { get; init; } = [];
        public string? RagCollectionId { get; set; }
        public DateTimeOffset ScheduledFor { get; set; }
        public DateTimeOffset CreatedAt { get; init; }
        public DateTimeOffset UpdatedAt { get; set; }
        public DateTimeOffset? StoppedAt { get; set; }
        public DateTimeOffset? CancelledAt { get; set; }
        public string? SeriesId { get; init; }
        public Dictionary<string, string> SpeakerMap { get; } = [];
        public Dictionary<string, string> Roles { get; } = [];
        public Dictionary<string, string> Matches { get; } = [];
        /// <summary>Requests for access to this meeting: user id → pending | approved | rejected.</summary>
        public Dictionary<string, (string Status, long CreatedAt)> JoinRequests { get; } = [];
        public Summary Summary { get; } = new();
    }

    private sealed class Summary
    {
        public string Status { get; set; } = "not_requested";
        public string Text { get; set; } = "";
        public long UpdatedAt { get; set; }
        public string? ModelId { get; set; }
        public DateTimeOffset RequestedAt { get; set; }
        public bool SourceChanged { get; set; }
    }

    private sealed class Series
    {
        public required string Id { get; init; }
        public string Title { get; init; } = "";
        public string TelemostUrl { get; init; } = "";
        public string Frequency { get; init; } = "daily";
        public string Timezone { get; init; } = "UTC";
        public bool Active { get; set; } = true;
        public required Meeting Template { get; init; }
    }

    private sealed record Line(string SpeakerId, string Name, double Start, double End, string Text);

    private sealed class Store
    {
        public Dictionary<string, Meeting> Meetings { get; } = [];
        public Dictionary<string, Series> Series { get; } = [];
        /// <summary>Access the current user asked for: meeting id → status.</summary>
        public Dictionary<string, string> MyRequests { get; } = [];
        public List<Line> Transcript { get; } = [];
        public List<(string Id, string Name)> Attendees { get; } = [];
        public byte[] Recording { get; set; } = [];
        public JsonArray Directory { get; set; } = [];
        public JsonArray RagCollections { get; set; } = [];
        public JsonArray Models { get; set; } = [];
        public JsonArray Connections { get; set; } = [];
        public JsonArray Calendars { get; set; } = [];
        /// <summary>Events by calendar id.</summary>
        public Dictionary<string, List<JsonObject>> Events { get; } = [];
        public TimeSpan RecordingLength { get; set; } = TimeSpan.FromSeconds(30);
    }

    private static readonly TimeSpan Joining = TimeSpan.FromSeconds(2);

    private static IResult Problem(int status, string detail) => Results.Json(new { detail }, statusCode: status);

    private static IResult Coded(int status, string code, string message) =>
        Results.Json(new JsonObject { ["detail"] = new JsonObject { ["code"] = code, ["message"] = message } }, statusCode: status);

    public static void Map(WebApplication app, StubState state)
    {
        var store = Seed(state);
        string Me(HttpContext context) => AuthEndpoints.UserOf(context) ?? state.User["id"]!.GetValue<string>();
        DateTimeOffset Now() => state.TranscriberClock();

        // ---- literal routes first: they win over /meetings/{id} ----

        app.MapGet("/api/v1/meetings", (HttpContext context, string? scope) =>
        {
            lock (state.Gate)
            {
                Advance(store, Now());
                var me = Me(context);
                // The plain list holds the caller's own meetings and those shared with them; scope=shared only the latter.
                bool Shared(Meeting m) => m.UserId != me && (m.RecipientIds.Contains(me) || m.JoinRequests.GetValueOrDefault(me).Status == "approved");
                var shown = store.Meetings.Values.Where(m => scope == "shared" ? Shared(m) : m.UserId == me || Shared(m));
                return Results.Json(new JsonArray([.. shown.OrderByDescending(m => m.ScheduledFor).Select(m => (JsonNode)Card(store, m, me, Now()))]));
            }
        });

        app.MapGet("/api/v1/meetings/series", (HttpContext context) =>
        {
            lock (state.Gate)
            {
                Advance(store, Now());
                var me = Me(context);
                return Results.Json(new JsonArray([.. store.Series.Values.Where(s => s.Active && s.Template.UserId == me).Select(s => (JsonNode)new JsonObject
                {
                    ["id"] = s.Id, ["title"] = s.Title, ["telemostUrl"] = s.TelemostUrl, ["frequency"] = s.Frequency, ["timezone"] = s.Timezone,
                    ["nextAt"] = Next(store, s, Now()).ToUnixTimeSeconds(),
                })]));
            }
        });

        app.MapPost("/api/v1/meetings/series/{id}/cancel", (string id) =>
        {
            lock (state.Gate)
                return store.Series.TryGetValue(id, out var series) ? Results.Json(StopSeries(store, series, Now())) : Problem(404, "Серия не найдена");
        });

        app.MapGet("/api/v1/meetings/access-requests", (HttpContext context) =>
        {
            lock (state.Gate)
            {
                var me = Me(context);
                return Results.Json(new JsonArray([.. store.MyRequests.Select(pair => store.Meetings.GetValueOrDefault(pair.Key)).OfType<Meeting>()
                    .Select(m => (JsonNode)RequestJson(store, m, me))]));
            }
        });

        app.MapGet("/api/v1/meetings/access-requests/incoming", (HttpContext context) =>
        {
            lock (state.Gate)
            {
                var me = Me(context);
                return Results.Json(new JsonArray([.. store.Meetings.Values.Where(m => m.UserId == me)
                    .SelectMany(m => m.JoinRequests.Keys.Select(user => (JsonNode)RequestJson(store, m, user)))]));
            }
        });

        app.MapGet("/api/v1/meetings/directory", () =>
        {
            lock (state.Gate)
                return Results.Json(store.Directory.DeepClone());
        });

        app.MapGet("/api/v1/meetings/settings/rag-collections", () =>
        {
            lock (state.Gate)
                return Results.Json(store.RagCollections.DeepClone());
        });

        MapCalendar(app, state, store, Me, Now);

        // ---- meetings ----

        app.MapPost("/api/v1/meetings", async (HttpContext context) =>
        {
            var body = await Body(context.Request);
            var url = Text(body?["telemost_url"]) ?? "";
            if (!url.StartsWith("https://telemost.yandex.ru/", StringComparison.Ordinal) && !url.StartsWith("https://telemost.360.yandex.ru/", StringComparison.Ordinal))
                return Problem(400, "Укажите ссылку на встречу в Телемосте");
            lock (state.Gate)
            {
                var me = Me(context);
                var requestId = Text(body?["request_id"]) ?? StubState.NewId();
                // The same request id gives back the meeting it made the first time.
                if (store.Meetings.Values.FirstOrDefault(m => m.RequestId == requestId && m.UserId == me) is { } again)
                    return Results.Json(Card(store, again, me, Now(), full: true));
                // Someone else already records this call: the caller asks its organizer for access.
                if (store.Meetings.Values.FirstOrDefault(m => m.TelemostUrl == url && m.UserId != me && Status(store, m, Now()) != "cancelled") is { } foreign)
                {
                    var status = foreign.RecipientIds.Contains(me) ? "approved" : "pending";
                    store.MyRequests[foreign.Id] = status;
                    foreign.JoinRequests[me] = (status, Now().ToUnixTimeSeconds());
                    return Results.Json(new JsonObject { ["id"] = foreign.Id, ["accessRequestStatus"] = status, ["organizerName"] = foreign.OwnerName });
                }
                var joinMode = Text(body?["join_mode"]) ?? "now";
                var scheduled = joinMode == "now" ? Now() : Moment(body?["scheduled_for"]) ?? Now();
                string? seriesId = null;
                if (body?["recurrence"] is JsonObject recurrence && joinMode == "scheduled")
                    seriesId = StubState.NewId();
                var meeting = NewMeeting(store, state, me, requestId, Text(body?["title"]) ?? "", url, joinMode, scheduled, seriesId, body);
                if (seriesId is not null)
                    store.Series[seriesId] = new Series
                    {
                        Id = seriesId, Title = meeting.Title, TelemostUrl = url, Template = meeting,
                        Frequency = Text(body?["recurrence"]?["frequency"]) ?? "daily", Timezone = Text(body?["recurrence"]?["timezone"]) ?? "UTC",
                    };
                return Results.Json(Card(store, meeting, me, Now(), full: true));
            }
        });

        app.MapGet("/api/v1/meetings/{id}", (string id, HttpContext context) => WithMeeting(state, store, id, Me(context), false, m => null));

        app.MapPatch("/api/v1/meetings/{id}", async (string id, HttpContext context) =>
        {
            var body = await Body(context.Request);
            return WithMeeting(state, store, id, Me(context), true, m =>
            {
                var title = Text(body?["title"])?.Trim();
                if (string.IsNullOrEmpty(title)) return Problem(400, "Укажите название встречи");
                if (body?["scheduled_for"] is not null || body?["telemost_url"] is not null)
                {
                    if (Status(store, m, Now()) != "scheduled") return Problem(409, "Встреча уже началась: перенести её нельзя");
                    if (Moment(body?["scheduled_for"]) is not { } when || when <= Now()) return Problem(400, "Выберите время в будущем");
                    m.ScheduledFor = when;
                    m.TelemostUrl = Text(body?["telemost_url"]) ?? m.TelemostUrl;
                }
                m.Title = title;
                m.UpdatedAt = Now();
                return null;
            });
        });

        app.MapDelete("/api/v1/meetings/{id}", (string id, HttpContext context) =>
        {
            lock (state.Gate)
            {
                if (!store.Meetings.TryGetValue(id, out var m) || m.UserId != Me(context)) return Problem(404, "Встреча не найдена");
                store.Meetings.Remove(id);
                return Results.Json(new { success = true });
            }
        });

        app.MapPost("/api/v1/meetings/{id}/cancel", (string id, HttpContext context) => WithMeeting(state, store, id, Me(context), true, m =>
        {
            if (Status(store, m, Now()) != "scheduled") return Problem(400, "Отменить можно только запланированную запись");
            m.CancelledAt = Now();
            return null;
        }));

        app.MapPost("/api/v1/meetings/{id}/stop", (string id, HttpContext context) => WithMeeting(state, store, id, Me(context), true, m =>
        {
            var status = Status(store, m, Now());
            if (status is not ("joining" or "recording_started")) return Problem(400, "Бот сейчас не записывает эту встречу");
            if (status == "joining") m.CancelledAt = Now();
            else m.StoppedAt = Now();
            return null;
        }));

        app.MapPost("/api/v1/meetings/{id}/retry-publish", (string id, HttpContext context) => WithMeeting(state, store, id, Me(context), true, m =>
            Status(store, m, Now()) == "published" ? null : Problem(400, "Запись ещё не опубликована")));

        app.MapPost("/api/v1/meetings/{id}/series/cancel", (string id, HttpContext context) =>
        {
            lock (state.Gate)
            {
                if (!store.Meetings.TryGetValue(id, out var m) || m.UserId != Me(context)) return Problem(404, "Встреча не найдена");
                if (m.SeriesId is null || !store.Series.TryGetValue(m.SeriesId, out var series)) return Problem(400, "Встреча не повторяется");
                return Results.Json(StopSeries(store, series, Now()));
            }
        });

        app.MapPost("/api/v1/meetings/{id}/participants/{pid}/match", async (string id, string pid, HttpContext context) =>
        {
            var user = Text((await Body(context.Request))?["user_id"]);
            return WithMeeting(state, store, id, Me(context), true, m =>
            {
                if (user is null || !store.Directory.Any(u => u?["id"]?.GetValue<string>() == user)) return Problem(404, "Пользователь не найден");
                m.Matches[pid] = user;
                return null;
            });
        });

        app.MapPut("/api/v1/meetings/{id}/speakers/{speakerId}", async (string id, string speakerId, HttpContext context) =>
        {
            var body = await Body(context.Request);
            return WithMeeting(state, store, id, Me(context), true, m =>
            {
                var name = Text(body?["display_name"])?.Trim()
                    ?? store.Attendees.FirstOrDefault(a => a.Id == Text(body?["participant_id"])).Name;
                if (string.IsNullOrEmpty(name)) return Problem(400, "Укажите имя спикера");
                m.SpeakerMap[speakerId] = name;
                if (m.Summary.Status == "ready") m.Summary.SourceChanged = true;
                return null;
            });
        });

        app.MapPut("/api/v1/meetings/{id}/participants/{pid}/role", async (string id, string pid, HttpContext context) =>
        {
            var role = Text((await Body(context.Request))?["role"]) ?? "";
            return WithMeeting(state, store, id, Me(context), true, m =>
            {
                m.Roles[pid] = role;
                return null;
            });
        });

        app.MapPut("/api/v1/meetings/{id}/rag-target", async (string id, HttpContext context) =>
        {
            var collection = Text((await Body(context.Request))?["collection_id"]);
            return WithMeeting(state, store, id, Me(context), true, m =>
            {
                if (collection is null || !store.RagCollections.Any(c => c?["id"]?.GetValue<string>() == collection)) return Problem(404, "Папка не найдена");
                m.RagCollectionId = collection;
                return null;
            });
        });

        app.MapPost("/api/v1/meetings/{id}/access-requests/{userId}", async (string id, string userId, HttpContext context) =>
        {
            var approve = (await Body(context.Request))?["approve"]?.GetValue<bool>() ?? false;
            return WithMeeting(state, store, id, Me(context), true, m =>
            {
                if (!m.JoinRequests.TryGetValue(userId, out var request)) return Problem(404, "Запрос не найден");
                m.JoinRequests[userId] = (approve ? "approved" : "rejected", request.CreatedAt);
                if (approve && !m.RecipientIds.Contains(userId)) m.RecipientIds.Add(userId);
                return null;
            });
        });

        app.MapGet("/api/v1/meetings/{id}/readers/directory", (string id, HttpContext context) =>
        {
            lock (state.Gate)
            {
                if (!store.Meetings.TryGetValue(id, out var m)) return Problem(404, "Встреча не найдена");
                return Results.Json(new JsonArray([.. store.Directory.Where(u => !m.RecipientIds.Contains(u!["id"]!.GetValue<string>())).Select(u => u!.DeepClone())]));
            }
        });

        app.MapPut("/api/v1/meetings/{id}/readers", async (string id, HttpContext context) =>
        {
            var user = Text((await Body(context.Request))?["user_id"]);
            return WithMeeting(state, store, id, Me(context), true, m =>
            {
                if (user is null || !store.Directory.Any(u => u?["id"]?.GetValue<string>() == user)) return Problem(404, "Пользователь не найден");
                if (!m.RecipientIds.Contains(user)) m.RecipientIds.Add(user);
                return null;
            });
        });

        app.MapDelete("/api/v1/meetings/{id}/readers/{userId}", (string id, string userId, HttpContext context) => WithMeeting(state, store, id, Me(context), true, m =>
            m.RecipientIds.Remove(userId) ? null : Problem(404, "Читатель не найден")));

        app.MapGet("/api/v1/meetings/{id}/summary", (string id, HttpContext context) =>
        {
            lock (state.Gate)
            {
                if (!store.Meetings.TryGetValue(id, out var m)) return Problem(404, "Встреча не найдена");
                return Results.Json(SummaryJson(store, m, Now()));
            }
        });

        app.MapGet("/api/v1/meetings/{id}/summary/models", () =>
        {
            lock (state.Gate)
                return Results.Json(new JsonObject { ["items"] = store.Models.DeepClone() });
        });

        app.MapPost("/api/v1/meetings/{id}/summary", async (string id, HttpContext context) =>
        {
            var body = await Body(context.Request);
            lock (state.Gate)
            {
                if (!store.Meetings.TryGetValue(id, out var m)) return Problem(404, "Встреча не найдена");
                if (Status(store, m, Now()) != "published") return Problem(409, "Расшифровка ещё не готова");
                var summary = m.Summary;
                if (summary.Status == "ready" && !(body?["regenerate"]?.GetValue<bool>() ?? false))
                    return Results.Json(new JsonObject { ["status"] = summary.Status });
                if (body is JsonObject details && details.ContainsKey("model_id")) summary.ModelId = Text(details["model_id"]);
                summary.Status = "pending";
                summary.RequestedAt = Now();
                return Results.Json(new JsonObject { ["status"] = "pending" });
            }
        });

        app.MapPut("/api/v1/meetings/{id}/summary", async (string id, HttpContext context) =>
        {
            var body = await Body(context.Request);
            lock (state.Gate)
            {
                if (!store.Meetings.TryGetValue(id, out var m)) return Problem(404, "Встреча не найдена");
                SummaryJson(store, m, Now());
                var summary = m.Summary;
                if (summary.Status != "ready") return Problem(409, "Саммари ещё не готово");
                if (body?["expected_updated_at"]?.GetValue<long>() != summary.UpdatedAt)
                    return Problem(409, "Саммари уже изменили: обновите его и повторите правку");
                summary.Text = Text(body?["text"]) ?? "";
                summary.UpdatedAt = Math.Max(summary.UpdatedAt + 1, Now().ToUnixTimeMilliseconds());
                summary.SourceChanged = false;
                return Results.Json(SummaryJson(store, m, Now()));
            }
        });

        app.MapGet("/api/v1/meetings/{id}/export", (string id, string? format, string? kind) =>
        {
            lock (state.Gate)
            {
                if (!store.Meetings.TryGetValue(id, out var m)) return Problem(404, "Встреча не найдена");
                if (Status(store, m, Now()) != "published") return Problem(409, "Расшифровка ещё не готова");
                var text = kind == "summary" ? SummaryJson(store, m, Now())["text"]!.GetValue<string>() : PlainTranscript(store, m);
                return format switch
                {
                    "pdf" => Results.Bytes(Pdf(m.Title, text), "application/pdf"),
                    "docx" => Results.Bytes(Docx(m.Title, text), "application/vnd.openxmlformats-officedocument.wordprocessingml.document"),
                    _ => Problem(400, "Неизвестный формат"),
                };
            }
        });

        app.MapGet("/api/v1/meetings/{id}/recording", (string id) =>
        {
            lock (state.Gate)
            {
                if (!store.Meetings.TryGetValue(id, out var m)) return Problem(404, "Встреча не найдена");
                return Status(store, m, Now()) == "published" && store.Recording.Length > 0
                    ? Results.Bytes(store.Recording, "audio/wav")
                    : Problem(404, "Запись ещё не готова");
            }
        });
    }

    // ---- calendar ----

    private static void MapCalendar(WebApplication app, StubState state, Store store, Func<HttpContext, string> me, Func<DateTimeOffset> now)
    {
        const string Base = "/api/v1/meetings/calendar";

        app.MapGet(Base + "/connections", () =>
        {
            lock (state.Gate)
                return Results.Json(store.Connections.DeepClone());
        });

        app.MapGet(Base + "/{integrationId}/calendars", (string integrationId) =>
        {
            lock (state.Gate)
                return Connected(store, integrationId) is { } refusal ? refusal : Results.Json(store.Calendars.DeepClone());
        });

        app.MapGet(Base + "/{integrationId}/events", (string integrationId, string? calendar_id, string? time_min, string? time_max) =>
        {
            lock (state.Gate)
            {
                if (Connected(store, integrationId) is { } refusal) return refusal;
                if (calendar_id is null || !store.Events.TryGetValue(calendar_id, out var events)) return Coded(404, "not_found", "Календарь не найден");
                var from = DateTimeOffset.Parse(time_min ?? "0001-01-01T00:00:00Z", CultureInfo.InvariantCulture);
                var to = DateTimeOffset.Parse(time_max ?? "9999-12-31T00:00:00Z", CultureInfo.InvariantCulture);
                return Results.Json(new JsonArray([.. events.Where(e => Moment(e["end"]) > from && Moment(e["start"]) < to).Select(e => e.DeepClone())]));
            }
        });

        app.MapPost(Base + "/{integrationId}/record", async (string integrationId, HttpContext context) =>
        {
            var body = await Body(context.Request);
            lock (state.Gate)
            {
                if (Connected(store, integrationId) is { } refusal) return refusal;
                if (Event(store, body) is not { } found) return Coded(404, "not_found", "Событие не найдено");
                if (Moment(found["end"]) <= now()) return Coded(400, "event_ended", "Событие уже закончилось");
                if (Text(found["telemostUrl"]) is not { } url) return Coded(400, "event_unavailable", "У события нет ссылки на Телемост");
                var user = me(context);
                if (store.Meetings.Values.FirstOrDefault(m => m.TelemostUrl == url && m.UserId == user && m.CancelledAt is null) is { } existing)
                    return Results.Json(Card(store, existing, user, now(), full: true));
                var start = Moment(found["start"]) ?? now();
                var meeting = NewMeeting(store, state, user, StubState.NewId(), Text(found["title"]) ?? "", url, "auto", start < now() ? now() : start, null, null);
                return Results.Json(Card(store, meeting, user, now(), full: true));
            }
        });

        app.MapPatch(Base + "/{integrationId}/event-link", async (string integrationId, HttpContext context) =>
        {
            var body = await Body(context.Request);
            lock (state.Gate)
            {
                if (Connected(store, integrationId) is { } refusal) return refusal;
                if (Event(store, body) is not { } found) return Coded(404, "not_found", "Событие не найдено");
                if (found["canEdit"]?.GetValue<bool>() != true) return Coded(403, "event_unavailable", "Событие нельзя изменить");
                var url = Text(body?["telemost_url"]);
                if (url is null || !url.StartsWith("https://telemost", StringComparison.Ordinal))
                    return Coded(400, "provider_error", "Укажите ссылку на Телемост");
                found["telemostUrl"] = url;
                found["telemostLinkCount"] = 1;
                return Results.Json(found.DeepClone());
            }
        });

        app.MapPost(Base + "/{integrationId}/create-link", async (string integrationId, HttpContext context) =>
        {
            var body = await Body(context.Request);
            lock (state.Gate)
            {
                if (Connected(store, integrationId) is { } refusal) return refusal;
                if (Event(store, body) is not { } found) return Coded(404, "not_found", "Событие не найдено");
                if (Connected(store, Text(body?["telemost_integration_id"]) ?? "") is not null)
                    return Coded(400, "calendar_setup_required", "Подключите Яндекс 360, чтобы создавать ссылки на Телемост");
                found["telemostUrl"] = NewLink();
                found["telemostLinkCount"] = 1;
                return Results.Json(found.DeepClone());
            }
        });

        app.MapPost(Base + "/{integrationId}/create-event", async (string integrationId, HttpContext context) =>
        {
            var body = await Body(context.Request);
            lock (state.Gate)
            {
                if (Connected(store, integrationId) is { } refusal) return refusal;
                if (Text(body?["calendar_id"]) is not { } calendar || !store.Events.TryGetValue(calendar, out var events))
                    return Coded(404, "not_found", "Календарь не найден");
                var requestId = Text(body?["request_id"]);
                if (events.FirstOrDefault(e => requestId is not null && Text(e["requestId"]) == requestId) is { } again) return Results.Json(again.DeepClone());
                if (Moment(body?["start"]) is not { } start || Moment(body?["end"]) is not { } end || end <= start)
                    return Coded(400, "provider_error", "Проверьте время события");
                var url = Text(body?["telemost_url"]) ?? (Text(body?["telemost_integration_id"]) is not null ? NewLink() : null);
                var created = EventJson(StubState.NewId(), Text(body?["title"]) ?? "", start, end, url);
                created["requestId"] = requestId;
                events.Add(created);
                return Results.Json(created.DeepClone());
            }
        });
    }

    private static IResult? Connected(Store store, string integrationId) =>
        store.Connections.FirstOrDefault(c => c?["id"]?.GetValue<string>() == integrationId) is { } connection
            ? connection["status"]?.GetValue<string>() == "connected" ? null : Coded(401, "authorization_required", "Войдите в календарь заново")
            : Coded(404, "not_found", "Календарь не подключён");

    private static JsonObject? Event(Store store, JsonNode? body) =>
        store.Events.GetValueOrDefault(Text(body?["calendar_id"]) ?? "")?.FirstOrDefault(e => Text(e["id"]) == Text(body?["event_id"]));

    private static string NewLink() => "https://telemost.yandex.ru/j/" + Random.Shared.NextInt64(10_000_000_000, 99_999_999_999).ToString(CultureInfo.InvariantCulture);

    private static JsonObject EventJson(string id, string title, DateTimeOffset start, DateTimeOffset end, string? url) => new()
    {
        ["id"] = id, ["title"] = title, ["start"] = Iso(start), ["end"] = Iso(end), ["telemostUrl"] = url,
        ["telemostLinkCount"] = url is null ? 0 : 1, ["canEdit"] = true, ["calendarAccessRole"] = "owner",
    };

    // ---- meetings: state and statuses ----

    private static Meeting NewMeeting(Store store, StubState state, string me, string requestId, string title, string url, string joinMode,
        DateTimeOffset scheduled, string? seriesId, JsonNode? body)
    {
        var meeting = new Meeting
        {
            Id = StubState.NewId(), RequestId = requestId, UserId = me, OwnerName = state.User["name"]?.GetValue<string>() ?? "",
            Title = title.Trim().Length > 0 ? title.Trim() : "Встреча в Телемосте", TelemostUrl = url, JoinMode = joinMode,
            RecipientMode = Text(body?["recipient_mode"]) ?? "me", IncludeOrganizer = body?["include_organizer"]?.GetValue<bool>() ?? true,
            ParticipantNames = [.. (body?["participant_names"]?.AsArray() ?? []).Select(Text).OfType<string>()],
            RagCollectionId = Text(body?["rag_collection_id"]), ScheduledFor = scheduled, CreatedAt = state.TranscriberClock(),
            UpdatedAt = state.TranscriberClock(), SeriesId = seriesId,
        };
        var recipients = meeting.RecipientMode switch
        {
            "organization" => store.Directory.Select(u => u!["id"]!.GetValue<string>()),
            "manual" => (body?["recipient_user_ids"]?.AsArray() ?? []).Select(Text).OfType<string>(),
            _ => [],
        };
        meeting.RecipientIds.AddRange(recipients.Distinct());
        store.Meetings[meeting.Id] = meeting;
        return meeting;
    }

    /// <summary>Each active series keeps its next repeat scheduled once the previous one has begun.</summary>
    private static void Advance(Store store, DateTimeOffset now)
    {
        foreach (var series in store.Series.Values.Where(s => s.Active))
        {
            var last = store.Meetings.Values.Where(m => m.SeriesId == series.Id).Select(m => m.ScheduledFor).DefaultIfEmpty(series.Template.ScheduledFor).Max();
            if (last > now) continue;
            var next = Next(store, series, now);
            var t = series.Template;
            var repeat = new Meeting
            {
                Id = StubState.NewId(), RequestId = StubState.NewId(), UserId = t.UserId, OwnerName = t.OwnerName, Title = t.Title, TelemostUrl = t.TelemostUrl,
                JoinMode = "scheduled", RecipientMode = t.RecipientMode, IncludeOrganizer = t.IncludeOrganizer, ParticipantNames = t.ParticipantNames,
                RagCollectionId = t.RagCollectionId, ScheduledFor = next, CreatedAt = now, UpdatedAt = now, SeriesId = series.Id,
            };
            repeat.RecipientIds.AddRange(t.RecipientIds);
            store.Meetings[repeat.Id] = repeat;
        }
    }

    private static DateTimeOffset Next(Store store, Series series, DateTimeOffset now)
    {
        var step = series.Frequency == "weekly" ? TimeSpan.FromDays(7) : TimeSpan.FromDays(1);
        var at = series.Template.ScheduledFor;
        while (at <= now) at += step;
        return at;
    }

    private static JsonObject StopSeries(Store store, Series series, DateTimeOffset now)
    {
        series.Active = false;
        foreach (var m in store.Meetings.Values.Where(m => m.SeriesId == series.Id && m.CancelledAt is null && m.ScheduledFor > now))
            m.CancelledAt = now;
        return new JsonObject { ["success"] = true };
    }

    /// <summary>The moments the meeting reaches each status, up to now.</summary>
    private static List<(string Status, DateTimeOffset At)> History(Store store, Meeting m, DateTimeOffset now)
    {
        var history = new List<(string, DateTimeOffset)> { ("scheduled", m.CreatedAt) };
        var start = m.ScheduledFor;
        var end = m.StoppedAt ?? start + Joining + store.RecordingLength;
        var steps = new List<(string, DateTimeOffset)>
        {
            ("joining", start), ("recording_started", start + Joining), ("waiting_for_recording_file", end),
            ("media_ready", end + TimeSpan.FromSeconds(1)), ("transcribing", end + TimeSpan.FromSeconds(2)), ("published", end + TimeSpan.FromSeconds(4)),
        };
        foreach (var step in steps)
        {
            if (step.Item2 > now || (m.CancelledAt is { } cancelled && step.Item2 >= cancelled)) break;
            history.Add(step);
        }
        if (m.CancelledAt is { } at && at <= now) history.Add(("cancelled", at));
        return history;
    }

    private static string Status(Store store, Meeting m, DateTimeOffset now) => History(store, m, now)[^1].Status;

    private static IResult WithMeeting(StubState state, Store store, string id, string me, bool manage, Func<Meeting, IResult?> change)
    {
        lock (state.Gate)
        {
            if (!store.Meetings.TryGetValue(id, out var m) || (m.UserId != me && !m.RecipientIds.Contains(me)))
                return Problem(404, "Встреча не найдена");
            if (manage && m.UserId != me) return Problem(403, "Менять встречу может только её организатор");
            if (change(m) is { } refusal) return refusal;
            return Results.Json(Card(store, m, me, state.TranscriberClock(), full: true));
        }
    }

    private static JsonObject Person(Store store, string userId) =>
        store.Directory.FirstOrDefault(u => u?["id"]?.GetValue<string>() == userId)?.DeepClone().AsObject() ?? new JsonObject { ["id"] = userId, ["name"] = userId, ["email"] = "" };

    private static JsonObject RequestJson(Store store, Meeting m, string userId)
    {
        var person = Person(store, userId);
        var (status, created) = m.JoinRequests.GetValueOrDefault(userId, ("pending", 0));
        return new JsonObject
        {
            ["meetingId"] = m.Id, ["userId"] = userId, ["status"] = status, ["name"] = person["name"]?.DeepClone(), ["email"] = person["email"]?.DeepClone(),
            ["organizationId"] = "org-1", ["createdAt"] = created, ["organizerName"] = m.OwnerName, ["meetingTitle"] = m.Title,
        };
    }

    private static string SpeakerName(Store store, Meeting m, Line line) => m.SpeakerMap.GetValueOrDefault(line.SpeakerId) ?? line.Name;

    private static string PlainTranscript(Store store, Meeting m) =>
        string.Join('\n', store.Transcript.Select(line => $"[{Clock(line.Start)}] {SpeakerName(store, m, line)}: {line.Text}"));

    private static string Clock(double seconds) => $"{(int)seconds / 60:00}:{(int)seconds % 60:00}";

    private static JsonObject Card(Store store, Meeting m, string me, DateTimeOffset now, bool full = false)
    {
        var history = History(store, m, now);
        var status = history[^1].Status;
        var published = status == "published";
        DateTimeOffset? Reached(string name) => history.Where(h => h.Status == name).Select(h => (DateTimeOffset?)h.At).FirstOrDefault();
        var started = Reached("recording_started");
        var ended = Reached("waiting_for_recording_file");
        var json = new JsonObject
        {
            ["id"] = m.Id, ["status"] = status, ["title"] = m.Title, ["userId"] = m.UserId, ["organizationId"] = "org-1",
            ["telemostUrl"] = m.TelemostUrl, ["joinMode"] = m.JoinMode, ["scheduledFor"] = Iso(m.ScheduledFor),
            ["createdAt"] = Iso(m.CreatedAt), ["updatedAt"] = Iso(m.UpdatedAt), ["startedAt"] = started is { } s ? Iso(s) : null,
            ["endedAt"] = ended is { } e ? Iso(e) : null,
            ["durationLabel"] = started is { } from && ended is { } to ? $"{(int)(to - from).TotalMinutes} мин {(to - from).Seconds} с" : null,
            ["recorderJobId"] = started is null ? null : "job-" + m.Id, ["recordingAvailable"] = published && store.Recording.Length > 0,
            ["canManage"] = m.UserId == me, ["canDelete"] = m.UserId == me, ["shared"] = m.UserId != me, ["ownerName"] = m.OwnerName,
            ["recipientMode"] = m.RecipientMode, ["includeOrganizer"] = m.IncludeOrganizer,
            ["joinRequests"] = new JsonArray([.. m.JoinRequests.Keys.Select(user => (JsonNode)RequestJson(store, m, user))]),
            ["recipients"] = new JsonArray([.. m.RecipientIds.Select(user =>
            {
                var person = Person(store, user);
                return (JsonNode)new JsonObject
                {
                    ["userId"] = user, ["name"] = person["name"]?.DeepClone(), ["email"] = person["email"]?.DeepClone(), ["source"] = m.RecipientMode,
                    ["publishState"] = published ? "published" : "pending",
                };
            })]),
            ["seriesId"] = m.SeriesId, ["seriesActive"] = m.SeriesId is { } series && store.Series.TryGetValue(series, out var found) ? found.Active : null,
            ["ragCollectionId"] = m.RagCollectionId,
            ["participantNames"] = new JsonArray([.. m.ParticipantNames.Select(name => (JsonNode)name)]),
            ["statusHistory"] = new JsonArray([.. history.Select(h => (JsonNode)new JsonObject { ["status"] = h.Status, ["at"] = Iso(h.At) })]),
        };
        if (published)
        {
            var speakers = store.Transcript.Select(line => line.SpeakerId).Distinct().ToList();
            json["speakerIds"] = new JsonArray([.. speakers.Select(id => (JsonNode)id)]);
            json["speakerMap"] = new JsonObject(speakers.Select(id => KeyValuePair.Create(id, (JsonNode?)SpeakerName(store, m, store.Transcript.First(line => line.SpeakerId == id)))));
            json["participants"] = new JsonArray([
                .. store.Attendees.Select(a => (JsonNode)Participant(m, a.Id, a.Name, "telemost")),
                .. speakers.Select(id => (JsonNode)Participant(m, id, json["speakerMap"]![id]!.GetValue<string>(), "speaker")),
            ]);
        }
        if (published && full)
        {
            json["transcriptLines"] = new JsonArray([.. store.Transcript.Select((line, index) => (JsonNode)new JsonObject
            {
                ["index"] = index, ["text"] = line.Text, ["speakerId"] = line.SpeakerId, ["displayName"] = SpeakerName(store, m, line),
                ["startSeconds"] = line.Start, ["endSeconds"] = line.End,
            })]);
            json["transcript"] = PlainTranscript(store, m);
            json["transcriptFileName"] = m.Title + ".txt";
        }
        return json;
    }

    private static JsonObject Participant(Meeting m, string id, string name, string source) => new()
    {
        ["id"] = id, ["displayName"] = name, ["source"] = source, ["role"] = m.Roles.GetValueOrDefault(id),
        ["match"] = m.Matches.ContainsKey(id) ? "exact" : "candidates", ["matchedUserId"] = m.Matches.GetValueOrDefault(id),
        ["candidateUserIds"] = new JsonArray(),
    };

    // ---- summary ----

    private static JsonObject SummaryJson(Store store, Meeting m, DateTimeOffset now)
    {
        var summary = m.Summary;
        // The stand-in's model answers a second after it was asked, from the transcript's own text.
        if (summary.Status is "pending" or "running" && now >= summary.RequestedAt + TimeSpan.FromSeconds(1))
        {
            summary.Text = Summarize(store, m);
            summary.Status = "ready";
            summary.SourceChanged = false;
            summary.UpdatedAt = Math.Max(summary.UpdatedAt + 1, now.ToUnixTimeMilliseconds());
        }
        return new JsonObject
        {
            ["status"] = summary.Status, ["text"] = summary.Text, ["updated_at"] = summary.UpdatedAt, ["error"] = null,
            ["source_changed"] = summary.SourceChanged, ["retry_requires_regeneration"] = false, ["model_id"] = summary.ModelId,
        };
    }

    /// <summary>Who spoke, how much, and each speaker's first words.</summary>
    private static string Summarize(Store store, Meeting m)
    {
        var text = new StringBuilder($"## {m.Title}\n\n");
        var bySpeaker = store.Transcript.GroupBy(line => SpeakerName(store, m, line)).ToList();
        text.Append("Участники: ").Append(string.Join(", ", bySpeaker.Select(g => g.Key))).Append(".\n\n## Кто что сказал\n\n");
        foreach (var group in bySpeaker)
            text.Append($"- **{group.Key}** ({group.Count()} реплик): {group.First().Text}\n");
        return text.ToString();
    }

    // ---- export ----

    private static byte[] Docx(string title, string text)
    {
        static string Escape(string value) => System.Security.SecurityElement.Escape(value) ?? "";
        var paragraphs = string.Concat(new[] { title }.Concat(text.Split('\n')).Select(line => $"<w:p><w:r><w:t xml:space=\"preserve\">{Escape(line)}</w:t></w:r></w:p>"));
        using var buffer = new MemoryStream();
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create))
        {
            void Add(string name, string content)
            {
                using var writer = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false));
                writer.Write(content);
            }
            Add("[Content_Types].xml", "<?xml version=\"1.0\" encoding=\"UTF-8\"?><Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/><Override PartName=\"/word/document.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml\"/></Types>");
            Add("_rels/.rels", "<?xml version=\"1.0\" encoding=\"UTF-8\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"word/document.xml\"/></Relationships>");
            Add("word/document.xml", $"<?xml version=\"1.0\" encoding=\"UTF-8\"?><w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:body>{paragraphs}</w:body></w:document>");
        }
        return buffer.ToArray();
    }

    /// <summary>A one-page PDF of the text in a standard font (characters it lacks come out as "?").</summary>
    private static byte[] Pdf(string title, string text)
    {
        static string Escape(string line) => string.Concat(line.Select(c => c > 126 ? "?" : c is '(' or ')' or '\\' ? "\\" + c : c.ToString()));
        var lines = new[] { title, "" }.Concat(text.Split('\n')).Take(60);
        var stream = "BT /F1 11 Tf 40 800 Td 14 TL " + string.Concat(lines.Select(line => $"({Escape(line)}) Tj T* ")) + "ET";
        var objects = new[]
        {
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Contents 4 0 R /Resources << /Font << /F1 5 0 R >> >> >>",
            $"<< /Length {stream.Length} >>\nstream\n{stream}\nendstream",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
        };
        var pdf = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (var i = 0; i < objects.Length; i++)
        {
            offsets.Add(pdf.Length);
            pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }
        var xref = pdf.Length;
        pdf.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
        foreach (var offset in offsets) pdf.Append($"{offset:D10} 00000 n \n");
        pdf.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return Encoding.ASCII.GetBytes(pdf.ToString());
    }

    // ---- seed and JSON helpers ----

    private static Store Seed(StubState state)
    {
        var store = new Store();
        var data = state.Data["transcriber"];
        if (data?["recordSeconds"]?.GetValue<int>() is { } seconds) store.RecordingLength = TimeSpan.FromSeconds(seconds);
        foreach (var line in data?["transcript"]?.AsArray() ?? [])
            store.Transcript.Add(new Line(Text(line?["speakerId"]) ?? "SPEAKER_00", Text(line?["name"]) ?? "", line?["start"]?.GetValue<double>() ?? 0,
                line?["end"]?.GetValue<double>() ?? 0, Text(line?["text"]) ?? ""));
        foreach (var attendee in data?["attendees"]?.AsArray() ?? [])
            store.Attendees.Add((Text(attendee?["id"]) ?? "", Text(attendee?["name"]) ?? ""));
        if (Text(data?["recording"]) is { } recording && File.Exists(Path.Combine(AppContext.BaseDirectory, recording)))
            store.Recording = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, recording));
        store.Directory = data?["directory"]?.DeepClone().AsArray() ?? [];
        store.RagCollections = data?["ragCollections"]?.DeepClone().AsArray() ?? [];
        store.Models = data?["summaryModels"]?.DeepClone().AsArray() ?? [];
        store.Connections = data?["connections"]?.DeepClone().AsArray() ?? [];
        store.Calendars = data?["calendars"]?.DeepClone().AsArray() ?? [];

        var now = state.TranscriberClock();
        var me = state.User["id"]?.GetValue<string>() ?? "";
        // Events around now: one soon with a link, one tomorrow without one, and one already over.
        foreach (var calendar in store.Calendars)
            store.Events[Text(calendar?["id"]) ?? ""] =
            [
                EventJson(StubState.NewId(), "Планёрка", now.AddHours(2), now.AddHours(3), NewLink()),
                EventJson(StubState.NewId(), "Обзор квартала", now.AddDays(1), now.AddDays(1).AddHours(1), null),
                EventJson(StubState.NewId(), "Созвон с клиентом", now.AddHours(-20), now.AddHours(-19), NewLink()),
            ];
        // Seeded meetings: one of mine already recorded yesterday, and one someone else recorded and shared with me.
        foreach (var seeded in data?["meetings"]?.AsArray() ?? [])
        {
            var owner = Text(seeded?["userId"]) ?? me;
            var meeting = new Meeting
            {
                Id = Text(seeded?["id"]) ?? StubState.NewId(), UserId = owner, Title = Text(seeded?["title"]) ?? "",
                OwnerName = owner == me ? state.User["name"]?.GetValue<string>() ?? "" : Person(store, owner)["name"]?.GetValue<string>() ?? "",
                TelemostUrl = Text(seeded?["telemostUrl"]) ?? NewLink(), JoinMode = "now",
                ScheduledFor = now.AddHours(seeded?["hoursAgo"]?.GetValue<double>() is { } ago ? -ago : -24),
                CreatedAt = now.AddDays(-2), UpdatedAt = now.AddDays(-1),
            };
            if (owner != me) meeting.RecipientIds.Add(me);
            foreach (var request in seeded?["joinRequests"]?.AsArray() ?? [])
                meeting.JoinRequests[Text(request) ?? ""] = ("pending", now.AddHours(-1).ToUnixTimeSeconds());
            store.Meetings[meeting.Id] = meeting;
        }
        return store;
    }

    private static async Task<JsonNode?> Body(HttpRequest request)
    {
        try
        {
            return await JsonNode.ParseAsync(request.Body);
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }
    }

    private static string? Text(JsonNode? node) =>
        node is JsonValue value && value.TryGetValue<string>(out var text) && text.Length > 0 ? text : null;

    private static DateTimeOffset? Moment(JsonNode? node) =>
        Text(node) is { } text && DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var value) ? value : null;

    private static string Iso(DateTimeOffset value) => value.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);
}
