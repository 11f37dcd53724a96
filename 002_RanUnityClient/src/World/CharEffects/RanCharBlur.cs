/*
 * Draws a fading ribbon behind a weapon swing from two traced points. Update accumulates time, and
 * every 1/30 s NewKey samples the upper and lower tracers into the key list, newest first. When
 * the animation allows it, CreateBlur turns the newest keys into a base quad plus trail points,
 * and FrameMoveBlur ages the trail and drops expired points. Rebuild then writes the base quad and
 * trail strip into one dynamic mesh each frame, moving world positions into the host's local
 * space. The trail list stays ordered oldest to newest, which both the expiry loop and the strip's
 * u coordinates depend on.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RanUnityClient.World.CharEffects
{
    /// <summary>
    /// Weapon-swing blur between two trace points. Key pairs (up/down) are sampled at a fixed
    /// 1/30 s interval into a four-slot ring; each new key adds Catmull-Rom interpolated trail
    /// points whose alpha fades with their remaining life. The output is a quad strip with
    /// per-vertex colors, rebuilt every frame.
    /// </summary>
    public sealed class RanCharBlur : MonoBehaviour
    {
        /// <summary>
        /// Bit in the manifest flag that skips the animation-state check and gives the blur a
        /// limited lifetime.
        /// </summary>
        private const uint UseAllAction = 0x010;
        private const float KeyInterval = 1f / 30f;

        private struct KeyPoint
        {
            public Vector3 Up;
            public Vector3 Down;
        }

        private struct BlurPoint
        {
            public Vector3 Up;
            public Vector3 Down;
            public float Life;
        }

        /// <summary>
        /// Sampled key pairs, index 0 newest; NewKey trims the list so it never holds more than
        /// four.
        /// </summary>
        private readonly List<KeyPoint> keys = new List<KeyPoint>();
        /// <summary>
        /// Trail points in world space, oldest first; each point starts at fullLife and all age by
        /// the same amount, so expiry happens at the front.
        /// </summary>
        private readonly List<BlurPoint> trail = new List<BlurPoint>();
        private readonly Vector3[] basePos = new Vector3[4];
        private RanTracePoint up, down;
        private Animator animator;
        private uint flag;
        private int blend;
        private float fullLife;
        private Color colorUp, colorDown;
        private int aniMain;
        private Texture2D texture;
        /// <summary>
        /// Set in CreateBlur only when the newest key was accepted with at least two keys present;
        /// NewKey clears it first, so the base quad is drawn only during an allowed swing.
        /// </summary>
        private bool baseRender;
        private float time;
        /// <summary>
        /// keyClock paces sampling, while elapsedSinceKey is how much the trail is aged at the next
        /// successful sample, so frames where NewKey returns early still count toward fading.
        /// </summary>
        private float keyClock;
        private float elapsedSinceKey;

        /// <summary>
        /// Returns null without creating anything when either trace name is missing. The blur host
        /// becomes a child of holder rather than of the piece, and manifest fields that are absent
        /// fall back to the defaults below, such as a 0.25 s life and a fallback texture.
        /// </summary>
        public static RanCharBlur Attach(GameObject piece, RanCharEffectManifest.Effect e,
            Dictionary<string, RanTracePoint> traces, Animator animator, GameObject holder)
        {
            var p = RanTracePoint.Find(traces, e.S("traceUp"));
            var q = RanTracePoint.Find(traces, e.S("traceDown"));
            if (p == null || q == null) return null;
            var host = new GameObject("Blur " + piece.name);
            host.transform.SetParent(holder.transform, false);
            var b = host.AddComponent<RanCharBlur>();
            b.up = p; b.down = q; b.animator = animator;
            b.flag = e.U("flag", 0);
            b.blend = e.I("blend", 1);
            b.fullLife = e.F("life", 0.25f);
            b.colorUp = e.C8("colorUp", new Color(1f, 1f, 1f, 100f / 255f));
            b.colorDown = e.C8("colorDown", new Color(1f, 1f, 1f, 0f));
            b.aniMain = e.I("aniM", 4);
            b.texture = RanCharEffectManifest.Texture(e.S("tex")) ?? RanCharEffectManifest.Texture("1d_Lighting.bmp");
            b.Build();
            return b;
        }

        private Mesh mesh;
        private MeshRenderer meshRenderer;
        private Material material;

        private void Build()
        {
            mesh = new Mesh { name = "blur" };
            mesh.MarkDynamic();
            // No SkinnedMeshRenderer and no animation: verts are computed every frame in this
            // object's local space from world tracers, so the plain Update/Mesh combo is the right shape.
            var mf = gameObject.AddComponent<MeshFilter>();
            mf.sharedMesh = mesh;
            meshRenderer = gameObject.AddComponent<MeshRenderer>();
            meshRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            meshRenderer.receiveShadows = false;
            material = RanCharEffectMaterials.Trail(texture, blend);
            meshRenderer.sharedMaterial = material;
        }

        private void OnDestroy()
        {
            // Build creates the mesh at runtime, so it is destroyed together with the component.
            if (mesh != null) Destroy(mesh);
        }

        private bool AnimationAllows()
        {
            // The all-action bit accepts any animation; otherwise an Animator is needed whose
            // layer-0 state is one of Attack0 to Attack5.
            if ((flag & UseAllAction) != 0) return true;
            if (animator == null) return false;
            var info = animator.GetCurrentAnimatorStateInfo(0);
            // The attack clips are separate Animator states.
            if (aniMain != 4) return false;
            return info.IsName("Attack0") || info.IsName("Attack1") || info.IsName("Attack2")
                || info.IsName("Attack3") || info.IsName("Attack4") || info.IsName("Attack5");
        }

        private void Update()
        {
            if (up == null || down == null) { Destroy(gameObject); return; }
            float dt = Time.deltaTime;
            time += dt;
            elapsedSinceKey += dt;
            keyClock += dt;
            // With the all-action flag the blur lives at most 4.5 seconds.
            if ((flag & UseAllAction) != 0 && time > 4.5f) { Destroy(gameObject); return; }
            if (keyClock >= KeyInterval)
            {
                keyClock -= KeyInterval;
                // If more than one interval is still owed after subtracting, the backlog is
                // dropped, so at most one key is sampled per frame: with dt = 0.1, 0.0667 remains,
                // which exceeds 1/30 and resets to 0.
                if (keyClock > KeyInterval) keyClock = 0f;
                NewKey();
            }
            // Runs every frame even without a new key, because the world-space trail must be
            // re-projected whenever the host transform changes.
            Rebuild();
        }

        /// <summary>
        /// Samples a new key pair from the tracers; nothing happens when the upper point equals
        /// the most recent key's.
        /// </summary>
        private void NewKey()
        {
            // A failed evaluation or an unchanged upper point leaves keys, trail and
            // elapsedSinceKey as they are until a later sample succeeds; Unity's Vector3 == treats
            // nearly equal points as equal.
            if (!up.Evaluate(out var p, out _) || !down.Evaluate(out var q, out _)) return;
            if (keys.Count > 0 && keys[0].Up == p) return;
            baseRender = false;
            while (keys.Count >= 4) keys.RemoveAt(keys.Count - 1);
            if (AnimationAllows())
            {
                keys.Insert(0, new KeyPoint { Up = p, Down = q });
                CreateBlur();
            }
            else keys.Clear();
            FrameMoveBlur(elapsedSinceKey);
            elapsedSinceKey = 0f;
        }

        /// <summary>
        /// Adds trail points for the newest key: the key itself on startup, Catmull-Rom
        /// interpolated points once four keys exist, more of them the sharper the swing turns.
        /// </summary>
        private void CreateBlur()
        {
            switch (keys.Count)
            {
                case 2:   // startup: no dot, no segments — just the base quad from the two keys
                    baseRender = true;
                    SetBase();
                    break;
                case 3:
                    baseRender = true;
                    SetBase();
                    // Older key first (keys[2], then keys[1]) so the trail stays in age order.
                    trail.Add(new BlurPoint { Up = keys[2].Up, Down = keys[2].Down, Life = fullLife });
                    trail.Add(new BlurPoint { Up = keys[1].Up, Down = keys[1].Down, Life = fullLife });
                    break;
                case 4:
                {
                    baseRender = true;
                    SetBase();
                    // A return of 0 matches no case, so a nearly straight swing adds only keys[1].
                    int nump = SeparateNumOfLine();
                    switch (nump)
                    {
                        // s = 1 lands on keys[2] and s = 0 on keys[1], so adding from high rates
                        // to low keeps the list running from older to newer, ending with keys[1]
                        // appended below.
                        case 1: Insert(0.5f); break;
                        case 2: Insert(0.66f); Insert(0.33f); break;
                        case 3: Insert(0.75f); Insert(0.5f); Insert(0.25f); break;
                        case 4: Insert(0.8f); Insert(0.6f); Insert(0.4f); Insert(0.2f); break;
                        case 5: Insert(0.83f); Insert(0.66f); Insert(0.5f); Insert(0.33f); Insert(0.17f); break;
                        case 6: Insert(0.858f); Insert(0.715f); Insert(0.572f); Insert(0.429f); Insert(0.286f); Insert(0.143f); break;
                        case 7:
                            for (int i = 7; i >= 1; i--) Insert(i / 8f);
                            break;
                        case 15:
                            for (int i = 15; i >= 1; i--) Insert(i / 16f);
                            break;
                    }
                    trail.Add(new BlurPoint { Up = keys[1].Up, Down = keys[1].Down, Life = fullLife });
                    break;
                }
            }
        }

        private void SetBase()
        {
            basePos[0] = keys[0].Up; basePos[1] = keys[0].Down;
            basePos[2] = keys[1].Up; basePos[3] = keys[1].Down;
        }

        /// <summary>
        /// Compares the swing direction of the newer and older key pairs and returns how many
        /// interpolated points to insert. Keys order: [0] new, [1] previous, [2][3] older.
        /// </summary>
        private int SeparateNumOfLine()
        {
            // a spans the newest two-step motion (keys[2] to keys[0]) and b the previous one
            // (keys[3] to keys[1]); the dot of the unit vectors is the cosine of the turn. For
            // example r = 0.9 returns 2, which inserts points at 0.66 and 0.33. A zero-length
            // motion normalizes to a zero vector, giving r = 0 and the maximum of 15.
            var a = (keys[0].Up - keys[2].Up).normalized;
            var b = (keys[1].Up - keys[3].Up).normalized;
            float r = Vector3.Dot(a, b);
            if (r > 0.97f) return 0;
            if (r > 0.93f) return 1;
            if (r > 0.89f) return 2;
            if (r > 0.83f) return 3;
            if (r > 0.75f) return 4;
            if (r > 0.55f) return 5;
            if (r > 0.3f) return 6;
            if (r > 0f) return 7;
            return 15;
        }

        /// <summary>
        /// Uniform Catmull-Rom segment that passes through p1 at s = 0 and p2 at s = 1, with p0 and
        /// p3 only shaping the tangents.
        /// </summary>
        private static Vector3 CatmullRom(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, float s)
        {
            float s2 = s * s, s3 = s2 * s;
            return 0.5f * (2f * p1 + (-p0 + p2) * s + (2f * p0 - 5f * p1 + 4f * p2 - p3) * s2
                + (-p0 + 3f * p1 - 3f * p2 + p3) * s3);
        }

        /// <summary>
        /// Interpolates between keys[1] and keys[2], using keys[0] and keys[3] as the outer control
        /// points.
        /// </summary>
        private void Insert(float rate)
        {
            trail.Add(new BlurPoint
            {
                Up = CatmullRom(keys[0].Up, keys[1].Up, keys[2].Up, keys[3].Up, rate),
                Down = CatmullRom(keys[0].Down, keys[1].Down, keys[2].Down, keys[3].Down, rate),
                Life = fullLife
            });
        }

        private void FrameMoveBlur(float elapsed)
        {
            for (int i = 0; i < trail.Count; i++)
            {
                var bp = trail[i];
                bp.Life -= elapsed;
                trail[i] = bp;
            }
            while (trail.Count > 0 && trail[0].Life <= 0f) trail.RemoveAt(0);
        }

        private readonly List<Vector3> verts = new List<Vector3>();
        private readonly List<Color> cols = new List<Color>();
        private readonly List<Vector2> uvs = new List<Vector2>();
        private readonly List<int> tris = new List<int>();
        /// <summary>
        /// Shared by every instance; Rebuild resizes it to the current vertex count before each
        /// SetNormals.
        /// </summary>
        private static readonly List<Vector3> normals = new List<Vector3>();

        /// <summary>
        /// Builds the base quad (`baseRender`) at u=0 plus the trail strip with alpha
        /// `trail.life/full`. Trail points are world positions; they are converted to this
        /// object's local space each frame so the blur stays where it was drawn instead of
        /// following the character.
        /// </summary>
        private void Rebuild()
        {
            verts.Clear(); cols.Clear(); uvs.Clear(); tris.Clear();
            int n = trail.Count;
            // U is split evenly across the strip. With the base quad, n trail points give n + 1
            // steps: n = 3 gives a step of 0.25, with the quad spanning 0 to 0.25 and trail points
            // at 0.25, 0.5 and 0.75. Without the quad, the step is 1/n and u starts at 0.
            float step = baseRender ? 1f / (n + 1) : (n > 0 ? 1f / n : 0f);
            // The 0.0001 floor avoids dividing by zero when the manifest life is zero or negative.
            float invFull = 1f / Mathf.Max(fullLife, 0.0001f);
            int seg = 0;
            if (baseRender)
            {
                // The quad's newest edge keeps the full colorUp and colorDown, while its previous
                // edge takes the newest trail point's remaining alpha, or zero when the trail is
                // empty.
                float af = n == 0 ? 0f : trail[n - 1].Life * invFull;
                var cUp = n == 0 ? new Color(colorUp.r, colorUp.g, colorUp.b, 0f)
                                 : new Color(colorUp.r, colorUp.g, colorUp.b, af * colorUp.a);
                var cDn = n == 0 ? new Color(colorDown.r, colorDown.g, colorDown.b, 0f)
                                 : new Color(colorDown.r, colorDown.g, colorDown.b, af * colorDown.a);
                AddQuadStrip(basePos[0], colorUp, new Vector2(0, 0),
                             basePos[1], colorDown, new Vector2(0, 1),
                             basePos[2], cUp, new Vector2(step, 0),
                             basePos[3], cDn, new Vector2(step, 1));
                seg++;
            }
            // A single trail point forms no quad, so the strip needs at least two.
            if (n > 1)
            {
                int start = verts.Count;
                for (int i = 0; i < n; i++)
                {
                    float a = trail[i].Life * invFull;
                    float u = seg * step;
                    verts.Add(trail[i].Up);
                    cols.Add(new Color(colorUp.r, colorUp.g, colorUp.b, a * colorUp.a));
                    uvs.Add(new Vector2(u, 0));
                    verts.Add(trail[i].Down);
                    cols.Add(new Color(colorDown.r, colorDown.g, colorDown.b, a * colorDown.a));
                    uvs.Add(new Vector2(u, 1));
                    seg++;
                }
                for (int i = 0; i < n - 1; i++)
                {
                    // Each consecutive up/down pair becomes two triangles sharing the edge from
                    // a0+1 to a0+2, with the same winding as AddQuadStrip.
                    int a0 = start + i * 2;
                    tris.Add(a0); tris.Add(a0 + 1); tris.Add(a0 + 2);
                    tris.Add(a0 + 1); tris.Add(a0 + 3); tris.Add(a0 + 2);
                }
            }
            mesh.Clear();
            if (verts.Count >= 3)
            {
                var wt = meshRenderer.transform;
                for (int i = 0; i < verts.Count; i++) verts[i] = wt.InverseTransformPoint(verts[i]);
                mesh.SetVertices(verts);
                // Every vertex shares the same local -Z normal.
                while (normals.Count < verts.Count) normals.Add(Vector3.back);
                if (normals.Count > verts.Count) normals.RemoveRange(verts.Count, normals.Count - verts.Count);
                mesh.SetNormals(normals);
                mesh.SetColors(cols);
                mesh.SetUVs(0, uvs);
                mesh.SetTriangles(tris, 0);
                mesh.RecalculateBounds();
            }
            // With fewer than three vertices the mesh stays cleared and the renderer is hidden.
            meshRenderer.enabled = verts.Count >= 3;
        }

        private void AddQuadStrip(Vector3 p0, Color c0, Vector2 t0, Vector3 p1, Color c1, Vector2 t1,
            Vector3 p2, Color c2, Vector2 t2, Vector3 p3, Color c3, Vector2 t3)
        {
            int i = verts.Count;
            verts.Add(p0); cols.Add(c0); uvs.Add(t0);
            verts.Add(p1); cols.Add(c1); uvs.Add(t1);
            verts.Add(p2); cols.Add(c2); uvs.Add(t2);
            verts.Add(p3); cols.Add(c3); uvs.Add(t3);
            tris.Add(i); tris.Add(i + 1); tris.Add(i + 2);
            tris.Add(i + 1); tris.Add(i + 3); tris.Add(i + 2);
        }
    }
}
