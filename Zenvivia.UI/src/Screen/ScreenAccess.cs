/*
 * Closed result type for screen access: the private constructor limits subclasses to the nested
 * Allowed and Refused records.
 */
namespace Zenvivia.UI.Screen;

public abstract record ScreenAccess
{
    private ScreenAccess()
    {
    }

    public sealed record Allowed() : ScreenAccess;

    public sealed record Refused(string Reason) : ScreenAccess;

    public static readonly ScreenAccess SignedOut =
        new Refused("Управление программами настраивается после входа в Нейроключ.");
}
