namespace Zenvivia.Core.Agents;

/// Which agents the catalog shows.
public enum CatalogFilter
{
    All,
    Scheduled,
    Attention,
}

/// What an integration lets the agent do.
public enum IntegrationAccess
{
    Read,
    Write,
}

/// Whose connection an integration is.
public enum IntegrationConnection
{
    User,
    Corporate,
}

/// The tabs of the agent settings.
public enum SettingsSection
{
    Main,
    Skills,
    Plugins,
    Integrations,
    Tools,
    Workflows,
    Access,
}

/// The state of a slug availability check.
public enum SlugCheckKind
{
    Idle,
    Checking,
    Available,
    Unavailable,
    /// <summary>
    /// The check itself could not finish. This differs from Unavailable, which means the slug is
    /// taken.
    /// </summary>
    Failed,
}
