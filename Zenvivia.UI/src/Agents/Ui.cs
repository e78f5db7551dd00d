/*
 * Builds Avalonia controls for the agent screens with chained extension methods and small
 * factories, and ties them to model state through a Live object. Most bindings give live.Add a
 * closure that reads model getters and writes control properties each time live runs it. Switch
 * and Each give the content they build its own child scope from live.Child, and drop that scope
 * when the content is replaced or removed. Input, Toggle and Tabs work both ways: a user change
 * calls set, then re-reads get so the control shows what the model kept, while the live callback
 * writes the model value back only when it differs. Theme colours are attached by resource key
 * through Tint.
 */
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Zenvivia.Core.Agents;
using Zenvivia.UI.Design;
using Zenvivia.UI.Kit;

namespace Zenvivia.UI.Agents;

/// <summary>
/// Небольшие сборки для здешних экранов. Заготовки, привязки, формы.
/// </summary>
internal static class Ui
{
    /// <summary>
    /// Callers assign the result through the `[!Property]` indexer, which makes it a dynamic
    /// resource binding, so the colour follows later changes to that resource rather than being
    /// copied once.
    /// </summary>
    public static DynamicResourceExtension Tint(string key) => new(key);

    /// <summary>Тон приложения – в тон переиспользуемого значка.</summary>
    public static KitTone Kit(this AgentTone tone) => Enum.Parse<KitTone>(tone.ToString());

    /// <summary>Обновляет свойство элемента по мере живого состояния.</summary>
    public static T Bind<T>(this T control, Live live, Action<T> update) where T : Control
    {
        // The update is not called here; live decides when to run it. The same control is returned
        // so calls can be chained.
        live.Add(() => update(control));
        return control;
    }

    public static T Visible<T>(this T control, Live live, Func<bool> when) where T : Control =>
        control.Bind(live, it => it.IsVisible = when());

    public static T Enabled<T>(this T control, Live live, Func<bool> when) where T : Control =>
        control.Bind(live, it => it.IsEnabled = when());

    public static T Tip<T>(this T control, string? text) where T : Control
    {
        // Null or empty text clears the tooltip instead of showing an empty one.
        ToolTip.SetTip(control, string.IsNullOrEmpty(text) ? null : text);
        return control;
    }

    /// <summary>Имя для спецвозможностей и на случай, когда вместо текста – значок.</summary>
    public static T Named<T>(this T control, string name) where T : Control
    {
        AutomationProperties.SetName(control, name);
        return control;
    }

    /// <summary>Фиксированный размер, когда экран не растягивается.</summary>
    public static T Sized<T>(this T control, double? width = null, double? height = null) where T : Control
    {
        // Setting a width also pins the control to the left edge, because a fixed-width control
        // with stretch alignment would be centred in its slot. Height leaves vertical alignment as
        // it was.
        if (width is { } w)
        {
            control.Width = w;
            control.HorizontalAlignment = HorizontalAlignment.Left;
        }

        if (height is { } h)
        {
            control.Height = h;
        }

        return control;
    }

    public static T Margin<T>(this T control, double left, double top, double right, double bottom) where T : Control
    {
        control.Margin = new Thickness(left, top, right, bottom);
        return control;
    }

    public static T Dock<T>(this T control, Avalonia.Controls.Dock dock) where T : Control
    {
        // The attached value only has an effect when the control's parent is a DockPanel.
        DockPanel.SetDock(control, dock);
        return control;
    }

    /// <summary>Запускает задачу без ожидания; её исключение считывается продолжением.</summary>
    public static void Fire(System.Threading.Tasks.Task task) =>
        task.ContinueWith(
            done => done.Exception,
            System.Threading.Tasks.TaskContinuationOptions.NotOnRanToCompletion
            | System.Threading.Tasks.TaskContinuationOptions.NotOnCanceled
            | System.Threading.Tasks.TaskContinuationOptions.ExecuteSynchronously);

