/*
 * Builds the project share sheet, where the user picks employees or teams, chooses an access level
 * and grants it, above the list of existing grants that can be re-levelled or revoked. Every
 * control reads its state from one ShareModel through callbacks and writes back through that
 * model's methods, and most actions are disabled while model.IsBusy is true. The share button
 * calls RequestShareAsync. A confirmation sheet is shown while IsConfirmingAll is true, and its
 * confirm action calls ShareAsync. The candidate list and the grant list each pick an error,
 * loading, empty or list view from model state.
 */
using System.Globalization;
using Avalonia.Controls;
using Avalonia.Layout;
using Zenvivia.Core.Projects;
using Zenvivia.UI.Kit;

namespace Zenvivia.UI.Projects;

/// <summary>
/// Поделиться проектом: сотрудникам и командам.
/// </summary>
internal static class ShareSheet
{
    /// <summary>
    /// The view a candidate or grant list shows; each list maps model state to exactly one of these
    /// values.
    /// </summary>
    private enum ListState
    {
        Error,
        Loading,
        Empty,
        List
    }

    /// <summary>
    /// Built once from AccessLabels.AllLevels, pairing each level with its label; the selection-bar
    /// selector and every per-grant selector share it.
    /// </summary>
    private static readonly IReadOnlyList<(AccessGrantLevel Value, string Title)> Levels =
        AccessLabels.AllLevels.Select(level => (level, AccessLabels.Label(level))).ToList();

    public static Control Build(ShareModel model, Action onClose)
    {
        // The handler checks IsBusy again besides the enabled predicate, so the sheet cannot be
        // closed while an operation runs; the close command below does the same.
        var cancel = Ui.Enabled(Ui.Button("Отмена", "secondary", () =>
        {
            if (!model.IsBusy)
                onClose();
        }),
            () => !model.IsBusy);
        // Sharing needs at least one selected candidate; IsDefault lets the Enter key trigger this
        // button.
        var share = Ui.Enabled(Ui.Button("Поделиться", "primary", model.RequestShareAsync), () => model.Selected.Count > 0 && !model.IsBusy);
        share.IsDefault = true;
        var sheet = new SheetScaffold
        {
            Title = "Поделиться",
            Subtitle = "Доступ к проекту",
            CloseCommand = Ui.Do(() =>
            {
                if (!model.IsBusy)
                    onClose();
            }),
            Width = 560,
            Height = 640,
            Footer = { cancel, share },
            Content = Ui.Column(16,
                Parts.HintText("«" + model.ProjectName + "»: читатель видит чаты, файлы и настройки проекта и ведёт в нём свои чаты. Редактор может ещё менять проект и делиться им."),
                Ui.Align(Ui.Tabs(() => model.Audience, model.SetAudience,
                    (ShareAudience.Users, "Сотрудники"), (ShareAudience.Teams, "Команды")), HorizontalAlignment.Left),
                Filters(model),
                SelectionBar(model),
                Candidates(model),
                Ui.When(() => model.Failure is not null, () => Parts.InlineError(() => model.Failure)),
                Parts.GroupLabel("Кому открыт доступ"),
                Grants(model))
        };
        Ui.Live(model.LoadAsync);
        return Ui.Layers(sheet, Parts.NoticeOverlay(model.Root), Ui.Sheets(
            () => model.IsConfirmingAll,
            () => {
                // Returning null once the flag clears means no confirmation content is built after
                // it is cancelled.
                if (!model.IsConfirmingAll)
                    return null;
                // The count is Selected.Count when the content is built, formatted with the
                // invariant culture; cancelling only clears IsConfirmingAll.
                return Parts.ConfirmSheet("Выдать доступ всем?",
                        string.Create(CultureInfo.InvariantCulture, $"Доступ «{AccessLabels.Label(model.Level)}» получат {model.Selected.Count} — те, кто сейчас в списке. Новые сотрудники компании доступ не получат: выдайте его им отдельно."),
                        () => Ui.Guard(model.ShareAsync()),
                        () => model.IsConfirmingAll = false,
                        "Выдать", null, () => model.IsSharing);
            }));
    }

    /// <summary>
    /// The Users audience gets the team filter and the mail placeholder; any other audience is
    /// treated as teams.
    /// </summary>
    private static bool IsPeople(ShareModel model) => model.Audience == ShareAudience.Users;

    /// <summary>Поиск заполняет ширину; для сотрудников справа от него — фильтр по команде.</summary>
    private static Control Filters(ShareModel model)
    {
        var field = Ui.Bound(new SearchField(), () => model.Query, model.SetQuery);
        Ui.With(field,
            () => IsPeople(model),
            (field, people) => field.PlaceholderText = people ? "Поиск по почте" : "Поиск команды");
        // The options start with an empty id meaning all employees, followed by each team as id
        // and name, and they are rebuilt from model.Teams whenever the factory runs.
        var team = Ui.Visible(Ui.Margin(Ui.Docked(Ui.Width(
                    Parts.Select("Команда", () => new[] { ("", "Все сотрудники") }.Concat(
                        model.Teams.Select(team => (team.Id, team.Name))).ToList(),
                        () => model.TeamId, model.SetTeam, () => model.IsBusy),
                200), Dock.Right),
            12, 0, 0, 0), () => IsPeople(model));
        // The team filter is added first and docked right, so the search field, as the DockPanel's
        // last child, fills the remaining width.
        return new DockPanel { Children = { team, field } };
    }

