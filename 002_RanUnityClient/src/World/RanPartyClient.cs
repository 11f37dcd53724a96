/*
 * Keeps the client's copy of the player's party and turns party network messages into that state,
 * chat lines, notices and events. Handle is the entry point for incoming packets: it parses each
 * payload with the Read helpers and updates the static party fields and lists. It also raises
 * Changed, GoalChanged, invite, finder or join-ask events for the UI. The public commands (Invite,
 * Kick, GiveLead, ChangeOption, finder searches) check the local state first and then write a body
 * with Writer and send it. OnWorldAttached, OnLoggedOut and Reset mark the state's lifetime, and
 * TickInvite must be polled for a pending invite to expire.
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
    /// Party: invite, lure, accept/refuse, secede, kick, leaders, and the party panel /
    /// invite popup the server pushes.
    /// </summary>
    public static class RanPartyClient
    {
        // --- fixed sizes / enum codes ----------------------------------------------------

        /// <summary>A party is at most 8 players.</summary>
        public const int MaxMembers = 8;

        // Party_LURE_FB outcomes.
        public const int LureOk = 0;
        /// <summary>
        /// Outcome codes read from the first int of NET_MSG_PARTY_LURE_FB; HandleLureFb turns each
        /// into a refusal line, and any value outside these gets a generic failure text.
        /// </summary>
        public const int LureRefuse = 1;
        public const int LureFull = 2;
        public const int LureOther = 3;
        public const int LureOpt = 4;
        public const int LureOtherSchool = 5;
        public const int LureClubBattle = 6;
        public const int LureOtherTeam = 7;
        public const int LureBlockMapMaster = 8;
        public const int LureBlockMapTarget = 9;
        public const int LureOtherGuild = 10;

        // Party_FLAG_FB codes (used for NET_MSG_PARTY_ERROR).
        public const int ErrorOk = 0;
        /// <summary>
        /// Error flags carried as the second int of NET_MSG_PARTY_ERROR. HandleError matches them
        /// by their literal values, so renumbering a constant here does not change how that handler
        /// treats it.
        /// </summary>
        public const int ErrorNoChar = 1;
        public const int ErrorNoParty = 2;
        public const int ErrorNoExpedition = 3;
        public const int ErrorNoMember = 4;
        public const int ErrorNoMaster = 5;
        public const int ErrorLinkFullParty = 6;
        public const int ErrorLureFullParty = 7;
        public const int ErrorLinkRejoin = 8;
        public const int ErrorLureRejoin = 9;
        public const int ErrorLinkClubBattle = 10;
        public const int ErrorLureClubBattle = 11;
        public const int ErrorLinkCtf = 12;
        public const int ErrorLureCtf = 13;
        public const int ErrorOtherSchool = 14;
        public const int ErrorPrison = 15;

        // Party_SECEDE_FB.ActionType.
        public const int ActionNone = 0;
        /// <summary>
        /// Sent by Secede as the third int, and read back from NET_MSG_PARTY_DEL to choose the
        /// kicked or left chat line; ActionNone removes a member with no line printed.
        /// </summary>
        public const int ActionBan = 1;
        public const int ActionSecede = 2;

        // Item tender packets.
        private const uint MsgTenderAdd = 9840;
        /// <summary>
        /// Packet numbers that NetMsgType has no names for; Handle and the tender senders cast them
        /// to NetMsgType so they can share the same switch and Send path.
        /// </summary>
        private const uint MsgTenderBid = 9841;
        private const uint MsgTenderFb = 9842;
        private const uint MsgTenderJunk = 9843;
        private const uint MsgTenderTransfer = 9844;

        // Finder / join-ask / name packets.
        private const uint MsgFinderListReq = 9860;
        private const uint MsgFinderList = 9861;
        private const uint MsgJoinAskReq = 9862;
        private const uint MsgJoinAskToMaster = 9863;
        private const uint MsgJoinAskAnswer = 9864;
        private const uint MsgJoinAskFb = 9865;
        private const uint MsgSetName = 9866;
        private const uint MsgNameBrd = 9867;

        // Finder search feedback and warp packets.
        private const uint MsgFinderSearchFb = 10762;
        private const uint MsgFinderResultDone = 10763;
        private const uint MsgWarpReq = 9997;
        private const uint MsgWarpFb = 9989;

        public const bool Ep9Extras = false;

        // EMPARTY_FINDER_SEARCH_FB_* and EMPARTY_FINDER_JOIN_FB_* codes.
        public const int FinderSearchFail = 0;
        /// <summary>
        /// Each search code is also the index of its text key in SearchFbKeys, and each join code
        /// indexes JoinFbKeys, so the two orders must stay in step with those arrays.
        /// </summary>
        public const int FinderSearchDisabled = 1;
        public const int FinderSearchInvalidType = 2;
        public const int FinderSearchRequireTime = 3;
        public const int FinderSearchStart = 4;
        public const int FinderJoinFail = 0;
        public const int FinderJoinDisabled = 1;
        public const int FinderJoinInvalidParty = 2;
        public const int FinderJoinRequireTime = 3;
        public const int FinderJoinPrivate = 4;
        public const int FinderJoinRequestSent = 5;
        public const int FinderJoinFull = 6;
        public const int FinderJoinInParty = 7;
        public const int FinderJoinDecline = 8;
        public const int FinderJoinClubBattle = 9;
        public const int FinderJoinBlockLeader = 10;
        public const int FinderJoinBlockMember = 11;

        // Party goals.
        public const int GoalNone = 0;
        /// <summary>
        /// GoalNSize is one past the last goal. HandleNew and SetGoal keep only values in
        /// [GoalNone, GoalNSize) and turn anything else, such as 7 or -1, into GoalNone.
        /// </summary>
        public const int GoalLevel = 1;
        public const int GoalBoss = 2;
        public const int GoalEvent = 3;
        public const int GoalOther = 4;
        public const int GoalNSize = 5;

        /// <summary>
        /// Cache behind FinderMaps; null means it must be rebuilt from the asset on the next read.
        /// </summary>
        private static List<FinderMap> finderMaps;

        static RanPartyClient()
        {
            // A language switch drops the cached area names, because the Thai or English name is
            // chosen when the list is built.
            RanLanguage.Changed += delegate { finderMaps = null; };
        }

        [Serializable]
        private sealed class FinderEn { public string name; }

        [Serializable]
        private sealed class FinderMapJson
        {
            /// <summary>
            /// Field names match the JSON keys, because JsonUtility fills fields by name; only
            /// index and the names are copied into FinderMap.
            /// </summary>
            public int index;
            public int mapMid;
            public int mapSid;
            public string name;
            public FinderEn en;
        }

        [Serializable]
        private sealed class FinderFile { public FinderMapJson[] maps; }

        /// <summary>One finder board row, decoded from NET_MSG_PARTY_FINDER_LIST.</summary>
        public struct FinderRow
        {
            public int PartyId;
            public int Members;
            public int ItemOpt;
            public int MoneyOpt;
            public int MasterChaNum;
            public int School;
            public int ClassIndex;
            public string Master;
            public string MapName;
        }

        public struct FinderMap
        {
            public int Index;
            public string Name;
        }

        public sealed class InviteInfo
        {
            public int PartyId;
            public int Token;
            public int MasterChaNum;
            public RanPartyOption Option;
            /// <summary>
            /// Seconds on the realtimeSinceStartup clock, or float.MaxValue for an invite that
            /// never lapses; TickInvite and HandleInviteTar compare against it.
            /// </summary>
            public float ExpiresAt;
            public string MasterName = string.Empty;
        }

        /// <summary>
        /// The finder areas, loaded from <c>Data/party_finder</c>. Until the asset loads,
        /// the single "all areas" entry is all there is.
        /// </summary>
        public static List<FinderMap> FinderMaps
        {
            get
            {
                // Built once and then reused until a language change sets the cache back to null.
                if (finderMaps != null) return finderMaps;

                finderMaps = new List<FinderMap>();
                try
                {
                    // A missing asset, a JSON parse error or a file without a maps array all leave
                    // the list empty here, and the fallback below fills it.
                    TextAsset asset = Resources.Load<TextAsset>("Data/party_finder");
                    FinderFile file = asset != null ? JsonUtility.FromJson<FinderFile>(asset.text) : null;
                    if (file?.maps != null)
                    {
                        foreach (FinderMapJson row in file.maps)
                        {
                            // Thai always takes the row's own name; other languages take the
                            // English name when one exists and fall back to the row's name
                            // otherwise.
                            string finderName = (RanLanguage.IsThai || string.IsNullOrEmpty(row.en?.name))
                                ? row.name : row.en.name;
                            finderMaps.Add(new FinderMap
                            {
                                Index = row.index,
                                Name = (finderName ?? string.Empty).Trim(),
                            });
                        }
                    }
                }
                catch (Exception e)
                {
                    // Only the message is logged; whatever rows were added before the failure
                    // stay, and the fallback below runs only if none were.
                    Debug.LogWarning("[party] party_finder.json: " + e.Message);
                }

                // Guarantees at least one entry, index 0, which SendFinderSearch treats as all
                // areas, so a finder picker never shows an empty list.
                if (finderMaps.Count == 0)
                    finderMaps.Add(new FinderMap { Index = 0, Name = Tr.T("ทุกพื้นที่") });

                return finderMaps;
            }
        }

        /// <summary>The party this character is in, 0 when solo.</summary>
        public static int PartyId { get; private set; }

        /// <summary>Empty while the server has not told the client.</summary>
        public static string PartyName { get; private set; } = string.Empty;

        /// <summary>The current party goal (Goal* constants); 0 when nobody set one.</summary>
        public static int Goal { get; private set; }

        /// <summary>The goal's small line.</summary>
        public static string GoalNote { get; private set; } = string.Empty;

        /// <summary>Raised when either changes, so the board and the finder can repaint.</summary>
        public static event Action GoalChanged;

        /// <summary>A goal as its word - "ล่าบอส" - for the board and the finder.</summary>
        public static string GoalWord(int goal)
        {
            // Unknown values, GoalNone included, share the default word, so a goal out of range
            // still displays.
            switch (goal)
            {
                case GoalLevel:  return Tr.T("เก็บเวล");
                case GoalBoss:   return Tr.T("ล่าบอส");
                case GoalEvent:  return Tr.T("กิจกรรม");
                case GoalOther:  return Tr.T("อื่นๆ");
                default:         return Tr.T("ยังไม่ตั้งเป้าหมาย");
            }
        }

        /// <summary>A goal and its small line: "ล่าบอส - กิลาง".</summary>
        public static string GoalLine(int goal, string note)
        {
            string word = GoalWord(goal);
            // With an empty or null note only the word is returned; otherwise the note follows a
            // spaced dash.
            return string.IsNullOrEmpty(note) ? word : word + " - " + note;
        }

        /// <summary>Inert; the goal arrives with the server's party messages.</summary>
        public static void SendSetGoal(int goal, string note)
        {
        }

        /// <summary>The party master's character number, 0 when solo.</summary>
        public static int MasterChaNum { get; private set; }

        public static bool InParty => PartyId != 0;

        /// <summary>
        /// Depends on GameSession.ChaNum; while solo, MasterChaNum is 0 and InParty is false, so
        /// this is false.
        /// </summary>
        public static bool IsMaster =>
            InParty && MasterChaNum == GameSession.ChaNum;

        public static RanPartyOption Option { get; private set; } = RanPartyOption.Default;

        /// <summary>The option used for an invite while not yet in a party.</summary>
        public static RanPartyOption ReqOption { get; set; } = RanPartyOption.Default;

        /// <summary>The invite waiting for an answer, null when none.</summary>
        public static InviteInfo PendingInvite { get; private set; }

        public sealed class Member
        {
            /// <summary>
            /// Filled in ReadMember order; HandleMbrUpdate later overwrites Hp, MaxHp, Mp, MaxMp
            /// and Level, and HandleMbrMoveMap overwrites MapId.
            /// </summary>
            public int ChaNum, ClassIndex, School, Level, MapId;
            public int Hp, MaxHp, Mp, MaxMp;
            public string Name = string.Empty;

            /// <summary>The member's position, as the server reported it. Drawn in the
            /// corner minimap.</summary>
            public Vector3 Position;
            /// <summary>
            /// False until a member update gives a position, and set false again on a map move, so
            /// stale coordinates from the old map are never drawn.
            /// </summary>
            public bool HasPosition;

            public bool Offline;
            /// <summary>
            /// Offline members get MapId -1 in HandleNew, so this is false for them unless the
            /// session map id is also -1.
            /// </summary>
            public bool IsSameMap => MapId == GameSession.MapId;
        }

        /// <summary>
        /// Rebuilt wholesale by HandleNew, grown by HandleAdd and shrunk by HandleDel; UI reads it
        /// directly after Changed fires.
        /// </summary>
        public static readonly List<Member> Members = new List<Member>();

        public static Member Find(int chaNum)
        {
            // A linear scan that returns the first match; HandleAdd refuses duplicates, so each
            // character number normally appears once.
            foreach (Member m in Members)
                if (m.ChaNum == chaNum) return m;
            return null;
        }

        /// <summary>
        /// Null when the list does not yet hold the local character, for example before the first
        /// NET_MSG_PARTY_NEW.
        /// </summary>
        public static Member Self => Find(GameSession.ChaNum);

        /// <summary>
        /// Someone who is in your party, whether or not they are in your Members list;
        /// the party tags seen on other players count too.
        /// </summary>
        public static bool IsPartyMate(int chaNum)
        {
            // Never true for the local character or while solo, even if a stale tag says
            // otherwise.
            if (!InParty || chaNum == GameSession.ChaNum) return false;
            if (Find(chaNum) != null) return true;
            // Falls back to tags from NET_MSG_PARTY_BRD, so players outside the Members list still
            // count when their tag names the same party id.
            return tags.TryGetValue(chaNum, out var t) && t.party == PartyId;
        }

        /// <summary>True when the character is this party's master.</summary>
        public static bool IsPartyMaster(int chaNum) => InParty && chaNum == MasterChaNum;

        /// <summary>
        /// Teammates to draw on the corner map, as normalized UV of the minimap. Only
        /// members with a known position on the current map are marked.
        /// </summary>
        public static void CollectMinimapDots(List<(Vector2 uv, bool master)> into)
        {
            // The caller's list is reused and emptied first, so it is also empty when solo.
            into.Clear();
            if (!InParty) return;

            int field = GameSession.MapId;
            foreach (Member m in Members)
            {
                // Skips the local character, members with no reported position, and members on
                // other maps, so a dot never points at coordinates from a different field.
                if (m.ChaNum == GameSession.ChaNum || !m.HasPosition || m.MapId != field)
                    continue;
                // Positions the map axis cannot place on the minimap are skipped rather than
                // clamped.
                if (!RanMapAxis.TryMinimapUv(field, m.Position, out Vector2 uv))
                    continue;

                // The flag lets the minimap mark the master's dot differently.
                into.Add((uv, m.ChaNum == MasterChaNum));
            }
        }

        // --- lifecycle ------------------------------------------------------------------

        static int ownerChaNum;

        /// <summary>World attached. Keep party state for the same character across a
        /// same-character map move, but never carry it to the next login.</summary>
        public static void OnWorldAttached()
        {
            // ownerChaNum starts at 0 and OnLoggedOut sets it back to 0, so the first attach after
            // a login always resets. A map move with the same character keeps the party.
            if (ownerChaNum != GameSession.ChaNum)
            {
                Reset();
                ownerChaNum = GameSession.ChaNum;
            }

            // Party tags belong to the players of the previous world, so they are cleared on every
            // attach, even when the party is kept.
            tags.Clear();
            if (InParty)
                SendRefreshReq();
        }

        public static void OnLoggedOut()
        {
            Reset();
            // Zeroing the owner forces OnWorldAttached to reset again even if the same character
            // logs back in.
            ownerChaNum = 0;
        }

        public static void Reset()
        {
            // Puts every party field back to the solo state. The join asks and the pending invite
            // go too, and ClearInvite raises InviteCleared only if an invite existed.
            PartyId = 0;
            PartyName = string.Empty;
            Goal = GoalNone;
            GoalNote = string.Empty;
            MasterChaNum = 0;
            Option = RanPartyOption.Default;
            Members.Clear();
            tags.Clear();
            joinAsks.Clear();
            ClearInvite();
            // Both events fire on every reset, even when nothing was set, so listeners can repaint
            // without checking.
            GoalChanged?.Invoke();
            Changed?.Invoke();
        }

        // --- state ----------------------------------------------------------------------
        public static event Action Changed;

        public static event Action<InviteInfo> InviteReceived;

        public static event Action InviteCleared;

        // Item names of pending drops, for the chat lines.
        private static readonly Dictionary<int, string> tenderNames =
            new Dictionary<int, string>();

        /// <summary>
        /// Dispatches the party messages; false when the type is not a party message.
        /// </summary>
        public static bool Handle(uint msgType, byte[] payload)
        {
            // Returns true for every type it consumes, including the tender bid echo that needs no
            // action, and false so the caller can pass other types to another handler.
            switch ((NetMsgType)msgType)
            {
                case NetMsgType.NET_MSG_PARTY_INVITE_TAR: HandleInviteTar(payload); return true;
                case NetMsgType.NET_MSG_PARTY_LURE_FB:    HandleLureFb(payload);    return true;
                case NetMsgType.NET_MSG_PARTY_ERROR:      HandleError(payload);     return true;
                case NetMsgType.NET_MSG_PARTY_NEW:        HandleNew(payload);       return true;
                case NetMsgType.NET_MSG_PARTY_ADD:        HandleAdd(payload);       return true;
                case NetMsgType.NET_MSG_PARTY_DEL:        HandleDel(payload);       return true;
                case NetMsgType.NET_MSG_PARTY_DISSOLVE:   HandleDissolve(payload);  return true;
                case NetMsgType.NET_MSG_PARTY_AUTHORITY:  HandleAuthority(payload); return true;
                case NetMsgType.NET_MSG_PARTY_MBR_UPDATE: HandleMbrUpdate(payload); return true;
                case NetMsgType.NET_MSG_PARTY_MBR_MOVEMAP: HandleMbrMoveMap(payload); return true;
                case NetMsgType.NET_MSG_PARTY_BRD:        HandleBrd(payload);       return true;
                case NetMsgType.NET_MSG_PARTY_OPTION_BRD: HandleOptionBrd(payload); return true;
                case NetMsgType.NET_MSG_PARTY_QBOX_OPTION_BRD:
                    RanQBoxOption.HandleBrd(payload); return true;
                case NetMsgType.NET_MSG_PARTY_MBR_PICKUP_BRD: HandlePickupBrd(payload); return true;

                case NetMsgType.NET_MSG_PARTY_FINDER_LIST: HandleFinderList(payload);     return true;
                case (NetMsgType)MsgFinderSearchFb:       HandleFinderSearchFb(payload);   return true;
                case (NetMsgType)MsgFinderResultDone:     HandleFinderDone();              return true;
                case NetMsgType.NET_MSG_PARTY_JOIN_ASK_TO_MASTER:
                    HandleJoinAskToMaster(payload);   return true;
                case NetMsgType.NET_MSG_PARTY_JOIN_ASK_FB:
                    HandleJoinAskFb(payload);         return true;
                case NetMsgType.NET_MSG_PARTY_NAME_BRD:
                    HandleNameBrd(payload);           return true;
                case NetMsgType.NET_MSG_PARTY_WARP_FB:
                    HandleWarpFb(payload);            return true;
                case NetMsgType.NET_MSG_PARTY_GOAL_BRD:
                    HandleGoalBrd(payload);           return true;

                case (NetMsgType)MsgTenderAdd:            HandleTenderAdd(payload);        return true;
                case (NetMsgType)MsgTenderBid:            return true;
                case (NetMsgType)MsgTenderFb:             HandleTenderFb(payload);         return true;
                case (NetMsgType)MsgTenderJunk:           HandleTenderJunk(payload);       return true;

                default: return false;
            }
        }

        static void HandleInviteTar(byte[] p)
        {
            int at = 0;
            // Every field must be present; a payload cut short anywhere ignores the invite, and no
            // answer is sent.
            if (!ReadInt(p, ref at, out int partyId)) return;
            if (!ReadInt(p, ref at, out int token)) return;
            if (!ReadInt(p, ref at, out int master)) return;
            if (!ReadInt(p, ref at, out int expire)) return;
            if (!ReadStr(p, ref at, out string masterName)) return;
            if (!ReadInt(p, ref at, out int optItem)) return;
            if (!ReadInt(p, ref at, out int optMoney)) return;
            if (!ReadInt(p, ref at, out int optPrivate)) return;

            // expire is seconds from now; for example 30 received at 100 s real time gives
            // ExpiresAt 130, while 0 or a negative value gives an invite that never expires.
            var inv = new InviteInfo
            {
                PartyId = partyId, Token = token, MasterChaNum = master,
                MasterName = masterName, Option = new RanPartyOption(optItem, optMoney, optPrivate),
                ExpiresAt = expire > 0 ? Time.realtimeSinceStartup + expire : float.MaxValue,
            };

            // The same leader's fresh offer replaces what is on the table.
            if (PendingInvite != null && PendingInvite.MasterChaNum == inv.MasterChaNum)
            {
                // A second invite from the same master replaces the first even if it is still
                // live, so the popup shows the newer token and options.
                PendingInvite = inv;
                InviteReceived?.Invoke(inv);
                return;
            }

            // Busy with another live invite: refuse the new one.
            if (PendingInvite != null
                && Time.realtimeSinceStartup < PendingInvite.ExpiresAt)
            {
                SendInviteAnswer(inv, accept: false, auto: true);
                return;
            }

            // The refuse-party option auto-refuses every invite.
            if (RanGameOptions.RefuseParty)
            {
                // Auto answers go out with default options, not the inviter's, because
                // SendInviteAnswer is called with auto set.
                SendInviteAnswer(inv, accept: false, auto: true);
                Refuse(Ep7Net.Printf(RanGameText.Get("PARTY_LURE_REFUSE_AUTO"), masterName));
                return;
            }

            PendingInvite = inv;
            InviteReceived?.Invoke(inv);
        }

        static void HandleLureFb(byte[] p)
        {
            int at = 0;
            // The name string is optional; when it is absent or empty, the display name of a
            // nearby remote player with that character number is used instead, or an empty string.
            if (!ReadInt(p, ref at, out int flag)) return;
            if (!ReadInt(p, ref at, out int target)) return;
            ReadStr(p, ref at, out string name);
            if (string.IsNullOrEmpty(name))
                name = RemotePlayerManager.Instance?.GetPlayer(target)?.DisplayName ?? string.Empty;

            switch (flag)
            {
                // No chat line here; success reaches the target as an invite, not as text.
                case LureOk: break; // travels to the target as an invite, not as text
                case LureRefuse:     Refuse(Ep7Net.Printf(RanGameText.Get("PARTY_LURE_REFUSE"), name)); break;
                case LureFull:       Refuse(Ep7Net.Printf(RanGameText.Get("PARTY_LURE_FULL"),   name)); break;
                case LureOther:      Refuse(Ep7Net.Printf(RanGameText.Get("PARTY_LURE_OTHER"),  name)); break;
                case LureOpt:        Refuse(Tr.T("ตัวเลือกปาร์ตี้ไม่ถูกต้อง")); break;
                case LureOtherSchool:  Refuse(RanGameText.Get("EMPARTY_LURE_OTHERSCHOOL")); break;
                case LureClubBattle:   Refuse(RanGameText.Get("EMPARTY_LURE_CLUBBATTLE")); break;
                case LureOtherTeam:    Refuse(RanGameText.Get("EMPARTY_LURE_OTHER_TEAM")); break;
                case LureBlockMapMaster: Refuse(RanGameText.Get("EMPARTY_LURE_BLOCK_MAP_MASTER")); break;
                case LureBlockMapTarget: Refuse(RanGameText.Get("EMPARTY_LURE_BLOCK_MAP_TARGET")); break;
                case LureOtherGuild:   Refuse(RanGameText.Get("EMPARTY_LURE_OTHER_GUILD")); break;
                default:             Refuse(Tr.T("เชิญเข้าปาร์ตี้ไม่สำเร็จ")); break;
            }
        }

        static void HandleError(byte[] p)
        {
            int at = 0;
            if (!ReadInt(p, ref at, out int actor)) return;
            if (!ReadInt(p, ref at, out int flag)) return;
            // The name is optional and used only by the texts that format a player name.
            ReadStr(p, ref at, out string name);

            switch (flag)
            {
                // These errors clear the party.
                case ErrorNoParty:       // party_error_no_party
                case ErrorNoExpedition:  // party_error_no_expedition
                case ErrorNoMember:      // party_error_no_member
                    Reset();
                    break;

                // Flags matched by number: 9 is ErrorLureRejoin, 8 ErrorLinkRejoin, 14
                // ErrorOtherSchool, 1 ErrorNoChar and 5 ErrorNoMaster, following the constants
                // above.
                case 9:  Refuse(Tr.T("เข้าปาร์ตี้ซ้ำไม่ได้"));                              break;
                case 8:  Refuse(Ep7Net.Printf(RanGameText.Get("PARTY_LURE_OTHER"), name));    break;
                case 14: Refuse(RanGameText.Get("EMPARTY_LURE_OTHERSCHOOL"));                 break;
                case 1:  Refuse(Tr.T("ไม่พบตัวละครนี้"));                                break;
                case 5:  Refuse(Tr.T("ไม่พบหัวหน้าปาร์ตี้"));                                break;
                // party_error_link_full_party.
                case 6:  Refuse(Ep7Net.Text("EMPARTY_FINDER_JOIN_FB_PARTY_FULL", Tr.T("ปาร์ตี้เต็ม"))); break;
                case 7:  Refuse(Ep7Net.Printf(RanGameText.Get("PARTY_LURE_FULL"), name));     break;
                // Club battle join / apply failures.
                case 10:
                case 11: Refuse(RanGameText.Get("EMPARTY_LURE_CLUBBATTLE"));                  break;
                // Other team.
                case 12:
                case 13: Refuse(RanGameText.Get("EMPARTY_LURE_OTHER_TEAM"));                  break;
                case 15: Refuse(Tr.T("เชิญเข้าปาร์ตี้ในพื้นที่นี้ไม่ได้")); break;
                default: break; // ErrorOk and anything unrecognised
            }
        }

        static void HandleNew(byte[] p)
        {
            int at = 0;
            // The header has six ints, in order: party id, master, the three option values and the
            // member count. All must be there or the message is ignored.
            if (!ReadInt(p, ref at, out int party)) return;
            if (!ReadInt(p, ref at, out int master)) return;
            if (!ReadInt(p, ref at, out int optItem)) return;
            if (!ReadInt(p, ref at, out int optMoney)) return;
            if (!ReadInt(p, ref at, out int optPrivate)) return;
            if (!ReadInt(p, ref at, out int count)) return;

            // Members are collected in a new list and only replace the live list at the end, so a
            // truncated member stops the whole update and leaves the old party untouched.
            var members = new List<Member>(count);
            for (int i = 0; i < count; i++)
            {
                Member m = ReadMember(p, ref at);
                // Any member that fails to read aborts before any state changes.
                if (m == null) return;
                // Keep the known position while the server resends the same party, so the
                // corner minimap does not lose the teammate.
                Member old = Find(m.ChaNum);
                if (old != null && old.HasPosition)
                {
                    m.Position = old.Position;
                    m.HasPosition = true;
                }
                members.Add(m);
            }

            // Start from the current goal and name so that a resend of the same party without the
            // optional tail keeps them.
            int goal = Goal;
            string goalNote = GoalNote;
            string partyName = PartyName;
            // A party the client had not been told about starts with no goal and no name
            // rather than the stale values of the last one.
            if (party != PartyId) { goal = GoalNone; goalNote = string.Empty; partyName = string.Empty; }

            // The goal follows the members as optional extra bytes.
            if (ReadInt(p, ref at, out int g) && ReadStr(p, ref at, out string n))
            {
                goal = g >= GoalNone && g < GoalNSize ? g : GoalNone;
                goalNote = n ?? string.Empty;
                if (ReadStr(p, ref at, out string pName)) partyName = pName ?? string.Empty;
            }

            // Offline members are read only when the count is 1 to 8; a bad member ends the loop
            // but keeps those already read.
            if (ReadInt(p, ref at, out int offlineCount) && offlineCount > 0 && offlineCount <= 8)
            {
                for (int i = 0; i < offlineCount; i++)
                {
                    Member m = ReadMember(p, ref at);
                    if (m == null) break;
                    m.Offline = true;
                    // MapId -1 and zeroed stats keep offline members off the minimap, out of
                    // IsSameMap and with empty bars.
                    m.MapId = -1;
                    m.Hp = m.MaxHp = m.Mp = m.MaxMp = 0;
                    members.Add(m);
                }
            }

            // Everything is applied here in one step, after parsing succeeded, and any pending
            // invite is dropped because the character is now in a party.
            PartyId = party;
            MasterChaNum = master;
            Option = new RanPartyOption(optItem, optMoney, optPrivate);
            Members.Clear();
            Members.AddRange(members);
            // Compared before the assignment so GoalChanged fires only for a real change, while
            // Changed always fires.
            bool goalChanged = Goal != goal || GoalNote != goalNote;
            Goal = goal;
            GoalNote = goalNote;
            PartyName = partyName;
            ClearInvite();
            if (goalChanged) GoalChanged?.Invoke();
            Changed?.Invoke();

            Debug.Log($"[party] #{PartyId}: {Members.Count} member(s), master {MasterChaNum}, goal {Goal}.");
        }

        static void HandleAdd(byte[] p)
        {
            int at = 0;
            if (!ReadInt(p, ref at, out int party)) return;
            Member m = ReadMember(p, ref at);
            if (m == null) return;
            // The member is parsed before the checks, so a malformed body and one for another
            // party are both dropped silently.
            if (party != PartyId) return;
            // Duplicates and additions beyond MaxMembers are ignored, so the list never grows past
            // 8 through this path.
            if (Find(m.ChaNum) != null) return;
            if (Members.Count >= MaxMembers) return;
            Members.Add(m);
            Changed?.Invoke();
        }

        static void HandleDel(byte[] p)
        {
            int at = 0;
            if (!ReadInt(p, ref at, out int party)) return;
            if (!ReadInt(p, ref at, out int chaNum)) return;
            if (!ReadInt(p, ref at, out int actionType)) return;
            // Deletions for another party id, including any received while solo, are ignored.
            if (party != PartyId) return;

            if (chaNum == GameSession.ChaNum)
            {
                // Removal of the local character clears the whole party; Reset fires Changed
                // before the chat line is printed.
                Reset();
                if (actionType == ActionBan)    Print(Tr.T("คุณถูกเตะออกจากปาร์ตี้"));
                if (actionType == ActionSecede) Print(Tr.T("คุณออกจากปาร์ตี้แล้ว"));
                return;
            }

            Member gone = Find(chaNum);
            if (gone != null)
            {
                // The chat line uses the member's stored name, so a deleted character not in the
                // list is removed without text.
                if (actionType == ActionBan)
                    Print(Tr.F("{0} ถูกเตะออกจากปาร์ตี้", RanCharName.Display(gone.Name)));
                if (actionType == ActionSecede)
                    Print(Tr.F("{0} ออกจากปาร์ตี้แล้ว", RanCharName.Display(gone.Name)));
                Members.Remove(gone);
            }
            // The tag goes as well, so IsPartyMate stops treating this character as a mate.
            tags.Remove(chaNum);
            Changed?.Invoke();
        }

        static void HandleDissolve(byte[] p)
        {
            int at = 0;
            if (!ReadInt(p, ref at, out int party)) return;
            if (party != PartyId) return;
            Reset();
            Print(Tr.T("ปาร์ตี้ถูกยุบแล้ว"));
        }

        static void HandleAuthority(byte[] p)
        {
            int at = 0;
            if (!ReadInt(p, ref at, out int party)) return;
            if (!ReadInt(p, ref at, out int newMaster)) return;
            if (!ReadInt(p, ref at, out int oldMaster)) return;
            ReadStr(p, ref at, out string newMasterName);
            if (party != PartyId) return;

            // The master is switched even if the new master is not in Members, and the chat line
            // is printed either way.
            MasterChaNum = newMaster;
            Member newM = Find(newMaster);
            // When the server sends no name, the old master's stored name takes its place in the
            // first slot of the text.
            if (string.IsNullOrEmpty(newMasterName))
                newMasterName = Find(oldMaster)?.Name ?? string.Empty;
            Print(Ep7Net.Printf(RanGameText.Get("PARTY_AUTHORITY_CHANGE"),
                RanCharName.Display(newMasterName), RanCharName.Display(newM?.Name ?? string.Empty)));
            Changed?.Invoke();
        }

        static void HandleMbrUpdate(byte[] p)
        {
            int at = 0;
            if (!ReadInt(p, ref at, out int party)) return;
            if (!ReadInt(p, ref at, out int chaNum)) return;
            // Fields, in order: party, character, three position floats, hp, max hp, level, mp,
            // max mp. All must be present before anything is checked.
            if (!ReadFloat(p, ref at, out float x)) return;
            if (!ReadFloat(p, ref at, out float y)) return;
            if (!ReadFloat(p, ref at, out float z)) return;
            if (!ReadInt(p, ref at, out int hp)) return;
            if (!ReadInt(p, ref at, out int maxHp)) return;
            if (!ReadInt(p, ref at, out int level)) return;
            if (!ReadInt(p, ref at, out int mp)) return;
            if (!ReadInt(p, ref at, out int maxMp)) return;
            if (party != PartyId) return;

            Member m = Find(chaNum);
            // Updates for a character not in Members are dropped; there is no add on update.
            if (m == null) return;
            m.Position = new Vector3(x, y, z);
            m.HasPosition = true;
            m.Hp = hp; m.MaxHp = maxHp; m.Level = level; m.Mp = mp; m.MaxMp = maxMp;
            Changed?.Invoke();
        }

        static void HandleMbrMoveMap(byte[] p)
        {
            int at = 0;
            if (!ReadInt(p, ref at, out int party)) return;
            if (!ReadInt(p, ref at, out int chaNum)) return;
            if (!ReadInt(p, ref at, out int mapId)) return;
            if (party != PartyId) return;

            Member m = Find(chaNum);
            if (m == null) return;
            m.MapId = mapId;
            // The position from the old map is discarded until the next member update arrives with
            // a position on the new map.
            m.HasPosition = false; // wait for the server's next update
            Changed?.Invoke();
        }

        static void HandleBrd(byte[] p)
        {
            int at = 0;
            // The character number comes first here, unlike the party-first order of the other
            // messages.
            if (!ReadInt(p, ref at, out int chaNum)) return;
            if (!ReadInt(p, ref at, out int party)) return;
            if (!ReadInt(p, ref at, out int master)) return;

            // Party 0 means the character left any party; anything else stores or replaces the
            // tag, which the remote player then redraws.
            if (party == 0) tags.Remove(chaNum);
            else            tags[chaNum] = (party, master);
            RemotePlayerManager.Instance?.GetPlayer(chaNum)?.RefreshPartyTag();
        }

        static void HandleOptionBrd(byte[] p)
        {
            int at = 0;
            if (!ReadInt(p, ref at, out int party)) return;
            if (!ReadInt(p, ref at, out int master)) return;
            if (!ReadInt(p, ref at, out int optItem)) return;
            if (!ReadInt(p, ref at, out int optMoney)) return;
            if (!ReadInt(p, ref at, out int optPrivate)) return;
            if (party != PartyId) return;

            // The old option is kept so the two chat lines below report only what actually
            // changed.
            RanPartyOption was = Option;
            Option = new RanPartyOption(optItem, optMoney, optPrivate);
            // The broadcast also carries the master, which is applied as well.
            MasterChaNum = master;

            // Item and money rules share one line, so a change to either prints both current
            // words.
            if (was.Item != Option.Item || was.Money != Option.Money)
                Print(Ep7Net.Printf(RanGameText.Get("PARTY_OPTION_CHANGE"), Option.ItemWord, Option.MoneyWord));
            if (was.Private != Option.Private)
                Print(Ep7Net.Text(Option.Private ? "PARTY_PRIVACY_CHANGE_2" : "PARTY_PRIVACY_CHANGE_1",
                    Option.Private ? Tr.T("เปลี่ยนปาร์ตี้เป็นแบบส่วนตัว") : Tr.T("เปลี่ยนปาร์ตี้เป็นแบบเปิด")));
            Changed?.Invoke();
        }

        static void HandlePickupBrd(byte[] p)
        {
            int at = 0;
            if (!ReadInt(p, ref at, out int chaNum)) return;
            if (!ReadInt(p, ref at, out int mid)) return;
            if (!ReadInt(p, ref at, out int sid)) return;
            // The local character's own pickups are skipped; a mate missing from Members is still
            // announced, with an empty name.
            if (chaNum == GameSession.ChaNum) return; // own pickups are not announced

            string who = Find(chaNum)?.Name ?? string.Empty;
            // An item missing from the table shows as its two numbers, for example (12,3).
            string item = RanItemTable.Get(mid, sid)?.Name ?? $"({mid},{sid})";
            Print(Ep7Net.Printf(RanGameText.Get("PARTY_MBR_PICKUP_BRD"), RanCharName.Display(who), item));
        }

        // --- item tender ----------------------------------------------------------------
        // The handlers print into chat: there is no popup.

        /// <summary>NET_MSG_PARTY_TENDER_ADD: the drop and its countdown (PartyID, DropID,
        /// BaseChaNum, MID, SID, name, wait seconds). A lottery (5) answers with a bid
        /// straight away.</summary>
        static void HandleTenderAdd(byte[] p)
        {
            // The seven fields, in order: party, drop id, the base character number, mid, sid, a
            // name and the wait seconds as a float.
            int at = 0;
            if (!ReadInt(p, ref at, out int party)) return;
            if (!ReadInt(p, ref at, out int dropId)) return;
            if (!ReadInt(p, ref at, out int baseChaNum)) return;
            if (!ReadInt(p, ref at, out int mid)) return;
            if (!ReadInt(p, ref at, out int sid)) return;
            if (!ReadStr(p, ref at, out string baseName)) return;
            if (!ReadFloat(p, ref at, out float waitSec)) return;
            if (party != PartyId) return;

            RanItemTable.Item it = RanItemTable.Get(mid, sid);
            // Thai keeps the server's translated name; otherwise the local item name wins.
            if (it != null && !string.IsNullOrEmpty(it.Name)
                && (!RanLanguage.IsThai || string.IsNullOrEmpty(baseName)))
                baseName = it.Name;
            else if (string.IsNullOrEmpty(baseName))
                baseName = $"({mid},{sid})";

            // The name is remembered by drop id so the later FB or JUNK line can use it; those
            // handlers remove the entry.
            tenderNames[dropId] = baseName;
            // Base value 5 is the lottery case: one line is printed and a bid with party and drop
            // id is sent right away, with no countdown line.
            if (baseChaNum == 5) // lottery
            {
                RanChatManager.Instance?.LocalSystem(
                    Tr.F("เริ่มทอยลูกเต๋าแย่ง {0}", baseName));
                var bid = new Writer();
                bid.Int(party); bid.Int(dropId);
                Send((NetMsgType)MsgTenderBid, bid.ToArray());
                return;
            }
            // The wait is cut toward zero, so 29.7 seconds shows as 29s.
            RanChatManager.Instance?.LocalSystem($"{baseName}: {(int)waitSec}s");
        }

        /// <summary>NET_MSG_PARTY_TENDER_FB - the outcome and the dice rolls of a
        /// lottery.</summary>
        static void HandleTenderFb(byte[] p)
        {
            int at = 0;
            if (!ReadInt(p, ref at, out int party)) return;
            if (!ReadInt(p, ref at, out int dropId)) return;
            if (!ReadInt(p, ref at, out int baseChaNum)) return;
            if (!ReadStr(p, ref at, out string baseName)) return;
            if (!ReadStr(p, ref at, out string contender)) return;
            // The header ends with the number of dice rolls that follow. Each roll is a bidder
            // number, name and dice value, read in the loop below.
            if (!ReadInt(p, ref at, out int rolls)) return;
            if (party != PartyId) return;

            if (tenderNames.TryGetValue(dropId, out string known))
            {
                // Outside Thai the remembered local item name replaces the server's item string;
                // the entry is removed in every language.
                if (!RanLanguage.IsThai) contender = known;
                tenderNames.Remove(dropId);
            }

            for (int i = 0; i < rolls; i++)
            {
                // A roll cut short ends the handler before the winner line is printed.
                if (!ReadInt(p, ref at, out int bidderChaNum)) return;
                if (!ReadStr(p, ref at, out string bidderName)) return;
                if (!ReadInt(p, ref at, out int diceNum)) return;
                // Only rolls by members on the same map as the local character are printed, so
                // members elsewhere or missing from Members stay silent.
                if (Find(bidderChaNum)?.IsSameMap == true)
                    RanChatManager.Instance?.LocalSystem(
                        Tr.F("{0} ทอยได้ {1}", bidderName, diceNum));
            }
            // No winner line when the base character is 0 or is the local character.
            if (baseChaNum != 0 && baseChaNum != GameSession.ChaNum)
                RanChatManager.Instance?.LocalSystem(
                    Tr.F("{0} ได้รับ {1}", baseName, contender));
        }

        /// <summary>NET_MSG_PARTY_TENDER_JUNK - the drop nobody wanted is gone.</summary>
        static void HandleTenderJunk(byte[] p)
        {
            int at = 0;
            if (!ReadInt(p, ref at, out int party)) return;
            if (!ReadInt(p, ref at, out int dropId)) return;
            if (!ReadStr(p, ref at, out string name)) return;
            if (party != PartyId) return;

            // Prefer the local name when we saw the ADD, else the server's name.
            if (tenderNames.TryGetValue(dropId, out string known))
            {
                // As in HandleTenderFb, the local name wins only outside Thai, and the entry is
                // dropped either way.
                if (!RanLanguage.IsThai) name = known;
                tenderNames.Remove(dropId);
            }
            RanChatManager.Instance?.LocalSystem(Tr.F("ทิ้ง {0} แล้ว", name));
        }

        /// <summary>Hand a pending drop to a mate. Master only, and only to a member of
        /// this party.</summary>
        public static void TenderTransfer(int dropId, int chaNum)
        {
            // The master check uses local state, and the target must be in Members; otherwise
            // nothing is sent and no notice is shown.
            if (!IsMaster || Find(chaNum) == null) return;
            var w = new Writer();
            w.Int(PartyId); w.Int(dropId); w.Int(chaNum);
            Send((NetMsgType)MsgTenderTransfer, w.ToArray());
        }

        /// <summary>Discard a pending drop on the party's behalf. Master only.</summary>
        public static void TenderJunk(int dropId)
        {
            if (!IsMaster) return;
            var w = new Writer();
            w.Int(PartyId); w.Int(dropId);
            Send((NetMsgType)MsgTenderJunk, w.ToArray());
        }

        // --- outbound -------------------------------------------------------------------
        public static void Invite(int chaNum, string name = null)
        {
            // Inside a party only the master invites.
            if (InParty && !IsMaster)
            {
                // A member that is not master gets a notice and nothing is sent. While solo anyone
                // may invite, which starts a new party.
                NoticeOnlyLeader();
                return;
            }
            // Solo invites carry ReqOption, which ChangeOption sets while out of a party; in a
            // party the current Option is used.
            RanPartyOption opt = InParty ? Option : ReqOption;
            var w = new Writer();
            w.Int(chaNum); w.Str(name ?? string.Empty);
            w.Int(opt.Item); w.Int(opt.Money); w.Int(opt.Private ? 1 : 0);
            Send(NetMsgType.NET_MSG_PARTY_INVITE, w.ToArray());
        }

        public static void AnswerInvite(bool accept)
        {
            // Copied before the send so ClearInvite can null the property after the answer is
            // written.
            InviteInfo inv = PendingInvite;
            if (inv == null) return;
            SendInviteAnswer(inv, accept);
            ClearInvite();
        }

        static void SendInviteAnswer(InviteInfo inv, bool accept, bool auto = false)
        {
            // Answers sent automatically use default options; a manual answer returns the options
            // the invite offered.
            RanPartyOption opt = auto ? RanPartyOption.Default : inv.Option;
            var w = new Writer();
            w.Int(inv.Token); w.Int(inv.MasterChaNum);
            // The wire code is 0 for accept and 1 for refuse, the reverse of the bool.
            w.Int(accept ? 0 : 1);
            w.Int(opt.Item); w.Int(opt.Money); w.Int(opt.Private ? 1 : 0);
            Send(NetMsgType.NET_MSG_PARTY_INVITE_ANSWER, w.ToArray());
        }

        /// <summary>Kick another member (master only) or leave (any member).</summary>
        public static void Secede(int chaNum, int actionType)
        {
            // Three local checks run before sending: in a party, only the master names others, and
            // the target must be in Members.
            if (!InParty) return;
            // Only the master may name someone else.
            if (chaNum != GameSession.ChaNum && !IsMaster) return;
            // Only a character that is in this party. The player menu also offers
            // "ลบออกจากปาร์ตี้" on other players, which is not ours to send.
            if (Find(chaNum) == null) return;
            var w = new Writer();
            w.Int(PartyId); w.Int(chaNum); w.Int(actionType);
            Send(NetMsgType.NET_MSG_PARTY_SECEDE, w.ToArray());
        }

        public static void Leave()
        {
            // The master cannot leave this way and is told to pass the lead or dissolve; the
            // refusal text comes from Ep7Net.Text with a Thai fallback.
            if (IsMaster) { Refuse(Ep7Net.Text("PARTY_QUIT_MASTER", Tr.T("หัวหน้าปาร์ตี้ออกเองไม่ได้ - โอนหัวหน้าหรือยุบปาร์ตี้"))); return; }
            Secede(GameSession.ChaNum, ActionSecede);
        }

        public static void Kick(int chaNum) => Secede(chaNum, ActionBan);

        public static void GiveLead(int chaNum)
        {
            if (!IsMaster) { NoticeOnlyLeader(); return; }
            // Passing the lead to oneself is ignored without a notice.
            if (chaNum == GameSession.ChaNum) return;
            Member m = Find(chaNum);
            // A target not in Members gets the same offline notice as an offline member.
            if (m == null || m.Offline) { RanUnityClient.UI.Hud.RanHudMobile.Instance?.ShowNotice(Tr.T("สมาชิกคนนี้ออฟไลน์อยู่ โอนหัวหน้าไม่ได้")); return; }
            var w = new Writer();
            w.Int(PartyId); w.Int(chaNum);
            Send(NetMsgType.NET_MSG_PARTY_AUTHORITY_REQ, w.ToArray());
        }

        /// <summary>Tells the player that only the party leader can do this.</summary>
        static void NoticeOnlyLeader()
        {
            RanUnityClient.UI.Hud.RanHudMobile.Instance?.ShowNotice(Tr.T("เฉพาะหัวหน้าปาร์ตี้เท่านั้นที่ทำได้"));
        }

        public static void Dissolve()
        {
            if (!IsMaster) { NoticeOnlyLeader(); return; }
            // The body is just the party id, built by IntAndArray.
            Send(NetMsgType.NET_MSG_PARTY_DISSOLVE_REQ, new Writer().IntAndArray(PartyId));
        }

        /// <summary>
        /// Ask to join a party from the finder board.
        /// </summary>
        public static void SendJoinAsk(int partyId)
        {
            // Sent whether or not the character is already in a party; the server's JOIN_ASK_FB
            // reports the outcome.
            var w = new Writer();
            w.Int(partyId);
            Send(NetMsgType.NET_MSG_PARTY_JOIN_ASK_REQ, w.ToArray());
        }

        /// <summary>The master answers a join request the server forwarded.</summary>
        public static void SendJoinAskAnswer(int askerChaNum, bool accept)
        {
            // Uses the party id stored with the ask, falling back to the current party when the
            // ask is unknown, for example after a Reset cleared joinAsks.
            int partyId = joinAsks.TryGetValue(askerChaNum, out var a) ? a.party : PartyId;
            joinAsks.Remove(askerChaNum);
            var w = new Writer();
            // Accept is sent as a single byte, unlike the int answer in SendInviteAnswer.
            w.Int(partyId); w.Int(askerChaNum); w.Byte(accept ? (byte)1 : (byte)0);
            Send(NetMsgType.NET_MSG_PARTY_JOIN_ASK_ANSWER, w.ToArray());
        }

        /// <summary>
        /// Inert: no warp-to-leader request is sent.
        /// </summary>
        public static void SendWarpToLeader()
        {
        }

        /// <summary>Inert: the party name is not set from the client.</summary>
        public static void SendSetPartyName(string name)
        {
        }

        static void HandleWarpFb(byte[] p)
        {
            // Prefer the server's text; else the first byte tells success.
            int at = 1;
            // A null or empty payload fails both tests and gives the failure text.
            string msg = (p != null && p.Length >= 1 && ReadStr(p, ref at, out string text) && text.Length > 0)
                ? Tr.Server(text)
                : (p != null && p.Length >= 1 && p[0] != 0) ? Tr.T("วาร์ปไปหาหัวปาร์ตี้แล้ว") : Tr.T("วาร์ปไม่สำเร็จ");
            RanUnityClient.UI.Hud.RanHudMobile.Instance?.ShowNotice(msg);
        }

        /// <summary>Search the finder board for one area (0 = all).</summary>
        public static void SendFinderSearch(int index)
        {
            var w = new Writer();
            // The index is the FinderMap.Index of the chosen area.
            w.Int(index);
            Send(NetMsgType.NET_MSG_PARTY_FINDER_LIST_REQ, w.ToArray());
        }

        /// <summary>Toolbar-compatible "all parties" query.</summary>
        public static void SendFinderListReq() => SendFinderSearch(0);

        static void HandleFinderSearchFb(byte[] p)
        {
            int at = 0;
            if (!ReadInt(p, ref at, out int flag)) return;
            // A start code clears the board and raises FinderListReceived with null, so listeners
            // must accept a null list as the sign that a search has begun.
            if (flag == FinderSearchStart)
            {
                FinderResults.Clear();
                FinderSearching = true;
                FinderListReceived?.Invoke(null);
            }
            else FinderSearching = false;

            // Casting to uint sends negative flags past the array length, so they fall back to the
            // default failure text like codes above 4.
            string msg = Ep7Net.Text((uint)flag < SearchFbKeys.Length
                ? SearchFbKeys[flag] : null, Tr.T("ค้นหาไม่สำเร็จ"));
            // Only the start code is printed in the party colour; every other code is a refusal.
            if (flag == FinderSearchStart) Print(msg); else Refuse(msg);
        }

        /// <summary>
        /// Finder rows: a count, then PartyID, Members, ItemOpt, MoneyOpt, MasterChaNum,
        /// School, ClassIndex, Master, MapName per row.
        /// </summary>
        static void HandleFinderList(byte[] p)
        {
            int at = 0;
            // The count comes from the payload; a truncated row ends the loop, and the rows read
            // before it stay.
            if (!ReadInt(p, ref at, out int count)) return;

            for (int i = 0; i < count; i++)
            {
                FinderRow r = new FinderRow();
                if (!ReadInt(p, ref at, out r.PartyId)) break;
                if (!ReadInt(p, ref at, out r.Members)) break;
                if (!ReadInt(p, ref at, out r.ItemOpt)) break;
                if (!ReadInt(p, ref at, out r.MoneyOpt)) break;
                if (!ReadInt(p, ref at, out r.MasterChaNum)) break;
                if (!ReadInt(p, ref at, out r.School)) break;
                if (!ReadInt(p, ref at, out r.ClassIndex)) break;
                if (!ReadStr(p, ref at, out r.Master)) break;
                if (!ReadStr(p, ref at, out r.MapName)) break;

                // Rows replace older rows with the same party id, so results from several messages
                // build up until the next start code clears them.
                FinderResults.RemoveAll(x => x.PartyId == r.PartyId);
                FinderResults.Add(r);
            }

            // Raised after every list message, including a partial one, with the shared live list,
            // not a copy.
            FinderListReceived?.Invoke(FinderResults);
        }

        static void HandleFinderDone()
        {
            // Ends the searching state even if no list message arrived.
            FinderSearching = false;
            FinderListReceived?.Invoke(FinderResults);
        }

        static readonly string[] SearchFbKeys =
        {
            "EMPARTY_FINDER_SEARCH_FB_FAIL", "EMPARTY_FINDER_SEARCH_FB_FUNCTION_DISABLED",
            "EMPARTY_FINDER_SEARCH_FB_INVALID_TYPE", "EMPARTY_FINDER_SEARCH_FB_REQUIRE_TIME",
            "EMPARTY_FINDER_SEARCH_FB_START_SEARCH",
        };

        static readonly string[] JoinFbKeys =
        {
            "EMPARTY_FINDER_JOIN_FB_FAIL", "EMPARTY_FINDER_JOIN_FB_FUNCTION_DISABLED",
            "EMPARTY_FINDER_JOIN_FB_INVALID_PARTY", "EMPARTY_FINDER_JOIN_FB_REQUIRE_TIME",
            "EMPARTY_FINDER_JOIN_FB_PARTY_PRIVATE", "EMPARTY_FINDER_JOIN_FB_REQUEST_SENT",
            "EMPARTY_FINDER_JOIN_FB_PARTY_FULL", "EMPARTY_FINDER_JOIN_FB_IN_PARTY",
            "EMPARTY_FINDER_JOIN_FB_DECLINE", "EMPARTY_FINDER_JOIN_FB_CLUB_BATTLE",
            "EMPARTY_FINDER_JOIN_FB_MAP_PARTY_BLOCK_LEADER",
            "EMPARTY_FINDER_JOIN_FB_MAP_PARTY_BLOCK_MEMBER",
        };

        public static readonly List<FinderRow> FinderResults = new List<FinderRow>();

        public static bool FinderSearching { get; private set; }

        public static event Action<List<FinderRow>> FinderListReceived;

        // Pending join requests, keyed by the asker's character number.
        private static readonly Dictionary<int, (int party, int school)> joinAsks =
            new Dictionary<int, (int, int)>();

        /// <summary>The school of a pending join asker, for the master's prompt.</summary>
        public static int JoinAskSchool(int chaNum)
        {
            // Returns -1 when no ask from that character is pending.
            return joinAsks.TryGetValue(chaNum, out var a) ? a.school : -1;
        }

        /// <summary>Someone asked to join; raised on the master with the asker's
        /// character number, name, level and class.</summary>
        public static event Action<int, string, int, int> JoinAskReceived;

        static void HandleJoinAskToMaster(byte[] p)
        {
            int at = 0;
            if (!ReadInt(p, ref at, out int party)) return;
            if (!ReadInt(p, ref at, out int chaNum)) return;
            if (!ReadInt(p, ref at, out int school)) return;
            if (!ReadInt(p, ref at, out int classIndex)) return;
            if (!ReadInt(p, ref at, out int level)) return;
            if (!ReadStr(p, ref at, out string name)) return;
            // A repeat ask from the same character overwrites the stored party and school.
            joinAsks[chaNum] = (party, school);
            JoinAskReceived?.Invoke(chaNum, name, level, classIndex);
        }

        static void HandleJoinAskFb(byte[] p)
        {
            int at = 0;
            // A body shorter than four bytes falls back to its first byte, so a one-byte body
            // holding 5 still counts as FinderJoinRequestSent; an empty or null body gives
            // FinderJoinFail.
            int flag = ReadInt(p, ref at, out int f) ? f
                : (p != null && p.Length >= 1 ? p[0] : (int)FinderJoinFail);
            string msg = Ep7Net.Text((uint)flag < JoinFbKeys.Length
                ? JoinFbKeys[flag] : null, Tr.T("เข้าร่วมไม่สำเร็จ"));
            // Only the request-sent result is printed as a normal party line; all others are
            // refusals.
            if (flag == FinderJoinRequestSent) Print(msg); else Refuse(msg);
        }

        static void HandleNameBrd(byte[] p)
        {
            int at = 0;
            if (!ReadStr(p, ref at, out string name)) return;
            // The name is applied to the current party without a party id check.
            PartyName = name ?? string.Empty;
            Changed?.Invoke();
        }

        static void HandleGoalBrd(byte[] p)
        {
            // The whole party's goal; it is shown on the board, not printed to chat.
            int at = 0;
            // Goals for other party ids are ignored; the body order is party, goal, note.
            if (!ReadInt(p, ref at, out int partyId)) return;
            if (!ReadInt(p, ref at, out int goal)) return;
            if (!ReadStr(p, ref at, out string note)) return;
            if (partyId != PartyId) return;
            SetGoal(goal, note);
        }

        static void SetGoal(int goal, string note)
        {
            // Out-of-range goals become GoalNone, and a null note becomes empty before the
            // comparison.
            int g = goal >= GoalNone && goal < GoalNSize ? goal : GoalNone;
            string n = note ?? string.Empty;
            // When neither value changed, no events fire.
            if (Goal == g && GoalNote == n) return;
            Goal = g;
            GoalNote = n;
            GoalChanged?.Invoke();
            Changed?.Invoke();
        }

        /// <summary>Inert: no refresh request is sent.</summary>
        public static void SendRefreshReq() { }

        public static void ChangeOption(RanPartyOption option)
        {
            // While solo the option is only stored for later invites, and the panel repaints;
            // nothing is sent.
            if (!InParty) { ReqOption = option; Changed?.Invoke(); return; }
            // Members who are not master get the notice; the master's change takes effect only
            // when the server answers with the option broadcast.
            if (!IsMaster) { NoticeOnlyLeader(); return; }
            var w = new Writer();
            w.Int(PartyId); w.Int(option.Item); w.Int(option.Money); w.Int(option.Private ? 1 : 0);
            Send(NetMsgType.NET_MSG_PARTY_CHANGE_OPTION, w.ToArray());
        }

        // --- internals ------------------------------------------------------------------

        /// <summary>
        /// Party tag (party, master) of every character the server announced with
        /// NET_MSG_PARTY_BRD.
        /// </summary>
        static readonly Dictionary<int, (int party, int master)> tags =
            new Dictionary<int, (int, int)>();

        public static void TickInvite()
        {
            // Expiry happens only when this is polled; between calls an expired invite is still
            // PendingInvite, although HandleInviteTar already treats it as expired.
            if (PendingInvite != null && Time.realtimeSinceStartup >= PendingInvite.ExpiresAt)
                ClearInvite();
        }

        static void ClearInvite()
        {
            // InviteCleared fires only when there was an invite to clear.
            if (PendingInvite == null) return;
            PendingInvite = null;
            InviteCleared?.Invoke();
        }

        static void Send(NetMsgType type, byte[] body)
        {
            // Without a NetworkManager instance the message is dropped silently, so commands give
            // no feedback.
            if (NetworkManager.Instance == null) return;
            NetworkManager.Instance.SendData(PacketHandler.CreatePacket((uint)type, body));
        }

        static void Print(string text)
        {
            // Party lines are written in the party colour, and also shown as a notice.
            if (string.IsNullOrEmpty(text)) return;
            string html = ColorUtility.ToHtmlStringRGB(RanChatColor.Party);
            RanHudMobile.Instance?.AddChatLine($"<color=#{html}>{text}</color>", RanChatType.No);
            RanHudMobile.Instance?.ShowNotice(text);
        }

        /// <summary>A refusal is printed in the refused colour; the notice underneath is
        /// the same line either way.</summary>
        static void Refuse(string text)
        {
            // Same as Print, but in the refused colour; empty text is skipped.
            if (string.IsNullOrEmpty(text)) return;
            string html = ColorUtility.ToHtmlStringRGB(RanChatColor.Refused);
            RanHudMobile.Instance?.AddChatLine($"<color=#{html}>{text}</color>", RanChatType.No);
            RanHudMobile.Instance?.ShowNotice(text);
        }

        /// <summary>
        /// Seed the panel with sample data. No server reply accompanies this.
        /// </summary>
        public static void SetSample(int partyId, int master, RanPartyOption option,
                                     IEnumerable<Member> members)
        {
            // Only party id, master, option and members are replaced; goal, name and tags stay as
            // they were.
            PartyId = partyId;
            MasterChaNum = master;
            Option = option;
            Members.Clear();
            if (members != null) Members.AddRange(members);
            Changed?.Invoke();
        }

        /// <summary>Fills the finder board with sample rows.</summary>
        public static void SetSampleFinder(IEnumerable<FinderRow> rows)
        {
            FinderResults.Clear();
            if (rows != null) FinderResults.AddRange(rows);
            // Search state ends and listeners get the sample rows as if a list had arrived.
            FinderSearching = false;
            FinderListReceived?.Invoke(FinderResults);
        }

        /// <summary>Show the invite popup for a player we invented, so the popup can be
        /// reached without a second character to invite.</summary>
        public static void SampleInvite(string masterName, RanPartyOption option)
        {
            // PartyId 0 and the token are placeholders; answering this invite still sends a real
            // INVITE_ANSWER through AnswerInvite.
            var inv = new InviteInfo
            {
                PartyId = 0, Token = 1, MasterChaNum = 900001,
                MasterName = masterName, Option = option, ExpiresAt = float.MaxValue,
            };
            PendingInvite = inv;
            InviteReceived?.Invoke(inv);
        }

        /// <summary>Drive the master's join prompt with sample data.</summary>
        public static void SampleJoinAsk(int partyId, int chaNum, int school,
                                         int classIndex, int level, string name)
        {
            // Stored like a real ask, so SendJoinAskAnswer and JoinAskSchool work on it.
            joinAsks[chaNum] = (partyId, school);
            JoinAskReceived?.Invoke(chaNum, name, level, classIndex);
        }

        // --- wire reads -----------------------------------------------------------------

        static Member ReadMember(byte[] p, ref int at)
        {
            // Ten fields in a fixed order, nine ints and then the name; any short read returns
            // null with the offset already moved.
            var m = new Member();
            if (!ReadInt(p, ref at, out m.ChaNum)) return null;
            if (!ReadInt(p, ref at, out m.ClassIndex)) return null;
            if (!ReadInt(p, ref at, out m.School)) return null;
            if (!ReadInt(p, ref at, out m.Level)) return null;
            if (!ReadInt(p, ref at, out m.MapId)) return null;
            if (!ReadInt(p, ref at, out m.Hp)) return null;
            if (!ReadInt(p, ref at, out m.MaxHp)) return null;
            if (!ReadInt(p, ref at, out m.Mp)) return null;
            if (!ReadInt(p, ref at, out m.MaxMp)) return null;
            if (!ReadStr(p, ref at, out m.Name)) return null;
            return m;
        }

        static bool ReadInt(byte[] p, ref int at, out int v)
        {
            v = 0;
            // Needs four bytes from at; on failure v stays 0 and at does not move.
            if (p == null || at + 4 > p.Length) return false;
            // Reads in the machine's byte order, which matches Writer.Int, since both use
            // BitConverter.
            v = BitConverter.ToInt32(p, at);
            at += 4;
            return true;
        }

        static bool ReadFloat(byte[] p, ref int at, out float v)
        {
            v = 0f;
            if (p == null || at + 4 > p.Length) return false;
            v = BitConverter.ToSingle(p, at);
            at += 4;
            return true;
        }

        static bool ReadStr(byte[] p, ref int at, out string v)
        {
            v = string.Empty;
            // A string is a 16-bit length followed by that many UTF-8 bytes, so a length prefix of
            // 3 takes the next three bytes.
            if (p == null || at + 2 > p.Length) return false;
            int len = BitConverter.ToUInt16(p, at);
            at += 2;
            // A length past the end fails after the prefix has been consumed, so at has already
            // moved 2 bytes.
            if (at + len > p.Length) return false;
            // A zero length gives the empty string and still succeeds.
            if (len > 0) v = Encoding.UTF8.GetString(p, at, len);
            at += len;
            return true;
        }

        /// <summary>Builds a packet body: ints, bytes and length-prefixed UTF-8 strings.</summary>
        sealed class Writer
        {
            readonly System.Collections.Generic.List<byte> bytes = new System.Collections.Generic.List<byte>(64);

            public void Int(int v) { bytes.AddRange(BitConverter.GetBytes(v)); }
            public void Byte(byte v) { bytes.Add(v); }
            public void Str(string s)
            {
                byte[] b = Encoding.UTF8.GetBytes(s ?? string.Empty);
                // The body is capped at 65535 bytes so its length fits the 16-bit prefix that
                // ReadStr expects.
                if (b.Length > 65535) Array.Resize(ref b, 65535);
                bytes.AddRange(BitConverter.GetBytes((ushort)b.Length));
                bytes.AddRange(b);
            }
            public byte[] ToArray() => bytes.ToArray();
            /// <summary>
            /// Appends the int to whatever is already written and returns the whole buffer.
            /// </summary>
            public byte[] IntAndArray(int v) { Int(v); return ToArray(); }
        }
    }
}
