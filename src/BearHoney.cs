/*
 * Builds a honey-bottle pickup model as a GameObject hierarchy of child parts, each with a
 * MeshFilter and MeshRenderer. Create first tries to load every part from OBJ files embedded as
 * manifest resources. ObjModelLoader reads those files: it takes positions, normals and faces,
 * adds a mirrored back side to each face and derives UVs from the mesh bounds. If any part fails
 * to load, the half-built root is destroyed and a procedural version without the hex panels is
 * built from MeshData shapes instead, which ToMesh likewise makes double-sided. Both paths clone
 * one caller-supplied template material into five tinted materials that share one white texture.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace BearHoney
{
    // 代码生成模型：蜂蜜瓶拾取物
    internal static class HoneyBottleModel
    {
        // 坐标：x/z 为平面宽度，y 为高度。
        private static readonly Color Navy = new Color(0.13f, 0.18f, 0.32f);
        /// <summary>
        /// PanelNavy is a darker shade of Navy and tints the six hex panels; Steel tints the
        /// collar, Crystal the stopper and Honey both the ring and the drop.
        /// </summary>
        private static readonly Color PanelNavy = new Color(0.075f, 0.105f, 0.185f);
        private static readonly Color Steel = new Color(0.58f, 0.60f, 0.64f);
        private static readonly Color Crystal = new Color(0.155f, 0.225f, 0.44f);
        private static readonly Color Honey = new Color(0.96f, 0.68f, 0.16f);

        /// <summary>
        /// Lathe profile for the fallback body: each point is (radius, height), revolved around the
        /// y axis from the base at height 0 to the top at 0.328. The first and last points use
        /// radius 0.0005, so the base and top close to a tiny disc rather than a single point.
        /// </summary>
        private static readonly Vector2[] BodyProfile =
        {
            new Vector2(0.0005f, 0f), new Vector2(0.068f, 0f),
            new Vector2(0.078f, 0.008f), new Vector2(0.080f, 0.020f),
            new Vector2(0.076f, 0.032f), new Vector2(0.083f, 0.062f),
            new Vector2(0.087f, 0.118f), new Vector2(0.083f, 0.162f),
            new Vector2(0.070f, 0.198f), new Vector2(0.052f, 0.224f),
            new Vector2(0.034f, 0.248f), new Vector2(0.026f, 0.266f),
            new Vector2(0.024f, 0.300f), new Vector2(0.028f, 0.316f),
            new Vector2(0.024f, 0.328f), new Vector2(0.0005f, 0.328f)
        };

        /// <summary>
        /// The collar runs from height 0.298 to 0.322 with a radius of up to 0.031. Over that range
        /// the body's neck is 0.024 to 0.028 wide, so the collar shows as a band around the neck.
        /// </summary>
        private static readonly Vector2[] CollarProfile =
        {
            new Vector2(0.0005f, 0.298f), new Vector2(0.030f, 0.298f),
            new Vector2(0.031f, 0.304f), new Vector2(0.031f, 0.318f),
            new Vector2(0.029f, 0.322f), new Vector2(0.0005f, 0.322f)
        };

        /// <summary>
        /// Manifest resource names. Each must match an embedded OBJ exactly, or ObjModelLoader.Load
        /// returns null and Create switches to the procedural model.
        /// </summary>
        private const string BodyObj = "BearHoney.assets.model.honey_body.obj";
        private const string CollarObj = "BearHoney.assets.model.honey_collar.obj";
        private const string StopperObj = "BearHoney.assets.model.honey_stopper.obj";
        private const string RingObj = "BearHoney.assets.model.honey_ring.obj";
        /// <summary>
        /// Create formats this with the indices 0 to 5, giving six panel resource names.
        /// </summary>
        private const string PanelObjFormat = "BearHoney.assets.model.honey_panel_{0}.obj";
        private const string DropObj = "BearHoney.assets.model.honey_drop.obj";

        public static GameObject Create(Material template)
        {
            if (template == null)
            {
                return null;
            }

            GameObject root = new GameObject("BearHoneyPickupModel");
            // Places the root at y = -2000. The children keep their mesh coordinates relative to
            // it because they are parented with worldPositionStays false.
            root.transform.position = new Vector3(0f, -2000f, 0f);

            Material body, panel, collar, crystal, honey;
            BuildMaterials(template, out body, out panel, out collar, out crystal, out honey);

            // The non-short-circuiting &= still runs every AddObjPart after a failure, so each
            // missing resource logs its own warning. complete ends true only if all eleven parts
            // loaded.
            bool complete = true;
            // Only the body uses cylindrical UVs, with the texture repeated three times around;
            // every other part gets planar UVs.
            complete &= AddObjPart(root, "Body", BodyObj, body, true, 3f);
            complete &= AddObjPart(root, "Collar", CollarObj, collar, false, 1f);
            complete &= AddObjPart(root, "Stopper", StopperObj, crystal, false, 1f);
            complete &= AddObjPart(root, "HoneyRing", RingObj, honey, false, 1f);
            complete &= AddObjPart(root, "HoneyDrop", DropObj, honey, false, 1f);
            for (int r = 0; r < 6; r++)
            {
                complete &= AddObjPart(root, "HexPanel" + r.ToString(), string.Format(PanelObjFormat, r), panel, false, 1f);
            }

            if (!complete)
            {
                // Destroy removes the root together with any parts already attached; Unity carries
                // it out at the end of the frame. The fallback then builds a fresh hierarchy and
                // fresh materials.
                UnityEngine.Object.Destroy(root);
                return CreateProcedural(template);
            }

            // Keeps the model alive across scene loads.
            UnityEngine.Object.DontDestroyOnLoad(root);
            return root;
        }

        /// <summary>
        /// Adds one child part from an OBJ resource. When the mesh cannot be loaded it returns
        /// false and creates nothing, which is what makes Create fall back.
        /// </summary>
        private static bool AddObjPart(GameObject root, string name, string resource, Material material, bool cylindricalUv, float uRepeat)
        {
            Mesh mesh = ObjModelLoader.Load(resource, cylindricalUv, uRepeat);
            if (mesh == null)
            {
                return false;
            }
            GameObject part = new GameObject(name);
            // With worldPositionStays false the new child keeps an identity local transform, so
            // the mesh sits in the root's own coordinates.
            part.transform.SetParent(root.transform, false);
            part.AddComponent<MeshFilter>().sharedMesh = mesh;
            part.AddComponent<MeshRenderer>().sharedMaterial = material;
            return true;
        }

        private static void BuildMaterials(Material template, out Material body, out Material panel, out Material collar, out Material crystal, out Material honey)
        {
            // One 4x4 white texture is shared by all five materials. In shaders that multiply the
            // texture by the colour, it leaves the tint unchanged.
            Texture2D plain = BuildPlainTexture();
            body = CreateMaterial(template, Navy, 0.15f, 0.55f, plain, null);
            panel = CreateMaterial(template, PanelNavy, 0.20f, 0.62f, plain, null);
            collar = CreateMaterial(template, Steel, 0.85f, 0.65f, plain, null);
            // Only crystal and honey get an emission colour.
            crystal = CreateMaterial(template, Crystal, 0.30f, 0.85f, plain, new Color(0.05f, 0.13f, 0.30f));
            honey = CreateMaterial(template, Honey, 0.05f, 0.75f, plain, new Color(0.45f, 0.22f, 0.03f));
        }

        /// <summary>
        /// Clones the template and writes colour, texture, metallic and smoothness under both
        /// common property names, such as _Color and _BaseColor. It writes only the names the
        /// template's shader has and silently skips the rest.
        /// </summary>
        private static Material CreateMaterial(Material template, Color color, float metallic, float smoothness, Texture texture, Color? emission)
        {
            Material material = new Material(template);
            material.name = "BearHoneyMat";
            if (material.HasProperty("_Color"))
            {
                material.SetColor("_Color", color);
            }
            if (material.HasProperty("_BaseColor"))
            {
                material.SetColor("_BaseColor", color);
            }
            if (texture != null)
            {
                if (material.HasProperty("_MainTex")) material.SetTexture("_MainTex", texture);
                if (material.HasProperty("_BaseMap")) material.SetTexture("_BaseMap", texture);
            }
            if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", metallic);
            if (material.HasProperty("_Glossiness")) material.SetFloat("_Glossiness", smoothness);
            if (material.HasProperty("_Smoothness")) material.SetFloat("_Smoothness", smoothness);
            // The _EMISSION keyword is enabled only when the shader has _EmissionColor. The
            // realtime-emissive GI flag, however, is set whenever an emission colour is passed.
            if (emission.HasValue)
            {
                if (material.HasProperty("_EmissionColor"))
                {
                    material.SetColor("_EmissionColor", emission.Value);
                    material.EnableKeyword("_EMISSION");
                }
                material.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
            }
            return material;
        }

        private static Texture2D BuildPlainTexture()
        {
            // A 4x4 RGBA32 texture with mipmaps. The 16-pixel array must equal width times height
            // for SetPixels32.
            Texture2D texture = new Texture2D(4, 4, TextureFormat.RGBA32, true);
            Color32[] pixels = new Color32[16];
            for (int i = 0; i < pixels.Length; i++)
            {
                pixels[i] = new Color32(255, 255, 255, 255);
            }
            texture.SetPixels32(pixels);
            // Apply(true, true) uploads the pixels, rebuilds the mip levels and drops the CPU
            // copy, so script can no longer read or write the pixels afterwards.
            texture.Apply(true, true);
            return texture;
        }

        /// <summary>
        /// Fallback model built in code: a lathed body and collar, a six-sided bipyramid stopper, a
        /// torus honey ring and a sphere drop, with no hex panels.
        /// </summary>
        private static GameObject CreateProcedural(Material template)
        {
            GameObject root = new GameObject("BearHoneyPickupModelFallback");
            root.transform.position = new Vector3(0f, -2000f, 0f);
            Material body, panel, collar, crystal, honey;
            BuildMaterials(template, out body, out panel, out collar, out crystal, out honey);

            // With 28 segments the body has 16 profile points times 29 columns, because the seam
            // column is duplicated. That gives 464 vertices and 15 × 28 × 2 = 840 triangles before
            // ToMesh doubles them.
            AddPart(root, "Body", MeshData.Lathe(BodyProfile, 28, 3f), body);
            AddPart(root, "Collar", MeshData.Lathe(CollarProfile, 24, 1f), collar);
            // The stopper is 0.092 tall around y = 0.368, so it spans 0.322 to 0.414 and starts
            // exactly at the collar's top height.
            AddPart(root, "Stopper", MeshData.Bipyramid(new Vector3(0f, 0.368f, 0f), 0.0335f, 0.092f, 6), crystal);
            // The ring's major radius 0.0335 matches the stopper's radius. Centred at y = 0.3315,
            // it sits just above the body's top at 0.328.
            AddPart(root, "HoneyRing", MeshData.Torus(new Vector3(0f, 0.3315f, 0f), 0.0335f, 0.0105f, 24, 10), honey);
            // The drop's centre lies off the axis at x = 0.0305, about the collar's radius, and at
            // a height inside the collar band.
            AddPart(root, "HoneyDrop", MeshData.Sphere(new Vector3(0.0305f, 0.309f, 0f), 0.0128f, 12, 8), honey);

            UnityEngine.Object.DontDestroyOnLoad(root);
            return root;
        }

        /// <summary>
        /// Unlike AddObjPart this path has no failure case, because ToMesh returns a new mesh
        /// rather than null; it also makes the MeshData double-sided.
        /// </summary>
        private static void AddPart(GameObject root, string name, MeshData data, Material material)
        {
            GameObject part = new GameObject(name);
            part.transform.SetParent(root.transform, false);
            part.AddComponent<MeshFilter>().sharedMesh = data.ToMesh(name);
            part.AddComponent<MeshRenderer>().sharedMaterial = material;
        }

        /// <summary>
        /// Growable mesh buffers: AddVertex keeps Vertices and Uvs parallel, and Triangles holds
        /// indices into them in groups of three.
        /// </summary>
        internal sealed class MeshData
        {
            public readonly List<Vector3> Vertices = new List<Vector3>();
            public readonly List<Vector2> Uvs = new List<Vector2>();
            public readonly List<int> Triangles = new List<int>();

            /// <summary>
            /// Returns the index of the vertex just added, which the shape builders keep so they
            /// can refer to it in triangles.
            /// </summary>
            private int AddVertex(Vector3 position, Vector2 uv)
            {
                Vertices.Add(position);
                Uvs.Add(uv);
                return Vertices.Count - 1;
            }

            private void AddTriangle(int a, int b, int c)
            {
                Triangles.Add(a); Triangles.Add(b); Triangles.Add(c);
            }

            /// <summary>
            /// Revolves a 2D profile around the y axis. Each profile point becomes a ring of
            /// segments + 1 vertices, where the last repeats the first at u = 1 so the texture seam
            /// gets its own UVs. V runs from 0 at the first profile point to 1 at the last.
            /// </summary>
            public static MeshData Lathe(Vector2[] profile, int segments, float uRepeat)
            {
                MeshData data = new MeshData();
                int rings = profile.Length;
                for (int ring = 0; ring < rings; ring++)
                {
                    for (int segment = 0; segment <= segments; segment++)
                    {
                        float u = segment / (float)segments;
                        float angle = u * Mathf.PI * 2f;
                        float radius = profile[ring].x;
                        data.AddVertex(
                            new Vector3(Mathf.Cos(angle) * radius, profile[ring].y, Mathf.Sin(angle) * radius),
                            new Vector2(u * uRepeat, ring / (float)(rings - 1)));
                    }
                }

                for (int ring = 0; ring < rings - 1; ring++)
                {
                    for (int segment = 0; segment < segments; segment++)
                    {
                        // Each quad spans this ring and the next: a and b are neighbours on this
                        // ring, and c and d are the same columns one ring up. With 28 segments,
                        // ring 1 segment 0 gives a = 29, b = 30, c = 58, d = 59.
                        int a = ring * (segments + 1) + segment;
                        int b = a + 1;
                        int c = a + segments + 1;
                        int d = c + 1;
                        data.AddTriangle(a, c, b);
                        data.AddTriangle(b, c, d);
                    }
                }
                data.EnsureOutwardWinding();
                return data;
            }

            /// <summary>
            /// Sweeps a tube of radius minor around a horizontal circle of radius major through
            /// center. U goes around the ring and v around the tube, each with a duplicated seam
            /// row.
            /// </summary>
            public static MeshData Torus(Vector3 center, float major, float minor, int segU, int segV)
            {
                MeshData data = new MeshData();
                for (int u = 0; u <= segU; u++)
                {
                    float uA = u / (float)segU * Mathf.PI * 2f;
                    Vector3 dir = new Vector3(Mathf.Cos(uA), 0f, Mathf.Sin(uA));
                    for (int v = 0; v <= segV; v++)
                    {
                        float vA = v / (float)segV * Mathf.PI * 2f;
                        // At vA = 0 the point lies on the outer equator, major + minor from the
                        // axis; at vA = π it lies on the inner equator, major − minor from the
                        // axis.
                        Vector3 p = center + dir * (major + minor * Mathf.Cos(vA)) + Vector3.up * (minor * Mathf.Sin(vA));
                        data.AddVertex(p, new Vector2(u / (float)segU, v / (float)segV));
                    }
                }
                for (int u = 0; u < segU; u++)
                {
                    for (int v = 0; v < segV; v++)
                    {
                        // Uses the same grid layout as Lathe, with segV + 1 vertices per u column.
                        // The ring in CreateProcedural has 25 × 11 = 275 vertices.
                        int a = u * (segV + 1) + v;
                        int b = a + 1;
                        int c = a + segV + 1;
                        int d = c + 1;
                        data.AddTriangle(a, b, c);
                        data.AddTriangle(b, d, c);
                    }
                }
                data.EnsureOutwardWinding();
                return data;
            }

            /// <summary>
            /// Two cones joined at a horizontal ring of sides vertices; 6 sides give 8 vertices and
            /// 12 triangles. The ring has no duplicated seam vertex, so its index wraps with modulo
            /// instead.
            /// </summary>
            public static MeshData Bipyramid(Vector3 center, float radius, float height, int sides)
            {
                MeshData data = new MeshData();
                float half = height * 0.5f;
                int top = data.AddVertex(center + Vector3.up * half, new Vector2(0.5f, 1f));
                int bottom = data.AddVertex(center - Vector3.up * half, new Vector2(0.5f, 0f));
                int[] ring = new int[sides];
                for (int i = 0; i < sides; i++)
                {
                    float angle = i / (float)sides * Mathf.PI * 2f;
                    Vector3 position = center + new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius);
                    ring[i] = data.AddVertex(position, new Vector2(i / (float)sides, 0.5f));
                }
                for (int i = 0; i < sides; i++)
                {
                    int next = (i + 1) % sides;
                    data.AddTriangle(top, ring[i], ring[next]);
                    data.AddTriangle(bottom, ring[next], ring[i]);
                }
                data.EnsureOutwardWinding();
                return data;
            }

            /// <summary>
            /// UV sphere: ring 0 is the top pole (phi = 0, y = +radius) and the last ring is the
            /// bottom pole. Each pole is repeated segments + 1 times, so the triangles that touch a
            /// pole have zero area.
            /// </summary>
            public static MeshData Sphere(Vector3 center, float radius, int segments, int rings)
            {
                MeshData data = new MeshData();
                for (int ring = 0; ring <= rings; ring++)
                {
                    float v = ring / (float)rings;
                    float phi = v * Mathf.PI;
                    for (int segment = 0; segment <= segments; segment++)
                    {
                        float u = segment / (float)segments;
                        float theta = u * Mathf.PI * 2f;
                        Vector3 p = center + new Vector3(Mathf.Sin(phi) * Mathf.Cos(theta), Mathf.Cos(phi), Mathf.Sin(phi) * Mathf.Sin(theta)) * radius;
                        // V is flipped so that the top pole maps to v = 1.
                        data.AddVertex(p, new Vector2(u, 1f - v));
                    }
                }
                for (int ring = 0; ring < rings; ring++)
                {
                    for (int segment = 0; segment < segments; segment++)
                    {
                        int a = ring * (segments + 1) + segment;
                        int b = a + 1;
                        int c = a + segments + 1;
                        int d = c + 1;
                        data.AddTriangle(a, c, b);
                        data.AddTriangle(b, c, d);
                    }
                }
                data.EnsureOutwardWinding();
                return data;
            }

            /// <summary>
            /// Sums the scalar triple product a · (b × c) over all triangles, which is six times
            /// the signed volume the mesh encloses; for a closed mesh the total does not depend on
            /// the origin. A negative total swaps the second and third index of every triangle, so
            /// each shape ends with the same orientation convention.
            /// </summary>
            public void EnsureOutwardWinding()
            {
                double sign = 0.0;
                for (int i = 0; i < Triangles.Count; i += 3)
                {
                    Vector3 a = Vertices[Triangles[i]];
                    Vector3 b = Vertices[Triangles[i + 1]];
                    Vector3 c = Vertices[Triangles[i + 2]];
                    sign += Vector3.Dot(a, Vector3.Cross(b, c));
                }
                // A total of zero, as for an empty mesh, leaves the winding as built.
                if (sign >= 0.0)
                {
                    return;
                }
                for (int i = 0; i < Triangles.Count; i += 3)
                {
                    int t = Triangles[i + 1];
                    Triangles[i + 1] = Triangles[i + 2];
                    Triangles[i + 2] = t;
                }
            }

            /// <summary>
            /// ToMesh appends to this instance's own lists, so it is meant to be called once per
            /// MeshData; a second call would double the geometry again.
            /// </summary>
            public Mesh ToMesh(string name)
            {
                // 双面网格：每个面片都额外生成一份反向绕序的三角形。
                int originalCount = Vertices.Count;
                int originalTriangles = Triangles.Count;
                Vector3[] positions = Vertices.ToArray();
                Vector2[] uvs = Uvs.ToArray();
                // The back faces get their own vertex copies. If they shared vertices with the
                // front, RecalculateNormals would average opposite face normals and cancel them
                // out.
                Vertices.AddRange(positions);
                Uvs.AddRange(uvs);
                for (int i = 0; i < originalTriangles; i += 3)
                {
                    Triangles.Add(Triangles[i] + originalCount);
                    Triangles.Add(Triangles[i + 2] + originalCount);
                    Triangles.Add(Triangles[i + 1] + originalCount);
                }

                Mesh mesh = new Mesh();
                mesh.name = name;
                // With the default 16-bit index format the doubled vertex count must stay within
                // 65535; the largest shape here, the body, has 928.
                mesh.SetVertices(Vertices);
                mesh.SetUVs(0, Uvs);
                List<Color> colors = new List<Color>(Vertices.Count);
                for (int i = 0; i < Vertices.Count; i++) colors.Add(Color.white);
                mesh.SetColors(colors);
                mesh.SetTriangles(Triangles, 0);
                // Normals are computed after the doubling, so each side's copy points away from
                // its own face.
                mesh.RecalculateNormals();
                mesh.RecalculateBounds();
                return mesh;
            }
        }
    }

    /// <summary>
    /// Reads a Wavefront OBJ text resource from this assembly into a double-sided Mesh. It keeps
    /// positions, normals and faces and ignores every other line, texture coordinates included.
    /// </summary>
    internal static class ObjModelLoader
    {
        public static Mesh Load(string resourceName, bool cylindricalUv, float uRepeat)
        {
            Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName);
            if (stream == null)
            {
                Debug.LogWarning("[BearHoney] 找不到模型资源：" + resourceName);
                return null;
            }

            List<Vector3> sourcePositions = new List<Vector3>();
            List<Vector3> sourceNormals = new List<Vector3>();
            List<Vector3> vertices = new List<Vector3>();
            List<Vector3> vertexNormals = new List<Vector3>();
            List<Vector2> uvs = new List<Vector2>();
            List<int> triangles = new List<int>();
            // Maps a (position index, normal index) pair to the output vertex already made for it,
            // so corners that repeat the same pair share one vertex.
            Dictionary<long, int> map = new Dictionary<long, int>();

            try
            {
                using (StreamReader reader = new StreamReader(stream))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        line = line.Trim();
                        // Lines are trimmed first, so indented lines still parse. Lines shorter
                        // than two characters or starting with # are skipped.
                        if (line.Length < 2 || line[0] == '#') continue;
                        if (line[0] == 'v' && line[1] == ' ')
                        {
                            sourcePositions.Add(ParseVector(line));
                        }
                        else if (line[0] == 'v' && line[1] == 'n')
                        {
                            sourceNormals.Add(ParseVector(line));
                        }
                        else if (line[0] == 'f' && line[1] == ' ')
                        {
                            AddFace(line, sourcePositions, sourceNormals, vertices, vertexNormals, triangles, map);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any parse error, such as a number that float.Parse rejects, abandons the whole
                // mesh and returns null, so Create falls back.
                Debug.LogWarning("[BearHoney] 解析模型失败 " + resourceName + "：" + ex.Message);
                return null;
            }
            finally
            {
                // Disposes the stream on every exit from the try, including the failure return.
                stream.Dispose();
            }

            // A file that yields no vertices or no triangles also returns null.
            if (vertices.Count == 0 || triangles.Count == 0) return null;

            int originalCount = vertices.Count;
            int originalTriangles = triangles.Count;
            Vector3[] originalPositions = vertices.ToArray();
            vertices.AddRange(originalPositions);
            // The back copies take negated normals only when every front vertex has a normal.
            // Otherwise the counts differ below and normals are recalculated instead.
            if (vertexNormals.Count == originalCount)
            {
                Vector3[] originalNormals = vertexNormals.ToArray();
                for (int i = 0; i < originalNormals.Length; i++) vertexNormals.Add(-originalNormals[i]);
            }
            // Adds each triangle again with its second and third corner swapped and pointing at
            // the back copies, the same way MeshData.ToMesh does.
            for (int i = 0; i < originalTriangles; i += 3)
            {
                triangles.Add(triangles[i] + originalCount);
                triangles.Add(triangles[i + 2] + originalCount);
                triangles.Add(triangles[i + 1] + originalCount);
            }

            Mesh mesh = new Mesh();
            mesh.name = Path.GetFileNameWithoutExtension(resourceName);
            mesh.SetVertices(vertices);
            mesh.SetTriangles(triangles, 0);
            if (vertexNormals.Count == vertices.Count) mesh.SetNormals(vertexNormals);
            else mesh.RecalculateNormals();
            mesh.RecalculateBounds();

            // UVs are derived from the mesh bounds after the doubling, so the front and back
            // copies of a vertex get the same coordinates.
            Bounds b = mesh.bounds;
            // The 0.0001 floor prevents a division by zero for a mesh with no height.
            float height = Mathf.Max(b.size.y, 0.0001f);
            for (int i = 0; i < vertices.Count; i++)
            {
                Vector3 v = vertices[i];
                // Cylindrical u maps the angle around the y axis from −π..π to 0..1 and repeats it
                // uRepeat times. A vertex on the +z side (x = 0) gives 0.25 + 0.5 = 0.75, or 2.25
                // with uRepeat 3. Planar u is the x position across the bounds width.
                float u = cylindricalUv
                    ? (Mathf.Atan2(v.z, v.x) / (Mathf.PI * 2f) + 0.5f) * uRepeat
                    : (v.x - b.min.x) / Mathf.Max(b.size.x, 0.0001f);
                float t = (v.y - b.min.y) / height;
                uvs.Add(new Vector2(u, t));
            }
            mesh.SetUVs(0, uvs);
            List<Color> colors = new List<Color>(vertices.Count);
            for (int i = 0; i < vertices.Count; i++) colors.Add(Color.white);
            mesh.SetColors(colors);
            // Tangents need both normals and UVs, so this step runs last.
            mesh.RecalculateTangents();
            return mesh;
        }

        /// <summary>
        /// Parses the three numbers after the keyword with the invariant culture, so '.' is the
        /// decimal separator whatever the system locale. A line with fewer than three numbers gives
        /// the zero vector, and any extra number is ignored.
        /// </summary>
        private static Vector3 ParseVector(string line)
        {
            string[] parts = line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 4) return Vector3.zero;
            return new Vector3(
                float.Parse(parts[1], System.Globalization.CultureInfo.InvariantCulture),
                float.Parse(parts[2], System.Globalization.CultureInfo.InvariantCulture),
                float.Parse(parts[3], System.Globalization.CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Turns one f line into triangles. A face with fewer than three corners adds nothing.
        /// </summary>
        private static void AddFace(string line, List<Vector3> positions, List<Vector3> normals, List<Vector3> vertices, List<Vector3> vertexNormals, List<int> triangles, Dictionary<long, int> lookup)
        {
            string[] tokens = line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (tokens.Length < 4) return;
            int count = tokens.Length - 1;
            int[] corner = new int[count];
            for (int i = 0; i < count; i++) corner[i] = GetCorner(tokens[i + 1], positions, normals, vertices, vertexNormals, lookup);
            // 多边形面按扇形拆分为三角形。
            for (int i = 1; i < count - 1; i++)
            {
                // For a quad with corners 0, 1, 2, 3 this adds (0, 1, 2) and (0, 2, 3).
                triangles.Add(corner[0]);
                triangles.Add(corner[i]);
                triangles.Add(corner[i + 1]);
            }
        }

        /// <summary>
        /// Resolves a corner token such as 5/2/3 or 5//3 to an output vertex index; the middle
        /// texture index is ignored.
        /// </summary>
        private static int GetCorner(string token, List<Vector3> positions, List<Vector3> normals, List<Vector3> vertices, List<Vector3> vertexNormals, Dictionary<long, int> lookup)
        {
            string[] parts = token.Split('/');
            int p = ParseIndex(parts[0], positions.Count);
            int n = parts.Length > 2 && parts[2].Length > 0 ? ParseIndex(parts[2], normals.Count) : -1;
            // The normal index is shifted by one so that "no normal" (−1) becomes 0. For 5//3, p =
            // 4 and n = 2 give the key (4 << 32) ^ 3.
            long key = ((long)p << 32) ^ (uint)(n + 1);
            int index;
            if (lookup.TryGetValue(key, out index)) return index;

            int created = vertices.Count;
            // A position index out of range yields the origin instead of throwing.
            vertices.Add(p >= 0 && p < positions.Count ? positions[p] : Vector3.zero);
            // A missing normal index stores nothing, so vertexNormals falls short of vertices and
            // Load recalculates the normals instead.
            if (n >= 0 && n < normals.Count) vertexNormals.Add(normals[n]);
            lookup[key] = created;
            return created;
        }

        /// <summary>
        /// OBJ indices start at 1, and negative ones count back from the end of what has been read
        /// so far: with count 10, 1 gives 0 and −1 gives 9. Zero or text that is not an integer
        /// gives −1.
        /// </summary>
        private static int ParseIndex(string text, int count)
        {
            int v;
            if (!int.TryParse(text, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out v)) return -1;
            return v >= 0 ? v - 1 : count + v;
        }
    }
}
