using Avalonia.Controls;

namespace Zenvivia.UI.License;

/// <summary>
/// Полоса-напоминание о состоянии лицензии: значок, заголовок, пояснение,
/// кнопка повторной проверки и кнопка скрытия.
/// </summary>
public partial class LicenseBanner : UserControl
{
    /// <summary>
    /// Bindings compile against LicenseModel; with Banner null, icons and dismiss stay hidden.
    /// </summary>
    public LicenseBanner() => InitializeComponent();
}
