/*
 * Builds summary-model entries from JSON, with price labels for display, and defines the three
 * ways a summary model can be chosen.
 */
using System.Text.Json.Nodes;

namespace Zenvivia.Core.Transcriber;

public sealed record MeetingSummaryModel(string Id, string Name, string InputPrice, string OutputPrice)
{
    public string Label => $"{Name} · вход {InputPrice} / выход {OutputPrice} кр. за 1 млн токенов";

    public static MeetingSummaryModel? FromJson(JsonNode? json)
    {
        var id = Json.NonEmpty(Json.At(json, "id"));
        return id is null ? null : new MeetingSummaryModel(
            id,
            Json.NonEmpty(Json.At(json, "name")) ?? id,
            Price(Json.At(json, "client_input_price_per_1m_credits")) ?? "",
            Price(Json.At(json, "client_output_price_per_1m_credits")) ?? "");
    }

    /// <summary>
    /// Uses a non-empty value as written. Otherwise it formats a number with the invariant culture,
    /// up to twelve decimals and no trailing zeros (2.50 → "2.5", 3.0 → "3"). It returns null when
    /// neither exists, and FromJson then stores "".
    /// </summary>
    private static string? Price(JsonNode? value)
    {
        var text = Json.NonEmpty(value);
        if (text is null) { var number = Json.Double(value); if (number is null) return null; text = number.Value.ToString("0.############", System.Globalization.CultureInfo.InvariantCulture); }
        return text;
    }
}

public abstract record SummaryModelChoice
{
    /// <summary>
    /// Keep, Automatic, or a specific model id.
    /// </summary>
    public sealed record Keep : SummaryModelChoice; public sealed record Automatic : SummaryModelChoice; public sealed record Model(string Id) : SummaryModelChoice;
}
