// Stands in for the game server that the client talks to. It is NOT the real game server.
// Session.Lobby.cs: the account's PIN and mail, and the lobby's user panel (Ep1UserPanel's envelope requests):
// each answered from the account held, each change kept, a wrong old value refused.
using System;
using System.Linq;
using System.Security.Cryptography;
using RanUnityClient.Network;

namespace GameServer
{
    public sealed partial class Account
    {
        /// <summary>The second password's hash (the account's salt), or null when none was set.</summary>
        public string PinHash { get; set; }
        public string Email { get; set; } = "";
        public int GameTimeMinutes { get; set; }
        /// <summary>Seconds in the world not yet a whole minute of GameTimeMinutes.</summary>
        public int GameTimeSeconds { get; set; }
    }

    public sealed partial class Session
    {
        // Ep1UserPanel's requests (each body: the confirmation code, then the page's strings); each is answered on its
        // id + 1, the info request on its own id.
        private const ushort InfoReq = 2054, EmailReq = 2109, PinReq = 2111, TopUpReq = 2113, GameTimeReq = 2117, PassReq = 2119,
                             ResetPassReq = 2121, ResetPass2Req = 2123, ResetPinReq = 2125;
        private const int MinutesPerPoint = 120;
        private Account resetting;   // the account whose password reset passed its first step on this link

        /// <summary>The time since the character came into the world (worldSince, Session.Progress.cs) is added to the
        /// account's play time at each leaving of a map (LeaveMap); LeaveWorld saves it.</summary>
        private void PlayTimeLeave()
        {
            int s = account.GameTimeSeconds + (int)(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - worldSince);
            account.GameTimeMinutes += s / 60;
            account.GameTimeSeconds = s % 60;
        }

        /// <summary>The registration form's PIN and mail are kept; 6 is the form's "made".</summary>
        private static int Registered(Account a, string pin, string mail)
        {
            if (pin.Length > 0) a.PinHash = Store.Hash(a.Salt, Store.WirePassword(pin));
            a.Email = mail;
            Store.Save();
            return 6;
        }

        private static bool PinMatches(Account a, string pin) => a.PinHash != null && a.PinHash == Store.Hash(a.Salt, Store.WirePassword(pin));

        /// <summary>The secret that authorises a change: the PIN where the account has one, else its password.</summary>
        private bool CheckSecret(byte[] wire) =>
            account.PinHash != null ? wire != null && account.PinHash == Store.Hash(account.Salt, wire) : Store.CheckPassword(account, wire);
        private bool CheckSecret(string s) => CheckSecret(Store.WirePassword(s));
        private bool PasswordIs(string s) => Store.CheckPassword(account, Store.WirePassword(s));

        /// <summary>A panel request's strings, past the inner id and the confirmation code the panel showed.</summary>
        private static Pr Form(byte[] p)
        {
            var r = new Pr(p, 2);
            r.Str32();
            return r;
        }

        private void Answer(ushort req, bool ok, string why, string extra = null)
        {
            var w = new Pw().U16(req + 1).U16(ok ? 0 : 1);
            if (extra != null) w.Str32(extra);
            Send(NetMsgType.NET_MSG_EP1_ENVELOPE_SC, w, $"user panel {req}: {(ok ? "done" : "refused")} ({why})");
            if (ok) Store.Save();
        }

        /// <summary>2054 → u32 user points (the mall's, real and locked), u32 battle points (the wars' scores of the account's
        /// characters), u32 play minutes, str32 mail, u16 slots left, i32 PIN mode.</summary>
        [Envelope(InfoReq, Lobby = true)]
        private void OnUserInfo(byte[] p)
        {
            int battle = Wars.All.Sum(w => w.Fighters.Where(f => account.Characters.Any(c => c.ChaNum == f.Key)).Sum(f => f.Value.Score));
            Send(NetMsgType.NET_MSG_EP1_ENVELOPE_SC, new Pw().U16(InfoReq).I32((int)(account.RealPoints + account.LockedPoints)).I32(battle).I32(account.GameTimeMinutes)
                .Str32(account.Email).U16(Slots - account.Characters.Count).I32(account.PinHash != null ? 1 : 0), "user info");
        }

        /// <summary>2119: old password, new password, PIN (the password where there is none).</summary>
        [Envelope(PassReq, Lobby = true)]
        private void OnChangePassword(byte[] p)
        {
            var r = Form(p);
            string old = r.Str32(), pass = r.Str32(), pin = r.Str32();
            bool ok = PasswordIs(old) && CheckSecret(pin);
            if (ok) account.PassHash = Store.Hash(account.Salt, Store.WirePassword(pass));
            Answer(PassReq, ok, ok ? "password changed" : "wrong old password or PIN");
        }

