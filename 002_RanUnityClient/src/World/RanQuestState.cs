/*
 * Keeps the client's quest and NPC-talk state in shared static collections, fed by server messages
 * and read by UI code. Handle sends each incoming message type to a handler. The handler parses
 * the payload with the bounds-checked Read helpers and updates Proc, End, Tracked, Markers or
 * CurrentPage. It may also print chat and notice lines and raise Changed, MarkersChanged,
 * PageReceived or ActionReceived. A sync message rebuilds Proc, End and Tracked from scratch,
 * while the other quest messages patch single entries. Player actions go the other way through the
 * Send methods, which build small bodies with Writer and pass them to the network manager.
 */
using System;
using System.Collections.Generic;
using System.Text;
using RanUnityClient.Ep1;
using RanUnityClient.Network;
using RanUnityClient.UI.Hud;
using UnityEngine;
namespace RanUnityClient.World
{
    public static class RanQuestState
    {
        /// <summary>
        /// Feedback codes matched against the first int of a quest-start feedback payload in
        /// HandleStartFb.
        /// </summary>
        public const int StartFbOk = 0, StartFbFail = 1,
            StartFbMinimumPlayer = 2, StartFbMaximumPlayer = 3,
            StartFbAlready = 4, StartFbDonAgain = 5, StartFbDonRepeat = 6,
            StartFbCondition = 7, StartFbNeedMoney = 8;
        /// <summary>
        /// Codes matched against the second int of a complete-feedback payload; here Fail is 0 and
        /// Ok is 1, unlike the start codes where 0 is Ok.
        /// </summary>
        public const int CompleteFbFail = 0, CompleteFbOk = 1, CompleteFbNoInven = 2;
        /// <summary>
        /// Objective types carried by an objective-done message; in HandleObjDone each one sets one
        /// StepProg flag.
        /// </summary>
        public const int ObjTalk = 0, ObjQItem = 1, ObjReach = 2, ObjLevel = 3;

        /// <summary>
        /// Feedback values of a talk action; a value with no constant here, such as 5 to 9, prints
        /// nothing but is still passed to ActionReceived.
        /// </summary>
        public const int TalkFbOk = 0, TalkFbNpc = 1, TalkFbDistance = 2, TalkFbType = 3,
            TalkFbTalk = 4, TalkFbTradeFail = 10, TalkFbTradeItemFail = 11,
            TalkFbTradeInsertFail = 12, TalkFbUnsupported = 20;
        public const byte TalkFirstTime = 1, TalkQuestStep = 2, TalkQuestStart = 3,
            TalkQuestIng = 4, TalkBasicTalk = 5;

        public const byte IconHeal = 0, IconTrade = 1, IconStartPoint = 2,
            IconStorage = 3, IconMarket = 4, IconResetPoint = 5, IconBus = 6,
            IconQuestStart = 7, IconQuestIng = 8, IconTalk = 9;

        /// <summary>
        /// ActionPageMove is also the kind OpenShop raises locally, with no network traffic.
        /// </summary>
        public const int ActionDoNothing = 0, ActionPageMove = 1, ActionBasic = 2,
            ActionQuestStart = 3, ActionQuestStep = 4;
        /// <summary>
        /// Action kinds compared in HandleAction, where BasicItemTrade, BasicStartPoint and
        /// BasicCure choose specific message texts.
        /// </summary>
        public const int BasicStorage = 0, BasicMarket = 1, BasicCure = 2,
            BasicStartPoint = 3, BasicItemTrade = 5, BasicBusStation = 6,
            BasicClubNew = 7, BasicClubUp = 8, BasicClubStorage = 11,
            BasicItemRebuild = 12, BasicRecoveryExp = 14, BasicRandomPage = 15,
            BasicItemSearch = 16, BasicAttendance = 17, BasicNpcShopEx = 29,
            BasicItemExchange = 30, BasicHireSummon = 1000;
        public const int BasicOddEven = 13;

        public const byte MarkerAvailable = 1, MarkerTarget = 2;
        /// <summary>
        /// MaxTracked caps Track. AutoTrackAtJoin caps how many quests a sync tracks automatically,
        /// taken in payload order.
        /// </summary>
        public const int MaxTracked = 20;
        public const int AutoTrackAtJoin = 5;

        /// <summary>
        /// Per-step objective flags for one quest in progress; the quest counts as completable only
        /// when all five flags are set on its last step.
        /// </summary>
        public sealed class StepProg
        {
            public bool Talk, QItem, MobAll, Reach, Level;
            /// <summary>
            /// Kill count as last reported by the server; it is stored, not counted locally.
            /// </summary>
            public int NumMob;
        }

        /// <summary>
        /// A quest item held for a quest, given as a (Mid, Sid) pair with a stack count.
        /// </summary>
        public sealed class QuestItem
        {
            public int Mid, Sid, Count;
        }

