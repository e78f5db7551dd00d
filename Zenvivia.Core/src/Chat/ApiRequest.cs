namespace Zenvivia.Core.Chat;

/// A request read off the agent API's wire: the byte contract a custom HTTP/1.1 server speaks, with
/// a single JSON request body and a JSON-or-SSE response tied to the request lifetime.
public sealed record ApiRequest(string Method, string Path, Dictionary<string, string> Headers, string? Body, string? RemoteAddress = null);
