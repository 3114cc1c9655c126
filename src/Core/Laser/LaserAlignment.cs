using System.Collections.Generic;

namespace AskaGridLock.Core.Laser;

/// <summary>
/// Parallel-and-overlap detection between a moving object's laser lines and
/// stationary lasers. Pure, no engine references.
/// Used both for preview filtering and the alignment snap.
/// </summary>
public static class LaserAlignment
{
    /// <summary>Directions are parallel when they are within this of 0 or 180 degrees.</summary>
    public const double ParallelToleranceDegrees = 0.5;

    /// <summary>
    /// True when the two directions are within <see cref="ParallelToleranceDegrees"/>
    /// of collinear: same direction (0 deg) or exactly opposite (180 deg).
    /// </summary>
    public static bool AreParallel(in LaserLine a, in LaserLine b)
    {
        double dot = a.DirX * b.DirX + a.DirZ * b.DirZ;
        // |dot| is clamped to 1 so rounding cannot make Acos return NaN. Abs lets anti-parallel
        // lines count as parallel.
        dot = System.Math.Min(System.Math.Abs(dot), 1.0);
        double deviationDegrees = System.Math.Acos(dot) * 180.0 / System.Math.PI;
        // Example: dot 0.99996 is about 0.51 degrees, just outside the tolerance.
        return deviationDegrees <= ParallelToleranceDegrees;
    }

    /// <summary>
    /// Unsigned perpendicular distance from the moving line's supporting axis
    /// to the stationary edge's start point.
    /// </summary>
    public static double PerpendicularOffset(in LaserLine a, in LaserLine b)
    {
        double baseX = b.Edge.AX - a.Edge.AX;
        double baseZ = b.Edge.AZ - a.Edge.AZ;
        // The result is unsigned, so a stationary line on either side of the moving axis
        // qualifies.
        return System.Math.Abs(baseX * a.DirZ - baseZ * a.DirX);
    }

    /// <summary>
    /// True when some moving line is parallel to the stationary line, within
    /// the band in perpendicular offset, and their ranges overlap. Used to
    /// filter preview candidates.
    /// </summary>
    public static bool IsRelevant(LaserLine[] moving, in LaserLine stationary, double band)
    {
        if (moving == null)
        {
            return false;
        }

        foreach (LaserLine line in moving)
        {
            if (!AreParallel(in line, in stationary))
            {
                continue;
            }
            // The band is inclusive. The method returns on the first moving line that passes all
            // three tests.
            if (PerpendicularOffset(in line, in stationary) > band)
            {
                continue;
            }
            if (LasersOverlap(in line, in stationary))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Finds every moving-vs-stationary shared-line pair with strictly
    /// positive shared overlap. Each match is reported once per moving-stationary
    /// edge pair; results follow input order (moving line, then stationary object).
    /// </summary>
    public static List<AlignmentMatch> Find(LaserLine[] moving,
        IReadOnlyList<LaserLine[]> stationary, double tolerance)
    {
        var matches = new List<AlignmentMatch>();
        if (moving == null || moving.Length == 0 || stationary == null || stationary.Count == 0)
        {
            return matches;
        }

        foreach (LaserLine movingLine in moving)
        {
            for (int objectIndex = 0; objectIndex < stationary.Count; objectIndex++)
            {
                LaserLine[] lines = stationary[objectIndex];
                if (lines == null)
                {
                    continue;
                }

                foreach (LaserLine stationaryLine in lines)
                {
                    if (!AreParallel(in movingLine, in stationaryLine))
                    {
                        continue;
                    }

                    double offset = PerpendicularOffset(in movingLine, in stationaryLine);
                    // Tolerance is inclusive here.
                    if (offset > tolerance)
                    {
                        continue;
                    }

                    // Intersection of the two travel ranges expressed in the
                    // moving line's parameter space.
                    var (stationaryLo, stationaryHi) = ProjectedInterval(in movingLine, in stationaryLine);
                    double lo = System.Math.Max(movingLine.TMin, stationaryLo);
                    double hi = System.Math.Min(movingLine.TMax, stationaryHi);
                    // The overlap must exceed 1e-9, so ranges that only touch at a point are not
                    // reported. LasersOverlap, by contrast, accepts touching ranges.
                    if (hi - lo <= 1e-9)
                    {
                        continue;
                    }

                    // The reported segment spans both ranges combined, laid
                    // out along the moving line.
                    double min = System.Math.Min(movingLine.TMin, stationaryLo);
                    double max = System.Math.Max(movingLine.TMax, stationaryHi);
                    // The segment lies on the moving line, so the perpendicular offset to the
                    // stationary line is not reflected in it.
                    Segment2D shared = new(
                        movingLine.Edge.AX + min * movingLine.DirX,
                        movingLine.Edge.AZ + min * movingLine.DirZ,
                        movingLine.Edge.AX + max * movingLine.DirX,
                        movingLine.Edge.AZ + max * movingLine.DirZ);
                    matches.Add(new AlignmentMatch(movingLine.EdgeIndex,
                        objectIndex, stationaryLine.EdgeIndex, offset, shared));
                }
            }
        }
        return matches;
    }

    /// <summary>
    /// True when the stationary line's range, projected into the moving
    /// line's parameter space and widened by its extension, overlaps the
    /// moving line's [TMin, TMax] range.
    /// </summary>
    internal static bool LasersOverlap(in LaserLine moving, in LaserLine stationary)
    {
        var (stationaryLo, stationaryHi) = ProjectedInterval(in moving, in stationary);
        // Bounds are inclusive, so ranges that just touch count as overlapping.
        return IntervalsOverlap(moving.TMin, moving.TMax, stationaryLo, stationaryHi);
    }

    // The stationary edge's endpoints projected onto the moving line, widened
    // on both ends by the stationary line's extension (-TMin).
    private static (double Lo, double Hi) ProjectedInterval(in LaserLine moving, in LaserLine stationary)
    {
        // TMin is authored as -extensionLength, so the shift equals the stationary extension.
        // Example: an edge projected to 2..6 with extension 1 becomes 1..7.
        double shift = -stationary.TMin;
        double projectedA = Project(in moving, stationary.Edge.AX, stationary.Edge.AZ);
        double projectedB = Project(in moving, stationary.Edge.BX, stationary.Edge.BZ);
        // Taking min and max gives an anti-parallel stationary line the same interval as a
        // same-direction one.
        double stationaryLo = System.Math.Min(projectedA, projectedB) - shift;
        double stationaryHi = System.Math.Max(projectedA, projectedB) + shift;
        return (stationaryLo, stationaryHi);
    }

    // Signed distance along the line's direction from its edge start to (x, z).
    private static double Project(in LaserLine line, double x, double z)
    {
        double baseX = x - line.Edge.AX;
        double baseZ = z - line.Edge.AZ;
        // This is the dot product with the unit direction, so the result is in metres along the
        // line.
        return baseX * line.DirX + baseZ * line.DirZ;
    }

    private static bool IntervalsOverlap(double aLo, double aHi, double bLo, double bHi)
    {
        return aLo <= bHi && bLo <= aHi;
    }
}
