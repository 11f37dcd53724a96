// Stands in for the game server that the client talks to. It is NOT the real game server.
// Session.NpcServices.cs: the NPC services beyond the shop, the locker and the bus (cure, start point, item
// trade, self-buffs, character reset, club-war commission, hire summon, NPC shop-ex, item exchange, chaos
// machine, contribution shop), the shop's exchange goods and the rebuy list's supplies pill, the drugs and
// skill books used from the locker, and the club locker's items. Layouts by the client's readers, named at each reply.
using System;
using System.Collections.Generic;
using System.Linq;
using RanUnityClient.Network;

namespace GameServer
{
    public sealed partial class Character
    {
        /// <summary>Contribution points (Ep7Net.ContributionPoint): spent at the contribution shop.</summary>
        public long Contribution { get; set; }
    }

    /// <summary>What the service NPCs offer: their trades, buffs, hires and lists (main ids 260-279).</summary>
    public static class NpcServices
    {
        // RanQuestState's and Ep7ItemUse's basic services.
        public const int Cure = 2, StartPoint = 3, CharReset = 4, ItemTrade = 5, Commission = 10, Rebuild = 12, ItemMix = 18,
                         ShopEx = 29, Exchange = 30, Chaos = 32, ContributionShop = 33, BuffBaOnly = 34, BuffFull = 35, BuffFullNoBa = 36,
                         Hire = 1000;
        public const byte IconHeal = 0, IconStartPoint = 2, IconResetPoint = 5;   // RanQuestState's icons
        // RanQuestState's talk results.
        public const int FbOk = 0, FbTalk = 4, FbTradeItemFail = 11, FbTradeInsertFail = 12;

        /// <summary>The item trade: so many of one item for one of another.</summary>
        public sealed record Trade(int NeedMid, int NeedCount, int GiveMid);

        public static readonly Trade DustForToken = new Trade(262, 3, 265);

        /// <summary>A self-buff: its price and the skill facts it puts on (main, sub, level), each for BuffSeconds. The
        /// blessings are skills 26/0-2 of their own, with no row in Data/skills: the buff bar shows them by their ids.</summary>
        public static readonly Dictionary<int, (long price, (int main, int sub, int level)[] facts)> Buffs = new Dictionary<int, (long, (int, int, int)[])>
        {
            [BuffBaOnly] = (100, new[] { (26, 0, 0) }),
            [BuffFull] = (300, new[] { (26, 0, 0), (26, 1, 1), (26, 2, 2) }),
            [BuffFullNoBa] = (200, new[] { (26, 1, 1), (26, 2, 2) }),
        };
        public const float BuffSeconds = 600f;

        /// <summary>The reset item and what each stat goes back to (a new character's), and the crows a hire row (by its
        /// glob) offers.</summary>
        public const int ResetTonic = 264, StartStat = 5;
        public static readonly Dictionary<int, FightWorld.Kind> Hires = new Dictionary<int, FightWorld.Kind>
        {
            [4] = FightWorld.Slime, [5] = FightWorld.Brute,
        };

        /// <summary>The shop-ex list: its tabs and goods (tab, item, price).</summary>
        public const int ShopExType = 1;
        public static readonly (int id, string name)[] ShopExTabs = { (0, "Tools"), (1, "Camp") };
        public static readonly (int tab, int mid, long price)[] ShopExGoods = { (0, 267, 120), (0, 268, 80), (1, 260, 40) };

        /// <summary>The item exchange: id, the item given and its count, what it takes (item, count).</summary>
        public static readonly (int id, int mid, int count, (int mid, int count)[] need)[] Swaps =
        {
            (1, 266, 1, new[] { (262, 2) }),
            (2, 263, 1, new[] { (266, 1), (268, 2) }),
        };

        /// <summary>The contribution shop: item, contribution points and money.</summary>
        public static readonly (int mid, long contri, long gold)[] ContributionGoods = { (269, 0, 150), (270, 500, 0) };

        /// <summary>The chaos machine's recipes, read from the client's own Data/chaos_machine.json.</summary>
        public sealed record Machine(long Cost, float Chance, bool ConsumeMain, (int mid, int sid)[] Mains, (int mid, int sid, int count)[] Materials,
                                     (int mid, int sid)[] Results);

