/*
 * Builds the side card for the step selected on the canvas: a header with chip, title and close
 * button, and a scrollable body of editors. Create resolves the id in a fixed order (graph node,
 * then the entry id, then a legacy step) and builds the body inside a keyed region that is rebuilt
 * only when Signature changes. Every editor reads the latest record through a current() or indexed
 * lookup closure. It writes by building a changed copy with `with` and passing it to UpdateNode,
 * UpdateStep or UpdateVariables on the model. The header sits outside the keyed region and keeps
 * its own reactive bindings. Catalog loading is deferred until the card first reaches the visual
 * tree.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Zenvivia.Core;
using Zenvivia.Core.Customization;
using Zenvivia.UI.Design;
using Zenvivia.UI.Kit;

namespace Zenvivia.UI.Customization;

/// <summary>Боковая карточка выбранного шага на холсте: инструкция, ресурсы, ветки правил и
/// действия над шагом.</summary>
internal static class NodeInspectorPanel
{
    public const double Width = 376;

    /// <param name="nodeId">Узел версии-графа, точка входа с полями запуска или шаг
    /// легаси-версии.</param>
    public static Control Create(ScenarioModel model, string nodeId, Action onClose)
    {
        // The builder ignores the key argument and reads the model again. A rebuild replaces the
        // whole panel, so per-field state such as a Committed input's edited flag starts fresh
        // after any change that alters the signature.
        Control body = Region.Keyed(model, () => Signature(model, nodeId), _ =>
        {
            StackPanel panel = Ui.Stack(16);

            // A graph node wins even if a legacy step shares its id. When Graph is null the graph
            // lookup yields nothing, and control falls through to the entry id and then to the
            // legacy steps.
            if (model.Graph?.Node(nodeId) is { } node)
                GraphNode(panel, model, node);
            else if (nodeId == "__workflow_scenario_entry__")
                Entry(panel, model);
            else if (model.Steps.FirstOrDefault(step => step.Id == nodeId) is { } legacyStep)
                LegacyStep(panel, model, legacyStep);
            else
                panel.Children.Add(Parts.ListHint("Узел не найден в этой версии схемы."));

            panel.Margin = new Thickness(16);
            // The whole panel is enabled or disabled by CanEdit. Add and delete links additionally
            // check CanEdit at build time; CanEdit is part of the signature, so a change rebuilds
            // them.
            return Reactive.Enabled(panel, model, () => model.CanEdit);
        });

        // Списки скиллов, документов, MCP и инструментов подтягиваются при первом показе карточки,
        // а не при открытии самого экрана.
        bool isLoaded = false;
        // The flag lives in this Create call's closure. Detaching and re-attaching the same body
        // does not start a second load, but a card built by a new Create call loads again.
        body.AttachedToVisualTree += (_, _) =>
        {
            if (isLoaded) return;
            isLoaded = true;
            // The handler hands LoadCatalogsAsync to Detached.Run and returns without awaiting
            // anything.
            Detached.Run(model.LoadCatalogsAsync);
        };

        // The header is built outside the keyed body, so a body rebuild leaves the title, chip and
        // close button in place.
        return Frame(Header(model, nodeId, onClose), body, "Настройки выбранного узла");
    }

    /// <summary>Каркас боковой карточки: плоская подложка, хэйрлайн слева, сквозная шапка.</summary>
    public static Control Frame(Control header, Control body, string name)
    {
        // Horizontal scrolling is off, so the body is measured at the card's width and only
        // scrolls vertically.
        ScrollViewer scroll = new() { Content = body, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, VerticalContentAlignment = VerticalAlignment.Top };
        DockPanel stack = new();
        stack.Children.Add(Ui.Dock(header, Dock.Top));
        // A one-pixel border painted with the Hairline resource separates the header from the
        // scrolling body.
        stack.Children.Add(Ui.Dock(Ui.Res<Border>(new Border { Height = 1 }, Border.BackgroundProperty, "Hairline"), Dock.Top));
        stack.Children.Add(scroll);
        // The outer border draws only its left edge (thickness 1,0,0,0) in Hairline over the Panel
        // background. The given name is attached through Ui.Named.
        return Ui.Named(Ui.Res<Border>(Ui.Res<Border>(new Border
        {
            BorderThickness = new Thickness(1, 0, 0, 0),
            Child = stack
        }, Border.BackgroundProperty, "Panel"), Border.BorderBrushProperty, "Hairline"), name);
    }

    private static Control Header(ScenarioModel model, string nodeId, Action onClose)
    {
        // The chip is read from CanvasGraph, not Graph, and keyed on the (Symbol, Tone) pair, so
        // it is rebuilt only when one of the two changes. A node missing from the canvas graph
        // gets the "checklist" symbol with a null tone.
        Region chip = Region.Keyed(model, () => (model.CanvasGraph.Node(nodeId)?.Symbol, model.CanvasGraph.Node(nodeId)?.Tone), key => CanvasTones.Chip(key.Item1 ?? "checklist", key.Item2));
        TextBlock title = Reactive.Text(Ui.Text(null, "labelStrong", "Text", false, false, 1), model, () => Title(model, nodeId));
        // The subtitle collapses when Subtitle returns null, which happens for a legacy step
        // without a schema label and for an id that matches nothing.
        TextBlock subtitle = Reactive.Watch(Ui.Text(null, "caption", "TextSecondary", false, false, 1), model, block =>
        {
            block.Text = Subtitle(model, nodeId);
            block.IsVisible = block.Text != null;
        });
        StackPanel texts = Ui.Stack(1, title, subtitle);
        texts.VerticalAlignment = VerticalAlignment.Center;

        // The lock icon is shown only while the model reports the version as not editable.
        Icon readOnly = Reactive.Visible(
            Ui.Named(Ui.Tip(Ui.Icon("lock", 14, "TextTertiary", 1.4), "Эта версия доступна только для просмотра"), "Только просмотр"),
            model, () => !model.CanEdit);
        IconButton close = new()
        {
            Symbol = "xmark",
            Help = "Закрыть настройки шага",
            Command = new Command(onClose)
        };

        // DockPanel order matters: chip docks left, close docks rightmost, the lock docks just
        // left of close, and the texts, added last, take the remaining width.
        DockPanel header = new() { Margin = new Thickness(16, 12) };
        header.Children.Add(Ui.Margin(Ui.Dock(chip, Dock.Left), 0, 0, 12, 0));
        header.Children.Add(Ui.Dock(close, Dock.Right));
        header.Children.Add(Ui.Margin(Ui.Dock(readOnly, Dock.Right), 8, 0, 12, 0));
        header.Children.Add(texts);
        return header;
    }

    /// <summary>
    /// Uses the same lookup order as Create, so the title always describes the same record the body
    /// shows. An unmatched id falls back to "Шаг".
    /// </summary>
    private static string Title(ScenarioModel model, string nodeId)
    {
        if (model.Graph?.Node(nodeId) is { } node) return node.DisplayTitle;
        if (nodeId == "__workflow_scenario_entry__") return "Входные данные";
        return model.Steps.FirstOrDefault(step => step.Id == nodeId)?.DisplayTitle ?? "Шаг";
    }

    private static string? Subtitle(ScenarioModel model, string nodeId)
    {
        if (model.Graph?.Node(nodeId) is { } node) return node.KindLabel;
        if (nodeId == "__workflow_scenario_entry__") return "Вход";
        return model.Steps.FirstOrDefault(step => step.Id == nodeId)?.SchemaLabel;
    }

    /// <summary>Отпечаток видимого состояния боковой карточки: карточка перестраивается, только
    /// когда он меняется.</summary>
    private static string Signature(ScenarioModel model, string nodeId)
    {
        // Each flag is OR-ed with IsSaving. While a save runs, the first two parts read True
        // regardless of CanEdit or CanEditStructure (CanEdit false, IsSaving true gives "True"),
        // so a save alone does not rebuild the card.
        string state = $"{model.CanEdit || model.IsSaving}/{model.CanEditStructure || model.IsSaving}/{model.IsOwner}/{model.IsCoEditor}";
        if (model.Graph?.Node(nodeId) is { } node)
        {
            string problems = string.Join("\n", model.ProblemsOf(node.Id).Select(problem => problem.Message));
            // The shape records only what changes which controls get built. For start nodes it has
            // one char per field, "s" for select since that adds an options editor; fields text,
            // select, text give "-s-". For conditions each branch gets one char per rule, "e" for
            // a valueless operator and "v" otherwise, so the value input appears or disappears.
            // For other kinds it records whether a second skill adds the read-only "Скилл для
            // выполнения" row.
            string shape = node.Kind switch
            {
                "start" => string.Join("", node.Fields.Select(item => item.Type == "select" ? "s" : "-")),
                "condition" => string.Join("|", node.Branches.Select(branch =>
                    string.Join("", branch.Rules.Select(rule => WorkflowRule.ValuelessOperators.Contains(rule.RuleOperator) ? "e" : "v")))),
                _ => node.Resources("skills").Count > 1 ? "many" : "one"
            };
            // The problem messages and tool warning are included because GraphNode renders them as
            // callouts at build time and does not update them later.
            return $"node/{node.Kind}/{state}/{shape}/{node.Branches.Count}/{problems}/{model.ToolWarning(node.Id)}";
        }
        // The entry card is keyed only by the variable count. Its per-field controls do not depend
        // on field type, so edits inside a field never rebuild it.
        if (nodeId == "__workflow_scenario_entry__") return $"entry/{state}/{model.Variables.Count}";
        // Reached when the id is neither a graph node, the entry id nor a legacy step; the body
        // then shows the "not found" hint.
        if (model.Steps.All(step => step.Id != nodeId)) return "missing";
        // The step error message counts only when it belongs to this step, so errors on other
        // steps do not rebuild this card.
        return $"step/{state}/" + (model.StepError is { } error && error.Step == nodeId ? error.Message : "");
    }

    private static FormField Field(string label, Control content, string? hint = null) => new() { Label = label, Content = content, Hint = hint };

    private static StackPanel WideField(string label, Control content) =>
        Ui.Stack(6, Ui.Text(label, "labelStrong", "Text", true, false, 0), Ui.Named(content, label));

    /// <summary>
    /// Input and Area bind text in both directions through Reactive.Text with the given read and
    /// write delegates. The optional prompt becomes the placeholder.
    /// </summary>
    private static TextInput Input(ScenarioModel model, Func<string?> read, Action<string> write, string? prompt = null) =>
        Reactive.Text(new TextInput { PlaceholderText = prompt }, model, read, write);

    private static TextArea Area(ScenarioModel model, Func<string?> read, Action<string> write, double minHeight) =>
        Reactive.Text(new TextArea { MinHeight = minHeight }, model, read, write);

    /// <summary>Поле ввода, которое после первой правки пользователя больше не перезаписывается
    /// из модели, чтобы перестройка боковой карточки не сбивала курсор.</summary>
    private static TextInput Committed(ScenarioModel model, Func<string?> read, Action<string> commit)
    {
        // The box starts with the model's value, and the check below compares later text against
        // read() again.
        TextInput box = new() { Text = read() };
        bool isEdited = false;
        box.TextChanged += (_, _) =>
        {
            string value = box.Text ?? "";
            // Programmatic syncs, including the watch below, set text equal to read(). Such events
            // return early, so only a real user change commits and flips the flag.
            if (!isEdited && value == read()) return;
            isEdited = true;
            commit(value);
        };
        return Reactive.Watch(box, model, item =>
        {
            // Once edited, the model's rendering, for example options re-joined with ", ", is no
            // longer pushed back, so text the user is mid-way through typing is kept. Before that,
            // any model change is copied in.
            if (!isEdited && (item.Text ?? "") != read()) item.Text = read();
        });
    }

    private static MenuField Menu(ScenarioModel model, string label, IEnumerable<(string Value, string Title)> options, Func<string?> read, Action<string> write)
    {
        // The option list is copied once when the field is built; only the selection is refreshed
        // on each model change.
        MenuField field = new()
        {
            Options = [.. options.Select(option => new MenuOption(option.Value, option.Title))],
            AccessibilityLabel = label,
            OnSelect = write
        };
        return Reactive.Watch(field, model, item => item.Selection = read());
    }

    /// <summary>Значение только для чтения в рамке поля формы.</summary>
    private static Border ReadOnlyValue(ScenarioModel model, Func<string> text)
    {
        // The text delegate is re-evaluated reactively, so the value tracks the model without a
        // card rebuild.
        TextBlock value = Reactive.Text(Ui.Text(null, "label", "TextSecondary", true, false, 0), model, text);
        value.VerticalAlignment = VerticalAlignment.Center;
        Border surface = Ui.Surface(value, 10, "Surface", "Hairline", new Thickness(12, 8));
        surface.MinHeight = 34;
        return surface;
    }

    private static Border Hairline() => Ui.Res<Border>(new Border { Height = 1 }, Border.BackgroundProperty, "Hairline");

    /// <summary>Карточка выбранного шага версии-графа: название, свойства самого узла и действия над
    /// шагом целиком. Проблемы показываются вверху как у легаси-шагов.</summary>
    private static void GraphNode(StackPanel column, ScenarioModel model, WorkflowNode node)
    {
        // Edits read the latest node from the model so they do not overwrite other changes with
        // the snapshot captured at build. If the node has vanished, the captured snapshot is used
        // instead of null.
        WorkflowNode current() => model.Graph?.Node(node.Id) ?? node;
        // Problems are read once. A change in their messages changes the signature and triggers a
        // rebuild, which reads them again.
        IReadOnlyList<WorkflowProblem> problems = model.ProblemsOf(node.Id);

        if (problems.Count > 0)
            column.Children.Add(Parts.Callout(string.Join("\n", problems.Select(problem => problem.Message)), KitTone.Danger));

        string? toolWarning = model.ToolWarning(node.Id);
        if (toolWarning != null) column.Children.Add(Parts.Callout(toolWarning, KitTone.Warning));

        // The node id serves as the placeholder of the title input.
        column.Children.Add(Field("Название шага", Input(model, () => current().Title, value => model.UpdateNode(current() with { Title = value }), node.Id)));

        // Any kind other than "start" or "condition" gets the action-node editors.
        switch (node.Kind)
        {
            case "start":
                StartFields(column, model, current);
                break;
            case "condition":
                Branches(column, model, current);
                break;
            default:
                ActionNode(column, model, current);
                break;
        }

        // Сначала свойства самого узла, потом действия над ним.
        if (!model.CanEditStructure || node.Kind == "start") return;
        column.Children.Add(Hairline());
        column.Children.Add(Ui.Sides(
            Left(Ui.Button("Сохранить в библиотеку", "secondary", () => model.Library.StartTemplate(current()))),
            Ui.Tip(Ui.Button("Удалить шаг", "secondary", () => model.DeleteNode(node.Id)), "Шаг удалится вместе со своими связями. Вернуть его можно отменой (Ctrl+Z)."),
            8));
    }

    /// <summary>
    /// Extension method that returns the same control, so alignment can be set inline inside Add
    /// and Stack calls.
    /// </summary>
    private static T Left<T>(this T control) where T : Control
    {
        control.HorizontalAlignment = HorizontalAlignment.Left;
        return control;
    }

    /// <summary>Стартовый шаг версии-графа: конструктор формы запуска.</summary>
    private static void StartFields(StackPanel column, ScenarioModel model, Func<WorkflowNode> current)
    {
        // Returns null for an index past the end, so readers fall back to "" instead of throwing
        // when a field vanishes before the rebuild.
        WorkflowStartField? FieldAt(int index) => current().Fields.ElementAtOrDefault(index);

        void Edit(int index, Func<WorkflowStartField, WorkflowStartField> change)
        {
            WorkflowNode node = current();
            // Поле могло исчезнуть до перестройки карточки — тогда правка пропускается.
            List<WorkflowStartField> fields = node.Fields.ToList();
            if (index >= fields.Count) return;
            fields[index] = change(fields[index]);
            model.UpdateNode(node with { Fields = fields });
        }

        // Picks the first free key counting up from count+1. With fields field_1 and field_3,
        // count 2 gives field_3, which is taken, so the new key is field_4. The new field has type
        // text.
        void AddField()
        {
            WorkflowNode node = current();
            List<WorkflowStartField> fields = node.Fields.ToList();
            HashSet<string> taken = fields.Select(item => item.Key).ToHashSet();
            int number = fields.Count + 1;
            while (taken.Contains($"field_{number}")) number++;
            fields.Add(new WorkflowStartField(Json.Parse($"{{\"key\":\"field_{number}\",\"type\":\"text\"}}")));
            model.UpdateNode(node with { Fields = fields });
        }

        column.Children.Add(Ui.Stack(2,
            Ui.GroupLabel("Поля запуска"),
            Parts.InlineNote("Поля, которые пользователь заполнит перед запуском сценария.", KitTone.Neutral)));

        // The count is taken at build time. Adding or removing a field changes the start shape's
        // length and so the signature, which rebuilds this loop.
        int count = current().Fields.Count;
        if (count == 0) column.Children.Add(Parts.ListHint("Входные поля не заданы."));

        for (int index = 0; index < count; index++)
        {
            int at = index; // захват индекса замыканиями, а не переменная цикла

            StackPanel card = Ui.Stack(12,
                Field("Имя переменной", Input(model, () => FieldAt(at)?.Key ?? "", value => Edit(at, item => item with { Key = value }))),
                Field("Название поля", Input(model, () => FieldAt(at)?.Label ?? "", value => Edit(at, item => item with { Label = value }))),
                Field("Описание поля", Input(model, () => FieldAt(at)?.Hint ?? "", value => Edit(at, item => item with { Hint = value }))),
                Field("Тип поля", Menu(model, "Тип поля", WorkflowStartField.TypeLabels, () => FieldAt(at)?.Type, value => Edit(at, item => item with { Type = value }))));

            // The options editor exists only for select fields. Switching a type to or from select
            // flips its "s" in the signature, so the card is rebuilt with or without this row.
            if (FieldAt(at)?.Type == "select")
                card.Children.Add(Field("Варианты через запятую", Committed(model, () => string.Join(", ", FieldAt(at)?.Options ?? Array.Empty<string>()),
                    text => Edit(at, item => item with { Options = ScalarText.List(text) }))));

            card.Children.Add(Field("Значение по умолчанию", Committed(model, () => FieldAt(at)?.DefaultText ?? "",
                text => Edit(at, item => item with { DefaultText = text }))));
            // The click negates the current stored value rather than trusting the row's visual
            // state. IsOn is then re-synced from the model.
            card.Children.Add(Reactive.Watch(new CheckboxRow("Обязательное поле", () => Edit(at, item => item with { IsRequired = !item.IsRequired })),
                model, row => row.IsOn = FieldAt(at)?.IsRequired == true));

            if (model.CanEdit)
                card.Children.Add(Left(Parts.LinkButton("Удалить поле", () =>
                {
                    WorkflowNode node = current();
                    List<WorkflowStartField> fields = node.Fields.ToList();
                    // The delete also guards the index, since a rebuild may not yet have run after
                    // another removal.
                    if (at >= fields.Count) return;
                    fields.RemoveAt(at);
                    model.UpdateNode(node with { Fields = fields });
                })));

            column.Children.Add(Ui.Card(card, 16));
        }

        // Read-only viewers get neither the delete links above nor the add button.
        if (!model.CanEdit) return;
        column.Children.Add(Left(Ui.Button("Добавить поле", "secondary", AddField)));
    }

    /// <summary>Шаг-действие версии-графа: инструкция, зависимости и ресурсы. При нескольких
    /// скиллах выполняет первый по списку.</summary>
    private static void ActionNode(StackPanel column, ScenarioModel model, Func<WorkflowNode> current)
    {
        column.Children.Add(Field("Инструкция", Area(model, () => current().Instruction, value => model.UpdateNode(current() with { Instruction = value }), 110)));
        // Dependencies come from the graph and are joined with ", ". When NonEmptyText returns
        // null for the joined text, or Graph is null and the list is empty, the row shows "Без
        // зависимостей".
        column.Children.Add(Field("Зависит от блоков", ReadOnlyValue(model, () => ScenarioStrings.NonEmptyText(string.Join(", ", model.Graph?.Dependencies(current().Id) ?? Array.Empty<string>())) ?? "Без зависимостей")));

        // Skills and tools are editable for every editor (ownerOnly false). The catalog combines
        // the PlannerSkills state with the SkillOptions list.
        column.Children.Add(Resource(model, current, "skills", "Скиллы", () => model.PlannerSkills with { Options = model.SkillOptions }, "Выберите скиллы", "Нет доступных скиллов", false));
        // При нескольких скиллах показываем, какой из них выполняет шаг.
        if (current().Resources("skills").Count > 1)
            column.Children.Add(Field("Скилл для выполнения", ReadOnlyValue(model, () =>
            {
                // Takes the first selected skill id and shows its catalog label, or the raw id if
                // the catalog lacks it. Selection [s2, s1] with s2 labelled "Отчёт" shows "Отчёт".
                string first = current().Resources("skills").FirstOrDefault() ?? "";
                return model.SkillOptions.FirstOrDefault(option => option.Value == first)?.Label ?? first;
            })));
        column.Children.Add(Resource(model, current, "tools", "Инструменты", () => model.Toolsets with { Options = model.ToolOptions }, "Выберите инструменты", "Нет доступных инструментов", false));
        // MCP connections, documents and knowledge bases are owner-only, so other users see only
        // how many are selected.
        column.Children.Add(Resource(model, current, "mcp", "Корпоративные MCP-подключения", () => model.Corporate, "Выберите подключения", "Нет доступных подключений", true));
        column.Children.Add(Resource(model, current, "documents", "Документы", () => model.Documents with { Options = model.DocumentOptions }, "Выберите документы", "Нет доступных документов", true));
        column.Children.Add(Resource(model, current, "knowledge", "Базы знаний", () => model.Knowledge, "Выберите базы знаний", "Нет доступных баз знаний", true));

        if (!model.IsOwner)
            column.Children.Add(Parts.InlineNote("Документы, базы знаний и MCP-подключения выбирает владелец сценария.", KitTone.Neutral));
    }

    /// <summary>Ресурсный выбор узла: владельцу — список; остальным для ресурсов владельца — только
    /// число выбранных.</summary>
    private static FormField Resource(ScenarioModel model, Func<WorkflowNode> current, string key, string label, Func<ResourceCatalog> catalog, string placeholder, string empty, bool ownerOnly)
    {
        // Non-owners get a count, not the list. Three selected values read "Выбрано — 3" and none
        // reads "Не выбрано".
        if (ownerOnly && !model.IsOwner)
        {
            return Field(label, ReadOnlyValue(model, () =>
            {
                IReadOnlyList<string> values = current().Resources(key);
                return values.Count == 0 ? "Не выбрано" : $"Выбрано — {values.Count}";
            }));
        }

        MultiMenuField input = Reactive.Watch(new MultiMenuField
        {
            OnChange = values => model.UpdateNode(current().WithResources(key, values)),
            AccessibilityLabel = label
        }, model, item =>
        {
            // Выбранные значения, которых нет в каталоге, остаются в списке как есть.
            IReadOnlyList<string> selection = current().Resources(key);
            ResourceCatalog source = catalog();
            // Selected ids absent from the catalog are appended with the id as their label, so a
            // saved choice stays visible and can be cleared. Selection [a, x] with catalog [a, b]
            // gives options a, b, x.
            IEnumerable<string> missing = selection.Where(value => source.Options.All(option => option.Value != value));
            item.Options = [.. source.Options.Select(option => new MenuOption(option.Value, option.Label)),
                .. missing.Select(value => new MenuOption(value, value))];
            item.Selection = selection;
            // Placeholder priority is loading, then failed, then empty catalog, then the normal
            // prompt.
            item.Placeholder = source.IsLoading ? "Загрузка…" :
                source.IsFailed ? "Не удалось загрузить список" :
                source.Options.Count == 0 ? empty : placeholder;
        });
        return Field(label, input);
    }

    /// <summary>Ветви шага-условия. Выход «В остальных случаях» в них не входит.</summary>
    private static void Branches(StackPanel column, ScenarioModel model, Func<WorkflowNode> current)
    {
        // These local functions are static, so the model and the node accessor are passed in
        // explicitly instead of being captured.
        static WorkflowBranch? Branch(ScenarioModel model, Func<WorkflowNode> current, int index) => current().Branches.ElementAtOrDefault(index);

        static WorkflowRule? Rule(ScenarioModel model, Func<WorkflowNode> current, int index, int rule) =>
            Branch(model, current, index)?.Rules.ElementAtOrDefault(rule);

        // Copies the branch list, replaces one entry and writes the whole node back. An index past
        // the end, from a branch removed before the rebuild, is ignored.
        static void EditBranch(ScenarioModel model, Func<WorkflowNode> current, int index, Func<WorkflowBranch, WorkflowBranch> change)
        {
            WorkflowNode node = current();
            List<WorkflowBranch> branches = node.Branches.ToList();
            if (index >= branches.Count) return;
            branches[index] = change(branches[index]);
            model.UpdateNode(node with { Branches = branches });
        }

        // A rule index past the end returns the branch unchanged; the node is still passed to
        // UpdateNode with an equal branch list.
        static void EditRule(ScenarioModel model, Func<WorkflowNode> current, int index, int rule, Func<WorkflowRule, WorkflowRule> change) =>
            EditBranch(model, current, index, branch =>
            {
                List<WorkflowRule> rules = branch.Rules.ToList();
                if (rule >= rules.Count) return branch;
                rules[rule] = change(rules[rule]);
                return branch with { Rules = rules };
            });

        // Appends a new branch built by WorkflowBranch.New from the next 1-based position; with
        // two branches it receives 3.
        static void AddBranch(ScenarioModel model, Func<WorkflowNode> current)
        {
            WorkflowNode node = current();
            model.UpdateNode(node with
            {
                Branches = [.. node.Branches, WorkflowBranch.New(node.Branches.Count + 1)]
            });
        }

        // The branch and rule structure is taken from this build-time snapshot. Counts and
        // operator kinds are in the signature, so a structural change rebuilds the card.
        IReadOnlyList<WorkflowBranch> branchList = current().Branches;
        if (branchList.Count == 0) column.Children.Add(Parts.ListHint("Ветки не заданы."));

        for (int index = 0; index < branchList.Count; index++)
        {
            int at = index; // захват индекса замыканиями, а не переменная цикла

            void AddRule()
            {
                // Новое правило по умолчанию читает первое поле запуска, если оно есть.
                string variable = model.Graph?.Nodes.FirstOrDefault(item => item.Kind == "start")?.Fields.FirstOrDefault()?.Key ?? "";
                EditBranch(model, current, at, branch => branch with { Rules = [.. branch.Rules, WorkflowRule.New(variable)] });
            }

            WorkflowBranch? CurrentBranch() => Branch(model, current, at);
            // A blank or whitespace label shows the 1-based position instead. At index 0 with
            // label "  " the title is "Условие 1".
            string title()
            {
                string? label = CurrentBranch()?.Label.Trim();
                return string.IsNullOrEmpty(label) ? $"Условие {at + 1}" : label;
            }

            TextBlock head = Reactive.Text(Ui.GroupLabel(""), model, title);

            StackPanel card = Ui.Stack(12,
                head,
                Field("Название ветки", Input(model, () => CurrentBranch()?.Label ?? "", value => EditBranch(model, current, at, branch => branch with { Label = value }))));
            // The join menu appears only when a branch has more than one rule. Adding a second
            // rule adds a rule char to the signature, which rebuilds the card with the menu.
            IReadOnlyList<WorkflowRule> rules = branchList[at].Rules;
            if (rules.Count > 1)
                card.Children.Add(Field("Как объединить правила", Menu(model, "Как объединить правила", WorkflowBranch.JoinLabels, () => CurrentBranch()?.Join, value => EditBranch(model, current, at, branch => branch with { Join = value }))));

            for (int r = 0; r < rules.Count; r++)
            {
                int rule = r;
                void RemoveRule() =>
                    EditBranch(model, current, at, branch =>
                    {
                        List<WorkflowRule> list = branch.Rules.ToList();
                        if (rule >= list.Count) return branch;
                        list.RemoveAt(rule);
                        return branch with { Rules = list };
                    });

                card.Children.Add(Field("Переменная правила", Input(model, () => Rule(model, current, at, rule)?.Variable ?? "",
                    value => EditRule(model, current, at, rule, item => item with { Variable = value }))));
                // An empty operator string is turned into null so the menu shows no selection
                // instead of matching an option.
                card.Children.Add(Field("Оператор", Menu(model, "Оператор", WorkflowRule.OperatorLabels,
                    () => Rule(model, current, at, rule)?.RuleOperator is { Length: > 0 } ruleOperator ? ruleOperator : null,
                    value => EditRule(model, current, at, rule, item => item with { RuleOperator = value }))));
                // The value input is built only for operators that take a value, judged from the
                // build-time snapshot. Switching between the two kinds flips "e"/"v" in the
                // signature and rebuilds the card.
                if (!WorkflowRule.ValuelessOperators.Contains(rules[rule].RuleOperator))
                    card.Children.Add(Field("Значение правила", Input(model, () => Rule(model, current, at, rule)?.Value ?? "",
                        value => EditRule(model, current, at, rule, item => item with { Value = value }))));

                if (model.CanEdit)
                    card.Children.Add(Left(Parts.LinkButton("Удалить правило", RemoveRule)));
            }

            if (model.CanEdit)
                card.Children.Add(Ui.Sides(
                    Left(Parts.LinkButton("Добавить правило", AddRule)),
                    Parts.LinkButton("Удалить условие", () =>
                    {
                        WorkflowNode node = current();
                        List<WorkflowBranch> branches = node.Branches.ToList();
                        if (at >= branches.Count) return;
                        branches.RemoveAt(at);
                        model.UpdateNode(node with { Branches = branches });
                    }),
                    8));

            column.Children.Add(Ui.Card(card, 16));
        }

        if (!model.CanEdit) return;
        // At 4 branches the add button stays visible but disabled, and its tooltip gives the
        // limit.
        bool atLimit = branchList.Count >= 4;
        Button addCondition = Ui.Tip(
            Left(Ui.Button("Добавить условие", "secondary", () => AddBranch(model, current))),
            atLimit ? "У «Ветвления» не больше 4 условий." : null);
        addCondition.IsEnabled = !atLimit;
        // Подсказка объясняет, почему кнопка неактивна.
        ToolTip.SetShowOnDisabled(addCondition, true);
        column.Children.Add(addCondition);
        column.Children.Add(Parts.InlineNote("Если ни одно условие не выполнено, маршрут идёт по выходу «В остальных случаях».", KitTone.Neutral));
    }

    /// <summary>Карточка шага легаси-версии.</summary>
    private static void LegacyStep(StackPanel column, ScenarioModel model, WorkflowStep step)
    {
        // Same pattern as current() in GraphNode: read the step afresh from the model, falling
        // back to the build-time snapshot if the step has gone.
        WorkflowStep current() => model.Steps.FirstOrDefault(item => item.Id == step.Id) ?? step;

        if (model.StepError is { } stepError && stepError.Step == step.Id)
            column.Children.Add(Parts.Callout(stepError.Message, KitTone.Danger));

        column.Children.Add(Field("Название шага", Input(model, () => current().Title, value => model.UpdateStep(current() with { Title = value }), step.Id)));
        column.Children.Add(Field("Тип шага", Menu(model, "Тип шага", WorkflowStep.TypeLabels,
            () => current().Type, value => model.UpdateStep(current() with { Type = value }))));
        column.Children.Add(Field("Инструкция", Area(model, () => current().Prompt, value => model.UpdateStep(current() with { Prompt = value }), 110)));
        column.Children.Add(Field("Описание на схеме", Area(model, () => current().Formulation, value => model.UpdateStep(current() with { Formulation = value }), 70)));

        column.Children.Add(Field("Зависит от шагов", Reactive.Watch(new MultiMenuField
        {
            Placeholder = "Без зависимости",
            AccessibilityLabel = "Зависит от шагов",
            OnChange = values => model.UpdateStep(current() with { DependsOn = values })
        }, model, item =>
        {
            // Dependency choices come from the model for this step and are rebuilt on every model
            // change together with the selection.
            item.Options = [.. model.DependencyOptions(current()).Select(option => new MenuOption(option.Value, option.Label))];
            item.Selection = current().DependsOn;
        })));
        column.Children.Add(Field("Инструменты", Reactive.Watch(new MultiMenuField
        {
            AccessibilityLabel = "Инструменты",
            OnChange = values => model.UpdateStep(current() with { Toolsets = values })
        }, model, item =>
        {
            item.Options = [.. model.Toolsets.Options.Select(option => new MenuOption(option.Value, option.Label))];
            item.Selection = current().Toolsets;
            item.Placeholder = model.Toolsets.Options.Count == 0 ? "Нет доступных инструментов" : "Выберите инструменты";
        })));
        column.Children.Add(Field("Скилл", Reactive.Watch(new MenuField
        {
            AccessibilityLabel = "Скилл",
            OnSelect = value => model.UpdateStep(current() with { SkillId = value.Length == 0 ? null : value })
        }, model, item =>
        {
            item.Options = [new MenuOption("", "Без скилла"), .. model.PlannerSkills.Options.Select(option => new MenuOption(option.Value, option.Label))];
            item.Selection = current().SkillId ?? "";
            item.Placeholder = model.PlannerSkills.Options.Count == 0 ? "Нет доступных скиллов" : "Без скилла";
        })));
        MultiMenuField plugins = Reactive.Watch(new MultiMenuField
        {
            AccessibilityLabel = "Плагины",
            OnChange = values => model.UpdateStep(current() with { Plugins = values })
        }, model, item =>
        {
            IReadOnlyList<string> selection = current().Plugins;
            // Plugin options are computed by the model from the current selection, and the
            // resulting list replaces the options on each change.
            IReadOnlyList<ResourceOption> options = model.PluginOptions(current().Plugins);
            item.Options = new ObservableCollection<MenuOption>(options.Select(option => new MenuOption(option.Value, option.Label)));
            item.Selection = selection;
            item.Placeholder = model.IsCoEditor ? "Плагины шага выбирает владелец сценария" : options.Count == 0 ? "Нет доступных плагинов" : "Выберите плагины";
            // Co-editors cannot change plugins. The same owner notice is used both as placeholder
            // and as the field hint.
            item.IsEnabled = !model.IsCoEditor;
        });
        column.Children.Add(Field("Плагины", plugins, model.IsCoEditor ? "Плагины шага выбирает владелец сценария" : null));
    }

    /// <summary>Точка входа: поля запуска сценария.</summary>
    private static void Entry(StackPanel column, ScenarioModel model)
    {
        // Entry fields are model-level variables, not a graph node. Edits copy the whole list and
        // pass it to UpdateVariables, ignoring an index that has disappeared.
        WorkflowVariable? At(int index) => model.Variables.ElementAtOrDefault(index);

        void Edit(int index, Func<WorkflowVariable, WorkflowVariable> change)
        {
            List<WorkflowVariable> fields = model.Variables.ToList();
            if (index >= fields.Count) return;
            fields[index] = change(fields[index]);
            model.UpdateVariables(fields);
        }

        column.Children.Add(Ui.Stack(2,
            Ui.GroupLabel("Поля запуска"),
            Parts.InlineNote("Поля, которые пользователь заполнит перед запуском сценария.", KitTone.Neutral)));

        if (model.Variables.Count == 0) column.Children.Add(Parts.ListHint("Входные поля не заданы."));

        // Unlike the start node's editor, every field here always shows the options row, so no
        // control depends on the field type. That is why the entry signature only tracks the
        // count.
        for (int index = 0; index < model.Variables.Count; index++)
        {
            int at = index; // захват индекса замыканиями, а не переменная цикла

            column.Children.Add(Ui.Card(Ui.Stack(12,
                Ui.GroupLabel($"Поле {at + 1}"),
                Field("Имя переменной", Input(model, () => At(at)?.Name ?? "", value => Edit(at, item => item with { Name = value }))),
                Field("Название поля", Input(model, () => At(at)?.Label ?? "", value => Edit(at, item => item with { Label = value }))),
                Field("Описание поля", Input(model, () => At(at)?.Description ?? "", value => Edit(at, item => item with { Description = value }))),
                Field("Тип поля", Menu(model, "Тип поля", WorkflowVariable.TypeLabels, () => At(at)?.Type, value => Edit(at, item => item.WithType(value)))),
                WideField("Значение по умолчанию (для списка — через запятую)",
                    Committed(model, () => At(at)?.DefaultText ?? "", text => Edit(at, item => item with { DefaultText = text }))),
                Field("Допустимые значения через запятую", Committed(model, () => string.Join(", ", At(at)?.Options ?? Array.Empty<string>()),
                    text => Edit(at, item => item with { Options = ScalarText.List(text) }))),
                Reactive.Watch(new CheckboxRow("Обязательное поле", () => Edit(at, item => item with { IsRequired = !item.IsRequired })),
                    model, row => row.IsOn = At(at)?.IsRequired == true)), 16));
        }
    }
}
