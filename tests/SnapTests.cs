/*
 * Checks how the plug-in rewrites the poses the game's placement tools produce: the anchor tool's
 * cell and yaw snap, fence poles landing on posts, the pull onto a parallel wall, free move on
 * Shift, road points and the terrain tool's start and far point. Each test holds a ghost on a
 * tool, moves the cursor with the base class's Cursor, which fires the tool's ray hook and plays a
 * frame, and then reads the tool's placement. Settings changed through Set and structures placed
 * through Place are put back by Dispose.
 */
using AskaGridLock.Example;
using SSSGame;
using UnityEngine;
using Xunit;

namespace AskaGridLock.Tests;

public sealed class SnapTests : PluginTest
{
    public SnapTests(LoadedPlugin loaded) : base(loaded) { }

    /// <summary>
    /// The anchor tool's placement, which the snap writes and the asserts read.
    /// </summary>
    private AnchorPointPlacement Placed => World.AnchorTool._pointPlacement;

    /// <summary>
    /// Only x and z, to three places; y is checked on its own since the snap keeps the game's
    /// height.
    /// </summary>
    private static void AssertAt(float x, float z, Vector3 actual)
    {
        Assert.Equal(x, actual.x, 3);
        Assert.Equal(z, actual.z, 3);
    }

    [Fact]
    public void The_local_ghost_snaps_to_the_cell_and_rotation_step_and_its_preview_moves_with_it()
    {
        Set("Grid", "Spacing", 1.0);
        var ghost = World.Hold(World.AnchorTool, StandInWorld.Piece("Ghost", 0f, 0f, 0f, 2f, 2f), 0f);
        // Pitch 10 and roll 5 alongside yaw 37 show that only yaw is snapped.
        Placed.rotation = Quaternion.Euler(10f, 37f, 5f);

        Cursor(World.AnchorTool, 3.4f, -79.6f);

        AssertAt(4f, -80f, Placed.position);
        // The height stays the game's ground at the cursor's x of 3.4, not at the snapped 4.
        Assert.Equal(StandInWorld.GroundAt(3.4f), Placed.position.y, 3);
        var euler = Placed.rotation.eulerAngles;
        // 37 snaps to 30 while pitch and roll pass through.
        Assert.Equal(30f, euler.y, 2);
        Assert.Equal(10f, euler.x, 2);
        Assert.Equal(5f, euler.z, 2);
        // The ghost object follows the snapped placement.
        Assert.Equal(Placed.position, ghost.transform.position);

        // The cursor right over the snapped point: x and z stay, the game's new height is kept.
        Cursor(World.AnchorTool, 4f, -80f);
        AssertAt(4f, -80f, Placed.position);
        Assert.Equal(StandInWorld.GroundAt(4f), Placed.position.y, 3);
    }

    [Fact]
    public void With_the_grid_off_or_on_another_players_tool_the_games_pose_stands()
    {
        World.Hold(World.AnchorTool, StandInWorld.Piece("Ghost", 0f, 0f, 0f, 2f, 2f), 37f);
        Set("Grid", "Enabled", false);
        Cursor(World.AnchorTool, 3.4f, -79.6f);
        // With the grid off, position and yaw stay as the game set them.
        AssertAt(3.4f, -79.6f, Placed.position);
        Assert.Equal(37f, Placed.rotation.eulerAngles.y, 2);

        // Set's undo would also restore it; turning it back on here lets the next check rest on
        // the tool alone.
        Loaded.Setting<bool>("Grid", "Enabled").Value = true;
        // A tool that is not the local builder's is left alone even with the grid on.
        var other = new GameObject("OtherPlayer").AddComponent<AnchorPointPlacementTool>();
        other._pointPlacement.rotation = Quaternion.Euler(0f, 37f, 0f);
        other._OnBuildRayChanged(StandInWorld.RayAt(3.4f, -79.6f));
        AssertAt(3.4f, -79.6f, other._pointPlacement.position);
        Assert.Equal(37f, other._pointPlacement.rotation.eulerAngles.y, 2);
    }

