using System;
using System.Collections.Generic;
using System.Text;
using RanUnityClient.UI.Hud;
using UnityEngine;

namespace RanUnityClient.World
{
    public sealed partial class WorldNet : MonoBehaviour
    {
        // Class change result: on success the new class, the unequipped count and the skill
        // refund are announced and the player goes back to character select; otherwise the
        // refusal reason is shown.
        private void HandleClassChangeFb(byte[] p)
        {
            // 16 bytes: int result, ushort class, ushort unequipped count, long refund.
            if (p == null || p.Length < 16) return;
            int result      = BitConverter.ToInt32(p, 0);
            int newClass    = BitConverter.ToUInt16(p, 4);
            int unequipped  = BitConverter.ToUInt16(p, 6);
            long refund     = BitConverter.ToInt64(p, 8);

            // Only result 1 is success. Every other code is shown as a refusal and leaves the
            // character in the world.
            if (result == 1)
            {
                string done = Tr.F("เปลี่ยนเป็นอาชีพ {0} แล้ว", new object[] { RanCharClassWord.Full(newClass) });
                if (unequipped > 0) done += Tr.F(" - ถอดของ {0} ชิ้นลงกระเป๋า", new object[] { unequipped });
                if (refund > 0L) done += Tr.F(" - คืนค่าเรียนสกิล {0:N0}", new object[] { refund });
                done += Tr.T(" - กลับสู่หน้าเลือกตัวละคร");
                RanUnityClient.UI.Hud.RanHudMobile.Instance?.ShowNotice(done);
                RanUnityClient.UI.Hud.RanHudMobile.Instance?.AddChatLine(done);
                // The notice and chat line are posted before the world is torn down.
                ReturnToLobby();
                return;
            }

            string reason;
            switch (result)
            {
                case 2: reason = Tr.T("ไม่พบบัตรเปลี่ยนอาชีพในกระเป๋า"); break;
                case 3: reason = Tr.T("ไอเทมนี้ใช้เปลี่ยนอาชีพไม่ได้"); break;
                case 4: reason = Tr.T("เป็นอาชีพนี้อยู่แล้ว"); break;
                case 5: reason = Tr.T("อาชีพเอ็กตรีมเปลี่ยนอาชีพไม่ได้ (ทั้งเปลี่ยนเข้าและเปลี่ยนออก)"); break;
                case 6: reason = Tr.T("เปลี่ยนได้เฉพาะอาชีพเพศเดียวกันที่มีในเกม"); break;
                case 7: reason = Tr.T("เปลี่ยนอาชีพได้เฉพาะในศูนย์การศึกษา"); break;
                case 8: reason = Tr.T("เปลี่ยนอาชีพไม่ได้ระหว่างเทรด เปิดร้าน ดวล หรือขี่พาหนะ"); break;
                case 9: reason = Tr.T("กระเป๋าไม่พอสำหรับของที่ต้องถอด - เคลียร์กระเป๋าก่อน"); break;
                case 10: reason = Tr.T("บันทึกไม่สำเร็จ ยังไม่มีอะไรเปลี่ยน ลองใหม่อีกครั้ง"); break;
                default: reason = Tr.T("เปลี่ยนอาชีพไม่สำเร็จ"); break;
            }
            RanUnityClient.UI.Hud.RanHudMobile.Instance?.ShowNotice(reason);
        }

        // Tears the world down and reopens the login UI at character select.
        private static void ReturnToLobby()
        {
            // The world is torn down before the login UI is built. If no controller instance
            // exists afterwards, the login UI stays at its default screen.
            WorldSceneBuilder.Teardown();
            RanUnityClient.UI.LoginSceneBuilder.BuildLoginUI(false);
            if (RanUnityClient.UI.LoginUIController.Instance != null)
                RanUnityClient.UI.LoginUIController.Instance.ReturnToCharacterSelect();
        }

