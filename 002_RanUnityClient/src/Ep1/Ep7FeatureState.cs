using System;
using System.Collections.Generic;
using UnityEngine;
using RanUnityClient.UI;
using RanUnityClient.World;

namespace RanUnityClient.Ep1
{
    // Feature switches mirrored from the server. A key the server never sent counts as on.
    // Each entry point checks its key and refuses with the fixed notice "ระบบนี้ปิดอยู่ชั่วคราว";
    // objects bound here are hidden while all of their features are off.
    public static class Ep7FeatureState
    {
        /// <summary>
        /// Lookup ignores case; a null key is looked up as an empty string.
        /// </summary>
        public static bool IsOn(string key) => !state.TryGetValue(key ?? string.Empty, out bool on) || on;

        /// <summary>Gate for an entry point: when the feature is off, shows the notice and returns false.</summary>
        public static bool Guard(string key)
        {
            if (IsOn(key)) return true;
            Ep1Protocol.Say(OffText(), false);
            return false;
        }

        public static string OffText() => Tr.Pick("ระบบนี้ปิดอยู่ชั่วคราว", "This feature is currently disabled");

        public const ushort MsgFeatureState = 7400;  // server→client: U16 n, n × [String32 key][Bool on].
        public const ushort MsgFeatureOff = 7401;    // server→client: U16, U32, String32 key.
        public const ushort MsgFeatureStateReq = 7402; // client→server: empty. Asks for the full state list.

        /// <summary>Server config, mirror: key → on.</summary>
        static readonly Dictionary<string, bool> state =
            new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        // ---- NPC menu basic rows -------------------------------------------------------
        /// <summary>NPC basic action id → feature key; null = ungated.</summary>
        public static string NpcBasicKey(int basicSub)
        {
            // Ids 34 to 36 share one switch.
            switch (basicSub)
            {
                case 16: return "item_search";
                case 17: return "attendance";
                case 18: return "item_mix";
                case 29: return "npc_shop";
                case 30: return "item_exchange";
                case 31: return "currency_shop";
                case 32: return "chaos_machine";
                case 33: return "contribution_shop";
                case 34: case 35: case 36: return "npc_self_buff";
            }
            return null;
        }

        /// <summary>Row visibility for an NPC menu row: basic actions (kind 2) with a gated key
        /// follow their switch; every other row stays visible.</summary>
        public static bool NpcRowVisible(int actionKind, int actionNo)
        {
            // Only kind 2 rows are consulted; other kinds never hide.
            if (actionKind == 2)
            {
                string key = NpcBasicKey(actionNo);
                if (key != null) return IsOn(key);
            }
            return true;
        }

        // ---- scene-object bindings ---------------------------------------------------
        // A bound object is shown while any of its keys is on and follows later changes;
        // the handler drops itself once the object is destroyed.
        public static event Action<string, bool> Changed;

        public static void Bind(GameObject go, params string[] keys)
        {
            // Null object or no keys: the object is left untouched and nothing is subscribed.
            if (go == null || keys == null || keys.Length == 0) return;
            bool Effective()
            {
                foreach (string k in keys) if (IsOn(k)) return true;
                return false;
            }
            go.SetActive(Effective());
            // Declared first so the lambda can unsubscribe itself.
            System.Action<string, bool> h = null;
            h = (k, on) => {
                // Unity reports a destroyed object as null; the handler leaves on the first change
                // after destruction.
                if (go == null) { Changed -= h; return; }
                // Changes to keys this object does not list leave it alone.
                if (Array.IndexOf(keys, k) < 0) return;
                go.SetActive(Effective());
            };
            Changed += h;
        }

        /// <summary>True once MsgFeatureState has arrived at least once.</summary>
        public static bool Received { get; private set; }

        /// <summary>Asks the server for the whole list. The MsgFeatureState reply carries every
        /// key and its current value.</summary>
        public static void Request() => Ep1Wire.SendEnvelope(MsgFeatureStateReq, System.Array.Empty<byte>());

        /// <summary>Handles the feature-state envelopes. Returns true when the envelope is one of ours.</summary>
        internal static bool HandleEnvelope(ushort id, ref Ep1Wire.Reader r)
        {
            switch (id)
            {
                case MsgFeatureState:
                {
                    int n = r.U16();
                    var changed = new List<KeyValuePair<string, bool>>();
                    // Stops early if the payload runs short; pairs read so far are kept.
                    for (int i = 0; i < n && !r.Short; i++)
                    {
                        string key = r.Str32();
                        bool on = r.Bool();
                        // Empty keys are skipped and never stored.
                        if (string.IsNullOrEmpty(key)) continue;
                        bool had = state.TryGetValue(key, out bool prev);
                        state[key] = on;
                        // Only new or changed keys notify; keys missing from this batch keep their
                        // old value.
                        if (!had || prev != on) changed.Add(new KeyValuePair<string, bool>(key, on));
                    }
                    // Set even when the list was cut short.
                    Received = true;
                    // Fire after the dictionary holds the whole batch, so handlers see the final state.
                    foreach (var kv in changed)
                    {
                        // A throwing handler ends that key's invocation, but the remaining keys
                        // still fire.
                        try { Changed?.Invoke(kv.Key, kv.Value); }
                        catch (Exception ex) { Debug.LogWarning("[features] " + kv.Key + ": " + ex.Message); }
                    }
                    return true;
                }
                case MsgFeatureOff:
                {
                    // The first two fields are read only to reach the key.
                    r.U16(); r.U32();
                    string key = r.Str32();
                    // Notifies only when the key was on or unknown; a repeated off is silent.
                    if (!string.IsNullOrEmpty(key) && (!state.TryGetValue(key, out bool had) || had))
                    {
                        state[key] = false;
                        try { Changed?.Invoke(key, false); }
                        catch (Exception ex) { Debug.LogWarning("[features] " + key + ": " + ex.Message); }
                    }
                    // The notice shows even for an empty or already-off key.
                    Ep1Protocol.Say(OffText(), false);
                    return true;
                }
            }
            // False lets the caller offer the envelope to other handlers.
            return false;
        }
    }
}
