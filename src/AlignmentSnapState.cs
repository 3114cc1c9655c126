using AskaGridLock.Core;
using AskaGridLock.Core.Laser;

namespace AskaGridLock;

/// <summary>
/// Per-frame hand-over of the build ghost's own footprint and the guide lines
/// of its stationary neighbours, published by the laser renderer and read
/// back by the alignment nudge.
/// </summary>
internal static class AlignmentSnapState
{
    /// <summary>
    /// Per stationary neighbour, its four edge laser lines - the same arrays
    /// the renderer was handed this frame, so a nudge snaps onto exactly the
    /// guides that are drawn.
    /// </summary>
    private static readonly System.Collections.Generic.List<LaserLine[]> Lines = new();

    /// <summary>
    /// The ghost's own pivot-relative edge offsets and half extents, in the
    /// ghost's yaw-local frame.
    /// </summary>
    private static double _offsetX;
    private static double _offsetZ;
    private static double _halfX;
    private static double _halfZ;
    private static bool _hasMoving;

    /// <summary>
    /// Replaces the published set with this frame's moving footprint and
    /// stationary lines.
    /// </summary>
    /// <remarks>
    /// An invalid <paramref name="moving"/> clears only the moving side and
    /// keeps <paramref name="stationaryLines"/>.
    /// </remarks>
    internal static void Publish(in WorldFootprint moving,
        System.Collections.Generic.List<LaserLine[]>? stationaryLines)
    {
        // Cleared first, so neighbours from the previous frame never survive into this one.
        Lines.Clear();
        // Null means no neighbours this frame and leaves the set empty.
        if (stationaryLines != null)
        {
            // Only the array references are copied. Readers see the same arrays the renderer
            // holds, including any later change to their contents.
            for (var i = 0; i < stationaryLines.Count; i++)
                Lines.Add(stationaryLines[i]);
        }

        var f = moving.Footprint;
        // This leaves the previous offsets in the fields. TryGetMovingLocal hides them behind
        // _hasMoving.
        if (!f.IsValid)
        {
            _hasMoving = false;
            return;
        }

        // The footprint centre's offset from the pivot, projected onto the
        // yaw's own right/forward basis.
        var offX = f.CenterX - moving.PivotX;
        var offZ = f.CenterZ - moving.PivotZ;
        var right = Footprint2D.Right(f.YawDegrees);
        var fwd = Footprint2D.Forward(f.YawDegrees);

        _offsetX = offX * right.Item1 + offZ * right.Item2;
        _offsetZ = offX * fwd.Item1 + offZ * fwd.Item2;
        _halfX = f.HalfX;
        _halfZ = f.HalfZ;
        _hasMoving = true;
    }

    /// <summary>
    /// Drops every stationary neighbour along with whatever moving footprint
    /// was held.
    /// </summary>
    /// <remarks>
    /// Neighbours are only drawn to match a live ghost, so once the ghost goes
    /// away a reader must not snap to guides left over from it.
    /// </remarks>
    internal static void Clear()
    {
        Lines.Clear();
        _hasMoving = false;
        // The values are zeroed as well as flagged, so a later read cannot pick up a stale
        // footprint.
        _offsetX = _offsetZ = _halfX = _halfZ = 0.0;
    }

    /// <summary>
    /// Exposes the published set to a reader without giving it a mutable
    /// container: <see cref="Lines"/> itself stays private, so only
    /// <see cref="Publish"/> and <see cref="Clear"/> change it.
    /// </summary>
    internal static System.Collections.Generic.IReadOnlyList<LaserLine[]> StationaryLines => Lines;

    /// <summary>
    /// Reads back the moving ghost's pivot-relative offsets and half extents.
    /// </summary>
    /// <remarks>
    /// Returns whether a moving footprint was published; when none was, all
    /// four values are zero.
    /// </remarks>
    internal static bool TryGetMovingLocal(out double offX, out double offZ, out double halfX, out double halfZ)
    {
        // Each value is masked by _hasMoving, so a caller that ignores the return value still gets
        // zeros rather than leftovers from an earlier frame.
        offX = _hasMoving ? _offsetX : 0.0;
        offZ = _hasMoving ? _offsetZ : 0.0;
        halfX = _hasMoving ? _halfX : 0.0;
        halfZ = _hasMoving ? _halfZ : 0.0;
        return _hasMoving;
    }
}
