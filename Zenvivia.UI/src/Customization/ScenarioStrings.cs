namespace Zenvivia.UI.Customization;

// Пустой или состоящий из пробелов текст считается отсутствующим.
static class ScenarioStrings
{
    /// <summary>
    /// Otherwise returns the text as given, without trimming.
    /// </summary>
    public static string? NonEmptyText(this string? text) =>
        string.IsNullOrWhiteSpace(text) ? null : text;
}
