using System;
using AskaGridLock.Core;
using SandSailorStudio.TerrainTools;
using SSSGame;
using UnityEngine;
using HarmonyLib;

namespace AskaGridLock;

// Hook site: SSSGame.SplinePlacementTool, which places roads and fences. Its
// _OnBuildRayChanged places the point the player is moving.
//
// To snap, the postfix reads the position that the handler just wrote and snaps it.
// It writes the new position back through SetPosition(int, Vector3). Then it calls
// __instance._ValidatePlacement() again, so that the placement's validity is
// computed again for the new position.
//
// The maximum segment length is read from the road's own template when placement
// begins. It is not hard-coded.
internal static class RoadSnapPatches
{
    /// <summary>
    /// _currentMode is compared as an int. Mode 0 is the spline-drawing mode, the only one that is
    /// snapped.
    /// </summary>
    private const int PlaceMode = 0;

    // This only avoids writing an identical position back. 0.0001 m is 100 micro-metres.
    private const float WriteEps = 0.0001f;

    // Two postfixes: one on the build ray and one on Begin, which resolves the template.
    internal static void Arm(Harmony harmony)
    {
        var type = typeof(SplinePlacementTool);
        ArmDeclared(harmony, type, nameof(SplinePlacementTool._OnBuildRayChanged), new[] { typeof(Ray) }, postfix: new HarmonyMethod(typeof(RoadSnapPatches), nameof(RayPostfix)));
        ArmDeclared(harmony, type, nameof(SplinePlacementTool.Begin), new[] { typeof(StructurePreviewData) }, postfix: new HarmonyMethod(typeof(RoadSnapPatches), nameof(BeginPostfix)));
    }

    // These are resolved on Begin and read in the ray postfix. NaN means that no
    // road is in progress, or that the road's template could not be read. The cap
    // varies per building, so it is read from the template that is in use.
    private static float _maxSegmentLength = float.NaN;
    private static SplineStructureTemplate? _template;

    /// <summary>
    /// These flags are static and never reset, so each message is logged at most once per process,
    /// not once per frame.
    /// </summary>
    private static bool _snapFailureLogged;
    private static bool _beginFailureLogged;
    private static bool _templateMissingLogged;
    private static bool _heightMissingLogged;

    private static void BeginPostfix(StructurePreviewData previewData)
    {
        // The reset comes first. If the reads below throw, the NaN cap leaves this road unsnapped
        // instead of reusing the previous road's cap.
        _maxSegmentLength = float.NaN;
        _template = null;
        // Anything left over from the previous road is cleared. The ray starts clean.
        RoadLaserSource.Begin();
        try
        {
            // Only spline previews (roads and fences) pass the TryCast. Any null along
            // the way means no template, so the road is not snapped.
            var splinePreview = previewData?.TryCast<SplineStructurePreviewData>();
            var template = splinePreview?.splineLayoutState?.SplineLayout?._structureTemplate;
            _template = template;
            if (template is not null)
            {
                // This is the per-building cap handed to RoadSnap.Choose for every snapped point
                // of this road.
                _maxSegmentLength = template.maxSegmentLength;
            }
            else if (!_templateMissingLogged)
            {
                _templateMissingLogged = true;
                Plugin.Log.LogWarning("[GridLock] road tool has no template at Begin (logged once) - this road is not snapped.");
            }
        }
        catch (Exception ex)
        {
            if (!_beginFailureLogged)
            {
                _beginFailureLogged = true;
                Plugin.Log.LogError($"[GridLock] road Begin postfix threw (logged once, fail-open): {ex}");
            }
        }
    }

    // A cached delegate, not a new one per ray.
    private static readonly Func<double, double, double> HeightAt = TerrainHeight;