        /// <summary>
        /// One quest in progress as received from the server; HandleProg replaces the whole object
        /// on each update rather than patching it.
        /// </summary>
        public sealed class Prog
        {
            /// <summary>
            /// Step is a zero-based index into the quest table's steps, since IsCompletable
            /// compares it with StepCount - 1.
            /// </summary>
            public int Id, Step, Count;
            public long StartUnix;
            public StepProg StepProg = new StepProg();
            public List<QuestItem> Items = new List<QuestItem>();

            /// <summary>
            /// Looked up in the quest table on every access, so a quest id the table does not know
            /// gives null here and null for CurrentStep.
            /// </summary>
            public RanQuestTable.Quest Quest => RanQuestTable.Get(Id);
            public RanQuestTable.Step CurrentStep => Quest?.GetStep(Step);

            // Total count of one (mid,sid) among the quest's items.
            public int CountItem(long itemDwId)
            {
                // Packs the low 16 bits of Mid into bits 0-15 and of Sid into bits 16-31 and
                // compares the result with the key. For example, Mid 3 and Sid 2 give 3 | (2 <<
                // 16) = 131075. Counts of repeated entries with the same pair are summed.
                int n = 0;
                foreach (QuestItem it in Items)
                    if (((it.Mid & 0xFFFF) | ((long)(it.Sid & 0xFFFF) << 16)) == itemDwId)
                        n += it.Count;
                return n;
            }

            public bool IsCompletable
            {
                get
                {
                    RanQuestTable.Quest q = Quest;
                    // Only the last step can complete. With StepCount 3 the quest must be on Step
                    // 2, and an unknown or stepless quest is never completable.
                    if (q == null || q.StepCount == 0 || Step != q.StepCount - 1) return false;
                    return StepProg.Talk && StepProg.QItem && StepProg.MobAll && StepProg.Reach && StepProg.Level;
                }
            }
        }

        /// <summary>
        /// A finished quest record; Complete false means the end message reported a failure.
        /// </summary>
        public sealed class EndRec
        {
            public int Id, Count;
            public bool Complete;
            public long EndUnix;
        }

        /// <summary>
        /// One selectable line on an NPC talk page, filled in field order by HandlePage.
        /// </summary>
        public sealed class TalkRow
        {
            public int Glob, TalkNid;
            public byte Kind, Icon;
            /// <summary>
            /// QuestId0 starts at -1 but is always overwritten once a row is parsed, because a
            /// short read drops the whole page.
            /// </summary>
            public int ActionKind, ActionNo, BeginMoney, QuestId0 = -1;
        }

        /// <summary>
        /// A parsed talk page; its text is not in the packet but is looked up from NtkName, DlgNid
        /// and CaseIdx.
        /// </summary>
        public sealed class TalkPage
        {
            public int GaeaId, CrowId, DlgNid, CaseIdx, RandomTime;
            public bool HasShop;
            public string NtkName = string.Empty;
            public List<TalkRow> Rows = new List<TalkRow>();

            /// <summary>
            /// Recomputed on every read, not cached.
            /// </summary>
            public string Sentence => RanNpcTalkText.Sentence(NtkName, DlgNid, CaseIdx);

            public string ButtonText(TalkRow r)
            {
                return RanNpcTalkText.Button(NtkName, DlgNid, CaseIdx, r.TalkNid);
            }
        }

        /// <summary>
        /// Quests in progress, keyed by quest id.
        /// </summary>
        public static readonly Dictionary<int, Prog> Proc = new Dictionary<int, Prog>();
        /// <summary>
        /// Finished quests, keyed by quest id. An id can sit in both Proc and End, since HandleEnd
        /// leaves Proc alone.
        /// </summary>
        public static readonly Dictionary<int, EndRec> End = new Dictionary<int, EndRec>();
        /// <summary>
        /// Quest ids shown in the tracker, in insertion order; Track only adds ids present in Proc.
        /// </summary>
        public static readonly List<int> Tracked = new List<int>();
        public static TalkPage CurrentPage { get; private set; }

        // Talk row glob id last sent with SendNpcTalkSelect; -1 before any selection.
        public static int LastSelectedTalkGlobId { get; private set; } = -1;

        public static event Action Changed;
        public static event Action MarkersChanged;
        public static event Action<TalkPage> PageReceived;
        public static event Action<int, int, int> ActionReceived;   // gaeaId, actionKind, feedback

        /// <summary>
        /// Marker byte per NPC crow id, wholly replaced by each markers message.
        /// </summary>
        public static readonly Dictionary<int, byte> Markers = new Dictionary<int, byte>();

