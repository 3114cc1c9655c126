/*
 * Exercises the loaded Grid Lock plugin through a shared fixture. The tests check three things:
 * the start-up log and the tool objects created under the character; how arming reports hooks that
 * cannot bind; and how config reloads and setting changes feed the static settings. Tests read the
 * fixture's captured logs by exact message text.
 */
using BepInEx.Logging;
using HarmonyLib;
using SSSGame;
using UnityEngine;
using Xunit;

namespace AskaGridLock.Tests;

public sealed class StartTests : PluginTest
{
    public StartTests(LoadedPlugin loaded) : base(loaded) { }

    private bool Logged(string message) => Loaded.Logs.Any(l => l.Data.ToString() == message);

    [Fact]
    public void Load_arms_every_hook_makes_both_tool_slots_and_writes_the_defaults()
    {
        // Only entries logged before the load message count, so hooks armed later don't change the
        // count of 14.
        var start = Loaded.Logs.TakeWhile(l => l.Data.ToString() != "Grid Lock v1.3.0 loaded.").ToList();
        Assert.True(Logged("Grid Lock v1.3.0 loaded."));
        Assert.Equal(14, start.Count(l => l.Data.ToString()!.StartsWith("[GridLock][armed]")));
        Assert.DoesNotContain(start, l => l.Level != LogLevel.Info);

        var slots = World.Character.GetComponentsInChildren<Transform>().Select(t => t.gameObject).ToList();
        Assert.NotNull(slots.Single(g => g.name == "GridLockTool").GetComponent<GridLockTool>());
        Assert.NotNull(slots.Single(g => g.name == "GridLockLaser").GetComponent<LaserOverlay>());

        var values = File.ReadAllLines(Loaded.Plugin.Config.ConfigFilePath)
            .Where(l => l.Contains(" = ") && !l.StartsWith("#")).ToList();
        Assert.Equal(20, values.Count);
        Assert.Contains("Spacing = 0.5", values);
        Assert.Contains("RotationStep = 15", values);
        Assert.Contains("FreeMoveKey = LeftShift", values);
        Assert.Contains("LaserHaloScale = 4", values);
    }

    [Fact]
    public void A_hook_that_cannot_bind_is_logged_without_throwing()
    {
        var harmony = new Harmony("gridlock.tests.arming");
        // The required flag (true) is the case that produces the error entry with the reason
        // appended.
        PatchArming.ArmDeclared(harmony, typeof(Settlement), "Missing", Type.EmptyTypes, true, "nothing snaps.");
        // With the flag false, the reason follows the hook name in a plain GridLock message.
        PatchArming.ArmDeclared(harmony, typeof(Settlement), "Optional", Type.EmptyTypes, false, "is covered by its base.");

        Assert.Contains(Loaded.Logs, l => l.Level == LogLevel.Error
            && l.Data.ToString() == "[GridLock][arm-fail] Settlement.Missing not found via DeclaredMethod - nothing snaps.");
        Assert.True(Logged("[GridLock] Settlement.Optional is covered by its base."));
    }

    [Fact]
    public void An_out_of_range_value_in_the_file_is_clamped_and_logged_and_a_change_rebuilds_the_settings()
    {
        // Known starting values let the text replace find "Spacing = 0.5" and make both later
        // assignments real changes.
        Set("Grid", "Spacing", 0.5);
        Set("Laser", "LaserExtensionLength", 10.0);
        var path = Loaded.Plugin.Config.ConfigFilePath;
        File.WriteAllText(path, File.ReadAllText(path).Replace("Spacing = 0.5", "Spacing = 500"));
        Loaded.Plugin.Config.Reload();

        Assert.Equal(100.0, GridLockConfig.Grid.Spacing);
        Assert.True(Logged("[GridLock] Spacing 500 clamped to 100."));

        var version = GridLockConfig.Version;
        Loaded.Setting<double>("Grid", "Spacing").Value = 0.25;
        // Spacing 0.25 yields a cell of 0.5.
        Assert.Equal(0.5, GridLockConfig.Grid.Cell);
        Loaded.Setting<double>("Laser", "LaserExtensionLength").Value = 3.0;
        Assert.Equal(3.0, GridLockConfig.Laser.ExtensionLength);
        // Each of the two changed settings advances the version by one.
        Assert.Equal(version + 2, GridLockConfig.Version);
        Assert.Contains("Spacing = 0.25", File.ReadAllLines(path));
    }
}