        private static Machine[] machines;

        public static Machine[] Machines => machines ??= ItemData.Load("chaos_machine") is System.Text.Json.JsonElement root
            ? root.GetProperty("machines").EnumerateArray().Select(m => new Machine(
                m.GetProperty("cost").GetInt64(), m.GetProperty("chance").GetSingle(), m.GetProperty("consumeMainItem").GetBoolean(),
                m.GetProperty("mainItems").EnumerateArray().Select(i => (i.GetProperty("mainId").GetInt32(), i.GetProperty("subId").GetInt32())).ToArray(),
                m.GetProperty("materials").EnumerateArray().Select(i => (i.GetProperty("mainId").GetInt32(), i.GetProperty("subId").GetInt32(), i.GetProperty("count").GetInt32())).ToArray(),
                m.GetProperty("resultItems").EnumerateArray().Select(i => (i.GetProperty("mainId").GetInt32(), i.GetProperty("subId").GetInt32())).ToArray())).ToArray()
            : Array.Empty<Machine>();

        public const int FlagClubLocker = 0x10000;   // RanItemTable's trade flag of the items the club locker takes

        /// <summary>The club lockers' items, by club id (their Slot holds the locker channel).</summary>
        public static readonly Dictionary<int, List<HeldItem>> ClubLocker = new Dictionary<int, List<HeldItem>>();

        public static bool Offers(NpcWorld.Npc npc, int service) =>
            npc != null && npc.Pages.Values.Any(rows => rows.Any(r => r.Action == NpcWorld.ActBasic && r.No == service));
    }

    public sealed partial class Session
    {
        /// <summary>Whether the rebuy list shows the supplies (drugs) sold too (the pill of the rebuy tab).</summary>
        private bool rebuySupplies;

        private int InBagCount(int mid, int sid = 0) => ch.Items.Where(i => i.Slot < 0 && i.Mid == mid && i.Sid == sid).Sum(i => i.Count);

        /// <summary>Takes count of an item out of the bag, stack by stack.</summary>
        private void TakeFromBag(int mid, int sid, int count)
        {
            foreach (var i in ch.Items.Where(i => i.Slot < 0 && i.Mid == mid && i.Sid == sid).ToList())
            {
                int n = Math.Min(count, i.Count);
                Spend(i, n);
                count -= n;
                if (count == 0) return;
            }
        }

        /// <summary>The services done at the talk (cure, start point, item trade, self-buffs) answer 9151 themselves; the
        /// lists (shop-ex 9740, item exchange 9743, contribution shop 10709) go before it. False: OnBasic answers.</summary>
        private bool NpcService(NpcWorld.Npc npc, int service)
        {
            switch (service)
            {
                case NpcServices.Cure: CureAt(npc); return true;
                case NpcServices.StartPoint: SetStartPoint(npc); return true;
                case NpcServices.ItemTrade: TradeAt(npc); return true;
                case NpcServices.BuffBaOnly: case NpcServices.BuffFull: case NpcServices.BuffFullNoBa: SelfBuff(npc, service); return true;
                case NpcServices.ShopEx: SendShopEx(npc); return false;
                case NpcServices.Exchange: SendExchangeList(npc); return false;
                case NpcServices.ContributionShop: SendContributionShop(npc); return false;
            }
            return false;
        }

        /// <summary>Cure: HP, MP and SP back to full (9101, 9103), 9151 (2, 0); with nothing to restore 9151 (2, 4).</summary>
        private void CureAt(NpcWorld.Npc npc)
        {
            if (ch.Hp >= ch.MaxHp && ch.Mp >= ch.MaxMp && ch.Sp >= ch.MaxSp) { TalkAction(npc.GaeaId, NpcServices.Cure, NpcServices.FbTalk, "nothing to cure"); return; }
            ch.Hp = ch.MaxHp; ch.Mp = ch.MaxMp; ch.Sp = ch.MaxSp;
            Store.Save();
            Send(NetMsgType.NET_MSG_PLAYER_VITALS, new Pw().I32(ch.ChaNum).I32(ch.Hp).I32(ch.MaxHp).I32(0), $"cured: HP {ch.Hp}");
            SendProgress(false);
            TalkAction(npc.GaeaId, NpcServices.Cure, NpcServices.FbOk, $"{npc.Name}: cure");
        }

