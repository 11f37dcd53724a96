using System;
using RanUnityClient.Ep1;
using RanUnityClient.Network;
using RanUnityClient.World;
using UnityEngine;

namespace RanUnityClient.Ep1
{
    // ══════════════════════════════════════════════════════════════════
    //  PK — net (EP7)
    //
    //  Reads the PK messages, keeps the scores, combo counts and combat
    //  record, and tells the HUD through Changed. The only message this
    //  file sends is the GM free-PK request.
    // ══════════════════════════════════════════════════════════════════
    public static class Ep7PkNet
    {
        // ---------- opcodes ----------
        public const ushort GmFreePkBrd = 0xF9A;           // 3994 — seconds left; 0 ends
        public const ushort UpdatePkKill = 0x125A;         // 4698 — kill score update
        public const ushort UpdatePkDeath = 0x125B;        // 4699 — death score update
        public const ushort UpdatePkCombo = 0x13D5;        // 5077 — combo notify
        public const ushort PkMarkBrd = 0x14E4;            // 5348
        public const ushort ComboWhoreNotify = 0x1504;     // 5380
        public const ushort UpdateCombatRecord = 0x152E;   // 5422
        public const ushort PkStreak = 0x15FC;             // 5628
        public const ushort PkStreakKill = 0x15FD;         // 5629
        public const ushort UpdateMmrScore = 0x16AA;       // 5802
        public const ushort LobbyPkComboCount = 0x09FE;    // 2558
        public const ushort LobbyCombatRecord = 0x09FF;    // 2559
        public const ushort GmFreePkReq = 0x0F99;          // 3993

        // ---------- scoreboard ----------
        public static uint PkScore;
        public static uint PkDeath;

        // ---------- free-PK event ----------
        /// <summary>Unscaled time at which the GM free-PK event ends; 0 when none runs.</summary>
        public static float FreePkEndsAt;
        /// <summary>
        /// Compared with unscaled time, so the event clock is not affected by Time.timeScale.
        /// </summary>
        public static bool FreePkOn => FreePkEndsAt > UnityEngine.Time.unscaledTime;
        /// <summary>Seconds left in the free-PK event, never below zero.</summary>
        public static float FreePkLeft => Mathf.Max(0f, FreePkEndsAt - UnityEngine.Time.unscaledTime);

        /// <summary>
        /// Eight slots. UpdatePkCombo writes one slot by index, LobbyPkComboCount replaces all
        /// eight, and the stats window labels slot i with combo name i+7.
        /// </summary>
        public static readonly uint[] ComboCounts = new uint[8];

        /// <summary>PK combat record snapshot: pvp [7 kinds x kill|death|save], pve kills/deaths and money gain.</summary>
        public sealed class CombatRecord
        {
            public bool Known;
            public readonly uint[,] Pvp = new uint[7, 3];
            public uint PveKills, PveDeaths;
            public long PveMoneyGain;
        }
        /// <summary>Last combat record received for the current character.</summary>
        public static readonly CombatRecord Record = new CombatRecord();

        /// <summary>Fires when a PK message changes state — the HUD subscribes.</summary>
        public static event Action Changed;

        /// <summary>
        /// Starts at 0, so a ChaNum of 0 never triggers a reset. That is harmless because the state
        /// is already all zero then.
        /// </summary>
        private static int forCha;
        private static void CheckCharacter()
        {
            // Runs before every PK message is applied, so a character switch wipes the previous
            // scores, combos and record before the new values land.
            if (forCha == GameSession.ChaNum) return;
            forCha = GameSession.ChaNum;
            // A new character never carries the old character's score.
            PkScore = PkDeath = 0;
            Array.Clear(ComboCounts, 0, ComboCounts.Length);
            Record.Known = false;
            Array.Clear(Record.Pvp, 0, Record.Pvp.Length);
            Record.PveKills = Record.PveDeaths = 0;
            Record.PveMoneyGain = 0;
        }

