using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// A glowing curtain thrown up along a polyline. Spells draw a
    /// <see cref="LineRenderer"/> along a path, so the curtain is sampled off
    /// that line (<see cref="Sync"/>). The mesh is two verts per point —
    /// the ground, and the ground plus a height — faded out to the top by a
    /// vertex gradient, so it reads as light rather than a wall.
    /// </summary>
    public sealed class RanLightCurtain
    {
        readonly GameObject go;
        readonly Mesh mesh;
        readonly MeshRenderer mr;
        readonly Material mat;
        readonly Color tint;
        float height;

        // One texture tile per 40 world units of path, so a long curtain
        // repeats its texture instead of stretching it.
        const float TileLength = 40f;
        Vector3[] pts = new Vector3[0];
        Vector3[] verts = new Vector3[0];
        Color[] cols = new Color[0];
        Vector2[] uvs = new Vector2[0];
        int[] tris = new int[0];
        int builtFor = -1;   // vert count the triangles were written for

        public RanLightCurtain(Transform parent, string name, Color tint, float height)
        {
            this.tint = tint;
            this.height = height;
            go = new GameObject(name);
            go.transform.SetParent(parent, false);
            mesh = new Mesh { name = name };
            mesh.MarkDynamic();
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            mr = go.AddComponent<MeshRenderer>();
            mat = RanGlowLine.NewMaterial(RanGlowLine.CurtainTexture());
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            mr.enabled = false;
        }

        /// <summary>How high the curtain rises off its own points, in world units.</summary>
        public float Height
        {
            get { return height; }
            set { height = value; }
        }

        public void SetVisible(bool on)
        {
            if (mr != null) mr.enabled = on;
        }

        /// <summary>Slides the texture sideways along the curtain's length so a ribbon
        /// actually reads as light passing along it, not a locked-on decal.
        /// <paramref name="alpha"/> is the caller's envelope (cast-up in, hold,
        /// cast-down out) — 0 hides it without the caller owning the GameObject.</summary>
        public void Tick(float time, float alpha = 1f)
        {
            if (mat == null) return;
            mat.mainTextureOffset = new Vector2(time * 0.06f, 0f);
            // The alpha swings between 0.64 and 1.0 about every 2.6 seconds, then is scaled by the
            // caller's envelope.
            float breathe = 0.82f + 0.18f * Mathf.Sin(time * 2.4f);
            Color c = new Color(1f, 1f, 1f, breathe * alpha);
            // URP/Lit reads _BaseColor, not _Color — set whichever the shader has.
            if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", c);
            else mat.color = c;
        }

        /// <summary>Rebuilds the curtain along the current points of
        /// <paramref name="line"/>, closing it when the line loops.</summary>
        public void Sync(LineRenderer line)
        {
            if (line == null || mesh == null) return;
            int n = line.positionCount;
            if (n < 2) { SetVisible(false); return; }
            // The buffer only grows and is reused across calls. Only the first n entries are read,
            // so leftover points from a longer earlier line are ignored.
            if (pts.Length < n) pts = new Vector3[n];
            line.GetPositions(pts);
            Build(pts, n, line.loop);
        }

        /// <summary>
        /// Reads points 0..count-1, then appends point 0 again when the
        /// line is closed.
        /// </summary>
        void Build(Vector3[] points, int count, bool closed)
        {
            // A closed line gets one extra column that repeats point 0, so the last segment runs
            // back to the start. For example, 4 looped points give 5 columns, 10 verts and 4
            // segments (24 indices).
            int ringN = closed ? count + 1 : count;
            // The arrays must match the vertex count exactly, because the whole array is handed to
            // the mesh. They are reallocated only when that count changes.
            if (verts.Length != ringN * 2)
            {
                verts = new Vector3[ringN * 2];
                cols = new Color[ringN * 2];
                uvs = new Vector2[ringN * 2];
            }

            // The index layout depends only on the column count, so it is rebuilt only when that
            // count changes.
            if (builtFor != ringN)
            {
                // Two triangles per segment, between each column and the next.
                tris = new int[(ringN - 1) * 6];
                for (int i = 0; i < ringN - 1; i++)
                {
                    int v = i * 2;
                    int ti = i * 6;
                    // Column i is v (ground) and v+1 (top). Column i+1 is v+2 and v+3.
                    tris[ti + 0] = v;
                    tris[ti + 1] = v + 1;
                    tris[ti + 2] = v + 2;
                    tris[ti + 3] = v + 2;
                    tris[ti + 4] = v + 1;
                    tris[ti + 5] = v + 3;
                }
            }
            var t = go.transform;
            // The height is a world-space vertical offset turned into local space, so a rotated or
            // scaled parent still raises the curtain straight up by that many world units.
            Vector3 up = t.InverseTransformVector(Vector3.up * height);
            Color bot = tint;
            Color top = new Color(tint.r, tint.g, tint.b, 0f);
            // u == world-space distance along the path / TileLength; a closed
            // loop keeps measuring as it returns to point zero.
            float distance = 0f;
            Vector3 prev = points[0];
            for (int i = 0; i < ringN; i++)
            {
                // The modulo wraps the extra closing column back onto point 0.
                Vector3 p = points[i % count];
                if (i > 0) distance += Vector3.Distance(prev, p);
                prev = p;
                Vector3 lp = t.InverseTransformPoint(p);
                // For points at x = 0, 30 and 60, u is 0, 0.75 and 1.5.
                float u = distance / TileLength;

                verts[i * 2 + 0] = lp;
                verts[i * 2 + 1] = lp + up;
                cols[i * 2 + 0] = bot;
                cols[i * 2 + 1] = top;
                uvs[i * 2 + 0] = new Vector2(u, 0.02f);
                uvs[i * 2 + 1] = new Vector2(u, 0.98f);
            }
            // The old triangles are cleared before the vertex count changes, so no existing index
            // points past the new vertices.
            if (builtFor != ringN) mesh.Clear();
            mesh.vertices = verts;
            mesh.colors = cols;
            mesh.uv = uvs;
            // Triangles are set after the vertices, so every index already has a vertex.
            if (builtFor != ringN) mesh.triangles = tris;
            builtFor = ringN;
            // The points move between builds, so bounds are refreshed each time to keep culling
            // correct.
            mesh.RecalculateBounds();
        }

        public void Destroy()
        {
            // The mesh and material were created in code and are not freed along with the
            // GameObject.
            if (mat != null) Object.Destroy(mat);
            if (mesh != null) Object.Destroy(mesh);
            if (go != null) Object.Destroy(go);
        }
    }
}
