/*
 * Headless Avalonia tests of the UI kit's containers and of the kit controls that carry their own
 * rules. Most tests build controls inside a real Window, show it and drive it through the headless
 * KeyPress and MouseDown/MouseUp helpers. Before asserting, they run queued dispatcher jobs
 * wherever templates or focus must settle, and they close the window at the end. The tests of
 * SeekBar and Palette call static helpers with no window, and the KitIcons checks start that way.
 * The theory runs once per theme name and maps each name to a ThemeVariant itself.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Xunit;
using Zenvivia.Core.Transcriber;
using Zenvivia.UI.Design;
using Zenvivia.UI.Kit;

namespace Zenvivia.Tests.Kit;

/// <summary>The kit's containers under the three themes, and the rules of the kit controls that carry logic.</summary>
public sealed class KitTests
{
    /// <summary>Every Nk.* key the views and code ask for.</summary>
    private static readonly string[] Keys =
    [
        "Nk.Backdrop", "Nk.Surface", "Nk.SurfaceRaised", "Nk.SurfaceSunken", "Nk.Canvas", "Nk.Page", "Nk.Panel",
        "Nk.Composer", "Nk.ComposerStroke", "Nk.Hairline", "Nk.HairlineStrong", "Nk.Hover", "Nk.Selected",
        "Nk.Text", "Nk.TextStrong", "Nk.TextSecondary", "Nk.TextTertiary", "Nk.TextChat", "Nk.Sidebar",
        "Nk.SidebarText", "Nk.SidebarTextSecondary", "Nk.SidebarTextTertiary", "Nk.SidebarSelected",
        "Nk.Accent", "Nk.AccentSoft", "Nk.AccentText", "Nk.ActionInk", "Nk.Success", "Nk.Warning", "Nk.Danger",
        "Nk.DangerText", "Nk.Info", "Nk.DiffAdded", "Nk.DiffRemoved", "Nk.InspectorDivider", "Nk.UserBubble",
        "Nk.UserBubbleStroke", "Nk.FloatingBacking", "Nk.Elevation.Raised", "Nk.Font", "Nk.FontMono",
    ];

    /// <summary>
    /// Theme names rather than variants; the theory maps each one back to a ThemeVariant before
    /// building the window.
    /// </summary>
    public static TheoryData<string> Themes => ["Light", "Dark", "Glass"];

    [AvaloniaTheory]
    [MemberData(nameof(Themes))]
    public void SheetAndPageOpenWithEveryKeyResolved(string name)
    {
        // Any name other than Light or Dark selects ZenviviaThemes.Glass.
        var theme = name switch { "Light" => ThemeVariant.Light, "Dark" => ThemeVariant.Dark, _ => ZenviviaThemes.Glass };
        // Footer and Actions use collection-initializer syntax, so the buttons are added to
        // collections the scaffold and page already own.
        var sheet = new SheetScaffold { Title = "Новая база", Content = new TextInput(), Footer = { new Button { Content = "Создать" } } };
        var host = new SheetHost { Content = sheet };
        var page = new SectionPage { Title = "Базы знаний", Content = new SectionScroll { Content = new RowGroup() }, Actions = { new Button() } };
        // The host comes after the page in the Panel, so it is drawn over the page.
        var window = new Window { RequestedThemeVariant = theme, Content = new Panel { Children = { page, host } } };
        window.Show();

        Assert.True(host.IsVisible);
        // The static query looks the host up from the window; it stays true while the host has
        // content.
        Assert.True(SheetHost.IsOpenIn(window));
        Assert.True(sheet.IsEffectivelyVisible);
        Assert.True(page.IsEffectivelyVisible);
        // The lookup starts at the sheet, deep inside the host, and uses the window's actual
        // variant. A key counts as missing when it isn't found or when it resolves to null.
        var missing = Keys.Where(key => !sheet.TryFindResource(key, window.ActualThemeVariant, out var value) || value is null).ToList();
        Assert.Empty(missing);

        // Clearing the host's Content is what closes the sheet; no separate close call is made.
        host.Content = null;
        Assert.False(SheetHost.IsOpenIn(window));
        window.Close();
    }

    [AvaloniaFact]
    public void AnOpenSheetLetsTypedKeysOnAndStopsTheRest()
    {
        var field = new TextInput();
        var window = new Window { Content = new SheetHost { Content = new SheetScaffold { Title = "Новая база", Content = field } } };
        var handled = new List<bool>();
        // handledEventsToo lets the window see every KeyDown after it has bubbled and record its
        // final Handled flag, handled or not.
        window.AddHandler(InputElement.KeyDownEvent, (_, e) => handled.Add(e.Handled), RoutingStrategies.Bubble, handledEventsToo: true);
        window.Show();
        // Focus starts inside the sheet, so every key is routed through it.
        field.Focus();

        // X11 makes text input only of a key press left unhandled; a shortcut and Escape stay with the sheet.
        window.KeyPress(Key.A, RawInputModifiers.None, PhysicalKey.A, "a");
        window.KeyPress(Key.S, RawInputModifiers.Control, PhysicalKey.S, "s");
        window.KeyPress(Key.Escape, RawInputModifiers.None, PhysicalKey.Escape, "\u001b");
        // A plain letter passes through unhandled, while Ctrl+S and Escape come back marked
        // handled.
        Assert.Equal([false, true, true], handled);
        window.Close();
    }

    [AvaloniaFact]
    public void AnOpenSheetClosesOnEscapeAndAClickBesideItAndEnterPressesItsDefaultButton()
    {
        // These count CloseCommand runs and clicks on the default button.
        var (closes, creates) = (0, 0);
        var below = new Button { Content = "Добавить" };
        var (field, notes) = (new TextInput(), new TextInput { AcceptsReturn = true });
        var create = new Button { Content = "Создать", IsDefault = true };
        create.Click += (_, _) => creates++;
        var host = new SheetHost();
        var window = new Window { Width = 800, Height = 600, Content = new Panel { Children = { below, host } } };
        window.Show();
        // Focus sits on the button below before the sheet opens, so the Escape that follows tests
        // the move of focus into the sheet.
        below.Focus();
        host.Content = new SheetScaffold { Title = "Новая база", CloseCommand = new Command(() => closes++), Content = new StackPanel { Children = { field, notes } }, Footer = { create } };
        // Runs the queued dispatcher jobs, so the freshly set sheet is realised before any key is
        // sent.
        Dispatcher.UIThread.RunJobs();

        // Focus left on the screen below moves into the sheet, so Escape reaches it; Enter in a multi-line field stays a new line.
        window.KeyPress(Key.Escape, RawInputModifiers.None, PhysicalKey.Escape, "\u001b");
        field.Focus();
        window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, "\r");
        notes.Focus();
        window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, "\r");
        // A point near the window's left edge at half height, which the test takes to lie beside
        // the sheet; it gives the second close.
        window.MouseDown(new Point(10, 300), MouseButton.Left);
        // Trace: Escape and the click beside the sheet each close once (2). Enter in the
        // single-line field clicks the default button once (1). Enter in the multi-line field
        // clicks nothing.
        Assert.Equal((2, 1), (closes, creates));
        // AcceptsReturn on the notes field turns Enter into a line break instead of a
        // default-button press.
        Assert.Contains("\n", notes.Text);
        window.Close();
    }

    [AvaloniaFact]
    public void ASheetTallerThanItsRoomScrollsItsBodyAndItsFooterTakesTheClick()
    {
        var clicks = 0;
        var save = new Button { Content = "Создать" };
        save.Click += (_, _) => clicks++;
        var body = new Border { Height = 900, Background = Brushes.Gray };
        // The 900-high body in a scaffold capped at 400 inside a 600-high window forces the body
        // to overflow.
        var window = new Window { Width = 800, Height = 600, Content = new SheetHost { Content = new SheetScaffold { Title = "Триггер", MaxHeight = 400, Content = body, Footer = { save } } } };
        window.Show();

        // The button's centre is turned into window coordinates. The ! is there because
        // TranslatePoint returns null for visuals without a common root.
        var centre = save.TranslatePoint(new Point(save.Bounds.Width / 2, save.Bounds.Height / 2), window)!.Value;
        window.MouseDown(centre, MouseButton.Left);
        window.MouseUp(centre, MouseButton.Left);
        Assert.Equal(1, clicks);
        // The scaffold wraps its Content in a ScrollViewer, found here as the body's ancestor.
        var scroll = body.FindAncestorOfType<ScrollViewer>()!;
        scroll.ScrollToEnd();
        // A positive offset after ScrollToEnd shows the body really overflows its room.
        Assert.True(scroll.Offset.Y > 0);
        window.Close();
    }

    [AvaloniaFact]
    public void GlassAndDarkDifferWhereGlassHasItsOwnTone()
    {
        // Surface is one of the tokens Glass gives its own tone.
        Assert.NotEqual(Palette.Color("Surface", ThemeVariant.Dark), Palette.Color("Surface", ZenviviaThemes.Glass));
        // A token without a Glass tone falls back to Dark, as Glass inherits from Dark.
        Assert.Equal(Palette.Color("Accent", ThemeVariant.Dark), Palette.Color("Accent", ZenviviaThemes.Glass));
        // Light and Dark are checked to differ on Text as well.
        Assert.NotEqual(Palette.Color("Text", ThemeVariant.Light), Palette.Color("Text", ThemeVariant.Dark));
    }

    [AvaloniaFact]
    public void SegmentedTabsFollowSelectionAndReportThePickedTab()
    {
        var tabs = new SegmentedTabs
        {
            ItemsSource = new[] { new SegmentedTabs.Tab(1, "Все"), new SegmentedTabs.Tab(2, "Мои", Badge: 3), new SegmentedTabs.Tab(3, "Архив", IsDisabled: true) },
            Selection = "2",
        };
        var window = new Window { Content = tabs };
        window.Show();
        // Runs the dispatcher jobs so the tab containers exist before GetRealizedContainers is
        // read.
        Dispatcher.UIThread.RunJobs();
        var items = tabs.GetRealizedContainers().OfType<SegmentedTab>().ToList();

        // "2" matches the id 2 by its string form; only that tab is checked.
        Assert.Equal([false, true, false], items.Select(tab => tab.IsChecked == true));
        // IsDisabled on a Tab record disables its container.
        Assert.False(items[2].IsEnabled);

        // Checking a tab writes that tab's id back as the selection, so the string "2" set above
        // is replaced by the integer 1.
        items[0].IsChecked = true;
        Assert.Equal(1, tabs.Selection);
        Assert.Equal([true, false, false], items.Select(tab => tab.IsChecked == true));

        // Unchecking the selected tab leaves the selection as it was; a null selection checks nothing.
        items[0].IsChecked = false;
        Assert.Equal(1, tabs.Selection);
        // Setting Selection to null must uncheck every container.
        tabs.Selection = null;
        Assert.All(items, tab => Assert.False(tab.IsChecked == true));
        window.Close();
    }

    [AvaloniaFact]
    public void OnlyTheSelectedSidebarRowIsHighlighted()
    {
        var rows = new[] { new SidebarItem { Title = "Юрист" }, new SidebarItem { Title = "Юрист (копия)" } };
        var window = new Window { Content = new SidebarColumn { Rows = { rows[0], rows[1] } } };
        window.Show();
        // The selected brush is resolved for the window's variant, so the rows' Background can be
        // compared with it at the end.
        window.TryFindResource("Nk.SidebarSelected", window.ActualThemeVariant, out var selected);

        // A catalogue reload takes the rows out and puts them back; a row unselected meanwhile loses its highlight.
        var panel = (StackPanel)rows[0].Parent!;
        rows[0].IsSelected = true;
        panel.Children.Clear();
        // The selection changes while both rows are detached from the tree.
        rows[0].IsSelected = false;
        rows[1].IsSelected = true;
        panel.Children.AddRange(rows);
        // Only the row selected at the moment of re-attachment paints the selected brush.
        Assert.Equal([false, true], rows.Select(row => Equals(row.Background, selected)));
        window.Close();
    }

    [AvaloniaFact]
    public void ASwitchToggleDrawsAsASwitchAndFlipsOnAClick()
    {
        var on = false;
        // Builds the toggle through Ui.Toggle, with a getter and setter over the local flag, so a
        // click can be seen in on.
        var toggle = Zenvivia.UI.Agents.Ui.Toggle(new Live(), "Включён", () => on, value => on = value);
        var window = new Window { Content = new StackPanel { Children = { toggle } } };
        window.Show();

        // The switch keeps a fixed 38×22 size.
        Assert.Equal(new Size(38, 22), toggle.Bounds.Size);
        // (19, 11) is the centre of the 38×22 switch.
        var centre = toggle.TranslatePoint(new Point(19, 11), window)!.Value;
        window.MouseDown(centre, MouseButton.Left);
        window.MouseUp(centre, MouseButton.Left);
        Assert.True(on);
        window.Close();
    }

    [Fact]
    public void SeekBarPositionIsClampedToTheTrack()
    {
        // Trace: 50 of 200 across a 120-wide track is 50/200 × 120 = 30.
        Assert.Equal(30, SeekBar.Position(50, 200, 120));
        // Values before the start clamp to 0, and values past the end (260 > 200) clamp to the
        // full 120.
        Assert.Equal(0, SeekBar.Position(-10, 200, 120));
        Assert.Equal(120, SeekBar.Position(260, 200, 120));
        // A zero in either the second or the third argument gives 0 rather than a division by
        // zero.
        Assert.Equal(0, SeekBar.Position(50, 0, 120));
        Assert.Equal(0, SeekBar.Position(50, 200, 0));
        // 30 of 120 is 0.25. A value past the total clamps to 1, and a zero total gives 0.
        Assert.Equal(0.25, SeekBar.Fraction(30, 120));
        Assert.Equal(1, SeekBar.Fraction(200, 120));
        Assert.Equal(0, SeekBar.Fraction(5, 0));
    }

    [AvaloniaFact]
    public void DateTimeFieldReadsWallTimeOnItsCalendar()
    {
        // A fixed offset calendar three hours ahead of UTC.
        var calendar = MeetingCalendar.Fixed("UTC+3", TimeSpan.FromHours(3));
        // 09:30 UTC, which is 12:30 on that calendar's wall clock.
        var start = new DateTimeOffset(2026, 3, 5, 9, 30, 0, TimeSpan.Zero);
        var field = new DateTimeField(calendar, start, "Начало");
        var edits = new List<DateTimeOffset>();
        field.Edited = edits.Add;

        // Shown on the calendar's wall clock, and showing does not count as an edit.
        Assert.Equal("05.03.2026 12:30", field.Text);
        Assert.Empty(edits);

        // Typed wall time 08:15 at +3 is reported through Edited as 05:15 UTC.
        field.Text = "06.03.2026 08:15";
        Assert.Equal([new DateTimeOffset(2026, 3, 6, 5, 15, 0, TimeSpan.Zero)], edits);
        Assert.DoesNotContain("invalid", field.Classes);

        // 31 February doesn't exist, so no edit is raised and the field gains the invalid class.
        field.Text = "31.02.2026 08:15";
        Assert.Single(edits);
        Assert.Contains("invalid", field.Classes);

        // Show puts the given instant back on the wall clock and clears the invalid class.
        field.Show(start);
        Assert.Equal("05.03.2026 12:30", field.Text);
        Assert.DoesNotContain("invalid", field.Classes);
        // Text that isn't a date parses to null.
        Assert.Null(DateTimeField.Parse("завтра", calendar));
    }

    [AvaloniaFact]
    public void SymbolNamesPickTheGlyph()
    {
        // Names resolve regardless of case here: lowercase "folder" and capitalised "Check" both
        // find their glyph.
        Assert.Equal((IconKind.Folder, null), KitIcons.Resolve("folder"));
        Assert.Equal((IconKind.Check, null), KitIcons.Resolve("Check"));
        // A string that names no glyph comes back as path data with IconKind.None; null yields
        // neither a kind nor data.
        Assert.Equal((IconKind.None, "M5 12h14"), KitIcons.Resolve("M5 12h14"));
        Assert.Equal((IconKind.None, null), KitIcons.Resolve(null));
        // Names the views pass that an existing glyph draws.
        Assert.Equal([IconKind.Pin, IconKind.Undo, IconKind.Cross, IconKind.Chats],
            new[] { "pin.fill", "arrow.uturn.left", "xmark.circle", "bubble.left.and.text.bubble.right" }.Select(name => KitIcons.Resolve(name).Kind));

        var icon = new Icon();
        // The attached Symbol name sets the Icon's Kind.
        Symbol.SetName(icon, "xmark");
        Assert.Equal(IconKind.Cross, icon.Kind);
        // A name that resolves to a glyph leaves Data null.
        Assert.Null(icon.Data);

        // An IconButton without content of its own shows the glyph its Symbol names.
        var button = new IconButton { Symbol = "magnifyingglass", Help = "Поиск" };
        var window = new Window { Content = button };
        window.Show();
        // Runs the dispatcher jobs so the button has built its Icon content from the Symbol before
        // it is read.
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(IconKind.Search, Assert.IsType<Icon>(button.Content).Kind);
        window.Close();
    }
}