        /// <summary>Start point: the NPC's place becomes the return point a recall scroll takes the character to (9373),
        /// 9151 (3, 0).</summary>
        private void SetStartPoint(NpcWorld.Npc npc)
        {
            ch.LastCallMap = npc.Map; ch.LastCallX = npc.X; ch.LastCallZ = npc.Z - 100f;   // in front of the NPC, on the way it faces
            Store.Save();
            Send(NetMsgType.NET_MSG_LASTCALL_UPDATE, new Pw().I32(ch.LastCallMap).F32(ch.LastCallX).F32(0f).F32(ch.LastCallZ),
                 $"start point map {ch.LastCallMap} ({ch.LastCallX}, {ch.LastCallZ})");
            TalkAction(npc.GaeaId, NpcServices.StartPoint, NpcServices.FbOk, $"{npc.Name}: start point");
        }

        /// <summary>Item trade: the needed items leave the bag and the traded one comes in: the bag, 9151 (5, 0); 9151 (5, 11)
        /// without the items, (5, 12) with no room.</summary>
        private void TradeAt(NpcWorld.Npc npc)
        {
            var t = NpcServices.DustForToken;
            int fb = InBagCount(t.NeedMid) < t.NeedCount ? NpcServices.FbTradeItemFail : NpcServices.FbOk;
            if (fb == NpcServices.FbOk)
            {
                TakeFromBag(t.NeedMid, 0, t.NeedCount);
                if (!Give(t.GiveMid, 0, 1)) { Give(t.NeedMid, 0, t.NeedCount); fb = NpcServices.FbTradeInsertFail; }
            }
            if (fb == NpcServices.FbOk) { Store.Save(); SendItems($"traded {t.NeedCount} x {t.NeedMid} for {t.GiveMid}"); }
            TalkAction(npc.GaeaId, NpcServices.ItemTrade, fb, $"{npc.Name}: item trade {fb}");
        }

        /// <summary>Self-buff: its price is paid and its facts put on, each in its buff slot (HoldBuff, Session.ItemUse.cs),
        /// then 10711 (u8 service, u8 1 done) and the money; 10711 (service, 2) for too little money. 9151 (service, 0) closes the talk.</summary>
        private void SelfBuff(NpcWorld.Npc npc, int service)
        {
            var (price, facts) = NpcServices.Buffs[service];
            int fb = ch.Money < price ? 2 : 1;
            if (fb == 1)
            {
                ch.Money -= (int)price;
                Store.Save();
                foreach (var (main, sub, level) in facts) HoldBuff(main, sub, level, NpcServices.BuffSeconds, 0, 13, false);
                SendMoney();
            }
            Send((uint)NetMsgType.NET_MSG_EP7_SELF_BUFF, new Pw().U8(service).U8(fb).ToArray(), fb == 1 ? $"self-buff {service} for {price}" : "self-buff: no money");
            TalkAction(npc.GaeaId, service, NpcServices.FbOk, $"{npc.Name}: self-buff {service}");
        }

        // ---- character reset ---------------------------------------------------------------------

