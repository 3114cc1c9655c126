using System;

namespace AskaGridLock.Core.Laser;

/// <summary>
/// One laser edge: a footprint edge (the object's body) plus its laser draw
/// segment and travel range in body parameter space.
/// TMin/TMax measure signed distance along the body direction from
/// <see cref="Edge"/>'s A. They are authored WITH the extension baked in
/// (-extensionLength .. length + extensionLength), so the range already
/// includes the laser draw overhang: two lasers that visibly overlap also
/// count as aligned.
/// </summary>
public readonly struct LaserLine
{
    public LaserLine(int edgeIndex, double dirX, double dirZ,
        Segment2D edge, Segment2D laser, double tMin, double tMax)
    {
        EdgeIndex = edgeIndex;
        DirX = dirX;
        DirZ = dirZ;
        Edge = edge;
        Laser = laser;
        TMin = tMin;
        TMax = tMax;
    }

    /// <summary>Footprint edge index 0..3 (edge 0-1 is the front edge).</summary>
    public int EdgeIndex { get; }

    /// <summary>Unit direction of this edge in the XZ plane.</summary>
    public double DirX { get; }
    public double DirZ { get; }

    /// <summary>The footprint edge (body).</summary>
    public Segment2D Edge { get; }

    /// <summary>The laser card: same line, drawn extended by the
    /// extension length on both ends.</summary>
    public Segment2D Laser { get; }

    public double TMin { get; }
    public double TMax { get; }
}

/// <summary>
/// Local 2D laser geometry for a RECTANGLE footprint. The four laser lines
/// are the FOOTPRINT EDGES themselves (edges 0-1 front, 1-2 right,
/// 2-3 back, 3-0 left), each a line in its edge's direction.
/// Each line pairs the footprint edge (body, alignment extent authored with
/// the extension baked in) with its laser card (drawn longer). Roads use the
/// hull corridor (<see cref="RoadLasers"/>), not these rectangle lines.
/// Pure, with no engine references.
/// </summary>
public static class LaserGeometry
{
    /// <summary>
    /// The four footprint-edge laser lines in fixed edge order.
    /// Returns an empty array when the footprint is unusable or the
    /// extension length is not finite and positive.
    /// </summary>
    public static LaserLine[] LinesOf(in Footprint2D footprint, double extensionLength)
    {
        if (!footprint.IsValid || !GridConfig.IsFinite(extensionLength) || extensionLength <= 0.0)
        {
            return Array.Empty<LaserLine>();
        }

        var corners = footprint.Corners();
        // There are exactly four lines, and each line's array index equals its EdgeIndex.
        var lines = new LaserLine[4];
        for (int i = 0; i < 4; i++)
        {
            var a = corners[i];
            // The wraparound (i+1) % 4 closes the loop with edge 3-0.
            var b = corners[(i + 1) % 4];
            lines[i] = BuildLine(i, a.X, a.Z, b.X, b.Z, extensionLength);
        }
        return lines;
    }

    // One laser line over an actual footprint edge (body edge and laser card
    // both on that edge's supporting line). A degenerate zero-length edge gets
    // a zero direction; valid footprints never reach it.
    internal static LaserLine BuildLine(int edgeIndex,
        double ax, double az, double bx, double bz, double extensionLength)
    {
        Segment2D edge = new(ax, az, bx, bz);
        double length = edge.Length;
        // The guard avoids division by zero. A zero-length edge gets direction (0,0), which no
        // other direction counts as parallel to.
        double dirX = length > 0.0 ? (bx - ax) / length : 0.0;
        double dirZ = length > 0.0 ? (bz - az) / length : 0.0;
        // The laser card runs extensionLength past both ends along the edge's own direction.
        Segment2D laser = new(ax - extensionLength * dirX, az - extensionLength * dirZ,
            bx + extensionLength * dirX, bz + extensionLength * dirZ);
        // Example: edge length 4 with extension 1 gives TMin -1 and TMax 5.
        return new LaserLine(edgeIndex, dirX, dirZ, edge, laser,
            -extensionLength, length + extensionLength);
    }
}