        // Firecracker broadcast: the item id and the world position of the burst.
        private void HandleFireCrackerBrd(byte[] p)
        {
            // Bytes 0..3 are not read. The item id is the pair at 4 and 8, and the position
            // follows as three floats.
            if (p == null || p.Length < 24) return;
            int map    = BitConverter.ToInt32(p, 4);
            int side   = BitConverter.ToInt32(p, 8);
            float fx   = BitConverter.ToSingle(p, 12);
            float fy   = BitConverter.ToSingle(p, 16);
            float fz   = BitConverter.ToSingle(p, 20);
            // The firecracker's targetEffect (items.json) names the burst prefab.
            string effect = RanItemTable.Get(map, side)?.TargetEffect;
            if (string.IsNullOrEmpty(effect))
            {
                Debug.Log($"[firecracker] ({map},{side}) carries no targetEffect in items.json.");
                return;
            }
            // Only the file name is used, without folder or extension, to find the prefab under
            // Effects/.
            string name = System.IO.Path.GetFileNameWithoutExtension(effect);
            var prefab = RanMapBundles.Load<GameObject>("Effects/" + name);
            if (prefab == null)
            {
                Debug.Log($"[firecracker] no prefab Effects/{name} for '{effect}' - run RAN Mobile > Build Skill Effects.");
                return;
            }
            var burst = UnityEngine.Object.Instantiate(prefab);
            burst.name = "Firecracker";
            burst.transform.position = new Vector3(fx, fy, fz);
            // The burst removes itself after 8 s whether or not its effect has finished.
            UnityEngine.Object.Destroy(burst, 8f);
        }

        // Inventory line info: hands the line counts and the usable cell count to the session.
        private void HandleInvenLineInfo(byte[] payload)
        {
            // Layout: three ushorts (own lines, vehicle lines, max line) followed by the int cell
            // count at 6.
            if (payload == null || payload.Length < 10) return;
            int ownLines   = BitConverter.ToUInt16(payload, 0);   // card lines on this character
            int vehLines   = BitConverter.ToUInt16(payload, 2);
            int maxLine    = BitConverter.ToUInt16(payload, 4);
            int defaultRow = BitConverter.ToInt32(payload, 6);
            RanUnityClient.Network.GameSession.SetInvenLine(ownLines, vehLines, maxLine, defaultRow);
            Debug.Log($"[items] inven lines: {ownLines} card line(s) on {vehLines} default (max {maxLine}) -> {defaultRow} usable cells.");
        }

        // Inventory line card result: every outcome is shown, so the prompt is never a silent no-op.
        private void HandleInvenLineFb(byte[] payload)
        {
            if (payload == null || payload.Length < 6) return;
            int result  = BitConverter.ToInt32(payload, 0);
            int ownLine = BitConverter.ToUInt16(payload, 4);

            string key;
            switch (result)
            {
                case 1: key = "EMREQ_INVENLINE_FB_OK"; break;
                case 2: key = "EMREQ_INVENLINE_FB_NOITEM"; break;
                case 3: key = "EMREQ_INVENLINE_FB_MAXLINE"; break;
                default: key = "EMREQ_INVENLINE_FB_FAIL"; break;
            }

            RanUnityClient.UI.Hud.RanHudMobile.Instance?.ShowNotice(RanGameText.Get(key));
            InvenLineFbReceived?.Invoke(result, ownLine);
        }

        // Inventory move / split result.
        private void HandleInvenMoveFb(byte[] payload)
        {
            if (payload == null || payload.Length < 4) return;
            int result = BitConverter.ToInt32(payload, 0);
            string notice;
            switch (result)
            {
                // Result 0 is success. The event below still fires for every result, success
                // included.
                case 0: notice = null; break;   // the moved stack is the confirmation
                case 3: notice = RanGameText.Get("INVENTORY_INVALID_SLOT"); break;
                case 4: notice = Tr.T("ไอเทมนี้แยกไม่ได้"); break;
                case 5: notice = RanGameText.Get("EMREQ_PET_BOOK_REWARD_FB_NEEDSLOT"); break;
                case 6: notice = Tr.T("จำนวนที่แยกไม่ถูกต้อง"); break;
                default: notice = Tr.T("ย้ายไอเทมไม่สำเร็จ"); break;
            }
            if (notice != null) RanUnityClient.UI.Hud.RanHudMobile.Instance?.ShowNotice(notice);
            InvenMoveFbReceived?.Invoke(result);
        }

