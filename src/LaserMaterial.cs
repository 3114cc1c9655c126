using UnityEngine;

namespace AskaGridLock;

/// <summary>
/// The laser line renderers' materials: one shared core material and one halo material, each
/// resolved once.
///
/// <para>Resolved via <see cref="Shader.Find(string)"/>, which returns null for an unavailable
/// name, so the candidate names are tried in order and a null result is handled.</para>
/// </summary>
internal static class LaserMaterial
{
    private static Material _material;
    private static bool _resolved;

    /// <summary>
    /// The halo pass's material. It prefers additive particle shaders and falls back to
    /// <c>Sprites/Default</c>.
    /// </summary>
    private static Material _halo;
    private static bool _haloResolved;

    /// <summary>The falloff strip <see cref="_halo"/> points at.</summary>
    private static Texture2D _haloTexture;

    /// <summary>Texels across the halo's width.</summary>
    private const int HaloTextureHeight = 16;

    /// <summary>Alpha at the centre line, 0..1.</summary>
    private const float HaloCentreAlpha = 1f;

    internal static Material Get()
    {
        if (_resolved)
        {
            return _material;
        }

        // Latched before the lookup, so a missing shader or a throw is cached as null and never
        // retried.
        _resolved = true;

        try
        {
            Shader shader = Shader.Find("Sprites/Default");
            if (shader == null)
            {
                shader = Shader.Find("Unlit/Color");
            }

            if (shader == null)
            {
                // Not an error: the lines fall back to Unity's default material. Logged exactly once.
                Plugin.Log.LogWarning(
                    "[GridLock][laser] no line shader found (Sprites/Default and Unlit/Color " +
                    "both missing); lasers draw with Unity's default material.");
                return null;
            }

            var mat = new Material(shader);
            // Written once and shared across every line; kept alive across unused-asset unloads.
            mat.hideFlags = HideFlags.DontUnloadUnusedAsset;

            // Not every candidate shader has _Color. White lets each line's own start and end
            // colour set the tint.
            if (mat.HasProperty("_Color"))
            {
                mat.SetColor("_Color", Color.white);
            }

            _material = mat;
            Plugin.Log.LogInfo($"[GridLock][laser] line material shader: {shader.name}");
        }
        catch (System.Exception ex)
        {
            _material = null;
            Plugin.Log.LogError($"[GridLock][laser] line shader lookup threw (logged once, fail-open): {ex}");
        }

        return _material;
    }

    /// <summary>
    /// The halo pass's material (see <see cref="_halo"/>), textured with the falloff strip.
    /// </summary>
    internal static Material GetHalo()
    {
        if (_haloResolved)
        {
            return _halo;
        }

        // Latched up front for the same reason as the core material: one attempt, result cached
        // even when null.
        _haloResolved = true;

        try
        {
            // Candidates are tried in order. The first additive particle shader found wins, and
            // Sprites/Default is tried only when all three are missing.
            Shader shader = Shader.Find("Legacy Shaders/Particles/Additive");
            if (shader == null)
            {
                shader = Shader.Find("Particles/Additive");
            }

            if (shader == null)
            {
                shader = Shader.Find("Mobile/Particles/Additive");
            }

            if (shader == null)
            {
                // Last resort: not additive, but better than no halo at all.
                shader = Shader.Find("Sprites/Default");
            }

            if (shader == null)
            {
                Plugin.Log.LogWarning(
                    "[GridLock][laser] no halo shader found (the three additive shaders and " +
                    "Sprites/Default are all missing); lasers draw their core only.");
                return null;
            }

            var mat = new Material(shader);
            // The core's rule: written once, never per frame; kept alive across unused-asset unloads.
            mat.hideFlags = HideFlags.DontUnloadUnusedAsset;

            if (mat.HasProperty("_Color"))
            {
                mat.SetColor("_Color", Color.white);
            }

            Texture2D falloff = BuildFalloff();
            if (falloff != null)
            {
                // Without the falloff, the halo keeps the shader's default texture.
                _haloTexture = falloff;
                mat.mainTexture = falloff;
            }

            _halo = mat;
            Plugin.Log.LogInfo($"[GridLock][laser] halo material shader: {shader.name}");
        }
        catch (System.Exception ex)
        {
            _halo = null;
            // Cleared together with _halo so a failed build leaves neither half set.
            _haloTexture = null;
            Plugin.Log.LogError($"[GridLock][laser] halo material build threw (logged once, fail-open): {ex}");
        }

        return _halo;
    }

    /// <summary>
    /// A one-by-<see cref="HaloTextureHeight"/> white strip whose alpha is full at the centre
    /// and falls off smoothly to zero at both edges.
    /// </summary>
    private static Texture2D BuildFalloff()
    {
        // Clamp keeps each edge texel from blending with the opposite edge, and bilinear smooths
        // between the 16 texels.
        var tex = new Texture2D(1, HaloTextureHeight, TextureFormat.RGBA32, mipChain: false)
        {
            hideFlags = HideFlags.DontUnloadUnusedAsset,
            wrapMode = TextureWrapMode.Clamp,
            filterMode = FilterMode.Bilinear,
        };
        for (int row = 0; row < HaloTextureHeight; row++)
        {
            // Distance of the texel centre from the strip's centre line, 0 at the centre, 1 at an edge.
            float distance = Mathf.Abs(((row + 0.5f) / HaloTextureHeight - 0.5f) * 2f);
            tex.SetPixel(0, row, new Color(1f, 1f, 1f, HaloCentreAlpha * (1f - Smoothstep(distance))));
        }

        // SetPixel only writes the CPU copy; Apply uploads it so the shader sees the strip.
        tex.Apply();
        return tex;
    }

    private static float Smoothstep(float t)
    {
        // Clamped to 0..1, so distances outside that range pin alpha to full or zero.
        if (t <= 0f)
        {
            return 0f;
        }

        if (t >= 1f)
        {
            return 1f;
        }

        return t * t * (3f - 2f * t);
    }
}
