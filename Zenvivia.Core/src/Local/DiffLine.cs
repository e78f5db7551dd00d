namespace Zenvivia.Core.Local;

/// <summary>Одна строка списка изменений относительно сохранённой копии.</summary>
public sealed record DiffLine(DiffLineKind Kind, string Text);