        // Buy-back list: a flag, a count, then a price and an item record per entry.
        // A truncated tail just stops the list early.
        private void HandleRebuyList(byte[] payload)
        {
            // A negative count gives an empty list and never a negative capacity.
            if (payload == null || payload.Length < 5) return;
            bool canFetch = payload[0] != 0;
            int count = BitConverter.ToInt32(payload, 1);
            int pos = 5;
            var items = new List<RebuyItem>(Mathf.Max(0, count));
            // An entry is read only while its 8-byte price and the smallest item record both fit.
            // A record that fails to parse ends the list with the entries read so far.
            for (int i = 0; i < count && pos + 8 + ItemRecordMin <= payload.Length; i++)
            {
                long price = BitConverter.ToInt64(payload, pos); pos += 8;
                RanUnityClient.Network.GameSession.OwnedItem item;
                if (!TryReadItemRecord(payload, ref pos, -1, out item)) break;
                items.Add(new RebuyItem { Price = price, Item = item });
            }
            RebuyListReceived?.Invoke(canFetch, items);
        }

        // Auto-sell answer.
        private void HandleAutoSellFb(byte[] payload)
        {
            // Two ints and a long; a shorter message is dropped without raising the event.
            if (payload == null || payload.Length < 16) return;
            int size = BitConverter.ToInt32(payload, 0);
            int dash = BitConverter.ToInt32(payload, 4);
            long sell = BitConverter.ToInt64(payload, 8);
            AutoSellFbReceived?.Invoke(size, dash, sell);
        }

        // Buy-back answer.
        private void HandleRebuyFb(byte[] payload)
        {
            if (payload == null || payload.Length < 12) return;
            int result = BitConverter.ToInt32(payload, 0);
            long price = BitConverter.ToInt64(payload, 4);
            string key;
            switch (result)
            {
                case 1: key = "BUY_REBUYITEM_NOT_ENOUGH_MONEY"; break;
                case 2: key = "BUY_REBUYITEM_CAN_NOT_BUY_ITEM"; break;
                case 3: key = "BUY_REBUYITEM_NOT_ENOUGH_INVEN"; break;
                case 4: key = "BUY_REBUYITEM_OVER_DURATION"; break;
                // Code 5 is the success case here. Every code, including success, is shown as a
                // notice.
                case 5: key = "BUY_REBUYITEM_SUCCESS"; break;
                default: key = "BUY_REBUYITEM_FAILED"; break;
            }
            RanUnityClient.UI.Hud.RanHudMobile.Instance?.ShowNotice(RanGameText.Get(key));
            RebuyFbReceived?.Invoke(result, price);
        }

        // Item exchange answer: the result plus the item id it concerns.
        private void HandleExchangeFb(byte[] payload)
        {
            if (payload == null || payload.Length < 12) return;
            int result = BitConverter.ToInt32(payload, 0);
            int mid = BitConverter.ToInt32(payload, 4);
            int sid = BitConverter.ToInt32(payload, 8);
            string key;
            switch (result)
            {
                case 1: key = "BUYITEM_EXCHANGE_SUCCESS"; break;
                case 2: key = "BUYITEM_ITEM_EXCHANGE"; break;
                case 3: key = "BUYITEM_RANPT_EXCHANGE"; break;
                case 4: key = "BUYITEM_LVPT_EXCHANGE"; break;
                case 5: key = "BUYITEM_NOSPACE"; break;
                default: key = "BUYITEM_EXCHANGE_FAILED"; break;
            }
            string refusal = RanGameText.Get(key);
            // Only the success text names the item, through its %s parameter.
            if (result == 1)
            {
                var retBase = RanItemTable.Get(mid, sid);
                if (retBase != null && refusal.Contains("%s")) refusal = refusal.Replace("%s", retBase.Name);
            }
            RanUnityClient.UI.Hud.RanHudMobile.Instance?.ShowNotice(refusal);
            ExchangeFbReceived?.Invoke(result, mid, sid);
        }

