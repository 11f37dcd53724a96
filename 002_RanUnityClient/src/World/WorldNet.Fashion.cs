/*
 * Decodes server replies for character inspection, grinding, item pickup, fashion rows and the
 * equipment/bag lists, and packs item, inventory, rebuy, auto-sell, exchange and character-change
 * requests into outgoing packets. The fashion and item handlers write their results into
 * GameSession and then call RedressSelfIfLookChanged. That gate builds a text key from the worn
 * look slots, the vehicle and hair/face, and rebuilds the local character model only when the key
 * differs from the one kept in lastSelfLook. TryReadItemRecord is the shared item decoder for both
 * the equip and bag blocks. Body packs arguments in order through a BinaryWriter, and Send wraps
 * the bytes with PacketHandler.CreatePacket and hands them to NetworkManager. Reply handlers turn
 * numeric result codes into notice text, update session state on success and raise the matching
 * events.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using RanUnityClient.Network;
using UnityEngine;
using Hud = RanUnityClient.UI.Hud;

namespace RanUnityClient.World
{
    /// <summary>
    /// WorldNet partial — worn-list redress gate and equip/bag/fashion state intake, item record decode,
    /// inventory/rebuy/auto-sell/exchange senders, name/look/change/fireworks senders and their reply handlers.
    /// </summary>
    public sealed partial class WorldNet : MonoBehaviour
    {
        /// <summary>
        /// Reads another character's profile in order: an int id, an int byte length followed by
        /// that many UTF-8 name bytes, and then 17 ints of level, class, school, sex, stats and
        /// power values. Optional worn, skill and full-worn sections follow. Only the name length
        /// is checked against the payload; the fixed ints rely on RdI reading at the shared offset.
        /// </summary>
        private void HandleReferCharInfo(byte[] payload)
        {
            if (payload == null || payload.Length < 8) return;

            int o = 0;

            // Local reader that shares the captured offset o with the rest of the method, so each
            // call consumes the next 4 bytes in sequence.
            int RdI()
            {
                int v = BitConverter.ToInt32(payload, o);
                o += 4;
                return v;
            }

            var info = new Hud.RanReferCharWindow.Info
            {
                ChaNum = RdI(),
            };
            int nameLen = RdI();
            // A negative length or one that runs past the payload drops the whole reply, and the
            // window is not shown.
            if (nameLen < 0 || o + nameLen > payload.Length) return;
            info.Name = System.Text.Encoding.UTF8.GetString(payload, o, nameLen);
            o += nameLen;
            info.Level = RdI();
            info.ClassIndex = RdI();
            info.School = RdI();
            info.Sex = RdI();
            info.Pow = RdI();
            info.Str = RdI();
            info.Spi = RdI();
            info.Dex = RdI();
            info.Int = RdI();
            info.Sta = RdI();
            info.MaxHp = RdI();
            info.MaxMp = RdI();
            info.MaxSp = RdI();
            info.Defense = RdI();
            info.PowMelee = RdI();
            info.PowRange = RdI();
            info.PowMagic = RdI();

            // Reads up to four 9-byte worn entries (mid, sid, grade byte). The loop stops early
            // when fewer than 9 bytes remain. For example, 20 remaining bytes yield two entries
            // and leave o 2 bytes short of the end.
            for (int s = 0; s < 4 && o + 9 <= payload.Length; s++)
            {
                info.Worn[s] = new Hud.RanReferCharWindow.WornRef
                {
                    Mid = BitConverter.ToInt32(payload, o),
                    Sid = BitConverter.ToInt32(payload, o + 4),
                    Grade = payload[o + 8],
                };
                o += 9;
            }

            // The skill section is present only if bytes remain. It is a one-byte count followed
            // by 9-byte rows (mid, sid, rank byte). Rows cut short by the end of the payload are
            // dropped, so the list can be shorter than skCount.
            if (o < payload.Length)
            {
                int skCount = payload[o++];
                var sks = new List<Hud.RanReferCharWindow.SkillRef>(skCount);
                for (int i = 0; i < skCount && o + 9 <= payload.Length; i++)
                {
                    sks.Add(new Hud.RanReferCharWindow.SkillRef
                    {
                        Mid = BitConverter.ToInt32(payload, o),
                        Sid = BitConverter.ToInt32(payload, o + 4),
                        Rank = payload[o + 8],
                    });
                    o += 9;
                }
                info.Skills = sks;
            }

            // The full worn list uses 10-byte rows: slot byte, mid at +1, sid at +5, grade at +9.
            // When this section is absent, info.WornAll keeps whatever Info starts with.
            if (o < payload.Length)
            {
                int allCount = payload[o++];
                var all = new List<Hud.RanReferCharWindow.WornSlotRef>(allCount);
                for (int i = 0; i < allCount && o + 10 <= payload.Length; i++)
                {
                    all.Add(new Hud.RanReferCharWindow.WornSlotRef
                    {
                        Slot = payload[o],
                        Mid = BitConverter.ToInt32(payload, o + 1),
                        Sid = BitConverter.ToInt32(payload, o + 5),
                        Grade = payload[o + 9],
                    });
                    o += 10;
                }

                info.WornAll = all;
            }

            // The window is shown even when the optional sections were missing or cut short.
            Hud.RanReferCharWindow.ShowInfo(info);
        }

        /// <summary>
        /// The reply is a fixed 13 bytes: condition and result ints, then five single bytes at
        /// offsets 8 to 12. A shorter payload is ignored.
        /// </summary>
        private void HandleGrindItemFb(byte[] payload)
        {
            if (payload == null || payload.Length < 13) return;
            Hud.RanGrindWindow.PrintFb(new Hud.RanGrindWindow.Fb
            {
                Condition = BitConverter.ToInt32(payload, 0),
                Result = BitConverter.ToInt32(payload, 4),
                EmFb = payload[8],
                Reset = payload[9],
                Terminate = payload[10],
                GradePrev = payload[11],
                GradeCurrent = payload[12],
            });
        }

        /// <summary>
        /// The grade byte at offset 8 is optional and defaults to 0. The sound plays before the
        /// item lookup, so an item missing from RanItemTable still makes the pickup sound but adds
        /// no chat line.
        /// </summary>
        private void HandlePickupItemAck(byte[] payload)
        {
            if (payload == null || payload.Length < 8) return;
            int mid = BitConverter.ToInt32(payload, 0), sid = BitConverter.ToInt32(payload, 4);
            byte grade = payload.Length >= 9 ? payload[8] : (byte)0;
            RanUnityClient.Assets.RanSoundTable.PlayNamed("PICKUP_ITEM", 1f);
            var def = RanItemTable.Get(mid, sid);
            if (def == null) return;
            // Chat announce: format text + the graded name picked up.
            Hud.RanHudMobile.Instance?.AddChatLine(RanTextFormat.Boost(
                RanGameText.Get("PICKUP_ITEM"), RanItemCustom.GradedName(def.Name, grade)));
        }

        /// <summary>
        /// Layout is an int count, then count rows of 12 bytes (three ints), then one optional
        /// discount byte per row placed after the whole fixed block. For example, with count 2 the
        /// rows start at 4 and 16 and the discounts sit at 28 and 29. A 29-byte payload gives the
        /// first row its discount and the second row 0.
        /// </summary>
        private void HandleFashionState(byte[] payload)
        {
            var fashion = new List<(int, int, int, int)>();
            if (payload != null && payload.Length >= 4)
            {
                int count = BitConverter.ToInt32(payload, 0);
                // The discount start is computed from the declared count, not from the number of
                // rows actually present in the payload.
                int discountsAt = 4 + count * 12;
                for (int i = 0; i < count && 4 + i * 12 + 12 <= payload.Length; i++)
                {
                    // Optional u8 per row appended after the fixed block.
                    int discount = discountsAt + i < payload.Length ? payload[discountsAt + i] : 0;
                    fashion.Add((
                        BitConverter.ToInt32(payload, 4 + i * 12),
                        BitConverter.ToInt32(payload, 8 + i * 12),
                        BitConverter.ToInt32(payload, 12 + i * 12),
                        discount));
                }
            }

            // A null or short payload still replaces the session fashion with an empty list and
            // runs the redress gate.
            GameSession.SetFashion(fashion);
            RedressSelfIfLookChanged();
        }

        /// <summary>
        /// Layout is an int equip count, where each entry is an int slot followed by an item
        /// record, then an optional bag block with the same shape in which the leading int is the
        /// bag cell.
        /// </summary>
        private void HandlePlayerItems(byte[] payload)
        {
            if (payload == null || payload.Length < 4) return;
            int o = 0;
            int total = BitConverter.ToInt32(payload, o);
            o += 4;
            // The initial capacity is capped by how many minimum-size slot+record entries could
            // fit in the remaining bytes. This stops a huge or negative count from causing a large
            // allocation.
            var equip = new List<GameSession.OwnedItem>(Mathf.Clamp(total, 0, (payload.Length - o) / (4 + ItemRecordMin)));
            for (int i = 0; i < total && o + 4 + ItemRecordMin <= payload.Length; i++)
            {
                int slot = BitConverter.ToInt32(payload, o);
                o += 4;
                // A record that fails to decode ends the equip loop and keeps the items read so
                // far. o stays at whatever position the reader reached.
                if (!TryReadItemRecord(payload, ref o, slot, out var it)) break;
                equip.Add(it);
            }

            // Bag block (u32 count) — optional.
            var bag = new List<GameSession.OwnedItem>();
            if (o + 4 <= payload.Length)
            {
                int bagTotal = BitConverter.ToInt32(payload, o);
                o += 4;
                for (int i = 0; i < bagTotal && o + 4 + ItemRecordMin <= payload.Length; i++)
                {
                    int cell = BitConverter.ToInt32(payload, o);
                    o += 4;
                    // Bag records carry slot -1, and their grid position comes from the preceding
                    // cell int through WithCell.
                    if (!TryReadItemRecord(payload, ref o, -1, out var it)) break;
                    bag.Add(it.WithCell(cell));
                }
            }

            // Both lists replace the session inventory together, and then the look gate decides
            // whether the model needs rebuilding.
            GameSession.SetItems(equip, bag);
            RedressSelfIfLookChanged();
        }

        /// <summary>
        /// Forget the last redressed look and run the redress gate now.
        /// </summary>
        public static void ForceRedressSelf()
        {
            // The built look key is never null, so clearing lastSelfLook makes the next comparison
            // always differ and the gate always redresses.
            lastSelfLook = null;
            RedressSelfIfLookChanged();
        }

        /// <summary>
        /// Number of tracked bodies still waiting for their model for at least <paramref name="seconds"/>.
        /// </summary>
        public static int StaleCapsuleCount(float seconds)
        {
            // Counts ids in awaitingModel whose mob still exists, still has a root and a pending
            // AwaitingModel, and has been in the capsule state for at least the given seconds by
            // Time.time. Ids with no mob entry are skipped. Returns 0 when there is no instance or
            // nothing is waiting.
            var net = Instance;
            if (net == null || net.awaitingModel.Count == 0) return 0;
            float now = Time.time;
            int count = 0;
            foreach (int cid in net.awaitingModel)
            {
                if (net.mobs.TryGetValue(cid, out var mob) && mob.Root != null && mob.AwaitingModel != null
                    && now - mob.CapsuleSince >= seconds)
                    count++;
            }
            return count;
        }

        /// <summary>
        /// Diff guard across the worn look fields, the vehicle and hair/face: the local character is only
        /// re-dressed when one of them changed.
        /// </summary>
        private static void RedressSelfIfLookChanged()
        {
            // The left- and right-hand slot indices come from GameSession.HandSlot(6) and
            // HandSlot(5). The other look slots use the fixed indices 3, 19, 0, 1, 2 and 4.
            var (handSid, handColor) = WornLookColor(3);
            var (lHandSid, lHandColor) = WornLookColor(GameSession.HandSlot(6));
            var (slot19Sid, slot19Color) = WornLookColor(19);
            var (headSid, headColor) = WornLookColor(0);
            var (upperSid, upperColor) = WornLookColor(1);
            var (lowerSid, lowerColor) = WornLookColor(2);
            var (footSid, footColor) = WornLookColor(4);
            var (rHandSid, rHandColor) = WornLookColor(GameSession.HandSlot(5));
            // Any change to a sid or color in these slots, to the riding flag, the vehicle
            // mid/sid, hair, hair color or face produces a different key. Item grades are not part
            // of the key, so a change to grade alone does not pass this gate.
            var look = $"{upperSid}/{upperColor},{lowerSid}/{lowerColor},{footSid}/{footColor},{rHandSid}/{rHandColor}," +
                       $"{headSid}/{headColor},{handSid}/{handColor},{lHandSid}/{lHandColor},{slot19Sid}/{slot19Color}" +
                       $",ride={(RanVehicleClient.IsRiding ? 1 : 0)}:{RanVehicleClient.VehMid}/{RanVehicleClient.VehSid}" +
                       $",hair={GameSession.Hair}:{GameSession.HairColor},face={GameSession.Face}";
            if (look == lastSelfLook) return;
            // The key is stored before the player object is looked up. If no player object exists
            // yet, the same look is not retried until the key changes or ForceRedressSelf clears
            // it.
            lastSelfLook = look;
            // Lookup order is the "Player" tag first, then an object named "PlayerCharacter", then
            // one named "Player".
            var go = GameObject.FindWithTag("Player") ?? GameObject.Find("PlayerCharacter") ?? GameObject.Find("Player");
            if (go == null) return;
            // Arguments are positional and must stay in the order Redress declares. The slot
            // sid/color pairs from above are passed in a different order than the one used in the
            // key.
            var animator = RanCharacterDress.Redress(
                go, GameSession.Sex, GameSession.ClassIndex, GameSession.Face, GameSession.Hair,
                rHandSid, upperSid, lowerSid, footSid, GameSession.HairColor,
                rHandColor, upperColor, lowerColor, footColor,
                0, 0,
                RanVehicleClient.VehMid, RanVehicleClient.VehSid, RanVehicleClient.IsRiding,
                headSid, headColor, handSid, handColor,
                lHandSid, lHandColor, slot19Sid, slot19Color,
                RanGradeGlow.GradePack.FromGameSession());
            // When Redress returns an animator, it replaces the one held by PlayerMovement, so
            // movement drives the rebuilt model.
            if (animator != null)
                go.GetComponent<PlayerMovement>()?.SetAnimator(animator);
            // Grade glow and effect skins are attached again after every rebuild.
            RanGradeGlow.Attach(go, RanGradeGlow.GradePack.FromGameSession());
            RanEffSkin.AttachSelf(go);
            Debug.Log($"[dress] worn list arrived - re-dressed the local character ({look}).");
        }

        /// <summary>
        /// The fixed part is 37 bytes: mid, sid and count ints, an 8-byte born time, sb, color and
        /// grade bytes, five rand bytes, an 8-byte guid and an option-count byte. Options follow as
        /// 3-byte entries (type byte, short value). The check at the option step requires room for
        /// all options plus at least one more byte. Returns false on any bounds failure and leaves
        /// item as default.
        /// </summary>
        public static bool TryReadItemRecord(byte[] p, ref int o, int slot, out GameSession.OwnedItem item)
        {
            item = default;
            // This early failure leaves o unchanged. Failures after this point return with o
            // already advanced past the fields that were read.
            if (o + ItemRecordMin > p.Length) return false;
            int mid = BitConverter.ToInt32(p, o); o += 4;
            int sid = BitConverter.ToInt32(p, o); o += 4;
            int count = BitConverter.ToInt32(p, o); o += 4;
            long bornTime = BitConverter.ToInt64(p, o); o += 8;
            byte sb = p[o++];
            byte color = p[o++];
            byte grade = p[o++];
            var rands = new byte[5];
            for (int i = 0; i < rands.Length; i++) rands[i] = p[o++];
            long guid = BitConverter.ToInt64(p, o); o += 8;
            int optCount = p[o++];
            if (o + optCount * 3 + 1 > p.Length) return false;
            // A record with no options gets a null option array, not an empty one.
            GameSession.ItemOption[] opts = optCount == 0 ? null : new GameSession.ItemOption[optCount];
            for (int i = 0; i < optCount; i++)
            {
                byte type = p[o++];
                short value = BitConverter.ToInt16(p, o); o += 2;
                opts[i] = new GameSession.ItemOption(type, value);
            }
            item = new GameSession.OwnedItem(slot, mid, sid, count, guid, sb, color, grade, rands, bornTime, opts);

            // Extension tail: u8 len + blocks. Bit0 wrap flag · bit1 pet binding (u32 cardMid, u32 cardSid).
            if (o < p.Length)
            {
                // A length of 0 means the tail is empty, and item stays as built without extension
                // data.
                int extLen = p[o++];
                if (extLen > 0)
                {
                    if (o + extLen > p.Length) return false;
                    bool wrap = false, hasPetCard = false;
                    int petCardMid = 0, petCardSid = 0;
                    long ugbExt = 0L;
                    int nutOffStamp = 0;
                    int queuedNutOffGuid = 0;
                    ushort hideMask = 0;
                    ushort acceGrade = 0;
                    if (extLen >= 9)
                    {
                        byte flags = p[o + 8];
                        wrap = (flags & 0x01) != 0;
                        if ((flags & 0x02) != 0 && extLen >= 17)
                        {
                            hasPetCard = true;
                            petCardMid = BitConverter.ToInt32(p, o + 9);
                            petCardSid = BitConverter.ToInt32(p, o + 13);
                        }
                        if (extLen >= 26) ugbExt = BitConverter.ToInt64(p, o + 17);
                        if (extLen >= 34)
                        {
                            nutOffStamp = BitConverter.ToInt32(p, o + 26);
                            queuedNutOffGuid = BitConverter.ToInt32(p, o + 30);
                        }
                        if (extLen >= 38)
                        {
                            hideMask = BitConverter.ToUInt16(p, o + 34);
                            acceGrade = BitConverter.ToUInt16(p, o + 36);
                        }
                    }
                    // o skips the whole declared block, so bytes past offset 38 or before offset 8
                    // are consumed without being read.
                    o += extLen;
                    item = item.WithExt(wrap, hasPetCard, petCardMid, petCardSid, ugbExt,
                                        nutOffStamp, queuedNutOffGuid, hideMask, acceGrade);
                }
            }
            return true;
        }

        // ---- Rebuy ----
        public event Action<bool, List<RebuyItem>> RebuyListReceived;
        public event Action<int, long> RebuyFbReceived;
        // ---- Auto-sell bot ----
        public event Action<int, int, long> AutoSellFbReceived;
        // ---- Item money exchange ----
        public event Action<int, int, int> ExchangeFbReceived;
        public event Action<int> InvenMoveFbReceived;
        public event Action<int> GarbageFbReceived;
        public event Action<int, int> InvenLineFbReceived;

        /// <summary>
        /// Writes each part with BinaryWriter: int as 4 bytes, long as 8, ushort as 2, byte and
        /// bool as 1 each. Values of any other type, including short, string and null, are skipped
        /// without error. Callers therefore cast to the exact width they need; for example,
        /// Body(guid, targetCell) yields 12 bytes.
        /// </summary>
        private static byte[] Body(params object[] parts)
        {
            using (var stream = new MemoryStream())
            using (var w = new BinaryWriter(stream))
            {
                foreach (var part in parts)
                {
                    switch (part)
                    {
                        case int i:    w.Write(i); break;
                        case long l:   w.Write(l); break;
                        case ushort u: w.Write(u); break;
                        case byte b:   w.Write(b); break;
                        case bool flag: w.Write(flag); break;
                    }
                }

                w.Flush();
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Does nothing when there is no NetworkManager, so requests made before a connection
        /// exists are dropped.
        /// </summary>
        private static void Send(NetMsgType type, byte[] body)
        {
            if (NetworkManager.Instance == null) return;
            NetworkManager.Instance.SendData(PacketHandler.CreatePacket((uint)type, body));
        }

        /// <summary>
        /// The body is the 8-byte guid alone.
        /// </summary>
        public void SendInvenLineCardUse(long guid)
        {
            Send(NetMsgType.NET_MSG_INVEN_LINE_CARD_USE, Body(guid));
        }

        /// <summary>
        /// The body is 12 bytes: the 8-byte guid, then the 4-byte target cell.
        /// </summary>
        public void SendInvenMove(long guid, int targetCell)
        {
            Send(NetMsgType.NET_MSG_INVEN_MOVE, Body(guid, targetCell));
        }

        // Split a stack into a cell of the destination grid (-1 = first empty).
        public void SendInvenSplit(long guid, int split, int targetCell = -1)
        {
            // The split amount is clamped to 0 to 65535 and sent as a u16, giving a 14-byte body
            // of guid, amount and target cell.
            Send(NetMsgType.NET_MSG_INVEN_SPLIT,
                Body(guid, (ushort)Mathf.Clamp(split, 0, ushort.MaxValue), targetCell));
        }

        // ---- Rebuy ----
        public void SendRebuyListReq(int gaeaId)
        {
            Send(NetMsgType.NET_MSG_REBUY_LIST_REQ, Body(gaeaId));
        }

        public void SendRebuyBuy(int gaeaId, long guid, long price)
        {
            // The body is 20 bytes: a 4-byte id, then the guid and the price as 8 bytes each.
            Send(NetMsgType.NET_MSG_REBUY_BUY, Body(gaeaId, guid, price));
        }

        public void SendRebuySuppliesSet(bool check)
        {
            // The bool goes out as a single byte.
            Send(NetMsgType.NET_MSG_REBUY_SUPPLIES_SET, Body(check));
        }

        // ---- Auto-sell bot ----
        public void SendAutoSellBotState(bool running)
        {
            Send(NetMsgType.NET_MSG_AUTO_SELL_BOT_STATE, Body(running));
        }

        public void SendAutoSellRemote(IReadOnlyList<GameSession.OwnedItem> rows)
        {
            // Nothing is sent for a null or empty list. This method skips Send and builds its
            // buffer by hand.
            if (NetworkManager.Instance == null || rows == null || rows.Count == 0) return;
            // u32 row count, then 20-byte rows (mid, sid, count, guid).
            var buf = new byte[4 + rows.Count * 20];
            Buffer.BlockCopy(BitConverter.GetBytes(rows.Count), 0, buf, 0, 4);
            int o = 4;
            for (int i = 0; i < rows.Count; i++)
            {
                var it = rows[i];
                Buffer.BlockCopy(BitConverter.GetBytes(it.MainId), 0, buf, o, 4);
                Buffer.BlockCopy(BitConverter.GetBytes(it.SubId), 0, buf, o + 4, 4);
                Buffer.BlockCopy(BitConverter.GetBytes(it.Count), 0, buf, o + 8, 4);
                Buffer.BlockCopy(BitConverter.GetBytes(it.Guid), 0, buf, o + 12, 8);
                o += 20;
            }

            // The packet type is given as the number 9633 directly instead of through NetMsgType.
            NetworkManager.Instance.SendData(PacketHandler.CreatePacket(9633u, buf));
        }

        // ---- Item money exchange ----
        public void SendExchangeBuy(int gaeaId, int channel, int posX, int posY, int buyNum)
        {
            // buyNum is clamped to 1 to 65535, so a zero or negative count requests one. The body
            // is four ints plus a u16, 18 bytes.
            Send(NetMsgType.NET_MSG_EXCHANGE_BUY, Body(gaeaId, channel, posX, posY,
                (ushort)Mathf.Clamp(buyNum, 1, ushort.MaxValue)));
        }

        public void SendGarbageReq(long guid)
        {
            Send(NetMsgType.NET_MSG_GARBAGE_REQ, Body(guid));
        }

        public void SendGarbageReq(long guid, long cardGuid)
        {
            // This overload uses the same message type with a second 8-byte guid appended, giving
            // a 16-byte body instead of 8.
            Send(NetMsgType.NET_MSG_GARBAGE_REQ, Body(guid, cardGuid));
        }

        // ---- Skill tome + stat reset ----
        public void SendLearnSkillBook(int mainId, int subId, long guid)
        {
            // The body is 16 bytes: two ints and then the guid.
            Send(NetMsgType.NET_MSG_LEARN_SKILL_BOOK, Body(mainId, subId, guid));
        }

        // Stat reset: item guid + amount (u16) + 6 per-stat values (u16 each).
        public void SendResetSkillStats(long guid, ushort amount, ushort[] resetStats)
        {
            var list = new List<object> { guid, amount };
            for (int i = 0; i < 6; i++)
                list.Add(resetStats != null && i < resetStats.Length ? resetStats[i] : (ushort)0);
            Send(NetMsgType.NET_MSG_RESET_SKILL_STATS, Body(list.ToArray()));
        }

        public void SendOpenSelectBox(int mainId, int subId, long guid, int selPos)
        {
            // The body is 20 bytes: two ints, the guid, then the selection position int.
            Send(NetMsgType.NET_MSG_OPEN_SELECT_BOX, Body(mainId, subId, guid, selPos));
        }

        public void SendLockBoxUnlock(long boxGuid, long keyGuid)
        {
            // The body is two 8-byte guids, box first and key second.
            Send(NetMsgType.NET_MSG_LOCKBOX_UNLOCK, Body(boxGuid, keyGuid));
        }

        public void SendLockBoxOpen(long guid)
        {
            Send(NetMsgType.NET_MSG_LOCKBOX_OPEN, Body(guid));
        }

        public void SendWrapItem(long targetGuid, long wrapperGuid)
        {
            Send(NetMsgType.NET_MSG_WRAP_ITEM, Body(targetGuid, wrapperGuid));
        }

        public void SendUnwrapItem(long guid)
        {
            Send(NetMsgType.NET_MSG_UNWRAP_ITEM, Body(guid));
        }

        public void SendLookChange(long guid, byte kind, ushort value)
        {
            // The body is 11 bytes: guid, a kind byte, and a u16 value.
            Send(NetMsgType.NET_MSG_LOOK_CHANGE, Body(guid, kind, value));
        }

        // Rename. Client sends guid + u16 length + UTF-8 name; the reply has [num][len][name].
        public void SendRenameReq(long guid, string name)
        {
            // A null name is sent as an empty one. The u16 length counts UTF-8 bytes, not
            // characters; a Thai character takes 3 bytes.
            var nameBytes = System.Text.Encoding.UTF8.GetBytes(name ?? string.Empty);
            using (var ms = new System.IO.MemoryStream())
            using (var bw = new BinaryWriter(ms))
            {
                bw.Write(guid);
                bw.Write((ushort)nameBytes.Length);
                bw.Write(nameBytes);
                bw.Flush();
                Send(NetMsgType.NET_MSG_RENAME_REQ, ms.ToArray());
            }
        }

        // Gender / class change — [item guid][new Face][new Hair] / [item guid][ChaClass].
        public void SendGenderChange(long guid, ushort face, ushort hair)
        {
            // The body is 12 bytes: guid, face u16, hair u16.
            Send(NetMsgType.NET_MSG_GENDER_CHANGE, Body(guid, face, hair));
        }

        public void SendClassChange(long guid, ushort classIndex)
        {
            // The body is 10 bytes: guid and class u16.
            Send(NetMsgType.NET_MSG_CLASS_CHANGE, Body(guid, classIndex));
        }

        public void SendSchoolChange(long guid, ushort school)
        {
            // The body is 10 bytes: guid and school u16.
            Send(NetMsgType.NET_MSG_SCHOOL_CHANGE, Body(guid, school));
        }

        public void SendFireCracker(long guid)
        {
            Send(NetMsgType.NET_MSG_FIRECRACKER, Body(guid));
        }

        public event Action<int, long, int, int, ushort[], bool> ResetSkillStatsFbReceived;

        private void HandleResetSkillStatsFb(byte[] p)
        {
            // Layout is num int at 0, money long at 4, two u16 refund counts at 12 and 14, six u16
            // stats at 16 to 26, and a notice flag byte at 28.
            if (p == null || p.Length < 29) return;   // 4 + 8 + 2 + 2 + 6*2 + 1
            int num = BitConverter.ToInt32(p, 0);
            long money = BitConverter.ToInt64(p, 4);
            int statUsed = BitConverter.ToUInt16(p, 12);
            int sktUsed = BitConverter.ToUInt16(p, 14);
            var stats = new ushort[6];
            for (int i = 0; i < 6; i++)
                stats[i] = BitConverter.ToUInt16(p, 16 + i * 2);
            bool noticeTime = p[28] != 0;

            // Code 1 maps to OK, 2 to NOITEM and any other code to FAIL. On success the refund
            // text opens a parenthesis that either the money fragment or the plain ")" closes, and
            // the money fragment appears only when money is above 0.
            string key = num == 1 ? "EMREQ_RESET_SKST_FB_OK"
                       : num == 2 ? "EMREQ_RESET_SKST_FB_NOITEM"
                       : "EMREQ_RESET_SKST_FB_FAIL";
            // The refund totals are only appended on success.
            string msg = num == 1
                ? RanGameText.Get(key) + Tr.F("  (แต้มสเตตัสคืน {0}, แต้มสกิลคืน {1}",
                    statUsed, sktUsed) + (money > 0 ? Tr.F(", เงินคืน {0:N0})", money) : ")")
                : RanGameText.Get(key);
            Hud.RanHudMobile.Instance?.ShowNotice(msg);
            Hud.RanHudMobile.Instance?.AddChatLine(msg);
            // The event fires for every result code, after the notice and chat line have been
            // shown.
            ResetSkillStatsFbReceived?.Invoke(num, money, statUsed, sktUsed, stats, noticeTime);
        }

        public event Action<int, int, int> LookChangeFbReceived;

        private void HandleLookChangeFb(byte[] p)
        {
            // kind is the byte at 0, the result num is the int at 1 and the new value is the u16
            // at 5.
            if (p == null || p.Length < 7) return;   // EMLOOK(1) + num(4) + value(2)
            int kind = p[0];
            int num = BitConverter.ToInt32(p, 1);
            int value = BitConverter.ToUInt16(p, 5);
            // Kind 3 selects the face keys and any other kind selects the hair keys. For example,
            // kind 3 with num 4 gives "EMINVEN_FACE_CHANGE_FB_BADCLASS".
            string itemKey = kind == 3 ? "EMINVEN_FACE_CHANGE_FB" : "EMINVEN_HAIR_CHANGE_FB";
            string key = num == 1 ? $"{itemKey}_OK"
                       : num == 2 ? $"{itemKey}_NOITEM"
                       : num == 3 ? $"{itemKey}_BADITEM"
                       : num == 4 ? $"{itemKey}_BADCLASS"
                       : $"{itemKey}_FAIL";
            // Code 5 uses its own translated text instead of a game-text key. Codes above 5 or
            // below 1 fall to the FAIL key.
            string msg = num == 5 ? Tr.T("ยังติดคูลไทม์") : RanGameText.Get(key);
            if (num == 1)
            {
                GameSession.SetLook(kind, value);
                // Force redress regardless of the worn-list diff.
                ForceRedressSelf();
            }
            Hud.RanHudMobile.Instance?.ShowNotice(msg);
            LookChangeFbReceived?.Invoke(kind, num, value);
        }

        public event Action<int, string> RenameFbReceived;

        /// <summary>
        /// Layout is num int at 0, a u16 length at 4 and UTF-8 name bytes from 6. The name is
        /// decoded only when all of its bytes are present; otherwise it is empty.
        /// </summary>
        private void HandleRenameFb(byte[] p)
        {
            if (p == null || p.Length < 6) return;   // [num][len][name...]
            int num = BitConverter.ToInt32(p, 0);
            int len = BitConverter.ToUInt16(p, 4);
            string newName = len > 0 && p.Length >= 6 + len ? Encoding.UTF8.GetString(p, 6, len) : string.Empty;
            if (num == 1)
            {
                GameSession.SetChaName(newName);           // keep the HUD label in sync
                Hud.RanHudMobile.Instance?.ShowNotice(Tr.F("เปลี่ยนชื่อเป็น '{0}' แล้ว", newName));
            }
            else
            {
                // Codes 2, 3, 4, 6, 7 and 8 have their own text, and code 4 is formatted with 4
                // and 16 as the length bounds. Any other failure code, including 5, gets the
                // generic failure text.
                string why = num == 2 ? Tr.T("ไม่มีไอเทม")
                           : num == 3 ? Tr.T("ไอเทมนี้ใช้ไม่ได้")
                           : num == 4 ? Tr.F("ชื่อต้องยาว {0}-{1} ตัวอักษร และห้ามมีช่องว่าง", 4, 16)
                           : num == 6 ? RanGameText.Get("EMINVEN_RENAME_FROM_DB_FAIL")
                           : num == 7 ? Tr.T("ชื่อใช้ได้แค่ภาษาไทย อังกฤษ และตัวเลข ห้ามมีสัญลักษณ์")
                           : num == 8 ? RanGameText.Get("EMINVEN_RENAME_FB_THAICHAR_ERROR")
                           : Tr.T("เปลี่ยนชื่อไม่สำเร็จ");
                Hud.RanHudMobile.Instance?.ShowNotice(why);
            }
            // The event fires for success and failure alike, with the decoded name, which may be
            // empty.
            RenameFbReceived?.Invoke(num, newName);
        }

        private void HandleGenderChangeFb(byte[] p)
        {
            // Only the result int is read. Success shows a notice, calls ReturnToLobby and returns
            // before any failure text is built.
            if (p == null || p.Length < 4) return;   // [int num]
            int num = BitConverter.ToInt32(p, 0);
            if (num == 1)
            {
                // Gender change returns to character select.
                Hud.RanHudMobile.Instance?.ShowNotice(Tr.T("เปลี่ยนเพศแล้ว - กลับสู่หน้าเลือกตัวละคร"));
                ReturnToLobby();
                return;
            }
            // Codes 2, 3 and 5 have their own text. Any other failure code, including 4, gets the
            // generic message.
            string why = num == 2 ? Tr.T("ไม่มีไอเทม")
                       : num == 3 ? Tr.T("ไอเทมนี้ใช้ไม่ได้")
                       : num == 5 ? Tr.T("หน้า/ทรงผมที่เลือกใช้ไม่ได้")
                       : Tr.T("เปลี่ยนเพศไม่สำเร็จ (ต้องมีช่องกระเป๋าว่างพอสำหรับของที่ถอด)");
            Hud.RanHudMobile.Instance?.ShowNotice(why);
        }

        private void HandleSchoolChangeFb(byte[] p)
        {
            // The school value is used only for the success notice through
            // RanItemColors.SchoolName. As with the gender change, success leads to ReturnToLobby.
            if (p == null || p.Length < 6) return;   // [int num][u16 school]
            int num = BitConverter.ToInt32(p, 0);
            int school = BitConverter.ToUInt16(p, 4);
            if (num == 1)
            {
                Hud.RanHudMobile.Instance?.ShowNotice(Tr.F("ย้ายไป {0} แล้ว - กลับสู่หน้าเลือกตัวละคร",
                    RanItemColors.SchoolName(school)));
                ReturnToLobby();
                return;
            }
            // Codes 2 through 7 each map to their own text, and any other failure code gets the
            // generic message.
            string why = num == 2 ? Tr.T("ไม่มีไอเทม")
                       : num == 3 ? Tr.T("ไอเทมนี้ใช้ไม่ได้")
                       : num == 4 ? Tr.T("แผนที่นี้เปลี่ยนสถาบันไม่ได้")
                       : num == 5 ? Tr.T("สถาบันที่ขอไม่ตรงกับไอเทม")
                       : num == 6 ? Tr.T("อยู่สถาบันนี้อยู่แล้ว")
                       : num == 7 ? Tr.T("ต้องออกจากชมรมก่อนจึงจะเปลี่ยนสถาบันได้")
                       : Tr.T("เปลี่ยนสถาบันไม่สำเร็จ");
            Hud.RanHudMobile.Instance?.ShowNotice(why);
        }
    }
}
