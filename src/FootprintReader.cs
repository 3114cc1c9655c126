using System;
using System.Collections.Generic;
using AskaGridLock.Core.Laser;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace AskaGridLock;

/// <summary>
/// Derives a block's (or the grid's) horizontal footprint from its own colliders, in the
/// laser's 2D coordinate space.
///
/// <para><see cref="Footprint2D"/> is the pure half and owns the geometry. This class owns only
/// the project reads:
/// <code>
/// root.transform.position.x, .z      -> OriginX, OriginZ
/// root.transform.eulerAngles.y       -> YawDegrees
/// every footprint collider's 8 bounds corners (local -> world,
/// through that collider's own transform)
///                                    -> half extents, MinY / MaxY
/// </code>
/// </para>
///
/// <para>Precedence:</para>
/// <list type="number">
///   <item><description><b>PRIMARY -- <c>SSSGame.StructureFootprint.FootprintCollider</c></b>,
///     or the BoxCollider on its <c>.footprint</c> GameObject when that is unset.</description></item>
///   <item><description><b>FALLBACK -- every <c>BoxCollider</c> named "Footprint" whose parent is
///     named "Logic".</b></description></item>
///   <item><description><b>TERTIARY -- every enabled collider</b> (triggers only when
///     footprint-named), then every enabled renderer's mesh bounds.</description></item>
/// </list>
/// </summary>
internal static class FootprintReader
{
    // One-time latch so a persistent throw is reported once instead of on every call.
    private static bool _failureLogged;

    /// <summary>
    /// Reads the footprint under <paramref name="root"/>. Returns false (and <paramref name="result"/>
    /// unset) when no usable geometry is found or the resulting footprint is not valid.
    /// </summary>
    internal static bool TryRead(GameObject root, out WorldFootprint result)
    {
        result = default;

        try
        {
            if (root == null)
            {
                return false;
            }

            // Origin + yaw are off the ROOT transform, never off a collider. Corners are projected
            // onto the root's axes by rotating through -yaw.
            Vector3 origin = root.transform.position;
            double yawDegrees = root.transform.eulerAngles.y;
            // Rotating by -yaw projects world offsets onto the root's own axes. Example: at yaw 90
            // a corner 1 m along world -Z from the origin lands at localX = 1, localZ = 0.
            double cos = Math.Cos(-yawDegrees * Math.PI / 180.0);
            double sin = Math.Sin(-yawDegrees * Math.PI / 180.0);

            // Sentinel extents. They only mean something once found is true, so every return path
            // below checks found first.
            double minX = double.MaxValue, maxX = double.MinValue;
            double minZ = double.MaxValue, maxZ = double.MinValue;
            float minY = float.MaxValue, maxY = float.MinValue;
            bool found = false;

            // PRIMARY: StructureFootprint.FootprintCollider.
            var footprintCollider = TryFindFootprintCollider(root);
            // A StructureFootprint collider wins outright. The other sources are never merged with
            // it.
            if (footprintCollider != null)
            {
                BoxLocalBounds(footprintCollider, out Vector3 foot0, out Vector3 foot1);
                Accumulate(foot0, foot1, footprintCollider.transform, origin, cos, sin,
                    ref minX, ref maxX, ref minZ, ref maxZ, ref minY, ref maxY);
                found = true;
            }

            // FALLBACK: the logic-footprint BoxCollider scan.
            if (!found)
            {
                List<BoxCollider> boxes = CollectLogicFootprintBoxes(root);
                // Every matching Logic/Footprint box contributes, so the result is the union of
                // all of them in the root's frame.
                for (int i = 0; i < boxes.Count; i++)
                {
                    BoxCollider box = boxes[i];
                    BoxLocalBounds(box, out Vector3 local0, out Vector3 local1);
                    Accumulate(local0, local1, box.transform, origin, cos, sin,
                        ref minX, ref maxX, ref minZ, ref maxZ, ref minY, ref maxY);
                    found = true;
                }
            }

            if (!found)
            {
                // "Logic" didn't contain such a logic-footprint, try all colliders
                var colliders = root.GetComponentsInChildren<Collider>(true);
                // The IL2CPP array can come back null, which is treated as zero colliders.
                int colliderCount = colliders is not null ? colliders.Length : 0;

                for (int i = 0; i < colliderCount; i++)
                {
                    var collider = colliders[i];
                    if (collider == null || ShouldSkipCollider(collider, out string skipReason))
                    {
                        continue;
                    }

                    // Collider types other than box, mesh, sphere and capsule yield no box and are
                    // skipped.
                    if (!TryLocalBox(collider, out Vector3 local0, out Vector3 local1))
                    {
                        continue;
                    }

                    Accumulate(local0, local1, collider.transform, origin, cos, sin,
                        ref minX, ref maxX, ref minZ, ref maxZ, ref minY, ref maxY);
                    found = true;
                }
            }

            if (!found)
            {
                // No usable colliders at all: fall back to the renderers' mesh bounds.
                var renderers = root.GetComponentsInChildren<Renderer>(true);
                int rendererCount = renderers is not null ? renderers.Length : 0;
                for (int i = 0; i < rendererCount; i++)
                {
                    Renderer renderer = renderers[i];
                    if (renderer == null
                        || !TryRendererLocalBox(renderer, out Vector3 local0, out Vector3 local1, out string skipReason))
                    {
                        continue;
                    }

                    Accumulate(local0, local1, renderer.transform, origin, cos, sin,
                        ref minX, ref maxX, ref minZ, ref maxZ, ref minY, ref maxY);
                    found = true;
                }
            }

            if (!found)
            {
                return false;
            }

            // Recentre on the bounds' own midpoint in the root's frame.
            double cx = (minX + maxX) * 0.5;
            double cz = (minZ + maxZ) * 0.5;

            // The corners were rotated into the root's frame; centre back out through the inverse.
            double inverseCos = Math.Cos(yawDegrees * Math.PI / 180.0);
            double inverseSin = Math.Sin(yawDegrees * Math.PI / 180.0);
            // Inverse of the projection in Accumulate. Example: at yaw 90, cx = 1 and cz = 0 put
            // the centre 1 m along world -Z from the origin.
            double centreX = origin.x + (cx * inverseCos + cz * inverseSin);
            double centreZ = origin.z + (-cx * inverseSin + cz * inverseCos);

            // Half extents run along the root's axes, not the world's, so a child box rotated
            // inside the root is enclosed by a root-aligned box.
            var footprint = new Footprint2D(
                centreX, centreZ, yawDegrees,
                (maxX - minX) * 0.5, (maxZ - minZ) * 0.5);

            // A footprint that Footprint2D reports as invalid is a plain miss, the same as finding
            // no geometry.
            if (!footprint.IsValid)
            {
                return false;
            }

            // The root origin is carried alongside the recentred footprint, so the two can differ.
            result = new WorldFootprint(footprint, minY, maxY, origin.x, origin.z);
            return true;
        }
        catch (Exception ex)
        {
            // Fail-open, but not silently: logged at most once, then a plain miss.
            if (!_failureLogged)
            {
                _failureLogged = true;
                Plugin.Log.LogError(
                    $"[GridLock][laser] FootprintReader.TryRead threw (logged once, fail-open): {ex}");
            }

            return false;
        }
    }

