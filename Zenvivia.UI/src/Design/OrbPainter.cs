/*
 * Builds the dot clouds for an animated state orb, plus the per-state option presets those clouds
 * read. Preset picks option values for a state and size, scales its counts and sizes, then sets a
 * few multipliers. Dots takes those options with a time value and sends them to one of four
 * generators, which place 3D points through an OrbProjector and return one OrbDot per point. No
 * state persists between calls, and the move list is rebuilt from Hash each time, so the same
 * inputs always give the same dots.
 */
using System;
using System.Collections.Generic;

namespace Zenvivia.UI.Design;

/// <summary>
/// The data behind the state orb: per-state presets and the dot clouds.
/// Deterministic in its inputs; the caller supplies the time.
/// </summary>
internal static class OrbPainter
{
    /// <summary>
    /// One quarter turn of the slab whose coordinate on Axis lies in [Low, High); Rubik scales
    /// Angle (±π/2) by the move's progress.
    /// </summary>
    private readonly record struct Move(int Axis, double Low, double High, double Angle);

    /// <summary>The per-state preset for the given size, its counts and sizes scaled.</summary>
    public static OrbPreset Preset(OrbState state, OrbSize size)
    {
        // Block takes the first value of every pair in both switches below; any other size takes
        // the second.
        bool block = size == OrbSize.Block;
        (OrbOptions p, double opacity, double counts, double sizes) = state switch
        {
            OrbState.Working => (new OrbOptions { OrbitN = 12, GhostN = 40, Particles = 3, GhostR = 0.9, GhostA = 0.5,
                PartR = 1.2, PartRDepth = 1.6, RsPow = 0.6, RMin = 0.3 },
                block ? 1.885 : 3.9, block ? 1 : 0.238, block ? 1 : 2.4),
            OrbState.Searching => (new OrbOptions { LatRings = 17, LonDensity = 44, RBase = 0.6, RDepth = 1.7, RBoost = 1,
                InkFar = 0.62, InkSpan = 0.54, RsPow = 0.6, RMin = 0.3 },
                block ? 2.015 : 2.665, block ? 0.42 : 0.105, block ? 1.15 : 1.75),
            OrbState.Solving => (new OrbOptions { LatRings = 15, LonDensity = 40, MoveCount = 14, RBase = 0.6, RDepth = 1.7,
                RActive = 0.3, InkFar = 0.62, InkSpan = 0.54, RsPow = 0.6, RMin = 0.3 },
                block ? 1.82 : 1.95, block ? 0.35 : 0.088, block ? 1.05 : 1.9),
            OrbState.Composing => (new OrbOptions { Lanes = 5, Segs = 88, GhostN = 150, RBase = 1.1, RDepth = 1.7,
                RsPow = 0.6, RMin = 0.3 },
                block ? 2.34 : 3.12, block ? 0.25 : 0.051, block ? 0.85 : 1.073),
            _ => (new OrbOptions { Lanes = 5, Segs = 88, GhostN = 0, RBase = 1.1, RDepth = 1.7, RsPow = 0.6, RMin = 0.3, FaceOn = true },
                block ? 3.24 : 3.78, block ? 0.25 : 0.028, block ? 0.956 : 1.622),
        };

        // A factor of exactly 1 skips the call, as for the Block Working preset.
        if (counts != 1)
        {
            p = p.ScalingCounts(counts);
        }

        if (sizes != 1)
        {
            p = p.ScalingSizes(sizes);
        }

        // These values are assigned after scaling, so ScalingCounts and ScalingSizes never change
        // them. A state missing from both switches gets the default options without these
        // overrides.
        p = state switch
        {
            OrbState.Searching => p with { ScanMul = block ? 4.08 : 4.335, DimBase = 0.45 },
            OrbState.Composing => p with { Spin = 0, BandMul = block ? 3.9 : 4.94, WobMul = 1 },
            OrbState.Breathing => p with
            {
                Spin = 0,
                BandMul = block ? 3.627 : 3.968,
                WobMul = block ? 0.368 : 0.565,
            },
            _ => p,
        };

        return new OrbPreset(opacity, p);
    }