        /// <summary>
        /// Colours are 0-255 components divided by 255, so ColorGold turns into FFD700 when Print
        /// converts it to HTML.
        /// </summary>
        public static readonly Color ColorPaleGreen = new Color(152f / 255f, 251f / 255f, 152f / 255f);
        public static readonly Color ColorLightSkyBlue = new Color(135f / 255f, 206f / 255f, 250f / 255f);
        public static readonly Color ColorDarkGray = new Color(169f / 255f, 169f / 255f, 169f / 255f);
        public static readonly Color ColorGold = new Color(1.000f, 215f / 255f, 0.000f);
        public static readonly Color ColorOrange = new Color(1.000f, 165f / 255f, 0.000f);
        public static readonly Color ColorGreenYellow = new Color(173f / 255f, 1.000f, 47f / 255f);
        public static readonly Color ColorYellow = new Color(1.000f, 1.000f, 0.000f);
        public static readonly Color ColorForestGreen = new Color(34f / 255f, 139f / 255f, 34f / 255f);
        public static readonly Color ColorNegative = new Color(1f, 0.25f, 0.25f);

        public static Prog FindProc(int questId) => Proc.TryGetValue(questId, out Prog p) ? p : null;
        public static EndRec FindEnd(int questId) => End.TryGetValue(questId, out EndRec e) ? e : null;
        public static bool IsTracked(int questId) => Tracked.Contains(questId);
        /// <summary>
        /// Crow ids without an entry read as 0.
        /// </summary>
        public static byte MarkerOf(int crowId) => Markers.TryGetValue(crowId, out byte m) ? m : (byte)0;

        /// <summary>
        /// Returns true when the type belongs to this class and was passed to a handler, whether or
        /// not parsing then succeeded. Any other type returns false untouched.
        /// </summary>
        public static bool Handle(uint msgType, byte[] payload)
        {
            switch ((NetMsgType)msgType)
            {
                case NetMsgType.NET_MSG_NPC_TALK_PAGE: HandlePage(payload); return true;
                case NetMsgType.NET_MSG_NPC_TALK_ACTION: HandleAction(payload); return true;
                case NetMsgType.NET_MSG_QUEST_START_FB: HandleStartFb(payload); return true;
                case NetMsgType.NET_MSG_QUEST_PROG: HandleProg(payload); return true;
                case NetMsgType.NET_MSG_QUEST_PROG_DEL: HandleProgDel(payload); return true;
                case NetMsgType.NET_MSG_QUEST_END: HandleEnd(payload); return true;
                case NetMsgType.NET_MSG_QUEST_END_DEL: HandleEndDel(payload); return true;
                case NetMsgType.NET_MSG_QUEST_SYNC: HandleSync(payload); return true;
                case NetMsgType.NET_MSG_QUEST_MOB_KILL: HandleMobKill(payload); return true;
                case NetMsgType.NET_MSG_QUEST_OBJ_DONE: HandleObjDone(payload); return true;
                case NetMsgType.NET_MSG_QUEST_QITEM_PICKUP: HandleQItemPickup(payload); return true;
                case NetMsgType.NET_MSG_QUEST_COMPLETE_FB: HandleCompleteFb(payload); return true;
                case NetMsgType.NET_MSG_NPC_QUEST_MARKERS: HandleMarkers(payload); return true;
                default: return false;
            }
        }

        // ---------------------------------------------------------- handlers
        static void HandlePage(byte[] p)
        {
            // Layout: gaea id, crow id, name string, dialog id, case index, random time, shop
            // byte, row count, then the rows. Each read advances a.
            int a = 0;
            TalkPage page = new TalkPage();
            // Any short read returns before CurrentPage is set, so a cut-off page is dropped and
            // the earlier page and its listeners stay as they were.
            if (!ReadInt(p, ref a, out page.GaeaId)) return;
            if (!ReadInt(p, ref a, out page.CrowId)) return;
            if (!ReadStr(p, ref a, out page.NtkName)) return;
            if (!ReadInt(p, ref a, out page.DlgNid)) return;
            if (!ReadInt(p, ref a, out page.CaseIdx)) return;
            if (!ReadInt(p, ref a, out page.RandomTime)) return;
            if (!ReadByte(p, ref a, out byte shop)) return;
            page.HasShop = shop != 0;
            // A zero or negative count gives a page with no rows.
            if (!ReadInt(p, ref a, out int rowCount)) return;
            for (int i = 0; i < rowCount; i++)
            {
                // Each row takes 26 bytes: six ints and two bytes, in the order below.
                TalkRow r = new TalkRow();
                if (!ReadInt(p, ref a, out r.Glob)) return;
                if (!ReadInt(p, ref a, out r.TalkNid)) return;
                if (!ReadByte(p, ref a, out r.Kind)) return;
                if (!ReadByte(p, ref a, out r.Icon)) return;
                if (!ReadInt(p, ref a, out r.ActionKind)) return;
                if (!ReadInt(p, ref a, out r.ActionNo)) return;
                if (!ReadInt(p, ref a, out r.BeginMoney)) return;
                if (!ReadInt(p, ref a, out r.QuestId0)) return;
                page.Rows.Add(r);
            }
            // Set before the event so listeners can also read CurrentPage.
            CurrentPage = page;
            PageReceived?.Invoke(page);
        }

