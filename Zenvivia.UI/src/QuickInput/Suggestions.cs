namespace Zenvivia.UI.QuickInput;

/// <summary>A skill the quick input can offer to attach to the request.</summary>
public sealed record SkillSuggestion(string Id, string Title);

/// <summary>An agent the quick input can offer to hand the request to.</summary>
public sealed record AgentSuggestion(string Id, string Title);
