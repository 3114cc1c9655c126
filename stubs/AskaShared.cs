// Stand-in for AskaShared.Game, the shared helper library the plug-in is built against: it gives a
// plug-in a tool slot under the local player's character.
using System;
using BepInEx.Logging;
using UnityEngine;

namespace AskaShared.Game;

public static class LocalPlayerTool
{
    /// <summary>The local player's character; the host sets it.</summary>
    public static GameObject? LocalCharacter { get; set; }

    /// <summary>Makes, under the local character, a GameObject of that name with those components.</summary>
    public static GameObject? Register(ManualLogSource log, string name, Vector3 position, Type[] componentTypes)
    {
        if (LocalCharacter == null)
        {
            log.LogWarning($"LocalPlayerTool: no local character, {name} is not made.");
            return null;
        }
        var slot = new GameObject(name);
        slot.transform.SetParent(LocalCharacter.transform, false);
        slot.transform.localPosition = position;
        foreach (var type in componentTypes) slot.AddComponent(type);
        return slot;
    }
}
