using System;
using RanUnityClient.World;
using UnityEngine;

namespace RanUnityClient.Ep1
{
    /// <summary>Small server messages: the enchant notice (a gold chat line) and the start map
    /// and gate the server reports.</summary>
    public static class Ep7MiscNet
    {
        public const ushort MsgEnchantNotify = 5378;     // server→client: String32 name, U16 main, U16 sub, U8 refine, U8 extend.
        public const ushort MsgUpdateStartCall = 4018;   // server→client: U16 startMap, U16 _, U32 startGate.
        public static int StartMap = -1, StartGate = -1; // -1 = not received yet.

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Reg() => Ep1Envelope.AddHandler(Handle);

        static bool Handle(ushort id, ref Ep1Wire.Reader r)
        {
            switch (id)
            {
                case MsgUpdateStartCall:
                {
                    int map = r.U16(); r.U16(); uint gate = r.U32();
                    // A short message is consumed but leaves the previous values.
                    if (r.Short) return true;
                    StartMap = map; StartGate = (int)gate;
                    return true;
                }
                case MsgEnchantNotify:
                {
                    string name = r.Str32();
                    int main = r.U16(), sub = r.U16(), refine = r.U8(), extend = r.U8();
                    // Every field is read before these checks; dropped messages still count as
                    // handled.
                    if (r.Short || string.IsNullOrEmpty(name)) return true;
                    // With the switch off the notice is dropped silently, without the off notice.
                    if (!Ep7FeatureState.IsOn("enchant_notice")) return true;
                    RanItemTable.Item item = RanItemTable.Get(main, sub);
                    // An unknown item shows as its ids, e.g. "(12/5)".
                    string iname = item != null && !string.IsNullOrEmpty(item.Name)
                        ? item.Name : "(" + main + "/" + sub + ")";
                    // Show the higher of the refine and extend levels.
                    int level = Math.Max(refine, extend);
                    // E.g. refine 7, extend 3 gives "[+7 Sword]"; both 0 gives "[Sword]".
                    string iteml = level > 0 ? "[+" + level + " " + iname + "]" : "[" + iname + "]";
                    string tmpl = RanGameText.GetOrNull("ENCHANT_NOTICE");
                    // A game-text template wins; the built-in line is the fallback.
                    string text = tmpl != null ? Ep1Progress.Fmt(tmpl, name, iteml) : Tr.F("{0} ตีบวก {1} สำเร็จ", name, iteml);
                    Ep1Protocol.Line("<color=#FFD700>" + text + "</color>");
                    return true;
                }
            }
            return false;
        }
    }
}
