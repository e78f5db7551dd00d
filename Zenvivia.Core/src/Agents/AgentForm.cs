/*
 * Holds the editable state of an agent form and turns it into request bodies. AgentFormValues is
 * built empty or copied from an Agent and then edited through init. Patch compares it against the
 * current Agent and emits only the changed fields. ValidationIssue runs local checks before a
 * save, and CreateForm and DefaultModel prepare the body for a new agent.
 */
namespace Zenvivia.Core.Agents;

using System.Text.Json.Nodes;
using Zenvivia.Core.Chat;

public sealed record AgentFormValues
{
    /// <summary>
    /// List fields start as Empty, so an instance that never sets them exposes empty lists rather
    /// than null.
    /// </summary>
    private readonly ValueList<string> starters = ValueList<string>.Empty;
    private readonly ValueList<string> toolsets = ValueList<string>.Empty;
    private readonly ValueList<string> skillIds = ValueList<string>.Empty;
    private readonly ValueList<string> pluginIds = ValueList<string>.Empty;
    private readonly ValueList<AgentIntegration> integrations = ValueList<AgentIntegration>.Empty;
    public string Name { get; init; } = "";
    public string Slug { get; init; } = "";
    public string Description { get; init; } = "";
    public string Icon { get; init; } = "";
    public string Brief { get; init; } = "";

    public IReadOnlyList<string> Starters
    {
        get => this.starters;
        init => this.starters = ValueList.From(value);
    }

    public string Notes { get; init; } = "";
    public string ModelId { get; init; } = "";
    public string ProjectId { get; init; } = "";

    public IReadOnlyList<string> Toolsets
    {
        get => this.toolsets;
        init => this.toolsets = ValueList.From(value);
    }

    public IReadOnlyList<string> SkillIds
    {
        get => this.skillIds;
        init => this.skillIds = ValueList.From(value);
    }

    public IReadOnlyList<string> PluginIds
    {
        get => this.pluginIds;
        init => this.pluginIds = ValueList.From(value);
    }

    public IReadOnlyList<AgentIntegration> Integrations
    {
        get => this.integrations;
        init => this.integrations = ValueList.From(value);
    }

    /// <summary>
    /// Defaults for a new form: Auto workflow mode, memory on, masking on, write tools off.
    /// </summary>
    public AgentWorkflowMode WorkflowMode { get; init; } = AgentWorkflowMode.Auto;
    public bool UseMemory { get; init; } = true;
    public bool AllowWriteTools { get; init; }
    public bool MaskingEnabled { get; init; } = true;

    public AgentFormValues()
    {
    }

    /// <summary>
    /// Copies every editable property of the agent, so Patch on an unedited copy compares each
    /// field against its own source.
    /// </summary>
    public AgentFormValues(Agent agent)
    {
        this.Name = agent.Name;
        this.Slug = agent.Slug;
        this.Description = agent.Description;
        this.Icon = agent.Icon;
        this.Brief = agent.Brief;
        this.Starters = agent.Starters;
        this.Notes = agent.Notes;
        this.ModelId = agent.ModelId;
        this.ProjectId = agent.ProjectId;
        this.Toolsets = agent.Toolsets;
        this.SkillIds = agent.SkillIds;
        this.PluginIds = agent.PluginIds;
        this.Integrations = agent.Integrations;
        this.WorkflowMode = agent.WorkflowMode;
        this.UseMemory = agent.UseMemory;
        this.AllowWriteTools = agent.AllowWriteTools;
        this.MaskingEnabled = agent.MaskingEnabled;
    }
}

public static class AgentFormRules
{
    /// <summary>
    /// Only trims and lowercases; the character rules in the agent_slug_invalid text are left to
    /// the server.
    /// </summary>
    public static string NormalizedSlug(string slug)
    {
        return slug.Trim().ToLowerInvariant();
    }

    /// <summary>
    /// Sorts both sides ordinally, so order is ignored but duplicates count: ["a","a"] differs from
    /// ["a"].
    /// </summary>
    private static bool SameSet(IEnumerable<string> left, IEnumerable<string> right)
    {
        return left.Order(StringComparer.Ordinal).SequenceEqual(
            right.Order(StringComparer.Ordinal),
            StringComparer.Ordinal);
    }

    private static JsonArray Strings(IEnumerable<string> items)
    {
        return new JsonArray(items.Select(item => (JsonNode)item).ToArray());
    }

