namespace Zenvivia.Core.Agents;

/// <summary>Small string helpers for display texts.</summary>
internal static class Joined
{
    /// <summary>Joins the non-empty parts with a middle dot.</summary>
    public static string Dots(params string?[] parts)
        => string.Join(" · ", parts.Where(part => !string.IsNullOrEmpty(part)));

    /// <summary>The text with its first letter in upper case.</summary>
    public static string Capitalized(string text)
        => text.Length == 0 ? text : char.ToUpperInvariant(text[0]) + text[1..];
}