    /// <summary>The dots for the current state and time.</summary>
    public static List<OrbDot> Dots(OrbState state, OrbSize size, double time, OrbOptions options)
    {
        // The size's numeric value is used as the side of the drawing area, since every generator
        // centres on n/2.
        double n = (int)size;
        return state switch
        {
            OrbState.Working => Orbits(n, time, options),
            OrbState.Searching => Globe(n, time, options),
            OrbState.Solving => Rubik(n, time, options),
            _ => Ribbon(n, time, options),
        };
    }

    /// <summary>Working: particles circling on tilted rings, each ring traced by depth-faded ghost dots.</summary>
    private static List<OrbDot> Orbits(double n, double s, OrbOptions o)
    {
        double cx = n / 2, cy = n / 2, r = n / 2 * 0.82;
        // Projector scale 1 means points are given in pixels, which is why ring coordinates below
        // are multiplied by orbitRadius.
        OrbProjector P = new(s * 0.12, 0.3, cx, cy, 1);
        double sz = OrbMath.SizeScale(n, o.RsPow ?? 0.6);
        int orbitN = (int)(o.OrbitN ?? 12), ghostN = (int)(o.GhostN ?? 40), particles = (int)(o.Particles ?? 3);

        List<OrbDot> pts = new();
        for (int i = 0; i < orbitN; i++)
        {
            // Fixed Hash seeds keep each ring's radius, plane and speed identical every frame. ra
            // drives both the radius (0.45 to 0.97 of r) and the azimuth of the ring's normal.
            double ra = OrbMath.Hash(i, 1.7), pa = OrbMath.Hash(i, 5.2), pm = OrbMath.Hash(i, 8.9);
            double orbitRadius = r * (0.45 + 0.52 * ra);
            double th = ra * 2 * Math.PI;
            // acos(2pa − 1) spreads ring normals evenly over the sphere instead of bunching them
            // at the poles.
            double ph = Math.Acos(2 * pa - 1);
            double x = Math.Sin(ph) * Math.Cos(th), y = Math.Cos(ph), z = Math.Sin(ph) * Math.Sin(th);
            // (-y, x, 0) is perpendicular to the normal; the 1e-6 floor avoids dividing by zero
            // when the normal lies on the z axis.
            double ux = -y, uy = x, uz = 0;
            double len = Math.Max(1e-6, Math.Sqrt(ux * ux + uy * uy));
            ux /= len;
            uy /= len;
            // v is normal × u, so u and v span the ring's plane.
            double vx = y * uz - z * uy, vy = z * ux - x * uz, vz = x * uy - y * ux;
            // Angular speed is 0.25 to 0.8 per time unit, with its sign set by pm > 0.5.
            double dir = (0.25 + 0.55 * pm) * (pm > 0.5 ? 1.0 : -1.0);

            (double X, double Y, double Z) ringAngle(double ga)
            {
                double c = Math.Cos(ga), q = Math.Sin(ga);
                return P.Project((ux * c + vx * q) * orbitRadius,
                    (uy * c + vy * q) * orbitRadius,
                    (uz * c + vz * q) * orbitRadius);
            }

            for (int g = 0; g < ghostN; g++)
            {
                var d = ringAngle(g / (double)ghostN * 2 * Math.PI);
                // Dividing projected z by the ring radius maps it onto about 0 to 1.
                double depth = (d.Z / orbitRadius + 1) / 2;
                pts.Add(new OrbDot(d.X, d.Y, d.Z, (o.GhostR ?? 0.9) * sz, 0.72, (o.GhostA ?? 0.5) * (0.4 + 0.6 * depth)));
            }

            for (int prt = 0; prt < particles; prt++)
            {
                // The particles sit evenly spaced around the ring, and pa × 6 offsets each ring's
                // starting phase.
                var d = ringAngle(s * dir + prt / (double)particles * 2 * Math.PI + pa * 6.0);
                double depth = (d.Z / orbitRadius + 1) / 2;
                pts.Add(new OrbDot(d.X, d.Y, d.Z, ((o.PartR ?? 1.2) + (o.PartRDepth ?? 1.6) * depth) * sz, 0.3 - 0.22 * depth, 1));
            }
        }

        return pts;
    }

