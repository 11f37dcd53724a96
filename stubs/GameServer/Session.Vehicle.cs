// Stands in for the game server that the client talks to. It is NOT the real game server.
// Session.Vehicle.cs: the character's vehicle (VEHICLE_*, BIKE_BOOST_*, 9727 colours, 9732 parts).
// Layouts follow the client's parsers (World/RanVehicleClient.cs, Ep1/Ep1Vehicle.cs). No passenger
// (9735): the client offers none (Ep1Vehicle.Passengers and RanPlayerTapWindow.PassengersEnabled are false,
// Ep1Vehicle.InvitePassenger sends nothing; only its cancel, after a ride that cannot start, sends 9735).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using RanUnityClient.Network;

namespace GameServer
{
    /// <summary>The state of a vehicle the character holds (the item of that guid).</summary>
    public sealed class VehicleState
    {
        public long Guid { get; set; }
        public int Mid { get; set; }
        public int Sid { get; set; }
        public int Full { get; set; } = VehicleRules.StartFull;
        public bool HasBooster { get; set; }
        public int[] Colors { get; set; } = new int[VehicleRules.ColorSlots];
        public int[] PartMid { get; set; } = new int[VehicleRules.PartSlots];
        public int[] PartSid { get; set; } = new int[VehicleRules.PartSlots];
        public long[] PartGuid { get; set; } = new long[VehicleRules.PartSlots];
    }

    public sealed partial class Character
    {
        public List<VehicleState> Vehicles { get; set; } = new List<VehicleState>();
    }

    /// <summary>The stand-in's plain vehicle rules.</summary>
    public static class VehicleRules
    {
        public const int ColorSlots = 12, PartSlots = 7, FirstPartSuit = 12, PartSuit = 13;
        public const int MaxFull = 1000, StartFull = 200, BatteryFull = 250, MinFull = 10;
        public const int ItemType = 45, TypeBike = 1, KindBike = 0;   // a vehicle item's typeId; the bike's vehicle.type; the paint kind
        public const float BoostSeconds = 10f, ChargeSeconds = 20f;
        public const float RideRate = 1.5f;   // the move rate on a vehicle; the client adds its own boost factor
    }

    public sealed partial class Session
    {
        private bool riding;
        private int boostState;            // 0 off, 1 boosting, 2 charging
        private int boostRun;              // the boost a timer belongs to

        private long shownVehicle;         // the vehicle the client was last told of (9350)

        /// <summary>The vehicle held: of the bag's vehicles (a bike, a car), the one that came to it last.</summary>
        private HeldItem HeldVehicle => ch.Items.LastOrDefault(b => b.Slot < 0 && ItemData.Get(b.Mid, b.Sid)?.TypeId == VehicleRules.ItemType);

        /// <summary>The vehicle's kind, from its item row: 1 bike, 2 car.</summary>
        private static int TypeOf(VehicleState v) => ItemData.Get(v.Mid, v.Sid)?.VehicleType ?? VehicleRules.TypeBike;

        /// <summary>The move rate the combat sheet (9131) carries: the vehicle's while riding.</summary>
        private float MoveRate => riding ? VehicleRules.RideRate : 1f;

        /// <summary>The state of the vehicle held, made on first use; null when none is held.</summary>
        private VehicleState VehicleOf()
        {
            var held = HeldVehicle;
            if (held == null) return null;
            var v = ch.Vehicles.Find(s => s.Guid == held.Guid);
            if (v == null) ch.Vehicles.Add(v = new VehicleState { Guid = held.Guid, Mid = held.Mid, Sid = held.Sid });
            return v;
        }

        /// <summary>After a bag change: a vehicle that came to the bag is now the one held, or none is, and the client is
        /// told of it; the vehicle ridden having left the bag, she gets off first.</summary>
        private void VehicleChanged()
        {
            if (!inWorld || (HeldVehicle?.Guid ?? 0) == shownVehicle) return;
            if (riding) Ride(false, ch.Vehicles.Find(s => s.Guid == shownVehicle));
            SendVehicleInfo();
        }

        [OnEnterWorld]
        private void VehicleEnterWorld()
        {
            GiveStarterItems();
            riding = false;
            boostState = 0;
            if (VehicleOf() != null) SendVehicleInfo();
        }

