/*
 * Decodes server packets about skill casts, push/pull, spawn protection, refusals, the known-skill
 * list, appearance, question-mark boxes, ground drops, money, item-action answers, NPC shop stock,
 * combat stats and crafting results, and hands each decoded value to the system that owns it. Each
 * handler reads fixed offsets with BitConverter and returns early when the payload is shorter than
 * its base layout. Each later block counts as present only when the length reaches that block's
 * end; otherwise the handler uses a default. Most handlers compare an id in the packet with
 * GameSession.ChaNum to split the local character's path from a remote player's, which is looked
 * up through RemotePlayerManager and ignored when absent. Shared state is limited to the
 * refusal-notice throttle fields and the ItemActionAnswered, NpcShopStockReceived and
 * NpcShopRefused events that other code subscribes to.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using RanUnityClient.Network;
using RanUnityClient.Assets;

namespace RanUnityClient.World
{
    public sealed partial class WorldNet : MonoBehaviour
    {
        // ---------------------------------------------------------------------
        // Skills
        // ---------------------------------------------------------------------

        /// <summary>Skill cast resolved by the server.  Routed by caster.</summary>
        void HandleSkillStart(byte[] payload)
        {
            // Twenty bytes covers the caster (0), the skill's main and sub ids (4, 8) and the item
            // pair (12, 16); anything shorter is dropped before any lookup.
            if (payload == null || payload.Length < 20) return;
            int castNum = BitConverter.ToInt32(payload, 0);
            int mainId = BitConverter.ToInt32(payload, 4);
            int subId = BitConverter.ToInt32(payload, 8);

            // For the local character only the skill bar is told the cast was accepted, and
            // nothing past byte 12 is read on this path.
            if (castNum == GameSession.ChaNum)
            {
                // Our own cast - just let the skill bar know it was accepted.
                RanUnityClient.UI.Hud.RanSkillBar self =
                    FindAnyObjectByType<RanUnityClient.UI.Hud.RanSkillBar>();
                self?.CastAccepted();
                return;
            }

            // The item pair is read only for remote casters and is passed through to
            // PlayRemoteCast unchanged.
            int itemMain = BitConverter.ToInt32(payload, 12);
            int itemSub = BitConverter.ToInt32(payload, 16);
            // 33 bytes carry the level and the target point; shorter packets lack them.
            int skillLevel = 2;  Vector3? at = null;
            // Below 33 bytes the level stays 2 and there is no target point; an all-zero point is
            // also read as no target point.
            if (payload.Length >= 33)
            {
                // The level is a single unsigned byte, so it ranges from 0 to 255.
                skillLevel = payload[20];
                float ax = BitConverter.ToSingle(payload, 21);
                float ay = BitConverter.ToSingle(payload, 25);
                float az = BitConverter.ToSingle(payload, 29);
                if (ax != 0f || ay != 0f || az != 0f) at = new Vector3(ax, ay, az);
            }
            // 37 bytes adds the cooldown scale.
            float coolMul = payload.Length >= 37 ? BitConverter.ToSingle(payload, 33) : 1f;

            // 38 bytes adds the spent items - a record count, then (type, sub id) records
            // of 5 bytes each, then the element.
            List<(int, int)> spent = null;
            // The spent-item block starts with a count byte at 37, followed by records of one type
            // byte plus a 4-byte sub id. For example, count 2 puts records at 38 and 43 and the
            // element byte at 48.
            if (payload.Length >= 38)
            {
                int count = payload[37];
                // The loop stops at the declared count or when a full 5-byte record no longer
                // fits. The list is created lazily, so spent stays null when the count is 0 or no
                // record fits.
                for (int i = 38, n = 0; n < count && i + 5 <= payload.Length; i += 5, n++)
                    (spent ??= new List<(int, int)>(count)).Add((payload[i], BitConverter.ToInt32(payload, i + 1)));
            }
            int element = -1;
            if (payload.Length >= 38)
            {
                // The element offset is computed from the declared count; with count 0 it is byte
                // 38. Element stays -1 when the packet ends at or before that offset.
                int e = 38 + payload[37] * 5;
                if (e < payload.Length) element = payload[e];
            }

            // The effects component is looked up on every packet; if the scene has none, the
            // remote cast is silently ignored.
            RanSkillEffects fx = FindAnyObjectByType<RanSkillEffects>();
            fx?.PlayRemoteCast(castNum, RanSkillTable.Get(mainId, subId), itemMain, itemSub, skillLevel, at, coolMul, spent, element);
        }

        /// <summary>A skill carried its target with it - our own avatar or a remote player.</summary>
        void HandlePlayerPushPull(byte[] payload)
        {
            // Layout: target id (0), destination x/y/z (4, 8, 12), duration (16) and a move flag
            // byte (20) that is true for any non-zero value.
            if (payload == null || payload.Length < 21) return;
            int gaiaId = BitConverter.ToInt32(payload, 0);
            Vector3 to = new Vector3(BitConverter.ToSingle(payload, 4), BitConverter.ToSingle(payload, 8), BitConverter.ToSingle(payload, 12));
            float time = BitConverter.ToSingle(payload, 16);
            bool move = payload[20] != 0;

            // The local avatar goes through PlayerMovement.LocalPlayer and a remote one through
            // its RemotePlayer; an unknown remote id does nothing.
            if (gaiaId == GameSession.ChaNum) { PlayerMovement.LocalPlayer?.BeginPushPull(to, time, move); return; }
            RanUnityClient.World.RemotePlayer player = RemotePlayerManager.Instance?.GetPlayer(gaiaId);
            player?.PushTo(to, time, move);
        }

        /// <summary>The caster is gone - tidy its cast.</summary>
        void HandleSkillCancelBrd(byte[] payload)
        {
            // Only the caster id is needed, and the cleanup is a static call, so no scene lookup
            // happens here.
            if (payload == null || payload.Length < 4) return;
            RanSkillEffects.OnCasterGone(BitConverter.ToInt32(payload, 0));
        }

        // Spawn protection for a player - ours or a remote one - with the seconds left.
        void HandleSpawnProtect(byte[] p)
        {
            // chaNum(4) + seconds(4).
            if (p == null || p.Length < 8) return;
            int chaNum = BitConverter.ToInt32(p, 0);
            float secs = BitConverter.ToSingle(p, 4);
            // This is recorded by character id before any nameplate lookup, so it runs even when
            // no nameplate is found for that id below.
            PlayerNameplate.RememberSpawnProtect(chaNum, secs);
            // The local character uses PlayerNameplate.Local and others use their RemotePlayer's
            // nameplate; when either is null, no timer is set.
            PlayerNameplate nameplate = chaNum == GameSession.ChaNum ? PlayerNameplate.Local
                : RemotePlayerManager.Instance?.GetPlayer(chaNum)?.Nameplate;
            nameplate?.SetSpawnProtect(secs);
        }

        /// <summary>The server refused a cast or stopped a swing: cancel what is running,
        /// tell the player why and resync the skill's cooldown.</summary>
        void HandleAttackDamage(byte[] payload)
        {
            // A packet needs at least 17 bytes to be considered at all; bytes 0-3 and 16 are not
            // read by this handler.
            if (payload == null || payload.Length < 17) return;
            // A non-zero int at offset 4 ends handling at once; only the zero case is treated as a
            // refusal.
            if (BitConverter.ToInt32(payload, 4) != 0) return;

            // A cast in progress is cancelled; otherwise the running swing is stopped.
            RanSkillEffects fx0 = FindAnyObjectByType<RanSkillEffects>();
            // A running cast takes priority, and only one of the two is stopped: if a cast is
            // cancelled, the swing is left alone.
            if (fx0 != null && fx0.IsCasting)
            {
                Debug.Log("[SkillFX] the server refused the cast - nothing to hit.");
                fx0.CancelCast();
            }
            else
            {
                CombatController cc = CombatController.Instance;
                // The log line appears only when InterruptSwing reports it stopped something and
                // VerboseCombatLog is on.
                if (cc != null && cc.InterruptSwing(false) && VerboseCombatLog)
                    Debug.Log("[Combat] the server stopped the swing - pose and shot dropped.");
            }

            // The reason code is the byte at offset 20; packets of 17 to 20 bytes cancel silently.
            if (payload.Length >= 21) ShowSkillRefused(payload[20]);

            // The server's remaining cooldown for the skill, to resync ours.
            if (payload.Length >= 33)
            {
                // Layout: remaining seconds (21), then the skill's main id (25) and sub id (29).
                // Remaining is read before Resync so the log can show both values.
                float skillRemain = BitConverter.ToSingle(payload, 21);
                int sm = BitConverter.ToInt32(payload, 25);
                int ss = BitConverter.ToInt32(payload, 29);
                float before = RanSkillCooldowns.Remaining(sm, ss);
                RanSkillCooldowns.Resync(sm, ss, skillRemain);
                Debug.Log($"[SkillFX] cooldown resync {sm}/{ss} (reason {payload[20]}): this side had {before:F1}s left, server says {skillRemain:F1}s.");
            }
        }

        /// <summary>Refusal reason codes: 1 PK mode needed, 2 the skill isn't up yet,
        /// 3-5 HP/MP/CP short, 6 wrong weapon, 7 safe area, 8 not this kind of target.
        /// The same reason is not repeated within the request gap.</summary>
        static void ShowSkillRefused(int reason)
        {
            // Codes outside 1-8 map to null and show nothing; they also leave the throttle state
            // untouched.
            string msg = reason switch
            {
                1 => "ต้องเปิดโหมด PK ก่อน",
                2 => "สกิลยังติดคูลดาวน์",
                3 => "HP ไม่พอ",
                4 => "MP ไม่พอ",
                5 => "CP ไม่พอ",
                6 => "อาวุธไม่ตรงกับสกิล",
                7 => "พื้นที่ปลอดภัย ใช้สกิลโจมตีผู้เล่นไม่ได้",
                8 => "ใช้สกิลนี้กับเป้าหมายนี้ไม่ได้",
                _ => null,
            };
            if (msg == null) return;
            // The same reason is suppressed until SkillRequestGap seconds of unscaled time have
            // passed since its notice. A different reason shows at once and becomes the new last
            // reason, so after a reason-3 notice an earlier reason 2 can show again immediately.
            if (reason == skillRefusedLast && Time.unscaledTime - skillRefusedNoticeAt < SkillRequestGap) return;
            skillRefusedLast = reason;
            skillRefusedNoticeAt = Time.unscaledTime;
            // The notice goes through Tr.T first and is skipped when the HUD instance is absent.
            RanUnityClient.UI.Hud.RanHudMobile.Instance?.ShowNotice(Tr.T(msg));
        }

        /// <summary>Known skills + the quickbar layout.</summary>
        void HandlePlayerSkills(byte[] payload)
        {
            // The first int is the known-skill count, followed by that many 12-byte records.
            if (payload.Length < 4) return;
            int at = 0;
            // 12-byte records: main id, sub id, level.
            int n = BitConverter.ToInt32(payload, at); at += 4;
            // The list capacity comes straight from the packet's count.
            List<GameSession.KnownSkill> known = new List<GameSession.KnownSkill>(n);
            // The loop stops at the count or when a full 12-byte record no longer fits, so a short
            // packet yields fewer skills.
            for (int i = 0; i < n && at + 12 <= payload.Length; i++)
            {
                int m = BitConverter.ToInt32(payload, at); at += 4;       // main id
                int s = BitConverter.ToInt32(payload, at); at += 4;       // sub id
                int lv = BitConverter.ToInt32(payload, at); at += 4;      // level
                known.Add(new GameSession.KnownSkill(m, s, lv));
            }
            // Then the bar layout: 8-byte records, main id and sub id.
            List<GameSession.KnownSkill> actives = new List<GameSession.KnownSkill>();
            // The bar block is optional; without it, actives is an empty list. For example, n = 2
            // puts the known records at 4-27, the bar count at 28 and the bar records from 32.
            if (at + 4 <= payload.Length)
            {
                int a = BitConverter.ToInt32(payload, at); at += 4;
                for (int i = 0; i < a && at + 8 <= payload.Length; i++)
                {
                    int m = BitConverter.ToInt32(payload, at); at += 4;
                    int s = BitConverter.ToInt32(payload, at); at += 4;
                    // The bar record carries no level.
                    actives.Add(new GameSession.KnownSkill(m, s, 0));
                }
            }
            // Both lists are handed over together in one call.
            GameSession.SetSkills(known, actives);
            // An empty known list is logged at info level; otherwise the counts are logged as a
            // warning.
            if (known.Count == 0)
                Debug.Log("[skills] this character knows none - if that is unexpected, run RanMobileServer.exe --grantskills (characters made before starting skills existed have an empty ChaSkills).");
            else Debug.LogWarning($"[skills] {known.Count} known, {actives.Count} bar slot(s).");
        }

        /// <summary>
        /// Applies a character's looks for the local avatar or a remote player. The layout grows in
        /// tiers at 20, 36, 46, 54, 70 and 83 bytes, and each tier is read only when the packet
        /// reaches its end.
        /// </summary>
        void HandlePlayerAppearance(byte[] payload)
        {
            // Sex, face, hair, hair colour, then the worn item ids.  Each later block is
            // read only if the packet is long enough to hold it.
            if (payload == null || payload.Length < 20) return;
            int gaiaId = BitConverter.ToInt32(payload, 0);
            int sex = BitConverter.ToInt32(payload, 4);
            int face = BitConverter.ToInt32(payload, 8);
            int hair = BitConverter.ToInt32(payload, 12);
            int hairColor = BitConverter.ToInt32(payload, 16);
            // The worn block covers bytes 20-35; below 36 bytes all four ids are -1.
            bool hasWorn = payload.Length >= 36;
            int weaponSid = hasWorn ? BitConverter.ToInt32(payload, 20) : -1;
            int upperSid = hasWorn ? BitConverter.ToInt32(payload, 24) : -1;
            int lowerSid = hasWorn ? BitConverter.ToInt32(payload, 28) : -1;
            int footSid = hasWorn ? BitConverter.ToInt32(payload, 32) : -1;
            // 46 bytes adds the class, the slot mask, the riding flag and one more byte
            // for the vehicle.
            if (payload.Length >= 46)
            {
                // The vehicle data is applied for this id before the local/remote split, so it
                // reaches RanVehicleClient for either kind of character.
                int classIndex = BitConverter.ToInt32(payload, 36);
                int slotMask = BitConverter.ToInt32(payload, 40);
                RanVehicleClient.SetRemote(
                    gaiaId, classIndex, slotMask,
                    payload[44] != 0, payload[45]);
            }
            // 54 bytes adds the head and gloves slots.
            int headSid = payload.Length >= 54 ? BitConverter.ToInt32(payload, 46) : 0;
            // When the 54-byte tier is missing, the head id defaults to 0 and the gloves id to -1.
            int glovesSid = payload.Length >= 54 ? BitConverter.ToInt32(payload, 50) : -1;

            // 70-byte packets carry the hat and gloves ids, then the grade block.
            bool hasGrades = payload.Length >= 70;
            // The hat and gloves (mid, sid) pairs occupy 54-69 and are read only from 70 bytes up.
            int headMID = hasGrades ? BitConverter.ToInt32(payload, 54) : 0;
            int headSID = hasGrades ? BitConverter.ToInt32(payload, 58) : -1;
            int glovesMID = hasGrades ? BitConverter.ToInt32(payload, 62) : 0;
            int glovesSID = hasGrades ? BitConverter.ToInt32(payload, 66) : -1;
            // Read is always given offset 70 whatever the length. Its result is used only on the
            // remote path, through Remember.
            RanGradeGlow.GradePack grade = RanGradeGlow.GradePack.Read(payload, 70);

            // 83-byte packets carry the costume slot as its own (mid, sid) pair; older
            // packets say so with -1.
            int costumeMID = payload.Length >= 83 ? BitConverter.ToInt32(payload, 75) : 0;
            // The costume pair sits at 75 and 79, after the grade block that starts at 70.
            int costumeSID = payload.Length >= 83 ? BitConverter.ToInt32(payload, 79) : -1;

            // The local character is stored in GameSession first; the rebuild below then reads
            // most values back from GameSession rather than from the packet.
            if (gaiaId == GameSession.ChaNum)
            {
                // Our own character - remember the worn set and rebuild the avatar.
                GameSession.SetWornAppearance(sex, face, hair, hairColor, weaponSid, upperSid,
                    lowerSid, footSid, headSid, glovesSid);
                // The avatar is found by the Player tag first, then by two object names.
                GameObject player = GameObject.FindWithTag("Player")
                    ?? GameObject.Find("PlayerCharacter") ?? GameObject.Find("Player");
                // Without an avatar, the worn set stays stored but there is no rebuild, grade glow
                // or EffSkin refresh.
                if (player == null) return;
                // Redress rebuilds the avatar with a new Animator, handed on to the movement.
                Animator rebuilt = RanCharacterDress.Redress(player,
                    GameSession.Sex, GameSession.ClassIndex, GameSession.Face, GameSession.Hair,
                    hairColor, sex, face, hair,
                    GameSession.HairColor, GameSession.WeaponSid, GameSession.UpperSid,
                    GameSession.LowerSid, GameSession.FootSid, 0, 0,
                    RanVehicleClient.VehMid, RanVehicleClient.VehSid, RanVehicleClient.IsRiding,
                    GameSession.HeadMid, GameSession.HeadSid,
                    hasGrades ? headMID : GameSession.LookAt(3).Item1,
                    hasGrades ? headSID : GameSession.LookAt(3).Item2,
                    GameSession.HeldAt(6).AppearanceId.Item1, GameSession.HeldAt(6).AppearanceId.Item2,
                    // The costume's own slot - NOT the upper armor's.
                    GameSession.WornAt(19).AppearanceId.Item1, GameSession.WornAt(19).AppearanceId.Item2,
                    RanGradeGlow.GradePack.FromGameSession());
                // Only a non-null rebuilt Animator is handed to PlayerMovement, and only if the
                // avatar has that component.
                if (rebuilt != null) player.GetComponent<PlayerMovement>()?.SetAnimator(rebuilt);
                // The glow is built from GameSession's grades, not from the grade pack decoded
                // from this packet.
                RanGradeGlow.Attach(player, RanGradeGlow.GradePack.FromGameSession());
                RanEffSkin.AttachSelf(player);   // worn EffSkin may have changed
                return;
            }

            // The remote grade is remembered before the player lookup, so it is stored even when
            // that player is not present.
            RanGradeGlow.Remember(gaiaId, grade);
            RanUnityClient.World.RemotePlayer rp =
                RemotePlayerManager.Instance?.GetPlayer(gaiaId);
            // Remote players get the packet's values directly, including the hat, gloves and
            // costume pairs; an absent player is skipped.
            rp?.Redress(sex, face, hair, hairColor, weaponSid, upperSid,
                lowerSid, footSid, headSid, glovesSid, headMID, headSID, glovesMID, glovesSID,
                costumeMID, costumeSID);
        }

        /// <summary>A question-mark box took effect.  Broadcast, so it names who it is
        /// for: own avatar or a remote one.</summary>
        void HandleQItemFactBrd(byte[] payload)
        {
            // Layout: character (0), effect type (4), a float (8) and two ints (12, 16); these
            // last three are passed to KeepStart untouched.
            if (payload == null || payload.Length < 20) return;
            int chaNum = BitConverter.ToInt32(payload, 0);
            int emType = BitConverter.ToInt32(payload, 4);
            float keep = BitConverter.ToSingle(payload, 8);
            int delay = BitConverter.ToInt32(payload, 12);
            int keepTime = BitConverter.ToInt32(payload, 16);
            // Type 0 means no effect, and nothing is shown.
            if (emType == 0) return;
            bool own = chaNum == GameSession.ChaNum;
            // These kinds are always shown as our own.
            if (emType is 5 or 7 or 12) own = true;
            // ...but never on OUR avatar while riding.
            if (own && RanVehicleClient.IsRiding) return;
            // The own path plays UI sound 203, runs the box display and writes the type's label to
            // chat.
            if (own)
            {
                RanUnityClient.Assets.RanAudioManager.Instance?.PlayUISound(203, 1.0f);
                RanUnityClient.UI.Hud.RanQuestionItemDisplay qd = RanUnityClient.UI.Hud.RanQuestionItemDisplay.Instance;
                if (qd != null)
                {
                    // Every type plays once; only types 1, 2, 3, 4, 6, 9, 10 and 11 also start a
                    // hold that waits for HandleQItemFactEnd.
                    qd.Play(emType);
                    // The kinds that hold for a while; their end comes from HandleQItemFactEnd.
                    switch (emType) { case 1: case 2: case 3: case 4: case 6: case 9: case 10: case 11:
                        qd.KeepStart(emType, keep, delay, keepTime); break; }
                }
                // Types without a label add no chat line.
                string label = RanUnityClient.UI.Hud.RanQuestionItemDisplay.TypeName(emType);
                if (!string.IsNullOrEmpty(label)) RanUnityClient.UI.Hud.RanHudMobile.Instance?.AddChatLine(label);
            }
            // The world effect is spawned for both own and remote avatars; the own case never
            // reaches here while riding, because of the early return above.
            SpawnQItemEffect(chaNum, emType, own);
        }

        /// <summary>The question-mark box's effect, played on the avatar it is for.</summary>
        void SpawnQItemEffect(int chaNum, int emType, bool mine)
        {
            // Only the file name without its extension is used, to find a prefab under Effects/;
            // types with no path show no effect.
            string path = RanUnityClient.UI.Hud.RanQuestionItemDisplay.EffectFor(emType);
            if (string.IsNullOrEmpty(path)) return;
            // The effects option applies here too.
            if (!RanSkillFxOption.Admit(mine)) return;
            // A local avatar is found by the same tag-then-name search used for appearance; a
            // remote one is found by its character id.
            Transform parent = null;
            if (mine)
            {
                GameObject o = GameObject.FindWithTag("Player") ?? GameObject.Find("PlayerCharacter") ?? GameObject.Find("Player");
                if (o != null) parent = o.transform;
            }
            else parent = RemotePlayerManager.Instance?.GetPlayer(chaNum)?.transform;
            // When the target avatar cannot be found, no effect is spawned.
            if (parent == null) return;
            string name = System.IO.Path.GetFileNameWithoutExtension(path);
            GameObject pre = RanMapBundles.Load<GameObject>("Effects/" + name);
            if (pre == null)
            {
                Debug.LogWarning("[qitem] Effects/" + name + " has no prefab - run 'RAN Mobile/Build Skill Effects'.");
                return;
            }
            // The effect is placed at the avatar's position and rotation but not parented, so it
            // stays where it spawned if the avatar moves.
            GameObject fx = Instantiate(pre, parent.position, parent.rotation);
            fx.name = name;
            // It is destroyed after the lifetime RanSkillEffects computes for that instance.
            Destroy(fx, RanSkillEffects.Lifetime(fx));
        }

        /// <summary>The question-mark box's hold is over for our own avatar.</summary>
        void HandleQItemFactEnd(byte[] payload)
        {
            if (payload == null || payload.Length < 4) return;
            // Packets for any other character are ignored.
            if (BitConverter.ToInt32(payload, 0) != GameSession.ChaNum) return;
            RanUnityClient.UI.Hud.RanQuestionItemDisplay qd = RanUnityClient.UI.Hud.RanQuestionItemDisplay.Instance;
            // The check is made before KeepStop so the notice depends on whether a hold was active
            // when the packet arrived.
            bool ended = qd != null && qd.ActiveType != 0;
            qd?.KeepStop();
            // Boxes are picked up as usual again, if the option says so.
            if (ended && RanQBoxOption.ReleaseOnBuffEnd())
                RanUnityClient.UI.Hud.RanHudMobile.Instance?.ShowNotice(Tr.T("บัพกล่อง ? หมดแล้ว - กลับมาเก็บกล่อง ? ตามปกติ (แตะไอคอนเพื่อล็อคใหม่)"));
        }

        void HandleItemDrop(byte[] payload)
        {
            // The 36-byte base layout holds owner, item ids, graphic id, drop number, position
            // x/y/z and map id.
            if (payload == null || payload.Length < 36) return;
            int ownerChaNum = BitConverter.ToInt32(payload, 0);
            int itemMID = BitConverter.ToInt32(payload, 4);
            int itemSID = BitConverter.ToInt32(payload, 8);
            int gfxDID = BitConverter.ToInt32(payload, 12);
            int dropNum = BitConverter.ToInt32(payload, 16);
            float x = BitConverter.ToSingle(payload, 20);
            float y = BitConverter.ToSingle(payload, 24);
            float z = BitConverter.ToSingle(payload, 28);
            int mapID = BitConverter.ToInt32(payload, 32);
            // The time remaining and the grade follow; old 36-byte packets leave them 0.
            int timeRemain = payload.Length >= 40 ? BitConverter.ToInt32(payload, 36) : 0;
            // The grade is the single byte at 40; shorter packets use 0.
            byte grade = payload.Length >= 41 ? payload[40] : (byte)0;

            // Adds go through Require(), while removal below uses Instance?, so a removal with no
            // registry present does nothing.
            RanGroundDrops.Require()
                .Add(ownerChaNum, itemMID, itemSID, gfxDID, dropNum, new Vector3(x, y, z), mapID, timeRemain, grade);
        }

        void HandleItemDropGone(byte[] payload)
        {
            // 4 bytes is the original layout; 8 adds the character to leave out.
            if (payload == null || payload.Length < 4) return;
            int dropNum = BitConverter.ToInt32(payload, 0);
            // Without the 8-byte form, 0 is passed as the character to leave out.
            int exceptChaNum = payload.Length >= 8 ? BitConverter.ToInt32(payload, 4) : 0;
            RanGroundDrops.Instance?.Remove(dropNum, exceptChaNum);
        }

        /// <summary>Money and points.  Payload: long amount, long point.</summary>
        void HandlePlayerMoney(byte[] payload)
        {
            if (payload == null || payload.Length < 16) return;
            // 24 bytes adds the amount just picked up.
            long amount = BitConverter.ToInt64(payload, 0);
            // Money and points are both 64-bit values read from offsets 0 and 8.
            long point = BitConverter.ToInt64(payload, 8);
            long gained = payload.Length >= 24 ? BitConverter.ToInt64(payload, 16) : 0;
            GameSession.SetMoney(amount, point);
            // Only a positive gained amount adds a pickup line to chat.
            if (gained > 0) RanUnityClient.UI.Hud.RanHudMobile.Instance?.AddChatLine(RanTextFormat.Boost(RanGameText.Get("PICKUP_MONEY"), gained));
        }

        /// <summary>The server's answer to an item action: equipping, dropping, opening,
        /// unlocking and wrapping boxes.  Shown as a notice, some also in the chat.</summary>
        void HandleItemActionFb(byte[] payload)
        {
            // Subscribers get the raw code before any message is chosen, including for codes that
            // show nothing (5-9 and unknown codes).
            if (payload == null || payload.Length < 4) return;
            ItemActionAnswered?.Invoke(BitConverter.ToInt32(payload, 0));
            string msg;
            // The same int is read again to pick the message; every case that does not return ends
            // with the shared notice at the bottom.
            switch (BitConverter.ToInt32(payload, 0))
            {
                // Code 0 also goes to chat, unlike most of the other codes.
                case 0:
                    msg = Tr.T("ใส่ไม่ได้ - ไม่ผ่านเงื่อนไขของไอเทม (อาชีพ/สถาบัน/เลเวล/ค่าสเตตัส)");
                    RanUnityClient.UI.Hud.RanHudMobile.Instance?.AddChatLine(msg);
                    break;
                case 1: msg = Tr.T("ใส่ในช่องนี้ไม่ได้"); break;
                case 2: msg = RanGameText.Get("EMREQ_PET_BOOK_REWARD_FB_NEEDSLOT"); break;
                case 3: msg = Tr.T("ไอเทมนี้ใส่ได้ชิ้นเดียว"); break;
                case 4: msg = Tr.T("ไอเทมนี้ทิ้งไม่ได้"); break;
                // Codes 5-9 are silent answers; they raise the event but show no notice.
                case 5: case 6: case 7: case 8: case 9:
                    return;
                case 10: msg = Tr.T("เปิดกล่องแล้ว - ได้รับของด้านในทั้งหมด"); break;
                case 11: msg = Tr.T("ไม่พบกล่องในกระเป๋า"); break;
                case 12:
                    msg = Tr.T("ไอเทมนี้ไม่ใช่กล่อง");
                    // 16 bytes adds why the box can't be opened and its level range.
                    if (payload.Length >= 16)
                    {
                        int why = BitConverter.ToInt32(payload, 4);
                        int minLevel = BitConverter.ToInt32(payload, 8);
                        int maxLevel = BitConverter.ToInt32(payload, 12);
                        if (why == 2) msg = Tr.T("อาชีพของคุณเปิดกล่องนี้ไม่ได้");
                        else if (why == 3) msg = Tr.T("สถาบันของคุณเปิดกล่องนี้ไม่ได้");
                        else if (why == 1)
                            msg = maxLevel > 0 && GameSession.Level > maxLevel
                                ? Tr.F("เลเวลเกินกำหนด - กล่องนี้เปิดได้ถึง Lv.{0}", maxLevel)
                                : Tr.F("เลเวลไม่ถึง - กล่องนี้ต้อง Lv.{0} ขึ้นไป", minLevel);
                        RanUnityClient.UI.Hud.RanHudMobile.Instance?.AddChatLine(msg);
                    }
                    break;
                case 13: msg = Tr.T("กล่องนี้ว่างเปล่า"); break;
                case 14: msg = Tr.T("ช่องกระเป๋าไม่พอ เคลียร์กระเป๋าก่อนเปิดกล่อง"); break;
                case 15: msg = Tr.T("ของในกล่องไม่ถูกต้อง"); break;
                case 16:
                    msg = Tr.T("เปิดกล่องสำเร็จ");
                    // Prize records start at offset 4; with none, the success text is used as the
                    // fallback.
                    msg = PrizeLines(payload, 4, msg);
                    break;
                case 17:
                    // Codes 17 and 29 pick a more specific text when an int at offset 4 equals 1.
                    msg = payload.Length >= 8 && BitConverter.ToInt32(payload, 4) == 1
                        ? Tr.T("สินค้านี้ถูกถอนจากร้านแล้ว จึงเปิดไม่ได้ - กล่องยังอยู่ในกระเป๋า")
                        : Tr.T("กล่องนี้ว่างเปล่า");
                    RanUnityClient.UI.Hud.RanHudMobile.Instance?.AddChatLine(msg);
                    break;
                case 18: msg = Tr.T("ของรางวัลในกล่องไม่ถูกต้อง"); break;
                case 19: msg = Tr.T("ช่องกระเป๋าไม่พอ เคลียร์กระเป๋าก่อนเปิดกล่อง"); break;
                case 20:
                    msg = Tr.T("เปิดกล่องพลาด - ไม่ได้รับของ");
                    RanUnityClient.UI.Hud.RanHudMobile.Instance?.AddChatLine(msg);
                    break;
                case 21: msg = Tr.T("เปิดกล่องแล้ว"); break;
                case 22: msg = Tr.T("เปิดกล่องไม่สำเร็จ"); break;
                case 23: msg = RanGameText.Get("EMREQ_BOXOPEN_FB_NOTINVEN"); break;
                case 24: msg = Tr.T("ปลดล็อกไม่สำเร็จ"); break;
                case 25: msg = Tr.T("ปลดล็อกกล่องแล้ว"); break;
                case 26: msg = Tr.T("กล่องนี้ปลดล็อกอยู่แล้ว"); break;
                case 27: msg = Tr.T("กุญแจนี้ใช้กับกล่องนี้ไม่ได้"); break;
                case 28: msg = Tr.T("กุญแจนี้ใช้ไม่ได้"); break;
                case 29:
                    msg = payload.Length >= 8 && BitConverter.ToInt32(payload, 4) == 1
                        ? Tr.T("เปิดกล่องพลาด ไม่ได้รับของ - กล่องถูกใช้ไปแล้ว")
                        : Tr.T("เปิดกล่องไม่สำเร็จ");
                    RanUnityClient.UI.Hud.RanHudMobile.Instance?.AddChatLine(msg);
                    break;
                case 30: msg = PrizeLines(payload, 4, Tr.T("เปิดกล่องแล้ว")); break;
                case 31: msg = RanGameText.Get("EMREQ_BOXOPEN_FB_NOTINVEN"); break;
                case 32: msg = Tr.T("กล่องยังล็อกอยู่ ต้องใช้กุญแจปลดล็อกก่อน"); break;
                case 33: msg = Tr.T("จำนวนกุญแจไม่พอ"); break;
                case 34: msg = RanGameText.Get("EMREQ_BOXWRAPPING_FB_OK"); break;
                case 35: msg = RanGameText.Get("EMREQ_BOXWRAPPING_FB_FAIL"); break;
                case 36: msg = RanGameText.Get("EMREQ_BOXWRAPPING_FB_NOTALLOWED"); break;
                case 37: msg = RanGameText.Get("EMREQ_BOXUNWRAPPING_FB_OK"); break;
                case 38: msg = RanGameText.Get("EMREQ_BOXUNWRAPPING_FB_FAIL"); break;
                default:
                    return;
            }
            // Every code that reaches this point shows its message as a notice.
            RanUnityClient.UI.Hud.RanHudMobile.Instance?.ShowNotice(msg);
        }

        /// <summary>
        /// The event is static, so subscribers hear answers from any WorldNet instance.
        /// </summary>
        public static event System.Action<int> ItemActionAnswered;

        /// <summary>Prize records (main id, sub id, count - 12 bytes each) from <paramref name="at"/>:
        /// each goes to the chat; the notice is the first, with how many more followed.</summary>
        static string PrizeLines(byte[] payload, int at, string fallback)
        {
            string first = null;
            int count = 0;
            // Every full 12-byte record is read up to the end of the payload; a trailing partial
            // record is ignored.
            for (; at + 12 <= payload.Length; at += 12)
            {
                int mainId = BitConverter.ToInt32(payload, at);
                int subId = BitConverter.ToInt32(payload, at + 4);
                int num = BitConverter.ToInt32(payload, at + 8);
                RanItemTable.Item item = RanItemTable.Get(mainId, subId);
                // The item table name is used when found, otherwise "main/sub"; a count suffix is
                // added only when the count is above 1.
                string line = Tr.F("ได้รับ {0}", item != null ? item.Name : $"{mainId}/{subId}")
                    + (num > 1 ? $" x{num}" : string.Empty);
                RanUnityClient.UI.Hud.RanHudMobile.Instance?.AddChatLine(line);
                if (first == null) first = line;
                count++;
            }
            // With no records, the fallback is written to chat and returned as the notice.
            if (first == null)
            {
                RanUnityClient.UI.Hud.RanHudMobile.Instance?.AddChatLine(fallback);
                return fallback;
            }
            if (count <= 1) return first;
            // For example, three prizes return the first line plus a suffix for 2 more.
            return first + Tr.F(" และอีก {0} ชิ้น", count - 1);
        }

        public event Action<int, string, List<NpcShopItem>> NpcShopStockReceived;
        public event Action<int> NpcShopRefused;

        void HandleNpcShopStock(byte[] payload)
        {
            // The minimum 12 bytes covers the dialogue id, the name's byte length and the item
            // count.
            if (payload == null || payload.Length < 12) return;
            int dialogueId = BitConverter.ToInt32(payload, 0);
            int nameByteLength = BitConverter.ToInt32(payload, 4);
            // The name length must be non-negative and leave room for the 4-byte item count. For
            // example, length 10 puts the name at 8-17, the count at 18 and the records from 22.
            if (nameByteLength < 0 || 8 + nameByteLength + 4 > payload.Length)
            {
                return;
            }
            string name = nameByteLength > 0
                ? System.Text.Encoding.UTF8.GetString(payload, 8, nameByteLength)
                : string.Empty;
            int itemCount = BitConverter.ToInt32(payload, 8 + nameByteLength);
            // The list capacity comes from the packet's item count.
            List<NpcShopItem> items = new List<NpcShopItem>(itemCount);
            int at = 12 + nameByteLength;
            // Records are laid out six to a row by index; for example, i = 7 gives PosX 1 and PosY
            // 1.
            for (int i = 0; i < itemCount && at + 26 <= payload.Length; i++)
            {
                // A record is 26 bytes before its needs: ids, turn number, price, exchange
                // type, give count and the need count; each need is 12 bytes.
                NpcShopItem item = new NpcShopItem
                {
                    MainId = BitConverter.ToInt32(payload, at),
                    SubId = BitConverter.ToInt32(payload, at + 4),
                    TurnNum = BitConverter.ToInt32(payload, at + 8),
                    Price = BitConverter.ToInt64(payload, at + 12),
                    PosX = i % 6,
                    PosY = i / 6,
                };
                // Twenty bytes cover ids, turn number and price. After them come the exchange-type
                // byte, a 4-byte give count and a need-count byte, which make up the 26 bytes the
                // loop checks for.
                at += 20;
                item.ExType = payload[at];
                at++;
                item.GiveCount = BitConverter.ToInt32(payload, at);
                at += 4;
                int needCount = payload[at];
                at++;
                // If the needs do not fit, this item and every later one are dropped.
                if (at + needCount * 12 > payload.Length) break;
                item.Needs = new ExchangeNeed[needCount];
                for (int n = 0; n < needCount; n++)
                {
                    item.Needs[n] = new ExchangeNeed
                    {
                        MainId = BitConverter.ToInt32(payload, at),
                        SubId = BitConverter.ToInt32(payload, at + 4),
                        Count = BitConverter.ToInt32(payload, at + 8),
                    };
                    at += 12;
                }
                items.Add(item);
            }
            // The event fires even when parsing stopped early, with whatever items were read.
            NpcShopStockReceived?.Invoke(dialogueId, name, items);
        }

        void HandleNpcShopFb(byte[] payload)
        {
            if (payload == null || payload.Length < 4) return;
            int reason = BitConverter.ToInt32(payload, 0);
            // Subscribers get every reason code, while only codes 0-6 produce a notice.
            NpcShopRefused?.Invoke(reason);
            string message = reason switch
            {
                0 => Tr.T("ร้านนี้ไม่ได้เปิดขาย / ไม่พบพ่อค้า"),
                1 => Tr.T("อยู่ไกลจากพ่อค้าเกินไป"),
                2 => Tr.T("ร้านนี้ไม่มีของชิ้นนี้ขาย"),
                3 => Tr.T("เงินไม่พอ"),
                4 => RanGameText.Get("EMREQ_PET_BOOK_REWARD_FB_NEEDSLOT"),
                5 => Tr.T("ไอเทมนี้ขายไม่ได้"),
                6 => Tr.T("ไม่มีไอเทมนี้ในกระเป๋า"),
                _ => null,
            };
            if (message != null) RanUnityClient.UI.Hud.RanHudMobile.Instance?.ShowNotice(message);
        }

        void HandlePlayerCombatStats(byte[] payload)
        {
            if (payload == null) return;
            // 60 bytes carry the status sheet; 108 adds the summed values, which read 0
            // on shorter packets.
            if (payload.Length < 60) return;
            bool hasSum = payload.Length >= 108;
            // At reads the int at the given index times 4, so index 14 ends at byte 59 and index
            // 26 at byte 107.
            int At(int index) => BitConverter.ToInt32(payload, index * 4);
            // The summed values at indexes 15-26 become 0 unless the packet reaches 108 bytes.
            int Sum(int i) => hasSum ? At(i) : 0;
            // Indexes 0-14 are the status sheet and 15-26 are the sums, passed in order.
            GameSession.SetCombatStats(
                At(0), At(1), At(2), At(3), At(4),
                At(5), At(6), At(7),
                At(8), At(9),
                At(10), At(11), At(12),
                At(13), At(14),
                Sum(15), Sum(16), Sum(17), Sum(18),
                Sum(19), Sum(20), Sum(21),
                Sum(22), Sum(23), Sum(24), Sum(25), Sum(26));
            // 112 bytes adds the item move-rate factor.
            if (payload.Length >= 112)
                RanVehicleClient.SetItemMoveRate(BitConverter.ToSingle(payload, 108));
            // 116 bytes adds the attack-speed factor.
            if (payload.Length >= 116)
                GameSession.SetAttackSpeed(BitConverter.ToSingle(payload, 112));
            // Extra attack range; 0 on packets that predate it.
            GameSession.SetRangePsyLong(payload.Length >= 120 ? BitConverter.ToSingle(payload, 116) : 0f);
            // These setters are always called, with 0 when their bytes are missing, whereas the
            // move-rate and attack-speed setters above are skipped and keep their previous values.
            GameSession.SetSkillRangeSums(
                payload.Length >= 124 ? BitConverter.ToSingle(payload, 120) : 0f,
                payload.Length >= 128 ? BitConverter.ToSingle(payload, 124) : 0f);
            // The global delay float at offset 128 needs a 132-byte packet; otherwise it resets to
            // 0.
            GameSession.SetSkillGlobalDelay(payload.Length >= 132 ? BitConverter.ToSingle(payload, 128) : 0f);
        }

        void HandleProductCraftFb(byte[] payload)
        {
            // Key(4), state(1), requested(4), made(4).
            if (payload == null || payload.Length < 13) return;
            // The 13-byte layout is an unsigned key (0), a state byte (4), then the requested (5)
            // and made (9) counts.
            RanUnityClient.UI.Hud.RanProductWindow.PrintFb(new RanUnityClient.UI.Hud.RanProductWindow.Fb
            {
                Key = BitConverter.ToUInt32(payload, 0),
                State = payload[4],
                Requested = BitConverter.ToInt32(payload, 5),
                Made = BitConverter.ToInt32(payload, 9),
            });
        }
    }
}
