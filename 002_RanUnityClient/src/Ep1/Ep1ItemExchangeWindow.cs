/*
 * Shows the item exchange list sent by the server and lets the player pick a trade, which goes out
 * only after a confirmation dialog. Handle either reports a trade result or parses a list packet
 * into Row objects. It then stores them on the single shared window created through Ensure,
 * rebuilds it and shows it. Rebuild redraws every row from the stored list and runs again whenever
 * the bag changes, so requirement counts stay current. The "item_exchange" feature flag gates
 * opening, and turning that flag off hides an open window.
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
    /// <summary>ป้ายแลกเปลี่ยนไอเทม (9743): ใครแลก = ของที่ใช้แลกหายทันที → มีถามยืนยัน</summary>
    public sealed class Ep1ItemExchangeWindow : Ep1ListWindow
    {
        /// <summary>
        /// Feedback text keys indexed by the result code of a trade reply, where code 0 is the
        /// success entry.
        /// </summary>
        private static readonly string[] TradeKeys =
        {
            "EMNPC_ITEM_EXCHANGE_FB_OK",
            "EMNPC_ITEM_EXCHANGE_FB_INVALID_NPC",
            "EMNPC_ITEM_EXCHANGE_FB_INVALID_ID",
            "EMNPC_ITEM_EXCHANGE_FB_INVALID_ITEM",
            "EMNPC_ITEM_EXCHANGE_FB_NOCONTRIBUTIONPOINT",
            "EMNPC_ITEM_EXCHANGE_FB_NOPOINT",
            "EMNPC_ITEM_EXCHANGE_FB_NOT_INVEN_SPACE",
            "EMNPC_ITEM_EXCHANGE_FB_REQUIRE_MISSING",
            "EMNPC_ITEM_EXCHANGE_FB_DELETE_FAIL",
            "EMNPC_ITEM_EXCHANGE_FB_INSERT_FAIL",
        };

        static Ep1ItemExchangeWindow()
        {
            // ปิดสูตร "แลกเปลี่ยนไอเทม" → ปิดป้าย
            Ep7FeatureState.Changed += (k, on) =>
            {
                // Only a switch-off of this window's own feature key closes it; switching the key
                // on does not reopen anything.
                if (!on && k == FeatureKey && instance != null && instance.IsOpen) instance.Hide();
            };
        }

        private static Ep1ItemExchangeWindow instance;
        private const string FeatureKey = "item_exchange";
        public override void Show()
        {
            // When Guard returns false the window stays closed, including when Handle calls Show
            // after loading a fresh list.
            if (!Ep7FeatureState.Guard(FeatureKey)) return;
            base.Show();
        }


        private sealed class Row
        {
            public int Id;
            public int Mid;
            public int Sid;
            public int Count;
            public bool Available;
            /// <summary>
            /// Required items as (Mid, Sid, Amount) triples read straight from the packet.
            /// </summary>
            public readonly List<(int Mid, int Sid, int Amount)> Req = new List<(int, int, int)>();
        }

        private int gaeaId;
        private string title = string.Empty;
        private readonly List<Row> rows = new List<Row>();

        protected override string Title => Tr.Pick("แลกเปลี่ยนไอเทม", "Item exchange");
        protected override float Width => 400f;
        protected override float Height => 460f;

        protected override void BuildExtra()
        {
            // The handler goes through the static instance, so it redraws only while that window
            // is open.
            GameSession.ItemsChanged += () =>
            {
                if (instance != null && instance.IsOpen) instance.Rebuild();
            };
        }

        public static void Handle(uint msgType, byte[] p)
        {
            // A result reply carries just a 32-bit code; any other message type is read as a full
            // list.
            if (msgType == 9745u)
            {
                var r0 = new Ep1Wire.Reader(p);
                int code0 = r0.I32();
                Ep1Protocol.Say(Ep1Protocol.FbText(TradeKeys, code0), code0 == 0);
                return;
            }
            var r = new Ep1Wire.Reader(p);
            int gae = r.I32();
            string title = r.Str16();
            int n = r.I32();
            var rows = new List<Row>();
            // The loops stop as soon as the reader runs out of data, and the Short check after
            // them drops the whole packet, so a partial list never replaces the one already shown.
            for (int i = 0; i < n && !r.Short; i++)
            {
                var row = new Row
                {
                    Id = r.I32(), Mid = r.I32(), Sid = r.I32(), Count = r.I32(), Available = r.Bool(),
                };
                int m = r.I32();
                for (int j = 0; j < m && !r.Short; j++) row.Req.Add((r.I32(), r.I32(), r.I32()));
                rows.Add(row);
            }
            if (r.Short) { Debug.LogWarning($"[ep1] 9743 สั้นเกิน len={p?.Length ?? 0}"); return; }
            var w = Ep1ListWindow.Ensure(ref instance);
            if (w == null) return;
            w.gaeaId = gae;
            w.title = title;
            w.rows.Clear();
            w.rows.AddRange(rows);
            w.Rebuild();
            w.Show();
        }

        private void Rebuild()
        {
            Header.text = string.IsNullOrEmpty(title) ? Tr.Pick("เลือกรายการที่ต้องการแลก", "Pick a trade") : title;
            ClearRows();
            float w = RowWidth;
            foreach (var row0 in rows)
            {
                var it = row0;
                // Height grows by 18 per requirement, with at least one line reserved: three
                // requirements give 48 + 54 = 102, and none gives 66.
                float rowH = 48f + 18f * Mathf.Max(1, it.Req.Count);
                var row = AddRow(rowH, out _);
                ItemIcon(row, 6f, 7f, 34f, it.Mid, it.Sid);
                var item = RanItemTable.Get(it.Mid, it.Sid);
                Label(row, 46f, 4f, w - 140f, 20f, $"{NameOf(it.Mid, it.Sid)} x{it.Count}",
                    item != null ? RanItemColors.Rank(item.Level) : TextOn, 12,
                    TextAnchor.MiddleLeft).fontStyle = FontStyle.Bold;
                // pass starts from the server's Available flag and is cleared by any requirement
                // the bag cannot cover; it only picks the button colour.
                bool pass = it.Available;
                float ry = 26f;
                foreach (var (mid, sid, amount) in it.Req)
                {
                    int have = CountInBag(mid, sid);
                    bool enough = have >= amount;
                    pass &= enough;
                    Label(row, 46f, ry, w - 140f, 18f, $"· {NameOf(mid, sid)} {have}/{amount}",
                        enough ? Good : Bad, 10, TextAnchor.MiddleLeft);
                    ry += 18f;
                }
                if (!it.Available)
                    Label(row, 46f, ry, w - 140f, 18f, Tr.Pick("แลกไม่ได้ (ไม่มีไอเทมในข้อมูล)", "Unavailable"),
                        TextDim, 10, TextAnchor.MiddleLeft);
                var btn = Button(row, "trade", w - 86f, 8f, 78f, 32f, Tr.Pick("แลก", "Trade"),
                    pass ? BtnGreen : BtnGrey, () => AskTrade(it));
                // Clickability follows Available alone, so a grey button stays clickable when bag
                // counts fall short.
                btn.Interactable = it.Available;
            }
        }

        private void AskTrade(Row row)
        {
            // npc and id are copied now, so a list arriving while the dialog is open does not
            // change what is sent; the id goes out as 16 bits.
            int npc = gaeaId, id = row.Id;
            string message = RanGameText.GetOrNull("NPCEXCHANGE_QUESTION") ?? Tr.Pick("ต้องการแลกไอเทมนี้หรือไม่?", "Exchange for this item?");
            RanConfirmDialog.Ask(Tr.Pick("แลกเปลี่ยนไอเทม", "Item exchange"),
                $"{NameOf(row.Mid, row.Sid)} x{row.Count}\n{message}",
                () => Ep1Wire.Send(NetMsgType.NET_MSG_ITEM_EXCHANGE_TRADE,
                    Ep1Wire.W().I32(npc).U16(id)));
        }
    }
}
