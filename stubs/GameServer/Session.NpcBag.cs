// Stands in for the game server that the client talks to. It is NOT the real game server.
// Session.NpcBag.cs: the bag the NPC jobs (shop, storage) put items in and take them from, in the
// names and the 9119 layout of the Items area's bag (Session.Items.cs, issue 20). Where that file
// is in, this one goes: it holds the same members.
using System;
using System.Collections.Generic;
using System.Linq;
using RanUnityClient.Network;

namespace GameServer
{
    /// <summary>One item the character holds: in the bag (Cell ≥ 0) or worn (Slot ≥ 0).</summary>
    public sealed class HeldItem
    {
        public long Guid { get; set; }
        public int Mid { get; set; }
        public int Sid { get; set; }
        public int Count { get; set; } = 1;
        public int Cell { get; set; } = -1;
        public int Slot { get; set; } = -1;
        public int GradeDamage { get; set; }
        public int GradeDefense { get; set; }
        public List<int[]> Options { get; set; } = new List<int[]>();   // [type, value]
    }

    public sealed partial class Character
    {
        public List<HeldItem> Items { get; set; } = new List<HeldItem>();
        public long NextGuid { get; set; } = 1;
    }

    public sealed partial class Session
    {
        private const int BagCells = 60;   // GameSession.UsableCells before any line card

        /// <summary>9119 as HandlePlayerItems reads it: i32 worn count, (i32 slot + record) each, i32 bag
        /// count, (i32 cell + record) each.</summary>
        private void SendItems(string note)
        {
            var worn = ch.Items.Where(i => i.Slot >= 0).OrderBy(i => i.Slot).ToList();
            var bag = ch.Items.Where(i => i.Slot < 0).OrderBy(i => i.Cell).ToList();
            var w = new Pw().I32(worn.Count);
            foreach (var i in worn) Record(w.I32(i.Slot), i);
            w.I32(bag.Count);
            foreach (var i in bag) Record(w.I32(i.Cell), i);
            Send(NetMsgType.NET_MSG_PLAYER_ITEMS, w, $"{note}: {worn.Count} worn, {bag.Count} in the bag");
        }

        /// <summary>TryReadItemRecord: mid, sid, count, i64 born, u8 gen, u8 damage grade, u8 defense
        /// grade, 5 resist bytes, i64 guid, u8 option count + (u8 type, i16 value) each, u8 tail length 0.</summary>
        private static void Record(Pw w, HeldItem i)
        {
            w.I32(i.Mid).I32(i.Sid).I32(i.Count).I64(0).U8(0).U8(i.GradeDamage).U8(i.GradeDefense).Raw(new byte[5]).I64(i.Guid);
            w.U8(i.Options.Count);
            foreach (var o in i.Options) w.U8(o[0]).Raw(BitConverter.GetBytes((short)o[1]));
            w.U8(0);
        }

        /// <summary>Puts count of an item in the bag, one stack in a free cell. False (and nothing added)
        /// when no cell is free.</summary>
        private bool Give(int mid, int sid, int count)
        {
            if (ch.Items.Count(i => i.Slot < 0) >= BagCells) return false;
            ch.Items.Add(new HeldItem { Guid = ch.NextGuid++, Mid = mid, Sid = sid, Count = count, Cell = FreeCell() });
            return true;
        }

        private int FreeCell()
        {
            var used = ch.Items.Where(i => i.Slot < 0).Select(i => i.Cell).ToHashSet();
            return Enumerable.Range(0, BagCells).First(c => !used.Contains(c));
        }
    }
}
