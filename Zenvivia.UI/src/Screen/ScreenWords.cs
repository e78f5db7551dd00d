/*
 * Capitalizes a phrase's first letter so it reads as a sentence.
 */
namespace Zenvivia.UI.Screen;

internal static class ScreenWords
{
    /// <summary>
    /// Empty text comes back unchanged, since it has no first character.
    /// </summary>
    public static string Sentence(string text) =>
        text.Length == 0 ? text : char.ToUpper(text[0]) + text[1..];
}