    /// <summary>
    /// The footprint BoxCollider of the first <c>StructureFootprint</c> under <paramref name="root"/>,
    /// or null when there is none.
    /// </summary>
    private static BoxCollider TryFindFootprintCollider(GameObject root)
    {
        try
        {
            // Includes the root itself and inactive children; only the first StructureFootprint
            // found is used.
            var structureFootprint = root.GetComponentInChildren<SSSGame.StructureFootprint>(true);
            if (structureFootprint == null)
            {
                return null;
            }

            BoxCollider collider = structureFootprint.FootprintCollider;
            if (collider != null)
            {
                return collider;
            }

            // .footprint is a GameObject that holds the BoxCollider.
            var footprint = structureFootprint.footprint;
            return footprint != null ? footprint.GetComponent<BoxCollider>() : null;
        }
        catch (Exception ex)
        {
            // Fall back to the collider scan rather than fail the footprint read.
            if (!_footprintComponentFailureLogged)
            {
                // This latch is separate from the TryRead one, so a lookup failure here never
                // silences TryRead's own error.
                _footprintComponentFailureLogged = true;
                Plugin.Log.LogWarning(
                    $"[GridLock][laser] StructureFootprint lookup threw (logged once, fail-open " +
                    $"to the collider scan): {ex}");
            }
            return null;
        }
    }

    private static bool _footprintComponentFailureLogged;

    private static List<BoxCollider> CollectLogicFootprintBoxes(GameObject root)
    {
        var boxes = new List<BoxCollider>();

        // Inactive objects count too, and this scan checks neither enabled nor isTrigger.
        var colliders = root.GetComponentsInChildren<Collider>(true);
        int colliderCount = colliders is not null ? colliders.Length : 0;

        for (int i = 0; i < colliderCount; i++)
        {
            var collider = colliders[i];
            if (collider == null)
            {
                continue;
            }

            // Only BoxColliders qualify; anything else casts to null and is skipped.
            var box = collider.TryCast<BoxCollider>();
            if (box == null || !IsLogicFootprintBox(box))
            {
                continue;
            }

            boxes.Add(box);
        }
        return boxes;
    }

