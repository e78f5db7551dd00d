/*
 * Builds the Avalonia controls for the skills screen from a SkillsModel: a tab with a filter
 * toolbar and two list sections, a detail card for one opened skill, and modal sheets for upload,
 * rename, share and delete. Tab and Card hand the model to Region.Of and Reactive.Watch callbacks
 * that read it, so what is shown follows model state such as Catalog, the filters, the load states
 * and Sheet. Rows, menus and buttons only call model methods such as Open, StartRename or
 * SetEnabledAsync, and Sheet picks the view matching model.Sheet. Every sheet's close action sets
 * Sheet back to null, and async work is started through Detached.Run instead of being awaited in
 * handlers.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Zenvivia.Core.Customization;
using Zenvivia.UI.Design;
using Zenvivia.UI.Kit;
using System.Collections.Generic;
using System.Linq;

namespace Zenvivia.UI.Customization;

internal static class SkillsViews
{
    public static Control Tab(SkillsModel model)
    {
        // Two-way binding of Catalog, switching between the All and Installed values.
        var catalog = Ui.Tabs(model, () => model.Catalog, value => model.Catalog = value,
            (SkillCatalog.All, "Доступные"), (SkillCatalog.Installed, "Установленные"));
        // A leading option with an empty raw value is added before the enum values; the selection
        // callback maps a null SourceFilter to that empty value, so it is the option shown when no
        // source filter is set.
        var source = Reactive.Watch(new MenuField
        {
            Options = new[] { new MenuOption("", "Все источники") }.Concat(System.Enum.GetValues<SkillSource>()
                .Select(item => new MenuOption(item.Raw(), SkillSources.FilterLabel(item)))).ToList(),
            IsCompact = true,
            AccessibilityLabel = "Источник",
            OnSelect = value => model.SourceFilter = RawEnum.Parse<SkillSource>(value),
        }, model, field => field.Selection = model.SourceFilter?.Raw() ?? "");
        // Unlike the source menu there is no empty option; a value that does not parse falls back
        // to default(SkillStatusFilter), the enum's zero value.
        var status = Reactive.Watch(new MenuField
        {
            Options = System.Enum.GetValues<SkillStatusFilter>().Select(
                item => new MenuOption(item.Raw(), SkillStatusFilters.Title(item))).ToList(),
            IsCompact = true,
            AccessibilityLabel = "Статус",
            OnSelect = value => model.StatusFilter = RawEnum.Parse<SkillStatusFilter>(value) ?? default,
        }, model, field => field.Selection = model.StatusFilter.Raw());
        var trailing = Parts.TabToolbar(catalog, source, status, Reactive.Text(new SearchField
        {
            PlaceholderText = "Поиск скиллов",
        }, model, () => model.Query, value => model.Query = value));
        // The toolbar is docked to the top and the Region fills the rest, with its content built
        // by Content from the model.
        return new DockPanel
        {
            Children = { Ui.Dock(trailing, Dock.Top), Region.Of(model, () => Content(model)) },
        };
    }

    /// <summary>
    /// Each case passes a close action that clears model.Sheet; a null or unmatched Sheet yields no
    /// control.
    /// </summary>
    public static Control? Sheet(SkillsModel model) => model.Sheet switch
    {
        SkillsSheet.Upload upload => UploadSheet(upload.Model, () => model.Sheet = null),
        SkillsSheet.Rename rename => RenameSheet(rename.Model, () => model.Sheet = null),
        SkillsSheet.Share share => ShareSheet.Create(share.Model, () => model.Sheet = null),
        SkillsSheet.Delete delete => DeleteSheet(delete.Model, () => model.Sheet = null),
        _ => null,
    };

    private static Control Content(SkillsModel model)
    {
        // A hidden section counts as loading here, so the full-screen spinner appears only when
        // every shown section is still loading; if neither section is shown, this branch is also
        // taken.
        if ((!model.ShowsUserSection || model.Skills.IsLoading) && (!model.ShowsBuiltinSection || model.Builtin.IsLoading))
        {
            return new LoadingState();
        }
        // The full-screen error replaces the list only when the user section failed and the
        // builtin section is hidden or has failed too; otherwise the failure is shown inline
        // inside UserSection. Retry reloads through ReloadAsync.
        if (model.ShowsUserSection && (!model.ShowsBuiltinSection || model.Builtin.Error is not null)
            && model.Skills.Error is { } error)
        {
            return new ErrorState
            {
                Message = error,
                RetryCommand = new Command(() => Detached.Run(model.ReloadAsync)),
            };
        }
        // A section keeps the list visible if it has filtered rows or its Value is still null.
        // Example: user skills loaded with 0 matches while builtins are still loading gives
        // Builtin.Value null, so hasVisible is true and the builtin section shows its inline
        // spinner instead of the empty state.
        var hasVisible = model.ShowsUserSection && (model.FilteredSkills.Count > 0 || model.Skills.Value is null)
                         || model.ShowsBuiltinSection && (model.FilteredBuiltin.Count > 0 || model.Builtin.Value is null);
        if (!hasVisible)
        {
            // Title and message depend on IsFiltered; with filters active no upload hint is given.
            return new EmptyState
            {
                Symbol = "M13 2 4 14h7l-1 8 9-12h-7l1-8z",
                Title = model.IsFiltered ? "Скиллы не найдены" : "Пока нет скиллов",
                Message = model.IsFiltered ? null : "Поддерживается файл SKILL.md до 20 МБ.",
            };
        }
        return new SectionScroll
        {
            Content = Ui.Stack(24, model.ShowsUserSection ? UserSection(model) : null,
                model.ShowsBuiltinSection ? BuiltinSection(model) : null),
        };
    }

    private static Control UserSection(SkillsModel model)
    {
        // The count is passed as null until Skills.Value exists, so the header shows no number
        // while nothing has loaded.
        var section = Ui.Stack(12d,
            Parts.GroupHeader("Мои скиллы", model.Skills.Value is null ? null : model.FilteredSkills.Count));
        // Idle is drawn like Loading. The guarded Loaded case must stay before the plain Loaded
        // case, or an empty filtered list would render an empty RowGroup instead of the hint.
        switch (model.Skills.State)
        {
            case LoadState.Loading:
            case LoadState.Idle:
                section.Children.Add(Parts.InlineLoading());
                break;
            case LoadState.Failed:
                // Retry here reloads only the user skills, not both sections.
                section.Children.Add(Parts.InlineFailure(model.Skills.Error ?? "", model.LoadSkillsAsync));
                break;
            case LoadState.Loaded when model.FilteredSkills.Count == 0:
                section.Children.Add(Parts.ListHint(model.UserSectionHint ?? "Скиллы не найдены"));
                break;
            case LoadState.Loaded:
                var list = new RowGroup();
                foreach (var skill in model.FilteredSkills)
                {
                    list.Items.Add(SkillRow(skill, model));
                }
                section.Children.Add(list);
                break;
        }
        return section;
    }

    /// <summary>
    /// Mirrors UserSection, but rows are built inline with a fixed BuiltIn badge and get no enable
    /// switch or action menu.
    /// </summary>
    private static Control BuiltinSection(SkillsModel model)
    {
        var section = Ui.Stack(12d,
            Parts.GroupHeader("Встроенные", model.Builtin.Value is null ? null : model.FilteredBuiltin.Count));
        switch (model.Builtin.State)
        {
            case LoadState.Loading:
            case LoadState.Idle:
                section.Children.Add(Parts.InlineLoading());
                break;
            case LoadState.Failed:
                section.Children.Add(Parts.InlineFailure(model.Builtin.Error ?? "", model.LoadBuiltinAsync));
                break;
            case LoadState.Loaded when model.FilteredBuiltin.Count == 0:
                section.Children.Add(Parts.ListHint(model.BuiltinSectionHint ?? "Встроенные скиллы не найдены"));
                break;
            case LoadState.Loaded:
                var list = new RowGroup();
                foreach (var skill in model.FilteredBuiltin)
                {
                    list.Items.Add(new ListRow
                    {
                        Title = skill.Name,
                        Subtitle = skill.Description,
                        Leading = { Parts.SymbolAvatar("book.closed", 32) },
                        Trailing = { new Badge { Text = SkillSources.Label(SkillSource.BuiltIn) } },
                        Command = new Command(() => model.Open(skill)),
                    });
                }
                section.Children.Add(list);
                break;
        }
        return section;
    }

    /// <summary>
    /// Trailing items are added in order: source badge, optional scripts badge, then either the
    /// failure badge or the enable switch, and last the menu or an empty box.
    /// </summary>
    private static ListRow SkillRow(Skill skill, SkillsModel model)
    {
        var row = new ListRow
        {
            Title = skill.Title,
            Subtitle = skill.Description,
            Leading = { Parts.SymbolAvatar("book.closed", 32) },
            Trailing = { new Badge { Text = SkillSources.Label(model.SourceOf(skill)) } },
            Command = new Command(() => model.Open(skill)),
        };
        if (skill.HasScripts)
        {
            row.Trailing.Add(new Badge { Text = "исполняемый" });
        }
        if (skill.IsFailed)
        {
            // The tooltip carries StatusDetail, or an empty string when there is none.
            row.Trailing.Add(Ui.Tip(new Badge { Text = "Ошибка установки", Tone = KitTone.Danger }, skill.StatusDetail ?? ""));
        }
        else
        {
            // The switch reads skill.IsEnabled; a change runs SetEnabledAsync detached, so the
            // handler returns at once.
            var toggle = Ui.Switch($"Включить скилл {skill.Title}", model, () => skill.IsEnabled, value =>
            {
                Detached.Run(() => model.SetEnabledAsync(skill, value));
            });
            // The switch is disabled while TogglingIds contains this skill's id.
            toggle.IsEnabled = !model.TogglingIds.Contains(skill.Id);
            row.Trailing.Add(toggle);
        }
        // Without management rights an empty 28×28 Border takes the menu's place in the trailing
        // area.
        row.Trailing.Add(model.CanManage(skill) ? SkillMenu(skill, model) : new Border { Width = 28, Height = 28 });
        return row;
    }

    /// <summary>
    /// Each entry only starts a flow in the model; the destructive delete entry sits after a
    /// divider.
    /// </summary>
    private static RowMenu SkillMenu(Skill skill, SkillsModel model) => new($"Действия для скилла {skill.Title}",
        new MenuEntry("Переименовать", () => model.StartRename(skill)),
        new MenuEntry("Поделиться", () => model.StartShare(skill)),
        MenuEntry.Divider,
        new MenuEntry("Удалить", () => model.StartDelete(skill), IsDestructive: true));

    public static Control Card(SkillsModel model)
    {
        // The back command closes the card through the model.
        var page = new Kit.SectionPage { BackCommand = new Command(model.CloseCard) };
        Reactive.Watch(page, model, item =>
        {
            // Title falls back from the user skill's Title to the builtin's Name to a generic
            // label; the subtitle is null when nothing is opened.
            item.Title = model.OpenedSkill?.Title ?? model.OpenedBuiltin?.Name ?? "Скилл";
            item.Subtitle = model.OpenedSkill is { } skill
                ? SkillSources.Label(model.SourceOf(skill))
                : model.OpenedBuiltin is null ? null : SkillSources.Label(SkillSource.BuiltIn);
        });
        page.Actions.Add(Region.Of(model, () => CardActions(model)));
        // Body choice: a user skill gets CardBody, a builtin gets BuiltinBody; otherwise the
        // spinner is shown while the list matching the Opened kind is loading, else a not-found
        // state.
        page.Content = Parts.NoticeHost(model.Context, Region.Of(model, () => model.OpenedSkill is { } skill
            ? new SectionScroll { Content = CardBody(skill, model) }
            : model.OpenedBuiltin is { } builtin ? new SectionScroll { Content = BuiltinBody(builtin) }
            : (model.Opened is OpenedSkill.Builtin ? model.Builtin.IsLoading : model.Skills.IsLoading)
                ? new LoadingState()
                : new EmptyState { Symbol = "bolt.slash", Title = "Скилл не найден или доступ к нему закрыт." }));
        // The sheet layer reuses the same Sheet switch, so sheets started from the card open over
        // it.
        return SheetLayer.Over(page, SheetLayer.For(model, () => model.Sheet, () => Sheet(model)));
    }

    /// <summary>
    /// Returns null when no action applies, so no empty action row is placed in the header.
    /// </summary>
    private static Control? CardActions(SkillsModel model)
    {
        if (model.OpenedSkill is { } skill)
        {
            var row = Ui.Line(8d);
            if (model.CanManage(skill))
            {
                row.Children.Add(SkillMenu(skill, model));
                row.Children.Add(Ui.Button("Новая версия", "secondary", () => model.OpenEditor(skill)));
            }
            if (model.CanAddToChat)
            {
                var add = Ui.Button("Добавить к запросу", "primary", () => model.AddToChat(skill));
                // Adding to the request is offered but disabled when the skill is not usable.
                add.IsEnabled = skill.IsUsable;
                row.Children.Add(add);
            }
            return row.Children.Count == 0 ? null : row;
        }
        // A builtin skill gets only the add button, and only when CanAddToChat allows it.
        if (model.OpenedBuiltin is { } builtin && model.CanAddToChat)
        {
            return Ui.Button("Добавить к запросу", "primary", () => model.AddToChat(builtin));
        }
        return null;
    }

    private static Control CardBody(Skill skill, SkillsModel model)
    {
        var content = Ui.Stack(16d, Purpose(skill.Description),
            Parts.FactList(Facts(skill, model), 150));
        // For an unusable skill a callout explains why: a failed install gets a danger callout
        // with no button, a disabled skill gets a warning with an Enable button that is disabled
        // while IsEnabling is set.
        if (!skill.IsUsable)
        {
            Button? retry = null;
            if (!skill.IsFailed)
            {
                retry = Ui.Button("Включить", "secondary", model.EnableOpenedAsync);
                retry.IsEnabled = !model.IsEnabling;
                retry.HorizontalAlignment = HorizontalAlignment.Left;
            }
            content.Children.Add(Parts.Callout(skill.IsFailed
                    ? "Скилл установлен с ошибкой: добавить его к запросу нельзя."
                    : "Скилл выключен: включите его, чтобы добавить к запросу.",
                skill.IsFailed ? KitTone.Danger : KitTone.Warning, null, retry));
        }
        return Ui.FormColumn(content);
    }

    private static Control BuiltinBody(BuiltinSkill skill) => Ui.FormColumn(Ui.Stack(16d,
        Purpose(skill.Description), Parts.FactList([("Источник", SkillSources.Label(SkillSource.BuiltIn))], 150)));

    /// <summary>
    /// An empty description shows placeholder text in the secondary colour; description is read
    /// without a null check.
    /// </summary>
    private static Control Purpose(string description) => Ui.Stack(8d,
        Ui.GroupLabel("Назначение"),
        Ui.Text(description.Length == 0 ? "Описание не задано" : description, "label",
            description.Length == 0 ? "TextSecondary" : "Text"));

    internal static IReadOnlyList<(string, string)> Facts(Skill skill, SkillsModel model)
    {
        // Ownership is decided against the current user id from the model's context.
        var own = skill.IsOwn(model.Context.CurrentUserId);
        var facts = new List<(string, string)>
        {
            ("Источник", SkillSources.Label(model.SourceOf(skill))),
            ("Владелец", own ? "Вы" : skill.OwnerName ?? "Другой пользователь"),
        };
        // The current user's own skill always shows Owner; for others the row appears only when
        // AccessLevel has a value.
        if ((own ? AccessLevel.Owner : skill.AccessLevel) is { } level)
        {
            facts.Add(("Уровень доступа", AccessLevels.Title(level)));
        }
        if (skill.CreatedAt is { } created)
        {
            facts.Add(("Добавлен", Format.LongDate(created)));
        }
        if (skill.UpdatedAt is { } updated)
        {
            facts.Add(("Обновлён", Format.LongDate(updated)));
        }
        // The inactive status row is added only for skills that are disabled but not failed, since
        // failed skills are flagged elsewhere.
        if (!skill.IsEnabled && !skill.IsFailed)
        {
            facts.Add(("Статус", "Не активен"));
        }
        // The scripts row is always the last fact.
        facts.Add(("Скрипты", skill.HasScripts ? "Содержит исполняемые скрипты" : "Без исполняемых скриптов"));
        return facts;
    }

    public static SheetScaffold UploadSheet(SkillUploadModel model, System.Action onClose)
    {
        // The drop zone accepts the md extension and reports picks and pick failures to the model;
        // its title shows the chosen file name once there is one.
        var field = Reactive.Watch(new FileDropZone(
                "Поддерживается файл SKILL.md до 20 МБ.", new[] { "md" }, model.Select, model.SelectionFailed),
            model, item => item.Title = model.FileName ?? "Перетащите файл сюда или нажмите, чтобы выбрать");
        // The failure callout is rebuilt when Failure changes and omitted when it is null; its
        // links depend on the OpenPlugins and Reupload flags.
        var failure = Region.Keyed(model, () => model.Failure, shown =>
        {
            if (shown is null)
            {
                return null;
            }
            var actions = new DockPanel();
            actions.Children.Add(Ui.Dock(Parts.LinkButton("Закрыть", model.DismissFailure), Dock.Right));
            var links = Ui.Line(12d);
            if (shown.OpenPlugins)
            {
                links.Children.Add(Parts.LinkButton("Перейти в «Плагины»", model.OpenPlugins));
            }
            if (shown.Reupload)
            {
                links.Children.Add(Parts.LinkButton("Исправить и загрузить снова", model.ResetForReupload));
            }
            actions.Children.Add(links);
            return Parts.Callout(shown.Message, KitTone.Danger, null, actions);
        });
        // Submit is enabled from CanSubmit; IsDefault lets the Enter key trigger it.
        var submit = Reactive.Enabled(Ui.Button("Загрузить", "primary", model.SubmitAsync), model, () => model.CanSubmit);
        submit.IsDefault = true;
        var sheet = new SheetScaffold
        {
            Title = "Загрузить скилл",
            Width = 520,
            CloseCommand = new Command(onClose),
            Content = Ui.Stack(12d, field, failure),
        };
        sheet.Footer.Add(Ui.Button("Отмена", "secondary", onClose));
        sheet.Footer.Add(submit);
        return sheet;
    }

    public static SheetScaffold RenameSheet(SkillRenameModel model, System.Action onClose)
    {
        // The field's error text follows model.Error; the hint quotes the technical Name, which
        // renaming leaves unchanged.
        var field = Reactive.Watch(new FormField
        {
            Label = "Название",
            Hint = $"Это название видно в списке и в чате. Чтобы вызвать скилл, напишите в чате «скилл <название>». Техническое имя {model.Skill.Name} не меняется.",
            Content = Reactive.Text(new TextInput { PlaceholderText = "Название скилла" }, model,
                () => model.Title, value => model.Title = value),
        }, model, item => item.Error = model.Error);
        var submit = Reactive.Enabled(Ui.Button("Сохранить", "primary", model.SubmitAsync), model, () => model.CanSubmit);
        submit.IsDefault = true;
        var sheet = new SheetScaffold
        {
            Title = "Переименовать скилл",
            Width = 480,
            CloseCommand = new Command(onClose),
            Content = field,
        };
        sheet.Footer.Add(Ui.Button("Отмена", "secondary", onClose));
        sheet.Footer.Add(submit);
        return sheet;
    }

    public static SheetScaffold DeleteSheet(SkillDeleteModel model, System.Action onClose)
    {
        // The dependent list is rebuilt when Dependents changes: one line per visible workflow,
        // plus a count of workflows the user cannot see when Hidden is above zero.
        var dependents = Region.Keyed(model, () => model.Dependents, dependents =>
        {
            if (dependents is null)
            {
                return null;
            }
            var stack = Ui.Stack(4d);
            foreach (var workflow in dependents.Workflows)
            {
                stack.Children.Add(Ui.Text("• " + workflow.Name, "label", "Text"));
            }
            if (dependents.Hidden > 0)
            {
                stack.Children.Add(Ui.Text($"Ещё воркфлоу, недоступных вам: {dependents.Hidden}", "caption", "TextSecondary", false, false));
            }
            return stack;
        });
        // The confirm message switches to a warning when dependents are known, and the list above
        // is passed as details; confirming runs ConfirmAsync detached.
        return Sheets.Confirm("Удаление скилла", model, () => new Sheets.ConfirmState(
                model.Dependents is null
                    ? $"Удалить скилл «{model.Skill.Title}»? Это действие нельзя отменить."
                    : "Скилл используется в воркфлоу, в том числе в черновиках. После удаления они не смогут его вызвать:",
                model.ConfirmTitle, model.IsDeleting, model.Error),
            () => Detached.Run(model.ConfirmAsync), onClose, details: dependents);
    }
}
