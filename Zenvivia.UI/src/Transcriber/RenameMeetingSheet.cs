/*
 * Renames a meeting: every text change refreshes the sheet. Saving is enabled only when the
 * trimmed title is non-empty, differs from the current title and no rename is busy.
 */
using Zenvivia.Core.Transcriber;
using Zenvivia.UI.Design;
using Zenvivia.UI.Kit;

namespace Zenvivia.UI.Transcriber;

internal sealed class RenameMeetingSheet : SheetView
{
    private readonly Meeting meeting;
    private readonly TextInput title = new() { PlaceholderText = "Название встречи" };

    public RenameMeetingSheet(TranscriberModel model, Meeting meeting) : base(model)
    {
        this.meeting = meeting;
        Title = "Переименовать встречу";
        title.Text = meeting.Title;
        OnText(title, _ => Refresh());
    }

    public override void Update()
    {
        var trimmed = (title.Text ?? "").Trim();
        var busy = Model.IsBusy("rename");
        Show([
            Error(),
            Field("Название встречи", title),
        ]);
        ShowFooter([
            Secondary("Отмена", Close),
            Primary(Ui.Busy("Сохранить", busy), () => Model.RenameAsync(meeting, title.Text ?? ""),
                trimmed.Length > 0 && trimmed != meeting.Title && !busy),
        ]);
    }
}
