/*
 * Shows a ground-targeting reticle for skills that need a chosen spot and hands the picked world
 * point to a callback. Begin finds the Player-tagged object and main camera, creates one hosted
 * component on first use, and seeds the target halfway along the skill's reach in front of the
 * caster. Update then follows the pointer through RanPointerGesture, clamping each pick to the
 * reach, and confirms on a tap release or on lifting after a drag. Confirm records LastPoint,
 * HasPoint and the current frame, clears the session, then calls the callback. Three flat
 * LineRenderer circles are redrawn each aiming frame.
 */
using RanUnityClient.UI.Hud;
using UnityEngine;
using UnityEngine.InputSystem;

namespace RanUnityClient.World
{
    // เล็งพื้นดินเพื่อร่ายสกิลที่ต้องเลือกตำแหน่ง
    //
    // ต้องเลือกตำแหน่งก่อน "ปล่อย" จึงค่อยเริ่มร่าย
    public sealed class RanLandAim : MonoBehaviour
    {
        /// <summary>
        /// Vertex count per circle; the angle step is 2π/72, i.e. 5 degrees per segment.
        /// </summary>
        const int Segments = 72;
        /// <summary>
        /// Lower bound on the target ring radius so a skill with zero or tiny area still shows a
        /// 70-unit ring.
        /// </summary>
        const float MinDrawRadius = 70f;
        /// <summary>
        /// Line width grows with camera distance: at 500 units it is 2.75, and below 200 units
        /// MinWidth (1.1) wins.
        /// </summary>
        const float WidthPerDistance = 0.0055f;
        const float MinWidth = 1.1f;

        static readonly Color RingColour = new Color(1f, 0.78f, 0.36f, 0.90f);
        static readonly Color CoreColour = new Color(1f, 0.95f, 0.85f, 0.55f);
        static readonly Color RangeColour = new Color(0.62f, 0.80f, 1f, 0.28f);

        /// <summary>
        /// Non-null only while a session is live; Update, IsAiming and Active all key off it.
        /// </summary>
        RanSkillTable.Skill aiming;
        System.Action<Vector3> confirm;
        Transform caster;
        /// <summary>
        /// Reach is the caster-to-target limit (skill range, at least 60); radius is the area drawn
        /// at the target (level range, at least 70).
        /// </summary>
        float reach;
        float radius;
        Vector3 point;
        int groundMask;
        /// <summary>
        /// Set once a press outside the UI has hit ground; lifting the pointer after that confirms,
        /// so a press that never hit ground does not fire.
        /// </summary>
        bool moved;

        LineRenderer ring;
        LineRenderer reachRing;
        LineRenderer cross;

        public static RanLandAim Instance
        {
            get;
            private set;
        }

        // จุดที่เลือกล่าสุด
        public static Vector3 LastPoint
        {
            get;
            private set;
        }

        public static bool HasPoint
        {
            get;
            private set;
        }

        public static Vector3? PendingPoint
        {
            get;
            set;
        }

        /// <summary>
        /// ReferenceEquals means only the same Skill instance passed to Begin matches, not another
        /// object with equal data.
        /// </summary>
        public static bool IsAiming(RanSkillTable.Skill skill)
        {
            return Instance != null && Instance.aiming != null && ReferenceEquals(Instance.aiming, skill);
        }

        // กำลังเล็ง "หรือเพิ่ง" เล็ง — เฟรมที่เพิ่งปล่อยยังถือว่าเล็งอยู่
        static int consumedFrame = -1;

        public static bool Active
        {
            get
            {
                // The initial consumedFrame of -1 never equals a frame count, so Active is false
                // until the first Confirm.
                return Instance != null && (Instance.aiming != null || Time.frameCount == consumedFrame);
            }
        }

        public static bool Begin(RanSkillTable.Skill skill, int level, System.Action<Vector3> onConfirm)
        {
            // Returns false with no side effects when the skill or callback is null, or when no
            // Player-tagged object or main camera exists.
            if (skill == null || onConfirm == null)
            {
                return false;
            }

            GameObject me = GameObject.FindGameObjectWithTag("Player");

            if (me == null || Camera.main == null)
            {
                return false;
            }

            // AddComponent runs Awake on the new active object straight away, which already sets
            // Instance and builds the lines; the assignment stores the same reference.
            if (Instance == null)
            {
                GameObject host = new GameObject("RanLandAim");
                Instance = host.AddComponent<RanLandAim>();
            }

            // Calling Begin while already aiming overwrites skill, callback and caster; the
            // earlier callback is dropped without being called.
            return Instance.BeginInternal(skill, level, me.transform, onConfirm);
        }

        public static void Cancel()
        {
            if (Instance != null)
            {
                Instance.Stop();
            }
        }

        /// <summary>
        /// Only the flag is cleared; LastPoint keeps its previous value.
        /// </summary>
        public static void ClearPoint()
        {
            HasPoint = false;
        }

