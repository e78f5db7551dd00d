using Avalonia.Controls;

namespace Zenvivia.UI.Chat;

/// <summary>
/// Inline choice card shown while the agent waits on a tap.
/// Binds to <see cref="PendingQuestion"/>.
/// </summary>
public partial class QuestionCard : UserControl
{
    /// <summary>
    /// Loads the markup; without this call the card has no content.
    /// </summary>
    public QuestionCard() => InitializeComponent();
}
