/*
 * Holds the local player's vehicle state in static properties and decodes server vehicle messages
 * into them through Handle, raising Changed after each local update. Broadcasts about other
 * characters go into a ride dictionary and raise RemoteChanged and RemoteMounted instead.
 * OnWorldAttached should run whenever a world is entered. It keeps the local state only if the
 * same character is still logged in, and it always drops remote entries. Outgoing requests go
 * through Send, and the replies come back later through Handle.
 */
using System;
using System.Collections.Generic;
using System.Text;
using RanUnityClient.Network;
using UnityEngine;

namespace RanUnityClient.World
{
    public static class RanVehicleClient
    {
        public const int TypeBoard    = 0;
        public const int TypeBike     = 1;
        public const int TypeCar      = 2;
        public const int TypeRearCar  = 3;

        public const int RideOff       = 0;
        public const int RideDriver    = 1;
        public const int RidePassenger = 2;

        public const int BoostOff   = 0;
        public const int BoostUsing = 1;
        public const int BoostDelay = 2;

        public const int SetFbFail          = 0;
        public const int SetFbOk            = 1;
        public const int SetFbNotEnoughOil  = 2;
        public const int SetFbMapFail       = 3;
        public const int SetFbNoItem        = 4;
        public const int SetFbReset         = 5;
        public const int SetFbFailDebuff    = 6;
        public const int SetFbBattling      = 6;

        public const int BatteryFbOk           = 0;
        public const int BatteryFbFail         = 1;
        public const int BatteryFbInvalidBattery = 2;
        public const int BatteryFbInvalidItem  = 3;
        public const int BatteryFbDbOk         = 4;
        public const int BatteryFbDbFail       = 5;
        public const int BatteryFbDifferent    = 6;

        public const int LearnFbOk          = 0;
        public const int LearnFbFail        = 1;
        public const int LearnFbInvalidCard = 2;
        public const int LearnFbInvalidItem = 3;
        public const int LearnFbInvalidType = 4;
        public const int LearnFbAlready     = 5;

        public const int BoostKindCharge = 0;
        public const int BoostKindStart  = 1;
        public const int BoostKindReset  = 2;

        public const int UseFbFail          = 0;
        public const int UseFbOk            = 1;
        public const int UseFbNoItem        = 2;
        public const int UseFbNoBike        = 3;
        public const int UseFbNoDriver      = 4;
        public const int UseFbNotBoosterId  = 5;
        public const int UseFbDelay         = 6;
        public const int UseFbUsing         = 7;
        public const int UseFbNotFull       = 8;

        public const float BoostSpeed         = 1.5f;
        public const float BoostChargeSeconds = 20f;
        public const float BoostSeconds       = 10f;
        public const int   MinFull            = 10;
        /// <summary>
        /// Absolute Time.unscaledTime at which the current boost or charge countdown ends. It is 0
        /// when no countdown is running.
        /// </summary>
        private static float boostRemainAt;
        /// <summary>
        /// The character whose state is currently held. OnWorldAttached compares it with the
        /// session character.
        /// </summary>
        private static int ownerChaNum;

        public struct RemoteRide
        {
            public bool Riding;
            public int  Type;
            public int  VehMid;
            public int  VehSid;
        }
        /// <summary>
        /// Keyed by character number. Entries are only ever written for characters other than the
        /// local one.
        /// </summary>
        private static readonly Dictionary<int, RemoteRide> remotes = new Dictionary<int, RemoteRide>();

        public static RemoteRide RemoteOf(int chaNum)
        {
            RemoteRide r;
            // An unknown character reads as not riding, with all-zero ids.
            return remotes.TryGetValue(chaNum, out r) ? r : default(RemoteRide);
        }

        public static void SetRemote(int chaNum, int vehMid, int vehSid, bool riding, int type)
        {
            // A broadcast about the local player updates its own properties and raises Changed. It
            // never enters the remote dictionary and never raises RemoteChanged.
            if (chaNum == GameSession.ChaNum)
            {
                VehMid = vehMid;
                VehSid = vehSid;
                Riding = riding ? 1 : 0;
                Type = type;
                Changed?.Invoke();
                return;
            }

            // A character with no vehicle that is not riding is removed, so the dictionary only
            // holds characters with a vehicle or an active ride.
            if (vehMid == 0 && !riding)
            {
                remotes.Remove(chaNum);
            }
            else
            {
                remotes[chaNum] = new RemoteRide
                {
                    Riding = riding,
                    Type = type,
                    VehMid = vehMid,
                    VehSid = vehSid,
                };
            }
            RemoteChanged?.Invoke(chaNum);
        }

