/*
 * Checks the pure snap and laser rules one at a time by calling their static methods and types
 * with hand-picked numbers and comparing exact results, with no engine, world or plug-in state
 * involved. Each test pins edge cases next to the ordinary one: halves, wrap-around, NaN and
 * infinite input, zero radii or extensions, duplicate points and ranges that only touch. The
 * numbers are chosen so each expected value can be traced by hand, so a changed rule shows up as a
 * single failing assertion.
 */
using AskaGridLock.Core;
using AskaGridLock.Core.Laser;
using Xunit;

namespace AskaGridLock.Tests;

/// <summary>The public pure core: each rule the snaps and the lasers rest on.</summary>
public sealed class CoreTests
{
    [Fact]
    public void SnapMath_rounds_halves_away_from_zero_and_wraps_yaw_into_one_turn()
    {
        // 3 / 2 is 1.5, a half, which rounds away from zero to 2 and so back to 4; the negative
        // case mirrors it to -4 rather than rounding up toward zero.
        Assert.Equal(4.0, SnapMath.SnapAxis(3.0, 2.0));
        Assert.Equal(-4.0, SnapMath.SnapAxis(-3.0, 2.0));
        // A step of 0 leaves the value unchanged at 3.3.
        Assert.Equal(3.3, SnapMath.SnapAxis(3.3, 0.0));
        // 358 / 15 is about 23.9, which rounds to 24 steps, 360 degrees, and that wraps to 0.
        Assert.Equal(0.0, SnapMath.SnapYaw(358.0, 15.0));
        // -50 / 15 is about -3.3, which rounds to -3 steps, -45, and adding a full turn gives 315.
        Assert.Equal(315.0, SnapMath.SnapYaw(-50.0, 15.0));
    }

    [Fact]
    public void GridConfig_clamps_each_value_and_derives_the_cell()
    {
        // The NaN spacing falls to the minimum, the infinite rotation step to the maximum and a
        // post radius of 9 is cut to its maximum; the cell asserted below comes from these clamped
        // values.
        var config = new GridConfig(double.NaN, double.PositiveInfinity, 2.0, 9.0);
        Assert.Equal(GridConfig.MinSpacing, config.Spacing);
        Assert.Equal(GridConfig.MaxRotationStep, config.RotationStep);
        Assert.Equal(GridConfig.MaxPostSnapRadius, config.PostSnapRadius);
        Assert.Equal(0.02, config.Cell, 9);
        // default skips the constructor, so its all-zero fields are never clamped, and such a
        // config reports itself as not usable.
        Assert.False(default(GridConfig).IsUsable);
    }

    [Fact]
    public void LaserConfig_replaces_out_of_range_values_with_the_nearest_bound()
    {
        // 100 is cut to the longest extension, 0 is raised to the shortest detection distance, the
        // NaN tolerance goes to the minimum and a negative value yields a minimum footprint
        // half-extent of 0; after these replacements the config is still usable.
        var config = new LaserConfig(100, 0, double.NaN, 0.1, 1, 0.1, 3, 15, -1, 0.5, 4, 0.02);
        Assert.Equal(LaserConfig.MaxExtensionLength, config.ExtensionLength);
        Assert.Equal(LaserConfig.MinDetectionDistance, config.DetectionDistance);
        Assert.Equal(LaserConfig.MinTolerance, config.Tolerance);
        Assert.Equal(0.0, config.MinFootprintHalfExtent);
        Assert.True(config.IsUsable);
    }

    [Fact]
    public void RoadSnap_keeps_a_segment_within_its_limit_and_rejects_nodes_without_a_height()
    {
        // The height function stands for the terrain; flat ground at 0 keeps slope out of the
        // first cases.
        static double Flat(double x, double z) => 0.0;
        // With no pinned point each axis just snaps to the spacing of 2: 3.2 to 4 and 0.2 to 0.
        Assert.Equal((4.0, 0.0), RoadSnap.Choose(3.2, 0.2, null, 2.0, 3.0, Flat));
        // Pinned at the origin with a limit of 3, the nearest node (4, 0) lies 4 away, so the next
        // one back, (2, 0), is taken.
        Assert.Equal((2.0, 0.0), RoadSnap.Choose(3.2, 0.0, (0, 0, 0), 2.0, 3.0, Flat));
        // A NaN height at the nodes leaves no usable node, so the point stays where it was laid.
        Assert.Equal((3.2, 0.0), RoadSnap.Choose(3.2, 0.0, (0, 0, 0), 2.0, 3.0, (x, z) => double.NaN));
        // The pinned point stands at height 5, so even (2, 0) is about 5.4 away in three
        // dimensions, beyond the limit of 3, and the point is kept.
        Assert.Equal((3.2, 0.0), RoadSnap.Choose(3.2, 0.0, (0, 5, 0), 2.0, 3.0, Flat));
    }

