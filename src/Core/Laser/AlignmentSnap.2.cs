using System;
using System.Collections.Generic;

namespace AskaGridLock.Core.Laser;

/// <summary>
/// Nudges a moving laser set so its lasers lie exactly on a target edge's
/// laser corridor. Nearest-edge support:
/// returns false when no target edge carries a parallel laser overlapping the
/// moving set, leaving the translation untouched.
///
/// Chained placement: after the primary parallel adjustment, the nudge is
/// refined with the nearest perpendicular pair. Its direction must be
/// perpendicular to the primary's (within 0.5 degrees, matching the
/// existing detection tolerance) and its offset is measured in that
/// perpendicular direction, exactly like the parallel case. The combined
/// nudge is primary + secondary. Opposite orientation is allowed. When no
/// perpendicular pair is found the result is the plain parallel nudge.
///
/// Pure, no engine references.
/// </summary>
public static class AlignmentSnap
{
    // Relative epsilon for comparing perpendicular offsets: floating-point
    // geometry can land two candidates a few ULP apart while meaning equality.
    private const double TieEpsilon = 1e-12;

    // A candidate nudge is the perpendicular adjustment needed to put the
    // moving laser exactly onto a stationary one, plus the indices that make
    // smallest-offset selection deterministic.
    private readonly struct Candidate
    {
        internal double DirX { get; }
        internal double DirZ { get; }
        internal double OffsetX { get; }
        internal double OffsetZ { get; }
        internal double Offset { get; }
        internal int EdgeIndex { get; }
        internal int StationaryIndex { get; }
        internal int StationaryEdgeIndex { get; }

        internal Candidate(double dirX, double dirZ, double offsetX, double offsetZ,
            double offset, int edgeIndex, int stationaryIndex, int stationaryEdgeIndex)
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
    }

    /// <summary>
    /// Computes the translation (x,z) that snaps <paramref name="moving"/> onto
    /// the nearest parallel <paramref name="stationary"/> laser within
    /// <paramref name="capture"/>: the signed perpendicular offset turned into
    /// a translation along the moving line's normal, then refined by the
    /// nearest perpendicular pair as above.
    /// </summary>
    public static bool Compute(LaserLine[] moving, IReadOnlyList<LaserLine[]> stationary,
        double capture, out double dx, out double dz)
    {
        dx = 0.0;
        dz = 0.0;
        // Null or empty input on either side means nothing to align with, so the method reports no
        // snap and dx, dz stay zero.
        if (moving == null || moving.Length == 0 || stationary == null || stationary.Count == 0)
        {
            return false;
        }
        // A NaN capture would make every "Math.Abs(signed) > capture" test false and let any
        // distance through, so non-finite and non-positive captures are rejected here.
        if (!GridConfig.IsFinite(capture) || capture <= 0.0)
        {
            return false;
        }

        if (!TryPick(moving, stationary, capture,
            perpendicularOnly: false, referenceDirX: 0.0, referenceDirZ: 0.0, out Candidate best))
        {
            return false;
        }

        // The primary nudge moves the moving set along its matched line's normal until that line
        // sits exactly on the stationary one.
        dx = best.OffsetX;
        dz = best.OffsetZ;
        Candidate secondary;
        // The secondary search runs on the set already shifted by the primary nudge, so its
        // offsets are measured from the post-primary position. It only considers lines
        // perpendicular to the primary one, so their normal runs along the primary line, and
        // adding it keeps the primary alignment intact.
        if (TryPick(Translate(moving, best.OffsetX, best.OffsetZ), stationary, capture,
            perpendicularOnly: true, referenceDirX: best.DirX, referenceDirZ: best.DirZ, out secondary))
        {
            dx += secondary.OffsetX;
            dz += secondary.OffsetZ;
        }

        return true;
    }

