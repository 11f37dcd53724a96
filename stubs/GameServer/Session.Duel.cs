// Stands in for the game server that the client talks to. It is NOT the real game server.
// Session.Duel.cs: a duel between two players (CONFRONT_*) and the PK mode switch (PK_MODE_REQ), as
// RanPvpClient reads the answers.
using System;
using System.Linq;
using System.Threading.Tasks;
using RanUnityClient.Network;

namespace GameServer
{
    public sealed partial class Session
    {
        private const int ConfrontAgree = 1, ConfrontRefuse = 2, ConfrontFail = 0, ConfrontAlreadyMe = 7, ConfrontAlreadyTar = 8;
        private const int EndWin = 1, EndLoss = 2, EndDisWin = 5, EndDisLoss = 6;
        private const float DuelRadius = 140f;           // RanPvpClient.ConfrontBoundRadius for a one-to-one duel
        private const int DuelCountdownSeconds = 5;

        /// <summary>The duel this session is in: the other side, the centre and whether the bound holds.</summary>
        private sealed class Duel
        {
            public Session Other;
            public float X, Y, Z;
            public bool Bound;
            public bool Fighting;                         // after the countdown
        }

        private Duel duel;
        private (Session from, int type, byte[] option)? duelAsk;

        /// <summary>9568 to this side: i32 type, i32 the other, i32 answer, f32 seconds.</summary>
        private void ConfrontFb(int type, int other, int fb, string note) =>
            Send(NetMsgType.NET_MSG_CONFRONT_FB, new Pw().I32(type).I32(other).I32(fb).F32(0f), note);

        /// <summary>9565 i32 type, i32 target, 11-byte option → 9566 to the target: i32 type, i32 asker, i32 name
        /// length, the name, the option; 9568 to the asker when the target is missing or in a duel.</summary>
        [Handles(NetMsgType.NET_MSG_CONFRONT_REQ)]
        private void OnConfrontRequest(byte[] p)
        {
            var r = new Pr(p);
            int type = r.I32(), target = r.I32();
            byte[] option = r.Left >= 11 ? r.Bytes(11) : new byte[11];
            Session t = Near(InWorldByChaNum(target));
            if (t == null || t == this) { ConfrontFb(type, target, ConfrontFail, "duel: no such player"); return; }
            if (duel != null) { ConfrontFb(type, target, ConfrontAlreadyMe, "duel: already in one"); return; }
            if (t.duel != null) { ConfrontFb(type, target, ConfrontAlreadyTar, "duel: the target is in one"); return; }
            t.duelAsk = (this, type, option);
            byte[] name = System.Text.Encoding.UTF8.GetBytes(ch.Name);
            t.Send(NetMsgType.NET_MSG_CONFRONT_TAR, new Pw().I32(type).I32(ch.ChaNum).I32(name.Length).Raw(name).Raw(option), $"duel asked by '{ch.Name}'");
        }

        /// <summary>9567 i32 type, i32 asker, i32 answer (1 yes, 2 no) → no: 9568 refuse to the asker; yes: 9569
        /// to both (type, the other, centre x y z, u8 bound, u16 recover, 8 bytes, i32 name length, the other's
        /// name), then 9570 to both after the countdown.</summary>
        [Handles(NetMsgType.NET_MSG_CONFRONT_ANS)]
        private void OnConfrontAnswer(byte[] p)
        {
            var r = new Pr(p);
            int type = r.I32(), from = r.I32(), fb = r.I32();
            var ask = duelAsk;
            duelAsk = null;
            if (ask == null || ask.Value.from.ch == null || ask.Value.from.ch.ChaNum != from || !ask.Value.from.inWorld) return;
            Session m = ask.Value.from;
            if (fb != ConfrontAgree)
            {
                m.ConfrontFb(type, ch.ChaNum, ConfrontRefuse, $"duel refused by '{ch.Name}'");
                return;
            }
            if (duel != null || m.duel != null) { m.ConfrontFb(type, ch.ChaNum, ConfrontAlreadyTar, "duel: already in one"); return; }
            byte[] option = ask.Value.option;
            bool bound = option[0] != 0;
            ushort recover = BitConverter.ToUInt16(option, 1);
            float x = (ch.X + m.ch.X) / 2, y = (ch.Y + m.ch.Y) / 2, z = (ch.Z + m.ch.Z) / 2;
            duel = new Duel { Other = m, X = x, Y = y, Z = z, Bound = bound };
            m.duel = new Duel { Other = this, X = x, Y = y, Z = z, Bound = bound };
            foreach (Session s in new[] { this, m })
            {
                byte[] name = System.Text.Encoding.UTF8.GetBytes(s.duel.Other.ch.Name);
                s.Send(NetMsgType.NET_MSG_CONFRONT_START, new Pw().I32(type).I32(s.duel.Other.ch.ChaNum).F32(x).F32(y).F32(z)
                    .U8(bound ? 1 : 0).U16(recover).Raw(new byte[8]).I32(name.Length).Raw(name), $"duel with '{s.duel.Other.ch.Name}'");
            }
            Duel mine = duel;
            _ = Task.Run(async () =>
            {
                await Task.Delay(TimeSpan.FromSeconds(DuelCountdownSeconds));
                Log("   duel countdown over");
                lock (Store.Lock)
                {
                    if (duel != mine) return;
                    duel.Fighting = m.duel.Fighting = true;
                    Send(NetMsgType.NET_MSG_CONFRONT_FIGHT, new Pw(), "fight");
                    m.Send(NetMsgType.NET_MSG_CONFRONT_FIGHT, new Pw(), "fight");
                }
            });
        }

