using Avalonia.Controls;
using Avalonia.Threading;
using Zenvivia.Core.Transcriber;
using Zenvivia.UI.Design;
using Zenvivia.UI.Kit;

namespace Zenvivia.UI.Transcriber;

/// <summary>
/// The transcriber's sidebar: the meeting list and the calendar week, then the meetings of the
/// feed (upcoming first, then history) that open a meeting.
/// </summary>
public sealed class TranscriberSidebarView : UserControl
{
    TranscriberModel? model;
    bool isPending;

    public TranscriberSidebarView() => DataContextChanged += (_, _) => Attach(DataContext as TranscriberModel);

    void Attach(TranscriberModel? next)
    {
        if (ReferenceEquals(next, model)) return;
        if (model is not null) model.Changed -= Schedule;
        model = next;
        if (model is not null) model.Changed += Schedule;
        Render();
    }

    void Schedule()
    {
        if (isPending) return;
        isPending = true;
        Dispatcher.UIThread.Post(() =>
        {
            isPending = false;
            Render();
        });
    }

    void Render()
    {
        if (model is not { } shown)
        {
            Content = null;
            return;
        }
        var column = new SidebarColumn();
        column.Header.Add(new SidebarItem
        {
            Title = "Встречи", Symbol = "waveform", IsSelected = shown.Route is TranscriberRoute.List, Command = new Command(shown.ShowList),
        });
        column.Header.Add(new SidebarItem
        {
            Title = "Встречи из календаря", Symbol = "calendar", IsSelected = shown.Route is TranscriberRoute.Calendar, Command = new Command(shown.OpenCalendar),
        });
        var feed = shown.Feed;
        var upcoming = feed.UpcomingDays.SelectMany(day => day.Meetings).ToList();
        var history = feed.History.SelectMany(day => day.Meetings).Take(30).ToList();
        var opened = (shown.Route as TranscriberRoute.OpenMeeting)?.Id;
        Group(column, "Предстоящие", upcoming, opened, shown);
        Group(column, "Записи", history, opened, shown);
        if (shown.ListPhase.Failure is not null && shown.Meetings.Count == 0)
            column.Rows.Add(new SidebarNote { Text = "Встречи не загрузились" });
        Content = column;
    }

    static void Group(SidebarColumn column, string title, IReadOnlyList<Meeting> meetings, string? opened, TranscriberModel model)
    {
        if (meetings.Count == 0) return;
        column.Rows.Add(new SidebarGroupLabel { Title = title, Count = meetings.Count });
        foreach (var meeting in meetings)
            column.Rows.Add(new SidebarItem
            {
                Title = meeting.Title.Length > 0 ? meeting.Title : "Встреча", IsSelected = meeting.Id == opened,
                Command = new Command(() => model.OpenMeeting(meeting.Id)),
            });
    }
}