    /// <summary>Показывает содержимое по выбранному значению.</summary>
    public static Border Switch<TKey>(Live live, Func<TKey> key, Func<TKey, Live, Control?> build)
    {
        // The border is the stable host; only its Child is swapped when the selected key changes.
        var host = new Border();

        // These three values are captured by the closure and kept between runs: the current child
        // scope, whether any key has been seen yet, and the last key.
        Live? scope = null;
        var has = false;
        var current = default(TKey)!;

        live.Add(() =>
        {
            var next = key();
            // On the first run `has` is false, so content is always built once, even when the key
            // equals default(TKey). For example, When with a false condition still runs and hides
            // the host. After that an equal key returns early and nothing is rebuilt.
            if (has && EqualityComparer<TKey>.Default.Equals(next, current))
            {
                return;
            }

            has = true;
            current = next;

            // The old scope is dropped before the new one is created, so the old content's
            // registered updates are released before the new content registers its own.
            if (scope is not null)
            {
                live.Drop(scope);
            }

            scope = live.Child();
            // Build may return null. The host is then hidden, so it takes no space in the layout.
            host.Child = build(next, scope);
            host.IsVisible = host.Child is not null;
        });

        return host;
    }

    /// <summary>
    /// The key is the bool itself. Repeating the same value does not rebuild, and a false value
    /// leaves the host empty and hidden.
    /// </summary>
    public static Border When(Live live, Func<bool> condition, Func<Live, Control?> build) =>
        Switch(live, condition, (isOn, scope) => isOn ? build(scope) : null);

    /// <summary>
    /// Держит дочерние элементы панели соответствующими живому набору — собирает только новые
    /// и отбрасывает только пропавшие, так что общие строки удерживают фокус и курсор,
    /// а на каждое обновление не собираются все элементы заново.
    /// </summary>
    static void Each<T>(Live live, Action<List<Control>> place, Func<IEnumerable<T>> items, Func<T, string> key, Func<Live, Func<T>, Control> build)
    {
        // Keyed by ordinal string id. Each entry keeps the built visual, the child scope it was
        // built in, and the mutable holder its getter reads from.
        var rows = new Dictionary<string, (Control Visual, Live Scope, Holder<T> Item)>(StringComparer.Ordinal);
        live.Add(() =>
        {
            // `seen` is rebuilt on every run. It tracks which ids are still present and catches
            // duplicate ids.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var wanted = new List<Control>();

            foreach (var next in items())
            {
                var id = key(next);
                // If two items share an id in one run, only the first is shown and the later ones
                // are skipped.
                if (!seen.Add(id))
                {
                    continue;
                }

                if (rows.TryGetValue(id, out var row))
                {
                    // An existing row is not rebuilt. Its holder gets the new item, and because
                    // build received `() => holder.Value`, the row's bindings read the new item
                    // the next time they run.
                    row.Item.Value = next;
                }
                else
                {
                    var holder = new Holder<T> { Value = next };
                    var scope = live.Child();
                    // A new row is built inside its own child scope, so its bindings can be
                    // dropped with it later.
                    row = rows[id] = (build(scope, () => holder.Value), scope, holder);
                }

                wanted.Add(row.Visual);
            }

            // ToList takes a snapshot of the ids because entries are removed from the dictionary
            // inside the loop. Example: previous ids [a, b, c] and new items [c, a, d] reuse c and
            // a, build d, drop b's scope, and pass [c, a, d] to place.
            foreach (var id in rows.Keys.Where(id => !seen.Contains(id)).ToList())
            {
                live.Drop(rows[id].Scope);
                rows.Remove(id);
            }

            // The visuals reach place in the same order as the items.
            place(wanted);
        });
    }

    /// <summary>
    /// A mutable box, so the getter given to build keeps pointing at the latest item for that key.
    /// </summary>
    private sealed class Holder<T>
    {
        public required T Value { get; set; }
    }

    public static TPanel Each<TPanel, T>(this TPanel panel, Live live, Func<IEnumerable<T>> items, Func<T, string> key, Func<Live, Func<T>, Control> build) where TPanel : Panel
    {
        Each(live, wanted =>
        {
            // The comparison is by reference. When the same visuals are already there in the same
            // order, the children are left alone, so nothing is detached and focus is kept.
            if (panel.Children.SequenceEqual(wanted))
            {
                return;
            }

            // Any change in order or content clears and refills the whole child list. Only the
            // visuals themselves are reused.
            panel.Children.Clear();
            panel.Children.AddRange(wanted);
        }, items, key, build);
        return panel;
    }