        /// <summary>Clears the shown talk page.</summary>
        public static void ClearPage() => CurrentPage = null;

        /// <summary>Raises a page-move action for the given NPC so listeners open its shop.</summary>
        public static void OpenShop(int gaeaId) =>
            ActionReceived?.Invoke(gaeaId, RanQuestState.ActionPageMove, 0);

        /// <summary>
        /// Payload is three ints: NPC gaea id, action kind and feedback code.
        /// </summary>
        static void HandleAction(byte[] p)
        {
            int a = 0;
            if (!ReadInt(p, ref a, out int gaeaId)) return;
            if (!ReadInt(p, ref a, out int actionKind)) return;
            if (!ReadInt(p, ref a, out int fb)) return;

            switch (fb)
            {
                // A success prints only for item trade and start point; other kinds succeed
                // silently.
                case TalkFbOk:
                    if (actionKind == BasicItemTrade)
                        Print(RanGameText.Get("EMNPC_ITEM_TRADE_SUCCEED"), ColorPaleGreen);
                    else if (actionKind == BasicStartPoint)
                        Print(RanGameText.Get("EMREGEN_GATE_SUCCEED"), ColorPaleGreen);
                    break;
                case TalkFbNpc:
                    Refuse(RanGameText.Get("EMREQ_NPCTALK_FB_NPC"));
                    break;
                case TalkFbDistance:
                    Refuse(RanGameText.Get("EMREQ_NPCTALK_FB_DISTANCE"));
                    break;
                case TalkFbType:
                    // The same feedback code gives a different text when the action was a start
                    // point, e.g. the gate-fail text instead of the generic type text.
                    Refuse(RanGameText.Get(actionKind == BasicStartPoint
                        ? "EMREGEN_GATE_FAIL" : "EMREQ_NPCTALK_FB_TYPE"));
                    break;
                case TalkFbTalk:
                    Refuse(RanGameText.Get(actionKind == BasicCure
                        ? "EMREGEN_CURE_FAIL" : "EMREQ_NPCTALK_FB_FAIL"));
                    break;
                case TalkFbTradeItemFail:
                    Refuse(RanGameText.Get("EMNPC_ITEM_TRADE_ITEM_FAIL"));
                    break;
                case TalkFbTradeInsertFail:
                    Refuse(RanGameText.Get("EMNPC_ITEM_TRADE_INSERT_FAIL"));
                    break;
                case TalkFbTradeFail:
                    Refuse(RanGameText.Get("EMNPC_ITEM_TRADE_FAIL"));
                    break;
                case TalkFbUnsupported:
                    // Uses a translated literal through Tr.T instead of a game text key.
                    Refuse(Tr.T("ยังไม่เปิดให้บริการ"));
                    break;
            }
            // Raised for every feedback value, including unknown ones, so listeners see failures
            // as well as successes.
            ActionReceived?.Invoke(gaeaId, actionKind, fb);
        }

        /// <summary>
        /// Payload is the reason code, a member limit and a third int.
        /// </summary>
        static void HandleStartFb(byte[] p)
        {
            int a = 0;
            if (!ReadInt(p, ref a, out int gmReason)) return;
            if (!ReadInt(p, ref a, out int dwMemberLimit)) return;
            // The result of this read is not checked, so a payload with only two ints is still
            // handled.
            ReadInt(p, ref a, out int dwCostLimit);

            switch (gmReason)
            {
                // A success prints nothing here.
                case StartFbOk:
                    break;
                case StartFbFail:
                    Print(RanGameText.Get("EMQUEST_START_FB_FAIL"), ColorPaleGreen);
                    break;
                case StartFbMinimumPlayer:
                    // Boost formats the member limit into the text.
                    Refuse(RanTextFormat.Boost(RanGameText.Get("EMQUEST_START_FB_MINIMUM_PLAYER"), dwMemberLimit));
                    break;
                case StartFbMaximumPlayer:
                    Refuse(RanTextFormat.Boost(RanGameText.Get("EMQUEST_START_FB_MAXIMUM_PLAYER"), dwMemberLimit));
                    break;
                case StartFbAlready:
                    Refuse(RanGameText.Get("EMQUEST_START_FB_ALREADY"));
                    break;
                case StartFbDonAgain:
                    Refuse(RanGameText.Get("EMQUEST_START_FB_DONAGAIN"));
                    break;
                case StartFbDonRepeat:
                    Refuse(RanGameText.Get("EMQUEST_START_FB_DONREPEAT"));
                    break;
                case StartFbCondition:
                    Refuse(RanGameText.Get("EMQUEST_START_FB_CONDITION"));
                    break;
                case StartFbNeedMoney:
                    Refuse(RanGameText.Get("EMQUEST_START_FB_NEEDMONEY"));
                    break;
            }
        }

