namespace Zenvivia.Core.Knowledge;

/// <summary>The two places a knowledge folder can live: the account's own, or its organization's.</summary>
public static class RagContours
{
    public static IReadOnlyList<RagContour> All { get; } = [RagContour.Personal, RagContour.Organization];

    /// <summary>
    /// Anything other than Personal takes the organization's text, here and below.
    /// </summary>
    public static string Title(this RagContour contour) =>
        contour == RagContour.Personal ? "Личные" : "Организации";

    public static string RawValue(this RagContour contour) =>
        contour == RagContour.Personal ? "personal" : "organization";
}
