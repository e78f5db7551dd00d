using System;
using System.Collections.Generic;
using System.ComponentModel;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Zenvivia.Core.Customization;
using Zenvivia.UI.Design;
using Zenvivia.UI.Kit;

namespace Zenvivia.UI.Customization;

/// <summary>
/// Sidebar for the customization section, with a tab list on top and rows for the active tab's
/// items below.
/// </summary>
public sealed class CustomizationSidebarView : UserControl
{
    public CustomizationSidebarView() { }
    public CustomizationSidebarView(CustomizationModel model) => DataContext = model;
    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        Content = DataContext is CustomizationModel model ? Build(model) : null;
    }

    private static Control Build(CustomizationModel model)
    {
        var source = new INotifyPropertyChanged[] { model, model.Skills, model.Workflows, model.Integrations, model.Plugins };
        return new SidebarColumn
        {
            Header = { Region.Keyed(source, () => (model.ActiveTab, HasOpenItem(model), model.IsSkillsEnabled, model.IsPluginsVisible), _ =>
            {
                var options = new StackPanel { Spacing = 2 };
                // Items follow the declaration order of CustomizationTab.
                foreach (var tab in Enum.GetValues<CustomizationTab>())
                {
                    // Plugins is dropped while hidden. Skills stays in the list but is disabled
                    // when skills are off.
                    if (tab == CustomizationTab.Plugins && !model.IsPluginsVisible) continue;
                    options.Children.Add(new SidebarItem
                    {
                        Title = CustomizationTabs.Title(tab),
                        Symbol = Icon(tab),
                        IsSelected = model.ActiveTab == tab && !HasOpenItem(model),
                        Command = new Command(() => model.Navigate(tab)),
                        IsEnabled = tab != CustomizationTab.Skills || model.IsSkillsEnabled,
                    });
                }
                return options;
            }) },
            Rows = { Region.Keyed(source, () => RowsKey(model), _ => Rows(model)!) },
        };
    }

    /// <summary>
    /// Every tab is checked, not just the active one, so an item left open in another tab also
    /// clears the tab highlight. Plugins counts through OpenedId here.
    /// </summary>
    private static bool HasOpenItem(CustomizationModel model) => model.Skills.Opened is not null || model.Skills.Editor is not null
        || model.Workflows.Scenario is not null || model.Integrations.Detail is not null || model.Plugins.OpenedId is not null;

    private static string Icon(CustomizationTab tab) => tab switch
    {
        CustomizationTab.Skills => "M21.6 3.6 20.4 2.4a1.2 1.2 0 0 0-1.7 0L2.4 18.6a1.2 1.2 0 0 0 0 1.7l1.2 1.3a1.2 1.2 0 0 0 1.7 0L21.6 5.4a1.2 1.2 0 0 0 0-1.8z M14 7l3 3 M5 6v4 M19 14v4 M10 2v2 M7 8H3 M21 16h-4 M11 3H9",
        CustomizationTab.Workflows => "point.3.connected.trianglepath.dotted",
        CustomizationTab.Integrations => "puzzlepiece.extension",
        _ => "shippingbox",
    };

    /// <summary>
    /// The rows rebuild when the tab, the loaded list, its error or the opened item changes.
    /// </summary>
    private static object RowsKey(CustomizationModel model) => model.ActiveTab switch
    {
        CustomizationTab.Skills => (model.ActiveTab, (object?)model.Skills.Skills.Value, model.Skills.Skills.Error, (object?)model.Skills.Opened),
        CustomizationTab.Workflows => (model.ActiveTab, (object?)model.Workflows.Scenarios.Value, model.Workflows.Scenarios.Error, (object?)model.Workflows.Scenario?.ScenarioId),
        CustomizationTab.Integrations => (model.ActiveTab, (object?)model.Integrations.Installed.Value, model.Integrations.Installed.Error, (object?)model.Integrations.DetailId),
        _ => (model.ActiveTab, (object?)model.Plugins.Plugins.Value, model.Plugins.Plugins.Error, (object?)model.Plugins.OpenedId),
    };

    /// <summary>
    /// Each row first navigates to its tab, then opens the item through the callback. The skill row
    /// compares against a fresh Installed value, so it shows as selected only through value
    /// equality of OpenedSkill.
    /// </summary>
    private static Control? Rows(CustomizationModel model) => model.ActiveTab switch
    {
        CustomizationTab.Skills => List("Мои скиллы", "Скиллы не загрузились", model.Skills.Skills, skill => (skill.Title,
            model.Skills.Opened == new OpenedSkill.Installed(skill.Id), () => model.Navigate(CustomizationTab.Skills, () => model.Skills.Open(skill)))),
        CustomizationTab.Workflows => List("Сценарии", "Сценарии не загрузились", model.Workflows.Scenarios, scenario => (scenario.Name,
            model.Workflows.Scenario?.ScenarioId == scenario.Id, () => model.Navigate(CustomizationTab.Workflows, () => model.Workflows.Open(scenario.Id)))),
        CustomizationTab.Integrations => List("Установленные", "Интеграции не загрузились", model.Integrations.Installed, integration => (integration.DisplayName,
            model.Integrations.DetailId == integration.Id, () => model.Navigate(CustomizationTab.Integrations, () => model.Integrations.Open(integration)))),
        _ => List("Плагины", "Плагины не загрузились", model.Plugins.Plugins, plugin => (plugin.DisplayName,
            model.Plugins.OpenedId == plugin.Id, () => model.Navigate(CustomizationTab.Plugins, () => model.Plugins.Open(plugin)))),
    };

    /// <summary>
    /// Loaded values take priority over an error; the failure note appears only when there are no
    /// values and Error is set.
    /// </summary>
    private static Control? List<T>(string title, string failure, Loadable<IReadOnlyList<T>> items, Func<T, (string Title, bool Selected, Action Select)> row)
    {
        if (items.Value is { } values && values.Count > 0)
        {
            var column = new StackPanel { Spacing = 1 };
            column.Children.Add(new SidebarGroupLabel { Title = title, Count = values.Count });
            foreach (var value in values)
            {
                var item = row(value);
                column.Children.Add(new SidebarItem { Title = item.Title, IsSelected = item.Selected, Command = new Command(item.Select) });
            }
            return column;
        }
        // With no error, a list that is not loaded yet or is loaded empty gives null, so nothing
        // is shown.
        return items.Error is null ? null : new SidebarNote { Text = failure };
    }
}
