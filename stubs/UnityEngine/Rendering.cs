// Stands in for Unity's engine rendering (renderers, materials, shaders, textures, meshes, text) so BoneMenu builds and runs outside the game.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum IndexFormat { UInt16, UInt32 }
}

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGBAFloat = 20 }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum TextAlignment { Left, Center, Right }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public class Shader : Object
    {
        private static Dictionary<string, Shader> _known;
        private string[] _props;
        internal string MainColor = "_Color", MainTex = "_MainTex";
        public int renderQueue { get; private set; }

        // Names the code asks for, with their properties and queues; Find answers null for any other name.
        public static Shader Find(string name)
        {
            if (_known == null)
            {
                _known = new Dictionary<string, Shader>();
                Add("Universal Render Pipeline/Unlit", 2000, "_BaseMap _BaseColor _MainTex _Color _Cutoff _Surface _Cull");
                Add("Universal Render Pipeline/Lit", 2000, "_BaseMap _BaseColor _MainTex _Color _Cutoff _Smoothness _Metallic _Surface _Cull");
                Add("Unlit/Color", 2000, "_Color");
                Add("Unlit/Texture", 2000, "_MainTex");
                Add("Sprites/Default", 3000, "_MainTex _Color _RendererColor");
                Add("UI/Default", 3000, "_MainTex _Color _StencilComp _Stencil _ColorMask");
                Add("GUI/Text Shader", 3000, "_MainTex _Color");
                Add("TextMeshPro/Distance Field", 3000, "_FaceColor _MainTex _OutlineColor _OutlineWidth");
            }
            return name != null && _known.TryGetValue(name, out Shader s) && s ? s : null;
        }

        private static void Add(string name, int queue, string props)
        {
            var s = new Shader { name = name, renderQueue = queue, _props = props.Split(' ') };
            if (name.StartsWith("Universal"))
            {
                s.MainColor = "_BaseColor";
                s.MainTex = "_BaseMap";
            }
            _known[name] = s;
        }

        internal bool Has(string prop) => Array.IndexOf(_props, prop) >= 0;
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();
        private readonly HashSet<string> _keywords = new HashSet<string>();
        private int _queue = -1;

        public Material(Shader shader)
        {
            this.shader = shader ?? throw new ArgumentNullException(nameof(shader));
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            _values = new Dictionary<string, object>(source._values);
            _keywords = new HashSet<string>(source._keywords);
            _queue = source._queue;
        }

        public Shader shader { get; set; }
        public int renderQueue { get => _queue >= 0 || shader == null ? _queue : shader.renderQueue; set => _queue = value; }
        public bool HasProperty(string n) => shader != null && shader.Has(n);
        private string ColorName => shader != null ? shader.MainColor : "_Color";
        private string TexName => shader != null ? shader.MainTex : "_MainTex";
        public Color color { get => GetColor(ColorName); set => SetColor(ColorName, value); }
        public Texture mainTexture { get => Get<Texture>(TexName, null); set => SetTexture(TexName, value); }
        public Vector2 mainTextureScale { get => Get(TexName + "_Scale", new Vector2(1f, 1f)); set => _values[TexName + "_Scale"] = value; }

        private T Get<T>(string n, T fallback) => _values.TryGetValue(n, out object v) && v is T t ? t : fallback;
        public void SetColor(string n, Color c) => _values[n] = c;
        public Color GetColor(string n) => Get(n, Color.white);
        public void SetTexture(string n, Texture t) => _values[n] = t;
        
        public void SetFloat(string n, float f) => _values[n] = f;
        public void EnableKeyword(string k) => _keywords.Add(k);
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;
    }

    public class Texture2D : Texture
    {
        private Color32[] _pixels;

        /// <summary>
        /// format and mipChain are ignored here; Unity keeps the format and allocates mipmap levels
        /// when mipChain is true.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            Reinitialize(width, height);
        }

        public bool Reinitialize(int width, int height)
        {
            this.width = Math.Max(1, width);
            this.height = Math.Max(1, height);
            _pixels = new Color32[this.width * this.height];
            return true;
        }

        private int Index(int x, int y)
        {
            if (wrapMode == TextureWrapMode.Repeat)
            {
                x = ((x % width) + width) % width;
                y = ((y % height) + height) % height;
            }
            return Math.Clamp(y, 0, height - 1) * width + Math.Clamp(x, 0, width - 1);
        }

        public void SetPixel(int x, int y, Color c)
        {
            if (x >= 0 && y >= 0 && x < width && y < height) _pixels[y * width + x] = c;
        }

        public Color GetPixel(int x, int y) => _pixels[Index(x, y)];

        public void SetPixels(Color[] colors)
        {
            if (colors == null || colors.Length < _pixels.Length) throw new ArgumentException("Texture2D.SetPixels: size of data is less than the texture size");
            for (int i = 0; i < _pixels.Length; i++) _pixels[i] = colors[i];
        }

        public void SetPixels32(Color32[] colors)
        {
            if (colors == null || colors.Length < _pixels.Length) throw new ArgumentException("Texture2D.SetPixels32: size of data is less than the texture size");
            Array.Copy(colors, _pixels, _pixels.Length);
        }

        /// <summary>
        /// Empty here, since the pixels live only in the array; in Unity, Apply uploads the changed
        /// pixels to the GPU.
        /// </summary>
        public void Apply() { }
    }

    public static class ImageConversion
    {
        // Reads the size from a PNG (IHDR) or JPEG (SOF0/SOF2) header; the pixels themselves are not decoded.
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable = false)
        {
            // markNonReadable is ignored here; Unity makes the texture non-readable after loading
            // when it is true.
            if (tex == null || data == null || !Size(data, out int w, out int h) || w <= 0 || h <= 0) return false;
            tex.Reinitialize(w, h);
            return true;
        }

        private static int Be(byte[] d, int i, int n)
        {
            int v = 0;
            for (int k = 0; k < n; k++) v = (v << 8) | d[i + k];
            return v;
        }

        private static bool Size(byte[] d, out int w, out int h)
        {
            w = h = 0;
            if (d.Length >= 24 && d[0] == 0x89 && d[1] == 'P' && d[2] == 'N' && d[3] == 'G' && d[12] == 'I' && d[13] == 'H' && d[14] == 'D' && d[15] == 'R')
            {
                w = Be(d, 16, 4);
                h = Be(d, 20, 4);
                return true;
            }
            if (d.Length < 4 || d[0] != 0xFF || d[1] != 0xD8) return false;
            int i = 2;
            while (i + 3 < d.Length)
            {
                if (d[i] != 0xFF) return false;
                byte m = d[i + 1];
                if (m == 0xFF)
                {
                    i++;
                    continue;
                }
                if (m == 0x01 || (m >= 0xD0 && m <= 0xD8))
                {
                    i += 2;
                    continue;
                }
                if (m == 0xD9 || m == 0xDA) return false;
                if ((m == 0xC0 || m == 0xC2) && i + 8 < d.Length)
                {
                    h = Be(d, i + 5, 2);
                    w = Be(d, i + 7, 2);
                    return true;
                }
                i += 2 + Be(d, i + 2, 2);
            }
            return false;
        }
    }

    public class Mesh : Object
    {
        private Vector3[] _vertices = new Vector3[0], _normals = new Vector3[0];
        private Vector2[] _uv = new Vector2[0];
        private int[] _triangles = new int[0];
        public Bounds bounds { get; set; }
        public IndexFormat indexFormat { get; set; }
        public Vector3[] vertices { get => (Vector3[])_vertices.Clone(); set => _vertices = (Vector3[])value?.Clone() ?? new Vector3[0]; }
        public Vector3[] normals { get => (Vector3[])_normals.Clone(); set => _normals = (Vector3[])value?.Clone() ?? new Vector3[0]; }
        public Vector2[] uv { get => (Vector2[])_uv.Clone(); set => _uv = (Vector2[])value?.Clone() ?? new Vector2[0]; }
        public int[] triangles { get => (int[])_triangles.Clone(); set => _triangles = (int[])value?.Clone() ?? new int[0]; }

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0)
            {
                bounds = default;
                return;
            }
            var b = new Bounds(_vertices[0], Vector3.zero);
            foreach (Vector3 v in _vertices) b.Encapsulate(v);
            bounds = b;
        }

        public void RecalculateNormals()
        {
            var n = new Vector3[_vertices.Length];
            for (int i = 0; i + 2 < _triangles.Length; i += 3)
            {
                int a = _triangles[i], b = _triangles[i + 1], c = _triangles[i + 2];
                Vector3 f = Vector3.Cross(_vertices[b] - _vertices[a], _vertices[c] - _vertices[a]);
                n[a] += f;
                n[b] += f;
                n[c] += f;
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            _normals = n;
        }

        // The corners of the primitive's bounds, as Unity's built-in meshes span them.
        internal static Mesh Primitive(PrimitiveType type)
        {
            Vector3 e = type == PrimitiveType.Plane ? new Vector3(5f, 0f, 5f)
                : type == PrimitiveType.Quad ? new Vector3(0.5f, 0.5f, 0f)
                : type == PrimitiveType.Capsule || type == PrimitiveType.Cylinder ? new Vector3(0.5f, 1f, 0.5f)
                : new Vector3(0.5f, 0.5f, 0.5f);
            var v = new Vector3[8];
            // Only these eight corners are set, with no triangles, normals or uv. Unity's built-in
            // primitives are full triangle meshes.
            for (int i = 0; i < 8; i++) v[i] = new Vector3((i & 1) != 0 ? e.x : -e.x, (i & 2) != 0 ? e.y : -e.y, (i & 4) != 0 ? e.z : -e.z);
            var m = new Mesh { name = type.ToString(), vertices = v };
            m.RecalculateBounds();
            return m;
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        private Material _material;
        private bool _instanced;
        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        public Material sharedMaterial
        {
            get => _material;
            set
            {
                _material = value;
                _instanced = false;
            }
        }

        public Material material
        {
            get
            {
                if (!_instanced && _material != null)
                {
                    _material = new Material(_material) { name = _material.name + " (Instance)" };
                    _instanced = true;
                }
                return _material;
            }
            set
            {
                _material = value;
                _instanced = true;
            }
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class LineRenderer : Renderer
    {
        private Vector3[] _positions = new Vector3[0];
        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }

        public int positionCount
        {
            get => _positions.Length;
            set => Array.Resize(ref _positions, Math.Max(0, value));
        }

        public void SetPosition(int index, Vector3 p) => _positions[index] = p;
        public Vector3 GetPosition(int index) => _positions[index];
    }

    public class Font : Object
    {
        private Material _material;
        public Material material => _material ??= new Material(Shader.Find("GUI/Text Shader")) { name = "Font Material" };

        /// <summary>
        /// size is ignored and no system font is loaded here; Unity's CreateDynamicFontFromOSFont
        /// loads the named OS font at that size.
        /// </summary>
        public static Font CreateDynamicFontFromOSFont(string fontname, int size) => new Font { name = fontname };
        internal static Font Make(string path) => new Font { name = path.Replace(".ttf", "") };
    }

    public class TextMesh : Component
    {
        public string text { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; }
        public float characterSize { get; set; } = 1f;
        public TextAnchor anchor { get; set; } = TextAnchor.UpperLeft;
        public TextAlignment alignment { get; set; }
        public FontStyle fontStyle { get; set; }
        public Color color { get; set; } = Color.white;

        internal override void OnAttached()
        {
            if (gameObject.GetComponent<MeshRenderer>() == null) gameObject.AddComponent<MeshRenderer>();
        }
    }
}