    private static bool IsLogicFootprintBox(BoxCollider box)
    {
        // The collider's object is "Footprint" and its parent is "Logic".
        Transform t = box.transform;
        // Case-insensitive exact match, unlike IsFootprintNamed's substring test.
        if (!string.Equals(t.gameObject.name, "Footprint", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        Transform p = t.parent;
        return p != null && string.Equals(p.gameObject.name, "Logic", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Local min/max corners of a BoxCollider, in that box's own local space.
    /// </summary>
    private static void BoxLocalBounds(BoxCollider box, out Vector3 lo, out Vector3 hi)
    {
        Vector3 half = box.size * 0.5f;
        lo = box.center - half;
        hi = box.center + half;
    }

    /// <summary>
    /// Local min/max for any BoxCollider/MeshCollider/SphereCollider/CapsuleCollider.
    /// Mesh colliders use their shared mesh's bounds.
    /// </summary>
    private static bool TryLocalBox(Collider c, out Vector3 lo, out Vector3 hi)
    {
        lo = default;
        hi = default;

        var box = c.TryCast<BoxCollider>();
        if (box != null)
        {
            BoxLocalBounds(box, out lo, out hi);
            return true;
        }

        var mesh = c.TryCast<MeshCollider>();
        if (mesh != null)
        {
            // sharedMesh.bounds is in the mesh's own local space, which is the collider's too.
            Mesh shared = mesh.sharedMesh;
            if (shared == null)
            {
                return false;
            }

            Bounds b = shared.bounds;
            lo = b.min;
            hi = b.max;
            return true;
        }

        var sphere = c.TryCast<SphereCollider>();
        if (sphere != null)
        {
            float r = sphere.radius;
            var rv = new Vector3(r, r, r);
            lo = sphere.center - rv;
            hi = sphere.center + rv;
            return true;
        }

        var capsule = c.TryCast<CapsuleCollider>();
        if (capsule != null)
        {
            // Half the height along the capsule's axis, the radius across it.
            float r = capsule.radius;
            // Max keeps a capsule shorter than its diameter at sphere size. Example: height 1,
            // radius 0.75 gives 0.75, not 0.5. Direction 0, 1, 2 is Unity's X, Y, Z axis.
            float halfExtent = Mathf.Max(capsule.height * 0.5f, r);
            var hv = new Vector3(
                capsule.direction == 0 ? halfExtent : r,
                capsule.direction == 1 ? halfExtent : r,
                capsule.direction == 2 ? halfExtent : r);
            lo = capsule.center - hv;
            hi = capsule.center + hv;
            return true;
        }

        return false;
    }

    private static bool ShouldSkipCollider(Collider c, out string reason)
    {
        if (!c.enabled)
        {
            reason = "disabled";
            return true;
        }
        // Trigger volumes count only when their object's name contains "footprint".
        if (c.isTrigger && !IsFootprintNamed(c.name))
        {
            reason = "trigger not footprint-named";
            return true;
        }
        reason = null;
        return false;
    }

    private static bool TryRendererLocalBox(Renderer r, out Vector3 lo, out Vector3 hi, out string skipReason)
    {
        lo = default;
        hi = default;
        if (!r.enabled)
        {
            skipReason = "disabled";
            return false;
        }

        // Only a MeshFilter on the renderer's own object is read; renderers without one contribute
        // nothing.
        var mf = r.GetComponent<MeshFilter>();
        if (mf == null)
        {
            skipReason = "no MeshFilter";
            return false;
        }

        Mesh shared = mf.sharedMesh;
        if (shared == null)
        {
            skipReason = "no sharedMesh";
            return false;
        }

        Bounds b = shared.bounds;
        lo = b.min;
        hi = b.max;
        skipReason = null;
        return true;
    }

    /// <summary>
    /// Projects a local-space axis-aligned box's 8 corners (transformed into WORLD space by the
    /// supplied <paramref name="contributor"/> transform) onto the root's rotated axes and grows the
    /// running extent. <paramref name="contributor"/> is a <c>Collider</c>'s or a
    /// <c>Renderer</c>'s own transform.
    /// </summary>
    private static void Accumulate(Vector3 lo, Vector3 hi, Transform contributor, Vector3 origin,
        double cos, double sin,
        ref double minX, ref double maxX, ref double minZ, ref double maxZ, ref float minY, ref float maxY)
    {
        // Bits 0, 1 and 2 of i pick hi or lo for x, y and z, so i = 5 is (hi.x, lo.y, hi.z). All 8
        // corners are needed because a rotated or scaled transform can move any corner to an
        // extreme.
        for (int i = 0; i < 8; i++)
        {
            var local = new Vector3(
                (i & 1) == 0 ? lo.x : hi.x,
                (i & 2) == 0 ? lo.y : hi.y,
                (i & 4) == 0 ? lo.z : hi.z);
            // TransformPoint applies the full parent chain, including scale, so a contributor's
            // parent transforms are applied to its box.
            Vector3 world = contributor.TransformPoint(local);

            double dx = world.x - origin.x;
            double dz = world.z - origin.z;
            // The same rotation as the root projection, into the root's local X and Z.
            double localX = dx * cos + dz * sin;
            double localZ = -dx * sin + dz * cos;

            if (localX < minX) minX = localX;
            if (localX > maxX) maxX = localX;
            if (localZ < minZ) minZ = localZ;
            if (localZ > maxZ) maxZ = localZ;
            // Height stays in world Y, since yaw only spins about Y.
            if (world.y < minY) minY = world.y;
            if (world.y > maxY) maxY = world.y;
        }
    }

    /// <remarks>Only used when no logic-footprint box is present.</remarks>
    private static bool IsFootprintNamed(string name)
    {
        // Substring test, so a name such as "LogicFootprint" also matches.
        return name != null && name.IndexOf("footprint", StringComparison.OrdinalIgnoreCase) >= 0;
    }
}
