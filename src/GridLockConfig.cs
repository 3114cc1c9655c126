/*
 * Binds the grid and laser settings in a BepInEx ConfigFile and rebuilds from them the GridConfig
 * and LaserConfig objects that runtime code reads through Grid and Laser. Init must run first: it
 * binds every entry, calls Rebuild once, and then hooks the file's change and reload events so
 * each later edit rebuilds both objects together. Rebuild logs every parameter whose constructed
 * value differs from its raw setting, and it bumps Version so readers can detect a new snapshot.
 * The boolean switches read their entries live instead of going through a snapshot, and each has
 * its own answer for an entry that is not yet bound.
 */
using BepInEx.Configuration;
using AskaGridLock.Core;
using AskaGridLock.Core.Laser;
using UnityEngine;

namespace AskaGridLock;

/// <summary>
/// Binds the mod's settings and exposes the effective, clamped grid and laser
/// parameters built from them.
/// </summary>
internal static class GridLockConfig
{
    /// <summary>
    /// Null until Init binds them. Rebuild reads their Value directly, so it is only called after
    /// the binding.
    /// </summary>
    private static ConfigEntry<bool>? _enabled;
    private static ConfigEntry<double>? _spacing;
    private static ConfigEntry<double>? _rotationStep;
    private static ConfigEntry<bool>? _snapRoads;

    /// <summary>
    /// Post-snap radius has no setting. This fixed value goes to GridConfig on every rebuild, and
    /// Rebuild logs it only if GridConfig hands back a different one.
    /// </summary>
    private const double DefaultPostSnapRadius = 1.0;

    /// <summary>
    /// Reads false while the entry is unbound, so the mod counts as disabled before Init.
    /// </summary>
    internal static bool Enabled => _enabled is { Value: true };

    // Terrain and the rotated-structure slope snaps are not configurable.
    // Paths/ramparts/moats are the one real opt-out, since laying a path
    // point-to-point the vanilla way is a reasonable preference.
    internal static bool SnapRoads => _snapRoads is { Value: true };
    internal static bool SnapTerrain => true;
    internal static bool SnapSkewed => true;

    /// <summary>The effective, clamped grid parameters, for runtime consumers.</summary>
    internal static GridConfig Grid { get; private set; }

    // ── Laser overlay ──
    private static ConfigEntry<bool>? _laserEnabled;
    /// <summary>
    /// Raw laser entries that Rebuild passes positionally into LaserConfig. Their descriptions
    /// state the ranges that LaserConfig's values are compared against.
    /// </summary>
    private static ConfigEntry<double>? _laserExtensionLength;
    private static ConfigEntry<double>? _alignmentDetectionDistance;
    private static ConfigEntry<double>? _alignmentTolerance;
    private static ConfigEntry<double>? _laserVisualThickness;
    private static ConfigEntry<double>? _laserGlowIntensity;
    private static ConfigEntry<double>? _snapIndicatorSize;
    private static ConfigEntry<double>? _laserHeightLimit;
    private static ConfigEntry<double>? _snapIndicatorRadius;
    private static ConfigEntry<double>? _minFootprintHalfExtent;
    private static ConfigEntry<bool>? _alignmentSnap;
    private static ConfigEntry<double>? _alignmentSnapCapture;
    private static ConfigEntry<double>? _laserHaloScale;
    private static ConfigEntry<bool>? _laserPulse;
    private static ConfigEntry<double>? _snapIndicatorThickness;

    // One terraforming square, in world units.
    private const double SquareSize = 2.0;

    /// <summary>
    /// Assigned in Init. Until then it holds null despite the null-forgiving initializer, and
    /// FreeMoveHeld checks for that.
    /// </summary>
    internal static ConfigEntry<KeyCode> FreeMoveKey = null!;

    /// <summary>
    /// True while the free-move key is held. A null key means none is configured.
    /// </summary>
    internal static bool FreeMoveHeld => FreeMoveKey is not null && Input.GetKey(FreeMoveKey.Value);

    /// <summary>
    /// Needs both the master switch and the laser entry to be true. An unbound laser entry reads
    /// false.
    /// </summary>
    internal static bool LaserEnabled => Enabled && _laserEnabled is { Value: true };

