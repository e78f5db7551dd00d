namespace Zenvivia.Core.Agents;

/// <summary>
/// The form's local copy of one bound workflow. A workflow that can no longer be used
/// keeps its <see cref="Name"/> and <see cref="Reason"/>.
/// </summary>
public sealed record WorkflowDraft(string ScenarioId, string Name)
{
    public string Description { get; init; } = "";
    /// <summary>
    /// Defaults to true, so a draft made from a picked option starts enabled.
    /// </summary>
    public bool Enabled { get; init; } = true;
    public string WhenToUse { get; init; } = "";
    public string? PinnedVersionId { get; init; }
    /// <summary>
    /// Only used for the label of a pinned version missing from the list. Items sends
    /// PinnedVersionId alone.
    /// </summary>
    public int? PinnedVersion { get; init; }

    /// <summary>Reason the binding is not usable, while it still is in the list.</summary>
    public string? Reason { get; init; }

    /// <summary>
    /// Move and the list key both match on ScenarioId, so this must stay equal to it.
    /// </summary>
    public string Id => ScenarioId;

    /// <summary>
    /// An available binding drops any reason it carries. Only unusable ones keep it.
    /// </summary>
    public static WorkflowDraft From(WorkflowBinding binding) => new(
        binding.ScenarioId,
        binding.Name)
    {
        Description = binding.Description,
        Enabled = binding.Enabled,
        WhenToUse = binding.WhenToUse,
        PinnedVersionId = binding.PinnedVersionId,
        PinnedVersion = binding.PinnedVersion,
        Reason = binding.Available ? null : binding.Reason,
    };

    /// <summary>A picked option, bound as enabled.</summary>
    public static WorkflowDraft From(WorkflowOption option) => new(option.Id, option.Name)
    {
        Description = option.Description,
        Reason = option.Published ? null : "not_published",
    };
}
