/*
 * Numeric helpers for orb drawing: half-up rounding, a sine-based hash in [0, 1), evenly spread
 * points on a unit sphere, wrapped angle differences and a size-relative power scale.
 */
using System;

namespace Zenvivia.UI.Design;

internal static class OrbMath
{
    /// <summary>
    /// Halves round upward, so 2.5 gives 3 and -2.5 gives -2.
    /// </summary>
    public static double Round(double value) => Math.Floor(value + 0.5);

    public static double Hash(double a, double b)
    {
        var value = Math.Sin(a * 12.9898 + b * 78.233) * 43758.5453;
        // Keeping only the fractional part keeps the result in [0, 1) even for negative products.
        return value - Math.Floor(value);
    }

    public static (double X, double Y, double Z) Fibonacci(int index, int count)
    {
        var goldenAngle = Math.PI * (3 - Math.Sqrt(5));
        // With count 4, index 0 gives y 0.75; radius keeps each point on the unit sphere.
        var y = 1 - 2 * (index + 0.5) / count;
        var radius = Math.Sqrt(1 - y * y);
        var theta = index * goldenAngle;
        return (radius * Math.Cos(theta), y, radius * Math.Sin(theta));
    }

    public static double AngleDifference(double a, double b) =>
        Math.Atan2(Math.Sin(a - b), Math.Cos(a - b));

    public static double SizeScale(double size, double power) =>
        Math.Pow(size / 300, power);
}