    // Finds the best candidate over all moving lasers. With perpendicularOnly,
    // moving lasers whose direction is not perpendicular to the reference
    // direction are skipped.
    private static bool TryPick(LaserLine[] moving,
        IReadOnlyList<LaserLine[]> stationary, double capture, bool perpendicularOnly,
        double referenceDirX, double referenceDirZ, out Candidate best)
    {
        best = default;
        bool found = false;

        for (int m = 0; m < moving.Length; m++)
        {
            LaserLine movingLine = moving[m];
            if (perpendicularOnly
                && !IsPerpendicular(movingLine.DirX, movingLine.DirZ, referenceDirX, referenceDirZ))
            {
                continue;
            }

            for (int s = 0; s < stationary.Count; s++)
            {
                LaserLine[] edgeLasers = stationary[s];
                if (edgeLasers == null)
                {
                    continue;
                }
                for (int e = 0; e < edgeLasers.Length; e++)
                {
                    LaserLine stationaryLine = edgeLasers[e];
                    if (!LaserAlignment.AreParallel(in movingLine, in stationaryLine))
                    {
                        continue;
                    }

                    // Signed perpendicular offset of the stationary line from
                    // the moving line's supporting axis: positive when the
                    // stationary line lies along the moving line's right-hand
                    // normal (90 degrees clockwise from its direction).
                    double signed = SignedOffset(in movingLine, in stationaryLine);
                    // Non-finite offsets are skipped. Capture is inclusive: an offset equal to
                    // capture still counts.
                    if (!GridConfig.IsFinite(signed) || Math.Abs(signed) > capture)
                    {
                        continue;
                    }
                    // A parallel line within capture but far along the axis is skipped, so lasers
                    // that never overlap do not pull the piece.
                    if (!LaserAlignment.LasersOverlap(in movingLine, in stationaryLine))
                    {
                        continue;
                    }

                    // Translation is signed times the right-hand normal (DirZ, -DirX). Example:
                    // direction (1,0) with the stationary start 0.3 below in Z gives signed 0.3
                    // and a nudge of (0, -0.3).
                    var candidate = new Candidate(
                        movingLine.DirX, movingLine.DirZ,
                        signed * movingLine.DirZ, -signed * movingLine.DirX,
                        Math.Abs(signed), movingLine.EdgeIndex, s, stationaryLine.EdgeIndex);
                    // The first candidate is taken unconditionally because best only holds its
                    // default value until then.
                    if (!found || IsBetter(in candidate, in best))
                    {
                        best = candidate;
                        found = true;
                    }
                }
            }
        }

        return found;
    }

    // Signed perpendicular offset of the stationary line from the moving
    // line's supporting axis, relative to the moving edge's start point, along
    // its right-hand normal (90 degrees clockwise from its direction).
    private static double SignedOffset(in LaserLine moving, in LaserLine stationary)
    {
        double baseX = stationary.Edge.AX - moving.Edge.AX;
        double baseZ = stationary.Edge.AZ - moving.Edge.AZ;
        // This is the 2D cross product of the start-to-start vector with the unit direction. Only
        // the stationary start point is used, which relies on the two lines being parallel.
        return baseX * moving.DirZ - baseZ * moving.DirX;
    }

    // True when the directions intersect at 90 degrees within the existing
    // 0.5 degree parallel/anti-parallel tolerance.
    private static bool IsPerpendicular(double ax, double az, double bx, double bz)
    {
        // Rounding can push |dot| slightly above 1, where Acos returns NaN, so the value is
        // clamped. Abs lets opposite orientations count the same.
        double dot = Math.Min(Math.Abs(ax * bx + az * bz), 1.0);
        double deviationDegrees = Math.Acos(dot) * 180.0 / Math.PI;
        // Deviation is the angle away from parallel. Perpendicular means at least 89.5 degrees,
        // e.g. a |dot| of about 0.0087.
        return 90.0 - deviationDegrees <= LaserAlignment.ParallelToleranceDegrees;
    }

    // Smallest offset wins; ties broken by lowest moving-edge index, then
    // lowest stationary index, then lowest stationary-edge index.
    private static bool IsBetter(in Candidate candidate, in Candidate best)
    {
        // Offsets within 1e-12 of each other count as tied and fall through to the index order
        // below.
        if (candidate.Offset < best.Offset - TieEpsilon)
        {
            return true;
        }
        if (candidate.Offset > best.Offset + TieEpsilon)
        {
            return false;
        }
        if (candidate.EdgeIndex != best.EdgeIndex)
        {
            return candidate.EdgeIndex < best.EdgeIndex;
        }
        if (candidate.StationaryIndex != best.StationaryIndex)
        {
            return candidate.StationaryIndex < best.StationaryIndex;
        }
        return candidate.StationaryEdgeIndex < best.StationaryEdgeIndex;
    }

    /// <summary>
    /// The copy keeps EdgeIndex, direction and the T range unchanged. TMin and TMax are measured
    /// from Edge.A, which moves by the same amount, so they stay valid. The input array is left
    /// untouched.
    /// </summary>
    private static LaserLine[] Translate(LaserLine[] lines, double dx, double dz)
    {
        LaserLine[] translated = new LaserLine[lines.Length];
        for (int i = 0; i < lines.Length; i++)
        {
            LaserLine line = lines[i];
            translated[i] = new LaserLine(
                line.EdgeIndex, line.DirX, line.DirZ,
                new Segment2D(line.Edge.AX + dx, line.Edge.AZ + dz,
                    line.Edge.BX + dx, line.Edge.BZ + dz),
                new Segment2D(line.Laser.AX + dx, line.Laser.AZ + dz,
                    line.Laser.BX + dx, line.Laser.BZ + dz),
                line.TMin, line.TMax);
        }
        return translated;
    }
}
