/*
 * Tracks the local player's PK and PvP state from server messages and supplies the client-side
 * attack filter. Handle is the entry point: it sends each PK, bright, damage, combo and confront
 * message to a private handler that parses the byte payload, updates shared static state (PK mode,
 * hostile marks, bright points, cached remote HP, the duel and the team rosters) and raises events
 * for the UI. CanAttack reads that state together with map flags and the war, club, party and
 * arena clients to decide whether a remote player may be targeted. Outgoing requests go through
 * Send, and OnMapChanged and ClearSession reset the per-map and per-session state.
 */
using System;
using System.Collections.Generic;
using RanUnityClient.Network;
using RanUnityClient.Ep1;
using RanUnityClient.UI.Hud;
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>PK / PvP layer — NET_MSG PK/PvP messages.
    /// • PK mode (private): own flag on the Status panel + the target filter in
    ///   <see cref="CanAttack"/>, so basic / skills / item throws only hit
    ///   players while it is on and "people" in field/town.
    /// • Hostile: a red mark fed by per‑player adds/dels.
    /// • Bright points + alive‑count (FFA).
    /// • PVP damage: floating number + a play‑style effect on the target;
    ///   remote HP is cached.</summary>
    public static class RanPvpClient
    {
        /// <summary>
        /// Confront feedback codes: SendConfrontAnswer sends FbAgree or FbRefuse, and FbText turns
        /// a received code, FbVehicle among them, into a chat line.
        /// </summary>
        public const int FbAgree = 1;
        public const int FbRefuse = 2;
        public const int FbVehicle = 15;
        /// <summary>
        /// Confront end codes read from NET_MSG_CONFRONT_END and _END_BRD; EndText maps them to
        /// game text, and any value without a case, such as 0, 8, 9 or anything above 16, falls to
        /// EMCONFRONT_END_FAIL.
        /// </summary>
        public const int EndFail = 0;
        public const int EndWin = 1;
        public const int EndLoss = 2;
        public const int EndTime = 3;
        public const int EndMoveMap = 4;
        public const int EndDisWin = 5;
        public const int EndDisLoss = 6;
        public const int EndParty = 7;
        public const int EndNotWin = 10;
        public const int EndPWin = 11;
        public const int EndPLoss = 12;
        public const int EndPTime = 13;
        public const int EndCWin = 14;
        public const int EndCLoss = 15;
        public const int EndCTime = 16;
        /// <summary>
        /// Delay in seconds handed to StandUpAfter for each character named in a confront end
        /// broadcast.
        /// </summary>
        public const float DownAfterDuelSeconds = 2.5f;
        /// <summary>
        /// Added to Time.time when a confront starts to give DuelEndAt, so 1800 s puts the end 30
        /// minutes after the start frame.
        /// </summary>
        public const float ConfrontSeconds = 1800f;
        /// <summary>
        /// Boundary radius for confront types other than 2 and 3; types 2 and 3 use 250 and 350 in
        /// HandleConfrontStart.
        /// </summary>
        public const float ConfrontBoundRadius = 140f;

        /// <summary>
        /// Set only from NET_MSG_PK_MODE_FB and cleared locally on a map change; it is the last
        /// rule CanAttack falls back to.
        /// </summary>
        public static bool PkMode { get; private set; }

        /// <summary>PK alliance filter (bit 1 = club, bit 2 = school). The
        /// getter reports no filter; the setter stores the choice under
        /// 'Ran_Opt_PkFilter'.</summary>
        public static int PkFilter
        {
            get { return 0; }
            // The value is masked with 3, so only the club (1) and school (2) bits are stored; a
            // PlayerPrefs exception is swallowed and the choice is simply not kept.
            set { try { UnityEngine.PlayerPrefs.SetInt("Ran_Opt_PkFilter", value & 3); UnityEngine.PlayerPrefs.Save(); } catch { } }
        }
        /// <summary>
        /// Int at offset 1 of PK_MODE_FB; a nonzero reason raises PkModeChanged even when the mode
        /// itself did not flip.
        /// </summary>
        public static int PkModeReason { get; private set; }             // PEACE_FLAG mirror
        /// <summary>
        /// Set by NET_MSG_BRIGHT_UPDATE, and by NET_MSG_BRIGHT_BRD when the broadcast is for the
        /// local character.
        /// </summary>
        public static int BrightPoint { get; private set; }
        /// <summary>
        /// Replaced by each NET_MSG_LIVING_UPDATE and reset to 0 by ClearSession.
        /// </summary>
        public static int Living { get; private set; }                   // FFA alive count
        /// <summary>
        /// Set by NET_MSG_SCHOOL_FREE_PK_STATE; while on, CanAttack lets enemy schools fight in PK
        /// zones without PK mode.
        /// </summary>
        public static bool SchoolFreePk { get; private set; }            // CTF/Tyranny whole-school free PK window active
        public static event Action PkModeChanged;
        public static event Action BrightChanged;
        /// <summary>
        /// Carries the character number; raised for hostile adds and removals and also for bright
        /// broadcasts so the mark over that player is redrawn.
        /// </summary>
        public static event Action<int> HostileChanged;

        // chaNum → bad/normal red
        private sealed class Hostile { public bool Bad; public float Until; public string Name; }
        /// <summary>
        /// Keyed by character number. Until is an absolute Time.time, or 0 when the add carried no
        /// positive lifetime.
        /// </summary>
        private static readonly Dictionary<int, Hostile> hostiles = new Dictionary<int, Hostile>();
        /// <summary>
        /// Bright values from broadcasts; cleared on every map change.
        /// </summary>
        private static readonly Dictionary<int, int> brightOf = new Dictionary<int, int>();              // chaNum → bright
        /// <summary>
        /// Filled by SetRemoteHp and HandlePvpDamage, cleared on a map change and per character
        /// when a confront end broadcast names them.
        /// </summary>
        private static readonly Dictionary<int, (int hp, int max)> remoteHp =
            new Dictionary<int, (int hp, int max)>();

        /// <summary>Remote character's last known HP (vitals snapshots, adds
        /// and PVP_DAMAGE) — null = unknown.</summary>
        public static void SetRemoteHp(int chaNum, int hp, int maxHp)
        {
            // Zero character numbers, the local character and a max HP of zero or less are not
            // cached here.
            if (chaNum == 0 || chaNum == GameSession.ChaNum || maxHp <= 0) return;
            remoteHp[chaNum] = (hp, maxHp);
        }
        public static void ClearRemoteHp(int chaNum) { remoteHp.Remove(chaNum); }

        // ---- PvpDamaged ------------------------------------------------
        /// <summary>Hit landed: attacker, target, amount, target hp/maxhp
        /// after, IsFightingConflict, the damage style (1 / 3 = over-time)
        /// and the last field of the message.</summary>
        public static event Action<int, int, int, int, int, bool, int, int> PvpDamaged;

        // ---- combo streak ----------------------------------------------
        /// <summary>Streak text beside a player (empty = worn off). Name
        /// comes from the PK combo table.</summary>
        public static event Action<int, string> StreakChanged;

        /// <summary>
        /// Presence in the table is enough; the stored Until time is not consulted here.
        /// </summary>
        public static bool IsHostile(int chaNum) => hostiles.ContainsKey(chaNum);
        /// <summary>
        /// Characters with no broadcast yet report 0.
        /// </summary>
        public static int BrightOf(int chaNum) => brightOf.TryGetValue(chaNum, out int b) ? b : 0;
        /// <summary>
        /// Returns null rather than a zero pair, so a caller can tell "unknown" from "0 HP".
        /// </summary>
        public static (int hp, int max)? RemoteHpOf(int chaNum) =>
            remoteHp.TryGetValue(chaNum, out var v) ? v : ((int, int)?)null;

        // ---- @pk — CONFRONT= duel ---------------------------------------
        public static float DuelRadius { get; private set; }
        /// <summary>
        /// Set by the confront start frame and reset to 0 by ClearDuel; while nonzero, CanAttack
        /// allows only the duel opponent or the enemy team.
        /// </summary>
        public static int DuelPartner { get; private set; }              // 0 = no duel
        public static string DuelPartnerName { get; private set; }
        /// <summary>
        /// Stays false from the start frame until NET_MSG_CONFRONT_FIGHT arrives.
        /// </summary>
        public static bool DuelFighting { get; private set; }            // false = 5 s countdown
        /// <summary>
        /// ushort read at offset 21 of the start frame.
        /// </summary>
        public static int DuelRecoverLimit { get; private set; }         // 65535 = no cap
        /// <summary>
        /// True only after the fight frame, not during the countdown.
        /// </summary>
        public static bool DuelActive => DuelPartner != 0 && DuelFighting;
        public static Vector3 DuelCenter { get; private set; }
        public static bool DuelBound { get; private set; }              // FLAG_CONFRONT_BOUND
        /// <summary>
        /// Set to start + 5 s as the expected fight time, then overwritten with the real time when
        /// the fight frame arrives.
        /// </summary>
        public static float DuelFightAt { get; private set; }            // Time.time of fight start
        public static float DuelEndAt { get; private set; }              // start + 1800
        public static event Action<int, string> DuelAsked;              // (reqChaNum, req name)
        public static event Action<int, int, float> DuelFb;             // (fb, chaNum, seconds)
        public static event Action DuelStarted, DuelFightBegun;
        public static event Action<int> DuelEnded;

        // ---- Duel customization — Confront option ----------------------
        // Sent on request: bRE_HP, nRecoverType (0 No-recover / 1 20 % / 3 50 %)
        // and fRecoverRate (100 / 80 / 70 %) for the requester's and the
        // target's state.
        public struct ConftOption
        {
            /// <summary>
            /// Packed as 11 bytes with no padding: Bound as one byte at 0, Recover as a ushort at
            /// 1, HpRate as a float at 3 and TarHpRate as a float at 7.
            /// </summary>
            public bool Bound;
            public ushort Recover; public float HpRate, TarHpRate;
            public static ConftOption Default => new ConftOption
            { Bound = true, Recover = 0, HpRate = 1f, TarHpRate = 1f };
            /// <summary>
            /// The caller must leave 11 bytes from at; BitConverter writes in the machine's byte
            /// order, so Read must use the same layout.
            /// </summary>
            public void Write(byte[] b, int at)
            {
                b[at] = (byte)(Bound ? 1 : 0);
                BitConverter.GetBytes(Recover).CopyTo(b, at + 1);
                BitConverter.GetBytes(HpRate).CopyTo(b, at + 3);
                BitConverter.GetBytes(TarHpRate).CopyTo(b, at + 7);
            }
            /// <summary>
            /// Mirror of Write; any nonzero first byte counts as Bound.
            /// </summary>
            public static ConftOption Read(byte[] b, int at) => new ConftOption
            { Bound = b[at] != 0, Recover = BitConverter.ToUInt16(b, at + 1),
              HpRate = BitConverter.ToSingle(b, at + 3), TarHpRate = BitConverter.ToSingle(b, at + 7) };
        }
        /// <summary>
        /// Character that sent the last NET_MSG_CONFRONT_TAR; reset to 0 once an answer is sent or
        /// a confront starts, which makes later answers use type 1 and the short form.
        /// </summary>
        private static int pendingAskFrom;
        private static int pendingAskType;                              // CONFRONT_TYPE
        /// <summary>
        /// True when the request carried 11 option bytes after the name; decides whether the answer
        /// echoes the option.
        /// </summary>
        private static bool pendingAskHasOption;
        /// <summary>Option the challenger sent with the pending request
        /// (defaults when none arrived).</summary>
        public static ConftOption PendingAskOption { get; private set; }
        public static int PendingAskType => pendingAskType;

        /// <summary>Last settings the player chose to REQUEST so the window
        /// opens with them.</summary>
        const string PrefConftRecover = "Ep1_ConftRecover";
        const string PrefConftHp = "Ep1_ConftHpRate";
        const string PrefConftTarHp = "Ep1_ConftTarHpRate";
        /// <summary>
        /// Allowed values for the duel window: SavedRequestOption keeps a stored setting only when
        /// it matches an entry exactly, otherwise it uses the first entry.
        /// </summary>
        public static readonly ushort[] ConftRecoverTypes = { 0, 1, 3 };
        public static readonly float[] ConftStateTypes = { 1f, 0.8f, 0.7f };
        /// <summary>
        /// Reading validates the stored values, for example a stored recover type of 2 is not in
        /// {0, 1, 3} and reads back as 0, and a stored rate of 0.75 reads back as 1.
        /// </summary>
        public static ConftOption SavedRequestOption
        {
            get
            {
                ConftOption o = ConftOption.Default;
                int type = UnityEngine.PlayerPrefs.GetInt(PrefConftRecover, 0);
                o.Recover = Array.IndexOf(ConftRecoverTypes, (ushort)type) >= 0 ? (ushort)type : ConftRecoverTypes[0];
                float hp = UnityEngine.PlayerPrefs.GetFloat(PrefConftHp, 1f);
                float tar = UnityEngine.PlayerPrefs.GetFloat(PrefConftTarHp, 1f);
                o.HpRate = Array.IndexOf(ConftStateTypes, hp) >= 0 ? hp : ConftStateTypes[0];
                o.TarHpRate = Array.IndexOf(ConftStateTypes, tar) >= 0 ? tar : ConftStateTypes[0];
                o.Bound = true;          // boundary is always on
                return o;
            }
            set
            {
                // Stored as given; validation happens only when the values are read back.
                UnityEngine.PlayerPrefs.SetInt(PrefConftRecover, value.Recover);
                UnityEngine.PlayerPrefs.SetFloat(PrefConftHp, value.HpRate);
                UnityEngine.PlayerPrefs.SetFloat(PrefConftTarHp, value.TarHpRate);
                UnityEngine.PlayerPrefs.Save();
            }
        }

        // Fallback map lists while the map flags are not loaded.
        private static readonly HashSet<int> PkZoneMaps = new HashSet<int>();
        private static readonly HashSet<int> FullPkMaps = new HashSet<int>();
        private static readonly HashSet<int> SparringMaps = new HashSet<int>();

        private const NetMsgType TeamConfrontStartMsg = NetMsgType.NET_MSG_TEAM_CONFRONT_START;
        private const NetMsgType TeamConfrontMemberOutMsg = NetMsgType.NET_MSG_TEAM_CONFRONT_MEMBER_OUT;

        public static bool IsPkZone(int mapId)
        {
            // Flag bit 2 marks a PK zone; CanAttack uses bit 4 for the PK-all field and
            // IsSparringMap uses bit 16.
            if (RanMapFlags.Loaded) return RanMapFlags.Has(mapId, 2);
            return PkZoneMaps.Contains(mapId);   // warm-boot, flags unknown
        }
        public static float SchoolFreePkEndsAt { get; private set; }

        /// <summary>Inside a war/fort field — the war/opt free-PK rule.</summary>
        public static bool InWarField => RanCtfWarClient.InBattleField
                                         || (Ep1War.Field != null && Ep1War.Field.State == 2)
                                         || (RanClubWarClient.LandIsClubMap && RanClubWarClient.LandBattle)
                                         || (RanCdmClient.OnArena && RanCdmClient.InBattle)
                                         || RanXWarClient.InWar;
        /// <summary>Sparring map (the BRIGHT stat belongs on these).</summary>
        public static bool IsSparringMap(int mapId) =>
            RanMapFlags.Loaded ? RanMapFlags.Has(mapId, 16) : SparringMaps.Contains(mapId);

        /// <summary>Client-side attack rule: duel partner / team enemies,
        /// war and club-battle enemies, CDM arena, hostiles, the PK-all
        /// field, PK zones with channel PK, school free PK or PK mode.
        /// Party mates never. The server re-checks on every hit.</summary>
        public static bool CanAttack(RemotePlayer other)
        {
            // Every rule returns, so the first rule that applies decides and the order of checks
            // below matters.
            if (other == null) return false;
            // Safe zones block the attack.
            if (Ep1Gaps1.SafeZoneBlocksAttack(true, other.ChaNum, other.School))
                return false;
            // @pk duel: ONLY the opponent (or the enemy team).
            if (DuelPartner != 0) return DuelFighting
                && (other.ChaNum == DuelPartner || TeamEnemy.Contains(other.ChaNum));
            // TOWN/SAFE peace wins over PK-everywhere: the PK checkbox still
            // flags the character, but a town tile blocks the attack.
            if (RanMapCatalog.IsPeaceZone(GameSession.MapId)) return false;
            // When Ep7WoePbg gives an answer for this character, it is final.
            if (Ep7WoePbg.TryIsEnemy(other.ChaNum, out bool woePbgEnemy))
                return woePbgEnemy;
            // On that field in state 2, everyone except club mates can be hit.
            if (Ep7CdmNet.OnField && Ep7CdmNet.State == 2) return !RanClubClient.IsClubMate(other.ChaNum);
            // Comes after the duel, peace-zone and two Ep7 checks, so it overrides only the rules
            // below.
            if (RanPartyClient.IsPartyMate(other.ChaNum)) return false;
            // In the CTF battle field the school alone decides.
            if (RanCtfWarClient.InBattleField) return other.School != GameSession.School;
            // A war field asks the field itself (its kinds are Tyranny, School Wars and CTF; a CDM
            // arena is not one of them).
            Ep1War.War war = Ep1War.Field;
            // When any war field is active, IsEnemyOnField decides and none of the later rules are
            // reached.
            if (war != null)
                return Ep1War.IsEnemyOnField(other.School, (uint)other.ChaNum);
            // As with the Ep7 check, an answer from RanXWarClient ends the decision.
            if (RanXWarClient.TryIsEnemy(other.ChaNum, out bool xWarEnemy)) return xWarEnemy;
            // During a club battle on a club map, club and alliance mates are spared and everyone
            // else can be hit.
            if (RanClubWarClient.LandIsClubMap && RanClubWarClient.LandBattle)
                return !RanClubClient.IsClubMate(other.ChaNum) && !RanClubClient.IsAllianceMate(other.ChaNum);
            // In a running CDM arena battle, only club mates are spared.
            if (RanCdmClient.OnArena && RanCdmClient.InBattle) return !RanClubClient.IsClubMate(other.ChaNum);
            // Hostile marks allow the attack on any map and are not subject to the club/school
            // filter below.
            if (IsHostile(other.ChaNum)) return true;
            // club/school filter runs before the PK-mode checks.
            int filter = PkFilter;
            // Bit 1 spares club mates and bit 2 spares the same school, for every rule from here
            // down.
            if ((filter & 1) != 0 && RanClubClient.IsClubMate(other.ChaNum)) return false;
            if ((filter & 2) != 0 && other.School == GameSession.School) return false;
            // PK-ALL field: everyone but club mates.
            if (RanMapFlags.Loaded ? RanMapFlags.Has(GameSession.MapId, 4)
                                   : FullPkMaps.Contains(GameSession.MapId))
                return !RanClubClient.IsClubMate(other.ChaNum);
            // Outside a PK zone no later rule applies, so PK mode alone never allows an attack
            // there.
            if (!IsPkZone(GameSession.MapId)) return false;
            // PK channel: enemy schools may fight.
            if (GameSession.ChannelPk && other.School != GameSession.School) return true;
            // School free PK window: enemy schools may fight without PK mode.
            if (SchoolFreePk && other.School != GameSession.School) return true;
            // Reached only inside a PK zone: same-school players, and enemy schools with no
            // channel PK or free-PK window, need PK mode on.
            return PkMode;
        }

        /// <summary>
        /// Two-byte body: the on flag, then the current filter value as one byte.
        /// </summary>
        public static void SendPkMode(bool on) =>
            Send(NetMsgType.NET_MSG_PK_MODE_REQ, new byte[] { (byte)(on ? 1 : 0), (byte)PkFilter });

        // ---- Duel -------------------------------------------------------
        /// <summary>Challenge a player — normal duel (CONFRONT = 1).</summary>
        public static void SendDuelRequest(int targetChaNum)
        {
            // Type 1 is the one-on-one confront, sent with the last saved option.
            SendConfrontRequest(1, targetChaNum);
        }

        // CONFRONT_TYPE == DIALOGUE_SET_TYPE:
        // WITH = 1, PARTY = 2, CLUB = 3.
        /// <summary>Send a confront request of the given type with the
        /// chosen option, remembering that option.</summary>
        public static void SendConfrontRequest(int type, int targetChaNum, ConftOption option)
        {
            // Saved first, so the next duel window opens with these settings whether or not the
            // request succeeds.
            SavedRequestOption = option;
            // 19 bytes: type int at 0, target int at 4, the 11-byte option at 8.
            byte[] p = new byte[19];
            BitConverter.GetBytes(type).CopyTo(p, 0);
            BitConverter.GetBytes(targetChaNum).CopyTo(p, 4);
            option.Write(p, 8);
            Send(NetMsgType.NET_MSG_CONFRONT_REQ, p);
        }
        /// <summary>
        /// Uses SavedRequestOption, which falls back to the defaults when nothing valid is stored.
        /// </summary>
        public static void SendConfrontRequest(int type, int targetChaNum)
            => SendConfrontRequest(type, targetChaNum, SavedRequestOption);
        /// <summary>Accepter side — FB_AGREE / FB_REFUSE.</summary>
        public static void SendDuelAnswer(int reqChaNum, int fb)
            => SendConfrontAnswer(reqChaNum == pendingAskFrom ? pendingAskType
                : 1, reqChaNum, fb);
        /// <summary>
        /// Body is type at 0, requester at 4 and feedback at 8, 12 bytes; when the pending request
        /// from this requester carried an option, it is echoed at 12 for 23 bytes.
        /// </summary>
        public static void SendConfrontAnswer(int type, int reqChaNum, int fb)
        {
            // The answer carries the received option when one arrived;
            // otherwise the short 12-byte answer is sent.
            bool hasOption = pendingAskHasOption && reqChaNum == pendingAskFrom;
            byte[] p = new byte[hasOption ? 23 : 12];
            BitConverter.GetBytes(type).CopyTo(p, 0);
            BitConverter.GetBytes(reqChaNum).CopyTo(p, 4);
            BitConverter.GetBytes(fb).CopyTo(p, 8);
            if (hasOption) PendingAskOption.Write(p, 12);
            Send(NetMsgType.NET_MSG_CONFRONT_ANS, p);
            // Cleared after sending, so a second answer to the same request goes out in the short
            // form.
            pendingAskFrom = 0; pendingAskHasOption = false;
        }
        public static void SendGiveUp() { }

        private static void Send(NetMsgType type, byte[] body)
        {
            // With no NetworkManager the message is dropped without notice.
            if (NetworkManager.Instance == null) return;
            NetworkManager.Instance.SendData(PacketHandler.CreatePacket((uint)type, body));
        }

        /// <summary>Dispatches the PK / confront messages; false when the
        /// message is not one of them.</summary>
        public static bool Handle(uint msgType, byte[] p)
        {
            // Returns true once a handler has run, even when that handler ignored a short payload;
            // false lets the caller try other handlers.
            switch ((NetMsgType)msgType)
            {
                case NetMsgType.NET_MSG_PK_MODE_FB: HandlePkModeFb(p); return true;
                case NetMsgType.NET_MSG_PLAY_HOSTILE_ADD: HandleHostileAdd(p); return true;
                case NetMsgType.NET_MSG_PLAY_HOSTILE_DEL: HandleHostileDel(p); return true;
                case NetMsgType.NET_MSG_BRIGHT_UPDATE: HandleBrightUpdate(p); return true;
                case NetMsgType.NET_MSG_BRIGHT_BRD: HandleBrightBrd(p); return true;
                case NetMsgType.NET_MSG_LIVING_UPDATE: HandleLivingUpdate(p); return true;
                case NetMsgType.NET_MSG_PVP_DAMAGE: HandlePvpDamage(p); return true;
                case NetMsgType.NET_MSG_PK_COMBO_BRD: HandleComboBrd(p); return true;
                case NetMsgType.NET_MSG_PK_COMBO_END_BRD: HandleComboEndBrd(p); return true;
                case NetMsgType.NET_MSG_PK_KILL_HISTORY: HandleKillHistory(p); return true;
                case NetMsgType.NET_MSG_SCHOOL_FREE_PK_STATE: HandleSchoolFreePk(p); return true;
                case NetMsgType.NET_MSG_CONFRONT_TAR: HandleConfrontTar(p); return true;
                case NetMsgType.NET_MSG_CONFRONT_FB: HandleConfrontFb(p); return true;
                case NetMsgType.NET_MSG_CONFRONT_START: HandleConfrontStart(p); return true;
                case NetMsgType.NET_MSG_CONFRONT_FIGHT: HandleConfrontFight(); return true;
                case NetMsgType.NET_MSG_CONFRONT_END: HandleConfrontEnd(p); return true;
                case NetMsgType.NET_MSG_CONFRONT_END_BRD: HandleConfrontEndBrd(p); return true;
                case NetMsgType.NET_MSG_TEAM_CONFRONT_START: HandleTeamConfrontStart(p); return true;
                case NetMsgType.NET_MSG_TEAM_CONFRONT_MEMBER_OUT: HandleTeamConfrontMemberOut(p); return true;
                default: return false;
            }
        }

        /// <summary>Map change: drop per-map caches and team rosters, turn PK
        /// mode off and clear any duel.</summary>
        public static void OnMapChanged()
        {
            // Hostile marks are not cleared here; ClearHostiles handles them separately.
            brightOf.Clear();
            remoteHp.Clear();
            TeamMine.Clear(); TeamEnemy.Clear();
            // Turned off locally with its event; no PK mode request is sent to the server.
            if (PkMode) { PkMode = false; PkModeChanged?.Invoke(); }
            // ClearDuel resets the duel fields without raising DuelEnded.
            if (DuelPartner != 0) ClearDuel();
        }

        // ---- Team Confront status --------------------------------------
        /// <summary>Rosters of the live TEAM duel (NET_MSG_TEAM_CONFRONT_START /
        /// _MEMBER_OUT). Empty outside a team duel.</summary>
        public static readonly HashSet<int> TeamMine = new HashSet<int>();
        public static readonly HashSet<int> TeamEnemy = new HashSet<int>();
        /// <summary>
        /// True only when the whole team start frame was read; MySchool and EnemySchool are 0
        /// otherwise.
        /// </summary>
        public static bool SchoolMatch { get; private set; }  // ECONFRONTX_CLB/_PARTY
        public static int MySchool { get; private set; }
        public static int EnemySchool { get; private set; }
        public static event Action TeamChanged;
        /// <summary>Rival team id plus its club/party display name. Both are
        /// set by the team-start frame.</summary>
        public static int TeamEnemyId { get; private set; }
        /// <summary>
        /// Kept non-null: the start frame replaces a null name with an empty string.
        /// </summary>
        public static string TeamEnemyName { get; private set; } = string.Empty;

        // ---------- wire ----------

        private static void HandleTeamConfrontStart(byte[] p)
        {
            // Frame order: type int, enemy name, enemy id, then a count byte and ints for each
            // roster, then three floats and more fields before the two school ushorts.
            Ep1.Ep1Wire.Reader r = new Ep1.Ep1Wire.Reader(p, 0);
            int which = r.I32();
            string enemyName = r.Str16();
            int enemyId = r.I32();
            // A frame cut off within the header returns before the rosters are touched, so the
            // previous team state stays.
            if (r.Short) return;
            TeamMine.Clear(); TeamEnemy.Clear();
            // A count byte followed by that many character ints; the loop stops early once r.Short
            // is set, keeping only the ids read so far.
            for (int i = r.U8(), ok = 0; ok < i && !r.Short; ok++) TeamMine.Add(r.I32());
            for (int i = r.U8(), ok = 0; ok < i && !r.Short; ok++) TeamEnemy.Add(r.I32());
            // These fields are read only to move past them to the school values.
            r.F32(); r.F32(); r.F32();
            bool schoolMatch = r.U8() != 0;
            r.U8(); r.U16(); r.F32(); r.F32();
            int school = r.U16(), enemySchool = r.U16();
            TeamEnemyId = enemyId;
            TeamEnemyName = enemyName ?? string.Empty;
            // The school match is honoured only if every field up to the enemy school was read.
            SchoolMatch = !r.Short && schoolMatch;
            MySchool = SchoolMatch ? school : 0;
            EnemySchool = SchoolMatch ? enemySchool : 0;
            // Type 3 picks the club start text, every other value the party text; the team counts
            // are appended after it.
            SystemLine(RanItemCustom.Printf(RanGameText.Get(which == 3
                ? "CONFTCLB_START" : "CONFTPTY_START"), TeamEnemyName)
                + Tr.Pick(string.Format(" ({0} ต่อ {1})", TeamMine.Count, TeamEnemy.Count),
                          string.Format(" ({0} vs {1})", TeamMine.Count, TeamEnemy.Count)));
            TeamChanged?.Invoke();
        }

        private static void HandleTeamConfrontMemberOut(byte[] p)
        {
            // Only the first four bytes, the leaving character, are read.
            if (p.Length < 4) return;
            int cha = BitConverter.ToInt32(p, 0);
            // Both rosters are tried; a character number is expected in one of them.
            bool mine = TeamMine.Remove(cha), enemy = TeamEnemy.Remove(cha);
            // A character in neither roster changes nothing and posts no line.
            if (!mine && !enemy) return;
            string name = RemotePlayerManager.Instance?.GetPlayer(cha)?.DisplayName;
            // When the local character leaves, the whole team view is dropped with no chat line.
            if (cha == GameSession.ChaNum)
            { TeamMine.Clear(); TeamEnemy.Clear(); SchoolMatch = false; TeamChanged?.Invoke(); return; }
            TeamChanged?.Invoke();
            SystemLine(Tr.F("{0} ออกจากการดวลทีม (เหลือ {1} ต่อ {2})",
                string.IsNullOrEmpty(name) ? Tr.T("สมาชิก") : name, TeamMine.Count, TeamEnemy.Count));
        }

        private static void HandlePkModeFb(byte[] p)
        {
            // Five bytes: the mode flag byte, then the reason int.
            if (p.Length < 5) return;
            bool on = p[0] != 0;
            PkModeReason = BitConverter.ToInt32(p, 1);
            // The event fires on a change of mode, or when the mode is unchanged but the reason is
            // nonzero.
            if (PkMode != on) { PkMode = on; PkModeChanged?.Invoke(); }
            else if (PkModeReason != 0) PkModeChanged?.Invoke();
        }

        private static void HandleHostileAdd(byte[] p)
        {
            // Layout: character int at 0, bad flag byte at 8, lifetime float at 10, name length
            // int at 14 and the UTF-8 name from 18.
            if (p.Length < 18) return;
            int cha = BitConverter.ToInt32(p, 0);
            bool bad = p[8] != 0;
            float life = BitConverter.ToSingle(p, 10);
            int slen = BitConverter.ToInt32(p, 14);
            string name = slen > 0 && p.Length >= 18 + slen
                ? System.Text.Encoding.UTF8.GetString(p, 18, slen) : string.Empty;
            // A repeated add keeps the Bad flag of the first add and the earlier name when the new
            // one is empty, but always refreshes Until.
            bool fresh = !hostiles.TryGetValue(cha, out var prev);
            hostiles[cha] = new Hostile { Bad = fresh ? bad : prev.Bad,
                Until = life > 0 ? Time.time + life : 0, Name = string.IsNullOrEmpty(name) && !fresh ? prev.Name : name };
            HostileChanged?.Invoke(cha);
            // The chat line appears only on the first add for this character and only when it has
            // a name.
            if (fresh && !string.IsNullOrEmpty(name)) // CDebugStringSet::PK_PLAYHOSTILE_ADD
                SystemLine(RanTextFormat.Boost(RanGameText.Get("PK_PLAYHOSTILE_ADD"), name));
        }

        private static void HandleHostileDel(byte[] p)
        {
            if (p.Length < 4) return;
            int cha = BitConverter.ToInt32(p, 0);
            // The event fires only when a mark was actually removed.
            if (hostiles.Remove(cha)) HostileChanged?.Invoke(cha);
        }

        /// <summary>Drop all hostile marks.</summary>
        public static void ClearHostiles()
        {
            if (hostiles.Count == 0) return;
            // Keys are copied before clearing so each listener is told about an id that is already
            // gone.
            var keys = new List<int>(hostiles.Keys);
            hostiles.Clear();
            foreach (int k in keys) HostileChanged?.Invoke(k);
        }

        /// <summary>Logout cleanup for the local player's PK-session state.</summary>
        public static void ClearSession()
        {
            // Runs the map-change reset first; hostile marks are left for ClearHostiles.
            OnMapChanged();
            BrightPoint = 0; Living = 0; brightSynced = false;
            BrightChanged?.Invoke();
        }

        /// <summary>
        /// False until the first bright update after login, and reset by ClearSession so the next
        /// first update is silent again.
        /// </summary>
        private static bool brightSynced;
        private static void HandleBrightUpdate(byte[] p)
        {
            if (p.Length < 4) return;
            int brightPoint = BitConverter.ToInt32(p, 0);
            // For example, holding 10 and receiving 7 gives a delta of -3 and the DIS_BRIGHT line
            // with 3; receiving 12 gives INC_BRIGHT with 2.
            int delta = brightPoint - BrightPoint;
            BrightPoint = brightPoint;
            bool first = !brightSynced;  brightSynced = true;
            BrightChanged?.Invoke();
            if (first) return;            // silent initial sync
            if (delta > 0)                // CDebugStringSet::PK_INC_BRIGHT
                SystemLine(RanItemCustom.Printf(RanGameText.Get("INC_BRIGHT"), delta));
            else if (delta < 0)           // CDebugStringSet::PK_DIS_BRIGHT
                SystemLine(RanItemCustom.Printf(RanGameText.Get("DIS_BRIGHT"), -delta));
        }

        private static void HandleBrightBrd(byte[] p)
        {
            // Eight bytes: the character int, then that character's bright value.
            if (p.Length < 8) return;
            int cha = BitConverter.ToInt32(p, 0);
            brightOf[cha] = BitConverter.ToInt32(p, 4);
            // Updates the local value without raising BrightChanged; only HostileChanged fires.
            if (cha == GameSession.ChaNum) BrightPoint = brightOf[cha];
            HostileChanged?.Invoke(cha);      // re-show/hide the bright mark
        }

        private static void HandleLivingUpdate(byte[] p)
        {
            if (p.Length < 4) return;
            Living = BitConverter.ToInt32(p, 0);
            BrightChanged?.Invoke();
        }

        private static void HandlePvpDamage(byte[] p)
        {
            // NET_MSG_PVP_DAMAGE: invoker·target·damage·targetHP·
            // targetMaxHP·isffc·style·int + flags (dot / crushing blow)
            // + optional holdout style.
            if (p.Length < 26) return;
            // Layout: attacker at 0, target at 4, damage at 8, target HP at 12, max HP at 16, the
            // ffc byte at 20, the damage style byte at 21 and an int at 22.
            int att = BitConverter.ToInt32(p, 0), tgt = BitConverter.ToInt32(p, 4);
            int dmg = BitConverter.ToInt32(p, 8);
            int hp = BitConverter.ToInt32(p, 12), maxHp = BitConverter.ToInt32(p, 16);
            bool ffc = p[20] != 0;
            int dotStyle = p[21];
            // Passed on unchanged as the last argument of PvpDamaged.
            int attackerSchool = BitConverter.ToInt32(p, 22);
            // Optional flag byte at 26: bit 1 asks for the over-time display, and bit 4 marks a
            // crushing blow, counted only when damage is positive.
            bool showDot = p.Length >= 27 && (p[26] & 1) != 0;
            bool crushing = p.Length >= 27 && (p[26] & 4) != 0 && dmg > 0;
            if (crushing) RanSkillEffects.Instance?.PlayCrushingBlow(tgt, 0, att, 0);
            // Optional ushort at 27, read only when at least 29 bytes arrived; 0 means no holdout
            // effect.
            int style = p.Length < 29 ? 0 : BitConverter.ToUInt16(p, 27);     // HOLDOUT play style
            if (style != 0) RanSkillEffects.Instance?.PlayHoldout(tgt, 0, att, 0, style);
            // The target's HP is cached for other characters so their bars can be shown.
            if (tgt != GameSession.ChaNum)
                remoteHp[tgt] = (hp, maxHp);
            // For the local character the taken-damage display runs when damage is positive or the
            // over-time flag is set.
            if (tgt == GameSession.ChaNum && (dmg > 0 || showDot)) WorldNet.Instance?.ShowPvpDamageTaken(dmg, showDot, ffc, crushing);
            if (tgt != GameSession.ChaNum)
            {
                RemotePlayer rp = RemotePlayerManager.Instance?.GetPlayer(tgt);
                if (rp != null)
                {
                    // Styles 1 and 3 show as a number that is not marked dealt, critical or
                    // crushing.
                    bool isMod = dotStyle == 1 || dotStyle == 3;
                    // The number spawns 20 units above the remote player's position.
                    WorldNet.Instance?.SpawnPvpDamageNumber(rp.transform.position + Vector3.up * 20f,
                        dmg, dealt: !isMod, critical: ffc && !isMod, crushing: crushing && !isMod);
                    // The player goes down at 0 HP or less only when a max HP is known; otherwise
                    // positive damage plays the hurt reaction.
                    if (hp <= 0 && maxHp > 0) rp.SetDown(true);
                    else if (dmg > 0) rp.PlayHurt();
                    rp.SetRemoteVitals(hp, maxHp);
                }
            }
            // Raised for every frame that passes the length check, even when the target is not
            // spawned.
            PvpDamaged?.Invoke(att, tgt, dmg, hp, maxHp, ffc, dotStyle, attackerSchool);
        }

        /// <summary>
        /// Needs 13 bytes although only the first eight are read; the combo type is 1-based, so
        /// type 1 looks up entry 0 and types of 0 or less are ignored.
        /// </summary>
        private static void HandleComboBrd(byte[] p)
        {
            // NET_MSG_PK_COMBO_BRD: <comboCha, comboType, ...>.
            if (p.Length < 13) return;
            int combo = BitConverter.ToInt32(p, 0);     // attacker currently on a streak
            int type = BitConverter.ToInt32(p, 4);
            if (type <= 0) return;
            string name = Ep7PkData.ComboName(type - 1);
            StreakChanged?.Invoke(combo, name);
        }

        private static void HandleComboEndBrd(byte[] p)
        {
            if (p.Length < 4) return;
            // An empty string tells listeners that the streak beside this player has worn off.
            StreakChanged?.Invoke(BitConverter.ToInt32(p, 0), string.Empty);
        }

        /// <summary>
        /// The first 12 bytes are skipped; for example, a killer name of length 5 sits at 16 to 20
        /// and the victim length is read at 21.
        /// </summary>
        private static void HandleKillHistory(byte[] p)
        {
            // NET_MSG_PK_KILL_HISTORY: killer name and victim name, each
            // length-prefixed, from offset 12.
            if (p.Length < 20) return;
            int at = 12;
            int mLen = BitConverter.ToInt32(p, at); at += 4;
            // A length of zero or less, or one running past the payload, shows "?".
            string mName = mLen > 0 && p.Length >= at + mLen ? System.Text.Encoding.UTF8.GetString(p, at, mLen) : "?"; at += mLen;
            // Stops before the victim length when fewer than four bytes remain.
            if (p.Length < at + 4) return;
            int sLen = BitConverter.ToInt32(p, at); at += 4;
            string sName = sLen > 0 && p.Length >= at + sLen ? System.Text.Encoding.UTF8.GetString(p, at, sLen) : "?";
            SystemLine($"{mName} ▶ {sName}");
        }

        /// <summary>
        /// Five bytes: the on flag byte, then the remaining seconds int.
        /// </summary>
        private static void HandleSchoolFreePk(byte[] p)
        {
            if (p.Length < 5) return;
            bool on = p[0] != 0;
            int seconds = BitConverter.ToInt32(p, 1);
            // Uses unscaled time and clamps negative seconds to 0; off sets the end time to 0.
            SchoolFreePkEndsAt = on ? Time.unscaledTime + Mathf.Max(0, seconds) : 0f;
            // A repeat of the current state refreshes the end time but posts no message.
            if (on == SchoolFreePk) return;
            SchoolFreePk = on;
            string text = RanGameText.Get(on ? "OTHER_SCHOOL_FREEPK_ON" : "OTHER_SCHOOL_FREEPK_OFF");
            // Minutes are rounded up, so 90 seconds shows as 2.
            if (on && seconds > 0)
                text += Tr.Pick(string.Format(" (อีก {0} นาที)", Mathf.CeilToInt(seconds / 60f)),
                                string.Format(" ({0} min left)", Mathf.CeilToInt(seconds / 60f)));
            SystemLine(text);
            RanHudMobile.Instance?.ShowNotice(text);
            // Raised so PK-related UI refreshes when the free-PK window opens or closes.
            PkModeChanged?.Invoke();
        }

        private static void HandleConfrontTar(byte[] p)
        {
            // Layout: confront type at 0, requester at 4, name length at 8, UTF-8 name from 12,
            // then an optional 11-byte option.
            if (p.Length < 12) return;
            int type = BitConverter.ToInt32(p, 0);
            int reqCha = BitConverter.ToInt32(p, 4);
            int nameLen = BitConverter.ToInt32(p, 8);
            string name = nameLen > 0 && p.Length >= 12 + nameLen
                ? System.Text.Encoding.UTF8.GetString(p, 12, nameLen) : "?";
            // For example, a name length of 6 needs 29 bytes for the option, which is read from
            // offset 18; a shorter frame uses the defaults.
            pendingAskHasOption = nameLen >= 0 && p.Length >= 12 + nameLen + 11;
            PendingAskOption = pendingAskHasOption ? ConftOption.Read(p, 12 + nameLen) : ConftOption.Default;
            // Stored before the auto-refuse check, so the refuse answer echoes the option like a
            // manual answer would.
            pendingAskFrom = reqCha; pendingAskType = type;
            // Auto-decline when the player turned incoming duels off.
            if (RanGameOptions.RefuseDuel) { SendConfrontAnswer(type, reqCha, FbRefuse); return; }
            DuelAsked?.Invoke(reqCha, name);
        }

        private static void HandleConfrontFb(byte[] p)
        {
            // 16 bytes: header, target, feedback, seconds.
            if (p.Length < 16) return;
            // Bytes 0 to 3 are not read; the target, feedback code and seconds follow them.
            int tar = BitConverter.ToInt32(p, 4);
            int fb = BitConverter.ToInt32(p, 8);
            float secs = BitConverter.ToSingle(p, 12);
            DuelFb?.Invoke(fb, tar, secs);
            SystemLine(FbText(fb, tar, secs));
        }

        private static string FbText(int fb, int chaNum, float seconds)
        {
            string who = RemotePlayerManager.Instance?.GetPlayer(chaNum)?.DisplayName ?? "?";
            // Codes without a case, including 1 and anything above 19, get the generic failure
            // text.
            switch (fb)
            {
                case FbRefuse: return RanTextFormat.Boost(RanGameText.Get("EMCONFRONT_REFUSE"), who);
                case 4: return RanGameText.Get("EMCONFRONT_PEACE");
                // Shows the seconds as minutes rounded up and as whole seconds.
                case 5: return RanItemCustom.Printf(RanGameText.Get("EMCONFRONT_MAX"), Mathf.CeilToInt(seconds / 60f), (int)seconds);
                case 6: return RanItemCustom.Printf(RanGameText.Get("EMCONFRONT_ELAP"), (int)seconds);
                case 7: return RanGameText.Get("EMCONFRONT_ALREADY_ME");
                case 8: return RanGameText.Get("EMCONFRONT_ALREADY_TAR");
                case 9: return RanGameText.Get("EMCONFRONT_PARTY");
                case 10: return RanGameText.Get("EMCONFRONT_DIE_YOU");
                case 11: return RanGameText.Get("EMCONFRONT_DIE_ME");
                case FbVehicle: return RanGameText.Get("EMCONFRONT_BIKE_FAIL");
                case 3: return RanGameText.Get("EMCONFRONT_OPTION");
                case 12: return RanGameText.Get("EMCONFRONT_MENOTPARTY");
                case 13: return RanGameText.Get("EMCONFRONT_MENOTMASTER");
                case 14: return RanGameText.Get("EMCONFRONT_TARMASTER");
                case 16: return RanGameText.Get("EMCONFRONT_EXPEDITION");
                case 17: return RanGameText.Get("EMCONFRONT_NONCONFRONTMODE");
                case 18:   // club war field
                    return Tr.T("ห้ามดวลในพื้นที่สงครามคลับ");
                case 19:   // club duel between club masters only
                    return Tr.T("ท้าดวลแบบสโมสรได้เฉพาะหัวหน้าสโมสร กับหัวหน้าสโมสรอื่น");
                default: return RanGameText.Get("EMCONFRONT_FAIL");
            }
        }

        private static void HandleConfrontStart(byte[] p)
        {
            // <emType, dwChaNum, vCenter[3], bBound, wRecover, ...,
            // name length @31, name @35>
            if (p.Length < 35) return;
            // Type 3 gives a 350 radius, type 2 gives 250 and anything else uses
            // ConfrontBoundRadius.
            int type = BitConverter.ToInt32(p, 0);
            DuelRadius = type == 3 ? 350f
                : type == 2 ? 250f : ConfrontBoundRadius;
            DuelPartner = BitConverter.ToInt32(p, 4);
            DuelCenter = new Vector3(BitConverter.ToSingle(p, 8),
                                     BitConverter.ToSingle(p, 12), BitConverter.ToSingle(p, 16));
            // Bound byte at 20 and recover ushort at 21; bytes 23 to 30 are not read before the
            // name length at 31.
            DuelBound = p[20] != 0;
            DuelRecoverLimit = BitConverter.ToUInt16(p, 21);
            int nameLen = BitConverter.ToInt32(p, 31);
            DuelPartnerName = nameLen > 0 && p.Length >= 35 + nameLen
                ? System.Text.Encoding.UTF8.GetString(p, 35, nameLen) : "?";
            DuelFighting = false;
            // The fight is expected 5 s later, while the 1800 s limit counts from this start
            // frame, not from the fight frame.
            DuelFightAt = Time.time + 5f; DuelEndAt = Time.time + ConfrontSeconds;
            // The pending request is dropped, so a later answer no longer uses its type or option.
            pendingAskFrom = 0;
            DuelStarted?.Invoke();
        }

        private static void HandleConfrontFight()
        {
            // A fight frame with no confront started is ignored.
            if (DuelPartner == 0) return;
            DuelFighting = true; DuelFightAt = Time.time;
            DuelFightBegun?.Invoke();
            SystemLine(RanTextFormat.Boost(RanGameText.Get("CONFT_START"), DuelPartnerName));
        }

        private static void HandleConfrontEnd(byte[] p)
        {
            // An end frame with no duel in progress is ignored.
            if (p.Length < 4 || DuelPartner == 0) return;
            int end = BitConverter.ToInt32(p, 0);
            // Kept before ClearDuel empties the name, so the end line can still name the partner.
            string partner = DuelPartnerName;
            ClearDuel();
            // The end frame also closes a team duel, so the rosters and school match are reset
            // here.
            if (TeamMine.Count > 0 || TeamEnemy.Count > 0 || SchoolMatch)
            { TeamMine.Clear(); TeamEnemy.Clear(); SchoolMatch = false; TeamChanged?.Invoke(); }
            DuelEnded?.Invoke(end);
            SystemLine(EndText(end, partner));
        }

        /// <summary>Confront end reasons → the game text lines, with
        /// the duel partner's name substituted.</summary>
        public static string EndText(int end, string partner)
        {
            string key;
            switch (end)
            {
                case EndWin: key = "EMCONFRONT_END_WIN"; break;
                case EndLoss: key = "EMCONFRONT_END_LOSS"; break;
                case EndTime: key = "EMCONFRONT_END_TIME"; break;
                case EndMoveMap: key = "EMCONFRONT_END_MOVEMAP"; break;
                case EndDisWin: key = "EMCONFRONT_END_DISWIN"; break;
                case EndDisLoss: key = "EMCONFRONT_END_DISLOSS"; break;
                case EndParty: key = "EMCONFRONT_END_PARTY"; break;
                case EndNotWin: key = "EMCONFRONT_END_NOTWIN"; break;
                // Party and club wins use built-in text instead of a game text key, so no partner
                // name is substituted.
                case EndPWin: return Tr.Pick("ชนะการต่อสู้แบบปาร์ตี้!", "Your party won the duel!");
                case EndPLoss: key = "EMCONFRONT_END_PLOSS"; break;
                case EndPTime: key = "EMCONFRONT_END_PTIME"; break;
                case EndCWin: return Tr.Pick("ชนะการต่อสู้แบบคลับ!", "Your club won the duel!");
                case EndCLoss: key = "EMCONFRONT_END_CLOSS"; break;
                case EndCTime: key = "EMCONFRONT_END_CTIME"; break;
                default: key = "EMCONFRONT_END_FAIL"; break;
            }
            // The partner's name goes into the chosen game text, with "?" for a null name.
            return RanTextFormat.Boost(RanGameText.Get(key), partner ?? "?");
        }

        private static void HandleConfrontEndBrd(byte[] p)
        {
            if (p.Length < 8) return;
            int cha = BitConverter.ToInt32(p, 0), end = BitConverter.ToInt32(p, 4);
            // Dropped so the cached HP from before the duel is not shown afterward.
            remoteHp.Remove(cha);   // their pre-duel vitals no longer apply
            // Every character named in the broadcast is queued to stand up after 2.5 s, the local
            // one included.
            RemotePlayerManager.Instance?.StandUpAfter(cha,
                DownAfterDuelSeconds);
            // The local character's and the partner's results are reported by HandleConfrontEnd
            // instead.
            if (cha == GameSession.ChaNum || cha == DuelPartner) return;   // ours above
            // winners only
            string nm = RemotePlayerManager.Instance?.GetPlayer(cha)?.DisplayName;
            // Only wins are announced, and only for players whose name is known.
            if (!string.IsNullOrEmpty(nm) && (end == EndWin || end == EndDisWin))
                SystemLine(nm + ": " + StreakLineForEnd(end));
        }

        /// <summary>Winner/loser word for the chat line — "WIN" for a win,
        /// "LOSE" for anything else.</summary>
        private static string StreakLineForEnd(int end)
        {
            switch (end)
            {
                case EndWin:
                case EndDisWin:
                    return "WIN";
                default: return "LOSE";
            }
        }

        private static void ClearDuel()
        {
            // Center, radius, bound and the duel times are left as they were; 65535 resets the
            // recover limit to "no cap".
            DuelPartner = 0; DuelPartnerName = string.Empty;
            DuelFighting = false; DuelRecoverLimit = 65535;
        }

        private static void SystemLine(string text)
        {
            // Empty text is not posted, and the line is dropped when no chat manager exists.
            if (!string.IsNullOrEmpty(text)) RanChatManager.Instance?.LocalSystem(text);
        }
    }
}
