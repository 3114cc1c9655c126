using System;
using System.Collections.Generic;
using AskaGridLock.Core.Laser;
using UnityEngine;

namespace AskaGridLock;

/// <summary>
/// Lays a laser's 2D segment over the terrain as a polyline, for the stationary scan and the
/// overlay.
/// </summary>
internal static class LineDraper
{
    /// <summary>
    /// Samples every half metre, so a line follows the ground's rises and dips between its ends.
    /// </summary>
    private const float SampleSpacing = 0.5f;

    /// <summary>
    /// Bounds the points of one line: a 40 m laser at half-metre spacing takes 81.
    /// </summary>
    private const int MaxSegments = 127;

    /// <summary>
    /// Lifted a little off the surface, so a line on the ground is not hidden inside it.
    /// </summary>
    private const float Lift = 0.03f;

    /// <summary>
    /// Refills <paramref name="into"/> with the draped points of <paramref name="laser"/>. A line
    /// never rises above the structure's floor, so <paramref name="topY"/> does not move it.
    /// </summary>
    internal static void Drape(Segment2D laser, float floorY, float topY, float heightLimit, List<Vector3> into)
    {
        into.Clear();
        int segments = Math.Clamp((int)Math.Ceiling(laser.Length / SampleSpacing), 1, MaxSegments);
        for (int i = 0; i <= segments; i++)
        {
            double t = (double)i / segments;
            float x = (float)(laser.AX + (laser.BX - laser.AX) * t);
            float z = (float)(laser.AZ + (laser.BZ - laser.AZ) * t);
            into.Add(new Vector3(x, HeightAt(x, z, floorY, heightLimit), z));
        }
    }

    /// <summary>
    /// The structure's floor while it stands on the ground or hovers at most
    /// <paramref name="heightLimit"/> above it; otherwise the ground itself. Where no ground is
    /// found, the floor.
    /// </summary>
    internal static float HeightAt(float x, float z, float floorY, float heightLimit)
    {
        if (!TerrainHeight.TrySample(x, z, out float ground))
        {
            return floorY + Lift;
        }
        return (floorY >= ground && floorY - ground <= heightLimit ? floorY : ground) + Lift;
    }
}
