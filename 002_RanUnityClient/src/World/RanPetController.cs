using System.Collections.Generic;
using UnityEngine;
using RanUnityClient.Network;
using RanUnityClient.UI.Hud;

namespace RanUnityClient.World
{
    //  own pet ~ the state machine

    /// <summary>
    /// RanPetController.cs — the LOCAL owner's pet.
    ///
    /// Drives the owner's own crow through the <see cref="RanPetView"/> on the same object.
    /// </summary>
    public sealed class RanPetController : MonoBehaviour
    {
        private RanPetView view;
        private Transform owner;

        // outbound pacing, one timer for every send
        private float nextSend;

        /// <summary>
        /// The pickup scan runs only once this exceeds PickupInterval.
        /// </summary>
        private float pickupTimer;
        /// <summary>
        /// 0 means no drop is cached. Non-zero ids come from NearestDropForPet.
        /// </summary>
        private int pickupDropId;
        private Vector3 lastSentTarget;
        private float idleTimer;

        /// <summary>idle cadence: a random funny act every N seconds.</summary>
        private const float FunnyEvery = 6f;

        // pickups are only gathered while the pet is within this distance of the owner
        private const float PetLeash = 120f;

        private void Awake()
        {
            view = GetComponent<RanPetView>();
        }

        /// <summary>
        /// Found lazily by tag, then by the two names. Cached until the object is destroyed.
        /// </summary>
        private Transform Owner
        {
            get
            {
                if (owner == null)
                {
                    var go = GameObject.FindWithTag("Player")
                          ?? GameObject.Find("PlayerCharacter")
                          ?? GameObject.Find("Player");
                    owner = go != null ? go.transform : null;
                }
                return owner;
            }
        }

        private const float PickupInterval = 1.0f;
        private const float PickupSearch   = 50f;
        private const float PickupReach    = 6f;
        private const float ResendInterval = 0.4f;

        private void Update()
        {
            // Acts only for the pet whose GaeaId is this client's own pet.
            if (view == null || !RanPetClient.HasPet || RanPetClient.PetGaeaId != view.GaeaId) return;
            var own = Owner;
            if (own == null) return;

            float now = Time.time;
            Vector3 pos = transform.position;
            Vector3 opos = own.position;
            // d points from the owner to the pet on the ground plane. odist is its length.
            Vector3 d = pos - opos;         d.y = 0f;
            float odist = d.magnitude;

            // sFollowPos = pet - owner, y zeroed
            // pet wants a pickup AND is within the leash
            if (RanPetClient.AnyPickupSkill && RanGroundDrops.Instance != null && odist < PetLeash)
            {
                // The pickup branch runs only with a pickup skill, a drop manager, and the pet
                // within 120 of the owner.
                pickupTimer += Time.deltaTime;
                // initial scan, or the cached drop was taken
                if (pickupDropId == 0 && pickupTimer > PickupInterval)
                {
                    // At most one scan per second while nothing is cached.
                    int id = RanGroundDrops.Instance.NearestDropForPet(RanPetClient.PickupFlags, pos, PickupSearch, out Vector3 dp);
                    if (id != 0)
                    {
                        pickupDropId = id;
                        view.GoTo(dp, true);
                        // Flag 3 sets bit 0, which remote views read as run.
                        SendGoto(dp, 3);
                    }
                }
                if (pickupDropId != 0)
                {
                    Vector3 dr = view.Target - pos; dr.y = 0f;
                    if (!view.Moving || dr.magnitude < PickupReach)
                    {
                        // a drop the Q-box option blocks is not picked up; the
                        // cached drop is released either way and the scan resumes
                        if (!RanQBoxOption.BlocksPickup(pickupDropId, out _))
                            WorldNet.Instance?.SendPickupItem(pickupDropId, true);
                        // The cached drop is released whether or not a pickup was sent, and the
                        // scan timer restarts.
                        pickupDropId = 0;
                        pickupTimer = 0f;
                        SendStop(pos, 0);
                        view.Stop(pos);
                    }
                    // While a pickup is cached, the follow logic below is skipped.
                    return;
                }
            }
            else
            {
                // no pickup skill or out of the leash: drop the cached pickup
                pickupDropId = 0;
            }

            // gate 40, run beyond 60; follow point 20 from the owner on the pet's side
            if (odist > 40f)
            {
                // The follow gate is 40 and running starts beyond 60. At 50 the pet walks, and at
                // 70 it runs, to 20 from the owner. If the pet sits on the owner it falls back
                // behind them.
                Vector3 dir = odist > 0.01f ? d / odist : -own.forward;
                Vector3 goal = opos + dir * 20f;
                bool run = odist > 60f;
                view.GoTo(goal, run);

                // do not flood the bus; resend is paced, and goes out after a stop
                // or when the goal has moved
                if (now >= nextSend)
                {
                    // A resend needs ResendInterval to pass, plus either a stop since the last
                    // goto or a goal that moved more than 2 units (4 squared).
                    if (stoppedSent || (goal - lastSentTarget).sqrMagnitude > 4f)
                    {
                        SendGoto(goal, run ? 5 : 0);
                        stoppedSent = false;
                    }
                }
            }
            else if (!view.Moving && !stoppedSent)
            {
                // arrived: send the stop once
                SendStop(pos, 0);
            }
            else if (!view.Moving && !RanPetClient.Sad && !RanPetClient.IsHungry)
            {
                // Idle acts only after the stop has gone out, and never while sad or hungry.
                idleTimer += Time.deltaTime;
                if (idleTimer > FunnyEvery)
                {
                    idleTimer = 0f;
                    // The upper bound is exclusive, so act is 1–3, the range PlayFunny keeps.
                    int act = UnityEngine.Random.Range(1, 4);
                    view.PlayFunny(act);
                    RanPetClient.SendFunny(act);
                }
            }

            // Any movement restarts the idle countdown.
            if (view.Moving)
            {
                idleTimer = 0f;
                return;
            }
            if (view.Moving && odist <= 20f)
            {
                view.Stop(pos);
                SendStop(pos, 0);
            }
        }

