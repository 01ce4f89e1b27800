// Stand-in for the Unity engine's rendering and IMGUI (UnityEngine, UnityEngine.Rendering):
// cameras, meshes, renderers, materials, shaders, textures and lights are held, not drawn; the
// GUI calls of each frame are kept for the host to read.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    /// <summary>
    /// Imitates Unity's rendering and IMGUI types as plain data that nothing draws; the GUI calls
    /// of each frame are logged to GUI.Drawn.
    /// </summary>
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine
{
    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }
    public enum LightRenderMode { Auto, ForcePixel, ForceVertex }
    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public class Camera : Behaviour
    {
        public float fieldOfView = 60f;

        static IEnumerable<Camera> Enabled => Live.OfType<Camera>().Where(c => !c.destroyed && c.enabled && c.gameObject.activeInHierarchy);
        /// <summary>
        /// This takes the first enabled camera whatever its tag, while Unity's Camera.main needs
        /// the MainCamera tag.
        /// </summary>
        public static Camera main => Enabled.FirstOrDefault();
        public static Camera[] allCameras => Enabled.ToArray();

        /// <summary>From the camera through a screen point (pixels, origin bottom-left).</summary>
        public Ray ScreenPointToRay(Vector3 p)
        {
            float half = Screen.height * 0.5f, k = (float)Math.Tan(fieldOfView * 0.5f * Math.PI / 180.0);
            var d = new Vector3((p.x - Screen.width * 0.5f) / half * k, (p.y - half) / half * k, 1f);
            return new Ray(transform.position, transform.rotation * d);
        }
    }

    public class Mesh : Object
    {
        public Vector3[] vertices = new Vector3[0], normals = new Vector3[0];
        public Vector2[] uv = new Vector2[0];
        public int[] triangles = new int[0];
    }

    public class MeshFilter : Component { public Mesh sharedMesh; }

    public class Renderer : Component
    {
        public bool enabled = true, receiveShadows = true;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public Material[] materials = new Material[0];
        public Material sharedMaterial
        {
            get => materials.FirstOrDefault();
            set => materials = new[] { value };
        }
    }

    public class MeshRenderer : Renderer { }

    public class Shader : Object
    {
        // the built-in shaders the stand-in knows, with the properties each declares
        static readonly Dictionary<string, string[]> BuiltIn = new Dictionary<string, string[]>
        {
            { "Sprites/Default", new[] { "_MainTex", "_Color" } },
            { "Standard", new[] { "_Color", "_MainTex", "_EmissionColor", "_EmissionMap" } },
        };
        internal string[] properties;

        /// <summary>
        /// Only the two listed names are found here; any other shader that Unity could find gives
        /// null.
        /// </summary>
        public static Shader Find(string name) =>
            BuiltIn.TryGetValue(name, out string[] p) ? new Shader { name = name, properties = p } : null;
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> _values = new Dictionary<string, object>();
        internal readonly HashSet<string> keywords = new HashSet<string>();
        public Shader shader { get; }
        public int renderQueue = 2000;

        public Material(Shader shader)
        {
            if (shader == null) throw new ArgumentNullException(nameof(shader));
            this.shader = shader;
        }

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }

        public bool HasProperty(string p) => shader.properties.Contains(p);
        public void SetColor(string p, Color c) => _values[p] = c;
        /// <summary>
        /// A colour that was never set reads as transparent black here, while Unity returns the
        /// shader's default for that property.
        /// </summary>
        public Color GetColor(string p) => _values.TryGetValue(p, out object v) ? (Color)v : new Color(0f, 0f, 0f, 0f);
        public void SetTexture(string p, Texture t) => _values[p] = t;
        public Texture GetTexture(string p) => _values.TryGetValue(p, out object v) ? v as Texture : null;
        public void EnableKeyword(string k) => keywords.Add(k);
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode;
    }

    public class Texture2D : Texture
    {
        readonly Color[] _pixels;
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width; this.height = height;
            _pixels = new Color[width * height];
        }
        public void SetPixel(int x, int y, Color c) => _pixels[y * width + x] = c;
        /// <summary>
        /// The body is empty, so nothing is uploaded; the format and mip-chain arguments of the
        /// constructor are ignored too.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
    }

    public class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public Color color = Color.white;
        public float range = 10f, intensity = 1f;
        public LightShadows shadows;
        public LightRenderMode renderMode;
    }

    /// <summary>One GUI call of the frame: a texture (text null) or a label.</summary>
    public struct GUIDraw
    {
        public Rect rect;
        public Color color;
        public string text;
    }

    public static class GUI
    {
        /// <summary>Stand-in only: what OnGUI drew in the last frame.</summary>
        public static readonly List<GUIDraw> Drawn = new List<GUIDraw>();
        public static Color color = Color.white;
        public static GUISkin skin { get; } = new GUISkin();

        /// <summary>
        /// The texture is not kept; only the rect and the current GUI.color are recorded.
        /// </summary>
        public static void DrawTexture(Rect r, Texture t) => Drawn.Add(new GUIDraw { rect = r, color = color });
        public static void Label(Rect r, string text, GUIStyle style) => Drawn.Add(new GUIDraw { rect = r, color = color, text = text });
    }

    public class GUISkin { public GUIStyle label = new GUIStyle { fontSize = 13 }; }

    public class GUIStyleState { public Color textColor = Color.white; }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }

    public class GUIContent
    {
        public string text;
        public GUIContent(string text) { this.text = text; }
    }

    public class GUIStyle
    {
        public TextAnchor alignment;
        public FontStyle fontStyle;
        public bool wordWrap;
        public int fontSize;
        public RectOffset padding = new RectOffset(0, 0, 0, 0);
        public GUIStyleState normal = new GUIStyleState();

        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            alignment = other.alignment; fontStyle = other.fontStyle; wordWrap = other.wordWrap; fontSize = other.fontSize;
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
            normal = new GUIStyleState { textColor = other.normal.textColor };
        }

        /// <summary>A width of 0.6 font sizes a character, a height of 1.3 font sizes.</summary>
        public Vector2 CalcSize(GUIContent c) =>
            new Vector2((c.text ?? "").Length * fontSize * 0.6f + padding.left + padding.right, fontSize * 1.3f + padding.top + padding.bottom);
    }
}
