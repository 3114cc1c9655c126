using System.Collections.Generic;
using SSSGame;

namespace AskaGridLock;

/// <summary>
/// Hands the road being laid from the road hook to the laser overlay: its centreline points as they
/// stand after the snap, and half the template's width.
/// </summary>
internal static class RoadLaserSource
{
    private static readonly List<(double X, double Z)> _points = new();

    /// <summary>The centreline (x, z) points; empty while no road is being laid.</summary>
    internal static IReadOnlyList<(double X, double Z)> Points => _points;

    internal static double HalfWidth { get; private set; }

    /// <summary>The lowest point's height, so the lasers drape from the road's own level.</summary>
    internal static float FloorY { get; private set; }

    /// <summary>A new road starts with nothing kept, so no laser shows the last road's anchor.</summary>
    internal static void Begin() => Clear();

    internal static void Clear() => _points.Clear();

    /// <summary>The build has ended.</summary>
    internal static void Reset() => Clear();

    /// <summary>
    /// Keeps every point of the placement. The moved point was already written back by the snap,
    /// so it is read as it stands.
    /// </summary>
    internal static void Publish(PolyLinePlacement placement, int move, float width)
    {
        _points.Clear();
        FloorY = float.MaxValue;
        for (var i = 0; i < placement.points.Count; i++)
        {
            var p = placement.GetPosition(i);
            _points.Add((p.x, p.z));
            FloorY = System.Math.Min(FloorY, p.y);
        }
        HalfWidth = width * 0.5;
    }
}
