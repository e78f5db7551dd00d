/*
 * Builds the share sheet as two stacked layers: the main sheet and a host above it that shows the
 * "give access to everyone" confirmation while the model asks for it. Every control reads from and
 * writes back to one ShareModel. Reactive.Watch refreshes single controls in place, while
 * Region.Of and Region.Keyed rebuild the candidate list, failure note and grant list whenever the
 * model changes. Candidates and Grants each pick loading, failure, empty or list content from
 * their load state. The first load starts once, when the sheet first joins the visual tree.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Zenvivia.Core.Customization;
using Zenvivia.UI.Design;
using Zenvivia.UI.Kit;

namespace Zenvivia.UI.Customization;

// Лист «Поделиться»: выдача доступа людям (поиск по почте) или командам с общим
// уровнем на выдачу (чтение/редактирование); ниже — текущие выдачи с уровнем
// доступа и отзывом. Поверх листа — слой подтверждения выдачи всем.
internal static class ShareSheet
{
    /// <summary>
    /// onClose is called by Cancel and by the sheet's own close command. The close command ignores
    /// the request while model.IsBusy, so the sheet cannot be dismissed mid-operation.
    /// </summary>
    public static Control Create(ShareModel model, Action onClose)
    {
        // Поиск зеркалит запрос в модель сразу.
        var search = new SearchField().Text(
             model, () => model.Query, value => model.Query = value);
        // The placeholder is re-read on every model change, so switching audience tabs swaps the
        // hint text without rebuilding the field.
        Reactive.Watch(search, model, field => field.PlaceholderText =
             model.Audience == ShareAudience.People ? "Поиск по почте" : "Поиск команды");

        // Выбор команды виден на вкладке людей; пустой id — «Все сотрудники».
        var team = new MenuField
        {
            IsCompact = true,
            AccessibilityLabel = "Команда",
            OnSelect = value => model.TeamId = value,
        };
        Reactive.Watch(team, model, field =>
        {
            field.IsVisible = model.Audience == ShareAudience.People;
            // The options are rebuilt on each model change, so teams that arrive after the sheet
            // opens show up in the menu.
            field.Options = [new MenuOption("", "Все сотрудники"),
                .. model.Teams.Select(candidate => new MenuOption(candidate.Id, candidate.Name))];
            field.Selection = model.TeamId;
        });

        var count = Ui.Text(null, "label", "TextSecondary").Text(model, () => $"Выбрано: {model.SelectedCount}");
        count.VerticalAlignment = VerticalAlignment.Center;
        var cancel = Reactive.Enabled(Ui.Button("Отмена", "secondary", onClose),
             model, () => !model.IsBusy);
        // Share needs at least one selected candidate and no operation in progress; IsDefault lets
        // the Enter key trigger it.
        var share = Reactive.Enabled(Ui.Button("Поделиться", "primary",
             model.RequestShareAsync), model, () => model.SelectedCount > 0 && !model.IsBusy);
        share.IsDefault = true;

        var content = new SheetScaffold
        {
            Title = "Поделиться",
            Width = 560,
            Height = 680,
            CloseCommand = new Command(() => { if (!model.IsBusy) onClose(); }),
            Content = Ui.Stack(spacing: 16,
                 Ui.Text(model.Hint, "caption", "TextSecondary", true),
                 Ui.Tabs(model, () => model.Audience, value => model.Audience = value,
                     (ShareAudience.People, ShareAudiences.Title(ShareAudience.People)),
                     (ShareAudience.Teams, ShareAudiences.Title(ShareAudience.Teams))),
                 Ui.Sides(search, team, gap: 12),
                 Region.Of(model, () => Candidates(model)),
                 Region.Keyed(model, () => model.Failure, failure => failure is null
                     ? null
                     : Parts.InlineNote(failure, KitTone.Danger)),
                 Region.Of(model, () => Grants(model))),
            FooterLeading = { count },
            Footer = { cancel, share },
        };
        var host = new SheetHost();
        Reactive.Watch(host, model, value =>
        {
            // Clearing Content when no confirmation is pending means the ??= below builds a fresh
            // confirmation the next time one is requested. Its cancel action resets
            // IsConfirmingEveryone, and this watch then removes it.
            if (!model.IsConfirmingEveryone)
            {
                value.Content = null;
                return;
            }

            // Лист подтверждения строится один раз, его состояние обновляется реактивно.
            value.Content ??= Sheets.Confirm("Выдать доступ всем?",
                 model, () => new Sheets.ConfirmState(model.EveryoneConfirmation, "Выдать",
                     model.IsSharing),
                 () => Detached.Run(model.ShareAsync),
                 () => model.IsConfirmingEveryone = false);
        });
        // Panel draws children in order, so the host, added last, sits on top of the main sheet.
        var layers = new Panel { Children = { content, host } };
        // Первичная загрузка выполняется один раз при первом присоединении листа
        // к визуальному дереву.
        var opened = false;
        // The opened flag lives in this closure, so detaching and reattaching the same panel does
        // not start LoadAsync again.
        layers.AttachedToVisualTree += (_, _) =>
        {
            if (opened)
            {
                return;
            }

            opened = true;
            Detached.Run(model.LoadAsync);
        };
        return layers;
    }

    // Кандидаты выдачи: загрузка, ошибка и пустой поиск — состояния списка;
    // уже получившие доступ отмечены и недоступны для выбора.
    private static Control Candidates(ShareModel model)
    {
        // Region.Of calls this again on every model change, so the level menu and the busy flags
        // always match the current model.
        var level = LevelMenu.Create(model.Level, "Уровень доступа", value => model.Level = value);
        level.IsEnabled = !model.IsBusy;
        var panel = Ui.Stack(spacing: 8, Ui.Sides(
             Ui.Text($"Можно выдать: {model.SelectableCandidates.Count}", "caption", "TextSecondary"),
             level, gap: 12));
        switch (model.Candidates.State)
        {
            // Idle is shown like Loading, so the list shows a spinner before LoadAsync has
            // started.
            case LoadState.Idle:
            case LoadState.Loading:
                panel.Children.Add(Parts.InlineLoading("Загружаем…"));
                break;
            case LoadState.Failed:
                // A null error becomes an empty message, and the retry reloads only the
                // candidates, not the grants.
                panel.Children.Add(Parts.InlineFailure(model.Candidates.Error ?? "", model.LoadCandidatesAsync));
                break;
            default:
                // A non-null EmptyCandidatesText replaces the whole checkbox group with a hint.
                if (model.EmptyCandidatesText is { } empty)
                {
                    panel.Children.Add(Parts.ListHint(empty));
                    break;
                }

                var selectable = model.SelectableCandidates;
                var group = new RowGroup();
                // For example, with 3 selectable candidates and 1 selected, IsOn is false and
                // IsMixed is true. With none selectable, the row is disabled.
                group.Items.Add(new CheckboxRow("Выбрать всех", model.ToggleEveryone)
                {
                    // «Выбрать всех» переключает только видимых кандидатов.
                    IsOn = model.IsEveryVisibleSelected,
                    IsMixed = !model.IsEveryVisibleSelected && selectable.Any(model.IsSelected),
                    IsEnabled = !model.IsBusy && selectable.Count > 0,
                });
                foreach (var candidate in model.VisibleCandidates)
                {
                    // Candidates that already have access are drawn checked and disabled whatever
                    // their selection state, so they cannot be toggled.
                    var granted = model.IsGranted(candidate);
                    group.Items.Add(new CheckboxRow(model.TitleOf(candidate), () => model.Toggle(candidate), null,
                        granted ? Ui.Text("Доступ уже выдан", "caption", "TextSecondary") : null)
                    {
                        IsOn = granted || model.IsSelected(candidate),
                        IsEnabled = !model.IsBusy && !granted,
                    });
                }
                panel.Children.Add(group);
                break;
        }

        return panel;
    }

    private static Control Grants(ShareModel model)
    {
        var panel = Ui.Stack(spacing: 8, Ui.GroupLabel("Кому открыт доступ"));
        // Mirrors the candidate states; here the retry calls LoadAccessAsync.
        switch (model.Access.State)
        {
            case LoadState.Idle:
            case LoadState.Loading:
                panel.Children.Add(Parts.InlineLoading("Загружаем…"));
                break;
            case LoadState.Failed:
                panel.Children.Add(Parts.InlineFailure(model.Access.Error ?? "", model.LoadAccessAsync));
                break;
            default:
                // With zero grants, only the label and the hint text are shown.
                if (model.Grants.Count == 0)
                {
                    panel.Children.Add(Parts.ListHint(model.EmptyText));
                    break;
                }

                var group = new RowGroup();
                foreach (var grant in model.Grants)
                {
                    var row = new ListRow
                    {
                        Title = grant.Label,
                        Subtitle = KindLabel(grant.SubjectKind),
                    };
                    row.Leading.Add(new LetterAvatar { Text = grant.Label, Size = 28 });
                    if (grant.SubjectKind == AccessSubjectKind.Organization)
                    {
                        // Устаревшие выдачи «на всю компанию» показываются только с уровнем,
                        // без выпадающего меню.
                        row.Trailing.Add(Ui.Text(AccessLevels.Title(grant.Level), "label", "TextSecondary"));
                    }
                    else
                    {
                        // Each menu's callback captures its own grant, so a change applies to that
                        // row only, and ChangeLevelAsync runs detached from the menu.
                        var level = LevelMenu.Create(grant.Level, $"Уровень доступа: {grant.Label}",
                            value => { Detached.Run(() => model.ChangeLevelAsync(grant, value)); });
                        level.IsEnabled = !model.IsBusy;
                        row.Trailing.Add(level);
                    }

                    // Every row gets a revoke button, including organization-wide grants that have
                    // no level menu.
                    row.Trailing.Add(new IconButton
                    {
                        Symbol = "trash",
                        Help = $"Отозвать доступ: {grant.Label}",
                        Command = new Command(() => Detached.Run(() => model.RevokeAsync(grant))),
                        IsEnabled = !model.IsBusy,
                    });
                    group.Items.Add(row);
                }

                panel.Children.Add(group);
                break;
        }

        return panel;
    }

    /// <summary>
    /// Any kind other than user, company or organization is labelled as an agent.
    /// </summary>
    private static string KindLabel(AccessSubjectKind kind) => kind switch
    {
        AccessSubjectKind.User => "Пользователь",
        AccessSubjectKind.Company => "Команда",
        AccessSubjectKind.Organization => "на всю компанию (устарело)",
        _ => "Агент",
    };
}
