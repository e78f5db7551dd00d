/*
 * Checks the core's pure parsing rules with no server involved. Covered are how a typed server
 * address is normalised or rejected, and how URLs and socket addresses are built from it. Further
 * cases show how error bodies of several shapes become a message and a code. The last test shows
 * the server-sent-event parser joining lines that arrive split across chunks.
 */
using System.Text;
using Xunit;
using Zenvivia.Core;

namespace Zenvivia.Tests.Core;

public sealed class CoreRuleTests
{
    /// <summary>
    /// Bare hosts get https, a trailing slash is dropped and the port kept; plain http passes only
    /// for localhost, and a path, another scheme or blank input gives null.
    /// </summary>
    [Theory]
    [InlineData("app.server.example", "https://app.server.example")]
    [InlineData("https://app.server.example:8443/", "https://app.server.example:8443")]
    [InlineData("http://localhost:5080", "http://localhost:5080")]
    [InlineData("http://app.server.example", null)]
    [InlineData("https://app.server.example/api", null)]
    [InlineData("ftp://app.server.example", null)]
    [InlineData("  ", null)]
    public void ServerAddressTakesHttpsOrLocalHttpOnly(string typed, string? expected) =>
        Assert.Equal(expected, ServerAddress.FromUserInput(typed)?.ToString());

    [Fact]
    public void ServerAddressBuildsEscapedUrlsAndSockets()
    {
        var server = ServerAddress.FromUserInput("app.server.example")!;
        // The space in the query value is escaped as %20 and the pairs keep their order; for the
        // socket, https becomes wss.
        Assert.Equal("https://app.server.example/api/x?q=a%20b&n=1", server.Url("/api/x", [new("q", "a b"), new("n", "1")]).AbsoluteUri);
        Assert.Equal("wss://app.server.example/ws", server.WebSocketUrl("/ws").AbsoluteUri);
        // Printing an address and reading it back gives an equal address.
        Assert.Equal(server, ServerAddress.FromUserInput(server.ToString()));
    }

    /// <summary>
    /// detail may be a string, an object with code and message, or a list whose strings and msg
    /// fields are joined with ". ". OAuth bodies use error_description and error. A body that is
    /// not JSON gets a message built from the status.
    /// </summary>
    [Theory]
    [InlineData("{\"detail\":\"Нет такого чата\"}", 404, "Нет такого чата", null)]
    [InlineData("{\"detail\":{\"code\":\"workspace_name_taken\",\"message\":\"Имя занято\"}}", 409, "Имя занято", "workspace_name_taken")]
    [InlineData("{\"detail\":[\"a\",{\"msg\":\"b\"}]}", 422, "a. b", null)]
    [InlineData("{\"error\":\"invalid_grant\",\"error_description\":\"expired\"}", 400, "expired", "invalid_grant")]
    [InlineData("<html>", 502, "Сервер временно недоступен (код 502). Повторите попытку позже.", null)]
    public void ServerErrorReadsEachShape(string body, int status, string message, string? code)
    {
        var error = ServerError.Parse(status, Encoding.UTF8.GetBytes(body));
        Assert.Equal((message, code), (error.Message, error.Code));
    }

    [Fact]
    public void ServerSentEventsJoinLinesAcrossChunks()
    {
        var parser = new ServerSentEventParser();
        // The comment and the blank line yield nothing, and the next event is cut off mid-field,
        // so the first feed returns nothing.
        var first = parser.Feed(Encoding.UTF8.GetBytes(": keepalive\n\nevent: delta\nid: 7\ndata: one\nda"));
        var rest = parser.Feed(Encoding.UTF8.GetBytes("ta: two\n\ndata: three\n\n"));
        Assert.Empty(first);
        // Two data lines join with a newline; the third event has no event field, so it gets
        // "message", and it keeps id 7 from before.
        Assert.Equal([new ServerSentEvent("one\ntwo", "delta", "7"), new ServerSentEvent("three", "message", "7")], rest);
    }
}
