using System;
using AskaShared.Game;
using UnityEngine;
using SSSGame;

namespace AskaGridLock;

// Caches the local player's builder. ResolveBuilder is the only place that assigns
// the cache, and OnBuildModeExited drops it. When the builder cannot be found on the
// local character, the scene search is throttled to one try per SearchRetryInterval.
internal static class SessionState
{
    private const float SearchRetryInterval = 1f;

    private static PlayerBuilder? _builder;
    /// <summary>
    /// Negative infinity lets the first scene search run at once.
    /// </summary>
    private static float _lastSearchAt = float.NegativeInfinity;

    internal static PlayerBuilder? ResolveBuilder()
    {
        try
        {
            if (_builder != null)
            {
                return _builder;
            }
            var character = LocalPlayerTool.LocalCharacter;
            if (character != null)
            {
                // The true argument makes inactive children count too. When no child has a
                // builder, the parents are tried.
                var inChildren = character.GetComponentInChildren<PlayerBuilder>(true);
                var resolved = inChildren != null ? inChildren : character.GetComponentInParent<PlayerBuilder>();
                if (resolved != null)
                {
                    _builder = resolved;
                    return _builder;
                }
            }
            // One scene search per SearchRetryInterval while the builder is absent from
            // the character hierarchy.
            var now = Time.unscaledTime;
            if (now - _lastSearchAt < SearchRetryInterval)
            {
                return null;
            }
            _lastSearchAt = now;
            // A null result still stamps _lastSearchAt, so the next search waits another full
            // second.
            _builder = UnityEngine.Object.FindObjectOfType<PlayerBuilder>();
            return _builder;
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError($"[GridLock] resolving the local PlayerBuilder threw: {ex}");
            return null;
        }
    }

    // Returns true when the tool is the local builder's placement tool. If nothing
    // resolves, the answer is "no", so a placement is never snapped on a guess.
    internal static bool IsLocalPlacementTool(PlacementTool tool)
    {
        try
        {
            if (tool is null)
            {
                return false;
            }
            var builder = ResolveBuilder();
            if (builder is null)
            {
                return false;
            }
            var own = builder._placementTool;
            if (own is null)
            {
                return false;
            }
            // This compares the native IL2CPP objects by pointer, not the managed wrappers around
            // them.
            return own.Pointer == tool.Pointer;
        }
        catch
        {
            // Any failure counts as "not local", so nothing is snapped.
            return false;
        }
    }

    // Drops the cached builder. The next ResolveBuilder finds it again.
    internal static void OnBuildModeExited()
    {
        _builder = null;
    }
}