        // Item destruction result.
        private void HandleGarbageFb(byte[] payload)
        {
            if (payload == null || payload.Length < 4) return;
            int result = BitConverter.ToInt32(payload, 0);
            string msg;
            switch (result)
            {
                // Only code 1 means the item was destroyed.
                case 1: msg = RanGameText.Get("EMGARBAGE_RESULT_FB_MSG"); break;
                case 3: msg = Tr.T("ไอเทมนี้ทำลายไม่ได้"); break;
                case 4: msg = Tr.T("เงินไม่พอ (ค่าทำลาย 10,000)"); break;
                default: msg = Tr.T("ทำลายไอเทมไม่สำเร็จ"); break;
            }
            RanUnityClient.UI.Hud.RanHudMobile.Instance?.ShowNotice(msg);
            GarbageFbReceived?.Invoke(result);
        }

        // Authoritative EXP / level / remaining stat + skill points.
        private void HandlePlayerExp(byte[] payload)
        {
            // 57 bytes cover every field up to the level-up flag at byte 56. Messages for another
            // character are ignored.
            if (payload.Length < 57) return;
            if (BitConverter.ToInt32(payload, 0) != RanUnityClient.Network.GameSession.ChaNum)
                return;
            long exp = BitConverter.ToInt64(payload, 4);
            long expMax = BitConverter.ToInt64(payload, 12);
            int level = BitConverter.ToInt32(payload, 20);
            int pts = BitConverter.ToInt32(payload, 24);
            int skillPts = BitConverter.ToInt32(payload, 28);

            // HP / MP / SP ride in the same message; a level-up refills them on the server
            // and this is how the client learns of it.
            int hp = BitConverter.ToInt32(payload, 32);
            int mhp = BitConverter.ToInt32(payload, 36);
            int mp = BitConverter.ToInt32(payload, 40);
            int mmp = BitConverter.ToInt32(payload, 44);
            int sp = BitConverter.ToInt32(payload, 48);
            int spMax = BitConverter.ToInt32(payload, 52);
            bool leveled = payload[56] != 0;
            // Both pop helpers diff the new values against the HP, MP and SP still stored in
            // GameSession, so they must run before UpdateProgress overwrites them; moved after it,
            // every delta would be zero.
            PopPetRegenNumber(hp, mhp);
            PopVitalChanges(hp, mhp, mp, mmp, sp, spMax, leveled);
            RanUnityClient.Network.GameSession.UpdateProgress(exp, expMax, level, pts, skillPts, hp, mhp, mp, mmp, sp, spMax);

            if (leveled)
            {
                // Level-up burst on the player.
                if (player != null)
                    RanCharEffects.PlayAt("strLEVELUP_EFFECT", player.position, player.rotation);
                Debug.Log($"[WorldNet] level up! now Lv.{level} (+{pts} stat pts, exp {exp}/{expMax})");
                Ep1.Ep1Gaps1.OnLocalLevelUp(level);
            }
        }

