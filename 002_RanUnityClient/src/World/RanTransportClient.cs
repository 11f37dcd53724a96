/*
 * Parses server packets for move results, the recall point and the bus and taxi station lists into
 * static state and events, and builds the client's teleport, recall, bus and taxi requests. Handle
 * is the entry point for incoming messages and claims four message types. The station handlers
 * walk the payload with ReadInt, ReadLong and ReadStr, and they publish a list only when every
 * record in it parsed. Teleport, recall and both taxi sends must first pass ItemLimited, which can
 * stop the request and show a notice; BusReq is sent without that gate. ResultText turns a
 * returned (moveType, fb) pair into display text.
 */
using System;
using System.Collections.Generic;
using System.Text;
using RanUnityClient.Network;
using RanUnityClient.UI.Hud;
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// Committed map moves: teleport / recall items, bus and taxi.
    ///   - Bus and taxi station lists arrive from the server and are kept as
    ///     LastBus / LastTaxi.
    ///   - Teleport, recall and taxi requests pass local item gates first.
    /// Verdicts come back through NET_MSG_MOVEMAP_RESULT_FB as [u8 moveType][u8 fb].
    /// </summary>
    public static class RanTransportClient
    {
        // NET_MSG_MOVEMAP fb moveTypes: teleport / recall / bus / taxi.
        public const int MoveTeleport = 0;
        public const int MoveRecall = 1;
        public const int MoveBus = 2;
        public const int MoveTaxi = 3;

        // Teleport/recall fb codes.
        public const int MoveFbOk = 0;
        public const int MoveFbFail = 1;         // move failed
        public const int MoveFbItem = 2;         // item not found
        public const int MoveFbCondition = 3;    // not usable in this state
        public const int MoveFbNotLastCall = 4;  // recall: no return point yet
        public const int MoveFbPkLevel = 5;      // PK count too high
        public const int MoveFbJoinCon = 6;      // destination map enter-condition
        public const int MoveFbImmovable = 7;    // map forbids the move
        public const int MoveFbInstantMap = 8;   // return point lies in a map that no longer exists

        // Bus fb codes (EMBUS_TAKE_*): OK=1, FAIL=0, TICKET=2, CONDITION=3, PK_LEVEL=4.
        public const int BusFail = 0;
        /// <summary>
        /// Bus codes reverse the teleport convention: here 0 is failure and 1 is success, while
        /// MoveFbOk uses 0 for success.
        /// </summary>
        public const int BusOk = 1;
        public const int BusTicket = 2;
        public const int BusCondition = 3;
        public const int BusPkLevel = 4;

        // Taxi fb codes (EMTAXI_TAKE_*): OK=1, FAIL=0, TICKET=2, MONEY=3,
        // CONDITION=4, MAPFAIL=5, STATIONFAIL=6, NPCFAIL=7.
        public const int TaxiFail = 0;
        /// <summary>
        /// Taxi codes follow the bus convention, so 0 is failure and 1 is success.
        /// </summary>
        public const int TaxiOk = 1;
        public const int TaxiTicket = 2;
        public const int TaxiMoney = 3;
        public const int TaxiCondition = 4;
        public const int TaxiMapFail = 5;
        public const int TaxiStationFail = 6;
        public const int TaxiNpcFail = 7;

        // Drug-item failure codes.
        public const int DrugCallSchool = 8;
        public const int DrugCallRegen = 9;
        public const int DrugCallLastCall = 10;
        public const int DrugCallTeleport = 14;

        // --- last recall point ---

        public static int LastCallMap { get; private set; } = -1;
        public static Vector3 LastCallPos { get; private set; }
        /// <summary>
        /// True once a NET_MSG_LASTCALL_UPDATE has set LastCallMap; until then the -1 default keeps
        /// it false. A negative map id from the server would also read as no recall point.
        /// </summary>
        public static bool HasLastCall => LastCallMap >= 0;

        /// <summary>
        /// One bus destination as parsed from NET_MSG_BUS_STATIONS: an int id followed by a
        /// length-prefixed name.
        /// </summary>
        public sealed class BusStop
        {
            public int StationId;
            public string Name = "";
        }

        /// <summary>
        /// Stops grouped under one map, kept in payload order.
        /// </summary>
        public sealed class BusVillage
        {
            public int MapId;
            public string MapName = "";
            public List<BusStop> Stops = new List<BusStop>();
        }

        /// <summary>
        /// NpcGaeaId is the first int in the payload, ahead of the village count.
        /// </summary>
        public sealed class BusList
        {
            public int NpcGaeaId;
            public List<BusVillage> Villages = new List<BusVillage>();
        }

        /// <summary>
        /// Field order here differs from wire order: the payload carries index, charge, name, then
        /// the two NPC ids.
        /// </summary>
        public sealed class TaxiStation
        {
            public int StationIdx;
            public int MapCharge;
            public int NpcMid;
            public int NpcSid;
            public string Name = "";
        }

        public sealed class TaxiMap
        {
            public int MapIdx;
            public int MapId;
            public string MapName = "";
            public List<TaxiStation> Stations = new List<TaxiStation>();
        }

        /// <summary>
        /// CardGuid is a long read first from NET_MSG_TAXI_STATIONS, followed by BasicCharge and
        /// the map count.
        /// </summary>
        public sealed class TaxiList
        {
            public long CardGuid;
            public int BasicCharge;
            public List<TaxiMap> Maps = new List<TaxiMap>();
        }

        /// <summary>
        /// Replaced only by a fully parsed list; a truncated payload leaves the previous value in
        /// place, or null before the first list arrives.
        /// </summary>
        public static BusList LastBus { get; private set; }
        public static TaxiList LastTaxi { get; private set; }

        /// <summary>fb on a move request we sent.</summary>
        public static event Action<int, int> MoveResult;

        /// <summary>Last recall point updated.</summary>
        public static event Action LastCallChanged;

        /// <summary>A bus station list arrived.</summary>
        public static event Action<BusList> BusStationsReceived;

        /// <summary>A taxi station list arrived.</summary>
        public static event Action<TaxiList> TaxiStationsReceived;

        /// <summary>
        /// Returns true whenever the message type belongs here, even if the payload was too short
        /// to use, so the caller can stop dispatching it; returns false for any other type.
        /// </summary>
        public static bool Handle(uint msgType, byte[] payload)
        {
            switch ((NetMsgType)msgType)
            {
                case NetMsgType.NET_MSG_MOVEMAP_RESULT_FB:
                    // A result needs both bytes: payload[0] is the moveType and payload[1] the fb
                    // code. Shorter payloads are dropped without raising MoveResult.
                    if (payload != null && payload.Length >= 2)
                        MoveResult?.Invoke(payload[0], payload[1]);
                    return true;
                case NetMsgType.NET_MSG_LASTCALL_UPDATE:
                    HandleLastCall(payload);
                    return true;
                case NetMsgType.NET_MSG_BUS_STATIONS:
                    HandleBus(payload);
                    return true;
                case NetMsgType.NET_MSG_TAXI_STATIONS:
                    HandleTaxi(payload);
                    return true;
                default:
                    return false;
            }
        }

        private static void HandleLastCall(byte[] p)
        {
            // Needs 16 bytes: an int map id at offset 0 and three floats for x, y, z at 4, 8 and
            // 12, read in the machine's byte order by BitConverter. A shorter payload leaves the
            // old point untouched and raises no event.
            if (p == null || p.Length < 16) return;
            LastCallMap = BitConverter.ToInt32(p, 0);
            LastCallPos = new Vector3(
                BitConverter.ToSingle(p, 4),
                BitConverter.ToSingle(p, 8),
                BitConverter.ToSingle(p, 12));
            LastCallChanged?.Invoke();
        }

        /// <summary>
        /// Wire layout is [int npcGaeaId][int villageCount]; each village is [int mapId][str
        /// name][int stopCount], and each stop is [int stationId][str name]. A str is a u16 length
        /// followed by UTF-8 bytes. Any short read returns at once and discards the partial list,
        /// so LastBus and the event only ever see complete lists.
        /// </summary>
        private static void HandleBus(byte[] p)
        {
            int at = 0;
            var list = new BusList();
            if (!ReadInt(p, ref at, out list.NpcGaeaId)) return;
            if (!ReadInt(p, ref at, out int villageCount)) return;
            // A zero or negative count skips the loop, and the empty list is still stored and
            // published.
            for (int v = 0; v < villageCount; v++)
            {
                var village = new BusVillage();
                if (!ReadInt(p, ref at, out village.MapId)
                    || !ReadStr(p, ref at, out village.MapName)
                    || !ReadInt(p, ref at, out int stopCount))
                    return;
                for (int s = 0; s < stopCount; s++)
                {
                    var stop = new BusStop();
                    if (!ReadInt(p, ref at, out stop.StationId) || !ReadStr(p, ref at, out stop.Name))
                        return;
                    village.Stops.Add(stop);
                }
                list.Villages.Add(village);
            }
            LastBus = list;
            BusStationsReceived?.Invoke(list);
        }

        /// <summary>
        /// Same pattern as HandleBus with [long cardGuid][int basicCharge][int mapCount]; each map
        /// is [int mapIdx][int mapId][str name][int stationCount], and each station is [int
        /// idx][int charge][str name][int npcMid][int npcSid]. For example, a 16-byte payload whose
        /// mapCount is 0 publishes an empty TaxiList.
        /// </summary>
        private static void HandleTaxi(byte[] p)
        {
            int at = 0;
            var list = new TaxiList();
            if (!ReadLong(p, ref at, out list.CardGuid)
                || !ReadInt(p, ref at, out list.BasicCharge)
                || !ReadInt(p, ref at, out int mapCount))
                return;
            for (int m = 0; m < mapCount; m++)
            {
                var map = new TaxiMap();
                if (!ReadInt(p, ref at, out map.MapIdx)
                    || !ReadInt(p, ref at, out map.MapId)
                    || !ReadStr(p, ref at, out map.MapName)
                    || !ReadInt(p, ref at, out int stationCount))
                    return;
                for (int s = 0; s < stationCount; s++)
                {
                    var st = new TaxiStation();
                    if (!ReadInt(p, ref at, out st.StationIdx)
                        || !ReadInt(p, ref at, out st.MapCharge)
                        || !ReadStr(p, ref at, out st.Name)
                        || !ReadInt(p, ref at, out st.NpcMid)
                        || !ReadInt(p, ref at, out st.NpcSid))
                        return;
                    map.Stations.Add(st);
                }
                list.Maps.Add(map);
            }
            LastTaxi = list;
            TaxiStationsReceived?.Invoke(list);
        }

        // --- send ---

        public static void Teleport(long cardGuid)
        {
            // Item type id handed to the local gates; if any gate blocks, only a notice is shown
            // and nothing is sent.
            if (ItemLimited(51)) return;
            Send(NetMsgType.NET_MSG_INVEN_TELEPORT_REQ,
                new RanVehicleClient.Writer().Long(cardGuid).ToArray());
        }

        public static void Recall(long scrollGuid)
        {
            // Same gate as Teleport with a different item type id; the payload is the single long
            // scroll guid.
            if (ItemLimited(4)) return;
            Send(NetMsgType.NET_MSG_INVEN_RECALL_REQ,
                new RanVehicleClient.Writer().Long(scrollGuid).ToArray());
        }

        /// <summary>
        /// Local gates before a move item is used: the current map's blocked
        /// item list, the battlefield, and a skill stun.
        /// </summary>
        private static bool ItemLimited(int itemTypeId)
        {
            // Gates run in a fixed order: map block list, then battlefield, then stun. The first
            // one that hits shows its notice and returns true, so at most one notice appears per
            // attempt.
            if (RanMapCatalog.IsBlockDrugItem(GameSession.MapId, itemTypeId))
            {
                RanHudMobile.Instance?.ShowNotice(Tr.T("ไอเท็มนี้ใช้ไม่ได้ในพื้นที่นี้"));
                return true;
            }
            if (RanCtfWarClient.InBattleField)
            {
                RanHudMobile.Instance?.ShowNotice(Tr.T(
                    "School War: ในสนามรบห้ามใช้การ์ด/ม้วนเคลื่อนย้าย"));
                return true;
            }
            // Client echo of the stun lock; the server stays authoritative.
            float stun = RanBuffClient.StunSecondsLeft;
            // Zero or negative seconds left means no stun, so the item passes every gate.
            if (stun <= 0f) return false;
            // Seconds are rounded up, so 0.2 s left still shows as 1.
            RanHudMobile.Instance?.ShowNotice(
                Tr.F("ติดสตั้นจากสกิล ใช้การ์ด/ม้วนเคลื่อนย้ายไม่ได้อีก {0} วินาที", Mathf.CeilToInt(stun)));
            return true;
        }

        /// <summary>
        /// Sent without ItemLimited; the payload is [int npcGaeaId][int stationId].
        /// </summary>
        public static void BusReq(int npcGaeaId, int stationId)
        {
            Send(NetMsgType.NET_MSG_BUS_REQ,
                new RanVehicleClient.Writer().Int(npcGaeaId).Int(stationId).ToArray());
        }

        public static void TaxiOpen(long cardGuid)
        {
            // TaxiOpen and TaxiReq pass the same item type id to the gates.
            if (ItemLimited(54)) return;
            Send(NetMsgType.NET_MSG_TAXI_OPEN,
                new RanVehicleClient.Writer().Long(cardGuid).ToArray());
        }

        public static void TaxiReq(long cardGuid, int mapIdx, int stationIdx)
        {
            if (ItemLimited(54)) return;
            // Payload is [long cardGuid][int mapIdx][int stationIdx].
            Send(NetMsgType.NET_MSG_TAXI_REQ,
                new RanVehicleClient.Writer().Long(cardGuid).Int(mapIdx).Int(stationIdx).ToArray());
        }

        private static void Send(NetMsgType type, byte[] body)
        {
            // With no NetworkManager the request is dropped with no notice.
            if (NetworkManager.Instance == null) return;
            NetworkManager.Instance.SendData(PacketHandler.CreatePacket((uint)type, body));
        }

        /// <summary>
        /// Bus and taxi codes map to RanGameText keys, and any unknown code falls back to the FAIL
        /// key. Every other moveType, teleport and recall included, uses locally translated text,
        /// and unknown codes (MoveFbFail among them) get the generic failure line. For example,
        /// (MoveTaxi, 3) yields the EMTAXI_TAKE_MONEY text, and (MoveRecall, 4) the no-return-point
        /// text.
        /// </summary>
        public static string ResultText(int moveType, int fb)
        {
            string text;
            switch (moveType)
            {
                case MoveBus:
                    switch (fb)
                    {
                        case BusOk: text = "EMBUS_TAKE_OK"; break;
                        case BusTicket: text = "EMBUS_TAKE_TICKET"; break;
                        case BusCondition: text = "EMBUS_TAKE_CONDITION"; break;
                        case BusPkLevel: text = "EMBUS_TAKE_PK_LEVEL"; break;
                        default: text = "EMBUS_TAKE_FAIL"; break;
                    }
                    return RanGameText.Get(text);
                case MoveTaxi:
                    switch (fb)
                    {
                        case TaxiOk: text = "EMTAXI_TAKE_OK"; break;
                        case TaxiTicket: text = "EMTAXI_TAKE_TICKET"; break;
                        case TaxiMoney: text = "EMTAXI_TAKE_MONEY"; break;
                        case TaxiCondition: text = "EMTAXI_TAKE_CONDITION"; break;
                        case TaxiMapFail: text = "EMTAXI_TAKE_MAPFAIL"; break;
                        case TaxiStationFail: text = "EMTAXI_TAKE_STATIONFAIL"; break;
                        case TaxiNpcFail: text = "EMTAXI_TAKE_NPCFAIL"; break;
                        default: text = "EMTAXI_TAKE_FAIL"; break;
                    }
                    return RanGameText.Get(text);
                default:
                    switch (fb)
                    {
                        // Success returns an empty string rather than a message.
                        case MoveFbOk: text = ""; break;
                        case MoveFbItem: text = Tr.T("ไม่พบไอเท็ม"); break;
                        case MoveFbCondition: text = Tr.T("ไม่สามารถใช้ได้ในสถานะนี้"); break;
                        case MoveFbNotLastCall: text = Tr.T("ยังไม่มีตำแหน่งสำหรับการย้อนกลับ"); break;
                        case MoveFbPkLevel: text = Tr.T("ค่า PK สูงเกินไป"); break;
                        case MoveFbJoinCon: text = Tr.T("ไม่ผ่านเงื่อนไขของแมพปลายทาง"); break;
                        case MoveFbImmovable: text = Tr.T("แมพนี้ไม่อนุญาตให้ย้อนกลับ"); break;
                        case MoveFbInstantMap: text = Tr.T("ตำแหน่งย้อนกลับอยู่ในแมพที่ไม่มีอยู่แล้ว"); break;
                        default: text = Tr.T("ไม่สามารถเคลื่อนย้ายได้"); break;
                    }
                    return text;
            }
        }

        // --- payload readers ---

        private static bool ReadInt(byte[] p, ref int at, out int v)
        {
            // v is set before the bounds check so callers get 0 on failure, and at only advances
            // on success.
            v = 0;
            // Rejects any read that would run past the end; for example, at = 8 on a 10-byte
            // payload fails because 12 > 10.
            if (p == null || at + 4 > p.Length) return false;
            v = BitConverter.ToInt32(p, at);
            at += 4;
            return true;
        }

        private static bool ReadLong(byte[] p, ref int at, out long v)
        {
            v = 0;
            if (p == null || at + 8 > p.Length) return false;
            v = BitConverter.ToInt64(p, at);
            at += 8;
            return true;
        }

        private static bool ReadStr(byte[] p, ref int at, out string v)
        {
            v = string.Empty;
            if (p == null || at + 2 > p.Length) return false;
            // The prefix counts UTF-8 bytes, not characters, so a name is at most 65535 bytes.
            int n = BitConverter.ToUInt16(p, at);
            at += 2;
            // On this failure at has already moved past the prefix, but every caller abandons the
            // parse, so the stale offset is never used.
            if (at + n > p.Length) return false;
            // A zero length gives string.Empty and consumes just the two prefix bytes.
            if (n > 0)
            {
                v = Encoding.UTF8.GetString(p, at, n);
                at += n;
            }
            return true;
        }
    }
}
