using System.Text.Json.Nodes;

namespace Zenvivia.Core.Agents;

/// <summary>Rules for the agent's workflow list: the draft, its order, and the pickers.</summary>
public static class WorkflowDraftRules
{
    /// <summary>
    /// Items for the replace-the-list contract: order is position in the list, and disabled
    /// entries stay so their settings survive the round trip.
    /// </summary>
    public static JsonArray Items(IEnumerable<WorkflowDraft> drafts) => new(
        drafts.Select(draft => (JsonNode)new JsonObject
        {
            // Only these four fields are sent. Name, description, reason and PinnedVersion stay
            // local, and a null pinned_version_id means the latest version.
            ["scenario_id"] = draft.ScenarioId,
            ["enabled"] = draft.Enabled,
            ["when_to_use"] = AgentText.Collapsed(draft.WhenToUse),
            ["pinned_version_id"] = draft.PinnedVersionId,
        }).ToArray());

    /// <summary>Moves an entry one position up or down; unknown ids and the edges are no-ops.</summary>
    public static IReadOnlyList<WorkflowDraft> Move(
        IReadOnlyList<WorkflowDraft> drafts,
        string id,
        int direction)
    {
        // With duplicate ids, only the first match moves.
        var index = drafts.ToList().FindIndex(draft => draft.ScenarioId == id);
        var target = index + direction;
        // Direction is added as is. For example, index 0 with direction 2 in a list of three swaps
        // the first and third entries rather than shifting. Out-of-range moves return the same
        // list instance.
        if (index < 0 || target < 0 || target >= drafts.Count)
        {
            return drafts;
        }

        // Swaps on a copy, so the caller's list is never changed.
        var reordered = drafts.ToList();
        (reordered[index], reordered[target]) = (reordered[target], reordered[index]);
        return reordered;
    }

    /// <summary>
    /// For example, an unpublished workflow of another owner shows as "Name · не опубликован ·
    /// Owner". An own, published one shows the name alone.
    /// </summary>
    public static string OptionLabel(WorkflowOption option)
        => Joined.Dots(
            option.Name,
            option.Published ? null : "не опубликован",
            option.Own ? null : option.OwnerName);

    /// <summary>
    /// Options of the pinned-version select: the "latest" sentinel, versions newest first,
    /// and the pinned one even when the workflow no longer has it.
    /// </summary>
    public static IReadOnlyList<VersionOption> VersionOptions(
        WorkflowDraft draft,
        IReadOnlyList<WorkflowVersion> versions)
    {
        // The sentinel with a null id is always first.
        var options = new List<VersionOption> { new(null, "Последняя опубликованная") };
        var ordered = versions.OrderByDescending(version => version.Version).ToList();

        // A pinned id missing from the versions is inserted right after the sentinel, so the
        // current choice still displays. Without a known number, it gets a generic label.
        if (draft.PinnedVersionId is { } pinned
            && ordered.All(version => version.Id != pinned))
        {
            options.Add(new VersionOption(
                pinned,
                draft.PinnedVersion is { } number ? $"Версия {number}" : "Закреплённая версия"));
        }

        // For example, versions 1 and 3 with 3 active give "Версия 3 · действующая", then "Версия
        // 1".
        options.AddRange(ordered.Select(version => new VersionOption(
            version.Id,
            $"Версия {version.Version}{(version.Status == "active" ? " · действующая" : "")}")));
        return options;
    }
}

/// <summary>One entry of the pinned-version select; a null id means the latest version.</summary>
public sealed record VersionOption(string? Id, string Label);