    [Fact]
    public void PostSnap_takes_the_nearest_finite_neighbour_within_the_radius_else_the_grid_point()
    {
        // The NaN neighbour must be skipped; (0.5, 0.5) lies about 0.707 from the origin and (1,
        // 0) exactly 1.
        var neighbours = new[] { (double.NaN, 0.0), (1.0, 0.0), (0.5, 0.5) };
        // A radius of 0.8 reaches only (0.5, 0.5), the nearest finite neighbour, so it wins over
        // the grid point (9, 9).
        Assert.Equal((0.5, 0.5), PostSnap.Choose(0, 0, 9, 9, neighbours, 0.8));
        // At 0.7 that neighbour lies just out of reach, so the grid point is returned.
        Assert.Equal((9.0, 9.0), PostSnap.Choose(0, 0, 9, 9, neighbours, 0.7));
        Assert.Equal((9.0, 9.0), PostSnap.Choose(0, 0, 9, 9, neighbours, 0));
    }

    [Fact]
    public void FreeModeState_carries_the_entry_offset_until_it_exits()
    {
        var free = new FreeModeState();
        // Entering records the gap between the snapped pose (10, 4, 90) and the raw one (9.7, 4.2,
        // 87): 0.3, -0.2 and 3 degrees.
        free.EnterFree(new GridPose(10, 4, 90), new GridPose(9.7, 4.2, 87));
        // While free that gap is added to each raw pose, so (10.7, 4.2, 87) shows as (11, 4, 90)
        // and the ghost does not jump on entry.
        var shown = free.PoseWhileFree(new GridPose(10.7, 4.2, 87));
        Assert.Equal(11.0, shown.X, 9);
        Assert.Equal(4.0, shown.Z, 9);
        Assert.Equal(90.0, shown.Yaw, 9);
        free.ExitFree();
        Assert.False(free.IsFree);
        // After exit the raw pose passes through unchanged.
        Assert.Equal(10.7, free.PoseWhileFree(new GridPose(10.7, 4.2, 87)).X, 9);
    }

    [Fact]
    public void Footprint2D_turns_clockwise_from_above_and_lists_its_corners_in_order()
    {
        // At yaw 90 forward points along +x and right along -z, a clockwise turn seen from above.
        var (fx, fz) = Footprint2D.Forward(90);
        var (rx, rz) = Footprint2D.Right(90);
        Assert.Equal((1.0, 0.0, 0.0, -1.0), (Math.Round(fx, 9), Math.Round(fz, 9), Math.Round(rx, 9), Math.Round(rz, 9)));
        // Half extents 2 and 1 at the origin give corners starting at (-2, -1) and going round the
        // rectangle in turn.
        Assert.Equal(new[] { (-2.0, -1.0), (2.0, -1.0), (2.0, 1.0), (-2.0, 1.0) }, new Footprint2D(0, 0, 0, 2, 1).Corners());
        // A zero half-extent makes the footprint invalid.
        Assert.False(new Footprint2D(0, 0, 0, 0, 1).IsValid);
    }

    [Fact]
    public void LaserGeometry_lays_one_extended_line_along_each_edge()
    {
        // The 4 by 2 footprint gives one line per edge, each extended by 1 past both corners.
        var lines = LaserGeometry.LinesOf(new Footprint2D(0, 0, 0, 2, 1), 1.0);
        Assert.Equal(4, lines.Length);
        Assert.Equal((1.0, 0.0), (lines[0].DirX, lines[0].DirZ));
        // The first edge runs 4 long from its corner at parameter 0, so with extension 1 its range
        // is -1 to 5.
        Assert.Equal((-1.0, 5.0), (lines[0].TMin, lines[0].TMax));
        // In world x that is the edge from -2 to 2 widened by 1 each way, -3 to 3.
        Assert.Equal((-3.0, 3.0), (lines[0].Laser.AX, lines[0].Laser.BX));
        // An extension of 0 yields no lines at all.
        Assert.Empty(LaserGeometry.LinesOf(new Footprint2D(0, 0, 0, 2, 1), 0.0));
    }

