// Stand-in for UnityEngine's terrain and physics: terrain tiles whose heights the host sets, the
// collider shapes the plug-in reads, and Physics.RaycastAll against the colliders' world bounds.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine;

public sealed class TerrainData : Object
{
    private readonly float[,] _heights = new float[33, 33];

    /// <summary>Width, highest height and length of the tile, in world units.</summary>
    public Vector3 size { get; set; } = new(1000f, 600f, 1000f);

    /// <summary>Samples per side.</summary>
    public int heightmapResolution => _heights.GetLength(0);

    /// <summary>Heights as fractions of size.y, indexed [z, x], written from (xBase, yBase) on.</summary>
    public void SetHeights(int xBase, int yBase, float[,] heights)
    {
        for (var z = 0; z < heights.GetLength(0); z++)
            for (var x = 0; x < heights.GetLength(1); x++)
                _heights[yBase + z, xBase + x] = heights[z, x];
    }

    /// <summary>The bilinear height, in world units, at fractions (x, y) of the tile's width and length.</summary>
    public float GetInterpolatedHeight(float x, float y)
    {
        var last = heightmapResolution - 1;
        float fx = Math.Clamp(x, 0f, 1f) * last, fz = Math.Clamp(y, 0f, 1f) * last;
        int x0 = Math.Min((int)fx, last - 1), z0 = Math.Min((int)fz, last - 1);
        float tx = fx - x0, tz = fz - z0;
        var near = _heights[z0, x0] * (1 - tx) + _heights[z0, x0 + 1] * tx;
        var far = _heights[z0 + 1, x0] * (1 - tx) + _heights[z0 + 1, x0 + 1] * tx;
        return (near * (1 - tz) + far * tz) * size.y;
    }
}

public sealed class Terrain : Behaviour
{
    public TerrainData terrainData { get; set; } = new();

    public static Terrain[] activeTerrains => FindObjectsOfType<Terrain>().Where(t => t.enabled).ToArray();

    /// <summary>The height at a world point, relative to the tile's own position.</summary>
    public float SampleHeight(Vector3 worldPosition)
    {
        var local = worldPosition - transform.position;
        var size = terrainData.size;
        return terrainData.GetInterpolatedHeight(local.x / size.x, local.z / size.z);
    }
}

public class Collider : Component
{
    public bool enabled { get; set; } = true;
    public bool isTrigger { get; set; }

    /// <summary>The shape's own box, in its local space; false for a shape without one.</summary>
    internal virtual bool LocalBox(out Vector3 lo, out Vector3 hi)
    {
        lo = hi = default;
        return false;
    }

    /// <summary>The world-axis box around the shape's eight corners.</summary>
    internal bool WorldBox(out Vector3 min, out Vector3 max)
    {
        min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
        max = -min;
        if (!LocalBox(out var lo, out var hi)) return false;
        for (var i = 0; i < 8; i++)
        {
            var w = transform.TransformPoint(new Vector3((i & 1) == 0 ? lo.x : hi.x, (i & 2) == 0 ? lo.y : hi.y, (i & 4) == 0 ? lo.z : hi.z));
            min = new Vector3(Math.Min(min.x, w.x), Math.Min(min.y, w.y), Math.Min(min.z, w.z));
            max = new Vector3(Math.Max(max.x, w.x), Math.Max(max.y, w.y), Math.Max(max.z, w.z));
        }
        return true;
    }
}

public sealed class BoxCollider : Collider
{
    public Vector3 center { get; set; }
    public Vector3 size { get; set; } = Vector3.one;

    internal override bool LocalBox(out Vector3 lo, out Vector3 hi)
    {
        lo = center - size * 0.5f;
        hi = center + size * 0.5f;
        return true;
    }
}

public sealed class SphereCollider : Collider
{
    public Vector3 center { get; set; }
    public float radius { get; set; } = 0.5f;

    internal override bool LocalBox(out Vector3 lo, out Vector3 hi)
    {
        lo = center - Vector3.one * radius;
        hi = center + Vector3.one * radius;
        return true;
    }
}

public sealed class CapsuleCollider : Collider
{
    public Vector3 center { get; set; }
    public float radius { get; set; } = 0.5f;
    public float height { get; set; } = 2f;
    /// <summary>0, 1 or 2: the capsule runs along X, Y or Z.</summary>
    public int direction { get; set; } = 1;

    internal override bool LocalBox(out Vector3 lo, out Vector3 hi)
    {
        var along = Math.Max(height * 0.5f, radius);
        var half = new Vector3(direction == 0 ? along : radius, direction == 1 ? along : radius, direction == 2 ? along : radius);
        lo = center - half;
        hi = center + half;
        return true;
    }
}

public sealed class MeshCollider : Collider
{
    public Mesh? sharedMesh { get; set; }

    internal override bool LocalBox(out Vector3 lo, out Vector3 hi)
    {
        lo = sharedMesh?.bounds.min ?? default;
        hi = sharedMesh?.bounds.max ?? default;
        return sharedMesh is not null;
    }
}

public struct RaycastHit
{
    public Collider collider { get; internal set; }
    public Vector3 point { get; internal set; }
}

public static class Physics
{
    /// <summary>Every enabled collider of an active object whose world bounds the ray meets within maxDistance.</summary>
    public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance)
    {
        var ray = new Ray(origin, direction);
        var hits = new List<RaycastHit>();
        foreach (var collider in Object.FindObjectsOfType<Collider>())
        {
            if (!collider.enabled || !collider.WorldBox(out var min, out var max)) continue;
            if (Enter(ray, min, max, out var t) && t <= maxDistance)
                hits.Add(new RaycastHit { collider = collider, point = ray.GetPoint(t) });
        }
        return hits.ToArray();
    }

    // The slab test: the ray enters the box where it has crossed the near plane on every axis.
    private static bool Enter(Ray ray, Vector3 min, Vector3 max, out float enter)
    {
        float near = 0f, far = float.MaxValue;
        float[] o = { ray.origin.x, ray.origin.y, ray.origin.z }, d = { ray.direction.x, ray.direction.y, ray.direction.z };
        float[] lo = { min.x, min.y, min.z }, hi = { max.x, max.y, max.z };
        for (var i = 0; i < 3; i++)
        {
            if (Math.Abs(d[i]) < 1e-9f)
            {
                if (o[i] < lo[i] || o[i] > hi[i]) { enter = 0f; return false; }
                continue;
            }
            float t0 = (lo[i] - o[i]) / d[i], t1 = (hi[i] - o[i]) / d[i];
            near = Math.Max(near, Math.Min(t0, t1));
            far = Math.Min(far, Math.Max(t0, t1));
        }
        enter = near;
        return near <= far;
    }
}
