using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Zenvivia.Core.Local;

/// <summary>
/// The <c>.zenviviaignore</c> rules with gitignore semantics: a matching path is hidden.
/// Parsed once per load; between loads the set is unchanged.
/// </summary>
public sealed class IgnoreRules : IEquatable<IgnoreRules>
{
    internal sealed record Pattern(bool Negated, bool DirectoryOnly, IReadOnlyList<Segment> Segments)
    {
        public bool Equals(Pattern? other) => other is not null && Negated == other.Negated
            && DirectoryOnly == other.DirectoryOnly && Segments.SequenceEqual(other.Segments);
        /// <summary>
        /// The record's own equality would compare Segments by reference, so Equals compares the
        /// sequence instead; the hash uses only its count, which equal sequences always share.
        /// </summary>
        public override int GetHashCode() => HashCode.Combine(Negated, DirectoryOnly, Segments.Count);
    }
    internal enum GlobKind { Literal, AnyRun, AnyOne }
    internal readonly record struct Glob(GlobKind Kind, string Literal = "");
    internal sealed record Segment(bool AnyDepth, IReadOnlyList<Glob> Globs)
    {
        public static readonly Segment Depth = new(true, []);
        public bool Equals(Segment? other) => other is not null && AnyDepth == other.AnyDepth && Globs.SequenceEqual(other.Globs);
        public override int GetHashCode() => HashCode.Combine(AnyDepth, Globs.Count);
    }

    public const string FileName = ".zenviviaignore";
    internal IReadOnlyList<Pattern> Patterns { get; }
    public bool IsEmpty => Patterns.Count == 0;

    public IgnoreRules(string text)
    {
        List<Pattern> parsed = [];
        parsed.AddRange(text.Split(LineBreaks, StringSplitOptions.RemoveEmptyEntries)
            .Select(Parse).OfType<Pattern>());
        Patterns = [.. parsed];
    }
    public bool Equals(IgnoreRules? other) => other is not null && Patterns.SequenceEqual(other.Patterns);
    public override bool Equals(object? obj) => Equals(obj as IgnoreRules);
    /// <summary>
    /// Consistent with Equals: equal pattern sequences always have the same count.
    /// </summary>
    public override int GetHashCode() => Patterns.Count;

    /// <summary>
    /// Whether the path is hidden — by the path itself, or by any folder it lives in. The last match
    /// decides, so a negation re-includes what the patterns above it excluded.
    /// </summary>
    public bool IsHidden(string relativePath, bool isDirectory)
    {
        if (Patterns.Count == 0)
        {
            return false;
        }
        // Each name is folded the same way as the patterns and split into graphemes, so "?" lines
        // up with one visible character.
        string[][] prefixes = [.. PathTools.Names(relativePath).Select(name => Elements(Fold(name)))];
        if (prefixes.Length == 0)
        {
            return false;
        }
        // Shortest prefix first: a hidden folder hides everything below it, and no negation
        // matched against the full path can undo that.
        for (int depth = 1; depth <= prefixes.Length; depth++)
        {
            // An ancestor is always a folder; the target is judged by whether it really is one.
            if (LastMatchHides(prefixes.AsSpan(0, depth), depth == prefixes.Length ? isDirectory : true))
            {
                return true;
            }
        }
        return false;
    }
    /// <summary>Gitignore precedence among the patterns that match <paramref name="names"/>: the last match decides.</summary>
    private bool LastMatchHides(ReadOnlySpan<string[]> names, bool isDirectory)
    {
        bool hidden = false;
        foreach (Pattern pattern in Patterns)
        {
            if (ShortestMatch(pattern.Segments, 0, names) is { } length
                && (!pattern.DirectoryOnly || length != names.Length || isDirectory))
            {
                hidden = !pattern.Negated;
            }
        }
        return hidden;
    }
    // ── Matching ──────────────────────────────────────────────
    //
    // Names are matched case-folded and in one normalization form, so ".ENV" cannot slip past
    // "*.env". The pattern is folded before its wildcards are parsed. The cost: a name that
    // differs only in case is hidden too.

    /// <summary>A filesystem name canonicalized for comparison — see the note above.</summary>
    internal static string Fold(string name)
    {
        try
        {
            return name.Normalize(NormalizationForm.FormC).ToLowerInvariant();
        }
        catch (ArgumentException)
        {
            return name.ToLowerInvariant();   // a lone surrogate has no normalization
        }
    }

    private static readonly char[] LineBreaks =
        ['\n', '\r', '\v', '\f', '\u0085', '\u2028', '\u2029'];

