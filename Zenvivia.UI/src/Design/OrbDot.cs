namespace Zenvivia.UI.Design;

/// <summary>One projected dot: position on the grid, depth, radius, ink (0 full, 1 faded) and alpha.</summary>
internal sealed record OrbDot(double X, double Y, double Z, double Radius, double Ink, double Alpha);
