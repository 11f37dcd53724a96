/*
 * Runs the item rebuild window, which is opened either from an NPC bench through OpenBench with
 * the NPC id, or by the server's reply to a remodel card through OpenBench(0). Handle reads server
 * messages and writes them into the one shared instance: the bench item, the fee, the seal card
 * and its slot count, and the rebuild result. Refresh redraws the item list from GameSession.Bag
 * and the footer from those fields. The open opcode goes out once per session, tracked by
 * sentOpen, and Hide sends the close opcode and clears the bench state.
 */
using System.Collections.Generic;
using RanUnityClient.Network;
using RanUnityClient.UI.Hud;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.Ep1
{
    // Item rebuild / seal. Two doors, one bench: an NPC bench and the remodel card (item type 44).
    public sealed class Ep1RebuildWindow : Ep1ListWindow
    {
        /// <summary>
        /// Shared window made by Ensure; the static Handle writes through it and drops any message
        /// that arrives while it is null.
        /// </summary>
        static Ep1RebuildWindow instance;

        /// <summary>
        /// Opcodes sent as the first byte of NET_MSG_EP1_REBUILD_RESULT; the result codes below
        /// come back as the first byte of the same message type.
        /// </summary>
        const byte OpOpen = 1, OpRebuild = 2, OpClose = 5;
        const byte ResultSuccess = 2, ResultDestroy = 3, ResultMoney = 4;

        public const int TypeRemodelCard = 44;
        public const int TypeSealCard = -1916;

        /// <summary>
        /// Sent as the I32 after OpRebuild in the rebuild request; ClearBench leaves it alone.
        /// </summary>
        int npcGaeaId;            // 0 = card path
        /// <summary>
        /// Zero means an empty bench; Refresh matches bag rows against it to mark the picked row.
        /// </summary>
        long benchGuid;
        long cost;
        long sealGuid;
        int sealType;             // slots the seal card covers
        /// <summary>
        /// Set when OpOpen is sent and reset when Hide sends OpClose, so each open is paired with
        /// exactly one close.
        /// </summary>
        bool sentOpen;
        /// <summary>
        /// Option slot indexes in the order they were ticked; the position plus one is the number
        /// shown on the tick button.
        /// </summary>
        readonly List<int> ticks = new List<int>();
        readonly Text[] optText = new Text[4];
        readonly RanHudButton[] optTick = new RanHudButton[4];
        Text benchName, benchCost;
        RanHudButton sealButton, rebuildButton;

        protected override string Title =>
            RanGameText.GetOrNull("ITEMREBUILD_WINDOW_TITLE") ?? Tr.Pick("ปรับค่าไอเทม", "Item rebuild");
        protected override float Width => 400f;
        protected override float Height => 520f;
        protected override float FooterH => 210f;

        // NPC bench
        public static void OpenBench(int npc)
        {
            // Ensure may give back null, and then nothing is sent or shown.
            Ep1RebuildWindow w = Ensure(ref instance);
            if (w == null) return;
            w.npcGaeaId = npc;
            w.ClearBench();
            // A second OpenBench while a session is already open updates the NPC id but does not
            // resend OpOpen.
            if (!w.sentOpen)
            {
                w.sentOpen = true;
                Ep1Wire.Send(NetMsgType.NET_MSG_EP1_REBUILD_RESULT, new[] { OpOpen });
            }
            w.Refresh();
            w.Show();
        }

        // remodel card: tell the server first, it answers before the bench opens
        public static void UseRemodelCard(long guid)
        {
            Ep1Wire.Send(NetMsgType.NET_MSG_EP1_REMODEL_CARD_OPEN, Ep1Wire.W().I64(guid));
        }

        protected override void BuildExtra()
        {
            float rw = RowWidth;
            benchName = Label(Footer, 0f, 0f, rw, 22f, string.Empty, TextOn, 13, TextAnchor.MiddleLeft);
            benchName.fontStyle = FontStyle.Bold;

            // The slot is copied first because a C# for loop shares its variable, so without the
            // copy every lambda would see i after the loop ends, which is 4.
            for (int i = 0; i < 4; i++)
            {
                int slot = i;
                optTick[i] = Button(Footer, "seal" + i, 0f, 24f + i * 26f, 28f, 24f, string.Empty, BtnGrey,
                    () => ToggleTick(slot));
                optText[i] = Label(Footer, 34f, 24f + i * 26f, rw - 34f, 24f, string.Empty, TextDim, 11, TextAnchor.MiddleLeft);
            }
            benchCost = Label(Footer, 0f, 130f, rw, 20f, string.Empty, TextDim, 11, TextAnchor.MiddleLeft);

            sealButton = Button(Footer, "sealcard", 0f, 156f, 120f, 34f, Tr.Pick("ใส่บัตรผนึก", "Seal card"), BtnBlue,
                PlaceSeal);
            sealButton.gameObject.SetActive(false);
            rebuildButton = Button(Footer, "rebuild", rw - 230f, 156f, 120f, 34f,
                RanGameText.GetOrNull("ITEM_REBUILD_OK") ?? Tr.Pick("ปรับค่า", "Rebuild"), BtnGreen, AskRebuild);
            Button(Footer, "close", rw - 100f, 156f, 100f, 34f,
                RanGameText.GetOrNull("ITEM_REBUILD_CANCEL") ?? Tr.Pick("ปิด", "Close"), BtnGrey, Hide);

            // Each BuildExtra call adds one more handler; the handler goes through the static
            // instance and skips it while the window is closed.
            GameSession.ItemsChanged += () => { if (instance != null && instance.IsOpen) instance.Refresh(); };
        }

        public override void Hide()
        {
            // IsOpen is read before base.Hide so that OpClose goes out only if the window was
            // actually open.
            bool wasOpen = IsOpen;
            base.Hide();
            if (wasOpen && sentOpen)
            {
                sentOpen = false;
                Ep1Wire.Send(NetMsgType.NET_MSG_EP1_REBUILD_RESULT, new[] { OpClose });
            }
            ClearBench();
        }

        void ClearBench()
        {
            benchGuid = 0; cost = 0; sealGuid = 0; sealType = 0; ticks.Clear();
        }

        public static void Handle(uint msgType, byte[] p)
        {
            var r = new Ep1Wire.Reader(p);
            var t = (NetMsgType)msgType;

            if (t == NetMsgType.NET_MSG_EP1_REMODEL_CARD_OPEN)
            {
                // 1 = bench opens, 2 = no item, otherwise fail
                int cond = r.U8(); r.I64();
                if (cond == 1)
                {
                    OpenBench(0);
                }
                else
                {
                    Ep1Protocol.Say(RanGameText.GetOrNull(cond == 2 ? "EMREQ_REMODELOPEN_FB_NOITEM" : "EMREQ_REMODELOPEN_FB_FAIL")
                        ?? Tr.Pick("ไม่มีบัตรปรับค่า", "No rebuild card"), false);
                }
                return;
            }
            if (t == NetMsgType.NET_MSG_EP1_REBUILD_MOVE_ITEM)
            {
                long guid = r.I64();
                if (instance == null) return;
                // A new bench item invalidates the old fee, seal and ticks, so they are reset; the
                // server's guid is kept even when it is 0, which empties the bench.
                instance.benchGuid = guid;
                instance.cost = 0;
                instance.sealGuid = 0;
                instance.sealType = 0;
                instance.ticks.Clear();
                instance.Refresh();
                return;
            }
            if (t == NetMsgType.NET_MSG_EP1_REBUILD_COST_MONEY)
            {
                long c = r.I64();
                if (instance == null) return;
                instance.cost = c;
                // Example: with 900 money and a fee of 1000, the player gets a message, a
                // MOVE_ITEM with 0 takes the item off the bench, and local state is cleared; with
                // 1000 or more, the fee is echoed back as INPUT_MONEY.
                if (GameSession.Money < c)
                {
                    Ep1Protocol.Say(RanGameText.GetOrNull("EMREBUILD_RESULT_MONEY") ?? Tr.Pick("เงินไม่พอ", "Not enough gold"), false);
                    Ep1Wire.Send(NetMsgType.NET_MSG_EP1_REBUILD_MOVE_ITEM, Ep1Wire.W().I64(0));
                    instance.ClearBench();
                }
                else
                {
                    Ep1Wire.Send(NetMsgType.NET_MSG_EP1_REBUILD_INPUT_MONEY, Ep1Wire.W().I64(c));
                }
                instance.Refresh();
                return;
            }
            // The server's echo is consumed and ignored.
            if (t == NetMsgType.NET_MSG_EP1_REBUILD_INPUT_MONEY) { r.I64(); return; }
            if (t == NetMsgType.NET_MSG_EP1_REBUILD_MOVE_SEAL)
            {
                long guid = r.I64(); int slots = r.U8();
                if (instance == null) return;
                instance.sealGuid = guid;
                // A guid of 0 means the seal was removed, so the slot count drops to 0, which
                // disables every tick button in Refresh.
                instance.sealType = guid != 0 ? slots : 0;
                // Old ticks are dropped because the new seal may cover a different number of
                // slots.
                instance.ticks.Clear();
                instance.Refresh();
                return;
            }
            if (t == NetMsgType.NET_MSG_EP1_REBUILD_RESULT)
            {
                int result = r.U8();
                if (instance == null) return;
                instance.OnResult(result);
            }
        }

        void OnResult(int result)
        {
            // A result other than 2, 3 or 4 shows no message and just refreshes.
            switch (result)
            {
                case ResultSuccess:
                    Ep1Protocol.Say(RanGameText.GetOrNull("EMREBUILD_RESULT_SUCCESS") ?? Tr.Pick("ปรับค่าสำเร็จ", "Rebuild done"), true);
                    // The checks count the bag as it is when the result arrives. With no remodel
                    // card left the window closes; with no seal card left only the seal state is
                    // dropped.
                    if (CountType(TypeRemodelCard) <= 0) { Hide(); return; }     // no remodel card left
                    if (CountType(TypeSealCard) <= 0) { sealGuid = 0; sealType = 0; ticks.Clear(); }
                    break;
                case ResultDestroy:
                    Ep1Protocol.Say(RanGameText.GetOrNull("EMREBUILD_RESULT_DESTROY") ?? Tr.Pick("ไอเทมแตก", "The item was destroyed"), false);
                    // A destroyed item closes the window, and the return skips Refresh.
                    Hide();
                    return;
                case ResultMoney:
                    Ep1Protocol.Say(RanGameText.GetOrNull("EMREBUILD_RESULT_MONEY") ?? Tr.Pick("เงินไม่พอ", "Not enough gold"), false);
                    break;
            }
            Refresh();
        }

        /// <summary>
        /// Sums the stack counts of every bag item whose table entry has the given type; items with
        /// no table entry are skipped.
        /// </summary>
        static int CountType(int typeId)
        {
            int n = 0;
            foreach (GameSession.OwnedItem it in GameSession.Bag)
            {
                RanItemTable.Item def = RanItemTable.Get(it.MainId, it.SubId);
                if (def != null && def.TypeId == typeId) n += it.Count;
            }
            return n;
        }

        static bool TryFind(long guid, out GameSession.OwnedItem found)
        {
            foreach (GameSession.OwnedItem it in GameSession.Bag)
                if (it.Guid == guid && it.Count > 0) { found = it; return true; }
            found = default(GameSession.OwnedItem);
            return false;
        }

        static bool Eligible(GameSession.OwnedItem it)
        {
            // items without a random option table or still wrapped are left out of the picker
            RanItemTable.Item d = RanItemTable.Get(it.MainId, it.SubId);
            return d != null && d.TypeId == 0 && d.HasRandomOptionTable && !it.IsWrapped;
        }

        void Refresh()
        {
            // The header shows the remodel card count and the money with group separators.
            Header.text = Tr.F("บัตรปรับ {0} · เงิน {1}", CountType(TypeRemodelCard), GameSession.Money.ToString("N0"));
            ClearRows();
            float rw = RowWidth;

            foreach (GameSession.OwnedItem it in GameSession.Bag)
            {
                if (it.Count <= 0 || !Eligible(it)) continue;
                GameSession.OwnedItem o = it;
                RectTransform rec = AddRow(42f, out Image bg);
                if (it.Guid == benchGuid) bg.color = RowPicked;
                ItemIcon(rec, 5f, 4f, 34f, it.MainId, it.SubId);
                Label(rec, 44f, 0f, rw - 140f, 42f, NameOf(it.MainId, it.SubId), TextOn, 12, TextAnchor.MiddleLeft);
                // The button asks the server to place this item, or sends 0 when it is already the
                // bench item; benchGuid changes only when the server answers with MOVE_ITEM.
                Button(rec, "put", rw - 86f, 5f, 78f, 32f,
                    it.Guid == benchGuid ? Tr.Pick("เอาออก", "Remove") : Tr.Pick("วาง", "Place"),
                    it.Guid == benchGuid ? BtnGrey : BtnBlue,
                    () => Ep1Wire.Send(NetMsgType.NET_MSG_EP1_REBUILD_MOVE_ITEM,
                        Ep1Wire.W().I64(o.Guid == benchGuid ? 0 : o.Guid)));
            }

            GameSession.OwnedItem bench = default;
            // The bench counts as empty when its guid is no longer found in the bag.
            bool has = benchGuid != 0 && TryFind(benchGuid, out bench);
            benchName.text = has ? NameOf(bench.MainId, bench.SubId)
                : (RanGameText.GetOrNull("ITEM_REBUILD_TOOLTIP") ?? Tr.Pick("วางไอเทมที่ต้องการปรับค่า", "Place an item to rebuild"));

            for (int i = 0; i < 4; i++)
            {
                GameSession.ItemOption[] opts = has ? bench.Options : null;
                // A slot is lit only if it exists and its type lies from 1 to 40; for example,
                // with three options, slot 3 shows "-".
                bool lit = opts != null && i < opts.Length && opts[i].Type > 0 && opts[i].Type < 41;
                optText[i].text = lit ? OptionLine(opts[i]) : "-";
                optText[i].color = lit ? RanItemColors.RandomAbility : TextDim;
                int n = ticks.IndexOf(i);
                optTick[i].Label.text = n >= 0 ? (n + 1).ToString() : string.Empty;
                optTick[i].SetFaceColor(n >= 0 ? BtnGreen : BtnGrey);
                // Ticks are clickable only on lit slots while a seal is placed.
                optTick[i].Interactable = lit && sealType > 0;
            }
            benchCost.text = (RanGameText.GetOrNull("ITEM_REBUILD_COST") ?? Tr.Pick("ค่าธรรมเนียม:", "Fee:"))
                + " " + cost.ToString("N0")
                + (sealType > 0 ? Tr.Pick("  · ผนึกได้ {0} ช่อง", "  · seal up to {0}").Replace("{0}", sealType.ToString()) : string.Empty);
            // The seal button needs a bench item and at least one seal card in the bag.
            sealButton.Interactable = has && CountType(TypeSealCard) > 0;
            rebuildButton.Interactable = has;
        }

        static string OptionLine(GameSession.ItemOption op)
        {
            // signed value after the option type name
            float raw = RanRandomOptType.Read(op.Type, op.Value) * RanItemScales.RandomOpt(op.Type);
            string num = (raw >= 0 ? "+" : "-") + (RanRandomOptType.IsInteger(op.Type)
                ? Mathf.Abs((int)raw).ToString() : RanTextFormat.CutZero(Mathf.Abs(raw), 2) + "%");
            return RanGameWord.Get("ITEM_RANDOM_OPTION", op.Type) + " " + num;
        }

        // ticks are option slots, at most two and no more than the seal covers
        void ToggleTick(int slot)
        {
            // Removing a tick shifts the numbers of later ticks down. A new tick is accepted only
            // below Min(2, sealType): a seal of 1 allows one tick, and a seal of 3 still allows
            // two.
            int n = ticks.IndexOf(slot);
            if (n >= 0)
            {
                ticks.RemoveAt(n);
            }
            else if (ticks.Count < Mathf.Min(2, sealType))
            {
                ticks.Add(slot);
            }
            Refresh();
        }

        void PlaceSeal()
        {
            // Uses the first seal card stack in bag order; the server's MOVE_SEAL reply sets the
            // seal state.
            if (benchGuid == 0) return;
            foreach (GameSession.OwnedItem it in GameSession.Bag)
            {
                RanItemTable.Item d = RanItemTable.Get(it.MainId, it.SubId);
                if (d != null && d.TypeId == TypeSealCard && it.Count > 0)
                {
                    Ep1Wire.Send(NetMsgType.NET_MSG_EP1_REBUILD_MOVE_SEAL, Ep1Wire.W().I64(it.Guid));
                    return;
                }
            }
            Ep1Protocol.Say(Tr.Pick("ไม่มีบัตรผนึกในกระเป๋า", "No seal card in your bag"), false);
        }

        void AskRebuild()
        {
            GameSession.OwnedItem it;
            // Does nothing when the bench is empty or its item has left the bag.
            if (benchGuid == 0 || !TryFind(benchGuid, out it)) return;

            int have = CountType(TypeRemodelCard);
            if (have <= 0)
            {
                Ep1Protocol.Say(RanGameText.GetOrNull("EMREQ_REMODELOPEN_FB_NOITEM") ?? Tr.Pick("ไม่มีบัตรปรับค่า", "No rebuild card"), false);
                return;
            }

            string q = RanGameText.GetOrNull("ITEM_REBUILD_OKQUESTION") ?? Tr.Pick("พร้อมหรือยัง?", "Ready?");
            // The NPC id and ticks are copied now, so the confirm callback sends what was chosen
            // when asking, even if these change before the player confirms.
            int npc = npcGaeaId;
            // Null options are treated as empty, so every tick turns into the -1, 0, 0 entry.
            var opts = it.Options ?? System.Array.Empty<GameSession.ItemOption>();
            var picked = new List<int>(ticks);

            RanConfirmDialog.Ask(Title, NameOf(it.MainId, it.SubId) + "\n" + q, () =>
            {
                using (Ep1Wire.Writer w = Ep1Wire.W())
                {
                    w.U8(OpRebuild).I32(npc);
                    // The message always holds two entries: opcode, NPC id (0 on the card path),
                    // then 2 × (I32 ticked slot, U8, I16). An unused entry is -1, 0, 0, as is a
                    // tick past the option array.
                    for (int i = 0; i < 2; i++)
                        if (i < picked.Count && picked[i] < opts.Length)
                            w.I32(picked[i]).U8(opts[picked[i]].Type).I16(opts[picked[i]].Value);
                        else
                            w.I32(-1).U8(0).I16(0);
                    // Bytes are taken and sent inside the using block, before the writer is
                    // disposed.
                    Ep1Wire.Send(NetMsgType.NET_MSG_EP1_REBUILD_RESULT, w.Bytes());
                }
            }, false, null, null);
        }
    }
}