    private static Pattern? Parse(string line)
    {
        // Trailing blanks are never part of a pattern.
        string text = line.TrimEnd(' ', '\t', '\r');
        if (text.Length == 0 || text.StartsWith('#'))
        {
            return null;
        }
        bool negated = false;
        if (text.StartsWith('!'))
        {
            negated = true;
            text = text[1..];
        }
        else if (text.StartsWith("\\#", StringComparison.Ordinal) || text.StartsWith("\\!", StringComparison.Ordinal))
        {
            text = text[1..];   // a literal leading ! or # is escaped
        }
        bool directoryOnly = false;
        if (text.EndsWith('/'))
        {
            directoryOnly = true;
            text = text.TrimEnd('/');
        }
        // Checked after the trailing slash is removed, so "build/" still reaches any depth while
        // "/build" and "a/b" are anchored at the root.
        bool anchored = text.Contains('/');
        string[] parts = PathTools.Names(text);
        // A line left with no names, such as a lone "!", yields no pattern.
        if (parts.Length == 0)
        {
            return null;
        }
        List<Segment> segments = [];
        if (!anchored)
        {
            segments.Add(Segment.Depth);   // "*.log" reaches anywhere
        }
        foreach (string part in parts)
        {
            if (part == "**")
            {
                // Consecutive "**" collapse into one. "**" on its own is unanchored and becomes
                // just the leading depth segment.
                if (segments.Count == 0 || !segments[^1].AnyDepth)
                {
                    segments.Add(Segment.Depth);
                }
            }
            else
            {
                segments.Add(new Segment(false, Globs(Fold(part))));
            }
        }
        return new Pattern(negated, directoryOnly, segments);
    }

    private static List<Glob> Globs(string part)
    {
        List<Glob> globs = [];
        foreach (string element in Elements(part))
        {
            switch (element)
            {
                // Runs of "*" collapse into one AnyRun, so extra stars do not multiply the
                // backtracking in Matches.
                case "*" when globs.Count == 0 || globs[^1].Kind != GlobKind.AnyRun:
                    globs.Add(new Glob(GlobKind.AnyRun));
                    break;
                case "*":
                    break;
                case "?":
                    globs.Add(new Glob(GlobKind.AnyOne));
                    break;
                default:
                    globs.Add(new Glob(GlobKind.Literal, element));
                    break;
            }
        }
        return globs;
    }

    // Elements are grapheme clusters, not code units: NFD decomposes one visible character into
    // several, so a "?" would otherwise match only half of it.
    private static string[] Elements(string text)
    {
        List<string> graphemes = [];
        TextElementEnumerator enumerator = StringInfo.GetTextElementEnumerator(text);
        while (enumerator.MoveNext())
        {
            graphemes.Add(enumerator.GetTextElement());
        }
        return [.. graphemes];
    }

    /// <summary>Length of the shortest prefix of the names a pattern matches — shortest, so a folder pattern hides below itself too.</summary>
    private static int? ShortestMatch(IReadOnlyList<Segment> segments, int index, ReadOnlySpan<string[]> names)
    {
        if (index >= segments.Count)
        {
            return 0;
        }
        Segment segment = segments[index];
        bool last = index + 1 >= segments.Count;
        if (segment.AnyDepth)
        {
            if (last)
            {
                return names.IsEmpty ? null : 1;   // "a/**" needs something below "a"
            }
            int? best = null;
            for (int skip = 0; skip <= names.Length; skip++)
            {
                if (ShortestMatch(segments, index + 1, names[skip..]) is { } below)
                {
                    best = Math.Min(best ?? int.MaxValue, skip + below);
                }
            }
            return best;
        }
        // A plain segment consumes exactly one name.
        if (names.IsEmpty || !Matches(segment.Globs, 0, names[0], 0))
        {
            return null;
        }
        return ShortestMatch(segments, index + 1, names[1..]) is { } length ? length + 1 : null;
    }

    private static bool Matches(IReadOnlyList<Glob> globs, int index, string[] name, int position)
    {
        if (index >= globs.Count)
        {
            // A name matches only when the globs have consumed all of its graphemes.
            return position >= name.Length;
        }
        Glob glob = globs[index];
        switch (glob.Kind)
        {
            case GlobKind.Literal:
                return position < name.Length && name[position] == glob.Literal
                    && Matches(globs, index + 1, name, position + 1);
            case GlobKind.AnyOne:
                return position < name.Length && Matches(globs, index + 1, name, position + 1);
            default:
                // A trailing AnyRun accepts whatever is left, including nothing.
                if (index + 1 >= globs.Count)
                {
                    return true;
                }
                // An AnyRun may take zero graphemes, so "a*" matches "a".
                for (int rest = position; rest <= name.Length; rest++)
                {
                    if (Matches(globs, index + 1, name, rest))
                    {
                        return true;
                    }
                }
                return false;
        }
    }

    // ── Sandbox rules ─────────────────────────────────────────
    //
    // The patterns as sandbox regexes, resolved to absolute paths against the workspace root.

