using System;
using System.Collections.Generic;
using UnityEngine;

namespace AskaGridLock;

/// <summary>
/// A grow-on-demand pool of <see cref="LineRenderer"/>s that the laser reuses every frame, so
/// the hot path never allocates once the pool has warmed up.
///
/// <para>Nothing is destroyed: <see cref="BeginFrame"/> just disables the lines the previous
/// frame used and resets the cursor.</para>
///
/// <para>These are world-space lines, so their width is constant in world metres.</para>
/// </summary>
internal sealed class LaserLinePool
{
    /// <summary>
    /// Squared length, so segments shorter than 0.0001 m are dropped.
    /// </summary>
    private const float MinSqrLength = 1e-08f;
    private const float MinWidth = 0.001f;
    private const float MinAlpha = 0.001f;

    private readonly Transform _root;
    private readonly int _sortingOrder;

    /// <summary>Texture mode applied to every line this pool creates.</summary>
    private readonly LineTextureMode _textureMode;

    /// <summary>
    /// The material shared by every line this pool creates, assigned once at creation.
    /// Null selects <see cref="LaserMaterial.Get"/>.
    /// </summary>
    private readonly Material _material;

    private readonly List<LineRenderer> _pool = new List<LineRenderer>(64);
    private int _used;
    private bool _failureLogged;

    /// <summary>How many lines the last frame rendered. Diagnostic only.</summary>
    internal int LineCount => _used;

    internal LaserLinePool(Transform parent, string name, int sortingOrder)
        : this(parent, name, sortingOrder, null, LineTextureMode.Stretch)
    {
    }

    internal LaserLinePool(Transform parent, string name, int sortingOrder,
        Material material, LineTextureMode textureMode)
    {
        _sortingOrder = sortingOrder;
        _material = material;
        _textureMode = textureMode;
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        _root = go.transform;
    }

    /// <summary>Call once at the top of each render. Hides last frame's, resets the cursor. No allocation.</summary>
    internal void BeginFrame()
    {
        try
        {
            // Only the rented prefix can be enabled. Avoid walking an arbitrarily grown pool every frame.
            int stale = Math.Min(_used, _pool.Count);
            for (int i = 0; i < stale; i++)
            {
                LineRenderer l = _pool[i];
                if (l != null)
                {
                    l.enabled = false;
                }
            }
        }
        catch (Exception ex) { LogOnce("BeginFrame", ex); }

        // Reset outside the try, so a throw while hiding still leaves the cursor at zero for the
        // new frame.
        _used = 0;
    }

    /// <summary>
    /// Adds one segment's two world-space endpoints. Skips a zero-length segment, a too-thin line
    /// and an almost transparent colour.
    /// </summary>
    internal void AddLine(Vector3 a, Vector3 b, Color color, float width)
    {
        // Rejected before Rent, so a skipped line never takes a pool slot.
        if (width < MinWidth || color.a < MinAlpha)
        {
            return;
        }

        if ((a - b).sqrMagnitude < MinSqrLength)
        {
            return;
        }

        try
        {
            LineRenderer line = Rent(_used);
            if (line == null)
            {
                return;
            }

            // Counted before styling, so if a later call throws, the slot still gets disabled by
            // the next BeginFrame.
            _used++;
            line.enabled = true;
            line.positionCount = 2;
            line.SetPosition(0, a);
            line.SetPosition(1, b);
            Style(line, color, width);
        }
        catch (Exception ex) { LogOnce("AddLine", ex); }
    }

    /// <summary>Adds one polyline (a connected-component's outline). Skips degenerate lines.</summary>
    internal void AddLine(List<Vector3> points, Color color, float width)
    {
        if (points == null || points.Count < 2)
        {
            return;
        }

        if (width < MinWidth || color.a < MinAlpha)
        {
            return;
        }

        // A polyline is rejected only if every point coincides with the first.
        var first = points[0];
        bool anySegment = false;

        // Only points differing from the first are looked for, so a closed loop that returns to
        // its start is still drawn.
        for (int i = 1; i < points.Count; i++)
        {
            if ((points[i] - first).sqrMagnitude >= MinSqrLength)
            {
                anySegment = true;
                break;
            }
        }
        if (!anySegment)
        {
            return;
        }

        try
        {
            LineRenderer line = Rent(_used);
            if (line == null)
            {
                return;
            }
            _used++;
            line.enabled = true;
            // Set before the positions, because SetPosition needs an index below positionCount.
            line.positionCount = points.Count;
            for (int i = 0; i < points.Count; i++)
            {
                line.SetPosition(i, points[i]);
            }
            Style(line, color, width);
        }
        catch (Exception ex) { LogOnce("AddLine", ex); }
    }

    private static void Style(LineRenderer line, Color color, float width)
    {
        // Width is WORLD metres, constant in world space.
        line.startWidth = width;
        line.endWidth = width;
        line.startColor = color;
        line.endColor = color;
    }

    internal void SetColor(Color color)
    {
        try
        {
            // Touches only this frame's lines; the next AddLine's Style overwrites the colour
            // again.
            int rendered = Math.Min(_used, _pool.Count);
            for (int i = 0; i < rendered; i++)
            {
                LineRenderer l = _pool[i];
                if (l == null)
                {
                    continue;
                }
                l.startColor = color;
                l.endColor = color;
            }
        }
        catch (Exception ex) { LogOnce("SetColor", ex); }
    }

    private LineRenderer Rent(int index)
    {
        // Grows until index exists, creating each new line disabled and fully configured once, so
        // AddLine only sets positions and style.
        while (_pool.Count <= index)
        {
            var go = new GameObject($"Line_{_pool.Count}");
            go.transform.SetParent(_root, false);
            var lr = go.AddComponent<LineRenderer>();
            lr.useWorldSpace = true;
            lr.textureMode = _textureMode;
            lr.alignment = LineAlignment.View;
            lr.numCapVertices = 4;
            lr.numCornerVertices = 2;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            lr.receiveShadows = false;
            lr.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            lr.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
            lr.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
            lr.sortingOrder = _sortingOrder;
            lr.loop = false;
            lr.widthMultiplier = 1f;
            // A null result from both leaves the line on Unity's default material.
            Material mat = _material != null ? _material : LaserMaterial.Get();
            if (mat != null)
            {
                lr.sharedMaterial = mat;
            }
            lr.enabled = false;
            _pool.Add(lr);
        }
        return _pool[index];
    }


    private void LogOnce(string where, Exception ex)
    {
        if (_failureLogged)
        {
            return;
        }
        // The latch is per pool and shared by every method, so the first failure anywhere silences
        // the rest.
        _failureLogged = true;
        Plugin.Log.LogError($"[GridLock][laser] LaserLinePool.{where} threw (logged once, fail-open): {ex}");
    }
}
