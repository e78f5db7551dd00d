using System.Text.Json.Nodes;

namespace Zenvivia.Core.Local;

// The folder's permission modes and the rules that refine them. The mode alone answers for most
// actions; rules answer before the mode — a Deny stops the action even in the fullest mode,
// an Allow lets it run without a question where the mode would ask.
public sealed class PermissionEngine
{
    private readonly string filePath;
    private readonly System.Threading.Lock gate = new();
    private Dictionary<string, List<PermissionRule>> rulesByWorkspace;
    private OrganizationPolicy policy;
    private readonly SandboxFacts sandbox;

    public PermissionEngine(string filePath, OrganizationPolicy policy = null, SandboxFacts sandbox = null)
    {
        this.filePath = filePath;
        this.policy = policy ?? OrganizationPolicy.Unrestricted;
        this.sandbox = sandbox ?? SandboxFacts.Current;
        // Starts with no rules when the file yields nothing.
        rulesByWorkspace = LocalStorage.Read(filePath, Decode) ?? new();
    }

    public OrganizationPolicy Policy
    {
        get { lock (gate) return policy; }
    }

    public void SetPolicy(OrganizationPolicy policy)
    {
        lock (gate) this.policy = policy;
    }

    public IReadOnlyList<PermissionRule> Rules(string workspaceId)
    {
        // Returns a snapshot array, so later adds or removals don't show through it and callers
        // can't alter stored rules.
        lock (gate)
            return rulesByWorkspace.TryGetValue(workspaceId, out var list)
                ? list.ToArray()
                : Array.Empty<PermissionRule>();
    }

    // Re-adding an equal rule returns the existing one rather than stacking a duplicate.
    public PermissionRule AddRule(RuleEffect effect, RuleSubject subject, string workspaceId)
    {
        switch (subject)
        {
            // Rejected before taking the lock, so an empty or empty-worded prefix, or a path that
            // yields no ignore pattern, is never stored.
            case RuleSubject.Command c when c.Prefix.Count == 0 || c.Prefix.Any(word => word.Length == 0):
            case RuleSubject.Read r when new IgnoreRules(r.Path).IsEmpty:
            case RuleSubject.Write w when new IgnoreRules(w.Path).IsEmpty:
                throw new PermissionRuleException();
        }
        lock (gate)
        {
            // Equality covers effect and subject together, so the same subject may hold one rule
            // of each effect.
            if (rulesByWorkspace.TryGetValue(workspaceId, out var existing)
                && existing.FirstOrDefault(rule => rule.Effect == effect && rule.Subject.Equals(subject)) is { } found)
                return found;
            var rule = new PermissionRule { Effect = effect, Subject = subject };
            // Changes go to a copy that replaces rulesByWorkspace only after LocalStorage.Write
            // returns, so a failed write leaves the in-memory rules as they were.
            var updated = Copy();
            if (!updated.TryGetValue(workspaceId, out var list))
                updated[workspaceId] = list = new();
            list.Add(rule);
            Save(updated);
            return rule;
        }
    }

    public void RemoveRule(string id, string workspaceId)
    {
        lock (gate)
        {
            var updated = Copy();
            if (updated.TryGetValue(workspaceId, out var list))
                list.RemoveAll(rule => rule.Id == id);
            Save(updated);
        }
    }

    public void RemoveRules(string workspaceId)
    {
        lock (gate)
        {
            // No write when the workspace has no rules.
            if (!rulesByWorkspace.ContainsKey(workspaceId)) return;
            var updated = Copy();
            updated.Remove(workspaceId);
            Save(updated);
        }
    }

    /// <summary>
    /// Fresh lists as well as a fresh dictionary, so edits to the copy never touch the live lists.
    /// </summary>
    private Dictionary<string, List<PermissionRule>> Copy()
        => rulesByWorkspace.ToDictionary(pair => pair.Key, pair => pair.Value.ToList());

    private void Save(Dictionary<string, List<PermissionRule>> updated)
    {
        var json = new JsonObject();
        foreach (var (workspaceId, list) in updated)
            json[workspaceId] = new JsonArray(list.Select(rule => (JsonNode)rule.Json).ToArray());
        LocalStorage.Write(json, filePath);
        rulesByWorkspace = updated;
    }

