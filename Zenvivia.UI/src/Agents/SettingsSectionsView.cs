/*
 * Builds the Avalonia controls for the sections of the agent settings sheet from one
 * AgentSettingsModel: skills, plugins, integrations, built-in tools, workflows, and access with
 * publication, versions and archive. Each section passes callbacks rather than fixed values into
 * the Ui helpers together with a Live scope, so text, visibility, enabled state and row lists are
 * computed from the model instead of being fixed at build time. Lists loaded from the account map
 * their request state onto ListBody (or AccessBody), choosing a loading hint, an inline error with
 * a retry that starts a load through Ui.Fire, an empty message, or rows. Rows are keyed by ids.
 * Toggles write back through model setters, and the model's Can… checks decide when a row cannot
 * be switched off.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Zenvivia.Core.Agents;
using Zenvivia.UI.Kit;

namespace Zenvivia.UI.Agents;

/// <summary>
/// The sections of the agent settings sheet.
/// </summary>
internal static class SettingsSectionsView
{
    /// <summary>
    /// Picks one of two hints from model.ExactLists. With exact lists, the agent uses only what is
    /// checked and an empty list means nothing. With a personal agent, an empty list grants
    /// everything available, including resources added later. Skills, Plugins, Integrations and
    /// Tools each put this hint at the top.
    /// </summary>
    private static Control ListsHint(AgentSettingsModel model, Live live) => Ui.Hint(
        live,
        () => model.ExactLists
            ? "У опубликованного агента списки точные: он пользуется только отмеченным, а пустой список значит «ничего». Системные агенты работают так же."
            : "У личного агента пустой список значит «все доступные»: пока вы ничего не исключили, агент пользуется всеми вашими скиллами, плагинами, интеграциями и инструментами, включая добавленные позже.");

    /// <summary>
    /// Stacks a group label over a hint with spacing 4. The hint is a callback so its text can
    /// follow model state such as ExactLists.
    /// </summary>
    private static Control GroupHeader(Live live, string title, Func<string> hint) =>
        Ui.V(4,
            Ui.GroupLabel(title),
            Ui.Hint(live, hint));

    /// <summary>Loading, load failed, empty and ready states of a list loaded from the account.</summary>
    private static Control ResourceList(Live live, Func<bool> isLoading, Func<string?> error, Func<bool> isEmpty, Func<string> emptyMessage, Action retry, Func<Live, Control> rows) =>
        Ui.Switch(live,
            () => isLoading() ? ListBody.Loading : error() is not null ? ListBody.Failed : isEmpty() ? ListBody.Empty : ListBody.Rows,
            (state, scope) => state switch
            {
                ListBody.Loading => Ui.Hint("Загружаем ресурсы аккаунта…"),
                ListBody.Failed => Ui.InlineError(error() ?? "", retry),
                ListBody.Empty => Ui.Hint(scope, emptyMessage),
                _ => rows(scope)
            });

    /// <summary>
    /// Skills section. Loading and error come from model.Skills, but rows and the empty check use
    /// model.OwnSkills. Skills that belong to plugins are chosen on the Plugins section instead.
    /// </summary>
    public static Control Skills(AgentSettingsModel model, Live live)
    {
        // The retry reloads the skills request without a force flag, unlike the integration and
        // workflow retries below.
        Control list = ResourceList(live,
            () => model.Skills.IsPending,
            () => model.Skills.Error,
            () => model.OwnSkills.Count == 0,
            () => "Нет доступных скиллов.",
            () => Ui.Fire(model.LoadSkillsAsync()),
            scope => Ui.Rows(new RowGroup(), scope,
                () => model.OwnSkills,
                skill => skill.Id,
                (row, skill) =>
                {
                    // The id is read once when the row is built and reused by every callback. Rows
                    // are keyed by Id, so a row keeps the same skill across refreshes. Name and
                    // description are plain strings taken at build time.
                    var id = skill().Id;
                    // The switch is disabled only while the skill is enabled and the model refuses
                    // the change, so enabling is never blocked here. For a personal agent the
                    // header explains the reason: an empty list means full access, so the last
                    // resource cannot be switched off.
                    return Ui.SwitchRow(row, skill().Name,
                        () => model.IsSkillEnabled(id),
                        value => model.SetSkill(id, value),
                        skill().Description,
                        disabled: () => model.IsSkillEnabled(id) && !model.CanToggleSkill(id));
                }));
        // Layout: the list-semantics hint, then the form group with header, list and the model's
        // error for AgentField.Skills in the danger tone.
        return Ui.V(24,
            ListsHint(model, live),
            Ui.FormGroup(
                GroupHeader(live, "Скиллы",
                    () => "Скиллы, доступные агенту. Скиллы плагинов выбираются списком «Плагины». " +
                          (model.ExactLists
                              ? "Список точный: агент пользуется только отмеченным."
                              : "Пустой список означает полный доступ, поэтому последний ресурс отключить нельзя.")),
                list,
                Ui.Hint(live, () => model.Error(AgentField.Skills),
                    tone: AgentTone.Danger)));
    }

    /// <summary>
    /// Plugins section. A row shows as off for an unavailable plugin even if the model has it
    /// enabled. The row is disabled when the plugin is unavailable, or when it is enabled and the
    /// model refuses the toggle. The &amp;&amp; binds tighter than ||.
    /// </summary>
    public static Control Plugins(AgentSettingsModel model, Live live)
    {
        // Loading and error count only while plugins are allowed, and either request can hold the
        // section. The plugin error wins over the skill error. When plugins are not allowed,
        // loading is false and the error is null, so the body is Empty or Rows. For example, with
        // ArePluginsAllowed false and no PluginChoices, the user sees the message that plugin
        // access is off for the account.
        Control list = ResourceList(live,
            () => model.ArePluginsAllowed && (model.Plugins.IsPending || model.Skills.IsPending),
            () => model.ArePluginsAllowed ? model.Plugins.Error ?? model.Skills.Error : null,
            () => model.PluginChoices.Count == 0,
            () => model.ArePluginsAllowed
                ? "В «Кастомизации» пока нет включённых плагинов со скиллами."
                : "Доступ к плагинам отключён для вашего аккаунта.",
            () =>
            {
                // Retry starts both loads together, because the loading and error checks above
                // depend on both requests.
                Ui.Fire(Task.WhenAll(model.LoadSkillsAsync(), model.LoadPluginsAsync()));
            },
            scope => Ui.Rows(new RowGroup(), scope,
                () => model.PluginChoices,
                plugin => plugin.Id,
                (row, plugin) => Ui.SwitchRow(row, plugin().Name,
                    () => plugin().Available && model.IsPluginEnabled(plugin()),
                    value => model.SetPlugin(plugin(), value),
                    plugin().Description,
                    () => plugin().UnavailableReason,
                    disabled: () => !plugin().Available || model.IsPluginEnabled(plugin()) && !model.CanTogglePlugin(plugin()))));
        // Same layout as Skills, with the plugins header and the AgentField.Plugins error.
        return Ui.V(24,
            ListsHint(model, live),
            Ui.FormGroup(
                GroupHeader(live, "Плагины",
                    () => "Плагины, скиллы которых сможет использовать агент. " +
                          (model.ExactLists
                              ? "Список точный: агент пользуется только отмеченным."
                              : "Пустой список означает полный доступ, поэтому последний ресурс отключить нельзя.")),
                list,
                Ui.Hint(live, () => model.Error(AgentField.Plugins),
                    tone: AgentTone.Danger)));
    }

    /// <summary>
    /// Integrations section. It has an optional add button, a global write switch, and a list of
    /// selectable integration rows followed by blocked account integrations.
    /// </summary>
    public static Control Integrations(AgentSettingsModel model, Live live)
    {
        // Both visibility and click go through Root.OnAddIntegration, so the button appears only
        // while a handler is set. The null-conditional invoke covers a handler removed after the
        // button was shown.
        Button addButton = Ui.Visible(Ui.Press("Добавить интеграцию", () => model.Root.OnAddIntegration?.Invoke(), "secondary"), live, () => model.Root.OnAddIntegration is not null);

        // The write switch replaces the whole Values record via with. While it is off, each row's
        // access tabs show Read and their Write tab is disabled.
        RowGroup rows = new RowGroup
        {
            Items =
            {
                Ui.SwitchRow(live, "Разрешить изменения во внешних сервисах",
                    () => model.Values.AllowWriteTools,
                    value => model.Values = model.Values with { AllowWriteTools = value },
                    "Общий выключатель записи. Пока он выключен, все интеграции работают только на чтение.")
            }
        };

        // Empty only when both IntegrationRows and BlockedIntegrations are empty. Rows merge both
        // into tuples where just one side is set. Keys are prefixed "row:" or "blocked:" so ids
        // from the two sources cannot clash. A blocked item becomes a switch that reads false,
        // ignores writes and is always disabled, with IntegrationStatus as its note. Retry forces
        // a reload.
        Border list = Ui.Switch(live,
            () => model.IntegrationOptions.IsPending
                ? ListBody.Loading
                : model.IntegrationOptions.Error is not null
                    ? ListBody.Failed
                    : model.IntegrationRows.Count == 0 && model.BlockedIntegrations.Count == 0
                        ? ListBody.Empty
                        : ListBody.Rows,
            (state, scope) => state switch
            {
                ListBody.Loading => Ui.Hint("Загружаем подключения…"),
                ListBody.Failed => Ui.InlineError(model.IntegrationOptions.Error ?? "",
                    () => Ui.Fire(model.LoadIntegrationsAsync(force: true))),
                ListBody.Empty => Ui.Hint("Пока нет подключений. Добавьте сервис, с которым будет работать агент."),
                _ => Ui.Rows(new RowGroup(), scope,
                    () => model.IntegrationRows
                        .Select(row => (Row: (IntegrationRow?)row, Blocked: (AccountIntegration?)null))
                        .Concat(model.BlockedIntegrations.Select(item => (Row: (IntegrationRow?)null, Blocked: (AccountIntegration?)item))),
                    item => item.Row is { } row ? "row:" + row.Id : "blocked:" + item.Blocked!.Id,
                    (row, item) => item().Row is null
                        ? Ui.SwitchRow(row, item().Blocked!.DisplayName, () => false, _ => { }, null, () => IntegrationStatus(item().Blocked!), disabled: () => true)
                        : IntegrationRowView(model, row, () => item().Row!))
            });

        // Layout: hint, then the integrations group holding the add button, the write switch, the
        // list and the AgentField.Integrations error.
        return Ui.V(24,
            ListsHint(model, live),
            Ui.FormGroup("Интеграции",
                "Отметка даёт подключение этому агенту. Добавление интеграции подключает сервис для всего аккаунта.",
                addButton,
                rows,
                list,
                Ui.Hint(live, () => model.Error(AgentField.Integrations),
                    tone: AgentTone.Danger)));
    }

    /// <summary>
    /// Checks run in a fixed order and the first match wins: disabled in the account, then Usable
    /// equal to false, then any non-empty StatusDetail, then a label for a known Status code, with
    /// unknown codes shown as they are. Example: Enabled true, StatusDetail empty and Status
    /// "needs_auth" (with Usable not false) gives the authorization-required text.
    /// </summary>
    internal static string IntegrationStatus(AccountIntegration connection)
    {
        if (!connection.Enabled) return "Отключена в аккаунте";
        if (connection.Usable == false) return "Недоступна для аккаунта";
        if (connection.StatusDetail.Length > 0) return connection.StatusDetail;
        return connection.Status switch
        {
            "configured" => "Настроена",
            "connected" => "Подключена",
            "error" => "Ошибка подключения",
            "needs_auth" => "Требуется авторизация",
            _ => connection.Status
        };
    }

    /// <summary>
    /// An integration counts as selected when model.Integration(row()) returns a value. The row is
    /// the switch plus an access line that appears only for selected rows.
    /// </summary>
    private static Control IntegrationRowView(AgentSettingsModel model, Live live, Func<IntegrationRow> row)
    {
        // Locked means selected but the model will not let it be removed, because it is the
        // agent's last remaining means.
        bool IsLocked() => model.Integration(row()) is not null && !model.CanDisableIntegration(row());

        // The note is chosen in priority order: unavailable, then locked, then company versus
        // personal connection. The switch is disabled while tool access is not ready, when locked,
        // or when the integration is unavailable and not selected. An unavailable row that is
        // still selected stays enabled so it can be unchecked.
        Control toggle = Ui.SwitchRow(live, row().Title,
            () => model.Integration(row()) is not null,
            value => model.SetIntegration(row(), value),
            row().Description,
            note: () => !row().Available
                ? "Подключение сейчас недоступно: агент работает без него."
                : IsLocked()
                    ? "Чтобы снять отметку, оставьте агенту другое средство."
                    : row().Connection == IntegrationConnection.Corporate
                        ? "Подключение компании"
                        : "Личное подключение",
            disabled: () => !model.IsToolAccessReady || IsLocked() || !row().Available && model.Integration(row()) is null);

        // The Write tab is disabled while global write is off or tool access is not ready. The
        // shown level is forced to Read while AllowWriteTools is off, whatever access the
        // integration stores. An unselected integration also shows Read.
        Control level = Ui.Named(
            Ui.Tabs<IntegrationAccess>(live,
                () => new[]
                {
                    new SegmentedTabs.Tab(IntegrationAccess.Read, "Чтение"),
                    new SegmentedTabs.Tab(IntegrationAccess.Write, "Запись", IsDisabled: !model.Values.AllowWriteTools || !model.IsToolAccessReady)
                },
                () => model.Values.AllowWriteTools ? model.Integration(row())?.Access ?? IntegrationAccess.Read : IntegrationAccess.Read,
                level => model.SetIntegrationAccess(row(), level)),
            "Доступ: " + row().Title);

        // The access line with caption and tabs is visible only for a selected integration, with a
        // 16,0,16,12 margin.
        Control access = Ui.Visible(Ui.Margin(Ui.H(12,
            Ui.Text("caption", "Доступ", "Nk.TextSecondary"),
            level), 16, 0, 16, 12), live, () => model.Integration(row()) is not null);

        return Ui.V(0, toggle, access);
    }

    /// <summary>
    /// Tools section. All web toolsets collapse into one synthetic "internet search" row that
    /// toggles them together. Every other built-in toolset gets its own row.
    /// </summary>
    public static Control Tools(AgentSettingsModel model, Live live)
    {
        // Recomputed on each call from BuiltinToolsets, keeping names listed in
        // ToolAccessRules.WebToolsets. The list can be empty before toolsets load or when none are
        // offered.
        IReadOnlyList<string> WebToolsets() => model.BuiltinToolsets
            .Where(toolset => ToolAccessRules.WebToolsets.Contains(toolset.Name))
            .Select(toolset => toolset.Name)
            .ToList();
        // Locked when the web group is enabled and the model will not let the whole group be
        // switched off.
        bool IsWebLocked() => model.IsToolsetEnabled(WebToolsets()) && !model.CanDisableToolsets(WebToolsets());

        // A null is prepended to stand for the web row and gets the key "". Real toolsets are
        // keyed by name, with web ones filtered out here because the null row covers them.
        Control toolList = Ui.Rows(new RowGroup(), live,
            () => model.BuiltinToolsets
                .Where(toolset => !ToolAccessRules.WebToolsets.Contains(toolset.Name))
                .Select(toolset => (Toolset?)toolset)
                .Prepend(null),
            toolset => toolset?.Name ?? "",
            (row, toolset) =>
            {
                Toolset? current = toolset();
                // The null marker builds the combined web row instead of a per-toolset row.
                if (current is null)
                {
                    // Note priority: toolsets still loading, then no web toolsets available, then
                    // locked, else no note. The switch is disabled when tool access is not ready,
                    // when no web toolsets exist, or when locked.
                    return Ui.SwitchRow(row, "Поиск в интернете",
                        () => model.IsToolsetEnabled(WebToolsets()),
                        value => model.SetToolsets(WebToolsets(), value),
                        note: () => model.Toolsets.IsPending
                            ? "Загружаем возможности…"
                            : WebToolsets().Count == 0
                                ? "Поиск в интернете сейчас недоступен."
                                : IsWebLocked()
                                    ? "Чтобы выключить эту возможность, оставьте включённой другую."
                                    : null,
                        disabled: () => !model.IsToolAccessReady || WebToolsets().Count == 0 || IsWebLocked());
                }

                // A one-element array lets a single toolset use the same group-based
                // IsToolsetEnabled, SetToolsets and CanDisableToolsets calls as the web group.
                string[] names = [current.Name];
                return Ui.SwitchRow(row, ToolAccessRules.Label(current),
                    () => model.IsToolsetEnabled(names),
                    value => model.SetToolsets(names, value),
                    current.Description,
                    note: () => model.IsToolsetEnabled(names) && !model.CanDisableToolsets(names)
                        ? "Чтобы выключить эту возможность, оставьте включённой другую."
                        : null,
                    disabled: () => !model.IsToolAccessReady || model.IsToolsetEnabled(names) && !model.CanDisableToolsets(names));
            });

        // The toolset load error is shown above the rows with a retry. The list is built
        // regardless, so rows still show whatever BuiltinToolsets holds.
        Control toolSource = Ui.When(live,
            () => model.Toolsets.Error is not null,
            scope => Ui.InlineError(model.Toolsets.Error ?? "", () => Ui.Fire(model.LoadToolsetsAsync())));

        // Layout: the list-semantics hint, then the built-in tools group with the error line, the
        // rows and the AgentField.Toolsets error.
        return Ui.V(24,
            ListsHint(model, live),
            Ui.FormGroup("Встроенные инструменты",
                "Веб-поиск, базы знаний, документы и другие инструменты Альтаира, которыми агент может пользоваться.",
                toolSource,
                toolList,
                Ui.Hint(live, () => model.Error(AgentField.Toolsets),
                    tone: AgentTone.Danger)));
    }

    /// <summary>
    /// Workflows section. It holds a launch-mode switch and the list of bound workflows managed by
    /// model.Workflows.
    /// </summary>
    public static Control Workflows(AgentSettingsModel model, Live live)
    {
        WorkflowsEditor editor = model.Workflows;
        // One tab per AgentWorkflowMode value in declaration order. Picking one replaces Values
        // with the new WorkflowMode.
        Control modeTabs = Ui.Named(Ui.Tabs(live,
            () => Enum.GetValues<AgentWorkflowMode>().Select(item => new SegmentedTabs.Tab(item, WorkflowCopy.ModeTitle(item))).ToList(),
            () => model.Values.WorkflowMode,
            value => model.Values = model.Values with { WorkflowMode = value }), "Режим запуска воркфлоу");

        // The mode group shows a hint for the current mode and the AgentField.WorkflowMode error.
        Control section = Ui.FormGroup("Запуск воркфлоу", null,
            modeTabs,
            Ui.Hint(live, () => WorkflowCopy.ModeHint(model.Values.WorkflowMode)),
            Ui.Hint(live, () => model.Error(AgentField.WorkflowMode), tone: AgentTone.Danger));

        // There is no Empty state here: an empty binding list is handled inside Rows by its own
        // hint. The add picker is disabled while saving, when full, or with nothing unbound. Its
        // field hint follows this order: the limit text when full; nothing while options are
        // unloaded or unbound ones remain; "no workflows yet" when the loaded options are empty;
        // otherwise "all already bound". Issues without a ScenarioId show here, and card issues
        // show on their cards.
        Border state = Ui.Switch(live,
            () => editor.State.IsPending
                ? ListBody.Loading
                : editor.State.Error is not null ? ListBody.Failed : ListBody.Rows,
            (value, scope) => value switch
            {
                ListBody.Loading => Ui.Hint("Загружаем воркфлоу агента…"),
                ListBody.Failed => Ui.InlineError(editor.State.Error ?? "", () => Ui.Fire(editor.LoadAsync(force: true))),
                _ => Ui.V(16,
                    Ui.Field(scope, "Добавить воркфлоу",
                        SelectFields.Select(scope,
                            () => editor.Unbound.Select(option => new SelectOption(option.Id, WorkflowDraftRules.OptionLabel(option), option.Description)).ToList(),
                            () => null,
                            id =>
                            {
                                // The picker reports an id. It is looked up among unbound options,
                                // and an id no longer there is ignored.
                                var option = editor.Unbound.FirstOrDefault(option => option.Id == id);
                                if (option is not null) editor.Add(option);
                            },
                            "Добавить воркфлоу", "Выберите воркфлоу",
                            null, true,
                            () => editor.IsSaving || editor.IsFull || editor.Unbound.Count == 0,
                            null,
                            () => false),
                        () => editor.IsFull
                            ? WorkflowCopy.Limit
                            : editor.Options.Value is not { } options || editor.Unbound.Count > 0
                                ? null
                                : options.Count == 0
                                    ? "У вас пока нет воркфлоу. Создайте его в «Кастомизации»."
                                    : "Все доступные вам воркфлоу уже привязаны."),
                    Ui.When(scope, () => editor.Options.Error is not null,
                        _ => Ui.InlineError(editor.Options.Error ?? "", () => Ui.Fire(editor.LoadOptionsAsync(force: true)))),
                    Ui.Hint(scope, () => editor.Issue?.ScenarioId is null ? editor.Issue?.Message : null, tone: AgentTone.Danger),
                    Ui.Visible(Ui.Hint("Воркфлоу пока не привязаны. Без них агент отвечает в свободном режиме."),
                        scope, () => editor.Items.Count == 0),
                    Ui.Visible(Ui.Each(Ui.V(16), scope,
                        () => editor.Items, item => item.ScenarioId,
                        (card, item) => WorkflowCard(model, card, item)),
                        scope, () => editor.Items.Count > 0))
            });

        // The off-mode warning appears only when the mode is Off and at least one workflow is
        // bound, because the bindings are kept but not run.
        Control list = Ui.FormGroup("Привязанные воркфлоу",
            "Агент выбирает воркфлоу по имени, подсказке «Когда использовать» и полям запуска. " +
            "Порядок списка — порядок, в котором агент их видит.",
            Ui.Visible(Ui.Hint("Режим «Выключено»: привязки сохраняются, но воркфлоу агент не запускает."),
                live, () => model.Values.WorkflowMode == AgentWorkflowMode.Off && editor.Items.Count > 0),
            state);

        // The mode group sits above the bound-workflow group, spaced by 24.
        return Ui.V(24, section, list);
    }

    /// <summary>
    /// One card per bound workflow draft. The card supports enable/disable, a when-to-use hint, a
    /// pinned version, opening the workflow, reordering, unbinding, and showing an issue for this
    /// scenario.
    /// </summary>
    private static Control WorkflowCard(AgentSettingsModel model, Live live, Func<WorkflowDraft> item)
    {
        WorkflowsEditor editor = model.Workflows;
        // The id and name are fixed at build. The callbacks use id to address the draft through
        // editor methods, since cards are keyed by ScenarioId.
        string id = item().ScenarioId;
        string name = item().Name;
        // The reason "not_found" marks a workflow that no longer exists. It disables the version
        // picker and hides the open button.
        bool Removed() => item().Reason == "not_found";
        // Position is looked up fresh on every call, so the move buttons follow reordering. It is
        // -1 if the id has left the list.
        int Position() => editor.Items.ToList().FindIndex(draft => draft.ScenarioId == id);

        TextBlock title = Ui.Text("labelStrong", name, "Nk.TextStrong");
        // Long names are cut with an ellipsis so the header row keeps its width.
        title.TextTrimming = TextTrimming.CharacterEllipsis;
        // The header puts the title with a state mark on the left and an enable toggle on the
        // right. The toggle writes a copy of the draft with Enabled changed through editor.Change.
        Control header = Ui.Split(
            Ui.H(8, title, Ui.Mark(live, () => WorkflowCopy.State(item().Reason).Mark)),
            Ui.Toggle(live, "Включить: " + name, () => item().Enabled,
                value => editor.Change(id, draft => draft with { Enabled = value }), () => editor.IsSaving),
            8);
        // A note from the reason's state takes precedence. Only without one does a disabled
        // binding get the "not used" message.
        Control note = Ui.Hint(live, () =>
        {
            string? note = WorkflowCopy.State(item().Reason).Note;
            return note ?? (item().Enabled ? null : "Привязка выключена: агент этот воркфлоу не использует.");
        });

        // Typed text is cut to AgentLimits.WorkflowHint by AgentText.Prefix before it is stored.
        // The placeholder is the workflow's own description, or an example when that is empty.
        Control hint = Ui.Field("Когда использовать",
            Ui.Area(live,
                () => item().WhenToUse,
                text => editor.Change(id, draft => draft with { WhenToUse = AgentText.Prefix(text, AgentLimits.WorkflowHint) }),
                item().Description.Length == 0
                    ? "Например: при проверке договора поставки на риски"
                    : item().Description,
                56),
            "Подсказка агенту, когда запускать воркфлоу. Пусто — берётся описание воркфлоу.");

        // Options come from WorkflowDraftRules.VersionOptions with the loaded versions, or an
        // empty array until they load. A null option id maps to "" and an empty choice maps back
        // to null, which clears the pin. LoadVersionsAsync is passed as the picker's load
        // callback.
        Control version = Ui.Field("Закреплённая версия",
            SelectFields.Select(live,
                () => WorkflowDraftRules.VersionOptions(item(), editor.Versions(id).Value ?? Array.Empty<WorkflowVersion>())
                    .Select(option => new SelectOption(option.Id ?? "", option.Label)).ToList(),
                () => item().PinnedVersionId ?? "",
                chosen => editor.Pin(id, string.IsNullOrEmpty(chosen) ? null : chosen),
                "Закреплённая версия: " + name, "Выберите",
                null, false,
                () => editor.IsSaving || Removed(),
                () => Ui.Fire(editor.LoadVersionsAsync(id)),
                null),
            "Без закрепления агент запускает последнюю опубликованную версию.");

        // The open button needs both a live workflow and a handler. Up is disabled at index 0 and
        // down at the last index; for example, with three items the card at index 2 cannot move
        // down. All three actions are disabled while saving.
        Control actions = Ui.Split(
            Ui.Visible(Ui.Press("Открыть в редакторе", () => model.Root.OnOpenWorkflow?.Invoke(id), "secondary"),
                live, () => !Removed() && model.Root.OnOpenWorkflow is not null),
            Ui.H(4,
                Ui.Enabled(Ui.IconPress("arrow.up", "Поднять: " + name, () => editor.Move(id, -1)), live,
                    () => !editor.IsSaving && Position() > 0),
                Ui.Enabled(Ui.IconPress("arrow.down", "Опустить: " + name, () => editor.Move(id, 1)), live,
                    () => !editor.IsSaving && Position() < editor.Items.Count - 1),
                Ui.Enabled(Ui.IconPress("trash", "Отвязать: " + name, () => editor.Remove(id)), live,
                    () => !editor.IsSaving)),
            8);

        // An issue appears on this card only when its ScenarioId equals this card's id.
        return Ui.Card(Ui.V(12, header, note, hint, version,
            Ui.Hint(live, () => editor.Issue is { } issue && issue.ScenarioId == id ? issue.Message : null, tone: AgentTone.Danger),
            actions));
    }

    /// <summary>
    /// Access section. The body fails also when the request succeeded but View is null. Agents that
    /// are not manageable get the platform notice instead of grants. Publication, versions and
    /// archive are shown only once model.Agent exists.
    /// </summary>
    public static Control Access(AgentSettingsModel model, Live live)
    {
        AccessEditor editor = model.Access;

        Control body = Ui.Switch(live,
            () => editor.State.IsPending ? AccessBody.Loading
                : editor.State.Error is not null || editor.View is null ? AccessBody.Failed
                : editor.IsManageable ? AccessBody.Grants : AccessBody.Platform,
            (state, scope) => state switch
            {
                AccessBody.Loading => Ui.Hint("Загружаем доступ…"),
                AccessBody.Failed => Ui.InlineError("Не удалось загрузить доступ к агенту", () => Ui.Fire(editor.LoadAsync(force: true))),
                AccessBody.Platform => Ui.Hint("Системный агент открыт пользователям всех организаций: доступ к нему не выдают."),
                _ => Grants(model, scope)
            });

        Control details = Ui.Visible(Ui.V(24,
                Publication(model, live),
                Versions(model, live),
                Archive(model, live)),
            live, () => model.Agent is not null);
        return Ui.V(24,
            Ui.FormGroup("Кому выдан агент",
                "«Пользоваться» — чаты с агентом без промпта и настроек. " +
                "«Редактировать» — настройки, публикация версий и управление доступом наравне с владельцем.",
                body),
            details);
    }

    private static Control Grants(AgentSettingsModel model, Live live)
    {
        AccessEditor editor = model.Access;
        // Hint priority: scope locked by missing publishing rights, then not organization-wide,
        // then organization-wide but the agent is not yet published, else the plain
        // organization-wide text. Issues flagged Scope show under it.
        Control scopeLabel = Ui.V(2,
            Ui.Text("labelStrong", "Открыт всей организации", "Nk.Text"),
            Ui.Hint(live, () => editor.IsScopeLocked
                ? "Открыть агента всей организации может тот, у кого есть право «Публикация агентов»."
                : !editor.OrganizationWide
                    ? "Агентом пользуются только те, кому он выдан."
                    : model.Agent?.PublicationStatus != AgentStatus.Published
                        ? "Каждый сотрудник организации может пользоваться агентом. Сотрудники увидят агента после публикации версии."
                        : "Каждый сотрудник организации может пользоваться агентом."),
            Ui.Hint(live, () => editor.Issue is { Scope: true } issue ? issue.Message : null, tone: AgentTone.Danger));
        scopeLabel.VerticalAlignment = VerticalAlignment.Center;
        // The organization toggle is disabled while saving, while archived, or when scope is
        // locked. Changes go straight to editor.SetOrganizationWide.
        Control scopeRow = Ui.Split(scopeLabel,
            Ui.Toggle(live, "Открыт всей организации",
                () => editor.OrganizationWide,
                editor.SetOrganizationWide,
                () => editor.IsSaving || editor.IsArchived || editor.IsScopeLocked),
            16);
        // This margin keeps the custom row aligned with the other rows.
        scopeRow.Margin = new Thickness(16, 12);

        // Granting is hidden for archived agents. Candidates come from editor.Options and an
        // unknown id is ignored. The field hint appears only after candidates load with no options
        // left: either the organization has none, or all are already listed. A candidate load
        // error shows with its own retry.
        Control add = Ui.Visible(Ui.V(16,
            Ui.Field(live, "Выдать доступ",
                SelectFields.Select(live,
                    () => editor.Options.Select(option => new SelectOption(option.Id, option.Label, option.Caption)).ToList(),
                    () => null,
                    id =>
                    {
                        AccessCandidate? option = editor.Options.FirstOrDefault(option => option.Id == id);
                        if (option is not null) editor.Add(option);
                    },
                    "Выдать доступ", "Сотрудник или команда",
                    null, true,
                    () => editor.IsSaving || editor.Options.Count == 0,
                    null,
                    () => false),
                () => editor.Candidates.Value is { } all && editor.Options.Count == 0
                    ? (all.Count == 0
                        ? "В организации нет сотрудников и команд, которым можно выдать агента."
                        : "Все сотрудники и команды организации уже в списке.")
                    : null),
            Ui.When(live, () => editor.Candidates.Error is not null,
                scope => Ui.InlineError(editor.Candidates.Error ?? "", () => Ui.Fire(editor.LoadCandidatesAsync())))),
            live, () => !editor.IsArchived);

        // A null head stands for the owner row and is dropped when View has no OwnerName. The
        // owner is keyed "owner" and grants by their Id. The owner row shows an avatar, the name
        // and an owner mark, all bound to View.OwnerName.
        RowGroup grants = Ui.Rows(new RowGroup(), live,
            () => editor.Grants.Select(grant => (GrantDraft?)grant).Prepend(null).Where(grant => grant is not null || editor.View?.OwnerName is not null),
            grant => grant?.Id ?? "owner",
            (row, grant) => grant() is not null
                ? GrantRow(model, row, () => grant()!)
                : Ui.Bind(new ListRow
                {
                    Leading = { Ui.Bind(new LetterAvatar { Size = 28 }, row, avatar => avatar.Text = editor.View?.OwnerName) },
                    Trailing = { Ui.Mark("Владелец", AgentTone.Neutral) }
                }, row, line => line.Title = editor.View?.OwnerName));

        // Issues with neither Key nor Scope show above the list. "Not granted to anyone" depends
        // only on Grants being empty, so it can appear beside the owner row.
        return Ui.V(16,
            Ui.Visible(Ui.Hint("Агент в архиве: чтобы менять доступ, верните его из архива."),
                live, () => editor.IsArchived),
            new RowGroup { Items = { scopeRow } },
            add,
            Ui.Hint(live, () => editor.Issue is { Key: null, Scope: false } issue ? issue.Message : null, tone: AgentTone.Danger),
            Ui.Visible(grants, live, () => editor.Grants.Count > 0 || editor.View?.OwnerName is not null),
            Ui.Visible(Ui.Hint("Агент никому не выдан."), live, () => editor.Grants.Count == 0));
    }

    /// <summary>
    /// One editable grant. The id and label are fixed at build, and the callbacks address the grant
    /// by id through the editor.
    /// </summary>
    private static Control GrantRow(AgentSettingsModel model, Live live, Func<GrantDraft> grant)
    {
        AccessEditor editor = model.Access;
        string id = grant().Id;
        string name = grant().Label;
        // The level picker lists View.Levels, or none while View is null. A null choice is
        // ignored. The picker is 170 wide and hidden when archived.
        Control level = Ui.Visible(Ui.Sized(SelectFields.Select(live,
            () => (editor.View?.Levels ?? Array.Empty<string>()).Select(item => new SelectOption(item, AccessCopy.LevelTitle(item))).ToList(),
            () => grant().Level,
            chosen =>
            {
                if (chosen is not null) editor.SetLevel(id, chosen);
            },
            "Уровень: " + name, "Выберите",
            null, false,
            () => editor.IsSaving,
            null,
            null), 170), live, () => !editor.IsArchived);
        // Revoking is hidden for archived agents and disabled while saving.
        Control remove = Ui.Bind(Ui.IconPress("trash", "Отозвать доступ: " + name,
                () => editor.Remove(id)),
            live, button =>
            {
                button.IsVisible = !editor.IsArchived;
                button.IsEnabled = !editor.IsSaving;
            });
        // When archived, the picker hides and a read-only badge shows the level title instead. An
        // unsaved mark shows for grants the editor reports as added. The subtitle shows this
        // grant's issue message in place of its caption.
        return Ui.Bind(new ListRow
        {
            Title = name,
            Leading = { new LetterAvatar { Text = name, Size = 28 } },
            Trailing =
            {
                Ui.Visible(Ui.Mark("Не сохранено", AgentTone.Neutral), live, () => editor.IsAdded(grant())),
                Ui.Bind(new Badge(), live, badge =>
                {
                    badge.Text = AccessCopy.LevelTitle(grant().Level);
                    badge.IsVisible = editor.IsArchived;
                }),
                level,
                remove
            }
        }, live, row => row.Subtitle = editor.Issue is { Key: var issueId } issue && issueId == id ? issue.Message : grant().Caption);
    }

    /// <summary>
    /// Publication group: a status line with a mark, a tools refusal warning with a jump to the
    /// Tools section, and a publish button.
    /// </summary>
    private static Control Publication(AgentSettingsModel model, Live live)
    {
        AccessEditor editor = model.Access;
        // The status text is empty until model.Agent exists. It uses the loaded versions, or an
        // empty array before they load.
        TextBlock text = Ui.Text(live, "label",
            () => model.Agent is { } agent ? PublicationCopy.StatusText(agent, editor.Versions.Value ?? Array.Empty<AgentVersion>()) : "",
            "Nk.Text");
        text.TextWrapping = TextWrapping.Wrap;
        DockPanel status = Ui.Split(
            text,
            Ui.Mark(live, () => PublicationCopy.StatusMark(model.Agent?.PublicationStatus ?? AgentStatus.Draft)),
            8);
        // These lines override the layout Ui.Split gave the text: dock it left, keep 8 units
        // before the mark, and align it to the top so a wrapped status does not center against the
        // mark.
        DockPanel.SetDock(status.Children[0], Dock.Left);
        ((Control)status.Children[0]!).Margin = new Thickness(0, 0, 8, 0);
        ((Control)status.Children[0]!).VerticalAlignment = VerticalAlignment.Top;
        // The warning shows while the editor reports a toolsets refusal. Its button switches the
        // sheet to SettingsSection.Tools through model.Select.
        Control toolsWarning = Ui.Visible(Ui.H(12,
            Ui.Hint(live, () => editor.ToolsetsRefusal, tone: AgentTone.Danger),
            Ui.Press("Открыть вкладку «Инструменты»", () => model.Select(SettingsSection.Tools), "secondary")),
            live, () => editor.ShowsToolsetsRefusal);
        // The label depends on Published: "publish new version" versus "publish". The button is
        // hidden for archived agents and disabled during publishing.
        Control button = Ui.Bind(Ui.Press("", editor.StartPublishing, "secondary"), live, b =>
        {
            b.Content = model.Agent?.PublicationStatus == AgentStatus.Published ? "Опубликовать новую версию" : "Опубликовать";
            b.IsVisible = model.Agent?.PublicationStatus != AgentStatus.Archived;
            b.IsEnabled = !editor.IsPublishing;
        });

        return Ui.FormGroup("Публикация",
            "Пользователи агента работают по опубликованной версии: ваши правки до публикации их не касаются. " +
            "У опубликованного агента списки инструментов, скиллов и плагинов точные: пустой список значит «ничего».",
            status,
            toolsWarning,
            button);
    }

    private static Control Versions(AgentSettingsModel model, Live live)
    {
        AccessEditor editor = model.Access;
        // Empty covers both a null value and a zero count once the request is neither pending nor
        // failed. Rows are keyed by version Id.
        Border body = Ui.Switch(live,
            () => editor.Versions.IsPending ? ListBody.Loading
                : editor.Versions.Error is not null ? ListBody.Failed
                : editor.Versions.Value is { Count: > 0 } ? ListBody.Rows : ListBody.Empty,
            (state, scope) => state switch
            {
                ListBody.Loading => Ui.Hint("Загружаем версии…"),
                ListBody.Failed => Ui.InlineError(editor.Versions.Error ?? "", () => Ui.Fire(editor.LoadVersionsAsync(force: true))),
                ListBody.Empty => Ui.Hint("Версий пока нет: агент ещё не публиковали."),
                _ => Ui.Rows(new RowGroup(), scope,
                    () => editor.Versions.Value ?? Array.Empty<AgentVersion>(),
                    version => version.Id,
                    (row, version) => Ui.Bind(new ListRow
                    {
                        Trailing = { Ui.Visible(Ui.Mark("Текущая", AgentTone.Success), row, () => version().Current) }
                    }, row, line =>
                    {
                        // The title joins "v" plus the version number with
                        // PublicationCopy.VersionCaption. An empty summary falls back to the
                        // no-description text.
                        line.Title = $"v{version().Version} · {PublicationCopy.VersionCaption(version())}";
                        line.Subtitle = version().Summary.Length == 0 ? "Без описания изменений" : version().Summary;
                    }))
            });
        return Ui.FormGroup("История версий", null, body);
    }

    /// <summary>
    /// Exactly one of the two buttons is visible, chosen by whether PublicationStatus is Archived.
    /// Restore is disabled while restoring. Archiving does not act directly: it sets model.Sheet to
    /// an Archive sheet with DraftQuestion.Leave.
    /// </summary>
    private static Control Archive(AgentSettingsModel model, Live live)
    {
        AccessEditor editor = model.Access;
        Control restore = Ui.Bind(Ui.Press("Вернуть из архива", () => Ui.Fire(editor.RestoreAsync()), "secondary"), live, button =>
        {
            button.IsVisible = model.Agent?.PublicationStatus == AgentStatus.Archived;
            button.IsEnabled = !editor.IsRestoring;
        });
        Control archive = Ui.Visible(Ui.Press("В архив",
                () => model.Sheet = new SettingsSheet(SettingsSheetKind.Archive, DraftQuestion.Leave), "secondary"),
            live, () => model.Agent?.PublicationStatus != AgentStatus.Archived);
        return Ui.FormGroup("Архив",
            "В архиве агент перестаёт работать у всех. Выдачи и настройки сохраняются: после возврата агент снова доступен тем же людям.",
            restore,
            archive);
    }

    /// <summary>
    /// Body states of the access section. Platform is chosen for agents whose access the editor
    /// cannot manage.
    /// </summary>
    private enum AccessBody
    {
        Loading,
        Failed,
        Platform,
        Grants
    }

    /// <summary>
    /// Body states shared by the loaded lists. Workflows never uses Empty.
    /// </summary>
    private enum ListBody
    {
        Loading,
        Failed,
        Empty,
        Rows
    }
}
