/*
 * Builds the sheet for connecting an integration account, driven entirely by an
 * IntegrationFormModel. Create puts an error banner, a body and a footer inside Region.Keyed
 * regions, each keyed on a tuple of model values, so the controls shown follow the model's stage,
 * step and product. Body and Footer branch on the same values: a Google or Telegram stage replaces
 * the form, and otherwise the main step or the services step is shown. Input controls are bound
 * through Reactive.Text and Reactive.Watch, so edits are written to the model and later model
 * updates flow back into the controls.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Zenvivia.Core.Customization;
using Zenvivia.UI.Design;
using Zenvivia.UI.Kit;

namespace Zenvivia.UI.Customization;

/// <summary>Шит формы подключения аккаунта интеграции.</summary>
internal static class IntegrationFormSheet
{
    public static SheetScaffold Create(IntegrationFormModel model, Action onClose)
    {
        // A danger callout is shown only while ErrorMessage is non-null; null yields no banner
        // content.
        var banner = Region.Keyed(model, () => model.ErrorMessage, text => text is null ? null : Parts.Callout(text, KitTone.Danger));
        // AccountEmail is part of the key because SecretFieldView adds an account note from it,
        // and that note would not appear without a rebuild.
        var body = Region.Keyed(model, () => (model.Stage, model.IsOnServicesStep, model.Product, model.RequiresUrl, model.AccountEmail),
            _ => Body(model));

        var sheet = new SheetScaffold
        {
            Width = 540,
            Height = 640,
            CloseCommand = new Command(() => { if (!model.IsSubmitting) onClose(); }, null),
            Content = Ui.Stack(16, banner, body)
        };

        // Watch returns the watched control, so the result is reassigned; the title is refreshed
        // on each model update.
        sheet = Reactive.Watch(sheet, model, item => item.Title = model.Title);
        // The key includes IsSubmitting and HasServicesStep, so button enablement and the
        // Next/Connect choice are rebuilt when either changes.
        sheet.Footer.Add(Region.Keyed(model,
            () => (model.Stage, model.IsOnServicesStep, model.HasServicesStep, model.IsSubmitting),
            _ => Footer(model, onClose)));
        return sheet;
    }

    // MARK: Body

    static Control Body(IntegrationFormModel model)
    {
        switch (model.Stage)
        {
            case IntegrationFormStage.Google google:
                // LoadAsync is started without awaiting each time the body is built for this
                // stage, which includes each rebuild of the keyed region.
                Detached.Run(google.Model.LoadAsync);
                return Ui.Stack(16, Ui.GroupLabel("Аккаунт Google"), IntegrationsViews.GoogleConnection(google.Model));
            case IntegrationFormStage.Telegram telegram:
                Detached.Run(telegram.Model.LoadAsync);
                return Ui.Stack(16, Ui.GroupLabel("Аккаунт Telegram"), IntegrationsViews.TelegramLogin(telegram.Model, isPrimary: true));
        }
        return model.IsOnServicesStep ? ServicesStep(model) : MainStep(model);
    }

    static Control Footer(IntegrationFormModel model, Action onClose)
    {
        var bar = Ui.Line(8);
        switch (model.Stage)
        {
            // In the Google stage the only action is Close, marked as default so it also answers
            // the default key.
            case IntegrationFormStage.Google:
                var done = Ui.Button("Закрыть", "primary", onClose);
                done.IsDefault = true;
                bar.Children.Add(done);
                return bar;

            case IntegrationFormStage.Telegram:
                bar.Children.Add(Ui.Button("Закрыть", "secondary", onClose));
                return bar;
        }

        // On the services step this button returns to the main step; on the main step it closes
        // the sheet.
        var back = model.IsOnServicesStep
            ? Ui.Button("Назад", "secondary", model.BackToMain)
            : Ui.Button("Отмена", "secondary", onClose);
        back.IsEnabled = !model.IsSubmitting;

        // For example, with HasServicesStep true the main step shows "Далее" and the services step
        // shows "Подключить"; with no services step the main step submits directly.
        var forward = model.HasServicesStep && !model.IsOnServicesStep
            ? Ui.Button("Далее", "primary", model.GoToServicesAsync)
            : Ui.Button("Подключить", "primary", model.SubmitAsync);
        forward.IsEnabled = !model.IsSubmitting;
        forward.IsDefault = true;

        bar.Children.Add(back);
        bar.Children.Add(forward);
        return bar;
    }

    // MARK: Fields

    static FormField Field(IntegrationFormModel model, string label, Control input,
        Func<string?>? error = null, Func<string?>? hint = null)
    {
        var field = new FormField { Label = label, Content = input };
        // Error and hint are re-read on every model update, so validation messages appear as soon
        // as the model reports them.
        return Reactive.Watch(field, model, item =>
        {
            item.Error = error?.Invoke();
            item.Hint = hint?.Invoke();
        });
    }

    static Control MainStep(IntegrationFormModel model)
    {
        var stack = Ui.Stack(16);

        // The product picker appears only when the model has no fixed product.
        if (model.FixedProduct is null)
        {
            var select = new MenuField
            {
                Options = [.. model.Products.Select(product => new MenuOption(product.Id, product.Title))],
                Placeholder = "Не выбрано",
                AccessibilityLabel = "Интеграция",
                OnSelect = value => model.SelectedProductId = value
            };
            // The selection is pushed back from SelectedProductId so the menu stays in line with
            // the model.
            var selectRow = Reactive.Watch(select, model, item => item.Selection = model.SelectedProductId);
            stack.Children.Add(Field(model, "Интеграция", selectRow, () => model.Error("product")));
        }

        // The placeholder is watched separately because NamePlaceholder can change with the
        // selected product.
        var name = Reactive.Watch(Reactive.Text(new TextInput(), model, () => model.Name, value => model.Name = value),
            model, input => input.PlaceholderText = model.NamePlaceholder);
        stack.Children.Add(Field(model, "Название", name, () => model.Error("name")));

        if (model.RequiresUrl)
        {
            var url = Reactive.Text(new TextInput { PlaceholderText = "Введите url" },
                model, () => model.Url, value => model.Url = value);
            stack.Children.Add(Field(model, model.UrlLabel, url,
                () => model.Error("url"), () => model.UrlWarning));
        }

        if (model.IsFolderProduct)
        {
            var folder = Reactive.Text(new TextInput { PlaceholderText = "Введите ID каталога" },
                model, () => model.FolderId, value => model.FolderId = value);
            stack.Children.Add(Ui.Stack(6,
                Field(model, "ID каталога", folder, () => model.Error("folder")),
                Help(model, IntegrationHelp.Folder)));
        }

        if (model.IsCloudFolderProduct)
        {
            var cloud = Reactive.Text(new TextInput { PlaceholderText = "Необязательно" },
                model, () => model.CloudId, value => model.CloudId = value);
            stack.Children.Add(Field(model, "ID облака", cloud));
        }

        // With a SecretForm, the product's own fields replace the single token input of the else
        // branch.
        if (model.SecretForm is { } form)
        {
            foreach (var field in form.MainFields)
                stack.Children.Add(SecretFieldView(model, field, form));

            if (form.SetupNotice is { } notice)
            {
                // The link button is added only when LinkUrl parses as an absolute URI; otherwise
                // the callout has no action.
                var action = Uri.TryCreate(notice.LinkUrl, UriKind.Absolute, out var url)
                    ? IntegrationsViews.Left(Parts.LinkButton(notice.LinkTitle, () => model.Open(url), "arrow.up.right"))
                    : null;
                stack.Children.Add(Parts.Callout(notice.Text, KitTone.Neutral, notice.Title, action));
            }

            if (model.Product?.WriteEnvKey is not null)
            {
                stack.Children.Add(Toggle(model, "Разрешить изменения в Директе",
                    "Ставки, бюджеты, остановка кампаний и ключевые слова. Без этого агент только читает данные Директа.",
                    () => model.AllowWrite, value => model.AllowWrite = value));
            }
        }
        else
        {
            // Cloud folder products take a multi-line JSON key in a TextArea; other products get a
            // masked single-line input.
            var token = model.IsCloudFolderProduct
                ? (TextBox)new TextArea { PlaceholderText = "{\"id\": \"...\", \"service_account_id\": \"...\", \"private_key\": \"...\"}" }
                : new TextInput { PlaceholderText = model.IsFolderProduct ? "Введите API-ключ" : "Введите токен", IsSecure = true };
            // The bound control is the same token instance that is passed to Field, so the
            // returned value is not needed.
            Reactive.Text(token, model, () => model.Token, value => model.Token = value);
            stack.Children.Add(Ui.Stack(6,
                Field(model, model.TokenLabel, token, () => model.Error("token")),
                model.TokenHelp is { } topic ? Help(model, topic) : null));
        }

        stack.Children.Add(Parts.InlineNote(model.StorageNote, KitTone.Neutral));
        return stack;
    }

    static Control ServicesStep(IntegrationFormModel model)
    {
        var stack = Ui.Stack(16);
        // Without a services step in the secret form, the step renders as an empty stack.
        if (model.SecretForm is not { ServicesStep: { } step } form) return stack;

        stack.Children.Add(Ui.GroupLabel(form.ServicesTitle));
        stack.Children.Add(Parts.InlineNote(step.Description, KitTone.Neutral));
        foreach (var field in form.ServiceFields)
            stack.Children.Add(SecretFieldView(model, field, form));

        stack.Children.Add(Parts.InlineNote(step.LaterNote, KitTone.Neutral));
        return stack;
    }

    static HelpDisclosure Help(IntegrationFormModel model, HelpTopic topic)
    {
        // A missing or non-absolute link URL becomes null.
        return new HelpDisclosure(
            topic.Title,
            topic.Steps,
            topic.LinkTitle,
            topic.LinkUrl is not null && Uri.TryCreate(topic.LinkUrl, UriKind.Absolute, out var link) ? link : null,
            model.Open);
    }

    /// <summary>Тумблер, привязанный ко второму направлению: читает и записывает значение на каждое
    /// обновление модели, ползунок перерисовывается только при реальной смене.</summary>
    static ToggleRow Toggle(IntegrationFormModel model, string title, string detail,
        Func<bool> read, Action<bool> write)
    {
        // The initial state comes from read. In the handler, the model is written only when the
        // toggle differs from it. For example, when the model already holds true and the watcher
        // sets IsOn to true, the handler sees no difference and does not call write.
        var row = new ToggleRow { Title = title, Detail = detail, IsOn = read() };
        row.PropertyChanged += (_, change) =>
        {
            if (change.Property == ToggleRow.IsOnProperty && row.IsOn != read()) write(row.IsOn);
        };
        return Reactive.Watch(row, model, item => { if (item.IsOn != read()) item.IsOn = read(); });
    }

    static Control SecretFieldView(IntegrationFormModel model, SecretField field, SecretForm form)
    {
        Control input;
        // Toggles return directly, without the label, hint, account note or help wrapping that the
        // other inputs get.
        if (field.Control.IsToggle)
            return Toggle(model, field.Label, field.Description, () => model.Flag(field), value => model.SetFlag(value, field));

        // Text controls with Select format fall through to the menu branch, just like non-text
        // controls.
        if (field.Control.IsText && field.Format != SecretFormat.Select)
        {
            input = Reactive.Text(new TextInput { PlaceholderText = field.Placeholder, IsSecure = field.IsSecure },
                model, () => model.Text(field), value => model.SetText(value, field));
        }
        else
        {
            var select = new MenuField
            {
                Options = [.. model.Options(field).Select(option => new MenuOption(option.Value, option.Label))],
                Placeholder = field.Placeholder.Length == 0 ? "Не выбрано" : field.Placeholder,
                AccessibilityLabel = field.Label,
                OnSelect = value => model.SetText(value, field)
            };
            // An empty stored value maps to no selection, so the placeholder shows instead of an
            // unmatched option.
            input = Reactive.Watch(select, model, menu => menu.Selection = model.Text(field).Length == 0 ? null : model.Text(field));
        }

        // Errors for secret fields are looked up by IntegrationFormField.Secret of the field key,
        // not by a plain field name.
        var label = Field(model, field.Label, input, () => model.Error(IntegrationFormField.Secret(field.Key)),
            () => field.Hint);

        var stack = Ui.Stack(6, label);
        // The account email note is attached only under the field named by the form's
        // AccountOfField, and only once an email is known.
        if (field.Key == form.AccountField?.AccountOfField && model.AccountEmail is { } email)
            stack.Children.Add(Parts.InlineNote("Аккаунт: " + email, KitTone.Success));

        if (model.Link(field) is { } link)
            stack.Children.Add(IntegrationsViews.Left(Parts.LinkButton(link.Item1, () => model.Open(link.Item2), "arrow.up.right")));

        // The form's help block is shown only under the one field whose key it names.
        if (form.Help is { } help && help.FieldKey == field.Key)
            stack.Children.Add(new HelpDisclosure(help.Title, help.Steps));

        return stack;
    }
}