        // พื้นดินอย่างเดียว — ตัดเลเยอร์ 2, "UI", "Ignore Raycast" และเลเยอร์ 9 ออก
        public static int GroundMask
        {
            get
            {
                int bad = LayerMask.GetMask(new string[] { "UI", "Ignore Raycast" });
                // Recomputed on every read; layers 2 and 9 are removed by bit number, the two
                // named layers through LayerMask.GetMask.
                return ~(1 << 2) & ~bad & ~(1 << 9);
            }
        }

        // พื้น "ใต้เมาส์" — ถ้าเมาส์ไม่ตกพื้น ใช้ระนาบที่ความสูงของตัวละครแทน
        public static bool TryPointUnderCursor(out Vector3 at)
        {
            at = default(Vector3);
            Mouse mouse = Mouse.current;
            Camera cam = Camera.main;

            if (mouse == null || cam == null)
            {
                return false;
            }

            Ray ray = cam.ScreenPointToRay(mouse.position.ReadValue());
            RaycastHit hit;

            if (Physics.Raycast(ray, out hit, 5000f, GroundMask, QueryTriggerInteraction.Ignore))
            {
                at = hit.point;
                return true;
            }

            // The fallback plane sits at the local player's height, or y = 0 with no local player;
            // a ray parallel to or pointing away from it gives false.
            PlayerMovement me = PlayerMovement.LocalPlayer;
            float y = me != null ? me.transform.position.y : 0f;
            Plane ground = new Plane(Vector3.up, new Vector3(0f, y, 0f));
            float distance;

            if (!ground.Raycast(ray, out distance))
            {
                return false;
            }

            // The plane hit is re-snapped downward so terrain above or below the plane is still
            // used when found.
            at = DropToGround(ray.GetPoint(distance), y);
            return true;
        }

        // ยิงลงจากด้านบนหาพื้น ไม่เจอก็ใช้ความสูงสำรอง
        public static Vector3 DropToGround(Vector3 p, float fallbackY)
        {
            RaycastHit hit;

            // Casting from 400 above over 2000 units searches from 400 above p down to 1600 below
            // it; on a miss x and z are kept with fallbackY.
            if (Physics.Raycast(p + Vector3.up * 400f, Vector3.down, out hit, 2000f, GroundMask, QueryTriggerInteraction.Ignore))
            {
                return hit.point;
            }

            return new Vector3(p.x, fallbackY, p.z);
        }

        void Awake()
        {
            // Keeps a single reticle: a second component destroys its own GameObject.
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }

            Instance = this;
            // Cached once, so Pick ignores later layer changes, while the static helpers read
            // GroundMask fresh.
            groundMask = GroundMask;
            Build();
            Show(false);
        }

        bool BeginInternal(RanSkillTable.Skill skill, int level, Transform who, System.Action<Vector3> onConfirm)
        {
            aiming = skill;
            confirm = onConfirm;
            caster = who;
            moved = false;

            // Level is clamped to at least 1; if At returns null the radius falls back to
            // MinDrawRadius. E.g. skill range 40 gives reach 60, and level range 150 gives radius
            // 150.
            RanSkillTable.LevelData data = skill.At(Mathf.Max(1, level));
            reach = Mathf.Max(60f, skill.Range);
            radius = Mathf.Max(MinDrawRadius, data != null ? data.Range : 0f);
            // ตำแหน่งเริ่มต้น — ครึ่งทางของระยะร่าย ด้านหน้าตัวละคร
            point = Ground(caster.position + caster.forward * (reach * 0.5f));
            Show(true);
            Redraw();
            // The null-conditional skips the notice when no mobile HUD exists.
            RanHudMobile.Instance?.ShowNotice(Tr.T("ลากนิ้วเลือกตำแหน่ง แล้วปล่อยเพื่อร่ายสกิล"));
            return true;
        }

        void Stop()
        {
            aiming = null;
            confirm = null;
            caster = null;
            Show(false);
        }

        void Update()
        {
            if (aiming == null)
            {
                return;
            }

            // If the caster is destroyed mid-aim, the session ends without calling the callback.
            if (caster == null)
            {
                Stop();
                return;
            }

            Vector2 released;
            bool overUi;

            // Dragging moves the target only when the press began outside the UI; a ray that
            // misses the ground keeps the previous point.
            if (RanPointerGesture.IsPressed && !RanPointerGesture.PressStartedOverUI)
            {
                System.Nullable<Vector3> hit = Pick(RanPointerGesture.Position);

                if (hit.HasValue)
                {
                    point = hit.Value;
                    moved = true;
                }
            }

            // A tap released outside the UI confirms even if its ray misses the ground, using the
            // last known point.
            if (RanPointerGesture.TapReleasedThisFrame(out released, out overUi) && !overUi)
            {
                System.Nullable<Vector3> hit = Pick(released);

                if (hit.HasValue)
                {
                    point = hit.Value;
                }

                Confirm();
                return;
            }

            // These return paths skip Redraw because Stop has already hidden the lines.
            if (moved && !RanPointerGesture.IsPressed)
            {
                Confirm();
                return;
            }

            Redraw();
        }

