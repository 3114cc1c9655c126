/*
 * Computes the four corners of a strip along a world axis whose width turns to face the camera;
 * Point3 is a plain double triple.
 */
using System;

namespace AskaGridLock.Core.Laser;

/// <summary>A 3D point in doubles.</summary>
public readonly struct Point3
{
    public Point3(double x, double y, double z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    public double X { get; }
    public double Y { get; }
    public double Z { get; }
}

public static class CrossQuad
{
    /// <summary>
    /// Writes the four corners of a fixed-width quad running along X or Z. The face points
    /// toward the camera. When the camera lies on the quad's axis there is no stable face; the
    /// quad then lies in the horizontal plane instead of collapsing to zero width.
    /// </summary>
    public static void Corners(Point3 center, bool alongX, double halfLength, double width,
        Point3 camera, Span<Point3> into)
    {
        var lengthX = alongX ? 1.0 : 0.0;
        var lengthZ = alongX ? 0.0 : 1.0;
        var towardX = camera.X - center.X;
        var towardY = camera.Y - center.Y;
        var towardZ = camera.Z - center.Z;

        // This is the cross product of the length axis with the camera direction, and the length
        // axis has no Y part, so the width runs perpendicular to both. For example, along X with
        // the camera straight above, toward (0,h,0) gives (0,0,h), so the strip lies flat across
        // Z.
        var normalX = -lengthZ * towardY;
        var normalY = lengthZ * towardX - lengthX * towardZ;
        var normalZ = lengthX * towardY;
        var normalLength = Math.Sqrt((normalX * normalX)
            + (normalY * normalY)
            + (normalZ * normalZ));
        if (normalLength < 1e-9)
        {
            normalX = -lengthZ;
            normalY = 0;
            normalZ = lengthX;
            normalLength = 1;
        }

        var scale = width * 0.5 / normalLength;
        normalX *= scale;
        normalY *= scale;
        normalZ *= scale;
        // Each end reaches half the width beyond halfLength.
        var extent = halfLength + width * 0.5;
        var startX = center.X - lengthX * extent;
        var startZ = center.Z - lengthZ * extent;
        var endX = center.X + lengthX * extent;
        var endZ = center.Z + lengthZ * extent;
        var y = center.Y;

        // The corners run start-minus, start-plus, end-plus, end-minus, a loop around the quad;
        // into must hold at least four points.
        into[0] = new Point3(startX - normalX, y - normalY, startZ - normalZ);
        into[1] = new Point3(startX + normalX, y + normalY, startZ + normalZ);
        into[2] = new Point3(endX + normalX, y + normalY, endZ + normalZ);
        into[3] = new Point3(endX - normalX, y - normalY, endZ - normalZ);
    }
}
