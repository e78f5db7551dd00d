namespace Zenvivia.Core.Customization;

/// <summary>The chart series a workflow run is counted under.</summary>
public enum WorkflowRunSeries
{
    Success,
    Error,
    Cancelled,
    Running,
}
