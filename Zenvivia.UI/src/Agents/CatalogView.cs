/*
 * Builds the agent catalog page and the sheet for creating an agent, using Avalonia controls
 * composed through the Ui helpers and bound to a Live instance. Each binding takes getter lambdas
 * over AgentsModel or CreateAgentModel, so the displayed values follow the model rather than being
 * copied in once. Build assembles the toolbar, the catalog body and the create action. The body is
 * chosen from the Body states and renders one Group per shown scope, and each Group renders a Row
 * per agent. CreateSheet reuses SlugField, which is public so other sheets can embed the same
 * code-name field.
 */
using System.Linq;
using Avalonia.Controls;
using Avalonia.Layout;
using Zenvivia.Core.Agents;
using Zenvivia.UI.Kit;

namespace Zenvivia.UI.Agents;

/// Каталог агентов и диалог создания агента.
internal static class CatalogView
{
    /// <summary>
    /// Returns a SectionPage whose tabs, search field, body and create action all read and write
    /// AgentsModel through live bindings.
    /// </summary>
    public static Control Build(AgentsModel model, Live live)
    {
        // Makes one tab per CatalogFilter value. Only the Attention tab gets a badge, taken from
        // model.AttentionCount; every other tab passes null.
        var tabs = Ui.Tabs(live,
            () => System.Enum.GetValues<CatalogFilter>()
                .Select(filter => new SegmentedTabs.Tab(filter, CatalogCopy.FilterTitle(filter),
                    filter == CatalogFilter.Attention ? model.AttentionCount : null))
                .ToList(),
            () => model.Filter, filter => model.Filter = filter);
        var search = Ui.Input(new SearchField { PlaceholderText = "Поиск агентов", Width = 280 },
            live, () => model.Query, text => model.Query = text);
        // The toolbar is docked to the top and added before content in the DockPanel, so the body
        // fills the remaining space below it.
        var toolbar = Ui.Dock(Ui.Margin(Ui.H(12, tabs, search), 32, 0, 32, 16), Dock.Top);

        // The checks run in order of precedence: loading beats failure, failure beats results.
        // Empty means there are no agents at all, while NotFound means agents exist but the filter
        // or query hides every group. For example, three agents and an empty ShownScopes give
        // NotFound.
        var content = Ui.Switch(live, () => model.IsCatalogLoading ? Body.Loading
            : model.HasCatalogFailed ? Body.Failed
            : model.ShownScopes.Count > 0 ? Body.Groups
            : model.AllAgents.Count == 0 ? Body.Empty : Body.NotFound, (state, scope) => state switch
        {
            Body.Loading => new LoadingState(),
            Body.Failed => new ErrorState
            {
                Message = "Не удалось загрузить агентов",
                RetryCommand = new Design.Command(() => Ui.Fire(model.LoadCatalogAsync(false))),
            },
            Body.Groups => new SectionScroll
            {
                Content = Ui.Each(Ui.V(24), scope, () => model.ShownScopes, item => item.ToString(),
                    (row, item) => Group(model, row, item())),
            },
            Body.Empty => Ui.Bind(new EmptyState
            {
                Symbol = "bubble.left.and.text.bubble.right",
                Title = "Создайте первого агента",
                ActionTitle = "Создать агента",
                Command = new Design.Command(model.StartCreating),
            }, scope, empty => empty.Message = model.IsPlatformAdmin
                ? "Системный агент доступен пользователям всех организаций: задайте роль и средства, затем опубликуйте версию."
                : "Задайте роль и модель, затем подключите бота в Telegram или MAX."),
            _ => Ui.MessageState("magnifyingglass", "Агенты не найдены",
                "Попробуйте другое название или сбросьте фильтр.", "Сбросить фильтры", model.ResetFilters),
        });

        // The button is hidden only when loading has finished without failure and AllAgents is
        // empty. In that state the Empty body carries its own button bound to StartCreating.
        var create = Ui.Visible(Ui.Press("Создать", model.StartCreating, "primary"),
            live, () => !(!model.IsCatalogLoading && !model.HasCatalogFailed && model.AllAgents.Count == 0));

        return new SectionPage { Title = "Агенты", Subtitle = "Создавайте агентов и настраивайте их работу", Actions = { create },
            Content = new DockPanel { Children = { toolbar, content } } };
    }

    /// Одна группа каталога: шапка с количеством и строки агентов.
    private static Control Group(AgentsModel model, Live live, AgentCatalogScope scope)
    {
        // The count is hidden under the same condition that switches the body to the inline error,
        // so a failed group shows no stale number.
        var count = Ui.Visible(Ui.Text(live, "caption",
            () => model.Shown(scope).Count.ToString(), "Nk.TextSecondary"), live, () => model.Group(scope).Error is null);
        // On failure, retry reloads only this scope through RetryAsync. Otherwise the rows are
        // keyed by agent Id.
        var body = Ui.Switch(live, () => model.Group(scope).Error is not null, (failed, rows) =>
            failed ? Ui.Card(Ui.InlineError("Не удалось загрузить эту группу агентов",
                () => Ui.Fire(model.RetryAsync(scope))))
            : Ui.Rows(new RowGroup(), rows, () => model.Shown(scope), item => item.Id,
                (row, item) => Row(row, item, hideScope: scope == AgentCatalogScope.System,
                    () => model.OpenAgent(item().Id))));
        return Ui.V(12, Ui.H(8, Ui.GroupLabel(CatalogCopy.GroupTitle(scope)), count), body);
    }

