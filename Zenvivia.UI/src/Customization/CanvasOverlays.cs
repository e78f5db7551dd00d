/*
 * Builds the floating overlays drawn over the scenario canvas: a message strip, the toolbar with
 * its pointer-tool menu, a list of validation problems, a sticky-note colour palette and a help
 * sheet. Most builders wrap their content in Raised, so these overlays share one rounded backing,
 * shadow and border. Controls that mirror live state go through Reactive helpers, whose callbacks
 * re-read model or canvas properties when they change. User actions go back to the caller through
 * the passed delegates (close, open, fit, colour, delete) or through model and canvas methods.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using System.ComponentModel;
using Zenvivia.Core.Customization;
using Zenvivia.UI.Design;
using Zenvivia.UI.Kit;

namespace Zenvivia.UI.Customization;

/// <summary>Плавающие панели поверх холста схемы.</summary>
internal static class CanvasOverlays
{
/// <summary>Поднятая панель поверх холста — одна подложка, тень и отступ для всех плашек.</summary>
public static Panel Raised(Control content, Thickness padding) =>
	new()
		{
			Children =
			{
				Ui.Res(
						Ui.Res(new Border { CornerRadius = new CornerRadius(12) }, Border.BackgroundProperty, "FloatingBacking"),
						Border.BoxShadowProperty,
						"Elevation.Raised"),
				Ui.Surface(content, 12, "Canvas", "Hairline", padding)
			}
		};

    /// <summary>Сообщение о схеме, которую нельзя нарисовать: что стоит в ответе и как вернуться назад.</summary>
    public static Panel Message(string text, Action onClose)
    {
	    var label = Ui.Text(text, "label", "Text", wrap: true);
	    label.VerticalAlignment = VerticalAlignment.Center;
	    // The label is added last so the DockPanel lets it fill the width left over after the
	    // close link is docked on the right.
	    var header = new DockPanel
		    {
			    Children = { Ui.Margin(Ui.Dock(Parts.LinkButton("Закрыть", onClose), Dock.Right), 12, 0, 0, 0), label }
		    };
	    // The message text also becomes the accessible name of the whole strip, so assistive tools
	    // announce what went wrong.
	    return Ui.Named(Raised(header, new Thickness(12, 8)), text);
    }

	/// <summary>Короткая вертикальная черта между группами кнопок.</summary>
	static Border Divider() =>
		Ui.Res(new Border { Width = 1, Height = 16, Margin = new Thickness(2, 0), VerticalAlignment = VerticalAlignment.Center }, Border.BackgroundProperty, "Hairline");

    /// <summary>Инструменты схемы: добавить шаг, режим указателя, отмена, вписка и масштаб.</summary>
    public static Panel Toolbar(ScenarioModel model, Action onFit)
    {
	    var canvas = model.Canvas;
	    // Watching both objects means any PropertyChanged on the model or on its canvas re-runs
	    // the callbacks that check flags from both.
	    INotifyPropertyChanged[] host = [model, canvas];
	    var panel = Ui.Line(2,
		    Ui.Tip(Reactive.Watch(new IconButton { Symbol = "plus.square.on.square", Help = "Открыть библиотеку узлов", Command = new Command(() => model.OpenLibrary()) }, host, button =>
		    {
			    // In a non-graph model the step button is hidden, not just disabled, and the
			    // divider after it is hidden by the same condition.
			    button.IsVisible = model.IsGraphModel;
			    button.IsEnabled = model.CanAddNode;
		    }), "Шаг"),
		    Reactive.Visible(Divider(), model, () => model.IsGraphModel));

	    // Режим указателя: выбранный значок показывает, что левая кнопка станет делать.
	    var toolIcon = Ui.Icon(CanvasTools.Symbol(canvas.Tool), 16, "TextSecondary");
	    var toolMenu = new MenuFlyout { Placement = PlacementMode.TopEdgeAlignedLeft };
	    // The items are rebuilt on every opening because ToolItems only records which tool is
	    // checked at build time. Clearing first keeps a second opening from showing duplicate
	    // entries.
	    toolMenu.Opening += (_, _) =>
	    {
		    toolMenu.Items.Clear();
		    foreach (var item in ToolItems(canvas))
			    toolMenu.Items.Add(item);
	    };
	    // This button watches only the canvas, because the current tool lives there. Its
	    // accessible name and tooltip stay fixed, and only the help text follows the tool.
	    panel.Children.Add(Reactive.Watch(Ui.Tip(Ui.Named(new Button
	    {
		    Classes = { "ghost" },
		    Height = 28,
		    Padding = new Thickness(8, 0),
		    CornerRadius = new CornerRadius(7),
		    Content = Ui.Line(4, toolIcon, Ui.Icon("chevron.down", 9, "TextSecondary", 1.6)),
		    Flyout = toolMenu
	    }, "Инструмент левой кнопки мыши"), "Инструмент левой кнопки мыши"), canvas, button =>
	    {
		    // The existing icon gets a new symbol name in place, so the button and its flyout are
		    // not rebuilt when the tool changes.
		    Symbol.SetName(toolIcon, CanvasTools.Symbol(canvas.Tool));
		    AutomationProperties.SetHelpText(button, CanvasTools.Title(canvas.Tool));
	    }));

	    // The command only switches placement mode on or off; per its help text, the sticky is
	    // placed by a later click on the schema.
	    panel.Children.Add(Reactive.Watch(new IconButton { Help = "Добавить стикер — затем нажмите на схеме там, где его поставить", Command = new Command(() => canvas.IsPlacingSticky = !canvas.IsPlacingSticky) }, host, button =>
	    {
		    // The icon switches between two inline path strings depending on whether placement
		    // mode is armed, so the button shows the pending state.
		    button.Symbol = canvas.IsPlacingSticky
			    ? "M21 11V5a2 2 0 0 0-2-2H5a2 2 0 0 0-2 2v14a2 2 0 0 0 2 2h7 M7 8h10 M7 12h6 M18 15v6 M15 18h6"
			    : "M5 3h14a2 2 0 0 1 2 2v9l-7 7H5a2 2 0 0 1-2-2V5a2 2 0 0 1 2-2z M14 21v-5a2 2 0 0 1 2-2h5 M7 8h10 M7 12h6";
		    button.IsVisible = model.IsGraphModel;
		    button.IsEnabled = model.CanEditStructure;
	    }));
	    // Undo and redo are exposed both as buttons and as Ctrl+Z and Ctrl+Shift+Z gestures;
	    // enabling follows the model's CanUndo and CanRedo.
	    panel.Children.Add(Reactive.Watch(new IconButton { Symbol = "arrow.uturn.backward", Help = "Отменить изменение (Ctrl+Z)", Command = new Command(model.Undo), HotKey = new KeyGesture(Key.Z, KeyModifiers.Control) }, host, button =>
	    {
		    button.IsVisible = model.IsGraphModel;
		    button.IsEnabled = model.CanUndo;
	    }));
	    panel.Children.Add(Reactive.Watch(new IconButton { Symbol = "arrow.uturn.forward", Help = "Повторить изменение (Ctrl+Shift+Z)", Command = new Command(model.Redo), HotKey = new KeyGesture(Key.Z, KeyModifiers.Control | KeyModifiers.Shift) }, host, button =>
	    {
		    button.IsVisible = model.IsGraphModel;
		    button.IsEnabled = model.CanRedo;
	    }));
	    panel.Children.Add(Divider());
	    // Fit and the dividers around it have no reactive state and stay visible even when the
	    // step, undo and redo buttons are hidden.
	    panel.Children.Add(new IconButton { Symbol = "arrow.up.left.and.arrow.down.right", Help = "Вписать схему", Command = new Command(onFit) });
	    panel.Children.Add(Divider());
	    // Enabling follows CanZoomOut, so the minus button greys out once the canvas reports it
	    // cannot zoom out further.
	    panel.Children.Add(Reactive.Enabled(new IconButton { Symbol = "minus", Help = "Уменьшить масштаб", Command = new Command(canvas.ZoomOut) }, canvas, () => canvas.CanZoomOut));
	    // The text starts as null and is filled from ZoomLabel by Reactive.Text, so the caption
	    // follows every zoom change.
	    var zoom = Reactive.Text(Ui.Text(null, "caption", "Text"), canvas, () => canvas.ZoomLabel);
	    zoom.HorizontalAlignment = HorizontalAlignment.Center;
	    // The zoom percentage doubles as a button that calls ResetZoom; its accessible name says
	    // it returns to 100 percent.
	    panel.Children.Add(Ui.Tip(Ui.Named(new Button
	    {
		    Classes = { "ghost" },
		    MinWidth = 44,
		    Height = 28,
		    Padding = new Thickness(4, 0),
		    CornerRadius = new CornerRadius(7),
		    Content = zoom,
		    Command = new Command(canvas.ResetZoom)
	    }, "Сбросить масштаб до 100 процентов"), "Сбросить масштаб до 100 процентов"));
	    panel.Children.Add(Reactive.Enabled(new IconButton { Symbol = "plus", Help = "Увеличить масштаб", Command = new Command(canvas.ZoomIn) }, canvas, () => canvas.CanZoomIn));

	    // Every child is centred vertically, so the 28-pixel buttons, icon buttons and 16-pixel
	    // dividers line up on one row.
	    foreach (var control in panel.Children.OfType<Control>())
		    control.VerticalAlignment = VerticalAlignment.Center;
	    return Ui.Named(Raised(panel, new Thickness(4)), "Инструменты схемы");
    }

	/// <summary>Пункты выбора режима левой кнопки; выбранный помечен галочкой.</summary>
	public static IReadOnlyList<MenuItem> ToolItems(ScenarioCanvasModel canvas)
	{
		List<MenuItem> items = [];
		// One radio item per entry in CanvasTools.All. Each Select call captures its own tool, so
		// every item's command sets the tool it shows.
		items.AddRange(CanvasTools.All.Select(tool => new MenuItem
		{
			Header = CanvasTools.Title(tool),
			Icon = Ui.Icon(CanvasTools.Symbol(tool), 14, "Text"),
			ToggleType = MenuItemToggleType.Radio,
			IsChecked = canvas.Tool == tool,
			Command = new Command(() => canvas.Tool = tool)
		}));
		return items;
	}

	/// <summary>Список проблем проверки: строка с шагом открывает шаг, где ошибка.</summary>
	public static Panel ProblemsPanel(IReadOnlyList<WorkflowProblem> problems, Func<string, string> nodeTitle, Action<string> onOpen, Action onClose)
	{
		// With zero problems the header shows the success text instead of a count, for example
		// "Ошибок: 3" when there are three.
		var header = Ui.Sides(
			Ui.Text(problems.Count != 0 ? $"Ошибок: {problems.Count}" : "Схема прошла проверку", "labelStrong", "Text"),
			Parts.LinkButton("Закрыть", onClose));
		var panel = new DockPanel { Children = { Ui.Dock(header, Dock.Top) } };
		// The empty case returns early with a one-line note and no scroll viewer.
		if (problems.Count == 0)
		{
			panel.Children.Add(Ui.Margin(Ui.Text("Маршрут готов к публикации.", "caption", "TextSecondary"), 0, 8, 0, 0));
			return Ui.Named(Raised(panel, new Thickness(12)), "Результат проверки");
		}
		var stack = Ui.Stack(2);
		foreach (var problem in problems)
		{
			// The label falls back to the raw id when nodeTitle returns null, so id "n7" with no
			// title reads "Ошибка · n7". Problems with no node are labelled "Маршрут".
			var item = Ui.Stack(2,
				Ui.Text("Ошибка · " + (problem.NodeId is { } id ? nodeTitle(id) ?? id : "Маршрут"), "captionStrong", "DangerText"),
				Ui.Text(problem.Message, "label", "Text", wrap: true),
				Ui.Text(problem.Code, "codeSmall", "TextTertiary"));
			// Only problems tied to a node become buttons, and clicking one passes that node id to
			// onOpen.
			if (problem.NodeId is { } nodeId)
			{
				var row = Ui.Named(new Button
				{
					Classes = { "ghost" },
					CornerRadius = new CornerRadius(8),
					Padding = new Thickness(8),
					HorizontalAlignment = HorizontalAlignment.Stretch,
					HorizontalContentAlignment = HorizontalAlignment.Left,
					Content = item,
					Command = new Command(() => onOpen(nodeId))
				}, "Ошибка: " + problem.Message);
				AutomationProperties.SetHelpText(row, "Показывает шаг на схеме и открывает его настройки");
				stack.Children.Add(row);
			}
			else
			{
				// Items that are not buttons get an 8-pixel margin to match the 8-pixel padding of
				// the row buttons, so all texts stay aligned.
				item.Margin = new Thickness(8);
				stack.Children.Add(item);
			}
		}
		// Horizontal scrolling is disabled so long wrapped messages break at the panel width
		// instead of widening it.
		panel.Children.Add(Ui.Margin(new ScrollViewer { Content = stack, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled }, 0, 8, 0, 0));
		return Ui.Named(Raised(panel, new Thickness(12)), "Результат проверки");
	}

	/// <summary>Палитра цветов стикера над его выделением.</summary>
	public static Panel StickyPalette(StickyColor selected, Action<StickyColor> onColor, Action onDelete)
	{
		var panel = Ui.Line(4);
		foreach (var color in StickyColors.All)
		{
			// The colour that equals the passed selection gets a 2-pixel Accent border; all the
			// others get a 1-pixel HairlineStrong border.
			var isSelected = color == selected;
			var swatch = Ui.Res(new Border
			{
				Width = 18,
				Height = 18,
				CornerRadius = new CornerRadius(9),
				Background = new SolidColorBrush(Color.FromUInt32(0xff000000 | StickyColors.Hex(color))),
				BorderThickness = new Thickness(isSelected ? 2 : 1)
			}, Border.BorderBrushProperty, isSelected ? "Accent" : "HairlineStrong");
			// Each swatch's command calls onColor with the colour captured in this loop iteration.
			panel.Children.Add(Ui.Tip(Ui.Named(new Button
			{
				Classes = { "czPlain" },
				Content = swatch,
				Command = new Command(() => onColor(color))
			}, "Цвет стикера: " + StickyColors.Label(color)), "Цвет стикера: " + StickyColors.Label(color)));
		}
		// A divider separates the colour swatches from the delete button at the end of the row.
		panel.Children.Add(Divider());
		panel.Children.Add(new IconButton { Symbol = "trash", Help = "Удалить стикер", Command = new Command(onDelete) });
		return Raised(panel, new Thickness(8, 4));
	}


	/// <summary>Справка по работе со схемой: шаги, связи и холст.</summary>
	public static SheetScaffold HelpSheet(bool isLegacy, Action onClose)
	{
		// Only the first paragraph depends on isLegacy. Legacy schemas get a note that structure
		// can't be edited; the remaining paragraphs are shown in both modes.
		string[] sentences =
		[
			isLegacy
				? "Для запуска выберите сценарий в чате. Изменение структуры в этом формате пока недоступно."
				: "Шаг добавляют из библиотеки узлов — кнопкой внизу или потянув связь от выхода шага на пустое место. Связь проводят, потянув от точки под шагом к другому шагу; выбранную связь переносят за ручки на концах, а удаляют кнопкой в её настройках. Шаг удаляют кнопкой «Удалить шаг» в его настройках.",
			"Карточки переносят мышью: они встают на сетку и выравниваются по соседним, с Alt — свободно. Стикер ставят кнопкой внизу; двойное нажатие правит его текст, а цвет, размер и удаление — над выбранным стикером. Ctrl+Z отменяет правку, Ctrl+Shift+Z повторяет.",
			"Схема двигается прокруткой — колесом мыши или двумя пальцами на сенсорной панели; можно и потянуть за свободное место. Масштаб меняется жестом увеличения на сенсорной панели, прокруткой с Ctrl и кнопками внизу; «Вписать схему» показывает её целиком.",
			"Нажмите на шаг, чтобы открыть его настройки справа. Shift + нажатие выбирает несколько шагов, инструмент «Выделение» — рамкой. Нажатие на связь подсвечивает её.",
			"С клавиатуры: стрелки переходят между шагами по ходу схемы, Enter открывает настройки, Escape закрывает их. Alt со стрелками двигает выбранные шаги, Delete удаляет выбранный стикер. Клавиши + и − меняют масштаб, 0 вписывает схему, 1 возвращает 100%."
		];
		var content = Ui.Stack(12);
		foreach (var sentence in sentences)
			content.Children.Add(Ui.Text(sentence, "label", "Text", wrap: true));
		var done = Ui.Button("Понятно", "primary", onClose);
		// IsDefault makes Enter press this button, which closes the sheet.
		done.IsDefault = true;
		// The footer button and the sheet's own close command both call onClose, so either way of
		// closing the sheet runs the same action.
		return new SheetScaffold { Title = "Работа со схемой", Width = 480, CloseCommand = new Command(onClose), Content = content, Footer = { done } };
	}
}
