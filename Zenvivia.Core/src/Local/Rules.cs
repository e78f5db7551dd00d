using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;

namespace Zenvivia.Core.Local;

public abstract record RuleSubject
{
    public sealed record Command(IReadOnlyList<string> Prefix) : RuleSubject
    {
        /// <summary>
        /// Record equality would compare the list by reference; this compares the words in order,
        /// so two rules with the same prefix are equal.
        /// </summary>
        public bool Equals(Command? other) => other is not null && Prefix.SequenceEqual(other.Prefix);

        /// <summary>
        /// Kept consistent with Equals: the same words in the same order give the same hash.
        /// </summary>
        public override int GetHashCode() => Prefix.Aggregate(17, (hash, word) => hash * 31 + word.GetHashCode(StringComparison.Ordinal));
    }
    public sealed record Read(string Path) : RuleSubject;
    public sealed record Write(string Path) : RuleSubject;

    internal JsonObject Json => this switch
    {
        Command command => new JsonObject { ["command"] = new JsonObject { ["prefix"] = new JsonArray(command.Prefix.Select(word => (JsonNode)word).ToArray()) } },
        Read read => new JsonObject { ["read"] = new JsonObject { ["path"] = read.Path } },
        Write write => new JsonObject { ["write"] = new JsonObject { ["path"] = write.Path } },
        _ => new JsonObject(),
    };

    internal static RuleSubject? FromJson(JsonNode? node)
    {
        // A command subject is tried first, so a node holding both command and read becomes a
        // Command.
        if (Zenvivia.Core.Json.At(Zenvivia.Core.Json.At(node, "command"), "prefix") is JsonArray prefix)
        {
            var words = prefix.Select(word => Zenvivia.Core.Json.Str(word)).ToList();
            // One non-string word rejects the whole subject rather than shortening the prefix.
            if (!words.All(word => word != null)) return null;
            return new Command([.. words.Select(word => word!)]);
        }
        if (Zenvivia.Core.Json.Str(Zenvivia.Core.Json.At(Zenvivia.Core.Json.At(node, "read"), "path")) is { } path) return new Read(path);
        if (Zenvivia.Core.Json.Str(Zenvivia.Core.Json.At(Zenvivia.Core.Json.At(node, "write"), "path")) is { } write_path) return new Write(write_path);
        return null;
    }
}

public sealed record PermissionRule
{
    public string Id { get; init; } = Guid.NewGuid().ToString().ToUpperInvariant();
    public required RuleEffect Effect { get; init; }
    public required RuleSubject Subject { get; init; }
    public DateTimeOffset CreatedAt { get; init; } = DateTimeOffset.UtcNow;

    public string Summary => Subject switch
    {
        RuleSubject.Command command => "команда «" + string.Join(" ", command.Prefix) + "»",
        RuleSubject.Read read => "чтение «" + read.Path + "»",
        RuleSubject.Write write => "запись «" + write.Path + "»",
        _ => "",
    };

    // Serialized form: id, effect, subject{command|read|write}, createdAt.
    internal JsonObject Json => new()
    {
        ["id"] = Id,
        ["effect"] = Effect switch { RuleEffect.Allow => "allow", RuleEffect.Ask => "ask", _ => "deny" },
        ["subject"] = Subject.Json,
        ["createdAt"] = UnixTime.Seconds(CreatedAt),
    };

    internal static PermissionRule? FromJson(JsonNode? node)
    {
        RuleEffect? effect = Zenvivia.Core.Json.Str(Zenvivia.Core.Json.At(node, "effect")) switch { "allow" => RuleEffect.Allow, "ask" => RuleEffect.Ask, "deny" => RuleEffect.Deny, _ => null };
        // A rule with any of id, effect, subject or createdAt missing or malformed is dropped
        // whole, not filled with defaults.
        if (Zenvivia.Core.Json.Str(Zenvivia.Core.Json.At(node, "id")) is { } id && effect is { } value && RuleSubject.FromJson(Zenvivia.Core.Json.At(node, "subject")) is { } subject && WireJson.Number(Zenvivia.Core.Json.At(node, "createdAt")) is { } time)
            return new PermissionRule { Id = id, Effect = value, Subject = subject, CreatedAt = UnixTime.From(time) };
        return null;
    }
}

