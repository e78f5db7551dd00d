/*
 * Renders the collection-creation sheet entirely in code rather than in markup. The constructor
 * puts a template for CollectionFormSheet at the front of the view's data templates, and that
 * template calls the static builder to make a fresh control tree. Every field, button and text in
 * the tree is bound by property path, with no explicit source, so the bindings resolve against the
 * CollectionFormSheet that the template receives as its data context. The sheet model owns all
 * state, including saving, idle, error and the description counter, so the view keeps nothing of
 * its own.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Zenvivia.UI.Kit;

namespace Zenvivia.UI.Knowledge;

// Лист формы создания коллекции (SheetScaffold внутри). Подвал ничего не
// считает: счётчик символов описания приходит из модели листа.
public partial class KnowledgeSheetView : UserControl
{
    /// <summary>
    /// Avalonia searches DataTemplates in order and uses the first one that matches, so inserting
    /// at index 0 lets this builder win over any .axaml template that would also match a
    /// CollectionFormSheet.
    /// </summary>
    public KnowledgeSheetView()
    {
        InitializeComponent();
        // The collection form is drawn by its builder; the other sheets by the templates in the .axaml.
        DataTemplates.Insert(0, new FuncDataTemplate<CollectionFormSheet>((_, _) => BuildCollectionFormSheet()));
    }

    /// <summary>
    /// This is the items panel for the hint list, giving 4 px between rows, tighter than the 8 px
    /// between the blocks of the hints section.
    /// </summary>
    private static Panel BuildHintsPanel() => new StackPanel { Spacing = 4 };

    /// <summary>
    /// Builds one hint row: a fixed bullet docked on the left, with the wrapping text filling the
    /// rest of the width.
    /// </summary>
    private static Control BuildHintRow()
    {
        var row = new DockPanel();
        var bullet = new TextBlock { Classes = { "caption", "secondary" }, Text = "•", Margin = new Thickness(0, 0, 8, 0) };
        DockPanel.SetDock(bullet, Dock.Left);
        row.Children.Add(bullet);
        var text = new TextBlock { Classes = { "caption", "secondary" }, TextWrapping = TextWrapping.Wrap };
        // A Binding with no path binds to the data context itself, which here is the hint string
        // the ItemsControl passes to this row.
        text.Bind(TextBlock.TextProperty, new Binding());
        row.Children.Add(text);
        return row;
    }

    /// <summary>
    /// This runs once for each time the template builds, so every displayed sheet gets its own
    /// controls, with the bindings resolving against that sheet's model.
    /// </summary>
    internal static Control BuildCollectionFormSheet()
    {
        var scaffold = new SheetScaffold { Width = 540, Height = 590 };
        scaffold.Bind(SheetScaffold.TitleProperty, new Binding("Title"));
        scaffold.Bind(SheetScaffold.SubtitleProperty, new Binding("Subtitle"));
        scaffold.Bind(SheetScaffold.CloseCommandProperty, new Binding("CloseCommand"));

        // Подвал: индикатор занятости, «Отмена» и основная кнопка.
        var spinner = new BusySpinner();
        // The spinner is shown only while IsSaving is true.
        spinner.Bind(IsVisibleProperty, new Binding("IsSaving"));
        scaffold.Footer.Add(spinner);

        var cancel = new Button { Classes = { "secondary" }, Content = "Отмена" };
        cancel.Bind(Button.CommandProperty, new Binding("CloseCommand"));
        // IsIdle gates Cancel, Submit and both inputs, so nothing can be edited or triggered again
        // while a save is running.
        cancel.Bind(IsEnabledProperty, new Binding("IsIdle"));
        scaffold.Footer.Add(cancel);

        var submit = new Button { Classes = { "primary" } };
        submit.Bind(ContentControl.ContentProperty, new Binding("SubmitTitle"));
        submit.Bind(Button.CommandProperty, new Binding("SubmitCommand"));
        submit.Bind(IsEnabledProperty, new Binding("IsIdle"));
        // As the default button, Submit is activated when Enter is pressed inside the sheet.
        submit.IsDefault = true;
        scaffold.Footer.Add(submit);

        var body = new StackPanel { Spacing = 16 };
        scaffold.Content = body;

        // Название.
        var nameField = new FormField { Label = "Название *" };
        nameField.Bind(FormField.ErrorProperty, new Binding("NameError"));
        var nameInput = new TextInput();
        nameInput.Bind(TextBox.TextProperty, new Binding("Name"));
        nameInput.PlaceholderText = "Регламенты отдела продаж";
        nameInput.Bind(IsEnabledProperty, new Binding("IsIdle"));
        nameField.Content = nameInput;
        body.Children.Add(nameField);

        // Описание со счётчиком символов.
        var descriptionBlock = new StackPanel { Spacing = 6 };
        body.Children.Add(descriptionBlock);

        var descriptionField = new FormField { Label = "Описание" };
        var descriptionInput = new TextArea();
        descriptionInput.Bind(TextBox.TextProperty, new Binding("Description"));
        descriptionInput.PlaceholderText = "Что внутри, когда обращаться, чего тут нет";
        descriptionInput.Bind(IsEnabledProperty, new Binding("IsIdle"));
        descriptionField.Content = descriptionInput;
        descriptionBlock.Children.Add(descriptionField);

        var counter = new TextBlock { Classes = { "caption", "tertiary" } };
        counter.Bind(TextBlock.TextProperty, new Binding("Counter"));
        // The OpenType "tnum" feature gives digits equal widths, so the right-aligned counter does
        // not shift as the number changes.
        counter.FontFeatures = new FontFeatureCollection { FontFeature.Parse("tnum") };
        counter.HorizontalAlignment = HorizontalAlignment.Right;
        descriptionBlock.Children.Add(counter);

        // Подсказки к описанию.
        var hints = new StackPanel { Spacing = 8 };
        body.Children.Add(hints);

        hints.Children.Add(new TextBlock
        {
            Classes = { "caption", "secondary" },
            TextWrapping = TextWrapping.Wrap,
            Text = "Опишите, для чего нужна эта коллекция и как нейронке использовать ее материалы. Например:"
        });

        var hintList = new ItemsControl
        {
            ItemsSource = CollectionFormSheet.HintItems,
            ItemsPanel = new FuncTemplate<Panel?>(() => BuildHintsPanel()),
            ItemTemplate = new FuncDataTemplate<string>((_, _) => BuildHintRow())
        };
        hints.Children.Add(hintList);

        hints.Children.Add(new TextBlock
        {
            Classes = { "caption", "secondary" },
            Text = "Короткий пример:"
        });

        hints.Children.Add(new TextBlock
        {
            Classes = { "caption", "secondary" },
            TextWrapping = TextWrapping.Wrap,
            Text = "«Коллекция содержит внутренние регламенты отдела продаж. Используй ее для ответов о правилах работы с клиентами, этапах сделки и требованиях к заполнению CRM. Если информации в документах нет, прямо сообщи об этом.»"
        });

        // Ошибка формы.
        var error = new TextBlock { Classes = { "kbError" } };
        error.Bind(TextBlock.TextProperty, new Binding("Error"));
        // The text and the visibility of the error are bound separately, so the model's HasError
        // alone decides whether the error line takes up space.
        error.Bind(IsVisibleProperty, new Binding("HasError"));
        body.Children.Add(error);

        return scaffold;
    }
}
