// Stand-in for the game (SSSGame and SandSailorStudio.TerrainTools): each type, field and method the
// plug-in's hooks name, doing only the game's plain part. A build-ray handler puts the moving point
// where the ray meets the terrain; _OnRotate turns the placement by value * rotateSpeed; a Settlement
// keeps its structures. Hooked methods are NoInlining so the Harmony patches see every call.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes;
using SandSailorStudio.TerrainTools;
using UnityEngine;

namespace SSSGame
{
    public class PlayerBuilder : MonoBehaviour
    {
        public PlacementTool? _placementTool;
        public StructurePreviewData? previewData;

        /// <summary>Leaves build mode: the piece being placed is dropped.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void _EndBuilding() => previewData = null;
    }

    public class PlayerBuilder_NewController : PlayerBuilder
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void _EndBuilding() => base._EndBuilding();
    }

    public class PlayerBuilder_Invector : PlayerBuilder
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void _EndBuilding() => base._EndBuilding();
    }

    public class PlayerBuilder_Naughty : PlayerBuilder
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void _EndBuilding() => base._EndBuilding();
    }

    public class PlacementTool : MonoBehaviour
    {
        /// <summary>The preview data of the builder this tool belongs to.</summary>
        protected StructurePreviewData? BuilderPreview => GetComponentInParent<PlayerBuilder>()?.previewData;
    }

    public class StructurePreviewData : Il2CppObjectBase { }

    public class NodeStructurePreviewData : StructurePreviewData
    {
        public GameObject? previewInstance;
    }

    public class SplineStructurePreviewData : StructurePreviewData
    {
        public SplineLayoutState? splineLayoutState;
    }

    public class SplineLayoutState : Il2CppObjectBase
    {
        public SplineLayout? SplineLayout;
    }

    public class SplineLayout : Il2CppObjectBase
    {
        public SplineStructureTemplate? _structureTemplate;
    }

    public class SplineStructureTemplate : Il2CppObjectBase
    {
        public float maxSegmentLength = 6f;
        public float width = 2f;
    }

    public class AnchorPointPlacement : Il2CppObjectBase
    {
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;
    }

    public class AnchorPointPlacementTool : PlacementTool
    {
        public AnchorPointPlacement _pointPlacement = new();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void _OnBuildRayChanged(Ray ray)
        {
            if (!TerrainSampler.RayHit(ray, out var hit)) return;
            _pointPlacement.position = hit;
            _ValidatePlacement(BuilderPreview?.TryCast<NodeStructurePreviewData>(), _pointPlacement);
        }

        /// <summary>Stands the ghost at the placement.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void _ValidatePlacement(NodeStructurePreviewData? previewData, AnchorPointPlacement placement)
        {
            var ghost = previewData?.previewInstance;
            if (ghost == null) return;
            ghost.transform.position = placement.position;
            ghost.transform.rotation = placement.rotation;
        }
    }

    /// <summary>The tool of fences and gates, whose ghost is a run between two posts.</summary>
    public class SkewedAnchorPointPlacementTool : AnchorPointPlacementTool
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void _OnBuildRayChanged(Ray ray) => base._OnBuildRayChanged(ray);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void _ValidatePlacement(NodeStructurePreviewData? previewData, AnchorPointPlacement placement) =>
            base._ValidatePlacement(previewData, placement);
    }

    public class PolyLinePlacement : Il2CppObjectBase
    {
        public Il2CppSystem.Collections.Generic.List<Vector3> points = new();
        public bool isValid;

        public Vector3 GetPosition(int index) => points[index];
        public void SetPosition(int index, Vector3 position) => points[index] = position;
    }

    public class SplinePlacementTool : PlacementTool
    {
        public enum Mode { Place = 0, Edit = 1 }

        public Mode _currentMode;
        public int _movePointIndex;
        public int _pinnedPointIndex = -1;
        public PolyLinePlacement _placement = new();

        /// <summary>Starts a road or path: one point, moving, nothing pinned.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Begin(StructurePreviewData previewData)
        {
            _placement = new PolyLinePlacement();
            _placement.points.Add(Vector3.zero);
            _currentMode = Mode.Place;
            _movePointIndex = 0;
            _pinnedPointIndex = -1;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void _OnBuildRayChanged(Ray ray)
        {
            if (_movePointIndex < 0 || _movePointIndex >= _placement.points.Count) return;
            if (!TerrainSampler.RayHit(ray, out var hit)) return;
            _placement.SetPosition(_movePointIndex, hit);
            _ValidatePlacement();
        }

        /// <summary>Valid while no segment is longer than the template allows.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void _ValidatePlacement()
        {
            var template = BuilderPreview?.TryCast<SplineStructurePreviewData>()?.splineLayoutState?.SplineLayout?._structureTemplate;
            _placement.isValid = template is not null;
            for (var i = 1; i < _placement.points.Count && template is not null; i++)
                _placement.isValid &= (_placement.points[i] - _placement.points[i - 1]).magnitude <= template.maxSegmentLength;
        }
    }

    public class PointPlacement : Il2CppObjectBase
    {
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;
    }

    public class DynamicDimensionsPlacement : Il2CppObjectBase
    {
        /// <summary>The start point, then the far point once the shape is being rotated or resized.</summary>
        public PointPlacement[] points = { new() };
    }

    /// <summary>The terrain tools: a shape laid from a start point, then turned and sized.</summary>
    public class DynamicDimensionsPlacementTool : PlacementTool
    {
        public enum DynamicPlacementToolStage { Create, Rotate, Resize }

        public DynamicPlacementToolStage _currentStage;
        public DynamicDimensionsPlacement _dynamicPlacement = new();
        public float _angle;
        public GameObject? _marker;
        public float rotateSpeed = 5f;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void _OnBuildRayChanged(Ray ray)
        {
            if (_currentStage != DynamicPlacementToolStage.Create || !TerrainSampler.RayHit(ray, out var hit)) return;
            _dynamicPlacement.points[0].position = hit;
            if (_marker != null) _marker.transform.position = hit;
        }

        /// <summary>The stand-in has no placement rules for the terrain tools.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void _ValidatePlacement(bool force) { }

        /// <summary>Turns the shape about its start point by value * rotateSpeed degrees.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void _OnRotate(float value)
        {
            var step = value * rotateSpeed;
            var turn = Quaternion.AngleAxis(step, Vector3.up);
            var points = _dynamicPlacement.points;
            _angle += step;
            points[0].rotation = turn * points[0].rotation;
            if (points.Length > 1) points[1].position = points[0].position + turn * (points[1].position - points[0].position);
        }
    }

    public class Structure : MonoBehaviour
    {
        /// <summary>The structure this one is built into, if any.</summary>
        public Structure? Parent { get; set; }
    }

    public class Anchor : MonoBehaviour { }

    public class StructureFootprint : MonoBehaviour
    {
        public BoxCollider? FootprintCollider;
        public GameObject? footprint;
    }

    public class Settlement : MonoBehaviour
    {
        public readonly List<Structure> structures = new();

        /// <summary>Adds to result the structures whose position lies within range of center.</summary>
        public void FindStructuresInRange(ref Vector3 center, ref float range, Il2CppSystem.Collections.Generic.List<Structure> result, Func<Structure, bool>? filter)
        {
            foreach (var s in structures)
                if (s != null && (s.transform.position - center).magnitude <= range && (filter is null || filter(s)))
                    result.Add(s);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RemoveStructure(Structure s) => structures.Remove(s);
    }
}

namespace SandSailorStudio.TerrainTools
{
    public static class TerrainSampler
    {
        /// <summary>Drops the point onto the terrain tile under it; false where there is none.</summary>
        public static bool SnapToTerrain(ref Vector3 position)
        {
            foreach (var terrain in Terrain.activeTerrains)
            {
                var origin = terrain.transform.position;
                var size = terrain.terrainData.size;
                if (position.x < origin.x || position.x > origin.x + size.x || position.z < origin.z || position.z > origin.z + size.z) continue;
                position.y = origin.y + terrain.SampleHeight(position);
                return true;
            }
            return false;
        }

        /// <summary>Where the ray first goes below the terrain: marched in quarter units, then halved down.</summary>
        internal static bool RayHit(Ray ray, out Vector3 hit)
        {
            const float stepLength = 0.25f, reach = 2000f;
            for (float before = 0f, t = stepLength; t <= reach; before = t, t += stepLength)
            {
                if (!Below(ray.GetPoint(t))) continue;
                for (var i = 0; i < 24; i++)
                {
                    var mid = (before + t) * 0.5f;
                    if (Below(ray.GetPoint(mid))) t = mid; else before = mid;
                }
                hit = ray.GetPoint(t);
                return SnapToTerrain(ref hit);
            }
            hit = default;
            return false;
        }

        private static bool Below(Vector3 point)
        {
            var ground = point;
            return SnapToTerrain(ref ground) && point.y <= ground.y;
        }
    }
}
