/*
 * Maps server refusals for agents onto form fields and display text. Issue splits a refusal's
 * target into a lowercase field name and an optional numeric index, then resolves the field. The
 * field comes from the refusal code first and from the target name second. The text comes from
 * Texts, falling back to the server's message. The three dictionaries are fixed lookups that the
 * methods only read.
 */
namespace Zenvivia.Core.Agents;

using System.Globalization;

// ServerRefusal codes and their Russian text, plus the form field each code or target maps to.
public static class AgentErrors
{
    /// <summary>
    /// Covers fewer codes than FieldsByCode, so many codes that still map to a field show the
    /// server's own message instead of local text.
    /// </summary>
    public static IReadOnlyDictionary<string, string> Texts { get; } = new Dictionary<string, string>
    {
        ["agent_name_required"] = "Укажите имя агента.",
        ["agent_name_too_long"] = "Имя длиннее 120 символов.",
        ["agent_name_taken"] = "Агент с таким именем у вас уже есть.",
        ["agent_slug_invalid"] = "От 3 до 40 знаков: латинские буквы в нижнем регистре, цифры и дефис; первый знак — буква.",
        ["agent_slug_reserved"] = "Это кодовое имя зарезервировано.",
        ["agent_slug_taken"] = "Это кодовое имя уже занято.",
        ["agent_description_too_long"] = "Описание длиннее 500 символов.",
        ["agent_brief_too_long"] = "Системный промпт длиннее 20 000 символов.",
        ["agent_model_required"] = "Выберите модель агента.",
        ["agent_workflow_hint_too_long"] = "Подсказка «Когда использовать» длиннее 300 символов.",
        ["agent_workflow_not_found"] = "Воркфлоу не найден или больше вам не доступен.",
        ["agent_workflow_version_not_found"] = "Закреплённая версия воркфлоу не найдена.",
    };

    /// <summary>
    /// Looked up before FieldsByTarget in Issue, so a known code decides the field even when the
    /// target names a different one.
    /// </summary>
    public static IReadOnlyDictionary<string, AgentField> FieldsByCode { get; } = new Dictionary<string, AgentField>
    {
        ["agent_name_required"] = AgentField.Name,
        ["agent_name_too_long"] = AgentField.Name,
        ["agent_name_taken"] = AgentField.Name,
        ["agent_slug_invalid"] = AgentField.Slug,
        ["agent_slug_reserved"] = AgentField.Slug,
        ["agent_slug_taken"] = AgentField.Slug,
        ["agent_description_too_long"] = AgentField.Description,
        ["agent_icon_invalid"] = AgentField.Icon,
        ["agent_starters_invalid"] = AgentField.Starters,
        ["agent_brief_too_long"] = AgentField.Brief,
        ["agent_notes_too_long"] = AgentField.Notes,
        ["agent_model_required"] = AgentField.Model,
        ["agent_project_not_found"] = AgentField.Project,
        ["agent_toolsets_invalid"] = AgentField.Toolsets,
        ["agent_toolsets_required"] = AgentField.Toolsets,
        ["agent_skills_invalid"] = AgentField.Skills,
        ["agent_plugins_invalid"] = AgentField.Plugins,
        ["agent_integrations_invalid"] = AgentField.Integrations,
        ["agent_masking_forbidden"] = AgentField.Masking,
        ["agent_workflow_mode_invalid"] = AgentField.WorkflowMode,
        ["agent_workflows_invalid"] = AgentField.Workflows,
        ["agent_workflow_not_found"] = AgentField.Workflows,
        ["agent_workflow_not_published"] = AgentField.Workflows,
        ["agent_workflow_hint_too_long"] = AgentField.Workflows,
        ["agent_workflow_version_not_found"] = AgentField.Workflows,
    };

    /// <summary>
    /// Keys are the bare names that SplitTarget extracts, without any index suffix, so
    /// "toolsets[2]" resolves through the "toolsets" entry.
    /// </summary>
    public static IReadOnlyDictionary<string, AgentField> FieldsByTarget { get; } = new Dictionary<string, AgentField>
    {
        ["name"] = AgentField.Name,
        ["slug"] = AgentField.Slug,
        ["description"] = AgentField.Description,
        ["icon"] = AgentField.Icon,
        ["starters"] = AgentField.Starters,
        ["brief"] = AgentField.Brief,
        ["model_id"] = AgentField.Model,
        ["notes"] = AgentField.Notes,
        ["skill_ids"] = AgentField.Skills,
        ["plugin_ids"] = AgentField.Plugins,
        ["integrations"] = AgentField.Integrations,
        ["toolsets"] = AgentField.Toolsets,
        ["project_id"] = AgentField.Project,
        ["masking_enabled"] = AgentField.Masking,
        ["workflow_mode"] = AgentField.WorkflowMode,
        ["workflows"] = AgentField.Workflows,
    };

    /// <summary>
    /// Returns the local text for a known code, otherwise the server message, otherwise an empty
    /// string. An unknown code with a null message yields "".
    /// </summary>
    public static string Text(string? code, string? message)
    {
        return code is not null && Texts.TryGetValue(code, out var mapped) ? mapped : message ?? "";
    }

    /// <summary>
    /// A null target is treated as empty, which gives an empty name that matches no entry. The
    /// index is kept only when the code-derived and target-derived fields agree. For example, code
    /// agent_workflow_not_found with target "workflows[2]" gives Workflows with index 2. The same
    /// code with target "name.1" gives Workflows with no index. When neither lookup matches, both
    /// fields are null and compare equal, so any index survives with a null field.
    /// </summary>
    public static AgentIssue Issue(ServerRefusal refusal)
    {
        var (targetName, index) = SplitTarget(refusal.Target ?? "");
        var targetField = FieldsByTarget.TryGetValue(targetName, out var mapped) ? mapped : (AgentField?)null;
        var codeField = FieldsByCode.TryGetValue(refusal.Code, out var codeMapped) ? codeMapped : targetField;
        return new AgentIssue(codeField, Text(refusal.Code, refusal.Message), targetField == codeField ? index : null);
    }

    /// <summary>
    /// Reads the leading run of lowercase letters and underscores as the name. A '.' or '['
    /// directly after it introduces an index. "toolsets[3]" gives ("toolsets", 3), "model_id" gives
    /// ("model_id", null), and "workflows.x" gives ("workflows", null).
    /// </summary>
    public static (string Name, int? Index) SplitTarget(string target)
    {
        var end = 0;
        while (end < target.Length && (char.IsLower(target[end]) || target[end] == '_')) end++;
        var name = target[..end];
        // Any other character after the name, or the end of the string, means there is no index.
        // Trailing text is ignored.
        if (end >= target.Length || (target[end] != '.' && target[end] != '[')) return (name, null);
        var digitsEnd = end + 1;
        while (digitsEnd < target.Length && char.IsDigit(target[digitsEnd])) digitsEnd++;
        var digits = target[(end + 1)..digitsEnd];
        // NumberStyles.None rejects signs and whitespace. No digits at all, such as "[]", or a
        // value too large for int makes TryParse fail, and the index becomes null.
        return (name, int.TryParse(digits, NumberStyles.None, CultureInfo.InvariantCulture, out var index) ? (int?)index : null);
    }
}
