/*
 * Builds the integrations tab and the sheets that act on one integration. Tab puts a toolbar with
 * the catalog switch and a search box above a region that rebuilds Content from IntegrationsModel.
 * Content chooses a full-page loading, error or empty state before it falls back to installed rows
 * and catalog rows. Each installed Row can carry a retry, an enable switch and a RowMenu whose
 * entries rename, edit parameters, delete or open the integration. Sheet turns the model's current
 * IntegrationsSheet into the matching sheet, and dismissing it sets Sheet back to null.
 */
using System.ComponentModel;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Zenvivia.Core.Customization;
using Zenvivia.UI.Kit;
using Button = Avalonia.Controls.Button;

namespace Zenvivia.UI.Customization;

/// <summary>
/// The Интеграции section: installed integrations, the catalog of available ones, their detail page and sheets.
/// </summary>
internal static partial class IntegrationsViews
{
    /// <summary>
    /// The catalog tabs and the search field write back into Catalog and Query. The content region
    /// below is rebuilt from the model.
    /// </summary>
    public static Control Tab(IntegrationsModel model)
    {
        var toolbar = Parts.TabToolbar(
        [
            Ui.Tabs(model, () => model.Catalog, value => model.Catalog = value,
                [(IntegrationCatalog.Available, "Доступные"), (IntegrationCatalog.Installed, "Установленные")]),
            Reactive.Text(new SearchField { PlaceholderText = "Поиск интеграций" }, model, () => model.Query, value => model.Query = value),
        ]);
        var page = new DockPanel();
        page.Children.Add(Ui.Dock(toolbar, Dock.Top));
        page.Children.Add(Region.Of(model, () => Content(model)));
        return page;
    }

    /// <summary>The sheet the model currently asks for, or null.</summary>
    public static Control? Sheet(IntegrationsModel model)
    {
        // Every sheet is closed by setting Sheet to null, so each case gets the same dismiss
        // action.
        void Dismiss() => model.Sheet = null;
        return model.Sheet switch
        {
            IntegrationsSheet.Form form => IntegrationFormSheet.Create(form.Model, Dismiss),
            IntegrationsSheet.Rename rename => RenameSheet(rename.Model, Dismiss),
            IntegrationsSheet.Secret secret => SecretEditSheet(secret.Model, Dismiss),
            IntegrationsSheet.Delete delete => DeleteSheet(
                delete.Integration.DisplayName,
                () => Detached.Run(() => model.DeleteAsync(delete.Integration)),
                Dismiss,
                model,
                () => model.IsDeleting),
            _ => null,
        };
    }

    /// <summary>
    /// The destructive confirmation sheet for deleting an integration.
    /// </summary>
    public static SheetScaffold DeleteSheet(string name, Action onConfirm, Action onCancel, INotifyPropertyChanged? source = null, Func<bool>? isBusy = null) =>
        Sheets.Confirm(
            $"Удалить интеграцию «{name}»?",
            source,
            () => new Sheets.ConfirmState(
                "Подключение и его сохранённые данные доступа будут удалены. Агенты и скиллы больше не смогут пользоваться этой интеграцией.",
                "Удалить",
                isBusy?.Invoke() == true),
            onConfirm,
            onCancel);

