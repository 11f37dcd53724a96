/*
 * Builds and maintains a two-pane settings window for an automated player, backed entirely by
 * RanBotSettings. The left pane lists 20 ordered attack slots, 8 buff slots, a heal slot and a
 * revive slot, plus a threshold slider and toggles. The right pane lists the skills in
 * GameSession.Skills. Picking is a two-step tap: a left row is armed into armed/armedIsBuff, then
 * a compatible learned skill writes its main/sub pair into that setting, saves, disarms and
 * rebuilds both panes. Update polls a fingerprint of the held weapons so greyed rows follow weapon
 * swaps, and RanScrollHeld lets it skip rebuilds while the list is pressed.
 */
using RanUnityClient.Network;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    // Main bot-settings window.
    //
    // ONE window with two panes: which SKILLS to cycle, and which BUFFS to
    // keep up. We do NOT cycle skills in their learned order; the order
    // matters, so we make the user decide it.
    public sealed class RanBotSkillWindow : RanAtlasWindow
    {
        protected override string Title
        {
            get { return RanBotJade.Title; }
        }

        protected override bool JadeChrome
        {
            get { return false; }
        }

        protected override float ChromeTabsHeight
        {
            get { return 46f; }
        }

        protected override void BuildChromeTabs(RectTransform strip)
        {
            RanBotJade.Tabs(strip, Font, Scale, 1);
        }

        protected override Vector2 ClientSize
        {
            get { return RanBotJade.ClientSize; }
        }

        protected override float HeightFraction
        {
            get { return 0.86f; }
        }

        // Which pane is armed for the next learned-skill tap:
        //   >= 0  an attack slot,
        //  -1     none,
        //  -2     the healer slot,
        //  -3     the revive slot.
        // The trailing [bool buff] flag is only meaningful for values >= 0.
        private int armed = -1;
        /// <summary>
        /// Set to true only when a buff row is armed, and reset to false whenever an attack, heal
        /// or revive row is armed, so a stale buff flag never carries over to another row.
        /// </summary>
        private bool armedIsBuff;

        // Sentinel "slot indices" for the healer and reviver rows. Attack slots
        // are 0..19 and buff slots are 0..7; anything below -1 is a support row.
        private const int HealSlotId = -2;
        private const int ReviveSlotId = -3;

        /// <summary>
        /// Builds the name of the armed target for the right pane's heading and is only called
        /// while something is armed. For slot indices it appends the 1-based number, e.g. armed = 3
        /// with armedIsBuff false gives the attack word followed by " 4"; the heal and revive
        /// sentinels get their own word with no number.
        /// </summary>
        private string SectionWord()
        {
            if (armed == HealSlotId) return Tr.T("ฮีล");
            if (armed == ReviveSlotId) return Tr.T("ชุบ");
            return (armedIsBuff ? Tr.T("บัฟ") : Tr.T("โจมตี")) + " " + (armed + 1);
        }

        /// <summary>
        /// Content rectangles of the two scroll panes. The Rebuild methods return early while these
        /// are null, so nothing is drawn before BuildContent has created them.
        /// </summary>
        private RectTransform slotContent;
        private RectTransform listContent;
        /// <summary>
        /// Only the right pane's scroll rect and hold tracker are kept; Update reads them to avoid
        /// rebuilding the list under a finger or during a flick.
        /// </summary>
        private ScrollRect listScroll;
        private RanScrollHeld listHeld;

        /// <summary>
        /// Layout in unscaled units that the widgets multiply by Scale: the left pane runs from x =
        /// 10 to 240, the right pane from 250 to 550, which leaves a 10-unit pad on both sides of
        /// the 560 width.
        /// </summary>
        private const float ClientW = 560f;
        private const float ClientH = 330f;
        private const float Pad = 10f;
        private const float Gap = 10f;
        private const float RowH = 44f;
        private const float RowGap = 5f;
        private const float LeftW = 230f;
        private const float RightW = ClientW - Pad * 2f - Gap - LeftW;   // 300
        private const float PanelH = ClientH - Pad * 2f;                 // 310

        /// <summary>
        /// The ground plate is drawn first so the two panels sit on top of it. The left panel's
        /// scroll and hold outputs are discarded because only the right list is guarded in Update.
        /// Rebuild is called last so both panes are filled once their content rectangles exist.
        /// </summary>
        protected override void BuildContent()
        {
            RanBotWidgets.Plate(Body, "Ground", new Vector4(0f, 0f, ClientSize.x, ClientSize.y),
                                Scale, RanBotWidgets.Ground);

            // Left: the ordered script.   Right: everything learned.
            slotContent = RanBotWidgets.ScrollPanel(Body, Font, new Vector4(Pad, Pad, LeftW, PanelH),
                                                    Scale, Tr.T("ช่องสกิล (ไล่จากบนลงล่าง)"),
                                                    out _, out _);
            listContent = RanBotWidgets.ScrollPanel(Body, Font,
                                                    new Vector4(Pad + LeftW + Gap, Pad, RightW, PanelH),
                                                    Scale, Tr.T("สกิลที่เรียนแล้ว"),
                                                    out listScroll, out listHeld);
            Rebuild();
        }

        // Opening the window re-reads what is in our hands and rebuilds, so
        // the greyings match the current weapon.
        public override void Show()
        {
            base.Show();
            // Storing the fingerprint here means the next Update poll sees no change and does not
            // repeat the rebuild that follows.
            hands = HandsFingerprint();
            Rebuild();
        }

        /// <summary>
        /// Both panes are rebuilt on every change because the left rows show the armed highlight
        /// and the right heading and tappable flags depend on what is armed.
        /// </summary>
        public void Rebuild()
        {
            RebuildSlots();
            RebuildList();
        }

        // ---- left : slots ----------------------------------------------

        private void RebuildSlots()
        {
            if (slotContent == null) return;
            // Destroy is deferred to the end of the frame, so old rows coexist briefly with new
            // ones. Walking the indices downwards keeps them valid whatever childCount does during
            // the loop.
            for (int i = slotContent.childCount - 1; i >= 0; i--)
                Destroy(slotContent.GetChild(i).gameObject);

            float inner = RanBotWidgets.PanelInner(LeftW);
            float y = 0f;

            RanBotWidgets.Label(slotContent, Font, "HeadAtk", new Vector4(2f, y, inner - 4f, 22f), Scale,
                                Tr.T("โจมตี (ไล่จากบนลงล่าง)"), 12, TextAnchor.MiddleLeft,
                                RanBotWidgets.Accent);
            y += 24f;
            // Twenty attack slots, read top to bottom; each row's y advances by RowH + RowGap = 49
            // units.
            for (int i = 0; i < 20; i++)
            {
                int captured = i;                       // lambdas close over loop vars
                var slot = RanBotSettings.Skills[i];
                int main = slot.Item1, sub = slot.Item2;
                // The pair (0,0) means an empty slot and skips the lookup. A nonzero pair that the
                // table doesn't know leaves def null, and its label falls back to the raw ids,
                // e.g. "(12,3)".
                var def = (main == 0 && sub == 0) ? null : RanSkillTable.Get(main, sub);
                bool armedRow = armed == i && !armedIsBuff;

                // Can it ever be cast with what we're holding?
                var cantUse = def != null &&
                              RanSkillWeaponRule.CheckLocal(def) != RanSkillWeaponRule.Hand.None;
                var label = def != null ? def.Name
                                        : (main == 0 && sub == 0 ? Tr.T("ว่าง") : "(" + main + "," + sub + ")");
                // Caption priority: a weapon refusal wins over the armed prompt, which wins over
                // the empty-slot prompt, which wins over the clear-on-second-tap prompt.
                var sub2 = cantUse ? RanSkillWeaponRule.RefusalMessage(def)
                         : armedRow ? Tr.T("← เลือกสกิลทางขวา")
                         : def == null ? Tr.T("แตะเพื่อเลือก")
                         :               Tr.T("แตะซ้ำเพื่อล้าง");

                RanBotWidgets.SkillRow(slotContent, Font, new Vector4(0f, y, inner, RowH), Scale,
                                       def != null ? def.Icon : null,
                                       (i + 1) + ".  " + label, sub2,
                                       cantUse ? RanBotWidgets.InkRefuse : (Color?)null, armedRow, true,
                                       () =>
                                       {
                                           // A second tap on the row that is already armed clears
                                           // it to (0,0), disarms and saves. A tap on any other
                                           // row only arms it, replacing whatever was armed
                                           // before, including a buff or support row.
                                           if (armed == captured && !armedIsBuff)
                                           {
                                               RanBotSettings.Skills[captured] = new System.ValueTuple<int, int>(0, 0);
                                               armed = -1;
                                               RanBotSettings.Save();
                                           }
                                           else { armed = captured; armedIsBuff = false; }
                                           Rebuild();
                                       }, def != null ? def.Kind : global::RanUnityClient.World.RanSkillTable.Skill.SkillKind.Attack);
                y += RowH + RowGap;
            }

            // Buffs: cast once, kept alive.
            y += 12f;
            RanBotWidgets.Label(slotContent, Font, "HeadBuff", new Vector4(2f, y, inner - 4f, 22f), Scale,
                                Tr.T("บัฟ (ต่ออายุเองเมื่อใกล้หมด)"), 12, TextAnchor.MiddleLeft,
                                RanBotWidgets.Accent);
            y += 24f;
            // Eight buff slots built the same way as the attack slots. Attack slot 2 and buff slot
            // 2 both set armed = 2 and are told apart only by armedIsBuff.
            for (int i = 0; i < 8; i++)
            {
                int captured = i;
                var slot = RanBotSettings.Buffs[i];
                int main = slot.Item1, sub = slot.Item2;
                var def = (main == 0 && sub == 0) ? null : RanSkillTable.Get(main, sub);
                bool armedRow = armed == i && armedIsBuff;
                // Same gate as the attack slots.
                var cantUse = def != null &&
                              RanSkillWeaponRule.CheckLocal(def) != RanSkillWeaponRule.Hand.None;
                var label = def != null ? def.Name
                                        : (main == 0 && sub == 0 ? Tr.T("ว่าง") : "(" + main + "," + sub + ")");
                var sub2 = cantUse ? RanSkillWeaponRule.RefusalMessage(def)
                         : armedRow ? Tr.T("← เลือกสกิลทางขวา")
                         : def == null ? Tr.T("แตะเพื่อเลือก")
                         :               Tr.T("แตะซ้ำเพื่อล้าง");

                RanBotWidgets.SkillRow(slotContent, Font, new Vector4(0f, y, inner, RowH), Scale,
                                       def != null ? def.Icon : null,
                                       (i + 1) + ".  " + label, sub2,
                                       cantUse ? RanBotWidgets.InkRefuse : (Color?)null, armedRow, true,
                                       () =>
                                       {
                                           // The clear-on-second-tap check must also match
                                           // armedIsBuff; otherwise tapping buff row 2 while
                                           // attack row 2 is armed would wipe the buff instead of
                                           // re-arming.
                                           if (armed == captured && armedIsBuff)
                                           {
                                               RanBotSettings.Buffs[captured] = new System.ValueTuple<int, int>(0, 0);
                                               armed = -1;
                                               RanBotSettings.Save();
                                           }
                                           else { armed = captured; armedIsBuff = true; }
                                           Rebuild();
                                       }, def != null ? def.Kind : global::RanUnityClient.World.RanSkillTable.Skill.SkillKind.Attack);
                y += RowH + RowGap;
            }

            // Healer: one skill, used once someone drops below the threshold.
            y += 12f;
            RanBotWidgets.Label(slotContent, Font, "HeadHeal", new Vector4(2f, y, inner - 4f, 22f), Scale,
                                Tr.T("ฮีลปาร์ตี้"), 12, TextAnchor.MiddleLeft,
                                RanBotWidgets.Accent);
            y += 24f;
            // SupportSlot draws one row at the current y and returns the height it used, which is
            // always 49.
            y += SupportSlot(inner, y, isRevive: false);

            // The slider spans 10 to 95. Each change is rounded and clamped before it is stored
            // and saved, e.g. 47.6 becomes 48, and the formatter shows the same rounded value with
            // a percent sign.
            RanBotWidgets.Range(slotContent, Font, new Vector4(2f, y, inner - 4f, RowH), Scale,
                                Tr.T("ยิงเมื่อเลือดต่ำกว่า"), 10f, 95f, RanBotSettings.HealPercent,
                                v => { RanBotSettings.HealPercent = Mathf.Clamp(Mathf.RoundToInt(v), 10, 95); RanBotSettings.Save(); },
                                v => Mathf.RoundToInt(v) + "%");
            y += 48f;
            // Each check box gets a getter and a setter lambda; every setter saves immediately, so
            // there is no separate apply step.
            RanBotWidgets.Check(slotContent, Font, new Vector4(2f, y, inner - 4f, 34f), Scale,
                                Tr.T("ฮีลตัวเองด้วย"),
                                () => RanBotSettings.HealSelf,
                                v => { RanBotSettings.HealSelf = v; RanBotSettings.Save(); });
            y += 38f;

            // Revive, and who goes first.
            y += RowGap * 2f;
            RanBotWidgets.Label(slotContent, Font, "HeadRev", new Vector4(2f, y, inner - 4f, 22f), Scale,
                                Tr.T("ชุบปาร์ตี้"), 12, TextAnchor.MiddleLeft,
                                RanBotWidgets.Accent);
            y += 24f;
            y += SupportSlot(inner, y, isRevive: true);

            RanBotWidgets.Check(slotContent, Font, new Vector4(2f, y, inner - 4f, 34f), Scale,
                                Tr.T("ชุบอัตโนมัติเมื่อเพื่อนตาย"),
                                () => RanBotSettings.AutoRevive,
                                v => { RanBotSettings.AutoRevive = v; RanBotSettings.Save(); });
            y += 38f;

            y += 12f;
            RanBotWidgets.Check(slotContent, Font, new Vector4(2f, y, inner - 4f, 34f), Scale,
                                Tr.T("ผู้เล่นสำคัญกว่าบอท"),
                                () => RanBotSettings.PlayerFirst,
                                v => { RanBotSettings.PlayerFirst = v; RanBotSettings.Save(); },
                                Tr.T("เมื่อคุณเดินหรือร่ายสกิลเอง บอทจะหยุด 1 วินาที"));
            y += 38f;
            RanBotWidgets.Check(slotContent, Font, new Vector4(2f, y, inner - 4f, 34f), Scale,
                                Tr.T("ช่วยปาร์ตี้ก่อน"),
                                () => RanBotSettings.PartyFirst,
                                v => { RanBotSettings.PartyFirst = v; RanBotSettings.Save(); },
                                Tr.T("ฮีลและชุบมาก่อนบัฟและโจมตี ปิดคือทำของตัวเองก่อน"));
            y += 38f;

            y += 6f;
            RanBotWidgets.Label(slotContent, Font, "Hint", new Vector4(2f, y, inner - 4f, 46f), Scale,
                                Tr.T("แตะช่องเพื่อเลือก แตะซ้ำเพื่อล้าง\n") +
                                Tr.T("สกิลที่อาวุธในมือใช้ไม่ได้ จะเป็นสีเทา และบอทจะข้าม\n") +
                                Tr.T("ช่องบัฟจะไม่ร่ายซ้ำถ้าเอฟเฟกต์ยังอยู่"),
                                10, TextAnchor.UpperLeft, RanBotWidgets.InkSoft);
            y += 46f;

            // The content height is the final y plus a 10-unit margin, scaled. With the fixed rows
            // above, y ends at 1864, so the left content is 1874 × Scale tall, and that is the
            // distance the panel can scroll.
            slotContent.sizeDelta = new Vector2(inner * Scale, (y + 10f) * Scale);
        }

        // A one-cast support slot: arms itself into the list and is filled
        // from there. isRevive=true is the revive row.
        private float SupportSlot(float width, float y, bool isRevive)
        {
            // Heal and revive are kept as separate main/sub fields rather than in the tuple
            // arrays, so the ids for slotId and the pair are picked by isRevive. Unlike the
            // arrays, a nonzero pair missing from the table shows the empty-slot label here.
            int slotId = isRevive ? ReviveSlotId : HealSlotId;
            int main = isRevive ? RanBotSettings.ReviveMid : RanBotSettings.HealMid;
            int sub = isRevive ? RanBotSettings.ReviveSid : RanBotSettings.HealSid;
            var def = (main == 0 && sub == 0) ? null : RanSkillTable.Get(main, sub);
            bool armedRow = armed == slotId;
            var cantUse = def != null &&
                          RanSkillWeaponRule.CheckLocal(def) != RanSkillWeaponRule.Hand.None;
            var label = def != null ? def.Name : Tr.T("ว่าง");
            var sub2 = cantUse ? RanSkillWeaponRule.RefusalMessage(def)
                     : armedRow ? Tr.T("← เลือกสกิลทางขวา")
                     : def == null ? Tr.T("แตะเพื่อเลือก")
                     :               Tr.T("แตะซ้ำเพื่อล้าง");

            RanBotWidgets.SkillRow(slotContent, Font, new Vector4(0f, y, width, RowH), Scale,
                                   def != null ? def.Icon : null,
                                   label, sub2,
                                   cantUse ? RanBotWidgets.InkRefuse : (Color?)null, armedRow, true,
                                   () =>
                                   {
                                       // A second tap zeroes both ids of this support row, disarms
                                       // and saves. A first tap arms the sentinel id and clears
                                       // armedIsBuff.
                                       if (armed == slotId)
                                       {
                                           if (isRevive) { RanBotSettings.ReviveMid = 0; RanBotSettings.ReviveSid = 0; }
                                           else          { RanBotSettings.HealMid = 0;   RanBotSettings.HealSid = 0; }
                                           armed = -1;
                                           RanBotSettings.Save();
                                       }
                                       else { armed = slotId; armedIsBuff = false; }
                                       Rebuild();
                                   }, def != null ? def.Kind : global::RanUnityClient.World.RanSkillTable.Skill.SkillKind.Attack);
            // Matches the per-row advance used by the attack and buff loops.
            return RowH + RowGap;
        }

        // ---- right : learned skills ------------------------------------

        private void RebuildList()
        {
            if (listContent == null) return;
            // Rebuilding the rows resets the content's position to the top
            // of the pane, so keep the scroll position across the rebuild.
            float keepScroll = listContent.anchoredPosition.y;
            for (int i = listContent.childCount - 1; i >= 0; i--)
                Destroy(listContent.GetChild(i).gameObject);

            float inner = RanBotWidgets.PanelInner(RightW);
            float y = 0f;

            // The heading names the armed target, or asks the user to pick a left slot first, and
            // is coloured accordingly.
            RanBotWidgets.Label(listContent, Font, "Head", new Vector4(2f, y, inner - 4f, 16f), Scale,
                                armed != -1 ? Tr.F("เลือกสกิลใส่{0}", SectionWord())
                                            : Tr.T("แตะช่องทางซ้ายก่อน แล้วจึงเลือกสกิล"),
                                10, TextAnchor.MiddleLeft, armed != -1 ? RanBotWidgets.Accent : RanBotWidgets.InkSoft);
            y += 20f;

            var skills = GameSession.Skills;
            // A null or empty learned list gets a single placeholder row, so the pane is never
            // blank.
            if (skills == null || skills.Count == 0)
            {
                RanBotWidgets.Label(listContent, Font, "None", new Vector4(2f, y, inner - 4f, RowH), Scale,
                                    Tr.T("ยังไม่มีสกิลที่เรียนไว้"), 11,
                                    TextAnchor.MiddleLeft, RanBotWidgets.InkSoft);
                y += RowH + RowGap;
            }
            else
            {
                // Counts learned skills the held weapon rules out. Those rows are still drawn but
                // can't be tapped, and the count is reported under the list.
                int hidden = 0;
                foreach (var k in skills)
                {
                    // A learned skill absent from the table gives a null def. Its row shows the
                    // raw ids and a missing-data caption, and it is never tappable.
                    var def = RanSkillTable.Get(k.MainId, k.SubId);
                    int captured_m = k.MainId, captured_s = k.SubId;
                    bool cantUse = def != null &&
                                   RanSkillWeaponRule.CheckLocal(def) != RanSkillWeaponRule.Hand.None;
                    if (cantUse) hidden++;

                    var kind = def != null ? def.Kind
                                           : global::RanUnityClient.World.RanSkillTable.Skill.SkillKind.Attack;
                    // With nothing armed everything reads as compatible.
                    // Otherwise only the kind that slot accepts does.
                    bool isPassive = kind == global::RanUnityClient.World.RanSkillTable.Skill.SkillKind
                                                                .Passive;
                    // With a support row armed, only IsHeal or IsResurrect skills qualify. A buff
                    // slot takes only Buff kind, and an attack slot takes any kind except Buff. A
                    // null def counts as compatible here, but tappable still rejects it.
                    bool compatible = def == null || armed == -1
                                   || (armed == HealSlotId   ? def.IsHeal
                                       : armed == ReviveSlotId ? def.IsResurrect
                                       : armedIsBuff ? kind == RanSkillTable.Skill.SkillKind.Buff
                                                     : kind != RanSkillTable.Skill.SkillKind.Buff);
                    // Passive skills are never picked into a slot.
                    if (isPassive) compatible = false;
                    // A row accepts taps only when it has table data, the weapon allows it and it
                    // fits the armed slot, and SkillRow is told so only while something is armed.
                    bool tappable = def != null && !cantUse && compatible;
                    var sk = def != null ? def.Name : "(" + captured_m + "," + captured_s + ")";
                    var line2 = def == null ? Tr.T("ไม่มีข้อมูลสกิลนี้ในตาราง")
                              : cantUse ? RanSkillWeaponRule.RefusalMessage(def)
                              : "Lv." + k.Level;

                    // The highlight comes from IsChosen, which checks only the 20 attack slots, so
                    // skills placed in buff, heal or revive slots are not highlighted.
                    RanBotWidgets.SkillRow(listContent, Font, new Vector4(0f, y, inner, RowH), Scale,
                                           def != null ? def.Icon : null,
                                           sk, line2, null,
                                           IsChosen(captured_m, captured_s), tappable && armed != -1,
                                           () =>
                                           {
                                               // Guards against taps with nothing armed, because
                                               // armed is used as an array index below.
                                               if (armed == -1) return;
                                               // Writes the pair into whichever setting is armed.
                                               // armed is 0..19 for attack slots or 0..7 for buff
                                               // slots, as set by the left rows.
                                               if (armed == HealSlotId)
                                               {
                                                   RanBotSettings.HealMid = captured_m;
                                                   RanBotSettings.HealSid = captured_s;
                                               }
                                               else if (armed == ReviveSlotId)
                                               {
                                                   RanBotSettings.ReviveMid = captured_m;
                                                   RanBotSettings.ReviveSid = captured_s;
                                               }
                                               else if (armedIsBuff)
                                                   RanBotSettings.Buffs[armed]  = new System.ValueTuple<int,int>(captured_m, captured_s);
                                               else
                                                   RanBotSettings.Skills[armed] = new System.ValueTuple<int,int>(captured_m, captured_s);
                                               // Disarming before the rebuild drops the highlight
                                               // and resets the heading.
                                               armed = -1;
                                               RanBotSettings.Save();
                                               Rebuild();
                                           }, kind);
                    y += RowH + RowGap;
                }

                // Say how many learned skills the held weapon can't use.
                if (hidden > 0)
                {
                    RanBotWidgets.Label(listContent, Font, "Blocked", new Vector4(2f, y, inner - 4f, 26f), Scale,
                                        Tr.F("{0} สกิลใช้กับอาวุธที่ถืออยู่ไม่ได้", hidden), 9,
                                        TextAnchor.UpperLeft, RanBotWidgets.InkRefuse);
                    y += 26f;
                }
            }

            // The size is set before the saved offset is restored, so the old scroll position is
            // applied to the freshly sized content.
            listContent.sizeDelta = new Vector2(inner * Scale, (y + 10f) * Scale);
            listContent.anchoredPosition = new Vector2(0f, keepScroll);
        }

        /// <summary>
        /// Linear scan of the attack slots that stops at the first matching main/sub pair.
        /// </summary>
        private static bool IsChosen(int mid, int sid)
        {
            foreach (var slot in RanBotSettings.Skills)
                if (slot.Item1 == mid && slot.Item2 == sid) return true;
            return false;
        }

        /// <summary>
        /// Last weapon fingerprint seen. It starts at int.MinValue, is refreshed in Show, and
        /// Update compares against it.
        /// </summary>
        private int hands = int.MinValue;

        // Re-check every 0.75 seconds rather than every frame: the only thing
        // that changes under an open window is what's in our hands.
        private float nextHandScan;

        /// <summary>
        /// Returns at once while the window is closed or before the next scan time. The scan time
        /// is advanced before the touch guards, so a held or coasting list is retried 0.75 seconds
        /// later rather than on every frame.
        /// </summary>
        private void Update()
        {
            if (!IsOpen || Time.time < nextHandScan) return;
            nextHandScan = Time.time + 0.75f;

            // Never rebuild under a finger: that would change what's there and
            // turn the press into a tap on something it wasn't aimed at.
            if (listHeld != null && listHeld.Held) return;
            // A squared velocity above 1 means the list is still moving faster than 1 unit per
            // second after a flick.
            if (listScroll != null && listScroll.velocity.sqrMagnitude > 1f) return;

            int fp = HandsFingerprint();
            if (fp == hands) return;
            hands = fp;
            Rebuild();
        }

        // Everything that decides a row's colour.
        private static int HandsFingerprint()
        {
            // Folds two values from WornAtt into one int as first × 397 + second, e.g. 2 and 3
            // give 797, so a change in either one usually changes the result.
            return global::RanUnityClient.World.RanSkillWeaponRule.WornAtt(6) * 397
                 + global::RanUnityClient.World.RanSkillWeaponRule.WornAtt(5);
        }
    }

    /// <summary>
    /// Tracks touch state on the right pane: Held is true from pointer down to pointer up, and
    /// Dragging from drag begin to drag end. In this window only Held is read, by Update.
    /// </summary>
    public sealed class RanScrollHeld : MonoBehaviour,
        UnityEngine.EventSystems.IBeginDragHandler, UnityEngine.EventSystems.IEndDragHandler,
        UnityEngine.EventSystems.IPointerDownHandler, UnityEngine.EventSystems.IPointerUpHandler
    {
        public bool Held { get; private set; }
        public bool Dragging { get; private set; }

        public void OnPointerDown(UnityEngine.EventSystems.PointerEventData e) { Held = true; }
        public void OnPointerUp(UnityEngine.EventSystems.PointerEventData e) { Held = false; }
        public void OnBeginDrag(UnityEngine.EventSystems.PointerEventData e) { Dragging = true; }
        public void OnEndDrag(UnityEngine.EventSystems.PointerEventData e) { Dragging = false; }
    }
}
