using AskaGridLock.Example;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using SSSGame;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AskaGridLock.Tests;

/// <summary>
/// The plug-in, loaded once as BepInEx loads it, in one stand-in world: its Harmony hooks and its
/// statics live as long as the process, as they do in the game.
/// </summary>
public sealed class LoadedPlugin
{
    public LoadedPlugin()
    {
        Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "gridlock-tests-" + Guid.NewGuid().ToString("N"));
        World = new StandInWorld();
        Plugin = (BasePlugin)Activator.CreateInstance(typeof(Plugin))!;
        Plugin.Log.LogEvent += (_, e) => Logs.Add(e);
        Plugin.Load();
    }

    public StandInWorld World { get; }
    public BasePlugin Plugin { get; }
    public List<LogEventArgs> Logs { get; } = new();

    public ConfigEntry<T> Setting<T>(string section, string key) => Plugin.Config.Bind(section, key, default(T)!, "");
}

[CollectionDefinition(Name)]
public sealed class PluginCollection : ICollectionFixture<LoadedPlugin>
{
    public const string Name = "loaded plug-in";
}

/// <summary>
/// A test on the loaded plug-in. Each test builds in its own corner of the world; afterwards the
/// build is ended, the keys let go, the settings it changed put back and its structures removed.
/// </summary>
[Collection(PluginCollection.Name)]
public abstract class PluginTest : IDisposable
{
    private readonly List<Action> _undo = new();

    protected PluginTest(LoadedPlugin loaded)
    {
        Loaded = loaded;
        World = loaded.World;
    }

    protected LoadedPlugin Loaded { get; }
    protected StandInWorld World { get; }

    protected void Set<T>(string section, string key, T value)
    {
        var entry = Loaded.Setting<T>(section, key);
        var old = entry.Value;
        entry.Value = value;
        _undo.Add(() => entry.Value = old);
    }

    protected Structure Place(string name, float x, float z, float yaw, float width, float length)
    {
        var structure = World.Place(name, x, z, yaw, width, length);
        _undo.Add(() => World.Settlement.RemoveStructure(structure));
        return structure;
    }

    /// <summary>Moves the cursor of the builder's tool over (x, z), then plays a frame.</summary>
    protected static void Cursor(AnchorPointPlacementTool tool, float x, float z)
    {
        tool._OnBuildRayChanged(StandInWorld.RayAt(x, z));
        StandInEngine.Step();
    }

    public void Dispose()
    {
        StandInEngine.HeldKeys.Clear();
        World.Builder._EndBuilding();
        foreach (var undo in _undo) undo();
        _undo.Clear();
        StandInEngine.Step();
    }
}
