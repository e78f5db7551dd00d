/*
 * Shared base for transcriber sheets. Create turns a TranscriberSheet case into its view, passing
 * the current meeting detail or calendar where the case needs one. It returns null when that
 * object is missing or the case is not listed. Each subclass builds its form in Update, and
 * Refresh reruns Update while keeping focus. Show and Field detach controls from their old parents
 * first, so the same input controls can go into freshly built containers on every rebuild.
 */
using System.Linq;
using Avalonia.Controls;
using Avalonia.Layout;
using Zenvivia.UI.Design;
using Zenvivia.UI.Kit;

namespace Zenvivia.UI.Transcriber;

internal abstract class SheetView : SheetScaffold
{
    protected SheetView(TranscriberModel model)
    {
        Model = model;
        CloseCommand = new Command(Close);
        Content = Body;
    }

    protected TranscriberModel Model { get; }
    protected StackPanel Body { get; } = new() { Spacing = 16 };
    /// <summary>
    /// Subclasses get the styling defined for SheetScaffold rather than a style looked up by their
    /// own type.
    /// </summary>
    protected override System.Type StyleKeyOverride => typeof(SheetScaffold);

    public static SheetView? Create(TranscriberModel model, TranscriberSheet sheet)
    {
        SheetView? view = sheet switch
        {
            TranscriberSheet.Create => new CreateMeetingSheet(model),
            TranscriberSheet.Requests => new AccessRequestsSheet(model),
            TranscriberSheet.ManageScheduled => new ScheduledMeetingsSheet(model),
            TranscriberSheet.Rename value => new RenameMeetingSheet(model, value.Meeting),
            TranscriberSheet.EditSchedule value => new EditScheduleSheet(model, value.Meeting),
            TranscriberSheet.Delete value => new DeleteMeetingSheet(model, value.Meeting),
            TranscriberSheet.Recipients value => new RecipientListSheet(model, value.Meeting),
            TranscriberSheet.MeetingRecipients when model.Detail is { } detail => new MeetingRecipientsSheet(model, detail, null, false),
            TranscriberSheet.Participant value when model.Detail is { } detail => new ParticipantEditorSheet(model, detail, value.Speaker),
            TranscriberSheet.SummaryGenerate when model.Detail is { } detail => new SummaryGenerateSheet(model, detail),
            TranscriberSheet.CalendarEvent when model.Calendar is { } calendar => new CalendarEventSheet(model, calendar),
            _ => null
        };
        // Each view fills itself once on creation, before it is shown.
        view?.Update();
        return view;
    }

    public abstract void Update();

    protected void Refresh() => Ui.KeepingFocus(this, Update);

    protected virtual void Close() => Model.Sheet = null;

    protected void Show(params Control[] items)
    {
        // Old children are detached one by one, including the inputs inside old FormFields,
        // because Avalonia lets a control have only one parent and reused inputs must be free to
        // join the new children.
        foreach (var item in Body.Children.ToList()) Release(item);
        Body.Children.Clear();
        // OfType drops null entries, so callers may pass optional items as null.
        Body.Children.AddRange(items.OfType<Control>());
    }

    protected void ShowFooter(params Control[] buttons)
    {
        Footer.Clear();
        Footer.AddRange(buttons.OfType<Control>());
    }

    protected Control? Error()
    {
        var error = Model.SheetError;
        return error is null ? null : Ui.InlineNotice(error, Core.Transcriber.MeetingTone.Danger);
    }

    protected static FormField Field(string label, Control input, string? hint = null, string? error = null)
    {
        // The input may still sit in the FormField built by the previous Update, so it is detached
        // before being wrapped again.
        Release(input);
        return new FormField { Label = label, Hint = hint, Error = error, Content = input };
    }

    protected static void Release(Control control)
    {
        switch (control.Parent)
        {
            case Panel value: value.Children.Remove(control); break;
            case ContentControl value: value.Content = null; break;
            case Decorator value: value.Child = null; break;
        }
        if (control is FormField field) field.Content = null;
    }

    protected static Button Primary(object content, System.Func<System.Threading.Tasks.Task> action, bool isEnabled = true)
    {
        var button = Ui.Button(content, "primary", action, isEnabled);
        button.IsDefault = true;
        return button;
    }

    protected Button Secondary(string title, System.Action action, bool isEnabled = true) =>
        Ui.Button(title, "secondary", action, isEnabled);

    protected static TextBlock Note(string text) => Ui.Text(text, "label", "TextSecondary", wrap: true);

    protected static void OnText(TextBox box, System.Action<string> changed) =>
        box.PropertyChanged += (_, change) =>
        {
            // Null text reaches the handler as an empty string; text set from code fires it too.
            if (change.Property == TextBox.TextProperty) changed(box.Text ?? "");
        };

    protected static void Put(TextBox box, string text)
    {
        // Skips equal text so no change notification reaches the OnText handlers.
        if (box.Text != text) box.Text = text;
    }
}
