using UnityEngine;

namespace RanUnityClient.World
{
    /// Carries an effect between its source and its target for as long as it is armed.
    public sealed class RanEffectTravel : MonoBehaviour
    {
        // EFF_CFG_* bits of the group's flag.
        public const uint CfgTargetLine = 0x200;
        public const uint CfgTargetPos  = 0x2000;
        public const uint CfgTargetId   = 0x4000;
        public const uint CfgAverage    = 0x1000000; // linear progress
        public const uint CfgSlowFast   = 0x2000000; // x := x*x*x
        public const uint CfgFastSlow   = 0x4000000; // x := 1 - (1-x)^3

        [Tooltip("The group's m_dwFlag, as the .egp stores it.")]
        public uint Flag;
        [Tooltip("m_fGLifeTime of the m_bMoveObj node - how long the crossing takes.")]
        public float FlightTime;
        [Tooltip("m_fGBeginTime of that node - AVERAGE measures its progress from here.")]
        public float BeginTime;

        Vector3 launch;
        Vector3 targetPoint;
        Transform target;
        float age;
        bool armed;

        public bool OutDirect, AutoMove;
        public Vector3 StartPos, Direct;
        public float OutScale = 1f;
        public Quaternion OutRotate = Quaternion.identity;

        /// <summary>
        /// Flies needs the target-position bit plus an easing bit. When both Flies and Follows
        /// hold, Apply uses Flies.
        /// </summary>
        public bool Flies => (Flag & CfgTargetPos) != 0 && (Flag & (CfgAverage | CfgSlowFast | CfgFastSlow)) != 0;
        public bool Follows => (Flag & (CfgTargetLine | CfgTargetId)) != 0;

        /// The fly delta for the current frame while the crossing is under way.
        public Vector3 GDelta { get; private set; }

        /// Where the effect is heading, following the target while it has one.
        public Vector3 TargetPos { get; private set; }

        public void Launch(Vector3 from, Vector3 to, Transform follow)
        {
            launch = from;
            targetPoint = to;
            target = follow;
            age = 0f;
            armed = true;
            GDelta = Vector3.zero;
            TargetPos = to;
            // Travelling or following effects start at the source; anything else appears at the
            // target at once.
            transform.position = Flies || Follows ? from : to;
            Apply();
        }

        /// Stop chasing the target.
        public void Disarm() { armed = false; age = 0f; target = null; GDelta = Vector3.zero; }

        void Update()
        {
            if (!armed) return;
            age += Time.deltaTime;
            Apply();
        }

        void Apply()
        {
            var p = targetPoint;
            // The stored point's height is kept, and only x and z follow the target.
            if (target != null) { float y = p.y; p = target.position; p.y = y; }
            TargetPos = p;

            if (Flies)
            {
                MoveDelta(p);
                // Lerp, not Slerp: linear speed along the chord.
                transform.position = Vector3.LerpUnclamped(launch, p, Progress());
            }
            else if (Follows)
            {
                transform.position = p;
            }
        }


        float Progress()
        {
            float lifetime = FlightTime;
            if (lifetime <= 0f) return 0f;
            // AVERAGE counts from BeginTime; the other curves count from launch. Example: lifetime
            // 2, BeginTime 0.5 and age 1.5 give 0.5.
            if ((Flag & CfgAverage) != 0) return Mathf.Clamp01((age - BeginTime) / lifetime);
            // Example: age 1 of lifetime 2 gives 0.5³ = 0.125.
            if ((Flag & CfgSlowFast) != 0) { float t = Mathf.Clamp01(age / lifetime); return t * t * t; }
            // Example: age 0.5 of lifetime 2 gives t 0.75 and progress 1 - 0.421875 ≈ 0.58.
            if ((Flag & CfgFastSlow) != 0) { float t = Mathf.Clamp01((lifetime - age) / lifetime); return 1f - t * t * t; }
            // With no easing bit the effect stays at the launch point.
            return 0f;
        }

        // Within the crossing window: the fly delta, per second of flight under AVERAGE.
        void MoveDelta(Vector3 destination)
        {
            float lifetime = FlightTime;
            // Outside the window GDelta keeps its last value; only Launch and Disarm reset it.
            if (lifetime <= 0f || age <= BeginTime || age >= BeginTime + lifetime) return;
            // Under AVERAGE this is a rate per second. Otherwise it is the whole offset from
            // launch.
            GDelta = (Flag & CfgAverage) != 0 ? (destination - launch) / lifetime : destination - launch;
        }
    }
}
