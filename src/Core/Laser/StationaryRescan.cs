namespace AskaGridLock.Core.Laser;

/// <summary>
/// Pure trigger rule for refreshing the manipulation session's stationary
/// snapshot.
/// </summary>
public static class StationaryRescan
{
    /// <summary>
    /// Wall-clock backstop in seconds: even with no movement and no placed
    /// object change, the snapshot refreshes at least this often.
    /// </summary>
    public const double Interval = 2.0;

    /// <summary>
    /// True when the cell changed, the version changed, or at least
    /// <see cref="Interval"/> has passed since the last scan.
    /// </summary>
    public static bool Due(
        (int, int) prevCell, (int, int) cell,
        int prevVersion, int version,
        double lastScanAt, double now)
    {
        // Any one trigger is enough. The tuple != compares both cell coordinates. Example: a last
        // scan at 10 and now at 12 is due.
        return prevCell != cell
            || prevVersion != version
            || now - lastScanAt >= Interval;
    }
}
