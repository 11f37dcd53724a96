/*
 * Handles a mixed set of envelope ids that Ep1Envelope.Handle forwards to HandleEnvelope, and
 * sends the matching requests back. Incoming messages either turn server feedback codes into text
 * lines, act on remote players through RemotePlayerManager, or update state kept here. That state
 * covers the area effects of the local and other characters, remote act states and, through
 * Ep1ItemCool, item cool times. The area effects feed the safe-zone checks made before attacking.
 * OnJoinedWorld clears this state. The server-time broadcast syncs the clock and runs OnLandIn,
 * which clears area effects and resends the revive-refusal and peace-stance settings.
 */
using System;
using System.Collections.Generic;
using RanUnityClient.Network;
using RanUnityClient.UI.Hud;
using RanUnityClient.World;
using UnityEngine;

namespace RanUnityClient.Ep1
{
    // ===== ช่องว่างรอบ ep1 — ตัวละคร พื้นที่ คูลดาวน์ ผลตอบกลับ =====
    // ต่อจาก Ep1Envelope.Handle ผ่านตัวแจกตัวเดียว
    public static class Ep1Gaps1
    {
        public const ushort MsgLandEffect            = 3324;

        /// <summary>
        /// Both death-timer feedback ids show the same text and raise DeathTimerRefused.
        /// </summary>
        public const ushort MsgDeathTimerFbFld       = 4728;
        public const ushort MsgDeathTimerFbAg        = 4739;
        public const ushort MsgAttackCancelBrd       = 3043;
        public const ushort MsgUpdateCp              = 4497;

        public const ushort MsgLobbyItemCoolTime     = 2350;   // เวลาคูลดาวน์เมื่อลงโลก
        public const ushort MsgItemCoolTimeUpdate    = 4449;
        public const ushort MsgItemCoolTimeError     = 4450;

        public const ushort MsgResetSkStFb           = 3451;
        public const ushort MsgDisguiseFb            = 3395;
        public const ushort MsgCleanserFb            = 3448;
        public const ushort MsgVehicleAccDelete      = 4327;
        public const ushort MsgVehicleAccDeleteBrd   = 4328;

        public const ushort MsgStorageDrugUpdate     = 3348;
        public const ushort MsgHoldFb                = 3206;
        public const ushort MsgReqSkillFb            = 3308;   // ผลสกิล

        public const ushort MsgSkillRevivelFailed    = 4367;   // ฟื้นคืนชีพไม่ได้
        public const ushort MsgEntryFailed           = 4448;
        public const ushort MsgMustLeaveMapFb        = 4441;

        public const ushort MsgCrowKnock             = 7300;
        public const ushort MsgCrowRepulse           = 7301;

        public const ushort MsgLevelUpBrd            = 3280;
        public const ushort MsgMoveStateBrd          = 3037;
        public const ushort MsgServerTimeBrd         = 4126;

        // รหัสที่ส่งออก
        public const ushort MsgAttackCancel           = 3042;
        public const ushort MsgSkillCancel            = 3313;
        public const ushort MsgResetSkSt              = 3450;
        public const ushort MsgDisguise               = 3394;
        public const ushort MsgCleanser               = 3447;
        public const ushort MsgStorageDrug            = 3340;
        public const ushort MsgStorageSkill           = 3341;
        public const ushort MsgNonRebirthReq          = 4366;
        public const ushort MsgMustLeaveMap           = 4440;

        public const ushort MsgActState               = 3035;
        /// <summary>
        /// Bit sent by SendActState when peace mode is on; otherwise it sends 0.
        /// </summary>
        public const uint  ActPeaceMode               = 0x0004;

        // ชนิดผลพื้นที่
        public const int LeAtkSpeed = 0, LeMoveSpeed = 1, LeMpRate = 2, LeHpRate = 3,
            LeRecoverRate = 4, LeDamageRate = 5, LeDefenseRate = 6, LeResistRate = 7,
            LeCancelAllBuff = 8, LeSafeZone = 9;
        /// <summary>
        /// Number of area-effect slots per character; ReadLandEffect always reads this many
        /// records.
        /// </summary>
        public const int LandMulti = 4;
        public const float DeathTimerSeconds = 4f;

