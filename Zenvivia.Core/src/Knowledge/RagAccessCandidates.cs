using System.Text.Json.Nodes;

namespace Zenvivia.Core.Knowledge;
using Zenvivia.Core.Chat;

/// <summary>An account that could be granted a folder - a person or a whole company.</summary>
public sealed record RagAccessCandidate
{
    private readonly ValueList<string> teamIds;

    public RagAccessCandidate(string Id, string Name)
    {
        this.Id = Id;
        this.Name = Name;
    }

    public string Id { get; init; }

    public string Name { get; init; }

    /// <summary>Absent for a company.</summary>
    public string? Email { get; init; }

    /// <summary>The teams the account belongs to, as the server lists them.</summary>
    public IReadOnlyList<string> TeamIds
    {
        get => teamIds;
        init => teamIds = ValueList.From(value);
    }

    /// <summary>
    /// Only the constructor's two values deconstruct; Email and TeamIds are left out.
    /// </summary>
    public void Deconstruct(out string Id, out string Name)
    {
        Id = this.Id;
        Name = this.Name;
    }

    internal static RagAccessCandidate? FromJson(JsonNode? json)
    {
        var id = JsonReading.NonBlank(Json.At(json, "id"));
        // Rows with no non-blank id are dropped. A missing name becomes an empty string, unlike a
        // grant's label, which falls back to the id.
        return id is null
            ? null
            : new RagAccessCandidate(id, Json.Str(Json.At(json, "name")) ?? "")
            {
                // A blank email counts as absent, the same as a company's missing one.
                Email = JsonReading.NonBlank(Json.At(json, "email")),
                TeamIds = JsonReading.Strings(Json.At(json, "team_ids")),
            };
    }
}

/// <summary>The accounts that could be granted something, on both sides of the line.</summary>
public sealed record RagAccessCandidates
{
    /// <summary>
    /// Both lists start empty, so an unset side reads as no candidates.
    /// </summary>
    private readonly ValueList<RagAccessCandidate> users = [];
    private readonly ValueList<RagAccessCandidate> companies = [];

    public IReadOnlyList<RagAccessCandidate> Users
    {
        get => users;
        init => users = ValueList.From(value);
    }

    public IReadOnlyList<RagAccessCandidate> Companies
    {
        get => companies;
        init => companies = ValueList.From(value);
    }

    internal static RagAccessCandidates FromJson(JsonNode? json) =>
        new()
        {
            Users = Json.Arr(Json.At(json, "users")).Select(RagAccessCandidate.FromJson).OfType<RagAccessCandidate>()
                .ToArray(),
            Companies = Json.Arr(Json.At(json, "companies")).Select(RagAccessCandidate.FromJson)
                .OfType<RagAccessCandidate>().ToArray(),
        };
}