        /// <summary>
        /// 9350 as HandleInfo reads it: i32 dbNum, i32 vehicle mid, u8 type, i32 full, maxFull,
        /// u8 booster, i32 card mid, sid (the vehicle's ids), u8 riding, u8 boost state, f32 remain;
        /// then Ep1Vehicle's tail: u8 no parts, u8 sub type, 12 × u16 colours, 7 × (i32 mid, sid) parts.
        /// With no vehicle held, dbNum 0 and the rest empty.
        /// </summary>
        private void SendVehicleInfo()
        {
            var v = VehicleOf();
            shownVehicle = v?.Guid ?? 0;
            int dbNum = v == null ? 0 : ch.ChaNum * 10 + 2;
            v ??= new VehicleState { Full = 0 };
            var w = new Pw().I32(dbNum).I32(v.Mid).U8(TypeOf(v))
                .I32(v.Full).I32(VehicleRules.MaxFull).U8(v.HasBooster ? 1 : 0)
                .I32(v.Mid).I32(v.Sid).U8(riding ? 1 : 0).U8(boostState).F32(0f)
                .U8(0).U8(0);
            foreach (int c in v.Colors) w.U16(c);
            for (int i = 0; i < VehicleRules.PartSlots; i++) w.I32(v.PartMid[i]).I32(v.PartSid[i]);
            Send(NetMsgType.NET_MSG_VEHICLE_INFO, w, dbNum == 0 ? "vehicle: none held" : $"vehicle: full {v.Full}/{VehicleRules.MaxFull}{(v.HasBooster ? ", booster" : "")}");
        }

        /// <summary>
        /// 9351: u8 1 get on, 0 get off. Reply 9352 u8 riding, u8 code (1 done, 4 no vehicle,
        /// 2 not enough charge), and the combat sheet with the move rate; the others get 9353:
        /// i32 chaNum, u8 riding, u8 type, i32 mid, sid.
        /// </summary>
        [Handles(NetMsgType.NET_MSG_VEHICLE_ACTIVE_REQ)]
        private void OnVehicleActive(byte[] p)
        {
            bool on = new Pr(p).U8() != 0;
            var v = VehicleOf();
            int code = v == null ? 4 : on && v.Full < VehicleRules.MinFull ? 2 : 1;
            if (code == 1) Ride(on, v);
            else Send(NetMsgType.NET_MSG_VEHICLE_ACTIVE_FB, new Pw().U8(riding ? 1 : 0).U8(code), $"refused ({code})");
        }

        /// <summary>She gets on or off that vehicle: 9352 done, the combat sheet with the move rate, 9353 to the others.</summary>
        private void Ride(bool on, VehicleState v)
        {
            riding = on;
            if (!on) { boostState = 0; boostRun++; }
            Send(NetMsgType.NET_MSG_VEHICLE_ACTIVE_FB, new Pw().U8(riding ? 1 : 0).U8(1), riding ? "gets on" : "gets off");
            SendCombatStats();
            foreach (var o in Others)
                o.Send(NetMsgType.NET_MSG_VEHICLE_ACTIVE_BRD,
                       new Pw().I32(ch.ChaNum).U8(riding ? 1 : 0).U8(TypeOf(v)).I32(v.Mid).I32(v.Sid),
                       $"'{ch.Name}' {(riding ? "rides" : "walks")}");
        }

        /// <summary>
        /// 9355: i64 battery guid, i64 vehicle guid. Reply 9356 u8 result, i32 full, i32 mid, sid:
        /// 0 charged (the battery leaves the bag), 3 not a battery, 6 not the vehicle held,
        /// 1 with its full the vehicle is full.
        /// </summary>
        [Handles(NetMsgType.NET_MSG_VEHICLE_GIVE_BATTERY)]
        private void OnVehicleBattery(byte[] p)
        {
            var r = new Pr(p);
            var battery = BagItem(r.I64());
            long vehicleGuid = r.I64();
            var v = VehicleOf();
            int fb = battery == null || battery.Mid != PetRules.Battery ? 3
                   : v == null || v.Guid != vehicleGuid ? 6
                   : v.Full >= VehicleRules.MaxFull ? 1
                   : 0;
            if (fb == 0)
            {
                v.Full = Math.Min(VehicleRules.MaxFull, v.Full + VehicleRules.BatteryFull);
                Spend(battery);
                Store.Save();
            }
            Send(NetMsgType.NET_MSG_VEHICLE_GIVE_BATTERY_FB, new Pw().U8(fb).I32(v?.Full ?? 0).I32(v?.Mid ?? 0).I32(v?.Sid ?? 0),
                 fb == 0 ? $"charged: full {v.Full}" : $"refused ({fb})");
            if (fb == 0) SendItems("bag");
        }

