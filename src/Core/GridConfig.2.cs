/*
 * Holds the snapping settings as an immutable value. The constructor forces each input into a
 * fixed range and derives the grid cell from two of them. The snapping code reads Cell for
 * positions and RotationStep for yaw.
 */
namespace AskaGridLock.Core;
public readonly struct GridConfig
{
    public const double MinSpacing = 0.01;
    public const double MaxSpacing = 100.0;
    public const double MinRotationStep = 1.0;
    public const double MaxRotationStep = 180.0;
    public const double MinSquareSize = 0.01;
    public const double MaxSquareSize = 1000.0;
    public const double MinPostSnapRadius = 0.0;
    public const double MaxPostSnapRadius = 3.0;
    public double Spacing { get; }
    public double RotationStep { get; }
    public double SquareSize { get; }
    public double PostSnapRadius { get; }
    public double Cell { get; }
    public GridConfig(double spacing, double rotationStep, double squareSize, double postSnapRadius)
    {
        Spacing = Clamp(spacing, MinSpacing, MaxSpacing);
        RotationStep = Clamp(rotationStep, MinRotationStep, MaxRotationStep);
        SquareSize = Clamp(squareSize, MinSquareSize, MaxSquareSize);
        PostSnapRadius = Clamp(postSnapRadius, MinPostSnapRadius, MaxPostSnapRadius);
        // Cell is the product of spacing and square size. For example, spacing 0.5 and square size
        // 2 give a 1.0 cell.
        Cell = Spacing * SquareSize;
    }
    /// <summary>
    /// A default-constructed struct never runs the clamping and has all zeros, so it fails this
    /// check.
    /// </summary>
    public bool IsUsable =>
        IsFinite(Spacing) && Spacing > 0.0 &&
        IsFinite(RotationStep) && RotationStep > 0.0 &&
        IsFinite(SquareSize) && SquareSize > 0.0 &&
        IsFinite(Cell) && Cell > 0.0;
    public static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
    private static double Clamp(double value, double min, double max)
    {
        // NaN goes to the minimum, unlike positive infinity, which goes to the maximum.
        if (double.IsNaN(value)) return min;
        if (double.IsPositiveInfinity(value)) return max;
        if (double.IsNegativeInfinity(value)) return min;
        if (value < min) return min;
        if (value > max) return max;
        return value;
    }
}
