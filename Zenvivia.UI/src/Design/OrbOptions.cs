/*
 * Holds optional tuning values for one orb drawing and derives scaled copies from them. Each
 * with-expression builds a new record, so the instance a method is called on is left unchanged,
 * and calls can be chained.
 */
using System;

namespace Zenvivia.UI.Design;

internal sealed record OrbOptions
{
    public double? LatRings { get; init; }
    public double? LonDensity { get; init; }
    public double? Lanes { get; init; }
    public double? Segs { get; init; }
    public double? OrbitN { get; init; }
    public double? GhostN { get; init; }
    public double? Particles { get; init; }
    public double? MoveCount { get; init; }
    public double? RBase { get; init; }
    public double? RDepth { get; init; }
    public double? RBoost { get; init; }
    public double? RActive { get; init; }
    public double? GhostR { get; init; }
    public double? GhostA { get; init; }
    public double? PartR { get; init; }
    public double? PartRDepth { get; init; }
    public double? InkFar { get; init; }
    public double? InkSpan { get; init; }
    public double? RsPow { get; init; }
    public double? RMin { get; init; }
    public bool FaceOn { get; init; }
    public double? Spin { get; init; }
    public double? BandMul { get; init; }
    public double? WobMul { get; init; }
    public double? ScanMul { get; init; }
    public double? DimBase { get; init; }

    /// <summary>
    /// Paired grid counts grow by the square root of factor, so their product grows roughly by
    /// factor, while OrbitN and GhostN grow by factor itself.
    /// </summary>
    public OrbOptions ScalingCounts(double factor)
    {
        var options = this;
        var linear = Math.Sqrt(factor);
        // A pair is scaled only when both values are set; if either is null, both keep their
        // values.
        if (LatRings is { } latRings && LonDensity is { } lonDensity)
        {
            // Example: factor 0.01 gives linear 0.1, so LatRings 5 becomes 0.5, rounds to 1 and is
            // then raised to the floor of 2.
            options = options with
            {
                LatRings = Math.Max(2, OrbMath.Round(latRings * linear)),
                LonDensity = Math.Max(2, OrbMath.Round(lonDensity * linear)),
            };
        }

        if (Lanes is { } lanes && Segs is { } segs)
        {
            options = options with
            {
                Lanes = Math.Max(2, OrbMath.Round(lanes * linear)),
                Segs = Math.Max(2, OrbMath.Round(segs * linear)),
            };
        }

        // Both null and zero are skipped, so a zero count stays zero instead of being lifted to
        // the minimum of 1.
        if (OrbitN is { } orbitN and not 0)
        {
            options = options with
            {
                OrbitN = Math.Max(1, OrbMath.Round(orbitN * factor)),
            };
        }

        if (GhostN is { } ghostN and not 0)
        {
            options = options with
            {
                GhostN = Math.Max(1, OrbMath.Round(ghostN * factor)),
            };
        }

        return options;
    }

    /// <summary>
    /// Only the six radius values are multiplied; lifted nullable arithmetic keeps unset ones null,
    /// and every other field, such as RBoost or RMin, is copied as it is.
    /// </summary>
    public OrbOptions ScalingSizes(double factor) =>
        this with
        {
            RBase = RBase * factor,
            RDepth = RDepth * factor,
            RActive = RActive * factor,
            GhostR = GhostR * factor,
            PartR = PartR * factor,
            PartRDepth = PartRDepth * factor,
        };
}