    private static Control SelectionBar(ShareModel model)
    {
        var mark = Parts.CheckMark(() => model.AreAllVisibleSelected);
        // Disabled when no candidate can be selected, so toggling never acts on an empty set.
        var toggle = Ui.Enabled(Ui.Named(Ui.Classes(Buttons(mark), "plain"), "Выбрать всех"),
            () => !model.IsBusy && model.Selectable.Count > 0);
        // Selected counts the chosen candidates, and Selectable counts the candidates that can
        // still be granted access.
        var count = Ui.Text(() => string.Create(CultureInfo.InvariantCulture, $"Выбрано: {model.Selected.Count} · Можно выдать: {model.Selectable.Count}"),
            "caption secondary");
        var level = Ui.Width(Parts.Select("Уровень доступа", () => Levels,
            () => model.Level, value => model.Level = value, () => model.IsBusy), 130);
        return Ui.Spread(toggle, count, level);

        // The local function takes the check mark as a parameter, and the button it builds calls
        // model.ToggleAll.
        Control Buttons(Control mark)
        {
            return new Button
            {
                Content = Ui.Row(8, mark, Ui.Brush(Ui.Text("Выбрать всех", "label"), TextBlock.ForegroundProperty, "Nk.Text")),
                Command = Ui.Do(model.ToggleAll),
                HorizontalAlignment = HorizontalAlignment.Left
            };
        }
    }

    private static Control Candidates(ShareModel model)
    {
        return Ui.Switch(() => ResolveState(model), state => state switch {
            ListState.Error => Parts.InlineFailure(() => model.CandidatesError, model.LoadCandidatesAsync),
            ListState.Loading => Parts.HintText("Загружаем…"),
            ListState.Empty => Parts.HintText(() => model.EmptyText!),
            _ => Ui.Each(new RowGroup(),
                () => model.Visible.Select(candidate => (candidate, Label: model.Label(candidate))),
                item => item.Item1.Id,
                item => Parts.CheckRow(item.Label,
                    () => model.IsSelected(item.Item1),
                    () => model.Toggle(item.Item1),
                    null,
                    () => model.IsBusy || model.IsGranted(item.Item1),
                    null,
                    Ui.Visible(Ui.Text("Доступ уже выдан", "caption secondary"),
                        () => model.IsGranted(item.Item1)))
            )});

        // An error comes first, and loading is shown only while no candidates are visible, so rows
        // stay on screen during a reload. Example: loading with 3 visible rows, no error and
        // EmptyText null gives List.
        static ListState ResolveState(ShareModel model)
        {
            if (model.CandidatesError is not null)
                return ListState.Error;
            if (model.IsLoadingCandidates && model.Visible.Count == 0)
                return ListState.Loading;
            return model.EmptyText is null ? ListState.List : ListState.Empty;
        }
    }

    private static Control Grants(ShareModel model)
    {
        // Unlike the candidate list, loading with no grants comes before an error. Example:
        // IsLoadingGrants true, 0 grants and GrantsError set gives Loading; with 2 grants and the
        // error it gives Error.
        return Ui.Switch(() => model.IsLoadingGrants && model.Grants.Count == 0
                ? ListState.Loading
                : model.GrantsError is not null ? ListState.Error : (model.Grants.Count == 0 ? ListState.Empty : ListState.List),
            state => state switch {
                ListState.Loading => Parts.HintText("Загружаем…"),
                ListState.Error => Parts.InlineFailure(() => model.GrantsError, model.LoadGrantsAsync),
                ListState.Empty => Parts.HintText("Проект пока доступен только владельцу."),
                _ => Ui.Each(new RowGroup(),
                    () => model.Grants,
                    grant => grant.Id,
                    grant => GrantRow(model, grant))
            });
    }

    private static Control GrantRow(ShareModel model, AccessGrant grant)
    {
        var row = new ListRow { Title = grant.Label, Subtitle = AccessLabels.Label(grant.SubjectType) };
        // The avatar takes its text from the grant label, as the row title does.
        row.Leading.Add(new LetterAvatar { Text = grant.Label, Size = 28 });
        // Legacy company-wide (organization) grants get a fixed badge. Other subjects get a level selector that changes the
        // grant on pick. Every grant can be revoked.
        if (grant.SubjectType == AccessSubjectType.Organization)
            row.Trailing.Add(new Badge { Text = AccessLabels.Label(grant.Level) });
        else
            row.Trailing.Add(Ui.Width(Parts.Select($"Уровень доступа: {grant.Label}", () => Levels,
                () => grant.Level, level => Ui.Guard(model.ChangeLevelAsync(grant, level)), () => model.IsBusy), 130));
        // Revoking is disabled while busy, and the button's label names the grant so each trash
        // button can be told apart.
        row.Trailing.Add(Ui.Enabled(Ui.IconButton("trash", "Отозвать доступ: " + grant.Label,
            () => model.RevokeAsync(grant)), () => !model.IsBusy));
        return row;
    }
}
