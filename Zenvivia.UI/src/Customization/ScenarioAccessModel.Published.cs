namespace Zenvivia.UI.Customization;

internal sealed partial class ScenarioAccessModel
{
    /// <summary>Agents can be given only a published version, so granting to them waits for one.</summary>
    public bool IsPublished => PublishedVersion is not null;
}
