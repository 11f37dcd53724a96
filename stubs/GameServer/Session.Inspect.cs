// Stands in for the game server that the client talks to. It is NOT the real game server.
// Session.Inspect.cs: looking at another player's character and gear: the info view (envelope 4977-4980,
// 4983), the refer request (9702 → 9703/9705) and the inspect privacy switch (9704).
using System;
using System.Linq;
using System.Text;
using RanUnityClient.Network;

namespace GameServer
{
    public sealed partial class Session
    {
        private const ushort InfoReqGaea = 4977, InfoReqCharId = 4978, InfoReqName = 4979, InfoFb = 4980, InfoPrivateStats = 4983;
        private const int InfoFail = 0, InfoInvalidTarget = 1, InfoWear = 3;
        private const byte ReferSuccess = 0, ReferLogout = 1, ReferPrivate = 2;

        private bool inspectAllowed = true;     // 9704: others may look at this character's gear
        private bool privateStats;              // 4983: the info view shows this character's stats as private

        /// <summary>9704 u8 (1 = others may look).</summary>
        [Handles(NetMsgType.NET_MSG_REFER_CHAR_PUBLIC)]
        private void OnInspectPublic(byte[] p)
        {
            inspectAllowed = new Pr(p).U8() != 0;
            Log($"   inspect {(inspectAllowed ? "allowed" : "private")}");
        }

        /// <summary>Envelope 4983 i32 (1 = stats private).</summary>
        [Envelope(InfoPrivateStats)]
        private void OnInfoPrivateStats(byte[] p)
        {
            var r = new Pr(p, 2);
            privateStats = r.I32() != 0;
        }

        /// <summary>The worn items of the core record as (slot, mid, sid): head 0, upper 1, lower 2, foot 4, right hand 5.</summary>
        private static (int slot, int mid, int sid)[] Worn(Character c) =>
            new[] { (0, c.HeadMid, c.HeadSid), (1, c.UpperMid, c.UpperSid), (2, c.LowerMid, c.LowerSid), (4, c.FootMid, c.FootSid), (5, c.WeaponMid, c.WeaponSid) }
                .Where(w => w.Item3 >= 0).ToArray();

        /// <summary>Envelope 4977 u32 gaea id / 4978 u32 character id / 4979 str32 name → 9778 u16 4980, i32 status,
        /// and with status 3 the character as Ep7CharInfoViewWindow.Read reads it (its club, badge, and what its combat
        /// sheet says); status 1 when the target is not in the world or keeps its gear private.</summary>
        [Envelope(InfoReqGaea)]
        [Envelope(InfoReqCharId)]
        [Envelope(InfoReqName)]
        private void OnInfoRequest(byte[] p)
        {
            var r = new Pr(p);
            ushort inner = r.U16();
            Session t = Near(inner == InfoReqName ? InWorldByName(r.Str32()) : InWorldByChaNum((int)r.U32()));
            if (t == null || !t.inspectAllowed)
            {
                Send(NetMsgType.NET_MSG_EP1_ENVELOPE_SC, new Pw().U16(InfoFb).I32(InfoInvalidTarget), t == null ? "info: no such player" : $"info: '{t.ch.Name}' is private");
                return;
            }
            Character c = t.ch;
            byte[] name = Encoding.UTF8.GetBytes(c.Name);
            int[] sheet = t.CombatSheet();
            var w = new Pw().U16(InfoFb).I32(InfoWear)
                .I32(c.ChaNum).I32(c.ChaNum).I32(name.Length).Raw(name)
                .I32(1 << c.Class).U16(c.School).U16(c.Hair).U16(c.HairColor).U16(c.Face).U16(c.Level).U16(0)
                .Str32(Clubs.Of(c.ChaNum)?.Name ?? "")
                .U16(sheet[0]).U16(sheet[1]).U16(c.MaxHp).U16(c.MaxMp).U16(c.MaxSp);
            var worn = Worn(c);
            w.U8(worn.Length);
            foreach (var (slot, mid, sid) in worn)
                w.U8(slot).I32(mid).I32(sid).I32(1).I64(0).U8(0).U8(0).U8(0).Raw(new byte[5]).I64(0).U8(0).U8(0);
            for (int i = 15; i <= 20; i++) w.U16(sheet[i]);                       // Pow, Str, Spi, Dex, Int, Sta
            for (int i = 5; i <= 12; i++) w.U16(sheet[i]);                        // three powers, five resistances
            w.I32(sheet[2]).I32(sheet[3]).I32(sheet[4])                            // defence, hit, avoid
             .U8(0).U8(t.privateStats ? 1 : 0)
             .Str32(c.Badge)
             .F32(1f);
            Send(NetMsgType.NET_MSG_EP1_ENVELOPE_SC, w, $"info of '{c.Name}'");
        }

