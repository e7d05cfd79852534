// Stand-in for the Unity engine's rendering types: textures keep their pixels (a PNG loads for
// real); Graphics.Blit copies pixels (a material's shader is not run); materials, shaders, cameras,
// lights, particle systems and compute buffers hold their values and draw nothing. Not the real engine.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace UnityEngine
{
    public enum TextureFormat { RGB24 = 3, RGBA32 = 4 }
    public enum RenderTextureFormat { ARGB32 = 0, Default = 7 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum LightType { Spot, Directional, Point, Area }
    public enum ComputeBufferType { Default = 0, Structured = 16 }

    public partial class Texture : Object
    {
        internal int _width, _height;
        internal Color[] _pixels = new Color[0];
        public virtual int width => _width;
        public virtual int height => _height;
        public FilterMode filterMode = FilterMode.Bilinear;
        public TextureWrapMode wrapMode = TextureWrapMode.Repeat;

        internal void Resize(int w, int h) { _width = w; _height = h; _pixels = new Color[w * h]; }
        internal void CopyPixelsFrom(Texture src, int srcX, int srcY, int w, int h, int dstX, int dstY)
        {
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int sx = srcX + x, sy = srcY + y, dx = dstX + x, dy = dstY + y;
                    if (sx < src._width && sy < src._height && dx < _width && dy < _height && sx >= 0 && sy >= 0 && dx >= 0 && dy >= 0)
                        _pixels[dy * _width + dx] = src._pixels[sy * src._width + sx];
                }
        }
    }

    /// <summary>Pixels are stored bottom row first, as Unity addresses them.</summary>
    public partial class Texture2D : Texture
    {
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        /// <summary>
        /// The format and mipChain arguments are ignored in this stub. Every texture keeps full
        /// Color values, so an RGB24 texture keeps the alpha that SetPixel writes, where Unity
        /// would read it back as 1.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { Resize(width, height); }

        public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < _width && y < _height) _pixels[y * _width + x] = color; }
        public Color GetPixel(int x, int y)
        {
            if (_width == 0 || _height == 0) return Color.clear;
            x = wrapMode == TextureWrapMode.Clamp ? Mathf.Clamp(x, 0, _width - 1) : ((x % _width) + _width) % _width;
            y = wrapMode == TextureWrapMode.Clamp ? Mathf.Clamp(y, 0, _height - 1) : ((y % _height) + _height) % _height;
            return _pixels[y * _width + x];
        }
        public void SetPixels(Color[] colors)
        {
            if (colors.Length < _pixels.Length) throw new ArgumentException("Texture2D.SetPixels: size of data to be filled was larger than the size of data specified to be used.");
            Array.Copy(colors, _pixels, _pixels.Length);
        }
        public Color[] GetPixels() => (Color[])_pixels.Clone();
        /// <summary>
        /// Apply does nothing in this stub, because pixels are read straight from the array.
        /// makeNoLongerReadable is ignored as well, so GetPixels still works afterwards, unlike in
        /// Unity.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
        /// <summary>Copies from RenderTexture.active.</summary>
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            var src = RenderTexture.active;
            if (src == null) { Debug.LogError("ReadPixels was called to read pixels from system frame buffer, while not inside drawing frame."); return; }
            CopyPixelsFrom(src, (int)source.x, (int)source.y, (int)source.width, (int)source.height, destX, destY);
        }
        internal void LoadPixels(int w, int h, Color[] pixels) { _width = w; _height = h; _pixels = pixels; }
    }

    public static partial class ImageConversion
    {
        /// <summary>Decodes PNG bytes into the texture (its size becomes the image's); false when the
        /// bytes are not a PNG the stand-in reads (8/16-bit or palette/grey of 1..8 bits, not interlaced).</summary>
        public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            var pixels = DecodePng(data, out int w, out int h);
            if (pixels == null) return false;
            tex.LoadPixels(w, h, pixels);
            return true;
        }

        private static Color[] DecodePng(byte[] data, out int w, out int h)
        {
            w = h = 0;
            // Only PNG bytes are accepted in this stub. JPEG data returns false here, where
            // Unity's LoadImage decodes it.
            if (data == null || data.Length < 33 || data[0] != 0x89 || data[1] != (byte)'P' || data[2] != (byte)'N' || data[3] != (byte)'G') return null;
            int depth = 0, type = 0, interlace = 0;
            byte[] palette = null, trns = null;
            var idat = new MemoryStream();
            for (int p = 8; p + 8 <= data.Length;)
            {
                int len = (data[p] << 24) | (data[p + 1] << 16) | (data[p + 2] << 8) | data[p + 3];
                string kind = System.Text.Encoding.ASCII.GetString(data, p + 4, 4);
                int at = p + 8;
                if (len < 0 || at + len > data.Length) return null;
                if (kind == "IHDR")
                {
                    w = (data[at] << 24) | (data[at + 1] << 16) | (data[at + 2] << 8) | data[at + 3];
                    h = (data[at + 4] << 24) | (data[at + 5] << 16) | (data[at + 6] << 8) | data[at + 7];
                    depth = data[at + 8]; type = data[at + 9]; interlace = data[at + 12];
                }
                else if (kind == "PLTE") palette = data.AsSpan(at, len).ToArray();
                else if (kind == "tRNS") trns = data.AsSpan(at, len).ToArray();
                else if (kind == "IDAT") idat.Write(data, at, len);
                else if (kind == "IEND") break;
                p = at + len + 4;
            }
            int channels = type switch { 0 => 1, 2 => 3, 3 => 1, 4 => 2, 6 => 4, _ => 0 };
            if (w <= 0 || h <= 0 || channels == 0 || interlace != 0 || (type == 3 && palette == null)) return null;
            int bitsPerPixel = channels * depth, stride = (w * bitsPerPixel + 7) / 8, bpp = Math.Max(1, bitsPerPixel / 8);
            var raw = new byte[(stride + 1) * h];
            idat.Position = 0;
            using (var z = new ZLibStream(idat, CompressionMode.Decompress))
            {
                int read = 0, n;
                while (read < raw.Length && (n = z.Read(raw, read, raw.Length - read)) > 0) read += n;
                if (read < raw.Length) return null;
            }
            var prev = new byte[stride];
            var row = new byte[stride];
            var pixels = new Color[w * h];
            float max = (1 << Math.Min(depth, 8)) - 1;
            for (int y = 0; y < h; y++)
            {
                int filter = raw[y * (stride + 1)];
                Array.Copy(raw, y * (stride + 1) + 1, row, 0, stride);
                for (int i = 0; i < stride; i++)
                {
                    int a = i >= bpp ? row[i - bpp] : 0, b = prev[i], c = i >= bpp ? prev[i - bpp] : 0;
                    int pred = filter switch
                    {
                        1 => a, 2 => b, 3 => (a + b) / 2,
                        4 => Paeth(a, b, c),
                        _ => 0,
                    };
                    row[i] = (byte)(row[i] + pred);
                }
                for (int x = 0; x < w; x++)
                {
                    int Sample(int ch)
                    {
                        int index = x * channels + ch;
                        if (depth == 8) return row[index];
                        if (depth == 16) return row[index * 2];
                        int bit = index * depth;
                        return (row[bit / 8] >> (8 - depth - bit % 8)) & ((1 << depth) - 1);
                    }
                    Color col;
                    if (type == 3)
                    {
                        int i = Sample(0);
                        col = new Color32(palette[i * 3], palette[i * 3 + 1], palette[i * 3 + 2], trns != null && i < trns.Length ? trns[i] : (byte)255);
                    }
                    else if (type == 0 || type == 4)
                    {
                        float g = Sample(0) / max;
                        col = new Color(g, g, g, type == 4 ? Sample(1) / max : 1f);
                    }
                    else col = new Color(Sample(0) / max, Sample(1) / max, Sample(2) / max, type == 6 ? Sample(3) / max : 1f);
                    pixels[(h - 1 - y) * w + x] = col;
                }
                (prev, row) = (row, prev);
            }
            return pixels;
        }

        private static int Paeth(int a, int b, int c)
        {
            int pa = Math.Abs(b - c), pb = Math.Abs(a - c), pc = Math.Abs(a + b - 2 * c);
            return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
        }
    }

    public partial class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format = RenderTextureFormat.Default) { Resize(width, height); this.format = format; }
        public RenderTextureFormat format;
        public static RenderTexture active;
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.Default) => new RenderTexture(width, height, depthBuffer, format);
        /// <summary>
        /// GetTemporary always makes a new texture and ReleaseTemporary does nothing in this stub.
        /// Unity instead pools temporary render textures and may hand back a released one.
        /// </summary>
        public static void ReleaseTemporary(RenderTexture temp) { }
    }

    public static partial class Graphics
    {
        /// <summary>Copies the source's pixels into the destination; the material's shader is not run.</summary>
        public static void Blit(Texture source, RenderTexture dest) => dest?.CopyPixelsFrom(source, 0, 0, source._width, source._height, 0, 0);
        /// <summary>
        /// Both Blit overloads copy pixels at the same coordinates and clip them to the
        /// destination. Unity draws the source stretched to fill the whole destination, so when the
        /// sizes differ the results differ.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest, Material mat, int pass = -1) => Blit(source, dest);
    }

    public partial class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        /// <summary>In pixels from the rect's bottom-left corner.</summary>
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f) =>
            new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit };
    }

    public partial class Shader : Object
    {
        private static readonly Dictionary<string, int> _ids = new Dictionary<string, int>();
        private static readonly Dictionary<string, Shader> _shaders = new Dictionary<string, Shader>();
        public static int PropertyToID(string name) { if (!_ids.TryGetValue(name, out var id)) _ids[name] = id = _ids.Count + 1; return id; }
        /// <summary>Every shader name resolves: the same Shader object for the same name.</summary>
        public static Shader Find(string name) { if (!_shaders.TryGetValue(name, out var s) || !s) _shaders[name] = s = new Shader { name = name }; return s; }
    }

    /// <summary>Holds the values set on it by property id; HasProperty is true for a property that holds a value.</summary>
    public partial class Material : Object
    {
        private readonly Dictionary<int, object> _values = new Dictionary<int, object>();
        private readonly HashSet<string> _keywords = new HashSet<string>();
        public Shader shader;
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source) { shader = source.shader; name = source.name; foreach (var kv in source._values) _values[kv.Key] = kv.Value; _keywords.UnionWith(source._keywords); }

        private T Get<T>(int id, T fallback) => _values.TryGetValue(id, out var v) && v is T t ? t : fallback;
        public bool HasProperty(string name) => _values.ContainsKey(Shader.PropertyToID(name));
        public void SetFloat(int id, float value) => _values[id] = value;
        public float GetFloat(string name) => Get(Shader.PropertyToID(name), 0f);
        public void SetInt(int id, int value) => _values[id] = (float)value;
        public void SetColor(string name, Color value) => _values[Shader.PropertyToID(name)] = value;
        public Color GetColor(string name) => Get(Shader.PropertyToID(name), Color.clear);
        public void SetVector(int id, Vector4 value) => _values[id] = value;
        public void SetTexture(string name, Texture value) => _values[Shader.PropertyToID(name)] = value;
        public void SetTexture(int id, Texture value) => _values[id] = value;
        public Texture GetTexture(string name) => Get<Texture>(Shader.PropertyToID(name), null);
        public void SetBuffer(int id, ComputeBuffer value) => _values[id] = value;
        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
        public Color color { get => Get(Shader.PropertyToID("_Color"), Color.white); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
    }

    public partial class ComputeBuffer
    {
        private Array _data;
        public ComputeBuffer(int count, int stride, ComputeBufferType type = ComputeBufferType.Default) { this.count = count; }
        public int count { get; }
        public void SetData(Array data) => _data = (Array)data.Clone();
        public void Release() => _data = null;
    }

    public partial struct Ray
    {
        public Vector3 origin;
        private Vector3 _direction;
        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; _direction = direction.normalized; }
        public Vector3 direction { get => _direction; set => _direction = value.normalized; }
    }

    public partial class Camera : Behaviour
    {
        public float fieldOfView = 60f;
        public float nearClipPlane = 0.3f;
        public float aspect => (float)Screen.width / Screen.height;
        /// <summary>The first enabled camera tagged "MainCamera".</summary>
        public static Camera main => StandInEngine.FindAll<Camera>(false).FirstOrDefault(c => c.CompareTag("MainCamera"));
        /// <summary>A perspective ray through the viewport point (0..1 on x and y) from the near plane.</summary>
        public Ray ViewportPointToRay(Vector3 pos)
        {
            float t = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            var local = new Vector3((pos.x * 2f - 1f) * t * aspect, (pos.y * 2f - 1f) * t, 1f);
            return new Ray(transform.position + transform.rotation * (local * nearClipPlane), transform.rotation * local);
        }
    }

    public partial class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public Color color = Color.white;
        public float intensity = 1f;
        public float range = 10f;
    }

    public partial class ParticleSystem : Component
    {
        private Color _startColor = Color.white;
        public MainModule main => new MainModule(this);
        public partial struct MainModule
        {
            private readonly ParticleSystem _ps;
            internal MainModule(ParticleSystem ps) { _ps = ps; }
            public MinMaxGradient startColor { get => _ps._startColor; set => _ps._startColor = value.color; }
        }
        public partial struct MinMaxGradient
        {
            public Color color;
            public MinMaxGradient(Color color) { this.color = color; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        }
    }
    public partial class ParticleSystemRenderer : Renderer { }

    /// <summary>The stand-in reads no Unity asset bundle files, so no bundle is ever loaded.</summary>
    public partial class AssetBundle : Object
    {
        public static IEnumerable<AssetBundle> GetAllLoadedAssetBundles() => Array.Empty<AssetBundle>();
        public static AssetBundle LoadFromFile(string path)
        {
            Debug.LogError($"Unable to read header from archive file: {path} (the stand-in reads no asset bundles)");
            return null;
        }
        public bool Contains(string name) => false;
        public T LoadAsset<T>(string name) where T : Object => null;
    }

    [RequireComponent(typeof(RectTransform))]
    public partial class Canvas : Behaviour
    {
        public bool overrideSorting;
        public int sortingOrder;
        public Canvas rootCanvas { get { var c = this; for (var t = transform.parent; t != null; t = t.parent) { var p = t.GetComponent<Canvas>(); if (p != null) c = p; } return c; } }
        /// <summary>
        /// ForceUpdateCanvases does nothing in this stub, since it keeps no canvas layout. In Unity
        /// it rebuilds every canvas.
        /// </summary>
        public static void ForceUpdateCanvases() { }
    }

    public partial class CanvasGroup : Component
    {
        public float alpha = 1f;
        public bool interactable = true;
        public bool blocksRaycasts = true;
    }
}
