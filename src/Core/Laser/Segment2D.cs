using System;

namespace AskaGridLock.Core.Laser;

/// <summary>
/// A directed 2D line segment with its derived length.
/// Pure, with no engine references.
/// Conventions match <see cref="Footprint2D"/>: X right, Z forward,
/// yaw 0 faces +Z and increases toward +X (clockwise viewed from +Y).
/// </summary>
public readonly struct Segment2D
{
    public double AX { get; }
    public double AZ { get; }
    public double BX { get; }
    public double BZ { get; }

    public double Length { get; }

    public Segment2D(double ax, double az, double bx, double bz)
    {
        AX = ax;
        AZ = az;
        BX = bx;
        BZ = bz;
        double dx = bx - ax;
        double dz = bz - az;
        // Length is computed once at construction and is zero when the endpoints coincide.
        // BuildLine relies on that to choose a zero direction.
        Length = Math.Sqrt(dx * dx + dz * dz);
    }
}
