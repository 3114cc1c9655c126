using System;
namespace AskaGridLock.Core;
public static class RoadSnap
{
    // Picks the grid point nearest to the raw point whose 3D distance from the pinned point (using the terrain
    // height) stays within maxLength. Without a pin, the raw point is cell-snapped; if no point qualifies,
    // the raw point is returned.
    public static (double X, double Z) Choose(double rawX, double rawZ,
        (double X, double Y, double Z)? pinned, double cell, double maxLength,
        Func<double, double, double> heightAt)
    {
        if (!GridConfig.IsFinite(cell) || cell <= 0) return (rawX, rawZ);
        double cx = SnapMath.SnapAxis(rawX, cell), cz = SnapMath.SnapAxis(rawZ, cell);
        // Without a pin there is no length limit, so the plain cell snap is the answer.
        if (!pinned.HasValue) return (cx, cz);
        var (pX, pY, pZ) = pinned.Value;

        // Ring-by-ring (Chebyshev) search outward from the snapped cell, keeping the candidate nearest to the raw point.
        int maxRing = (int)Math.Ceiling(Math.Sqrt((rawX - pX) * (rawX - pX) + (rawZ - pZ) * (rawZ - pZ)) / cell) + 1;
        double bestX = rawX, bestZ = rawZ, bestCommittedDist = double.PositiveInfinity;
        for (int ring = 0; ring <= maxRing; ring++)
        {
            for (int i = -ring; i <= ring; i++)
            {
                for (int j = -ring; j <= ring; j++)
                {
                    // Visits only the border cells of the ring; inner rings were done earlier.
                    if (Math.Max(Math.Abs(i), Math.Abs(j)) != ring) continue;
                    double nX = cx + i * cell;
                    double nZ = cz + j * cell;
                    double dx = nX - pX;
                    double dy = heightAt(nX, nZ) - pY;
                    double dz = nZ - pZ;
                    double committedDist = Math.Sqrt(dx * dx + dy * dy + dz * dz);
                    // Written as a negation so a NaN distance, from a NaN terrain height, is
                    // rejected.
                    if (!(committedDist <= maxLength)) continue;
                    double horiz = Math.Sqrt((nX - rawX) * (nX - rawX) + (nZ - rawZ) * (nZ - rawZ));
                    if (horiz < bestCommittedDist)
                    {
                        // Despite its name, this holds the horizontal distance from the candidate
                        // to the raw point.
                        bestCommittedDist = horiz;
                        bestX = nX;
                        bestZ = nZ;
                    }
                }
            }
            // Stop once the best candidate is closer than the next rings can be.
            if (bestCommittedDist <= (ring + 0.5) * cell) break;
        }
        return (bestX, bestZ);
    }
}