        // Per-lane carry and timer: all three pools share one cap path but never
        // one timer, so a tick elsewhere can't delay this lane's next pop.
        private void PopVitalChanges(int hp, int maxHp, int mp, int maxMp, int sp, int maxSp, bool leveled)
        {
            if (player == null) return;
            int dHp = hp - RanUnityClient.Network.GameSession.Hp;
            int dMp = mp - RanUnityClient.Network.GameSession.Mp;
            int dSp = sp - RanUnityClient.Network.GameSession.Sp;
            if (leveled)
            {
                // A level-up rewrites every gauge at once; that is not a gain to pop, and stale
                // carry from before it must not release on the first damage tick after.
                hpPopCredit = 0;
                vitalLossCarry[0] = vitalLossCarry[1] = vitalLossCarry[2] = 0;
                return;
            }
            // Pops appear at 1.55 units above the player's feet, scaled by unitScale.
            Vector3 at = player.position + new Vector3(0f, unitScale * 1.55f, 0f);
            if (dHp > 0)
            {
                // The credited share is consumed first; only the rest is gated by the percentage.
                int admitted = Mathf.Min(dHp, hpPopCredit);
                hpPopCredit -= admitted;
                int capped = dHp - admitted;
                // The threshold is maxHp times VitalGainFraction, rounded and at least 1. With
                // maxHp 1000 and a fraction of 0.05, only a gain of 50 or more pops. Smaller gains
                // are dropped, not carried.
                if (capped > 0 && maxHp > 0
                    && capped >= Mathf.Max(1, Mathf.RoundToInt(maxHp * VitalGainFraction)))
                    RanVitalPop.Pop(RanVitalPop.Pool.Hp, capped, at);
            }
            else if (dHp < 0)
            {
                PopVitalLoss(0, RanVitalPop.Pool.Hp, dHp, at);
            }
            PopVitalPool(1, RanVitalPop.Pool.Mp, dMp, maxMp, at);
            PopVitalPool(2, RanVitalPop.Pool.Sp, dSp, maxSp, at);
        }

        private void PopVitalPool(int lane, RanVitalPop.Pool pool, int delta, int max, Vector3 at)
        {
            if (delta > 0)
            {
                // MP and SP gains use the same percentage threshold as HP but no credit.
                // Sub-threshold gains are dropped.
                if (max > 0
                    && delta >= Mathf.Max(1, Mathf.RoundToInt(max * VitalGainFraction)))
                    RanVitalPop.Pop(pool, delta, at);
            }
            else if (delta < 0)
            {
                PopVitalLoss(lane, pool, delta, at);
            }
        }

        /// <summary>
        /// Called only with negative deltas. Losses keep adding to the lane's carry, and the total
        /// pops only once VitalLossPopInterval has passed since that lane's last pop. For example,
        /// hits of -20, -15 and -10 inside one interval show as a single -45. A carry left when the
        /// interval ends waits for the lane's next loss to be shown.
        /// </summary>
        private void PopVitalLoss(int lane, RanVitalPop.Pool pool, int delta, Vector3 at)
        {
            vitalLossCarry[lane] += delta;
            if (Time.time < vitalLossNextPop[lane]) return;
            int popped = vitalLossCarry[lane];
            // The carry only ever holds losses, so this stops a zero from popping after a reset.
            if (popped >= 0) return;
            vitalLossCarry[lane] = 0;
            vitalLossNextPop[lane] = Time.time + VitalLossPopInterval;
            RanVitalPop.Pop(pool, popped, at);
        }

        // Pet HP regen: HP gains up to the pet's regen rate over the elapsed window are carried
        // and popped as one number at most once a second.
        private void PopPetRegenNumber(int hp, int maxHp)
        {
            float now = Time.time;
            // This is the time since the previous vitals message, clamped to 0..5 s. The first
            // message after start has no previous time and gives a window of 0, which clears the
            // carry.
            float window = petRegenAt > 0f ? Mathf.Clamp(now - petRegenAt, 0f, 5f) : 0f;
            petRegenAt = now;
            float rate = RanPetClient.RegenRateHp;
            if (rate <= 0f || window <= 0f || player == null || maxHp <= 0)
            {
                petRegenCarry = 0f;
                return;
            }
            int gained = hp - RanUnityClient.Network.GameSession.Hp;
            // A gain is credited only up to what regen could explain. Example: maxHp 1000, rate
            // 0.01 and a 2 s window allow at most 20. A larger heal counts as 20 here.
            if (gained > 0) petRegenCarry += Mathf.Min(gained, maxHp * rate * window);
            if (now < petRegenNextPop) return;
            int popped = Mathf.FloorToInt(petRegenCarry);
            if (popped <= 0) return;
            // Only the whole part pops. The fraction stays in the carry for the next pop, at most
            // one per second.
            petRegenCarry -= popped;
            petRegenNextPop = now + PetRegenPopInterval;
            RanVitalPop.Pop(RanVitalPop.Pool.Hp, popped,
                player.position + new Vector3(0f, unitScale * 1.55f, 0f));
        }