    public static RowGroup Rows<T>(this RowGroup group, Live live, Func<IEnumerable<T>> items, Func<T, string> key, Func<Live, Func<T>, Control> build)
    {
        Each(live, wanted =>
        {
            // Same rule as the panel version, applied to RowGroup.Items, which are added here one
            // by one.
            if (group.Items.Cast<Control>().SequenceEqual(wanted))
            {
                return;
            }

            group.Items.Clear();
            foreach (var child in wanted)
            {
                group.Items.Add(child);
            }
        }, items, key, build);
        return group;
    }

    public static TextBlock Text(string classes, string? text = null, string tint = "Nk.Text")
    {
        // The foreground is a dynamic binding to the tint key, which defaults to the main text
        // colour.
        var block = new TextBlock { Text = text, [!TextBlock.ForegroundProperty] = Tint(tint) };
        // Classes are separated by spaces, and empty entries are dropped, so "caption  strong"
        // adds two classes.
        foreach (var item in classes.Split(' ', StringSplitOptions.RemoveEmptyEntries)) block.Classes.Add(item);
        return block;
    }

    public static TextBlock Text(Live live, string classes, Func<string?> text, string tint = "Nk.Text") =>
        Text(classes, text: null, tint).Bind(live, block => block.Text = text());

    /// <summary>
    /// Neutral, and any tone not listed, falls back to the secondary text colour.
    /// </summary>
    static string HintTint(AgentTone tone) => tone switch
    {
        AgentTone.Danger => "Nk.DangerText",
        AgentTone.Warning => "Nk.Warning",
        AgentTone.Success => "Nk.Success",
        _ => "Nk.TextSecondary",
    };

    public static TextBlock Hint(string text, AgentTone tone = AgentTone.Neutral)
    {
        var block = Text("caption", text, HintTint(tone));
        // Hints wrap instead of being cut off.
        block.TextWrapping = TextWrapping.Wrap;
        return block;
    }

    public static TextBlock Hint(Live live, Func<string?> text, AgentTone tone = AgentTone.Neutral, Func<AgentTone>? tones = null) =>
        Hint("", tone).Bind(live, block =>
        {
            var value = text();
            block.Text = value;
            block.IsVisible = !string.IsNullOrEmpty(value);
            if (tones is not null)
            {
                block[!TextBlock.ForegroundProperty] = Tint(HintTint(tones()));
            }
        });

    public static StackPanel V(double spacing, params Control?[] children)
    {
        var panel = new StackPanel { Spacing = spacing };
        // Null children are skipped, so callers can pass `condition ? control : null` inline.
        panel.Children.AddRange(children.OfType<Control>());
        return panel;
    }

