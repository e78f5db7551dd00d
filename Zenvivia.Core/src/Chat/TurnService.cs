using System.Net.Http;

namespace Zenvivia.Core.Chat;

/// <summary>Thrown when a turn was refused, either before it began or mid-run.</summary>
public sealed class TurnRefusalException(TurnRefusal refusal)
    : Exception(refusal.Body?.RootElement.GetProperty("message").GetString() ?? "Turn refused")
{
    public TurnRefusal Refusal { get; } = refusal;
}

public sealed partial class TurnService : ITurnService
{
    /// <summary>How long <see cref="CancelAsync"/> waits for the server before giving up.</summary>
    internal static readonly TimeSpan CancelTimeout = TimeSpan.FromSeconds(10);

    private readonly ApiClient api;
    private readonly TimeSpan cancelTimeout;

    public TurnService(ApiClient api) : this(api, CancelTimeout)
    {
    }

    /// <summary>
    /// Same as the public constructor, but with a chosen limit in place of CancelTimeout.
    /// </summary>
    internal TurnService(ApiClient api, TimeSpan cancelTimeout)
    {
        this.api = api;
        this.cancelTimeout = cancelTimeout;
    }

    public IAsyncEnumerable<TurnFrame> SendAsync(
        TurnRequest request, CancellationToken cancellation = default) =>
        FramesAsync(() => ApiRequest.Json(HttpMethod.Post, "/api/chat/agent", request.Body()),
            refusals: true, cancellation);

    public async Task<CurrentTurn> CurrentAsync(string chatId, CancellationToken cancellation = default)
    {
        try
        {
            var response = await api.SendAsync(
                ApiRequest.Get($"/api/chat/agent/{ChatPaths.Segment(chatId)}/current"),
                cancellation).ConfigureAwait(false);
            return CurrentTurn.FromJson(response);
        }
        catch (ApiException e) when (e.Server is { } reply && !IsStatusUnknown(reply.Status))
        {
            // Reached only for a server reply with a definite status, such as 404, which counts as
            // no active run. Failures with no reply, and 5xx, 408 or 429, still throw.
            return CurrentTurn.None;
        }
    }

    public IAsyncEnumerable<TurnFrame> ResumeAsync(
        string chatId, string since, CancellationToken cancellation = default) =>
        FramesAsync(
            () => ApiRequest.Get(
                $"/api/chat/agent/{ChatPaths.Segment(chatId)}/resume",
                new KeyValuePair<string, string>("since", since)),
            refusals: false, cancellation);

    public async Task<bool> CancelAsync(string chatId, CancellationToken cancellation = default)
    {
        var request = ApiRequest.Json(
            HttpMethod.Post, $"/api/chat/agent/{ChatPaths.Segment(chatId)}/cancel");
        // Linked so the caller's token still cancels the request; the deadline only adds a limit
        // on top.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        deadline.CancelAfter(cancelTimeout);
        try
        {
            // If the caller's token fires, the OperationCanceledException passes through
            // unchanged; only the deadline firing becomes a timeout.
            var response = await api.SendAsync(request, deadline.Token).ConfigureAwait(false);
            // A null status counts as not cancelled.
            return Json.Bool(Json.At(response, "status")) == true;
        }
        catch (OperationCanceledException) when (!cancellation.IsCancellationRequested)
        {
            // The request stalled. Report it as a timeout, not as OperationCanceledException,
            // which to a caller means the user or the app gave up.
            throw new ApiException(ConnectionFailure.TimedOut);
        }
    }

    /// <summary>
    /// Statuses that say nothing about the chat itself: server errors, request timeouts
    /// and throttling.
    /// </summary>
    internal static bool IsStatusUnknown(int status) =>
        status >= 500 || status == 408 || status == 429;
}
