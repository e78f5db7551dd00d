/*
 * Builds the "what to run" section of a trigger form, which chooses between a free-text
 * instruction and a workflow run with its run-field values. Every control is bound through a Live
 * scope to TriggerFormModel, so it re-reads the model instead of holding copies. Build puts a tab
 * strip over a body that Ui.Switch rebuilds when IsWorkflow changes. Workflow adds a scenario
 * picker, load-error retry, a state warning and the run-field list. RunField chooses one editor
 * per field, and edits go back through SetField or PickFileAsync.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Zenvivia.Core;
using Zenvivia.Core.Agents;
using Zenvivia.UI.Kit;
using System.Text.Json.Nodes;

namespace Zenvivia.UI.Agents;

/// <summary>
/// Секция «Что выполнять». Вкладки переключают только мини-форму, сам триггер один.
/// </summary>
internal static class TriggerActionView
{
    public static Control Build(TriggerFormModel model, Live live)
    {
        // Tab values are booleans boxed as object: false selects the instruction form and true the
        // workflow form. Selecting a tab replaces Values with a copy that changes only IsWorkflow,
        // so Task and ScenarioId survive switching back and forth.
        var tabs = Ui.Named(Ui.Tabs(live, () => new[]
        {
            new SegmentedTabs.Tab((object?)false, "Инструкция"),
            new SegmentedTabs.Tab(true, "Воркфлоу"),
        }, () => model.Values.IsWorkflow,
            value => model.Values = model.Values with { IsWorkflow = value }),
            "Действие триггера");
        // In the instruction branch, the placeholder and label follow Kind: a Heartbeat trigger
        // gets a checklist prompt and the "what to check" label, while other kinds get a task
        // example. Task validation messages show under the area.
        var body = Ui.Switch(live, () => model.Values.IsWorkflow, (isWorkflow, scope) => isWorkflow
            ? Workflow(model, scope)
            : Ui.Bind(Ui.Field(scope, "", Ui.Bind(Ui.Area(scope, () => model.Values.Task, text =>
                    model.Values = model.Values with { Task = text }, null, 88), scope,
                    area => area.PlaceholderText = model.Values.Kind == TriggerKind.Heartbeat
                        ? "Что проверять при каждом пробуждении, по пунктам. Например:\n— новые тикеты с приоритетом High;\n— тикеты без ответа дольше 4 часов."
                        : "Например: «Собери сводку по открытым тикетам за сутки и отправь мне»"),
                null, () => model.Message(TriggerField.Task)),
                scope, field => field.Label = model.Values.Kind == TriggerKind.Heartbeat
                    ? "Что проверять" : "Задание агенту"));
        // The Action message sits between the tabs and the body, so it shows whichever tab is
        // active.
        return Ui.FormGroup("Что выполнять", null, new Control[]
        {
            tabs,
            Ui.Hint(live, () => model.Message(TriggerField.Action), AgentTone.Danger),
            body,
        });
    }

    /// <summary>Выбор воркфлоу и его настоящей формы запуска.</summary>
    static Control Workflow(TriggerFormModel model, Live live)
    {
        // The picker, the error row and the warning all read the saved list and its load state
        // from this one editor.
        var editor = model.Workflows;
        // Each option is the workflow name, with " · " and the lowercased state mark appended when
        // the item has a Reason. The "no workflows" hint needs a loaded value with zero items, so
        // it does not appear while loading or after a failed load.
        var picker = Ui.Field(live, "Воркфлоу агента", SelectFields.Select(live,
            () => editor.Saved
                .Select(item => new SelectOption(item.ScenarioId,
                    item.Reason == null ? item.Name
                        : item.Name + " · " + WorkflowCopy.State(item.Reason).Mark.Text.ToLowerInvariant()))
                .ToList(),
            () => model.Values.ScenarioId,
            id =>
            {
                // A null selection is ignored, so the current scenario is never cleared from here.
                if (id != null) model.SetScenario(id);
            }, "Воркфлоу агента", "Выберите воркфлоу",
            empty: () => "Воркфлоу не найден",
            disabled: () => model.IsBusy || editor.State.IsPending || editor.Saved.Count == 0,
            mono: true,
            marked: () => model.Values.ScenarioId != null),
            () => editor.State.Value != null && editor.Saved.Count == 0
                ? "У агента нет привязанных воркфлоу — добавьте их на вкладке «Воркфлоу»." : null,
            () => model.Message(TriggerField.Scenario));

        // Retry fires LoadAsync(true) without awaiting it. The picker stays disabled while
        // State.IsPending.
        var stale = Ui.When(live, () => editor.State.Error != null, scope => Ui.InlineError(
            "Не удалось загрузить воркфлоу агента.",
            () => Ui.Fire(editor.LoadAsync(true))));
        // Suppressed while the load error is shown, so the warning never appears alongside the
        // retry message.
        var staleHint = Ui.Hint(live, () =>
            editor.State.Error != null ? null
            : editor.Saved.FirstOrDefault(item => item.ScenarioId == model.Values.ScenarioId) is { } found
                ? WorkflowCopy.State(found.Reason).Note : null, AgentTone.Warning);

        // States are tested in order: pending, error, non-empty, otherwise none. A reload in
        // progress therefore shows the loading hint even if old values or an old error remain. The
        // group-level Fields message is dropped when Issue names a specific field, because that
        // message appears on the field's own row instead. The whole block is hidden until a
        // scenario is selected.
        var fields = Ui.Visible(Ui.Field(live, "Поля запуска",
            Ui.Switch(live, () => model.RunFields.IsPending ? FieldsBody.Loading
                : model.RunFields.Error != null ? FieldsBody.Failed
                : (model.RunFields.Value is { Count: > 0 }) ? FieldsBody.Fields
                : FieldsBody.None,
                (state, scope) => state switch
                {
                    FieldsBody.Loading => Ui.Hint("Загружаем поля запуска…"),
                    FieldsBody.Failed => Ui.InlineError(model.RunFields.Error ?? "",
                        () => Ui.Fire(model.LoadRunFieldsAsync(true))),
                    FieldsBody.Fields => Ui.V(16, Ui.Hint(
                            "Значения подставляются в каждый запуск воркфлоу по этому триггеру."),
                        Ui.Each(Ui.V(16), scope,
                            () => model.RunFields.Value ?? Array.Empty<WorkflowRunField>(),
                            field => field.Name,
                            (row, field) => RunField(model, row, field()))),
                    _ => Ui.Hint("У воркфлоу нет полей запуска."),
                }), null,
                () => model.Issue?.FieldName != null ? null : model.Message(TriggerField.Fields)),
            live, () => model.Values.ScenarioId != null);

        return Ui.V(16, picker, stale, staleHint, fields);
    }

    /// <summary>
    /// The category the fields switch compares, so the body is chosen among exactly these four
    /// states.
    /// </summary>
    enum FieldsBody { Loading, Failed, Fields, None }

    /// <summary>Одно поле формы запуска, редактор зависит от типа поля и его вариантов.</summary>
    static Control RunField(TriggerFormModel model, Live live, WorkflowRunField field)
    {
        // These local functions query the model on every call, so each binding sees the current
        // value. ListValue drops non-string items and returns an empty list for anything that is
        // not a JSON array.
        JsonNode? FieldValue() => model.FieldValue(field);
        IReadOnlyList<string> ListValue() => FieldValue() is JsonArray array
            ? array.Select(item => Zenvivia.Core.Json.Str(item)).OfType<string>().ToList()
            : Array.Empty<string>();
        // Whitespace-only or non-string values count as no file.
        bool FileLoaded() => Zenvivia.Core.Json.Str(FieldValue()) is { } text && text.Trim().Length > 0;

        Control editor;
        // Editor choice is by exact type string and option count. File comes first, then list with
        // options, any other type with options, list without options, and finally plain text.
        if (field.Type == "file")
        {
            // The binding refreshes the label, accessible name and enabled state together, so they
            // switch as soon as a file value appears or disappears.
            var pick = Ui.Bind(Ui.Press("", () => Ui.Fire(model.PickFileAsync(field)), "secondary"), live,
                button =>
                {
                    var loaded = FileLoaded();
                    var label = loaded ? "Заменить файл" : "Выбрать файл";
                    button.Content = label;
                    // The accessible name includes the field title so several file buttons on one
                    // form stay distinguishable.
                    Ui.Named(button, label + ": " + field.Title);
                    // Stays disabled during its own upload so a second pick cannot start for the
                    // same field.
                    button.IsEnabled = !model.IsBusy && !model.IsUploading(field);
                });
            // Upload progress, loaded state and the remove button are kept apart by IsUploading.
            // The failure hint depends only on UploadFailed, so it can show alongside them.
            editor = Ui.H(8, pick,
                Ui.Visible(Ui.Hint("Загружаем файл…"), live, () => model.IsUploading(field)),
                Ui.Visible(Ui.Hint("Файл загружен"), live,
                    () => !model.IsUploading(field) && FileLoaded()),
                Ui.Bind(Ui.Press("Убрать файл", () => model.SetField(field.Name, ""), "secondary"),
                    live,
                    button =>
                    {
                        // Removing writes an empty string, which FileLoaded treats as no file.
                        // This hides the button again and flips the label back to "Выбрать файл".
                        button.IsVisible = !model.IsUploading(field) && FileLoaded();
                        button.IsEnabled = !model.IsBusy;
                    }),
                Ui.Visible(Ui.Hint("Не удалось загрузить файл", AgentTone.Danger), live,
                    () => model.UploadFailed(field)));
        }
        else if (field.Options.Count > 0 && field.Type == "list")
        {
            // One switch row per option. Each row reports on when its option appears anywhere in
            // the stored array.
            var group = new RowGroup();
            foreach (var option in field.Options)
            {
                group.Items.Add(Ui.SwitchRow(live, option, () => ListValue().Contains(option), isOn =>
                {
                    // Reads the current value at toggle time rather than a captured one, so
                    // earlier toggles are kept. Switching off removes every copy of the option.
                    var selected = ListValue();
                    // Example: with ["a"] stored, turning "b" on gives ["a","b"], and then turning
                    // "a" off gives ["b"].
                    IReadOnlyList<string> next = isOn
                        ? selected.Concat(new[] { option }).ToList()
                        : selected.Where(item => item != option).ToList();
                    model.SetField(field.Name, new JsonArray(next.Select(item => (JsonNode?)item).ToArray()));
                }, disabled: () => model.IsBusy));
            }
            editor = group;
        }
        else if (field.Options.Count > 0)
        {
            // Single choice for option fields whose type is not list. An option's id and label are
            // the same string. It is marked only when the stored value is a non-empty string.
            editor = SelectFields.Select(live,
                () => field.Options.Select(option => new SelectOption(option, option)).ToList(),
                () => Zenvivia.Core.Json.Str(FieldValue()),
                id => model.SetField(field.Name, id), field.Title, "Выберите значение",
                disabled: () => model.IsBusy,
                marked: () => Zenvivia.Core.Json.Str(FieldValue()) is { Length: > 0 });
        }
        else if (field.Type == "list")
        {
            // Keeps the text as typed, so the box is not rebuilt from the parsed list on every
            // keystroke, which would drop a trailing comma or space mid-typing.
            string? raw = null;
            // Until the first edit raw is null, so the box shows the stored array joined with ",
            // ", for example ["x","y"] becomes "x, y". After an edit, the model gets the array
            // from TriggerFormRules.ParseList while the box keeps the raw text.
            editor = Ui.Input(live,
                () => raw ?? string.Join(", ", ListValue()),
                text =>
                {
                    raw = text;
                    model.SetField(field.Name,
                        new JsonArray(TriggerFormRules.ParseList(text)
                            .Select(item => (JsonNode?)item).ToArray()));
                }, prompt: "Значения через запятую");
        }
        else
        {
            // A missing or non-string value shows as empty text. Each keystroke stores
            // AgentText.Prefix of the text with TriggerLimits.FieldValueLength, so the cap applies
            // before the value reaches the model.
            editor = Ui.Input(live,
                () => Zenvivia.Core.Json.Str(FieldValue()) ?? "",
                text => model.SetField(field.Name, AgentText.Prefix(text, TriggerLimits.FieldValueLength)));
        }
        // Required fields get " *" after the title.
        return Ui.Field(live, field.Required ? field.Title + " *" : field.Title, editor,
            () => field.Description.Length == 0 ? null : field.Description,
            () => model.Message(TriggerField.Fields, field.Name));
    }
}