        /// <summary>
        /// One area-effect slot: a rectangle on the X/Z plane, a type from the Le constants and a
        /// value.
        /// </summary>
        public struct LandEffect
        {
            public float MinX, MinZ, MaxX, MaxZ;
            public float Value;
            public int Type;

            /// <summary>
            /// A slot counts as used when any field is non-zero. An attack-speed slot (type 0) with
            /// a zero value and rectangle is therefore empty, while a safe-zone slot (type 9) is
            /// always in use.
            /// </summary>
            public bool IsUse => MinX != 0f || MinZ != 0f || MaxX != 0f || MaxZ != 0f || Type != 0 || Value != 0f;
        }

        /// <summary>
        /// Returns true for every id it recognises, even when the reader reports Short; only false
        /// lets Ep1Envelope keep looking.
        /// </summary>
        public static bool HandleEnvelope(ushort id, ref Ep1Wire.Reader r)
        {
            switch (id)
            {
            case MsgLandEffect: ReadLandEffect(ref r); return true;

            case MsgDeathTimerFbFld: case MsgDeathTimerFbAg:
                Ep1Protocol.Say(DeathTimerText);
                DeathTimerRefused?.Invoke();
                return true;

            case MsgAttackCancelBrd:
            {
                // Broadcasts about the local character are ignored, and so are those where the
                // reader reports Short.
                int gaeaId = (int)r.U32();
                if (!r.Short && gaeaId != GameSession.ChaNum)
                    RanUnityClient.World.RemotePlayerManager.Instance?.GetPlayer(gaeaId)?.CancelAttackPose();
                return true;
            }

            case MsgUpdateCp:
            {
                // The leading 16-bit field is skipped. Each flag is a 32-bit int where any
                // non-zero value means true, and if both are set the death line prints before the
                // reset line.
                r.U16();
                bool reset = r.I32() != 0;
                bool death = r.I32() != 0;
                if (r.Short) return true;
                if (death) Ep1Protocol.Line(RanGameText.Get("COMBAT_POINT_DIE"));
                if (reset) Ep1Protocol.Line(RanGameText.Get("COMBAT_POINT_RESET"));
                return true;
            }

            case MsgLobbyItemCoolTime:
                Ep1ItemCool.ReadLobby(ref r);
                return true;

            case MsgItemCoolTimeUpdate:
                Ep1ItemCool.ReadUpdate(ref r);
                return true;

            case MsgItemCoolTimeError:
            {
                // The item's main and sub ids are formatted into the cool-time text only when the
                // reader does not report Short.
                int mid = r.U16(), sid = r.U16();
                if (!r.Short) Ep1Protocol.Line(Ep1ItemCool.CoolTimeText(mid, sid));
                return true;
            }

            case MsgResetSkStFb:
            {
                // The second 16-bit field is discarded. Error 1 selects the OK text and counts as
                // success, 2 and 3 select their own texts, and any other value selects the fail
                // text. CRLF breaks in the text become LF, and the skill id is formatted in.
                int skillId = r.U16();
                r.U16();
                int err = r.I32();
                if (r.Short) return true;
                string key = err == 3 ? "EMREQ_RESET_SKST_FB_NOINVEN"
                           : err == 2 ? "EMREQ_RESET_SKST_FB_NOITEM"
                           : err == 1 ? "EMREQ_RESET_SKST_FB_OK" : "EMREQ_RESET_SKST_FB_FAIL";
                Ep1Protocol.Say(RanItemCustom.Printf(RanGameText.Get(key).Replace("\r\n", "\n"), skillId), err == 1);
                return true;
            }

            case MsgDisguiseFb:
                // SayFb looks the code up in DisguiseKeys through FbText and marks it as success
                // only when it equals 1.
                SayFb(r.I32(), DisguiseKeys, 1);
                return true;

            case MsgCleanserFb:
                SayFb(r.I32(), CleanserKeys, 1);
                return true;

            case MsgVehicleAccDelete:
            {
                // The trailing 32-bit field is read only to step past it.
                int vehicleId = r.I32(); r.U32();
                if (!r.Short) Ep1Vehicle.OnAccessoryDelete(vehicleId);
                return true;
            }

            case MsgVehicleAccDeleteBrd:
            {
                int gaeaId = (int)r.U32(); r.U32(); int vehicleId = r.I32();
                if (!r.Short) Ep1Vehicle.OnAccessoryDeleteBrd(gaeaId, vehicleId);
                return true;
            }

            case MsgStorageDrugUpdate:
            {
                int gaeaId = (int)r.U32(); long guid = r.I64(); int msg = r.U16();
                if (!r.Short) RanStorageClient.ApplyDrugUpdate(gaeaId, guid, msg);
                return true;
            }

            case MsgHoldFb:
            {
                // The first int is skipped. Feedback 2 shows STORAGE_SPAN_END, and any other value
                // shows STORAGE_USABLE.
                r.I32();
                int fb = r.I32();
                if (r.Short) return true;
                Ep1Protocol.Say(fb == 2 ? RanGameText.Get("STORAGE_SPAN_END") : RanGameWord.Get("STORAGE_USABLE", 1));
                return true;
            }

            case MsgReqSkillFb:
            {
                int fb = r.I32(); string skillName = r.Str32();
                if (r.Short) return true;
                // Only feedback 10 is acted on: the current cast is cancelled and the skill name
                // is formatted into NON_REBIRTH_SKILL_MSG. Other codes are read and dropped.
                if (fb == 10)
                {
                    RanSkillEffects.Instance?.CancelCast();
                    Ep1Protocol.Say(RanItemCustom.Printf(RanGameText.Get("NON_REBIRTH_SKILL_MSG"), skillName));
                }
                return true;
            }

            case MsgSkillRevivelFailed:
            {
                string target = r.Str32();
                if (!r.Short) Ep1Protocol.Say(RanItemCustom.Printf(RanGameText.Get("NON_REBIRTH_SKILL_MSG_TARGET"), target));
                return true;
            }

            // No payload is read; the map-requirement window opens in its EntryFail mode.
            case MsgEntryFailed:
                Ep1MapRequireWindow.Open(Ep1MapRequireWindow.Check.EntryFail);
                return true;

            case MsgMustLeaveMapFb:
            {
                int err = r.I32();
                // Error 0 prints nothing; any non-zero error shows the fail text.
                if (!r.Short && err != 0) Ep1Protocol.Say(RanGameText.Get("EMREQ_MUST_LEAVE_MAP_FB_FAIL"));
                return true;
            }

            case MsgCrowKnock:
            {
                // The fourth 16-bit field is skipped, and nothing is printed when the template is
                // missing.
                int mid = r.U16(), sid = r.U16(), targetMap = r.U16(); r.U16();
                var tmpl = RanGameText.GetOrNull("EMCROWACT_KNOCK");
                if (!r.Short && tmpl != null)
                    Ep1Protocol.Line(RanItemCustom.Printf(tmpl, BossName(mid, sid), RanMapNames.Resolve(targetMap)));
                return true;
            }

            case MsgCrowRepulse:
            {
                string name = r.Str32();
                int mid = r.U16(), sid = r.U16(), targetMap = r.U16(); r.U16();
                // ข้อความต้นแบบบางชุดเขียน "% s" — แก้เป็น "%s" ก่อนจัดรูป
                var tmpl = RanGameText.GetOrNull("EMCROWACT_REPULSE");
                if (!r.Short && tmpl != null)
                    Ep1Protocol.Line(RanItemCustom.Printf(tmpl.Replace("% s", "%s"), BossName(mid, sid), name, RanMapNames.Resolve(targetMap)));
                return true;
            }

            case MsgLevelUpBrd:
            {
                int gaeaId = (int)r.U32();
                // The level-up effect plays only on other characters that RemotePlayerManager
                // finds, at their current position and rotation.
                var p = r.Short || gaeaId == GameSession.ChaNum ? null : RanUnityClient.World.RemotePlayerManager.Instance?.GetPlayer(gaeaId);
                if (p != null) RanUnityClient.World.RanCharEffects.PlayAt("strLEVELUP_EFFECT", p.transform.position, p.transform.rotation);
                return true;
            }

            case MsgMoveStateBrd:
            {
                int gaeaId = (int)r.U32(); uint state = r.U32();
                if (r.Short || gaeaId == GameSession.ChaNum) return true;
                // The state is stored before the player lookup, so TryActStateOf still returns it
                // when no player object exists yet.
                _remoteActState[gaeaId] = state;
                RanUnityClient.World.RemotePlayerManager.Instance?.GetPlayer(gaeaId)?.ApplyServerActState(state);
                return true;
            }

            case MsgServerTimeBrd:
            {
                long seconds = r.I64();
                if (r.Short) return true;
                // OnLandIn runs on every time broadcast, so area effects are cleared and both
                // settings are resent each time one arrives.
                Ep1ServerClock.Sync(seconds);
                OnLandIn();
                return true;
            }

            default: return false;
            }
        }