    /// <summary>
    /// Builds one clickable agent row. The item getter is reread on each update, so the icon, marks
    /// and text follow changes to the summary.
    /// </summary>
    private static Control Row(Live live, System.Func<AgentSummary> item, bool hideScope, System.Action open)
    {
        var chevron = Ui.Glyph("chevron.right", 13, "Nk.TextTertiary");
        var row = new ListRow
        {
            Command = new Design.Command(open),
            Leading = { Ui.AgentIconView(live, () => item().Agent.Icon, size: 32) },
            Trailing = { Ui.Marks(live, () =>
            {
                var summary = item();
                var marks = Zenvivia.Core.Agents.CatalogRules.StatusMark(summary.Agent.Enabled);
                // The trailing marks keep a fixed order: the enabled status mark first, then the
                // access marks, then the channel marks.
                return new[] { marks }
                    .Concat(Zenvivia.Core.Agents.CatalogRules.AccessMarks(summary.Agent, summary.Viewer, hideScope))
                    .Concat(Zenvivia.Core.Agents.CatalogRules.ChannelMarks(
                        summary.Agent, summary.Bots, null, summary.ScheduleText, summary.TimedTriggers)).ToList();
            }), chevron },
        };
        return Ui.Bind(row, live, row =>
        {
            row.Title = item().Agent.Name;
            var description = Zenvivia.Core.Agents.CatalogRules.CardDescription(item().Agent);
            // The author line is added only for foreign agents and only if the trimmed owner name
            // is non-empty. For example, a description "Drafts contracts" with owner " Team "
            // becomes "Drafts contracts\nАвтор: Team".
            var foreignOwner = item().Viewer.IsForeign ? item().OwnerName.TrimmedSpaces() : "";
            row.Subtitle = foreignOwner.Length == 0 ? description : $"{description}\nАвтор: {foreignOwner}";
            // The accessible name is renewed with the title, so it names the current agent.
            Ui.Named(row, "Открыть агента " + item().Agent.Name);
        });
    }

    /// <summary>
    /// Returns the creation sheet. Cancel and close both call onClose, and Cancel is disabled while
    /// model.IsSaving is true.
    /// </summary>
    public static SheetScaffold CreateSheet(CreateAgentModel model, Live live, System.Action onClose)
    {
        var name = Ui.Field(live, "Имя",
            Ui.Input(live, () => model.Name, model.SetName, "Например, «ИИ Юрист»"), error: () => model.FieldError(AgentField.Name));
        var slug = SlugField(live, () => model.Slug, model.SetSlug, () => model.SlugState,
            () => model.SlugError, "Предлагается из имени. Используется в адресе API агента: латинские буквы в нижнем регистре, цифры и дефис, от 3 до 40 знаков.",
            model.UseSuggestion);
        var description = Ui.Field(live, "Описание", Ui.Area(live, () => model.Description,
            text => model.Description = text.Prefix(AgentLimits.Description), "Коротко о том, что агент умеет. Описание видно в каталоге.", minHeight: 72),
            error: () => model.FieldError(AgentField.Description));
        var systemHint = Ui.Visible(Ui.Hint("Системный агент станет доступен пользователям всех организаций после публикации. Менять его могут суперадмины платформы."),
            live, () => model.IsSystem);
        var submit = Ui.Enabled(Ui.Press("Создать агента", () => Ui.Fire(model.SubmitAsync()), "primary"), live, () => model.CanSubmit);
        // As the default button, submit is the one Enter activates, still subject to CanSubmit.
        submit.IsDefault = true;
        var sheet = new SheetScaffold { Width = 520, MinHeight = 460, CloseCommand = new Design.Command(onClose),
            Content = Ui.V(16, Ui.Hint(live, () => model.Error, AgentTone.Danger), name, slug, description, systemHint,
                Ui.Hint("Системный промпт, средства и воркфлоу настраиваются после создания.")) };
        sheet.Footer.Add(Ui.Enabled(Ui.Press("Отмена", onClose, "secondary"), live, () => !model.IsSaving));
        sheet.Footer.Add(submit);
        return Ui.Bind(sheet, live, sheet => sheet.Title = model.Title);
    }

    /// Поле кодового имени: подсказка о статусе проверки и ссылка для подстановки свободного имени.
    public static Control SlugField(Live live, System.Func<string> text, System.Action<string> set,
        System.Func<SlugCheckState> state, System.Func<string?> error, string hint, System.Action useSuggestion)
    {
        // The check status text replaces the fixed hint while it is non-null. Otherwise the
        // caller's hint shows.
        var field = Ui.Field(live, "Кодовое имя", Ui.Input(live, text, set, "ai-lawyer"),
            hint: () => state().StatusText ?? hint, error: error);
        var offer = Ui.Bind(new Button { Classes = { "link" }, FontSize = 12, FontWeight = Avalonia.Media.FontWeight.Medium }, live, button =>
        {
            button.Content = state().Offer;
            Ui.Named(button, "Подставить свободное кодовое имя: " + state().Offer);
        });
        // The click handler is attached outside the bound update, so it is added once per button.
        offer.Click += (_, _) => useSuggestion();
        // The "Свободно" row appears only while the check state offers a free name.
        var free = Ui.Visible(Ui.H(4, Ui.Text("caption", "Свободно:", "Nk.TextSecondary"), offer), live, () => state().Offer is not null);
        return Ui.V(6, field, free);
    }

    /// <summary>
    /// These are the mutually exclusive states of the catalog body, selected in Build.
    /// </summary>
    private enum Body
    {
        Loading,
        Failed,
        Groups,
        Empty,
        NotFound,
    }
}