    [Fact]
    public void GridReference_picks_grid_lines_edges_or_centre_lines_by_footprint()
    {
        // A yaw a fraction of a degree off a right angle, such as -0.3, still counts as cardinal;
        // 45 does not.
        Assert.True(GridReference.IsCardinal(-0.3));
        Assert.False(GridReference.IsCardinal(45));
        // 4.015 and 5.99 both sit close enough to multiples of 2 to count as on the grid.
        Assert.True(GridReference.IsOnGrid(4.015, 5.99, 2));

        // Cardinal on the grid: bounds 3.3..4.7 both snap to 4, widened to one cell.
        var grid = GridReference.LinesFor(new Footprint2D(4, 0, 0, 0.7, 3), 4, 0, 2, 1);
        Assert.Equal((4.0, 6.0), (grid[0].Edge.AX, grid[0].Edge.BX));
        // A centre of 4.5 is off the grid, so the lines follow the footprint's own edges, 4.5 plus
        // and minus 0.7.
        var edges = GridReference.LinesFor(new Footprint2D(4.5, 0, 0, 0.7, 3), 4.5, 0, 2, 1);
        Assert.Equal((3.8, 5.2), (Math.Round(edges[0].Edge.AX, 9), Math.Round(edges[0].Edge.BX, 9)));
        // Turned 90 degrees, this small footprint gets two centre lines instead of edges; the
        // first spans 4.5 plus and minus 0.3, its half-extent that now lies along x.
        var centre = GridReference.LinesFor(new Footprint2D(4.5, 0, 90, 0.6, 0.3), 4.5, 0, 2, 1);
        Assert.Equal(2, centre.Length);
        Assert.Equal((4.2, 4.8), (Math.Round(centre[0].Edge.AX, 9), Math.Round(centre[0].Edge.BX, 9)));
    }

    [Fact]
    public void LaserAlignment_reports_parallel_lines_within_tolerance_that_truly_overlap()
    {
        // Two 2 by 2 footprints with parallel edges, the second 3.5 along x and 0.03 across.
        var moving = LaserGeometry.LinesOf(new Footprint2D(0, 0, 0, 1, 1), 1.0);
        var beside = LaserGeometry.LinesOf(new Footprint2D(3.5, 0.03, 0, 1, 1), 1.0);
        // The 0.03 gap between the matching edges is under the 0.05 tolerance and comes back as
        // the offset.
        var match = LaserAlignment.Find(moving, new[] { beside }, 0.05).First(m => m.MovingEdge == 0);
        Assert.Equal(0.03, match.Offset, 9);
        // The green line spans both extended edges together: from -1 - 1 on the moving one to 3.5
        // + 1 + 1 on the other.
        Assert.Equal((-2.0, 5.5), (match.Green.AX, match.Green.BX));

        // Touching ranges (2 apart with extension 1) and a gap beyond tolerance report nothing.
        var touching = LaserGeometry.LinesOf(new Footprint2D(4, 0, 0, 1, 1), 1.0);
        // The moving edge's extended range ends at x 2 and the other's, from 4 - 1 - 1, begins
        // there.
        Assert.DoesNotContain(LaserAlignment.Find(moving, new[] { touching }, 0.05), m => m.MovingEdge == 0);
        // The 0.3 gap exceeds the 0.05 tolerance, so the whole result is empty.
        Assert.Empty(LaserAlignment.Find(moving, new[] { LaserGeometry.LinesOf(new Footprint2D(4, 0.3, 0, 1, 1), 1.0) }, 0.05));
    }

