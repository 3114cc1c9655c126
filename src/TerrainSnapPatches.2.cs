/*
 * Snaps the start point of the dynamic-dimensions placement tool to the grid cell on x and z,
 * after the game's ray-change and validation handlers run. The height, later points and other
 * stages are left as the game set them. The point and its marker move together, and only the first
 * failure is logged.
 */
using System;
using HarmonyLib;
using SSSGame;
using UnityEngine;
namespace AskaGridLock;
internal static class TerrainSnapPatches
{
    private static bool _snapFailureLogged;
    internal static void Arm(Harmony harmony)
    {
        var snap = new HarmonyMethod(typeof(TerrainSnapPatches), nameof(RayPostfix));
        var t = typeof(DynamicDimensionsPlacementTool);
        // The ray hook is required; the validation hook is bound only if the type declares it.
        ArmDeclared(harmony, t, "_OnBuildRayChanged", new[] { typeof(Ray) }, required: true, postfix: snap);
        ArmDeclared(harmony, t, "_ValidatePlacement", new[] { typeof(bool) }, required: false, postfix: snap);
    }
    private static void RayPostfix(DynamicDimensionsPlacementTool __instance) => Apply(__instance);
    private static void Apply(DynamicDimensionsPlacementTool __instance)
    {
        try
        {
            if (__instance == null) return;
            if (!GridLockConfig.Enabled) return;
            if (!GridLockConfig.SnapTerrain) return;
            if (!SessionState.IsLocalPlacementTool(__instance)) return;
            if (!IsStartPoint(__instance)) return;
            var seg = __instance._dynamicPlacement;
            if (seg == null) return;
            var points = seg.points;
            if (points == null || points.Length < 1) return;
            PointPlacement start = points[0];
            if (start == null) return;
            var grid = GridLockConfig.Grid;
            var p = start.position;
            // No raw value is cached here, so each call rounds whatever the game wrote. Rounding
            // an already-snapped value leaves it unchanged. For example, with cell 2, x 5.1
            // becomes 6.
            double x = AskaGridLock.Core.SnapMath.SnapAxis(p.x, grid.Cell);
            double z = AskaGridLock.Core.SnapMath.SnapAxis(p.z, grid.Cell);
            var snapped = new Vector3((float)x, p.y, (float)z);
            start.position = snapped;
            var marker = __instance._marker;
            // The marker is moved with the point so the visible marker matches the snapped start.
            if (marker != null) marker.transform.position = snapped;
        }
        catch (Exception ex)
        {
            if (!_snapFailureLogged)
            {
                _snapFailureLogged = true;
                Plugin.Log.LogError($"[GridLock] terrain snap postfix threw (logged once, fail-open): {ex}");
            }
        }
    }
    // Only the tool's start-point stage is snapped.
    private static bool IsStartPoint(DynamicDimensionsPlacementTool inst)
    {
        try
        {
            var stage = inst._currentStage;
            // The stage is matched by its exact name text. Any exception counts as not the start
            // point.
            return stage.ToString() == "StartPoint";
        }
        catch { return false; }
    }
    private static void ArmDeclared(Harmony harmony, Type type, string name,
        Type[] parameters, bool required, HarmonyMethod prefix = null, HarmonyMethod postfix = null)
    {
        // Only the message differs from the anchor-tool version; the same shared helper binds the
        // method.
        string consequence = required
            ? "the terrain snap patch cannot bind it."
            : "is not declared here - skipped.";
        PatchArming.ArmDeclared(harmony, type, name, parameters, required, consequence, prefix, postfix);
    }
}