    /// <summary>The effective, clamped laser parameters, for the renderer.</summary>
    /// <remarks>Like <see cref="Grid"/>, rebuilt in <see cref="Rebuild"/>.</remarks>
    internal static LaserConfig Laser { get; private set; }

    /// <summary>
    /// Bumped on every <see cref="Rebuild"/>, so a renderer that cached a
    /// value derived from the settings can tell a config change apart from
    /// "nothing happened since my last frame" without diffing every setting.
    /// </summary>
    internal static int Version { get; private set; }

    // Alignment snap counts as on until its setting is bound.
    internal static bool AlignmentSnapEnabled => _alignmentSnap is not { Value: false };
    /// <summary>
    /// Unlike alignment snap, pulse reads false until its entry is bound, which matches its false
    /// default.
    /// </summary>
    internal static bool LaserPulseEnabled => _laserPulse is { Value: true };

    internal static void Init(ConfigFile config)
    {
        _enabled = config.Bind("Grid", "Enabled", true, "Master switch. When false the mod snaps nothing.");
        // The default of 0.5 squares times the 2-unit SquareSize gives the 1.0-unit world step
        // that the description names.
        _spacing = config.Bind("Grid", "Spacing", 0.5,
            "Minimum snap increment, in terraforming squares. One square is 2 world units,"
            + " so the world snap step is Spacing * 2 (default 0.5 = 1.0 units).");
        _rotationStep = config.Bind("Grid", "RotationStep", 15.0, "Rotation snap increment in degrees.");
        _snapRoads = config.Bind("Grid", "SnapRoads", true,
            "Snap the points of paths, roads, ramparts, and moats to the grid. Set false to lay"
            + " them the vanilla way.");

        // ── Laser overlay ──
        _laserEnabled = config.Bind("Laser", "Enabled", true,
            "Draw the alignment laser overlay while a build ghost is live."
            + " The [Grid] Enabled master switch gates it as well.");
        _laserExtensionLength = config.Bind("Laser", "LaserExtensionLength", 10.0,
            "How far each footprint edge's laser reaches past the structure, in world"
            + " units. Clamped to 0.5..20.");
        _alignmentDetectionDistance = config.Bind("Laser", "AlignmentDetectionDistance", 20.0,
            Advanced(
                "Radius around the ghost, in world units, within which already-placed structures"
                + " contribute alignment guides. Clamped to 1..50."));
        _alignmentTolerance = config.Bind("Laser", "AlignmentTolerance", 0.05,
            Advanced(
                "Largest perpendicular gap between two edge lines that still counts as aligned,"
                + " in world units. Clamped to 0.001..0.5."));
        _laserVisualThickness = config.Bind("Laser", "LaserVisualThickness", 0.05,
            "Laser line width in world units. Clamped to 0.005..0.5.");
        // With the default of 1.5, halo alpha is 0.25 × 1.5 = 0.375, which lies inside the 0.05..1
        // band.
        _laserGlowIntensity = config.Bind("Laser", "LaserGlowIntensity", 1.5,
            "Sets the halo strength: halo alpha is 0.25 times this value, clamped to 0.05..1."
            + " Does not affect the laser's core line. Clamped to 0.1..5.");
        _snapIndicatorSize = config.Bind("Laser", "SnapIndicatorSize", 0.08,
            Advanced(
                "Total length of each cross segment of a red snap-point indicator,"
                + " in world units. Clamped to 0.01..0.5."));
        _laserHeightLimit = config.Bind("Laser", "LaserHeightLimit", 3.0,
            Advanced(
                "Highest a draped line may float above the ground it follows, in world units."
                + " A ghost hovering further above the terrain than this keeps its lines on the"
                + " ground rather than in the air with it. Clamped to 0.25..20."));
        // The default of 15 spans -15..15 around the ghost, so on a 1-unit grid there are 15 + 1 +
        // 15 = 31 intersections per side.
        _snapIndicatorRadius = config.Bind("Laser", "SnapIndicatorRadius", 15.0,
            Advanced(
                "Half-width, in world units, of the square of red snap crosses drawn around"
                + " the ghost. 15 covers a 31x31 square of intersections on the default 1-unit"
                + " grid. Clamped to 1..50."));
        // With the default of 0.75, a placed structure whose half extents are both under 0.75
        // (narrower than 1.5 units on each axis) draws no guides.
        _minFootprintHalfExtent = config.Bind("Laser", "MinFootprintHalfExtent", 0.75,
            Advanced(
                "Smallest footprint half extent, in world units, that still draws guides. A placed"
                + " structure below this on both axes - a flag, marker, or small prop - contributes"
                + " nothing. 0 excludes nothing. Clamped to 0..5."));
        // Read live through AlignmentSnapEnabled and never copied into LaserConfig. Only its
        // capture distance goes there.
        _alignmentSnap = config.Bind("Laser", "AlignmentSnap", true,
            Advanced(
                "Pull an angled build ghost onto a parallel guide of an already-placed structure,"
                + " so a row of rotated structures can share a wall line the square grid cannot"
                + " land on. Never applies to a cardinal (0/90/180/270) ghost, to fences, gates,"
                + " and hedges, or while the free-move key is held."));
        _alignmentSnapCapture = config.Bind("Laser", "AlignmentSnapCapture", 0.5,
            Advanced(
                "Largest perpendicular gap, in world units, at which a ghost edge is pulled onto"
                + " a parallel guide; it is also the distance at which the pull releases as you"
                + " move away. Clamped to 0.05..2."));
        // The default of 4 times the 0.05 thickness default gives a halo 0.2 units wide.
        _laserHaloScale = config.Bind("Laser", "LaserHaloScale", 4.0,
            Advanced(
                "Width of the soft halo drawn under each laser, as a multiple of LaserVisualThickness."
                + " Unitless, so 4 draws a halo four times as wide as the line inside it. 0 draws"
                + " the line on its own. Clamped to 0..10."));
        // Like the Enabled switches, pulse is read live and is not part of LaserConfig.
        _laserPulse = config.Bind("Laser", "LaserPulse", false,
            Advanced(
                "Pulse the brightness of every laser's inner line by 8%, one cycle per second."
                + " Off by default; the halo and the snap crosses never pulse."));
        _snapIndicatorThickness = config.Bind("Laser", "SnapIndicatorThickness", 0.02,
            Advanced(
                "Line width of the red snap crosses, in world units, independent of"
                + " LaserVisualThickness. Clamped to 0.005..0.2."));

        // Held to move the ghost freely instead of snapping its position to
        // the grid. Rotation still snaps to its usual step regardless.
        FreeMoveKey = config.Bind("Grid", "FreeMoveKey", KeyCode.LeftShift,
            "Hold to move the ghost freely off the grid, preserving its current rotation."
            + " Release to re-snap to the nearest grid pose.");
        // The first build happens here. After this, Grid and Laser hold the clamped settings.
        Rebuild();
        // Hooked after the first build, so each changed setting or reloaded file rebuilds both
        // Grid and Laser in full, whichever entry moved.
        config.SettingChanged += (_, _) => Rebuild();
        config.ConfigReloaded += (_, _) => Rebuild();
    }

