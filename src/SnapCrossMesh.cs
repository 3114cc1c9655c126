/*
 * Collects cross centers and draws them all through one dynamic mesh on a single MeshRenderer, two
 * four-vertex quads per center. Callers Clear, Add each center, then Commit with the size and
 * color. Commit grows the buffers when there are more centers than capacity, fills the colors and
 * marks the geometry dirty before calling UpdateView. UpdateView rebuilds vertex positions from
 * CrossQuad.Corners only when the commit marked them dirty or the camera's position or rotation
 * changed. Any exception hides the renderer and is logged once.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using AskaGridLock.Core.Laser;

namespace AskaGridLock;

/// <summary>
/// Single snap-cross mesh: one Graphics.DrawMesh would submit a draw per center every camera pass. Vertices
/// rewritten only when the camera moves.
/// </summary>
internal sealed class SnapCrossMesh
{
    /// <summary>
    /// Each cross is two quads, so 8 vertices and 12 indices (two triangles per quad); Resize sizes
    /// every buffer from these.
    /// </summary>
    private const int VerticesPerCross = 8;     // two 4-vert quads
    private const int IndicesPerCross = 12;
    private readonly int _sortingOrder;
    private GameObject? _holder;
    private MeshRenderer? _renderer;
    private Mesh? _mesh;
    private Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Vector3> _vertices;
    private Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Color> _colors;
    private float _halfLength;
    private float _width;
    private Camera? _camera;
    private Transform? _view;   // cached so Camera.main is not queried every frame
    private Vector3 _cameraPosition;
    private Quaternion _cameraRotation;
    private bool _dirty;
    private bool _failureLogged;
    private readonly List<Vector3> _centers = new(1024);
    private readonly Point3[] _corners = new Point3[4];
    /// <summary>
    /// Number of crosses the current buffers hold. It starts at -1 and Create resets it to -1, so
    /// the next Commit always resizes; it only grows afterwards.
    /// </summary>
    private int _meshCrosses = -1;

    internal SnapCrossMesh(int sortingOrder)
    {
        _sortingOrder = sortingOrder;
        Create();
    }

    private void Create()
    {
        _holder = new GameObject("GridLockSnapCrosses");
        _mesh = new Mesh();
        // Marked dynamic because UpdateView rewrites the vertices whenever the camera moves.
        _mesh.MarkDynamic();
        _holder.AddComponent<MeshFilter>().sharedMesh = _mesh;
        _renderer = _holder.AddComponent<MeshRenderer>();
        _renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        _renderer.receiveShadows = false;
        _renderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
        _renderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
        _renderer.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
        _renderer.sortingOrder = _sortingOrder;
        var mat = LaserMaterial.Get();
        if (mat != null) _renderer.sharedMaterial = mat;
        // Starts hidden; Commit enables it once at least one center has been added.
        _renderer.enabled = false;
        _meshCrosses = -1;
    }

    /// <summary>
    /// Reports zero while hidden, even if centers remain in the list.
    /// </summary>
    internal int Count => _renderer != null && _renderer.enabled ? _centers.Count : 0;

    internal void Clear() => _centers.Clear();

    internal void Add(float x, float y, float z) => _centers.Add(new Vector3(x, y, z));

    internal void Commit(float halfLength, float width, Color color)
    {
        try
        {
            _halfLength = halfLength;
            _width = width;
            if (_centers.Count == 0) { Hide(); return; }
            // If the holder, renderer or mesh has been destroyed, the object is rebuilt. Create
            // sets _meshCrosses to -1, which forces the Resize on the next line.
            if (_holder == null || _renderer == null || _mesh == null) { Destroy(); Create(); }
            // Example: with capacity for 10 crosses and 12 centers, Resize(12) allocates 96
            // vertices and 144 indices. With 5 centers the 10-cross buffers are kept and
            // UpdateView pads the unused slots.
            if (_meshCrosses < _centers.Count) Resize(_centers.Count);
            // Colors cover the full capacity, padded vertices included, so the color array length
            // always equals the vertex array length.
            for (int i = 0; i < _colors.Length; i++) _colors[i] = color;
            // Forces UpdateView to rewrite positions even if the camera has not moved, because the
            // centers or sizes may have changed.
            _dirty = true;
            _renderer!.enabled = true;
            UpdateView();
            _mesh!.colors = _colors;
        }
        catch (Exception ex) { Fail(nameof(Commit), ex); }
    }

    internal void Hide()
    {
        if (_renderer != null) _renderer.enabled = false;
    }

    /// <summary>Re-orients the crosses to the current camera; called every frame the mesh is shown.</summary>
    internal void UpdateView()
    {
        try
        {
            // Nothing is rebuilt while the renderer is hidden.
            if (_renderer == null || !_renderer.enabled) return;
            // The camera is looked up again only when the cached one is missing or destroyed.
            if (_camera == null || _view == null)
            {
                _camera = Camera.main;
                _view = _camera != null ? _camera.transform : null;
            }
            if (_view == null) return;
            Vector3 position = _view.position;
            Quaternion rotation = _view.rotation;
            // Exact equality is used, so any camera movement at all triggers a full rebuild of the
            // vertices.
            if (!_dirty && position == _cameraPosition && rotation == _cameraRotation) return;
            _cameraPosition = position;
            _cameraRotation = rotation;
            _dirty = false;
            var eye = new Point3(position.x, position.y, position.z);
            var corners = _corners.AsSpan();
            int v = 0;
            for (int i = 0; i < _centers.Count; i++)
            {
                var c = _centers[i];
                var center = new Point3(c.x, c.y, c.z);
                // Each call writes the four corners of one of the cross's two quads. The corners
                // are computed from the center, the half length, the width and the camera
                // position.
                CrossQuad.Corners(center, true, _halfLength, _width, eye, corners);
                for (int k = 0; k < 4; k++) _vertices[v++] = new Vector3((float)corners[k].X, (float)corners[k].Y, (float)corners[k].Z);
                CrossQuad.Corners(center, false, _halfLength, _width, eye, corners);
                for (int k = 0; k < 4; k++) _vertices[v++] = new Vector3((float)corners[k].X, (float)corners[k].Y, (float)corners[k].Z);
            }
            // Unused capacity collapses onto the first center (degenerate triangles).
            var filler = _centers[0];
            for (; v < _vertices.Length; v++) _vertices[v] = filler;
            _mesh!.vertices = _vertices;
            // Bounds are recomputed so culling uses the new vertex positions.
            _mesh.RecalculateBounds();
        }
        catch (Exception ex) { Fail(nameof(UpdateView), ex); }
    }

    internal void Destroy()
    {
        if (_holder != null) UnityEngine.Object.Destroy(_holder);
        if (_mesh != null) UnityEngine.Object.Destroy(_mesh);
    }

    private void Resize(int crosses)
    {
        // The old mesh data is cleared before vertex and index arrays of a new size are assigned.
        _mesh!.Clear();
        _vertices = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Vector3>(crosses * VerticesPerCross);
        _colors = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Color>(crosses * VerticesPerCross);
        var tris = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<int>(crosses * IndicesPerCross);
        int t = 0;
        // The loop runs once per quad. Example: quad 1 has b = 4 and gets triangles (4,5,6) and
        // (4,6,7).
        for (int i = 0; i < crosses * 2; i++)
        {
            int b = i * 4;
            tris[t++] = b; tris[t++] = b + 1; tris[t++] = b + 2;
            tris[t++] = b; tris[t++] = b + 2; tris[t++] = b + 3;
        }
        _mesh.vertices = _vertices;
        _mesh.triangles = tris;
        _meshCrosses = crosses;
    }

    private void Fail(string where, Exception ex)
    {
        Hide();
        // The renderer is hidden on every failure, but only the first failure of this instance is
        // logged.
        if (!_failureLogged) { _failureLogged = true; Plugin.Log.LogError($"[GridLock][laser] SnapCrossMesh.{where} threw (logged once, fail-open): {ex}"); }
    }
}
