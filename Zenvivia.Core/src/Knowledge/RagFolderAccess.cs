using System.Text.Json.Nodes;

namespace Zenvivia.Core.Knowledge;
using Zenvivia.Core.Chat;

/// <summary>
///     Who has what on one folder - its owner, and every grant, personal ones and
///     organization ones. Reads flatly: <c>owner</c> isn't a class the way the server
///     names it.
/// </summary>
public sealed record RagFolderAccess
{
    /// <summary>
    /// Starts empty, so a folder built without Grants reads as having none.
    /// </summary>
    private readonly ValueList<RagGrant> grants = [];

    public RagFolderAccess(string CollectionId) => this.CollectionId = CollectionId;

    public string CollectionId { get; init; }

    public string? OwnerId { get; init; }

    public string? OwnerName { get; init; }

    public IReadOnlyList<RagGrant> Grants
    {
        get => grants;
        init => grants = ValueList.From(value);
    }

    public void Deconstruct(out string CollectionId) => CollectionId = this.CollectionId;

    /// <summary>
    ///     A real response without the list of grants in it is the server rejecting the read
    ///     for a reason the body doesn't spell out - and "nobody owns this and nobody has been
    ///     given anything" isn't what that means, so it's no answer rather than an empty one.
    /// </summary>
    internal static RagFolderAccess? FromJson(JsonNode? json, string? fallbackCollectionId)
    {
        // An empty grants array still counts as an answer and yields a folder with no grants.
        if (!Json.IsArray(Json.At(json, "grants")))
        {
            return null;
        }

        var owner = Json.At(json, "owner");
        // The body's own collection_id wins; the caller's id is used only when that field is
        // missing or blank.
        return new RagFolderAccess(JsonReading.NonBlank(Json.At(json, "collection_id")) ?? fallbackCollectionId!)
        {
            OwnerId = JsonReading.NonBlank(Json.At(owner, "id")),
            OwnerName = JsonReading.NonBlank(Json.At(owner, "name")),
            Grants = Json.Arr(Json.At(json, "grants")).Select(RagGrant.FromJson).OfType<RagGrant>().ToArray(),
        };
    }
}