        /// <summary>
        /// Reads one progress record starting at `at` and leaves `at` just after it, so HandleSync
        /// can read several back to back. Layout: id, step and count ints, start time long, talk,
        /// qitem and mobAll bytes, kill count int, reach and level bytes, item count, then items of
        /// three ints. That is 33 bytes plus 12 per item, e.g. 57 bytes with two items. Returns
        /// null on any short read.
        /// </summary>
        static Prog ReadProg(byte[] p, ref int at)
        {
            Prog pr = new Prog();
            if (!ReadInt(p, ref at, out pr.Id)) return null;
            if (!ReadInt(p, ref at, out pr.Step)) return null;
            if (!ReadInt(p, ref at, out pr.Count)) return null;
            if (!ReadLong(p, ref at, out pr.StartUnix)) return null;
            if (!ReadByte(p, ref at, out byte talk)) return null;
            if (!ReadByte(p, ref at, out byte qitem)) return null;
            if (!ReadByte(p, ref at, out byte mobAll)) return null;
            if (!ReadInt(p, ref at, out pr.StepProg.NumMob)) return null;
            if (!ReadByte(p, ref at, out byte reach)) return null;
            if (!ReadByte(p, ref at, out byte level)) return null;
            // Flags are set only after every read succeeds; any nonzero byte counts as true.
            pr.StepProg.Talk = talk != 0; pr.StepProg.QItem = qitem != 0;
            pr.StepProg.MobAll = mobAll != 0; pr.StepProg.Reach = reach != 0;
            pr.StepProg.Level = level != 0;
            if (!ReadInt(p, ref at, out int itemCount)) return null;
            for (int i = 0; i < itemCount; i++)
            {
                QuestItem qi = new QuestItem();
                if (!ReadInt(p, ref at, out qi.Mid)) return null;
                if (!ReadInt(p, ref at, out qi.Sid)) return null;
                if (!ReadInt(p, ref at, out qi.Count)) return null;
                pr.Items.Add(qi);
            }
            return pr;
        }

        /// <summary>
        /// Reads 17 bytes: id int, complete byte, count int, end time long. Returns null when the
        /// payload is shorter.
        /// </summary>
        static EndRec ReadEnd(byte[] p, ref int at)
        {
            EndRec e = new EndRec();
            if (!ReadInt(p, ref at, out e.Id)) return null;
            if (!ReadByte(p, ref at, out byte complete)) return null;
            e.Complete = complete != 0;
            if (!ReadInt(p, ref at, out e.Count)) return null;
            if (!ReadLong(p, ref at, out e.EndUnix)) return null;
            return e;
        }

        static void HandleProg(byte[] p)
        {
            int a = 0;
            Prog pr = ReadProg(p, ref a);
            if (pr == null) return;
            // The old entry is needed to tell a new quest from a step change.
            bool existed = Proc.TryGetValue(pr.Id, out Prog old);
            // Stored before Track runs, because Track only adds ids already in Proc.
            Proc[pr.Id] = pr;

            RanQuestTable.Quest q = RanQuestTable.Get(pr.Id);
            // A new id prints the start line and adds the quest to the tracker. A known id prints
            // only when its step changed, and an update on the same step prints nothing.
            if (!existed)
            {
                Print(RanTextFormat.Boost(RanGameText.Get("QUEST_START"), RanQuestTable.TitleOf(pr.Id)), ColorPaleGreen);
                Track(pr.Id, true);
            }
            else if (old.Step != pr.Step)
            {
                RanQuestTable.Step st = q?.GetStep(pr.Step);
                // Prefers the new step's title and falls back to the quest title when the table
                // has no such step or the title is empty.
                string title = st != null && !string.IsNullOrEmpty(st.title) ? st.title : RanQuestTable.TitleOf(pr.Id);
                Print(RanTextFormat.Boost(RanGameText.Get("QUEST_STEP"), title), ColorPaleGreen);
            }
            Changed?.Invoke();
        }

        static void HandleProgDel(byte[] p)
        {
            int a = 0;
            if (!ReadInt(p, ref a, out int id)) return;
            // Also removing from Tracked keeps the tracker limited to quests still in progress.
            Proc.Remove(id);
            Tracked.Remove(id);
            Changed?.Invoke();
        }

        static void HandleEnd(byte[] p)
        {
            int a = 0;
            EndRec e = ReadEnd(p, ref a);
            if (e == null) return;
            // Replaces any earlier record for the same id.
            End[e.Id] = e;
            string title = RanQuestTable.TitleOf(e.Id);
            if (e.Complete)
            {
                Print(RanTextFormat.Boost(RanGameText.Get("QUEST_COMPLETE"), title), ColorPaleGreen);
                // The reward line prints only for completed quests and only when the summary is
                // not empty.
                string reward = RewardSummary(e.Id);
                if (reward.Length > 0)
                    Print(reward, ColorPaleGreen);
            }
            else
            {
                Refuse(RanTextFormat.Boost(RanGameText.Get("QUEST_FAIL"), title));
            }
            Changed?.Invoke();
        }