        /// <summary>
        /// Clears item cool times, remote act states and area effects; LandChanged fires only if
        /// the local character had a used slot.
        /// </summary>
        public static void OnJoinedWorld()
        {
            Ep1ItemCool.Clear();
            _remoteActState.Clear();
            ClearLand();
        }

        // โลกพร้อม — ส่งการปฏิเสธคืนชีพ และท่าสงบถ้าเปิดอยู่
        private static void OnLandIn()
        {
            // The stance request is sent only when peace mode is on; with it off, nothing is sent.
            ClearLand();
            SendNonRebirth(RanGameOptions.RefuseRevive);
            if (RanIdleStance.PeaceMode) SendActState(true);
        }

        // ===== ผลพื้นที่ =====
        private static LandEffect[] _myLand = new LandEffect[LandMulti];
        /// <summary>
        /// Area effects of other characters, keyed by id; only entries with at least one used slot
        /// are kept.
        /// </summary>
        private static readonly Dictionary<int, LandEffect[]> _otherLand = new Dictionary<int, LandEffect[]>();
        /// <summary>
        /// Raised only for changes to the local character's slots, never for other characters.
        /// </summary>
        public static event Action LandChanged;
        public static IReadOnlyList<LandEffect> MyLand => _myLand;

        // ประกาศเขตปลอดภัยไม่ถี่เกิน 2 วินาที
        private static float _lastSafeNoticeAt = -10f;

