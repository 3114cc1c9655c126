/*
 * Defines WorldFootprint, a value pairing a structure's 2D footprint with its floor and top
 * heights and its pivot. Also defines NeighbourPosts, which gathers the horizontal positions of
 * Anchor components on structures around a world point. FindNear refreshes a cached settlement
 * list at most once a second and asks each settlement for structures within a search radius of at
 * least 8 units. It then keeps anchors within the requested horizontal radius, merging points
 * closer than 0.05. A throw is logged once and returns whatever points were gathered before it.
 */
using System;
using System.Collections.Generic;
using AskaGridLock.Core.Laser;
using SSSGame;
using UnityEngine;

namespace AskaGridLock;

/// <summary>2D footprint plus the structure's floor/top Y and pivot X/Z.</summary>
internal readonly struct WorldFootprint
{
    internal Footprint2D Footprint { get; }
    internal float FloorY { get; }
    internal float TopY { get; }
    internal float PivotX { get; }
    internal float PivotZ { get; }

    internal WorldFootprint(Footprint2D footprint, float floorY, float topY, float pivotX, float pivotZ)
    {
        Footprint = footprint; FloorY = floorY; TopY = topY; PivotX = pivotX; PivotZ = pivotZ;
    }
}
internal static class NeighbourPosts
{
    private static Settlement[]? _settlements;
    private const float ReacquireInterval = 1f;
    /// <summary>
    /// Compared in squared form (0.0025) by AddUnique.
    /// </summary>
    private const double DedupeEps = 0.05;

    private static bool _failureLogged;
    private static float _lastAcquire = -999f;

        /// <summary>
        /// Anchor points of nearby structures within `radius` (horizontal distance, world units). Points closer
        /// than ~0.05 units are deduplicated. Empty on any Unity/IL2CPP failure (fail-open).
        /// </summary>
        internal static List<(double X, double Z)> FindNear(Vector3 world, double radius)
        {
            var result = new List<(double X, double Z)>();
            try
            {
                // A zero or negative radius returns an empty list without touching the
                // settlements.
                if (radius <= 0.0) return result;
                float rangeF = (float)radius;
                // Squared distances are compared so no square root is needed.
                float radiusSq = rangeF * rangeF;
                // Settlements are re-acquired at most once a second, so one created after the first scan is still found.
                float now = UnityEngine.Time.unscaledTime;
                if (_settlements == null || now - _lastAcquire > ReacquireInterval)
                {
                    _settlements = Settlement.FindObjectsOfType<Settlement>();
                    _lastAcquire = now;
                }
                if (_settlements == null) return result;
                // Search at least 8 world units; anchors are then filtered by the requested radius.
                float searchRadius = rangeF < 8f ? 8f : rangeF;
                for (int si = 0; si < _settlements.Length; si++)
                {
                    var stl = _settlements[si];
                    if (stl == null) continue;
                    // A new list is allocated for each settlement on every call.
                    var structures = new Il2CppSystem.Collections.Generic.List<Structure>();
                    var center = world;
                    float range = searchRadius;
                    stl.FindStructuresInRange(ref center, ref range, structures, null);
                    int sc = structures != null ? structures.Count : 0;
                    for (int i = 0; i < sc; i++)
                    {
                        var str = structures![i];
                        if (str == null) continue;
                        // Passing true includes anchors on inactive child objects.
                        var anchors = str.GetComponentsInChildren<Anchor>(true);
                        int ac = anchors != null ? anchors.Length : 0;
                        for (int j = 0; j < ac; j++)
                        {
                            var an = anchors![j];
                            if (an == null) continue;
                            var p = an.transform.position;
                            // Accept only anchors within radiusSq, by horizontal distance.
                            float dxA = p.x - world.x, dzA = p.z - world.z;
                            // Height is ignored; only the x/z distance counts.
                            if (dxA * dxA + dzA * dzA > radiusSq) continue;
                            AddUnique(result, p.x, p.z);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (!_failureLogged) { _failureLogged = true; Plugin.Log.LogError($"[GridLock] NeighbourPosts.FindNear threw (logged once, fail-open): {ex}"); }
            }
            return result;
        }

        private static void AddUnique(List<(double X, double Z)> list, double x, double z)
        {
            for (int i = 0; i < list.Count; i++)
            {
                double dx = list[i].X - x, dz = list[i].Z - z;
                // The first point seen is kept, and a later one at distance 0.05 or less is
                // dropped. Each insert scans the whole list.
                if (dx * dx + dz * dz <= DedupeEps * DedupeEps) return;
            }
            list.Add((x, z));
        }

        /// <summary>Drops the cached settlement list.</summary>
        internal static void Reset()
        {
            _settlements = null;
            // With the list null, the next FindNear fetches the settlements again regardless of
            // the timestamp.
            _lastAcquire = -999f;
        }
}
