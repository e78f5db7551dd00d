namespace Zenvivia.Core.Local;

/// <summary>Moments as Unix seconds, the way the wire and the stored files carry them.</summary>
internal static class UnixTime
{
    public static double Seconds(DateTimeOffset moment) => moment.ToUnixTimeMilliseconds() / 1000d;

    /// <summary>Seconds rounded to milliseconds, for the wire.</summary>
    public static double Rounded(DateTimeOffset moment) => Math.Round(Seconds(moment), 3);

    public static DateTimeOffset From(double seconds) => DateTimeOffset.FromUnixTimeMilliseconds((long)Math.Round(seconds * 1000d));
}
