/*
 * Carries a value through the idle, loading, loaded and failed states. Value is set only by Loaded
 * and Error only by Failed, and IsLoading is also true while the state is still Idle.
 */
namespace Zenvivia.UI.Customization;

internal readonly record struct Loadable<T>(LoadState State, T? Value, string? Error)
{
    public static Loadable<T> Idle => new(LoadState.Idle, default, null);
    public static Loadable<T> Loading => new(LoadState.Loading, default, null);
    public static Loadable<T> Loaded(T value) => new(LoadState.Loaded, value, null);
    public static Loadable<T> Failed(string message) => new(LoadState.Failed, default, message);

    public bool IsIdle => State == LoadState.Idle;
    public bool IsLoaded => State == LoadState.Loaded;
    public bool IsLoading => State is LoadState.Idle or LoadState.Loading;
}