    // This runs for the local player's tool only, and only in spline-drawing mode.
    // moveIndex is _movePointIndex: the point being moved. The pinned point is the
    // anchor and is never moved. If any read fails, the road is left unsnapped.
    private static void RayPostfix(SplinePlacementTool __instance)
    {
        try
        {
            if (__instance == null || !SessionState.IsLocalPlacementTool(__instance))
            {
                return; // another player's road gets no grid lines
            }
            // Any other mode also clears the laser, so it never shows the last road's anchor.
            if ((int)__instance._currentMode != PlaceMode)
            {
                // In any other mode the laser must not keep the last road's anchor.
                RoadLaserSource.Clear();
                return;
            }
            var move = __instance._movePointIndex;
            var placement = __instance._placement;
            if (placement is null || placement.points is null)
            {
                RoadLaserSource.Clear();
                return;
            }
            Snap(__instance, placement, move);
            // This runs after the snap, so the laser shows where the snapped point ends up.
            if (GridLockConfig.LaserEnabled && _template != null)
            {
                // The laser is drawn at the template's width. Without a template no laser is
                // published.
                RoadLaserSource.Publish(placement, move, _template.width);
            }
        }
        catch (Exception ex)
        {
            // The error is logged only once, not every frame. The road is left unsnapped.
            if (!_snapFailureLogged)
            {
                _snapFailureLogged = true;
                Plugin.Log.LogError($"[GridLock] road snap postfix threw (logged once, fail-open): {ex}");
            }
        }
    }

    private static void Snap(SplinePlacementTool __instance, PolyLinePlacement placement, int move)
    {
        if (!GridLockConfig.Enabled || !GridLockConfig.SnapRoads)
        {
            return;
        }
        // Holding the free-move key leaves the point where the player put it.
        if (GridLockConfig.FreeMoveHeld)
        {
            return;
        }
        if (float.IsNaN(_maxSegmentLength))
        {
            return; // no template read - a road whose cap we could not learn is never snapped
        }
        var pinned = __instance._pinnedPointIndex;
        // Only a real point that is not the anchor may be moved. Out-of-range indices are left
        // alone.
        if (move < 0 || move == pinned || move >= placement.points.Count)
        {
            return;
        }

        var current = placement.GetPosition(move);

        // The anchor is the pinned point, if there is one.
        (double X, double Y, double Z)? anchor = null;
        // A negative or out-of-range pinned index means there is no anchor, and Choose then gets
        // null.
        if (pinned >= 0 && pinned < placement.points.Count)
        {
            var p = placement.GetPosition(pinned);
            anchor = (p.x, p.y, p.z);
        }
        // Only x and z come from the grid. The height is taken from the terrain at the snapped
        // spot, so the point sits on the ground.
        var (x, z) = RoadSnap.Choose(current.x, current.z, anchor, GridLockConfig.Grid.Cell, _maxSegmentLength, HeightAt);
        var y = TerrainHeight(x, z);
        if (double.IsNaN(y))
        {
            if (!_heightMissingLogged)
            {
                _heightMissingLogged = true;
                Plugin.Log.LogWarning("[GridLock] no terrain height at a snapped road point (logged once) - the point is left unsnapped.");
            }
            return;
        }

        var snapped = new Vector3((float)x, (float)y, (float)z);
        // The check compares squared lengths, which avoids a square root: 0.0001 m squared is 1e-8
        // m².
        if ((snapped - current).sqrMagnitude <= WriteEps * WriteEps)
        {
            return; // already on every line - leave the point alone
        }

        // SetPosition must come before the new _ValidatePlacement call, or validity would be
        // judged on the old position.
        placement.SetPosition(move, snapped);

        // Validity is computed again for the written position. The base pass ran
        // before this write.
        __instance._ValidatePlacement();
    }

    // The terrain height at (x, z), or NaN when no terrain is there.
    private static double TerrainHeight(double x, double z)
    {
        // The probe starts at y 0. Its y is read only when SnapToTerrain returns true.
        var probe = new Vector3((float)x, 0f, (float)z);
        return TerrainSampler.SnapToTerrain(ref probe) ? probe.y : double.NaN;
    }

    /// <summary>
    /// Every road hook is required, so a missing one logs an error saying road snapping is off.
    /// </summary>
    private static void ArmDeclared(Harmony harmony, Type type, string name, Type[] parameters, HarmonyMethod postfix)
    {
        PatchArming.ArmDeclared(harmony, type, name, parameters, required: true, missingNote: "road snapping is off.", postfix: postfix);
    }
}
