// Engine stand-in (not Unity): renderers keep their materials and settings and work out their bounds; nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        Material[] m_materials = Array.Empty<Material>();
        HashSet<Material> m_instances = new HashSet<Material>();
        MaterialPropertyBlock m_block;

        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        /// <summary>
        /// True whenever the renderer is enabled and its object is active in the hierarchy, unlike
        /// Unity, where isVisible is true only while some camera sees the renderer.
        /// </summary>
        public bool isVisible => enabled && gameObject != null && gameObject.activeInHierarchy;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public int sortingOrder { get; set; }
        public string sortingLayerName { get; set; } = "Default";
        public uint renderingLayerMask { get; set; } = 1;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;

        public Material sharedMaterial
        {
            get => m_materials.Length > 0 ? m_materials[0] : null;
            set { if (m_materials.Length == 0) m_materials = new Material[1]; m_materials[0] = value; }
        }
        public Material[] sharedMaterials { get => (Material[])m_materials.Clone(); set => m_materials = value == null ? Array.Empty<Material>() : (Material[])value.Clone(); }

        /// <summary>This renderer's own copy of the first material, made on first use as the engine makes it.</summary>
        public Material material
        {
            get { var a = materials; return a.Length > 0 ? a[0] : null; }
            set => sharedMaterial = value;
        }
        public Material[] materials
        {
            get
            {
                for (int i = 0; i < m_materials.Length; i++)
                {
                    var m = m_materials[i];
                    if (m == null || m_instances.Contains(m)) continue;
                    var copy = new Material(m) { name = m.name + " (Instance)" };
                    m_instances.Add(copy);
                    m_materials[i] = copy;
                }
                return (Material[])m_materials.Clone();
            }
            set => sharedMaterials = value;
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null) { m_block = null; return; }
            m_block ??= new MaterialPropertyBlock();
            m_block.m_props.CopyFrom(properties.m_props);
        }
        /// <summary>
        /// materialIndex is ignored, so one block serves every material and a call for any index
        /// replaces it for all. Unity keeps a separate block for each material index.
        /// </summary>
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex) => SetPropertyBlock(properties);
        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            if (m_block == null) dest.Clear(); else dest.m_props.CopyFrom(m_block.m_props);
        }
        /// <summary>
        /// materialIndex is ignored: this gives back the one shared block whatever the index,
        /// unlike Unity, which returns the block set for that material index.
        /// </summary>
        public void GetPropertyBlock(MaterialPropertyBlock dest, int materialIndex) => GetPropertyBlock(dest);

        /// <summary>The renderer's box in its own space; world bounds are the box of its corners moved by the transform.</summary>
        internal virtual Bounds LocalBounds() => new Bounds(Vector3.zero, Vector3.zero);
        internal virtual bool WorldSpace => false;
        public Bounds bounds
        {
            get
            {
                var lb = LocalBounds();
                if (WorldSpace || transform == null) return lb;
                return TransformBounds(lb, transform.localToWorldMatrix);
            }
        }
        internal static Bounds TransformBounds(Bounds b, Matrix4x4 m)
        {
            var c = m.MultiplyPoint3x4(b.center);
            var e = b.extents;
            var ext = new Vector3(
                Math.Abs(m.m00) * e.x + Math.Abs(m.m01) * e.y + Math.Abs(m.m02) * e.z,
                Math.Abs(m.m10) * e.x + Math.Abs(m.m11) * e.y + Math.Abs(m.m12) * e.z,
                Math.Abs(m.m20) * e.x + Math.Abs(m.m21) * e.y + Math.Abs(m.m22) * e.z);
            return new Bounds(c, ext * 2f);
        }
        internal static Bounds BoundsOf(IList<Vector3> points)
        {
            if (points == null || points.Count == 0) return new Bounds(Vector3.zero, Vector3.zero);
            Vector3 min = points[0], max = points[0];
            foreach (var p in points) { min = Vector3.Min(min, p); max = Vector3.Max(max, p); }
            return new Bounds((min + max) * 0.5f, max - min);
        }

        internal protected override Object CloneObject()
        {
            var r = (Renderer)base.CloneObject();
            r.m_materials = (Material[])m_materials.Clone();
            r.m_instances = new HashSet<Material>(m_instances);
            if (m_block != null) { r.m_block = null; r.SetPropertyBlock(m_block); }
            return r;
        }
    }

    public class MeshRenderer : Renderer
    {
        internal override Bounds LocalBounds()
        {
            var mf = gameObject != null ? gameObject.GetComponent<MeshFilter>() : null;
            return mf != null && mf.sharedMesh != null ? mf.sharedMesh.bounds : base.LocalBounds();
        }
    }

    public enum SkinQuality { Auto = 0, Bone1 = 1, Bone2 = 2, Bone4 = 4 }

    public class SkinnedMeshRenderer : Renderer
    {
        Transform[] m_bones = Array.Empty<Transform>();
        Bounds? m_localBounds;

        public Mesh sharedMesh { get; set; }
        public Transform rootBone { get; set; }
        public Transform[] bones { get => (Transform[])m_bones.Clone(); set => m_bones = value == null ? Array.Empty<Transform>() : (Transform[])value.Clone(); }
        public SkinQuality quality { get; set; }
        public bool updateWhenOffscreen { get; set; }
        public Bounds localBounds { get => LocalBounds(); set => m_localBounds = value; }
        internal override Bounds LocalBounds() => m_localBounds ?? (sharedMesh != null ? sharedMesh.bounds : base.LocalBounds());
        public new Bounds bounds
        {
            get
            {
                var t = rootBone != null ? rootBone : transform;
                return TransformBounds(LocalBounds(), t.localToWorldMatrix);
            }
        }
        /// <summary>
        /// Empty body: the weight is not stored and BakeMesh applies no blend shapes, unlike Unity,
        /// which keeps the weight and deforms the mesh by it.
        /// </summary>
        public void SetBlendShapeWeight(int index, float value) { }

        /// <summary>The mesh as the bones pose it now (linear blend skinning), in this renderer's space.</summary>
        public void BakeMesh(Mesh mesh) => BakeMesh(mesh, false);
        public void BakeMesh(Mesh mesh, bool useScale)
        {
            var src = sharedMesh;
            if (mesh == null || src == null) return;
            var v = src.vertices; var n = src.normals;
            var bw = src.boneWeights; var bp = src.bindposes;
            var toLocal = useScale ? transform.worldToLocalMatrix : Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;
            if (bw.Length == v.Length && bp.Length > 0 && m_bones.Length > 0)
            {
                var skin = new Matrix4x4[m_bones.Length];
                for (int i = 0; i < skin.Length; i++)
                    skin[i] = m_bones[i] != null && i < bp.Length ? toLocal * m_bones[i].localToWorldMatrix * bp[i] : Matrix4x4.identity;
                for (int i = 0; i < v.Length; i++)
                {
                    var w = bw[i];
                    Vector3 p = Vector3.zero, q = Vector3.zero;
                    void Add(int bi, float wt)
                    {
                        if (wt <= 0f || bi < 0 || bi >= skin.Length) return;
                        p += skin[bi].MultiplyPoint3x4(v[i]) * wt;
                        if (n.Length == v.Length) q += skin[bi].MultiplyVector(n[i]) * wt;
                    }
                    Add(w.boneIndex0, w.weight0); Add(w.boneIndex1, w.weight1); Add(w.boneIndex2, w.weight2); Add(w.boneIndex3, w.weight3);
                    v[i] = p;
                    if (n.Length == v.Length) n[i] = q.normalized;
                }
            }
            else if (!useScale)
            {
                var s = transform.lossyScale;
                for (int i = 0; i < v.Length; i++) v[i] = Vector3.Scale(v[i], s);
            }
            mesh.Clear();
            mesh.vertices = v;
            if (n.Length == v.Length) mesh.normals = n;
            mesh.uv = src.uv;
            mesh.colors = src.colors;
            mesh.subMeshCount = src.subMeshCount;
            for (int i = 0; i < src.subMeshCount; i++) mesh.SetIndices(src.GetIndices(i), src.GetTopology(i), i, false);
            mesh.RecalculateBounds();
        }

        internal protected override Object CloneObject()
        {
            var r = (SkinnedMeshRenderer)base.CloneObject();
            r.m_bones = (Transform[])m_bones.Clone();
            return r;
        }
    }

    public sealed class MeshFilter : Component
    {
        Mesh m_mesh;
        bool m_own;
        public Mesh sharedMesh { get => m_mesh; set { m_mesh = value; m_own = false; } }
        /// <summary>This filter's own copy of the mesh, made on first use as the engine makes it.</summary>
        public Mesh mesh
        {
            get
            {
                if (m_mesh != null && !m_own) { var n = m_mesh.name; m_mesh = (Mesh)Instantiate(m_mesh); m_mesh.name = n + " Instance"; m_own = true; }
                if (m_mesh == null) { m_mesh = new Mesh(); m_own = true; }
                return m_mesh;
            }
            set { m_mesh = value; m_own = true; }
        }
    }

    public sealed class SpriteRenderer : Renderer
    {
        static Material s_default;
        public SpriteRenderer() { sharedMaterial = s_default ? s_default : s_default = new Material(Shader.Find("Sprites/Default")) { name = "Sprites-Default" }; }
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        internal override Bounds LocalBounds() => sprite != null ? sprite.bounds : base.LocalBounds();
    }

    public enum LineTextureMode { Stretch = 0, Tile = 1, DistributePerSegment = 2, RepeatPerSegment = 3 }
    public enum LineAlignment { View = 0, TransformZ = 1 }

    public sealed class LineRenderer : Renderer
    {
        Vector3[] m_positions = new Vector3[2] { Vector3.zero, new Vector3(0, 0, 1) };

        public int positionCount { get => m_positions.Length; set => Array.Resize(ref m_positions, Math.Max(0, value)); }
        public void SetPosition(int index, Vector3 position)
        {
            if (index < 0 || index >= m_positions.Length) { Debug.LogError("LineRenderer.SetPosition index out of bounds!"); return; }
            m_positions[index] = position;
        }
        public void SetPositions(Vector3[] positions) { for (int i = 0; i < Math.Min(positions.Length, m_positions.Length); i++) m_positions[i] = positions[i]; }
        public int GetPositions(Vector3[] positions)
        {
            int n = Math.Min(positions.Length, m_positions.Length);
            Array.Copy(m_positions, positions, n);
            return n;
        }
        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public LineTextureMode textureMode { get; set; }
        public LineAlignment alignment { get; set; }
        internal override bool WorldSpace => useWorldSpace;
        internal override Bounds LocalBounds() => BoundsOf(m_positions);

        internal protected override Object CloneObject()
        {
            var r = (LineRenderer)base.CloneObject();
            r.m_positions = (Vector3[])m_positions.Clone();
            return r;
        }
    }

    public sealed class TrailRenderer : Renderer
    {
        public float time { get; set; } = 5f;
        public void Clear() { }
        internal override bool WorldSpace => true;
        /// <summary>
        /// A zero-size box at the object's position, since no trail points are kept; in Unity these
        /// bounds cover the emitted trail.
        /// </summary>
        internal override Bounds LocalBounds() => new Bounds(transform.position, Vector3.zero);
    }
}
