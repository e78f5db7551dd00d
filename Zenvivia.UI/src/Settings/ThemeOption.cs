using Zenvivia.UI.App;
using Zenvivia.UI.Design;

namespace Zenvivia.UI.Settings;

/// <summary>One appearance entry of the settings screen: a tile preview, its caption and the choice
/// it selects (FR-A1-4). The selected entry is the one matching the active setting, so the screen
/// always shows what the window is actually painted with.</summary>
public sealed class ThemeOption : Observable
{
    private bool isSelected;

    public ThemeOption(AppearanceChoice choice, Action<AppearanceChoice> choose)
    {
        Choice = choice;
        // The command only reports this entry's choice to the shared callback; it never sets
        // IsSelected itself, so the ring moves only when the owner updates every entry.
        ChooseCommand = new Command(() => choose(choice));
    }

    /// <summary>The appearance this entry applies when activated.</summary>
    public AppearanceChoice Choice { get; }

    // Captions are written out per value — not derived from the identifier — for the same reason as
    // the title-bar menu entries: the UI only ever shows what it was told to.
    public string Title => AppearanceChoices.Title(Choice);

    /// <summary>Announced by assistive technology and used as the activation hint: a tile carries
    /// no text of its own.</summary>
    public string AccessibleName => "Тема: " + Title;

    /// <summary>Whether this entry is the active appearance. Raised whenever the active appearance
    /// changes, so the ring follows along.</summary>
    public bool IsSelected
    {
        get => isSelected;
        // Raises the change notification the selection ring binds to.
        set => Set(ref isSelected, value);
    }

    public Command ChooseCommand { get; }
}
