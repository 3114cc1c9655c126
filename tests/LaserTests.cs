using AskaGridLock.Example;
using SSSGame;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace AskaGridLock.Tests;

public sealed class LaserTests : PluginTest
{
    public LaserTests(LoadedPlugin loaded) : base(loaded) { }

    /// <summary>
    /// Height that every drawn point is raised above the surface it lies on; the asserts compare y
    /// with that surface plus this lift.
    /// </summary>
    private const float Lift = 0.03f;

    /// <summary>
    /// Green means strong green and little red; the 0.9 bar sits above the 0.85 green the ghost's
    /// own lines carry in the pulse test.
    /// </summary>
    private static bool IsGreen(LineRenderer l) => l.startColor.g > 0.9f && l.startColor.r < 0.5f;

    /// <summary>
    /// Single throws unless exactly one renderer has this name, so each use also checks that the
    /// crosses are one object.
    /// </summary>
    private static MeshRenderer Crosses => Object.FindObjectsOfType<MeshRenderer>().Single(r => r.name == "GridLockSnapCrosses");

    /// <summary>A 2 x 2 ghost at (0, z) with one 2 x 2 structure whose front and back edges line up with it and a 3 x 3 one that does not.</summary>
    private GameObject GhostBetweenTwoStructures(float z)
    {
        // The hut stands 6 to the side at the same z and with the same 2 by 2 size, so the ghost's
        // front and back edges line up with its own.
        Place("Hut", 6f, z, 0f, 2f, 2f);
        // The 3 by 3 store sits 10 further along z, and none of its edges shares a line with the
        // ghost's.
        Place("Store", -7f, z + 10f, 0f, 3f, 3f);
        var ghost = World.Hold(World.AnchorTool, StandInWorld.Piece("Ghost", 0f, 0f, 0f, 2f, 2f), 0f);
        Cursor(World.AnchorTool, 0f, z);
        return ghost;
    }

    [Fact]
    public void A_live_ghost_shows_its_edges_the_neighbours_guides_green_alignments_and_red_crosses_on_the_terrain()
    {
        var ghost = GhostBetweenTwoStructures(40f);

        var core = StandInWorld.Lasers();
        // 4 ghost edges, 4 guides for each of the two structures and 2 green lines, one for each
        // shared front and back edge.
        Assert.Equal(4 + 4 + 4 + 2, core.Length);
        Assert.Equal(2, core.Count(IsGreen));
        Assert.All(core, l => Assert.Equal(0.05f, l.startWidth, 4));
        // Each core line has a wider, translucent halo twin.
        var halo = StandInWorld.Lasers("GridLockLaserHalo");
        Assert.Equal(core.Length, halo.Length);
        Assert.All(halo, l => Assert.Equal(0.2f, l.startWidth, 4));
        Assert.All(halo, l => Assert.Equal(0.375f, l.startColor.a, 4));

        // Each point of the ghost's edges sits on its floor, or on the ground where the ground rises above it.
        float floor = ghost.transform.position.y;
        // The filter keeps lines with little red that are not green; each of their points is
        // compared with the higher of floor and ground.
        foreach (var line in core.Where(l => l.startColor.r < 0.5f && !IsGreen(l)))
            for (var i = 0; i < line.positionCount; i++)
            {
                var p = line.GetPosition(i);
                Assert.Equal(Math.Max(floor, StandInWorld.GroundAt(p.x)) + Lift, p.y, 3);
            }

        var crosses = Object.FindObjectsOfType<MeshFilter>().Single(f => f.name == "GridLockSnapCrosses").sharedMesh!;
        Assert.True(Crosses.enabled);
        // 31 by 31 cross points with 8 vertices each.
        Assert.Equal(31 * 31 * 8, crosses.vertices.Length);
        Assert.Equal(new Color(1f, 0.15f, 0.1f, 0.9f), crosses.colors[0]);
    }

    [Fact]
    public void LaserPulse_swings_the_core_lines_brightness_by_8_percent_a_second_but_not_the_halo()
    {
        Set("Laser", "LaserPulse", true);
        World.Hold(World.AnchorTool, StandInWorld.Piece("Ghost", 0f, 0f, 0f, 2f, 2f), 0f);
        Cursor(World.AnchorTool, 0f, 40f);

        // Brightness swings 8 percent either way on a one-second sine of unscaled time; the halo
        // stays at the base 0.85.
        var pulse = 1f + 0.08f * MathF.Sin(2f * MathF.PI * Time.unscaledTime);
        Assert.All(StandInWorld.Lasers(), l => Assert.Equal(0.85f * pulse, l.startColor.g, 4));
        Assert.All(StandInWorld.Lasers("GridLockLaserHalo"), l => Assert.Equal(0.85f, l.startColor.g, 4));
    }