    private static Dictionary<string, List<PermissionRule>> Decode(JsonNode node)
    {
        if (node is not JsonObject obj) return null;
        var result = new Dictionary<string, List<PermissionRule>>();
        foreach (var (workspaceId, value) in obj)
        {
            // Any malformed workspace or rule rejects the whole file rather than keeping part of
            // it.
            if (value is not JsonArray array) return null;
            var list = new List<PermissionRule>();
            foreach (var element in array)
            {
                if (PermissionRule.FromJson(element) is not { } rule) return null;
                list.Add(rule);
            }
            result[workspaceId] = list;
        }
        return result;
    }

    // The folder's mode as the policy permits it.
    public FolderMode EffectiveMode(WorkspaceFolder folder)
        => Policy.EffectiveMode(folder.Mode);

    // Whether the folder's processes may reach the network — always open when its mode is not
    // sandboxed or this machine's sandbox cannot isolate the network, whatever the folder asks for.
    public NetworkAccess Network(WorkspaceFolder folder)
    {
        var mode = EffectiveMode(folder);
        return !mode.IsSandboxed() || !sandbox.NetworkIsolation
            ? NetworkAccess.Open
            : folder.Network ?? (mode == FolderMode.Sandbox ? NetworkAccess.Closed : NetworkAccess.Open);
    }

    public PermissionVerdict Verdict(PermissionSubject subject, WorkspaceFolder folder)
        => Decide(subject, EffectiveMode(folder), Rules(folder.WorkspaceId));

    /// <summary>
    /// Null when the subject is not rememberable; an equal allow rule already stored is returned
    /// instead of a new one.
    /// </summary>
    public PermissionRule Remember(PermissionSubject subject, string workspaceId)
        => Rememberable(subject) is { } scope
            ? AddRule(RuleEffect.Allow, scope, workspaceId)
            : null;

    // The exact-path or simple-prefix rule that would allow this subject again; `null` when
    // nothing is safe to memorize (a compound command, a command with its own environment,
    // a wildcarded path) — such a rule would cover far more than the request showed its human.
    internal static RuleSubject Rememberable(PermissionSubject subject) => subject switch
    {
        PermissionSubject.Command command when command.Environment.Count == 0
            && ShellCommand.IsSimple(command.Text)
            && ShellCommand.Words(command.Text) is { Count: > 0 } words
            => new RuleSubject.Command(words),
        PermissionSubject.Read read when ExactPattern(read.Path) is { } pattern
            => new RuleSubject.Read(pattern),
        PermissionSubject.Write write when ExactPattern(write.Path) is { } pattern
            => new RuleSubject.Write(pattern),
        _ => null,
    };

    // `/<path>` anchors the pattern to this path; `null` when the path holds characters an ignore
    // pattern would read specially (would match more than just this file) or ends in a space that
    // canonicalization trims away (silently matching a different file).
    private static string ExactPattern(string path)
        => path.Length == 0 || path.Any(character => character is '\n' or '\r' or '*' or '?')
            || path.EndsWith(' ') ? null : "/" + path;

