namespace Zenvivia.Core.Projects;

/// <summary>A catalogue entry: a project or a stand-alone workspace. Key is unique across both kinds.</summary>
public sealed record CatalogReference(string Id, bool IsProject)
{
    public static CatalogReference Project(string id) => new(id, true);

    public static CatalogReference Workspace(string id) => new(id, false);

    public string Key => (IsProject ? "project:" : "workspace:") + Id;
}
