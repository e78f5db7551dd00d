namespace Zenvivia.Core.Projects;

/// <summary>Reads a unified diff (git format) into one section per file, and the views built on its rows:
/// without whitespace-only changes, and side by side.</summary>
public static class DiffParser
{
    /// <summary>
    /// One section per "diff --git" block, in the diff's order; text before the first block becomes a pathless
    /// section. Listed files the text does not cover (binary files) follow with no rows. A file's status comes
    /// from the list, else from its header.
    /// </summary>
    public static IReadOnlyList<DiffSection> Sections(string diff, IReadOnlyList<DiffFile> files)
    {
        var statuses = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var file in files) statuses.TryAdd(file.Path, file.Status);

        var blocks = new List<List<string>>();
        List<string>? current = null;
        var lines = diff.Replace("\r\n", "\n").Split('\n');
        var count = lines.Length > 0 && lines[^1].Length == 0 ? lines.Length - 1 : lines.Length;
        for (var index = 0; index < count; index++)
        {
            var line = lines[index];
            if (current is null || line.StartsWith("diff --git ", StringComparison.Ordinal))
            {
                current = [];
                blocks.Add(current);
            }
            current.Add(line);
        }

        var sections = new List<DiffSection>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var block in blocks)
        {
            var path = PathOf(block);
            if (path is null && block.All(line => line.Trim().Length == 0)) continue;
            var status = path is null ? "" : statuses.GetValueOrDefault(path) ?? StatusOf(block);
            if (path is not null) seen.Add(path);
            sections.Add(new DiffSection(path, status, sections.Count) { Rows = Rows(block) });
        }
        foreach (var file in files)
        {
            if (seen.Add(file.Path)) sections.Add(new DiffSection(file.Path, file.Status, sections.Count));
        }
        return sections;
    }

    /// <summary>The path of a "diff --git" block: the new side ("+++ b/…"), the old one for a deleted file, else
    /// the header's "b/" part; null for text that is no such block.</summary>
    private static string? PathOf(List<string> block)
    {
        if (!block[0].StartsWith("diff --git ", StringComparison.Ordinal)) return null;
        string? oldPath = null;
        foreach (var line in block)
        {
            if (line.StartsWith("@@", StringComparison.Ordinal)) break;
            if (line.StartsWith("+++ ", StringComparison.Ordinal) && line != "+++ /dev/null")
                return Strip(line[4..], "b/");
            if (line.StartsWith("--- ", StringComparison.Ordinal) && line != "--- /dev/null")
                oldPath = Strip(line[4..], "a/");
            if (line.StartsWith("rename to ", StringComparison.Ordinal)) return line["rename to ".Length..];
        }
        if (oldPath is not null) return oldPath;
        var header = block[0]["diff --git ".Length..];
        var split = header.IndexOf(" b/", StringComparison.Ordinal);
        return split >= 0 ? header[(split + 3)..] : Strip(header, "a/");
    }

    private static string Strip(string path, string prefix)
    {
        var tab = path.IndexOf('\t');
        if (tab >= 0) path = path[..tab];
        return path.StartsWith(prefix, StringComparison.Ordinal) ? path[prefix.Length..] : path;
    }

    private static string StatusOf(List<string> block)
    {
        foreach (var line in block)
        {
            if (line.StartsWith("@@", StringComparison.Ordinal)) break;
            if (line.StartsWith("new file mode", StringComparison.Ordinal)) return "added";
            if (line.StartsWith("deleted file mode", StringComparison.Ordinal)) return "deleted";
            if (line.StartsWith("rename from", StringComparison.Ordinal)) return "renamed";
        }
        return "modified";
    }

    /// <summary>Rows with line numbers taken from the hunk headers; lines before the first hunk are headers.
    /// An empty line inside a hunk is an unchanged empty line.</summary>
    private static IReadOnlyList<DiffRow> Rows(List<string> block)
    {
        var rows = new List<DiffRow>(block.Count);
        int? oldLine = null;
        int? newLine = null;
        foreach (var line in block)
        {
            var id = rows.Count;
            if (line.StartsWith("@@", StringComparison.Ordinal) && Hunk(line) is var (oldStart, newStart))
            {
                oldLine = oldStart;
                newLine = newStart;
                rows.Add(new DiffRow(id, line, DiffRowKind.Hunk));
            }
            else if (oldLine is null || newLine is null || line.StartsWith('\\'))
            {
                rows.Add(new DiffRow(id, line, DiffRowKind.Header));
            }
            else if (line.StartsWith('+'))
            {
                rows.Add(new DiffRow(id, line, DiffRowKind.Added, NewLine: newLine++));
            }
            else if (line.StartsWith('-'))
            {
                rows.Add(new DiffRow(id, line, DiffRowKind.Removed, OldLine: oldLine++));
            }
            else
            {
                rows.Add(new DiffRow(id, line, DiffRowKind.Context, oldLine++, newLine++));
            }
        }
        return rows;
    }

    /// <summary>The start lines of "@@ -a,b +c,d @@"; null when the header does not read.</summary>
    private static (int Old, int New)? Hunk(string line)
    {
        var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 3 || !parts[1].StartsWith('-') || !parts[2].StartsWith('+')) return null;
        static int? Start(string range)
        {
            var comma = range.IndexOf(',');
            return int.TryParse(comma < 0 ? range[1..] : range[1..comma], out var start) ? start : null;
        }
        return Start(parts[1]) is { } oldStart && Start(parts[2]) is { } newStart ? (oldStart, newStart) : null;
    }

    /// <summary>
    /// The rows without changes that only touch whitespace: a run of removed lines followed by added lines that
    /// read the same once whitespace is dropped shows as unchanged (the new lines), and a hunk left without changes
    /// is dropped. Rows with no change at all come back as they are; when every change was whitespace, nothing is
    /// left.
    /// </summary>
    public static IReadOnlyList<DiffRow> IgnoringWhitespace(IReadOnlyList<DiffRow> rows)
    {
        if (!rows.Any(row => row.Kind is DiffRowKind.Added or DiffRowKind.Removed)) return rows;
        var result = new List<DiffRow>(rows.Count);
        List<DiffRow>? hunk = null;
        var hunkChanges = false;
        var hasChanges = false;
        void Close()
        {
            if (hunk is not null && hunkChanges) result.AddRange(hunk);
            hasChanges |= hunk is not null && hunkChanges;
            hunk = null;
            hunkChanges = false;
        }

        for (var index = 0; index < rows.Count;)
        {
            var row = rows[index];
            if (row.Kind == DiffRowKind.Hunk)
            {
                Close();
                hunk = [row];
                index++;
                continue;
            }
            if (row.Kind is not (DiffRowKind.Added or DiffRowKind.Removed))
            {
                (hunk ?? result).Add(row);
                index++;
                continue;
            }
            var removed = new List<DiffRow>();
            var added = new List<DiffRow>();
            while (index < rows.Count && rows[index].Kind == DiffRowKind.Removed) removed.Add(rows[index++]);
            while (index < rows.Count && rows[index].Kind == DiffRowKind.Added) added.Add(rows[index++]);
            var target = hunk ?? result;
            if (Squeezed(removed) == Squeezed(added))
            {
                for (var pair = 0; pair < added.Count; pair++)
                {
                    var line = added[pair];
                    target.Add(line with
                    {
                        Text = " " + line.Content,
                        Kind = DiffRowKind.Context,
                        OldLine = pair < removed.Count ? removed[pair].OldLine : null,
                    });
                }
            }
            else
            {
                target.AddRange(removed);
                target.AddRange(added);
                if (hunk is not null) hunkChanges = true;
                else hasChanges = true;
            }
        }
        Close();
        return hasChanges ? result : [];
    }

    private static string Squeezed(List<DiffRow> rows) =>
        string.Concat(rows.SelectMany(row => row.Content).Where(character => !char.IsWhiteSpace(character)));

    /// <summary>
    /// Side-by-side pairs: headers and hunk lines span both sides, an unchanged line stands on both, and in a run
    /// of changes the n-th removed line faces the n-th added line, the longer side facing blanks.
    /// </summary>
    public static IReadOnlyList<SplitDiffRow> Split(IReadOnlyList<DiffRow> rows)
    {
        var pairs = new List<SplitDiffRow>(rows.Count);
        for (var index = 0; index < rows.Count;)
        {
            var row = rows[index];
            switch (row.Kind)
            {
                case DiffRowKind.Header:
                case DiffRowKind.Hunk:
                    pairs.Add(new SplitDiffRow(pairs.Count, Shared: row));
                    index++;
                    break;
                case DiffRowKind.Context:
                    pairs.Add(new SplitDiffRow(pairs.Count, row, row));
                    index++;
                    break;
                default:
                    var removed = new List<DiffRow>();
                    var added = new List<DiffRow>();
                    while (index < rows.Count && rows[index].Kind == DiffRowKind.Removed) removed.Add(rows[index++]);
                    while (index < rows.Count && rows[index].Kind == DiffRowKind.Added) added.Add(rows[index++]);
                    for (var pair = 0; pair < Math.Max(removed.Count, added.Count); pair++)
                    {
                        pairs.Add(new SplitDiffRow(pairs.Count,
                            pair < removed.Count ? removed[pair] : null,
                            pair < added.Count ? added[pair] : null));
                    }
                    break;
            }
        }
        return pairs;
    }

    /// <summary>The badge text of a file's change.</summary>
    public static string StatusLabel(string status) => status switch
    {
        "added" or "untracked" => "Добавлен",
        "modified" => "Изменён",
        "deleted" => "Удалён",
        "renamed" => "Переименован",
        "copied" => "Скопирован",
        _ => status,
    };

    /// <summary>The badge colour of a file's change.</summary>
    public static Projects.StatusTone StatusTone(string status) => status switch
    {
        "added" or "untracked" => Projects.StatusTone.Success,
        "modified" => Projects.StatusTone.Warning,
        "deleted" => Projects.StatusTone.Danger,
        "renamed" or "copied" => Projects.StatusTone.Info,
        _ => Projects.StatusTone.Neutral,
    };
}