    [Fact]
    public void AlignmentSnap_pulls_across_the_nearest_guide_then_along_it_onto_a_perpendicular_one()
    {
        var moving = LaserGeometry.LinesOf(new Footprint2D(0, 0, 0, 1, 1), 1.0);
        // The neighbour sits 0.3 across, and its near edge at 2.4 - 1 lies 0.4 beyond the moving
        // footprint's right edge at 1.
        var neighbour = LaserGeometry.LinesOf(new Footprint2D(2.4, 0.3, 0, 1, 1), 1.0);
        Assert.True(AlignmentSnap.Compute(moving, new[] { neighbour }, 0.5, out var dx, out var dz));
        // Both pulls are taken: 0.3 across onto the shared edge line, then 0.4 along onto the
        // neighbour's perpendicular edge.
        Assert.Equal((0.4, 0.3), (Math.Round(dx, 9), Math.Round(dz, 9)));
        // With a tolerance of 0.2 the across gap of 0.3 is already too wide, so nothing moves and
        // false is returned.
        Assert.False(AlignmentSnap.Compute(moving, new[] { neighbour }, 0.2, out _, out _));
    }

    [Fact]
    public void RoadLasers_offset_each_segment_both_ways_and_fall_back_to_a_square_on_one_point()
    {
        // The repeated origin is dropped, leaving one segment to (4, 0), offset 1.5 to each side.
        var lines = RoadLasers.LinesFor(new[] { (0.0, 0.0), (0.0, 0.0), (4.0, 0.0) }, 1.5, 1.0);
        Assert.Equal(2, lines.Length);
        Assert.Equal((1.5, -1.5), (lines[0].Edge.AZ, lines[1].Edge.AZ));
        // Two copies of one point leave no segment, so four lines in a square around the point are
        // drawn instead.
        Assert.Equal(4, RoadLasers.LinesFor(new[] { (1.0, 1.0), (1.0, 1.0) }, 1.5, 1.0).Length);
    }

    [Fact]
    public void SnapPoints_covers_a_square_nearest_first_up_to_the_cap()
    {
        // The cursor (0.4, 0.4) snaps to (0, 0), and a reach of 1.5 with spacing 1 covers the 3 by
        // 3 block around it.
        var points = SnapPoints.Around(0.4, 0.4, 1, 1.5, 100);
        Assert.Equal((0.0, 0.0), points[0]);
        Assert.Equal(9, points.Count);
        // A cap of 3 cuts the list after three points, still led by the snapped one.
        Assert.Equal(new[] { (0.0, 0.0), (-1.0, -1.0), (-1.0, 1.0) }, SnapPoints.Around(0.4, 0.4, 1, 1.5, 3));
    }

    [Fact]
    public void CrossQuad_faces_the_camera_and_lies_flat_when_the_camera_is_on_its_axis()
    {
        Span<Point3> corners = new Point3[4];
        // With the camera straight above, the arm lies at height 0: 1 long plus 0.1 past each end
        // in x, and half the 0.2 width to either side in z.
        CrossQuad.Corners(new Point3(0, 0, 0), true, 1.0, 0.2, new Point3(0, 10, 0), corners);
        Assert.Equal((-1.1, 0.0, -0.1), (corners[0].X, corners[0].Y, Math.Round(corners[0].Z, 9)));
        Assert.Equal((1.1, 0.0, 0.1), (corners[2].X, corners[2].Y, Math.Round(corners[2].Z, 9)));
        // With the camera level on the arm's own x axis the quad cannot turn toward it, and it
        // keeps the flat half-width of 0.1 in z.
        CrossQuad.Corners(new Point3(0, 0, 0), true, 1.0, 0.2, new Point3(5, 0, 0), corners);
        Assert.Equal(0.1, corners[1].Z, 9);
    }

    [Fact]
    public void StationaryRescan_is_due_on_a_new_cell_a_new_version_or_after_the_interval()
    {
        // Same cell, same version and only 1.9 since the last scan at 10: not yet due.
        Assert.False(StationaryRescan.Due((1, 1), (1, 1), 3, 3, 10, 11.9));
        Assert.True(StationaryRescan.Due((1, 1), (1, 2), 3, 3, 10, 10));
        Assert.True(StationaryRescan.Due((1, 1), (1, 1), 3, 4, 10, 10));
        // At 2 after the last scan the interval is reached, and a rescan is due even with nothing
        // else changed.
        Assert.True(StationaryRescan.Due((1, 1), (1, 1), 3, 3, 10, 12));
    }
}
