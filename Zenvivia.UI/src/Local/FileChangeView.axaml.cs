using Avalonia.Controls;

namespace Zenvivia.UI.Local;

/// <summary>
/// Renders one <see cref="Activity.FileChange"/> as a bordered card with a
/// header row (path + +added/−removed counts) and a diff body.
/// </summary>
public partial class FileChangeView : UserControl
{
    /// <summary>
    /// Loads the paired markup; without this call the card renders empty.
    /// </summary>
    public FileChangeView() => InitializeComponent();
}
