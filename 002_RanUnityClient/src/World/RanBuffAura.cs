/*
 * Keeps effect objects alive for each active buff on the local player, remote players and mobs.
 * Refresh builds the wanted set of (character, main, sub) keys from the local facts plus remote
 * running buffs. It then destroys auras whose anchor is gone or whose buff ended, and spawns
 * passive-timed effect groups for new keys. Attach hooks the change events and starts a ticker
 * that calls Refresh every quarter second; Detach unhooks, stops it and destroys everything.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using RanUnityClient;

namespace RanUnityClient.World
{
    public static class RanBuffAura
    {
        private sealed class Aura
        {
            public List<GameObject> Objects;
            public Transform Anchor;
        }

        /// <summary>
        /// Holds only keys that spawned at least one object. A negative cha marks a mob, looked up
        /// as MobRoot(-cha).
        /// </summary>
        private static readonly Dictionary<(int cha, int main, int sub), Aura> live
            = new Dictionary<(int cha, int main, int sub), Aura>();

        /// <summary>
        /// Keys already handled, including ones that spawned nothing, so Add is not retried on
        /// every tick.
        /// </summary>
        private static readonly HashSet<(int cha, int main, int sub)> seen
            = new HashSet<(int cha, int main, int sub)>();
        /// <summary>
        /// Per skill rather than per character, so a missing effect is logged once however many
        /// carriers it has.
        /// </summary>
        private static readonly HashSet<(int main, int sub)> reported
            = new HashSet<(int main, int sub)>();

        public static void Attach()
        {
            // Unsubscribing first keeps repeated Attach calls from registering the handlers twice.
            RanBuffClient.Changed -= Refresh;
            RanBuffClient.Changed += Refresh;
            RanSkillFxOption.Changed -= ClearAll;
            RanSkillFxOption.Changed += ClearAll;

            Ticker.Ensure();
        }

        public static void Detach()
        {
            RanBuffClient.Changed -= Refresh;
            RanSkillFxOption.Changed -= ClearAll;
            Ticker.Stop();
            ClearAll();
        }

        public static void Refresh()
        {
            int me = RanUnityClient.Network.GameSession.ChaNum;
            HashSet<(int cha, int main, int sub)> wanted
                = new HashSet<(int cha, int main, int sub)>();

            IReadOnlyList<RanBuffClient.Fact> mine = RanBuffClient.Facts;
            if (mine != null)
            {
                for (int i = 0; i < mine.Count; i++)
                {
                    RanBuffClient.Fact f = mine[i];
                    if (f == null || !f.IsSet) continue;
                    wanted.Add((me, f.MainId, f.SubId));
                }
            }

            RanBuffClient.CollectRemoteRunning(wanted);

            // Iterates a copy because Remove edits live. Anchor == null also catches destroyed
            // Unity objects. Dropping the key from seen lets the add loop below respawn it on a
            // new owner in this same pass.
            foreach (var kv in new List<KeyValuePair<(int cha, int main, int sub), Aura>>(live))
            {
                if (kv.Value.Anchor == null)
                {
                    Remove(kv.Key);
                    seen.Remove(kv.Key);
                }
            }

            // Destroys objects for keys the wanted set no longer contains.
            foreach (var key in new List<(int cha, int main, int sub)>(seen))
                if (!wanted.Contains(key)) Remove(key);

            foreach (var key in wanted)
            {
                if (seen.Contains(key)) continue;
                if (Add(key)) seen.Add(key);
            }

            // Pruned after the add loop, so a buff that ends and is later reapplied spawns again.
            foreach (var key in new List<(int cha, int main, int sub)>(seen))
                if (!wanted.Contains(key)) seen.Remove(key);
        }

        private static bool Add((int cha, int main, int sub) key)
        {
            RanSkillEffects fx = RanSkillEffects.Instance;
            if (fx == null) return false;
            RanSkillTable.Skill skill = RanSkillTable.Get(key.main, key.sub);
            // Returning true marks the key seen, so a skill without effects is not looked up
            // again.
            if (skill?.Effects == null) return true;

            Transform owner;
            if (key.cha == RanUnityClient.Network.GameSession.ChaNum)
                owner = fx.PlayerTransform;
            else if (key.cha < 0)
                owner = WorldNet.Instance != null ? WorldNet.Instance.MobRoot(-key.cha) : null;
            else
                owner = RemotePlayerManager.Instance != null
                    ? RemotePlayerManager.Instance.GetPlayer(key.cha)?.transform : null;
            // False leaves the key unseen, so it is retried each refresh until the owner exists.
            if (owner == null) return false;

            List<GameObject> made = new List<GameObject>();
            int wanted = 0;

            // Effects are always picked for element 0.
            const int element = 0;
            int passive = RanSkillTable.TimePassive;

            foreach (RanSkillTable.EffectGroup g in skill.Effects.TargetBody)
                AddGroup(made, ref wanted, fx, skill, g, element, passive, owner, true);

            foreach (RanSkillTable.EffectGroup g in skill.Effects.TargetZone)
                AddGroup(made, ref wanted, fx, skill, g, element, passive, owner, false);

            if (made.Count > 0)
                live[key] = new Aura { Objects = made, Anchor = owner };

            // reported.Add is false for a repeat, so each (main, sub) logs at most once.
            if (made.Count == 0 && wanted > 0
                && reported.Add((key.main, key.sub)))
            {
                Debug.Log($"[BuffAura] {skill.Name} ({key.main},{key.sub}) has {wanted} PASSIVE "
                          + "group(s) but none of them spawned - the effect is missing or its name "
                          + "did not resolve (see [SkillFX]).");
            }

            return true;
        }

        private static void AddGroup(List<GameObject> into, ref int wanted, RanSkillEffects fx,
                                     RanSkillTable.Skill skill, RanSkillTable.EffectGroup group,
                                     int element, int passive, Transform owner, bool onBody)
        {
            // Only groups timed as passive become auras; other timings are skipped without
            // counting.
            if (group == null || group.When != passive) return;
            string name = group.For(element);
            if (string.IsNullOrEmpty(name)) return;

            // Counted before spawning, so a name that fails to spawn still counts toward the log
            // in Add.
            wanted++;

            GameObject obj = fx.SpawnHeld(name, owner.position, owner, skill);
            if (obj == null) return;

            // Zone groups are turned -90° about Y. When the travel flag has bit 8192, they are
            // unparented with their world pose kept, so they stop following the owner. They stay
            // in the list, so Remove still destroys them.
            if (!onBody)
            {
                obj.transform.localRotation = Quaternion.Euler(0f, -90f, 0f);
                RanEffectTravel travel = obj.GetComponentInChildren<RanEffectTravel>(true);
                if (travel != null && (travel.Flag & 8192u) != 0u)
                    obj.transform.SetParent(null, true);
            }
            into.Add(obj);
        }

        private static void Remove((int cha, int main, int sub) key)
        {
            if (!live.TryGetValue(key, out Aura aura)) return;
            foreach (GameObject go in aura.Objects)
                if (go != null) UnityEngine.Object.Destroy(go);
            live.Remove(key);
        }

        /// <summary>
        /// Clearing seen too makes the next Refresh respawn every wanted aura, for example after
        /// the effect option changes.
        /// </summary>
        public static void ClearAll()
        {
            foreach (var kv in live)
                foreach (GameObject go in kv.Value.Objects)
                    if (go != null) UnityEngine.Object.Destroy(go);
            live.Clear();
            seen.Clear();
        }

        /// <summary>
        /// Hidden driver object that survives scene loads, so refreshes continue across scenes.
        /// </summary>
        private sealed class Ticker : MonoBehaviour
        {
            private const float Interval = 0.25f;
            private static Ticker instance;
            private float next;

            public static void Ensure()
            {
                if (instance != null) return;
                GameObject host = new GameObject("RanBuffAuraTicker");
                DontDestroyOnLoad(host);
                instance = host.AddComponent<Ticker>();
            }

            public static void Stop()
            {
                if (instance == null) return;
                Destroy(instance.gameObject);
                instance = null;
            }

            private void Update()
            {
                // Unscaled time keeps refreshing while the time scale is zero. A refresh at 10.0 s
                // sets the next one to 10.25 s.
                if (Time.unscaledTime < next) return;
                next = Time.unscaledTime + Interval;
                RanBuffAura.Refresh();
            }
        }
    }
}
