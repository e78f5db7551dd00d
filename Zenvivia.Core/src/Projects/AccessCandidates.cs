using System.Text.Json.Nodes;
using Zenvivia.Core.Chat;

namespace Zenvivia.Core.Projects;

/// <summary>The access picker's options — from <c>GET /chats/access/candidates</c>.</summary>
public sealed record AccessCandidates
{
    /// <summary>
    /// FromJson fills both lists only with entries that have an id, because OfType drops the nulls
    /// AccessCandidate.FromJson returns.
    /// </summary>
    private readonly ValueList<AccessCandidate> users = [];
    /// <summary>
    /// Companies decode exactly like users and share the AccessCandidate shape, usually without an
    /// email.
    /// </summary>
    private readonly ValueList<AccessCandidate> companies = [];

    /// <summary>People the access flow already knows: everyone with a grant anywhere.</summary>
    public required IReadOnlyList<AccessCandidate> Users { get => users; init => users = ValueList.From(value); }

    /// <summary>Companies the author is a member of — the companies a chat can be granted to.</summary>
    public required IReadOnlyList<AccessCandidate> Companies { get => companies; init => companies = ValueList.From(value); }

    /// <summary>JSON decoding.</summary>
    public static AccessCandidates FromJson(JsonNode? json) => new()
    {
        Users = [.. Json.Arr(Json.At(json, "users")).Select(AccessCandidate.FromJson).OfType<AccessCandidate>()],
        Companies = [.. Json.Arr(Json.At(json, "companies")).Select(AccessCandidate.FromJson).OfType<AccessCandidate>()],
    };
}