    public IReadOnlyList<SandboxRule> SandboxRules(string root)
    {
        // Every rule is anchored at the root. With root "/w" each regex starts "^/w/".
        string prefix = "^" + Escaped(root) + "/";
        List<SandboxRule> hidden = [];
        List<SandboxRule> inside = [];
        List<SandboxRule> pins = [];
        foreach (Pattern pattern in Patterns)
        {
            RegexBody body = RegexFor(pattern.Segments);
            if (pattern.Negated)
            {
                // A widened regex would reveal paths the pattern does not name, and a regex cannot
                // tell a folder from a file, so an inexact or folder-only negation yields no rule.
                if (body.Exact && !pattern.DirectoryOnly)
                {
                    hidden.Add(new SandboxRule(SandboxEffect.Reveal, prefix + body.Regex + body.SelfAndInside + "$"));
                }
                continue;
            }
            hidden.Add(new SandboxRule(SandboxEffect.Hide, prefix + body.Regex + body.SelfAndInside + "$"));
            inside.Add(new SandboxRule(SandboxEffect.Hide, prefix + body.Regex + body.OnlyInside + "$"));
            // Each proper prefix of a hidden pattern gets an exact pin. For "a/b/c" that is "a"
            // and "a/b".
            for (int depth = 1; depth < Math.Max(1, pattern.Segments.Count); depth++)
            {
                // A "**" spans levels; no pin is made for it.
                if (pattern.Segments[depth - 1].AnyDepth)
                {
                    continue;
                }
                RegexBody ancestor = RegexFor([.. pattern.Segments.Take(depth)]);
                SandboxRule pin = new(SandboxEffect.Pin, prefix + ancestor.Regex + "$");
                // Two patterns can share a prefix. SandboxRule compares its strings by value, so
                // each pin appears once.
                if (!pins.Contains(pin))
                {
                    pins.Add(pin);
                }
            }
        }
        // When any pattern is negated, the hides of a folder's contents come after every reveal.
        List<SandboxRule> denies = Patterns.Any(pattern => pattern.Negated) ? inside : [];
        return [.. hidden, .. denies, .. pins];
    }

    public enum SandboxEffect { Hide, Reveal, Pin }

    public sealed record SandboxRule(SandboxEffect Effect, string Regex);

    private readonly record struct RegexBody(string Regex, bool Exact, string SelfAndInside, string OnlyInside);

    /// <summary>The pattern as one path element per position: Literal/AnyOne/AnyRun steps joined by '/'.</summary>
    private static RegexBody RegexFor(IReadOnlyList<Segment> segments)
    {
        StringBuilder regex = new();
        bool exact = true;
        for (int index = 0; index < segments.Count; index++)
        {
            bool last = index == segments.Count - 1;
            Segment segment = segments[index];
            if (segment.AnyDepth)
            {
                if (last)
                {
                    // There is no SelfAndInside form here: ".+" already covers every depth below.
                    regex.Append(".+");   // "a/**" hides everything under "a"
                    return new RegexBody(regex.ToString(), exact, "", "");
                }
                // The optional group allows zero folders, matching ShortestMatch.
                regex.Append("(.*/)?");   // "**" before more segments: any number of folders
                continue;
            }
            foreach (Glob glob in segment.Globs)
            {
                switch (glob.Kind)
                {
                    case GlobKind.AnyRun:
                        regex.Append("[^/]*");
                        break;
                    case GlobKind.AnyOne:
                        regex.Append("[^/]");
                        break;
                    default:
                        (string alternation, bool variantsExact) = Variants(glob.Literal);
                        regex.Append(alternation);
                        exact &= variantsExact;
                        break;
                }
            }
            if (!last)
            {
                regex.Append('/');
            }
        }
        // "(/.*)?" matches the path itself or anything below it, while "/.+" matches only what is
        // below it.
        return new RegexBody(regex.ToString(), exact, "(/.*)?", "/.+");   // contents are itself or below
    }

    /// <summary>
    /// The character under every encoding variant a name might present — composed and
    /// decomposed, in both cases. The set is inexact when a form cannot be written in the regex.
    /// </summary>
    private static (string Alternation, bool Exact) Variants(string character)
    {
        List<string> forms = [];
        // The literal is already lower-cased, so the upper form adds the other case. "é" can give
        // up to four forms: composed and decomposed, in each case.
        foreach (string cased in new[] { character, character.ToUpperInvariant() })
        {
            foreach (string form in new[]
            {
                cased.Normalize(NormalizationForm.FormC),
                cased.Normalize(NormalizationForm.FormD),
            })
            {
                if (!forms.Contains(form))
                {
                    forms.Add(form);
                }
            }
        }
        // A control byte or a quote cannot stand inside a sandbox regex; such a form widens to any
        // single character.
        bool exact = true;
        // The list is built here, before the return, so every lambda call has already set exact by
        // the time it is read.
        List<string> escaped = [.. forms.Select(form =>
        {
            if (form.Any(unit => unit == '"' || unit < ' '))
            {
                exact = false;
                return ".";
            }
            return Escaped(form);
        })];
        // A single form needs no group. ASCII letters give two forms and other ASCII characters
        // one.
        return (escaped.Count == 1 ? escaped[0] : "(" + string.Join("|", escaped) + ")", exact);
    }

    internal static string Escaped(string text)
    {
        StringBuilder escapedText = new();
        foreach (char unit in text)
        {
            if ("\\.^$*+?()[]{}|".Contains(unit))
            {
                escapedText.Append('\\').Append(unit);
            }
            else if (unit == '"' || unit < ' ')
            {
                escapedText.Append('.');   // cannot stand raw inside a sandbox regex
            }
            else
            {
                escapedText.Append(unit);
            }
        }
        return escapedText.ToString();
    }
}
