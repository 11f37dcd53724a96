/*
 * Keeps the item dye colours per character and equipment slot, sends colour-change requests, and
 * converts between packed 15-bit colours and Unity colours. Reg hooks Handle into the envelope
 * dispatcher when the subsystem registers. A success feedback stores the colours under the local
 * character and a broadcast stores them under another character; both go through Set, which
 * updates the table and raises Changed. Send only checks locally and transmits: nothing is stored
 * until the server's feedback arrives. Palette loads preset colours lazily from a resource, or
 * builds a 16-colour fallback.
 */
using System;
using System.Collections.Generic;
using RanUnityClient.Ep1;
using Wire = RanUnityClient.Ep1.Ep1Wire;
using RanUnityClient.Network;
using RanUnityClient.World;
using RanUnityClient.World.CharEffects;
using UnityEngine;
using static RanUnityClient.World.CharEffects.RanJson;

namespace RanUnityClient.UI.Hud
{
    public static class Ep7ItemColorNet
    {
        /// <summary>
        /// Send uses the first id; Handle only answers to the feedback and broadcast ids.
        /// </summary>
        public const ushort MsgChange    = 4714;
        public const ushort MsgChangeFb  = 4715;
        public const ushort MsgChangeBrd = 4716;

        /// <summary>
        /// FbText treats any code it does not recognise, FbFailed included, as the failure text.
        /// </summary>
        public const uint FbFailed   = 0;
        public const uint FbNotCard  = 1;
        public const uint FbSlotError= 2;
        public const uint FbDone     = 3;

        public const ushort White = 0x7FFF;     // EMCOLOR.h: EMCOLOR_WHITE
        public const int MaxColor = 31;          // EMCOLOR.h: EMCOLOR_MAX
        public const float RgbRatio = 8.225806f; // color_dialog.cpp: 255 / 31

        public const string Key = "item_color";
        /// <summary>
        /// The key is (character number, slot) and the value is the two packed colours.
        /// </summary>
        private static readonly Dictionary<(int, int), (ushort, ushort)> colours = new();

        public static event Action<int, int, ushort, ushort> Changed;

        // ---------------------------------------------------------- wire in

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Reg() => Ep1Envelope.AddHandler(Handle);

        /// <summary>สีที่เปลี่ยนไว้ของตัวละครและช่องนี้ — ไม่มีก็คืนสีขาว</summary>
        public static bool TryGet(int chaNum, int slot, out ushort c1, out ushort c2)
        {
            // A missing entry yields White for both colours and returns false.
            if (colours.TryGetValue((chaNum, slot), out var c)) { c1 = c.Item1; c2 = c.Item2; return true; }
            c1 = c2 = White;
            return false;
        }

        public static bool Send(int slot, ushort c1, ushort c2)
        {
            if (!Ep7FeatureState.Guard(Key)) return false;
            // Only slots 0 to 19 are accepted; any other slot shows the slot-error text locally
            // and sends nothing.
            if (slot < 0 || slot >= 20) { Ep7Net.Say(FbText(FbSlotError), false); return false; }

            // ต้องมีการ์ดเปลี่ยนสีไอเทม (item type 65)
            if (!Ep7Net.TryFindType(65, out _)) { Ep7Net.Say(FbText(FbNotCard), false); return false; }

            // The payload is a U32 slot followed by U16 c1 and U16 c2. Returning true means the
            // request was sent, not that the colour was applied.
            var p = Wire.W().U32((uint)slot).U16(c1).U16(c2);
            Wire.SendEnvelope(MsgChange, p);
            return true;
        }

        public static string FbText(uint fb)
        {
            switch (fb)
            {
                case FbNotCard:   return Ep7Net.Text("EMFB_ITEM_COLOR_CHANGE_NOT_CARD", Tr.T("การ์ดเปลี่ยนสีไอเทมผิดพลาด"));
                case FbSlotError: return Ep7Net.Text("EMFB_ITEM_COLOR_CHANGE_SLOT_ERROR", Tr.T("ช่องที่เลือกเปลี่ยนสีไม่ได้"));
                case FbDone:      return Ep7Net.Text("EMFB_ITEM_COLOR_CHANGE_DONE",       Tr.T("เปลี่ยนสีไอเทมแล้ว"));
                default:          return Ep7Net.Text("EMFB_ITEM_COLOR_CHANGE_FAILED",     Tr.T("เปลี่ยนสีไอเทมไม่สำเร็จ"));
            }
        }

        private static bool Handle(ushort id, ref Wire.Reader r)
        {
            switch (id)
            {
                case MsgChangeFb:
                {
                    // The feedback is read as code, slot, c1, c2, and all four are read before
                    // branching.
                    uint fb = r.U32(); int slot = (int)r.U32();
                    ushort c1 = r.U16(), c2 = r.U16();
                    if (fb == FbDone)
                    {
                        // The colours are stored only on success, under the local character's
                        // number.
                        Set(GameSession.ChaNum, slot, c1, c2);
                        Ep7Net.Say(FbText(FbDone), true);
                    }
                    else Ep7Net.Say(FbText(fb), false);
                    return true;
                }
                case MsgChangeBrd:
                {
                    // ผู้เล่นคนอื่นเปลี่ยนสีไอเทม
                    uint cha = r.U32(); int slot = (int)r.U32();
                    ushort c1 = r.U16(), c2 = r.U16();
                    Set((int)cha, slot, c1, c2);
                    return true;
                }
                // Returning false leaves other ids to the other registered handlers.
                default: return false;
            }
        }

