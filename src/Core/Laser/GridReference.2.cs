using System;

namespace AskaGridLock.Core.Laser;

/// <summary>
/// Grid-pivot + cardinal-rotation detection and the canonical grid-aligned
/// laser set. Pure, no engine references.
/// </summary>
public static class GridReference
{
    /// <summary>Max distance, in metres, from a grid line for a pivot to count as on-grid.</summary>
    public const double GridPivotTolerance = 0.02;

    /// <summary>
    /// A placed object is on the build grid when its pivot sits on both a grid
    /// line in X and a grid line in Z. The grid runs at multiples of
    /// <paramref name="cell"/>; the tolerance absorbs small placement noise.
    /// </summary>
    public static bool IsOnGrid(double pivotX, double pivotZ, double cell)
    {
        if (!GridConfig.IsFinite(pivotX) || !GridConfig.IsFinite(pivotZ)
            || !GridConfig.IsFinite(cell) || cell <= 0.0)
        {
            return false;
        }

        // Both axes must pass. Example with cell 2: pivot (4.01, 6.0) is on the grid, while (4.03,
        // 6.0) is not.
        return DistanceToGridLine(pivotX, cell) <= GridPivotTolerance
            && DistanceToGridLine(pivotZ, cell) <= GridPivotTolerance;
    }

    /// <summary>
    /// A yaw counts as cardinal (equivalent to N/E/S/W) when it lies within
    /// 0.5 degrees of a multiple of 90 degrees, with any full-turn multiple.
    /// </summary>
    public static bool IsCardinal(double yawDegrees)
    {
        if (!GridConfig.IsFinite(yawDegrees))
        {
            return false;
        }

        // C# % keeps the dividend's sign, so negative yaws give a negative remainder. Adding 90
        // maps the remainder into [0, 90). Example: -89.7 gives -89.7, then 0.3, which is
        // cardinal.
        double remainder = yawDegrees % 90.0;
        if (remainder < 0.0)
        {
            remainder += 90.0;
        }
        // This is the distance to the nearest multiple of 90 degrees. Example: 89.6 gives
        // min(89.6, 0.4) = 0.4.
        double deviation = Math.Min(remainder, 90.0 - remainder);
        return deviation <= LaserAlignment.ParallelToleranceDegrees;
    }

    /// <summary>
    /// The object's laser lines: on-grid AND cardinal footprints get the
    /// canonical grid-snapped box (orientation-independent); every other
    /// footprint falls back to the rotated-box contract.
    /// </summary>
    public static LaserLine[] LinesFor(in Footprint2D footprint, double pivotX, double pivotZ,
        double cell, double extensionLength)
    {
        if (!footprint.IsValid || !GridConfig.IsFinite(cell) || cell <= 0.0
            || !GridConfig.IsFinite(extensionLength) || extensionLength <= 0.0)
        {
            return Array.Empty<LaserLine>();
        }

        // Off-grid pivots or non-cardinal yaws keep their true rotated edges.
        if (!IsOnGrid(pivotX, pivotZ, cell) || !IsCardinal(footprint.YawDegrees))
        {
            return LaserGeometry.LinesOf(in footprint, extensionLength);
        }

        return CardinalGridLines(in footprint, cell, extensionLength);
    }

    // Bounds of the rotated footprint snapped to the nearest grid lines, with
    // degenerate axes widened to a full cell, then the canonical yaw-0 box on
    // that region.
    private static LaserLine[] CardinalGridLines(in Footprint2D footprint, double cell,
        double extensionLength)
    {
        // With a cardinal yaw the corner bounds are close to an axis-aligned box, and snapping
        // them absorbs the small residual rotation.
        var corners = footprint.Corners();
        double minX = corners[0].X;
        double maxX = corners[0].X;
        double minZ = corners[0].Z;
        double maxZ = corners[0].Z;
        for (int i = 1; i < corners.Length; i++)
        {
            minX = Math.Min(minX, corners[i].X);
            maxX = Math.Max(maxX, corners[i].X);
            minZ = Math.Min(minZ, corners[i].Z);
            maxZ = Math.Max(maxZ, corners[i].Z);
        }
        minX = SnapToGridLine(minX, cell);
        maxX = SnapToGridLine(maxX, cell);
        minZ = SnapToGridLine(minZ, cell);
        maxZ = SnapToGridLine(maxZ, cell);
        // A footprint narrower than half a cell can snap both bounds to the same line. Example
        // with cell 2: x from 0.2 to 0.8 snaps to 0 and 0, so the box widens to 0..2.
        if (maxX - minX < cell * 0.5)
        {
            maxX = minX + cell;
        }
        if (maxZ - minZ < cell * 0.5)
        {
            maxZ = minZ + cell;
        }
        // Yaw 0 gives the same edge order whether the piece sits at 0, 90, 180 or 270 degrees.
        var gridBox = new Footprint2D((minX + maxX) * 0.5, (minZ + maxZ) * 0.5,
            0.0, (maxX - minX) * 0.5, (maxZ - minZ) * 0.5);
        return LaserGeometry.LinesOf(in gridBox, extensionLength);
    }

    private static double SnapToGridLine(double value, double cell)
    {
        // AwayFromZero rounds exact halves outward. The default banker's rounding would send 1.5
        // and 2.5 cells both to 2.
        return Math.Round(value / cell, MidpointRounding.AwayFromZero) * cell;
    }

    private static double DistanceToGridLine(double value, double cell)
    {
        return Math.Abs(value - SnapToGridLine(value, cell));
    }
}
