using AskaGridLock.Core.Laser;
using AskaGridLock.Example;
using SSSGame;
using UnityEngine;
using Xunit;

namespace AskaGridLock.Tests;

/// <summary>The rules of the plug-in's engine-side parts: footprints, terrain heights and the hand-over to the snap.</summary>
public sealed class PartsTests : PluginTest
{
    public PartsTests(LoadedPlugin loaded) : base(loaded) { }

    private static T Child<T>(GameObject parent, string name) where T : Component
    {
        var child = new GameObject(name);
        // Passing false keeps the child's local pose at zero, so it sits exactly on the parent.
        child.transform.SetParent(parent.transform, false);
        return child.AddComponent<T>();
    }

    private static (double HalfX, double HalfZ) Halves(GameObject root)
    {
        Assert.True(FootprintReader.TryRead(root, out var read));
        // Rounding to five places absorbs float-to-double conversion noise.
        return (Math.Round(read.Footprint.HalfX, 5), Math.Round(read.Footprint.HalfZ, 5));
    }

    [Fact]
    public void A_footprint_comes_from_the_structure_footprint_then_the_logic_box_then_colliders_then_meshes()
    {
        var root = StandInWorld.Piece("Hall", 0f, 90f, 0f, 2f, 2f);
        Child<SphereCollider>(root, "Rock").radius = 5f;
        // The piece's own 2 by 2 box wins over a sphere of radius 5.
        Assert.Equal((1.0, 1.0), Halves(root));
        var declared = Child<StructureFootprint>(root, "Declared");
        declared.FootprintCollider = Child<BoxCollider>(root, "Bounds");
        declared.FootprintCollider.size = new Vector3(4f, 1f, 6f);
        // An explicit footprint collider of 4 by 6 outranks that box, giving halves 2 and 3.
        Assert.Equal((2.0, 3.0), Halves(root));

        var plain = new GameObject("Prop");
        var trigger = Child<BoxCollider>(plain, "Trigger");
        trigger.isTrigger = true;
        trigger.size = new Vector3(4f, 1f, 4f);
        Child<CapsuleCollider>(plain, "Body").radius = 0.75f;
        // The trigger box is ignored, leaving the capsule's radius 0.75 as both halves.
        Assert.Equal((0.75, 0.75), Halves(plain));

        var drawn = new GameObject("Statue");
        var mesh = new Mesh { bounds = new Bounds(new Vector3(-1f, 0f, -2f), new Vector3(1f, 3f, 2f)) };
        Child<MeshRenderer>(drawn, "Look").gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
        // With only a mesh, its bounds of -1 to 1 in x and -2 to 2 in z give halves 1 and 2.
        Assert.Equal((1.0, 2.0), Halves(drawn));
        // An object with none of these sources yields no footprint.
        Assert.False(FootprintReader.TryRead(new GameObject("Empty"), out _));
    }

    [Fact]
    public void Off_the_terrain_tiles_the_height_is_the_highest_collider_under_the_point()
    {
        // x 150 lies off the terrain tiles, and with no collider there the sample fails.
        Assert.False(TerrainHeight.TrySample(150f, 0f, out _));
        var rock = new GameObject("Rock");
        rock.transform.position = new Vector3(150f, 2f, 0f);
        rock.AddComponent<BoxCollider>();
        Assert.True(TerrainHeight.TrySample(150f, 0f, out var y));
        // A unit box centred at height 2 has its top at 2.5.
        Assert.Equal(2.5f, y, 4);
        UnityEngine.Object.Destroy(rock);
    }

    [Fact]
    public void The_ghost_is_handed_to_the_snap_in_its_own_frame_and_an_invalid_one_keeps_the_guides()
    {
        var guides = new List<LaserLine[]> { LaserGeometry.LinesOf(new Footprint2D(5, 5, 0, 1, 1), 1.0) };
        AlignmentSnapState.Publish(new WorldFootprint(new Footprint2D(1, 0, 90, 2, 1), 0f, 1f, 0f, 0f), guides);
        Assert.True(AlignmentSnapState.TryGetMovingLocal(out var along, out var across, out var halfX, out var halfZ));
        // The ghost comes back in its own frame, with its unrotated half extents 2 and 1.
        Assert.Equal((0.0, 1.0, 2.0, 1.0), (Math.Round(along, 9), Math.Round(across, 9), halfX, halfZ));

        // A default, invalid footprint withdraws the moving ghost but keeps the single published
        // guide set.
        AlignmentSnapState.Publish(default, guides);
        Assert.False(AlignmentSnapState.TryGetMovingLocal(out _, out _, out _, out _));
        Assert.Single(AlignmentSnapState.StationaryLines);
        // The state is static, so it is cleared here for the tests that follow.
        AlignmentSnapState.Clear();
    }
}
