/*
 * Turns an agent's saved access grants into editable drafts, adds captions from access candidates,
 * and compares saved with edited grants to build the JSON form that is sent on save. Grants,
 * candidates and changes are all matched by the ordinal key SubjectType:SubjectId. Changes fixes
 * the order of the change list: revocations first, then level edits. Form sends that list, and
 * Issue reads a refusal's index against the same list, so both must see identical inputs.
 * ErrorText keeps a server message only when it looks localized.
 */
using System.Text.Json.Nodes;

namespace Zenvivia.Core.Agents;

public sealed record GrantDraft(string SubjectType, string SubjectId, string Label, string Level,
    string Caption = "")
{
    /// <summary>
    /// Ordinal matching key shared by every method here, e.g. user 42 becomes "user:42".
    /// </summary>
    public string Id => SubjectType + ":" + SubjectId;
}

public sealed record AccessIssue(string Message, string? Key = null, bool Scope = false);

public sealed record AccessChange(string Key, string SubjectType, string SubjectId, string? Level);

public static class AccessRules
{
    public static IReadOnlyList<GrantDraft> Drafts(AgentAccess? access)
    {
        var drafts = new List<GrantDraft>();
        // Grants of any other subject type are dropped, and company grants get a fixed team
        // caption so they keep it even without a matching candidate.
        drafts.AddRange((access?.Grants ?? []).Where(grant =>
                grant.SubjectType is "user" or "company")
            .Select(grant => new GrantDraft(grant.SubjectType, grant.SubjectId, grant.Label, grant.Level,
                grant.SubjectType == "company" ? "Команда" : "")));
        return drafts;
    }

    public static IReadOnlyList<GrantDraft> WithCaptions(IReadOnlyList<GrantDraft> grants,
        IReadOnlyList<AccessCandidate> candidates)
    {
        var captions = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var candidate in candidates)
            captions.TryAdd(candidate.Id, candidate.Caption);
        var drafts = new List<GrantDraft>();
        // Only drafts with an empty caption are filled; a missing candidate leaves the caption
        // empty.
        drafts.AddRange(grants.Select(grant => grant.Caption.Length == 0
            ? grant with { Caption = captions.GetValueOrDefault(grant.Id, "") }
            : grant));
        return drafts;
    }

    public static IReadOnlyList<AccessCandidate> Ungranted(IReadOnlyList<AccessCandidate> candidates,
        IReadOnlyList<GrantDraft> grants)
    {
        var granted = grants.Select(grant => grant.Id).ToHashSet(StringComparer.Ordinal);
        var left = new List<AccessCandidate>();
        left.AddRange(candidates.Where(candidate => !granted.Contains(candidate.Id)));
        return left;
    }

    public static string CandidateLabel(AccessCandidate candidate) => candidate.Caption.Length == 0
        ? candidate.Label
        : candidate.Label + " · " + candidate.Caption;

    /// <summary>
    /// Revocations (Level null) come first in saved order, then draft grants whose level differs
    /// from the saved one; a new grant counts too, since its missing key yields null. Example:
    /// saved user:1 read and company:2 edit, draft user:1 edit, gives revoke company:2 then user:1
    /// edit.
    /// </summary>
    public static IReadOnlyList<AccessChange> Changes(IReadOnlyList<GrantDraft> saved,
        IReadOnlyList<GrantDraft> draft)
    {
        var savedLevels = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var grant in saved)
            savedLevels.TryAdd(grant.Id, grant.Level);
        var kept = draft.Select(grant => grant.Id).ToHashSet(StringComparer.Ordinal);
        var revoked = saved.Where(grant => !kept.Contains(grant.Id)).Select(grant => new AccessChange(
            grant.Id, grant.SubjectType, grant.SubjectId, null));
        // An unchanged draft grant produces no entry.
        var adjusted = draft.Where(grant => savedLevels.GetValueOrDefault(grant.Id) != grant.Level)
            .Select(grant => new AccessChange(grant.Id, grant.SubjectType, grant.SubjectId, grant.Level));
        var changes = new List<AccessChange>();
        changes.AddRange(revoked);
        changes.AddRange(adjusted);
        return changes;
    }

    public static JsonObject? Form(IReadOnlyList<GrantDraft> saved, IReadOnlyList<GrantDraft> draft,
        bool savedOrganizationWide, bool organizationWide)
    {
        var changes = Changes(saved, draft);
        var scopeChanged = savedOrganizationWide != organizationWide;
        // Null means there is nothing to send.
        if (changes.Count == 0 && !scopeChanged)
            return null;
        var form = new JsonObject
        {
            ["changes"] = new JsonArray(changes.Select(change => (JsonNode)new JsonObject
            {
                ["subject_type"] = change.SubjectType,
                ["subject_id"] = change.SubjectId,
                ["level"] = change.Level,
            }).ToArray()),
        };
        if (scopeChanged)
            form["scope"] = organizationWide ? "organization" : "personal";
        return form;
    }

    public static string ErrorText(ServerRefusal? refusal, string fallback = "Не удалось сохранить доступ к агенту.")
    {
        if (refusal is null) return fallback;
        if (AccessCopy.GrantErrors.TryGetValue(refusal.Code, out var text)) return text;
        // A server message is shown only if it holds a letter in the Cyrillic block U+0400 to
        // U+04FF; otherwise the fallback is used.
        return refusal.Message.Any(letter => letter is >= '\u0400' and <= '\u04FF') ? refusal.Message : fallback;
    }

    public static AccessIssue Issue(ServerRefusal? refusal, IReadOnlyList<GrantDraft> saved,
        IReadOnlyList<GrantDraft> draft)
    {
    const string fallback = "Не удалось сохранить доступ к агенту.";
        var message = ErrorText(refusal, fallback);
        var changes = Changes(saved, draft);
        // A missing or out-of-range index gives a general issue, flagged as a scope issue when the
        // refusal targets "scope".
        if (refusal?.Index is not { } index || index < 0 || index >= changes.Count)
            return new AccessIssue(message, Scope: refusal?.Target == "scope");
        var change = changes[index];
        // Added or changed grants point back to their draft row by key; a revoked grant has no
        // row, so the saved grant's label prefixes the message instead.
        if (change.Level is not null)
            return new AccessIssue(message, Key: change.Key);
        var grant = saved.FirstOrDefault(grant => grant.Id == change.Key);
        return new AccessIssue(grant is null ? message : grant.Label + ": " + message);
    }
}
