using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Zenvivia.Core.Transcriber;
using Zenvivia.UI.Design;
using Zenvivia.UI.Kit;

namespace Zenvivia.UI.Transcriber;

/// <summary>
/// One meeting: its status and actions (cancel, stop the bot, stop the series, export, the
/// recording), the player, the summary, the speakers, recipients and RAG folder, and the
/// transcript with its search. A segment with a time seeks the player.
/// </summary>
internal sealed class MeetingDetailPage : ModelView
{
    readonly MeetingDetailModel detail;
    readonly SectionPage page;
    readonly SearchField search = new() { PlaceholderText = "Поиск по расшифровке", Width = 280 };
    readonly RecordingPlayerBar player;
    readonly MeetingSummaryCard summaryCard;
    readonly StackPanel body = new() { Spacing = 16, Margin = new Thickness(32, 0, 32, 24) };
    readonly StackPanel top = new() { Spacing = 16 };
    readonly StackPanel middle = new() { Spacing = 16 };
    readonly StackPanel segmentsColumn = new() { Spacing = 8 };
    readonly Control folderRow;
    readonly Control transcriptCard;
    readonly LoadingState loading = new();
    readonly ComboBox folder = new() { MinWidth = 220 };
    bool isRenderingFolder;

    public MeetingDetailPage(TranscriberModel model, MeetingDetailModel detail) : base(model)
    {
        this.detail = detail;
        player = new RecordingPlayerBar(model, detail);
        summaryCard = new MeetingSummaryCard(detail);
        search.Text = detail.TranscriptQuery;
        search.PropertyChanged += (_, change) =>
        {
            if (change.Property == TextBox.TextProperty) detail.TranscriptQuery = search.Text ?? "";
        };
        folder.DisplayMemberBinding = new Avalonia.Data.Binding(nameof(RagCollectionOption.Name));
        folder.SelectionChanged += (_, _) =>
        {
            if (!isRenderingFolder && folder.SelectedItem is RagCollectionOption chosen && chosen.Id != detail.RagSelection)
                _ = detail.SetRagTargetAsync(chosen.Id);
        };
        folderRow = Ui.Row(8, Ui.Text("Папка RAG", "label", "TextSecondary"), folder);
        transcriptCard = Ui.Card(Ui.Column(8, Ui.Dock(Ui.Text("Расшифровка", "labelStrong", "TextStrong"), right: search), segmentsColumn));
        // The player, the search box and the folder picker stay in place across renders, so
        // playback and typing are not interrupted; the rest is rebuilt.
        body.Children.AddRange([top, player, summaryCard, middle, folderRow, transcriptCard]);
        page = new SectionPage { BackCommand = new Command(Model.ShowList), Content = new SectionScroll { Content = body } };
        Content = page;
    }

    protected override void OnShown() => _ = detail.ActivateAsync();

    protected override void Render()
    {
        var meeting = detail.Meeting;
        page.Title = meeting?.Title ?? "Встреча";
        page.Subtitle = meeting is null ? null : Model.Format.DateAndTime(meeting.ScheduledFor) + " · " + MeetingStatusTexts.Title(meeting.Status);
        page.Actions.Clear();
        top.Children.Clear();
        middle.Children.Clear();
        segmentsColumn.Children.Clear();
        player.IsVisible = summaryCard.IsVisible = folderRow.IsVisible = transcriptCard.IsVisible = false;
        if (detail.IsMissing)
        {
            top.Children.Add(new EmptyState { Symbol = "magnifyingglass", Title = "Встреча не найдена", Message = "Её удалили, или у вас больше нет к ней доступа." });
            return;
        }
        if (meeting is null)
        {
            top.Children.Add(detail.Phase.Failure is { } failure
                ? new ErrorState { Message = failure, RetryCommand = new Command(() => detail.ReloadAsync()) }
                : loading);
            return;
        }
        AddActions(meeting);
        if (meeting.ErrorText is { } error) top.Children.Add(Ui.InlineNotice(error));
        player.IsVisible = detail.HasRecording;
        player.Render();
        summaryCard.Render();
        middle.Children.Add(People());
        Folder();
        transcriptCard.IsVisible = true;
        Transcript();
    }

