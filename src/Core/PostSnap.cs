/*
 * A pure helper: callers pass the raw position, the already gridded position and neighbour points,
 * and get one of those positions back unchanged.
 */
namespace AskaGridLock.Core;

/// <summary>
/// Pure post-snap selection: nearest-candidate-wins within a radius.
/// </summary>
public static class PostSnap
{
    /// <summary>
    /// Chooses the nearest existing post/gate position within <paramref name="radius"/> of
    /// the raw (ungridded) pose position, else returns the gridded position. A
    /// non-positive radius or non-finite raw position passes the grid result through.
    /// </summary>
    public static (double X, double Z) Choose(
        double rawX, double rawZ,
        double gridX, double gridZ,
        System.Collections.Generic.IReadOnlyList<(double X, double Z)> neighbours,
        double radius)
    {
        if (radius <= 0
            || !GridConfig.IsFinite(rawX) || !GridConfig.IsFinite(rawZ)
            || neighbours == null || neighbours.Count == 0)
        {
            return (gridX, gridZ);
        }

        // found replaces a sentinel distance. Non-finite neighbours are skipped, and on equal
        // distances the earlier neighbour stays because the test is strict.
        var found = false;
        double bestDistSq = 0;
        double bestX = 0, bestZ = 0;
        for (var i = 0; i < neighbours.Count; i++)
        {
            var nx = neighbours[i].X;
            var nz = neighbours[i].Z;
            if (!GridConfig.IsFinite(nx) || !GridConfig.IsFinite(nz))
            {
                continue;
            }
            var dx = nx - rawX;
            var dz = nz - rawZ;
            var distSq = dx * dx + dz * dz;
            if (!found || distSq < bestDistSq)
            {
                found = true;
                bestDistSq = distSq;
                bestX = nx;
                bestZ = nz;
            }
        }

        // Squared distances avoid square roots. For raw (0,0) with neighbours (1,0) and (0.5,0.5),
        // the squares are 1 and 0.5. Radius 0.8 (0.64) picks (0.5,0.5), while radius 0.7 (0.49)
        // falls back to the grid point.
        return found && bestDistSq <= radius * radius
            ? (bestX, bestZ)
            : (gridX, gridZ);
    }
}