        public static void ForgetRemote(int chaNum)
        {
            remotes.Remove(chaNum);
            // Also clears that character's Ep1Vehicle data, so both stores forget it together.
            RanUnityClient.Ep1.Ep1Vehicle.Forget(chaNum);
        }

        public static void OnWorldAttached()
        {
            // State survives re-entering a world with the same character and is wiped when the
            // character differs. Remote riders are cleared in both cases.
            if (ownerChaNum != GameSession.ChaNum)
            {
                Reset();
                ownerChaNum = GameSession.ChaNum;
            }
            remotes.Clear();
            RanUnityClient.Ep1.Ep1Vehicle.ClearView();
        }

        public static event Action   Changed;
        public static event Action<bool, int> ActiveFb;
        public static event Action<int, int, int, int> BatteryFb;
        public static event Action<int, int> BoostFb;
        public static event Action<int> RemoteChanged;
        public static event Action Mounted;
        public static event Action<int> RemoteMounted;

        public static int VehicleDbNum { get; private set; }
        public static int Type { get; private set; }
        public static int Full { get; private set; }
        /// <summary>
        /// Defaults to 1000, which is also the fallback when the server sends a non-positive
        /// maximum.
        /// </summary>
        public static int MaxFull { get; private set; } = 1000;
        public static bool HasBooster { get; private set; }
        public static int CardMid { get; private set; }
        public static int CardSid { get; private set; }
        public static int Riding { get; private set; }
        public static int BoostState { get; private set; }
        public static float BoostRemain
        {
            // Seconds left on the countdown, never negative. For example, a deadline of 105 at
            // time 100 gives 5, and at time 110 gives 0.
            get { return Mathf.Max(0f, boostRemainAt - Time.unscaledTime); }
        }

        public static bool HasVehicle   { get { return VehicleDbNum != 0; } }
        public static bool IsRiding     { get { return Riding != 0; } }
        public static bool IsBoard      { get { return Type == TypeBoard; } }
        /// <summary>
        /// True when Full is below MinFull, so 9 counts as not enough and 10 does not.
        /// </summary>
        public static bool IsNotEnoughFull { get { return Full < MinFull; } }

        public static int VehMid { get; private set; }
        public static int VehSid { get; private set; }

        public static float BoostFactor
        {
            // The 1.5 boost applies only while riding with the boost in use. A delay or charge
            // state gives 1.
            get { return IsRiding && BoostState == BoostUsing ? BoostSpeed : 1f; }
        }

        /// <summary>
        /// Item rate times boost. For example, a rate of 1.2 while boosting gives 1.8.
        /// </summary>
        public static float SpeedMultiplier { get { return ItemMoveRate * BoostFactor; } }

        public static float ItemMoveRate { get; private set; } = 1f;

        /// <summary>
        /// Restores every local value to its default and clears remote riders. Ep1Vehicle data is
        /// left as is.
        /// </summary>
        public static void Reset()
        {
            VehicleDbNum = 0;
            Type = TypeBoard;
            Full = 0;
            MaxFull = 1000;
            HasBooster = false;
            CardMid = CardSid = 0;
            Riding = 0;
            BoostState = BoostOff;
            boostRemainAt = 0f;
            VehMid = VehSid = 0;
            ItemMoveRate = 1f;
            remotes.Clear();
            Changed?.Invoke();
        }

        public static void SetItemMoveRate(float rate)
        {
            // Non-positive or NaN rates become 1. An unchanged rate returns early, so Changed
            // fires only on a real change.
            if (rate <= 0f || float.IsNaN(rate)) rate = 1f;
            if (Mathf.Approximately(rate, ItemMoveRate)) return;
            ItemMoveRate = rate;
            Changed?.Invoke();
        }