    /// <summary>Searching: latitude rings of dots, thinned by cos(lat), lit by a sweeping scan.</summary>
    private static List<OrbDot> Globe(double n, double s, OrbOptions o)
    {
        double cx = n / 2, cy = n / 2, r = n / 2 * 0.82;
        double tilt = 0.4 + 0.06 * Math.Sin(s * 0.35);
        // Projector scale r lets the points below stay on the unit sphere.
        OrbProjector P = new(s * 0.5, tilt, cx, cy, r);
        double scan = s * (0.5 + 1.2 * (o.ScanMul ?? 1));
        double sz = OrbMath.SizeScale(n, o.RsPow ?? 0.6);
        double dimBase = o.DimBase ?? 1;
        int latRings = (int)(o.LatRings ?? 17);
        double lonDensity = o.LonDensity ?? 44;

        List<OrbDot> pts = new();
        // The inclusive bound gives latRings + 1 rings including both poles, where the Max(1, …)
        // below leaves one dot. With 17 rings and density 44, ring 8 (cos ≈ 0.996) gets 44 dots.
        for (int i = 0; i <= latRings; i++)
        {
            double lat = -Math.PI / 2 + i / (double)latRings * Math.PI;
            double cl = Math.Cos(lat), sl = Math.Sin(lat);
            int count = (int)Math.Max(1, OrbMath.Round(Math.Abs(cl) * lonDensity));
            for (int j = 0; j < count; j++)
            {
                double lon = j / (double)count * 2 * Math.PI;
                var d = P.Project(cl * Math.Cos(lon), sl, cl * Math.Sin(lon));
                double depth = (d.Item3 + 1) / 2;
                // The pulse is Gaussian in the angle between the dot's spun longitude and the
                // scan; Max(0, z) lights only the positive-z half.
                double ang = OrbMath.AngleDifference(lon + s * 0.5, scan);
                double pulse = Math.Exp(-ang * ang / 0.18) * Math.Max(0, d.Item3);
                pts.Add(new OrbDot(d.Item1, d.Item2, d.Item3,
                    ((o.RBase ?? 0.6) + (o.RDepth ?? 1.7) * depth + (o.RBoost ?? 1) * pulse) * sz,
                    (o.InkFar ?? 0.62) - (o.InkSpan ?? 0.54) * depth,
                    dimBase + (1 - dimBase) * Math.Min(1, pulse)));
            }
        }

        return pts;
    }

    /// <summary>The move list: axis 0 = x, 1 = y, 2 = z; each move is a quarter turn of one slab.</summary>
    private static Move[] Moves(int count)
    {
        Move[] ms = new Move[count];
        for (int i = 0; i < count; i++)
        {
            // The Min clamps cover a Hash value of 1, keeping the axis at most 2 and the slab
            // index at most 3.
            int axis = (int)Math.Min(2, Math.Floor(OrbMath.Hash(i, 2.3) * 3));
            // Layers −1, −0.5, 0 and 0.5 with width 0.5 tile [−1, 1).
            double layer = -1 + 0.5 * Math.Min(3, Math.Floor(OrbMath.Hash(i, 5.9) * 4));
            double dir = OrbMath.Hash(i, 7.7) < 0.5 ? 1.0 : -1.0;
            ms[i] = new Move(axis, layer, layer + 0.5, dir * Math.PI / 2);
        }

        return ms;
    }

    /// <summary>Turn progress for looped items: the items turn in order, un-turn in reverse, then pause.</summary>
    private static (double[] Progress, int Active) Progress(double time, int count, double step, double pause)
    {
        // With 14 items, step 0.42 and pause 1.2, one cycle lasts 11.76 + 1.2 = 12.96 time units.
        double total = 2 * count * step + pause;
        double t = time % total;
        double[] progress = new double[count];
        int active = -1;
        // During the pause every progress stays 0 and active stays −1.
        if (t < 2 * count * step)
        {
            double k = Math.Floor(t / step), local = (t - k * step) / step;
            // The turn finishes at 70% of the step and then holds. For example, at t = 0.5: k = 1,
            // local ≈ 0.19, and ease = 1 − (1 − 0.272)³ ≈ 0.61.
            double ease = 1 - Math.Pow(1 - Math.Min(1, local / 0.7), 3);
            if (k < count)
            {
                for (int m = 0; m < k; m++)
                {
                    progress[m] = 1;
                }

                progress[(int)k] = ease;
                active = (int)k;
            }
            else
            {
                // In the second half, k from count to 2·count − 1 maps to items count − 1 down to
                // 0, so the turns undo in reverse.
                int item = (int)(2 * count - 1 - k);
                for (int m = 0; m < item; m++)
                {
                    progress[m] = 1;
                }

                progress[item] = 1 - ease;
                active = item;
            }
        }

        return (progress, active);
    }

