/*
 * These records form the closed set of ways an AppCommand can be carried out; of them, only Script
 * holds data, its source text.
 */
namespace Zenvivia.Core.Screen;

internal abstract record AppCommandImplementation
{
    /// <summary>
    /// The private constructor allows only the nested records to derive, so code that matches on
    /// them can handle every kind.
    /// </summary>
    private AppCommandImplementation()
    {
    }

    public sealed record Activate : AppCommandImplementation;
    public sealed record OpenUrl : AppCommandImplementation;
    public sealed record Script(string Source) : AppCommandImplementation;
    public sealed record PlaceWindow : AppCommandImplementation;
    public sealed record Screenshot : AppCommandImplementation;
    public sealed record JoinScreenshots : AppCommandImplementation;
    public sealed record Draw : AppCommandImplementation;
}
