// Stands in for the game server that the client talks to. It is NOT the real game server.
// Session.ItemUse.cs: the items used from the bag beyond the plain drugs and boxes of Session.Items.cs: the other
// drugs (cure, CP, size), random boxes and the mystery box with its key, the gacha ticket, the locker link card, the
// bag line card, the question item, the food, battle pass and emoticon cards, the contribution and exchange-point
// cards, the pick-one box, the lunch box, the buff card and the friend card (the friend window's move). Each takes what its item row holds (Data/items: drug, box
// lists and their rates, the skill a lunch box or buff card gives).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using RanUnityClient.Network;

namespace GameServer
{
    public sealed partial class Character
    {
        public int Cp { get; set; }
        public int InvenLines { get; set; }          // bag lines added by line cards, six cells each
        public int ExchangePoints { get; set; }
    }

    public sealed partial class Session
    {
        private const int TypeStorageConnect = 19, TypeInvenCard = 17, TypeQItem = 26, TypeRandomBox = 22, TypeFoodUnlock = 67,
                          TypeBpPremium = -1906, TypeBpLevelUp = -1905, TypeEmoticon = -1912, TypeMysteryBox = -1908, TypeMysteryKey = -1907,
                          TypeGacha = 97, TypeContributionCard = 98, TypeExchangePointCard = 95, TypeSelectBox = 87,
                          TypeLunchBox = 58, TypeBuffCard = -1903, TypeFriendCard = 28;
        private const int LinesMax = 40, CellsALine = 6;

        /// <summary>The bag's cells: 60, and six for each line a line card added.</summary>
        private int BagCells => 60 + ch.InvenLines * CellsALine;

        private static Dictionary<(int, int), List<(int mid, int sid, double rate)>> draws;
        private static Dictionary<(int, int), int> reModel;

        /// <summary>A row's randomBox list (mid, sid, rate in percent), as the client's loader reads it; empty when none.</summary>
        private static List<(int mid, int sid, double rate)> Draws(int mid, int sid)
        {
            if (draws == null)
            {
                draws = new Dictionary<(int, int), List<(int, int, double)>>();
                reModel = new Dictionary<(int, int), int>();
                if (ItemData.Load("items") is JsonElement root)
                    foreach (var j in root.GetProperty("items").EnumerateArray())
                    {
                        var key = (j.GetProperty("mainId").GetInt32(), j.GetProperty("subId").GetInt32());
                        if (j.TryGetProperty("randomBox", out var rb))
                            draws[key] = rb.EnumerateArray().Select(e => (e.GetProperty("mainId").GetInt32(), e.GetProperty("subId").GetInt32(),
                                                                           e.TryGetProperty("rate", out var r) ? r.GetDouble() : 0)).ToList();
                        if (j.TryGetProperty("suit", out var s) && s.TryGetProperty("reModel", out var rm)) reModel[key] = rm.GetInt32();
                    }
            }
            return draws.TryGetValue((mid, sid), out var l) ? l : new List<(int, int, double)>();
        }

        /// <summary>One draw by the list's rates (percent of 100): the item drawn, or null when the roll falls past them all.</summary>
        private static (int mid, int sid)? Draw(List<(int mid, int sid, double rate)> list)
        {
            double roll = Random.Shared.NextDouble() * 100;
            foreach (var e in list)
                if ((roll -= e.rate) < 0) return (e.mid, e.sid);
            return null;
        }

        /// <summary>
        /// A box of the draw kinds, spent for one draw of its rates: ITEM_ACTION_FB 16 with the prize (i32 mid, sid,
        /// count), 20 when the roll missed (the box is spent all the same), 19 with no free cell (nothing spent); the
        /// key, when one opens it, is spent with it.
        /// </summary>
        private void DrawFromBox(HeldItem box, ItemData.Row row, HeldItem key)
        {
            if (ch.Items.Count(i => i.Slot < 0) >= BagCells) { ItemAction(19, "no free cell for the draw"); return; }
            var got = Draw(Draws(row.MainId, row.SubId));
            Spend(box);
            if (key != null) Spend(key);
            if (got is (int mid, int sid)) Give(mid, sid, 1);
            Store.Save();
            if (got is (int m, int s)) Send(NetMsgType.NET_MSG_ITEM_ACTION_FB, new Pw().I32(16).I32(m).I32(s).I32(1), $"'{row.Name}' drew {m}/{s}");
            else ItemAction(20, $"'{row.Name}' drew nothing");
            SendItems("after the draw");
        }