    [Fact]
    public void Nothing_is_drawn_with_either_switch_off_or_without_a_ghost()
    {
        // The three rounds are the laser switch off, the grid switch off, and the build ended with
        // both on.
        foreach (var (section, off) in new[] { ("Laser", true), ("Grid", true), ("Laser", false) })
        {
            var ghost = GhostBetweenTwoStructures(40f);
            if (off) Set(section, "Enabled", false);
            else World.Builder._EndBuilding();
            // One frame lets the plug-in react to the change before the asserts.
            StandInEngine.Step();

            Assert.Empty(StandInWorld.Lasers());
            Assert.Empty(StandInWorld.Lasers("GridLockLaserHalo"));
            Assert.False(Crosses.enabled);
            // The snap state is cleared too, so no moving ghost is left for the alignment pull.
            Assert.False(AlignmentSnapState.TryGetMovingLocal(out _, out _, out _, out _));
            // Dispose between rounds puts back the structures and settings of the round before.
            Dispose();
        }
    }

    [Fact]
    public void Guides_leave_out_flags_structures_built_into_another_and_small_props()
    {
        var flag = Place("Flagpole", 6f, 40f, 0f, 2f, 2f);
        Place("Annex", -6f, 40f, 0f, 2f, 2f).Parent = flag;
        Place("Crate", 0f, 46f, 0f, 1f, 1f);
        World.Hold(World.AnchorTool, StandInWorld.Piece("Ghost", 0f, 0f, 0f, 2f, 2f), 0f);
        Cursor(World.AnchorTool, 0f, 40f);

        // Only the ghost's own 4 edges remain: the flagpole, the annex parented to it and the 1 by
        // 1 crate give no guides.
        Assert.Equal(4, StandInWorld.Lasers().Length);
    }

    [Fact]
    public void A_ghost_hovering_beyond_the_height_limit_keeps_its_lines_on_the_ground()
    {
        var ghost = World.Hold(World.AnchorTool, StandInWorld.Piece("Ghost", 0f, 0f, 0f, 2f, 2f), 0f);
        // Raising the box by 20 lifts the ghost's floor beyond the height limit, so the lines fall
        // back to ground plus lift.
        ghost.GetComponentInChildren<BoxCollider>()!.center = new Vector3(0f, 20f, 0f);
        Cursor(World.AnchorTool, 0f, 40f);

        foreach (var line in StandInWorld.Lasers())
            for (var i = 0; i < line.positionCount; i++)
                Assert.Equal(StandInWorld.GroundAt(line.GetPosition(i).x) + Lift, line.GetPosition(i).y, 3);
    }

    [Fact]
    public void A_road_being_laid_shows_a_laser_either_side_of_its_segment_until_the_tool_leaves_drawing()
    {
        World.LayRoad(0f, 60f, 4f, 60f);
        StandInEngine.Step();

        var lasers = StandInWorld.Lasers();
        Assert.Equal(2, lasers.Length);
        var sides = lasers.Select(l => l.GetPosition(0).z).OrderBy(z => z).ToArray();
        // The two lasers lie 1 to either side of the segment at z 60.
        Assert.Equal(59f, sides[0], 3);
        Assert.Equal(61f, sides[1], 3);
        foreach (var laser in lasers)
        {
            // Each runs from 10 before the start to 10 past the end, 0 - 10 to 4 + 10, at a
            // constant z.
            Assert.Equal(-10f, laser.GetPosition(0).x, 3);
            Assert.Equal(14f, laser.GetPosition(laser.positionCount - 1).x, 3);
            Assert.All(Enumerable.Range(0, laser.positionCount), i => Assert.Equal(laser.GetPosition(0).z, laser.GetPosition(i).z, 3));
        }

        // Switching to edit mode and moving the ray leaves drawing, and the road lasers go.
        World.RoadTool._currentMode = SplinePlacementTool.Mode.Edit;
        World.RoadTool._OnBuildRayChanged(StandInWorld.RayAt(4f, 60f));
        StandInEngine.Step();
        Assert.Empty(StandInWorld.Lasers());
    }

    [Fact]
    public void Ending_the_build_clears_the_session_and_a_removed_structure_leaves_the_scan()
    {
        var hut = Place("Hut", 6f, 80f, 0f, 2f, 2f);
        World.Hold(World.AnchorTool, StandInWorld.Piece("Ghost", 0f, 0f, 0f, 2f, 2f), 0f);
        Cursor(World.AnchorTool, 0f, 80f);
        // Ghost edges, the hut's 4 guides and 2 green lines where their edges coincide.
        Assert.Equal(4 + 4 + 2, StandInWorld.Lasers().Length);

        World.Settlement.RemoveStructure(hut);
        StandInEngine.Step();
        // One frame after the removal only the ghost's edges remain.
        Assert.Equal(4, StandInWorld.Lasers().Length);

        // Holding Shift enters free move; the road laid afterwards fills the road laser points.
        StandInEngine.HeldKeys.Add(KeyCode.LeftShift);
        StandInEngine.Step();
        World.LayRoad(0f, 80f, 1f, 80f);
        Assert.True(SnapPatches.IsFreeMove);
        Assert.NotEmpty(RoadLaserSource.Points);

        // Ending the build resets free move, road points, the stationary scan's last draped lines
        // and the snap state in one go.
        World.Builder._EndBuilding();
        Assert.False(SnapPatches.IsFreeMove);
        Assert.Empty(RoadLaserSource.Points);
        Assert.Empty(StationaryScan.LastDraped!);
        Assert.False(AlignmentSnapState.TryGetMovingLocal(out _, out _, out _, out _));
    }
}
