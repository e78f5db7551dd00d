using System.Globalization;
using Zenvivia.Core.Chat;

namespace Zenvivia.Core.Projects;

public enum DiffRowKind
{
  Header,
  Hunk,
  Added,
  Removed,
  Context,
}

/// <summary>
/// Content drops the first character of every added or removed row, whatever it is, but of a
/// context row only a leading space.
/// </summary>
public sealed record DiffRow(int Id, string Text, DiffRowKind Kind, int? OldLine = null, int? NewLine = null)
{
  /// Содержимое строки без знака унифицированного diff при показе.
  public string Content => Kind switch
  {
    DiffRowKind.Added or DiffRowKind.Removed => Text.Length > 0 ? Text[1..] : Text,
    DiffRowKind.Context => Text.StartsWith(' ') ? Text[1..] : Text,
    _ => Text,
  };
}

public sealed record DiffSection(string? Path, string Status, int Index)
{
  private readonly ValueList<DiffRow> rows = [];

  public IReadOnlyList<DiffRow> Rows
  {
    get => rows;
    init => rows = ValueList.From(value);
  }

  /// <summary>
  /// Pathless sections are told apart by Index; invariant culture keeps the id independent of the
  /// current number format.
  /// </summary>
  public string Id => Path ?? string.Create(CultureInfo.InvariantCulture, $"raw-diff-{Index}");

  /// Строки для показа: у секции файла заголовки diff не нужны — путь уже
  /// виден; у прочих секций они остаются.
  public IReadOnlyList<DiffRow> ContentRows =>
      Path is null ? Rows : Rows.Where(row => row.Kind != DiffRowKind.Header).ToList();
  public int Added => Rows.Count(row => row.Kind == DiffRowKind.Added);
  public int Removed => Rows.Count(row => row.Kind == DiffRowKind.Removed);
}

public sealed record SplitDiffRow(
    int Id,
    DiffRow? Left = null,
    DiffRow? Right = null,
    DiffRow? Shared = null);
