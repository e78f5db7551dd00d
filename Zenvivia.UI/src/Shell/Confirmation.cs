using Zenvivia.UI.Design;

namespace Zenvivia.UI.Shell;

/// <summary>
/// A question awaiting the human's yes or no — shown as a modal that blocks
/// everything else until one of its commands is executed.
/// </summary>
public sealed class Confirmation
{
    public Confirmation(
        string title,
        string message,
        string confirmTitle,
        Action onConfirm,
        Action onClose)
    {
        Title = title;
        Message = message;
        ConfirmTitle = confirmTitle;
        // Closes first, then runs the action, so the modal is already gone when onConfirm runs; if
        // onClose throws, onConfirm never runs.
        ConfirmCommand = new(() => { onClose(); onConfirm(); }, null);
        CancelCommand = new(onClose, null);
    }

    public string Title { get; }

    public string Message { get; }

    public string ConfirmTitle { get; }

    public Command ConfirmCommand { get; }

    public Command CancelCommand { get; }
}
