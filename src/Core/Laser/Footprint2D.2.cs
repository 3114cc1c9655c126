using System;

namespace AskaGridLock.Core.Laser;

/// <summary>
/// Plan-view footprint: world XZ center, a horizontal yaw in degrees, and
/// local half-extents (half-width across local X, half-extent along local Z).
/// Pure, with no engine references.
/// Yaw/2D conventions: X is the right axis, Z the forward axis,
/// yaw 0 faces +Z and increases toward +X (clockwise viewed from +Y).
/// </summary>
public readonly struct Footprint2D
{
    public double CenterX { get; }
    public double CenterZ { get; }
    public double YawDegrees { get; }
    public double HalfX { get; }
    public double HalfZ { get; }

    public Footprint2D(double centerX, double centerZ, double yawDegrees, double halfX, double halfZ)
    {
        CenterX = centerX;
        CenterZ = centerZ;
        YawDegrees = yawDegrees;
        HalfX = halfX;
        HalfZ = halfZ;
    }

    /// <summary>
    /// Half extents must be strictly positive. A zero-size footprint is invalid, and LinesOf
    /// returns no lines for it.
    /// </summary>
    public bool IsValid
    {
        get
        {
            return GridConfig.IsFinite(CenterX) && GridConfig.IsFinite(CenterZ)
                && GridConfig.IsFinite(YawDegrees)
                && GridConfig.IsFinite(HalfX) && HalfX > 0.0
                && GridConfig.IsFinite(HalfZ) && HalfZ > 0.0;
        }
    }

    /// <summary>
    /// Corners in fixed edge order: local (-halfX,-halfZ), (+halfX,-halfZ),
    /// (+halfX,+halfZ), (-halfX,+halfZ).
    /// </summary>
    public (double X, double Z)[] Corners()
    {
        (double rightX, double rightZ) = Right(YawDegrees);
        (double forwardX, double forwardZ) = Forward(YawDegrees);
        // At yaw 0, right is (1,0) and forward is (0,1). At yaw 90, right is (0,-1) and forward is
        // (1,0).
        double rx = HalfX * rightX;
        double rz = HalfX * rightZ;
        double fx = HalfZ * forwardX;
        double fz = HalfZ * forwardZ;
        // Corners are listed in a fixed order so that edge i runs from corner i to corner i+1 and
        // keeps stable edge indices.
        return new[]
        {
            (CenterX - rx - fx, CenterZ - rz - fz),
            (CenterX + rx - fx, CenterZ + rz - fz),
            (CenterX + rx + fx, CenterZ + rz + fz),
            (CenterX - rx + fx, CenterZ - rz + fz)
        };
    }

    /// <summary>World-plan unit vector toward local +X for a yaw in degrees.</summary>
    public static (double X, double Z) Right(double yawDegrees)
    {
        double radians = yawDegrees * Math.PI / 180.0;
        // Right is forward turned a quarter clockwise viewed from +Y, matching the yaw convention.
        return (Math.Cos(radians), -Math.Sin(radians));
    }

    /// <summary>World-plan unit vector toward local +Z for a yaw in degrees.</summary>
    public static (double X, double Z) Forward(double yawDegrees)
    {
        double radians = yawDegrees * Math.PI / 180.0;
        return (Math.Sin(radians), Math.Cos(radians));
    }
}
