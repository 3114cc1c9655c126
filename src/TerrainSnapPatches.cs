/*
 * Keeps the dynamic-dimensions placement tool on the grid. While the create stage follows the
 * build ray, the start point's X and Z snap to the cell and its yaw snaps to the rotation step,
 * and the marker mirrors both. During rotation, a prefix records the start yaw. A postfix then
 * pins the snapped yaw and swings the far point about the start by the gap between the game's new
 * yaw and the snapped one. Every pass runs only when SnapsTool agrees, and exceptions are caught
 * and logged once per path.
 */
using AskaGridLock.Core;
using SandSailorStudio.TerrainTools;
using SSSGame;
using UnityEngine;

namespace AskaGridLock;

internal static class TerrainSnapPatches
{
    /// <summary>
    /// Call this before any hook can fire. The ray and rotate handlers must bind, but the validator
    /// is optional and shares the ray postfix, so a validation pass snaps again.
    /// </summary>
    internal static void Arm(HarmonyLib.Harmony harmony)
    {
        var rayPostfix = new HarmonyLib.HarmonyMethod(
            typeof(TerrainSnapPatches), nameof(RayPostfix));
        var type = typeof(DynamicDimensionsPlacementTool);

        ArmDeclared(harmony, type, "_OnBuildRayChanged",
            new[] { typeof(Ray) }, required: true, postfix: rayPostfix);
        ArmDeclared(harmony, type, "_ValidatePlacement",
            new[] { typeof(bool) }, required: false, postfix: rayPostfix);
        // `_OnRotate` turns the placement about its start point; the postfix pins the snapped
        // yaw and swings the far point onto the matching position on the terrain.
        ArmDeclared(harmony, type, "_OnRotate", new[] { typeof(float) }, required: true,
            prefix: new HarmonyLib.HarmonyMethod(typeof(TerrainSnapPatches), nameof(RotatePrefix)),
            postfix: new HarmonyLib.HarmonyMethod(typeof(TerrainSnapPatches), nameof(RotatePostfix)));
    }

    // Captures the start point's yaw before the rotation; NaN when the pass is off.
    private static void RotatePrefix(DynamicDimensionsPlacementTool __instance,
        out float __state)
    {
        // RotatePostfix checks for NaN, so a gated-off pass, a missing start point or a throw all
        // leave the rotation to the game.
        __state = float.NaN;
        try
        {
            var start = RotatableStart(__instance);
            if (start != null)
            {
                __state = start.rotation.eulerAngles.y;
            }
        }
        catch (System.Exception e)
        {
            LogRotateFailure(e);
        }
    }

    private static void RotatePostfix(DynamicDimensionsPlacementTool __instance,
        float value, float __state)
    {
        if (float.IsNaN(__state))
        {
            return;
        }

        try
        {
            var points = __instance._dynamicPlacement.points;
            var start = points[0];
            // Show the snapped yaw on the start point and the marker, then swing the far point
            // by the difference between the game's new yaw and the snapped one.
            var snapped = ShowSnappedYaw(__instance, start);

            // The yaw is shown in any non-resize stage, but the far point is swung only during the
            // rotate stage and only when it exists.
            if (__instance._currentStage != DynamicDimensionsPlacementTool.DynamicPlacementToolStage.Rotate
                || points.Length <= 1
                || points[1] == null)
            {
                return;
            }
            var far = points[1];
            // The code takes __state + value * rotateSpeed as the yaw the game's own step
            // produced. For example, 40 + 1 * 7 = 47 against a snapped 45 gives a delta of -2, so
            // the far point turns 2 degrees back about the start.
            var angleDelta = Mathf.DeltaAngle(__state + value * __instance.rotateSpeed, snapped);
            var pivot = start.position;
            var target = pivot + Quaternion.AngleAxis(angleDelta, Vector3.up) * (far.position - pivot);
            // Rotating about the vertical axis keeps the far point's old height, so it is dropped
            // onto the terrain before it is written back.
            TerrainSampler.SnapToTerrain(ref target);
            far.position = target;
        }
        catch (System.Exception e)
        {
            LogRotateFailure(e);
        }
    }

    /// <summary>
    /// Snaps the tool's _angle, not the start point's current rotation, writes the result to the
    /// start point and the marker, and returns it in degrees for the rotate postfix.
    /// </summary>
    private static float ShowSnappedYaw(DynamicDimensionsPlacementTool inst, PointPlacement start)
    {
        var snapped = SnapMath.SnapYaw(inst._angle, GridLockConfig.Grid.RotationStep);
        var quaternion = Quaternion.Euler(0f, (float)snapped, 0f);
        start.rotation = quaternion;
        var marker = inst._marker;
        if (marker != null)
        {
            marker.transform.rotation = quaternion;
        }
        return (float)snapped;
    }

