/*
 * Maps core status tones one to one onto kit tones for Accent, Success, Warning and Danger. Any
 * other value, including undefined ones, becomes Neutral.
 */
using Zenvivia.UI.Kit;
using Zenvivia.Core.Projects;
namespace Zenvivia.UI.Projects;
public static class StatusTones
{
    public static KitTone ToKit(
        this StatusTone tone )
        => tone switch
        {
            StatusTone.Accent => KitTone.Accent,
            StatusTone.Success => KitTone.Success,
            StatusTone.Warning => KitTone.Warning,
            StatusTone.Danger => KitTone.Danger,
            _ => KitTone.Neutral
        };
}