        /// <summary>
        /// The current position is sent as the departure point. Every send also moves the shared
        /// pacing timer.
        /// </summary>
        private void SendGoto(Vector3 target, int flags)
        {
            RanPetClient.SendGoto(transform.position, target, flags);
            lastSentTarget = target;
            nextSend = Time.time + ResendInterval;
            stoppedSent = false;
        }

        private void SendStop(Vector3 at, int flags)
        {
            RanPetClient.SendStop(at, flags);
            stoppedSent = true;
            nextSend = Time.time + ResendInterval;
        }

        /// <summary>
        /// Starts true, so no stop is sent before the first goto.
        /// </summary>
        private bool stoppedSent = true;
        private readonly List<int> pending = new List<int>();    // own-sent moves awaiting ack
    }

    /// <summary>
    /// RanPickup.cs — picks up the nearest ground drop for the local player
    /// within SearchRange.  Returns false when there is nothing to send.
    /// </summary>
    public static class RanPickup
    {
        /// <summary>
        /// Truncated to an int before dividing by three. A rate of 1 gives 100, and 1.5 gives 150.
        /// </summary>
        public static float SearchRange => (int)(RanBuffClient.ViewRangeRate * 300f) * 0.33333334f;

        public static bool PickUpNearest()
        {
            if (RanBuffClient.ControlLost)    // cannot act while non-controllable
            {
                RanHudMobile.Instance?.ShowNotice(Tr.T("ถูกควบคุมอยู่ เก็บของไม่ได้"));
                return false;
            }
            var drops = RanGroundDrops.Instance;
            if (drops == null) return false;
            var from = PlayerPosition();
            if (from == null) return false;
            // 0 means no drop is in range.
            int dropId = drops.NearestDrop(from.Value, SearchRange, out _);
            if (dropId == 0)
            {
                RanHudMobile.Instance?.ShowNotice(Tr.T("ไม่มีไอเทมให้เก็บในระยะ"));
                return false;
            }
            // Q-BOX GATE: the declined gather says WHY and sends no packet.
            if (RanQBoxOption.BlocksPickup(dropId, out var reason))
            {
                // A blocked pickup shows its reason and sends no packet.
                RanHudMobile.Instance?.ShowNotice(reason);
                return false;
            }
            WorldNet.Instance?.SendPickupItem(dropId);
            return true;
        }

        /// <summary>
        /// Tries the Player tag first, then any CombatController. Null means no pickup is
        /// attempted.
        /// </summary>
        private static Vector3? PlayerPosition()
        {
            var go = GameObject.FindGameObjectWithTag("Player");
            if (go != null) return go.transform.position;
            var combat = Object.FindAnyObjectByType<CombatController>();
            return combat != null ? combat.transform.position : (Vector3?)null;
        }
    }
}