    /// <summary>
    /// The checks run in a fixed order. Loading wins first. Next comes a full-page error for the
    /// installed list, shown on the Installed tab or when the catalog failed as well. The empty
    /// state is shown only when there is no error at all.
    /// </summary>
    private static Control Content(IntegrationsModel model)
    {
        var showCatalogError = model.Catalog == IntegrationCatalog.Available && model.CatalogItems.Error is not null;
        if (model.IsLoading)
        {
            return new LoadingState();
        }

        // Example: the Available tab is selected and both lists failed. showCatalogError is true,
        // so the installed error takes the whole page and its retry reloads both through
        // ReloadAsync.
        if (model.Installed.Error is not null && (model.Catalog == IntegrationCatalog.Installed || showCatalogError))
        {
            return new ErrorState { Message = model.Installed.Error!, RetryCommand = new Design.Command(() => Detached.Run(model.ReloadAsync)) };
        }

        if (model.EmptyHint is { } hint && model.Installed.Error is null && !showCatalogError)
        {
            return new EmptyState { Symbol = "square.grid.2x2", Title = hint };
        }

        var column = Ui.Stack(24);
        // Reaching this line with an installed error means the Available tab is selected and the
        // catalog loaded. The installed failure is then shown inline above the catalog rows.
        if (model.Installed.Error is { } catalogError)
        {
            column.Children.Add(Parts.InlineFailure(catalogError, model.LoadInstalledAsync));
        }

        if (model.FilteredInstalled.Count > 0)
        {
            var installedRows = new RowGroup();
            foreach (var integration in model.FilteredInstalled)
            {
                installedRows.Items.Add(Row(integration, model));
            }
            column.Children.Add(Ui.Stack(12, Parts.GroupHeader("Установленные", model.FilteredInstalled.Count), installedRows));
        }

        // An installed error would have returned above, so this inline catalog failure only
        // appears when the installed list loaded.
        if (showCatalogError)
        {
            column.Children.Add(Parts.InlineFailure(model.CatalogItems.Error!, model.LoadCatalogAsync));
        }

        if (model.FilteredProducts.Count > 0)
        {
            var catalogRows = new RowGroup();
            foreach (var product in model.FilteredProducts)
            {
                var row = new ListRow { Title = product.Title, Subtitle = product.Description };
                // Catalog rows can be clicked and show a plus icon only when CanConnect is true.
                row.Command = model.CanConnect ? new Design.Command(() => model.StartConnect(product)) : null;
                row.Leading.Add(Parts.SymbolAvatar("square.grid.2x2"));
                if (model.CanConnect)
                {
                    row.Trailing.Add(Ui.Icon("plus"));
                }

                catalogRows.Items.Add(row);
            }

            column.Children.Add(Ui.Stack(12, Parts.GroupHeader("Доступные", model.FilteredProducts.Count), catalogRows));
        }

        return new Zenvivia.UI.Kit.SectionScroll { Content = column };
    }

    /// <summary>
    /// The subtitle shows the card error when there is one and the status label otherwise. A card
    /// error also adds a retry button.
    /// </summary>
    private static ListRow Row(Integration integration, IntegrationsModel model)
    {
        var row = new ListRow
        {
            Title = integration.DisplayName,
            Subtitle = model.CardError(integration) ?? model.StatusLabel(integration),
            Command = new Design.Command(() => model.Open(integration)),
        };
        row.Leading.Add(Parts.SymbolAvatar("square.grid.2x2"));

        if (model.CardError(integration) is not null)
        {
            row.Trailing.Add(Ui.Button("Повторить", "secondary", () => model.LoadCardAsync(integration.Id)));
        }

        // Without actions the row keeps only its title, subtitle, avatar and any retry, with no
        // switch and no menu.
        if (model.ActionsFor(integration) is not { } actions)
        {
            return row;
        }

        if (actions.CanToggle)
        {
            var toggle = Ui.Switch($"Включить интеграцию {integration.DisplayName}", model, () => integration.IsEnabled, value => Detached.Run(() => model.SetEnabledAsync(integration, value)));
            // The switch is disabled while this integration's id is in TogglingIds, so a second
            // toggle cannot start before the first one ends.
            toggle.IsEnabled = !model.TogglingIds.Contains(integration.Id);
            row.Trailing.Add(toggle);
        }

        var menu = Menu(integration, model, actions, model.TelegramLoginTitle(integration));
        if (menu is not null)
        {
            row.Trailing.Add(menu);
        }

        return row;
    }

