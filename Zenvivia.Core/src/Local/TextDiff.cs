namespace Zenvivia.Core.Local;

using System.Text;
using System.Text.Json.Nodes;

/// <summary>Построчное сравнение двух версий текста: <see cref="Lines"/> — все строки по порядку, <see cref="Unified"/> — патч одной строкой.</summary>
public static class TextDiff
{
    /// <summary>Строк контекста вокруг каждой правки.</summary>
    internal const int ContextLines = 3;
    /// <summary>Наибольшее число правок, при котором средние части сравнивают точно; больше — они идут целиком как убранные и добавленные.</summary>
    internal const int ExactEditLimit = 2000;
    /// <summary>Наибольшее произведение длин двух средних частей, которые ещё сравнивают точно.</summary>
    internal const long ExactComparisonBudget = 25_000_000;
    /// <summary>Объявляет конец файла без последнего перевода строки.</summary>
    private const string NoNewline = @"\ No newline at end of file" + "\n";

    /// <summary>Все строки двух текстов по порядку: убранные, добавленные и общие. Перевод строки в конце не учитывается: сравнение — по строкам без переводов.</summary>
    public static IReadOnlyList<DiffLine> Lines(string before, string after)
        => Script(Split(before).Lines, Split(after).Lines);

    /// <summary>Правка файла <paramref name="path"/> в виде патча git: было <paramref name="before"/>, стало <paramref name="after"/> (<c>null</c> — файла нет). Пустая строка — файл не изменился; если одна из версий не текст, патч сообщает лишь, что бинарные файлы различаются.</summary>
    public static string Unified(string path, byte[]? before, byte[]? after)
    {
        // Both sides absent, or byte-identical, means no change: no patch at all, not even the
        // header.
        if ((before is null && after is null) || (before is not null && after is not null && before.AsSpan().SequenceEqual(after)))
            return "";
        var patch = new StringBuilder($"diff --git a/{path} b/{path}\n");

        // The mode is fixed, so a created or deleted file is always reported as a regular
        // non-executable file.
        if (before is null) patch.Append("new file mode 100644\n");
        if (after is null) patch.Append("deleted file mode 100644\n");

        var from = before is null ? "/dev/null" : "a/" + path;
        var to = after is null ? "/dev/null" : "b/" + path;
        var oldText = Text(before);
        // New content is decoded only when the old side is text. If either side is binary, the
        // result is the one-line notice and no hunks.
        var newText = oldText is null ? null : Text(after);
        if (oldText is null || newText is null)
            return patch + $"Binary files {from} and {to} differ\n";

        var (old, oldEnds) = Split(oldText);
        var (updated, newEnds) = Split(newText);
        // The newline flags travel apart from the lines because the script compares lines without
        // terminators and only the patch output needs them.
        var hunks = Hunks(Script(old, updated), oldEnds, newEnds);
        return patch + $"--- {from}\n+++ {to}\n{hunks}";
    }

    /// <summary>Текст файла, если он текстовый; нет файла — пустой текст; иначе <c>null</c> — считаем бинарным.</summary>
    private static string? Text(byte[]? data)
        => data is null ? "" : FileContent.IsText(data) ? Encoding.UTF8.GetString(data) : null;

    /// <summary>Текст по строкам, без переводов строки; флаг — стоял ли на конце именно перевод (сравнение его теряет, патч — нет).</summary>
    private static (string[] Lines, bool EndsWithNewline) Split(string text)
    {
        // Empty text has no lines and counts as ending with a newline, so an empty or absent side
        // never gets the no-newline marker.
        if (text.Length == 0) return (Array.Empty<string>(), true);
        var lines = text.Split('\n');
        var endsWithNewline = text.EndsWith('\n');
        // Example: "a\nb\n" gives ["a","b"] and true; "a\nb" gives ["a","b"] and false. A carriage
        // return stays part of its line.
        return (endsWithNewline ? lines[..^1] : lines, endsWithNewline);
    }

