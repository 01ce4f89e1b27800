using System.Collections.Generic;
using UnityEngine;

namespace GlowSticks
{
    /// <summary>
    /// Procedural meshes, the halo texture and unlit transparent materials shared by the stick
    /// body and its halo.
    /// </summary>
    internal static class GlowMesh
    {
        private static Mesh _cyl, _quad;
        private static Texture2D _halo;
        private static float _cylR, _cylH;
        private static int _cylN;

        /// <summary>
        /// Closed cylinder along local Y, centred on the origin: one ring of side quads (the seam
        /// column is doubled for the UVs) and a fan on each cap. Built once per size and shared.
        /// </summary>
        public static Mesh Cylinder(float radius, float height, int segments)
        {
            if (_cyl != null && _cylR == radius && _cylH == height && _cylN == segments) return _cyl;
            var v = new List<Vector3>(); var n = new List<Vector3>(); var uv = new List<Vector2>(); var tri = new List<int>();
            float h = height * 0.5f;
            for (int i = 0; i <= segments; i++)
            {
                float a = i * Mathf.PI * 2f / segments;
                Vector3 dir = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                v.Add(dir * radius - Vector3.up * h); n.Add(dir); uv.Add(new Vector2((float)i / segments, 0f));
                v.Add(dir * radius + Vector3.up * h); n.Add(dir); uv.Add(new Vector2((float)i / segments, 1f));
                // clockwise seen from outside, so the faces point out
                if (i < segments) tri.AddRange(new[] { 2 * i, 2 * i + 1, 2 * i + 3, 2 * i, 2 * i + 3, 2 * i + 2 });
            }
            for (int cap = 0; cap < 2; cap++)
            {
                float y = cap == 0 ? h : -h;
                Vector3 up = cap == 0 ? Vector3.up : Vector3.down;
                int c = v.Count;
                v.Add(up * h); n.Add(up); uv.Add(new Vector2(0.5f, 0.5f));
                for (int i = 0; i <= segments; i++)
                {
                    float a = i * Mathf.PI * 2f / segments;
                    v.Add(new Vector3(Mathf.Cos(a) * radius, y, Mathf.Sin(a) * radius)); n.Add(up);
                    uv.Add(new Vector2(0.5f + 0.5f * Mathf.Cos(a), 0.5f + 0.5f * Mathf.Sin(a)));
                    if (i < segments) tri.AddRange(cap == 0 ? new[] { c, c + i + 2, c + i + 1 } : new[] { c, c + i + 1, c + i + 2 });
                }
            }
            _cyl = new Mesh { name = "GlowCylinder", vertices = v.ToArray(), normals = n.ToArray(), uv = uv.ToArray(), triangles = tri.ToArray() };
            _cylR = radius; _cylH = height; _cylN = segments;
            return _cyl;
        }

        /// <summary>
        /// 1x1 quad in the XY plane facing -Z, so a halo that takes the camera's rotation faces
        /// the camera.
        /// </summary>
        public static Mesh Quad()
        {
            if (_quad != null) return _quad;
            _quad = new Mesh
            {
                name = "GlowQuad",
                vertices = new[] { new Vector3(-0.5f, -0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f), new Vector3(0.5f, 0.5f, 0f), new Vector3(0.5f, -0.5f, 0f) },
                normals = new[] { Vector3.back, Vector3.back, Vector3.back, Vector3.back },
                uv = new[] { new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(1f, 0f) },
                triangles = new[] { 0, 1, 2, 0, 2, 3 },
            };
            return _quad;
        }

        /// <summary>
        /// White round glow, alpha 1 at the centre easing to 0 at the rim (smoothstep), clamped so
        /// the rim never wraps.
        /// </summary>
        public static Texture2D Halo()
        {
            if (_halo != null) return _halo;
            const int S = 64;
            _halo = new Texture2D(S, S, TextureFormat.RGBA32, false);
            _halo.wrapMode = TextureWrapMode.Clamp;
            for (int y = 0; y < S; y++)
                for (int x = 0; x < S; x++)
                {
                    float dx = (x + 0.5f) / S * 2f - 1f, dy = (y + 0.5f) / S * 2f - 1f;
                    float t = Mathf.Clamp01(1f - Mathf.Sqrt(dx * dx + dy * dy));
                    _halo.SetPixel(x, y, new Color(1f, 1f, 1f, t * t * (3f - 2f * t)));
                }
            _halo.Apply();
            return _halo;
        }

        /// <summary>
        /// A new material on the built-in unlit transparent sprite shader, which has _Color and
        /// _MainTex.
        /// </summary>
        public static Material Mat(string name, Texture tex, Color color, int queue)
        {
            Material m = new Material(Shader.Find("Sprites/Default"));
            m.name = name;
            m.color = color;
            if (tex != null) m.mainTexture = tex;
            m.renderQueue = queue;
            return m;
        }
    }
}
