/*
 * Edits an existing meeting's title, link and connection time in a local EditScheduleForm rather
 * than in the model. Each control edit replaces form, clears the sheet error and refreshes. Update
 * disables the inputs while "editSchedule" is busy and enables saving only when CanSave passes for
 * the current time.
 */
using Zenvivia.Core.Transcriber;
using Zenvivia.UI.Design;
using Zenvivia.UI.Kit;

namespace Zenvivia.UI.Transcriber;

internal sealed class EditScheduleSheet : SheetView
{
    private readonly Meeting meeting;
    private readonly DateTimeField scheduledAt;
    private readonly TextInput title = new() { PlaceholderText = "Название встречи" };
    private readonly TextInput link = new() { PlaceholderText = "https://telemost.yandex.ru/j/…" };
    private EditScheduleForm form;

    public EditScheduleSheet(TranscriberModel model, Meeting meeting) : base(model)
    {
        this.meeting = meeting;
        // The form starts from the meeting, and the controls are filled from it before the edit
        // handlers are attached below.
        form = new EditScheduleForm(meeting);
        Title = "Редактировать встречу";
        title.Text = form.Title;
        link.Text = form.Link;
        scheduledAt = new DateTimeField(model.Environment.Calendar, form.ScheduledAt, "Дата и время подключения");
        OnText(title, text => Edit(form with { Title = text }));
        OnText(link, text => Edit(form with { Link = text }));
        scheduledAt.Edited = moment => Edit(form with { ScheduledAt = moment });
    }

    internal EditScheduleForm Form => form;

    private void Edit(EditScheduleForm next)
    {
        form = next;
        // Clearing the error on every edit keeps an earlier message from staying on screen after
        // the input changes.
        Model.ClearSheetError();
        Refresh();
    }

    public override void Update()
    {
        var busy = Model.IsBusy("editSchedule");
        var now = Model.Now;
        title.IsEnabled = link.IsEnabled = scheduledAt.IsEnabled = !busy;
        Show([
            Error(),
            Field("Название встречи", title),
            Field("Ссылка Телемоста", link, error: form.LinkError),
            Field("Дата и время подключения", scheduledAt,
                error: form.IsScheduleValid(now) ? null : "Выберите дату и время в будущем."),
        ]);
        ShowFooter([
            Secondary("Отмена", Close),
            Primary(Ui.Busy("Сохранить", busy), () => Model.EditScheduleAsync(meeting, form),
                !busy && form.CanSave(now)),
        ]);
    }
}