    /// <summary>Скрипт правок: общие строки в начале и в конце идут контекстом без сравнения, середину сравнивают точно, если она не больше <see cref="ExactComparisonBudget"/>; иначе она идёт целиком как убранная и добавленная.</summary>
    private static List<DiffLine> Script(string[] old, string[] updated)
    {
        var start = 0;
        while (start < old.Length && start < updated.Length && old[start] == updated[start]) start++;
        var end = 0;
        // The suffix is bounded by what the prefix leaves, so the two never share a line: [x,y,x]
        // against [x,x] has prefix 1 and suffix 1, leaving [y] against nothing.
        while (end < old.Length - start && end < updated.Length - start
            && old[old.Length - 1 - end] == updated[updated.Length - 1 - end]) end++;

        var oldMiddle = old[start..(old.Length - end)];
        var updatedMiddle = updated[start..(updated.Length - end)];
        var script = old[..start].Select(line => new DiffLine(DiffLineKind.Context, line)).ToList();
        // The product is taken in long so two large middles cannot overflow int. A null result,
        // from the budget here or the edit limit inside CommonLines, sends the whole middle out as
        // removed, then added.
        var common = (long)oldMiddle.Length * updatedMiddle.Length <= ExactComparisonBudget ? CommonLines(oldMiddle, updatedMiddle) : null;
        if (common is null)
        {
            script.AddRange(oldMiddle.Select(line => new DiffLine(DiffLineKind.Removed, line)));
            script.AddRange(updatedMiddle.Select(line => new DiffLine(DiffLineKind.Added, line)));
        }
        else
        {
            var (oldCommon, newCommon) = common.Value;
            var oldIndex = 0;
            var updatedIndex = 0;
            // Within each run of changes, removed lines come before added ones. The else branch
            // relies on both flag arrays holding the same number of common lines, paired in order.
            while (oldIndex < oldMiddle.Length || updatedIndex < updatedMiddle.Length)
            {
                if (oldIndex < oldMiddle.Length && !oldCommon[oldIndex])
                {
                    script.Add(new DiffLine(DiffLineKind.Removed, oldMiddle[oldIndex]));
                    oldIndex++;
                }
                else if (updatedIndex < updatedMiddle.Length && !newCommon[updatedIndex])
                {
                    script.Add(new DiffLine(DiffLineKind.Added, updatedMiddle[updatedIndex]));
                    updatedIndex++;
                }
                else
                {
                    script.Add(new DiffLine(DiffLineKind.Context, oldMiddle[oldIndex]));
                    oldIndex++;
                    updatedIndex++;
                }
            }
        }

        // The suffix is equal in both versions, so taking it from old is enough.
        script.AddRange(old[^end..].Select(line => new DiffLine(DiffLineKind.Context, line)));
        return script;
    }

    /// <summary>Какие строки двух версий общие (наибольшая общая часть); <c>null</c> — правок больше <see cref="ExactEditLimit"/>.</summary>
    private static (bool[] Old, bool[] New)? CommonLines(string[] old, string[] updated)
    {
        var n = old.Length;
        var m = updated.Length;
        var oldCommon = new bool[n];
        var updatedCommon = new bool[m];
        // With one side empty nothing is common: every line is removed or added.
        if (n == 0 || m == 0) return (oldCommon, updatedCommon);

        // Here d counts edits, a diagonal is old index minus updated index, and furthest holds the
        // furthest old index reached on each diagonal. d never needs more than n + m.
        var limit = Math.Min(n + m, ExactEditLimit);
        var history = new List<int[]>();
        // Diagonals run from -limit to limit and are read one beyond each side, so offset limit +
        // 1 and 2 * limit + 3 slots keep every index in range.
        var furthest = new int[2 * limit + 3];
        var offset = limit + 1;
        var editDistance = -1;
        for (var d = 0; d <= limit && editDistance < 0; d++)
        {
            // The snapshot is taken before round d, so history[d] holds the result of round d - 1,
            // which the backtrack reads.
            history.Add((int[])furthest.Clone());
            for (var diagonal = -d; diagonal <= d; diagonal += 2)
            {
                // Step from diagonal + 1 (a line added, old index unchanged) or from diagonal - 1
                // (a line removed, old index + 1), whichever got further. The edges of the range
                // have only one choice.
                var index = (diagonal == -d || (diagonal != d && furthest[offset + diagonal - 1] < furthest[offset + diagonal + 1]))
                    ? furthest[offset + diagonal + 1]
                    : furthest[offset + diagonal - 1] + 1;
                var updatedPosition = index - diagonal;
                while (index < n && updatedPosition < m && old[index] == updated[updatedPosition])
                {
                    index++;
                    updatedPosition++;
                }

                furthest[offset + diagonal] = index;
                if (index >= n && updatedPosition >= m)
                {
                    editDistance = d;
                    break;
                }
            }
        }

        if (editDistance < 0) return null;

        var oldIndex = n;
        var updatedIndex = m;
        for (var d = editDistance; d > 0; d--)
        {
            var before = history[d];
            var diagonal = oldIndex - updatedIndex;
            // The forward pass used the same rule on the same snapshot, so the backtrack retraces
            // exactly the chosen step.
            var previousDiagonal = (diagonal == -d || (diagonal != d && before[offset + diagonal - 1] < before[offset + diagonal + 1]))
                ? diagonal + 1
                : diagonal - 1;
            var previousOld = before[offset + previousDiagonal];
            var previousNew = previousOld - previousDiagonal;
            while (oldIndex > previousOld && updatedIndex > previousNew)
            {
                oldIndex--;
                updatedIndex--;
                oldCommon[oldIndex] = true;
                updatedCommon[updatedIndex] = true;
            }

            oldIndex = previousOld;
            updatedIndex = previousNew;
        }

        // What remains is the run of common lines from the start, found at d = 0.
        while (oldIndex > 0 && updatedIndex > 0)
        {
            oldIndex--;
            updatedIndex--;
            oldCommon[oldIndex] = true;
            updatedCommon[updatedIndex] = true;
        }

        return (oldCommon, updatedCommon);
    }

