using System;
using System.Collections.Generic;
using AskaGridLock.Core.Laser;
using UnityEngine;

namespace AskaGridLock;

/// <summary>
/// Draws the alignment lasers every frame while a build ghost is live: the ghost's edge lasers,
/// the guides of the placed structures around it, green where an edge lines up with a guide, red
/// snap crosses around it, and the lasers of a road being laid. Every line is draped on the
/// terrain. It also publishes the ghost's footprint and the guides for the alignment snap.
/// Instance methods only (IL2CPP).
/// </summary>
public class LaserOverlay : MonoBehaviour
{
    // Halos under the core lines, the crosses over both.
    private const int HaloSortingOrder = 0;
    private const int CoreSortingOrder = 1;
    private const int CrossSortingOrder = 2;

    /// <summary>
    /// SnapCrossMesh's buffers start at 1024 centres; a fine grid with a wide radius stops here.
    /// </summary>
    private const int MaxCrosses = 1024;

    // Halo alpha is this times LaserGlowIntensity, kept to 0.05..1.
    private const float HaloAlphaPerGlow = 0.25f;
    private const float MinHaloAlpha = 0.05f;
    private const float MaxHaloAlpha = 1f;

    // LaserPulse swings the core lines' brightness by 8%, one cycle a second.
    private const float PulseDepth = 0.08f;

    private static readonly Color EdgeColor = new(0.3f, 0.85f, 1f, 0.9f);
    private static readonly Color GuideColor = new(1f, 1f, 1f, 0.6f);
    private static readonly Color AlignedColor = new(0.2f, 1f, 0.3f, 1f);
    private static readonly Color CrossColor = new(1f, 0.15f, 0.1f, 0.9f);

    private LaserLinePool _core;
    private LaserLinePool _halo;
    private SnapCrossMesh _crosses;

    /// <summary>
    /// The neighbours' guide lines, in step with the scan's result; rebuilt only when the result
    /// or the settings change, so AlignmentSnapState holds the arrays that are drawn.
    /// </summary>
    private readonly List<LaserLine[]> _guides = new();
    private int _guidesResultVersion = -1;
    private int _guidesConfigVersion = -1;

    /// <summary>The ghost's grid node and settings version the crosses were built for.</summary>
    private (long X, long Z, int Version)? _crossesKey;

    private readonly List<Vector3> _scratch = new(64);
    private float _coreWidth;
    private float _haloWidth;
    private float _haloAlpha;
    private float _pulse;
    private bool _failureLogged;

    /// <summary>
    /// Unity calls this once per frame while the component is enabled on an active object.
    /// </summary>
    private void Update()
    {
        try
        {
            Draw();
        }
        catch (Exception ex)
        {
            Hide();
            if (!_failureLogged)
            {
                _failureLogged = true;
                Plugin.Log.LogError($"[GridLock][laser] LaserOverlay.Update threw (logged once, fail-open): {ex}");
            }
        }
    }

    private void Draw()
    {
        if (!GridLockConfig.LaserEnabled)
        {
            Hide();
            return;
        }
        _core ??= new LaserLinePool(transform, "GridLockLaserCore", CoreSortingOrder);
        _halo ??= new LaserLinePool(transform, "GridLockLaserHalo", HaloSortingOrder, LaserMaterial.GetHalo(), LineTextureMode.Stretch);
        _crosses ??= new SnapCrossMesh(CrossSortingOrder);
        _core.BeginFrame();
        _halo.BeginFrame();

        var laser = GridLockConfig.Laser;
        _coreWidth = (float)laser.Thickness;
        _haloWidth = (float)(laser.Thickness * laser.HaloScale);
        _haloAlpha = Mathf.Clamp(HaloAlphaPerGlow * (float)laser.GlowIntensity, MinHaloAlpha, MaxHaloAlpha);
        _pulse = GridLockConfig.LaserPulseEnabled ? 1f + PulseDepth * Mathf.Sin(2f * Mathf.PI * Time.unscaledTime) : 1f;

        DrawRoad(laser);

        var ghost = SnapPatches.CurrentPreviewInstance();
        if (ghost == null || !FootprintReader.TryRead(ghost, out var moving))
        {
            // No live ghost: nothing of the last one stays on screen or in the snap's hands.
            AlignmentSnapState.Clear();
            HideCrosses();
            return;
        }
        DrawGhost(ghost, moving, laser);
    }

