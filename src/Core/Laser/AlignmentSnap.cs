/*
 * Finds the shift that lines a moving footprint's lines up with the lines of stationary
 * footprints. Compute first takes the closest parallel, overlapping pair within capture and shifts
 * across the moving line. It then looks for a second pair among moving lines perpendicular to the
 * first, whose shift runs along the first line and so keeps it aligned. A fixed index tie-break
 * makes the same input pick the same pairs.
 */
using System;
using System.Collections.Generic;

namespace AskaGridLock.Core.Laser;

/// <summary>
/// An immutable record naming a moving edge, the stationary footprint and edge it matched, the
/// offset, and a segment stored as Green.
/// </summary>
public readonly struct AlignmentMatch
{
    public AlignmentMatch(int movingEdge, int stationaryIndex, int stationaryEdge, double offset, Segment2D green)
    {
        MovingEdge = movingEdge;
        StationaryIndex = stationaryIndex;
        StationaryEdge = stationaryEdge;
        Offset = offset;
        Green = green;
    }

    public int MovingEdge { get; }
    public int StationaryIndex { get; }
    public int StationaryEdge { get; }
    public double Offset { get; }
    public Segment2D Green { get; }
}

public static class AlignmentSnap
{
    /// <summary>
    /// Offsets closer than this count as equal, so rounding noise falls through to the index
    /// tie-break.
    /// </summary>
    private const double TieEpsilon = 1e-12;

    public static bool Compute(
        LaserLine[] moving,
        IReadOnlyList<LaserLine[]> stationary,
        double capture,
        out double dx,
        out double dz)
    {
        dx = 0;
        dz = 0;
        if (moving == null || moving.Length == 0 || stationary == null || stationary.Count == 0)
        {
            return false;
        }
        if (!GridConfig.IsFinite(capture) || capture <= 0)
        {
            return false;
        }
        if (!TryPick(moving, stationary, capture, false, 0, 0, out var primary))
        {
            return false;
        }
        dx = primary.OffsetX;
        dz = primary.OffsetZ;
        // The second pass runs on translated copies, so its offsets are measured after the first
        // shift. If it finds nothing, the first shift alone is returned.
        if (TryPick(
            Translate(moving, dx, dz),
            stationary,
            capture,
            true,
            primary.DirX,
            primary.DirZ,
            out var secondary))
        {
            dx += secondary.OffsetX;
            dz += secondary.OffsetZ;
        }

        return true;
    }

    private static bool TryPick(
        LaserLine[] moving,
        IReadOnlyList<LaserLine[]> stationary,
        double capture,
        bool perpendicularOnly,
        double referenceDirX,
        double referenceDirZ,
        out Candidate best)
    {
        best = default;
        var found = false;
        for (var i = 0; i < moving.Length; i++)
        {
            var moved = moving[i];
            if (perpendicularOnly && !IsPerpendicular(moved.DirX, moved.DirZ, referenceDirX, referenceDirZ))
            {
                continue;
            }
            for (var s = 0; s < stationary.Count; s++)
            {
                var fixedLines = stationary[s];
                if (fixedLines == null)
                {
                    continue;
                }
                for (var j = 0; j < fixedLines.Length; j++)
                {
                    var rest = fixedLines[j];
                    if (!LaserAlignment.AreParallel(moved, rest))
                    {
                        continue;
                    }
                    var offset = SignedOffset(moved, rest);
                    // A pair must have a finite offset, lie within capture on either side and
                    // overlap along its length.
                    if (!GridConfig.IsFinite(offset)
                        || Math.Abs(offset) > capture
                        || !LaserAlignment.LasersOverlap(moved, rest))
                    {
                        continue;
                    }
                    // The shift is the offset times the moving line's normal (DirZ, -DirX), which
                    // carries the moving line onto the stationary one. The absolute offset is kept
                    // for ranking.
                    var candidate = new Candidate(
                        moved.DirX,
                        moved.DirZ,
                        offset * moved.DirZ,
                        -offset * moved.DirX,
                        Math.Abs(offset),
                        moved.EdgeIndex,
                        s,
                        rest.EdgeIndex);
                    if (!found || IsBetter(candidate, best))
                    {
                        best = candidate;
                        found = true;
                    }
                }
            }
        }

        return found;
    }

