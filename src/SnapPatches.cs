/*
 * Harmony postfixes let the game pose the build ghost on each ray change or validation first.
 * Apply then rewrites the ghost's x, z and yaw onto the grid, optionally pulling a skewed piece's
 * pole onto a nearby post or an off-cardinal piece onto alignment lines. It moves the preview
 * model to match. Static fields carry the unsnapped pose between calls, because the pose read back
 * next time may be the one written here. TickFreeMode toggles free mode from the cached poses and
 * re-applies; leaving build mode clears that state.
 */
using System;
using System.Collections.Generic;
using AskaGridLock.Core;
using AskaGridLock.Core.Laser;
using HarmonyLib;
using SSSGame;
using UnityEngine;
namespace AskaGridLock;
internal static class SnapPatches
{
    /// <summary>
    /// Free-mode offset and flag. They are reset when the chosen piece changes and when build mode
    /// ends.
    /// </summary>
    private static readonly FreeModeState Free = new();
    /// <summary>
    /// One flag per hook, so each hook logs only its first failure. Nothing clears these flags, so
    /// later failures stay silent.
    /// </summary>
    private static bool _snapFailureLogged;
    private static bool _endFailureLogged;
    private static bool _tickFailureLogged;
    /// <summary>
    /// Rotation last written to the ghost. It is compared with the ghost's rotation to tell whether
    /// the game turned it.
    /// </summary>
    private static Quaternion _lastRot = Quaternion.identity;
    /// <summary>
    /// Preview-data pointer seen on the last tick. A different value means another piece was
    /// picked.
    /// </summary>
    private static nint _templatePtr = IntPtr.Zero;
    /// <summary>
    /// Reused by GhostPoles on every call. A returned list is refilled by the next call, so callers
    /// must not keep it.
    /// </summary>
    private static readonly List<Vector3> _ghostPoleBuf = new();
    internal static bool IsFreeMove => Free.IsFree;
    /// <summary>
    /// Only the base tool hooks, the base builder and Settlement.RemoveStructure are required. The
    /// skewed tool and the controller-specific builders are bound only where they declare the
    /// method.
    /// </summary>
    internal static void Arm(Harmony harmony)
    {
        var snapPostfix = new HarmonyMethod(typeof(SnapPatches), nameof(SnapPostfix));
        var rayParam = new[] { typeof(Ray) };
        ArmDeclared(harmony, typeof(AnchorPointPlacementTool), "_OnBuildRayChanged", rayParam, required: true, postfix: snapPostfix);
        ArmDeclared(harmony, typeof(SkewedAnchorPointPlacementTool), "_OnBuildRayChanged", rayParam, required: false, postfix: snapPostfix);
        var validateSig = new[] { typeof(NodeStructurePreviewData), typeof(AnchorPointPlacement) };
        ArmDeclared(harmony, typeof(AnchorPointPlacementTool), "_ValidatePlacement", validateSig, required: true, postfix: snapPostfix);
        ArmDeclared(harmony, typeof(SkewedAnchorPointPlacementTool), "_ValidatePlacement", validateSig, required: false, postfix: snapPostfix);
        var endBuildingPostfix = new HarmonyMethod(typeof(SnapPatches), nameof(EndBuildingPostfix));
        ArmDeclared(harmony, typeof(PlayerBuilder), "_EndBuilding", Type.EmptyTypes, required: true, postfix: endBuildingPostfix);
        ArmDeclared(harmony, typeof(PlayerBuilder_NewController), "_EndBuilding", Type.EmptyTypes, required: false, postfix: endBuildingPostfix);
        ArmDeclared(harmony, typeof(PlayerBuilder_Invector), "_EndBuilding", Type.EmptyTypes, required: false, postfix: endBuildingPostfix);
        ArmDeclared(harmony, typeof(PlayerBuilder_Naughty), "_EndBuilding", Type.EmptyTypes, required: false, postfix: endBuildingPostfix);
        ArmDeclared(harmony, typeof(Settlement), "RemoveStructure", new[] { typeof(Structure) }, required: true,
            postfix: new HarmonyMethod(typeof(SnapPatches), nameof(StructureRemovedPostfix)));
    }
    // Tells the stationary scan when a structure is removed.
    private static void StructureRemovedPostfix(Structure s) =>
        StationaryScan.OnStructureRemoved(s != null ? s.Pointer : IntPtr.Zero);
    // The snap postfix on the ray and validation hooks: re-snaps the pose the game has just written.
    private static void SnapPostfix(AnchorPointPlacementTool __instance) => Apply(__instance);
    private static Quaternion _lastWritten = Quaternion.identity;
    /// <summary>
    /// PosEps is in world units on x and z. RotEps is in degrees, as returned by Quaternion.Angle.
    /// </summary>
    private const float PosEps = 0.001f;
    private const float RotEps = 0.05f;
    /// <summary>
    /// False until the first write and again after build exit. This forces the next Apply to take
    /// the ghost's pose as raw.
    /// </summary>
    private static bool _haveWrite;
    private static Vector3 _lastPos;
    /// <summary>
    /// The unsnapped input pose. Pitch and roll are passed through when writing; only yaw is
    /// snapped.
    /// </summary>
    private static Vector3 _rawPos;
    private static float _rawYaw, _rawPitch, _rawRoll;
    /// <summary>
    /// The last shown and raw poses. TickFreeMode uses them to take the offset on entering free
    /// mode.
    /// </summary>
    private static GridPose _cachedShown, _cachedRaw;
    private static void Apply(AnchorPointPlacementTool __instance)
    {
        try
        {
            if (__instance == null) return;
            if (!GridLockConfig.Enabled) return;
            if (!SessionState.IsLocalPlacementTool(__instance)) return;
            var toolTypeName = __instance.GetIl2CppType().Name;
            // Both tool types arrive here as the base type, so the skewed one is told apart by its
            // runtime type name.
            bool skewed = toolTypeName is not null && toolTypeName.StartsWith("Skewed", StringComparison.Ordinal);
            if (skewed && !GridLockConfig.SnapSkewed) return;
            var placement = __instance._pointPlacement;
            if (placement == null) return;
            var grid = GridLockConfig.Grid;
            var ghostPos = placement.position;
            // The ghost still sits where we last wrote it (x and z within 0.001), so the game has
            // not moved it across. Keep the old raw x and z; reading our snapped values back as raw
            // would lose the unsnapped input. The height is never ours, so it is always the game's.
            bool continuous = _haveWrite
                && Mathf.Abs(ghostPos.x - _lastPos.x) < PosEps
                && Mathf.Abs(ghostPos.z - _lastPos.z) < PosEps;
            if (!continuous) _rawPos = ghostPos;
            else _rawPos.y = ghostPos.y;
            var ghostRot = placement.rotation;
            // Rotation follows the same rule as position. If the ghost is within 0.05 degrees of
            // what was last written, the earlier raw angles are kept. Otherwise the game has
            // turned it, and its angles become the new raw values.
            if (!_haveWrite || Quaternion.Angle(ghostRot, _lastRot) >= RotEps)
            {
                var e = ghostRot.eulerAngles;
                _rawYaw = e.y; _rawPitch = e.x; _rawRoll = e.z;
            }
            var raw = new GridPose(_rawPos.x, _rawPos.z, _rawYaw);
            // For example, with cell 1.0, raw x 3.6 becomes 4.0. With a 15-degree step, yaw 47
            // becomes 45.
            double x = SnapMath.SnapAxis(raw.X, grid.Cell);
            double z = SnapMath.SnapAxis(raw.Z, grid.Cell);
            double yaw = SnapMath.SnapYaw(raw.Yaw, grid.RotationStep);
            // Post snap for skewed pieces looks at every pair of a ghost pole and a post within 6
            // units of the ghost. It keeps the closest pair measured in x and z.
            if (skewed && grid.PostSnapRadius > 0)
            {
                var poles = GhostPoles();
                if (poles.Count > 0)
                {
                    var nearPosts = NeighbourPosts.FindNear(ghostPos, 6.0);
                    double best = double.MaxValue;
                    Vector3 bestPole = default;
                    double bestPx = 0, bestPz = 0;
                    bool found = false;
                    for (int pi = 0; pi < poles.Count; pi++)
                    {
                        var pole = poles[pi];
                        for (int pj = 0; pj < nearPosts.Count; pj++)
                        {
                            double ddx = nearPosts[pj].X - pole.x;
                            double ddz = nearPosts[pj].Z - pole.z;
                            double d2 = ddx * ddx + ddz * ddz;
                            if (d2 < best) { best = d2; bestPole = pole; bestPx = nearPosts[pj].X; bestPz = nearPosts[pj].Z; found = true; }
                        }
                    }
                    // Distances are compared squared. For example, a radius of 0.5 accepts a pair
                    // up to 0.25 apart in squared distance.
                    if (found && best <= grid.PostSnapRadius * grid.PostSnapRadius)
                    {
                        float cur = ghostRot.eulerAngles.y;
                        // The pole's offset from the ghost is turned by the yaw change about to be
                        // applied. Taking that offset from the post gives the anchor x and z, so
                        // the chosen pole lands on the post. This replaces the cell-snapped x and
                        // z.
                        var poleOffset = Quaternion.Euler(0f, (float)yaw - cur, 0f) * (bestPole - ghostPos);
                        x = bestPx - poleOffset.x;
                        z = bestPz - poleOffset.z;
                    }
                }
            }
            // Alignment snap: on an off-cardinal, non-skewed placement, shift the footprint so its lines meet the
            // stationary lines. Fail-open: any exception keeps this frame's cell snap and the rest of the pose.
            if (GridLockConfig.LaserEnabled && GridLockConfig.AlignmentSnapEnabled && !skewed
                && !GridReference.IsCardinal(yaw))
            {
                try
                {
                    // Supplies the footprint's anchor offsets and half sizes. Without them this
                    // step is skipped.
                    if (AlignmentSnapState.TryGetMovingLocal(out var anchAlong, out var anchPerp,
                            out var halfWid, out var halfLen))
                    {
                        var lcfg = GridLockConfig.Laser;
                        var (rx, rz) = Footprint2D.Right(yaw);
                        var (fx, fz) = Footprint2D.Forward(yaw);
                        // The footprint centre is the snapped anchor moved along the right and
                        // forward axes of the snapped yaw.
                        var moving = new Footprint2D(
                            x + anchAlong * rx + anchPerp * fx,
                            z + anchAlong * rz + anchPerp * fz,
                            yaw, halfWid, halfLen);
                        var lines = LaserGeometry.LinesOf(in moving, lcfg.ExtensionLength);
                        // When Compute finds a match, its shift is added on top of the cell or
                        // post result.
                        if (AlignmentSnap.Compute(lines, AlignmentSnapState.StationaryLines, lcfg.SnapCapture,
                                out double adx, out double adz))
                        {
                            x += adx;
                            z += adz;
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (!_alignSnapFailureLogged)
                    {
                        _alignSnapFailureLogged = true;
                        Plugin.Log.LogError($"[GridLock][alignsnap] alignment snap threw (logged once, fail-open): {ex}");
                    }
                }
            }
            // Free mode: the raw pose plus the offset taken on entry, so the ghost follows the
            // cursor one-for-one off the grid; its yaw still keeps the rotation step.
            if (Free.IsFree)
            {
                // Free mode replaces x and z, so it overrides the cell, post and alignment results
                // computed above.
                var free = Free.PoseWhileFree(raw);
                x = free.X; z = free.Z; yaw = SnapMath.SnapYaw(free.Yaw, grid.RotationStep);
            }
            var shown = new GridPose(x, z, yaw);
            // Cached before writing, for the next free-mode toggle.
            _cachedRaw = raw; _cachedShown = shown;
            // The height always comes from the game.
            var newPos = new Vector3((float)shown.X, _rawPos.y, (float)shown.Z);
            var newRot = Quaternion.Euler(_rawPitch, (float)shown.Yaw, _rawRoll);
            placement.position = newPos;
            placement.rotation = newRot;
            // Recorded so the next call can recognise its own write.
            _lastPos = newPos; _lastRot = newRot; _haveWrite = true;
            var go = CurrentPreviewInstance();
            // The preview model is moved too, so what the player sees matches the anchor.
            if (go != null) { go.transform.position = newPos; go.transform.rotation = newRot; }
        }
        catch (Exception ex)
        {
            // The pose stays as it was when the exception occurred.
            if (!_snapFailureLogged)
            {
                _snapFailureLogged = true;
                Plugin.Log.LogError($"[GridLock] snap postfix threw (logged once, fail-open): {ex}");
            }
        }
    }
    /// <summary>
    /// Called every frame by GridLockTool. A press of the free-move key enters free mode from the
    /// pose last shown, so the ghost does not jump; a release snaps it back to the grid at once.
    /// Picking another piece resets free mode.
    /// </summary>
    internal static void TickFreeMode()
    {
        try
        {
            // Reset leaves _wasDown untouched. So if the key is held while the piece changes, free
            // mode stays off until the key is released and pressed again.
            var templatePtr = CurrentTemplatePtr();
            if (templatePtr != _templatePtr)
            {
                _templatePtr = templatePtr;
                Free.Reset();
            }
            bool down = GridLockConfig.FreeMoveHeld;
            // Only presses and releases act; a key held or left up returns here.
            if (down == _wasDown) return;
            _wasDown = down;
            // The offset is shown minus raw from the last Apply, so the first free pose equals the
            // pose last shown.
            if (down) Free.EnterFree(_cachedShown, _cachedRaw);
            else Free.ExitFree();
            // The ghost is posed again now rather than on the next ray change.
            var tool = SessionState.ResolveBuilder()?._placementTool?.TryCast<AnchorPointPlacementTool>();
            // Runs only when the builder's current tool is an anchor-point tool.
            if (tool != null) Apply(tool);
        }
        catch (Exception ex)
        {
            if (!_tickFailureLogged)
            {
                _tickFailureLogged = true;
                Plugin.Log.LogError($"[GridLock] free-move tick threw (logged once, fail-open): {ex}");
            }
        }
    }
    /// <summary>
    /// Clears all session state when any builder leaves build mode. With _haveWrite false, the next
    /// ghost is read fresh instead of being treated as continuous.
    /// </summary>
    private static void EndBuildingPostfix(PlayerBuilder __instance)
    {
        try
        {
            SessionState.OnBuildModeExited();
            StationaryScan.Reset();
            NeighbourPosts.Reset();
            AlignmentSnapState.Clear();
            RoadLaserSource.Reset();
            Free.Reset();
            _wasDown = false;
            _templatePtr = IntPtr.Zero;
            _haveWrite = false;
        }
        catch (Exception ex)
        {
            if (!_endFailureLogged)
            {
                _endFailureLogged = true;
                Plugin.Log.LogError($"[GridLock] _EndBuilding postfix threw (logged once, fail-open): {ex}");
            }
        }
    }
    /// <summary>
    /// The builder's preview-data pointer identifies the current piece. It is zero when there is no
    /// builder or data, or on any exception.
    /// </summary>
    private static nint CurrentTemplatePtr()
    {
        try
        {
            var builder = SessionState.ResolveBuilder();
            if (builder == null) return IntPtr.Zero;
            var pd = builder.previewData;
            return pd == null ? IntPtr.Zero : pd.Pointer;
        }
        catch { return IntPtr.Zero; }
    }
    // The preview instance the ghost wears; the snap moves it together with the anchor so the ghost follows the grid.
    internal static GameObject CurrentPreviewInstance()
    {
        try
        {
            var pd = SessionState.ResolveBuilder()?.previewData;
            var node = pd != null ? pd.TryCast<NodeStructurePreviewData>() : null;
            var go = node?.previewInstance;
            // A destroyed Unity object compares equal to null. This hands callers a plain null in
            // that case.
            return go != null ? go : null;
        }
        catch { return null; }
    }
    /// <summary>
    /// World positions of every Anchor under the preview, including inactive ones. The list is
    /// emptied on any exception.
    /// </summary>
    private static List<Vector3> GhostPoles()
    {
        _ghostPoleBuf.Clear();
        try
        {
            var go = CurrentPreviewInstance();
            if (go == null) return _ghostPoleBuf;
            var anchors = go.GetComponentsInChildren<Anchor>(true);
            int n = anchors != null ? anchors.Length : 0;
            for (int i = 0; i < n; i++)
            {
                var anchor = anchors[i];
                if (anchor != null) _ghostPoleBuf.Add(anchor.transform.position);
            }
        }
        catch { _ghostPoleBuf.Clear(); }
        return _ghostPoleBuf;
    }
    /// <summary>
    /// Key state seen on the last tick, used to detect presses and releases.
    /// </summary>
    private static bool _wasDown;
    private static bool _alignSnapFailureLogged;
    private static void ArmDeclared(Harmony harmony, Type type, string name,
        Type[] parameters, bool required, HarmonyMethod prefix = null, HarmonyMethod postfix = null)
    {
        // Picks the log message for a method that cannot be bound, then hands off to the shared
        // arming helper.
        string consequence = required
            ? "the snap patch cannot bind it. If the method is declared on a base type this is the base-vs-override case: find and patch the dispatched declarer."
            : "is not overridden here - the base implementation covers it.";
        PatchArming.ArmDeclared(harmony, type, name, parameters, required, consequence, prefix, postfix);
    }
}