    // The start point the game rotates the placement about, or null when the pass is off,
    // the tool is in its resize stage, or there is no start point.
    private static PointPlacement RotatableStart(DynamicDimensionsPlacementTool inst)
    {
        // Excluding the resize stage means neither rotate hook touches the yaw while the placement
        // is resized.
        if (!SnapsTool(inst) || inst._currentStage == DynamicDimensionsPlacementTool.DynamicPlacementToolStage.Resize)
        {
            return null;
        }
        var placement = inst._dynamicPlacement;
        if (placement == null)
        {
            return null;
        }
        var points = placement.points;
        return points is { Length: >= 1 } ? points[0] : null;
    }

    /// <summary>
    /// Both rotate hooks share this flag, so a fault repeating every frame logs a single error for
    /// as long as the process runs.
    /// </summary>
    private static bool _rotateFailureLogged;

    private static void LogRotateFailure(System.Exception ex)
    {
        if (_rotateFailureLogged)
        {
            return;
        }
        _rotateFailureLogged = true;
        Plugin.Log.LogError(
            $"[GridLock] field rotation snap threw (logged once, fail-open): {ex}");
    }

    /// <summary>
    /// A separate flag keeps a rotation fault from hiding a later ray-snap fault, and the reverse.
    /// </summary>
    private static bool _snapFailureLogged;

    private static void RayPostfix(DynamicDimensionsPlacementTool __instance)
    {
        Apply(__instance);
    }

    private static void Apply(DynamicDimensionsPlacementTool __instance)
    {
        try
        {
            if (!SnapsTool(__instance))
            {
                return;
            }
            // Only the create stage is snapped here; other stages are left as the game sets them.
            if (__instance._currentStage != DynamicDimensionsPlacementTool.DynamicPlacementToolStage.Create)
            {
                return;
            }
            var placement = __instance._dynamicPlacement;
            if (placement == null)
            {
                return;
            }
            var points = placement.points;
            if (points is not { Length: >= 1 })
            {
                return;
            }
            var start = points[0];
            if (start == null)
            {
                return;
            }
            var grid = GridLockConfig.Grid;
            var p = start.position;
            // Only X and Z snap; Y keeps its height. With a cell of 2, x = 3.2 gives 1.6, which
            // rounds to 2 and lands on 4. The tie x = 3 also goes to 4.
            var snappedX = SnapMath.SnapAxis(p.x, grid.Cell);
            var snappedZ = SnapMath.SnapAxis(p.z, grid.Cell);
            var snappedPosition = new Vector3((float)snappedX, p.y, (float)snappedZ);
            start.position = snappedPosition;
            // The marker mirrors the start point for the on-screen preview.
            var marker = __instance._marker;
            if (marker != null)
            {
                marker.transform.position = snappedPosition;
            }
            ShowSnappedYaw(__instance, start);
        }
        catch (System.Exception ex)
        {
            if (!_snapFailureLogged)
            {
                _snapFailureLogged = true;
                Plugin.Log.LogError(
                    $"[GridLock] terrain snap postfix threw (logged once, fail-open): {ex}");
            }
        }
    }

    /// <summary>
    /// Every gate must hold: the mod is enabled, terrain snap is on, FreeMoveHeld is false and
    /// IsLocalPlacementTool accepts the tool. A null tool fails first.
    /// </summary>
    private static bool SnapsTool(DynamicDimensionsPlacementTool inst)
    {
        return inst != null && GridLockConfig.Enabled
               && GridLockConfig.SnapTerrain && !GridLockConfig.FreeMoveHeld
               && SessionState.IsLocalPlacementTool(inst);
    }

    private static void ArmDeclared(HarmonyLib.Harmony harmony,
        System.Type type, string name, System.Type[] parameters, bool required,
        HarmonyLib.HarmonyMethod prefix = null, HarmonyLib.HarmonyMethod postfix = null)
    {
        // Only the message depends on whether the hook is required; the binding itself is left to
        // PatchArming.ArmDeclared.
        var consequence = required
            ? "the terrain snap patch cannot bind it."
            : "is not declared here - skipped.";
        PatchArming.ArmDeclared(harmony, type, name, parameters, required, consequence,
            prefix, postfix);
    }
}
