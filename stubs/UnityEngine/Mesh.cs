// Engine stand-in (not Unity): mesh data with the engine's normal, tangent and bounds arithmetic; primitives.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }
    public enum PrimitiveType { Capsule = 1, Plane = 4, Quad = 5 }

    [Serializable]
    public struct BoneWeight
    {
        public float weight0, weight1, weight2, weight3;
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
    }

    public sealed class Mesh : Object
    {
        Vector3[] m_vertices = Array.Empty<Vector3>();
        Vector3[] m_normals;
        Vector4[] m_tangents;
        Color[] m_colors;
        Vector4[][] m_uv = new Vector4[8][];
        List<(int[] indices, MeshTopology topology)> m_sub = new List<(int[], MeshTopology)> { (Array.Empty<int>(), MeshTopology.Triangles) };
        BoneWeight[] m_boneWeights;
        Matrix4x4[] m_bindposes;
        Bounds m_bounds;
        bool m_readable = true;

        public Mesh() { name = ""; }

        public int vertexCount => m_vertices.Length;
        public bool isReadable => m_readable;
        /// <summary>
        /// The format is stored but nothing here reads it, so UInt16 does not cap the vertex count.
        /// Unity rejects more than 65535 vertices under a 16-bit index format.
        /// </summary>
        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;
        public Bounds bounds { get => m_bounds; set => m_bounds = value; }
        /// <summary>
        /// This is always 0 because the stub keeps no blend shapes, unlike Unity, which reports the
        /// mesh's real count.
        /// </summary>
        public int blendShapeCount => 0;

        T[] Sized<T>(T[] a) => a == null || a.Length == 0 ? Array.Empty<T>() : (T[])a.Clone();
        bool Fits(int count, string what)
        {
            if (count == m_vertices.Length) return true;
            Debug.LogError("Mesh." + what + " is out of bounds. The supplied array needs to be the same size as the Mesh.vertices array.");
            return false;
        }
        static void Resize<T>(ref T[] a, int n) { if (a != null && a.Length > 0 && a.Length != n) Array.Resize(ref a, n); }

        public Vector3[] vertices
        {
            get => Sized(m_vertices);
            set
            {
                value ??= Array.Empty<Vector3>();
                foreach (var s in m_sub)
                    foreach (var i in s.indices)
                        if (i >= value.Length)
                        {
                            Debug.LogError("Mesh.vertices is too small. The supplied vertex array has less vertices than are referenced by the triangles array.");
                            return;
                        }
                m_vertices = (Vector3[])value.Clone();
                int n = m_vertices.Length;
                Resize(ref m_normals, n); Resize(ref m_tangents, n); Resize(ref m_colors, n); Resize(ref m_boneWeights, n);
                for (int c = 0; c < 8; c++) Resize(ref m_uv[c], n);
            }
        }
        public Vector3[] normals { get => Sized(m_normals); set { if (value == null || value.Length == 0) m_normals = null; else if (Fits(value.Length, "normals")) m_normals = (Vector3[])value.Clone(); } }
        public Vector4[] tangents { get => Sized(m_tangents); set { if (value == null || value.Length == 0) m_tangents = null; else if (Fits(value.Length, "tangents")) m_tangents = (Vector4[])value.Clone(); } }
        public Color[] colors { get => Sized(m_colors); set { if (value == null || value.Length == 0) m_colors = null; else if (Fits(value.Length, "colors")) m_colors = (Color[])value.Clone(); } }
        public Color32[] colors32
        {
            get { var c = new Color32[m_colors?.Length ?? 0]; for (int i = 0; i < c.Length; i++) c[i] = m_colors[i]; return c; }
            set { if (value == null || value.Length == 0) { m_colors = null; return; } var c = new Color[value.Length]; for (int i = 0; i < c.Length; i++) c[i] = value[i]; colors = c; }
        }
        Vector2[] GetUV2(int ch)
        {
            var src = m_uv[ch];
            var r = new Vector2[src?.Length ?? 0];
            for (int i = 0; i < r.Length; i++) r[i] = src[i];
            return r;
        }
        void SetUV<T>(int ch, IList<T> list, Func<T, Vector4> conv)
        {
            if (list == null || list.Count == 0) { m_uv[ch] = null; return; }
            if (!Fits(list.Count, "uv")) return;
            var a = new Vector4[list.Count];
            for (int i = 0; i < a.Length; i++) a[i] = conv(list[i]);
            m_uv[ch] = a;
        }
        public Vector2[] uv { get => GetUV2(0); set => SetUVs(0, value); }
        public Vector2[] uv2 { get => GetUV2(1); set => SetUVs(1, value); }
        public void SetUVs(int channel, List<Vector2> uvs) => SetUV(channel, uvs, v => v);
        public void SetUVs(int channel, List<Vector3> uvs) => SetUV(channel, uvs, v => v);
        public void SetUVs(int channel, List<Vector4> uvs) => SetUV(channel, uvs, v => v);
        public void SetUVs(int channel, Vector2[] uvs) => SetUV(channel, uvs, v => v);
        public void SetUVs(int channel, Vector3[] uvs) => SetUV(channel, uvs, v => v);
        public void SetUVs(int channel, Vector4[] uvs) => SetUV(channel, uvs, v => v);

        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices?.ToArray();
        public void SetVertices(Vector3[] inVertices) => vertices = inVertices;
        public void SetNormals(List<Vector3> inNormals) => normals = inNormals?.ToArray();
        public void SetNormals(Vector3[] inNormals) => normals = inNormals;
        public void SetColors(List<Color> inColors) => colors = inColors?.ToArray();
        public void SetColors(Color[] inColors) => colors = inColors;
        public void SetColors(List<Color32> inColors) => colors32 = inColors?.ToArray();
        public void SetColors(Color32[] inColors) => colors32 = inColors;

        public BoneWeight[] boneWeights { get => Sized(m_boneWeights); set { if (value == null || value.Length == 0) m_boneWeights = null; else if (Fits(value.Length, "boneWeights")) m_boneWeights = (BoneWeight[])value.Clone(); } }
        public Matrix4x4[] bindposes { get => Sized(m_bindposes); set => m_bindposes = value == null ? null : (Matrix4x4[])value.Clone(); }

        // ---- sub-meshes ----
        public int subMeshCount
        {
            get => m_sub.Count;
            set
            {
                if (value < 0) throw new ArgumentException("subMeshCount can't be negative");
                while (m_sub.Count > value) m_sub.RemoveAt(m_sub.Count - 1);
                while (m_sub.Count < value) m_sub.Add((Array.Empty<int>(), MeshTopology.Triangles));
            }
        }
        public int[] triangles
        {
            get
            {
                var l = new List<int>();
                foreach (var s in m_sub) if (s.topology == MeshTopology.Triangles) l.AddRange(s.indices);
                return l.ToArray();
            }
            set
            {
                if (!ValidIndices(value ?? Array.Empty<int>(), 0)) return;
                m_sub = new List<(int[], MeshTopology)> { ((int[])(value ?? Array.Empty<int>()).Clone(), MeshTopology.Triangles) };
                RecalculateBounds();
            }
        }
        bool ValidIndices(IList<int> idx, int baseVertex)
        {
            foreach (var i in idx)
                if (i + baseVertex < 0 || i + baseVertex >= m_vertices.Length)
                {
                    Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices. IndexCount: " + idx.Count + ", VertexCount: " + m_vertices.Length);
                    return false;
                }
            return true;
        }
        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds = true, int baseVertex = 0) => SetIndices(triangles, MeshTopology.Triangles, submesh, calculateBounds, baseVertex);
        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds = true, int baseVertex = 0) => SetIndices(triangles?.ToArray(), MeshTopology.Triangles, submesh, calculateBounds, baseVertex);
        public void SetIndices(int[] indices, MeshTopology topology, int submesh, bool calculateBounds = true, int baseVertex = 0)
        {
            if (submesh < 0 || submesh >= m_sub.Count) { Debug.LogError("Failed setting triangles. Submesh index is out of bounds."); return; }
            indices ??= Array.Empty<int>();
            if (topology == MeshTopology.Triangles && indices.Length % 3 != 0) { Debug.LogError("Failed setting triangles. The number of supplied triangle indices must be a multiple of 3."); return; }
            if (!ValidIndices(indices, baseVertex)) return;
            var a = new int[indices.Length];
            for (int i = 0; i < a.Length; i++) a[i] = indices[i] + baseVertex;
            m_sub[submesh] = (a, topology);
            if (calculateBounds) RecalculateBounds();
        }
        public int[] GetTriangles(int submesh)
        {
            if (submesh < 0 || submesh >= m_sub.Count) throw new IndexOutOfRangeException("Submesh index out of bounds.");
            return m_sub[submesh].topology == MeshTopology.Triangles ? (int[])m_sub[submesh].indices.Clone() : Array.Empty<int>();
        }
        internal int[] GetIndices(int submesh) => (int[])m_sub[submesh].indices.Clone();
        internal MeshTopology GetTopology(int submesh) => m_sub[submesh].topology;
        public SubMeshDescriptor GetSubMesh(int index)
        {
            int start = 0;
            for (int i = 0; i < index; i++) start += m_sub[i].indices.Length;
            return new SubMeshDescriptor(start, m_sub[index].indices.Length);
        }
        /// <summary>Triangle indices of every triangle sub-mesh, for the physics queries.</summary>
        internal IEnumerable<int[]> TriangleLists() { foreach (var s in m_sub) if (s.topology == MeshTopology.Triangles) yield return s.indices; }
        internal Vector3[] RawVertices => m_vertices;

        // ---- derived data ----
        Bounds BoundsOf(IEnumerable<int> idx)
        {
            Vector3 min = Vector3.positiveInfinity, max = Vector3.negativeInfinity;
            bool any = false;
            foreach (var i in idx) { min = Vector3.Min(min, m_vertices[i]); max = Vector3.Max(max, m_vertices[i]); any = true; }
            return any ? new Bounds((min + max) * 0.5f, max - min) : new Bounds(Vector3.zero, Vector3.zero);
        }
        public void RecalculateBounds()
        {
            var all = new int[m_vertices.Length];
            for (int i = 0; i < all.Length; i++) all[i] = i;
            m_bounds = BoundsOf(all);
        }
        /// <summary>Each vertex's normal is the normalized sum of the (area-weighted) normals of the triangles that use it.</summary>
        public void RecalculateNormals()
        {
            var n = new Vector3[m_vertices.Length];
            foreach (var tris in TriangleLists())
                for (int t = 0; t + 2 < tris.Length; t += 3)
                {
                    int a = tris[t], b = tris[t + 1], c = tris[t + 2];
                    var f = Vector3.Cross(m_vertices[b] - m_vertices[a], m_vertices[c] - m_vertices[a]);
                    n[a] += f; n[b] += f; n[c] += f;
                }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            m_normals = n;
        }
        /// <summary>Tangents from the first UV set, orthogonalized against the normals; w holds the handedness.</summary>
        public void RecalculateTangents()
        {
            int vc = m_vertices.Length;
            var uvs = m_uv[0];
            var tan = new Vector3[vc];
            var bit = new Vector3[vc];
            if (uvs != null)
                foreach (var tris in TriangleLists())
                    for (int t = 0; t + 2 < tris.Length; t += 3)
                    {
                        int a = tris[t], b = tris[t + 1], c = tris[t + 2];
                        Vector3 e1 = m_vertices[b] - m_vertices[a], e2 = m_vertices[c] - m_vertices[a];
                        float s1 = uvs[b].x - uvs[a].x, s2 = uvs[c].x - uvs[a].x, t1 = uvs[b].y - uvs[a].y, t2 = uvs[c].y - uvs[a].y;
                        float d = s1 * t2 - s2 * t1;
                        float r = Math.Abs(d) < 1e-12f ? 0f : 1f / d;
                        var sdir = (e1 * t2 - e2 * t1) * r;
                        var tdir = (e2 * s1 - e1 * s2) * r;
                        tan[a] += sdir; tan[b] += sdir; tan[c] += sdir;
                        bit[a] += tdir; bit[b] += tdir; bit[c] += tdir;
                    }
            var res = new Vector4[vc];
            for (int i = 0; i < vc; i++)
            {
                var nrm = m_normals != null ? m_normals[i] : Vector3.up;
                var tt = (tan[i] - nrm * Vector3.Dot(nrm, tan[i])).normalized;
                if (tt.sqrMagnitude < 0.5f) tt = Vector3.Cross(nrm, Math.Abs(nrm.x) < 0.9f ? Vector3.right : Vector3.up).normalized;
                float w = Vector3.Dot(Vector3.Cross(nrm, tt), bit[i]) < 0f ? -1f : 1f;
                res[i] = new Vector4(tt.x, tt.y, tt.z, w);
            }
            m_tangents = res;
        }

        public void Clear() => Clear(true);
        /// <summary>
        /// keepVertexLayout is ignored here and every attribute array is dropped either way. In
        /// Unity, true keeps the vertex attribute layout for the data assigned next.
        /// </summary>
        public void Clear(bool keepVertexLayout)
        {
            m_vertices = Array.Empty<Vector3>();
            m_normals = null; m_tangents = null; m_colors = null; m_boneWeights = null;
            for (int c = 0; c < 8; c++) m_uv[c] = null;
            m_sub = new List<(int[], MeshTopology)> { (Array.Empty<int>(), MeshTopology.Triangles) };
            m_bounds = new Bounds(Vector3.zero, Vector3.zero);
        }
        /// <summary>
        /// The body is empty. In Unity this is only a hint that the GPU buffers will change often,
        /// so nothing visible to script is lost.
        /// </summary>
        public void MarkDynamic() { }
        /// <summary>
        /// This only clears isReadable, and every getter still returns the data. Unity frees the
        /// CPU-side copy instead, so later reads from script fail there.
        /// </summary>
        public void UploadMeshData(bool markNoLongerReadable) { if (markNoLongerReadable) m_readable = false; }

        internal protected override Object CloneObject()
        {
            var m = (Mesh)base.CloneObject();
            m.m_uv = (Vector4[][])m_uv.Clone();
            m.m_sub = new List<(int[], MeshTopology)>(m_sub);
            return m;
        }

        // ---- primitives ----
        static readonly Dictionary<PrimitiveType, Mesh> s_primitives = new Dictionary<PrimitiveType, Mesh>();
        internal static Mesh Primitive(PrimitiveType type)
        {
            if (s_primitives.TryGetValue(type, out var cached) && cached) return cached;
            var m = new Mesh();
            var v = new List<Vector3>(); var n = new List<Vector3>(); var uv = new List<Vector2>(); var t = new List<int>();
            switch (type)
            {
                case PrimitiveType.Quad:
                    v.AddRange(new[] { new Vector3(-0.5f, -0.5f, 0), new Vector3(0.5f, -0.5f, 0), new Vector3(-0.5f, 0.5f, 0), new Vector3(0.5f, 0.5f, 0) });
                    for (int i = 0; i < 4; i++) n.Add(Vector3.back);
                    uv.AddRange(new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 1), new Vector2(1, 1) });
                    t.AddRange(new[] { 0, 3, 1, 3, 0, 2 });
                    m.name = "Quad";
                    break;
                case PrimitiveType.Plane:
                    for (int j = 0; j <= 10; j++)
                        for (int i = 0; i <= 10; i++) { v.Add(new Vector3(5f - i, 0, 5f - j)); n.Add(Vector3.up); uv.Add(new Vector2(i / 10f, j / 10f)); }
                    for (int j = 0; j < 10; j++)
                        for (int i = 0; i < 10; i++)
                        {
                            int a = j * 11 + i, b = a + 1, c = a + 11, d = c + 1;
                            t.AddRange(new[] { a, b, c, b, d, c });
                        }
                    m.name = "Plane";
                    break;
                default:
                    // Capsule (radius 0.5, height 2): rings from the top pole to the bottom one.
                    const float half = 0.5f;
                    const int rings = 16, segs = 24;
                    for (int r = 0; r <= rings + 1; r++)
                    {
                        int rr = r > rings / 2 ? r - 1 : r;
                        float th = (float)Math.PI * rr / rings;
                        float y = (float)Math.Cos(th) * 0.5f + (r <= rings / 2 ? half : -half);
                        for (int s = 0; s <= segs; s++)
                        {
                            float ph = 2f * (float)Math.PI * s / segs;
                            var dir = new Vector3((float)(Math.Sin(th) * Math.Cos(ph)), (float)Math.Cos(th), (float)(Math.Sin(th) * Math.Sin(ph)));
                            v.Add(new Vector3(dir.x * 0.5f, y, dir.z * 0.5f)); n.Add(dir); uv.Add(new Vector2((float)s / segs, 1f - (float)r / (rings + 1)));
                        }
                    }
                    int ringCount = v.Count / (segs + 1);
                    for (int r = 0; r < ringCount - 1; r++)
                        for (int s = 0; s < segs; s++)
                        {
                            int a = r * (segs + 1) + s, b = a + 1, c = a + segs + 1, d = c + 1;
                            t.AddRange(new[] { a, b, c, b, d, c });
                        }
                    m.name = type.ToString();
                    break;
            }
            // Every triangle faces outward (the engine's clockwise front face).
            for (int i = 0; i + 2 < t.Count; i += 3)
            {
                var fn = Vector3.Cross(v[t[i + 1]] - v[t[i]], v[t[i + 2]] - v[t[i]]);
                var outward = n[t[i]] + n[t[i + 1]] + n[t[i + 2]];
                if (Vector3.Dot(fn, outward) < 0) { var x = t[i + 1]; t[i + 1] = t[i + 2]; t[i + 2] = x; }
            }
            m.vertices = v.ToArray(); m.normals = n.ToArray(); m.uv = uv.ToArray(); m.triangles = t.ToArray();
            m.RecalculateTangents();
            s_primitives[type] = m;
            return m;
        }

        internal static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = Primitive(type);
            go.AddComponent<MeshRenderer>().sharedMaterial = Material.Default;
            if (type == PrimitiveType.Capsule) go.AddComponent<CapsuleCollider>();
            else go.AddComponent<MeshCollider>().sharedMesh = go.GetComponent<MeshFilter>().sharedMesh;
            return go;
        }
    }
}