        /// <summary>
        /// Returns true for every vehicle message it claims, so the caller knows not to route it
        /// elsewhere. NET_MSG_BIKE_BOOST_BRD is claimed but ignored.
        /// </summary>
        public static bool Handle(uint msgType, byte[] payload)
        {
            switch ((NetMsgType)msgType)
            {
                case NetMsgType.NET_MSG_VEHICLE_INFO:        HandleInfo(payload); return true;
                case NetMsgType.NET_MSG_VEHICLE_ACTIVE_FB:   HandleActiveFb(payload); return true;
                case NetMsgType.NET_MSG_VEHICLE_ACTIVE_BRD:  HandleActiveBrd(payload); return true;
                case NetMsgType.NET_MSG_VEHICLE_BATTERY:     HandleBattery(payload); return true;
                case NetMsgType.NET_MSG_VEHICLE_GIVE_BATTERY_FB: HandleBatteryFb(payload); return true;
                case NetMsgType.NET_MSG_BIKE_BOOST_LEARN_FB: HandleBoostLearnFb(payload); return true;
                case NetMsgType.NET_MSG_BIKE_BOOST_FB:       HandleBoostFb(payload); return true;
                case NetMsgType.NET_MSG_BIKE_BOOST_BRD:      return true;
                case NetMsgType.NET_MSG_VEHICLE_COLOR_FB:    RanUnityClient.Ep1.Ep1Vehicle.HandleColorFb(payload); return true;
                case NetMsgType.NET_MSG_VEHICLE_COLOR_BRD:   RanUnityClient.Ep1.Ep1Vehicle.HandleColorBrd(payload); return true;
                case NetMsgType.NET_MSG_VEHICLE_PART_FB:     RanUnityClient.Ep1.Ep1Vehicle.HandlePartFb(payload); return true;
                case NetMsgType.NET_MSG_VEHICLE_PART_BRD:    RanUnityClient.Ep1.Ep1Vehicle.HandlePartBrd(payload); return true;
                case NetMsgType.NET_MSG_PASSENGER_BRD:       RanUnityClient.Ep1.Ep1Vehicle.HandlePassengerBrd(payload); return true;
                default: return false;
            }
        }

        private static void HandleInfo(byte[] p)
        {
            int at = 0;
            int dbNum;
            byte type;
            int full, maxFull;
            byte hasBooster;
            int cardMid, cardSid;
            byte riding, boosterState;
            float remain;

            int vehMid; 
            // Expects a fixed 32-byte head: int dbNum, int vehMid, byte type, int full, int
            // maxFull, byte hasBooster, int cardMid, int cardSid, byte riding, byte boosterState,
            // float remain. If any field is cut off, nothing is applied.
            if (!ReadInt(p, ref at, out dbNum) || !ReadInt(p, ref at, out vehMid) || !ReadByte(p, ref at, out type) || !ReadInt(p, ref at, out full) || !ReadInt(p, ref at, out maxFull) || !ReadByte(p, ref at, out hasBooster) || !ReadInt(p, ref at, out cardMid) || !ReadInt(p, ref at, out cardSid) || !ReadByte(p, ref at, out riding) || !ReadByte(p, ref at, out boosterState) || !ReadFloat(p, ref at, out remain))
                return;

            VehicleDbNum = dbNum;
            Type = type;
            Full = full;
            MaxFull = maxFull > 0 ? maxFull : 1000;
            HasBooster = hasBooster != 0;
            CardMid = cardMid;
            CardSid = cardSid;
            // VehMid and VehSid are set from the card ids, not from the vehMid read above.
            VehMid = cardMid;
            VehSid = cardSid;
            Riding = riding;
            BoostState = boosterState;
            // In the delay state the deadline is 20 seconds minus remain, never less than now. For
            // example, remain 5 gives a 15-second countdown. In any other state remain is added as
            // is.
            boostRemainAt = Time.unscaledTime + (boosterState == BoostDelay
                ? Mathf.Max(0f, BoostChargeSeconds - remain)
                : remain);
            // Passes the rest of the payload, starting at offset 32, to Ep1Vehicle before Changed
            // fires.
            RanUnityClient.Ep1.Ep1Vehicle.ReadInfoTail(p, at);
            Changed?.Invoke();
        }

        private static void HandleActiveFb(byte[] p)
        {
            // The payload is a result byte followed by a kind byte.
            if (p == null || p.Length < 2) return;
            bool ok = p[0] != 0;
            int kind = p[1];
            bool wasRiding = IsRiding;
            // Kind 1 sets riding from the result, and a failure also cancels any boost. Kind 5
            // only sets riding. Other kinds change nothing and are only forwarded to listeners.
            if (kind == 1)
            {
                Riding = ok ? 1 : 0;
                if (!ok)
                {
                    BoostState = BoostOff;
                    boostRemainAt = 0f;
                }
            }
            else if (kind == 5)
            {
                Riding = ok ? 1 : 0;
            }
            ActiveFb?.Invoke(ok, kind);
            Changed?.Invoke();
            // Mounted fires only when this reply moves the player from not riding to riding.
            if (!wasRiding && IsRiding) Mounted?.Invoke();
        }

