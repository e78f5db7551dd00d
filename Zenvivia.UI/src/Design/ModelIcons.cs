using System;

namespace Zenvivia.UI.Design;

/// <summary>The model makers whose artwork <see cref="ArtworkIcon"/> shows.</summary>
public enum ModelIcon
{
    OpenAI,
    Anthropic,
    Google,
    DeepSeek,
    Meta,
    Mistral,
    Qwen,
    Yandex,
    Sber,
    Runway,
}

/// <summary>Finds a model's artwork from its id. Vector artwork is a plain placeholder outline.</summary>
public static class ModelIcons
{
    private static readonly (string Fragment, ModelIcon Icon)[] Fragments =
    [
        ("runway", ModelIcon.Runway),
        ("gpt", ModelIcon.OpenAI),
        ("openai", ModelIcon.OpenAI),
        ("o1", ModelIcon.OpenAI),
        ("o3", ModelIcon.OpenAI),
        ("dall", ModelIcon.OpenAI),
        ("claude", ModelIcon.Anthropic),
        ("anthropic", ModelIcon.Anthropic),
        ("gemini", ModelIcon.Google),
        ("imagen", ModelIcon.Google),
        ("veo", ModelIcon.Google),
        ("deepseek", ModelIcon.DeepSeek),
        ("llama", ModelIcon.Meta),
        ("mistral", ModelIcon.Mistral),
        ("qwen", ModelIcon.Qwen),
        ("yandex", ModelIcon.Yandex),
        ("gigachat", ModelIcon.Sber),
    ];

    /// <summary>The artwork for a model id, matched by a fragment of the id; null for none.</summary>
    public static ModelIcon? For(string? modelId)
    {
        if (string.IsNullOrWhiteSpace(modelId))
            return null;
        foreach (var (fragment, icon) in Fragments)
            if (modelId.Contains(fragment, StringComparison.OrdinalIgnoreCase))
                return icon;
        return null;
    }

    /// <summary>SVG markup drawn in <c>currentColor</c>; null for raster-only artwork.</summary>
    public static string? Svg(ModelIcon icon) => icon switch
    {
        ModelIcon.Runway => null,
        _ => "<svg width=\"24\" height=\"24\" viewBox=\"0 0 24 24\" xmlns=\"http://www.w3.org/2000/svg\"><circle cx=\"12\" cy=\"12\" r=\"9\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\"/><circle cx=\"12\" cy=\"12\" r=\"3\" fill=\"currentColor\"/></svg>",
    };
}