// Shell command enough to decide: reject substitution/redirection outright; treat IDENT= as an
// environment assignment prefix (not the command); split by quotes into arguments; split pipelines.
internal static partial class ShellCommand
{
    private const string UnsafeCharacters = ";&|<>()$`";
    private const string Separators = ";&|(){}`";

    // Control characters and the Unicode line/paragraph separators have no use in an ordinary command.
    private static bool IsControl(char character) =>
        character < ' ' || character == 0x7F || character == 0x85 || character == 0x2028 || character == 0x2029;

    /// <summary>
    /// An empty command passes, since Words returns an empty list rather than null.
    /// </summary>
    public static bool IsSimple(string command) =>
        !command.Any(character => UnsafeCharacters.Contains(character) || IsControl(character)) && Words(command) != null;

    // Splits a command into its arguments, POSIX-style: whitespace separates words, single and double
    // quotes group characters into one word, and a backslash outside quotes keeps the next character.
    // An unterminated quote yields null (the command cannot be parsed reliably and is refused).
    public static List<string>? Words(string command)
    {
        List<string> words = [];
        StringBuilder word = new();
        var started = false;
        string? quote = null;
        // Iterates text elements, so each comparison below is against a whole element, not a
        // single char.
        var characters = StringInfo.GetTextElementEnumerator(command);
        while (characters.MoveNext())
        {
            var character = characters.GetTextElement();
            if (quote != null)
            {
                if (character == quote) quote = null;
                else if (character == "\\" && quote == "\"" && characters.MoveNext())
                {
                    var escaped = characters.GetTextElement();
                    // Inside double quotes a backslash escapes only these four and stays before
                    // anything else, so "a\nb" gives a\nb while "\$" gives $.
                    if (escaped is not ("\"" or "\\" or "$" or "`")) word.Append('\\');
                    word.Append(escaped);
                }
                else word.Append(character);
                continue;
            }
            if (character is "'" or "\"")
            {
                quote = character;
                // Marks the word started so an empty pair of quotes still yields a word: echo ""
                // gives two words, the second empty.
                started = true;
            }
            else if (character == "\\")
            {
                // A trailing backslash is dropped but still starts a word, so an empty word is
                // added at the end.
                if (characters.MoveNext()) word.Append(characters.GetTextElement());
                started = true;
            }
            else if (IsWhitespace(character))
            {
                if (started) words.Add(word.ToString());
                word.Clear();
                started = false;
            }
            else
            {
                word.Append(character);
                started = true;
            }
        }
        if (quote != null) return null;
        if (started) words.Add(word.ToString());
        return words;
    }

    // StringInfo.GetTextElementEnumerator reports a CRLF pair as one element, so accept it as
    // whitespace in its own right.
    private static bool IsWhitespace(string element) =>
        element == "\r\n" || (element.Length == 1 && char.IsWhiteSpace(element[0]));

    // Splits on the separators (and on control characters and Unicode line/paragraph separators,
    // which are not whitespace but would let a command hide behind a line break) and returns each
    // segment's words with leading environment assignments stripped.
    public static List<List<string>> Segments(string command)
    {
        List<List<string>> results = [];
        // The split ignores quoting: echo 'a|b' becomes echo 'a and b', each then failing Words
        // and falling back to a plain whitespace split.
        var pieces = command.Split([.. Separators, .. Enumerable.Range(0, 32).Select(code => (char)code), (char)0x7F, (char)0x85, (char)0x2028, (char)0x2029], StringSplitOptions.RemoveEmptyEntries);
        foreach (var piece in pieces)
        {
            var words = Words(piece) ?? piece.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).ToList();
            while (words.Count > 0 && Assignment().IsMatch(words[0])) words.RemoveAt(0);
            if (words.Count > 0) results.Add(words);
        }
        return results;
    }

    /// <summary>
    /// An empty prefix matches nothing; words compare exactly and case-sensitively, so git push
    /// origin matches the prefix git push.
    /// </summary>
    public static bool HasPrefix(IReadOnlyList<string> words, IReadOnlyList<string> prefix) =>
        prefix.Count > 0 && words.Count >= prefix.Count && words.Take(prefix.Count).SequenceEqual(prefix);

    [System.Text.RegularExpressions.GeneratedRegex(@"\A[A-Za-z_][A-Za-z0-9_]*=.*\z")]
    private static partial System.Text.RegularExpressions.Regex Assignment();
}