        private static void HandleActiveBrd(byte[] p)
        {
            int at = 0;
            int chaNum;
            byte active, type;
            int mid, sid;
            // Layout is int chaNum, byte active, byte type, int mid, int sid, 14 bytes in all.
            if (!ReadInt(p, ref at, out chaNum) || !ReadByte(p, ref at, out active) || !ReadByte(p, ref at, out type) || !ReadInt(p, ref at, out mid) || !ReadInt(p, ref at, out sid))
                return;

            // The old riding flag is read before SetRemote overwrites it, so the mount transition
            // can still be detected.
            bool wasRiding = chaNum == GameSession.ChaNum ? IsRiding : RemoteOf(chaNum).Riding;
            SetRemote(chaNum, mid, sid, active != 0, type);
            // RemoteMounted fires only for other characters, and only on a change from not riding
            // to riding.
            if (active != 0 && !wasRiding && chaNum != GameSession.ChaNum)
                RemoteMounted?.Invoke(chaNum);
        }

        private static void HandleBattery(byte[] p)
        {
            if (p == null || p.Length < 4) return;
            // The first four bytes are taken as the new Full value.
            Full = BitConverter.ToInt32(p, 0);
            Changed?.Invoke();
        }

        private static void HandleBatteryFb(byte[] p)
        {
            int at = 0;
            byte result;
            int full, mid, sid;
            if (!ReadByte(p, ref at, out result) || !ReadInt(p, ref at, out full) || !ReadInt(p, ref at, out mid) || !ReadInt(p, ref at, out sid))
                return;

            // Full changes only on success for the vehicle currently held. The event still reports
            // every result with its raw values.
            if (result == BatteryFbOk && VehMid == mid && VehSid == sid) Full = full;
            BatteryFb?.Invoke(result, full, mid, sid);
            Changed?.Invoke();
        }

        private static void HandleBoostLearnFb(byte[] p)
        {
            int at = 0;
            byte result;
            if (!ReadByte(p, ref at, out result)) return;
            int dbNum;
            // dbNum is optional. If it is missing it reads as 0 and the booster flag is not set.
            ReadInt(p, ref at, out dbNum);
            if (result == LearnFbOk && dbNum != 0 && dbNum == VehicleDbNum) HasBooster = true;
            // Passes -1 as the kind so listeners can tell a learn result apart from boost kinds 0
            // to 2.
            BoostFb?.Invoke(-1, result);
            Changed?.Invoke();
        }

        private static void HandleBoostFb(byte[] p)
        {
            int at = 0;
            byte kind, state;
            if (!ReadByte(p, ref at, out kind) || !ReadByte(p, ref at, out state)) return;
            float remain;
            // remain is optional and reads as 0 when absent.
            ReadFloat(p, ref at, out remain);

            switch (kind)
            {
                case BoostKindCharge:
                    // A non-zero state starts a delay countdown of 20 seconds minus remain. A zero
                    // state ends it, but only if the boost is in the delay state, so an active
                    // boost is not cut.
                    if (state != 0)
                    {
                        BoostState = BoostDelay;
                        boostRemainAt = Time.unscaledTime + Mathf.Max(0f, BoostChargeSeconds - remain);
                    }
                    else if (BoostState == BoostDelay)
                    {
                        BoostState = BoostOff;
                        boostRemainAt = 0f;
                    }
                    break;
                case BoostKindStart:
                    if (state != 0)
                    {
                        BoostState = BoostUsing;
                        // A missing or non-positive remain falls back to the full 10 seconds.
                        boostRemainAt = Time.unscaledTime + (remain > 0f ? remain : BoostSeconds);
                    }
                    else if (BoostState == BoostUsing)
                    {
                        BoostState = BoostOff;
                        boostRemainAt = 0f;
                    }
                    break;
                // Reset and any unknown kind always stop the boost.
                default:
                    BoostState = BoostOff;
                    boostRemainAt = 0f;
                    break;
            }
            BoostFb?.Invoke(kind, state);
            Changed?.Invoke();
        }

        public static void SendActive(bool active)
        {
            // The body is a single byte, 1 to mount and 0 to dismount.
            Send(NetMsgType.NET_MSG_VEHICLE_ACTIVE_REQ, new byte[] { (byte)(active ? 1 : 0) });
        }

