using Avalonia.Controls;
using Avalonia.Interactivity;

namespace Zenvivia.UI.Settings.Tabs;

/// <summary>
/// Вкладка «Правила» — список авто-разрешений/запретов. Кнопка
/// удаления на каждой строке удаляет правило; пустое состояние, когда
/// правил нет.
/// </summary>
public partial class RuleSettingsView : UserControl
{
    public RuleSettingsView() { InitializeComponent(); }

    private void OnRemoveClick(object? sender, RoutedEventArgs e)
    {
        // Each row's button inherits its RuleRowItem as DataContext from the item template;
        // anything else is ignored.
        if (sender is Button { DataContext: RuleRowItem row })
            row.Remove();
    }
}
