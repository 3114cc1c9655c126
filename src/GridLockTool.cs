using UnityEngine;

namespace AskaGridLock;

/// <summary>
/// Ticks the free-move mode every frame. Instance methods only (IL2CPP).
/// </summary>
public class GridLockTool : MonoBehaviour
{
    /// <summary>
    /// Unity calls this once per frame while the component is enabled on an active object.
    /// </summary>
    private void Update()
    {
        SnapPatches.TickFreeMode();
    }
}