    /// <summary>Solving: the cube sphere, moved cells turned in place.</summary>
    private static List<OrbDot> Rubik(double n, double s, OrbOptions o)
    {
        double cx = n / 2, cy = n / 2, r = n / 2 * 0.82;
        OrbProjector P = new(s * 0.55,
            0.35 + 0.1 * Math.Sin(s * 0.9),
            cx, cy, r);
        double sz = OrbMath.SizeScale(n, o.RsPow ?? 0.6);
        int moveCount = (int)(o.MoveCount ?? 14);
        Move[] moves = Moves(moveCount);
        (double[] progress, int active) = Progress(s, moveCount, 0.42, 1.2);
        int latRings = (int)(o.LatRings ?? 15);
        double lonDensity = o.LonDensity ?? 40;

        List<OrbDot> pts = new();
        for (int i = 0; i <= latRings; i++)
        {
            double la = -Math.PI / 2 + i / (double)latRings * Math.PI;
            double cl = Math.Cos(la), sl = Math.Sin(la);
            int count = (int)Math.Max(1, OrbMath.Round(Math.Abs(cl) * lonDensity));
            for (int j = 0; j < count; j++)
            {
                double lon = j / (double)count * 2 * Math.PI;
                double x = cl * Math.Cos(lon), y = sl, z = cl * Math.Sin(lon);
                bool inActive = false;
                // Moves apply in list order, and items after the active one have progress 0 and
                // are skipped. Later slab tests use coordinates already turned by earlier moves,
                // so a point is carried along with its cell.
                for (int m = 0; m < moves.Length; m++)
                {
                    if (progress[m] <= 0)
                    {
                        continue;
                    }

                    Move mv = moves[m];
                    double cmp = mv.Axis == 0 ? x : mv.Axis == 1 ? y : z;
                    // A coordinate of exactly 1 falls in no slab, since each High bound is
                    // exclusive.
                    if (cmp < mv.Low || cmp >= mv.High)
                    {
                        continue;
                    }

                    if (m == active)
                    {
                        inActive = true;
                    }

                    double an = mv.Angle * progress[m];
                    double ca = Math.Cos(an), sa = Math.Sin(an);
                    // These are standard rotations about x, y and z by the partial angle.
                    if (mv.Axis == 0)
                    {
                        (y, z) = (y * ca - z * sa, y * sa + z * ca);
                    }
                    else if (mv.Axis == 1)
                    {
                        (x, z) = (x * ca + z * sa, -x * sa + z * ca);
                    }
                    else
                    {
                        (x, y) = (x * ca - y * sa, x * sa + y * ca);
                    }
                }

                var d = P.Project(x, y, z);
                double depth = (d.Item3 + 1) / 2;
                // Points in the slab that is turning grow by RActive and lose 0.14 of ink.
                pts.Add(new OrbDot(d.Item1, d.Item2, d.Item3,
                    ((o.RBase ?? 0.6) + (o.RDepth ?? 1.7) * depth + (inActive ? (o.RActive ?? 0.3) : 0)) * sz,
                    (o.InkFar ?? 0.62) - (o.InkSpan ?? 0.54) * depth - (inActive ? 0.14 : 0),
                    1));
            }
        }

        return pts;
    }

