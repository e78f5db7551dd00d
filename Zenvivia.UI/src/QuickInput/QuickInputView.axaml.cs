using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Threading;
using Zenvivia.UI.Chat;

namespace Zenvivia.UI.QuickInput;

public partial class QuickInputView : UserControl
{
    public QuickInputView()
    {
        InitializeComponent();
        // Tunnel routing runs before the TextBox's own key handling, so Enter is caught before
        // AcceptsReturn inserts a newline.
        Input.AddHandler(InputElement.KeyDownEvent, OnInputKeyDown, RoutingStrategies.Tunnel);
    }

    /// <summary>The width of the box itself, without the shadow margin the window adds around it.</summary>
    public const double BodyWidth = 640;

    /// <summary>The window's height with the box expanded; the box sits at its bottom.</summary>
    public const double ExpandedHeight = 420;

    public IReadOnlyList<MessageAttachment> ModelAttachments { get; init; } = [];
    public string SelectedModel { get; init; } = "";
    public string SelectedEffort { get; init; } = "";
    public IReadOnlyList<SkillSuggestion> Skills { get; init; } = [];
    public IReadOnlyList<AgentSuggestion> Subagents { get; init; } = [];
    public IEnumerable<string> AgentModes { get; init; } = [];
    public string SelectedAgentMode { get; init; } = "";

    /// <summary>The person dismissed the box (Escape); the draft stays in the model.</summary>
    public event EventHandler? Dismissed;

    /// <summary>Shows the model and passes its dismissal on to the window.</summary>
    public void Bind(QuickInputViewModel model)
    {
        DataContext = model;
        model.Dismissed += () => Dismissed?.Invoke(this, EventArgs.Empty);
    }

    public void FocusInput() => Input.Focus();

    private void OnInputKeyDown(object? sender, KeyEventArgs e)
    {
        if (DataContext is not QuickInputViewModel vm) return;

        switch (e.Key)
        {
            case Key.Escape:
                e.Handled = true;
                vm.DismissCommand.Execute(null);
                break;
            // Shift+Enter stays unhandled, so the TextBox inserts the line break itself.
            case Key.Return when !e.KeyModifiers.HasFlag(KeyModifiers.Shift):
                e.Handled = true;
                if (vm.SubmitCommand.CanExecute(null))
                    vm.SubmitCommand.Execute(null);
                break;
        }
    }
}
