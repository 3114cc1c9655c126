/*
 * Rounds positions to cell multiples and yaws to step multiples. An unusable divisor or an
 * overflowing result leaves the input unchanged.
 */
using System;

namespace AskaGridLock.Core;

/// <summary>Pure snap math. Plain doubles; no dependencies and no side effects.</summary>
public static class SnapMath
{
    /// <summary>Snaps one horizontal axis to the nearest cell (nearest, ties away from zero).</summary>
    public static double SnapAxis(double world, double cell)
    {
        if (!GridConfig.IsFinite(cell) || cell <= 0)
        {
            return world;
        }
        var snapped = Math.Round(world / cell, MidpointRounding.AwayFromZero) * cell;
        return GridConfig.IsFinite(snapped) ? snapped : world;
    }

    public static GridPose SnapPosition(GridPose pose, double cell)
        => new(SnapAxis(pose.X, cell), SnapAxis(pose.Z, cell), pose.Yaw);

    public static double SnapYaw(double yaw, double step)
    {
        if (!GridConfig.IsFinite(step) || step <= 0)
        {
            return yaw;
        }
        var snapped = Math.Round(yaw / step, MidpointRounding.AwayFromZero) * step;
        // For example, yaw -50 with step 15 gives -3.33, which rounds to -3; that is -45,
        // normalised to 315.
        return GridConfig.IsFinite(snapped) ? NormalizeDegrees(snapped) : yaw;
    }

    private static double NormalizeDegrees(double degrees)
    {
        var a = degrees % 360.0;
        if (a < 0)
        {
            a += 360.0;
        }
        // A tiny negative remainder can reach exactly 360 once 360 is added, so it is folded back
        // to 0.
        if (a >= 360.0)
        {
            a -= 360.0;
        }
        return a;
    }
}
