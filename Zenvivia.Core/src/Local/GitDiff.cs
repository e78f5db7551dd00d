/*
 * Turns Git output into lists of changed paths and trims unified diffs down to chosen files.
 * ParseStatus reads NUL-separated porcelain status records into path and status pairs, and
 * IsDefaultExcluded flags cache, virtual-environment, node_modules and compiled artifacts by path
 * segment. FilterBlocks walks a diff line by line and relies on HeaderPaths, QuotedTokens and
 * Unquoted to recover each block's paths before deciding whether to keep it. IsValidBase vets a
 * comparison base, and the static argument lists hold the Git options and status arguments whose
 * output ParseStatus reads.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text;
using System.Text.RegularExpressions;

namespace Zenvivia.Core.Local;

/// <summary>Шляхи змінених файлів: від Git і з unified diff.</summary>
internal static partial class GitDiff
{
    /// <summary>Базова точка порівняння: ім'я чи хеш.</summary>
    [GeneratedRegex("\\A[A-Za-z0-9._/~^-]{1,120}\\z")]
    private static partial Regex BasePattern();
    /// <summary>Чи гідна база порівняння.</summary>
    public static bool IsValidBase(string candidate)
    {
        // The regex itself admits a leading hyphen, so this extra check rejects a base such as
        // "-p" that Git would read as an option.
        return BasePattern().IsMatch(candidate) && !candidate.StartsWith('-');
    }
    public const int CharacterLimit = 400_000;
    /// <summary>
    /// Status holds one of "added", "deleted" or "modified", as assigned by ParseStatus.
    /// </summary>
    public sealed record ChangedFile(string Path, string Status);

    /// <summary>Розбір сирого виводу <c>git status --porcelain -z</c>.</summary>
    public static List<ChangedFile> ParseStatus(string raw)
    {
        List<ChangedFile> files = [];
        string[] entries = raw.Split('\0');
        for (int i = 0; i < entries.Length; i++)
        {
            string entry = entries[i];
            // Skips pieces too short to hold a two-character code, a space and a path, such as the
            // empty piece after the final NUL.
            if (UnicodeText.Count(entry) < 4)
            {
                continue;
            }
            // A record is laid out as the XY code, one space, then the path, so " M src/a.cs"
            // yields code " M" and path "src/a.cs".
            string code = entry[..2];
            string path = entry[3..];
            if (code.Contains('R') || code.Contains('C'))
            {
                // For renames and copies, the -z format puts the source path in the next NUL
                // field, so that field is stepped over rather than read as a record.
                i += 1;
            }
            string trimmed = code.Trim(' ');
            // Traced: "??" and "A " become added, "AM" trims to "AM" and becomes modified, while "
            // D" and "MD" become deleted.
            bool added = trimmed is "A" or "??";
            string status = added ? "added" : code.Contains('D') ? "deleted" : "modified";
            files.Add(new ChangedFile(path, status));
        }
        return files;
    }

    /// <summary>Артефакти, які не мають потрапляти в контекст: кеші, віртуальні оточення, node_modules, скомпільовані файли.</summary>
    public static bool IsDefaultExcluded(string path)
    {
        string[] parts = PathTools.Names(path);
        if (parts.Length == 0)
        {
            return false;
        }
        string name = parts[^1];
        string[] directories = ["__pycache__", ".pytest_cache", ".mypy_cache", ".ruff_cache", ".venv", "venv", "node_modules"];
        // Only directory segments are matched, so a file that is itself named "venv" is kept,
        // while "pkg/x.egg-info/PKG-INFO" is excluded.
        if (parts[..^1].Any(name => directories.Contains(name) || name.EndsWith(".egg-info", StringComparison.Ordinal)))
        {
            return true;
        }
        return name == ".DS_Store" || name.EndsWith(".pyc", StringComparison.Ordinal);
    }

    /// <summary>
    /// Лишає в unified diff лише блоки, чиї шляхи проходять <paramref name="keep"/> (для перейменувань і копій — обидва шляхи).
    /// Усі шляхи блоку мають бути придатні.
    /// Інші заголовки (index, mode) належать блокові; рядки до першого блока лишаються.
    /// </summary>
    public static string FilterBlocks(string body, Func<string, bool> keep)
    {
        string[] metadata = ["rename from ", "rename to ", "copy from ", "copy to "];
        StringBuilder filtered = new(body.Length);
        StringBuilder block = new();
        // Starting as true keeps any text that comes before the first diff header.
        bool include = true;
        int offset = 0;
        while (offset < body.Length)
        {
            int end = body.IndexOf('\n', offset);
            int next = end < 0 ? body.Length : end + 1;
            ReadOnlySpan<char> raw = body.AsSpan(offset, next - offset);
            // The newline is stripped only for matching; raw is what gets appended, so the
            // original line endings survive.
            ReadOnlySpan<char> line = raw.EndsWith("\n") ? raw[..^1] : raw;
            if (line.StartsWith("diff --git ", StringComparison.Ordinal))
            {
                // The header closes the previous block, which is written out only if it was still
                // included.
                if (include)
                {
                    filtered.Append(block);
                }
                block.Clear();
                List<string>? paths = HeaderPaths(line.ToString());
                // A header with unreadable paths drops the whole block, as does any path that
                // fails keep.
                include = paths != null && paths.All(keep);
            }
            else if (include)
            {
                foreach (string marker in metadata)
                {
                    // Rename and copy lines add their own paths to the test; once a block is
                    // excluded, it stays excluded until the next header.
                    if (line.StartsWith(marker, StringComparison.Ordinal) && !keep(Unquoted(line[marker.Length..].ToString())))
                    {
                        include = false;
                    }
                }
            }
            // The header line is appended after Clear, so it opens the new block.
            block.Append(raw);
            offset = next;
        }
        // The last block has no following header, so it is flushed here.
        if (include)
        {
            filtered.Append(block);
        }
        return filtered.ToString();
    }

    /// <summary>З рядка <c>diff --git</c> — два (або один, коли a==b) шляхи; null — рядок не описує консистентних шляхів.</summary>
    public static List<string>? HeaderPaths(string line)
    {
        string text = line["diff --git ".Length..];
        // A quote at either end selects the quoted form; it needs exactly two tokens with the a/
        // and b/ prefixes.
        if (text.StartsWith('"') || text.EndsWith('"'))
        {
            List<string> tokens = QuotedTokens(text);
            return tokens.Count == 2 && tokens[0].StartsWith("a/", StringComparison.Ordinal) && tokens[1].StartsWith("b/", StringComparison.Ordinal)
                ? [tokens[0][2..], tokens[1][2..]]
                : null;
        }
        // An unquoted "a/P b/P" has 2n+5 units, so n = (count−5)/2; for "a/x.cs b/x.cs", count 13
        // gives n 4 and path "x.cs".
        long count = UnicodeText.Count(text);
        if (count < 5 || (count - 5) % 2 != 0)
        {
            return null;
        }
        long length = (count - 5) / 2;
        int left = UnicodeText.IndexAfter(text, 0, 2);
        int right = UnicodeText.IndexAfter(text, left, length);
        string path = text[left..right];
        // Rebuilding the line and comparing it rejects headers whose two paths differ, because
        // split points are ambiguous without quotes.
        return text == "a/" + path + " b/" + path ? [path] : null;
    }

    /// <summary>Токени рядка заголовка: узяті в лапки розкодовуються, перший голий сягає до наступних лапок, решта — до кінця рядка.</summary>
    private static List<string> QuotedTokens(string text)
    {
        List<string> tokens = [];
        string rest = text;
        while (rest.Length > 0)
        {
            if (rest.StartsWith('"'))
            {
                int index = 1;
                bool closed = false;
                while (index < rest.Length)
                {
                    if (rest[index] == '\\')
                    {
                        // A backslash skips the escaped character, so \" does not close the token.
                        index = Math.Min(index + 2, rest.Length);
                        continue;
                    }
                    if (rest[index] == '"')
                    {
                        closed = true;
                        break;
                    }
                    index += 1;
                }
                if (!closed)
                {
                    // An unclosed quote yields an empty list, which HeaderPaths rejects because
                    // the count is not two.
                    return [];
                }
                tokens.Add(Unquoted(rest[..(index + 1)]));
                rest = rest[(index + 1)..];
            }
            else
            {
                int unquoted = rest.IndexOf(' ');
                int stop = unquoted < 0 ? rest.Length : unquoted;
                int quotedStart = rest.IndexOf(" \"", StringComparison.Ordinal);
                int limit = quotedStart < 0 ? rest.Length : quotedStart;
                // For a/x y "b/z", stop is 3 and limit is 5, so the first token is "a/x y"; any
                // later bare token runs to the end.
                int end = tokens.Count == 0 ? limit : rest.Length;
                int token = Math.Max(stop, end);
                tokens.Add(rest[..token]);
                rest = rest[token..];
            }
            if (rest.StartsWith(' '))
            {
                rest = rest[1..];
            }
        }
        return tokens;
    }

    /// <summary>Розкодовує шлях diff'у в лапках (C-екранування, вісімкові байти); без лапок — повертає як є.</summary>
    public static string Unquoted(string text)
    {
        if (text.Length < 2 || !text.StartsWith('"') || !text.EndsWith('"'))
        {
            return text;
        }
        // Works on UTF-8 bytes, so octal escapes rebuild multibyte characters: \303\251 gives
        // bytes C3 A9, which decode to "é".
        byte[] content = Encoding.UTF8.GetBytes(text)[1..^1];
        List<byte> output = new(content.Length);
        int index = 0;
        while (index < content.Length)
        {
            byte current = content[index];
            // A plain byte, or a backslash in last place, is copied unchanged.
            if (current != 0x5C || index + 1 >= content.Length)
            {
                output.Add(current);
                index += 1;
                continue;
            }
            byte next = content[index + 1];
            if (index + 3 < content.Length && content.AsSpan(index + 1, 3).IndexOfAnyExceptInRange((byte)0x30, (byte)0x37) < 0)
            {
                int octal = (content[index + 1] - 48) * 64 + (content[index + 2] - 48) * 8 + (content[index + 3] - 48);
                // Three digits can exceed one byte (\777 is 511); such values fall through to
                // single-character handling.
                if (octal <= 255)
                {
                    output.Add((byte)octal);
                    index += 4;
                    continue;
                }
            }
            // Only n, t and r are translated; any other escaped byte, such as \" or \\, stands for
            // itself.
            output.Add(next switch { 0x6E => (byte)10, 0x74 => (byte)9, 0x72 => (byte)13, var other => other });
            index += 2;
        }
        return Encoding.UTF8.GetString(output.ToArray());
    }

    /// <summary>Параметри конфігурації обох викликів: шляхи без екранування, без fsmonitor.</summary>
    public static readonly IReadOnlyList<string> Options = ["-c", "core.quotePath=false", "-c", "core.fsmonitor=false"];
    /// <summary>Аргументи <c>git status</c> у форматі, який розбирає <see cref="ParseStatus"/>.</summary>
    public static readonly IReadOnlyList<string> StatusArguments = ["status", "--porcelain", "-z", "--no-renames", "--untracked-files=all"];
    /// <summary>
    /// The fixed a/ and b/ prefixes produce the header shape that HeaderPaths expects.
    /// </summary>
    public static readonly IReadOnlyList<string> Flags = ["--no-color", "--src-prefix=a/", "--dst-prefix=b/", "--no-ext-diff", "--no-textconv"];
}