        /// <summary>9590: i32 npc. With the reset tonic in the bag (it is used up), at an NPC of the reset: the stat points
        /// placed and the skill points spent come back, the skills are unlearned: 9591 as HandleCharResetFb reads it
        /// (u8 1, i32 skill points back, i32 stat points back), the stats, skills, progress and bag; 9591 (2) without
        /// the tonic, (0) elsewhere.</summary>
        [Handles(NetMsgType.NET_MSG_CHAR_RESET_REQ)]
        private void OnCharReset(byte[] p)
        {
            var npc = NpcWorld.ByGaea(new Pr(p).I32());
            var tonic = ch.Items.FirstOrDefault(i => i.Slot < 0 && i.Mid == NpcServices.ResetTonic);
            int fb = !NpcServices.Offers(npc, NpcServices.CharReset) ? 0 : tonic == null ? 2 : 1;
            int stats = 0, skills = 0;
            if (fb == 1)
            {
                int[] start = ch.Stats.Select(_ => NpcServices.StartStat).ToArray(), before = Derived(ch.Stats), zero = Derived(start);
                stats = ch.Stats.Sum() - start.Sum();
                skills = ch.Skills.Sum(k => SkillData.Get(k[0], k[1]) is var row && row != null ? row.Steps.Take(k[2]).Sum(s => s.skp) : 0);
                ch.MaxHp = zero[8]; ch.MaxMp = zero[9]; ch.MaxSp = zero[10];
                ch.Hp = Math.Max(1, ch.Hp - (before[8] - zero[8])); ch.Mp = Math.Max(0, ch.Mp - (before[9] - zero[9])); ch.Sp = Math.Max(0, ch.Sp - (before[10] - zero[10]));
                ch.Stats = start;
                ch.StatPoints += stats;
                ch.SkillPoints += skills;
                ch.Skills.Clear();
                ch.SkillBar.Clear();
                Spend(tonic);
                Store.Save();
            }
            Send(NetMsgType.NET_MSG_CHAR_RESET_FB, new Pw().U8(fb).I32(skills).I32(stats), $"character reset {fb}: {stats} stat, {skills} skill point(s) back");
            if (fb != 1) return;
            SendStats();
            SendSkills();
            SendProgress(false);
            SendCombatStats();
            SendItems("after the reset");
        }

        // ---- club-war commission -------------------------------------------------------------------

        /// <summary>9945: f32 rate. The master of the club that holds the club-war room's area (ClubWarOwner, Session.Wars.cs)
        /// sets its tax (0-10%): 9946 as OnCommissionFb reads it (i32 result, f32 rate): 1 kept, 2 out of range, 3 not the
        /// holding club's master ("Your club does not hold this area"; no club holds it here).</summary>
        [Handles(NetMsgType.NET_MSG_CLUBWAR_COMMISSION_REQ)]
        private void OnClubWarCommission(byte[] p)
        {
            float rate = new Pr(p).F32();
            var club = Clubs.Of(ch.ChaNum);
            int res = club == null || club.Master != ch.ChaNum || club.Id != ClubWarOwner ? 3 : rate < 0f || rate > 10f ? 2 : 1;
            if (res == 1) ClubWarTax = rate;
            Send(NetMsgType.NET_MSG_CLUBWAR_COMMISSION_FB, new Pw().I32(res).F32(rate), $"commission {rate}: {res}");
        }

        // ---- hire summon ---------------------------------------------------------------------------

        /// <summary>9400: i32 npc, i32 talk glob. The row's crow is hired when the character's level reaches the crow's:
        /// 9401 (u8 0, crow mid, sid) and 9405 (i32 hired id, mid, sid, u16 + UTF-8 name); 9401 (4) for a crow above the
        /// character's level, (3) for a row without a crow.</summary>
        [Handles(NetMsgType.NET_MSG_HIRE_SUMMON_REQ)]
        private void OnHireSummon(byte[] p)
        {
            var r = new Pr(p);
            var npc = NpcWorld.ByGaea(r.I32());
            int glob = r.I32();
            var kind = NpcServices.Offers(npc, NpcServices.Hire) && NpcServices.Hires.TryGetValue(glob, out var k) ? k : null;
            int fb = kind == null ? 3 : kind.Level > ch.Level ? 4 : 0;
            Send(NetMsgType.NET_MSG_HIRE_SUMMON_FB, new Pw().U8(fb).I32(kind?.Main ?? 0).I32(0), $"hire {kind?.Name}: {fb}");
            if (fb != 0) return;
            byte[] name = System.Text.Encoding.UTF8.GetBytes(kind.Name);
            Send(NetMsgType.NET_MSG_SUMMON_INFO, new Pw().I32(3_000_000 + ch.ChaNum).I32(kind.Main).I32(0).U16(name.Length).Raw(name), $"'{kind.Name}' hired");
        }

        // ---- NPC shop-ex ---------------------------------------------------------------------------

