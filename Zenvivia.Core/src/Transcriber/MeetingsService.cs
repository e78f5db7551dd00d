/*
 * Wraps the meetings HTTP endpoints under /api/v1/meetings on top of ApiClient, turning each call
 * into one ApiRequest and checking the shape of the JSON that comes back. Calls that change a
 * meeting return the updated meeting through Parsed. List calls require a JSON array, and entries
 * whose FromJson yields null are dropped rather than failing the whole list. A wrong top-level
 * shape always becomes ApiException.Malformed. Only CreateAsync retries: each attempt has its own
 * timeout, and retryable failures wait on the injected sleep delegate with doubling delays. The
 * fields are set once in the constructor and never change afterwards.
 */
using System.Net;
using System.Text.Json.Nodes;

namespace Zenvivia.Core.Transcriber;

/// <summary>Meetings and everything hanging off them: reader sharing, meeting series,
/// participant naming, the AI summary and exports.</summary>
public sealed class MeetingsService : IMeetingsService
{
    /// <summary>Upper bound for a single create attempt. When an attempt runs past it, the
    /// attempt is dropped and retried.</summary>
    public static readonly TimeSpan CreateTimeout = TimeSpan.FromSeconds(15);

    /// <summary>How many times a create is tried before its error is passed on.</summary>
    public const int CreateAttempts = 3;

    /// <summary>How long a recording download may take.</summary>
    public static readonly TimeSpan RecordingTimeout = TimeSpan.FromHours(1);

    /// <summary>
    /// Prefix for every path built by Path; the access-request, settings, series and directory
    /// calls spell out the same prefix as literal strings.
    /// </summary>
    private const string Base = "/api/v1/meetings";

    private readonly ApiClient api;
    /// <summary>
    /// Waits between create attempts; any replacement receives the same backoff delays and the
    /// caller's cancellation token.
    /// </summary>
    private readonly Func<TimeSpan, CancellationToken, Task> sleep;
    /// <summary>
    /// Per-attempt bound for CreateAsync; the public constructor always passes CreateTimeout, and
    /// only the internal constructor can supply another value.
    /// </summary>
    private readonly TimeSpan createTimeout;

    public MeetingsService(
        ApiClient api,
        Func<TimeSpan, CancellationToken, Task>? sleep = null)
        : this(api, sleep, CreateTimeout)
    {
    }

    /// <summary>
    /// Lets internal callers choose the create timeout; the public constructor delegates here with
    /// CreateTimeout.
    /// </summary>
    internal MeetingsService(
        ApiClient api,
        Func<TimeSpan, CancellationToken, Task>? sleep,
        TimeSpan createTimeout)
    {
        this.api = api;
        // Task.Delay binds to its (TimeSpan, CancellationToken) overload, so cancelling during a
        // backoff ends the wait with an exception instead of sleeping on.
        this.sleep = sleep ?? Task.Delay;
        this.createTimeout = createTimeout;
    }

    public async Task<IReadOnlyList<Meeting>> ListAsync(
        MeetingScope scope,
        CancellationToken cancellation = default)
    {
        // Only MeetingScope.Shared adds the query scope=shared; every other scope sends a bare GET
        // to Base.
        var request = scope == MeetingScope.Shared
            ? ApiRequest.Get(Base, new KeyValuePair<string, string>("scope", "shared"))
            : ApiRequest.Get(Base);
        var json = await api.SendAsync(request, cancellation).ConfigureAwait(false);
        if (!Json.IsArray(json)) throw ApiException.Malformed();
        // OfType<Meeting> drops the nulls that Meeting.FromJson returns for entries it cannot
        // read, so the result may be shorter than the server's array.
        return Json.Arr(json).Select(Meeting.FromJson).OfType<Meeting>().ToList();
    }

    /// <summary>
    /// A single meeting by id; an unreadable body becomes Malformed through Parsed.
    /// </summary>
    public async Task<Meeting> MeetingAsync(string id, CancellationToken cancellation = default) =>
        Parsed(await api.SendAsync(ApiRequest.Get(Path(id)), cancellation).ConfigureAwait(false));

