using System;

namespace AskaGridLock.Core.Laser;

/// <summary>World-position point (y is up). Pure-core vector type.</summary>
public readonly struct Point3
{
    public Point3(double x, double y, double z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    /// <summary>World x.</summary>
    public double X { get; }

    /// <summary>World y (up).</summary>
    public double Y { get; }

    /// <summary>World z.</summary>
    public double Z { get; }
}

/// <summary>
/// Camera-facing quad geometry for cross gizmos: the card runs along a
/// cardinal axis, its band spans the given width across it, and the quad is
/// oriented toward the camera so it reads as a flat card whatever the view
/// angle. Pure, no engine references.
/// </summary>
public static class CrossQuad
{
    /// <summary>
    /// Writes 4 corner points of a camera-facing quad centered at
    /// <paramref name="center"/>, spanning <paramref name="halfLength"/> along
    /// the given cardinal axis and <paramref name="width"/> across it.
    /// </summary>
    public static void Corners(Point3 center, bool alongX, double halfLength, double width,
        Point3 camera, Span<Point3> into)
    {
        double dirX = alongX ? 1.0 : 0.0;
        double dirZ = alongX ? 0.0 : 1.0;

        double toCamX = camera.X - center.X;
        double toCamY = camera.Y - center.Y;
        double toCamZ = camera.Z - center.Z;

        // Normal basis perpendicular to the card direction, facing the camera.
        double normX = -dirZ * toCamY;
        double normY = dirZ * toCamX - dirX * toCamZ;
        double normZ = dirX * toCamY;
        double normLength = Math.Sqrt(normX * normX + normY * normY + normZ * normZ);
        if (normLength < 1e-9)
        {
            // Camera essentially on the card's long axis: fall back to a
            // vertical facing plane.
            normX = -dirZ;
            normY = 0.0;
            normZ = dirX;
            normLength = 1.0;
        }
        // The normal is scaled to half the width, so offsetting corners by plus and minus it spans
        // the full width.
        double scale = (width * 0.5) / normLength;
        normX *= scale;
        normY *= scale;
        normZ *= scale;

        // Each end reaches half a width past halfLength. Example: halfLength 1 and width 0.2 give
        // 1.1 on each side of center.
        double extent = halfLength + width * 0.5;
        double startX = center.X - dirX * extent;
        double startZ = center.Z - dirZ * extent;
        double endX = center.X + dirX * extent;
        double endZ = center.Z + dirZ * extent;
        double y = center.Y;

        // Corners go start-minus, start-plus, end-plus, end-minus, so consecutive corners trace
        // the quad's outline in order.
        into[0] = new Point3(startX - normX, y - normY, startZ - normZ);
        into[1] = new Point3(startX + normX, y + normY, startZ + normZ);
        into[2] = new Point3(endX + normX, y + normY, endZ + normZ);
        into[3] = new Point3(endX - normX, y - normY, endZ - normZ);
    }
}