        /// <summary>9740 as Ep1NpcShopExWindow.Handle reads it: gaeaId, str16 title, u16 shop type, tab count, (id, str16
        /// name) each, good count, (tab, mid, sid, i64 price, u8 random, i64 activity points, u8 for sale) each.</summary>
        private void SendShopEx(NpcWorld.Npc npc)
        {
            var w = new Pw().I32(npc.GaeaId).Str16(npc.Name).U16(NpcServices.ShopExType).I32(NpcServices.ShopExTabs.Length);
            foreach (var (id, name) in NpcServices.ShopExTabs) w.I32(id).Str16(name);
            w.I32(NpcServices.ShopExGoods.Length);
            foreach (var (tab, mid, price) in NpcServices.ShopExGoods) w.I32(tab).I32(mid).I32(0).I64(price).U8(0).I64(0).U8(1);
            Send(NetMsgType.NET_MSG_NPCSHOP_EX_LIST, w, $"{npc.Name}: shop-ex, {NpcServices.ShopExGoods.Length} good(s)");
        }

        /// <summary>9741: i32 npc, mid, sid, u16 shop type. The price is paid and the good comes into the bag: 9742 (i32 0),
        /// the bag and the money; 9742 2 no such shop, 3 not sold, 4 another shop type, 5 too little money, 6 no room.</summary>
        [Handles(NetMsgType.NET_MSG_NPCSHOP_EX_PURCHASE)]
        private void OnShopExPurchase(byte[] p)
        {
            var r = new Pr(p);
            var npc = NpcWorld.ByGaea(r.I32());
            int mid = r.I32(), sid = r.I32(), type = r.U16();
            var good = NpcServices.ShopExGoods.FirstOrDefault(g => g.mid == mid && sid == 0);
            int code = !NpcServices.Offers(npc, NpcServices.ShopEx) ? 2 : good.mid == 0 ? 3 : type != NpcServices.ShopExType ? 4
                     : ch.Money < good.price ? 5 : !Give(mid, sid, 1) ? 6 : 0;
            if (code == 0) { ch.Money -= (int)good.price; Store.Save(); }
            Send(NetMsgType.NET_MSG_NPCSHOP_EX_PURCHASE_FB, new Pw().I32(code), $"shop-ex ({mid},{sid}): {code}");
            if (code != 0) return;
            SendItems($"bought ({mid},{sid}) for {good.price}");
            SendMoney();
        }

        // ---- item exchange -------------------------------------------------------------------------

        /// <summary>9743 as Ep1ItemExchangeWindow.Handle reads it: gaeaId, str16 title, count, (id, mid, sid, count, u8
        /// available, need count, (mid, sid, count) each) each.</summary>
        private void SendExchangeList(NpcWorld.Npc npc)
        {
            var w = new Pw().I32(npc.GaeaId).Str16(npc.Name).I32(NpcServices.Swaps.Length);
            foreach (var s in NpcServices.Swaps)
            {
                w.I32(s.id).I32(s.mid).I32(0).I32(s.count).U8(1).I32(s.need.Length);
                foreach (var (mid, count) in s.need) w.I32(mid).I32(0).I32(count);
            }
            Send(NetMsgType.NET_MSG_ITEM_EXCHANGE_LIST, w, $"{npc.Name}: {NpcServices.Swaps.Length} exchange(s)");
        }

        /// <summary>9744: i32 npc, u16 id. What the exchange takes leaves the bag and its item comes in: 9745 (i32 0) and the
        /// bag; 9745 1 no such NPC, 2 no such exchange, 7 items missing, 6 no room.</summary>
        [Handles(NetMsgType.NET_MSG_ITEM_EXCHANGE_TRADE)]
        private void OnItemExchange(byte[] p)
        {
            var r = new Pr(p);
            var npc = NpcWorld.ByGaea(r.I32());
            int id = r.U16();
            var swap = NpcServices.Swaps.FirstOrDefault(s => s.id == id);
            int code = !NpcServices.Offers(npc, NpcServices.Exchange) ? 1 : swap.mid == 0 ? 2
                     : swap.need.Any(n => InBagCount(n.mid) < n.count) ? 7 : 0;
            if (code == 0)
            {
                foreach (var (mid, count) in swap.need) TakeFromBag(mid, 0, count);
                if (!Give(swap.mid, 0, swap.count)) { foreach (var (mid, count) in swap.need) Give(mid, 0, count); code = 6; }
            }
            Send(NetMsgType.NET_MSG_ITEM_EXCHANGE_TRADE_FB, new Pw().I32(code), $"exchange {id}: {code}");
            if (code != 0) return;
            Store.Save();
            SendItems($"exchanged for ({swap.mid},0) x{swap.count}");
        }

