// Stand-in for UnityEngine's rendering types (renderers, LineRenderer, Mesh, Material, Shader,
// Texture2D, Camera). Nothing is drawn: each is a plain holder of what the plug-in sets, for a host
// to read back.
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
    public enum LightProbeUsage { Off, BlendProbes }
    public enum ReflectionProbeUsage { Off, BlendProbes }
}

namespace UnityEngine
{
    using UnityEngine.Rendering;

    public enum LineTextureMode { Stretch, Tile }
    public enum LineAlignment { View, TransformZ }
    public enum MotionVectorGenerationMode { Camera, Object, ForceNoMotion }
    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        public MotionVectorGenerationMode motionVectorGenerationMode { get; set; }
        public int sortingOrder { get; set; }
        public Material? sharedMaterial { get; set; }
    }

    public sealed class LineRenderer : Renderer
    {
        private Vector3[] _positions = new Vector3[2];

        public bool useWorldSpace { get; set; } = true;
        public LineTextureMode textureMode { get; set; }
        public LineAlignment alignment { get; set; }
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public bool loop { get; set; }
        public float widthMultiplier { get; set; } = 1f;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;

        public int positionCount
        {
            get => _positions.Length;
            set => System.Array.Resize(ref _positions, value);
        }

        public void SetPosition(int index, Vector3 position) => _positions[index] = position;
        public Vector3 GetPosition(int index) => _positions[index];
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class MeshFilter : Component
    {
        public Mesh? sharedMesh { get; set; }
    }

    public sealed class Mesh : Object
    {
        public Bounds bounds { get; set; }
        public Il2CppStructArray<Vector3> vertices { get; set; } = new(0);
        public Il2CppStructArray<Color> colors { get; set; } = new(0);
        public Il2CppStructArray<int> triangles { get; set; } = new(0);

        public void MarkDynamic() { }

        public void Clear()
        {
            vertices = new(0);
            colors = new(0);
            triangles = new(0);
        }

        public void RecalculateBounds()
        {
            var v = vertices.ToArray();
            if (v.Length == 0) { bounds = default; return; }
            bounds = new Bounds(
                new Vector3(v.Min(p => p.x), v.Min(p => p.y), v.Min(p => p.z)),
                new Vector3(v.Max(p => p.x), v.Max(p => p.y), v.Max(p => p.z)));
        }
    }

    public sealed class Shader : Object
    {
        /// <summary>The stand-in has every built-in shader.</summary>
        public static Shader Find(string name) => new() { name = name };
    }

    public sealed class Material : Object
    {
        private readonly Dictionary<string, Color> _colors = new();

        public Material(Shader shader) { this.shader = shader; }

        public Shader shader { get; }
        public Texture2D? mainTexture { get; set; }

        // The stand-in shaders all carry a tint and a main texture.
        public bool HasProperty(string name) => name is "_Color" or "_MainTex";
        public void SetColor(string name, Color value) => _colors[name] = value;
    }

    public sealed class Texture2D : Object
    {
        private readonly Color[,] _pixels;

        /// <summary>
        /// Format and mipChain are ignored here, and only a width by height grid of colours is
        /// kept; Unity allocates the texture in that format, with mipmaps when mipChain is true.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { _pixels = new Color[width, height]; }

        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }

        public void SetPixel(int x, int y, Color color) => _pixels[x, y] = color;
        /// <summary>
        /// Does nothing in this stub; in Unity it uploads the pixels set so far to the GPU.
        /// </summary>
        public void Apply() { }
    }

    public sealed class Camera : Behaviour
    {
        /// <summary>
        /// Takes the first enabled camera in this stub, ignoring tags; Unity's main is the first
        /// enabled camera tagged MainCamera.
        /// </summary>
        public static Camera? main => FindObjectsOfType<Camera>().FirstOrDefault(c => c.enabled);
    }
}