    public async Task<MeetingCreateResult> CreateAsync(
        MeetingDraft draft,
        CancellationToken cancellation = default)
    {
        // Built once outside the loop, so every attempt sends the same method, path and body.
        var request = ApiRequest.Json(HttpMethod.Post, Base, draft.Body());
        // The loop has no exit condition: it ends by returning a result or by an exception that
        // the catch filter lets through.
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                // Bounded per attempt, so a response that had stalled turns into a retry.
                var json = await TranscriberPaths.WithinAsync(
                        createTimeout,
                        token => api.SendAsync(request, token),
                        cancellation)
                    .ConfigureAwait(false);
                // A null from MeetingCreateResult.FromJson is raised as Malformed, which goes
                // through the same IsRetryable filter as any other ApiException.
                return MeetingCreateResult.FromJson(json) ?? throw ApiException.Malformed();
            }
            catch (ApiException error) when (IsRetryable(error) && attempt < CreateAttempts - 1)
            {
                // The delay doubles per attempt: attempt 0 waits 1 s and attempt 1 waits 2 s. With
                // CreateAttempts at 3, the filter stops matching at attempt 2, so the third
                // failure is thrown. In total that is at most three sends and three seconds of
                // backoff.
                await sleep(TimeSpan.FromSeconds(1 << attempt), cancellation).ConfigureAwait(false);
            }
        }
    }

    // Connection failures and server errors (5xx) are retried; any other refusal is an answer.
    internal static bool IsRetryable(ApiException error) =>
        error.Connection != null || (error.Server is { } server && server.Status >= (int)HttpStatusCode.InternalServerError);

    /// <summary>
    /// PATCH with only the title, so other fields are left out of the body.
    /// </summary>
    public async Task<Meeting> RenameAsync(
        string id,
        string title,
        CancellationToken cancellation = default) => Parsed(await SendAsync(
        HttpMethod.Patch,
        Path(id),
        new JsonObject { ["title"] = title },
        cancellation).ConfigureAwait(false));

    /// <summary>
    /// PATCH that always sends all three fields together; the date is formatted by MeetingDates.Iso
    /// before sending.
    /// </summary>
    public async Task<Meeting> EditScheduleAsync(
        string id,
        string title,
        string telemostUrl,
        DateTimeOffset scheduledFor,
        CancellationToken cancellation = default) => Parsed(await SendAsync(
        HttpMethod.Patch,
        Path(id),
        new JsonObject
        {
            ["title"] = title,
            ["telemost_url"] = telemostUrl,
            ["scheduled_for"] = MeetingDates.Iso(scheduledFor),
        },
        cancellation).ConfigureAwait(false));

    /// <summary>
    /// The response body is awaited but ignored; only an exception from SendAsync signals failure.
    /// </summary>
    public async Task DeleteAsync(string id, CancellationToken cancellation = default) =>
        await api.SendAsync(ApiRequest.Delete(Path(id)), cancellation).ConfigureAwait(false);

    /// <summary>
    /// POST actions like this one and StopAsync send no body and expect the updated meeting back.
    /// </summary>
    public async Task<Meeting> CancelAsync(string id, CancellationToken cancellation = default) =>
        Parsed(await SendAsync(HttpMethod.Post, Path(id, "cancel"), null, cancellation)
            .ConfigureAwait(false));

    public async Task<Meeting> StopAsync(string id, CancellationToken cancellation = default) =>
        Parsed(await SendAsync(HttpMethod.Post, Path(id, "stop"), null, cancellation)
            .ConfigureAwait(false));

    public async Task<Meeting> RetryPublishAsync(
        string id,
        CancellationToken cancellation = default) => Parsed(await SendAsync(
        HttpMethod.Post,
        Path(id, "retry-publish"),
        null,
        cancellation).ConfigureAwait(false));

    /// <summary>
    /// The participant id goes through Segment here because Path escapes only the meeting id and
    /// joins the rest verbatim.
    /// </summary>
    public async Task<Meeting> MatchParticipantAsync(
        string meetingId,
        string participantId,
        string userId,
        CancellationToken cancellation = default) => Parsed(await SendAsync(
        HttpMethod.Post,
        Path(meetingId, "participants", TranscriberPaths.Segment(participantId), "match"),
        new JsonObject { ["user_id"] = userId },
        cancellation).ConfigureAwait(false));

    public async Task<Meeting> NameSpeakerAsync(
        string meetingId,
        string speakerId,
        SpeakerNameSelection selection,
        CancellationToken cancellation = default)
    {
        // The body holds exactly one of participant_id or display_name. A selection of any other
        // type throws before any request is sent.
        JsonNode body = selection switch
        {
            SpeakerNameSelection.Participant participant =>
                new JsonObject { ["participant_id"] = participant.Id },
            SpeakerNameSelection.DisplayName name =>
                new JsonObject { ["display_name"] = name.Name },
            _ => throw new ArgumentOutOfRangeException(nameof(selection)),
        };
        var path = Path(
            meetingId,
            "speakers",
            TranscriberPaths.Segment(speakerId));
        return Parsed(await SendAsync(HttpMethod.Put, path, body, cancellation)
            .ConfigureAwait(false));
    }

    public async Task<Meeting> SetParticipantRoleAsync(
        string meetingId,
        string participantId,
        string role,
        CancellationToken cancellation = default) => Parsed(await SendAsync(
        HttpMethod.Put,
        Path(meetingId, "participants", TranscriberPaths.Segment(participantId), "role"),
        new JsonObject { ["role"] = role },
        cancellation).ConfigureAwait(false));

    public async Task<Meeting> SetRagTargetAsync(
        string meetingId,
        string collectionId,
        CancellationToken cancellation = default)
    {
        // Example: asking to set collection c on meeting m and getting back a meeting whose
        // RagCollectionId is null fails with Malformed, even though the HTTP call succeeded.
        var result = Parsed(await SendAsync(
            HttpMethod.Put,
            Path(meetingId, "rag-target"),
            new JsonObject { ["collection_id"] = collectionId },
            cancellation).ConfigureAwait(false));
        // A response for another meeting or another collection is not accepted as the server's word.
        if (result.Id != meetingId || result.RagCollectionId != collectionId)
        {
            throw ApiException.Malformed();
        }

        return result;
    }

    /// <summary>
    /// Both access-request listings share Requests for decoding and differ only in the path.
    /// </summary>
    public async Task<IReadOnlyList<MeetingAccessRequest>> AccessRequestsAsync(
        CancellationToken cancellation = default) =>
        Requests(await api.SendAsync(
            ApiRequest.Get("/api/v1/meetings/access-requests"),
            cancellation).ConfigureAwait(false));

    public async Task<IReadOnlyList<MeetingAccessRequest>> IncomingAccessRequestsAsync(
        CancellationToken cancellation = default) =>
        Requests(await api.SendAsync(
            ApiRequest.Get("/api/v1/meetings/access-requests/incoming"),
            cancellation).ConfigureAwait(false));

    /// <summary>
    /// A body that is not an array is rejected outright; array entries that
    /// MeetingAccessRequest.FromJson cannot read are skipped.
    /// </summary>
    private static IReadOnlyList<MeetingAccessRequest> Requests(JsonNode? json)
    {
        if (!Json.IsArray(json)) throw ApiException.Malformed();
        return Json.Arr(json).Select(MeetingAccessRequest.FromJson).OfType<MeetingAccessRequest>().ToList();
    }

    /// <summary>
    /// Same decoding as Requests, used by both directory listings.
    /// </summary>
    private static IReadOnlyList<DirectoryUser> Users(JsonNode? json)
    {
        if (!Json.IsArray(json)) throw ApiException.Malformed();
        return Json.Arr(json).Select(DirectoryUser.FromJson).OfType<DirectoryUser>().ToList();
    }

    /// <summary>
    /// The approve flag is sent as a JSON boolean, and the user id is escaped into the path.
    /// </summary>
    public async Task<Meeting> DecideAccessAsync(
        string meetingId,
        string userId,
        bool approve,
        CancellationToken cancellation = default) => Parsed(await SendAsync(
        HttpMethod.Post,
        Path(meetingId, "access-requests", TranscriberPaths.Segment(userId)),
        new JsonObject { ["approve"] = approve },
        cancellation).ConfigureAwait(false));

    public async Task<IReadOnlyList<RagCollectionOption>> RagCollectionsAsync(
        CancellationToken cancellation = default)
    {
        var json = await api.SendAsync(
            ApiRequest.Get("/api/v1/meetings/settings/rag-collections"),
            cancellation).ConfigureAwait(false);
        if (!Json.IsArray(json)) throw ApiException.Malformed();
        return Json.Arr(json).Select(RagCollectionOption.FromJson)
            .OfType<RagCollectionOption>().ToList();
    }

    public async Task<IReadOnlyList<MeetingSeries>> SeriesAsync(
        CancellationToken cancellation = default)
    {
        var json = await api.SendAsync(
            ApiRequest.Get("/api/v1/meetings/series"),
            cancellation).ConfigureAwait(false);
        if (!Json.IsArray(json)) throw ApiException.Malformed();
        return Json.Arr(json).Select(MeetingSeries.FromJson).OfType<MeetingSeries>().ToList();
    }

    /// <summary>
    /// Built by hand rather than through Path, because the id is a series id placed after /series/.
    /// The response is ignored.
    /// </summary>
    public async Task CancelSeriesAsync(string id, CancellationToken cancellation = default) =>
        await SendAsync(
                HttpMethod.Post,
                "/api/v1/meetings/series/" + TranscriberPaths.Segment(id) + "/cancel",
                null,
                cancellation)
            .ConfigureAwait(false);

    /// <summary>
    /// Cancels a series by way of one of its meetings, using the meeting-based path.
    /// </summary>
    public async Task CancelSeriesOfMeetingAsync(
        string meetingId,
        CancellationToken cancellation = default) => await SendAsync(
        HttpMethod.Post,
        Path(meetingId, "series", "cancel"),
        null,
        cancellation).ConfigureAwait(false);

    public async Task<IReadOnlyList<DirectoryUser>> DirectoryAsync(
        CancellationToken cancellation = default) =>
        Users(await api.SendAsync(ApiRequest.Get("/api/v1/meetings/directory"), cancellation)
            .ConfigureAwait(false));

    public async Task<IReadOnlyList<DirectoryUser>> ReaderDirectoryAsync(
        string meetingId,
        CancellationToken cancellation = default) => Users(await api.SendAsync(
        ApiRequest.Get(Path(meetingId, "readers", "directory")),
        cancellation).ConfigureAwait(false));

    public async Task<Meeting> GrantReaderAsync(
        string meetingId,
        string userId,
        CancellationToken cancellation = default) => Parsed(await SendAsync(
        HttpMethod.Put,
        Path(meetingId, "readers"),
        new JsonObject { ["user_id"] = userId },
        cancellation).ConfigureAwait(false));

    /// <summary>
    /// DELETE with the user id in the path, but unlike DeleteAsync it still expects a readable
    /// meeting in the response.
    /// </summary>
    public async Task<Meeting> RevokeReaderAsync(
        string meetingId,
        string userId,
        CancellationToken cancellation = default) => Parsed(await api.SendAsync(
        ApiRequest.Delete(Path(meetingId, "readers", TranscriberPaths.Segment(userId))),
        cancellation).ConfigureAwait(false));

    /// <summary>
    /// A body that MeetingSummary.FromJson cannot read becomes Malformed.
    /// </summary>
    public async Task<MeetingSummary> SummaryAsync(
        string meetingId,
        CancellationToken cancellation = default) => MeetingSummary.FromJson(await api.SendAsync(
        ApiRequest.Get(Path(meetingId, "summary")),
        cancellation).ConfigureAwait(false)) ?? throw ApiException.Malformed();

    public async Task<IReadOnlyList<MeetingSummaryModel>> SummaryModelsAsync(
        string meetingId,
        CancellationToken cancellation = default)
    {
        var json = await api.SendAsync(
            ApiRequest.Get(Path(meetingId, "summary", "models")),
            cancellation).ConfigureAwait(false);
        // The models come wrapped in an object, under "items".
        if (!Json.IsArray(Json.At(json, "items"))) throw ApiException.Malformed();
        // The null-forgiving operator relies on the check above having already confirmed an array
        // under items.
        return Json.Arr(Json.At(json, "items")!).Select(MeetingSummaryModel.FromJson)
            .OfType<MeetingSummaryModel>().ToList();
    }

    public async Task<SummaryStatus> GenerateSummaryAsync(
        string meetingId,
        bool regenerate,
        SummaryModelChoice model,
        CancellationToken cancellation = default)
    {
        var details = new JsonObject { ["regenerate"] = regenerate };
        // The switch has no default, so a choice of any other type leaves model_id out of the body
        // entirely.
        switch (model)
        {
            case SummaryModelChoice.Automatic:
                // An explicit null rather than an absent field: null asks for the automatic model.
                details["model_id"] = null;
                break;
            case SummaryModelChoice.Model chosen:
                details["model_id"] = chosen.Id;
                break;
        }

        var json = await SendAsync(
            HttpMethod.Post,
            Path(meetingId, "summary"),
            details,
            cancellation).ConfigureAwait(false);
        // Only the status field of the response is read; a missing or unreadable status makes
        // Parse yield null, which becomes Malformed.
        return MeetingRaw.Parse<SummaryStatus>(Json.At(json, "status"))
            ?? throw ApiException.Malformed();
    }

    /// <summary>
    /// expectedUpdatedAt is sent unchanged beside the new text, and the returned summary must parse
    /// or Malformed is thrown.
    /// </summary>
    public async Task<MeetingSummary> EditSummaryAsync(
        string meetingId,
        string text,
        long expectedUpdatedAt,
        CancellationToken cancellation = default) => MeetingSummary.FromJson(await SendAsync(
        HttpMethod.Put,
        Path(meetingId, "summary"),
        new JsonObject { ["text"] = text, ["expected_updated_at"] = expectedUpdatedAt },
        cancellation).ConfigureAwait(false)) ?? throw ApiException.Malformed();

    /// <summary>
    /// Returns raw bytes from DataAsync rather than JSON. Format and kind travel as query
    /// parameters in their MeetingRaw.RawValue form.
    /// </summary>
    public async Task<byte[]> ExportAsync(
        string meetingId,
        MeetingExportFormat format,
        MeetingExportKind kind,
        CancellationToken cancellation = default) => await api.DataAsync(
        ApiRequest.Get(
            Path(meetingId, "export"),
            new KeyValuePair<string, string>("format", MeetingRaw.RawValue(format)),
            new KeyValuePair<string, string>("kind", MeetingRaw.RawValue(kind))),
        cancellation).ConfigureAwait(false);

    /// <summary>
    /// The with expression copies the request and changes only Timeout, giving the download up to
    /// one hour.
    /// </summary>
    public async Task<byte[]> RecordingAsync(string meetingId, CancellationToken cancellation = default) =>
        await api.DataAsync(ApiRequest.Get(Path(meetingId, "recording")) with
        {
            Timeout = RecordingTimeout,
        }, cancellation).ConfigureAwait(false);

    /// <summary>
    /// Every JSON-bodied call goes through here; a null body is passed straight to ApiRequest.Json
    /// for the bodiless POST actions.
    /// </summary>
    private Task<JsonNode?> SendAsync(
        HttpMethod method,
        string path,
        JsonNode? body,
        CancellationToken cancellation) =>
        api.SendAsync(ApiRequest.Json(method, path, body), cancellation);

    /// <summary>
    /// Example: Path("m1", "summary", "models") gives Base, then Segment("m1"), then summary and
    /// models, all joined by slashes. Only the meeting id is escaped, so callers must escape any
    /// other ids themselves.
    /// </summary>
    private static string Path(string meetingId, params string[] rest) =>
        string.Join("/", [Base, TranscriberPaths.Segment(meetingId), .. rest]);

    /// <summary>
    /// Turns a null from Meeting.FromJson into Malformed, so callers never receive a null meeting.
    /// </summary>
    private static Meeting Parsed(JsonNode? json) =>
        Meeting.FromJson(json) ?? throw ApiException.Malformed();
}