        /// <summary>9702 i32 chaNum → 9703 as HandleReferCharInfo reads it (chaNum, i32 name length, name, level,
        /// class, school, sex, six stats, max HP/MP/SP, defence, three powers (by its combat sheet), then up to 4 worn rows of mid, sid,
        /// u8 grade); 9705 (i32 chaNum, u8 result) when logged out or private.</summary>
        [Handles(NetMsgType.NET_MSG_REFER_CHAR_REQ)]
        private void OnReferChar(byte[] p)
        {
            int target = new Pr(p).I32();
            Session t = Near(InWorldByChaNum(target));
            if (t == null || !t.inspectAllowed)
            {
                Send(NetMsgType.NET_MSG_REFER_CHAR_FB, new Pw().I32(target).U8(t == null ? ReferLogout : ReferPrivate), "refer refused");
                return;
            }
            Character c = t.ch;
            byte[] name = Encoding.UTF8.GetBytes(c.Name);
            int[] sheet = t.CombatSheet();
            var w = new Pw().I32(c.ChaNum).I32(name.Length).Raw(name).I32(c.Level).I32(c.Class).I32(c.School).I32(c.Sex);
            for (int i = 15; i <= 20; i++) w.I32(sheet[i]);
            w.I32(c.MaxHp).I32(c.MaxMp).I32(c.MaxSp).I32(sheet[2]).I32(sheet[5]).I32(sheet[6]).I32(sheet[7]);
            foreach (var (_, mid, sid) in Worn(c).Take(4)) w.I32(mid).I32(sid).U8(0);
            Send(NetMsgType.NET_MSG_REFER_CHAR_INFO, w, $"refer '{c.Name}'");
        }
    

        /// <summary>9982 i32 name length, the name → 9983 i32 name length, the name, u8 found, then fifteen i32 as the
        /// parser hands them to RemotePlayer.Look: sex, class, face, hair, hair colour, the (mid, sid) pairs of upper,
        /// lower, foot and weapon, head mid and sid.</summary>
        [Handles(NetMsgType.NET_MSG_CHAR_LOOK_REQ)]
        private void OnCharLook(byte[] p)
        {
            var r = new Pr(p);
            int n = r.I32();
            string name = Encoding.UTF8.GetString(r.Bytes(Math.Clamp(n, 0, r.Left)));
            Character c = Store.FindCharacter(name);
            byte[] nb = Encoding.UTF8.GetBytes(name);
            var w = new Pw().I32(nb.Length).Raw(nb).U8(c != null ? 1 : 0);
            if (c != null)
                w.I32(c.Sex).I32(c.Class).I32(c.Face).I32(c.Hair).I32(c.HairColor)
                 .I32(c.UpperMid).I32(c.UpperSid).I32(c.LowerMid).I32(c.LowerSid).I32(c.FootMid).I32(c.FootSid).I32(c.WeaponMid).I32(c.WeaponSid)
                 .I32(c.HeadMid).I32(c.HeadSid);
            Send(NetMsgType.NET_MSG_CHAR_LOOK_FB, w, c != null ? $"look of '{c.Name}'" : $"no character '{name}'");
        }
    }
}
