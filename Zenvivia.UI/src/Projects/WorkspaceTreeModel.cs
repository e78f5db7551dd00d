/*
 * Defines the row records for the file tree and for search results. Directory and file rows use
 * their path as Id. Note rows take their id from the caller. Failure rows prefix the path, so a
 * directory and its failure row have different ids.
 */
using Zenvivia.Core.Projects;

namespace Zenvivia.UI.Projects;

/// Строка дерева файлов: каталог, файл или служебная.
public sealed record TreeRow(string Id, string Path, int Level, TreeRowKind Kind)
{
    public bool IsOpen { get; init; }

    public bool IsExpandable { get; init; }

    public long? Size { get; init; }

    public string Text { get; init; } = "";

    /// <summary>
    /// Computed from Path on each read instead of being stored.
    /// </summary>
    public string Name => WorkspaceRules.BaseName(Path);

    public static TreeRow Directory(string path, int level, bool isOpen, bool isExpandable)
        => new(path, path, level, TreeRowKind.Directory) { IsOpen = isOpen, IsExpandable = isExpandable };

    public static TreeRow File(string path, int level, long? size) => new(path, path, level, TreeRowKind.File) { Size = size };

    public static TreeRow Note(string id, string directory, int level, string text) => new(id, directory, level, TreeRowKind.Note) { Text = text };

    /// <summary>
    /// The "failure:" prefix keeps this id apart from the directory row for the same path.
    /// </summary>
    public static TreeRow Failure(string directory, int level, string text) => new("failure:" + directory, directory, level, TreeRowKind.Failure) { Text = text };
}

/// Результат поиска по workspace: путь файла и строки с совпадением.
public sealed record FileSearchResult(string Path, RowList<string> Lines)
{
    /// <summary>
    /// Null lines become an empty list.
    /// </summary>
    public FileSearchResult(string path, IEnumerable<string>? lines = null) : this(path, RowList.Of(lines ?? [])) {}

    /// <summary>
    /// Results are keyed by path, so one file maps to one result.
    /// </summary>
    public string Id => Path;
}