    /// <summary>Composing and the other states: the lane ribbon through the hub.</summary>
    private static List<OrbDot> Ribbon(double n, double s, OrbOptions o)
    {
        double cx = n / 2, cy = n / 2, r = n / 2 * 0.78;
        // The Composing and Breathing presets set Spin to 0, which freezes the projector yaw, the
        // hub and yaw0.
        double spin = o.Spin ?? 1;
        double tilt = 0.3;
        OrbProjector P = new(s * 0.1 * spin, tilt, cx, cy, 1);
        double sz = OrbMath.SizeScale(n, o.RsPow ?? 0.6);

        List<OrbDot> pts = new();
        int ghostN = (int)(o.GhostN ?? 150);
        for (int i = 0; i < ghostN; i++)
        {
            (double x, double y, double z) = OrbMath.Fibonacci(i, ghostN);
            var d = P.Project(x * r, y * r, z * r);
            double depth = (d.Item3 / r + 1) / 2;
            pts.Add(new OrbDot(d.Item1, d.Item2, d.Item3, 0.8 * sz, 0.78, 0.1 + 0.22 * depth));
        }

        double hub = s * 0.24 * spin;
        double yaw0 = o.FaceOn ? -tilt : 0.55 + 0.3 * Math.Sin(s * 0.18) * spin;
        double hc = Math.Cos(hub), hs = Math.Sin(hub);
        // vb is horizontal and ub is perpendicular to it (their dot product is 0); yb = vb × ub is
        // the ring plane's normal, along which lanes are offset.
        double vb1 = hc, vb2 = 0, vb3 = hs;
        double ub1 = -hs * Math.Sin(yaw0), ub2 = Math.Cos(yaw0), ub3 = hc * Math.Sin(yaw0);
        double yb1 = vb2 * ub3 - vb3 * ub2, yb2 = vb3 * ub1 - vb1 * ub3, yb3 = vb1 * ub2 - vb2 * ub1;
        double wobble = o.WobMul ?? 1;
        // FaceOn shrinks the base radius so outward wobble stays closer to r. For example, wobble
        // 0.565 gives r / 1.11 ≈ 0.90 r.
        double yr = o.FaceOn ? r / (1 + 0.1955 * wobble) : r;

        int segd = (int)(o.Segs ?? 88);
        // If Lanes is 5, a BandMul of 4.94 gives round(24.7) = 25 lanes, with half = 12 and
        // offsets from −0.9 to 0.9.
        int lanesN = (int)Math.Max(1, OrbMath.Round((o.Lanes ?? 5) * (o.BandMul ?? 1)));
        double half = (lanesN - 1) / 2.0;
        for (int l = 0; l < lanesN; l++)
        {
            double u = (l - half) * 0.075;
            // drop runs from 0 on the centre lane to 1 on the edges. The Max(1, …) avoids dividing
            // by zero when only one lane exists.
            double drop = Math.Abs(l - half) / Math.Max(1, half);
            for (int i = 0; i < segd; i++)
            {
                double st = i / (double)segd * 2 * Math.PI;
                double wb = (0.16 * Math.Sin(st * 3 - s * 1.7 + l * 0.22) + 0.07 * Math.Sin(st * 5 + s * 1.1)) * wobble;
                // With FaceOn, the wobble moves points in and out radially. Otherwise it shifts
                // each lane sideways along the normal.
                double kc = o.FaceOn ? 1 + wb : 1;
                double w = o.FaceOn ? u : u + wb;
                double x = vb1 * Math.Cos(st) + ub1 * Math.Sin(st) + yb1 * w;
                double y = vb2 * Math.Cos(st) + ub2 * Math.Sin(st) + yb2 * w;
                double z = vb3 * Math.Cos(st) + ub3 * Math.Sin(st) + yb3 * w;
                // Normalising and then rescaling by gap puts every ribbon point on a sphere of
                // radius yr × kc, so lane offsets become bands on that sphere.
                double m = Math.Sqrt(x * x + y * y + z * z);
                double gap = yr * kc;
                var d = P.Project(x / m * gap, y / m * gap, z / m * gap);
                double depth = (d.Item3 / r + 1) / 2;
                pts.Add(new OrbDot(d.Item1, d.Item2, d.Item3,
                    ((o.RBase ?? 1.1) + (o.RDepth ?? 1.7) * depth) * (1 - 0.25 * drop) * sz,
                    0.52 - 0.44 * depth + 0.18 * drop,
                    0.4 + 0.6 * depth));
            }
        }

        return pts;
    }
}
