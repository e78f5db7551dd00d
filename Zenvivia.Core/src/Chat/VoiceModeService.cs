/*
 * Client for the voice endpoints built on ApiClient: config, session start, local turns,
 * transcription, streamed replies and speech synthesis. Session id and grant travel in the JSON
 * bodies to tie calls to a session. Replies arrive as server-sent events and are reduced to delta
 * and done events. When an ApiResponder is supplied, speech goes through it so a response header
 * can be read. Without it, the speech id is null.
 */
namespace Zenvivia.Core.Chat;

using System.Text.Json.Nodes;

public sealed class VoiceModeService(ApiClient api, ApiResponder? respond = null) : IVoiceModeService
{
    private readonly ApiClient _api = api;
    /// <summary>
    /// Optional; only SpeechAsync uses it, to reach response headers that ApiClient.DataAsync does
    /// not expose.
    /// </summary>
    private readonly ApiResponder? _respond = respond;

    public async Task<VoiceModeConfig> ConfigAsync(CancellationToken cancellation = default) =>
        VoiceModeConfig.FromJson(await _api.SendAsync(ApiRequest.Get("/api/v1/voice/config"), cancellation).ConfigureAwait(false));

    public async Task StartSessionAsync(VoiceSession session, CancellationToken cancellation = default)
    {
        JsonObject body = new()
        {
            ["session_id"] = session.Id,
            ["grant"] = session.Grant,
        };
        // The response body is discarded; only completion of the call matters here.
        _ = await _api.SendAsync(ApiRequest.Json(HttpMethod.Post, "/api/v1/voice/session", body), cancellation).ConfigureAwait(false);
    }

    public async Task<string> SaveLocalTurnAsync(VoiceSession session, string turnId, string utterance, VoiceLocalEvent localEvent, CancellationToken cancellation = default)
    {
        JsonObject body = new()
        {
            ["session_id"] = session.Id,
            ["grant"] = session.Grant,
            ["turn_id"] = turnId,
            ["utterance"] = utterance,
            ["event"] = RawValues.RawValue(localEvent),
        };
        JsonNode node = await _api.SendAsync(ApiRequest.Json(HttpMethod.Post, "/api/v1/voice/session/local-turn", body), cancellation).ConfigureAwait(false);
        // A missing or non-string "answer" is reported as a malformed response rather than
        // returned as null.
        return Json.Str(Json.At(node, "answer")) ?? throw ApiException.Malformed();
    }

    public async Task<string> TranscribeAsync(byte[] wav, CancellationToken cancellation = default)
    {
        JsonNode node = await _api.SendAsync(VoiceUpload.Request("/api/v1/voice/transcribe", "speech.wav", wav), cancellation).ConfigureAwait(false);
        // A missing "text" gives an empty string instead of an error; the result is trimmed of
        // surrounding whitespace.
        return (Json.Str(Json.At(node, "text")) ?? "").Trim();
    }

    public async IAsyncEnumerable<VoiceReplyEvent> ReplyAsync(
        IReadOnlyList<VoiceMessage> messages,
        VoiceSession? session,
        string? turnId,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellation = default)
    {
        JsonObject body = new()
        {
            ["messages"] = new JsonArray([.. messages.Select(static message => (JsonNode)new JsonObject
            {
                ["role"] = RawValues.RawValue(message.Role),
                ["content"] = message.Content,
            })]),
        };
        // Session fields are added only when both session and turnId are given. Otherwise the
        // reply request is sent without any session binding.
        if (session is not null && turnId is not null)
        {
            body["session_id"] = session.Id;
            body["grant"] = session.Grant;
            body["turn_id"] = turnId;
        }
        IAsyncEnumerable<ServerSentEvent> events = _api.EventsAsync(
            ApiRequest.Json(HttpMethod.Post, "/api/v1/voice/reply", body),
            cancellation);
        await using var enumerator = events.ConfigureAwait(false).GetAsyncEnumerator();
        while (await enumerator.MoveNextAsync())
        {
            // Events whose data does not parse are skipped, so one bad chunk does not end the
            // stream.
            if (!VoiceJson.TryParse(enumerator.Current.Data, out JsonNode? chunk))
            {
                continue;
            }

            // The error check comes first, so a chunk with both an error and a delta throws
            // without yielding the delta.
            if (JsonReading.NonBlank(Json.At(chunk, "error")) is { } error)
            {
                throw new VoiceReplyException(error);
            }

            // Empty or missing deltas are not yielded.
            if (Json.Str(Json.At(chunk, "delta")) is { Length: > 0 } delta)
            {
                yield return new VoiceReplyEvent.Delta(delta);
            }

            // "done" ends enumeration and leaves remaining events unread. If the stream ends
            // without it, no Done event is produced.
            if (Json.Bool(Json.At(chunk, "done")) == true)
            {
                yield return new VoiceReplyEvent.Done();
                yield break;
            }
        }
    }

    public async Task<VoiceSpeech> SpeechAsync(string text, string previousText, IReadOnlyList<string> previousRequestIds, CancellationToken cancellation = default)
    {
        JsonObject body = new()
        {
            ["text"] = text,
            ["previous_request_ids"] = new JsonArray([.. previousRequestIds.Select(static id => (JsonNode)JsonValue.Create(id)!)]),
        };
        // previous_text is omitted entirely when empty, while previous_request_ids is always sent,
        // possibly as an empty array.
        if (previousText.Length > 0)
        {
            body["previous_text"] = previousText;
        }
        ApiRequest request = ApiRequest.Json(HttpMethod.Post, "/api/v1/voice/speech", body);
        if (_respond is null)
        {
            // DataAsync gives only the bytes, so the request id is null on this path.
            return new VoiceSpeech(null, await _api.DataAsync(request, cancellation).ConfigureAwait(false));
        }
        (Zenvivia.Core.HttpResponseHead head, byte[] wav) = await _respond(request, cancellation).ConfigureAwait(false);
        // The id is null when the response lacks the header.
        return new VoiceSpeech(head.Headers.GetValueOrDefault(RequestIdHeader), wav);
    }

    private const string RequestIdHeader = "x-voice-request-id";
}
