// Stand-in for the Unity engine's meshes, shaders, materials, textures and sprites: they keep what
// they are given and compute what src/ asks of them; nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        private Vector2[] uvs = new Vector2[0];
        private Color[] colors = new Color[0];
        internal Vector3[] tangents = new Vector3[0];

        public Vector3[] vertices { get; private set; } = new Vector3[0];
        public int[] triangles { get; private set; } = new int[0];
        public Vector3[] normals { get; private set; } = new Vector3[0];
        public Bounds bounds { get; private set; }

        public void SetVertices(List<Vector3> list) => vertices = list.ToArray();
        /// <summary>
        /// The channel is ignored, so every call overwrites the one UV set that RecalculateTangents
        /// reads; Unity keeps a set per channel.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> list) => uvs = list.ToArray();
        public void SetColors(List<Color> list) => colors = list.ToArray();
        /// <summary>
        /// The submesh is ignored and the bounds are left as they were; Unity's SetTriangles
        /// recalculates the bounds by default.
        /// </summary>
        public void SetTriangles(List<int> list, int submesh) => triangles = list.ToArray();
        public void SetNormals(List<Vector3> list) => normals = list.ToArray();

        // Each vertex takes the sum of the (area-weighted) normals of the triangles around it.
        public void RecalculateNormals()
        {
            normals = new Vector3[vertices.Length];
            for (int i = 0; i + 2 < triangles.Length; i += 3)
            {
                Vector3 a = vertices[triangles[i]];
                Vector3 face = Vector3.Cross(vertices[triangles[i + 1]] - a, vertices[triangles[i + 2]] - a);
                for (int k = 0; k < 3; k++) normals[triangles[i + k]] += face;
            }
            for (int i = 0; i < normals.Length; i++) normals[i] = Normalized(normals[i]);
        }

        public void RecalculateBounds()
        {
            if (vertices.Length == 0)
            {
                bounds = new Bounds();
                return;
            }
            Vector3 min = vertices[0], max = vertices[0];
            foreach (Vector3 v in vertices)
            {
                min = new Vector3(Math.Min(min.x, v.x), Math.Min(min.y, v.y), Math.Min(min.z, v.z));
                max = new Vector3(Math.Max(max.x, v.x), Math.Max(max.y, v.y), Math.Max(max.z, v.z));
            }
            bounds = new Bounds { min = min, max = max };
        }

        // Each vertex takes the direction in which u grows across the triangles around it.
        public void RecalculateTangents()
        {
            tangents = new Vector3[vertices.Length];
            for (int i = 0; i + 2 < triangles.Length && uvs.Length == vertices.Length; i += 3)
            {
                int a = triangles[i], b = triangles[i + 1], c = triangles[i + 2];
                Vector3 e1 = vertices[b] - vertices[a], e2 = vertices[c] - vertices[a];
                float du1 = uvs[b].x - uvs[a].x, dv1 = uvs[b].y - uvs[a].y;
                float du2 = uvs[c].x - uvs[a].x, dv2 = uvs[c].y - uvs[a].y;
                float det = du1 * dv2 - du2 * dv1;
                if (Math.Abs(det) < 1e-12f) continue;
                Vector3 tangent = (e1 * dv2 - e2 * dv1) * (1f / det);
                tangents[a] += tangent;
                tangents[b] += tangent;
                tangents[c] += tangent;
            }
            for (int i = 0; i < tangents.Length; i++) tangents[i] = Normalized(tangents[i]);
        }

        private static Vector3 Normalized(Vector3 v)
        {
            float length = (float)Math.Sqrt(Vector3.Dot(v, v));
            return length > 1e-12f ? v * (1f / length) : Vector3.zero;
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public sealed class MeshRenderer : Component
    {
        public Material sharedMaterial { get; set; }
    }

    public sealed class Shader : Object
    {
        internal readonly HashSet<string> properties;

        // (host) A shader that declares these property names.
        public Shader(string name, params string[] properties)
        {
            this.name = name;
            this.properties = new HashSet<string>(properties);
        }
    }

    public sealed class Material : Object
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();
        private readonly HashSet<string> keywords = new HashSet<string>();

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Material(Material source)
        {
            name = source.name;
            shader = source.shader;
            values = new Dictionary<string, object>(source.values);
            keywords = new HashSet<string>(source.keywords);
            globalIlluminationFlags = source.globalIlluminationFlags;
        }

        public Shader shader { get; }
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; }

        public bool HasProperty(string property) => shader.properties.Contains(property);
        public void SetColor(string property, Color color) => values[property] = color;
        public void SetFloat(string property, float value) => values[property] = value;
        public void SetTexture(string property, Texture texture) => values[property] = texture;
        /// <summary>
        /// An unset property gives an all-zero color here, and GetFloat gives 0; Unity returns the
        /// shader's default value instead.
        /// </summary>
        public Color GetColor(string property) => values.TryGetValue(property, out object v) ? (Color)v : default;
        public float GetFloat(string property) => values.TryGetValue(property, out object v) ? (float)v : 0f;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
    }

    public class Texture : Object
    {
        public int width { get; internal set; }
        public int height { get; internal set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        private Color32[] pixels;
        private bool readable = true;

        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
        }

        public void SetPixels32(Color32[] colors)
        {
            // A texture that Apply made unreadable silently ignores new pixels here; Unity throws
            // instead.
            if (readable) pixels = (Color32[])colors.Clone();
        }

        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            if (makeNoLongerReadable) readable = false;
        }
    }

    public static class ImageConversion
    {
        private static readonly byte[] PngSignature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };

        // Reads the size from a PNG's signature and IHDR chunk; anything else is refused.
        public static bool LoadImage(Texture2D texture, byte[] data)
        {
            // Unity's LoadImage also takes JPG data and loads the pixels, which this stub never
            // keeps.
            if (data.Length < 24 || !data.AsSpan(0, 8).SequenceEqual(PngSignature)) return false;
            if (data[12] != 'I' || data[13] != 'H' || data[14] != 'D' || data[15] != 'R') return false;
            texture.width = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
            texture.height = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
            return true;
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }

        /// <summary>
        /// The pivot and pixels per unit are dropped; a Unity sprite keeps them.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
            new Sprite { texture = texture, rect = rect };
    }
}
