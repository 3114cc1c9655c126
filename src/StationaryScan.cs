using System;
using System.Collections.Generic;
using AskaGridLock.Core.Laser;
using SSSGame;
using UnityEngine;

namespace AskaGridLock;

/// <summary>
/// Caches scanned structures keyed by their native pointer and keeps the draped grid lines of the
/// current result.
/// </summary>
internal static class StationaryScan
{
    /// <summary>One cached scanned structure.</summary>
    private sealed class Entry
    {
        internal WorldFootprint Footprint;
        internal List<Vector3>[]? Draped;
        internal bool Valid;
        internal bool Excluded;
        internal bool ExtentTested;
        internal float ReadAt;    // retry clock for invalid reads
        internal float SeenAt;    // last time the entry was seen; drives eviction
        /// <summary>
        /// Compared against _scanId to tell whether Draped is from the current scan.
        /// </summary>
        internal long ScanId;     // scan that produced Draped
    }

    private const float RetryReadInterval = 2f;     // retry interval for invalid reads
    private const float EvictInterval = 10f;        // entries unseen this long are evicted
    private const float RedrapeSweepInterval = 2f;  // minimum time between re-drape sweeps
    /// <summary>
    /// Bounds the per-frame cost: 40 result entries take 10 frames to re-drape.
    /// </summary>
    private const int RedrapePerFrame = 4;

    private static readonly Dictionary<nint, Entry> _cache = new();
    private static readonly List<WorldFootprint> _result = new();
    private static readonly List<List<Vector3>[]> _drapedResult = new();
    /// <summary>
    /// Exposes the same list object Redrape writes into, not a copy.
    /// </summary>
    internal static IReadOnlyList<List<Vector3>[]>? LastDraped => _drapedResult;

    private static Settlement[]? _settlements;
    private static bool _failureLogged;
    /// <summary>
    /// NaN means no value has been recorded yet. NaN is unequal to every value, itself included.
    /// </summary>
    private static double _drapeExtension = double.NaN;
    private static double _drapeHeightLimit = double.NaN;
    private static double _drapeCell = double.NaN;
    private static double _minHalfExtent = double.NaN;
    private static double _scanRadius = double.NaN;
    private static long _scanId;
    private static bool _scanned;
    // Reuse is keyed on a cell, not the exact point.
    private static (int X, int Z) _scanCell;
    private static int _scanVersion;
    private static float _lastScanAt;
    private static IntPtr _scanPreview;
    private static int _structureVersion;
    internal static int ResultVersion { get; private set; }

    /// <summary>
    /// Far in the past, so the first sweep is never held back by the interval.
    /// </summary>
    private static float _redrapeSweepAt = -999f;
    private static int _redrapeNext;
    private static readonly List<Entry> _resultEntries = new();
    private static readonly List<Entry> _previousEntries = new();
    private static readonly List<IntPtr> _evict = new();
    private static Il2CppSystem.Collections.Generic.List<Structure>? _found;

    /// <summary>
    /// The placed structures within the detection distance of <paramref name="at"/>, the ghost
    /// itself left out. Rescans when StationaryRescan says so or a setting that shapes the result
    /// changed; between scans it only re-drapes a few entries a frame. Fail-open: a throw keeps the
    /// last result.
    /// </summary>
    internal static IReadOnlyList<WorldFootprint> Scan(GameObject? ghost, Vector3 at, in LaserConfig laser, double cell, float now)
    {
        try
        {
            // A new cell, extension or height limit changes every guide, so each entry is draped
            // again under a new scan id.
            bool drapeChanged = cell != _drapeCell || laser.ExtensionLength != _drapeExtension
                || laser.HeightLimit != _drapeHeightLimit;
            if (drapeChanged)
            {
                _drapeCell = cell;
                _drapeExtension = laser.ExtensionLength;
                _drapeHeightLimit = laser.HeightLimit;
                _scanId++;
            }
            bool extentChanged = laser.MinFootprintHalfExtent != _minHalfExtent;
            if (extentChanged)
            {
                _minHalfExtent = laser.MinFootprintHalfExtent;
                foreach (var e in _cache.Values) e.ExtentTested = false;
            }
            var ghostPtr = ghost != null ? ghost.Pointer : IntPtr.Zero;
            var scanCell = ((int)Math.Floor(at.x / cell), (int)Math.Floor(at.z / cell));
            if (!_scanned || drapeChanged || extentChanged || laser.DetectionDistance != _scanRadius
                || ghostPtr != _scanPreview
                || StationaryRescan.Due(_scanCell, scanCell, _scanVersion, _structureVersion, _lastScanAt, now))
            {
                Rescan(ghostPtr, at, laser.DetectionDistance, cell, laser.ExtensionLength, laser.HeightLimit, now);
                _scanned = true;
                _scanCell = scanCell;
                _scanVersion = _structureVersion;
                _lastScanAt = now;
                _scanRadius = laser.DetectionDistance;
                _scanPreview = ghostPtr;
            }
            else
            {
                Redrape(cell, laser.ExtensionLength, laser.HeightLimit, now);
            }
            EvictStale(now);
        }
        catch (Exception ex)
        {
            if (!_failureLogged)
            {
                _failureLogged = true;
                Plugin.Log.LogError($"[GridLock][laser] StationaryScan.Scan threw (logged once, fail-open): {ex}");
            }
        }
        return _result;
    }

