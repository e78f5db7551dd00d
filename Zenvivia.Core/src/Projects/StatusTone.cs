namespace Zenvivia.Core.Projects;

/// <summary>The colour a status, badge or notice is shown in.</summary>
public enum StatusTone
{
    Neutral,
    Accent,
    Success,
    Warning,
    Danger,
    Info,
}