        /// <summary>
        /// The local array is replaced rather than cleared, so a list taken earlier through MyLand
        /// keeps its old values.
        /// </summary>
        private static void ClearLand()
        {
            bool had = AnyUse(_myLand);
            _myLand = new LandEffect[LandMulti];
            _otherLand.Clear();
            if (had) LandChanged?.Invoke();
        }

        private static bool AnyUse(LandEffect[] land)
        {
            foreach (var le in land) if (le.IsUse) return true;
            return false;
        }

        private static void ReadLandEffect(ref Ep1Wire.Reader r)
        {
            // All slots are read before the Short check, so a truncated message changes nothing.
            int gaeaId = (int)r.U32();
            var land = new LandEffect[LandMulti];
            for (int i = 0; i < LandMulti; i++)
            {
                land[i].MinX = r.F32(); land[i].MinZ = r.F32(); land[i].MaxX = r.F32(); land[i].MaxZ = r.F32();
                land[i].Type = r.I32(); land[i].Value = r.F32();
            }
            if (r.Short) return;

            // For the local character, the new slots replace the old ones. For others, a record
            // with no used slot removes that character's entry instead of storing it.
            if (gaeaId == GameSession.ChaNum)
            {
                // Safe-zone status is compared before and after the swap, so the enter and leave
                // lines print only when the status changes.
                bool wasSafe = SelfInSafeZone;
                _myLand = land;
                bool nowSafe = SelfInSafeZone;
                if (nowSafe != wasSafe)
                    Ep1Protocol.Line(nowSafe ? Tr.Pick("เข้าสู่เขตปลอดภัย - โจมตีและถูกโจมตีไม่ได้", "Entered a safe zone - no attacking or being attacked")
                                             : Tr.Pick("ออกจากเขตปลอดภัย", "Left the safe zone"));
                Ep1LandEffectHud.Ensure();
                LandChanged?.Invoke();
            }
            else if (AnyUse(land)) _otherLand[gaeaId] = land;
            else _otherLand.Remove(gaeaId);
        }

        // ===== พื้นที่ปลอดภัย =====
        // ค่า 1..3 = เฉพาะสาย 0..2 · 4 = ไม่นับ · ค่าอื่น = ทุกสาย
        private static bool SafeOf(LandEffect[] land, int school)
        {
            // Value is truncated to an int. For example, 2 marks only school 1 safe, 4 is skipped,
            // and 0 or 7 marks every school. Any single matching slot makes the result true.
            if (land == null) return false;
            bool found = false;
            foreach (var le in land)
            {
                if (!le.IsUse || le.Type != LeSafeZone) continue;
                switch ((int)le.Value)
                {
                case 4: continue;
                case 1: if (school == 0) found = true; continue;
                case 2: if (school == 1) found = true; continue;
                case 3: if (school == 2) found = true; continue;
                default: found = true; continue;
                }
            }
            return found;
        }