        // ---- contribution shop ---------------------------------------------------------------------

        /// <summary>10709 as Ep7ContributionShopWindow.HandleList reads it: gaeaId, str16 title, tab count (none), good
        /// count, (tab, mid, sid, i64 contribution, i64 money, u8 random) each.</summary>
        private void SendContributionShop(NpcWorld.Npc npc)
        {
            var w = new Pw().I32(npc.GaeaId).Str16(npc.Name).I32(0).I32(NpcServices.ContributionGoods.Length);
            foreach (var (mid, contri, gold) in NpcServices.ContributionGoods) w.I32(0).I32(mid).I32(0).I64(contri).I64(gold).U8(0);
            Send((uint)NetMsgType.NET_MSG_EP7_CONTRIBUTION_SHOP_LIST, w.ToArray(), $"{npc.Name}: contribution shop");
        }

        /// <summary>10710: i32 npc, mid, sid. The points and the money are paid and the good comes in: 10710 (u8 0), the bag,
        /// the money and 10701 (i64 points, u8 0); 10710 u8 2 no such NPC, 3 not sold, 5 too few points, 7 too little
        /// money, 6 no room.</summary>
        [Handles(NetMsgType.NET_MSG_EP7_CONTRIBUTION_SHOP_BUY)]
        private void OnContributionBuy(byte[] p)
        {
            var r = new Pr(p);
            var npc = NpcWorld.ByGaea(r.I32());
            int mid = r.I32(), sid = r.I32();
            var good = NpcServices.ContributionGoods.FirstOrDefault(g => g.mid == mid && sid == 0);
            int fb = !NpcServices.Offers(npc, NpcServices.ContributionShop) ? 2 : good.mid == 0 ? 3 : ch.Contribution < good.contri ? 5
                   : ch.Money < good.gold ? 7 : !Give(mid, sid, 1) ? 6 : 0;
            if (fb == 0) { ch.Money -= (int)good.gold; ch.Contribution -= good.contri; Store.Save(); }
            Send((uint)NetMsgType.NET_MSG_EP7_CONTRIBUTION_SHOP_BUY, new Pw().U8(fb).ToArray(), $"contribution shop ({mid},{sid}): {fb}");
            if (fb != 0) return;
            SendItems($"bought ({mid},{sid})");
            SendMoney();
            Send((uint)NetMsgType.NET_MSG_EP7_CONTRIBUTION_UPDATE, new Pw().I64(ch.Contribution).U8(0).ToArray(), $"contribution {ch.Contribution}");
        }

        // ---- chaos machine -------------------------------------------------------------------------

        /// <summary>10714: i32 npc, i64 main item guid. The machine of the main item takes its cost and materials (and the
        /// main item when it says so) and at its chance gives its result: 10714 (u8 9 worked, 8 failed); 2 no machine NPC,
        /// 1 no machine for the item, 4 too little money, 6 materials missing, 5 no room.</summary>
        [Handles(NetMsgType.NET_MSG_EP7_CHAOS_MACHINE)]
        private void OnChaosMachine(byte[] p)
        {
            var r = new Pr(p);
            var npc = NpcWorld.ByGaea(r.I32());
            long guid = r.I64();
            var main = ch.Items.FirstOrDefault(i => i.Slot < 0 && i.Guid == guid);
            var m = main == null ? null : NpcServices.Machines.FirstOrDefault(x => x.Mains.Contains((main.Mid, main.Sid)));
            int fb = !NpcServices.Offers(npc, NpcServices.Chaos) ? 2 : m == null ? 1 : ch.Money < m.Cost ? 4
                   : m.Materials.Any(x => InBagCount(x.mid, x.sid) < x.count) ? 6
                   : !m.ConsumeMain && ch.Items.Count(i => i.Slot < 0) >= BagCells ? 5 : 0;
            if (fb == 0)
            {
                ch.Money -= (int)m.Cost;
                foreach (var (mid, sid, count) in m.Materials) TakeFromBag(mid, sid, count);
                if (m.ConsumeMain) Spend(main);
                var result = m.Results[Random.Shared.Next(m.Results.Length)];
                fb = Random.Shared.NextDouble() * 100 < m.Chance && Give(result.mid, result.sid, 1) ? 9 : 8;
                Store.Save();
            }
            Send((uint)NetMsgType.NET_MSG_EP7_CHAOS_MACHINE, new Pw().U8(fb).ToArray(), $"chaos machine: {fb}");
            if (fb != 9 && fb != 8) return;
            SendItems("after the chaos machine");
            SendMoney();
        }

