using AskaShared.Game;
using HarmonyLib;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;

namespace AskaGridLock;

[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
public class Plugin : BasePlugin
{
    /// <summary>
    /// This GUID also prefixes each Harmony id in Load, so changing it changes those ids too.
    /// </summary>
    public const string PluginGuid = "ixretro.gridlock";
    public const string PluginName = "Grid Lock";
    public const string PluginVersion = "1.3.0";

    internal static BepInEx.Logging.ManualLogSource Log = null!;

    public override void Load()
    {
        // This is assigned first, because the registrations and the arming below all log through
        // Plugin.Log.
        Log = base.Log;

        // Register the IL2CPP tool types before anything references them.
        ClassInjector.RegisterTypeInIl2Cpp<GridLockTool>();
        ClassInjector.RegisterTypeInIl2Cpp<LaserOverlay>();

        // Two slots: one for the grid tool, one to draw the lasers.
        LocalPlayerTool.Register(Log, "GridLockTool", Vector3.zero, new[] { typeof(GridLockTool) });
        LocalPlayerTool.Register(Log, "GridLockLaser", Vector3.zero, new[] { typeof(LaserOverlay) });

        // Config before the patches arm - the snappers read it on the first hover ray.
        GridLockConfig.Init(Config);

        // One Harmony instance per patcher.
        SnapPatches.Arm(new Harmony($"{PluginGuid}.snap"));
        // Each patcher arms on its own, so a patcher whose hooks fail does not keep the others
        // from arming.
        TerrainSnapPatches.Arm(new Harmony($"{PluginGuid}.terrain"));
        RoadSnapPatches.Arm(new Harmony($"{PluginGuid}.road"));

        Log.LogInfo($"{PluginName} v{PluginVersion} loaded.");
    }
}
