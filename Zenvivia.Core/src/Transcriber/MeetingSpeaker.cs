namespace Zenvivia.Core.Transcriber;

/// <summary>Speaker identity for one live recording pane.</summary>
// The constructor leaves the remaining display fields at their empty defaults.
public sealed record MeetingSpeaker(string Id, string Name)
{
    /// <summary>Previous ids still naming this speaker.</summary>
    public ValueArray<string> AliasIds { get; init; } = [];
    /// <summary>Role shown in the selector when one is known.</summary>
    public string Role { get; init; } = "";
    /// <summary>Privately reviewed identity excluded from summary labels.</summary>
    public bool IsHidden { get; init; }
    /// <summary>Initials shown in a transcript pane key.</summary>
    public string Initials => MeetingRules.Initials(Name);
    /// <summary>Whether an id denotes this speaker after a merge.</summary>
    public bool Answers(string id) => Id == id || AliasIds.Contains(id);
}