    void AddActions(Meeting meeting)
    {
        if (detail.CanManage && MeetingRules.CanCancel(meeting))
            page.Actions.Add(Ui.Button("Отменить запись", "secondary", detail.CancelMeetingAsync, !detail.IsManaging));
        if (detail.CanManage && MeetingRules.CanStopBot(meeting))
            page.Actions.Add(Ui.Button("Отключить бота", "secondary", detail.StopBotAsync, !detail.IsManaging));
        if (detail.CanManage && meeting.SeriesId is not null && meeting.SeriesActive == true)
            page.Actions.Add(Ui.Button("Остановить повторы", "secondary", detail.CancelSeriesAsync, !detail.IsManaging));
        if (!detail.HasTranscript) return;
        List<MenuAction> exports =
        [
            new("Расшифровка — TXT", () => _ = detail.ExportAsync(MeetingExportFormat.Txt, MeetingExportKind.Transcript), !detail.IsExporting),
            new("Расшифровка — PDF", () => _ = detail.ExportAsync(MeetingExportFormat.Pdf, MeetingExportKind.Transcript), !detail.IsExporting),
            new("Расшифровка — DOCX", () => _ = detail.ExportAsync(MeetingExportFormat.Docx, MeetingExportKind.Transcript), !detail.IsExporting),
        ];
        if (detail.CanExportSummary)
        {
            exports.Add(new("Саммари — PDF", () => _ = detail.ExportAsync(MeetingExportFormat.Pdf, MeetingExportKind.Summary), !detail.IsExporting));
            exports.Add(new("Саммари — DOCX", () => _ = detail.ExportAsync(MeetingExportFormat.Docx, MeetingExportKind.Summary), !detail.IsExporting));
        }
        if (detail.HasRecording) exports.Add(new("Аудиозапись", () => _ = detail.DownloadRecordingAsync(), !detail.IsExporting));
        page.Actions.Add(Ui.MoreMenu("Скачать", [.. exports]));
    }

    Control People()
    {
        var column = Ui.Column(8, Ui.Text("Участники", "labelStrong", "TextStrong"));
        foreach (var speaker in detail.Document.Speakers.Where(speaker => !speaker.IsHidden))
        {
            var row = Ui.Row(8, Ui.Avatar(speaker.Name), Ui.Text(detail.Label(speaker)));
            column.Children.Add(detail.EditTarget(speaker) is null
                ? row
                : Ui.Button(row, "ghost trRow", () => Model.Sheet = new TranscriberSheet.Participant(speaker), true, "Изменить: " + speaker.Name));
        }
        var recipients = detail.Recipients;
        column.Children.Add(Ui.Button(recipients.Count == 0 ? "Получатели" : $"Получатели · {recipients.Count}", "secondary",
            () => Model.Sheet = new TranscriberSheet.MeetingRecipients()).With(margin: new Thickness(0, 4, 0, 0)));
        if (detail.RagError is { } ragError) column.Children.Add(Ui.InlineNotice(ragError));
        return Ui.Card(column);
    }

    void Folder()
    {
        folderRow.IsVisible = detail.CanManage && Model.RagCollections.Count > 0;
        isRenderingFolder = true;
        if (!ReferenceEquals(folder.ItemsSource, Model.RagCollections)) folder.ItemsSource = Model.RagCollections;
        folder.SelectedItem = Model.RagCollections.FirstOrDefault(option => option.Id == detail.RagSelection);
        folder.IsEnabled = !detail.IsSavingRag;
        isRenderingFolder = false;
    }

    void Transcript()
    {
        var segments = detail.VisibleSegments;
        if (segments.Count == 0) segmentsColumn.Children.Add(Ui.Text(detail.EmptyTranscriptTitle, "label", "TextSecondary"));
        foreach (var segment in segments)
        {
            var speaker = detail.Document.SpeakerOf(segment);
            var time = segment.StartSeconds is { } start ? MeetingDateFormat.TranscriptTime(start) : null;
            var head = string.Join(" · ", new[] { time, speaker?.Name }.Where(part => !string.IsNullOrEmpty(part)));
            var text = Ui.Column(2, Ui.Text(head, "caption", "TextSecondary"), Ui.Text(segment.Text, "label", "Text", true));
            var row = Ui.Button(text, "ghost trRow", () => detail.Select(segment), true, segment.Text);
            row.HorizontalAlignment = HorizontalAlignment.Stretch;
            row.HorizontalContentAlignment = HorizontalAlignment.Left;
            if (segment.Id == detail.SelectedSegmentId) row.Classes.Add("selected");
            segmentsColumn.Children.Add(row);
        }
    }
}
