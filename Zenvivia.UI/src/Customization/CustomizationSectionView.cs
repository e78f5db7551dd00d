using System;
using System.ComponentModel;
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Layout;
using Zenvivia.Core.Customization;
using Zenvivia.UI.Design;
using Zenvivia.UI.Kit;

namespace Zenvivia.UI.Customization;

/// <summary>
/// Shows either the tab list or the screen of the item opened in the active tab, and activates the
/// model once both a model and a top-level window are present.
/// </summary>
public sealed class CustomizationSectionView : UserControl
{
    /// <summary>
    /// Holds the SectionSidebar.IsVisible attached value as an observable source, so the title and
    /// tab strip regions can react to it.
    /// </summary>
    private readonly SidebarState sidebar = new();
    public CustomizationSectionView() { }

    public CustomizationSectionView(CustomizationModel model) => DataContext = model;
    private CustomizationModel? Model => DataContext as CustomizationModel;

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        // The whole screen is rebuilt on every DataContext change; anything other than a
        // CustomizationModel clears it.
        Content = Model is { } model ? Screen(model) : null;
        // Attach is called both here and on visual tree attachment because either may happen
        // first. It does nothing until both model and top level exist, and starts activation on
        // every call where both do.
        Attach();
    }

    protected override void OnAttachedToVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);
        // The attached value can be set before the view enters the tree, so it is read here as
        // well as on change.
        sidebar.IsVisible = SectionSidebar.GetIsVisible(this);
        Attach();
    }

    protected override void OnPropertyChanged(Avalonia.AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);
        if (change.Property == SectionSidebar.IsVisibleProperty) sidebar.IsVisible = SectionSidebar.GetIsVisible(this);
    }

    private void Attach()
    {
        if (Model is not { } model) return;
        if (TopLevel.GetTopLevel(this) is not { } top) return;
        // The window is assigned before activation starts.
        model.Context.Window = top;
        Detached.Run(model.ActivateAsync);
    }

    private static INotifyPropertyChanged[] Sources(CustomizationModel model) =>
        [model, model.Skills, model.Workflows, model.Integrations, model.Plugins];

    // Открытый элемент активной вкладки; null — показывается список вкладок.
    private static object? OpenedItem(CustomizationModel model) => model.ActiveTab switch
    {
        CustomizationTab.Skills => model.Skills.Editor ?? (model.Skills.Opened is not null ? (object)"card" : null),
        CustomizationTab.Workflows => model.Workflows.Scenario,
        CustomizationTab.Integrations => model.Integrations.Detail,
        _ => model.Plugins.Opened is not null ? (object)"card" : null,
    };

    /// <summary>
    /// The screen is rebuilt only when the opened-item key changes. Any opened skill or plugin card
    /// gives the same "card" key, so moving between two cards does not rebuild it. A null key shows
    /// the tabs.
    /// </summary>
    private Control Screen(CustomizationModel model) =>
        Region.Keyed<object>(Sources(model), () => OpenedItem(model)!, opened => RouteScreen(model, opened));

    /// <summary>
    /// For Skills the editor takes priority over the card. The when guards fall back to the tabs if
    /// the detail or scenario is null by the time routing runs.
    /// </summary>
    private Control RouteScreen(CustomizationModel model, object? opened) => opened switch
    {
        null => Tabs(model),
        not null => model.ActiveTab switch
        {
            CustomizationTab.Skills => model.Skills.Editor is { } editor
                ? SkillEditorView.Create(editor, model.Context, () => model.Skills.RequestCloseEditor())
                : SkillsViews.Card(model.Skills),
            CustomizationTab.Plugins => PluginsViews.Card(model.Plugins),
            CustomizationTab.Integrations when model.Integrations.Detail is { } detail => IntegrationsViews.Detail(detail, model.Integrations),
            CustomizationTab.Workflows when model.Workflows.Scenario is { } scenario => ScenarioViews.Scenario(scenario, model.Context, model.Workflows.CloseScenario),
            _ => Tabs(model),
        },
    };

    /// <summary>
    /// Plugins can always add.
    /// </summary>
    private static bool CanAdd(CustomizationModel model) => model.ActiveTab switch
    {
        CustomizationTab.Skills => model.Skills.CanCreate,
        CustomizationTab.Workflows => model.Workflows.CanCreate,
        CustomizationTab.Integrations => model.Integrations.CanConnect,
        _ => true,
    };

    private static Control? AddButton(CustomizationModel model)
    {
        // There is no button while adding is disallowed. The action region is keyed on CanAdd, so
        // the button appears and disappears as that value flips.
        if (!CanAdd(model)) return null;
        return model.ActiveTab switch
        {
            CustomizationTab.Skills => Ui.Named(Ui.Button("Добавить", "primary", model.Skills.StartUpload), "Добавить скилл"),
            CustomizationTab.Workflows => Ui.Named(Ui.Button("Добавить", "primary", model.Workflows.StartCreate), "Добавить сценарий"),
            CustomizationTab.Integrations => Ui.Named(Ui.Button("Добавить", "primary", model.Integrations.StartAdd), "Добавить интеграцию"),
            _ => Ui.Named(Ui.Button("Добавить", "primary", model.Plugins.StartUpload), "Добавить плагин"),
        };
    }

    private Control Tabs(CustomizationModel model)
    {
        // The sidebar state is added so the title and the tab strip react to its visibility.
        INotifyPropertyChanged[] source = [.. Sources(model), sidebar];
        var page = Reactive.Watch(new SectionPage(), source, item =>
            item.Title = sidebar.IsVisible ? CustomizationTabs.Title(model.ActiveTab) : "Кастомизация");
        page.Actions.Add(Region.Keyed(source, () => (model.ActiveTab, CanAdd(model)), _ => AddButton(model)!));
        page.Content = Parts.NoticeHost(model.Context, new DockPanel
        {
            Children =
            {
                Ui.Dock(Region.Keyed(source, () => (sidebar.IsVisible, model.IsSkillsEnabled, model.IsPluginsVisible), _ =>
                {
                    // The sidebar takes over navigation, so no tab strip is built.
                    if (sidebar.IsVisible) return null!;
                    var tabs = new List<SegmentedTabs.Tab>
                    {
                        new(CustomizationTab.Skills, CustomizationTabs.Title(CustomizationTab.Skills), null, !model.IsSkillsEnabled),
                        new(CustomizationTab.Workflows, CustomizationTabs.Title(CustomizationTab.Workflows), null, false),
                        new(CustomizationTab.Integrations, CustomizationTabs.Title(CustomizationTab.Integrations), null, false),
                    };
                    // The Plugins tab exists only while IsPluginsVisible is set. Skills is never
                    // removed; it is only flagged through its last argument.
                    if (model.IsPluginsVisible) tabs.Add(new(CustomizationTab.Plugins, CustomizationTabs.Title(CustomizationTab.Plugins), null, false));
                    var segmented = new SegmentedTabs
                    {
                        ItemsSource = tabs,
                        Selection = model.ActiveTab,
                        HorizontalAlignment = HorizontalAlignment.Left,
                        Margin = new(32, 0, 32, 12),
                    };
                    segmented.PropertyChanged += (_, change) =>
                    {
                        // Ignoring a selection equal to ActiveTab stops the write-back below from
                        // calling Select a second time.
                        if (change.Property == SegmentedTabs.SelectionProperty && change.NewValue is CustomizationTab tab && tab != model.ActiveTab) model.Select(tab);
                    };
                    // Pushes ActiveTab changes made elsewhere, such as from the sidebar, back into
                    // the strip.
                    return Reactive.Watch(segmented, model, item => { if (!Equals(item.Selection, model.ActiveTab)) item.Selection = model.ActiveTab; });
                }), Dock.Top),
                Region.Keyed(source, () => model.ActiveTab, tab => tab switch
                {
                    CustomizationTab.Skills => SkillsViews.Tab(model.Skills),
                    CustomizationTab.Plugins => PluginsViews.Tab(model.Plugins),
                    CustomizationTab.Integrations => IntegrationsViews.Tab(model.Integrations),
                    _ => WorkflowsViews.Tab(model.Workflows),
                }),
            },
        });
        // Both the sheet state and the sheet view follow the active tab. The fallback arm is
        // Plugins in the first switch and Workflows in the second.
        var sheet = SheetLayer.For(source, () => model.ActiveTab switch
        {
            CustomizationTab.Skills => model.Skills.Sheet,
            CustomizationTab.Workflows => model.Workflows.Sheet,
            CustomizationTab.Integrations => model.Integrations.Sheet,
            _ => model.Plugins.Sheet,
        }, () => model.ActiveTab switch
        {
            CustomizationTab.Skills => SkillsViews.Sheet(model.Skills),
            CustomizationTab.Plugins => PluginsViews.Sheet(model.Plugins),
            CustomizationTab.Integrations => IntegrationsViews.Sheet(model.Integrations),
            _ => WorkflowsViews.Sheet(model.Workflows),
        });
        // The sheet is drawn over the page.
        return SheetLayer.Over(page, sheet);
    }

    private sealed class SidebarState : Model
    {
        private bool isVisible;
        public bool IsVisible { get => isVisible; set => Set(ref isVisible, value); }
    }
}
