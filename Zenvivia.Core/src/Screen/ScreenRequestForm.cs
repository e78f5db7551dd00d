/*
 * Flattens an approval request into the form the observer shows, splitting its place text into
 * application and window. It serialises that form to the JSON object carried by WaitingForPerson
 * progress.
 */
using System.Text.Json.Nodes;

namespace Zenvivia.Core.Screen;

/// <summary>
/// Подтверждение в том виде, в каком его показывает наблюдатель.
/// </summary>
public sealed record ScreenRequestForm
{
    private const string WindowMark = " — «";

    public ScreenRequestForm(ScreenApprovalRequest request)
    {
        Id = request.Id;
        Intent = request.Intent;
        Subject = request.Subject;
        Reason = request.Reason;
        ExpiresAt = request.ExpiresAt;

        var place = request.Place;
        var mark = place.LastIndexOf(WindowMark, StringComparison.Ordinal);
        // Example: place "Notes — «Draft»" gives Application "Notes" and Window "Draft".
        // LastIndexOf picks the final mark, and text not ending in » stays whole as the
        // application.
        if (place.EndsWith('»') && mark >= 0)
        {
            Application = place[..mark];
            Window = place[(mark + WindowMark.Length)..^1];
        }
        else
        {
            Application = place;
            Window = null;
        }
    }

    public string Id { get; }

    public string Intent { get; }

    public string Subject { get; }

    public string Application { get; }

    public string? Window { get; }

    public string Reason { get; }

    public DateTimeOffset ExpiresAt { get; }

    public JsonNode Wire => new JsonObject
    {
        ["id"] = Id,
        ["intent"] = Subject.Length == 0 ? Intent : Intent + " " + Subject,
        ["app"] = Application,
        ["window"] = Window ?? "",
        ["reason"] = Reason,
        ["expires_at"] = ScreenMath.Rounded(ExpiresAt.ToUnixTimeMilliseconds() / 1000d),
    };
}
