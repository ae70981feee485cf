// Stand-in for Unity's meshes, materials, shaders, textures and renderers: they hold what is set
// on them; nothing renders.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Mesh : Object
    {
        public Rendering.IndexFormat indexFormat { get; set; }
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public Vector3[] normals { get; set; } = new Vector3[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        /// <summary>
        /// These getters return the very array that was set, so editing it changes the mesh,
        /// whereas Unity's getters return a copy. Nothing is checked either, while Unity rejects
        /// triangles that refer to vertices that do not exist.
        /// </summary>
        public int[] triangles { get; set; } = new int[0];

        /// <summary>Bounds and tangents serve the renderer only, which is not here.</summary>
        public void RecalculateBounds()
        {
        }

        public void RecalculateTangents()
        {
        }
    }

    public class Shader : Object
    {
        /// <summary>Shaders the game ships, by name; Find gives null for any other.</summary>
        public static readonly HashSet<string> Available = new HashSet<string> { "HDRP/Lit", "HDRP/Unlit" };

        /// <summary>
        /// Each call makes a new Shader object, so two finds of the same name are not ==. Unity
        /// returns the same shader object for a given name.
        /// </summary>
        public static Shader Find(string name) => Available.Contains(name) ? new Shader { name = name } : null;
    }

    public class Material : Object
    {
        public readonly Dictionary<string, float> Floats = new Dictionary<string, float>();
        public readonly Dictionary<string, Color> Colors = new Dictionary<string, Color>();
        public readonly Dictionary<string, Texture> Textures = new Dictionary<string, Texture>();
        public readonly HashSet<string> Keywords = new HashSet<string>();

        public Material(Shader shader) { this.shader = shader; }

        public Shader shader { get; }
        public int renderQueue { get; set; }

        public void SetFloat(string property, float value) => Floats[property] = value;
        public void SetColor(string property, Color value) => Colors[property] = value;
        public void SetTexture(string property, Texture value) => Textures[property] = value;
        public void EnableKeyword(string keyword) => Keywords.Add(keyword);
    }

    public class MaterialPropertyBlock
    {
        public readonly Dictionary<string, Color> Colors = new Dictionary<string, Color>();

        public void SetColor(string property, Color value) => Colors[property] = value;

        public Color GetColor(string property) => Colors.TryGetValue(property, out Color c) ? c : default;
    }

    public class Renderer : Component
    {
        private Dictionary<string, Color> blockColors = new Dictionary<string, Color>();

        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; }
        public bool receiveShadows { get; set; } = true;

        public void GetPropertyBlock(MaterialPropertyBlock block)
        {
            block.Colors.Clear();
            foreach (KeyValuePair<string, Color> pair in blockColors) block.Colors[pair.Key] = pair.Value;
        }

        public void SetPropertyBlock(MaterialPropertyBlock block) => blockColors = new Dictionary<string, Color>(block.Colors);
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public enum LineAlignment
    {
        View,
        TransformZ,
    }

    public class LineRenderer : Renderer
    {
        private Vector3[] points = new Vector3[2];

        public int positionCount
        {
            get => points.Length;
            set => System.Array.Resize(ref points, value);
        }

        public bool useWorldSpace { get; set; } = true;
        public float widthMultiplier { get; set; } = 1f;
        public int numCapVertices { get; set; }
        public LineAlignment alignment { get; set; }

        /// <summary>
        /// An index outside positionCount throws IndexOutOfRangeException here, while Unity logs an
        /// error instead.
        /// </summary>
        public void SetPosition(int index, Vector3 position) => points[index] = position;
        public Vector3 GetPosition(int index) => points[index];
    }

    public enum LightShadows
    {
        None,
        Hard,
        Soft,
    }

    public enum LightType
    {
        Spot,
        Directional,
        Point,
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public LightShadows shadows { get; set; }
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }
    }

    public enum TextureFormat
    {
        RGBA32 = 4,
    }

    public enum TextureWrapMode
    {
        Repeat,
        Clamp,
    }

    public enum FilterMode
    {
        Point,
        Bilinear,
    }

    public class Texture2D : Texture
    {
        internal byte[] pixels;

        public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear)
        {
            this.width = width;
            this.height = height;
            this.format = format;
            this.linear = linear;
            pixels = new byte[width * height * 4];
        }

        public TextureFormat format { get; }
        public bool linear { get; }

        internal void SetImage(int w, int h, byte[] rgba)
        {
            width = w;
            height = h;
            pixels = rgba;
        }

        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            if (makeNoLongerReadable) pixels = null;
        }
    }

    /// <summary>Image decoding for textures, with StbImageSharp.</summary>
    public static class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            try
            {
                // StbImageSharp also decodes formats such as BMP, TGA and GIF, which Unity's
                // LoadImage (PNG and JPG only) rejects. The texture's format also stays as it was,
                // while Unity changes it to suit the loaded image.
                StbImageSharp.ImageResult image = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
                tex.SetImage(image.Width, image.Height, image.Data);
                return true;
            }
            catch (System.Exception)
            {
                return false;
            }
        }
    }

    public class AnimationCurve
    {
        private float value;

        public static AnimationCurve Constant(float timeStart, float timeEnd, float value) => new AnimationCurve { value = value };

        public float Evaluate(float time) => value;
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off,
        On,
        TwoSided,
        ShadowsOnly,
    }

    public enum IndexFormat
    {
        UInt16,
        UInt32,
    }
}
