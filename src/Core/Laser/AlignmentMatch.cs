/*
 * Immutable record of one pairing: a moving edge index, a stationary footprint and edge index, an
 * Offset value and a Green segment, stored exactly as given.
 */
namespace AskaGridLock.Core.Laser;
public readonly struct AlignmentMatch
{
    public int MovingEdge { get; }
    public int StationaryIndex { get; }
    public int StationaryEdge { get; }
    public double Offset { get; }
    public Segment2D Green { get; }
    public AlignmentMatch(int movingEdge, int stationaryIndex, int stationaryEdge, double offset, Segment2D green)
    { MovingEdge = movingEdge; StationaryIndex = stationaryIndex; StationaryEdge = stationaryEdge; Offset = offset; Green = green; }
}