        /// <summary>
        /// 9357: i64 kit guid, i64 vehicle guid. Reply 9358 u8 result, i32 vehicle dbNum: 0 fitted
        /// (the kit or boost card leaves the bag), 2 not a booster kit, 3 not the vehicle held, 5 fitted already.
        /// </summary>
        [Handles(NetMsgType.NET_MSG_BIKE_BOOST_LEARN)]
        private void OnBoostLearn(byte[] p)
        {
            var r = new Pr(p);
            var kit = BagItem(r.I64());
            long vehicleGuid = r.I64();
            var v = VehicleOf();
            int fb = kit == null || ItemData.Get(kit.Mid, kit.Sid)?.TypeId is not (63 or 83) ? 2   // the bike's kit, the boost card
                   : v == null || v.Guid != vehicleGuid ? 3
                   : v.HasBooster ? 5
                   : 0;
            if (fb == 0)
            {
                v.HasBooster = true;
                Spend(kit);
                Store.Save();
            }
            Send(NetMsgType.NET_MSG_BIKE_BOOST_LEARN_FB, new Pw().U8(fb).I32(ch.ChaNum * 10 + 2), fb == 0 ? "booster fitted" : $"refused ({fb})");
            if (fb == 0) SendItems("bag");
        }

        /// <summary>
        /// 9359 (empty): riding with a booster and none running, the boost starts: 9360 u8 kind 1,
        /// u8 1, f32 seconds. When it ends, 9360 kind 1 off and kind 0 (charging) on with 0 s
        /// charged; when charged, kind 0 off. Otherwise 9360 kind 1 off (nothing starts).
        /// </summary>
        [Handles(NetMsgType.NET_MSG_BIKE_BOOST_USE)]
        private void OnBoostUse(byte[] p)
        {
            var v = VehicleOf();
            if (v == null || !riding || !v.HasBooster || boostState != 0)
            {
                Send(NetMsgType.NET_MSG_BIKE_BOOST_FB, new Pw().U8(1).U8(0).F32(0f), "no boost now");
                return;
            }
            boostState = 1;
            int run = ++boostRun;
            Send(NetMsgType.NET_MSG_BIKE_BOOST_FB, new Pw().U8(1).U8(1).F32(VehicleRules.BoostSeconds), "boost");
            foreach (var o in Others) o.Send(NetMsgType.NET_MSG_BIKE_BOOST_BRD, new Pw().I32(ch.ChaNum).U8(1), $"'{ch.Name}' boosts");
            Later(VehicleRules.BoostSeconds, run, () =>
            {
                boostState = 2;
                Send(NetMsgType.NET_MSG_BIKE_BOOST_FB, new Pw().U8(1).U8(0).F32(0f), "boost over");
                Send(NetMsgType.NET_MSG_BIKE_BOOST_FB, new Pw().U8(0).U8(1).F32(0f), "booster charging");
                Later(VehicleRules.ChargeSeconds, run, () =>
                {
                    boostState = 0;
                    Send(NetMsgType.NET_MSG_BIKE_BOOST_FB, new Pw().U8(0).U8(0).F32(0f), "booster ready");
                });
            });
        }

        /// <summary>Runs the step under the store's lock after that many seconds, unless the boost it belongs to is over.</summary>
        private void Later(float seconds, int run, Action step) =>
            Task.Delay(TimeSpan.FromSeconds(seconds)).ContinueWith(_ =>
            {
                lock (Store.Lock) if (run == boostRun && inWorld) step();
            });