        // ---- the shop's exchange goods and the rebuy supplies pill ---------------------------------

        /// <summary>9341: i32 npc, channel, pos x, pos y, u16 count. The good at that place of the channel (six a row) is
        /// bought with the items it needs: 9342 as HandleExchangeFb reads it (i32 1 done, mid, sid), the bag; 2 items
        /// missing, 5 no room, 0 no such good.</summary>
        [Handles(NetMsgType.NET_MSG_EXCHANGE_BUY)]
        private void OnExchangeBuy(byte[] p)
        {
            var r = new Pr(p);
            var npc = NpcWorld.ByGaea(r.I32());
            int channel = r.I32(), x = r.I32(), y = r.I32(), count = Math.Max(1, (int)r.U16());
            int at = y * 6 + x;
            var good = channel == 0 && npc?.Goods != null && at >= 0 && at < npc.Goods.Length && npc.Goods[at].Needs != null ? npc.Goods[at] : null;
            int res = good == null ? 0 : good.Needs.Any(n => InBagCount(n.mid, n.sid) < n.count * count) ? 2 : 1;
            if (res == 1)
            {
                foreach (var (mid, sid, n) in good.Needs) TakeFromBag(mid, sid, n * count);
                if (!Give(good.Mid, good.Sid, count)) { foreach (var (mid, sid, n) in good.Needs) Give(mid, sid, n * count); res = 5; }
            }
            Send(NetMsgType.NET_MSG_EXCHANGE_FB, new Pw().I32(res).I32(good?.Mid ?? 0).I32(good?.Sid ?? 0), $"exchange good at {x},{y}: {res}");
            if (res != 1) return;
            Store.Save();
            SendItems($"exchanged for ({good.Mid},{good.Sid}) x{count}");
        }

        /// <summary>9340: u8 on. The rebuy list shows the supplies (drugs) sold too, or not: 9337 again.</summary>
        [Handles(NetMsgType.NET_MSG_REBUY_SUPPLIES_SET)]
        private void OnRebuySupplies(byte[] p)
        {
            rebuySupplies = p.Length > 0 && p[0] != 0;
            SendRebuyList();
        }

        private bool RebuyShown(HeldItem item) => rebuySupplies || (ItemData.Get(item.Mid, item.Sid)?.DrugId ?? 0) == 0;

        // ---- drugs and skill books used from the locker ---------------------------------------------

        [Envelope(3340)]
        private void OnStorageDrug(byte[] p) => UseFromStorage(p, false);

        [Envelope(3341)]
        private void OnStorageSkill(byte[] p) => UseFromStorage(p, true);

