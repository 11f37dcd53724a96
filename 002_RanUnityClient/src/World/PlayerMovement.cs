using System.Collections.Generic;
using RanUnityClient.Network;
using UnityEngine;
using UnityEngine.InputSystem;

namespace RanUnityClient.World
{
    /// <summary>
    /// Moves the own character. Three things give it a way to go: the stick (the player
    /// steering), a destination (the player's own walk order, a chase the combat or the quest
    /// walker asks for, or a walk the server orders while dominated), and a push or pull from a
    /// skill. On a navigation mesh the way is routed across its cells and every step slides along
    /// its walls; without one the character goes straight and stands on the ground layer.
    /// </summary>
    public sealed class PlayerMovement : MonoBehaviour
    {
        /// <summary>The run speed the remote view assumes too; walking is the gait ratio of it.</summary>
        const float BaseRunSpeed = 48f;
        const float WalkRatio = 0.42307696f;
        const float StickDeadZone = 0.1f;
        const float TurnRate = 15f;

        enum Order { None, Chase, Walk, Dominated }

        public static PlayerMovement LocalPlayer { get; private set; }

        /// <summary>The gait sent with each position report: the own character's when there is one.</summary>
        public static bool ReportedRunning => LocalPlayer != null ? LocalPlayer.running : RanMoveMode.Running;

        public Animator Animator { get; private set; }
        public RanNavMesh NavMesh { get; private set; }
        public int NavCell { get; private set; } = -1;
        /// <summary>How near a destination counts as there.</summary>
        public float ArrivalRadius { get; private set; } = 2f;
        /// <summary>The stick, as the touch controls set it each frame (magnitude up to 1).</summary>
        public Vector2 JoystickInput { get; set; }
        /// <summary>True when the last route asked for could not be found on the mesh.</summary>
        public bool LastRouteFailed { get; private set; }

        public bool HasDestination => order != Order.None;
        public bool IsChasing => order == Order.Chase;
        public bool IsPlayerSteering => steering;
        public bool IsPlayerMoving => steering || order == Order.Walk;
        public bool IsPushed => Time.time < pushUntil;

        /// <summary>Running speed now: buffs (within their limits) and the item and vehicle rates apply.</summary>
        public float RunSpeed
        {
            get
            {
                var (low, high) = RanBuffClient.MoveVeloLimits;
                return BaseRunSpeed * Mathf.Clamp(RanBuffClient.MoveRate, low, high) * RanVehicleClient.SpeedMultiplier;
            }
        }

        Transform cameraTransform;
        int groundMask = ~0;
        float probe = 20f;

        Order order;
        Vector3 destination;
        float stopAt;
        readonly RanNavPath path = new RanNavPath();
        bool routed;
        int vantage, waypoint;

        bool steering, running;
        float animSpeed;

        Vector3 pushTo;
        float pushSpeed, pushUntil = -1f;

        bool blocked;
        Vector3 blockedAt, blockedFrom;

        readonly Dictionary<string, bool> hasParam = new Dictionary<string, bool>();
        RuntimeAnimatorController paramsOf;

        void OnEnable() { LocalPlayer = this; }

        void OnDisable() { if (LocalPlayer == this) LocalPlayer = null; }

        public void SetAnimator(Animator animator) { Animator = animator; }

        public void SetCamera(Transform cam) { cameraTransform = cam; }

        public void SetGroundMask(int mask) { groundMask = mask; }

        /// <summary>Sizes what depends on the body: the arrival radius and the ground probe.</summary>
        public void ScaleTo(float height)
        {
            if (height <= 0f) return;
            ArrivalRadius = Mathf.Max(1f, height * 0.1f);
            probe = height;
        }

        /// <summary>Puts the character on the mesh at the nearest walkable point to <paramref name="at"/>.</summary>
        public void SetNavMesh(RanNavMesh mesh, Vector3 at)
        {
            NavMesh = mesh;
            NavCell = -1;
            routed = false;
            if (mesh == null) return;
            transform.position = mesh.SnapToMesh(at, out int cell);
            NavCell = cell;
            if (order != Order.None) Route();
        }

        /// <summary>The weapon is out: the rig's InCombat flag follows.</summary>
        public void SetCombatMode(bool drawn)
        {
            if (HasParam("InCombat")) Animator.SetBool("InCombat", drawn);
        }

        /// <summary>A chase: goes to within <paramref name="stop"/> of the point, by the mesh's route.</summary>
        public void MoveTo(Vector3 point, float stop = 0f) => Go(Order.Chase, point, stop);