        // Authoritative stat block (incl. max_hp).
        private void HandlePlayerStatsUpdate(byte[] payload)
        {
            if (payload.Length < 16) return;
            // The payload order is fla, spi, sta, intel, str, dex (2 bytes each), then max HP at
            // 12. The reads follow the names, not the offsets.
            int str = BitConverter.ToUInt16(payload, 8);
            int fla = BitConverter.ToUInt16(payload, 0);
            int spi = BitConverter.ToUInt16(payload, 2);
            int dex = BitConverter.ToUInt16(payload, 10);
            int sta = BitConverter.ToUInt16(payload, 4);
            int intel = BitConverter.ToUInt16(payload, 6);
            int maxHp = BitConverter.ToInt32(payload, 12);
            RanUnityClient.Network.GameSession.UpdateStats(str, dex, spi, intel, sta, fla, maxHp);
        }

        private void ShowDamageTaken(int damage, bool critical = false, bool crushing = false)
        {
            if (player == null) return;
            SpawnDamageTakenNumber(player.position, unitScale, damage, critical, crushing);
        }

        // Hit reaction: cancel the swing, fail a running cast, then play the Hit trigger.
        private void ReceiveShock()
        {
            // The swing is cancelled and any cast failed before the trigger is set, so the Hit
            // state isn't overridden by an attack or cast that is still running.
            CombatController.Instance?.InterruptSwing(true);
            var effects = RanSkillEffects.Instance;
            if (effects != null && effects.IsCasting) effects.CancelCast();
            SetPlayerTrigger("Hit");
        }

        // No-op if the player's Animator (or its controller) isn't up yet.
        private void SetPlayerTrigger(string trigger)
        {
            if (player != null)
            {
                // The Animator is looked up again on every call so a rebuilt player model is
                // picked up. If none is found, the previously cached one stays in use.
                var anim = player.GetComponentInChildren<Animator>();
                if (anim != null) playerAnim = anim;
            }
            if (playerAnim == null)
            {
                UnityEngine.Debug.LogWarning($"[WorldNet] '{trigger}' not delivered: no Animator on the player (player transform is {(player == null ? "null" : player.name)}).");
                return;
            }
            if (playerAnim.runtimeAnimatorController == null)
            {
                UnityEngine.Debug.LogWarning($"[WorldNet] '{trigger}' not delivered: the player's Animator has no controller. Run RAN Mobile > Build Locomotion Clips.");
                return;
            }
            bool hasParam = false;
            foreach (var p in playerAnim.parameters)
            {
                if (p.type == AnimatorControllerParameterType.Trigger && p.name == trigger) { hasParam = true; break; }
            }
            if (!hasParam)
            {
                UnityEngine.Debug.LogWarning($"[WorldNet] '{trigger}' not delivered: controller '{playerAnim.runtimeAnimatorController.name}' has no such trigger. Rebuild the locomotion controllers so the reaction states exist.");
                return;
            }
            // Only a warning: the trigger is still set, so it fires once the Animator runs again.
            if (!playerAnim.enabled || !playerAnim.gameObject.activeInHierarchy)
            {
                UnityEngine.Debug.LogWarning($"[WorldNet] '{trigger}' set on an inactive Animator " +
                    $"(enabled={playerAnim.enabled}, active={playerAnim.gameObject.activeInHierarchy}).");
            }

            // Reset the other reaction triggers before arming.
            foreach (var t in PlayerReactions) if (t != trigger) playerAnim.ResetTrigger(t);
            playerAnim.SetTrigger(trigger);
        }

