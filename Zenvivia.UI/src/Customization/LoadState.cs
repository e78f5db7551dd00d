namespace Zenvivia.UI.Customization;

/// <summary>Where a load stands.</summary>
internal enum LoadState
{
    Idle,
    Loading,
    Loaded,
    Failed,
}
