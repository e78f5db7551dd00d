/*
 * Builds in code a clickable row showing a level option's name, with a check mark when that option
 * is selected, all bound by property name to the row's data context.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Zenvivia.UI.Design;

namespace Zenvivia.UI.Screen
{
    public partial class ScreenSettingsView : UserControl
    {
        /// <summary>
        /// The bindings name no source, so they resolve against whatever data context the returned
        /// button receives.
        /// </summary>
        private Control BuildLevelOptionRow()
        {
            var button = new Button();
            button.Classes.Add("ghost");
            button.Classes.Add("menuRow");
            button.Bind(Button.CommandProperty, new Binding(nameof(ScreenLevelOption.Command)));
            // Clicking also runs OnMenuRowClick, in addition to the bound command.
            button.Click += OnMenuRowClick;
            button.Bind(AutomationProperties.NameProperty, new Binding(nameof(ScreenLevelOption.Name)));

            var row = new DockPanel();
            button.Content = row;

            var check = new Icon();
            // The icon is added before the label so that the label, as the DockPanel's last child,
            // fills the remaining width.
            DockPanel.SetDock(check, Dock.Right);
            check.Kind = IconKind.Check;
            check.Size = 12d;
            check.Margin = new Thickness(12d, 0d, 0d, 0d);
            // Binding to the resource rather than reading it once lets the colour follow theme
            // changes.
            check.Bind(Icon.ForegroundProperty, check.GetResourceObservable("Nk.Text"));
            check.Bind(Visual.IsVisibleProperty, new Binding(nameof(ScreenLevelOption.IsSelected)));
            row.Children.Add(check);

            var label = new TextBlock();
            label.Classes.Add("label");
            label.Bind(TextBlock.TextProperty, new Binding(nameof(ScreenLevelOption.Name)));
            label.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(label);

            return button;
        }
    }
}