    [Fact]
    public void A_fence_pole_lands_on_a_post_within_reach_and_stays_on_the_grid_beyond_it()
    {
        Place("FencePost", 10.3f, -59.8f, 0f, 0.3f, 0.3f).gameObject.AddComponent<Anchor>();
        // A fence ghost of width 2, its poles 1 either side of its centre.
        World.Hold(World.FenceTool, StandInWorld.FenceGhost(2f), 0f);
        var fence = World.FenceTool._pointPlacement;

        // Snapped to (9, -60), the right pole would stand at (10, -60), about 0.36 from the post
        // and within reach, so the fence shifts by (0.3, 0.2) to put that pole on it.
        Cursor(World.FenceTool, 9.1f, -59.6f);
        AssertAt(9.3f, -59.8f, fence.position);

        // The right pole would stand at (9, -60), 1.32 from the post: beyond PostSnapRadius 1.
        Cursor(World.FenceTool, 7.6f, -59.6f);
        AssertAt(8f, -60f, fence.position);
    }

    /// <summary>
    /// Local +x turned 30 degrees about the vertical.
    /// </summary>
    private static readonly Vector3 Right30 = Quaternion.Euler(0f, 30f, 0f) * new Vector3(1f, 0f, 0f);

    /// <summary>A 4 x 4 structure at yaw 30 whose near wall lies 0.3 beyond a 4 x 4 ghost at (x, z).</summary>
    private void PlaceBarnBeside(float x, float z)
    {
        // 4.3 is the ghost's half 2, the barn's half 2 and the 0.3 gap.
        var at = new Vector3(x, 0f, z) + Right30 * 4.3f;
        Place("Barn", at.x, at.z, 30f, 4f, 4f);
    }

    [Fact]
    public void An_angled_ghost_is_pulled_onto_the_parallel_wall_line_of_a_placed_structure()
    {
        PlaceBarnBeside(-20f, -40f);
        World.Hold(World.AnchorTool, StandInWorld.Piece("Ghost", 0f, 0f, 0f, 4f, 4f), 30f);

        // The cursor is moved twice, and only the second result is checked.
        Cursor(World.AnchorTool, -20f, -40f);
        Cursor(World.AnchorTool, -20f, -40f);

        var moved = Placed.position - new Vector3(-20f, Placed.position.y, -40f);
        // The move is 0.3 along the barn's facing and 0.3 long, so it has no sideways part.
        Assert.Equal(0.3f, moved.x * Right30.x + moved.z * Right30.z, 3);
        Assert.Equal(0.3f, moved.magnitude, 3);
    }

    [Fact]
    public void No_alignment_pull_at_a_cardinal_yaw_for_a_skewed_piece_or_with_the_setting_off()
    {
        // The shed's near wall at -17.7 lies 0.3 from the ghost's at -18, as in the angled case,
        // but at yaw 0.
        Place("Shed", -15.7f, -40f, 0f, 4f, 4f);
        World.Hold(World.AnchorTool, StandInWorld.Piece("Ghost", 0f, 0f, 0f, 4f, 4f), 0f);
        Cursor(World.AnchorTool, -20f, -40f);
        Cursor(World.AnchorTool, -20f, -40f);
        AssertAt(-20f, -40f, Placed.position);

        World.Builder._EndBuilding();
        PlaceBarnBeside(-20f, -30f);
        // The same angled setup, now on the fence tool.
        World.Hold(World.FenceTool, StandInWorld.Piece("Ghost", 0f, 0f, 0f, 4f, 4f), 30f);
        Cursor(World.FenceTool, -20f, -30f);
        Cursor(World.FenceTool, -20f, -30f);
        AssertAt(-20f, -30f, World.FenceTool._pointPlacement.position);

        // The alignment snap switched off, back on the anchor tool.
        Set("Laser", "AlignmentSnap", false);
        World.Hold(World.AnchorTool, StandInWorld.Piece("Ghost", 0f, 0f, 0f, 4f, 4f), 30f);
        Cursor(World.AnchorTool, -20f, -30f);
        Cursor(World.AnchorTool, -20f, -30f);
        AssertAt(-20f, -30f, Placed.position);
    }

    [Fact]
    public void The_free_move_key_moves_the_ghost_off_the_grid_without_a_jump_and_release_snaps_it_back()
    {
        World.Hold(World.AnchorTool, StandInWorld.Piece("Ghost", 0f, 0f, 0f, 2f, 2f), 0f);
        Cursor(World.AnchorTool, 0.4f, -20.3f);
        // 0.4 snaps to 0 and -20.3 to -20.
        AssertAt(0f, -20f, Placed.position);

        StandInEngine.HeldKeys.Add(KeyCode.LeftShift);
        StandInEngine.Step();
        // Pressing Shift leaves the ghost where it was, with no jump.
        AssertAt(0f, -20f, Placed.position);
        Cursor(World.AnchorTool, 0.7f, -20.3f);
        // 0.7 minus the 0.4 gap carried from entry.
        AssertAt(0.3f, -20f, Placed.position);

        StandInEngine.HeldKeys.Remove(KeyCode.LeftShift);
        StandInEngine.Step();
        // On release 0.7 snaps to 1.
        AssertAt(1f, -20f, Placed.position);
    }

