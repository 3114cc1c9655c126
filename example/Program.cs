// Starts Grid Lock as BepInEx would, on the stand-ins, and plays a few frames of building: each
// job of the plug-in once, printing where each point ended. Run: dotnet run --project example
using AskaGridLock;
using AskaGridLock.Example;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using SSSGame;
using UnityEngine;

Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "gridlock-example", "config");
if (Directory.Exists(Paths.ConfigPath)) Directory.Delete(Paths.ConfigPath, true);
var world = new StandInWorld();
var house = world.Place("House", 6f, 0f, 0f, 4f, 4f);
world.Place("Shed", -6f, 0f, 0f, 3f, 2f);

// The loader makes the plug-in and calls Load.
var plugin = (BasePlugin)Activator.CreateInstance(typeof(Plugin))!;
plugin.Load();
Console.WriteLine($"config written to {plugin.Config.ConfigFilePath}");

static string Pose(Vector3 p, Quaternion r) => $"({p.x:F2}, {p.y:F2}, {p.z:F2}) yaw {r.eulerAngles.y:F1}";

// Anchor-point snap: the cursor at (0.4, 2.7) with the piece turned 37 degrees.
var ghost = world.Hold(world.AnchorTool, StandInWorld.Piece("HutGhost", 0f, 0f, 0f, 2f, 2f), 37f);
world.AnchorTool._OnBuildRayChanged(StandInWorld.RayAt(0.4f, 2.7f));
StandInEngine.Step();
var placement = world.AnchorTool._pointPlacement;
Console.WriteLine($"anchor snap: cursor (0.40, 2.70) yaw 37 -> {Pose(placement.position, placement.rotation)}");
Console.WriteLine($"  lasers drawn: {StandInWorld.Lasers().Length}, ghost at {Pose(ghost.transform.position, ghost.transform.rotation)}");

// Free move: hold the key, move the cursor 0.3, release.
StandInEngine.HeldKeys.Add(KeyCode.LeftShift);
StandInEngine.Step();
world.AnchorTool._OnBuildRayChanged(StandInWorld.RayAt(0.7f, 2.7f));
Console.WriteLine($"free move held, cursor +0.3 -> {Pose(placement.position, placement.rotation)}");
StandInEngine.HeldKeys.Remove(KeyCode.LeftShift);
StandInEngine.Step();
Console.WriteLine($"free move released -> {Pose(placement.position, placement.rotation)}");

// Alignment snap: a ghost at yaw 30 whose edge lies 0.3 off the wall line of a barn at yaw 30.
world.Builder._EndBuilding();
var right = Quaternion.Euler(0f, 30f, 0f) * new Vector3(1f, 0f, 0f);
var barnAt = new Vector3(-20f, 0f, 10f) + right * 4.3f;
world.Place("Barn", barnAt.x, barnAt.z, 30f, 4f, 4f);
world.Hold(world.AnchorTool, StandInWorld.Piece("BarnGhost", 0f, 0f, 0f, 4f, 4f), 30f);
world.AnchorTool._OnBuildRayChanged(StandInWorld.RayAt(-20f, 10f));
StandInEngine.Step();
world.AnchorTool._OnBuildRayChanged(StandInWorld.RayAt(-20f, 10f));
StandInEngine.Step();
Console.WriteLine($"alignment snap: grid pose (-20, 10) yaw 30 -> {Pose(placement.position, placement.rotation)}");
Console.WriteLine($"  lasers drawn: {StandInWorld.Lasers().Length}, green: {StandInWorld.Lasers().Count(l => l.startColor.g > 0.9f && l.startColor.r < 0.5f)}");

// Fence post snap: a 2-unit fence whose right pole comes within reach of a post.
world.Builder._EndBuilding();
world.Place("FencePost", 10.3f, 20.2f, 0f, 0.3f, 0.3f).gameObject.AddComponent<Anchor>();
world.Hold(world.FenceTool, StandInWorld.FenceGhost(2f), 0f);
world.FenceTool._OnBuildRayChanged(StandInWorld.RayAt(9.1f, 20.4f));
var fence = world.FenceTool._pointPlacement;
Console.WriteLine($"fence snap: post at (10.30, 20.20), cursor (9.10, 20.40) -> anchor {Pose(fence.position, fence.rotation)}");

// Road: from (0.2, -10.3) to a cursor 7.6 away; the segment may be 6 long.
world.Builder._EndBuilding();
var road = world.LayRoad(0.2f, -10.3f, 7.6f, -10.3f);
StandInEngine.Step();
Console.WriteLine($"road: first point {road.GetPosition(0)}, moved point {road.GetPosition(1)}, valid {road.isValid}, lasers {StandInWorld.Lasers().Length}");
world.RoadTool._currentMode = SplinePlacementTool.Mode.Edit;
world.RoadTool._OnBuildRayChanged(StandInWorld.RayAt(7.6f, -10.3f));
StandInEngine.Step();
Console.WriteLine($"road tool out of its drawing mode: lasers {StandInWorld.Lasers().Length}");

// Terrain tool: create at (3.3, 5.1) with the angle at 37, then rotate by 1.4 x rotateSpeed.
world.Builder._EndBuilding();
var tool = world.TerrainTool;
world.Builder._placementTool = tool;
tool._angle = 37f;
tool._OnBuildRayChanged(StandInWorld.RayAt(3.3f, 5.1f));
var start = tool._dynamicPlacement.points[0];
Console.WriteLine($"terrain tool create: cursor (3.30, 5.10) -> start {Pose(start.position, start.rotation)}, marker {tool._marker!.transform.position}");
tool._dynamicPlacement.points = new[] { start, new PointPlacement { position = start.position + new Vector3(0f, 0f, 5f) } };
tool._currentStage = DynamicDimensionsPlacementTool.DynamicPlacementToolStage.Rotate;
tool._OnRotate(1.4f);
var far = tool._dynamicPlacement.points[1];
Console.WriteLine($"terrain tool rotate +7: start {Pose(start.position, start.rotation)}, far point {far.position}");

// Session end and removal.
world.Builder._EndBuilding();
world.Settlement.RemoveStructure(house);
StandInEngine.Step();
Console.WriteLine($"build ended: lasers {StandInWorld.Lasers().Length}; house removed: {!world.Settlement.structures.Contains(house)}");