        /// <summary>Handles the PK messages. Returns false for any other id.</summary>
        internal static bool Handle(ushort id, ref Ep1Wire.Reader r)
        {
            // Ids are filtered before CheckCharacter, so messages that are not PK never reset the
            // state or fire Changed.
            switch (id)
            {
            case GmFreePkBrd: case UpdatePkKill: case UpdatePkDeath: case UpdatePkCombo: case PkMarkBrd:
            case ComboWhoreNotify: case UpdateCombatRecord: case PkStreak: case PkStreakKill:
            case UpdateMmrScore: case LobbyPkComboCount: case LobbyCombatRecord:
                break;   // falls to the shared work below (sets state, fires Changed)
            default:
                return false;
            }
            CheckCharacter();
            switch (id)
            {
            case GmFreePkBrd:
                // The trailing bool is read but not used.
                uint seconds = r.U32(); r.Bool();
                // Taken before FreePkEndsAt is overwritten, so the end notice and hostile clear
                // only happen when an event was running. A repeated 0 stays silent.
                bool wasOn = FreePkOn;
                // For example, unscaledTime 100 and seconds 60 give an end time of 160. Zero
                // clears the end time, so FreePkOn turns false.
                FreePkEndsAt = seconds > 0 ? UnityEngine.Time.unscaledTime + seconds : 0f;
                if (seconds > 0)
                    Ep1Protocol.Say(RanGameText.GetOrNull("BRIGHT_EVENT_START") ?? Tr.T("อีเวนต์ PK เริ่มแล้ว"), true);
                else if (wasOn)
                {
                    Ep1Protocol.Say(RanGameText.GetOrNull("BRIGHT_EVENT_END") ?? Tr.T("อีเวนต์ PK จบแล้ว"), true);
                    RanPvpClient.ClearHostiles();   // event over: names back off
                }
                Ep7PkHud.RefreshFreePk();
                break;
            case UpdatePkKill:
                // A short message is still reported as handled, but it changes nothing and does
                // not fire Changed. A nonzero count replaces the score outright. A zero count only
                // prints the victim line.
                uint kills = r.U32(); string victim = r.Str32(); if (r.Short) return true;
                if (kills != 0) PkScore = kills;
                else if (!string.IsNullOrEmpty(victim)) Ep1Protocol.Line(Tr.F("คุณสังหาร {0}", victim));
                break;
            case UpdatePkDeath:
                // Same rule as kills. A nonzero count replaces PkDeath, and zero with a name only
                // prints a chat line.
                uint deaths = r.U32(); string killer = r.Str32(); if (r.Short) return true;
                if (deaths != 0) PkDeath = deaths;
                else if (!string.IsNullOrEmpty(killer)) Ep1Protocol.Line(Tr.F("คุณถูก {0} สังหาร", killer));
                break;
            case UpdatePkCombo:
            {
                int dwCount = r.I32(); int dwCombo = r.I32(); uint str = r.U32(); if (r.Short) return true;
                // A combo index outside 0..7 is not stored, but the combo is still shown on the
                // HUD.
                if (dwCombo >= 0 && dwCombo < ComboCounts.Length) ComboCounts[dwCombo] = str;
                Ep7PkHud.ShowCombo(dwCount);
                break;
            }
            // This message and the three notice-only cases below return early, so they never fire
            // Changed.
            case PkMarkBrd:
                ReadPkMark(ref r);
                return true;
            case ComboWhoreNotify:
                // A short message or an empty name is consumed with no notice.
                string who = r.Str32(); if (r.Short || string.IsNullOrEmpty(who)) return true;
                string comboTpl = RanGameText.GetOrNull("COMBO_WHORE_NOTICE");
                string comboMsg = comboTpl != null ? Ep1Progress.Fmt(comboTpl, who) : Tr.F("ผู้เล่น {0} ทำคอมโบสังหารต่อเนื่องแล้ว", who);
                Ep7PkHud.Notice("<color=#FF69B4>" + comboMsg + "</color>");
                Ep1Protocol.Line(comboMsg);
                return true;
            case LobbyCombatRecord:
            case UpdateCombatRecord: ReadCombatRecord(ref r); break;
            case LobbyPkComboCount:
            {
                // Read into a scratch array so a short message leaves ComboCounts untouched.
                uint[] counts = new uint[ComboCounts.Length];
                for (int k = 0; k < counts.Length; k++) counts[k] = r.U32();
                if (r.Short) return true;
                Array.Copy(counts, ComboCounts, counts.Length);
                break;
            }
            case PkStreak:
            {
                // The second U16 is read and dropped.
                string streakWho = r.Str32(); uint str = r.U32(); int streakCombo = r.U16(); r.U16();
                if (r.Short) return true;
                string mapName = RanMapNames.Resolve(streakCombo);
                Ep7PkHud.Notice(Tr.F(
                    "<color=#ADFF2F>{0}</color> สังหารต่อเนื่อง <color=#FF69B4>{1}</color> ครั้ง ที่ <color=#FFFF00>{2}</color>",
                    streakWho, str, mapName));
                return true;
            }
            case PkStreakKill:       // victim|killer|...
            {
                // The wire sends the victim first, but the notice prints the killer first.
                string victimStop = r.Str32(); string killerStop = r.Str32();
                uint str = r.U32(); int streakCombo = r.U16(); r.U16();
                if (r.Short) return true;
                string mapName = RanMapNames.Resolve(streakCombo);
                Ep7PkHud.Notice(Tr.F(
                    "<color=#ADFF2F>{0}</color> <color=#FF4040>หยุด</color> <color=#ADFF2F>{1}</color> ที่สังหารต่อเนื่อง " +
                    "<color=#FF69B4>{2}</color> ครั้ง ที่ <color=#FFFF00>{3}</color>",
                    killerStop, victimStop, str, mapName));
                return true;
            }
            case UpdateMmrScore:
            {
                uint mmr = r.U32();
                // Changed still fires after this break even when the read was short.
                if (!r.Short) Ep1Progress.Mmr.Set(mmr);
                break;
            }
            default: return false;
            }
            Changed?.Invoke();
            return true;
        }

