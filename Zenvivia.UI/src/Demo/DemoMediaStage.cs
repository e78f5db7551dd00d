namespace Zenvivia.UI.Demo;

/// <summary>Which moment of a media generation the sample chat shows.</summary>
public enum DemoMediaStage
{
    Choice,
    File,
    Progress,
    Result,
}