    [Fact]
    public void Picking_another_piece_ends_free_mode()
    {
        World.Hold(World.AnchorTool, StandInWorld.Piece("Ghost", 0f, 0f, 0f, 2f, 2f), 0f);
        Cursor(World.AnchorTool, 0.4f, -20.3f);
        StandInEngine.HeldKeys.Add(KeyCode.LeftShift);
        StandInEngine.Step();
        Cursor(World.AnchorTool, 0.7f, -20.3f);
        AssertAt(0.3f, -20f, Placed.position);

        // Holding a new piece drops the carried gap, so the next cursor move snaps again.
        World.Hold(World.AnchorTool, StandInWorld.Piece("OtherGhost", 0f, 0f, 0f, 2f, 2f), 0f);
        StandInEngine.Step();
        Cursor(World.AnchorTool, 0.7f, -20.3f);
        AssertAt(1f, -20f, Placed.position);
    }

    [Fact]
    public void A_road_point_snaps_to_the_nearest_node_within_the_segment_limit_at_terrain_height()
    {
        var placement = World.LayRoad(0.2f, 0.3f, 7.6f, 0.3f);

        // The first point snaps to the node (0, 0).
        AssertAt(0f, 0f, placement.GetPosition(0));
        // (7, 0) and (6, 0) lie further than 6 from the pinned point once the slope counts.
        var moved = placement.GetPosition(1);
        AssertAt(5f, 0f, moved);
        // The height is taken at the snapped x of 5.
        Assert.Equal(StandInWorld.GroundAt(5f), moved.y, 3);
        Assert.True(placement.isValid);
    }

    [Fact]
    public void A_road_point_is_left_as_laid_with_road_snapping_off_or_the_free_move_key_held()
    {
        foreach (var freeMove in new[] { false, true })
        {
            // The first pass has road snapping off; the second has it on but Shift held.
            Set("Grid", "SnapRoads", freeMove);
            if (freeMove) StandInEngine.HeldKeys.Add(KeyCode.LeftShift);
            var placement = World.LayRoad(0.2f, 0.3f, 7.6f, 0.3f);

            AssertAt(7.6f, 0.3f, placement.GetPosition(1));
            // The unsnapped point is reported invalid in both passes.
            Assert.False(placement.isValid);
        }
    }

    [Fact]
    public void A_terrain_tool_snaps_its_start_and_yaw_then_swings_its_far_point_onto_the_step()
    {
        var tool = World.TerrainTool;
        // Makes the terrain tool the builder's active tool.
        World.Builder._placementTool = tool;
        tool._angle = 37f;
        tool._currentStage = DynamicDimensionsPlacementTool.DynamicPlacementToolStage.Create;
        tool._OnBuildRayChanged(StandInWorld.RayAt(3.3f, 20.1f));

        var start = tool._dynamicPlacement.points[0];
        // 3.3 and 20.1 snap to 3 and 20, yaw 37 to 30, and the marker follows the start.
        AssertAt(3f, 20f, start.position);
        Assert.Equal(30f, start.rotation.eulerAngles.y, 2);
        Assert.Equal(start.position, tool._marker!.transform.position);

        // A far point 5 along z from the start.
        var far = new PointPlacement { position = start.position + new Vector3(0f, 0f, 5f) };
        tool._dynamicPlacement.points = new[] { start, far };
        tool._currentStage = DynamicDimensionsPlacementTool.DynamicPlacementToolStage.Rotate;
        tool._OnRotate(1.4f);

        // The game turned 7 degrees to 44; the step pins 45, so the far point swings 15 in all.
        Assert.Equal(45f, start.rotation.eulerAngles.y, 2);
        // The 5-long arm swung by 15 degrees, with the height taken afresh at its end.
        var expected = start.position + Quaternion.Euler(0f, 15f, 0f) * new Vector3(0f, 0f, 5f);
        AssertAt(expected.x, expected.z, far.position);
        Assert.Equal(StandInWorld.GroundAt(expected.x), far.position.y, 3);
    }
}