        public static bool SelfInSafeZone => SafeOf(_myLand, GameSession.School);

        public static bool InSafeZone(int chaNum, int school)
        {
            // Other characters with no stored entry are never safe. For the local character, the
            // school argument is ignored in favor of GameSession.School.
            if (chaNum != GameSession.ChaNum) return _otherLand.TryGetValue(chaNum, out var l) && SafeOf(l, school);
            return SelfInSafeZone;
        }

        public static bool SafeZoneBlocksAttack(bool targetIsPlayer, int target, int targetSchool)
        {
            // Standing in a safe zone blocks every attack. Otherwise, only a player target inside
            // its own safe zone blocks it, and non-player targets are never protected here.
            if (SelfInSafeZone) return true;
            return targetIsPlayer && InSafeZone(target, targetSchool);
        }

        public static void NoteSafeZoneRefusal()
        {
            // Shows at most one notice per 2 seconds of unscaled time; the -10 start lets the
            // first one through.
            if (Time.unscaledTime - _lastSafeNoticeAt < 2f) return;
            _lastSafeNoticeAt = Time.unscaledTime;
            RanHudMobile.Instance?.ShowNotice(Tr.Pick("โจมตีไม่ได้ในเขตปลอดภัย", "You cannot attack in a safe zone"));
        }

        public static string LandEffectText(LandEffect le)
        {
            // Non-negative values get a plus sign, and up to two decimals are kept, e.g. 0.5 shows
            // "+0.5" and -3 shows "-3".
            string v = le.Value >= 0f ? $"+{le.Value:0.##}" : $"{le.Value:0.##}";
            switch (le.Type)
            {
            case LeAtkSpeed:      return Tr.Pick("ความเร็วโจมตี " + v, "Attack speed " + v);
            case LeMoveSpeed:     return Tr.Pick("ความเร็วเคลื่อนที่ " + v, "Move speed " + v);
            case LeMpRate:        return Tr.Pick("อัตรา MP " + v, "MP rate " + v);
            case LeHpRate:        return Tr.Pick("อัตรา HP " + v, "HP rate " + v);
            case LeRecoverRate:   return Tr.Pick("อัตราฟื้นฟู " + v, "Recovery rate " + v);
            case LeDamageRate:    return Tr.Pick("อัตราโจมตี " + v, "Damage rate " + v);
            case LeDefenseRate:   return Tr.Pick("อัตราป้องกัน " + v, "Defense rate " + v);
            case LeResistRate:    return Tr.Pick("ค่าต้านทาน " + v, "Resistance " + v);
            // Cancel-all and safe-zone types show no value.
            case LeCancelAllBuff: return Tr.Pick("ยกเลิกบัฟทั้งหมด", "All buffs removed");
            case LeSafeZone:      return Tr.Pick("เขตปลอดภัย", "Safe zone");
            default:              return Tr.Pick($"ผลพื้นที่ {le.Type}", $"Area effect {le.Type}");
            }
        }

        // ===== คืนชีพ / ผลตอบกลับ =====
        public static event Action DeathTimerRefused;

        public static string DeathTimerText =>
            RanGameText.GetOrNull("DEATH_TIMER_NOTIME")
            ?? Tr.Pick("ยังไม่สามารถฟื้นคืนชีพได้ในตอนนี้ กรุณารอสักครู่", "You cannot revive yet. Please wait a moment.");

        /// <summary>
        /// Indexed by feedback code through FbText, with 1 treated as success by SayFb.
        /// </summary>
        private static readonly string[] DisguiseKeys =
        {
            "EMREQ_DISGUISE_FB_FAIL", "EMREQ_DISGUISE_FB_OK", "EMREQ_DISGUISE_FB_NOITEM", "EMREQ_DISGUISE_FB_NODISGUISE",
            "EMREQ_DISGUISE_FB_NOTSUIT", "EMREQ_DISGUISE_FB_DEFSUIT", "EMREQ_DISGUISE_FB_ALREADY",
        };

