/*
 * Holds the placement laser tuning values and forces each into a fixed range when built. The
 * constructor passes every argument through Clamp against its Min/Max constant pair, so a
 * constructed value always sits inside its bounds, and IsUsable then checks finiteness and sign on
 * the stored values.
 */
namespace AskaGridLock.Core.Laser;

/// <summary>
/// Placement laser tuning: laser extension, detection distance, snap
/// tolerance, drawing sizes and height limit. Every value is clamped by the
/// constructor: out-of-range and non-numeric values are replaced with the
/// nearest bound.
/// </summary>
public readonly struct LaserConfig
{
    /// <summary>
    /// Each Min/Max pair bounds the property of the same name; the lower bounds double as the value
    /// chosen for NaN and negative infinity.
    /// </summary>
    public const double MinExtensionLength = 0.5;
    public const double MaxExtensionLength = 20.0;
    public const double MinDetectionDistance = 1.0;
    public const double MaxDetectionDistance = 50.0;
    public const double MinTolerance = 0.001;
    public const double MaxTolerance = 0.5;
    public const double MinThickness = 0.005;
    public const double MaxThickness = 0.5;
    public const double MinGlowIntensity = 0.1;
    public const double MaxGlowIntensity = 5.0;
    public const double MinSnapIndicatorSize = 0.01;
    public const double MaxSnapIndicatorSize = 0.5;
    public const double MinSnapIndicatorRadius = 1.0;
    public const double MaxSnapIndicatorRadius = 50.0;
    public const double MinHeightLimit = 0.25;
    public const double MaxHeightLimit = 20.0;
    /// <summary>
    /// Zero is allowed here and for HaloScale, matching the &gt;= 0 checks in IsUsable; every other
    /// lower bound is strictly positive.
    /// </summary>
    public const double MinMinFootprintHalfExtent = 0.0;
    public const double MaxMinFootprintHalfExtent = 5.0;
    public const double MinSnapCapture = 0.05;
    public const double MaxSnapCapture = 2.0;
    public const double MinHaloScale = 0.0;
    public const double MaxHaloScale = 10.0;
    public const double MinSnapIndicatorThickness = 0.005;
    public const double MaxSnapIndicatorThickness = 0.2;

    /// <summary>Extension-laser overhang past the footprint corners, in metres.</summary>
    public double ExtensionLength { get; }

    /// <summary>Detection distance in metres.</summary>
    public double DetectionDistance { get; }

    /// <summary>Alignment/snap tolerance in metres.</summary>
    public double Tolerance { get; }

    /// <summary>World-space laser beam thickness.</summary>
    public double Thickness { get; }

    /// <summary>Laser glow intensity scale.</summary>
    public double GlowIntensity { get; }

    public double SnapIndicatorSize { get; }
    public double HeightLimit { get; }
    public double SnapIndicatorRadius { get; }
    public double MinFootprintHalfExtent { get; }
    public double SnapCapture { get; }
    public double HaloScale { get; }
    public double SnapIndicatorThickness { get; }

    /// <summary>
    /// Each argument is clamped on its own; no value is checked against another, so Tolerance may
    /// exceed SnapCapture after clamping.
    /// </summary>
    public LaserConfig(
        double extensionLength,
        double detectionDistance,
        double tolerance,
        double thickness,
        double glowIntensity,
        double snapIndicatorSize,
        double heightLimit,
        double snapIndicatorRadius,
        double minFootprintHalfExtent,
        double snapCapture,
        double haloScale,
        double snapIndicatorThickness)
    {
        // The 0.5 floor keeps the extension positive, so LaserGeometry.LinesOf does not fall back
        // to an empty line set because of this value.
        ExtensionLength = Clamp(extensionLength, MinExtensionLength, MaxExtensionLength);
        DetectionDistance = Clamp(detectionDistance, MinDetectionDistance, MaxDetectionDistance);
        // Example: a tolerance of 0.8 is stored as 0.5, and 0.0 as 0.001.
        Tolerance = Clamp(tolerance, MinTolerance, MaxTolerance);
        Thickness = Clamp(thickness, MinThickness, MaxThickness);
        GlowIntensity = Clamp(glowIntensity, MinGlowIntensity, MaxGlowIntensity);
        SnapIndicatorSize = Clamp(snapIndicatorSize, MinSnapIndicatorSize, MaxSnapIndicatorSize);
        HeightLimit = Clamp(heightLimit, MinHeightLimit, MaxHeightLimit);
        SnapIndicatorRadius = Clamp(snapIndicatorRadius, MinSnapIndicatorRadius, MaxSnapIndicatorRadius);
        MinFootprintHalfExtent = Clamp(minFootprintHalfExtent, MinMinFootprintHalfExtent, MaxMinFootprintHalfExtent);
        // The 0.05 floor keeps the capture above zero, which AlignmentSnap.Compute requires before
        // it will search at all.
        SnapCapture = Clamp(snapCapture, MinSnapCapture, MaxSnapCapture);
        HaloScale = Clamp(haloScale, MinHaloScale, MaxHaloScale);
        SnapIndicatorThickness = Clamp(snapIndicatorThickness, MinSnapIndicatorThickness, MaxSnapIndicatorThickness);
    }

    /// <summary>True when every value is finite and in its positive (or non-negative) range.</summary>
    public bool IsUsable
    {
        get
        {
            // Every lower bound passes its own check, so any constructed value returns true; a
            // default-initialized struct skips the constructor, holds zeros, and fails on
            // ExtensionLength.
            return GridConfig.IsFinite(ExtensionLength) && ExtensionLength > 0.0
                && GridConfig.IsFinite(DetectionDistance) && DetectionDistance > 0.0
                && GridConfig.IsFinite(Tolerance) && Tolerance > 0.0
                && GridConfig.IsFinite(Thickness) && Thickness > 0.0
                && GridConfig.IsFinite(GlowIntensity) && GlowIntensity > 0.0
                && GridConfig.IsFinite(SnapIndicatorSize) && SnapIndicatorSize > 0.0
                && GridConfig.IsFinite(HeightLimit) && HeightLimit > 0.0
                && GridConfig.IsFinite(SnapIndicatorRadius) && SnapIndicatorRadius > 0.0
                && GridConfig.IsFinite(MinFootprintHalfExtent) && MinFootprintHalfExtent >= 0.0
                && GridConfig.IsFinite(SnapCapture) && SnapCapture > 0.0
                && GridConfig.IsFinite(HaloScale) && HaloScale >= 0.0
                && GridConfig.IsFinite(SnapIndicatorThickness) && SnapIndicatorThickness > 0.0;
        }
    }

    private static double Clamp(double value, double min, double max)
    {
        // NaN must be caught first: every comparison with NaN is false, so it would pass both
        // range checks below and be returned unchanged.
        if (double.IsNaN(value))
        {
            return min;
        }
        // Infinities map to the bound on their own side: positive to max, negative to min.
        if (double.IsPositiveInfinity(value))
        {
            return max;
        }
        if (double.IsNegativeInfinity(value))
        {
            return min;
        }
        // Bounds are inclusive: a value exactly equal to min or max is kept as given.
        if (value < min)
        {
            return min;
        }
        if (value > max)
        {
            return max;
        }
        return value;
    }

}
