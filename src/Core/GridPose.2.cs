/*
 * A ground-plane position plus yaw, combined component by component. This is how the free-mode
 * offset is taken and re-applied. Yaw is not wrapped here.
 */
namespace AskaGridLock.Core;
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
    public static GridPose operator +(GridPose a, GridPose b) =>
        new(a.X + b.X, a.Z + b.Z, a.Yaw + b.Yaw);
    public static GridPose operator -(GridPose a, GridPose b) =>
        new(a.X - b.X, a.Z - b.Z, a.Yaw - b.Yaw);
}