        /// <summary>
        /// 9147 for the kinds of this file: a random box (typeId 22) draws at once; a mystery box (-1908) needs a
        /// mystery key in the bag, which goes with it (ITEM_ACTION_FB 24, unlock failed, without one).
        /// </summary>
        private bool TryOpenMore(HeldItem it, ItemData.Row row)
        {
            if (row.TypeId == TypeRandomBox) { DrawFromBox(it, row, null); return true; }
            if (row.TypeId != TypeMysteryBox) return false;
            var key = ch.Items.FirstOrDefault(i => i.Slot < 0 && ItemData.Get(i.Mid, i.Sid)?.TypeId == TypeMysteryKey);
            if (key == null) { ItemAction(24, $"'{row.Name}' is locked: no key"); return true; }
            DrawFromBox(it, row, key);
            return true;
        }

        /// <summary>9683: i64 key guid, i64 box guid. The key opens that mystery box (as 9147 does).</summary>
        [Handles(NetMsgType.NET_MSG_EP1_MYSTERY_UNLOCK)]
        private void OnMysteryUnlock(byte[] p)
        {
            var r = new Pr(p);
            HeldItem key = BagItem(r.I64()), box = BagItem(r.I64());
            var boxRow = box == null ? null : ItemData.Get(box.Mid, box.Sid);
            if (key == null || ItemData.Get(key.Mid, key.Sid)?.TypeId != TypeMysteryKey || boxRow?.TypeId != TypeMysteryBox)
            { ItemAction(24, "no key or no mystery box"); return; }
            DrawFromBox(box, boxRow, key);
        }

        /// <summary>9684 (no body): the first gacha ticket in the bag is spent for a draw of its rates; each pull counts
        /// toward the promise (9660's gacha promise), then the card state and the draw as 9147's.</summary>
        [Handles(NetMsgType.NET_MSG_EP1_GACHA)]
        private void OnGacha(byte[] p)
        {
            var ticket = ch.Items.FirstOrDefault(i => i.Slot < 0 && ItemData.Get(i.Mid, i.Sid)?.TypeId == TypeGacha);
            if (ticket == null) { ItemAction(11, "no gacha ticket"); return; }
            if (ch.Items.Count(i => i.Slot < 0) >= BagCells) { ItemAction(19, "no free cell for the pull"); return; }
            ch.GachaPromise++;
            SendCardState($"gacha pull {ch.GachaPromise}");
            DrawFromBox(ticket, ItemData.Get(ticket.Mid, ticket.Sid), null);
        }

        /// <summary>
        /// 9121 for the kinds of this file. Drugs: 12 and 13 restore HP (13 also MP and SP) by the volume, 7 cures
        /// (the stand-in holds no bad state, so nothing more), 15 restores CP up to its maximum (9610 i32 cp, max),
        /// 18 sets the size to the volume in percent (9660, and 9663 to all as the scale card); each spends one and
        /// answers as the plain drugs do. The cards answer below. False for what Session.Items.cs serves.
        /// </summary>
        private bool TryUseMore(HeldItem it, ItemData.Row row)
        {
            if (row == null) return false;
            switch (row.TypeId)
            {
                case TypeStorageConnect: UseLockerLink(it); return true;
                case TypeQItem: UseQuestionItem(it, row); return true;
                case TypeEmoticon: PlayEmoticon(it); return true;
                case TypeFoodUnlock: case TypeBpPremium: case TypeBpLevelUp: UseCard(it, row); return true;
                case TypeBuffCard: UseBuffCard(it, row); return true;
            }
            int d = row.DrugId, v = row.CureVolume;
            if (d != 7 && d != 12 && d != 13 && d != 15 && d != 18) return false;
            if (d == 12 || d == 13) ch.Hp = Math.Min(ch.MaxHp, ch.Hp + v);
            if (d == 13) { ch.Mp = Math.Min(ch.MaxMp, ch.Mp + v); ch.Sp = Math.Min(ch.MaxSp, ch.Sp + v); }
            if (d == 15) ch.Cp = Math.Min(ch.MaxCp > 0 ? ch.MaxCp : 8000, ch.Cp + v);   // the client's maximum when none is set (GameSession.SetCp)
            if (d == 18) ch.CardScale = v / 100f;
            Spend(it);
            Store.Save();
            if (d == 15) Send(NetMsgType.NET_MSG_CP_UPDATE, new Pw().I32(ch.Cp).I32(ch.MaxCp), $"'{row.Name}': CP {ch.Cp}/{ch.MaxCp}");
            else if (d == 18) { SendCardState($"'{row.Name}': scale {ch.CardScale}"); CardLookToAll(); }
            else Send(NetMsgType.NET_MSG_PLAYER_VITALS, new Pw().I32(ch.ChaNum).I32(ch.Hp).I32(ch.MaxHp).I32(0), $"'{row.Name}' used: HP {ch.Hp}/{ch.MaxHp}");
            SendItems("after use");
            return true;
        }