        /// <summary>3340 (a drug) / 3341 (a skill book): i32 channel, i32 npc, i64 guid. At the keeper, the locker item is
        /// used as from the bag (the drug restores, the book teaches its skill) and one of it is spent: 3348 as
        /// RanStorageClient.ApplyDrugUpdate takes it (u32 channel, i64 guid, u16 count left), the locker's list, and the
        /// vitals or skills.</summary>
        private void UseFromStorage(byte[] p, bool book)
        {
            var r = new Pr(p, 2);
            int channel = r.I32();
            var npc = NpcWorld.ByGaea(r.I32());
            long guid = r.I64();
            var it = NpcServices.Offers(npc, NpcWorld.BasicStorage) ? ch.Storage.FirstOrDefault(i => i.Slot == channel && i.Guid == guid) : null;
            var row = it == null ? null : ItemData.Get(it.Mid, it.Sid);
            var skill = book && row?.TypeId == 3 ? SkillData.Get(row.BookMid, row.BookSid) : null;
            if (row == null || (book ? skill == null || ch.Skills.Any(k => k[0] == skill.Main && k[1] == skill.Sub) : row.DrugId == 0))
            {
                Log($"   locker item {guid}: nothing to use");
                return;
            }
            if (book) ch.Skills.Add(new[] { skill.Main, skill.Sub, 1 });
            else
            {
                int d = row.DrugId, v = row.CureVolume;
                if (d == 1 || d == 4 || d == 6) ch.Hp = Math.Min(ch.MaxHp, ch.Hp + v);
                if (d == 2 || d == 4 || d == 5 || d == 6) ch.Mp = Math.Min(ch.MaxMp, ch.Mp + v);
                if (d == 3 || d == 5 || d == 6) ch.Sp = Math.Min(ch.MaxSp, ch.Sp + v);
            }
            it.Count--;
            if (it.Count <= 0) ch.Storage.Remove(it);
            Store.Save();
            SendEnv(3348, new Pw().I32(channel).I64(guid).U16(it.Count), $"locker '{row.Name}' used, {it.Count} left");
            SendStorageItems(channel);
            if (book) SendSkills();
            else Send(NetMsgType.NET_MSG_PLAYER_VITALS, new Pw().I32(ch.ChaNum).I32(ch.Hp).I32(ch.MaxHp).I32(0), $"HP {ch.Hp}/{ch.MaxHp}");
            SendProgress(false);
        }

        // ---- the club locker's items ----------------------------------------------------------------

        private List<HeldItem> ClubItems(Club c) =>
            NpcServices.ClubLocker.TryGetValue(c.Id, out var l) ? l : NpcServices.ClubLocker[c.Id] = new List<HeldItem>();

        /// <summary>9277: i32 channel, i64 guid, i32 count. The master's bag item (one its row lets into the club locker) goes into the club locker: 9299 kind 0
        /// (i32 kind, i32 channel, the item record) and the bag.</summary>
        [Handles(NetMsgType.NET_MSG_CLUB_INVEN_TO_STORAGE)]
        private void OnClubLockerPut(byte[] p)
        {
            var r = new Pr(p);
            int channel = r.I32();
            long guid = r.I64();
            Club c = Clubs.Of(ch.ChaNum);
            var it = ch.Items.FirstOrDefault(i => i.Slot < 0 && i.Guid == guid);
            bool allowed = it != null && ((ItemData.Get(it.Mid, it.Sid)?.TradeFlags ?? 0) & NpcServices.FlagClubLocker) != 0;
            if (c == null || c.Master != ch.ChaNum || !allowed || channel != 0 || ClubItems(c).Count >= StorageCells) { Log($"   club locker: {guid} not put in"); return; }
            ch.Items.Remove(it);
            it.Slot = channel;
            it.Cell = Enumerable.Range(0, StorageCells).First(x => ClubItems(c).All(i => i.Cell != x));
            ClubItems(c).Add(it);
            Store.Save();
            var w = new Pw().I32(0).I32(channel);
            Record(w, it);
            Send(NetMsgType.NET_MSG_CLUB_STORAGE_UPDATE, w, $"({it.Mid},{it.Sid}) into the club locker");
            SendItems("after the club locker");
        }

        /// <summary>9276: i32 channel, i64 guid. The club locker's item comes into the master's bag: 9299 kind 1 (i32 kind,
        /// i32 channel, i64 guid) and the bag.</summary>
        [Handles(NetMsgType.NET_MSG_CLUB_STORAGE_TO_INVEN)]
        private void OnClubLockerTake(byte[] p)
        {
            var r = new Pr(p);
            int channel = r.I32();
            long guid = r.I64();
            Club c = Clubs.Of(ch.ChaNum);
            var it = c == null || c.Master != ch.ChaNum ? null : ClubItems(c).FirstOrDefault(i => i.Guid == guid);
            if (it == null || ch.Items.Count(i => i.Slot < 0) >= BagCells) { Log($"   club locker: {guid} not taken"); return; }
            ClubItems(c).Remove(it);
            it.Slot = -1;
            it.Cell = FreeCell();
            ch.Items.Add(it);
            Store.Save();
            Send(NetMsgType.NET_MSG_CLUB_STORAGE_UPDATE, new Pw().I32(1).I32(channel).I64(guid), $"({it.Mid},{it.Sid}) out of the club locker");
            SendItems("after the club locker");
        }
    }
}