        static void HandleEndDel(byte[] p)
        {
            int a = 0;
            if (!ReadInt(p, ref a, out int id)) return;
            End.Remove(id);
            Changed?.Invoke();
        }

        static void HandleSync(byte[] p)
        {
            int a = 0;
            // Everything is cleared before parsing, so the message replaces state rather than
            // merging it. Earlier tracking choices are lost and rebuilt from the first
            // AutoTrackAtJoin quests.
            Proc.Clear();
            End.Clear();
            Tracked.Clear();
            if (!ReadInt(p, ref a, out int procCount)) return;
            for (int i = 0; i < procCount; i++)
            {
                Prog pr = ReadProg(p, ref a);
                // A short read stops here, keeping the entries parsed so far.
                if (pr == null) return;
                Proc[pr.Id] = pr;
                // With eight quests in the payload, the first five in payload order are tracked
                // and the other three are not.
                if (Tracked.Count < AutoTrackAtJoin) Tracked.Add(pr.Id);
            }
            if (!ReadInt(p, ref a, out int endCount)) return;
            for (int i = 0; i < endCount; i++)
            {
                EndRec e = ReadEnd(p, ref a);
                if (e == null) return;
                End[e.Id] = e;
            }
            Changed?.Invoke();
        }

        /// <summary>
        /// Payload: quest id, step, all-killed byte, kill count.
        /// </summary>
        static void HandleMobKill(byte[] p)
        {
            int a = 0;
            if (!ReadInt(p, ref a, out int id)) return;
            if (!ReadInt(p, ref a, out int step)) return;
            if (!ReadByte(p, ref a, out byte mobAll)) return;
            if (!ReadInt(p, ref a, out int num)) return;
            Prog pr = FindProc(id);
            // Reports for an unknown quest, or for a step other than the stored one, are ignored.
            if (pr == null || pr.Step != step) return;
            // Saved so the completion line prints only when the flag changes from not-all to all,
            // not on every later report.
            bool wasAll = pr.StepProg.MobAll;
            pr.StepProg.NumMob = num;
            pr.StepProg.MobAll = mobAll != 0;
            if (!wasAll && pr.StepProg.MobAll)
            {
                RanQuestTable.Step st = pr.CurrentStep;
                string obj = st?.objMobKill;
                if (!string.IsNullOrEmpty(obj))
                    Print(RanTextFormat.Boost(RanGameText.Get("QUEST_STEP_OBJ_COMPLETE"), obj), ColorPaleGreen);
            }
            Changed?.Invoke();
        }

        static void HandleObjDone(byte[] p)
        {
            int a = 0;
            if (!ReadInt(p, ref a, out int id)) return;
            if (!ReadInt(p, ref a, out int step)) return;
            if (!ReadInt(p, ref a, out int type)) return;
            Prog pr = FindProc(id);
            // Same stale-step check as HandleMobKill.
            if (pr == null || pr.Step != step) return;
            RanQuestTable.Step st = pr.CurrentStep;
            string obj = null;
            // An unknown type value sets no flag but still raises Changed.
            switch (type)
            {
                case ObjTalk: pr.StepProg.Talk = true; obj = st?.objNpcTalk; break;
                // A quest item objective sets its flag without a line; item pickups have their own
                // message.
                case ObjQItem: pr.StepProg.QItem = true; break;
                case ObjReach: pr.StepProg.Reach = true; obj = st?.objReach; break;
                case ObjLevel: pr.StepProg.Level = true; obj = st?.objLevelUp; break;
            }
            if (!string.IsNullOrEmpty(obj))
                Print(RanTextFormat.Boost(RanGameText.Get("QUEST_STEP_OBJ_COMPLETE"), obj), ColorPaleGreen);
            Changed?.Invoke();
        }

        static void HandleQItemPickup(byte[] p)
        {
            int a = 0;
            if (!ReadInt(p, ref a, out int mid)) return;
            if (!ReadInt(p, ref a, out int sid)) return;
            RanItemTable.Item it = RanItemTable.Get(mid, sid);
            // Falls back to the raw pair, e.g. "(12,3)", when the item table has no entry.
            string name = it != null ? it.Name : $"({mid},{sid})";
            Print(RanTextFormat.Boost(RanGameText.Get("PICKUP_QUESTITEM"), name), ColorPaleGreen);
        }

