using System;
using System.Collections.Generic;

namespace AskaGridLock.Core.Laser;

/// <summary>
/// Local 2D laser lines for a flat road: each centerline polyline segment is
/// offset left and right along its normal by the half width. Successive
/// segments start where the previous one ended, keeping the lines connected
/// along a curving road. Pure, no engine references.
/// </summary>
public static class RoadLasers
{
    // Below this length a segment is treated as a single point (no offset
    // direction can be computed) and skipped.
    private const double SamePointDistance = 1e-6;

    /// <summary>
    /// The laser lines for a flat road: for each consecutive pair of
    /// centerline points, a pair of lines offset left then right by the
    /// segment's normal (scaled to <paramref name="halfWidth"/>), each
    /// extended by <paramref name="extensionLength"/> past both ends.
    /// When no segment has usable length, the first point gets the
    /// fallback square footprint of <paramref name="halfWidth"/> (four
    /// lines). Empty only on invalid input.
    /// </summary>
    public static LaserLine[] LinesFor(IReadOnlyList<(double X, double Z)>? points,
        double halfWidth, double extensionLength)
    {
        if (points == null || points.Count == 0
            || !GridConfig.IsFinite(halfWidth) || halfWidth <= 0.0
            || !GridConfig.IsFinite(extensionLength) || extensionLength <= 0.0)
        {
            return Array.Empty<LaserLine>();
        }

        // The capacity is two lines per segment.
        var lines = new List<LaserLine>(2 * points.Count);
        (double ax, double az) = points[0];
        for (int i = 1; i < points.Count; i++)
        {
            (double bx, double bz) = points[i];
            double sourceDx = bx - ax;
            double sourceDz = bz - az;
            double sourceLength = Math.Sqrt(sourceDx * sourceDx + sourceDz * sourceDz);
            // A skipped segment leaves (ax, az) unchanged, so the next segment starts from the
            // last kept point and duplicate points merge.
            if (sourceLength <= SamePointDistance)
            {
                continue;
            }

            // The offset is the direction turned to (-dz, dx), which points to the road's left,
            // scaled to halfWidth. Example: a segment along +X with halfWidth 1.5 gives lines at z
            // +1.5 and -1.5.
            double offsetX = -sourceDz / sourceLength * halfWidth;
            double offsetZ = sourceDx / sourceLength * halfWidth;
            // EdgeIndex is the running count, so left lines get even indices and right lines odd
            // ones.
            lines.Add(LaserGeometry.BuildLine(lines.Count,
                ax + offsetX, az + offsetZ, bx + offsetX, bz + offsetZ, extensionLength));
            lines.Add(LaserGeometry.BuildLine(lines.Count,
                ax - offsetX, az - offsetZ, bx - offsetX, bz - offsetZ, extensionLength));
            ax = bx;
            az = bz;
        }

        if (lines.Count > 0)
        {
            return lines.ToArray();
        }

        // When every segment is degenerate, an axis-aligned square of halfWidth around the first
        // point stands in for the road.
        var center = new Footprint2D(points[0].X, points[0].Z, 0.0, halfWidth, halfWidth);
        return LaserGeometry.LinesOf(in center, extensionLength);
    }

}
