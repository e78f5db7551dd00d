/*
 * Builds the screen-settings view's whole control tree in code and sets it as the view's content.
 * PopulateLayout stacks five sections in a vertical root panel: an unavailability warning, the
 * master switch with a dismissible notice, the allow-all-programs group with its level menu, the
 * allowed-programs list, and a picker of running programs. Nearly every text, visibility flag,
 * checked state and command is a Binding path resolved against the view's data context. Colours
 * come from theme resources through BindResource. Named controls go through Register into one
 * NameScope, which is attached to the view and completed only after the whole tree exists.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Zenvivia.UI.Design;

namespace Zenvivia.UI.Screen;

public partial class ScreenSettingsView : UserControl
{
    /// <summary>
    /// Each call creates a new set of controls and a new name scope and replaces view.Content. The
    /// service provider is used only by the item templates of the three lists.
    /// </summary>
    private static void PopulateLayout(IServiceProvider serviceProvider, ScreenSettingsView view)
    {
        // Controls registered here can't be found through the view until this scope is attached to
        // it near the end of the method.
        var nameScope = new NameScope();

        var root = new StackPanel { Spacing = 20 };
        // Setting the content before the panel has children is harmless, because later additions
        // go into this same panel instance.
        view.Content = root;

        // Warning shown while the feature cannot be used.
        var unavailablePanel = new Panel();
        root.Children.Add(unavailablePanel);
        // The background, icon and text all sit inside this panel, so the whole warning hides when
        // Unavailable is false.
        unavailablePanel.Bind(Visual.IsVisibleProperty, new Binding("Unavailable"));

        // A plain Panel overlays its children, so this border lies behind the row. With opacity
        // 0.1 the warning colour shows only as a faint tint, while the icon and text below use it
        // at full strength.
        var unavailableBackground = new Border
        {
            CornerRadius = new CornerRadius(12),
            Opacity = 0.1,
        };
        unavailablePanel.Children.Add(unavailableBackground);
        BindResource(unavailableBackground, Border.BackgroundProperty, "Nk.Warning");

        var unavailableRow = new DockPanel { Margin = new Thickness(12) };
        unavailablePanel.Children.Add(unavailableRow);

        // Width is set apart from Size and fixes the slot the icon takes, and the right margin of
        // 8 keeps the text away from it.
        var lockIcon = new Icon
        {
            Data = "M7 11V8a5 5 0 0 1 10 0v3 M6 11h12a1 1 0 0 1 1 1v8a1 1 0 0 1-1 1H6a1 1 0 0 1-1-1v-8a1 1 0 0 1 1-1z",
            Size = 15,
            Width = 18,
            Margin = new Thickness(0, 1, 8, 0),
            VerticalAlignment = VerticalAlignment.Top,
        };
        // The text is added after the icon and fills the rest of the row, because a DockPanel
        // stretches its last child by default.
        DockPanel.SetDock(lockIcon, Dock.Left);
        unavailableRow.Children.Add(lockIcon);
        BindResource(lockIcon, Icon.ForegroundProperty, "Nk.Warning");

        var unavailableText = new TextBlock { TextWrapping = TextWrapping.Wrap };
        unavailableRow.Children.Add(unavailableText);
        // The registered name is the same string as the binding path below, but the two are
        // independent: renaming one doesn't change the other.
        Register(nameScope, unavailableText, "UnavailableText");
        unavailableText.Classes.Add("label");
        unavailableText.Bind(TextBlock.TextProperty, new Binding("UnavailableText"));
        BindResource(unavailableText, TextBlock.ForegroundProperty, "Nk.Warning");

        // Master switch.
        var writeSection = new StackPanel { Spacing = 8 };
        root.Children.Add(writeSection);

        var writeGroup = new Border();
        writeSection.Children.Add(writeGroup);
        writeGroup.Classes.Add("settingsGroup");

        var writeRow = new DockPanel();
        writeGroup.Child = writeRow;

        // The switch is docked right and added before the text block. The text, as last child,
        // fills the width that is left, and the left margin of 24 keeps it off the switch.
        var masterSwitch = new ToggleButton
        {
            Margin = new Thickness(24, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        writeRow.Children.Add(masterSwitch);
        Register(nameScope, masterSwitch, "MasterSwitch");
        // Dock is an attached property read at layout time, so setting it after the child is added
        // still takes effect.
        DockPanel.SetDock(masterSwitch, Dock.Right);
        masterSwitch.Classes.Add("flatSwitch");
        // On each click a ToggleButton first flips IsChecked, which this two-way binding pushes to
        // WriteAllowed. It then runs the bound ToggleAllowWrites command, so both the property
        // write and the command happen.
        masterSwitch.Bind(ToggleButton.IsCheckedProperty, new Binding("WriteAllowed") { Mode = BindingMode.TwoWay });
        // Enablement comes from AllowWrites, a path separate from WriteAllowed, which drives the
        // checked state.
        masterSwitch.Bind(InputElement.IsEnabledProperty, new Binding("AllowWrites"));
        masterSwitch.Bind(Button.CommandProperty, new Binding("ToggleAllowWrites"));
        // The accessible name is fixed and matches the visible title, while the help text follows
        // ActionHint.
        AutomationProperties.SetName(masterSwitch, "Управление программами");
        masterSwitch.Bind(AutomationProperties.HelpTextProperty, new Binding("ActionHint"));

        var writeText = new StackPanel { Spacing = 4 };
        writeRow.Children.Add(writeText);

        var writeTitle = new TextBlock { Text = "Управление программами" };
        writeText.Children.Add(writeTitle);
        writeTitle.Classes.Add("labelStrong");
        BindResource(writeTitle, TextBlock.ForegroundProperty, "Nk.TextStrong");

        var writeHint = new TextBlock { TextWrapping = TextWrapping.Wrap };
        writeText.Children.Add(writeHint);
        writeHint.Classes.Add("label");
        writeHint.Classes.Add("secondary");
        writeHint.Bind(TextBlock.TextProperty, new Binding("WriteHint"));

        // Notice under the master switch.
        var noticeRow = new DockPanel { Margin = new Thickness(4, 0, 4, 0) };
        // This notice is a second child of writeSection, so it appears under the switch card with
        // the section's 8-pixel spacing.
        writeSection.Children.Add(noticeRow);
        noticeRow.Bind(Visual.IsVisibleProperty, new Binding("NoticeVisible"));

        // Docked right and added first, so the notice text added after it wraps in the width that
        // remains.
        var dismissButton = new Button
        {
            Content = "Понятно",
            Margin = new Thickness(8, 0, 0, 0),
            Padding = new Thickness(8, 2, 8, 2),
            VerticalAlignment = VerticalAlignment.Top,
        };
        noticeRow.Children.Add(dismissButton);
        DockPanel.SetDock(dismissButton, Dock.Right);
        dismissButton.Classes.Add("ghost");
        BindResource(dismissButton, TemplatedControl.ForegroundProperty, "Nk.TextSecondary");
        // Hiding the notice is left to DismissNotice. This row's visibility changes only through
        // NoticeVisible.
        dismissButton.Bind(Button.CommandProperty, new Binding("DismissNotice"));

        var noticeText = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
        };
        noticeRow.Children.Add(noticeText);
        Register(nameScope, noticeText, "NoticeText");
        noticeText.Classes.Add("caption");
        noticeText.Bind(TextBlock.TextProperty, new Binding("NoticeText"));
        BindResource(noticeText, TextBlock.ForegroundProperty, "Nk.DangerText");

        // Allow all programs.
        var allAppsGroup = new Border();
        root.Children.Add(allAppsGroup);
        allAppsGroup.Classes.Add("settingsGroup");
        // The group's visibility follows Available, and the warning's follows Unavailable. These
        // are two separate paths, and nothing here ties one to the other.
        allAppsGroup.Bind(Visual.IsVisibleProperty, new Binding("Available"));

        var allAppsContent = new StackPanel { Spacing = 12 };
        allAppsGroup.Child = allAppsContent;

        var allAppsRow = new DockPanel();
        allAppsContent.Children.Add(allAppsRow);

        var allAppsSwitch = new ToggleButton
        {
            Margin = new Thickness(24, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        allAppsRow.Children.Add(allAppsSwitch);
        Register(nameScope, allAppsSwitch, "AllAppsSwitch");
        DockPanel.SetDock(allAppsSwitch, Dock.Right);
        allAppsSwitch.Classes.Add("flatSwitch");
        // Same pattern as the master switch: a click writes AllowAllApps back and also runs
        // ToggleAllApps.
        allAppsSwitch.Bind(ToggleButton.IsCheckedProperty, new Binding("AllowAllApps") { Mode = BindingMode.TwoWay });
        allAppsSwitch.Bind(Button.CommandProperty, new Binding("ToggleAllApps"));
        AutomationProperties.SetName(allAppsSwitch, "Разрешить все программы");

        var allAppsText = new StackPanel { Spacing = 4 };
        allAppsRow.Children.Add(allAppsText);

        var allAppsTitle = new TextBlock { Text = "Разрешить все программы" };
        allAppsText.Children.Add(allAppsTitle);
        allAppsTitle.Classes.Add("labelStrong");
        BindResource(allAppsTitle, TextBlock.ForegroundProperty, "Nk.TextStrong");

        var allAppsHint = new TextBlock { TextWrapping = TextWrapping.Wrap };
        allAppsText.Children.Add(allAppsHint);
        allAppsHint.Classes.Add("label");
        allAppsHint.Classes.Add("secondary");
        allAppsHint.Bind(TextBlock.TextProperty, new Binding("AllAppsHint"));

        var levelSection = new StackPanel { Spacing = 12 };
        allAppsContent.Children.Add(levelSection);
        // Bound to the same AllowAllApps path as the switch's checked state, so the level section
        // follows the switch as soon as that property changes.
        levelSection.Bind(Visual.IsVisibleProperty, new Binding("AllowAllApps"));

        // A one-pixel-high border filled with the hairline brush draws a divider between the
        // switch row and the level row.
        var hairline = new Border { Height = 1 };
        levelSection.Children.Add(hairline);
        BindResource(hairline, Border.BackgroundProperty, "Nk.Hairline");

        var levelRow = new DockPanel();
        levelSection.Children.Add(levelRow);

        // The button has a flyout set below, so a click opens the level menu.
        var levelButton = new Button
        {
            Height = 28,
            Padding = new Thickness(8, 0, 8, 0),
        };
        levelRow.Children.Add(levelButton);
        Register(nameScope, levelButton, "AllAppsLevelButton");
        DockPanel.SetDock(levelButton, Dock.Right);
        levelButton.Classes.Add("ghost");
        ToolTip.SetTip(levelButton, "Что ассистенту можно в программе, которой нет в списке");
        AutomationProperties.SetName(levelButton, "Что ассистенту можно в программе, которой нет в списке");

        // The menu is a plain ItemsControl. For each ScreenLevelOption item, the template ignores
        // its arguments and builds a new control through jk.Build_1 with the service provider, and
        // that item becomes the control's data context.
        var levelMenu = new ItemsControl
        {
            Margin = new Thickness(6),
            MinWidth = 300,
            ItemTemplate = new FuncDataTemplate<ScreenLevelOption>((_, _) => (Control)jk.Build_1(serviceProvider)),
        };
        levelMenu.Bind(ItemsControl.ItemsSourceProperty, new Binding("LevelMenuItems"));

        var levelFlyout = new Flyout
        {
            Placement = PlacementMode.BottomEdgeAlignedRight,
            Content = levelMenu,
        };
        // The class goes on the flyout presenter, so styles for "menu" apply to the popup frame
        // rather than to the items control.
        levelFlyout.FlyoutPresenterClasses.Add("menu");
        // BottomEdgeAlignedRight opens the menu below the button with their right edges lined up.
        levelButton.Flyout = levelFlyout;

        // The button face shows the current level text from AllAppsLevelText, followed by a dimmed
        // chevron.
        var levelButtonContent = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
        };
        levelButton.Content = levelButtonContent;

        var levelText = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        levelButtonContent.Children.Add(levelText);
        levelText.Classes.Add("label");
        levelText.Classes.Add("secondary");
        levelText.Bind(TextBlock.TextProperty, new Binding("AllAppsLevelText"));

        var chevron = new Icon
        {
            Kind = IconKind.ChevronDown,
            Size = 9,
            StrokeWidth = 1.5,
            Opacity = 0.55,
        };
        levelButtonContent.Children.Add(chevron);
        BindResource(chevron, Icon.ForegroundProperty, "Nk.TextSecondary");

        var levelLabel = new TextBlock
        {
            Text = "Что можно в программах не из списка",
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Added last, so the label fills the width left of the right-docked level button.
        levelRow.Children.Add(levelLabel);
        levelLabel.Classes.Add("label");

        // Allowed programs.
        var listSection = new StackPanel { Spacing = 10 };
        root.Children.Add(listSection);
        // The whole list section, including the add button, hides when Available is false.
        listSection.Bind(Visual.IsVisibleProperty, new Binding("Available"));

        var listHeader = new StackPanel { Spacing = 4 };
        listSection.Children.Add(listHeader);

        var listTitleText = new TextBlock();
        listHeader.Children.Add(listTitleText);
        Register(nameScope, listTitleText, "ListTitleText");
        listTitleText.Classes.Add("labelStrong");
        listTitleText.Bind(TextBlock.TextProperty, new Binding("ListTitle"));
        BindResource(listTitleText, TextBlock.ForegroundProperty, "Nk.TextStrong");

        var listHint = new TextBlock { TextWrapping = TextWrapping.Wrap };
        listHeader.Children.Add(listHint);
        listHint.Classes.Add("label");
        listHint.Classes.Add("secondary");
        listHint.Bind(TextBlock.TextProperty, new Binding("ListHint"));

        var emptyGroup = new Border();
        listSection.Children.Add(emptyGroup);
        emptyGroup.Classes.Add("settingsGroup");
        // The empty-state card and the list border below follow two separate paths, ListEmpty and
        // HasApps, each on its own.
        emptyGroup.Bind(Visual.IsVisibleProperty, new Binding("ListEmpty"));

        var emptyText = new TextBlock { TextWrapping = TextWrapping.Wrap };
        emptyGroup.Child = emptyText;
        Register(nameScope, emptyText, "EmptyText");
        emptyText.Classes.Add("label");
        emptyText.Classes.Add("secondary");
        emptyText.Bind(TextBlock.TextProperty, new Binding("EmptyText"));

        var appListBorder = new Border();
        listSection.Children.Add(appListBorder);
        appListBorder.Classes.Add("screenList");
        appListBorder.Bind(Visual.IsVisibleProperty, new Binding("HasApps"));

        // Each ScreenAppRowModel item gets a new row control from jk.Build_2.
        var appList = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<ScreenAppRowModel>((_, _) => (Control)jk.Build_2(serviceProvider)),
        };
        appListBorder.Child = appList;
        Register(nameScope, appList, "AppList");
        appList.Bind(ItemsControl.ItemsSourceProperty, new Binding("AppItems"));

        var addButton = new Button
        {
            Content = "Добавить программу",
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        listSection.Children.Add(addButton);
        Register(nameScope, addButton, "AddButton");
        addButton.Classes.Add("secondary");
        addButton.Bind(Visual.IsVisibleProperty, new Binding("CanAddApp"));
        addButton.Bind(Button.CommandProperty, new Binding("AddApp"));

        // Picker of running programs.
        var pickerSection = new StackPanel { Spacing = 10 };
        root.Children.Add(pickerSection);
        // The picker's visibility depends only on PickerVisible and not on Available.
        pickerSection.Bind(Visual.IsVisibleProperty, new Binding("PickerVisible"));

        var pickerHeader = new DockPanel();
        pickerSection.Children.Add(pickerHeader);

        var doneButton = new Button { Content = "Готово" };
        pickerHeader.Children.Add(doneButton);
        Register(nameScope, doneButton, "DoneButton");
        DockPanel.SetDock(doneButton, Dock.Right);
        doneButton.Classes.Add("secondary");
        // ClosePicker is the only command this header binds, and the title text fills the rest of
        // the row.
        doneButton.Bind(Button.CommandProperty, new Binding("ClosePicker"));

        var pickerTitle = new TextBlock
        {
            Text = "Запущенные программы",
            VerticalAlignment = VerticalAlignment.Center,
        };
        pickerHeader.Children.Add(pickerTitle);
        pickerTitle.Classes.Add("labelStrong");
        BindResource(pickerTitle, TextBlock.ForegroundProperty, "Nk.TextStrong");

        // The frame has no binding of its own and shows whenever the picker section does.
        var pickerBorder = new Border();
        pickerSection.Children.Add(pickerBorder);
        pickerBorder.Classes.Add("screenList");

        var pickerContent = new StackPanel();
        pickerBorder.Child = pickerContent;

        // Each ScreenCandidateRowModel item is rendered by a new control from jk.Build_4.
        var candidateList = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<ScreenCandidateRowModel>((_, _) => (Control)jk.Build_4(serviceProvider)),
        };
        pickerContent.Children.Add(candidateList);
        Register(nameScope, candidateList, "CandidateList");
        candidateList.Bind(ItemsControl.ItemsSourceProperty, new Binding("CandidateItems"));

        // The margins inset the choose row inside the list frame, below the candidate rows.
        var chooseRow = new DockPanel { Margin = new Thickness(16, 10, 14, 10) };
        pickerContent.Children.Add(chooseRow);

        var chooseButton = new Button { Content = "Выбрать другую…" };
        chooseRow.Children.Add(chooseButton);
        Register(nameScope, chooseButton, "ChooseButton");
        DockPanel.SetDock(chooseButton, Dock.Right);
        chooseButton.Classes.Add("secondary");
        chooseButton.Bind(Button.CommandProperty, new Binding("ChooseOther"));

        var chooseHint = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        chooseRow.Children.Add(chooseHint);
        chooseHint.Classes.Add("label");
        chooseHint.Classes.Add("secondary");
        chooseHint.Bind(TextBlock.TextProperty, new Binding("ChooseHint"));

        NameScope.SetNameScope(view, nameScope);
        // Completing the scope resolves pending name lookups, and the scope accepts no new
        // registrations afterwards. Every Register call must therefore come before this line.
        nameScope.Complete();
    }

    /// <summary>
    /// Sets the element's Name and registers it under the same string. The scope rejects a second,
    /// different element under a name it already holds, so each name here must be unique.
    /// </summary>
    private static void Register(INameScope nameScope, StyledElement element, string name)
    {
        element.Name = name;
        nameScope.Register(name, element);
    }

    /// <summary>
    /// The resource is looked up from the target's place in the tree. The observable emits again
    /// when the control is attached or the resource changes, such as on a theme switch, so binding
    /// before the control is attached still picks up the right brush.
    /// </summary>
    private static void BindResource(StyledElement target, AvaloniaProperty property, string key) =>
        target.Bind(property, target.GetResourceObservable(key));
}