        // Crow level table: replaces the known levels, then repaints the mob name plates.
        private void HandleCrowLevels(byte[] payload)
        {
            if (payload == null || payload.Length < 4) return;
            // The table replaces the old one, so an empty or truncated message leaves no stale
            // levels. Entries are 6 bytes (int id, ushort level). A repeated id keeps its last
            // level.
            crowLevels.Clear();
            int count = BitConverter.ToInt32(payload, 0);
            int offset = 4;
            for (int i = 0; i < count && offset + 6 <= payload.Length; i++)
            {
                int crowId = BitConverter.ToInt32(payload, offset);
                int level = BitConverter.ToUInt16(payload, offset + 4);
                offset += 6;
                crowLevels[crowId] = level;
            }
            RepaintMobNames();
        }

        // EMREQ_CROW_NAMES: resolve known crow ids to their names and kind.
        // Views already spawned are repainted in place.
        private void HandleCrowNames(byte[] payload)
        {
            if (payload.Length < 4) return;
            int count = BitConverter.ToInt32(payload, 0);
            int offset = 4;
            int used = 0;
            for (int i = 0; i < count; i++)
            {
                // Each entry has a 7-byte header (int id, kind byte, ushort length) followed by
                // that many bytes of UTF-8 name. A short header or name ends the parse. Entries
                // already read are kept and merged into the existing names, not replacing them.
                if (offset + 7 > payload.Length) break;
                int crowId = BitConverter.ToInt32(payload, offset);
                byte kind = payload[offset + 4];
                int nameLen = BitConverter.ToUInt16(payload, offset + 5);
                offset += 7;
                if (offset + nameLen > payload.Length) break;
                crowNames[crowId] = new CrowLabel
                {
                    Name = RanLocaleText.CrowName(Encoding.UTF8.GetString(payload, offset, nameLen)),
                    Kind = kind,
                };
                offset += nameLen;
                used++;
            }
            Debug.Log($"[WorldNet] received {used} crow names");
            foreach (var view in mobs.Values)
            {
                if (!crowNames.TryGetValue(view.CrowId, out CrowLabel label)) continue;
                // An NPC kind marks the view as an NPC, which anything keyed on it (the quest mark) needs.
                if (label.Kind == 3 || label.Kind == 2) view.IsNpc = true;
                if (view.NameLabel != null)
                {
                    view.NameLabel.text = view.HideName ? string.Empty : MobPlateText(label, view.Level, view.IsNpc, view.CrowId);
                    view.NameLabel.color = view.IsAlly ? NameColorAlly : MobNameColor(view.CrowId, label, view.IsNpc);
                    SizeNameBackdrop(view.NameLabel, view.NameBackdrop);
                }
                if (view.IsNpc) ApplyQuestMarker(view, RanQuestState.MarkerOf(view.CrowId));
            }
        }