        /// <summary>
        /// 9727: u8 kind (0 bike: 12 × u16 colours; 1 car: 2). Reply 9728 u8 kind, u8 code, 12 × u16
        /// colours: 5 painted (a paint card of that kind leaves the bag; the others get 9729: i32 chaNum,
        /// 12 × u16), 1 no paint card, 2 no vehicle, 3 not that kind of vehicle (the car card on a bike, the bike card on a car).
        /// </summary>
        [Handles(NetMsgType.NET_MSG_VEHICLE_COLOR_REQ)]
        private void OnVehicleColor(byte[] p)
        {
            var r = new Pr(p);
            int kind = r.U8();
            var colors = new int[VehicleRules.ColorSlots];
            for (int i = 0; i < VehicleRules.ColorSlots && r.Left >= 2; i++) colors[i] = r.U16();
            var card = CardOf(kind == VehicleRules.KindBike ? 62 : 82);   // the bike's or the car's paint card
            var v = VehicleOf();
            int code = card == null ? 1 : v == null ? 2 : (kind == VehicleRules.KindBike) != (TypeOf(v) == VehicleRules.TypeBike) ? 3 : 5;
            if (code == 5)
            {
                v.Colors = colors;
                Spend(card);
                Store.Save();
            }
            var w = new Pw().U8(kind).U8(code);
            foreach (int c in v?.Colors ?? new int[VehicleRules.ColorSlots]) w.U16(c);
            Send(NetMsgType.NET_MSG_VEHICLE_COLOR_FB, w, code == 5 ? "painted" : $"refused ({code})");
            if (code != 5) return;
            SendItems("bag");
            var brd = new Pw().I32(ch.ChaNum);
            foreach (int c in v.Colors) brd.U16(c);
            foreach (var o in Others) o.Send(NetMsgType.NET_MSG_VEHICLE_COLOR_BRD, brd, $"'{ch.Name}''s vehicle painted");
        }

        /// <summary>
        /// 9732: u8 action (0 fit, 1 take off), u8 suit, i64 part guid (fit). Reply 9733 u8 action,
        /// u8 code, u8 suit, u8 holding, then the record of the part the slot holds: 1 done (the
        /// part leaves the bag, or comes back), 2 the part is not for that slot, 3 not a part,
        /// 0 no vehicle or nothing to take off. The others get 9734: i32 chaNum, u8 suit, i32 mid, sid.
        /// </summary>
        [Handles(NetMsgType.NET_MSG_VEHICLE_PART_REQ)]
        private void OnVehiclePart(byte[] p)
        {
            var r = new Pr(p);
            int act = r.U8(), suit = r.U8();
            var part = act == 0 && r.Left >= 8 ? BagItem(r.I64()) : null;
            var v = VehicleOf();
            int slot = suit - VehicleRules.FirstPartSuit;
            bool slotOk = slot >= 0 && slot < VehicleRules.PartSlots;
            int code = v == null || !slotOk ? 0
                     : act == 0 ? (part == null || part.Mid != PetRules.Part ? 3 : suit != VehicleRules.PartSuit ? 2 : 1)
                     : v.PartMid[slot] == 0 ? 0 : 1;
            if (code == 1 && act == 0)
            {
                if (v.PartMid[slot] != 0) BackToBag(v, slot);
                v.PartMid[slot] = part.Mid; v.PartSid[slot] = part.Sid; v.PartGuid[slot] = part.Guid;
                TakeOut(part);
            }
            else if (code == 1) BackToBag(v, slot);
            var w = new Pw().U8(act).U8(code).U8(suit);
            bool holding = code == 1 && v.PartMid[slot] != 0;
            w.U8(holding ? 1 : 0);
            if (holding) ItemRecord(w, v.PartMid[slot], v.PartSid[slot], 1, v.PartGuid[slot]);
            Send(NetMsgType.NET_MSG_VEHICLE_PART_FB, w, code == 1 ? (act == 0 ? "part fitted" : "part taken off") : $"refused ({code})");
            if (code != 1) return;
            Store.Save();
            SendItems("bag");
            foreach (var o in Others)
                o.Send(NetMsgType.NET_MSG_VEHICLE_PART_BRD, new Pw().I32(ch.ChaNum).U8(suit).I32(v.PartMid[slot]).I32(v.PartSid[slot]),
                       $"'{ch.Name}''s vehicle part");
        }

        /// <summary>The part in that slot goes back to the bag.</summary>
        private void BackToBag(VehicleState v, int slot)
        {
            PutBack(v.PartGuid[slot], v.PartMid[slot], v.PartSid[slot]);
            v.PartMid[slot] = 0; v.PartSid[slot] = 0; v.PartGuid[slot] = 0;
        }
    }
}
