namespace AskaGridLock.Core;
/// <summary>
/// Holds the offset shown - raw taken when FREE starts. Example: shown (10,4,90), raw (9.7,4.2,87)
/// gives offset (0.3,-0.2,3). Raw (10.7,4.2,87) then shows (11,4,90).
/// </summary>
public sealed class FreeModeState
{
    private GridPose _offset; // shown - raw, captured when FREE is switched on
    public bool IsFree { get; private set; }
    public void EnterFree(GridPose shownPose, GridPose rawPose)
    {
        _offset = shownPose - rawPose;
        IsFree = true;
    }
    // The pose to present while FREE is on: the raw pose shifted by the constant offset captured at toggle time,
    // so cursor motion still moves the tool one-for-one.
    public GridPose PoseWhileFree(GridPose rawPose) => rawPose + _offset;
    // FREE off: the offset is dropped; continuity with what had been shown while free is not kept.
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