        /// <summary>Called on each move: a duellist who steps out of a bound duel's circle loses it (9571 i32
        /// 6 to that side, 5 to the other; 9572 i32 chaNum, i32 end to everyone in the world for each).</summary>
        private void DuelMoved()
        {
            if (duel == null || !duel.Bound) return;
            float dx = ch.X - duel.X, dz = ch.Z - duel.Z;
            if (dx * dx + dz * dz <= DuelRadius * DuelRadius) return;
            Session o = duel.Other;
            duel = null;
            o.duel = null;
            Send(NetMsgType.NET_MSG_CONFRONT_END, new Pw().I32(EndDisLoss), "duel lost: out of the circle");
            o.Send(NetMsgType.NET_MSG_CONFRONT_END, new Pw().I32(EndDisWin), "duel won: the other left the circle");
            ToWorld(NetMsgType.NET_MSG_CONFRONT_END_BRD, new Pw().I32(ch.ChaNum).I32(EndDisLoss));
            ToWorld(NetMsgType.NET_MSG_CONFRONT_END_BRD, new Pw().I32(o.ch.ChaNum).I32(EndDisWin));
        }

        /// <summary>A blow on the duel's other side once the fight is on: less the other's Stm / 2, at least 1;
        /// PVP_DAMAGE to everyone as HandlePvpDamage reads it (attacker, victim, damage, hp, maxHp, u8 critical, u8 0,
        /// i32 the attacker's school) and PLAYER_VITALS to the victim. At 0 HP the duel ends: 9571 1 to the winner, 2 to
        /// the loser, 9572 for each to everyone; a duel kills nobody: the loser is back at 1 HP. False when the
        /// target is no duel's other side.</summary>
        private bool DuelHit(int target, int damage, bool critical)
        {
            if (duel == null || !duel.Fighting || duel.Other.ch.ChaNum != target) return false;
            Session o = duel.Other;
            Character v = o.ch;
            damage = Math.Max(1, damage - v.Stats[Stm] / 2);
            v.Hp = Math.Max(0, v.Hp - damage);
            ToWorld(NetMsgType.NET_MSG_PVP_DAMAGE, new Pw().I32(ch.ChaNum).I32(v.ChaNum).I32(damage).I32(v.Hp).I32(v.MaxHp)
                .U8(critical ? 1 : 0).U8(0).I32(ch.School), $"'{ch.Name}' hits '{v.Name}' for {damage}: {v.Hp}/{v.MaxHp}");
            o.Send(NetMsgType.NET_MSG_PLAYER_VITALS, new Pw().I32(v.ChaNum).I32(v.Hp).I32(v.MaxHp).I32(0), $"HP {v.Hp}/{v.MaxHp}");
            if (v.Hp > 0) { Store.Save(); return true; }
            duel = null;
            o.duel = null;
            Send(NetMsgType.NET_MSG_CONFRONT_END, new Pw().I32(EndWin), $"duel won: '{v.Name}' fell");
            o.Send(NetMsgType.NET_MSG_CONFRONT_END, new Pw().I32(EndLoss), "duel lost: fell");
            ToWorld(NetMsgType.NET_MSG_CONFRONT_END_BRD, new Pw().I32(ch.ChaNum).I32(EndWin));
            ToWorld(NetMsgType.NET_MSG_CONFRONT_END_BRD, new Pw().I32(v.ChaNum).I32(EndLoss));
            v.Hp = 1;
            Store.Save();
            ToWorld(NetMsgType.NET_MSG_PLAYER_VITALS, new Pw().I32(v.ChaNum).I32(v.Hp).I32(v.MaxHp).I32(0), $"'{v.Name}' back at 1 HP");
            return true;
        }

        /// <summary>9550 u8 on, u8 filter → 9551 u8 on, i32 reason 0.</summary>
        [Handles(NetMsgType.NET_MSG_PK_MODE_REQ)]
        private void OnPkMode(byte[] p)
        {
            bool on = new Pr(p).U8() != 0;
            Send(NetMsgType.NET_MSG_PK_MODE_FB, new Pw().U8(on ? 1 : 0).I32(0), $"PK mode {(on ? "on" : "off")}");
        }
    }
}
