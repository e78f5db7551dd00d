namespace Zenvivia.UI.Agents;

/// <summary>Why the unsaved-changes question is asked: leaving the settings, or publishing over a draft.</summary>
public enum DraftQuestion
{
    Leave,
    Publish,
}