    // MERGE-PATCH: only fields that differ from the current agent.
    public static JsonObject Patch(
        Agent agent,
        AgentFormValues values,
        IReadOnlyList<IntegrationOption>? options = null)
    {
        // A null options list is treated as empty for both migrations below.
        options ??= [];
        var body = new JsonObject();
        // Name and description are trimmed before comparing, so whitespace-only edits produce no
        // key. Icon, brief and notes are compared as typed.
        var name = values.Name.Trim();
        if (name != agent.Name) body["name"] = name;
        var slug = NormalizedSlug(values.Slug);
        if (slug != agent.Slug) body["slug"] = slug;
        var description = values.Description.Trim();
        if (description != agent.Description) body["description"] = description;
        if (values.Icon != agent.Icon) body["icon"] = values.Icon;
        var starters = Starters.Cleaned(values.Starters);
        // Starters are cleaned and then compared in order, so reordering alone counts as a change.
        if (!starters.SequenceEqual(agent.Starters, StringComparer.Ordinal)) body["starters"] = Strings(starters);
        if (values.Brief != agent.Brief) body["brief"] = values.Brief;
        if (values.Notes != agent.Notes) body["notes"] = values.Notes;
        // An empty model id is never sent, so this patch cannot clear the model.
        if (values.ModelId.Length > 0 && values.ModelId != agent.ModelId) body["model_id"] = values.ModelId;
        if (values.ProjectId != agent.ProjectId) body["project_id"] = values.ProjectId;
        if (!SameSet(values.SkillIds, agent.SkillIds)) body["skill_ids"] = Strings(values.SkillIds);
        if (!SameSet(values.PluginIds, agent.PluginIds)) body["plugin_ids"] = Strings(values.PluginIds);
        if (values.WorkflowMode != agent.WorkflowMode) body["workflow_mode"] = AgentsRaw.Raw(values.WorkflowMode);
        if (values.UseMemory != agent.UseMemory) body["use_memory"] = values.UseMemory;
        if (values.AllowWriteTools != agent.AllowWriteTools) body["allow_write_tools"] = values.AllowWriteTools;
        if (values.MaskingEnabled != agent.MaskingEnabled) body["masking_enabled"] = values.MaskingEnabled;
        // Both sides pass through the same migration with the same options, so a difference that
        // migration removes does not count as a change.
        var next = ToolAccessRules.Migrated(values.Toolsets, values.Integrations, values.AllowWriteTools, options);
        var prior = ToolAccessRules.Migrated(
            agent.Toolsets, agent.Integrations, agent.AllowWriteTools, options);
        var toolsChanged = !SameSet(next.Toolsets, prior.Toolsets);
        var integrationsChanged = !ToolAccessRules.Same(next.Integrations, prior.Integrations);
        // When the current agent has an MCP toolset and anything at all is changing, both toolsets
        // and integrations are resent even if unchanged. Body.Count here reflects only the fields
        // added above.
        var projecting = agent.Toolsets.Any(ToolAccessRules.IsMcp)
            && (toolsChanged || integrationsChanged || body.Count > 0);
        if (toolsChanged || projecting)
        {
            body["toolsets"] = Strings(next.Toolsets);
        }

        if (integrationsChanged || projecting)
        {
            body["integrations"] = new JsonArray(
                next.Integrations.Select(item => (JsonNode)item.ToJson()).ToArray());
        }

        // Empty when nothing differs.
        return body;
    }

    /// <summary>
    /// Checks run in a fixed order and only the first failure is returned: name, description,
    /// brief, model, starter count, then starter length. Null means every check passed.
    /// </summary>
    public static AgentIssue? ValidationIssue(AgentFormValues values)
    {
        if (values.Name.Trim().Length == 0)
        {
            return new AgentIssue(AgentField.Name, "Укажите имя агента на вкладке «Основное».", null);
        }

        // Description and brief are measured after trimming, matching what Patch sends for the
        // description.
        if (values.Description.Trim().Length > AgentLimits.Description)
        {
            return new AgentIssue(
                AgentField.Description,
                "Сократите описание до 500 символов.",
                null);
        }

        if (values.Brief.Trim().Length > AgentLimits.Brief)
        {
            return new AgentIssue(
                AgentField.Brief,
                $"Сократите системный промпт до {AgentFormat.Number(AgentLimits.Brief, 0)} символов.",
                null);
        }

        if (values.ModelId.Length == 0)
        {
            return new AgentIssue(AgentField.Model, "Выберите модель на вкладке «Основное».", null);
        }

        // Starters are cleaned first, so entries the cleanup drops do not count toward the limit.
        var starters = Starters.Cleaned(values.Starters);
        if (starters.Count > Starters.Limit)
        {
            return new AgentIssue(
                AgentField.Starters,
                "Оставьте не больше шести примеров запросов.",
                null);
        }

        if (starters.Any(item => item.Length > Starters.MaxLength))
        {
            return new AgentIssue(
                AgentField.Starters,
                "Сократите пример запроса до 200 символов.",
                null);
        }

        return null;
    }

    /// <summary>
    /// Name and description are trimmed but the model id is sent as given.
    /// </summary>
    public static JsonObject CreateForm(string name, string slug, string description, string modelId, bool system)
    {
        var body = new JsonObject
        {
            ["name"] = name.Trim(),
            ["description"] = description.Trim(),
            ["model_id"] = modelId,
        };
        var normalized = NormalizedSlug(slug);
        // A slug that is empty after normalization is omitted rather than sent as "".
        if (normalized.Length > 0) body["slug"] = normalized;
        // A system agent is marked with the platform scope. Otherwise no scope key is sent.
        if (system) body["scope"] = "platform";
        return body;
    }

    /// <summary>
    /// Prefers an option with id "auto", then the first option. An empty list still returns "auto".
    /// </summary>
    public static string DefaultModel(IReadOnlyList<ModelOption> models)
    {
        return models.FirstOrDefault(model => model.Id == "auto")?.Id
               ?? models.FirstOrDefault()?.Id
               ?? "auto";
    }
}
