/*
 * Moves the node away from the local position captured in Awake each frame. Velocity is integrated
 * into an offset, gravity into velocity, and gravity itself moves linearly from GravityStart
 * toward GravityEnd. Restart, run on every enable, puts the node back at that origin with the
 * starting values.
 */
using UnityEngine;

namespace RanUnityClient.World
{
    /// Walks an emitter node's own transform: Velocity is accumulated into position and
    /// gravity starts at GravityStart, reaching GravityEnd once LifeTime has passed.
    public sealed class RanEmitterDrift : MonoBehaviour
    {
        [Tooltip("m_fGLifeTime - the span the gravity walk is spread over. The drift itself does not stop here; only the walk's rate is derived from it.")]
        public float   LifeTime = 1f;
        [Tooltip("m_vGVelocity - the emitter's starting velocity, local units per second.")]
        public Vector3 Velocity;
        [Tooltip("m_vGGravityStart - the emitter's acceleration at t = 0.")]
        public Vector3 GravityStart;
        [Tooltip("m_vGGravityEnd - what that acceleration walks to over LifeTime.")]
        public Vector3 GravityEnd;

        [Tooltip("EFF_CFG_NEVERDIE: the group restarts forever, so the drift restarts with it.")]
        public bool NeverDie;

        Vector3 origin;
        Vector3 location;
        Vector3 velocity;
        Vector3 gravity;
        float   age;

        void Awake() => origin = transform.localPosition;

        void OnEnable() => Restart();

        public void Restart()
        {
            location = Vector3.zero;
            velocity = Velocity;
            gravity = GravityStart;
            age = 0f;
            transform.localPosition = origin;
        }

        void Update()
        {
            float dt = Time.deltaTime;
            if (dt <= 0f) return;

            age += dt;
            // Once age reaches LifeTime, the node freezes where it is unless NeverDie restarts it
            // at the origin. A LifeTime of zero or less never ends and keeps gravity constant.
            if (LifeTime > 0f && age >= LifeTime)
            {
                if (!NeverDie) return;
                Restart();
                return;
            }

            // LifeTime 2 with GravityStart (0,0,0) and GravityEnd (0,-4,0) changes gravity by
            // (0,-2,0) per second.
            Vector3 change = LifeTime > 0f ? (GravityEnd - GravityStart) / LifeTime : Vector3.zero;

            location += velocity * dt;
            velocity += gravity * dt;
            gravity  += change * dt;

            transform.localPosition = origin + location;
        }
    }
}
