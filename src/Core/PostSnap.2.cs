using System.Collections.Generic;
namespace AskaGridLock.Core;
public static class PostSnap
{
    // Returns the finite neighbour nearest to the raw point when it lies within 'radius'; otherwise, or when
    // 'radius' <= 0 or nothing is given, hands back the grid point unchanged.
    public static (double X, double Z) Choose(double rawX, double rawZ, double gridX, double gridZ,
        IReadOnlyList<(double X, double Z)> neighbours, double radius)
    {
        if (radius <= 0 || !GridConfig.IsFinite(rawX) || !GridConfig.IsFinite(rawZ) ||
            neighbours == null || neighbours.Count == 0)
            return (gridX, gridZ);
        bool found = false;
        double best = 0.0, bx = 0.0, bz = 0.0;
        for (int i = 0; i < neighbours.Count; i++)
        {
            double nx = neighbours[i].X, nz = neighbours[i].Z;
            // Non-finite neighbours are skipped and never win.
            if (!(GridConfig.IsFinite(nx) && GridConfig.IsFinite(nz))) continue;
            double dx = nx - rawX, dz = nz - rawZ;
            double d2 = dx * dx + dz * dz;
            if (!found || d2 < best) { found = true; best = d2; bx = nx; bz = nz; }
        }
        // The nearest neighbour wins only when within the radius, inclusive; the first of equal
        // distances is kept. Otherwise the grid point is returned.
        if (found && best <= radius * radius) return (bx, bz);
        return (gridX, gridZ);
    }
}
