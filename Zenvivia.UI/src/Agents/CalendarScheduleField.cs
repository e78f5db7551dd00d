/*
 * Edits a trigger's schedule, stored as a cron string in model.Values, through preset controls for
 * frequency, time, weekdays and day of month. No separate selection state is kept: each read
 * parses the cron again with CalendarSelection.FromCron, and each preset edit goes through Apply,
 * which rebuilds the cron and writes it back. Beside the cron sit two local values: prefersCustom
 * keeps the raw cron editor shown, and timeDraft holds time text that is not valid yet. Each row's
 * visibility follows Selection.Frequency.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Zenvivia.Core.Agents;
using Zenvivia.UI.Kit;

namespace Zenvivia.UI.Agents;

internal sealed class CalendarScheduleField
{
    private readonly TriggerFormModel model;
    private string? timeDraft;
    private bool prefersCustom;

    public CalendarScheduleField(TriggerFormModel model, Live live)
    {
        this.model = model;
        // A cron that FromCron can only read as Custom opens in custom mode, showing the raw cron
        // input.
        prefersCustom = CalendarSelection.FromCron(model.Values.Cron).Frequency == CalendarFrequency.Custom;
        View = Build(live);
    }

    public Control View { get; }

    // ---------- состояние ----------

    private string Cron
    {
        get => model.Values.Cron;
        set => model.Values = model.Values with { Cron = value };
    }

    private bool IsTimeInvalid
    {
        get => model.Values.InvalidTime;
        set => model.Values = model.Values with { InvalidTime = value };
    }

    /// <summary>
    /// Parsed fresh on every read; while prefersCustom is set, the frequency reads as Custom even
    /// when the cron would match a preset.
    /// </summary>
    private CalendarSelection Selection
    {
        get
        {
            CalendarSelection selection = CalendarSelection.FromCron(Cron);
            if (prefersCustom)
            {
                selection = selection with { Frequency = CalendarFrequency.Custom };
            }
            return selection;
        }
    }

    private void Apply(System.Func<CalendarSelection, CalendarSelection> edit)
    {
        // When Built returns null, the cron keeps its old value and only the model root is
        // touched.
        string? cron = edit(Selection).Built;
        if (cron is null)
        {
            model.Root.Touch();
            return;
        }
        Cron = cron;
    }

    private Control Build(Live live)
    {
        FormField frequency = Ui.Field("Повторять", SelectFields.Select(live,
            () => Enum.GetValues<CalendarFrequency>()
                .Select(item => new SelectOption(item.ToString(), CalendarSelection.FrequencyTitle(item)))
                .ToList(),
            () => Selection.Frequency.ToString(),
            id =>
            {
                CalendarFrequency chosen = Enum.Parse<CalendarFrequency>(id);
                // Choosing Custom writes no cron and only flips the flag, so the current cron
                // becomes the starting text in the raw editor. Every frequency change drops any
                // pending time draft and error.
                prefersCustom = chosen == CalendarFrequency.Custom;
                timeDraft = null;
                IsTimeInvalid = false;
                if (chosen != CalendarFrequency.Custom)
                {
                    // Weekdays fixes the days to 1 through 5, while other presets keep the
                    // existing day list.
                    Apply(selection => selection with
                    {
                        Frequency = chosen,
                        Days = chosen == CalendarFrequency.Weekdays ? [1, 2, 3, 4, 5] : selection.Days
                    });
                }
                model.Root.Touch();
            },
            "Повторять",
            "Выберите"));

        FormField timeField = Ui.Visible(Ui.Field(live, "Время запуска",
                Ui.Input(live, () => timeDraft ?? Selection.Time, value =>
                {
                    // An HH:MM value is five characters long, so the text is limited to that
                    // length before it is validated.
                    string text = AgentText.Prefix(value, 5);
                    if (CalendarSelection.IsValidTime(text))
                    {
                        timeDraft = null;
                        IsTimeInvalid = false;
                        Apply(selection => selection with { Time = text });
                    }
                    else
                    {
                        // Invalid text is kept as a draft so the input keeps showing it instead of
                        // falling back to the parsed time; the cron stays unchanged until the text
                        // is valid.
                        timeDraft = text;
                        IsTimeInvalid = true;
                    }
                    model.Root.Touch();
                }, "ЧЧ:ММ"),
                null,
                () => IsTimeInvalid ? "Укажите время от 00:00 до 23:59 в формате ЧЧ:ММ." : null),
            live, () => Selection.Frequency != CalendarFrequency.Custom);

        // Two star columns share the width equally around a fixed 16 column, and index 2 is the
        // second star column.
        var frequencyRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,16,*") };
        frequencyRow.Children.Add(frequency);
        frequencyRow.Children.Add(TriggerFormView.Column(2, timeField));

        StackPanel days = Ui.H(6);
        foreach (WeekDay day in CalendarSelection.WeekDays)
        {
            TextBlock label = Ui.Text("label", day.Label, "Nk.Text");
            label.HorizontalAlignment = HorizontalAlignment.Center;
            var button = new Button { Classes = { "ghost" }, Width = 40, Height = 30, Content = label };
            Ui.Bind(Ui.Named(button, day.Name), live, button =>
            {
                bool isSelected = Selection.Days.Contains(day.Value);
                button.Classes.Set("selected", isSelected);
                label.FontWeight = isSelected ? FontWeight.Medium : FontWeight.Normal;
                label[!TextBlock.ForegroundProperty] = Ui.Tint(isSelected ? "Nk.AccentText" : "Nk.TextSecondary");
            });
            button.Click += (_, _) =>
            {
                IReadOnlyList<int> selected = Selection.Days;
                bool isSelected = selected.Contains(day.Value);
                // The last selected day cannot be deselected, so a weekly schedule keeps at least
                // one day: with only [3] selected, clicking 3 does nothing.
                if (isSelected && selected.Count == 1)
                {
                    return;
                }
                // Added days go to the end of the list, so [1, 3] plus 5 gives [1, 3, 5], and
                // removing 3 from [1, 3] gives [1].
                Apply(selection => selection with
                {
                    Days = isSelected
                        ? selected.Where(value => value != day.Value).ToList()
                        : (IReadOnlyList<int>)[.. selected, day.Value]
                });
            };
            days.Children.Add(button);
        }
        FormField weekDays = Ui.Visible(
            Ui.Field("Дни недели", days),
            live, () => Selection.Frequency == CalendarFrequency.Weekly);

        // Days 29 to 31 are missing from some months, such as 30 in February, which is why the
        // hint appears for any day above 28.
        FormField monthDayField = Ui.Visible(Ui.Field(live, "День месяца",
                Ui.Sized(SelectFields.Select(live,
                    () => Enumerable.Range(1, 31)
                        .Select(day => new SelectOption(
                            day.ToString(System.Globalization.CultureInfo.InvariantCulture),
                            day + "-го числа"))
                        .ToList(),
                    () => Selection.MonthDay.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    id => Apply(selection => selection with
                    {
                        MonthDay = int.Parse(id, System.Globalization.CultureInfo.InvariantCulture)
                    }),
                    "День месяца",
                    "Выберите"),
                    width: 200), () => Selection.MonthDay > 28
                    ? "В месяцах без этого числа запуск пропускается."
                    : null),
            live, () => Selection.Frequency == CalendarFrequency.Monthly);
        monthDayField.HorizontalContentAlignment = HorizontalAlignment.Left;

        // Typed text goes straight into the cron without passing through Apply.
        FormField cronField = Ui.Visible(Ui.Field("Своё расписание (cron)",
            Ui.Input(live, () => Cron, value => Cron = value),
            "Пять полей через пробел: минута, час, день месяца, месяц, день недели. " +
            "Например, 0 9 * * 1-5 — по будням в 09:00."),
            live, () => Selection.Frequency == CalendarFrequency.Custom);

        return Ui.V(16, frequencyRow, weekDays, monthDayField, cronField);
    }
}
