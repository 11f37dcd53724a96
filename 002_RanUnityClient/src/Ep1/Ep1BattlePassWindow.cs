/*
 * Shows the Battle Pass in a window with two tabs: level rewards split into free and premium
 * columns, and the pass missions. Hook attaches handlers so that any progress change redraws an
 * open window, and switching the battlepass feature off closes it. ToggleFromMenu either hides the
 * window or checks the feature, creates or reuses the single instance, shows it and rebuilds.
 * Rebuild rewrites the level and EXP text, scales the EXP bar, draws the chosen tab and then adds
 * the close button.
 */
using System;
using System.Collections.Generic;
using RanUnityClient.UI.Hud;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.Ep1
{
    /// <summary>Battle Pass: level, EXP, free/premium reward rows, and the pass missions.</summary>
    public sealed class Ep1BattlePassWindow : Ep1ListWindow
    {
        /// <summary>
        /// Single shared window, created on demand by Ensure and checked for null and IsOpen by the
        /// static handlers.
        /// </summary>
        private static Ep1BattlePassWindow instance;
        private readonly List<RanHudButton> tabs = new List<RanHudButton>();
        /// <summary>
        /// 0 is rewards and 1 is missions; tab clicks switch without any feature check.
        /// </summary>
        private int tab;
        private Text info;
        private Image expFill;

        protected override string Title { get { return Tr.Pick("แบทเทิลพาส", "Battle Pass"); } }
        protected override float Width { get { return 520f; } }
        protected override float Height { get { return 560f; } }
        protected override float HeaderH { get { return 104f; } }
        protected override float FooterH { get { return 46f; } }

        public static void Hook()
        {
            // Removing before adding keeps a repeated Hook call from attaching the handlers twice.
            Ep1Progress.Changed -= OnChanged;
            Ep1Progress.Changed += OnChanged;
            Ep7FeatureState.Changed -= OnFeature;
            Ep7FeatureState.Changed += OnFeature;
        }

        private static void OnFeature(string key, bool on)
        {
            if (!on && key == "battlepass" && instance != null && instance.IsOpen) instance.Hide();
        }

        private static void OnChanged()
        {
            if (instance != null && instance.IsOpen) instance.Rebuild();
        }

        public static void ToggleFromMenu()
        {
            if (instance != null && instance.IsOpen) { instance.Hide(); return; }
            if (!Ep7FeatureState.Guard("battlepass"))
                return;
            Ep1BattlePassWindow win = Ensure(ref instance);
            if (win == null) return;
            win.Show();
            win.Rebuild();
        }

        protected override void BuildExtra()
        {
            Header.text = string.Empty;
            float rw = RowWidth;
            string[] names = { Tr.Pick("รางวัล", "Rewards"), Tr.Pick("ภารกิจ", "Missions") };
            float tabW = (rw - 4f) / 2f;
            for (int i = 0; i < 2; i++)
            {
                int t = i;
                tabs.Add(Button(Body, "bptab" + i, 8f + i * (tabW + 4f), 4f, tabW, 30f, names[i], BtnGrey,
                    () => { tab = t; Rebuild(); }));
            }
            info = Label(Body, 8f, 38f, rw, 40f, string.Empty, TextOn, 12, TextAnchor.UpperLeft);
            info.supportRichText = true;
            // The bar is a dark background with a blue fill inset by one unit on every side.
            RectTransform bar = Place(Body, "ExpBar", new Vector4(8f, 80f, rw, 16f));
            bar.gameObject.AddComponent<Image>().color = new Color(0.08f, 0.08f, 0.1f, 1f);
            RanBagGrid.Outline(bar, RowEdge);
            RectTransform fill = Place(bar, "Fill", new Vector4(1f, 1f, rw - 2f, 14f));
            expFill = fill.gameObject.AddComponent<Image>();
            expFill.color = new Color(0.30f, 0.62f, 0.95f, 1f);
            // With the pivot on the left edge, the x scale set in Rebuild grows the fill from the
            // left.
            fill.pivot = new Vector2(0f, 0.5f);
        }

        private void Rebuild()
        {
            for (int i = 0; i < tabs.Count; i++)
            {
                Image img = tabs[i].GetComponent<Image>();
                if (img != null) img.color = i == tab ? BtnBlue : BtnGrey;
            }
            // The close button is added again at the end of each Rebuild, so the old footer
            // children are removed first.
            for (int i = Footer.childCount - 1; i >= 0; i--) UnityEngine.Object.Destroy(Footer.GetChild(i).gameObject);
            ClearRows();
            uint level = Ep1Progress.BattlePass.Level;
            uint exp = Ep1Progress.BattlePass.Exp;
            // When the need for the current level is 0 or less, the " / need" part is left out and
            // the bar stays empty.
            int need = Ep1Progress.BattlePass.ExpNeed(level);
            if (!Ep1Progress.BattlePass.HasData)
                info.text = Tr.Pick("ยังไม่มีข้อมูลแบทเทิลพาสจากเซิร์ฟ", "No Battle Pass data from the server yet");
            else
                info.text = Tr.Pick(string.Format("<b>เลเวล {0}</b> / {1}   EXP {2:N0}{3}   ", level, Ep1Progress.BattlePass.LevelMax, exp, need > 0 ? " / " + need.ToString("N0") : string.Empty),
                    string.Format("<b>Level {0}</b> / {1}   EXP {2:N0}{3}   ", level, Ep1Progress.BattlePass.LevelMax, exp, need > 0 ? " / " + need.ToString("N0") : string.Empty))
                    + (Ep1Progress.BattlePass.Premium ? Tr.Pick("<color=#ffd75e>พรีเมียม</color>", "<color=#ffd75e>Premium</color>") : Tr.Pick("ทั่วไป (ใช้บัตรพรีเมียมเพื่อปลดแถวพรีเมียม)", "Free (use a premium card to unlock the premium row)"));
            // 300 EXP of 1200 needed fills a quarter of the bar; Clamp01 holds any EXP beyond the
            // need to a full bar.
            float ratio = need > 0 ? Mathf.Clamp01((float)exp / need) : 0f;
            expFill.rectTransform.localScale = new Vector3(ratio, 1f, 1f);
            if (tab == 0) DrawRewards();
            else DrawMissions();
            Button(Footer, "close", RowWidth - 100f, 2f, 100f, 34f, Tr.Pick("ปิด", "Close"), BtnGrey, Hide);
        }

        private void DrawRewards()
        {
            float rw = RowWidth;
            // The level column takes 70 units and the rest is split between free and premium: a
            // RowWidth of 500 gives 215 each.
            float half = (rw - 70f) / 2f;
            RectTransform headRow = AddRow(22f, out Image hImg);
            hImg.color = GroundBack;
            Label(headRow, 4f, 0f, 60f, 22f, Tr.Pick("เลเวล", "Level"), TextDim, 11, TextAnchor.MiddleCenter);
            Label(headRow, 66f, 0f, half, 22f, Tr.Pick("ทั่วไป", "Free"), TextDim, 11, TextAnchor.MiddleCenter);
            Label(headRow, 66f + half, 0f, half, 22f, Tr.Pick("พรีเมียม", "Premium"), new Color(1f, 0.85f, 0.40f), 11, TextAnchor.MiddleCenter);
            foreach (Ep1Progress.BattlePass.RewardDef def in Ep1Progress.BattlePass.Rewards)
            {
                bool reached = Ep1Progress.BattlePass.Level >= def.Level;
                // A level missing from Claimed leaves both flags false; Item1 is the free reward
                // and Item2 the premium one.
                Ep1Progress.BattlePass.Claimed.TryGetValue(def.Level, out (bool, bool) done);
                RectTransform row = AddRow(46f, out Image rImg);
                if (reached) rImg.color = new Color(0.14f, 0.17f, 0.14f, 1);
                Label(row, 4f, 0f, 60f, 46f, def.Level.ToString(), reached ? Good : TextOn, 14, TextAnchor.MiddleCenter).fontStyle = FontStyle.Bold;
                // The free column is always allowed, while the premium column is allowed only with
                // an active premium pass.
                Cell(row, 66f, half, def.NMid, def.NSid, reached, done.Item1, true, def.Level, false);
                Cell(row, 66f + half, half, def.PMid, def.PSid, reached, done.Item2, Ep1Progress.BattlePass.Premium, def.Level, true);
            }
        }

        /// <summary>
        /// A negative main id leaves the cell empty. A claimed reward shows "Taken", an unreached
        /// one shows no button, and a reached one shows a claim button that is grey when not
        /// allowed but still sends the claim when clicked.
        /// </summary>
        private void Cell(RectTransform row, float x, float w, int mid, int sid, bool reached, bool claimed, bool allowed, int level, bool premium)
        {
            if (mid < 0) return;
            ItemIcon(row, x + 4f, 6f, 34f, mid, sid);
            Label(row, x + 42f, 2f, w - 110f, 42f, NameOf(mid, sid), TextOn, 10, TextAnchor.MiddleLeft);
            if (claimed)
            {
                Label(row, x + w - 66f, 0f, 62f, 46f, Tr.Pick("รับแล้ว", "Taken"), Good, 11, TextAnchor.MiddleCenter);
                return;
            }
            if (!reached) return;
            // The button id joins the level with "p" or "n", so the free and premium buttons of
            // one row stay distinct.
            Button(row, "bp" + level + (premium ? "p" : "n"), x + w - 66f, 8f, 62f, 30f,
                Tr.Pick("รับ", "Claim"), allowed ? BtnGreen : BtnGrey,
                () => Ep1Progress.BattlePass.SendClaim(level, premium));
        }

        private void DrawMissions()
        {
            float rw = RowWidth;
            // The title comes from locale data for the definition's Title and falls back to
            // "Mission <id>" when there is no definition or the lookup returns null; the reward
            // EXP line appears only for a positive RewardPoint.
            void Draw(Ep1Progress.BattlePass.Mission m, bool done)
            {
                Ep1Progress.BattlePass.MissionDef def = Ep1Progress.BattlePass.DefOf(m.Id);
                RectTransform row = AddRow(52f, out Image img);
                if (done) img.color = new Color(0.14f, 0.20f, 0.15f, 1);
                Label(row, 8f, 2f, rw - 120f, 22f, (def != null ? RanUnityClient.World.RanLocaleText.Data(def.Title) : null) ?? Tr.Pick(string.Format("ภารกิจ {0}", m.Id), string.Format("Mission {0}", m.Id)), done ? Good : TextOn, 12, TextAnchor.MiddleLeft).fontStyle = FontStyle.Bold;
                Label(row, 8f, 24f, rw - 120f, 24f, RanUnityClient.World.RanLocaleText.Data(def != null ? def.Desc : null) ?? string.Empty, TextDim, 10, TextAnchor.MiddleLeft);
                string amount = done ? Tr.Pick("สำเร็จ", "Done") : string.Format("{0:N0} / {1:N0}", m.Now, m.Max);
                Label(row, rw - 110f, 2f, 104f, 24f, amount, done ? Good : TextOn, 12, TextAnchor.MiddleRight);
                if (def != null && def.RewardPoint > 0)
                    Label(row, rw - 110f, 26f, 104f, 22f, string.Format("+{0} EXP", def.RewardPoint), new Color(0.55f, 0.75f, 1f), 10, TextAnchor.MiddleRight);
            }
            // Missions in progress come first, then finished ones, each group copied from its
            // dictionary and sorted by id.
            var list = new List<Ep1Progress.BattlePass.Mission>(Ep1Progress.BattlePass.Prog.Values);
            list.Sort((a, b) => a.Id.CompareTo(b.Id));
            foreach (Ep1Progress.BattlePass.Mission m in list) Draw(m, false);
            var finished = new List<Ep1Progress.BattlePass.Mission>(Ep1Progress.BattlePass.Done.Values);
            finished.Sort((a, b) => a.Id.CompareTo(b.Id));
            foreach (Ep1Progress.BattlePass.Mission m in finished) Draw(m, true);
            // A placeholder row stands in when neither group has any missions.
            if (list.Count == 0 && finished.Count == 0)
            {
                RectTransform row = AddRow(40f, out Image img);
                Label(row, 8f, 0f, rw - 16f, 40f, Tr.Pick("ไม่มีภารกิจ", "No missions"), TextDim, 12, TextAnchor.MiddleLeft);
            }
        }
    }
}