        private static readonly string[] CleanserKeys =
        {
            "EMREQ_CLEANSER_FB_FAIL", "EMREQ_CLEANSER_FB_OK", "EMREQ_CLEANSER_FB_NOITEM", "EMREQ_CLEANSER_FB_FAIL",
            "EMREQ_CLEANSER_FB_NONEED",
        };

        private static void SayFb(int fb, string[] keys, int ok)
            => Ep1Protocol.Say(Ep1Protocol.FbText(keys, fb), fb == ok);

        /// <summary>
        /// The crow key puts sid in the upper 16 bits and mid in the lower, e.g. mid 5 and sid 2
        /// give 131077. Unknown crows fall back to a generic name.
        /// </summary>
        private static string BossName(int mid, int sid)
            => WorldNet.CrowNameOf(mid | sid << 16) ?? Tr.Pick("บอส", "Boss");

        // ===== ท่าของผู้เล่นอื่น =====
        private static readonly Dictionary<int, uint> _remoteActState = new Dictionary<int, uint>();

        public static bool TryActStateOf(int chaNum, out uint state) => _remoteActState.TryGetValue(chaNum, out state);

        // ===== ส่งออก =====
        private static float _lastAttackCancelAt = -10f;
        private static float _lastSkillCancelAt = -10f;

        public static void SendAttackCancel()
        {
            // Calls within 0.1 seconds of the previous one are dropped, so a burst of cancels
            // sends a single request.
            if (Time.unscaledTime - _lastAttackCancelAt < 0.1f) return;
            _lastAttackCancelAt = Time.unscaledTime;
            Ep1Wire.SendEnvelope(MsgAttackCancel, Array.Empty<byte>());
        }

        public static void SendSkillCancel()
        {
            if (Time.unscaledTime - _lastSkillCancelAt < 0.1f) return;
            _lastSkillCancelAt = Time.unscaledTime;
            Ep1Wire.SendEnvelope(MsgSkillCancel, Array.Empty<byte>());
        }

        public static void SendResetSkSt(long guid)
            => Ep1Wire.SendEnvelope(MsgResetSkSt, Ep1Wire.W().I64(guid));

        public static void SendDisguise(long targetGuid, long costumeGuid)
            => Ep1Wire.SendEnvelope(MsgDisguise, Ep1Wire.W().I64(targetGuid).I64(costumeGuid));

        public static void SendCleanser(long targetGuid, long cleanserGuid)
            => Ep1Wire.SendEnvelope(MsgCleanser, Ep1Wire.W().I64(targetGuid).I64(cleanserGuid));

        /// <summary>
        /// Drug and skill-book use share one payload layout and differ only in message id.
        /// </summary>
        public static void SendStorageUse(bool skillBook, int channel, int npcGaeaId, long guid)
            => Ep1Wire.SendEnvelope(skillBook ? MsgStorageSkill : MsgStorageDrug, Ep1Wire.W().I32(channel).I32(npcGaeaId).I64(guid));

        /// <summary>
        /// Refusal is sent as 1, and anything else as 0.
        /// </summary>
        public static void SendNonRebirth(bool refuse)
            => Ep1Wire.SendEnvelope(MsgNonRebirthReq, Ep1Wire.W().I32(refuse ? 1 : 0));

        public static void SendMustLeaveMap(int mapMid, int mapSid, uint gate)
            => Ep1Wire.SendEnvelope(MsgMustLeaveMap, Ep1Wire.W().U16(mapMid).U16(mapSid).U32(gate));

        public static void SendActState(bool peace)
            => Ep1Wire.SendEnvelope(MsgActState, Ep1Wire.W().U32(peace ? ActPeaceMode : 0u));

        // ===== เลเวลแมพ — ตรวจตอนได้เลเวลใหม่ =====
        public static void OnLocalLevelUp(int level)
        {
            // The check is skipped when RanOuterState.UserLevel is 1000 or more.
            if (RanOuterState.UserLevel >= 1000) return;
            if (!MapLevelRule.FailsAfterLevelUp(GameSession.MapId, level)) return;
            Ep1MapRequireWindow.Open(Ep1MapRequireWindow.Check.LevelUp);
        }
    }
}
