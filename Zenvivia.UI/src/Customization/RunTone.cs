/*
 * Maps run and node status strings to kit tones for display. Matching is exact and case-sensitive,
 * and null or unlisted statuses fall back to Neutral.
 */
using Zenvivia.UI.Kit;

namespace Zenvivia.UI.Customization;

static class RunTone
{
    public static KitTone Status(string status) => status switch
    {
        "ok" => KitTone.Success,
        "failed" => KitTone.Danger,
        "awaiting_confirmation" => KitTone.Warning,
        "running" => KitTone.Accent,
        _ => KitTone.Neutral,
    };

    /// <summary>
    /// Differs from Status only in treating "awaiting_clarification", rather than
    /// "awaiting_confirmation", as Warning.
    /// </summary>
    public static KitTone Node(string status) => status switch
    {
        "ok" => KitTone.Success,
        "failed" => KitTone.Danger,
        "awaiting_clarification" => KitTone.Warning,
        "running" => KitTone.Accent,
        _ => KitTone.Neutral,
    };
}