    private static void Rescan(IntPtr ghostPtr, Vector3 at, double radius, double cell, double extensionLength,
        double heightLimit, float now)
    {
        _previousEntries.Clear();
        _previousEntries.AddRange(_resultEntries);
        _resultEntries.Clear();
        _result.Clear();
        _drapedResult.Clear();
        if (AcquireSettlements())
        {
            _found ??= new Il2CppSystem.Collections.Generic.List<Structure>();
            for (int si = 0; si < _settlements!.Length; si++)
            {
                var settlement = _settlements[si];
                if (settlement == null) continue;
                _found.Clear();
                var center = at;
                float range = (float)radius;
                settlement.FindStructuresInRange(ref center, ref range, _found, null);
                for (int i = 0; i < _found.Count; i++) AddToResult(_found[i], ghostPtr, cell, extensionLength, heightLimit, now);
            }
        }
        // Holders of the old result rebuild only when the entries themselves changed.
        if (!SameEntries(_resultEntries, _previousEntries)) ResultVersion++;
    }

    private static void AddToResult(Structure str, IntPtr ghostPtr, double cell, double extensionLength,
        double heightLimit, float now)
    {
        if (str == null) return;
        var go = str.gameObject;
        if (go == null || go.Pointer == ghostPtr) return;
        if (!_cache.TryGetValue(str.Pointer, out var e))
        {
            e = new Entry { ReadAt = float.NegativeInfinity };
            _cache[str.Pointer] = e;
        }
        e.SeenAt = now;
        // A placed structure does not move, so one good read serves until it is removed. A failed
        // read is retried every RetryReadInterval.
        if (!e.Valid && now - e.ReadAt >= RetryReadInterval)
        {
            e.ReadAt = now;
            e.Valid = FootprintReader.TryRead(go, out e.Footprint);
        }
        if (!e.Valid) return;
        if (!e.ExtentTested)
        {
            e.ExtentTested = true;
            e.Excluded = ExclusionReason(str) != null || IsBelowMinExtent(e.Footprint.Footprint, _minHalfExtent);
        }
        if (e.Excluded) return;
        if (e.Draped == null || e.ScanId != _scanId)
        {
            e.Draped = Drape(e.Footprint, cell, extensionLength, heightLimit, e.Draped);
            e.ScanId = _scanId;
        }
        _resultEntries.Add(e);
        _result.Add(e.Footprint);
        _drapedResult.Add(e.Draped);
    }

    /// <summary>Drops the cached entry of a removed structure and bumps the structure version.</summary>
    internal static void OnStructureRemoved(IntPtr structure)
    {
        _cache.Remove(structure);
        _structureVersion++;
    }

    private static bool AcquireSettlements()
    {
        bool destroyed = _settlements == null;
        // Destroyed Unity objects compare equal to null. Any destroyed settlement forces a fresh
        // lookup.
        for (int i = 0; !destroyed && i < _settlements!.Length; i++) destroyed = _settlements[i] == null;
        if (destroyed) _settlements = Settlement.FindObjectsOfType<Settlement>();
        return _settlements != null;
    }

