using System;
using RanUnityClient.Network;

namespace RanUnityClient.World
{
    // 뽑기 OPEN/CLOSE 옵션. 기준 상태는 OPEN 이고 파티장만 토글해 서버에 알린다.
    // 파티가 바뀌면 OPEN 으로 돌아가고 경보도 해제된다.
    public static class RanQBoxOption
    {
        static int lastPartyId;
        static bool hooked;

        public static bool Enabled { get; private set; } = true;

        // 파티장이 아닌 멤버에게 OPEN/CLOSE 변화가 전해지면 true.
        public static bool Alarm { get; private set; }

        public static event Action Changed;

        public static void Hook()
        {
            // Subscribe once. Toggle and HandleBrd call this, so the party reset works without an
            // explicit Hook.
            if (hooked) return;
            hooked = true;
            lastPartyId = RanPartyClient.PartyId;
            RanPartyClient.Changed += OnPartyChanged;
        }

        static void OnPartyChanged()
        {
            // Only a different party id resets the option; repeated change events for the same
            // party keep the current value and alarm.
            if (RanPartyClient.PartyId == lastPartyId) return;
            lastPartyId = RanPartyClient.PartyId;
            Enabled = true;
            Alarm = false;
            Changed?.Invoke();
        }

        // 파티장이 아닌 파티원은 값을 바꾸지 못하고 경보만 해제한다.
        public static bool Toggle()
        {
            Hook();
            if (RanPartyClient.InParty && !RanPartyClient.IsMaster)
            {
                Alarm = false;
                Changed?.Invoke();
                return false;
            }
            Enabled = !Enabled;
            Alarm = false;
            // Outside a party the value only flips locally and nothing is sent.
            if (RanPartyClient.IsMaster && NetworkManager.Instance != null)
            {
                // The payload is 5 bytes: the party id as four bytes in machine byte order, then 1
                // for OPEN or 0 for CLOSE, the same layout HandleBrd reads.
                var b = new byte[5];
                BitConverter.GetBytes(RanPartyClient.PartyId).CopyTo(b, 0);
                b[4] = (byte)(Enabled ? 1 : 0);
                NetworkManager.Instance.SendData(PacketHandler.CreatePacket(0x23E9, b));
            }
            Changed?.Invoke();
            return true;
        }

        // 서버가 파티에 알린 옵션 값.
        public static void HandleBrd(byte[] p)
        {
            Hook();
            if (p == null || p.Length < 5) return;
            if (BitConverter.ToInt32(p, 0) != RanPartyClient.PartyId) return;      // 매칭 파티의 플래그가 아니다
            bool open = p[4] != 0;
            // The alarm is raised only on an actual change, so a repeated broadcast leaves it
            // alone.
            if (open != Enabled && RanPartyClient.InParty && !RanPartyClient.IsMaster)
                Alarm = true;                                                      // 비지정자: OPEN↔CLOSE 변화
            Enabled = open;
            Changed?.Invoke();
        }

        // CLOSE 상태면 OPEN 으로 되돌린다. false = 이미 OPEN 이거나 파티장이 아니다.
        public static bool ReleaseOnBuffEnd()
        {
            if (Enabled) return false;
            if (RanPartyClient.InParty && !RanPartyClient.IsMaster) return false;
            Toggle();
            // Toggle has just flipped CLOSE to OPEN, so this returns true.
            return Enabled;
        }

        public static void ClearAlarm()
        {
            if (!Alarm) return;
            Alarm = false;
            Changed?.Invoke();
        }

        // CLOSE 인 동안 뽑기 상자 줍기를 막는다.
        public static bool BlocksPickup(int dropId, out string why)
        {
            why = null;
            if (Enabled) return false;
            var gd = RanGroundDrops.Instance;
            if (gd == null || !gd.IsQuestionBox(dropId)) return false;
            why = RanGameText.Get("QBOX_OPTION_DISABLE_MSG");
            return true;
        }
    }
}