    /// <summary>Скрипт правок — участками <see cref="ContextLines"/> строк контекста вокруг каждой правки; соседние участки, что сошлись бы, сливаются в один. Если правок нет, а различается лишь перевод строки в конце, последняя строка показывается убранной и добавленной.</summary>
    private static string Hunks(List<DiffLine> script, bool oldEndsWithNewline, bool newEndsWithNewline)
    {
        var changed = Enumerable.Range(0, script.Count).Where(index => script[index].Kind != DiffLineKind.Context).ToList();
        // The bytes differ but the lines are identical, so only the final newline differs. A
        // header count left out means one line: "a\nb" to "a\nb\n" gives "@@ -2 +2 @@".
        if (changed.Count == 0)
        {
            // With no lines on either side, as for an added or deleted empty file, the patch has
            // only its headers.
            if (script.Count == 0) return "";
            var lastIndex = script.Count - 1;
            var text = script[lastIndex].Text;
            return $"@@ -{lastIndex + 1} +{lastIndex + 1} @@\n-{text}\n"
                + (oldEndsWithNewline ? "" : NoNewline) + $"+{text}\n" + (newEndsWithNewline ? "" : NoNewline);
        }

        var regions = new List<(int First, int Last)>();
        var first = Math.Max(0, changed[0] - ContextLines);
        var last = Math.Min(script.Count - 1, changed[0] + ContextLines);
        foreach (var index in changed.Skip(1))
            if (index - ContextLines <= last + 1) last = Math.Min(script.Count - 1, index + ContextLines);
            else
            {
                regions.Add((first, last));
                first = index - ContextLines;
                last = Math.Min(script.Count - 1, index + ContextLines);
            }

        regions.Add((first, last));
        var oldLine = 1;
        var updatedLine = 1;
        var at = new List<(int Old, int New)>(); // Номера строк старой и новой версии у каждой строки скрипта.
        foreach (var line in script)
        {
            at.Add((oldLine, updatedLine));
            if (line.Kind != DiffLineKind.Added) oldLine++;
            if (line.Kind != DiffLineKind.Removed) updatedLine++;
        }

        // The no-newline marker goes right after the last line of each side. A side with no lines
        // gives -1, which never matches.
        var lastOld = script.FindLastIndex(line => line.Kind != DiffLineKind.Added);
        var lastNew = script.FindLastIndex(line => line.Kind != DiffLineKind.Removed);
        var hunks = new StringBuilder();
        foreach (var (from, to) in regions)
        {
            var segment = script.Skip(from).Take(to - from + 1).ToList();
            var oldCount = segment.Count(line => line.Kind != DiffLineKind.Added);
            var newCount = segment.Count(line => line.Kind != DiffLineKind.Removed);
            // A side with no lines in the hunk takes the line before it as start: a new file gives
            // "@@ -0,0 +1,N @@".
            var oldStart = oldCount == 0 ? at[from].Old - 1 : at[from].Old;
            var newStart = newCount == 0 ? at[from].New - 1 : at[from].New;
            hunks.Append($"@@ -{oldStart},{oldCount} +{newStart},{newCount} @@\n");
            for (var index = from; index <= to; index++)
            {
                var line = script[index];
                hunks.Append(line.Kind switch { DiffLineKind.Context => ' ', DiffLineKind.Added => '+', _ => '-' });
                hunks.Append(line.Text).Append('\n');
                // A context line can be last on both sides, and the marker is then written once.
                var lastChangedLine = index == lastOld && !oldEndsWithNewline && line.Kind != DiffLineKind.Added;
                var lastNewLine = index == lastNew && !newEndsWithNewline && line.Kind != DiffLineKind.Removed;
                if (lastChangedLine || lastNewLine) hunks.Append(NoNewline);
            }
        }

        return hunks.ToString();
    }
}