        /// <summary>The food, battle pass premium and battle pass level-up cards: the food card opens the next closed
        /// food slot (9660's food mask, bits 0-3 for the food slots 14-17), the premium card makes the pass premium, the level-up card
        /// raises its level (9618). Refused (ITEM_ACTION_FB 1, the card kept) when nothing is left to open or raise.
        /// Used: the card leaves the bag, then the card state.</summary>
        private void UseCard(HeldItem it, ItemData.Row row)
        {
            int closed = Enumerable.Range(0, 4).FirstOrDefault(b => (ch.FoodMask & (1 << b)) == 0, -1);
            bool can = row.TypeId == TypeFoodUnlock ? closed >= 0 : row.TypeId == TypeBpPremium ? !ch.PassPremium : ch.PassLevel < PassLevelMax;
            if (!can) { ItemAction(1, $"'{row.Name}': nothing left to change"); return; }
            if (row.TypeId == TypeFoodUnlock) ch.FoodMask |= 1 << closed;
            else if (row.TypeId == TypeBpPremium) ch.PassPremium = true;
            else { ch.PassLevel++; ch.PassExp = 0; }
            Spend(it);
            Store.Save();
            if (row.TypeId != TypeFoodUnlock) SendBattlePass();
            SendCardState($"'{row.Name}' used: food mask {ch.FoodMask}, pass level {ch.PassLevel}{(ch.PassPremium ? " premium" : "")}");
            SendItems("after the card");
        }

        /// <summary>The locker link card: spent, and the locker opens where the character stands (9212 i32 1, then the
        /// locker's info and items, as at the keeper); 9213 closes it again.</summary>
        private void UseLockerLink(HeldItem it)
        {
            Spend(it);
            Store.Save();
            Send(NetMsgType.NET_MSG_STORAGE_CONNECT_FB, new Pw().I32(1), "locker opened by the card");
            SendStorageInfo();
            for (int c = 0; c < StorageChannels; c++) if (StorageUsable(c)) SendStorageItems(c);
            SendItems("after the locker card");
        }

        [Handles(NetMsgType.NET_MSG_STORAGE_CONNECT_CLOSE)]
        private void OnLockerLinkClose(byte[] p) => Log("   locker opened by card closed");

        /// <summary>9331: i64 guid. A line card adds a line of six cells (up to 40 lines): 9330 (u16 lines, u16 the 10
        /// default lines, u16 the most, i32 usable cells) and 9332 (i32 1 done, 2 no card, 3 at the most; u16 lines).</summary>
        [Handles(NetMsgType.NET_MSG_INVEN_LINE_CARD_USE)]
        private void OnInvenLineCard(byte[] p)
        {
            var it = BagItem(new Pr(p).I64());
            int result = it == null || ItemData.Get(it.Mid, it.Sid)?.TypeId != TypeInvenCard ? 2 : ch.InvenLines >= LinesMax ? 3 : 1;
            if (result == 1)
            {
                ch.InvenLines++;
                Spend(it);
                Store.Save();
                SendInvenLines();
            }
            Send(NetMsgType.NET_MSG_INVEN_LINE_FB, new Pw().I32(result).U16(ch.InvenLines), $"line card: result {result}, {ch.InvenLines} line(s)");
            if (result == 1) SendItems("after the line card");
        }

