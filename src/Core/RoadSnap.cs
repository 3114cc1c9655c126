/*
 * Places road points on grid nodes. While a chain has a pinned point, it walks square rings
 * outward from the snapped node for the node nearest the raw cursor whose segment stays within the
 * length limit, with heightAt supplying the vertical part.
 */
using System;

namespace AskaGridLock.Core;

public static class RoadSnap
{
    /// <summary>
    /// Where a road point should land: the grid-snapped position normally, and while a chain
    /// is open, the grid node nearest the raw position whose 3D distance from the pinned point
    /// stays within <paramref name="maxLength"/>. A non-positive or non-finite cell returns the
    /// raw position.
    /// </summary>
    public static (double X, double Z) Choose(double rawX, double rawZ,
        (double X, double Y, double Z)? pinned, double cell, double maxLength,
        Func<double, double, double> heightAt)
    {
        if (!GridConfig.IsFinite(cell) || cell <= 0)
        {
            return (rawX, rawZ);
        }
        var snapX = SnapMath.SnapAxis(rawX, cell);
        var snapZ = SnapMath.SnapAxis(rawZ, cell);
        if (pinned is null)
        {
            return (snapX, snapZ);
        }

        var p = pinned.Value;
        var horizontal = Math.Sqrt((rawX - p.X) * (rawX - p.X)
            + (rawZ - p.Z) * (rawZ - p.Z));
        // The ring count grows with the cursor's horizontal distance from the pinned point, plus
        // one spare ring. If no node passes the length test, the raw position is returned.
        var maxRings = (int)Math.Ceiling(horizontal / cell) + 1;
        var bestX = rawX;
        var bestZ = rawZ;
        var bestDist = double.PositiveInfinity;
        for (var ring = 0; ring <= maxRings; ring++)
        {
            for (var i = -ring; i <= ring; i++)
            {
                for (var j = -ring; j <= ring; j++)
                {
                    // Only the ring's border is visited; inner nodes were tried on earlier rings.
                    if (Math.Max(Math.Abs(i), Math.Abs(j)) != ring)
                    {
                        continue;
                    }
                    var x = snapX + i * cell;
                    var z = snapZ + j * cell;
                    var dx = x - p.X;
                    var dy = heightAt(x, z) - p.Y;
                    var dz = z - p.Z;
                    // Written as a negation so a NaN distance, from a NaN terrain height, is
                    // rejected.
                    if (!(Math.Sqrt(dx * dx + dy * dy + dz * dz) <= maxLength))
                    {
                        continue;
                    }
                    var d = Math.Sqrt((x - rawX) * (x - rawX) + (z - rawZ) * (z - rawZ));
                    if (d < bestDist)
                    {
                        bestDist = d;
                        bestX = x;
                        bestZ = z;
                    }
                }
            }
            // Every node on the next ring is at least ring + 0.5 cells from the raw point, since
            // the snapped node is within half a cell of it. For example, with cell 2, raw (3.2,0),
            // pinned (0,0,0) on flat ground and a limit of 3, node (4,0) is 4 away and skipped.
            // Ring 1 then finds (2,0) at 1.2, which is within 3, so the search stops.
            if (bestDist <= (ring + 0.5) * cell)
            {
                break; // ring-search termination bound: nothing closer can exist
            }
        }
        return (bestX, bestZ);
    }
}
