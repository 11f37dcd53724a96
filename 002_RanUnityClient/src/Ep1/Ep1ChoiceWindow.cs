/*
 * Shows a vertical list window of choices, each row an optional item icon, a tinted title and an
 * optional smaller second line, and reports which row the user confirmed. Show copies the caller's
 * list, resets the armed row and rebuilds every row, and each row's button routes its release to
 * Tap with that row's index. A first tap on a row only arms and highlights it. A second tap on the
 * same row hides the window and invokes the callback with that index. One shared instance is
 * reused through Ep1ListWindow.Ensure, so a new Show replaces any pending list and callback.
 */
using System;
using System.Collections.Generic;
using RanUnityClient.Network;
using RanUnityClient.UI.Hud;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.Ep1
{
    // ===== หน้าต่างเลือกรายการ =====
    // รายการแนวตั้ง: ไอคอน + ชื่อ (+ บรรทัดเล็ก) — แตะแถว = เลือก, แตะซ้ำ = ยืนยัน

    public sealed class Ep1ChoiceWindow : Ep1ListWindow
    {
        /// <summary>
        /// Data for one row; build it with Of or Item so that Mid and Sid default to -1 when the
        /// row has no icon.
        /// </summary>
        public struct Choice
        {
            public string Text;
            public string Sub;                  // บรรทัดเล็กต่อท้าย
            public int Mid, Sid;                // ไอคอน — < 0 = ไม่มีไอคอน (รายการที่ไม่ใช่ของ)
            public Color? Tint;                 // สีตัวเลือก — null = สีมาตรฐาน

            public static Choice Of(string text, string sub = null)
                => new Choice { Text = text, Sub = sub, Mid = -1, Sid = -1 };

            // ของในช่องเก็บ — ชื่อเป็นสีตามระดับ
            public static Choice Item(GameSession.OwnedItem it, string sub = null)
            {
                // With no definition or an empty name, the text falls back to the ids, e.g.
                // "(12/34)". With no definition the tint stays null and the row uses the standard
                // text color.
                var def = RanItemTable.Get(it.MainId, it.SubId);
                return new Choice
                {
                    Text = def != null && !string.IsNullOrEmpty(def.Name) ? def.Name : $"({it.MainId}/{it.SubId})",
                    Sub = sub, Mid = it.MainId, Sid = it.SubId,
                    Tint = def == null ? (Color?)null : RanItemColors.Rank(def.Level),
                };
            }
        }

        /// <summary>
        /// Single window reused by every Show; Ensure fills it on first use.
        /// </summary>
        private static Ep1ChoiceWindow instance;
        private string title = string.Empty;
        private readonly List<Choice> choices = new List<Choice>();
        private Action<int> picked;
        /// <summary>
        /// Index of the row tapped once and waiting for confirmation, or -1 for none. Show resets
        /// it so that a row armed in an earlier list cannot confirm a new one.
        /// </summary>
        private int armed = -1;
        /// <summary>
        /// Row backgrounds in row order, so that Tap can recolor rows by index.
        /// </summary>
        private readonly List<Image> backs = new List<Image>();

        public static void Show(string title, string header, IList<Choice> list, Action<int> onPick,
            string emptyText = null)
        {
            // A null or empty list never opens the window and never calls onPick; the user only
            // gets a message.
            if (list == null || list.Count == 0)
            {
                Ep1Protocol.Say(emptyText ?? Tr.Pick("ไม่มีรายการให้เลือก", "Nothing to choose")); return;
            }
            var w = Ep1ListWindow.Ensure(ref instance);
            // When Ensure returns null, nothing is shown and the callback is dropped.
            if (w == null) return;
            w.title = title ?? string.Empty;
            w.SetTitle(w.title);
            w.Header.text = header ?? Tr.Pick("แตะเพื่อเลือก แตะซ้ำเพื่อยืนยัน", "Tap to pick, tap again to confirm");
            w.choices.Clear();
            // The list is copied, so later changes to the caller's list do not alter the open
            // window.
            w.choices.AddRange(list);
            w.picked = onPick;
            w.armed = -1;
            w.Rebuild();
            w.Show();
        }

        protected override string Title => title;
        protected override float Width => 340f;
        protected override float Height => 400f;

        private void Rebuild()
        {
            ClearRows();
            backs.Clear();
            float w = RowWidth;
            for (int i = 0; i < choices.Count; i++)
            {
                // Per-iteration copy of the index, so each Released handler keeps its own row
                // number instead of the loop's final value.
                int idx = i;
                var c = choices[i];
                bool two = c.Sub != null;
                // Rows with a second line are 46 high and others are 38.
                var row = AddRow(two ? 46f : 38f, out Image back);
                backs.Add(back);
                float textX = 8f;
                // With an icon, the 34-wide icon at x 5 pushes the text to x 46; without one the
                // text starts at x 8.
                if (c.Mid >= 0) { ItemIcon(row, 5f, 5f, 34f, c.Mid, c.Sid); textX = 46f; }
                Label(row, textX, 2f, w - textX - 8f, 22f, c.Text, c.Tint ?? TextOn, 12);
                if (two) Label(row, textX, 24f, w - textX - 8f, 18f, c.Sub, TextDim, 10);
                var btn = row.gameObject.AddComponent<RanHudButton>();
                btn.Id = "ep1_choice" + i;
                btn.Init(back, null, null);
                btn.Released += () => Tap(idx);
            }
        }

        private void Tap(int index)
        {
            if (armed != index)
            {
                armed = index;
                for (int i = 0; i < backs.Count; i++) backs[i].color = i == index ? RowPicked : RowBack;
                Header.text = Tr.Pick("แตะอีกครั้งเพื่อยืนยัน", "Tap again to confirm");
                return;
            }
            // The callback is taken and cleared before Hide and invoked after it, so one
            // confirmation runs it at most once, and a Show called from inside it keeps its own
            // new callback.
            var cb = picked;
            picked = null;
            Hide();
            cb?.Invoke(index);
        }
    }
}