        [OnEnterWorld]
        private void SendInvenLines() =>
            Send(NetMsgType.NET_MSG_INVEN_LINE_INFO, new Pw().U16(ch.InvenLines).U16(10).U16(LinesMax).I32(BagCells), $"bag: {BagCells} cells");

        /// <summary>The question item: spent for a roll of the client's kinds (1-12), 9132 (i32 chaNum, i32 kind, f32 rate 2,
        /// i32 delay 0, i32 seconds 30) to the character and those near; the heal (12) fills HP; the kinds that hold end
        /// after their time (9133 i32 chaNum).</summary>
        private void UseQuestionItem(HeldItem it, ItemData.Row row)
        {
            const int Seconds = 30;
            int kind = Random.Shared.Next(1, 13);
            Spend(it);
            if (kind == 12) ch.Hp = ch.MaxHp;
            Store.Save();
            var brd = new Pw().I32(ch.ChaNum).I32(kind).F32(2f).I32(0).I32(Seconds);
            Send(NetMsgType.NET_MSG_QITEM_FACT_BRD, brd, $"'{row.Name}' rolled kind {kind}");
            foreach (var other in Others) other.Send(NetMsgType.NET_MSG_QITEM_FACT_BRD, brd, $"'{ch.Name}' rolled kind {kind}");
            if (kind == 12) Send(NetMsgType.NET_MSG_PLAYER_VITALS, new Pw().I32(ch.ChaNum).I32(ch.Hp).I32(ch.MaxHp).I32(0), $"healed: HP {ch.Hp}");
            SendItems("after the question item");
            Task.Delay(Seconds * 1000).ContinueWith(_ => { lock (Store.Lock) if (inWorld) Send(NetMsgType.NET_MSG_QITEM_FACT_END, new Pw().I32(ch.ChaNum), $"kind {kind} over"); });
        }

        private readonly Dictionary<int, (int main, int sub, DateTime until)> factUntil = new Dictionary<int, (int, int, DateTime)>();   // the buff slots held: the skill, till when

        /// <summary>The buff of the skill an item's skillBook names, its life the skill level's life in seconds (below).
        /// The slot, or -1 when none is free or there is no such skill.</summary>
        private int HoldBuff(ItemData.Row row, int first, int last, bool food)
        {
            var skill = SkillData.Get(row.BookMid, row.BookSid);
            float life = Lives().TryGetValue((row.BookMid, row.BookSid), out var l) ? l : 0f;
            return skill == null || life <= 0 ? -1 : HoldBuff(skill.Main, skill.Sub, 0, life, first, last, food);
        }

        /// <summary>A buff in the slot of the range that holds its skill already (its time renewed), else in the first free
        /// slot (food slots 14-17 only where the food mask opens them, a meal to each):
        /// SKILL_FACT_HOLD (i32 chaNum, main, sub, level, slot, f32 time left, f32 life, i32 caster, i32 0, rev 0, no spec
        /// or addon rows). The slot, or -1 when none is free.</summary>
        private int HoldBuff(int main, int sub, int level, float life, int first, int last, bool food)
        {
            int slot = Enumerable.Range(first, last - first + 1).FirstOrDefault(s => !food && factUntil.TryGetValue(s, out var u)
                                                                                      && u.until > DateTime.UtcNow && (u.main, u.sub) == (main, sub), -1);
            if (slot < 0) slot = Enumerable.Range(first, last - first + 1).FirstOrDefault(s => (!food || (ch.FoodMask & (1 << (s - first))) != 0)
                                                                                      && (!factUntil.TryGetValue(s, out var u) || u.until <= DateTime.UtcNow), -1);
            if (slot < 0) return -1;
            factUntil[slot] = (main, sub, DateTime.UtcNow.AddSeconds(life));
            Send(NetMsgType.NET_MSG_SKILL_FACT_HOLD, new Pw().I32(ch.ChaNum).I32(main).I32(sub).I32(level).I32(slot).F32(life).F32(life)
                .I32(ch.ChaNum).I32(0).U8(0).U8(0).U8(0), $"buff {main}/{sub} in slot {slot} for {life} s");
            return slot;
        }

        private static Dictionary<(int, int), float> lives;

