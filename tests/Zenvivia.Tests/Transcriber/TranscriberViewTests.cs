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
        var window = new Window { Width = 1280, Height = 800, Content = new DockPanel { Children = { sidebar, section } } };
        window.Show();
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
            model.Sheet = sheet;
            Shown();
        }
        model.Sheet = null;

        model.OpenMeeting(weekly.Id);
        Shown();
        await model.Detail!.ActivateAsync();
        Shown();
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

        Assert.True(log.Messages.Count == 0, string.Join("\n", log.Messages.Distinct()));
    }
}
