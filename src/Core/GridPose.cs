/*
 * An immutable X, Z and yaw triple with componentwise + and -, so it serves as both a pose and an
 * offset; yaw is added as it stands, without wrapping.
 */
namespace AskaGridLock.Core;

/// <summary>Grid-space pose in world units (terrain-footprint plane). Yaw is in degrees.</summary>
public readonly struct GridPose
{
    public double X { get; }
    public double Z { get; }
    public double Yaw { get; }

    public GridPose(double x, double z, double yaw)
    {
        X = x;
        Z = z;
        Yaw = yaw;
    }

    public static GridPose operator +(GridPose a, GridPose b)
        => new(a.X + b.X, a.Z + b.Z, a.Yaw + b.Yaw);

    public static GridPose operator -(GridPose a, GridPose b)
        => new(a.X - b.X, a.Z - b.Z, a.Yaw - b.Yaw);
}