        static void HandleCompleteFb(byte[] p)
        {
            int a = 0;
            if (!ReadInt(p, ref a, out int id)) return;
            if (!ReadInt(p, ref a, out int fb)) return;
            string title = RanQuestTable.TitleOf(id);
            switch (fb)
            {
                case CompleteFbFail:
                    Refuse(RanTextFormat.Boost(RanGameText.Get("EMQUEST_COMPLETE_FB_FAIL"), title));
                    break;
                case CompleteFbOk:
                    Print(RanTextFormat.Boost(RanGameText.Get("EMQUEST_COMPLETE_FB_OK"), title), ColorPaleGreen);
                    break;
                // Prints two refusal lines, both formatted with the quest title.
                case CompleteFbNoInven:
                    Refuse(RanTextFormat.Boost(RanGameText.Get("EMQUEST_COMPLETE_FB_NOINVEN"), title));
                    Refuse(RanTextFormat.Boost(RanGameText.Get("EMQUEST_COMPLETE_FB_NOINVEN_EX"), title));
                    break;
            }
        }

        static void HandleMarkers(byte[] p)
        {
            int a = 0;
            // Cleared first so that NPCs missing from the message lose their marker.
            Markers.Clear();
            if (!ReadInt(p, ref a, out int n)) return;
            for (int i = 0; i < n; i++)
            {
                if (!ReadInt(p, ref a, out int crowId)) return;
                if (!ReadByte(p, ref a, out byte m)) return;
                Markers[crowId] = m;
            }
            MarkersChanged?.Invoke();
        }

        // -------------------------------------------------------- player calls
        public static void Track(int questId, bool printMsg = true)
        {
            // Toggles tracking. A tracked id is removed. An untracked id is added only if it is in
            // Proc and fewer than MaxTracked ids are tracked. An id not in Proc, or a full
            // tracker, returns without raising Changed. printMsg only silences the chat lines.
            string title = RanQuestTable.TitleOf(questId);
            if (Tracked.Contains(questId))
            {
                Tracked.Remove(questId);
                if (printMsg) Print(RanTextFormat.Boost(RanGameText.Get("QUEST_HELPER_DEL"), title), ColorLightSkyBlue);
            }
            else if (Proc.ContainsKey(questId))
            {
                // With 20 ids already tracked, the add is refused.
                if (Tracked.Count >= MaxTracked)
                {
                    if (printMsg) Print(RanGameText.Get("QUEST_HELPER_ERROR"), ColorLightSkyBlue);
                    return;
                }
                Tracked.Add(questId);
                if (printMsg) Print(RanTextFormat.Boost(RanGameText.Get("QUEST_HELPER_ADD"), title), ColorLightSkyBlue);
            }
            else
            {
                return;
            }
            Changed?.Invoke();
        }

        public static void SendNpcTalkOpen(int gaeaId)
        {
            // When Ep1War.TryCaptureFlag returns true, no talk-open packet is sent.
            if (Ep1War.TryCaptureFlag(gaeaId)) return;
            Send(NetMsgType.NET_MSG_NPC_TALK_OPEN, new Writer().IntAndArray(gaeaId));
        }

        public static void SendNpcTalkSelect(int gaeaId, int talkGlobId)
        {
            // Recorded before sending, so it holds the last id sent whether or not a reply
            // arrives.
            LastSelectedTalkGlobId = talkGlobId;
            // Body is 8 bytes: gaea id, then talk glob id, in BitConverter byte order.
            Writer w = new Writer();
            w.Int(gaeaId);
            w.Int(talkGlobId);
            Send(NetMsgType.NET_MSG_NPC_TALK_SELECT, w.ToArray());
        }

        public static void SendGiveUp(int questId)
        {
            // Give-up and complete requests both send only the quest id as a 4-byte body.
            Send(NetMsgType.NET_MSG_QUEST_GIVE_UP, new Writer().IntAndArray(questId));
        }

        public static void SendComplete(int questId)
        {
            Send(NetMsgType.NET_MSG_QUEST_COMPLETE_REQ, new Writer().IntAndArray(questId));
        }

        private static void Send(NetMsgType type, byte[] body)
        {
            // With no network manager instance the message is dropped silently.
            if (NetworkManager.Instance == null) return;
            // PacketHandler.CreatePacket wraps the body together with the message type.
            NetworkManager.Instance.SendData(PacketHandler.CreatePacket((uint)type, body));
        }

