using System.Text.Json.Nodes;
using Zenvivia.Core.Chat;

namespace Zenvivia.Core.Projects;

/// <summary>
/// One person or company offered on the project access picker: everyone who already has a grant on
/// some other chat, plus the picker's own companies.
/// </summary>
/// <param name="Id">The user's or team's id.</param>
/// <param name="Email">The user's email; null for a company.</param>
public sealed record AccessCandidate(string Id, string Name, string? Email = null)
{
    /// <summary>
    /// The property's init routes every assigned list through ValueList.From before storing it.
    /// </summary>
    private readonly ValueList<string> teamIds = [];

    /// <summary>The ids of the user's teams.</summary>
    public IReadOnlyList<string> TeamIds { get => teamIds; init => teamIds = ValueList.From(value); }

    /// <summary>JSON decoding: null for a body without the id.</summary>
    public static AccessCandidate? FromJson(JsonNode? json)
    {
        if (JsonReading.NonBlank(Json.At(json, "id")) is not { } id) return null;
        // A missing name decodes as an empty string, while email stays null, which is how a
        // company shows.
        return new(id, Json.Str(Json.At(json, "name")) ?? "", JsonReading.NonBlank(Json.At(json, "email")))
        {
            // A missing team list decodes as empty, so TeamIds is never null.
            TeamIds = JsonReading.Strings(Json.At(json, "team_ids")) ?? [],
        };
    }
}
