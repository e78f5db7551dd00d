namespace Zenvivia.UI.Local;

/// <summary>Строки правки файла для показа: общие, добавленные и убранные.</summary>
public static class TextDiff
{
    public enum LineKind { Context, Added, Removed }

    public sealed record Line(LineKind Kind, string Text);
}