        private static void Set(int cha, int slot, ushort c1, ushort c2)
        {
            colours[(cha, slot)] = (c1, c2);
            // The table is already updated, so a listener that throws is only logged and does not
            // break message handling.
            try { Changed?.Invoke(cha, slot, c1, c2); }
            catch (Exception e) { Debug.LogWarning("[itemcolor] " + e.Message); }
        }

        // ---------------------------------------------------------- RGB

        // 5 R / 5 G / 5 B + บิตที่ 16 ว่าง
        public static int R(ushort w) => (w >> 10) & 0x1F;
        /// <summary>
        /// Bits 10-14 are red, 5-9 green and 0-4 blue; for example, White 0x7FFF gives 31 for each
        /// channel.
        /// </summary>
        public static int G(ushort w) => (w >>  5) & 0x1F;
        public static int B(ushort w) =>  w        & 0x1F;

        /// <summary>
        /// Each channel is clamped to 0-31 first; Pack(31, 0, 0) = 31&lt;&lt;10 = 0x7C00.
        /// </summary>
        public static ushort Pack(int r, int g, int b)
            => (ushort)((Mathf.Clamp(r, 0, 31) << 10) | (Mathf.Clamp(g, 0, 31) << 5) | Mathf.Clamp(b, 0, 31));

        /// <summary>
        /// Each channel scales by 255/31 into 0-1: 31 gives about 1.0 and 16 gives about 0.516.
        /// </summary>
        public static Color ToColor(ushort w) => new(R(w) * RgbRatio / 255f, G(w) * RgbRatio / 255f, B(w) * RgbRatio / 255f, 1f);

        /// <summary>ค่าดิบ 0-255 แปลงเป็น 0-31</summary>
        public static ushort FromRgb(int r, int g, int b)
            => Pack(Mathf.RoundToInt(r / RgbRatio), Mathf.RoundToInt(g / RgbRatio), Mathf.RoundToInt(b / RgbRatio));

        /// <summary>ไอเทมนี้เปลี่ยนสีได้หรือไม่</summary>
        public static bool IsDyeable(int mid, int sid)
        {
            var item = RanItemTable.Get(mid, sid);
            return item != null && item.ItemColorOn;
        }

        public static (ushort, ushort) DefaultColours(int mid, int sid)
        {
            var item = RanItemTable.Get(mid, sid);
            // An unknown item, or one not flagged as dyeable, gets the White/White pair.
            if (item == null || !item.ItemColorOn) return (White, White);
            return (item.ItemColor1, item.ItemColor2);
        }

        public static (int, int) LookOf(GameSession.OwnedItem worn)
            => worn.AppearanceId;

        // ---------------------------------------------------------- palette

        // Resources/Data/color_table: flags.CTD_RGB — ไม่มีก็ใช้ชุดสำรอง 16 สี
        private static List<ushort> palette;

        /// <summary>
        /// The result is cached after the first get, the fallback included, so the resource is read
        /// at most once; a load or parse error is only logged.
        /// </summary>
        public static IReadOnlyList<ushort> Palette
        {
            get
            {
                if (palette != null) return palette;
                palette = new List<ushort>();
                try
                {
                    var textAsset = Resources.Load<TextAsset>("Data/color_table");
                    var data = textAsset != null ? Obj(RanJson.Parse(textAsset.text)) : null;
                    object o;
                    var flags = data != null ? Obj(data.TryGetValue("flags", out o) ? o : null) : null;
                    var rgb = flags != null ? flags.L("CTD_RGB") : null;
                    if (rgb != null)
                        foreach (var v in rgb)
                        {
                            var c = Arr(v);
                            // Entries with fewer than three numbers are skipped; the values are
                            // converted from 0-255 to 0-31.
                            if (c != null && c.Count >= 3) palette.Add(FromRgb(Int(c[0]), Int(c[1]), Int(c[2])));
                        }
                }
                catch (Exception e) { Debug.LogWarning("[itemcolor] color_table.json: " + e.Message); }
                if (palette.Count == 0)
                    for (int i = 0; i < 16; i++) palette.Add(FromRgb(i * 17, (15 - i) * 17, 128));
                return palette;
            }
        }

        /// <summary>
        /// Strings are trimmed and parsed, doubles are truncated, and anything else counts as 0.
        /// </summary>
        private static int Int(object o)
        {
            if (o is string s && int.TryParse(s.Trim(), out var n)) return n;
            if (o is double d) return (int)d;
            return 0;
        }
    }
}
