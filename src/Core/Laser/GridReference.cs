/*
 * Chooses the reference lines a footprint offers for alignment. Small footprints offer two
 * world-axis lines through the pivot. A cardinal footprint whose pivot sits on the grid offers the
 * grid lines enclosing its corners. Any other footprint offers its own edge extensions from
 * LaserGeometry.LinesOf.
 */
using System;

namespace AskaGridLock.Core.Laser;

public static class GridReference
{
    /// <summary>
    /// The distance in world units each pivot coordinate may sit from a grid line and still count
    /// as on it.
    /// </summary>
    public const double GridPivotTolerance = 0.02;

    /// <summary>
    /// Footprints whose largest side is at most this use two center lines through the pivot
    /// instead of their edge extensions.
    /// </summary>
    public const double SingleLaserMaxSide = 1.25;

    /// <summary>
    /// For example, half extents 0.6 and 0.3 give a largest side of 1.2, which qualifies; an
    /// invalid footprint never does.
    /// </summary>
    public static bool IsSingleLaser(in Footprint2D footprint) =>
        footprint.IsValid && 2 * Math.Max(footprint.HalfX, footprint.HalfZ) <= SingleLaserMaxSide;

    /// <summary>
    /// Alignment reference lines. Small footprints get two world-axis lines through the pivot
    /// spanning the footprint's extent; larger footprints keep their edge extensions.
    /// </summary>
    public static LaserLine[] AlignmentLinesFor(in Footprint2D footprint,
        double pivotX, double pivotZ, double extensionLength)
    {
        if (!IsSingleLaser(in footprint))
        {
            return LaserGeometry.LinesOf(in footprint, extensionLength);
        }
        return CenterLines(in footprint, pivotX, pivotZ, extensionLength);
    }

    /// <summary>True when both pivot coordinates lie within the tolerance of a grid line.</summary>
    public static bool IsOnGrid(double pivotX, double pivotZ, double cell)
    {
        if (!GridConfig.IsFinite(pivotX) || !GridConfig.IsFinite(pivotZ)
            || !GridConfig.IsFinite(cell) || cell <= 0)
        {
            return false;
        }
        // For example, with cell 2 and pivot (4.015, 5.99), the coordinates are within 0.02 of 4
        // and 6, so the pivot counts as on the grid.
        return DistanceToGridLine(pivotX, cell) <= GridPivotTolerance
            && DistanceToGridLine(pivotZ, cell) <= GridPivotTolerance;
    }

    /// <summary>True when the yaw is within half a degree of a multiple of 90°.</summary>
    public static bool IsCardinal(double yawDegrees)
    {
        if (!GridConfig.IsFinite(yawDegrees))
        {
            return false;
        }
        // The remainder is folded into [0, 90) so negative yaws work: -0.3 gives 89.7, which is
        // 0.3 from 90.
        var m = yawDegrees % 90.0;
        if (m < 0)
        {
            m += 90.0;
        }
        return Math.Min(m, 90.0 - m) <= 0.5;
    }

    /// <summary>
    /// Reference lines for a footprint: when the pivot is on the grid and the footprint is
    /// cardinal and not single-laser, the lines follow the grid-snapped bounds of the
    /// footprint's rotated corners. Anything else uses the alignment lines.
    /// </summary>
    public static LaserLine[] LinesFor(in Footprint2D footprint, double pivotX, double pivotZ,
        double cell, double extensionLength)
    {
        // An invalid footprint, cell or extension yields no lines at all rather than partial ones.
        if (!footprint.IsValid || !GridConfig.IsFinite(cell) || cell <= 0
            || !GridConfig.IsFinite(extensionLength) || extensionLength <= 0)
        {
            return Array.Empty<LaserLine>();
        }
        if (IsSingleLaser(in footprint) || !IsOnGrid(pivotX, pivotZ, cell) || !IsCardinal(footprint.YawDegrees))
        {
            return AlignmentLinesFor(in footprint, pivotX, pivotZ, extensionLength);
        }
        return CardinalGridLines(in footprint, cell, extensionLength);
    }

    private static LaserLine[] CenterLines(in Footprint2D footprint,
        double pivotX, double pivotZ, double extensionLength)
    {
        // halfX and halfZ are the half sizes of the axis-aligned box around the rotated footprint.
        // For example, half extents 1 and 0.5 at yaw 90 give halfX 0.5 and halfZ 1.
        var right = Footprint2D.Right(footprint.YawDegrees);
        var forward = Footprint2D.Forward(footprint.YawDegrees);
        var halfX = Math.Abs(right.X) * footprint.HalfX + Math.Abs(forward.X) * footprint.HalfZ;
        var halfZ = Math.Abs(right.Z) * footprint.HalfX + Math.Abs(forward.Z) * footprint.HalfZ;
        // Edge index 0 is the line along world X and edge index 1 is the line along world Z.
        return new[]
        {
            CenterLine(0, (1.0, 0.0), halfX, pivotX, pivotZ, extensionLength),
            CenterLine(1, (0.0, 1.0), halfZ, pivotX, pivotZ, extensionLength),
        };
    }

    private static LaserLine CenterLine(int edgeIndex, (double X, double Z) axis,
        double half, double pivotX, double pivotZ, double extensionLength)
    {
        return LaserGeometry.BuildLine(
            edgeIndex,
            pivotX - half * axis.X,
            pivotZ - half * axis.Z,
            pivotX + half * axis.X,
            pivotZ + half * axis.Z,
            extensionLength);
    }

    /// <summary>
    /// Lines along the bounds of the footprint's corners, each bound snapped to the nearest
    /// grid line and kept at least one cell wide on each axis.
    /// </summary>
    private static LaserLine[] CardinalGridLines(in Footprint2D footprint, double cell, double extensionLength)
    {
        var corners = footprint.Corners();
        var minX = corners[0].X;
        var maxX = corners[0].X;
        var minZ = corners[0].Z;
        var maxZ = corners[0].Z;
        for (var i = 1; i < corners.Length; i++)
        {
            minX = Math.Min(minX, corners[i].X);
            maxX = Math.Max(maxX, corners[i].X);
            minZ = Math.Min(minZ, corners[i].Z);
            maxZ = Math.Max(maxZ, corners[i].Z);
        }

        // Snapping can collapse a small side. For example, with cell 2, bounds from 3.3 to 4.7
        // both snap to 4, and the check below widens the span to 4 to 6.
        minX = SnapToGridLine(minX, cell);
        maxX = SnapToGridLine(maxX, cell);
        minZ = SnapToGridLine(minZ, cell);
        maxZ = SnapToGridLine(maxZ, cell);
        if (maxX - minX < cell * 0.5)
        {
            maxX = minX + cell;
        }
        if (maxZ - minZ < cell * 0.5)
        {
            maxZ = minZ + cell;
        }

        // The snapped bounds become an unrotated footprint, so LinesOf lays the lines along grid
        // lines.
        var grid = new Footprint2D((minX + maxX) * 0.5, (minZ + maxZ) * 0.5, 0.0,
            (maxX - minX) * 0.5, (maxZ - minZ) * 0.5);
        return LaserGeometry.LinesOf(in grid, extensionLength);
    }

    private static double SnapToGridLine(double value, double cell)
    {
        // There is no cell check here because both callers reach this only after cell has been
        // checked to be finite and positive.
        return Math.Round(value / cell, MidpointRounding.AwayFromZero) * cell;
    }

    private static double DistanceToGridLine(double value, double cell)
    {
        return Math.Abs(value - SnapToGridLine(value, cell));
    }
}