    /// <summary>
    /// The row actions shared by the list and the detail header.
    /// </summary>
    private static RowMenu? Menu(Integration integration, IntegrationsModel model, IntegrationActions actions, string? loginTitle)
    {
        // The entries are added in a fixed order: rename, sign-in, edit parameters, and last
        // delete, which is set apart by a divider and marked destructive. The menu is null when no
        // entry applies.
        var entries = new List<MenuEntry>();
        if (actions.CanRename)
        {
            entries.Add(new MenuEntry("Переименовать", () => model.StartRename(integration)));
        }

        // The sign-in entry opens the detail page, which shows the flow and its retry.
        if (loginTitle is not null)
        {
            entries.Add(new MenuEntry(loginTitle, () => model.Open(integration)));
        }

        if (actions.CanEditSecret)
        {
            entries.Add(new MenuEntry("Изменить параметры", () => model.StartSecretEdit(integration)));
        }

        if (actions.CanDelete)
        {
            entries.Add(MenuEntry.Divider);
            entries.Add(new MenuEntry("Удалить", () => model.StartDelete(integration), IsDestructive: true));
        }

        return entries.Count == 0 ? null : new RowMenu($"Действия для интеграции {integration.DisplayName}", [.. entries]);
    }

    /// <summary>
    /// The title field shows the model's error. Save is enabled by CanSubmit and is the default
    /// button, so Enter submits the form.
    /// </summary>
    public static SheetScaffold RenameSheet(IntegrationRenameModel model, Action onClose)
    {
        var title = Reactive.Watch(
            new FormField { Label = "Название", Content = Reactive.Text(new TextInput { PlaceholderText = "Название интеграции" }, model, () => model.Title, value => model.Title = value) },
            model,
            item => item.Error = model.Error);
        var save = Reactive.Enabled(Ui.Button("Сохранить", "primary", model.SubmitAsync), model, () => model.CanSubmit);
        save.IsDefault = true;

        var scaffold = new SheetScaffold
        {
            Title = "Переименовать интеграцию",
            Width = 480,
            CloseCommand = new Design.Command(onClose),
            Content = title,
        };
        scaffold.Footer.Add(Ui.Button("Отмена", "secondary", onClose));
        scaffold.Footer.Add(save);
        return scaffold;
    }

    /// <summary>The sheet that replaces stored connection parameters; empty fields keep their values.</summary>
    public static SheetScaffold SecretEditSheet(SecretEditModel model, Action onClose)
    {
        var column = Ui.Stack(16);
        // An error callout appears only while ErrorMessage is not null. It is rebuilt only when
        // that message changes.
        column.Children.Add(Region.Keyed(model, () => model.ErrorMessage, error => error is null ? null : Parts.Callout(error, KitTone.Danger)));
        column.Children.Add(Parts.InlineNote("Сохранённые значения не показываются. Заполните только те поля, которые хотите заменить.", KitTone.Neutral));

        foreach (var field in model.Fields)
        {
            // Each field is a masked input whose text and error are read per field from the model.
            // The placeholder says that leaving it empty keeps the stored value.
            var input = Reactive.Text(new TextInput { PlaceholderText = "Оставьте пустым, чтобы не менять", IsSecure = true }, model, () => model.Text(field), value => model.SetText(value, field));
            var form = Reactive.Watch(
                new FormField { Label = field.Label, Hint = field.Hint, Content = input },
                model,
                item => item.Error = model.Error(field));
            var stack = Ui.Stack(6, form);
            // A link button is added under the field only when the model gives a label and an
            // address for it.
            if (model.Link(field) is (var label, var uri))
            {
                stack.Children.Add(Left(Parts.LinkButton(label, () => model.Open(uri))));
            }

            column.Children.Add(stack);
        }

        var save = Reactive.Enabled(Ui.Button("Сохранить", "primary", model.SubmitAsync), model, () => model.CanSubmit);
        save.IsDefault = true;

        var scaffold = new SheetScaffold
        {
            Title = model.Title,
            Width = 520,
            CloseCommand = new Design.Command(() => { if (!model.IsSaving) onClose(); }),
            Content = column,
        };
        scaffold.Footer.Add(Reactive.Enabled(Ui.Button("Отмена", "secondary", onClose), model, () => !model.IsSaving));
        scaffold.Footer.Add(save);
        return scaffold;
    }

    /// <summary>
    /// Aligns the control to the left and returns the same instance, so the call can be nested
    /// directly inside a builder expression.
    /// </summary>
    internal static T Left<T>(T control) where T : Control
    {
        control.HorizontalAlignment = HorizontalAlignment.Left;
        return control;
    }
}
