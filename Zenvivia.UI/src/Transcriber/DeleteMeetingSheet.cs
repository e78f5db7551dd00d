/*
 * Confirms deleting one meeting: the note warns that the meeting cannot be restored and, for a
 * meeting with a SeriesId, mentions that repeats may stop. Delete calls Model.DeleteAsync and
 * stays disabled while the model reports "delete" as busy.
 */
using Zenvivia.Core.Transcriber;
using Zenvivia.UI.Design;

namespace Zenvivia.UI.Transcriber;

internal sealed class DeleteMeetingSheet : SheetView
{
    private readonly Meeting meeting;

    public DeleteMeetingSheet(TranscriberModel model, Meeting meeting) : base(model)
    {
        this.meeting = meeting;
        Title = "Удаление встречи";
        Subtitle = $"Удалить встречу «{meeting.Title}» из списка?";
        Body.Spacing = 12;
    }

    public override void Update()
    {
        var busy = Model.IsBusy("delete");
        Show([
            Error(),
            Note("Встреча, её расшифровка и саммари пропадут из транскрибатора. Вернуть их будет нельзя."
                 + (meeting.SeriesId is null ? "" : " Если других записей этой серии нет, повторы прекратятся.")),
        ]);
        ShowFooter([
            Secondary("Отмена", Close),
            Primary(Ui.Busy("Удалить", busy), () => Model.DeleteAsync(meeting), !busy),
        ]);
    }
}
