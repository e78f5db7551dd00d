using Zenvivia.Core.Agents;

namespace Zenvivia.UI.Agents;

/// Which drawer above the trigger list is currently worth rendering.
internal enum TriggerSheetKind
{
    /// <summary>
    /// The enum's default value, so an unset kind shows no drawer.
    /// </summary>
    None,
    Form,
    Key,
    KeyNotice,
    Delete,
    DisconnectBot,
}

/// What the open panel needs. A freshly created secret travels with the sheet that
/// shows it.
internal sealed record TriggerSheet(
    TriggerSheetKind Kind,
    AgentApiKey? Key = null,
    AgentApiKeySecret? Created = null);
