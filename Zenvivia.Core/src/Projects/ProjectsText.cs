using System.Globalization;
using System.Text;

namespace Zenvivia.Core.Projects;

/// <summary>Text rules of the Projects section: limits count user-perceived characters, search compares folded
/// text.</summary>
public static class ProjectsText
{
    /// <summary>The first <paramref name="count"/> characters; the cut never splits a character.</summary>
    public static string Prefix(string text, int count)
    {
        if (count <= 0) return "";
        if (text.Length <= count) return text;
        var enumerator = StringInfo.GetTextElementEnumerator(text);
        var seen = 0;
        while (enumerator.MoveNext())
        {
            if (seen == count) return text[..enumerator.ElementIndex];
            seen++;
        }
        return text;
    }

    /// <summary>Search form of a text: NFKC, lower case, "ё" as "е".</summary>
    public static string Folded(string text) =>
        text.Normalize(NormalizationForm.FormKC).ToLowerInvariant().Replace('ё', 'е');

    /// <summary>User-perceived characters, as the limits count them.</summary>
    public static int CharacterCount(string text) => new StringInfo(text).LengthInTextElements;
}
