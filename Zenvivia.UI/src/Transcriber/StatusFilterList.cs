/*
 * Builds the contents of two filter lists from TranscriberModel state. Render clears and rebuilds
 * every row. StatusFilterList shows an "all meetings" row plus one row per status filter, each
 * with its count. ParticipantFilterList narrows participant options by a case-insensitive
 * substring search. Apart from search typing, nothing in these classes calls Render after a
 * toggle.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Zenvivia.Core.Transcriber;
using Zenvivia.UI.Kit;
using Avalonia.Interactivity;

namespace Zenvivia.UI.Transcriber;

internal sealed class StatusFilterList : StackPanel
{
    private readonly TranscriberModel model;

    public StatusFilterList(TranscriberModel model)
    {
        this.model = model;
        Width = 248;
        Render();
    }

    public void Render()
    {
        Children.Clear();
        // The "all" row is checked only when no status filter is set, and choosing it clears them;
        // Count(null) supplies its total.
        Children.Add(Ui.CheckRow("Все встречи",
            model.StatusFilters.Count == 0 ? CheckState.Checked : CheckState.Unchecked,
            model.ClearStatusFilters, trailing: Count(model.Count(null))));
        foreach (var filter in MeetingFilters.All)
        {
            Children.Add(Ui.CheckRow(MeetingFilters.Title(filter),
                model.StatusFilters.Contains(filter) ? CheckState.Checked : CheckState.Unchecked,
                () => model.Toggle(filter), trailing: Count(model.Count(filter))));
        }
    }

    private static TextBlock Count(int value) => Ui.Text(
        value.ToString(CultureInfo.InvariantCulture), "caption", "TextSecondary");
}

internal sealed class ParticipantFilterList : StackPanel
{
    private readonly TranscriberModel model;
    private readonly SearchField search = new() { PlaceholderText = "Поиск" };
    private readonly StackPanel rows = new();

    public ParticipantFilterList(TranscriberModel model)
    {
        this.model = model;
        Width = 280;
        Spacing = 8;
        // Only changes to the Text property trigger a re-render.
        search.PropertyChanged += (_, change) =>
        {
            if (change.Property == TextBox.TextProperty) Render();
        };
        Children.Add(search);
        Children.Add(new ScrollViewer { Height = 280, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, Content = rows });
        Render();
    }

    public void Render()
    {
        rows.Children.Clear();
        // The needle is trimmed and lowered, and is compared with lowered labels ordinally; an
        // empty needle keeps every option.
        var needle = MeetingRules.Lower((search.Text ?? "").Trim(' ', '\t'));
        var options = model.ParticipantOptions.Where(option =>
            needle.Length == 0 || MeetingRules.Lower(option.Label).Contains(needle, StringComparison.Ordinal)).ToList();
        foreach (var option in options)
        {
            // The row shows the short name, while the avatar and row name use the full label.
            rows.Children.Add(Ui.CheckRow(MeetingRules.ShortName(option.Label),
                model.ParticipantFilters.Contains(option.Id) ? CheckState.Checked : CheckState.Unchecked,
                () => model.ToggleParticipant(option.Id), trailing: Ui.Avatar(option.Label, 22), name: option.Label));
        }
        // When nothing matches, a single not-found line replaces the rows.
        if (options.Count == 0) rows.Children.Add(Ui.With(Ui.Text(
            "Участники не найдены", "label", "TextSecondary"), new Thickness(12)));
    }
}