    public static PermissionVerdict Decide(
        PermissionSubject subject, FolderMode mode, IReadOnlyList<PermissionRule> rules)
    {
        bool RuleMatches(PermissionRule rule) => subject switch
        {
            PermissionSubject.Read read => rule.Subject is RuleSubject.Read pattern && Matches(pattern.Path, read.Path),
            PermissionSubject.Write write => rule.Subject is RuleSubject.Write pattern && Matches(pattern.Path, write.Path),
            _ => false,
        };

        switch (subject)
        {
            // Rules run first; short of the fullest mode, a file that looks secret needs an allow
            // rule or the human's answer, and any other file is read freely.
            case PermissionSubject.Read read:
            {
                var ours = rules.Where(RuleMatches).ToList();
                if (ours.FirstOrDefault(rule => rule.Effect == RuleEffect.Deny) is { } deny)
                    return Denied(deny);
                if (mode == FolderMode.Full)
                    return new PermissionVerdict.Allow(ApprovalSource.Mode);
                // An ask rule beats an allow rule, so the answer is not offered for remembering: a
                // remembered allow would still lose to this ask rule.
                if (ours.Any(rule => rule.Effect == RuleEffect.Ask))
                    return new PermissionVerdict.Ask(false);
                if (read.LooksSecret)
                    return ours.Any(rule => rule.Effect == RuleEffect.Allow)
                        ? new PermissionVerdict.Allow(ApprovalSource.Rule)
                        : new PermissionVerdict.Ask(Rememberable(subject) is not null);
                // Every mode short of Full, including Plan, reads a file that doesn't look secret
                // without asking.
                return new PermissionVerdict.Allow(ApprovalSource.Mode);
            }
            case PermissionSubject.Write write:
            {
                // Short of the fullest mode, `.zenviviaignore` and anything inside `.git` are
                // never written, whatever a rule says.
                if (mode != FolderMode.Full && ProtectedWriteReason(write.Path) is { } reason)
                    return new PermissionVerdict.Deny(
                        ApprovalSource.Rule,
                        new ActionError(ActionErrorCode.Denied, reason));
                var ours = rules.Where(RuleMatches).ToList();
                if (ours.FirstOrDefault(rule => rule.Effect == RuleEffect.Deny) is { } deny)
                    return Denied(deny);
                if (mode == FolderMode.Full)
                    return new PermissionVerdict.Allow(ApprovalSource.Mode);
                if (mode == FolderMode.Plan)
                    return new PermissionVerdict.Deny(
                        ApprovalSource.Mode,
                        new ActionError(ActionErrorCode.Denied, "Режим «План»: правки файлов отключены. Опишите, что и где нужно изменить; изменения станут возможны, когда человек переключит режим."));
                if (ours.Any(rule => rule.Effect == RuleEffect.Ask))
                    return new PermissionVerdict.Ask(false);
                if (ours.Any(rule => rule.Effect == RuleEffect.Allow))
                    return new PermissionVerdict.Allow(ApprovalSource.Rule);
                // AutoEdit and Sandbox write without asking; only Ask asks.
                return mode == FolderMode.Ask
                    ? new PermissionVerdict.Ask(Rememberable(subject) is not null)
                    : new PermissionVerdict.Allow(ApprovalSource.Mode);
            }
            case PermissionSubject.Command command:
            {
                // Deny and ask rules match any segment of the command — a harmless first segment
                // may not excuse a later `rm`; an allow rule, and "allow always", apply only to a
                // single, environment-free simple command.
                var segments = ShellCommand.Segments(command.Text);

                PermissionRule Any(RuleEffect effect) => rules.FirstOrDefault(rule =>
                    rule.Effect == effect
                    && rule.Subject is RuleSubject.Command pattern
                    && segments.Any(segment => ShellCommand.HasPrefix(segment, pattern.Prefix))) is { } match
                        ? match
                        : null;

                // A deny rule matching any segment refuses even in Full mode.
                if (Any(RuleEffect.Deny) is { } deny)
                    return Denied(deny);
                if (mode == FolderMode.Full)
                    return new PermissionVerdict.Allow(ApprovalSource.Mode);
                if (mode == FolderMode.Plan)
                    return new PermissionVerdict.Deny(ApprovalSource.Mode, new ActionError(
                        ActionErrorCode.Denied,
                        "Режим «План»: команды отключены. Опишите план действий; выполнять его можно будет, когда человек переключит режим."));
                if (Any(RuleEffect.Ask) is not null)
                    return new PermissionVerdict.Ask(false);
                var rememberable = command.Environment.Count == 0 && ShellCommand.IsSimple(command.Text);
                if (rememberable)
                {
                    var words = ShellCommand.Words(command.Text);
                    // Allow rules are tried only for a simple, environment-free command, against
                    // its whole word list rather than per segment; a null word list allows
                    // nothing.
                    if (words is { } && rules.Any(rule =>
                            rule.Effect == RuleEffect.Allow
                            && rule.Subject is RuleSubject.Command pattern
                            && ShellCommand.HasPrefix(words, pattern.Prefix)))
                        return new PermissionVerdict.Allow(ApprovalSource.Rule);
                }
                // Sandbox runs commands without asking; Ask and AutoEdit ask, offering to remember
                // only a simple command.
                return mode == FolderMode.Sandbox
                    ? new PermissionVerdict.Allow(ApprovalSource.Mode)
                    : new PermissionVerdict.Ask(rememberable);
            }
            default:
                // Unknown subjects always ask and are never offered for remembering.
                return new PermissionVerdict.Ask(false);
        }
    }

    /// <summary>
    /// The message tells the agent not to retry, since only the human changes rules.
    /// </summary>
    private static PermissionVerdict Denied(PermissionRule rule)
        => new PermissionVerdict.Deny(
            ApprovalSource.Rule,
            new ActionError(
                ActionErrorCode.Denied,
                $"Запрещено правилом этой папки ({rule.Summary}). Повторять попытку не нужно: правило меняет только человек."));