    public static StackPanel H(double spacing, params Control?[] children)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = spacing };
        foreach (var child in children.OfType<Control>())
        {
            // Only children that have not set their own vertical alignment are centred, so an
            // explicit choice is kept.
            if (!child.IsSet(Layoutable.VerticalAlignmentProperty)) child.VerticalAlignment = VerticalAlignment.Center;
            panel.Children.Add(child);
        }
        return panel;
    }

    /// <summary>Содержимое и прижатый к правому краю хвост.</summary>
    public static DockPanel Split(Control fill, Control trailing, double gap = 8)
    {
        // Trailing is docked right and added before fill. Fill is the DockPanel's last child, so
        // it takes the remaining width.
        trailing.Dock(Avalonia.Controls.Dock.Right);
        // Only the left margin is replaced by the gap; the other three sides of trailing's margin
        // are kept.
        trailing.Margin = new Thickness(gap, trailing.Margin.Top, trailing.Margin.Right, trailing.Margin.Bottom);
        return new DockPanel { Children = { trailing, fill } };
    }

    public static Button Press(string title, Action action, string style = "secondary")
    {
        // Style is a class name, "secondary" by default. The button stays at its content width on
        // the left instead of stretching.
        var button = new Button { Classes = { style }, Content = title, HorizontalAlignment = HorizontalAlignment.Left };
        button.Click += (_, _) => action();
        return button;
    }

    public static Button Danger(string title, Action action)
    {
        var button = Press(title, action);
        // Only the foreground changes, to the danger colour, on top of the ordinary Press button.
        button[!Avalonia.Controls.Primitives.TemplatedControl.ForegroundProperty] = Tint("Nk.DangerText");
        return button;
    }

    /// <summary>Кнопка действия с одним значком.</summary>
    public static IconButton IconPress(string symbol, string help, Action action)
    {
        // The symbol name goes through AgentsIcons.Symbol, and help is handed to the IconButton.
        var button = new IconButton { Symbol = AgentsIcons.Symbol(symbol), Help = help };
        button.Click += (_, _) => action();
        return button;
    }

    /// <summary>Значок в строке.</summary>
    public static Icon Glyph(string symbol, double size, string tint = "Nk.TextSecondary")
    {
        var icon = new Icon
        {
            Size = size, [!Icon.ForegroundProperty] = Tint(tint), VerticalAlignment = VerticalAlignment.Center
        };
        Symbol.SetName(icon, AgentsIcons.Symbol(symbol));
        // The glyph is marked Raw so assistive tools skip it as decoration; the text next to it
        // carries the meaning.
        AutomationProperties.SetAccessibilityView(icon, AccessibilityView.Raw);
        return icon;
    }

    public static Border Card(Control content) => new Border { Classes = { "card" }, Child = content };

    /// <summary>
    /// A fixed badge. The app tone is converted through Kit, which parses the enum name.
    /// </summary>
    public static Badge Mark(string text, AgentTone tone = AgentTone.Neutral) => new Badge { Text = text, Tone = tone.Kit() };

    /// <summary>Отметка по живой модели; подсказка показывает детали.</summary>
    public static Badge Mark(Live live, Func<AgentMark> mark) => new Badge().Bind(live, badge =>
    {
        // Text, tone and tooltip are all applied again on each run, and an empty Help removes the
        // tooltip.
        var value = mark();
        badge.Text = value.Text;
        badge.Tone = value.Tone.Kit();
        ToolTip.SetTip(badge, string.IsNullOrEmpty(value.Help) ? null : value.Help);
    });

    public static StackPanel Marks(Live live, Func<IReadOnlyList<AgentMark>> marks) =>
        H(6).Each(live, marks, mark => mark.Text, (scope, mark) => Mark(scope, mark));

    /// <summary>TextBox, который записывает каждое изменение.</summary>
    public static T Input<T>(this T box, Live live, Func<string> get, Action<string> set) where T : TextBox
    {
        // Правка уходит в set; если модель приняла другое значение, поле показывает его.
        box.PropertyChanged += (_, change) =>
        {
            // Changes to other properties are ignored, and so are texts that already match the
            // model. That includes text written by the live callback below, so a model push does
            // not call set again.
            if (change.Property != TextBox.TextProperty || (box.Text ?? "") == get()) return;
            set(box.Text ?? "");
            // If the model kept a different value, for example by rejecting the edit so get still
            // returns the old text, the box is reset to what get returns.
            if ((box.Text ?? "") != get()) box.Text = get();
        };
        // A null Text counts as an empty string, so a null box and an empty model do not trigger a
        // write.
        live.Add(() => { if ((box.Text ?? "") != get()) box.Text = get(); });
        return box;
    }

    public static TextInput Input(Live live, Func<string> get, Action<string> set, string? prompt = null, bool secure = false) =>
        new TextInput { PlaceholderText = prompt, IsSecure = secure }.Input(live, get, set);

    public static TextArea Area(Live live, Func<string> get, Action<string> set, string? prompt = null, double minHeight = 96) =>
        new TextArea { PlaceholderText = prompt, MinHeight = Math.Max(minHeight, 70) }.Input(live, get, set);

    public static FormField Field(string label, Control content, string? hint = null) =>
        new FormField { Label = label, Hint = hint, Content = content };

    public static FormField Field(Live live, string label, Control content, Func<string?>? hint = null, Func<string?>? error = null) =>
        new FormField { Label = label, Content = content }.Bind(live, shown =>
        {
            if (hint is not null) shown.Hint = hint();
            if (error is not null) shown.Error = error();
        });

    /// <summary>
    /// Выключатель с тем же follow-контрактом, что и у полей.
    /// </summary>
    public static ToggleButton Toggle(Live live, string name, Func<bool> get, Action<bool> set, Func<bool>? disabled = null)
    {
        // The switch has no text, so the title becomes its accessible name.
        var toggle = new ToggleButton { Classes = { "switch" } }.Named(name);
        toggle.IsCheckedChanged += (_, _) =>
        {
            // An indeterminate, null state counts as off.
            var on = toggle.IsChecked ?? false;
            // Returns early when the state already matches the model. This is also what happens
            // when the live callback changed IsChecked itself, so set is not called again.
            if (on == get()) return;
            set(on);
            // If the model refused the change, the switch is put back to the model's value.
            if (toggle.IsChecked != get()) toggle.IsChecked = get();
        };
        live.Add(() =>
        {
            if (toggle.IsChecked != get()) toggle.IsChecked = get();
            // Without a disabled getter, IsEnabled is never touched here.
            if (disabled is not null) toggle.IsEnabled = !disabled();
        });
        return toggle;
    }

    /// <summary>SegmentedTabs, чей выбор читается и записывается через модель.</summary>
    public static SegmentedTabs Tabs<T>(Live live, Func<IReadOnlyList<SegmentedTabs.Tab>> tabs, Func<T?> get, Action<T?> set)
    {
        var control = new SegmentedTabs();
        // Holds the tab list last given to ItemsSource, starting empty.
        IReadOnlyList<SegmentedTabs.Tab> shown = Array.Empty<SegmentedTabs.Tab>();

        control.PropertyChanged += (_, change) =>
        {
            // Selections that are not a T, including null, are ignored, so clearing the selection
            // never calls set. Equal values are ignored to avoid an echo.
            if (change.Property != SegmentedTabs.SelectionProperty || control.Selection is not T chosen || EqualityComparer<T>.Default.Equals(chosen, get())) return;
            set(chosen);
            if (!Equals(control.Selection, get())) control.Selection = get();
        };
        live.Add(() =>
        {
            var items = tabs();
            // ItemsSource is replaced only when the tab list differs item by item, not each time
            // live runs.
            if (!shown.SequenceEqual(items)) { shown = items; control.ItemsSource = items; }
            // The model's selection is pushed only when it differs from what the control shows.
            if (!Equals(control.Selection, get())) control.Selection = get();
        });
        return control;
    }

    /// <summary>Выключатель с подписью, необязательным пояснением и живой заметкой.</summary>
    public static Control SwitchRow(Live live, string title, Func<bool> isOn, Action<bool> set,
        string? detail = null, Func<string?>? note = null, Func<AgentTone>? noteTone = null, Func<bool>? disabled = null)
    {
        var heading = Text("labelStrong", title, "Nk.Text");
        heading.TextTrimming = TextTrimming.CharacterEllipsis;

        TextBlock? caption = null;
        if (!string.IsNullOrEmpty(detail))
        {
            // The detail is capped at two lines with an ellipsis, and its tooltip shows the full
            // text.
            caption = Text("caption", detail, "Nk.TextSecondary").Tip(detail);
            caption.TextWrapping = TextWrapping.Wrap;
            caption.MaxLines = 2;
            caption.TextTrimming = TextTrimming.CharacterEllipsis;
        }

        // A missing detail or note is null here and is dropped by V.
        var labels = V(2,
            heading,
            caption,
            note is null ? null : Hint(live, note, tones: noteTone));
        labels.VerticalAlignment = VerticalAlignment.Center;

        // The toggle is named by the title, sits on the right with a 16-unit gap, and the labels
        // take the remaining width.
        var row = Split(labels, Toggle(live, title, isOn, set, disabled), 16);
        row.Margin = new Thickness(16, 12);
        return row;
    }

    public static Border Code(Live live, Func<string> text, string? name = null)
    {
        // The text can be selected for copying. Font and colour follow the monospace and text
        // resources.
        var body = new SelectableTextBlock
        {
            [!TextBlock.FontFamilyProperty] = Tint("Nk.FontMono"),
            [!TextBlock.ForegroundProperty] = Tint("Nk.Text"),
            FontSize = 12, TextWrapping = TextWrapping.Wrap
        }.Bind(live, item => item.Text = text());
        if (name is not null) body.Named(name);

        return new Border
        {
            [!Border.BackgroundProperty] = Tint("Nk.SurfaceSunken"),
            [!Border.BorderBrushProperty] = Tint("Nk.Hairline"),
            Padding = new Thickness(11), CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(1),
            Child = body
        };
    }

    /// <summary>Ошибка в строке с необязательной кнопкой повтора.</summary>
    public static Control InlineError(string message, Action? retry = null)
    {
        var text = Hint(message, AgentTone.Danger);
        text.VerticalAlignment = VerticalAlignment.Center;
        // Without retry only the wrapped message is returned; with it, a retry button trails on
        // the right.
        return retry is null ? text : Split(text, Press("Повторить", retry), 12);
    }

    /// <summary>Состояние на всю область вместо тоста.</summary>
    public static Control MessageState(string symbol, string title, string? message, string actionTitle, Action action)
    {
        var heading = Text("heading", title, "Nk.TextStrong");
        heading.HorizontalAlignment = HorizontalAlignment.Center;
        var glyph = Glyph(symbol, 36);
        glyph.StrokeWidth = 1.6;
        glyph.HorizontalAlignment = HorizontalAlignment.Center;
        var layout = V(12, glyph, heading);

        // The message is optional. When present it is centred and capped at 380 wide so long text
        // wraps into a narrow block.
        if (message is not null)
        {
            var body = Text("label", message, "Nk.TextSecondary");
            body.TextWrapping = TextWrapping.Wrap;
            body.TextAlignment = TextAlignment.Center;
            body.MaxWidth = 380;
            layout.Children.Add(body);
        }

        var button = Press(actionTitle, action);
        button.HorizontalAlignment = HorizontalAlignment.Center;
        button.Margin = new Thickness(0, 4, 0, 0);
        layout.Children.Add(button);
        layout.Margin = new Thickness(32);
        layout.HorizontalAlignment = HorizontalAlignment.Center;
        layout.VerticalAlignment = VerticalAlignment.Center;
        return layout;
    }

    /// <summary>Колонка формы ограниченной ширины.</summary>
    public static Control FormColumn(params Control?[] children)
    {
        var grid = new Grid();
        // A single star column capped at 640: the form grows with the window up to that width, and
        // any extra space stays empty.
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star) { MaxWidth = 640 });
        grid.Children.Add(V(24, children));
        return grid;
    }

    public static StackPanel FormGroup(string title, string? hint, params Control?[] children) =>
        FormGroup(V(4, GroupLabel(title), hint is null ? null : Hint(hint)), children);

    public static StackPanel FormGroup(Control header, params Control?[] children) =>
        V(16, [header, .. children]);

    /// <summary>Заголовок группы.</summary>
    public static TextBlock GroupLabel(string title) => new TextBlock { Classes = { "groupLabel" }, Text = title };

    /// <summary>Значок агента в скруглённой подложке.</summary>
    public static Border AgentIconView(Live live, Func<string> icon, double size = 32)
    {
        // The glyph is 52% of the box, rounded: a 32 box gives 16.64, so 17. The symbol is
        // resolved again through AgentIcon.Resolve each time live runs, so a changed icon name
        // shows without rebuilding.
        var glyph = new Icon
        {
            Size = Math.Round(size * 0.52),
            [!Icon.ForegroundProperty] = Tint("Nk.TextSecondary"),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        }.Bind(live, item => Symbol.SetName(item, AgentsIcons.Symbol(AgentIcon.Resolve(icon()).Symbol)));
        AutomationProperties.SetAccessibilityView(glyph, AccessibilityView.Raw);

        // The corner radius scales with size, so a 32 box gets 8.96.
        return new Border
        {
            Width = size,
            Height = size,
            CornerRadius = new CornerRadius(size * 0.28),
            [!Border.BackgroundProperty] = Tint("Nk.SurfaceRaised"),
            Child = glyph,
            VerticalAlignment = VerticalAlignment.Center
        };
    }

    /// <summary>Лист подтверждения; кнопки недоступны, пока идёт операция.</summary>
    public static SheetScaffold ConfirmSheet(Live live, string title, string message, string confirmTitle, Func<bool> isBusy,
        Action onCancel, Action onConfirm, string cancelTitle = "Отмена")
    {
        var body = Text("label", message, "Nk.Text");
        body.TextWrapping = TextWrapping.Wrap;

        // Both buttons are disabled while isBusy is true. The confirm button is the default
        // button, so Enter triggers it.
        var confirm = Press(confirmTitle, onConfirm, "primary").Enabled(live, () => !isBusy());
        confirm.IsDefault = true;

        // Closing the sheet through its close command calls onCancel, the same action as the
        // Cancel button.
        var sheet = new SheetScaffold
        {
            Title = title, Width = 460, MinHeight = 200, CloseCommand = new Command(onCancel, null), Content = body
        };
        sheet.Footer.Add(Press(cancelTitle, onCancel).Enabled(live, () => !isBusy()));
        // Confirm is added after Cancel, so it comes second in the footer.
        sheet.Footer.Add(confirm);
        return sheet;
    }
}
