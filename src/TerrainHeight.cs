/*
 * Finds the ground height at a world x/z point. TrySample refreshes a cached copy of the active
 * terrain tiles at most once a second. It returns the height from the first tile whose horizontal
 * rectangle contains the point; otherwise it falls back to a downward raycast. Exceptions are
 * logged once and make the call return false.
 */
using System;
using UnityEngine;

namespace AskaGridLock;

/// <summary>
/// Terrain-height sampling from the active terrain tiles, with a raycast fallback. Returns false when no height
/// could be found.
/// </summary>
internal static class TerrainHeight
{
    private struct Tile
    {
        internal Terrain Terrain;
        internal float X;
        internal float Y;
        internal float Z;
        internal float SizeX;
        internal float SizeZ;
    }

    /// <summary>
    /// Seconds of unscaled time after which the tile list is rebuilt on the next sample.
    /// </summary>
    private const float ReacquireInterval = 1f;
    /// <summary>
    /// Rays start at y 200 and travel 400 units down, so only surfaces between y 200 and y -200 can
    /// be hit.
    /// </summary>
    private const float RaycastStartY = 200f;
    private const float RaycastMaxDistance = 400f;

    private static Tile[] _tiles = Array.Empty<Tile>();
    private static int _tileCount;
    /// <summary>
    /// Together with _acquired being false, this forces an Acquire on the first sample.
    /// </summary>
    private static float _lastAcquire = -999f;
    private static bool _acquired;
    private static bool _failureLogged;

    internal static bool TrySample(float x, float z, out float y)
    {
        y = 0f;
        try
        {
            float now = UnityEngine.Time.unscaledTime;
            if (!_acquired || now - _lastAcquire > ReacquireInterval) { Acquire(); _lastAcquire = now; }
            for (int i = 0; i < _tileCount; i++)
            {
                ref var tile = ref _tiles[i];
                // Bounds are inclusive, so a point on a shared edge is taken by whichever tile was
                // listed first.
                if (x < tile.X || x > tile.X + tile.SizeX || z < tile.Z || z > tile.Z + tile.SizeZ) continue;
                var terrain = tile.Terrain;
                // A terrain destroyed since the last Acquire is skipped, and the search continues
                // with the next tile.
                if (terrain == null) continue;
                // SampleHeight is relative to the terrain's own position, hence the added tile.Y.
                // Example: a tile at y 10 sampling 5 yields 15.
                y = terrain.SampleHeight(new Vector3(x, tile.Y, z)) + tile.Y;
                return true;
            }
            // Fallback: raycast against collider geometry.
            return TryRaycast(x, z, out y);
        }
        catch (Exception ex) { LogOnce(nameof(TrySample), ex); return false; }
    }

    private static void Acquire()
    {
        _acquired = true;
        _tileCount = 0;
        var terrains = Terrain.activeTerrains;
        int count = terrains?.Length ?? 0;
        // The array only grows and is reused across refreshes; _tileCount marks how many slots are
        // valid.
        if (_tiles.Length < count) _tiles = new Tile[count];
        for (int i = 0; i < count; i++)
        {
            var terrain = terrains![i];
            if (terrain == null) continue;
            var data = terrain.terrainData;
            if (data == null) continue;
            var origin = terrain.transform.position;
            var size = data.size;
            _tiles[_tileCount++] = new Tile { Terrain = terrain, X = origin.x, Y = origin.y, Z = origin.z, SizeX = size.x, SizeZ = size.z };
        }
        // Unused slots have their terrain reference cleared so they no longer hold terrains that
        // are gone.
        for (int i = _tileCount; i < _tiles.Length; i++) _tiles[i].Terrain = null;
    }

    /// <summary>
    /// Fallback sampler: the highest hit on an object carrying a Terrain component; if there is none, the highest
    /// hit of any collider.
    /// </summary>
    private static bool TryRaycast(float x, float z, out float y)
    {
        y = 0f;
        var hits = Physics.RaycastAll(new Vector3(x, RaycastStartY, z), Vector3.down, RaycastMaxDistance);
        int count = hits?.Length ?? 0;
        bool found = false;
        float preferred = float.NegativeInfinity;
        bool any = false;
        float highest = float.NegativeInfinity;
        for (int i = 0; i < count; i++)
        {
            var hit = hits![i];
            var collider = hit.collider;
            if (collider == null) continue;
            float hitY = hit.point.y;
            // A terrain hit wins over any higher non-terrain hit. Example: a roof at 12 over
            // terrain at 3 gives 3.
            if (collider.gameObject.GetComponent<Terrain>() != null)
            {
                if (!found || hitY > preferred) { found = true; preferred = hitY; }
            }
            // The highest hit of any collider is kept as a second choice for when no terrain
            // object was hit.
            if (!any || hitY > highest) { any = true; highest = hitY; }
        }
        if (found) { y = preferred; return true; }
        if (any) { y = highest; return true; }
        return false;
    }

    private static void LogOnce(string where, Exception ex)
    {
        // The flag is static, so only the first failure in the process is logged.
        if (_failureLogged) return;
        _failureLogged = true;
        Plugin.Log.LogError($"[GridLock][laser] TerrainHeight.{where} threw (logged once, fail-open): {ex}");
    }
}