        // Monster attack: attacker, victim, damage and the victim's vitals after the hit, then a
        // flag byte (1 = show without damage, 2 = not aimed, 8 = critical) and an optional effect word.
        private void HandleMobAttack(byte[] payload)
        {
            if (payload.Length < 20) return;
            int attacker = BitConverter.ToInt32(payload, 0);
            int hitChaNum = BitConverter.ToInt32(payload, 4);

            // A monster just landed a blow on our character: remember it as our aggressor
            // for the auto-bot.
            if (hitChaNum == RanUnityClient.Network.GameSession.ChaNum)
                RanAutoBot.NoteAttackedBy(attacker);
            int damage = BitConverter.ToInt32(payload, 8);
            int hp = BitConverter.ToInt32(payload, 12);
            int maxHp = BitConverter.ToInt32(payload, 16);
            // Byte 20 and the effect word at 21..22 are optional. A 20-byte message has all flags
            // clear and no effect.
            bool dmgOnly = payload.Length >= 21 && (payload[20] & 1) != 0;
            bool noTarget = payload.Length >= 21 && (payload[20] & 2) != 0;
            // A critical flag on a zero-damage hit is ignored, so a miss never shows a critical
            // number.
            bool critical = payload.Length >= 21 && (payload[20] & 8) != 0 && damage > 0;
            int effectFlag = payload.Length >= 23 ? BitConverter.ToUInt16(payload, 21) : 0;
            if (effectFlag != 0)
                RanSkillEffects.Instance?.PlayHoldout(hitChaNum, 0, attacker, 2, effectFlag);

            // A swing that isn't aimed (noTarget) leaves the attacker's pose alone.
            if (!noTarget && mobs.TryGetValue(attacker, out var attackerView))
            {
                // A mob's attack is a standstill - pose back to neutral.
                attackerView.MoveSpeed = 0f;
                SetLocomotion(attackerView);
                if (hitChaNum == RanUnityClient.Network.GameSession.ChaNum)
                    attackerView.EngagedUntil = Time.time + 6f;
                // The generic Attack pose and its sound are skipped while a skill pose is still
                // playing, so they don't cut it short.
                if (Time.time >= attackerView.SkillPoseUntil)
                {
                    PlayOneShot(attackerView, "Attack");

                    // A mob's swing SFX, per crow.
                    if (attackerView.Root != null)
                    {
                        int atkSound = RanUnityClient.Assets.RanSoundTable.GetMobAttackSound(attackerView.CrowId, 0);
                        var atkPos = attackerView.Root.transform.position;
                        RanUnityClient.Assets.RanAudioManager.Instance
                            .PlaySFXAt(atkSound, atkPos, 0.8f, 200f, 2000f);
                    }
                }
            }

            // If the victim is a remote player (or you), show damage + play hurt
            if (hitChaNum != RanUnityClient.Network.GameSession.ChaNum)
            {
                var victim = RemotePlayerManager.Instance?.GetPlayer(hitChaNum);
                if (victim != null)
                {
                    victim.SetRemoteVitals(hp, maxHp);
                    if (damage > 0)
                    {
                        victim.PlayHurt();
                        // Damage numbers for remote victims are raised 20 units above their
                        // position. A damage-only hit shows a 0.
                        SpawnPvpDamageNumber(victim.transform.position + Vector3.up * 20f, damage, true, critical, false);
                    }
                    else if (dmgOnly)
                        SpawnPvpDamageNumber(victim.transform.position + Vector3.up * 20f, 0, true, false, false);
                }
                // Remote victims stop here, so the verbose log below only ever reports hits on us.
                return;
            }
            else
            {
                // Only our record carries vitals - refresh it before the damage number.
                RanUnityClient.Network.GameSession.UpdateVitals(hp,
                    RanUnityClient.Network.GameSession.Mp, RanUnityClient.Network.GameSession.Sp, maxHp);
                if (damage > 0 || dmgOnly) ShowDamageTaken(damage, critical, crushing: false);
                // Shock reaction when the hit carries the shock bit and we're still standing.
                if (damage > 0 && (effectFlag & 1) != 0 && hp > 0
                    && !RanUnityClient.Network.GameSession.IsDown
                    // A character being pushed plays no reaction.
                    && !(PlayerMovement.LocalPlayer != null && PlayerMovement.LocalPlayer.IsPushed)
                    // Nor does a stunned one.
                    && !RanBuffClient.IsStunned)
                    ReceiveShock();
                // Hit SFX on the human player.
                if (damage > 0)
                {
                    if (RanClipSound.Available && player != null)
                    {
                        RanClipSound.PlayReaction(this, player,
                            RanClipSound.ForShock(RanUnityClient.Network.GameSession.Sex, (int)RanWeaponSubtype.ResolveLocal()), 1f, 0.75f);
                    }
                    else
                    {
                        // Fallback hurt sound when clip sounds aren't available.
                        RanUnityClient.Assets.RanAudioManager.Instance.PlaySFX(139, 0.75f);
                    }
                }
            }

            if (VerboseCombatLog)
                Debug.Log($"[WorldNet] mob {attacker} hit me for {damage} -> {hp}/{maxHp} HP");
        }
    }
}
