namespace Zenvivia.Core.ToolActions;

/// <summary>What a tool action works on; the transcript shows an icon per kind.</summary>
public enum ActionKind
{
    Read,
    Edit,
    Command,
    Screen,
    Search,
    Connector,
    Other,
}
