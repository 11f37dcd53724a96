/*
 * Tracks status-ailment visuals for each actor key (a character number, or a negative key for a
 * mob): effect objects kept in slots, animators frozen at speed 0, and a body colour tint applied
 * through property blocks. Apply records a slot and spawns effects via ShowBlow, then recomputes
 * the tint, then freezes the animator for types 2 and 3 until the age runs out. Cure, Forget and
 * Clear undo these pieces. A persistent Ticker object is created when something is first frozen or
 * tinted. Every quarter second it re-tints or untints, and every frame it resumes animators that
 * are due or whose actor is dead. All state is static, so it outlives scenes until Clear or Forget
 * drops it.
 */
using System;
using System.Collections.Generic;
using RanUnityClient.Network;
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// 상태이상 연출층: 타입별 이펙트를 붙이고, 2·3번 타입은 만기까지 애니메이터를 멈추고,
    /// 몸 렌더러의 머티리얼 색(_BaseColor/_Color)에 틴트를 곱한다 (MaterialPropertyBlock 사용, 풀리면 되돌린다).
    /// 키는 캐릭터 `chaNum`, 몹은 `-(gaeaId + 1)` 을 쓴다.
    /// </summary>
    public static class RanStateBlowVisual
    {
        /// <summary>
        /// Key to an animator held at speed 0 and the Time.time at which the Ticker resumes it;
        /// entries leave through Release, Clear or the Ticker.
        /// </summary>
        private static readonly Dictionary<int, Frozen> frozen = new Dictionary<int, Frozen>();
        /// <summary>
        /// Per key, an array of ShownSlots entries: slot 0 holds a type 1-5 blow, and slots 1-3
        /// hold types 6, 7 and 8.
        /// </summary>
        private static readonly Dictionary<int, ShownSlot[]> shown = new Dictionary<int, ShownSlot[]>();
        /// <summary>
        /// Renderers currently tinted per key, with the property blocks they had before tinting so
        /// Restore can put them back.
        /// </summary>
        private static readonly Dictionary<int, Tinted> tinted = new Dictionary<int, Tinted>();
        /// <summary>
        /// Property ids are looked up once; RefreshTint writes whichever of the two the material
        /// has.
        /// </summary>
        private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        private static readonly int ColorId = Shader.PropertyToID("_Color");

        /// <summary>
        /// Any gaeaId of 0 or more gives a negative key (0 → -1, 7 → -8); AnimatorOf and IsDead
        /// treat negative keys as mobs and invert them with -key - 1.
        /// </summary>
        private static int MobKey(int gaeaId)
        {
            return -(gaeaId + 1);
        }

        public static void ApplyToMob(int gaeaId, int blowType, float age)
        {
            Apply(MobKey(gaeaId), blowType, age);
        }

        /// 몹의 애니메이터가 지금 멈춰 있나.
        public static bool IsMobFrozen(int gaeaId)
        {
            return frozen.ContainsKey(MobKey(gaeaId));
        }

        /// 치료 플래그를 몹에 적용한다.
        public static void CureMob(int gaeaId, int cureFlag)
        {
            Cure(MobKey(gaeaId), cureFlag);
        }

        /// 치료의 시각 쪽: 걸린 타입의 장애 묶음(`RanStateBlow.DisorderOf`)이 `cureFlag` 와 겹치는 슬롯을 걷어내고,
        /// 0번 슬롯이면 멈춤도 푼 뒤 틴트를 다시 맞춘다.
        public static void Cure(int chaNum, int cureFlag)
        {
            // A zero flag overlaps no disorder bits, so nothing could be cured.
            if (cureFlag == 0)
            {
                return;
            }
            ShownSlot[] slots;
            if (!shown.TryGetValue(chaNum, out slots))
            {
                return;
            }
            for (int i = 0; i < slots.Length; i++)
            {
                // Empty slots, and slots whose disorder bits share nothing with cureFlag, are
                // kept.
                if (slots[i].Type == 0 || (RanStateBlow.DisorderOf(slots[i].Type) & cureFlag) == 0)
                {
                    continue;
                }
                if (slots[i].Held != null)
                {
                    UnityEngine.Object.Destroy(slots[i].Held);
                }
                // Slot 0 holds the only blow types that can freeze, so curing it also resumes the
                // animator.
                if (i == 0)
                {
                    Release(chaNum);
                }
                slots[i] = new ShownSlot();
            }
            // The tint may now come from a remaining slot, or be removed entirely.
            RefreshTint(chaNum);
        }

        /// <summary>
        /// ShowBlow runs first so that WantedTint in RefreshTint already sees the new slot.
        /// </summary>
        public static void Apply(int chaNum, int blowType, float age)
        {
            ShowBlow(chaNum, blowType, age);
            RefreshTint(chaNum);
            // Types 6-8 and invalid types leave any existing freeze alone.
            if (blowType <= 0 || blowType > 5)
            {
                return;
            }
            // A new 1-5 blow replaces the old one in slot 0, so an earlier freeze ends here even
            // if the new type does not freeze.
            Release(chaNum);
            if (age <= 0f)
            {
                return;
            }
            if (blowType != 2 && blowType != 3)
            {
                return;
            }
            Animator animator = AnimatorOf(chaNum);
            if (animator == null)
            {
                return;
            }
            // The Ticker keeps re-setting speed 0 until Until; for example, age 3 applied at time
            // 10 resumes at the first frame at or after 13.
            animator.speed = 0f;
            frozen[chaNum] = new Frozen { Anim = animator, Until = Time.time + age };
            Ticker.Ensure();
        }

        /// 켜진 상태이상을 슬롯에 기록하고 이펙트를 붙인다. 1~5번 타입은 0번 슬롯을 쓰며 모든 슬롯을 비우고,
        /// 6~8번 타입은 제 슬롯만 갈아 끼운다. 붙인 이펙트는 `age` 뒤에 사라진다.
        private static void ShowBlow(int chaNum, int blowType, float age)
        {
            // A zero or negative age records nothing, so it also clears no earlier slots.
            if (blowType <= 0 || blowType > 8 || age <= 0f)
            {
                return;
            }
            ShownSlot[] slots;
            if (!shown.TryGetValue(chaNum, out slots))
            {
                shown[chaNum] = slots = new ShownSlot[ShownSlots];
            }
            // Types 1-5 map to 0, 6 to 1, 7 to 2 and 8 to 3, which exactly fills the ShownSlots
            // array.
            int slot = blowType <= 5 ? 0 : blowType - 5;
            // A type 1-5 blow wipes every slot, including any 6-8 effects still showing.
            if (blowType <= 5)
            {
                for (int i = 0; i < slots.Length; i++)
                {
                    if (slots[i].Held != null)
                    {
                        UnityEngine.Object.Destroy(slots[i].Held);
                    }
                    slots[i] = new ShownSlot();
                }
            }
            else if (slots[slot].Held != null)
            {
                UnityEngine.Object.Destroy(slots[slot].Held);
            }
            // The slot is recorded before checking for fx and the animator, so tint and cure still
            // see the blow when there is no body to attach an effect to.
            slots[slot] = new ShownSlot { Type = blowType, Until = Time.time + age };
            RanSkillEffects fx = RanSkillEffects.Instance;
            Animator animator = AnimatorOf(chaNum);
            if (fx == null || animator == null)
            {
                return;
            }
            Transform root = animator.transform;
            string held = RanCharEffects.BlowEffect(blowType);
            if (!string.IsNullOrEmpty(held))
            {
                GameObject e = fx.SpawnHeld(held, root.position, root, null);
                if (e != null)
                {
                    // The delayed destroy removes the effect at expiry; after that, Held compares
                    // equal to null, so later Destroy calls skip it.
                    UnityEngine.Object.Destroy(e, age);
                    slots[slot].Held = e;
                }
            }
            string body = RanCharEffects.BlowBodyEffect(blowType);
            if (!string.IsNullOrEmpty(body))
            {
                // The one-shot body effect is not stored in the slot, so Cure and Forget cannot
                // remove it.
                fx.SpawnOneShot(body, root.position, root);
            }
        }

        /// 지금 곱할 타입 — 만료되지 않은 슬롯 중 틴트가 있는 첫 타입, 없으면 0.
        private static int WantedTint(int key)
        {
            // Slot order is priority: slot 0 beats 6, 7 and 8. Expired slots are skipped but not
            // cleared; for example, if slot 0 has expired and slot 2 holds type 7 with a tint, the
            // result is 7.
            ShownSlot[] slots;
            if (!shown.TryGetValue(key, out slots))
            {
                return 0;
            }
            for (int i = 0; i < slots.Length; i++)
            {
                int t = slots[i].Type;
                if (t == 0 || Time.time >= slots[i].Until)
                {
                    continue;
                }
                if (RanStateBlow.TintOf(t).HasValue)
                {
                    return t;
                }
            }
            return 0;
        }

        /// <summary>
        /// Does nothing when the wanted type already matches and every tinted renderer still
        /// exists. Otherwise it restores the old blocks and tints afresh. Errors are only logged,
        /// so Apply, Cure and the Ticker carry on.
        /// </summary>
        private static void RefreshTint(int key)
        {
            try
            {
                int wanted = WantedTint(key);
                Tinted cur;
                tinted.TryGetValue(key, out cur);
                // AnyGone catches a rebuilt body: destroyed renderers compare equal to null, so
                // the new renderers get tinted.
                if (cur != null && cur.Type == wanted && !AnyGone(cur))
                {
                    return;
                }
                if (cur != null)
                {
                    Restore(cur);
                    tinted.Remove(key);
                }
                if (wanted == 0)
                {
                    return;
                }
                Animator animator = AnimatorOf(key);
                if (animator == null)
                {
                    return;
                }
                // WantedTint returns only types whose TintOf has a value, so .Value does not throw
                // here.
                Color mul = RanStateBlow.TintOf(wanted).Value;
                List<Renderer> rs = new List<Renderer>();
                // Passing false skips inactive children.
                Renderer[] all = animator.GetComponentsInChildren<Renderer>(false);
                for (int i = 0; i < all.Length; i++)
                {
                    if (IsBodyRenderer(all[i]))
                    {
                        rs.Add(all[i]);
                    }
                }
                if (rs.Count == 0)
                {
                    return;
                }
                cur = new Tinted { Type = wanted, Rs = rs.ToArray(), Saved = new MaterialPropertyBlock[rs.Count] };
                if (scratch == null)
                {
                    scratch = new MaterialPropertyBlock();
                }
                for (int i = 0; i < cur.Rs.Length; i++)
                {
                    Renderer r = cur.Rs[i];
                    // Captured before any change; Restore puts exactly this block back.
                    MaterialPropertyBlock saved = new MaterialPropertyBlock();
                    r.GetPropertyBlock(saved);
                    cur.Saved[i] = saved;
                    Material mat = r.sharedMaterial;
                    // The colour is read from the shared material, not the current block, so
                    // re-tinting never compounds. For example, base (0.8, 0.8, 0.8) times a tint
                    // of (1, 0.5, 0.5) gives (0.8, 0.4, 0.4), with alpha kept.
                    Color baseColor = mat.HasProperty(BaseColorId) ? mat.GetColor(BaseColorId)
                        : mat.HasProperty(ColorId) ? mat.GetColor(ColorId) : Color.white;
                    Color tint = new Color(baseColor.r * mul.r, baseColor.g * mul.g, baseColor.b * mul.b, baseColor.a);
                    // Loading the renderer's current block first keeps its other per-renderer
                    // properties; only the colour entries are overwritten.
                    r.GetPropertyBlock(scratch);
                    if (mat.HasProperty(BaseColorId))
                    {
                        scratch.SetColor(BaseColorId, tint);
                    }
                    if (mat.HasProperty(ColorId))
                    {
                        scratch.SetColor(ColorId, tint);
                    }
                    r.SetPropertyBlock(scratch);
                }
                tinted[key] = cur;
                Ticker.Ensure();
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogWarning(string.Format("[StateBlow] tint {0}: {1}", key, e.Message));
            }
        }

        /// <summary>
        /// One buffer is reused for every renderer and refilled from each renderer before writing.
        /// </summary>
        private static MaterialPropertyBlock scratch;

        /// 파티클·트레일·라인 렌더러와 캐릭터/URP 셰이더가 아닌 렌더러는 틴트하지 않는다.
        private static bool IsBodyRenderer(Renderer r)
        {
            // These renderer types and non-body shaders are left out, so trails, lines and
            // particles keep their own colours.
            if (r == null || r is ParticleSystemRenderer || r is TrailRenderer || r is LineRenderer)
            {
                return false;
            }
            Material m = r.sharedMaterial;
            if (m == null || m.shader == null)
            {
                return false;
            }
            string s = m.shader.name;
            return s == "RAN/CharacterPiece" || s.StartsWith("Universal Render Pipeline/", StringComparison.Ordinal);
        }

        /// <summary>
        /// Destroyed Unity objects compare equal to null, so this detects a body that was removed
        /// or rebuilt.
        /// </summary>
        private static bool AnyGone(Tinted t)
        {
            for (int i = 0; i < t.Rs.Length; i++)
            {
                if (t.Rs[i] == null)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Destroyed renderers are skipped; the rest get their pre-tint block back.
        /// </summary>
        private static void Restore(Tinted t)
        {
            for (int i = 0; i < t.Rs.Length; i++)
            {
                if (t.Rs[i] != null)
                {
                    t.Rs[i].SetPropertyBlock(t.Saved[i]);
                }
            }
        }

        private static void Untint(int key)
        {
            Tinted cur;
            if (!tinted.TryGetValue(key, out cur))
            {
                return;
            }
            Restore(cur);
            tinted.Remove(key);
        }

        /// <summary>
        /// A negative key looks up a mob through WorldNet, the local character is the object tagged
        /// Player, and anything else is a remote player; each path returns null when its source is
        /// missing.
        /// </summary>
        private static Animator AnimatorOf(int chaNum)
        {
            if (chaNum < 0)
            {
                WorldNet wm = WorldNet.Instance;
                return wm == null ? null : wm.MobAnimator(-chaNum - 1);
            }
            if (chaNum == GameSession.ChaNum)
            {
                GameObject ing = GameObject.FindGameObjectWithTag("Player");
                return ing == null ? null : ing.GetComponentInChildren<Animator>();
            }
            RemotePlayer rp = RemotePlayerManager.Instance != null ? RemotePlayerManager.Instance.GetPlayer(chaNum) : null;
            return rp == null ? null : rp.CastAnimator;
        }

        /// <summary>
        /// Speed is set back to 1 rather than to a saved value.
        /// </summary>
        private static void Release(int chaNum)
        {
            Frozen fz;
            if (!frozen.TryGetValue(chaNum, out fz))
            {
                return;
            }
            if (fz.Anim != null)
            {
                fz.Anim.speed = 1f;
            }
            frozen.Remove(chaNum);
        }

        /// <summary>
        /// Resumes every animator, restores every tinted renderer and forgets all slots. It does
        /// not destroy slot effects; those still expire through their delayed Destroy.
        /// </summary>
        public static void Clear()
        {
            foreach (Frozen fz in frozen.Values)
            {
                if (fz.Anim != null)
                {
                    fz.Anim.speed = 1f;
                }
            }
            frozen.Clear();
            foreach (Tinted t in tinted.Values)
            {
                Restore(t);
            }
            tinted.Clear();
            shown.Clear();
        }

        /// 캐릭터가 사라질 때 붙인 이펙트·멈춤·틴트를 모두 걷어낸다.
        public static void Forget(int chaNum)
        {
            ShownSlot[] slots;
            if (shown.TryGetValue(chaNum, out slots))
            {
                for (int i = 0; i < slots.Length; i++)
                {
                    if (slots[i].Held != null)
                    {
                        UnityEngine.Object.Destroy(slots[i].Held);
                    }
                }
                shown.Remove(chaNum);
            }
            Release(chaNum);
            Untint(chaNum);
        }

        public static void ForgetMob(int gaeaId)
        {
            Forget(MobKey(gaeaId));
        }

        private sealed class Frozen
        {
            public Animator Anim;
            public float Until;
        }

        private sealed class Tinted
        {
            public int Type;
            public Renderer[] Rs;
            public MaterialPropertyBlock[] Saved;
        }

        /// <summary>
        /// Lives on a DontDestroyOnLoad object, so it keeps ticking across scene loads.
        /// </summary>
        private sealed class Ticker : MonoBehaviour
        {
            private static Ticker instance;
            private float nextTint;
            private static readonly List<int> done = new List<int>();
            private static readonly List<int> tintKeys = new List<int>();

            /// <summary>
            /// Once the object is destroyed, instance compares equal to null, so a new ticker gets
            /// created.
            /// </summary>
            public static void Ensure()
            {
                if (instance != null)
                {
                    return;
                }
                GameObject go = new GameObject("RanStateBlowTicker");
                DontDestroyOnLoad(go);
                instance = go.AddComponent<Ticker>();
            }

            private void Update()
            {
                // 0.25초마다 틴트를 다시 맞춘다 — 죽은 몸은 되돌리고, 몸이 새로 만들어졌으면 다시 건다.
                if (RanStateBlowVisual.tinted.Count > 0 && Time.time >= nextTint)
                {
                    // Re-tinting looks up renderers, so it is throttled to four times a second.
                    nextTint = Time.time + 0.25f;
                    tintKeys.Clear();
                    // The keys are copied first because Untint and RefreshTint change the
                    // dictionary during the loop.
                    tintKeys.AddRange(RanStateBlowVisual.tinted.Keys);
                    for (int i = 0; i < tintKeys.Count; i++)
                    {
                        // A dead actor is untinted instead of refreshed, because RefreshTint would
                        // put the tint back while its slot is unexpired.
                        if (IsDead(tintKeys[i]))
                        {
                            RanStateBlowVisual.Untint(tintKeys[i]);
                        }
                        else
                        {
                            RanStateBlowVisual.RefreshTint(tintKeys[i]);
                        }
                    }
                }
                if (RanStateBlowVisual.frozen.Count == 0)
                {
                    return;
                }
                done.Clear();
                foreach (KeyValuePair<int, Frozen> kv in RanStateBlowVisual.frozen)
                {
                    Frozen fz = kv.Value;
                    // The animator was destroyed with its body, so only the entry is dropped.
                    if (fz.Anim == null)
                    {
                        done.Add(kv.Key);
                        continue;
                    }
                    if (IsDead(kv.Key) || Time.time >= fz.Until)
                    {
                        fz.Anim.speed = 1f;
                        done.Add(kv.Key);
                    }
                    else
                    {
                        // Re-set every frame in case other code changed the speed during the
                        // freeze.
                        fz.Anim.speed = 0f;
                    }
                }
                // Removal waits until the enumeration ends, because a Dictionary cannot change
                // during foreach.
                for (int i = 0; i < done.Count; i++)
                {
                    RanStateBlowVisual.frozen.Remove(done[i]);
                }
            }

            /// 몸에서 떠났거나 죽었나.
            private static bool IsDead(int key)
            {
                // Mobs count as dead when WorldNet is missing or reports them not alive. The local
                // character counts as dead by IsDown. A remote player counts as dead only when a
                // known HP is 0 or below, so an unknown HP counts as alive.
                if (key < 0)
                {
                    WorldNet wm = WorldNet.Instance;
                    return wm == null || !wm.IsMobAlive(-key - 1);
                }
                if (key == GameSession.ChaNum)
                {
                    return GameSession.IsDown;
                }
                (int, int)? hp = RanPvpClient.RemoteHpOf(key);
                return hp.HasValue && hp.Value.Item1 <= 0;
            }
        }

        /// <summary>
        /// One slot for types 1-5 plus one each for types 6, 7 and 8.
        /// </summary>
        private const int ShownSlots = 4;

        /// <summary>
        /// A struct, so changes go through the array element (slots[i] = ..., slots[slot].Held = e)
        /// rather than a copy.
        /// </summary>
        private struct ShownSlot
        {
            public int Type;
            public float Until;
            public GameObject Held;
        }
    }
}
