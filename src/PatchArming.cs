using System;
using HarmonyLib;

namespace AskaGridLock;

// One failed declaration must not stop the rest of the plugin.
//
// Each declaration is armed on its own. If the method is found, it is patched. If it
// is missing, that is logged. Arming never throws, so the remaining declarations
// still arm.
internal static class PatchArming
{
    /// <summary>
    /// Arms one method and never throws, so the caller can arm several declarations in a row
    /// without a try of its own.
    /// </summary>
    internal static void ArmDeclared(
        Harmony harmony, Type type, string name, Type[] parameters,
        bool required, string missingNote,
        HarmonyMethod? prefix = null, HarmonyMethod? postfix = null)
    {
        try
        {
            // DeclaredMethod only sees methods declared on this type itself, so a method inherited
            // from a base class counts as missing here.
            var method = AccessTools.DeclaredMethod(type, name, parameters);
            if (method is null)
            {
                // Only a required method logs an error. An optional one logs the caller's note as
                // plain info.
                if (required)
                {
                    Plugin.Log.LogError($"[GridLock][arm-fail] {type.Name}.{name} not found via DeclaredMethod - {missingNote}");
                }
                else
                {
                    Plugin.Log.LogInfo($"[GridLock] {type.Name}.{name} {missingNote}");
                }
                return;
            }
            harmony.Patch(method, prefix: prefix, postfix: postfix);
            Plugin.Log.LogInfo($"[GridLock][armed] {type.Name}.{name}");
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError($"[GridLock][arm-fail] {type.Name}.{name} threw while arming: {ex}");
        }
    }
}