        /// <summary>The player's own walk order (map click, a search result).</summary>
        public void WalkTo(Vector3 point, float stop = 0f) => Go(Order.Walk, point, stop);

        /// <summary>The server walks the dominated character; the stick has no say meanwhile.</summary>
        public void BeginDominatedWalk(Vector3 point) => Go(Order.Dominated, point, 0f);

        /// <summary>Stands still: every destination is dropped.</summary>
        public void HoldPosition() { order = Order.None; routed = false; }

        /// <summary>Drops a chase only; the player's own walk goes on.</summary>
        public void StopChase() { if (order == Order.Chase) HoldPosition(); }

        /// <summary>A skill carries the character: a jump puts it there at once, otherwise it is
        /// dragged at <paramref name="speed"/> (at least 1) with half a second to spare.</summary>
        public void BeginPushPull(Vector3 to, float speed, bool jump)
        {
            HoldPosition();
            if (jump)
            {
                Place(to);
                pushUntil = -1f;
                return;
            }
            pushTo = to;
            pushSpeed = Mathf.Max(1f, speed);
            pushUntil = Time.time + Vector3.Distance(transform.position, to) / pushSpeed + 0.5f;
        }

        /// <summary>The server refused a swing at this point as blocked: no clear shot is claimed
        /// toward it until the character has moved.</summary>
        public void NoteServerBlocked(Vector3 at)
        {
            blocked = true;
            blockedAt = at;
            blockedFrom = transform.position;
        }

        /// <summary>A straight line to the point stays on the walkable mesh (always, without a mesh).</summary>
        public bool HasClearShot(Vector3 target)
        {
            if (blocked)
            {
                if (Flat(transform.position - blockedFrom) > ArrivalRadius) blocked = false;
                else if (Flat(target - blockedAt) <= ArrivalRadius * 2f) return false;
            }
            if (NavMesh == null) return true;
            int from = NavMesh.IsValidCell(NavCell) ? NavCell : NavMesh.FindClosestCell(transform.position);
            return NavMesh.LineOfSightTest(from, transform.position, NavMesh.FindClosestCell(target), target);
        }

        void Go(Order kind, Vector3 point, float stop)
        {
            // A chase re-asked every frame toward a target that barely moved keeps its route.
            bool same = order == kind && routed && Flat(point - destination) <= ArrivalRadius;
            order = kind;
            destination = point;
            stopAt = Mathf.Max(0f, stop);
            if (!same) Route();
        }

        /// <summary>Plans the way to the destination: straight when the mesh allows the line (or
        /// there is no mesh), else the mesh's route with its corners cut where sight allows.</summary>
        void Route()
        {
            routed = true;
            vantage = waypoint = 0;
            path.Clear();
            LastRouteFailed = false;
            if (NavMesh == null) return;
            Vector3 here = transform.position;
            int from = NavMesh.IsValidCell(NavCell) ? NavCell : NavMesh.FindClosestCell(here);
            Vector3 goal = NavMesh.SnapToMesh(destination, out int to);
            if (NavMesh.LineOfSightTest(from, here, to, goal)) return;
            if (!NavMesh.BuildNavigationPath(path, from, here, to, goal))
            {
                path.Clear();
                LastRouteFailed = true;
                order = Order.None;
                routed = false;
                return;
            }
            waypoint = path.GetFurthestVisibleWayPoint(0);
        }

        /// <summary>WASD and the arrows steer as the stick does, except in the classic mode (where they
        /// are hotkeys) and while a text field takes the typing.</summary>
        static Vector2 KeyStick()
        {
            var kb = Keyboard.current;
            if (kb == null || RanControlMode.IsClassic || RanUnityClient.UI.Hud.RanHotkeys.TypingIntoUi()) return Vector2.zero;
            bool Down(Key a, Key b) => kb[a].isPressed || kb[b].isPressed;
            var v = new Vector2((Down(Key.D, Key.RightArrow) ? 1f : 0f) - (Down(Key.A, Key.LeftArrow) ? 1f : 0f),
                                (Down(Key.W, Key.UpArrow) ? 1f : 0f) - (Down(Key.S, Key.DownArrow) ? 1f : 0f));
            return v.normalized;
        }

