/*
 * Projects 3D points to screen coordinates. The constructor computes the yaw and pitch sines and
 * cosines once, and each Project call reuses them: it rotates about the vertical axis, then tilts
 * by pitch, then scales and offsets.
 */
using System;

namespace Zenvivia.UI.Design;

internal readonly struct OrbProjector
{
    private readonly double _sinPitch;
    private readonly double _cosPitch;
    private readonly double _sinYaw;
    private readonly double _cosYaw;
    private readonly double _centerX;
    private readonly double _centerY;
    private readonly double _scale;

    public OrbProjector(double yaw, double pitch, double centerX, double centerY, double scale)
    {
        _sinPitch = Math.Sin(pitch);
        _cosPitch = Math.Cos(pitch);
        _sinYaw = Math.Sin(yaw);
        _cosYaw = Math.Cos(yaw);
        _centerX = centerX;
        _centerY = centerY;
        _scale = scale;
    }

    /// <summary>
    /// Depth is returned but never shrinks X or Y. Example: yaw and pitch 0 map (1, 0, 0) to
    /// (centerX + scale, centerY), depth 0.
    /// </summary>
    public (double X, double Y, double Depth) Project(double x, double y, double z)
    {
        var yawedX = x * _cosYaw + z * _sinYaw;
        var yawedZ = -x * _sinYaw + z * _cosYaw;
        var pitchedY = y * _cosPitch - yawedZ * _sinPitch;
        var pitchedZ = y * _sinPitch + yawedZ * _cosPitch;
        return (_centerX + yawedX * _scale, _centerY - pitchedY * _scale, pitchedZ);
    }
}
