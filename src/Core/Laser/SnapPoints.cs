using System;
using System.Collections.Generic;

namespace AskaGridLock.Core.Laser;

/// <summary>
/// Generates candidate snap points on the build grid around a position,
/// only those within the snap capture radius.
/// Pure, no engine references.
/// </summary>
public static class SnapPoints
{
    /// <summary>
    /// Every grid point within <paramref name="radius"/> of <paramref name="center"/>
    /// on both axes (square region), walked ring by ring outward from the
    /// nearest grid point, capped at <paramref name="maxCount"/>.
    /// </summary>
    public static List<(double X, double Z)> Around(double centerX, double centerZ,
        double cell, double radius, int maxCount)
    {
        var points = new List<(double X, double Z)>();
        if (!GridConfig.IsFinite(centerX) || !GridConfig.IsFinite(centerZ)
            || !GridConfig.IsFinite(cell) || cell <= 0.0
            || !GridConfig.IsFinite(radius) || radius <= 0.0 || maxCount <= 0)
        {
            return points;
        }

        // The search starts from the nearest grid index, with exact halves rounded away from zero.
        int centerIx = (int)Math.Round(centerX / cell, MidpointRounding.AwayFromZero);
        int centerIz = (int)Math.Round(centerZ / cell, MidpointRounding.AwayFromZero);
        // One ring beyond radius/cell is added because the rounded start can sit up to half a cell
        // from the center. Example: radius 3 with cell 2 gives 2 + 1 = 3 rings.
        int rings = (int)Math.Ceiling(radius / cell) + 1;
        // Nearer rings come first, so a maxCount cap keeps the closest points.
        for (int ring = 0; ring <= rings && points.Count < maxCount; ring++)
        {
            foreach ((int dx, int dz) in RingOffsets(ring))
            {
                double x = (centerIx + dx) * cell;
                double z = (centerIz + dz) * cell;
                // Each axis is tested separately, giving a square region rather than a circle.
                if (Math.Abs(x - centerX) > radius || Math.Abs(z - centerZ) > radius)
                {
                    continue;
                }
                points.Add((x, z));
                if (points.Count >= maxCount)
                {
                    break;
                }
            }
        }
        return points;
    }

    // Offsets of one Chebyshev ring: first the two rows at dz == -ring and
    // dz == ring (corners included), then the two columns at dx == -ring and
    // dx == ring without the corners.
    private static IEnumerable<(int Dx, int Dz)> RingOffsets(int ring)
    {
        if (ring == 0)
        {
            yield return (0, 0);
            yield break;
        }

        // Within a ring, the points come as rows then columns, giving each grid point exactly once
        // per ring.
        for (int i = -ring; i <= ring; i++)
        {
            yield return (i, -ring);
            yield return (i, ring);
        }
        for (int i = -ring + 1; i <= ring - 1; i++)
        {
            yield return (-ring, i);
            yield return (ring, i);
        }
    }
}
