/*
 * Rounds world coordinates to the nearest multiple of a cell and yaw to the nearest multiple of a
 * step. The input comes back unchanged when the size is unusable or the result is not finite.
 */
using System;
namespace AskaGridLock.Core;
public static class SnapMath
{
    public static double SnapAxis(double world, double cell)
    {
        if (!GridConfig.IsFinite(cell) || cell <= 0.0) return world;
        // Midpoints round away from zero. With cell 1, 2.5 gives 3 and -2.5 gives -3.
        double r = Math.Round(world / cell, MidpointRounding.AwayFromZero) * cell;
        return GridConfig.IsFinite(r) ? r : world;
    }
    public static GridPose SnapPosition(GridPose pose, double cell) =>
        new(SnapAxis(pose.X, cell), SnapAxis(pose.Z, cell), pose.Yaw);
    public static double SnapYaw(double yaw, double step)
    {
        if (!GridConfig.IsFinite(step) || step <= 0.0) return yaw;
        double r = Math.Round(yaw / step, MidpointRounding.AwayFromZero) * step;
        return GridConfig.IsFinite(r) ? NormalizeDegrees(r) : yaw;
    }
    private static double NormalizeDegrees(double degrees)
    {
        // For example, -30 % 360 is -30, and adding 360 gives 330. Adding 360 to a tiny negative
        // remainder can round to exactly 360, which the next check folds to 0.
        double r = degrees % 360.0;
        if (r < 0.0) r += 360.0;
        if (r >= 360.0) r -= 360.0;
        return r;
    }
}