        /// <summary>The first level's life (seconds) of each skill of Data/skills that has one.</summary>
        private static Dictionary<(int, int), float> Lives()
        {
            if (lives != null) return lives;
            lives = new Dictionary<(int, int), float>();
            if (ItemData.Load("skills") is JsonElement root)
                foreach (var j in root.GetProperty("skills").EnumerateArray())
                    if (j.GetProperty("levels").EnumerateArray().FirstOrDefault() is var l && l.ValueKind == JsonValueKind.Object && l.TryGetProperty("life", out var v))
                        lives[(j.GetProperty("mainId").GetInt32(), j.GetProperty("subId").GetInt32())] = v.GetSingle();
            return lives;
        }

        /// <summary>9255: i32 mid, sid, i64 guid. A lunch box (typeId 58) is eaten for the buff its skillBook names, in
        /// a food slot the food mask opens: LUNCHBOX_FB (i32 mid, sid, level 0, slot, fb 0) and the bag; fb 1 (nothing
        /// eaten) when no food slot is open and free.</summary>
        [Handles(NetMsgType.NET_MSG_LUNCHBOX_USE)]
        private void OnLunchBox(byte[] p)
        {
            var (it, row) = InBag(p);
            int slot = row?.TypeId == TypeLunchBox ? HoldBuff(row, 14, 17, true) : -1;
            if (slot >= 0) { Spend(it); Store.Save(); }
            Send(NetMsgType.NET_MSG_LUNCHBOX_FB, new Pw().I32(row?.MainId ?? 0).I32(row?.SubId ?? 0).I32(0).I32(slot).I32(slot >= 0 ? 0 : 1),
                 slot >= 0 ? $"'{row.Name}' eaten: slot {slot}" : "no food slot open");
            if (slot >= 0) SendItems("after the lunch box");
        }

        /// <summary>The buff card: its skill's buff in the slots 0-13 (its own slot again when it holds it), the card spent,
        /// then the card state; ITEM_ACTION_FB 1 (the card kept) when no slot is free.</summary>
        private void UseBuffCard(HeldItem it, ItemData.Row row)
        {
            if (HoldBuff(row, 0, 13, false) < 0) { ItemAction(1, $"'{row.Name}': no buff slot free"); return; }
            Spend(it);
            Store.Save();
            SendCardState($"'{row.Name}' used");
            SendItems("after the buff card");
        }

        private const int FriendMoveSeconds = 10;   // RanFriendClient.MoveWaitSeconds
        private int friendMove;                      // the move under way (its number), 0 for none

        /// <summary>9311: str16 name. To an online friend (a valid row of the list) with a friend card in the bag:
        /// 9312 i32 13 (the wait starts); after its ten seconds the card is spent and the character set down where the
        /// friend stands, 9312 i32 1. Refused at once: 2 no card, 10 the friend is not online, 0 no such friend.</summary>
        [Handles(NetMsgType.NET_MSG_FRIEND_MOVE_REQ)]
        private void OnFriendMove(byte[] p)
        {
            string name = new Pr(p).Str16();
            var row = ch.Friends.FirstOrDefault(f => f.Flag == FriendValid && string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));
            Session friend = row == null ? null : InWorldByChaNum(row.ChaNum);
            HeldItem Card() => ch.Items.FirstOrDefault(i => i.Slot < 0 && ItemData.Get(i.Mid, i.Sid)?.TypeId == TypeFriendCard);
            int flag = row == null ? 0 : Card() == null ? 2 : friend == null ? 10 : 13;
            Send(NetMsgType.NET_MSG_FRIEND_MOVE_FB, new Pw().I32(flag), flag == 13 ? $"going to '{name}' in {FriendMoveSeconds} s" : $"no move to '{name}' ({flag})");
            if (flag != 13) return;
            int move = ++friendMove;
            Task.Delay(FriendMoveSeconds * 1000).ContinueWith(_ =>
            {
                lock (Store.Lock)
                {
                    if (friendMove != move || !inWorld) return;
                    friendMove = 0;
                    var card = Card();
                    int done = card == null ? 2 : !friend.inWorld ? 10 : 1;
                    Send(NetMsgType.NET_MSG_FRIEND_MOVE_FB, new Pw().I32(done), done == 1 ? $"went to '{friend.ch.Name}'" : $"move failed ({done})");
                    if (done != 1) return;
                    Spend(card);
                    SendItems("after the friend card");
                    if (friend.ch.MapId == ch.MapId) MoveTo(friend.ch.X, friend.ch.Y, friend.ch.Z, $"to '{friend.ch.Name}'");
                    else MoveTo(friend.ch.MapId, friend.ch.GateId, friend.ch.X, friend.ch.Z);
                }
            });
        }