        public static void ToggleRide()
        {
            SendActive(!IsRiding);
        }

        public static void GiveBattery(long batteryGuid, long vehicleGuid)
        {
            // The body is two 8-byte longs, battery first and then vehicle, 16 bytes in all.
            Send(NetMsgType.NET_MSG_VEHICLE_GIVE_BATTERY, new Writer()
                .Long(batteryGuid).Long(vehicleGuid).ToArray());
        }

        public static void LearnBoost(long cardGuid, long vehicleGuid)
        {
            Send(NetMsgType.NET_MSG_BIKE_BOOST_LEARN, new Writer()
                .Long(cardGuid).Long(vehicleGuid).ToArray());
        }

        public static void UseBoost()
        {
            Send(NetMsgType.NET_MSG_BIKE_BOOST_USE, Array.Empty<byte>());
        }

        public static void DismountForSkill()
        {
            // Sends a dismount only while riding, so calling it on foot sends nothing.
            if (IsRiding) SendActive(false);
        }

        private static void Send(NetMsgType type, byte[] body)
        {
            // Without a network manager the request is dropped with no error.
            if (NetworkManager.Instance == null) return;
            NetworkManager.Instance.SendData(PacketHandler.CreatePacket((uint)type, body));
        }

        /// <summary>
        /// SetFbFail, SetFbReset and any unknown code all map to the generic failure text.
        /// </summary>
        public static string SetFbText(int fb)
        {
            switch (fb)
            {
                case SetFbOk:           return RanGameText.Get("VEHICLE_SET_FB_OK");
                case SetFbNotEnoughOil: return RanGameText.Get("VEHICLE_SET_FB_NOTENOUGH_OIL");
                case SetFbMapFail:      return RanGameText.Get("VEHICLE_SET_FB_MAP_FAIL");
                case SetFbNoItem:       return RanGameText.Get("VEHICLE_SET_FB_NO_ITEM");
                case SetFbFailDebuff:   return RanGameText.Get("VEHICLE_SET_FB_FAIL_DEBUFF");
                default:                return RanGameText.Get("VEHICLE_SET_FB_FAIL");
            }
        }

        /// <summary>
        /// The bounds check comes before the read, so on a short buffer v is 0, at is unchanged and
        /// the method returns false. Bytes are decoded in the platform's byte order through
        /// BitConverter.
        /// </summary>
        private static bool ReadInt(byte[] p, ref int at, out int v)
        {
            v = 0;
            if (p == null || at + 4 > p.Length) return false;
            v = BitConverter.ToInt32(p, at); at += 4;
            return true;
        }

        private static bool ReadFloat(byte[] p, ref int at, out float v)
        {
            v = 0f;
            if (p == null || at + 4 > p.Length) return false;
            v = BitConverter.ToSingle(p, at); at += 4;
            return true;
        }

        private static bool ReadByte(byte[] p, ref int at, out byte v)
        {
            v = 0;
            if (p == null || at + 1 > p.Length) return false;
            v = p[at]; at += 1;
            return true;
        }

        /// <summary>
        /// Appends fields in call order, each encoded by BitConverter in platform byte order.
        /// </summary>
        internal sealed class Writer
        {
            private readonly List<byte> bytes = new List<byte>(32);
            public Writer Int(int v) { bytes.AddRange(BitConverter.GetBytes(v)); return this; }
            public Writer Short(short v) { bytes.AddRange(BitConverter.GetBytes(v)); return this; }
            public Writer Long(long v) { bytes.AddRange(BitConverter.GetBytes(v)); return this; }
            public Writer Float(float v) { bytes.AddRange(BitConverter.GetBytes(v)); return this; }
            public Writer Byte(byte v) { bytes.Add(v); return this; }
            public Writer Str(string s)
            {
                // Strings are UTF-8 with a ushort length prefix. Null is written as length 0, and
                // anything over 65535 bytes is truncated to fit the prefix.
                byte[] raw = Encoding.UTF8.GetBytes(s ?? string.Empty);
                if (raw.Length > 65535) Array.Resize(ref raw, 65535);
                bytes.AddRange(BitConverter.GetBytes((ushort)raw.Length));
                bytes.AddRange(raw);
                return this;
            }
            public byte[] ToArray() { return bytes.ToArray(); }
        }
    }
}
