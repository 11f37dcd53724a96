/*
 * Turns a drag that starts on a skill button into a ground-projected aiming preview, and reports
 * the result to a callback when the finger lifts. Begin sets up a gesture on the shared instance.
 * Move and Release then feed pointer positions through Track, which arms aiming once the drag
 * leaves a dead zone around the button, maps the drag onto the ground with Aim, and on release may
 * pick a target before invoking the callback. Update cancels a gesture that stops receiving
 * pointer updates. LateUpdate fades and smooths the drawn outline (rim, arrow, reach circle,
 * translucent fill), and every drawn point is lifted to the ground with a raycast.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RanUnityClient.World
{
    public sealed class RanSkillAim : MonoBehaviour
    {
        /// <summary>
        /// Single shared instance. It is created on demand by Begin, and Awake destroys any second
        /// copy.
        /// </summary>
        public static RanSkillAim Instance { get; private set; }

        /// <summary>
        /// Holding is true from Begin until the gesture ends. Active is true only once the drag has
        /// left the dead zone at least once.
        /// </summary>
        public static bool Holding => Instance != null && Instance.skill != null;
        public static bool Active => Instance != null && Instance.armed;

        /// <summary>
        /// Screen-space drag thresholds, converted through the screen DPI and floored by the pixel
        /// minimums.
        /// </summary>
        public const float DeadZoneInches = 0.16f;
        public const float FullRangeInches = 0.55f;
        public const float MinDeadZonePixels = 22f;
        public const float MinFullRangePixels = 70f;

        /// <summary>
        /// The shortest aim distance, as a fraction of the skill's reach, used at the edge of the
        /// dead zone.
        /// </summary>
        private const float MinReachFraction = 0.25f;
        private const float SlowMotionScale = 0.45f;

        /// <summary>
        /// Number of points used for circles.
        /// </summary>
        private const int Segments = 72;

        /// <summary>
        /// Line width grows with camera distance but never drops below MinWidth before the final
        /// scale-up in Redraw.
        /// </summary>
        private const float WidthPerDistance = 0.0055f;
        private const float MinWidth = 1.1f;

        /// <summary>
        /// int.MinValue means no finger has claimed the gesture yet. The first finger seen in Track
        /// owns it.
        /// </summary>
        private int pointerId = int.MinValue;
        private RanSkillTable.Skill skill;
        private Vector2 buttonCentre;
        /// <summary>
        /// True while the current drag sits within the dead zone. Starts true, so a release without
        /// movement counts as inside.
        /// </summary>
        private bool inside = true;
        private Action<Outcome> done;
        private Transform caster;
        /// <summary>
        /// Unscaled time of the last pointer update, checked against StaleSeconds in Update.
        /// </summary>
        private float lastFeed;

        private RanSkillAimShape.Shape shape;
        private bool armed;
        private bool preview;
        private float beganAt;
        private const float PreviewDelay = 0.12f;
        /// <summary>
        /// The aim target recomputed on each move. drawPoint and drawDir below follow it smoothly
        /// for display.
        /// </summary>
        private Vector3 aimPoint;
        private Vector3 aimDir = Vector3.forward;
        private bool slowed;
        private float savedTimeScale = 1f;
        /// <summary>
        /// Reused buffer of (id, position) pairs filled by WorldNet when mobs are gathered for
        /// targeting.
        /// </summary>
        private readonly List<(int Id, Vector3 Pos)> aimFound = new List<(int, Vector3)>();

        private LineRenderer body;
        private LineRenderer shaft;
        private LineRenderer radar;
        private LineRenderer reach;
        private RanLightCurtain bodyCurtain;
        private RanLightCurtain reachCurtain;
        private static readonly Color AimColour    = new Color(1.00f, 0.78f, 0.36f, 0.92f);
        private static readonly Color ReachColour  = new Color(0.62f, 0.80f, 1.00f, 0.26f);   // translucent maximum reach
        private static readonly Color RadarColour  = new Color(1.00f, 0.95f, 0.85f, 0.55f);   // faint sweep inside the fan
        private static readonly Color BodyCurtainColour  = new Color(1.00f, 0.78f, 0.36f, 0.65f);
        private static readonly Color ReachCurtainColour = new Color(0.55f, 0.80f, 1.00f, 0.45f);
        /// <summary>
        /// A gesture with no pointer update for this many unscaled seconds is cancelled.
        /// </summary>
        private const float StaleSeconds = 0.75f;

        private Mesh fillMesh;
        private MeshRenderer fillRenderer;
        private Material fillMaterial;
        /// <summary>
        /// Shared across instances and created once in BuildFill.
        /// </summary>
        private static Texture2D whiteTex;

        private Vector3[] fillVerts = Array.Empty<Vector3>();
        private Color[] fillCols = Array.Empty<Color>();
        private Vector2[] fillUvs = Array.Empty<Vector2>();
        private int[] fillTris = Array.Empty<int>();
        private Vector3[] fillRim = Array.Empty<Vector3>();
        /// <summary>
        /// Rim point count that the fill triangles were last built for. -1 forces a build on first
        /// use.
        /// </summary>
        private int fillBuiltFor = -1;

        /// <summary>
        /// World-unit limits for the fallback line search: extra length past the skill's range, and
        /// sideways tolerance.
        /// </summary>
        private const float NearLineMargin = 40f;
        private const float NearLineHalfWidth = 60f;

        private static readonly Color FillEdgeColour = new Color(1.00f, 0.74f, 0.32f, 0.20f);
        private static readonly Color FillHubColour  = new Color(1.00f, 0.74f, 0.32f, 0.035f);

        private Vector3 drawDir = Vector3.forward;
        private Vector3 drawPoint;
        /// <summary>
        /// When true, the next LateUpdate jumps the drawn direction and point straight to the aim,
        /// with no smoothing.
        /// </summary>
        private bool drawSnap = true;
        private const float FollowRate = 18f;
        private bool wantVisible;
        private float fade;
        private const float FadeInSeconds = 0.12f;
        private const float FadeOutSeconds = 0.16f;
        /// <summary>
        /// Drawn points sit this far above the ground. The raycast in Lift starts MaxRise above a
        /// point and travels MaxRise + MaxDrop down.
        /// </summary>
        private const float GroundLift = 1.2f;
        private float groundFallbackY;
        private const float MaxEdge = 10f;
        /// <summary>
        /// Upper bound used by Emit when choosing how finely to subdivide edges.
        /// </summary>
        private const int MaxPoints = 160;
        private const float MaxRise = 20f;
        private const float MaxDrop = 200f;

        /// <summary>
        /// Scratch lists. flat holds the outline being built and dense holds the subdivided,
        /// ground-lifted points.
        /// </summary>
        private readonly List<Vector3> flat = new List<Vector3>(96);
        private readonly List<Vector3> dense = new List<Vector3>(192);

        /// <summary>
        /// Returns false, and starts nothing, if the skill or callback is null, drag aiming is off,
        /// the shape is not aimable, or there is no Player-tagged object or main camera. The caller
        /// must then handle the skill some other way.
        /// </summary>
        public static bool Begin(RanSkillTable.Skill s, int lvl, Vector2 buttonScreenCentre, Action<Outcome> onEnd)
        {
            if (s == null || onEnd == null) return false;
            if (!RanGameOptions.DragAim) return false;
            RanSkillAimShape.Shape shp = RanSkillAimShape.Of(s, lvl);
            if (!shp.Aimable) return false;

            GameObject player = GameObject.FindGameObjectWithTag("Player");
            if (player == null || Camera.main == null) return false;

            if (Instance == null)
            {
                // AddComponent runs Awake right away, so Build has already created the renderers
                // before BeginInternal uses them.
                GameObject host = new GameObject("RanSkillAim");
                Instance = host.AddComponent<RanSkillAim>();
            }
            return Instance.BeginInternal(s, shp, buttonScreenCentre, player.transform, onEnd);
        }

        /// <summary>
        /// Pointer feeds and cancel do nothing when no instance exists. Track itself ignores them
        /// when no gesture is active.
        /// </summary>
        public static void Move(int finger, Vector2 screen)    { if (Instance) Instance.Track(finger, screen, false); }
        public static void Release(int finger, Vector2 screen) { if (Instance) Instance.Track(finger, screen, true); }
        public static void Abort() { if (Instance) Instance.Stop(); }

        private bool BeginInternal(RanSkillTable.Skill s, RanSkillAimShape.Shape shp, Vector2 centre, Transform who, Action<Outcome> onEnd)
        {
            // A gesture still in progress is stopped first. Stop clears its callback, so the old
            // caller is never told.
            if (skill != null) Stop();
            skill = s; shape = shp; buttonCentre = centre;
            pointerId = int.MinValue; lastFeed = Time.unscaledTime;
            done = onEnd; caster = who;
            armed = false; inside = true; preview = false; beganAt = Time.unscaledTime;
            aimDir = Flat(who.forward);
            // Until the first drag, the aim sits a quarter of the reach straight ahead of the
            // caster, dropped to the ground.
            aimPoint = RanLandAim.DropToGround(
                who.position + aimDir * shape.Reach * MinReachFraction, who.position.y);
            // Visuals stay hidden until the preview delay passes in Update or the drag leaves the
            // dead zone.
            Show(false);
            drawSnap = true;
            return true;
        }

        /// <summary>
        /// At the 96 DPI fallback the dead zone is max(22, 15.36) = 22 px and full range is 22 +
        /// max(70, 52.8) = 92 px. At 400 DPI they are 64 px and 284 px.
        /// </summary>
        public static float DeadZonePixels => Mathf.Max(MinDeadZonePixels, Dpi * DeadZoneInches);
        public static float FullRangePixels => DeadZonePixels + Mathf.Max(MinFullRangePixels, Dpi * FullRangeInches);

        private static float Dpi => Screen.dpi > 1f ? Screen.dpi : 96f;

        private void Awake()
        {
            // A second instance removes its own GameObject and leaves the existing singleton
            // alone.
            if (Instance != null && Instance != this) { Destroy(gameObject); return; }
            Instance = this;
            Build();
            Show(false);
        }

        private void OnDestroy()
        {
            // Puts back any time scale that Arm slowed, so slow motion cannot outlive this object.
            RestoreTime();
            if (Instance == this) Instance = null;
        }

        private void Track(int finger, Vector2 screen, bool released)
        {
            if (skill == null) return;
            // Feeds from any other finger are ignored for the rest of the gesture.
            if (pointerId == int.MinValue) pointerId = finger;
            else if (finger != pointerId) return;
            if (caster == null) { Stop(); return; }
            lastFeed = Time.unscaledTime;

            Vector2 drag = screen - buttonCentre;
            float dead = DeadZonePixels;
            // Every feed, including the release, decides inside or outside against the current
            // dead zone.
            inside = drag.magnitude <= dead;

            if (!released)
            {
                if (!inside)
                {
                    // Leaving the dead zone arms the gesture. After that, dragging back inside
                    // hides the preview but keeps it armed.
                    if (!armed) Arm();
                    Show(true);
                    Aim(drag, dead);
                }
                else if (armed) Show(false);
                return;
            }

            // Release outcomes: armed and back inside means the flag passed as Cancelled, armed
            // and outside means Aimed, and never armed gives both false.
            bool castNow = armed && inside;
            bool released_flung = armed && !inside;
            // The aim point is captured before Stop clears the gesture state.
            Vector3 firedAt = aimPoint;
            // Skills that do not aim at the ground select a unit near the aim before the callback
            // runs.
            if (released_flung && !shape.AimsAtGround) SelectAimedTarget();
            // A point is reported for ground-aimed shapes, or when the skill's ImpactTarget is 3.
            bool groundImpact = released_flung && (shape.AimsAtGround || skill.ImpactTarget == 3);

            // The callback is copied first because Stop sets done to null.
            Action<Outcome> cb = done;
            Stop();
            cb?.Invoke(new Outcome(castNow, released_flung, groundImpact, firedAt));
        }

        private void Update()
        {
            if (skill == null) return;
            if (caster == null) { Stop(); return; }
            // Uses unscaled time so slow motion does not stretch the timeout. A cancelled gesture
            // never invokes its callback.
            if (Time.unscaledTime - lastFeed > StaleSeconds)
            {
                Debug.Log("[skills] aim gesture dropped (no pointer update) - cancelled.");
                Stop();
                return;
            }
            // Once armed, Track drives visibility, so the preview timer below applies only before
            // arming.
            if (armed) return;
            if (!preview && Time.unscaledTime - beganAt >= PreviewDelay)
            {
                preview = true;
                Show(true);
            }
        }

        private void Arm()
        {
            armed = true;
            Show(true);

            // The current time scale is saved only when not already slowed, so RestoreTime returns
            // the value from before this gesture.
            if (RanGameOptions.AimSlowMotion && !slowed)
            {
                savedTimeScale = Time.timeScale;
                Time.timeScale = SlowMotionScale;
                slowed = true;
            }
        }

        private void Stop()
        {
            RestoreTime();
            // Clearing skill makes Holding false and makes Track and Update ignore later input.
            // Show(false) starts a fade-out rather than hiding at once.
            skill = null;
            done = null;
            caster = null;
            pointerId = int.MinValue;
            armed = false;
            inside = true;
            preview = false;
            Show(false);
        }

        private void RestoreTime()
        {
            if (!slowed) return;
            slowed = false;
            // Restores the saved scale exactly, overwriting any change made to Time.timeScale
            // while slowed.
            Time.timeScale = savedTimeScale;
        }

        private void Aim(Vector2 drag, float dead)
        {
            Camera cam = Camera.main;
            if (cam == null) return;
            // Screen x maps onto the camera's flattened right vector and screen y onto its
            // flattened forward vector, so dragging up aims away from the camera.
            Vector3 right   = Flat(cam.transform.right);
            Vector3 ahead   = Flat(cam.transform.forward);
            if (right.sqrMagnitude < 0.0001f || ahead.sqrMagnitude < 0.0001f) return;

            // Only the direction of the drag is used here. Its length sets the distance below.
            Vector2 n = drag.normalized;
            Vector3 world = right * n.x + ahead * n.y;
            if (world.sqrMagnitude < 0.0001f) return;
            aimDir = world.normalized;

            // Distance grows linearly from a quarter of the reach at the dead-zone edge to full
            // reach at FullRangePixels. At 96 DPI, a 57 px drag gives stretch (57-22)/70 = 0.5, so
            // with a reach of 40 the distance is lerp(10, 40, 0.5) = 25.
            float outer = Mathf.Max(1f, FullRangePixels - dead);
            float stretch = Mathf.Clamp01((drag.magnitude - dead) / outer);
            float dist = Mathf.Lerp(shape.Reach * MinReachFraction, shape.Reach, stretch);

            Vector3 botCentre = caster.position;
            Vector3 before = botCentre + aimDir * dist;
            aimPoint = RanLandAim.DropToGround(before, botCentre.y);
        }

        /// <summary>
        /// Projects onto the ground plane. A near-vertical vector falls back to world forward
        /// instead of normalising near zero.
        /// </summary>
        private static Vector3 Flat(Vector3 v)
        {
            v.y = 0f;
            return v.sqrMagnitude < 0.0001f ? Vector3.forward : v.normalized;
        }

        private void SelectAimedTarget()
        {
            CombatController c = CombatController.Instance;
            if (c == null) return;
            bool found = FindAimedTarget(out int id, out bool isPlayer, out _);
            // If no unit lies inside the skill's own shape, the looser search along the aim line
            // is tried, except for Ground and SelfCircle shapes.
            if (!found && shape.Kind != RanSkillAimShape.Kind.Ground && shape.Kind != RanSkillAimShape.Kind.SelfCircle)
                found = FindNearAimLine(out id, out isPlayer);
            // With no candidate, CombatController's DropDeadTarget is called and nothing new is
            // selected.
            if (!found) { c.DropDeadTarget(); return; }
            if (isPlayer) c.SelectPlayerTarget(id); else c.SelectTarget(id);
        }

        /// <summary>
        /// Finds the attackable remote player or mob that best lies along the aim direction within
        /// the skill's range plus NearLineMargin. An id of 0 means none was found.
        /// </summary>
        private bool FindNearAimLine(out int bestId, out bool bestIsPlayer)
        {
            bestId = 0; bestIsPlayer = false;
            if (caster == null) return false;
            Vector3 from = caster.position;
            float maxAlong = Mathf.Max(shape.Reach, shape.Length) + NearLineMargin;
            float best = float.MaxValue;

            RemotePlayerManager rpm = RemotePlayerManager.Instance;
            if (rpm != null)
                foreach (KeyValuePair<int, RemotePlayer> kv in rpm.All)
                {
                    if (kv.Value == null || !kv.Value.gameObject.activeInHierarchy) continue;
                    // Remote players with known HP at or below zero, downed players, and players
                    // that RanPvpClient says cannot be attacked are skipped.
                    if (RanPvpClient.RemoteHpOf(kv.Key) is (int rhp, int _) && rhp <= 0) continue;
                    if (kv.Value.IsDown || !RanPvpClient.CanAttack(kv.Value)) continue;
                    float score;
                    // A strict less-than keeps the first candidate on ties, and players are
                    // checked before mobs.
                    if (ScoreNearLine(from, kv.Value.transform.position, maxAlong, out score) && score < best) { best = score; bestId = kv.Key; bestIsPlayer = true; }
                }

            WorldNet net = WorldNet.Instance;
            if (net != null)
            {
                aimFound.Clear();
                // Mobs are gathered within a circle of radius maxAlong, then filtered by
                // ScoreNearLine.
                net.CollectMobsInRadius(from, maxAlong, aimFound);
                foreach ((int id, Vector3 pos) in aimFound)
                {
                    float score;
                    if (ScoreNearLine(from, pos, maxAlong, out score) && score < best) { best = score; bestId = id; bestIsPlayer = false; }
                }
            }
            return bestId != 0;
        }

        /// <summary>
        /// Accepts points ahead of the caster, within maxAlong along aimDir and NearLineHalfWidth
        /// across it. The score weights sideways offset ten times more than distance along: across
        /// 10 and along 30 scores 100 + 90 = 190, which beats across 5 and along 60 at 25 + 360 =
        /// 385.
        /// </summary>
        private bool ScoreNearLine(Vector3 from, Vector3 at, float maxAlong, out float score)
        {
            score = float.MaxValue;
            Vector3 v = at - from; v.y = 0f;
            float along = Vector3.Dot(v, aimDir);
            if (along < 0f || along > maxAlong) return false;
            float across = (v - aimDir * along).magnitude;
            if (across > NearLineHalfWidth) return false;
            score = across * across + along * along * 0.1f;
            return true;
        }

        /// <summary>
        /// Like FindNearAimLine, but each candidate must fall inside the skill's actual shape and
        /// is ranked by distance to the aim point. bestPos is filled but ignored by its only caller
        /// here.
        /// </summary>
        private bool FindAimedTarget(out int bestId, out bool bestIsPlayer, out Vector3 bestPos)
        {
            bestId = 0; bestIsPlayer = false; bestPos = default;
            if (caster == null) return false;
            Vector3 from = caster.position;
            // Only the search radius for mobs uses this value. Consider applies the tighter
            // per-shape limits.
            float maxAlong = Mathf.Max(shape.Reach, shape.Length) + 4f;
            float best = float.MaxValue;

            RemotePlayerManager rpm = RemotePlayerManager.Instance;
            if (rpm != null)
                foreach (KeyValuePair<int, RemotePlayer> kv in rpm.All)
                {
                    if (kv.Value == null || !kv.Value.gameObject.activeInHierarchy) continue;
                    if (RanPvpClient.RemoteHpOf(kv.Key) is (int rhp, int _) && rhp <= 0) continue;
                    if (kv.Value.IsDown || !RanPvpClient.CanAttack(kv.Value)) continue;
                    Consider(from, kv.Value.transform.position, kv.Key, true, ref bestId, ref bestIsPlayer, ref best, ref bestPos);
                }

            WorldNet net = WorldNet.Instance;
            if (net != null)
            {
                aimFound.Clear();
                net.CollectMobsInRadius(from, maxAlong, aimFound);
                foreach ((int id, Vector3 pos) in aimFound)
                    Consider(from, pos, id, false, ref bestId, ref bestIsPlayer, ref best, ref bestPos);
            }
            return bestId != 0;
        }

        /// <summary>
        /// Updates the best candidate in place when the unit passes the shape test and lies closer
        /// on the ground plane to aimPoint than the best so far.
        /// </summary>
        private void Consider(Vector3 from, Vector3 at, int id, bool isPlayer,
                              ref int bestId, ref bool bestIsPlayer, ref float bestScore, ref Vector3 bestPos)
        {
            Vector3 v = at - from; v.y = 0f;
            float along = v.magnitude;
            switch (shape.Kind)
            {
                case RanSkillAimShape.Kind.Fan:
                    // A half angle of 179.5 degrees or more is treated as a full circle by passing
                    // a cosine of -1.
                    float cos = shape.HalfAngle >= 179.5f ? -1f : Mathf.Cos(shape.HalfAngle * Mathf.Deg2Rad);
                    if (!RanSkillTargeting.InFan(from, aimDir, shape.Length, cos, at, out _)) return;
                    break;
                case RanSkillAimShape.Kind.Line:
                    float proj = Vector3.Dot(v, aimDir);
                    // The corridor test allows 4 extra units of length and width, matching the
                    // slack used for SelfCircle.
                    if (proj < 0f || proj > shape.Length + 4f) return;
                    if ((v - aimDir * proj).magnitude > shape.Radius + 4f) return;
                    break;
                case RanSkillAimShape.Kind.SelfCircle:
                    if (along > shape.Radius + 4f) return;
                    break;
                default:
                    // TargetCircle, Ground and any other kind accept anything within the reach of
                    // the caster.
                    if (along > shape.Reach) return;
                    break;
            }
            // Only horizontal distance to the aim point counts. The height difference is dropped.
            Vector3 off = at - aimPoint; off.y = 0f;
            float score = off.sqrMagnitude;
            if (score >= bestScore) return;
            bestScore = score; bestId = id; bestIsPlayer = isPlayer; bestPos = at;
        }

        private void Build()
        {
            // body outlines the skill's area, shaft is the arrow, radar is the fan's sweep line,
            // and reach is the maximum-range circle. The point counts are initial values that Emit
            // replaces.
            body    = MakeLine("body",    AimColour,   Segments, true);
            shaft   = MakeLine("shaft",   AimColour,   7,        false);
            radar   = MakeLine("radar",   RadarColour, 2,        false);
            reach   = MakeLine("reach",   ReachColour, Segments, true);
            bodyCurtain  = new RanLightCurtain(transform, "bodyCurtain",  BodyCurtainColour, 6f);
            reachCurtain = new RanLightCurtain(transform, "reachCurtain", ReachCurtainColour, 5f);
            BuildFill();
        }

        private void BuildFill()
        {
            var go = new GameObject("fill");
            go.transform.SetParent(transform, false);
            fillMesh = new Mesh { name = "aimFill" };
            fillMesh.MarkDynamic();
            go.AddComponent<MeshFilter>().sharedMesh = fillMesh;
            fillRenderer = go.AddComponent<MeshRenderer>();

            if (whiteTex == null)
            {
                // A 2x2 white texture, so the vertex colours alone set the fill's look. Its pixel
                // data is released after upload.
                whiteTex = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = "ranAimFill" };
                whiteTex.SetPixels(new Color[] { Color.white, Color.white, Color.white, Color.white });
                whiteTex.Apply(updateMipmaps: false, makeNoLongerReadable: true);
            }
            fillMaterial = RanGlowLine.NewMaterial(whiteTex);
            // Queued in the transparent range.
            fillMaterial.renderQueue = 3099;
            fillRenderer.sharedMaterial = fillMaterial;
            fillRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            fillRenderer.receiveShadows = false;
            // Hidden until SyncFill has a rim to fill.
            fillRenderer.enabled = false;
        }

        /// <summary>
        /// Builds a triangle fan from the hub vertex to the points of the given line, with a faint
        /// colour at the hub and a stronger one at the rim. Fewer than three rim points, or on set
        /// to false, hides the fill.
        /// </summary>
        private void SyncFill(LineRenderer rim, Vector3 hub, bool on)
        {
            if (fillMesh == null) return;
            if (!on || rim == null || rim.positionCount < 3)
            {
                if (fillRenderer.enabled) fillRenderer.enabled = false;
                return;
            }

            int rimN = rim.positionCount;
            // The rim buffer only grows. GetPositions fills the first positionCount entries.
            if (fillRim.Length < rimN) fillRim = new Vector3[rimN];
            rim.GetPositions(fillRim);

            // Vertex 0 is the hub and vertices 1..rimN copy the rim, which is already
            // ground-lifted by Emit.
            int n = rimN + 1;
            if (fillVerts.Length != n)
            {
                fillVerts = new Vector3[n];
                fillCols  = new Color[n];
                fillUvs   = new Vector2[n];
            }

            fillVerts[0] = Lift(hub);
            fillCols[0]  = FillHubColour;
            for (int i = 0; i < rimN; i++)
            {
                fillVerts[i + 1] = fillRim[i];
                fillCols[i + 1]  = FillEdgeColour;
            }

            if (fillBuiltFor != rimN)
            {
                // A looped rim closes with a final triangle back to vertex 1 through the modulo.
                // An open rim has one side fewer.
                int sides = rim.loop ? rimN : rimN - 1;
                fillTris = new int[sides * 3];
                for (int i = 0; i < sides; i++)
                {
                    fillTris[i * 3]     = 0;
                    fillTris[i * 3 + 1] = 1 + i;
                    fillTris[i * 3 + 2] = 1 + (i + 1) % rimN;
                }
                // Clearing before vertices are replaced keeps old triangle indices from pointing
                // past a shorter vertex array.
                fillMesh.Clear();
            }
            fillMesh.vertices = fillVerts;
            fillMesh.colors   = fillCols;
            fillMesh.uv       = fillUvs;
            // Triangles are reassigned only when the rim length changes. Otherwise only the vertex
            // data is refreshed.
            if (fillBuiltFor != rimN) fillMesh.triangles = fillTris;
            fillBuiltFor = rimN;
            fillMesh.RecalculateBounds();

            if (!fillRenderer.enabled) fillRenderer.enabled = true;
        }

        private LineRenderer MakeLine(string name, Color colour, int points, bool loop)
        {
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            // Rotated so the transform's Z axis points straight down. With TransformZ alignment
            // the ribbons then lie flat on the ground.
            go.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
            var l = go.AddComponent<LineRenderer>();
            l.useWorldSpace = true;
            l.loop = loop;
            l.positionCount = points;
            RanGlowLine.Apply(l, colour);
            l.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            l.receiveShadows = false;
            l.alignment = LineAlignment.TransformZ;
            return l;
        }

        private void Show(bool on)
        {
            // Re-showing after a full fade-out snaps the drawing to the current aim instead of
            // gliding from a stale position.
            if (on && !wantVisible && fade <= 0.001f) drawSnap = true;
            wantVisible = on;
            // Hiding only clears wantVisible. LateUpdate disables the renderers once the fade
            // reaches zero.
            if (on) SetRenderers(true);
        }

        private void SetRenderers(bool on)
        {
            if (body    != null) body.enabled    = on;
            if (shaft   != null) shaft.enabled   = on;
            // The radar sweep is shown only for Fan shapes.
            if (radar   != null) radar.enabled   = on && shape.Kind == RanSkillAimShape.Kind.Fan;
            if (reach   != null) reach.enabled   = on;
            bodyCurtain?.SetVisible(on);
            reachCurtain?.SetVisible(on);
            // The fill is never switched on here. SyncFill turns it on when there is a rim to
            // fill.
            if (!on && fillRenderer != null) fillRenderer.enabled = false;
        }

        private void LateUpdate()
        {
            float dt = Time.unscaledDeltaTime;
            float prevFade = fade;
            // Fades in over 0.12 s and out over 0.16 s of unscaled time, so slow motion does not
            // slow the fade.
            fade = wantVisible
                ? Mathf.MoveTowards(fade, 1f, dt / FadeInSeconds)
                : Mathf.MoveTowards(fade, 0f, dt / FadeOutSeconds);

            if (!wantVisible && fade <= 0f)
            {
                // Renderers are turned off once, on the frame the fade reaches zero, or if they
                // are still enabled.
                if (prevFade > 0f || (body != null && body.enabled)) SetRenderers(false);
                return;
            }
            if (wantVisible && caster != null && skill != null)
            {
                if (drawSnap)
                {
                    drawDir = aimDir;
                    drawPoint = aimPoint;
                    drawSnap = false;
                }
                else
                {
                    // Frame-rate-independent smoothing. At 60 fps, k = 1 - e^(-0.3) ≈ 0.26 of the
                    // remaining gap is closed each frame.
                    float k = 1f - Mathf.Exp(-FollowRate * dt);
                    drawDir = Vector3.Slerp(drawDir, aimDir, k);
                    // The slerped direction is flattened and renormalised, falling back to aimDir
                    // if it collapses.
                    drawDir.y = 0f;
                    drawDir = drawDir.sqrMagnitude > 0.0001f ? drawDir.normalized : aimDir;
                    drawPoint = Vector3.Lerp(drawPoint, aimPoint, k);
                }
                // During fade-out the shape is not redrawn, so it fades in its last drawn pose.
                Redraw();
            }
            ApplyFade();
        }

        private void ApplyFade()
        {
            // Smoothstep of fade: 0.5 maps to 0.5, and 0.25 maps to about 0.16.
            float t = fade * fade * (3f - 2f * fade);
            SetAlpha(body,    AimColour.a,   t);
            SetAlpha(shaft,   AimColour.a,   t);
            SetAlpha(radar,   RadarColour.a, t);
            SetAlpha(reach,   ReachColour.a, t);
            bodyCurtain?.Tick(Time.unscaledTime, t);
            reachCurtain?.Tick(Time.unscaledTime, t);
            if (fillMaterial != null) fillMaterial.SetColor("_BaseColor", new Color(1f, 1f, 1f, t));
        }

        private static void SetAlpha(LineRenderer line, float baseAlpha, float k)
        {
            if (line == null) return;
            // The colour is white with alpha baseAlpha × MinWidth, clamped to 1, times the fade.
            // For AimColour, 0.92 × 1.1 clamps to 1.
            Color c = new Color(1f, 1f, 1f, Mathf.Clamp01(baseAlpha * MinWidth) * k);
            line.startColor = line.endColor = c;
        }

        private void Redraw()
        {
            Camera cam = Camera.main;
            Vector3 from = caster.position;
            // Lift uses the caster's height as the lowest start for its ground raycasts.
            groundFallbackY = from.y;
            float camDist = cam != null ? Vector3.Distance(cam.transform.position, drawPoint) : 500f;
            // For example, a camera 400 units away gives max(1.1, 2.2) × 3 = 6.6. At 100 units the
            // floor applies and the width is 3.3.
            float width = Mathf.Max(MinWidth, camDist * WidthPerDistance) * 3f;

            // The shapes grow from 88 % to full size as they fade in. At fade 0.5 the scale is
            // lerp(0.88, 1, 0.75) = 0.97.
            float grow = Mathf.Lerp(0.88f, 1f, 1f - (1f - fade) * (1f - fade));
            float revealPulse = grow;

            Circle(reach, from, shape.Reach * grow, width);

            try
            {
                DrawShape(from, width, revealPulse);
            }
            finally
            {
                bodyCurtain?.Sync(body);
                reachCurtain?.Sync(reach);
            }
        }

        /// <summary>
        /// Draws the skill outline into body and, for most kinds, an arrow into shaft, then fills
        /// the outline from a hub: the caster for fans and self circles, the corridor's midpoint
        /// for lines, and the smoothed aim point otherwise.
        /// </summary>
        private void DrawShape(Vector3 from, float width, float pulse)
        {
            Vector3 hub = drawPoint;

            switch (shape.Kind)
            {
                case RanSkillAimShape.Kind.Fan:
                    hub = from;
                    Fan(from, shape.Length, shape.HalfAngle, width * 1.6f);
                    RadarSweep(from, shape.Length, shape.HalfAngle, width * 1.3f);
                    Arrow(from, from + drawDir * shape.Length, width * 1.6f);
                    break;

                case RanSkillAimShape.Kind.Line:
                    hub = from + drawDir * (shape.Length * 0.5f);
                    Corridor(from, shape.Length, shape.Radius, width * 1.6f);
                    Arrow(from, from + drawDir * shape.Length, width * 1.6f);
                    break;

                case RanSkillAimShape.Kind.SelfCircle:
                    hub = from;
                    // Circles are drawn with a radius of at least 12 world units, so a tiny radius
                    // stays visible.
                    Circle(body, from, Mathf.Max(shape.Radius, 12f) * pulse, width * 1.6f);
                    break;

                case RanSkillAimShape.Kind.TargetCircle:
                    Circle(body, drawPoint, Mathf.Max(shape.Radius, 12f) * pulse, width * 1.6f);
                    Arrow(from, drawPoint, width * 1.6f);
                    break;

                case RanSkillAimShape.Kind.Ground:
                    Circle(body, drawPoint, Mathf.Max(shape.Radius, 12f) * pulse, width * 1.6f);
                    Arrow(from, drawPoint, width * 1.6f);
                    break;

                default:
                    Circle(body, drawPoint, 12f * pulse, width * 1.6f);
                    Arrow(from, drawPoint, width * 1.6f);
                    break;
            }

            SyncFill(body, hub, true);
        }

        /// <summary>
        /// Copies flat into the line, adding interpolated points so long edges follow the terrain,
        /// and lifts every point to the ground. At most 16 points are added per edge.
        /// </summary>
        private void Emit(LineRenderer line, bool loop, float width)
        {
            if (line == null) return;

            dense.Clear();
            int n = flat.Count;
            int edges = loop ? n : n - 1;
            float len = 0f;
            for (int i = 0; i < edges; i++) len += Vector3.Distance(flat[i], flat[(i + 1) % n]);
            // Target spacing is at least MaxEdge and roughly spreads the point budget over the
            // total length. A 100-unit fan side gets floor(100/10) = 10 extra points, while the
            // 3.5-unit edges of a 40-radius circle get none.
            float target = Mathf.Max(MaxEdge, len / Mathf.Max(1, MaxPoints - n));

            for (int i = 0; i < n; i++)
            {
                dense.Add(Lift(flat[i]));
                // The last point of an open line has no outgoing edge to subdivide.
                if (i >= edges) continue;

                Vector3 a = flat[i], b = flat[(i + 1) % n];
                int extra = Mathf.Min(16, Mathf.FloorToInt(Vector3.Distance(a, b) / target));
                for (int k = 1; k <= extra; k++) dense.Add(Lift(Vector3.Lerp(a, b, k / (float)(extra + 1))));
            }

            line.loop = loop;
            line.widthMultiplier = width;
            if (line.positionCount != dense.Count) line.positionCount = dense.Count;
            for (int i = 0; i < dense.Count; i++) line.SetPosition(i, dense[i]);
        }

        private void Circle(LineRenderer line, Vector3 centre, float r, float width)
        {
            if (line == null) return;
            flat.Clear();
            for (int i = 0; i < Segments; i++)
            {
                float a = i * Mathf.PI * 2f / Segments;
                flat.Add(centre + new Vector3(Mathf.Cos(a) * r, 0f, Mathf.Sin(a) * r));
            }
            Emit(line, true, width);
        }

        private void Fan(Vector3 apex, float radius, float halfAngle, float width)
        {
            if (body == null) return;
            // A full circle uses 48 rim points evenly spaced over 360 degrees with no apex.
            // Otherwise the apex comes first and 48 points span -halfAngle to +halfAngle, step
            // 2·half/47, so the loop closes through the apex.
            bool full = halfAngle >= 179.5f;
            float start = -halfAngle;
            float step = (halfAngle * 2f) / 47f;

            flat.Clear();
            if (!full) flat.Add(apex);
            for (int i = 0; i < 48; i++)
            {
                float a = full ? i * 360f / 48f : start + step * i;
                Vector3 d = Quaternion.AngleAxis(a, Vector3.up) * drawDir;
                flat.Add(apex + d * radius);
            }
            Emit(body, true, width);
        }

        private void RadarSweep(Vector3 apex, float radius, float halfAngle, float width)
        {
            if (radar == null) return;
            // The sweep swings between the fan's two edges, one cycle about every 2.86 s of
            // unscaled time.
            float t = Mathf.Sin(Time.unscaledTime * 2.2f);
            Vector3 d = Quaternion.AngleAxis(halfAngle * t, Vector3.up) * drawDir;
            flat.Clear();
            flat.Add(apex);
            flat.Add(apex + d * radius);
            Emit(radar, false, width);
        }

        private void Corridor(Vector3 from, float length, float halfWidth, float width)
        {
            if (body == null) return;
            // Rectangle with half width halfWidth each side of drawDir, from the caster to the tip
            // at length.
            Vector3 across = Vector3.Cross(Vector3.up, drawDir).normalized * halfWidth;
            Vector3 tip = from + drawDir * length;
            flat.Clear();
            flat.Add(from + across);
            flat.Add(tip + across);
            flat.Add(tip - across);
            flat.Add(from - across);
            Emit(body, true, width);
        }

        private void Arrow(Vector3 from, Vector3 to, float width)
        {
            if (shaft == null) return;
            Vector3 v = to - from; v.y = 0f;
            // A near-zero arrow falls back to the drawn direction so normalising does not fail.
            if (v.sqrMagnitude < 0.01f) v = drawDir;
            Vector3 d = v.normalized;
            Vector3 side = Vector3.Cross(Vector3.up, d).normalized;
            // The head is 16 % of the length but at least 8 units long, with barbs spreading head
            // × 0.55 to each side. For a 100-unit arrow the neck sits at 84 and the barbs stick
            // out 8.8.
            float head = Mathf.Max(8f, v.magnitude * 0.16f);
            Vector3 neck = to - d * head;

            flat.Clear();
            // Points go from start to neck, out to one barb, to the tip, and back to the other
            // barb, as an open line.
            flat.Add(from);
            flat.Add(neck);
            flat.Add(neck + side * head * FullRangeInches);
            flat.Add(to);
            flat.Add(neck - side * head * FullRangeInches);
            Emit(shaft, false, width);
        }

        private Vector3 Lift(Vector3 p)
        {
            // The ray starts MaxRise above the higher of the point and the caster's height and
            // reaches MaxDrop below that. If it misses, the point keeps its own height, lifted by
            // GroundLift.
            float top = Mathf.Max(groundFallbackY, p.y);
            Vector3 origin = new Vector3(p.x, top + MaxRise, p.z);
            if (Physics.Raycast(origin, Vector3.down, out RaycastHit hit,
                                MaxRise + MaxDrop, RanLandAim.GroundMask,
                                QueryTriggerInteraction.Ignore))
                return new Vector3(p.x, hit.point.y + GroundLift, p.z);
            return new Vector3(p.x, p.y + GroundLift, p.z);
        }

        /// <summary>
        /// Result passed to the Begin callback. Cancelled is true for an armed drag released back
        /// inside the dead zone, and Aimed for one released outside it. HasPoint marks whether
        /// Point should be used, though Point always holds the aim point at release.
        /// </summary>
        public readonly struct Outcome
        {
            public readonly bool Cancelled;
            public readonly bool Aimed;
            public readonly bool HasPoint;
            public readonly Vector3 Point;
            public Outcome(bool cancelled, bool aimed, bool hasPoint, Vector3 point)
            { Cancelled = cancelled; Aimed = aimed; HasPoint = hasPoint; Point = point; }
        }
    }
}
