namespace Zenvivia.Core.Transcriber;

using System.Text.Json.Nodes;

/// <summary>
/// The video-call link a scheduled meeting points to: a telemost <c>Url</c>, or a calendar
/// <c>Integration</c> identifier (exactly one of the two per the backend contract).
/// </summary>
public abstract record CalendarEventLink
{
    /// <summary>
    /// Protected, so only derived records such as the two nested ones can create a link.
    /// </summary>
    protected CalendarEventLink() { }

    /// <summary>
    /// Derived records' with-expressions chain to this copy constructor; the base holds no state,
    /// so there is nothing to copy.
    /// </summary>
    protected CalendarEventLink(CalendarEventLink original) { }

    /// <summary>A link by URL — the backend assigns the meeting.</summary>
    public sealed record Url(string Value) : CalendarEventLink;

    /// <summary>A link by integration identifier.</summary>
    public sealed record Integration(string Id) : CalendarEventLink;
}
