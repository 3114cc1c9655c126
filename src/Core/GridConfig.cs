/*
 * Holds the grid settings, clamping each input into its range at construction and deriving the
 * world cell from spacing times square size. The terrain snap reads Cell for positions and
 * RotationStep for yaw.
 */
namespace AskaGridLock.Core;

/// <summary>Validated grid settings; each value is clamped to its allowed range.</summary>
public readonly struct GridConfig
{
    public const double MinSpacing = 0.01;
    public const double MaxSpacing = 100;
    public const double MinRotationStep = 1;
    public const double MaxRotationStep = 180;
    public const double MinSquareSize = 0.01;
    public const double MaxSquareSize = 1000;
    public const double MinPostSnapRadius = 0;
    public const double MaxPostSnapRadius = 3;

    public double Spacing { get; }
    public double RotationStep { get; }
    public double SquareSize { get; }
    public double PostSnapRadius { get; }
    /// <summary>World-unit cell = Spacing * SquareSize, computed once at construction.</summary>
    public double Cell { get; }

    public GridConfig(double spacing, double rotationStep, double squareSize, double postSnapRadius)
    {
        Spacing = Clamp(spacing, MinSpacing, MaxSpacing);
        RotationStep = Clamp(rotationStep, MinRotationStep, MaxRotationStep);
        SquareSize = Clamp(squareSize, MinSquareSize, MaxSquareSize);
        PostSnapRadius = Clamp(postSnapRadius, MinPostSnapRadius, MaxPostSnapRadius);
        // For example, spacing 0.5 and square size 4 give a cell of 2; the clamps keep Cell
        // between 0.0001 and 100000.
        Cell = Spacing * SquareSize;
    }

    /// <summary>
    /// Clamping makes this true for every constructed value, while a default instance holds zeros
    /// and reads as unusable.
    /// </summary>
    public bool IsUsable =>
        IsFinite(Spacing) && Spacing > 0
        && IsFinite(RotationStep) && RotationStep > 0
        && IsFinite(SquareSize) && SquareSize > 0
        && IsFinite(Cell) && Cell > 0;

    public static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);

    // NaN and infinities are mapped explicitly: Math.Max/Min would propagate NaN.
    private static double Clamp(double value, double min, double max)
    {
        // For example, a NaN rotation step becomes 1 and +infinity becomes 180.
        if (double.IsNaN(value)) return min;
        if (double.IsPositiveInfinity(value)) return max;
        if (double.IsNegativeInfinity(value)) return min;
        if (value < min) return min;
        if (value > max) return max;
        return value;
    }
}