        // ---------------------------------------------------------- helpers
        // Chat line listing a finished quest's rewards.
        static string RewardSummary(int questId)
        {
            // Empty when the quest is unknown or HasReward is false.
            RanQuestTable.Quest q = RanQuestTable.Get(questId);
            if (q == null || !q.HasReward) return string.Empty;
            StringBuilder sb = new StringBuilder();
            // Joins the parts with two spaces.
            void Add(string part)
            {
                if (sb.Length > 0) sb.Append("  ");
                sb.Append(part);
            }
            // N0 groups digits by the current culture, e.g. 1500 becomes "1,500" under an English
            // culture. Exp 1500 plus an item named Potion with turnNum 3 gives "EXP +1,500  Potion
            // x3" before the label is added.
            if (q.giftExp > 0) Add(string.Format("EXP +{0:N0}", q.giftExp));
            if (q.giftMoney > 0) Add(Tr.F("เงิน +{0:N0}", q.giftMoney));
            if (q.giftItems != null)
                foreach (RanQuestTable.ItemRef ir in q.giftItems)
                {
                    if (ir == null) continue;
                    // Name order: the reward's own name, then the item table's name, then
                    // "(mid,sid)".
                    string name = string.IsNullOrEmpty(ir.name)
                        ? RanItemTable.Get(ir.mid, ir.sid)?.Name ?? $"({ir.mid},{ir.sid})"
                        : ir.name;
                    // A count of 1 or less shows the bare name.
                    Add(ir.turnNum > 1 ? $"{name} x{ir.turnNum}" : name);
                }
            if (q.giftSkillPoint > 0) Add(Tr.F("แต้มสกิล +{0}", q.giftSkillPoint));
            if (q.giftStatsPoint > 0) Add(Tr.F("แต้มสเตตัส +{0}", q.giftStatsPoint));
            // Empty if no part was added, e.g. HasReward is true but every amount is zero and
            // there are no items. Otherwise the result is a translated label, a space and the
            // parts.
            return sb.Length == 0 ? string.Empty : Tr.T("ได้รับ:") + " " + sb;
        }

        // Messages go in the chat and also raise the notice banner.
        private static void Print(string text, Color colour)
        {
            // Null or empty text prints nothing, which covers a text lookup that yields empty.
            if (string.IsNullOrEmpty(text)) return;
            // Gives six hex digits without alpha, e.g. FFD700 for ColorGold. The colour tag wraps
            // the chat line only; the notice banner gets the plain text.
            string html = ColorUtility.ToHtmlStringRGB(colour);
            // Both calls are skipped when no HUD instance exists.
            RanHudMobile.Instance?.AddChatLine($"<color=#{html}>{text}</color>", RanChatType.No);
            RanHudMobile.Instance?.ShowNotice(text);
        }

        // Rejection reasons are printed in the negative colour.
        private static void Refuse(string text)
        {
            Print(text, ColorNegative);
        }

        /// <summary>
        /// Reads a 4-byte int in BitConverter byte order. On a short buffer v is 0, at is unchanged
        /// and false is returned; e.g. at 8 in a 10-byte payload fails because 12 &gt; 10.
        /// </summary>
        private static bool ReadInt(byte[] p, ref int at, out int v)
        {
            v = 0;
            if (p == null || at + 4 > p.Length) return false;
            v = BitConverter.ToInt32(p, at);
            at += 4;
            return true;
        }

        /// <summary>
        /// Same pattern as ReadInt but for an 8-byte long.
        /// </summary>
        private static bool ReadLong(byte[] p, ref int at, out long v)
        {
            v = 0;
            if (p == null || at + 8 > p.Length) return false;
            v = BitConverter.ToInt64(p, at);
            at += 8;
            return true;
        }

        /// <summary>
        /// Same pattern for one byte; fails only when at has reached the end.
        /// </summary>
        private static bool ReadByte(byte[] p, ref int at, out byte v)
        {
            v = 0;
            if (p == null || at + 1 > p.Length) return false;
            v = p[at];
            at += 1;
            return true;
        }

        /// <summary>
        /// The length prefix is a 2-byte unsigned count of UTF-8 bytes, not characters, so a string
        /// is at most 65535 bytes. For example, prefix 3 followed by three ASCII bytes gives a
        /// three-letter string and advances at by 5. A length running past the end returns false
        /// with at already moved past the prefix.
        /// </summary>
        private static bool ReadStr(byte[] p, ref int at, out string v)
        {
            v = string.Empty;
            if (p == null || at + 2 > p.Length) return false;
            int n = BitConverter.ToUInt16(p, at);
            at += 2;
            if (at + n > p.Length) return false;
            // A zero length gives an empty string and consumes only the prefix.
            if (n > 0)
            {
                v = Encoding.UTF8.GetString(p, at, n);
                at += n;
            }
            return true;
        }

        /// <summary>
        /// Builds a request body by appending ints in BitConverter byte order.
        /// </summary>
        private sealed class Writer
        {
            private readonly List<byte> bytes = new List<byte>(16);
            public void Int(int v) => bytes.AddRange(BitConverter.GetBytes(v));
            public byte[] ToArray() => bytes.ToArray();

            /// <summary>
            /// Shortcut for a body holding a single int, giving 4 bytes.
            /// </summary>
            public byte[] IntAndArray(int v)
            {
                Int(v);
                return ToArray();
            }
        }
    }
}
