/*
 * Keeps free-move continuous. EnterFree stores shown minus raw, so PoseWhileFree at entry returns
 * the shown pose exactly and later raw moves carry the same offset. ExitFree and Reset both zero
 * the offset.
 */
namespace AskaGridLock.Core;

/// <summary>
/// Free-move bookkeeping: while free mode is on, poses read back as the raw pose plus the
/// offset captured on entry; leaving or resetting forgets the offset.
/// </summary>
public sealed class FreeModeState
{
    private GridPose _offset;
    public bool IsFree { get; private set; }

    public void EnterFree(GridPose shownPose, GridPose rawPose)
    {
        _offset = shownPose - rawPose;
        IsFree = true;
    }

    public GridPose PoseWhileFree(GridPose rawPose) => rawPose + _offset;

    public void ExitFree()
    {
        _offset = default;
        IsFree = false;
    }

    public void Reset()
    {
        _offset = default;
        IsFree = false;
    }
}