    /// <summary>Re-builds the segment geometry of cached entries at the current settings. A sweep starts at most every
    /// 2 s and handles only a few entries per frame.</summary>
    private static void Redrape(double cell, double extensionLength, double heightLimit, float now)
    {
        if (_redrapeNext >= _resultEntries.Count)
        {
            if (now - _redrapeSweepAt < RedrapeSweepInterval) return;
            _redrapeSweepAt = now;
            _redrapeNext = 0;
        }
        int end = Math.Min(_redrapeNext + RedrapePerFrame, _resultEntries.Count);
        while (_redrapeNext < end)
        {
            var e = _resultEntries[_redrapeNext];
            if (e.Valid && !e.Excluded)
            {
                e.Draped = Drape(e.Footprint, cell, extensionLength, heightLimit, e.Draped);
                // _drapedResult is indexed in step with _resultEntries, so both lists must keep
                // the same order and length.
                _drapedResult[_redrapeNext] = e.Draped;
            }
            _redrapeNext++;
        }
    }

    /// <summary>Identity comparison only — entries are reference objects.</summary>
    private static bool SameEntries(List<Entry> a, List<Entry> b)
    {
        if (a.Count != b.Count) return false;
        for (int i = 0; i < a.Count; i++) if (!ReferenceEquals(a[i], b[i])) return false;
        return true;
    }

    internal static void Reset()
    {
        _settlements = null;
        _minHalfExtent = double.NaN;
        _scanned = false;
        _cache.Clear();
        _result.Clear();
        _drapedResult.Clear();
        _resultEntries.Clear();
        _redrapeNext = 0;
        // Bumped so holders of the old result see that it changed.
        ResultVersion++;
    }

    /// <summary>Drapes the grid lines of a footprint, reusing the given lists when the line count matches.</summary>
    private static List<Vector3>[]? Drape(
        WorldFootprint footprint, double cell, double extensionLength, double heightLimit, List<Vector3>[]? reuse)
    {
        var lines = GridReference.LinesFor(
            footprint.Footprint, footprint.PivotX, footprint.PivotZ, cell, extensionLength);
        // A footprint with no grid lines yields null, not an empty array.
        if (lines.Length == 0) return null;
        // The old array is reused only at the same line count. Its inner lists are refilled in
        // place.
        var result = reuse != null && reuse.Length == lines.Length
            ? reuse
            : new List<Vector3>[lines.Length];
        for (int i = 0; i < lines.Length; i++)
        {
            result[i] ??= new List<Vector3>(32);
            LineDraper.Drape(
                lines[i].Laser, footprint.FloorY, footprint.TopY, (float)heightLimit, result[i]);
        }
        return result;
    }

    /// <summary>Structures built into a parent structure and flag-named structures get no grid.</summary>
    private static string? ExclusionReason(Structure str)
    {
        // Each probe has its own try, so a throwing Parent read still lets the name check run. A
        // probe that throws counts as no reason.
        try { if (str.Parent != null) return "built into a parent structure"; } catch { }
        try
        {
            var go = str.gameObject;
            var name = go != null ? go.name : null;
            // Case-insensitive substring match, so any name containing "flag" in any casing is
            // excluded.
            if (!string.IsNullOrEmpty(name) && name.IndexOf("flag", StringComparison.OrdinalIgnoreCase) >= 0) return "name contains \"flag\"";
        }
        catch { }
        return null;
    }

    /// <summary>Both horizontal half-extents must be strictly below the minimum.</summary>
    private static bool IsBelowMinExtent(Footprint2D footprint, double minHalfExtent)
        => footprint.HalfX < minHalfExtent && footprint.HalfZ < minHalfExtent;

    private static void EvictStale(float now)
    {
        _evict.Clear();
        // Keys are collected first because removing from a Dictionary while enumerating it throws.
        foreach (var kv in _cache) if (now - kv.Value.SeenAt > EvictInterval) _evict.Add(kv.Key);
        for (int i = 0; i < _evict.Count; i++) _cache.Remove(_evict[i]);
        _evict.Clear();
    }
}