        /// <summary>2111: old PIN (the password where there is none), password, new PIN.</summary>
        [Envelope(PinReq, Lobby = true)]
        private void OnChangePin(byte[] p)
        {
            var r = Form(p);
            string old = r.Str32(), pass = r.Str32(), pin = r.Str32();
            bool ok = CheckSecret(old) && PasswordIs(pass);
            if (ok) account.PinHash = Store.Hash(account.Salt, Store.WirePassword(pin));
            Answer(PinReq, ok, ok ? "PIN changed" : "wrong old PIN or password");
        }

        /// <summary>2109: password, PIN, new mail.</summary>
        [Envelope(EmailReq, Lobby = true)]
        private void OnChangeEmail(byte[] p)
        {
            var r = Form(p);
            string pass = r.Str32(), pin = r.Str32(), mail = r.Str32();
            bool ok = PasswordIs(pass) && CheckSecret(pin);
            if (ok) account.Email = mail;
            Answer(EmailReq, ok, ok ? $"mail now {mail}" : "wrong password or PIN");
        }

        /// <summary>2113: card code, an empty string. A cash card is paid for with real money: done only where the billing
        /// stand-in says the code was paid, which it never does.</summary>
        [Envelope(TopUpReq, Lobby = true)]
        private void OnTopUpCard(byte[] p)
        {
            string code = Form(p).Str32().Trim();
            bool paid = Billing.IsPaid(code);
            Answer(TopUpReq, paid, $"card '{code}': {(paid ? "paid" : "billing stand-in: unpaid")}");
        }

        /// <summary>2117: play time turns into points (locked mall points), 120 minutes a point; refused under 120.</summary>
        [Envelope(GameTimeReq, Lobby = true)]
        private void OnConvertGameTime(byte[] p)
        {
            bool ok = account.GameTimeMinutes >= MinutesPerPoint;
            if (ok)
            {
                account.LockedPoints += account.GameTimeMinutes / MinutesPerPoint;
                account.GameTimeMinutes %= MinutesPerPoint;
            }
            Answer(GameTimeReq, ok, ok ? "play time converted" : $"{account.GameTimeMinutes} minutes played");
        }

        /// <summary>2121: user id and PIN; the answer carries the id back for the second step.</summary>
        [Envelope(ResetPassReq, Lobby = true)]
        private void OnResetPassword(byte[] p)
        {
            var r = Form(p);
            Account a = Store.Find(r.Str32());
            resetting = a != null && PinMatches(a, r.Str32()) ? a : null;
            Answer(ResetPassReq, resetting != null, resetting != null ? "PIN right" : "no such id or wrong PIN", resetting?.User ?? "");
        }

        /// <summary>2123: new password and PIN, for the account of the first step.</summary>
        [Envelope(ResetPass2Req, Lobby = true)]
        private void OnResetPassword2(byte[] p)
        {
            var r = Form(p);
            string pass = r.Str32();
            bool ok = resetting != null && PinMatches(resetting, r.Str32());
            if (ok) resetting.PassHash = Store.Hash(resetting.Salt, Store.WirePassword(pass));
            Answer(ResetPass2Req, ok, ok ? $"password of '{resetting.User}' reset" : "no first step or wrong PIN");
            resetting = null;
        }

        /// <summary>2125: user id, mail, password; a new PIN is drawn and sent back.</summary>
        [Envelope(ResetPinReq, Lobby = true)]
        private void OnResetPin(byte[] p)
        {
            var r = Form(p);
            Account a = Store.Find(r.Str32());
            string mail = r.Str32(), pass = r.Str32();
            bool ok = a != null && string.Equals(a.Email, mail, StringComparison.OrdinalIgnoreCase) && Store.CheckPassword(a, Store.WirePassword(pass));
            string pin = null;
            if (ok)
            {
                do pin = RandomNumberGenerator.GetInt32(1000, 10000).ToString(); while (pin[1] == pin[0] && pin[2] == pin[0] && pin[3] == pin[0]);
                a.PinHash = Store.Hash(a.Salt, Store.WirePassword(pin));
            }
            Answer(ResetPinReq, ok, ok ? "new PIN drawn" : "no such id, or wrong mail or password", pin ?? "");
        }
    }
}