    /// <summary>
    /// Wraps a description with the "Advanced" tag.
    /// </summary>
    private static ConfigDescription Advanced(string description)
        => new(description, null, "Advanced");

    /// <summary>
    /// Builds new GridConfig and LaserConfig objects from the raw entries, publishes them, and logs
    /// each field the constructors changed from its raw setting.
    /// </summary>
    private static void Rebuild()
    {
        var config = new GridConfig(_spacing.Value, _rotationStep.Value,
            SquareSize, DefaultPostSnapRadius);
        Grid = config;
        // Exact double comparison: any difference between the constructed field and the setting is
        // reported as a clamp, with both numbers in the message.
        if (config.Spacing != _spacing.Value)
            Plugin.Log.LogInfo($"[GridLock] Spacing {_spacing.Value} clamped to {config.Spacing}.");
        if (config.RotationStep != _rotationStep.Value)
            Plugin.Log.LogInfo($"[GridLock] RotationStep {_rotationStep.Value} clamped to {config.RotationStep}.");
        // Compared with the constant, not an entry, since PostSnapRadius has no setting.
        if (config.PostSnapRadius != DefaultPostSnapRadius)
            Plugin.Log.LogInfo($"[GridLock] PostSnapRadius {DefaultPostSnapRadius} clamped to {config.PostSnapRadius}.");

        // The arguments are positional, and most of them are doubles. Swapping two of them still
        // compiles but feeds one setting into another's field, so their order must follow
        // LaserConfig's constructor.
        var laser = new LaserConfig(
            _laserExtensionLength.Value,
            _alignmentDetectionDistance.Value,
            _alignmentTolerance.Value,
            _laserVisualThickness.Value,
            _laserGlowIntensity.Value,
            _snapIndicatorSize.Value,
            _laserHeightLimit.Value,
            _snapIndicatorRadius.Value,
            _minFootprintHalfExtent.Value,
            _alignmentSnapCapture.Value,
            _laserHaloScale.Value,
            _snapIndicatorThickness.Value);
        Laser = laser;
        // Bumped once per rebuild, after Laser is replaced. The call from Init leaves it at 1, and
        // a cached Version that differs from the current one means the settings were rebuilt since
        // it was cached.
        Version++;
        if (laser.ExtensionLength != _laserExtensionLength.Value)
            Plugin.Log.LogInfo($"[GridLock] LaserExtensionLength {_laserExtensionLength.Value} clamped to {laser.ExtensionLength}.");
        if (laser.DetectionDistance != _alignmentDetectionDistance.Value)
            Plugin.Log.LogInfo($"[GridLock] AlignmentDetectionDistance {_alignmentDetectionDistance.Value} clamped to {laser.DetectionDistance}.");
        if (laser.Tolerance != _alignmentTolerance.Value)
            Plugin.Log.LogInfo($"[GridLock] AlignmentTolerance {_alignmentTolerance.Value} clamped to {laser.Tolerance}.");
        if (laser.Thickness != _laserVisualThickness.Value)
            Plugin.Log.LogInfo($"[GridLock] LaserVisualThickness {_laserVisualThickness.Value} clamped to {laser.Thickness}.");
        if (laser.GlowIntensity != _laserGlowIntensity.Value)
            Plugin.Log.LogInfo($"[GridLock] LaserGlowIntensity {_laserGlowIntensity.Value} clamped to {laser.GlowIntensity}.");
        if (laser.SnapIndicatorSize != _snapIndicatorSize.Value)
            Plugin.Log.LogInfo($"[GridLock] SnapIndicatorSize {_snapIndicatorSize.Value} clamped to {laser.SnapIndicatorSize}.");
        if (laser.HeightLimit != _laserHeightLimit.Value)
            Plugin.Log.LogInfo($"[GridLock] LaserHeightLimit {_laserHeightLimit.Value} clamped to {laser.HeightLimit}.");
        if (laser.SnapIndicatorRadius != _snapIndicatorRadius.Value)
            Plugin.Log.LogInfo($"[GridLock] SnapIndicatorRadius {_snapIndicatorRadius.Value} clamped to {laser.SnapIndicatorRadius}.");
        if (laser.MinFootprintHalfExtent != _minFootprintHalfExtent.Value)
            Plugin.Log.LogInfo($"[GridLock] MinFootprintHalfExtent {_minFootprintHalfExtent.Value} clamped to {laser.MinFootprintHalfExtent}.");
        if (laser.SnapCapture != _alignmentSnapCapture.Value)
            Plugin.Log.LogInfo($"[GridLock] AlignmentSnapCapture {_alignmentSnapCapture.Value} clamped to {laser.SnapCapture}.");
        if (laser.HaloScale != _laserHaloScale.Value)
            Plugin.Log.LogInfo($"[GridLock] LaserHaloScale {_laserHaloScale.Value} clamped to {laser.HaloScale}.");
        if (laser.SnapIndicatorThickness != _snapIndicatorThickness.Value)
            Plugin.Log.LogInfo($"[GridLock] SnapIndicatorThickness {_snapIndicatorThickness.Value} clamped to {laser.SnapIndicatorThickness}.");
    }
}