        /// <summary>10761 (no body): the move under way is called off, 9312 i32 14.</summary>
        [Handles((NetMsgType)10761)]
        private void OnFriendMoveCancel(byte[] p)
        {
            if (friendMove == 0) return;
            friendMove = 0;
            Send(NetMsgType.NET_MSG_FRIEND_MOVE_FB, new Pw().I32(14), "move to a friend called off");
        }

        /// <summary>10700: i64 guid. A contribution card adds its volume of points: 10700 u8 (1 done, 0 no card), then
        /// 10701 i64 total, bool 1.</summary>
        [Handles(NetMsgType.NET_MSG_EP7_CONTRIBUTION_CARD)]
        private void OnContributionCard(byte[] p)
        {
            var it = BagItem(new Pr(p).I64());
            var row = it == null ? null : ItemData.Get(it.Mid, it.Sid);
            if (row?.TypeId != TypeContributionCard) { Send(NetMsgType.NET_MSG_EP7_CONTRIBUTION_CARD, new Pw().U8(0), "no contribution card"); return; }
            ch.Contribution += row.CureVolume;
            Spend(it);
            Store.Save();
            Send(NetMsgType.NET_MSG_EP7_CONTRIBUTION_CARD, new Pw().U8(1), $"'{row.Name}' used");
            Send(NetMsgType.NET_MSG_EP7_CONTRIBUTION_UPDATE, new Pw().I64(ch.Contribution).U8(1), $"contribution {ch.Contribution}");
            SendItems("after the contribution card");
        }

        /// <summary>10702: i64 guid. An exchange-point card adds its points (the row's reModel) up to 65535: 10702 u8
        /// (2 done, 0 no card), u16 the total.</summary>
        [Handles(NetMsgType.NET_MSG_EP7_EXCHANGE_POINT_CARD)]
        private void OnExchangePointCard(byte[] p)
        {
            var it = BagItem(new Pr(p).I64());
            var row = it == null ? null : ItemData.Get(it.Mid, it.Sid);
            Draws(0, 0);
            int points = row?.TypeId == TypeExchangePointCard && reModel.TryGetValue((row.MainId, row.SubId), out var n) ? n : 0;
            if (points == 0) { Send(NetMsgType.NET_MSG_EP7_EXCHANGE_POINT_CARD, new Pw().U8(0).U16(ch.ExchangePoints), "no exchange-point card"); return; }
            ch.ExchangePoints = Math.Min(65535, ch.ExchangePoints + points);
            Spend(it);
            Store.Save();
            Send(NetMsgType.NET_MSG_EP7_EXCHANGE_POINT_CARD, new Pw().U8(2).U16(ch.ExchangePoints), $"'{row.Name}': {ch.ExchangePoints} exchange points");
            SendItems("after the exchange-point card");
        }

        /// <summary>10708: i64 box guid, u8 row, i32 mid, i32 sid. The pick-one box gives the chosen row of its box list
        /// and is spent: 10708 u8 7; 2 no such box, 4 the row is not in it, 6 the bag has no room.</summary>
        [Handles(NetMsgType.NET_MSG_EP7_BOX_SPECIFIC)]
        private void OnBoxSpecific(byte[] p)
        {
            var r = new Pr(p);
            var box = BagItem(r.I64());
            int index = r.U8(), mid = r.I32(), sid = r.I32();
            var row = box == null ? null : ItemData.Get(box.Mid, box.Sid);
            int fb = row?.TypeId != TypeSelectBox ? 2
                   : index >= row.Box.Count || row.Box[index].mid != mid || row.Box[index].sid != sid ? 4
                   : 7;
            if (fb == 7 && !Give(mid, sid, row.Box[index].count)) fb = 6;
            if (fb == 7)
            {
                Spend(box);
                Store.Save();
            }
            Send(NetMsgType.NET_MSG_EP7_BOX_SPECIFIC, new Pw().U8(fb), fb == 7 ? $"'{row.Name}': took {mid}/{sid}" : $"pick-one box refused ({fb})");
            if (fb == 7) SendItems("after the pick-one box");
        }
    }
}
