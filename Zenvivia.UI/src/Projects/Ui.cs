/*
 * Builds project screens as Avalonia controls in code and keeps them in step with state by adding
 * update callbacks to whichever scope is current while a build runs. In sets that ambient scope
 * for one build delegate, and Watch, Node, Live and the control helpers register into it, so they
 * must be called inside In. When, Switch, Each and Sheets give parts of the tree their own child
 * scope, created on demand, removed from the parent when that part goes away, and run from the
 * parent's node on each pulse. The fluent extensions set one property or attached value and return
 * the same control for chaining.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.VisualTree;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Zenvivia.UI.Design;
using Zenvivia.UI.Kit;

namespace Zenvivia.UI.Projects;

internal static class Ui
{
	/// <summary>
	/// Each thread sees its own current scope, and it starts out null on every thread.
	/// </summary>
	[ThreadStatic]
	private static Scope? current;
	/// <summary>
	/// Throws when a helper is called outside In, since there would be no scope to hold its update.
	/// </summary>
	private static Scope Current => current ?? throw new InvalidOperationException(
		"Экран раздела собирается только внутри области обновления.");

	/// <summary>
	/// The previous scope is restored in finally, so nested In calls for child scopes hand
	/// registration back to the outer scope afterwards, even when build throws.
	/// </summary>
	public static T In<T>(Scope scope, Func<T> build) { var previous = current; current = scope; try { return build(); } finally { current = previous; } }

	/// <summary>
	/// Only cancellation is swallowed, so work stopped with its scope ends quietly; any other
	/// exception still faults the returned task.
	/// </summary>
	public static async Task Guard(Task work) { try { await work; } catch (OperationCanceledException) { } }

	// Runs `apply` against the state immediately and on every pulse where the
	// returned value changed. Equality is the skip.

	public static void Watch<T>(Func<T> read, Action<T> apply)
	{
		var last = read();
		apply(last);
		// The closure keeps last between pulses: if read gives 3 at build, apply(3) runs once; a
		// pulse reading 3 again does nothing; a pulse reading 4 calls apply(4) and stores 4.
		Current.Add(() => { var value = read(); if (!EqualityComparer<T>.Default.Equals(last, value)) { last = value; apply(value); } });
	}

	// A base node, recomputed on each pulse of the enclosing scope.
	// Call it after every node `update` reads was created; it runs once right away.

	public static void Node(Action update) { Current.Add(update); update(); }

	// Background work that lives with its scope.

	public static void Live(Func<CancellationToken, Task> work) => Current.AddTask(work);
	/// <summary>
	/// The token is dropped, so work given through this overload cannot observe cancellation
	/// itself.
	/// </summary>
	public static void Live(Func<Task> work) => Current.AddTask(_ => work());

	// Shows the child only while the condition holds. The child is built in its
	// own scope, which is dropped when the condition turns false.

	public static Control When(Func<bool> condition, Func<Control> build)
	{
		var host = new Decorator { IsVisible = false };
		// Captured now because the node callback runs later on pulses, when a different scope or
		// none is current.
		var scope = Current;
		Scope? inner = null;

		Node(() =>
		{
			var show = condition();
			if (show && inner == null)
			{
				// The child gets a fresh scope each time it is shown, so state built inside it
				// does not survive a hide.
				inner = scope.Child();
				host.Child = In(inner, build);
				host.IsVisible = true;
				// Activated here only when the parent is already active at that point.
				if (scope.IsActive) inner.Activate();
			}
			else if (!show && inner != null)
			{
				host.Child = null;
				host.IsVisible = false;
				// The child's scope is detached from the parent and forgotten, so the next true
				// condition builds a new one.
				scope.Remove(inner);
				inner = null;
			}
			else inner?.Run();
		});
		return host;
	}

	public static Decorator Switch<TKey>(Func<TKey> key, Func<TKey, Control?> build) => Switch(new Decorator(), key, build);

	public static T Switch<T, TKey>(T host, Func<TKey> key, Func<TKey, Control?> build) where T : Decorator
	{
		// built separates the first pass from a key equal to default(TKey); without it a first key
		// of 0 or null would match last and nothing would be built.
		var scope = Current; Scope? inner = null; var last = default(TKey)!; var built = false;
		Node(() =>
		{
			var next = key();
			// Same key: the control is kept and only the current body's updates rerun.
			if (built && EqualityComparer<TKey>.Default.Equals(last, next)) { inner?.Run(); return; }
			if (inner != null) scope.Remove(inner);
			built = true; last = next;
			var body = inner = scope.Child(); var control = In(body, () => build(next));
			// build may return null, which empties and hides the host.
			host.Child = control; host.IsVisible = control != null;
			if (scope.IsActive) body.Activate();
		});
		return host;
	}

	public static TPanel Each<TPanel, T>(TPanel panel, Func<IEnumerable<T>> items, Func<T, object> key, Func<T, Control> build) where TPanel : Control
	{
		// Rows go into a Panel's Children or an ItemsControl's Items; any other control is
		// rejected at build time.
		IList target = panel switch { Panel p => p.Children, ItemsControl i => i.Items, _ => throw new ArgumentException("Строки кладутся в панель или в список.", nameof(panel)) };
		// rows maps each key to the item, control and scope from the previous pass; shown is the
		// control order last written to target.
		var scope = Current; var rows = new Dictionary<object, (T Value, Control Control, Scope Scope)>(); var shown = new List<Control>();
		Node(() =>
		{
			var next = new Dictionary<object, (T Value, Control Control, Scope Scope)>(); var order = new List<Control>();
			foreach (var item in items())
			{
				var row = key(item);
				// Only the first item with a given key gets a row; later duplicates are skipped.
				if (next.ContainsKey(row)) continue;
				// A row is reused only when its key was present last pass and the item compares
				// equal; if key 7 changes from A to an unequal A', its old scope is removed and
				// the row rebuilt.
				if (!rows.Remove(row, out var old) || !EqualityComparer<T>.Default.Equals(old.Value, item))
				{
					// For a key that was absent, old is the default tuple, so its null scope skips
					// removal.
					if (old.Scope != null) scope.Remove(old.Scope);
					var body = scope.Child(); old = (item, In(body, () => build(item)), body);
					if (scope.IsActive) body.Activate();
				}
				next[row] = old; order.Add(old.Control);
			}
			// Whatever is left in rows was not produced this pass, so those scopes are removed.
			foreach (var leaving in rows.Values) scope.Remove(leaving.Scope);
			rows = next;
			// The target is rewritten only when the control order differs, so an unchanged list
			// leaves the panel alone while a reorder clears and re-adds every row.
			if (!order.SequenceEqual(shown)) { target.Clear(); foreach (var row in order) target.Add(row); shown = order; }
			// Every current row's scope runs each pass, including rows just built, so updates
			// inside rows follow the pulse.
			foreach (var row in rows.Values.ToArray()) row.Scope.Run();
		});
		return panel;
	}

	public static StackPanel Each<T>(Func<IEnumerable<T>> items, Func<T, object> key, Func<T, Control> build, double spacing = 0) => Each(new StackPanel { Spacing = spacing }, items, key, build);

	public static Command Do(Action action) => new(action);
	/// <summary>
	/// The task is handed to Guard and discarded, so the command returns without waiting; failures
	/// other than cancellation stay on that discarded task.
	/// </summary>
	public static Command Do(Func<Task> action) => new(() => _ = Guard(action()));

	public static T Classes<T>(this T control, string classes) where T : StyledElement
	{
		// Names are split on spaces with empty entries dropped, so "label  muted" adds label and
		// muted.
		foreach (var name in classes.Split(' ', StringSplitOptions.RemoveEmptyEntries)) control.Classes.Add(name);
		return control;
	}

	/// <summary>
	/// The property is bound to a dynamic resource by key, so it follows resource changes such as a
	/// theme switch.
	/// </summary>
	public static T Brush<T>(this T control, AvaloniaProperty property, string key) where T : StyledElement { control[!property] = new DynamicResourceExtension(key); return control; }

	public static T Visible<T>(this T control, Func<bool> read) where T : Control { Watch(read, value => control.IsVisible = value); return control; }

	public static T Enabled<T>(this T control, Func<bool> read) where T : Control { Watch(read, value => control.IsEnabled = value); return control; }

	/// <summary>
	/// True applies the given opacity, 0.5 by default; false restores full opacity.
	/// </summary>
	public static T Faded<T>(this T control, Func<bool> read, double opacity = 0.5) where T : Control { Watch(read, value => control.Opacity = value ? opacity : 1); return control; }

	public static T With<T, TValue>(this T control, Func<TValue> read, Action<T, TValue> apply) where T : AvaloniaObject { Watch(read, value => apply(control, value)); return control; }

	public static T Help<T>(this T control, string text) where T : Control { ToolTip.SetTip(control, text); return control; }

	public static T Named<T>(this T control, string name) where T : Control { AutomationProperties.SetName(control, name); return control; }

	/// <summary>
	/// Raw leaves the control out of the automation tree's control and content views.
	/// </summary>
	public static T Hidden<T>(this T control) where T : Control { AutomationProperties.SetAccessibilityView(control, AccessibilityView.Raw); return control; }

	public static T Margin<T>(this T control, double left, double top, double right, double bottom) where T : Control { control.Margin = new Thickness(left, top, right, bottom); return control; }

	public static T Width<T>(this T control, double width) where T : Control { control.Width = width; return control; }

	public static T Align<T>(this T control, HorizontalAlignment horizontal) where T : Control { control.HorizontalAlignment = horizontal; return control; }

	public static T Align<T>(this T control, VerticalAlignment vertical) where T : Control { control.VerticalAlignment = vertical; return control; }

	public static T Docked<T>(this T control, Dock dock) where T : Control { DockPanel.SetDock(control, dock); return control; }

	// Text and layout.

	public static TextBlock Text(string text, string classes = "label") => new TextBlock { Text = text, TextWrapping = TextWrapping.NoWrap }.Classes(classes);

	public static TextBlock Text(Func<string> read, string classes = "label") { var block = new TextBlock().Classes(classes); Watch(read, value => block.Text = value); return block; }

	public static TextBlock Wrapped(this TextBlock block) { block.TextWrapping = TextWrapping.Wrap; return block; }
	/// <summary>
	/// Unlike Wrapped, this also trims overflowing text with an ellipsis.
	/// </summary>
	public static TextBlock OneLine(this TextBlock block) { block.TextWrapping = TextWrapping.NoWrap; block.TextTrimming = TextTrimming.CharacterEllipsis; return block; }

	public static Icon Icon(string symbol, double size, string brush = "Nk.TextSecondary")
	{
		var icon = new Icon { Size = size, VerticalAlignment = VerticalAlignment.Center };
		// The symbol goes through ProjectsIcons.Map before it is set on the icon.
		Symbol.SetName(icon, ProjectsIcons.Map(symbol));
		return icon.Brush(Design.Icon.ForegroundProperty, brush).Hidden();
	}

	public static StackPanel Row(double spacing, params Control?[] children)
	{
		var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = spacing };
		foreach (var child in children)
			if (child != null)
			{
				// Only children without an explicit vertical alignment are centered, so an
				// explicit choice is kept.
				if (!child.IsSet(Layoutable.VerticalAlignmentProperty)) child.VerticalAlignment = VerticalAlignment.Center;
				row.Children.Add(child);
			}
		return row;
	}

	public static StackPanel Column(double spacing, params Control?[] children)
	{
		var column = new StackPanel { Spacing = spacing };
		foreach (var child in children) if (child != null) column.Children.Add(child);
		return column;
	}

	public static DockPanel Spread(Control leading, params Control[] trailing)
	{
		var row = new DockPanel();
		// The trailing controls are added first and docked right, so the leading control, added
		// last, takes the remaining width.
		var actions = Row(12, trailing).Docked(Dock.Right).Margin(12, 0, 0, 0);
		actions.VerticalAlignment = VerticalAlignment.Center;
		row.Children.Add(actions);
		if (!leading.IsSet(Layoutable.VerticalAlignmentProperty)) leading.VerticalAlignment = VerticalAlignment.Center;
		row.Children.Add(leading);
		return row;
	}

	public static Grid Form(Control content)
	{
		var grid = new Grid();
		// One star column capped at 640, so the content stretches only up to that width.
		grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star) { MaxWidth = 640 });
		grid.Children.Add(content);
		return grid;
	}

	// Stacks controls so the later ones paint over the earlier ones.

	public static Panel Layers(params Control?[] children)
	{
		var layers = new Panel();
		foreach (var child in children) if (child != null) layers.Children.Add(child);
		return layers;
	}

	public static Button Button(string title, string classes, Action action) => new Button { Content = title, Command = Do(action) }.Classes(classes);
	public static Button Button(string title, string classes, Func<Task> action) => new Button { Content = title, Command = Do(action) }.Classes(classes);

	public static IconButton IconButton(string symbol, string help, Action action) => new IconButton { Symbol = ProjectsIcons.Map(symbol), Help = help, Command = Do(action) };
	public static IconButton IconButton(string symbol, string help, Func<Task> action) => new IconButton { Symbol = ProjectsIcons.Map(symbol), Help = help, Command = Do(action) };

	public static ToggleRow Toggle(string title, string detail, Func<bool> read, Action<bool> write)
	{
		var row = new ToggleRow { Title = title, Detail = detail };
		Watch(read, value => row.IsOn = value);
		row.PropertyChanged += (_, e) =>
		{
			if (e.Property != ToggleRow.IsOnProperty) return;
			// Writes only when the control disagrees with the state; if the state still disagrees
			// afterwards, the control is snapped back to it.
			if (row.IsOn != read()) write(row.IsOn);
			if (row.IsOn != read()) row.IsOn = read();
		};
		return row;
	}

	/// <summary>
	/// The minimum height is never below 72, whatever is passed.
	/// </summary>
	public static TextArea Area(string placeholder, double minHeight, Func<string> read, Action<string> write) => new TextArea { PlaceholderText = placeholder, MinHeight = Math.Max(minHeight, 72) }.Bound(read, write);

	// Two-way binding kept loop-free by their equality checks: the control only
	// takes the value on the pulse, and only writes back when the user changed it.

	public static T Bound<T>(this T box, Func<string> read, Action<string> write) where T : TextBox
	{
		Watch(read, value => { if ((box.Text ?? "") != value) box.Text = value; });
		// Writes only when the text differs from the state, so the Text set by the Watch above
		// does not echo back as a write.
		box.TextChanged += (_, _) => { var text = box.Text ?? ""; if (text != read()) write(text); };
		return box;
	}

	public static T OnSubmit<T>(this T box, Action action) where T : TextBox
	{
		// Only Enter with no modifiers submits and is marked handled; Shift+Enter and other keys
		// pass through.
		box.KeyDown += (_, pressed) => { if (pressed.Key != Key.Enter || pressed.KeyModifiers != KeyModifiers.None) return; pressed.Handled = true; action(); };
		return box;
	}

	// The switch in binary form: the state is the truth, no screen copy needed.

	public static ToggleButton Switch(string name, Func<bool> read, Action<bool> write)
	{
		var toggle = new ToggleButton().Classes("switch").Named(name);
		Watch(read, value => toggle.IsChecked = value);
		// A null IsChecked counts as false.
		toggle.IsCheckedChanged += (_, _) => { var value = toggle.IsChecked == true; if (value != read()) write(value); };
		return toggle;
	}

	public static SegmentedTabs Tabs<T>(Func<T> read, Action<T> write, params (T Id, string Title)[] tabs)
	{
		var control = new SegmentedTabs();
		foreach (var (id, title) in tabs) control.Items.Add(new SegmentedTab { Id = id, Title = title });
		Watch(read, value => control.Selection = value);
		control.PropertyChanged += (_, e) =>
		{
			if (e.Property != SegmentedTabs.SelectionProperty) return;
			if (control.Selection is T value && !EqualityComparer<T>.Default.Equals(value, read())) write(value);
			// After a write the control is reset to whatever the state holds, so a rejected
			// selection does not stay shown.
			var current = read(); if (!Equals(control.Selection, current)) control.Selection = current;
		};
		return control;
	}

	// The open sheet, rebuilt in its own scope whenever the key changes.

	public static SheetHost Sheets<TKey>(Func<TKey> key, Func<Control> build)
	{
		var scope = Current; Scope? inner = null; var last = default(TKey)!; var built = false;
		var host = new SheetHost();
		// Follows the same pattern as Switch, but build ignores the key: the sheet is rebuilt in a
		// fresh scope only when the key changes.
		Node(() => { var next = key(); if (built && EqualityComparer<TKey>.Default.Equals(last, next)) { inner?.Run(); return; } if (inner != null) scope.Remove(inner); built = true; last = next; var body = inner = scope.Child(); host.Content = In(body, build); if (scope.IsActive) body.Activate(); });
		return host;
	}
}
