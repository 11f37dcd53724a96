// Engine stand-in (not Unity): colliders with their real shapes and the scene queries against them; nothing is simulated.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Colliders enter a shared static list when constructed or cloned, and every Physics query
    /// walks a copy of that list with destroyed entries pruned. A query keeps a collider only if it
    /// is enabled, active, in the layer mask and allowed by the trigger rule, then asks its Cast (a
    /// sphere sweep, radius 0 for rays) or Closest. Cast answers Miss, Hit or Overlap; hits are
    /// sorted by distance, and only SphereCastAll keeps overlaps.
    /// </summary>
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }
    [Flags] public enum CollisionFlags { None = 0, Sides = 1, Above = 2, Below = 4 }

    /// <summary>
    /// Only point, normal, distance, collider, transform and triangleIndex exist here, while
    /// Unity's RaycastHit also offers rigidbody, barycentricCoordinate and texture coordinates, so
    /// code using those builds against Unity but not this stub.
    /// </summary>
    public struct RaycastHit
    {
        internal Vector3 m_Point, m_Normal;
        internal float m_Distance;
        internal int m_Triangle;
        internal Collider m_Collider;

        public Vector3 point => m_Point;
        public Vector3 normal => m_Normal;
        public float distance => m_Distance;
        public Collider collider => m_Collider;
        public Transform transform => m_Collider != null ? m_Collider.transform : null;
        /// <summary>The hit triangle of a mesh collider, else -1.</summary>
        public int triangleIndex => m_Triangle;
    }

    public abstract class Collider : Component
    {
        static readonly List<Collider> s_all = new List<Collider>();
        protected Collider() { lock (s_all) s_all.Add(this); }
        internal static List<Collider> All()
        {
            lock (s_all)
            {
                s_all.RemoveAll(c => !c);
                return new List<Collider>(s_all);
            }
        }
        internal protected override Object CloneObject()
        {
            var c = base.CloneObject();
            lock (s_all) s_all.Add((Collider)c);
            return c;
        }

        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public abstract Bounds bounds { get; }

        /// <summary>The nearest point of the shape; the point itself when it is inside.</summary>
        public Vector3 ClosestPoint(Vector3 position) => Closest(position);
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            if (!enabled || !gameObject.activeInHierarchy) return false;
            return Cast(ray.origin, ray.direction.normalized, 0f, maxDistance, out hitInfo) == Contact.Hit;
        }

        internal enum Contact { Miss, Hit, Overlap }
        internal abstract Vector3 Closest(Vector3 p);
        /// <summary>Sweeps a sphere of radius r (0 for a ray) from o along the unit direction d up to max.</summary>
        internal abstract Contact Cast(Vector3 o, Vector3 d, float r, float max, out RaycastHit hit);

        internal Contact Result(float t, Vector3 o, Vector3 d, float r, Vector3 normal, out RaycastHit hit, int tri = -1)
        {
            normal = normal.normalized;
            hit = new RaycastHit { m_Distance = t, m_Normal = normal, m_Point = o + d * t - normal * r, m_Collider = this, m_Triangle = tri };
            return Contact.Hit;
        }

        // ---- capsules (CapsuleCollider, CharacterController) ----
        /// <summary>The world segment a capsule is built round, and its world radius.</summary>
        internal void CapsuleSegment(Vector3 center, float radius, float height, int direction, out Vector3 a, out Vector3 b, out float r)
        {
            var s = transform.lossyScale;
            int ax = Mathf.Clamp(direction, 0, 2);
            float axisScale = Math.Abs(s[ax]);
            float other = ax == 0 ? Math.Max(Math.Abs(s.y), Math.Abs(s.z)) : ax == 1 ? Math.Max(Math.Abs(s.x), Math.Abs(s.z)) : Math.Max(Math.Abs(s.x), Math.Abs(s.y));
            r = radius * other;
            float half = Math.Max(0f, height * axisScale * 0.5f - r);
            var axis = Vector3.zero; axis[ax] = 1f;
            var c = transform.TransformPoint(center);
            var dir = transform.rotation * axis;
            a = c - dir * half; b = c + dir * half;
        }
        internal static Bounds CapsuleBounds(Vector3 a, Vector3 b, float r)
        {
            var min = Vector3.Min(a, b) - Vector3.one * r; var max = Vector3.Max(a, b) + Vector3.one * r;
            return new Bounds((min + max) * 0.5f, max - min);
        }
        internal static Vector3 CapsuleClosest(Vector3 p, Vector3 a, Vector3 b, float r)
        {
            var q = ClosestOnSegment(p, a, b); var v = p - q;
            return v.magnitude <= r ? p : q + v.normalized * r;
        }
        internal Contact CapsuleCast(Vector3 o, Vector3 d, float r, float max, Vector3 a, Vector3 b, float cr, out RaycastHit hit)
        {
            hit = default;
            float rr = cr + r;
            if ((o - ClosestOnSegment(o, a, b)).sqrMagnitude <= rr * rr) return Contact.Overlap;
            if (!RayCapsule(o, d, a, b, rr, out float t, out var n) || t > max) return Contact.Miss;
            return Result(t, o, d, r, n, out hit);
        }

        // ---- shared geometry ----
        internal static float MaxAbs(Vector3 v) => Math.Max(Math.Abs(v.x), Math.Max(Math.Abs(v.y), Math.Abs(v.z)));
        internal static Vector3 ClosestOnSegment(Vector3 p, Vector3 a, Vector3 b)
        {
            var ab = b - a;
            float l = Vector3.Dot(ab, ab);
            return l < 1e-12f ? a : a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / l);
        }
        internal static bool RaySphere(Vector3 o, Vector3 d, Vector3 c, float r, out float t)
        {
            var oc = o - c;
            float b = Vector3.Dot(oc, d), cc = Vector3.Dot(oc, oc) - r * r, h = b * b - cc;
            t = h < 0f ? -1f : -b - (float)Math.Sqrt(h);
            return h >= 0f && t >= 0f;
        }
        /// <summary>The ray's entry into the capsule round the segment a-b (the outer surface, origin outside).</summary>
        internal static bool RayCapsule(Vector3 o, Vector3 d, Vector3 a, Vector3 b, float r, out float t, out Vector3 normal)
        {
            t = float.PositiveInfinity; normal = Vector3.zero;
            var ba = b - a; var oa = o - a;
            float baba = Vector3.Dot(ba, ba), bard = Vector3.Dot(ba, d), baoa = Vector3.Dot(ba, oa);
            float qa = baba - bard * bard;
            if (baba > 1e-12f && qa > 1e-9f)
            {
                float qb = baba * Vector3.Dot(d, oa) - baoa * bard, qc = baba * Vector3.Dot(oa, oa) - baoa * baoa - r * r * baba;
                float h = qb * qb - qa * qc;
                if (h >= 0f)
                {
                    float tb = (-qb - (float)Math.Sqrt(h)) / qa, y = baoa + tb * bard;
                    if (tb >= 0f && y > 0f && y < baba) { t = tb; normal = o + d * tb - (a + ba * (y / baba)); }
                }
            }
            foreach (var c in new[] { a, b })
                if (RaySphere(o, d, c, r, out float ts) && ts < t) { t = ts; normal = o + d * ts - c; }
            return !float.IsPositiveInfinity(t);
        }
    }

    public sealed class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        Vector3 C => transform.TransformPoint(center);
        float R => radius * MaxAbs(transform.lossyScale);
        public override Bounds bounds => new Bounds(C, Vector3.one * (2f * R));
        internal override Vector3 Closest(Vector3 p)
        {
            var c = C; var v = p - c;
            return v.magnitude <= R ? p : c + v.normalized * R;
        }
        internal override Contact Cast(Vector3 o, Vector3 d, float r, float max, out RaycastHit hit)
        {
            hit = default;
            var c = C; float rr = R + r;
            if ((o - c).sqrMagnitude <= rr * rr) return Contact.Overlap;
            if (!RaySphere(o, d, c, rr, out float t) || t > max) return Contact.Miss;
            return Result(t, o, d, r, o + d * t - c, out hit);
        }
    }

    public sealed class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        /// <summary>The axis the capsule runs along: 0 = X, 1 = Y, 2 = Z.</summary>
        public int direction { get; set; } = 1;
        void Segment(out Vector3 a, out Vector3 b, out float r) => CapsuleSegment(center, radius, height, direction, out a, out b, out r);
        public override Bounds bounds { get { Segment(out var a, out var b, out var r); return CapsuleBounds(a, b, r); } }
        internal override Vector3 Closest(Vector3 p) { Segment(out var a, out var b, out var r); return CapsuleClosest(p, a, b, r); }
        internal override Contact Cast(Vector3 o, Vector3 d, float r, float max, out RaycastHit hit)
        {
            Segment(out var a, out var b, out var cr);
            return CapsuleCast(o, d, r, max, a, b, cr, out hit);
        }
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        void Frame(out Vector3 c, out Quaternion q, out Vector3 half)
        {
            c = transform.TransformPoint(center);
            q = transform.rotation;
            var s = transform.lossyScale;
            half = new Vector3(Math.Abs(size.x * s.x), Math.Abs(size.y * s.y), Math.Abs(size.z * s.z)) * 0.5f;
        }
        public override Bounds bounds
        {
            get
            {
                Frame(out var c, out var q, out var h);
                var m = Matrix4x4.Rotate(q);
                var e = new Vector3(
                    Math.Abs(m.m00) * h.x + Math.Abs(m.m01) * h.y + Math.Abs(m.m02) * h.z,
                    Math.Abs(m.m10) * h.x + Math.Abs(m.m11) * h.y + Math.Abs(m.m12) * h.z,
                    Math.Abs(m.m20) * h.x + Math.Abs(m.m21) * h.y + Math.Abs(m.m22) * h.z);
                return new Bounds(c, e * 2f);
            }
        }
        internal override Vector3 Closest(Vector3 p)
        {
            Frame(out var c, out var q, out var h);
            var l = Quaternion.Inverse(q) * (p - c);
            var k = Vector3.Min(Vector3.Max(l, -h), h);
            return c + q * k;
        }
        internal override Contact Cast(Vector3 o, Vector3 d, float r, float max, out RaycastHit hit)
        {
            hit = default;
            Frame(out var c, out var q, out var h);
            var iq = Quaternion.Inverse(q);
            var lo = iq * (o - c); var ld = iq * d;
            var k = Vector3.Min(Vector3.Max(lo, -h), h);
            if ((lo - k).sqrMagnitude <= r * r) return Contact.Overlap;
            float best = float.PositiveInfinity; Vector3 bn = Vector3.zero;
            // Faces pushed out by r.
            for (int i = 0; i < 3; i++)
                for (int s = -1; s <= 1; s += 2)
                {
                    if (ld[i] * s >= 0f) continue;
                    float t = (s * (h[i] + r) - lo[i]) / ld[i];
                    if (t < 0f || t >= best) continue;
                    var p = lo + ld * t;
                    int j = (i + 1) % 3, m = (i + 2) % 3;
                    if (Math.Abs(p[j]) > h[j] + 1e-5f || Math.Abs(p[m]) > h[m] + 1e-5f) continue;
                    best = t; bn = Vector3.zero; bn[i] = s;
                }
            // Rounded edges (and corners) of a swept sphere.
            if (r > 0f)
                for (int i = 0; i < 3; i++)
                    for (int sj = -1; sj <= 1; sj += 2)
                        for (int sm = -1; sm <= 1; sm += 2)
                        {
                            int j = (i + 1) % 3, m = (i + 2) % 3;
                            Vector3 a = Vector3.zero; a[i] = -h[i]; a[j] = sj * h[j]; a[m] = sm * h[m];
                            var b = a; b[i] = h[i];
                            if (RayCapsule(lo, ld, a, b, r, out float t, out var n) && t < best) { best = t; bn = n; }
                        }
            if (float.IsPositiveInfinity(best) || best > max) return Contact.Miss;
            return Result(best, o, d, r, q * bn, out hit);
        }
    }

    public sealed class MeshCollider : Collider
    {
        Mesh m_mesh;
        Vector3[] m_world;
        Matrix4x4 m_worldFor;
        Mesh m_worldMesh;
        public Mesh sharedMesh { get => m_mesh; set => m_mesh = value; }
        /// <summary>
        /// Nothing here reads convex: a convex mesh is still queried triangle by triangle and hit
        /// only from the front. Unity queries the convex hull of a convex MeshCollider instead,
        /// which is solid and can be hit from any side.
        /// </summary>
        public bool convex { get; set; }

        Vector3[] World()
        {
            var m = transform.localToWorldMatrix;
            var src = m_mesh.RawVertices;
            if (m_world == null || m_worldMesh != m_mesh || m_worldFor != m || m_world.Length != src.Length)
            {
                m_world = new Vector3[src.Length];
                for (int i = 0; i < src.Length; i++) m_world[i] = m.MultiplyPoint3x4(src[i]);
                m_worldFor = m; m_worldMesh = m_mesh;
            }
            return m_world;
        }
        public override Bounds bounds => m_mesh == null ? new Bounds(transform.position, Vector3.zero) : Renderer.TransformBounds(m_mesh.bounds, transform.localToWorldMatrix);

        internal override Vector3 Closest(Vector3 p)
        {
            if (m_mesh == null) return p;
            var w = World();
            Vector3 best = p; float bd = float.PositiveInfinity;
            foreach (var tris in m_mesh.TriangleLists())
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    var q = ClosestOnTriangle(p, w[tris[i]], w[tris[i + 1]], w[tris[i + 2]]);
                    float dd = (q - p).sqrMagnitude;
                    if (dd < bd) { bd = dd; best = q; }
                }
            return best;
        }

        internal override Contact Cast(Vector3 o, Vector3 d, float r, float max, out RaycastHit hit)
        {
            hit = default;
            if (m_mesh == null) return Contact.Miss;
            var b = bounds;
            if (!RayBox(o, d, b.min - Vector3.one * r, b.max + Vector3.one * r, max)) return Contact.Miss;
            var w = World();
            float best = float.PositiveInfinity; Vector3 bn = Vector3.zero; int bt = -1, baseTri = 0;
            foreach (var tris in m_mesh.TriangleLists())
            {
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    Vector3 v0 = w[tris[i]], v1 = w[tris[i + 1]], v2 = w[tris[i + 2]];
                    var n = Vector3.Cross(v1 - v0, v2 - v0);
                    if (n.sqrMagnitude < 1e-20f) continue;
                    var nu = n.normalized;
                    if (r > 0f && (ClosestOnTriangle(o, v0, v1, v2) - o).sqrMagnitude <= r * r) return Contact.Overlap;
                    var off = nu * r;
                    if (RayTriangle(o, d, v0 + off, v1 + off, v2 + off, out float t) && t < best) { best = t; bn = nu; bt = baseTri + i / 3; }
                    if (r > 0f)
                        for (int e = 0; e < 3; e++)
                        {
                            var a = e == 0 ? v0 : e == 1 ? v1 : v2; var c = e == 0 ? v1 : e == 1 ? v2 : v0;
                            if (RayCapsule(o, d, a, c, r, out float te, out var ne) && te < best && Vector3.Dot(ne, d) < 0f)
                            { best = te; bn = ne; bt = baseTri + i / 3; }
                        }
                }
                baseTri += tris.Length / 3;
            }
            if (float.IsPositiveInfinity(best) || best > max) return Contact.Miss;
            return Result(best, o, d, r, bn, out hit, bt);
        }

        static bool RayBox(Vector3 o, Vector3 d, Vector3 min, Vector3 max, float maxT)
        {
            float t0 = 0f, t1 = maxT;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-12f) { if (o[i] < min[i] || o[i] > max[i]) return false; continue; }
                float a = (min[i] - o[i]) / d[i], b = (max[i] - o[i]) / d[i];
                if (a > b) { var x = a; a = b; b = x; }
                t0 = Math.Max(t0, a); t1 = Math.Min(t1, b);
                if (t0 > t1) return false;
            }
            return true;
        }
        /// <summary>Möller-Trumbore, front faces only (the engine's clockwise winding; back faces are not hit).</summary>
        static bool RayTriangle(Vector3 o, Vector3 d, Vector3 v0, Vector3 v1, Vector3 v2, out float t)
        {
            t = 0f;
            var e1 = v1 - v0; var e2 = v2 - v0;
            if (Vector3.Dot(Vector3.Cross(e1, e2), d) >= 0f) return false;
            var p = Vector3.Cross(d, e2);
            float det = Vector3.Dot(e1, p);
            if (Math.Abs(det) < 1e-12f) return false;
            float inv = 1f / det;
            var s = o - v0;
            float u = Vector3.Dot(s, p) * inv;
            if (u < 0f || u > 1f) return false;
            var q = Vector3.Cross(s, e1);
            float v = Vector3.Dot(d, q) * inv;
            if (v < 0f || u + v > 1f) return false;
            t = Vector3.Dot(e2, q) * inv;
            return t >= 0f;
        }
        /// <summary>The nearest point of a triangle (Voronoi regions of its corners, edges and face).</summary>
        internal static Vector3 ClosestOnTriangle(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
        {
            Vector3 ab = b - a, ac = c - a, ap = p - a;
            float d1 = Vector3.Dot(ab, ap), d2 = Vector3.Dot(ac, ap);
            if (d1 <= 0f && d2 <= 0f) return a;
            var bp = p - b; float d3 = Vector3.Dot(ab, bp), d4 = Vector3.Dot(ac, bp);
            if (d3 >= 0f && d4 <= d3) return b;
            float vc = d1 * d4 - d3 * d2;
            if (vc <= 0f && d1 >= 0f && d3 <= 0f) return a + ab * (d1 / (d1 - d3));
            var cp = p - c; float d5 = Vector3.Dot(ab, cp), d6 = Vector3.Dot(ac, cp);
            if (d6 >= 0f && d5 <= d6) return c;
            float vb = d5 * d2 - d1 * d6;
            if (vb <= 0f && d2 >= 0f && d6 <= 0f) return a + ac * (d2 / (d2 - d6));
            float va = d3 * d6 - d5 * d4;
            if (va <= 0f && d4 - d3 >= 0f && d5 - d6 >= 0f) return b + (c - b) * ((d4 - d3) / ((d4 - d3) + (d5 - d6)));
            float den = 1f / (va + vb + vc);
            return a + ab * (vb * den) + ac * (vc * den);
        }
    }

    /// <summary>A capsule standing on Y that moves where it is told (no collision response); grounded when a
    /// collider lies within its skin below its foot after a move that did not go up.</summary>
    public sealed class CharacterController : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        void Segment(out Vector3 a, out Vector3 b, out float r) => CapsuleSegment(center, radius, height, 1, out a, out b, out r);
        public override Bounds bounds { get { Segment(out var a, out var b, out var r); return CapsuleBounds(a, b, r); } }
        internal override Vector3 Closest(Vector3 p) { Segment(out var a, out var b, out var r); return CapsuleClosest(p, a, b, r); }
        internal override Contact Cast(Vector3 o, Vector3 d, float r, float max, out RaycastHit hit)
        {
            Segment(out var a, out var b, out var cr);
            return CapsuleCast(o, d, r, max, a, b, cr, out hit);
        }
        /// <summary>
        /// slopeLimit and stepOffset are stored but never read, unlike Unity, where Move uses them
        /// to refuse slopes steeper than the limit and to climb steps no higher than the offset.
        /// </summary>
        public float slopeLimit { get; set; } = 45f;
        public float stepOffset { get; set; } = 0.3f;
        public float skinWidth { get; set; } = 0.08f;
        public bool isGrounded { get; private set; }

        /// <summary>
        /// Unity's Move can report Sides and Above as well as Below. Here the result is only ever
        /// Below or None, and it is Below exactly when isGrounded was just set true.
        /// </summary>
        public CollisionFlags Move(Vector3 motion)
        {
            transform.position += motion;
            isGrounded = motion.y <= 0f && GroundBelow();
            return isGrounded ? CollisionFlags.Below : CollisionFlags.None;
        }
        bool GroundBelow()
        {
            Segment(out var a, out var b, out var r);
            var low = a.y < b.y ? a : b;
            foreach (var h in Physics.RaycastAll(new Ray(low, Vector3.down), r + skinWidth + 0.01f, Physics.AllLayers, QueryTriggerInteraction.Ignore))
                if (!h.collider.transform.IsChildOf(transform)) return true;
            return false;
        }
    }

    public static class Physics
    {
        public const int IgnoreRaycastLayer = 1 << 2;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;
        public const int AllLayers = -1;
        public static bool queriesHitTriggers { get; set; } = true;

        static bool Accepts(Collider c, int mask, QueryTriggerInteraction q)
        {
            if (!c.enabled || !c.gameObject.activeInHierarchy || (mask & (1 << c.gameObject.layer)) == 0) return false;
            if (c.isTrigger && (q == QueryTriggerInteraction.Ignore || (q == QueryTriggerInteraction.UseGlobal && !queriesHitTriggers))) return false;
            return true;
        }

        /// <summary>Every hit of the sweep, nearest first; with keepOverlaps, shapes the sweep starts in come first at distance 0.</summary>
        static List<RaycastHit> Sweep(Vector3 origin, Vector3 direction, float radius, float maxDistance, int mask, QueryTriggerInteraction q, bool keepOverlaps)
        {
            var hits = new List<RaycastHit>();
            var d = direction.normalized;
            if (d == Vector3.zero || float.IsNaN(maxDistance) || maxDistance < 0f) return hits;
            foreach (var c in Collider.All())
            {
                if (!Accepts(c, mask, q)) continue;
                var k = c.Cast(origin, d, radius, maxDistance, out var h);
                if (k == Collider.Contact.Hit) hits.Add(h);
                else if (k == Collider.Contact.Overlap && keepOverlaps)
                    hits.Add(new RaycastHit { m_Collider = c, m_Distance = 0f, m_Normal = -d, m_Point = Vector3.zero, m_Triangle = -1 });
            }
            // Results always come back nearest first here, while Unity leaves the order of
            // RaycastAll, SphereCastAll and RaycastNonAlloc results undefined. Code that takes the
            // first element of those as the nearest works here but not in Unity.
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }
        static bool First(List<RaycastHit> hits, out RaycastHit hit)
        {
            hit = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Sweep(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction, false).Count > 0;
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            First(Sweep(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction, false), out hitInfo);
        public static bool Raycast(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction);
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            RaycastAll(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction);
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Sweep(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction, false).ToArray();
        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = Sweep(ray.origin, ray.direction, 0f, maxDistance, layerMask, queryTriggerInteraction, false);
            int n = Math.Min(hits.Count, results.Length);
            hits.CopyTo(0, results, 0, n);
            return n;
        }
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(start, end - start, (end - start).magnitude, layerMask, queryTriggerInteraction);
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(start, end - start, out hitInfo, (end - start).magnitude, layerMask, queryTriggerInteraction);

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            First(Sweep(origin, direction, radius, maxDistance, layerMask, queryTriggerInteraction, false), out hitInfo);
        public static bool SphereCast(Ray ray, float radius, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            SphereCast(ray.origin, radius, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        public static bool SphereCast(Ray ray, float radius, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            SphereCast(ray.origin, radius, ray.direction, out _, maxDistance, layerMask, queryTriggerInteraction);
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Sweep(origin, direction, radius, maxDistance, layerMask, queryTriggerInteraction, true).ToArray();
        public static RaycastHit[] SphereCastAll(Ray ray, float radius, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            SphereCastAll(ray.origin, radius, ray.direction, maxDistance, layerMask, queryTriggerInteraction);

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var l = new List<Collider>();
            foreach (var c in Collider.All())
                if (Accepts(c, layerMask, queryTriggerInteraction) && (c.Closest(position) - position).sqrMagnitude <= radius * radius) l.Add(c);
            return l.ToArray();
        }
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var all = OverlapSphere(position, radius, layerMask, queryTriggerInteraction);
            int n = Math.Min(all.Length, results.Length);
            Array.Copy(all, results, n);
            return n;
        }
        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            OverlapSphere(position, radius, layerMask, queryTriggerInteraction).Length > 0;
    }
}
