// Stand-in for UnityEngine's rendering, physics and audio components (Mesh, Material, Shader,
// MaterialPropertyBlock, Renderer, MeshFilter, LineRenderer, Collider, AudioSource, AudioClip,
// Texture2D): plain holders of what the game sets; nothing is drawn, hit or heard.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Materials keep colors by property name and take their property list from the shader that
    /// Shader.Find built, and renderers copy property blocks in and out. Mesh here carries no
    /// vertices or other geometry, unlike Unity's Mesh.
    /// </summary>
    public sealed class Mesh : Object { }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, string[]> Known = new Dictionary<string, string[]>
        {
            ["Universal Render Pipeline/Lit"] = new[] { "_BaseColor", "_BaseMap", "_EmissionColor" },
            ["Universal Render Pipeline/Unlit"] = new[] { "_BaseColor", "_BaseMap" },
            ["Unlit/Color"] = new[] { "_Color" },
            ["Standard"] = new[] { "_Color", "_MainTex", "_EmissionColor" }
        };

        internal string[] Properties;

        /// <summary>The shaders a built player of this game includes; any other name gives null.</summary>
        public static Shader Find(string name) =>
            Known.TryGetValue(name, out string[] properties) ? new Shader { name = name, Properties = properties } : null;
    }

    public sealed class Material : Object
    {
        private readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        private readonly HashSet<string> keywords = new HashSet<string>();

        public Material(Shader shader)
        {
            this.shader = shader ?? throw new ArgumentNullException(nameof(shader));
            name = string.Empty;
        }

        public Shader shader { get; }
        public bool enableInstancing { get; set; }

        public Color color
        {
            get => GetColor("_Color");
            set => SetColor("_Color", value);
        }

        public bool HasProperty(string property) => Array.IndexOf(shader.Properties, property) >= 0;
        public void SetColor(string property, Color value) => colors[property] = value;
        public Color GetColor(string property) => colors.TryGetValue(property, out Color value) ? value : Color.white;
        /// <summary>
        /// Keywords are only recorded in this stub, while in Unity they pick the shader variant
        /// that is drawn.
        /// </summary>
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, Color> Colors = new Dictionary<string, Color>();

        public void SetColor(string property, Color value) => Colors[property] = value;
        public Color GetColor(string property) => Colors.TryGetValue(property, out Color value) ? value : default;
        public void Clear() => Colors.Clear();
    }

    public class Renderer : Component
    {
        private readonly MaterialPropertyBlock block = new MaterialPropertyBlock();

        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }
        public UnityEngine.Rendering.ShadowCastingMode shadowCastingMode { get; set; } = UnityEngine.Rendering.ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        public void SetPropertyBlock(MaterialPropertyBlock properties) => Copy(properties, block);
        public void GetPropertyBlock(MaterialPropertyBlock dest) => Copy(block, dest);

        private static void Copy(MaterialPropertyBlock from, MaterialPropertyBlock to)
        {
            to.Colors.Clear();
            foreach (KeyValuePair<string, Color> pair in from.Colors) to.Colors[pair.Key] = pair.Value;
        }
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public enum LineAlignment
    {
        View,
        TransformZ
    }

    public sealed class LineRenderer : Renderer
    {
        private Vector3[] positions = new Vector3[0];

        public int positionCount
        {
            get => positions.Length;
            set => Array.Resize(ref positions, value);
        }

        public bool useWorldSpace { get; set; } = true;
        public int numCapVertices { get; set; }
        public LineAlignment alignment { get; set; }
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;

        public void SetPosition(int index, Vector3 position) => positions[index] = position;
    }

    public sealed class Collider : Component { }

    public sealed class AudioClip : Object
    {
        private float[] samples;

        /// <summary>
        /// In this stub frequency and stream are ignored and not kept, whereas Unity's clip reports
        /// its frequency.
        /// </summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = new float[lengthSamples * channels] };

        public bool SetData(float[] data, int offsetSamples)
        {
            Array.Copy(data, 0, samples, offsetSamples, Math.Min(data.Length, samples.Length - offsetSamples));
            return true;
        }
    }

    /// <summary>The player has no audio device: a one-shot is checked, not heard.</summary>
    public sealed class AudioSource : Behaviour
    {
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }

        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip == null) throw new ArgumentNullException(nameof(clip));
        }
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public sealed class Texture2D : Texture
    {
        private static Texture2D white;

        public static Texture2D whiteTexture => white ??= new Texture2D { name = "UnityWhite", width = 4, height = 4 };
    }
}

namespace UnityEngine.Rendering
{
    public abstract class RenderPipelineAsset : Object { }

    public static class GraphicsSettings
    {
        /// <summary>The stand-in player draws nothing, so no render pipeline is active.</summary>
        public static RenderPipelineAsset currentRenderPipeline => null;
    }
}
