using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// An `EFF_SPIN` node. Every frame it turns its transform about its local X, Y and Z
    /// axes at the stored rates and drifts it by its velocity, both starting after the
    /// begin time, on top of the pose it had when enabled.
    /// </summary>
    public sealed class RanSpinEffect : MonoBehaviour
    {
        /// <summary>USERANDROTATE, a random fixed start angle on every axis.</summary>
        public const uint UseRandRotate = 1u;

        /// <summary>m_fRotateAngelX/Y/Z - RADIANS per second, exactly as the .egp stores them.</summary>
        [Tooltip("m_fRotateAngelX/Y/Z - RADIANS per second, exactly as the .egp stores them.")]
        public Vector3 SpinRates;

        /// <summary>m_vVelocity - drift in the node's own space, units per second.</summary>
        [Tooltip("m_vVelocity - drift in the node's own space, units per second.")]
        public Vector3 Velocity;

        /// <summary>m_fGBeginTime - the spin and the drift do not start before this.</summary>
        [Tooltip("m_fGBeginTime - the spin and the drift do not start before this.")]
        public float BeginTime;

        /// <summary>m_dwFlag - only USERANDROTATE is read here.</summary>
        [Tooltip("m_dwFlag - only USERANDROTATE is read here.")]
        public uint Flag;

        float phase;
        Vector3 setting;
        Vector3 basePosition;
        Quaternion baseRotation;
        float age;

        void OnEnable()
        {
            // A random phase of 0..3.5 radians keeps spinners enabled together from
            // turning in lockstep.
            phase = Random.Range(0, 36) * 0.1f;
            // Three fixed angles of 0 to 3.13 radians (whole ints 0..313 over 100). They are
            // rolled again on every enable and used only with USERANDROTATE.
            setting = new Vector3(Random.Range(0, 314) / 100f, Random.Range(0, 314) / 100f, Random.Range(0, 314) / 100f);
            age = 0f;
            // The pose is captured on enable. Re-enabling starts from the current pose, which
            // already carries the earlier spin and drift.
            basePosition = transform.localPosition;
            baseRotation = transform.localRotation;
        }

        void Update()
        {
            age += Time.deltaTime;
            float t = age - BeginTime;
            // Before BeginTime, t stays 0: the node sits at its base position, and any spinning
            // axis holds just its phase angle.
            if (t < 0f) t = 0f;

            // The drift is linear. Velocity (1,0,0) at t = 2 puts the node at base + (2,0,0).
            transform.localPosition = Velocity.sqrMagnitude > 0f
                ? basePosition + Velocity * t
                : basePosition;

            // An axis with a rate of 0 adds no turn at all, not even the phase. Rates are radians,
            // converted for AngleAxis: rate 1.5, t = 2, phase 0.3 gives 3.3 rad, about 189
            // degrees.
            Quaternion rotation = Quaternion.identity;
            // Applied in X, Y, Z order.
            if (SpinRates.x != 0f) rotation = Quaternion.AngleAxis((t * SpinRates.x + phase) * Mathf.Rad2Deg, Vector3.right);
            if (SpinRates.y != 0f) rotation = rotation * Quaternion.AngleAxis((t * SpinRates.y + phase) * Mathf.Rad2Deg, Vector3.up);
            if (SpinRates.z != 0f) rotation = rotation * Quaternion.AngleAxis((t * SpinRates.z + phase) * Mathf.Rad2Deg, Vector3.forward);
            // The random angles come after the spin, so they are measured in the already-turned
            // frame.
            if ((Flag & UseRandRotate) != 0)
            {
                rotation = rotation * Quaternion.AngleAxis(setting.x * Mathf.Rad2Deg, Vector3.right);
                rotation = rotation * Quaternion.AngleAxis(setting.y * Mathf.Rad2Deg, Vector3.up);
                rotation = rotation * Quaternion.AngleAxis(setting.z * Mathf.Rad2Deg, Vector3.forward);
            }
            // The order matters: swapping the operands changes which frame the spin axes are taken
            // in.
            transform.localRotation = rotation * baseRotation;
        }
    }
}
