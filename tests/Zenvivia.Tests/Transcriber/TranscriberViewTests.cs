/*
 * Headless UI tests for the transcriber views, run against a live API session. Each test builds a
 * TranscriberModel over the session's API, with in-memory calendar preferences and a silent
 * recording player. It places the views in a shown window and then drives the model: activation,
 * sheets, the meeting detail and the calendar. After each change it runs the UI dispatcher so that
 * layout and bindings settle before anything is checked. The first test fails if any binding error
 * was logged; the second checks event-tile geometry and the feedback after a speaker is renamed.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Xunit;
using Zenvivia.Core.Transcriber;
using Zenvivia.Tests.Knowledge;
using Zenvivia.UI.Transcriber;
using Zenvivia.UI.Transcriber.Platform;

namespace Zenvivia.Tests.Transcriber;

/// <summary>The transcriber's section view, meeting page, calendar page and sheets opened headless.</summary>
public sealed class TranscriberViewTests
{
    [AvaloniaFact]
    public async Task TheSectionTheMeetingTheCalendarAndEverySheetShowWithoutBindingErrors()
    {
        // The log is created before any view exists, so every binding error raised while the views
        // build is captured and checked at the end.
        using var log = new BindingLog();
        await using var session = await ApiSession.StartAsync();
        var model = new TranscriberModel(TranscriberServices.Over(session.Api), new TranscriberEnvironment
        {
            Preferences = new MemoryCalendarPreferences(),
            MakePlayer = () => new SilentRecordingPlayer(),
        });
        var sidebar = new TranscriberSidebarView { DataContext = model };
        var section = new TranscriberSectionView { DataContext = model };
        DockPanel.SetDock(sidebar, Dock.Left);
        // The sidebar is docked left and the section fills the rest of the 1280×800 window.
        var window = new Window { Width = 1280, Height = 800, Content = new DockPanel { Children = { sidebar, section } } };
        window.Show();
        // Running the pending dispatcher jobs lets templates, bindings and layout apply before the
        // next step reads the visual tree.
        void Shown() => Dispatcher.UIThread.RunJobs();

        await model.ActivateAsync();
        Shown();
        // The section hands the model the window's save and link handlers.
        Assert.NotNull(model.Environment.SaveFile);
        Assert.NotNull(model.Environment.OpenLink);
        var weekly = model.Meetings.Single(m => m.Id == "meeting-weekly");
        foreach (var sheet in new TranscriberSheet[]
        {
            new TranscriberSheet.Create(), new TranscriberSheet.Requests(), new TranscriberSheet.ManageScheduled(),
            new TranscriberSheet.Rename(weekly), new TranscriberSheet.EditSchedule(weekly), new TranscriberSheet.Delete(weekly),
            new TranscriberSheet.Recipients(weekly),
        })
        {
            // Each sheet is assigned in turn and realized, so its bindings are evaluated and any
            // error reaches the log.
            model.Sheet = sheet;
            Shown();
        }
        model.Sheet = null;

        model.OpenMeeting(weekly.Id);
        Shown();
        await model.Detail!.ActivateAsync();
        Shown();
        // Seeing the opening line of the transcript shows that the detail's document was loaded
        // and rendered.
        Assert.Contains(window.GetVisualDescendants().OfType<TextBlock>(), text => text.Text == "Добрый день, начнём с итогов недели.");
        var speaker = model.Detail.Document.Speakers[0];
        foreach (var sheet in new TranscriberSheet[] { new TranscriberSheet.MeetingRecipients(), new TranscriberSheet.Participant(speaker), new TranscriberSheet.SummaryGenerate() })
        {
            model.Sheet = sheet;
            Shown();
        }
        model.Sheet = null;

        model.OpenCalendar();
        Shown();
        await model.Calendar!.ActivateAsync();
        await model.Calendar.SelectIntegrationAsync("int-yandex");
        await model.Calendar.SelectCalendarAsync("cal-work");
        Shown();
        model.Calendar.OpenEventForm();
        Shown();

        // On failure, the distinct logged messages are joined into the assertion text.
        Assert.True(log.Messages.Count == 0, string.Join("\n", log.Messages.Distinct()));
    }

    [AvaloniaFact]
    public async Task ACalendarMeetingStandsAtItsHourAsABareCardAndARenamedSpeakerShowsSuccess()
    {
        await using var session = await ApiSession.StartAsync();
        var model = new TranscriberModel(TranscriberServices.Over(session.Api), new TranscriberEnvironment
        {
            Calendar = MeetingCalendar.Fixed("Europe/Moscow", TimeSpan.FromHours(3)),
            Preferences = new MemoryCalendarPreferences(),
            MakePlayer = () => new SilentRecordingPlayer(),
        });
        var window = new Window { Width = 1280, Height = 800, Content = new TranscriberSectionView { DataContext = model } };
        window.Show();
        await model.ActivateAsync();
        // 19:00 on today's date at the +3 offset, matching the fixed calendar, so the event falls
        // on the displayed day whatever the machine's zone is.
        var evening = new DateTimeOffset(model.Now.ToOffset(TimeSpan.FromHours(3)).Date.AddHours(19), TimeSpan.FromHours(3));
        await model.Services.Calendar.CreateEventAsync("int-yandex", new CalendarEventDraft("r-19", "cal-work", "Ретро", evening, evening.AddHours(1), new CalendarEventLink.Url("https://telemost.yandex.ru/j/12345678901")));
        model.OpenCalendar();
        await model.Calendar!.ActivateAsync();
        await model.Calendar.SelectIntegrationAsync("int-yandex");
        await model.Calendar.SelectCalendarAsync("cal-work");
        Dispatcher.UIThread.RunJobs();
        var tile = window.GetVisualDescendants().OfType<CalendarEventTile>().Single(t => t.GetVisualDescendants().OfType<TextBlock>().Any(text => text.Text == "Ретро"));
        // The one-hour event starting at 19:00 should sit at (19 − first shown hour) × 56 + 2 with
        // height 52; for example, a first hour of 8 gives (19 − 8) × 56 + 2 = 618.
        Assert.Equal(((19 - CalendarLayout.Hours(model.Calendar.Segments).Start) * 56 + 2, 52d), (tile.Bounds.Y, tile.Bounds.Height));
        // The tile's button is its card alone, with no button band around it.
        var button = tile.Children.OfType<Button>().First();
        Assert.Equal(button.Bounds.Size, ((Control)button.Content!).Bounds.Size);

        model.OpenMeeting("meeting-weekly");
        await model.Detail!.ActivateAsync();
        // Picks the first speaker whose edit target has at least one speaker id; First throws if
        // no speaker qualifies.
        var voice = model.Detail.Document.Speakers.First(speaker => model.Detail.EditTarget(speaker)?.SpeakerIds.Count > 0);
        model.Sheet = new TranscriberSheet.Participant(voice);
        Dispatcher.UIThread.RunJobs();
        var sheet = window.GetVisualDescendants().OfType<ParticipantEditorSheet>().Single();
        sheet.GetVisualDescendants().OfType<TextBox>().Single(box => box.PlaceholderText == voice.Name).Text = "Ольга";
        sheet.GetVisualDescendants().OfType<Button>().Single(button => Equals(button.Content, "Сохранить имя")).RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        // Polls up to 100 times at 20 ms, roughly two seconds, while the participant operation is
        // still busy.
        for (var wait = 0; wait < 100 && model.Detail.IsBusy("participant"); wait++) await Task.Delay(20, TestContext.Current.CancellationToken);
        Dispatcher.UIThread.RunJobs();
        // The confirmation text is located, then its nearest DockPanel ancestor, which holds the
        // notice's icon.
        var notice = sheet.GetVisualDescendants().OfType<TextBlock>().Single(text => text.Text == "Имя обновлено во всех репликах спикера").GetVisualAncestors().OfType<DockPanel>().First();
        // The success brush is resolved for the window's current theme variant and must equal the
        // notice icon's foreground.
        Assert.True(window.TryFindResource("Nk.Success", window.ActualThemeVariant, out var success));
        Assert.Equal(success, notice.Children.OfType<Zenvivia.UI.Design.Icon>().Single().Foreground);
    }
}
