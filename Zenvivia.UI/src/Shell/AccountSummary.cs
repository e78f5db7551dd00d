namespace Zenvivia.UI.Shell;

/// <summary>
/// What the account menu at the bottom of the rail shows: who is signed in
/// and under which organization.
/// </summary>
public sealed record AccountSummary(
    string Name,
    string? Organization = null)
{
    /// <summary>
    /// Up to two initials taken from the name, or "?" when there are none.
    /// </summary>
    public string Initials =>
        string.Concat(Name.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Take(2)
            .Select(word => char.ToUpperInvariant(word[0]))) switch
        {
            { Length: 0 } => "?",
            string initials => initials
        };

    /// <summary>The tooltip of the compact avatar button.</summary>
    public string Tooltip => Organization is null ? Name : $"{Name} · {Organization}";

    /// <summary>
    /// Null and empty both count as no organization here, whereas Tooltip checks only for null.
    /// </summary>
    public bool HasOrganization => !string.IsNullOrEmpty(Organization);
}
