/*
 * Defines AgentIssue, a message tied to an optional agent field and optional list index, plus
 * extensions that give each settings section its display title and place each agent field in one
 * section.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Zenvivia.Core.Agents;

public sealed record AgentIssue(AgentField? Field, string Message, int? Index = null);

public static class SettingsSections
{
    /// <summary>
    /// Access has no arm of its own: the discard covers it and any other value.
    /// </summary>
    public static string Title(this SettingsSection section) => section switch
    {
        SettingsSection.Main => "Основное",
        SettingsSection.Skills => "Скиллы",
        SettingsSection.Plugins => "Плагины",
        SettingsSection.Integrations => "Интеграции",
        SettingsSection.Tools => "Инструменты",
        SettingsSection.Workflows => "Воркфлоу",
        _ => "Доступ",
    };

    /// <summary>
    /// Both workflow fields share one section, and any field not listed falls to Main.
    /// </summary>
    public static SettingsSection Section(this AgentField field) => field switch
    {
        AgentField.Skills => SettingsSection.Skills,
        AgentField.Plugins => SettingsSection.Plugins,
        AgentField.Integrations => SettingsSection.Integrations,
        AgentField.Toolsets => SettingsSection.Tools,
        AgentField.WorkflowMode or AgentField.Workflows => SettingsSection.Workflows,
        AgentField.Access => SettingsSection.Access,
        _ => SettingsSection.Main,
    };
}