        void Update()
        {
            float dt = Time.deltaTime;
            Vector2 stick = JoystickInput.sqrMagnitude > 0f ? JoystickInput : KeyStick();
            bool controlled = RanBuffClient.ControlLost;
            steering = !controlled && !GameSession.IsDown && stick.magnitude > StickDeadZone;
            if (steering && order != Order.Dominated) HoldPosition();
            running = order != Order.Dominated && RanMoveMode.Running;

            Vector3 step = Vector3.zero;
            if (IsPushed)
            {
                Vector3 next = Vector3.MoveTowards(transform.position, pushTo, pushSpeed * dt);
                step = next - transform.position;
                if (Flat(pushTo - next) < 0.01f) pushUntil = -1f;
            }
            else if (!GameSession.IsDown && !RanBuffClient.IsStunned)
            {
                float speed = running ? RunSpeed : RunSpeed * WalkRatio;
                if (steering)
                {
                    // The stick is read against the camera's heading: up goes where the camera looks.
                    float yaw = cameraTransform != null ? cameraTransform.eulerAngles.y : 0f;
                    Vector3 dir = Quaternion.Euler(0f, yaw, 0f) * new Vector3(stick.x, 0f, stick.y);
                    step = dir.normalized * speed * dt;
                }
                else if (order != Order.None)
                {
                    step = StepToward(speed * dt);
                }
            }

            if (step.sqrMagnitude > 1e-8f)
            {
                Vector3 flat = new Vector3(step.x, 0f, step.z);
                if (!IsPushed && flat.sqrMagnitude > 1e-6f)
                    transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(flat.normalized, Vector3.up),
                        Mathf.Clamp01(TurnRate * dt));
                Place(transform.position + step);
            }
            Animate(step.sqrMagnitude > 1e-8f && !IsPushed, dt);
        }

        /// <summary>One frame's step along the route; the order ends on arrival.</summary>
        Vector3 StepToward(float distance)
        {
            Vector3 here = transform.position;
            // A hundredth of slack: the last step ends on the stop distance itself.
            float done = Mathf.Max(stopAt, ArrivalRadius) + 0.01f;
            if (Flat(destination - here) <= done) { HoldPosition(); return Vector3.zero; }
            Vector3 target = destination;
            if (path.Count > 0)
            {
                // A waypoint counts once stood on (each step ends on it), so the next one is
                // sought from where the route says; past the last one the destination is the target.
                while (waypoint < path.Count && Flat(path[waypoint].Position - here) <= 0.05f)
                {
                    vantage = waypoint;
                    waypoint = path.GetFurthestVisibleWayPoint(vantage);
                }
                if (waypoint < path.Count - 1) target = path[waypoint].Position;
            }
            Vector3 d = target - here;
            d.y = 0f;
            // The last step does not overshoot the stop distance.
            float left = target == destination ? Mathf.Max(0f, d.magnitude - stopAt) : d.magnitude;
            return d.sqrMagnitude < 1e-8f ? Vector3.zero : d.normalized * Mathf.Min(distance, left);
        }

        /// <summary>Sets the character at a point: onto the mesh, sliding along its walls, or onto
        /// the ground layer below.</summary>
        void Place(Vector3 wanted)
        {
            if (NavMesh != null)
            {
                if (!NavMesh.IsValidCell(NavCell))
                {
                    transform.position = NavMesh.SnapToMesh(transform.position, out int onto);
                    NavCell = onto;
                }
                Vector3 p = NavMesh.ResolveMotion(transform.position, NavCell, wanted, out int cell);
                NavCell = cell;
                transform.position = p;
                return;
            }
            if (Physics.Raycast(wanted + Vector3.up * probe, Vector3.down, out RaycastHit hit, probe * 3f, groundMask,
                    QueryTriggerInteraction.Ignore))
                wanted.y = hit.point.y;
            transform.position = wanted;
        }

        void Animate(bool moving, float dt)
        {
            // Walk shows as 0.5 and run as 1, eased at 7 a second, as the remote players do.
            float target = moving ? (running ? 1f : 0.5f) : 0f;
            animSpeed = Mathf.MoveTowards(animSpeed, target, dt * 7f);
            if (HasParam("Speed")) Animator.SetFloat("Speed", animSpeed);
        }

        bool HasParam(string name)
        {
            if (Animator == null || Animator.runtimeAnimatorController == null) return false;
            // A rig swap (mount, vehicle) brings other parameters.
            if (paramsOf != Animator.runtimeAnimatorController) { hasParam.Clear(); paramsOf = Animator.runtimeAnimatorController; }
            if (hasParam.TryGetValue(name, out bool has)) return has;
            has = false;
            foreach (AnimatorControllerParameter p in Animator.parameters)
                if (p.name == name) { has = true; break; }
            hasParam[name] = has;
            return has;
        }

        static float Flat(Vector3 v) => new Vector2(v.x, v.z).magnitude;
    }
}
