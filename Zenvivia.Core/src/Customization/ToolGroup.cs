namespace Zenvivia.Core.Customization;

/// <summary>How an integration's tools are grouped: by whether they change data.</summary>
public enum ToolGroup
{
    Interactive,
    ReadOnly,
    Unknown,
}