    private static double SignedOffset(LaserLine moving, LaserLine stationary)
    {
        // This is the cross product of the start-to-start vector with the moving direction, and
        // its sign tells which side the stationary line lies on. For example, moving along (1,0)
        // from (0,0) with the stationary line starting at (5,0.3) gives -0.3. The shift -0.3 *
        // (0,-1) = (0,0.3) then lifts the moving line to z = 0.3.
        var vx = stationary.Edge.AX - moving.Edge.AX;
        var vz = stationary.Edge.AZ - moving.Edge.AZ;
        return vx * moving.DirZ - vz * moving.DirX;
    }

    private static bool IsPerpendicular(double ax, double az, double bx, double bz)
    {
        // The absolute dot ignores the sign of the direction. Clamping to 1 keeps Acos defined
        // when rounding pushes the dot slightly above 1, and anything within half a degree of 90
        // counts.
        var dot = Math.Abs(ax * bx + az * bz);
        var angle = Math.Acos(Math.Min(dot, 1.0)) * 180.0 / Math.PI;
        return Math.Abs(90.0 - angle) <= 0.5;
    }

    private static bool IsBetter(Candidate a, Candidate b)
    {
        if (a.Offset < b.Offset - TieEpsilon)
        {
            return true;
        }
        if (a.Offset > b.Offset + TieEpsilon)
        {
            return false;
        }
        // Ties go to the lower moving edge, then the lower stationary footprint, then the lower
        // stationary edge.
        if (a.EdgeIndex != b.EdgeIndex)
        {
            return a.EdgeIndex < b.EdgeIndex;
        }
        if (a.StationaryIndex != b.StationaryIndex)
        {
            return a.StationaryIndex < b.StationaryIndex;
        }

        return a.StationaryEdgeIndex < b.StationaryEdgeIndex;
    }

    private static LaserLine[] Translate(LaserLine[] lines, double dx, double dz)
    {
        // Fresh copies leave the caller's array as it is. Both segments move, while the directions
        // and TMin/TMax carry over.
        var translated = new LaserLine[lines.Length];
        for (var i = 0; i < lines.Length; i++)
        {
            var line = lines[i];
            translated[i] = new LaserLine(
                line.EdgeIndex,
                line.DirX,
                line.DirZ,
                new Segment2D(
                    line.Edge.AX + dx,
                    line.Edge.AZ + dz,
                    line.Edge.BX + dx,
                    line.Edge.BZ + dz),
                new Segment2D(
                    line.Laser.AX + dx,
                    line.Laser.AZ + dz,
                    line.Laser.BX + dx,
                    line.Laser.BZ + dz),
                line.TMin,
                line.TMax);
        }

        return translated;
    }

    /// <summary>
    /// The direction feeds the second pass's perpendicular filter and the offset vector becomes the
    /// shift. The absolute offset and the three indices drive IsBetter.
    /// </summary>
    private readonly struct Candidate
    {
        internal Candidate(
            double dirX,
            double dirZ,
            double offsetX,
            double offsetZ,
            double offset,
            int edgeIndex,
            int stationaryIndex,
            int stationaryEdgeIndex)
        {
            DirX = dirX;
            DirZ = dirZ;
            OffsetX = offsetX;
            OffsetZ = offsetZ;
            Offset = offset;
            EdgeIndex = edgeIndex;
            StationaryIndex = stationaryIndex;
            StationaryEdgeIndex = stationaryEdgeIndex;
        }

        internal double DirX { get; }

        internal double DirZ { get; }

        internal double OffsetX { get; }

        internal double OffsetZ { get; }

        internal double Offset { get; }

        internal int EdgeIndex { get; }

        internal int StationaryIndex { get; }

        internal int StationaryEdgeIndex { get; }
    }
}
