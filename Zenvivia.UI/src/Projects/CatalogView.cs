/*
 * Builds the projects catalog page: header actions, a content area switched among five states, and
 * a sheet layer filled by CatalogSheets. Visibility and content come from lambdas over
 * ProjectsModel and its Hub, handed to the Ui helpers. Each catalog entry becomes a row with an
 * icon, an optional sharing badge, a chat count, an update date and an action menu. The menu's
 * items depend on the entry's access level.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia.Controls;
using Avalonia.Layout;
using Zenvivia.Core.Projects;
using Zenvivia.UI.Kit;

namespace Zenvivia.UI.Projects;

internal static class CatalogView
{
    /// <summary>
    /// Content states chosen by the expression passed to Ui.Switch in Build.
    /// </summary>
    enum State
    {
        Loading,
        Error,
        Empty,
        NotFound,
        List
    }

    public static Control Build(ProjectsModel model)
    {
        var hub = model.Hub;

        var page = new SectionPage { Title = "Проекты" };

        // Search is hidden only when the catalog is empty, nothing is loading and there is no load
        // error. That is the Empty state, which offers its own create action instead.
        var search = Ui.Visible(Ui.Bound(
                new SearchField { PlaceholderText = "Поиск проектов", Width = 220 },
                () => model.Query,
                value => model.Query = value),
            () => model.Catalog.Count > 0 || hub.IsLoading || hub.LoadError != null);

        var services = Ui.Button("Сервисы", "secondary", hub.OpenServices);
        var machines = Ui.Button("Машины", "secondary", hub.OpenMachines);

        // Adaptation to narrowing the window
        Ui.Node(() =>
        {
            // The Services and Machines buttons appear in the header only when code features are
            // on and the page's sidebar is hidden.
            var inline = hub.IsCodeEnabled &&
                         !SectionSidebar.GetIsVisible(page);

            services.IsVisible = inline;
            machines.IsVisible = inline;
        });

        // Reapplies the same rule when the sidebar's attached visibility changes on the page. It
        // must stay identical to the expression above, or the two paths would disagree.
        page.PropertyChanged += (_, change) =>
        {
            if (change.Property == SectionSidebar.IsVisibleProperty)
                services.IsVisible = machines.IsVisible = hub.IsCodeEnabled && !SectionSidebar.GetIsVisible(page);
        };

        // Same visibility condition as search, and also requires CanCreateProject.
        var create = Ui.Visible(
            Ui.Button("Создать проект", "primary", model.PresentCreate),
            () => hub.CanCreateProject && (model.Catalog.Count > 0 || hub.IsLoading || hub.LoadError != null));

        page.Actions.Add(search);
        page.Actions.Add(services);
        page.Actions.Add(machines);
        page.Actions.Add(create);

        // Example: 5 entries and a query matching none gives NotFound. With 0 entries, IsLoading
        // false, HasLoaded true and a LoadError set, the result is Error. With 0 entries while
        // still loading, it is Loading.
        page.Content = Ui.Switch(() => model.Catalog.Count != 0
                ? model.VisibleCatalog.Count == 0
                    ? State.NotFound
                    : State.List
                : !hub.IsLoading && hub.HasLoaded
                    ? hub.LoadError == null ? State.Empty : State.Error
                    : State.Loading,
            state => state switch
            {
                State.Loading => new LoadingState(),

                State.Error => Retrying(
                    Ui.With(new ErrorState(), () => hub.LoadError, (view, error) => view.Message = error),
                    hub.ReloadAsync),

                State.Empty => Ui.With(
                    new EmptyState
                    {
                        Symbol = "folder",
                        Title = "Одна задача. Всё рядом.",
                        Message = "Соберите чаты, файлы и инструкции в проект. Контекст сохранится — не придётся объяснять всё заново.",
                        Command = Ui.Do(model.PresentCreate)
                    },
                    () => hub.CanCreateProject,
                    (view, can) => view.ActionTitle = can ? "Создать первый проект" : null),

                State.NotFound => Parts.NothingFound(
                    "magnifyingglass",
                    "Проекты не найдены",
                    "Попробуйте другое название или описание.",
                    "Сбросить поиск",
                    () => model.Query = ""),

                _ => new SectionScroll
                {
                    Content = Ui.Column(16,
                        Ui.When(() => hub.LoadError != null,
                            () => Parts.InlineFailure(() => hub.LoadError, hub.ReloadAsync)),
                        Ui.Each(new RowGroup(),
                            () => model.VisibleCatalog,
                            entry => entry.Id,
                            entry => Row(model, entry)))
                }
            });

        // Sheets are keyed by the sheet's Id. The builder returns null when no sheet is open.
        return Ui.Layers(page, Ui.Sheets(
            () => model.Sheet?.Id,
            () => model.Sheet is { } sheet ? CatalogSheets.Build(model, sheet) : null));
    }

    /// <summary>
    /// Sets the retry command and returns the same instance, so it can wrap the Ui.With call
    /// inline.
    /// </summary>
    static ErrorState Retrying(this ErrorState state, Func<System.Threading.Tasks.Task> retry)
    {
        state.RetryCommand = Ui.Do(retry);
        return state;
    }

    static Control Row(ProjectsModel model, CatalogEntry entry)
    {
        var actions = Actions(model, entry);

        var row = new ListRow
        {
            Title = entry.Name,
            Subtitle = entry.Description,
            Command = Ui.Do(() => model.OpenEntry(entry))
        };

        // Projects get a folder icon. Any other entry gets a server rack.
        row.Leading.Add(Parts.RowIcon(entry.IsProject
            ? "folder"
            : "server.rack", 32));

        if (entry.SharingLabel is { } label)
            row.Trailing.Add(new Badge { Text = label });

        // The chat, date and menu cells have fixed widths (52, 118, 28), and the cells are added
        // even when empty, so trailing columns line up across rows.
        var chats = new Panel { Width = 52 };

        if (entry.ChatCount is { } count)
        {
            // The invariant culture keeps the count free of locale-specific digit formatting.
            var counter = string.Create(CultureInfo.InvariantCulture, $"Количество чатов: {count}");

            chats.Children.Add(Ui.Align(Ui.Named(Ui.Help(
                    Parts.MetaLabel("bubble.left", count.ToString(CultureInfo.InvariantCulture)),
                    counter), counter),
                HorizontalAlignment.Left));
        }

        row.Trailing.Add(chats);

        var updated = Format.Date(entry.UpdatedAt);

        var date = new Panel { Width = 118 };
        // The visible label is Format.Activity relative to the hub environment's Now. The Help and
        // Named wrappers carry the Format.Date text.
        date.Children.Add(Ui.Align(Ui.Named(Ui.Help(
                Parts.MetaLabel("calendar", Format.Activity(entry.UpdatedAt, model.Hub.Environment.Now())),
                "Изменён " + updated),
            "Изменён: " + updated), HorizontalAlignment.Left));

        row.Trailing.Add(date);

        var more = new Panel { Width = 28 };

        // The menu button and context flyout are attached only when at least one action is
        // permitted.
        if (actions.Count > 0)
        {
            more.Children.Add(Parts.ActionMenu("Действия с проектом " + entry.Name, actions));
            row.ContextFlyout = Parts.Menu(actions);
        }

        row.Trailing.Add(more);

        return row;
    }

    /// <summary>
    /// Actions are added in a fixed order: rename, then share, then delete. Share is offered only
    /// for projects. Delete stays listed but is disabled while the entry IsBusy. The list is empty
    /// when no permission check passes.
    /// </summary>
    static IReadOnlyList<MenuAction> Actions(ProjectsModel model, CatalogEntry entry)
    {
        var actions = new List<MenuAction>();

        if (ProjectAccess.CanEdit(entry.AccessLevel))
            actions.Add(new MenuAction("Переименовать", "pencil", () => model.PresentRename(entry)));

        if (entry.IsProject && ProjectAccess.CanShare(entry.AccessLevel))
            actions.Add(new MenuAction("Поделиться", "square.and.arrow.up", () => model.PresentShare(entry)));

        if (ProjectAccess.CanDelete(entry.AccessLevel))
            actions.Add(new MenuAction("Удалить проект", "trash", () => model.PresentDelete(entry),
                IsDestructive: true, IsDisabled: entry.IsBusy));

        return actions;
    }
}
