/*
 * Builds in code the shared template that renders each ScreenLevelOption as a menu-row button,
 * with every binding resolving against that option.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Zenvivia.UI.Design;


#nullable disable
namespace Zenvivia.UI.Screen;

public partial class ScreenSettingsView : UserControl
{
  /// <summary>A level menu row: the level's title with a check on the chosen one.</summary>
  public static readonly IDataTemplate LevelOptionTemplate = CreateLevelOptionTemplate();

  private static IDataTemplate CreateLevelOptionTemplate()
  {
    // The option argument is unused, because bindings without a source resolve against the row's
    // DataContext, the option it displays.
    return new FuncDataTemplate<ScreenLevelOption>((option, _) =>
    {
      Button button = new Button();
      button.Classes.Add("ghost");
      button.Classes.Add("menuRow");
      button.Bind(Button.CommandProperty, new Binding("ChooseCommand"));
      // The handler runs alongside the bound ChooseCommand, so a press triggers both.
      button.Click += OnMenuRowClick;
      button.Bind(AutomationProperties.NameProperty, new Binding("Title"));

      DockPanel panel = new DockPanel();
      button.Content = panel;

      Icon check = new Icon();
      // The check is added before the label because DockPanel fills the remaining width with its
      // last child, leaving the check on the right.
      panel.Children.Add(check);
      DockPanel.SetDock(check, Dock.Right);
      check.Kind = IconKind.Check;
      check.Size = 12.0;
      check.Margin = new Thickness(12.0, 0.0, 0.0, 0.0);
      // The colour follows the Nk.Text resource as it changes, not just its first value.
      check.Bind(Icon.ForegroundProperty, check.GetResourceObservable("Nk.Text"));
      check.Bind(Visual.IsVisibleProperty, new Binding("IsSelected"));

      TextBlock label = new TextBlock();
      panel.Children.Add(label);
      label.Classes.Add("label");
      label.Bind(TextBlock.TextProperty, new Binding("Title"));
      label.VerticalAlignment = VerticalAlignment.Center;

      return button;
    });
  }
}
