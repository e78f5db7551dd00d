namespace Zenvivia.UI.Customization;

/// <summary>The scenario editor's tabs, in the order they are shown.</summary>
internal enum ScenarioTab
{
    Schema,
    Versions,
    Triggers,
    Runs,
    Access,
    Settings,
}

/// <summary>Which graph the editor shows: the draft, the published version, or a read-only one.</summary>
internal enum GraphMode
{
    Draft,
    Published,
    Viewer,
}

internal enum CanvasTool
{
    Pan,
    Select,
}

/// <summary>The node library's tabs: the standard nodes and the user's own templates.</summary>
internal enum NodeLibraryTab
{
    Standard,
    Custom,
}

/// <summary>Whom the scenario access form grants to: an operator (a person or a team) or an agent.</summary>
internal enum AccessAddKind
{
    Operator,
    Agent,
}

internal enum AccessAddAudience
{
    People,
    Teams,
}
