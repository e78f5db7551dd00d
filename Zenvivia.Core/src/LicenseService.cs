namespace Zenvivia.Core;

/// <summary>Обращение к странице описания актива: спрашивает ключ и отдает то, что ответила страница.</summary>
/// <remarks>Ключ здесь не проверяется: его проверяет <see cref="LicenseCheck"/>.</remarks>
/// <param name="server">К какому серверу обращаться.</param>
/// <param name="transport">Обращение к серверу.</param>
public sealed class LicenseService(ServerAddress server, IHttpTransport transport) : ILicenseFetcher
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(15);

    /// <summary>Спрашивает страницу описания актива без входа и отвечает усвоенным: <c>license</c> — ключ,
    /// <c>version</c> — номер сборки.</summary>
    /// <remarks><paramref name="cancellation"/> — действие вызывающего: его отмена считается отменой, а не ответом
    /// «нет сети». Ответ без <c>version</c> — ответ не той страницы. Сверх 15 с ожидания вызов возвращает
    /// «нет ответа».</remarks>
    public async Task<LicenseAnswer> FetchAsync(CancellationToken cancellation = default)
    {
        // The linked source lets both the 15-second limit and the caller's cancellation stop the
        // request; the catch below tells them apart.
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        limit.CancelAfter(Timeout);
        try
        {
            var request = new HttpRequest(HttpMethod.Get, server.Url("/api/version"))
            {
                Headers =
                {
                    ["Accept"] = "application/json",

                    // Описание спрашивают мимо кэша: копия из кэша отдает то, что сервер знал раньше.
                    ["Cache-Control"] = "no-cache",
                },
            };
            var (response, body) = await transport.SendAsync(request, limit.Token).ConfigureAwait(false);
            var card = response is { IsSuccess: true } ? Json.Parse(body) : null;
            // A failed status, an unparsable body or a body without version counts as no answer,
            // not as no key.
            if (card is null || Json.At(card, "version") is null)
            {
                return new LicenseAnswer.Unavailable();
            }

            // An absent or empty license field means the server answered but has no key recorded.
            return Json.NonEmpty(Json.At(card, "license")) switch
            {
                null => new LicenseAnswer.None(),
                var text => new LicenseAnswer.Issued(text),
            };
        }
        catch (Exception exception) when (exception is TransportException or OperationCanceledException)
        {
            // Only the caller's own cancellation propagates; a timeout or transport failure
            // becomes Unavailable.
            cancellation.ThrowIfCancellationRequested();
            return new LicenseAnswer.Unavailable();
        }
    }
}
