/*
 * Describes a rotated rectangle on the ground plane and derives its corners from the local axes
 * that Right and Forward give for its yaw.
 */
using System;

namespace AskaGridLock.Core.Laser;

/// <summary>
/// Immutable top-down rectangle: center, yaw in degrees and unrotated half extents.
/// </summary>
public readonly struct Footprint2D
{
    public Footprint2D(double centerX, double centerZ, double yawDegrees,
        double halfX, double halfZ)
    {
        CenterX = centerX;
        CenterZ = centerZ;
        YawDegrees = yawDegrees;
        HalfX = halfX;
        HalfZ = halfZ;
    }

    public double CenterX { get; }
    public double CenterZ { get; }
    public double YawDegrees { get; }
    public double HalfX { get; }
    public double HalfZ { get; }

    /// <summary>
    /// Zero or negative half extents make the footprint invalid, as does any non-finite field.
    /// </summary>
    public bool IsValid =>
        GridConfig.IsFinite(CenterX) && GridConfig.IsFinite(CenterZ)
        && GridConfig.IsFinite(YawDegrees)
        && GridConfig.IsFinite(HalfX) && HalfX > 0
        && GridConfig.IsFinite(HalfZ) && HalfZ > 0;

    /// <summary>The four rotated corners, starting at local (-X,-Z).</summary>
    public (double X, double Z)[] Corners()
    {
        var right = Right(YawDegrees);
        var forward = Forward(YawDegrees);
        var xx = HalfX * right.X;
        var xz = HalfX * right.Z;
        var zx = HalfZ * forward.X;
        var zz = HalfZ * forward.Z;
        // The corners go around the rectangle in order. For example, center (0,0), yaw 0 and half
        // extents 2 and 1 give (-2,-1), (2,-1), (2,1), (-2,1).
        return new[]
        {
            (CenterX - xx - zx, CenterZ - xz - zz),
            (CenterX + xx - zx, CenterZ + xz - zz),
            (CenterX + xx + zx, CenterZ + xz + zz),
            (CenterX - xx + zx, CenterZ - xz + zz),
        };
    }

    /// <summary>Local +X for a yaw in degrees: (cos y, -sin y).</summary>
    public static (double X, double Z) Right(double yawDegrees)
    {
        var yaw = yawDegrees * Math.PI / 180;
        return (Math.Cos(yaw), -Math.Sin(yaw));
    }

    /// <summary>
    /// Gives local +Z as (sin y, cos y). At yaw 90 it points along +X and Right points along -Z,
    /// which turns clockwise seen from above.
    /// </summary>
    public static (double X, double Z) Forward(double yawDegrees)
    {
        var yaw = yawDegrees * Math.PI / 180;
        return (Math.Sin(yaw), Math.Cos(yaw));
    }
}