        void Confirm()
        {
            // Callback and point are copied before Stop clears the fields; Stop runs before send,
            // so a callback that calls Begin again starts a fresh session that is not torn down
            // afterwards.
            System.Action<Vector3> send = confirm;
            Vector3 at = point;

            LastPoint = at;
            HasPoint = true;
            consumedFrame = Time.frameCount;
            Stop();

            if (send != null)
            {
                send(at);
            }
        }

        System.Nullable<Vector3> Pick(Vector2 screen)
        {
            Camera cam = Camera.main;

            if (cam == null)
            {
                return null;
            }

            Ray ray = cam.ScreenPointToRay(screen);
            RaycastHit hit;

            if (!Physics.Raycast(ray, out hit, 100000f, groundMask, QueryTriggerInteraction.Ignore))
            {
                return null;
            }

            Vector3 at = hit.point;
            Vector3 away = at - caster.position;
            away.y = 0f;

            // Distance is measured on the horizontal plane; e.g. with reach 300 and a hit 500
            // units away, the point is pulled back to 300 units in the same direction and
            // re-grounded.
            if (away.magnitude > reach)
            {
                at = Ground(caster.position + away.normalized * reach);
            }

            return at;
        }

        Vector3 Ground(Vector3 p)
        {
            // Falls back to the caster's height, or to p's own height once the caster is cleared.
            return DropToGround(p, caster != null ? caster.position.y : p.y);
        }

        void Build()
        {
            ring = MakeLine("ring", RingColour, Segments);
            reachRing = MakeLine("reach", RangeColour, Segments);
            cross = MakeLine("core", CoreColour, Segments);
        }

        LineRenderer MakeLine(string name, Color colour, int points)
        {
            GameObject child = new GameObject(name);
            child.transform.SetParent(transform, false);
            // Rotating the child 90° about X, together with TransformZ alignment, makes the line
            // face upward so it lies flat.
            child.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);

            LineRenderer line = child.AddComponent<LineRenderer>();
            // Tries each shader in turn so the material still gets one under different render
            // pipelines.
            Shader shader = Shader.Find("Sprites/Default")
                ?? Shader.Find("Universal Render Pipeline/Unlit")
                ?? Shader.Find("Unlit/Color");

            line.material = new Material(shader) { color = colour };
            line.useWorldSpace = true;
            // Looping joins the last vertex back to the first, closing the circle.
            line.loop = true;
            line.positionCount = points;
            line.startColor = line.endColor = colour;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            line.alignment = LineAlignment.TransformZ;
            return line;
        }

        void Show(bool on)
        {
            if (ring != null)
            {
                ring.enabled = on;
            }

            if (reachRing != null)
            {
                reachRing.enabled = on;
            }

            if (cross != null)
            {
                cross.enabled = on;
            }
        }

        void Redraw()
        {
            Camera cam = Camera.main;
            // With no camera, a 500-unit distance is assumed, giving width 2.75.
            float distance = cam != null ? Vector3.Distance(cam.transform.position, point) : 500f;
            float width = Mathf.Max(MinWidth, distance * WidthPerDistance);
            // Pulse swings between 0.97 and 1.0, with a period of about 1.96 seconds (2π/3.2).
            float pulse = 0.985f + 0.015f * Mathf.Sin(Time.time * 3.2f);

            // Target ring and core share the target point; e.g. radius 100 gives a ring up to 100
            // and a 22-unit core, while the reach ring is centred on the caster.
            Circle(ring, point, radius * pulse, width * 1.25f);
            Circle(reachRing, caster.position, reach, width * 0.8f);
            Circle(cross, point, radius * 0.22f, width);
        }

        void Circle(LineRenderer line, Vector3 centre, float r, float width)
        {
            if (line == null)
            {
                return;
            }

            line.widthMultiplier = width;

            if (line.positionCount != Segments)
            {
                line.positionCount = Segments;
            }

            for (int i = 0; i < Segments; i++)
            {
                // Every vertex takes the centre's height, so the circle is flat and does not
                // follow uneven terrain.
                float a = i * Mathf.PI * 2f / Segments;
                Vector3 p = centre + new Vector3(Mathf.Cos(a) * r, 0f, Mathf.Sin(a) * r);
                line.SetPosition(i, Lift(p));
            }
        }

        static Vector3 Lift(Vector3 p)
        {
            // Raised 2 units so the flat circle sits just above the height it was sampled at.
            return new Vector3(p.x, p.y + 2f, p.z);
        }
    }
}
