namespace Zenvivia.Core.Chat;

/// How a product host answers the gateway API: the status code and reason it goes out as, and
/// whether the connection stays open for a streamed answer. mime-type defaults to application/json
/// when it is left out.
public sealed record HttpResponseHead(int StatusCode, string ReasonPhrase, bool StreamsBody = false, string MimeType = "application/json");

/// Answers one API request with the response head and body.
public delegate Task<(Zenvivia.Core.HttpResponseHead, byte[])> ApiResponder(ApiRequest request, CancellationToken cancellation);