    private void DrawRoad(in LaserConfig laser)
    {
        var points = RoadLaserSource.Points;
        if (points.Count == 0) return;
        var lines = RoadLasers.LinesFor(points, RoadLaserSource.HalfWidth, laser.ExtensionLength);
        for (int i = 0; i < lines.Length; i++)
        {
            LineDraper.Drape(lines[i].Laser, RoadLaserSource.FloorY, RoadLaserSource.FloorY, (float)laser.HeightLimit, _scratch);
            AddLaser(_scratch, EdgeColor);
        }
    }

    private void DrawGhost(GameObject ghost, in WorldFootprint moving, in LaserConfig laser)
    {
        double cell = GridLockConfig.Grid.Cell;
        var at = ghost.transform.position;
        var neighbours = StationaryScan.Scan(ghost, at, laser, cell, Time.unscaledTime);
        if (StationaryScan.ResultVersion != _guidesResultVersion || GridLockConfig.Version != _guidesConfigVersion)
        {
            _guidesResultVersion = StationaryScan.ResultVersion;
            _guidesConfigVersion = GridLockConfig.Version;
            _guides.Clear();
            for (int i = 0; i < neighbours.Count; i++)
            {
                var n = neighbours[i];
                _guides.Add(GridReference.LinesFor(n.Footprint, n.PivotX, n.PivotZ, cell, laser.ExtensionLength));
            }
        }
        AlignmentSnapState.Publish(in moving, _guides);

        float heightLimit = (float)laser.HeightLimit;
        var edges = LaserGeometry.LinesOf(moving.Footprint, laser.ExtensionLength);
        for (int i = 0; i < edges.Length; i++)
        {
            LineDraper.Drape(edges[i].Laser, moving.FloorY, moving.TopY, heightLimit, _scratch);
            AddLaser(_scratch, EdgeColor);
        }

        var draped = StationaryScan.LastDraped;
        for (int i = 0; draped != null && i < draped.Count; i++)
        {
            var lines = draped[i];
            for (int j = 0; lines != null && j < lines.Length; j++) AddLaser(lines[j], GuideColor);
        }

        var matches = LaserAlignment.Find(edges, _guides, laser.Tolerance);
        for (int i = 0; i < matches.Count; i++)
        {
            LineDraper.Drape(matches[i].Green, moving.FloorY, moving.TopY, heightLimit, _scratch);
            AddLaser(_scratch, AlignedColor);
        }

        DrawCrosses(at, moving.FloorY, laser, cell);
    }

    private void DrawCrosses(Vector3 at, float floorY, in LaserConfig laser, double cell)
    {
        var key = ((long)Math.Round(at.x / cell), (long)Math.Round(at.z / cell), GridLockConfig.Version);
        if (_crossesKey == key)
        {
            // Same node, same settings: only the camera may have moved.
            _crosses.UpdateView();
            return;
        }
        _crossesKey = key;
        _crosses.Clear();
        float heightLimit = (float)laser.HeightLimit;
        var points = SnapPoints.Around(at.x, at.z, cell, laser.SnapIndicatorRadius, MaxCrosses);
        for (int i = 0; i < points.Count; i++)
        {
            float x = (float)points[i].X, z = (float)points[i].Z;
            _crosses.Add(x, LineDraper.HeightAt(x, z, floorY, heightLimit), z);
        }
        _crosses.Commit((float)(laser.SnapIndicatorSize * 0.5), (float)laser.SnapIndicatorThickness, CrossColor);
    }

    /// <summary>One laser: its core line, pulsed when LaserPulse is on, over its halo.</summary>
    private void AddLaser(List<Vector3> points, Color color)
    {
        _core.AddLine(points, new Color(color.r * _pulse, color.g * _pulse, color.b * _pulse, color.a), _coreWidth);
        if (_haloWidth > 0f)
        {
            _halo.AddLine(points, new Color(color.r, color.g, color.b, _haloAlpha), _haloWidth);
        }
    }

    private void HideCrosses()
    {
        _crosses?.Hide();
        _crossesKey = null;
    }

    private void Hide()
    {
        _core?.BeginFrame();
        _halo?.BeginFrame();
        HideCrosses();
        AlignmentSnapState.Clear();
    }
}