    // Rule patterns use the ignore-file syntax: a path the pattern would hide is a path the rule covers.
    private static bool Matches(string pattern, string path)
        => new IgnoreRules(pattern).IsHidden(path, false);

    // Why a write is refused short of the fullest mode: `.zenviviaignore` at the folder's root,
    // or anything inside a `.git` directory; `null` for any other path.
    private static string ProtectedWriteReason(string path)
    {
        // Names are folded the same way ignore patterns fold them, so the protected names compare
        // as the rules would.
        var names = PathTools.Names(path).Select(IgnoreRules.Fold).ToList();
        // Only the root `.zenviviaignore` is protected; one in a subfolder has more than one name.
        if (names.Count == 1 && names[0] == ".zenviviaignore")
            return "Файл .zenviviaignore определяет, что агенту видеть нельзя, и меняет его только человек.";
        // SkipLast(1) looks only at directory names: `src/.git/config` gives [src, .git, config]
        // and is refused, while a file named `.git` itself is not.
        return names.SkipLast(1).Contains(".git")
            ? "Служебный каталог .git напрямую не меняется: используйте команды git."
            : null;
    }
}

public static class FolderModes
{
    public static IReadOnlyList<FolderMode> All { get; }
        = Enum.GetValues<FolderMode>();

    /// <summary>
    /// Autonomy is the enum's numeric value, so the declaration order of FolderMode is the order
    /// modes are capped in; reordering the enum changes every effective mode.
    /// </summary>
    internal static int Autonomy(this FolderMode mode) => (int)mode;

    /// <summary>
    /// Every mode but Full counts as sandboxed, Plan included.
    /// </summary>
    public static bool IsSandboxed(this FolderMode mode) => mode != FolderMode.Full;

    public static string Wire(this FolderMode mode) => mode switch
    {
        FolderMode.Plan => "plan",
        FolderMode.Ask => "ask",
        FolderMode.AutoEdit => "autoEdit",
        FolderMode.Sandbox => "sandbox",
        _ => "full",
    };

    public static FolderMode? Parse(string text) => text switch
    {
        "plan" => FolderMode.Plan,
        "ask" => FolderMode.Ask,
        "autoEdit" => FolderMode.AutoEdit,
        "sandbox" => FolderMode.Sandbox,
        "full" => FolderMode.Full,
        _ => null,
    };
}

public sealed class OrganizationPolicy : IEquatable<OrganizationPolicy>
{
    /// <summary>
    /// Every mode is allowed, so EffectiveMode returns the folder's own mode unchanged.
    /// </summary>
    public static OrganizationPolicy Unrestricted { get; } = new(FolderModes.All);

    public OrganizationPolicy(IEnumerable<FolderMode> allowedModes)
        => AllowedModes = new HashSet<FolderMode>(allowedModes);

    public IReadOnlySet<FolderMode> AllowedModes { get; }

    // The mode to actually run in: highest allowed one that doesn't exceed the folder's own.
    public FolderMode EffectiveMode(FolderMode mode)
    {
        var eligible = FolderModes.All
            .Where(each => AllowedModes.Contains(each) && each.Autonomy() <= mode.Autonomy()).ToList();
        // When no allowed mode sits at or below the folder's own, the result is Plan even if the
        // policy does not list Plan.
        return eligible.Count == 0 ? FolderMode.Plan : eligible.MaxBy(each => each.Autonomy());
    }

    public bool Equals(OrganizationPolicy other) => other is not null && AllowedModes.SetEquals(other.AllowedModes);
    public override bool Equals(object obj) => Equals(obj as OrganizationPolicy);
    /// <summary>
    /// Hashing by count stays consistent with set equality: equal sets have equal counts.
    /// </summary>
    public override int GetHashCode() => AllowedModes.Count;
}

public static class ApprovalSources
{
    public static string Wire(this ApprovalSource source) => source switch
    {
        ApprovalSource.User => "user",
        ApprovalSource.Rule => "rule",
        _ => "mode",
    };

    public static ApprovalSource? Parse(string text) => text switch
    {
        "user" => ApprovalSource.User,
        "rule" => ApprovalSource.Rule,
        "mode" => ApprovalSource.Mode,
        _ => null,
    };
}
