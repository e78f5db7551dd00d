using System.Text.Json.Nodes;

namespace Zenvivia.Core.Chat;

/// <summary>What the host actually offers, read from its dictation config.</summary>
public sealed record DictationConfig(
    double StreamSampleRate = 8000,
    bool IsStreamingAvailable = true,
    bool IsFinalAvailable = false,
    double FinalMaxDuration = DictationConfig.DefaultFinalMaxDuration)
{
    /// <summary>The whole-utterance recording's own limit, separate from the per-phrase ones.</summary>
    public const double DefaultFinalMaxDuration = 300;

    /// <summary>
    /// A missing or non-positive rate or cap falls back to its default. Streaming is on unless
    /// explicitly false, and the final model is on only when explicitly true.
    /// </summary>
    internal static DictationConfig FromJson(JsonNode json) =>
        new(
            JsonReading.Finite(Json.At(json, "sampleRate")) is { } sampleRate and > 0 ? sampleRate : 8000,
            Json.Bool(Json.At(json, "streaming")) ?? true,
            Json.Bool(Json.At(json, "finalTranscription")) == true,
            JsonReading.Finite(Json.At(json, "finalMaxDurationSeconds")) is { } cap and > 0 ? cap : DefaultFinalMaxDuration);
}
