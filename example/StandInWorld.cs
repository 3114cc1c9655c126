// The host's part on the stand-ins: a sloped terrain tile, a settlement that structures are placed
// into, and the local player with its builder and one tool of each kind. The example and the tests
// both stand on it.
using SSSGame;
using UnityEngine;
using Object = UnityEngine.Object;

namespace AskaGridLock.Example;

public sealed class StandInWorld
{
    /// <summary>The ground rises 0.1 a unit along +x, from 0 at x = -100.</summary>
    public const float Slope = 0.1f;

    public StandInWorld()
    {
        var ground = new GameObject("Terrain").AddComponent<Terrain>();
        ground.transform.position = new Vector3(-100f, 0f, -100f);
        ground.terrainData.size = new Vector3(200f, 200f * Slope, 200f);
        var heights = new float[33, 33];
        for (var z = 0; z < 33; z++)
            for (var x = 0; x < 33; x++)
                heights[z, x] = x / 32f;
        ground.terrainData.SetHeights(0, 0, heights);
        new GameObject("Main Camera").AddComponent<Camera>().transform.position = new Vector3(0f, 30f, -20f);

        Settlement = new GameObject("Settlement").AddComponent<Settlement>();
        Character = new GameObject("LocalPlayer");
        Builder = Character.AddComponent<PlayerBuilder>();
        AnchorTool = Character.AddComponent<AnchorPointPlacementTool>();
        FenceTool = Character.AddComponent<SkewedAnchorPointPlacementTool>();
        RoadTool = Character.AddComponent<SplinePlacementTool>();
        TerrainTool = Character.AddComponent<DynamicDimensionsPlacementTool>();
        TerrainTool._marker = new GameObject("TerrainMarker");
        AskaShared.Game.LocalPlayerTool.LocalCharacter = Character;
    }

    public Settlement Settlement { get; }
    public GameObject Character { get; }
    public PlayerBuilder Builder { get; }
    public AnchorPointPlacementTool AnchorTool { get; }
    public SkewedAnchorPointPlacementTool FenceTool { get; }
    public SplinePlacementTool RoadTool { get; }
    public DynamicDimensionsPlacementTool TerrainTool { get; }

    public static float GroundAt(float x) => (x + 100f) * Slope;

    /// <summary>The build ray of a cursor over (x, z): straight down from high above.</summary>
    public static Ray RayAt(float x, float z) => new(new Vector3(x, 500f, z), Vector3.down);

    /// <summary>A piece with a Logic/Footprint box of the given width and length, standing at its floor.</summary>
    public static GameObject Piece(string name, float x, float z, float yaw, float width, float length)
    {
        var root = new GameObject(name);
        root.transform.position = new Vector3(x, GroundAt(x), z);
        root.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
        var logic = new GameObject("Logic");
        logic.transform.SetParent(root.transform, false);
        var footprint = new GameObject("Footprint");
        footprint.transform.SetParent(logic.transform, false);
        var box = footprint.AddComponent<BoxCollider>();
        box.size = new Vector3(width, 3f, length);
        box.center = new Vector3(0f, 1.5f, 0f);
        return root;
    }

    /// <summary>Places a structure into the settlement.</summary>
    public Structure Place(string name, float x, float z, float yaw, float width, float length)
    {
        var structure = Piece(name, x, z, yaw, width, length).AddComponent<Structure>();
        Settlement.structures.Add(structure);
        return structure;
    }

    /// <summary>Takes up a piece with the anchor-point tool (or the fence tool): its ghost becomes the preview.</summary>
    public GameObject Hold(AnchorPointPlacementTool tool, GameObject ghost, float yaw)
    {
        Builder._placementTool = tool;
        Builder.previewData = new NodeStructurePreviewData { previewInstance = ghost };
        tool._pointPlacement.rotation = Quaternion.Euler(0f, yaw, 0f);
        return ghost;
    }

    /// <summary>A fence ghost: a run along its local x with a pole at each end.</summary>
    public static GameObject FenceGhost(float length)
    {
        var ghost = new GameObject("FenceGhost");
        foreach (var end in new[] { -0.5f * length, 0.5f * length })
        {
            var pole = new GameObject("Pole");
            pole.transform.SetParent(ghost.transform, false);
            pole.transform.localPosition = new Vector3(end, 0f, 0f);
            pole.AddComponent<Anchor>();
        }
        return ghost;
    }

    /// <summary>
    /// Lays a road from the cursor at (fromX, fromZ), pinned there by a click, to the cursor at
    /// (toX, toZ); its segments may be at most maxSegmentLength long.
    /// </summary>
    public PolyLinePlacement LayRoad(float fromX, float fromZ, float toX, float toZ, float maxSegmentLength = 6f, float width = 2f)
    {
        Builder._placementTool = RoadTool;
        var template = new SplineStructureTemplate { maxSegmentLength = maxSegmentLength, width = width };
        Builder.previewData = new SplineStructurePreviewData
        {
            splineLayoutState = new SplineLayoutState { SplineLayout = new SplineLayout { _structureTemplate = template } },
        };
        RoadTool.Begin(Builder.previewData);
        RoadTool._OnBuildRayChanged(RayAt(fromX, fromZ));
        var placement = RoadTool._placement;
        RoadTool._pinnedPointIndex = RoadTool._movePointIndex;
        placement.points.Add(placement.GetPosition(RoadTool._movePointIndex));
        RoadTool._movePointIndex = placement.points.Count - 1;
        RoadTool._OnBuildRayChanged(RayAt(toX, toZ));
        return placement;
    }

    /// <summary>The lines drawn this frame by one of the overlay's pools, its core lines by default.</summary>
    public static LineRenderer[] Lasers(string pool = "GridLockLaserCore") =>
        Object.FindObjectsOfType<LineRenderer>().Where(l => l.enabled && l.transform.parent?.name == pool).ToArray();
}
