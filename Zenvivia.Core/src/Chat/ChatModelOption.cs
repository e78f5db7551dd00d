using System.Text.Json.Nodes;

namespace Zenvivia.Core.Chat;

/// <summary>A model a chat may be sent to.</summary>
public sealed record ChatModelOption(string Id, string Name)
{
    /// <summary>The model id that leaves the choice to the server's default.</summary>
    public const string AutoId = "auto";

    /// <summary>What this model is; <see cref="ChatModelKind.LLM"/> when the server leaves the type out.</summary>
    public ChatModelKind Kind { get; init; }

    /// <summary>Who owns the model, when stated.</summary>
    public string OwnedBy { get; init; } = "";

    /// <summary>The model's price tier, when stated.</summary>
    public long? PriceTier { get; init; }

    /// <summary>Whether this is the automatic choice.</summary>
    public bool IsAuto => Id == AutoId;

    internal static ChatModelOption? FromJson(JsonNode? json)
    {
        var id = JsonReading.NonBlank(Json.At(json, "id"));

        if (id is null)
        {
            return null;
        }

        // A model without a non-blank name shows its id, so an entry with id "auto" and no name is
        // named "auto".
        return new(id, JsonReading.NonBlank(Json.At(json, "name")) ?? id)
        {
            // A type that yields no ChatModelKind counts as Chat.
            Kind = RawValues.Parse<ChatModelKind>(Json.Str(Json.At(json, "type"))) ?? ChatModelKind.Chat,
            OwnedBy = Json.Str(Json.At(json, "owned_by")) ?? "",
            PriceTier = Json.Int(Json.At(json, "price_level")) ?? Json.Int(Json.At(json, "price_tier")),
        };
    }
}
