/*
 * Holds the accessibility attributes read for one element and derives from its role strings how
 * the element is classified, labelled and acted on. Fixed role sets decide whether it takes text,
 * shows text, toggles, or can be pressed. IsSearchOrAddressField narrows text inputs further by
 * matching words from the element's identifying strings. OwnLabel, DescriptiveTexts and
 * DisplayRole turn the attributes into row text. Supports answers whether an action applies:
 * Select and Focus go by the Settable flags, and every other action goes by the listed action
 * names.
 */
using Zenvivia.Core.Chat;

namespace Zenvivia.Core.Screen;

/// <summary>Accessibility attributes for one element: identity, presentation, geometry, capabilities.</summary>
public sealed record ElementAttributes
{
    internal static readonly HashSet<string> TextInputRoles = new(["AXTextField", "AXTextArea", "AXComboBox", "AXSearchField"]);
    internal static readonly HashSet<string> TextRoles = new(["AXStaticText", "AXHeading"]);
    internal static readonly HashSet<string> ToggleRoles = new(["AXCheckBox", "AXRadioButton", "AXSwitch", "AXToggle"]);
    internal static readonly HashSet<string> MenuRoles = new(["AXMenuBar", "AXMenuBarItem", "AXMenu", "AXMenuItem"]);
    internal static readonly HashSet<string> PressRoles = new(["AXButton", "AXMenuItem", "AXMenuBarItem", "AXLink", "AXCheckBox", "AXRadioButton", "AXPopUpButton", "AXMenuButton", "AXDisclosureTriangle", "AXSwitch", "AXToggle", "AXTab"]);
    private static readonly KeywordSet AddressWords = new(["address", "url", "omnibox", "search", "поиск"], ["адрес", "поиск", "найти", "искать"]);
    /// <summary>
    /// Only these subroles replace the role in DisplayRole; any other subrole is ignored there.
    /// </summary>
    private static readonly HashSet<string> SpecificSubroles = new(["AXSecureTextField", "AXSearchField", "AXCloseButton", "AXMinimizeButton", "AXZoomButton", "AXFullScreenButton", "AXSwitch", "AXToggle", "AXDialog", "AXSystemDialog", "AXTabButton"]);

    private readonly ValueList<string> actions = [];

    public ElementAttributes(string role) => Role = role;

    public string Role { get; init; }
    public string? Subrole { get; init; }
    public string? RoleDescription { get; init; }
    public string? Title { get; init; }
    public string? Label { get; init; }
    public string? Value { get; init; }
    public string? Placeholder { get; init; }
    public string? Help { get; init; }
    public string? Identifier { get; init; }
    public string? Url { get; init; }
    public ScreenRect? Frame { get; init; }
    /// <summary>
    /// Defaults to true, so an element built with only a role counts as enabled.
    /// </summary>
    public bool IsEnabled { get; init; } = true;
    public bool IsFocused { get; init; }
    public bool IsSelected { get; init; }
    public IReadOnlyList<string> Actions { get => actions; init => actions = ValueList.From(value); }
    public ElementSettable Settable { get; init; }
    public int ChildCount { get; init; }

    public bool IsTextInput => TextInputRoles.Contains(Role);
    /// <summary>True for a URL/address bar: a text input whose role or subrole is a search field, or whose identifier, label, title, placeholder, or role description names address/url/omnibox/search/поиск.</summary>
    public bool IsSearchOrAddressField
    {
        get
        {
            // A control that is not a text input is never an address field, even when its label
            // says "search".
            if (!IsTextInput) return false;
            if (Role == "AXSearchField" || Subrole == "AXSearchField") return true;
            // Null attributes are dropped before joining with spaces, so only present strings
            // reach the word split.
            var text = string.Join(" ", new[] { Identifier, Label, Title, Placeholder, RoleDescription }.Where(text => text != null));
            return AddressWords.Matches(ScreenText.Words(text));
        }
    }
    /// <summary>The text a row shows for this element alone: title, label, or — on rows that contain their own text — the string value.</summary>
    internal string? OwnLabel =>
        !string.IsNullOrWhiteSpace(Title) ? Title :
        !string.IsNullOrWhiteSpace(Label) ? Label :
        (TextRoles.Contains(Role) || Role == "AXLink") && !string.IsNullOrWhiteSpace(Value) ? Value : null;
    /// <summary>Textual attributes in priority order, shown when an element has no visible label.</summary>
    internal IReadOnlyList<string> DescriptiveTexts
    {
        get
        {
            // Order gives priority: Title, Label, Help, Placeholder, Identifier, then Value, which
            // is kept only for static text and heading roles; empty strings are skipped.
            var texts = new List<string>();
            texts.AddRange(new[] { Title, Label, Help, Placeholder, Identifier, TextRoles.Contains(Role) ? Value : null }
                .Where(text => !string.IsNullOrEmpty(text)).Select(text => text!));
            return texts.AsReadOnly();
        }
    }
    /// <summary>
    /// A listed subrole wins over the role. For example, AXButton with AXCloseButton gives
    /// "CloseButton", AXStaticText gives "Text", and a role without the AX prefix is returned
    /// unchanged.
    /// </summary>
    internal string DisplayRole =>
        (Subrole != null && SpecificSubroles.Contains(Subrole) ? Subrole : Role) switch
        {
            "AXStaticText" => "Text",
            "AXSystemDialog" => "Dialog",
            "AXTabButton" => "Tab",
            { } role when role.StartsWith("AX", StringComparison.Ordinal) => role[2..],
            var role => role
        };
    /// <summary>True when the element lists exactly this accessibility action name.</summary>
    internal bool Has(string action) => Actions.Contains(action);
    /// <summary>
    /// If the action maps to no accessibility name, the pattern fails and the result is false.
    /// </summary>
    internal bool Supports(ElementAction action) => action switch
    {
        ElementAction.Select => Settable.HasFlag(ElementSettable.Selected),
        ElementAction.Focus => Settable.HasFlag(ElementSettable.Focused),
        _ => ElementActions.AccessibilityAction(action) is { } name && Has(name)
    };
}