        /// <summary>PK mark broadcast: attaches the skill to the PK ticker HUD, unless it is a
        /// plain attack (skill id 65535).</summary>
        private static void ReadPkMark(ref Ep1Wire.Reader r)
        {
            // Every field is read before the Short check so the whole layout is consumed. Most
            // values are discarded.
            int gaeaID = (int)r.U32(); int target = (int)r.U32();
            r.Str32(); r.Str32();
            r.U16(); r.U16();
            r.I32(); r.I32();
            r.U32(); r.U32(); r.U32(); r.U32();
            int skillID = r.U16(); int skillLevel = r.U16();
            r.I32(); r.F32();
            if (r.Short) return;

            if (skillID == 65535) // plain attack: no floating number to draw
            { return; }
            RanUnityClient.UI.Hud.RanPkTickerHud.AttachSkill(gaeaID, target, skillID, skillLevel);
        }

        /// <summary>Combat record: chaNum, uint[7,3] pvp kill/death/save, then
        /// pve kill|death uint + pve money gain long.</summary>
        private static void ReadCombatRecord(ref Ep1Wire.Reader r)
        {
            uint chaNum = r.U32();
            // Wire rows 4 and 5 are swapped on store. For example, i=4 writes Pvp[5,*] and i=5
            // writes Pvp[4,*], so Pvp rows follow the stats window's school order.
            int[] rows = { 0, 1, 2, 3, 5, 4, 6 };
            // Decoded into a local copy so a short or foreign record leaves the previous Record
            // intact.
            var pvp = new uint[7, 3];
            for (int i = 0; i < 7; i++)
                for (int k = 0; k < 3; k++)
                    pvp[rows[i], k] = r.U32();
            uint pveKill = r.U32(), pveDeath = r.U32();
            long pveMoney = r.I64();
            // A chaNum of 0 is taken as the current character.
            if (r.Short || (chaNum != 0 && chaNum != (uint)GameSession.ChaNum)) return;   // belongs to another char
            Array.Copy(pvp, Record.Pvp, pvp.Length);
            Record.PveKills = pveKill; Record.PveDeaths = pveDeath; Record.PveMoneyGain = pveMoney;
            Record.Known = true;
        }

        // ---------- GM free-PK request (3993) ----------
        /// <summary>Sends the GM free-PK request; seconds 0 ends the event.</summary>
        public static void SendGmFreePk(uint seconds)
        {
            // The using block disposes the writer once the envelope is sent.
            using (var w = Ep1Wire.W())
                Ep1Wire.SendEnvelope(GmFreePkReq, w.U32(seconds).Bytes());
        }

        // ---------- visuals ----------

        /// <summary>Makes sure the PK HUD exists.</summary>
        public static void EnsureHud(UnityEngine.Transform parent) => Ep7PkHud.Ensure();
    }
}
