/*
 * Builds and runs the event launcher window: a strip with the rates and a clock, five tabs, a
 * scrolling list of feature cards and a weekly schedule grid. One static window is created on
 * demand under a HUD canvas by ToggleFromMenu or RunAction. Opening it sends a state request, and
 * Handle passes the reply to OnState, which parses rates, free-PK and bright timers, dungeon
 * quotas and the per-feature server switches. Each card is a set of delegates for status, button
 * and schedule that Redraw evaluates on every pass. A server switch, found through SwitchIdOf,
 * overrides a card's own status, button and schedule. Update redraws once a second while the
 * window is open and re-sorts the list when a card's state changes.
 */
using System;
using System.Collections.Generic;
using RanUnityClient.Network;
using RanUnityClient.Ep1;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// Launcher for the live-event features: wars, PK guides and daily features,
    /// each with its current state and an action button, plus the server rates
    /// and a weekly schedule tab.
    /// </summary>
    public sealed class RanEventWindow : RanAtlasWindow
    {
        /// <summary>
        /// The single live window. The static entry points set it when they create a window, and
        /// OnDestroy clears it, so the next static call builds a new window after the old one is
        /// destroyed.
        /// </summary>
        private static RanEventWindow instance;

        /// <summary>
        /// Run a card's action from outside this window; `id` is the card id.
        /// `quiet` suppresses the chat line on refusal.
        ///
        /// Returns false only when the card's action reported it cannot start;
        /// an unknown id or a card without an action returns true.
        /// </summary>
        public static bool RunAction(string id, bool quiet)
        {
            // An empty id is handled like an unknown card: nothing runs and the call reports
            // success.
            if (string.IsNullOrEmpty(id))
            {
                return true;
            }
            // Running an action does not need the window to be open. The window is still created,
            // under the best canvas FindCanvas finds, because the card delegates are instance
            // lambdas that read instance fields such as the free-PK timers and the dungeon list.
            if (instance == null)
            {
                Transform parent = FindCanvas();
                if (parent == null)
                {
                    return false;
                }
                instance = Create<RanEventWindow>(parent);
                if (instance == null)
                {
                    return false;
                }
            }
            // Cards are normally defined by BuildContent. When the window exists but has not built
            // its content yet, they are defined here so the lookup below can match. DecorateCards
            // does not run on this path, so glyphs and the progress bar are only set up once the
            // content is built.
            if (instance.cards.Count == 0)
            {
                instance.DefineCards();
            }
            // The lookup ignores the current tab and FeatureVisible, so a card with no visible
            // row, such as crosswar, can still be run by id.
            Card card = instance.cards.Find(x => x.Id == id);
            if (card == null || card.Action == null)
            {
                return true;
            }
            // ActionOf applies the server switch: a switch with Enabled false turns the button off
            // even when the card's own action would allow it. Unlike a press on the card's button,
            // this path does not check NeedsHost or ask RanChannelTransfer, and it calls OnAction
            // directly.
            if (instance.ActionOf(card).Enabled)
            {
                card.OnAction?.Invoke();
                // The window is redrawn only while it is open. Update does not refresh a closed
                // window either.
                if (instance.IsOpen)
                {
                    instance.Redraw();
                }
                return true;
            }
            // A refused action sends a fresh state request, so a new state reply follows and
            // updates the switches and timers that decided the refusal.
            Send(Msg.Req, new byte[0]);
            // With quiet set, the refusal is silent apart from the state request above.
            if (!quiet)
            {
                RanUnityClient.World.RanChatManager.PrintSystem(Tr.T("กิจกรรมนี้ยังไม่เปิดรับตอนนี้"));
            }
            return false;
        }

        /// <summary>
        /// Called by the taskbar / HUD menu. Opening asks the server for the current state.
        /// </summary>
        public static void ToggleFromMenu()
        {
            // The canvas is looked up before anything is created. Without one, the menu toggle
            // does nothing.
            Transform parent = FindCanvas();
            if (parent == null)
            {
                return;
            }
            if (instance == null)
            {
                instance = Create<RanEventWindow>(parent);
            }
            // Create can yield null. This second check covers that case as well as a failed
            // earlier creation.
            if (instance == null)
            {
                return;
            }
            instance.Toggle();
            if (instance.IsOpen)
            {
                // Every open sends a state request. The reply arrives later through Handle and
                // OnState, so this redraw shows the last known values, or the loading text in the
                // clock before the first reply has come in.
                Send(Msg.Req, new byte[0]);
                instance.Redraw();
            }
        }

        /// <summary>
        /// Picks the parent for the window, in this order: the existing window's parent, then the
        /// HUD canvas, then the root canvas with the highest sortingOrder. Nested canvases are
        /// skipped. When two canvases have the same sortingOrder, the first one in the unsorted
        /// FindObjectsByType result wins.
        /// </summary>
        private static Transform FindCanvas()
        {
            if (instance != null)
            {
                return instance.transform.parent;
            }
            if (RanHudWindows.Instance != null && RanHudWindows.Instance.Canvas != null)
            {
                return RanHudWindows.Instance.Canvas;
            }
            Canvas[] canvases = FindObjectsByType<Canvas>(FindObjectsSortMode.None);
            Canvas best = null;
            foreach (Canvas candidate in canvases)
            {
                if (candidate == null || !candidate.isRootCanvas)
                {
                    continue;
                }
                if (best == null || candidate.sortingOrder > best.sortingOrder)
                {
                    best = candidate;
                }
            }
            return best == null ? null : best.transform;
        }

        /// <summary>
        /// The static reference is cleared only when it points at this object, so destroying a
        /// stray second window leaves the registered one in place.
        /// </summary>
        private void OnDestroy()
        {
            if (instance == this)
            {
                instance = null;
            }
        }

        /// <summary>
        /// Message hook. The state message type returns true even when no window exists, and in
        /// that case the payload is dropped. Every other type returns false so other handlers can
        /// take it.
        /// </summary>
        public static bool Handle(uint msgType, byte[] p)
        {
            if (msgType != Msg.State)
            {
                return false;
            }
            if (instance != null)
            {
                instance.OnState(p);
            }
            return true;
        }

        /// <summary>
        /// Parses the state payload in a fixed order. The first 25 bytes are required, and a
        /// shorter payload is ignored and keeps the previous state. Three sections follow: dungeon
        /// quotas, switches and switch settings. Each starts with a one-byte count and is read only
        /// as far as the bytes allow.
        /// </summary>
        private void OnState(byte[] p)
        {
            if (p == null || p.Length < 25)
            {
                return;
            }
            // Bytes 0 to 11 hold the EXP, drop and money multipliers as three 32-bit floats in
            // BitConverter's byte order. RateTag shows them in the strip.
            expScale = BitConverter.ToSingle(p, 0);
            itemScale = BitConverter.ToSingle(p, 4);
            moneyScale = BitConverter.ToSingle(p, 8);
            // Bytes 12 and 13 are flags where any nonzero byte means true: free PK always on, and
            // a free-PK window running now.
            freePkAlways = p[12] != 0;
            freePkOn = p[13] != 0;
            // The remaining seconds become an absolute realtime deadline, so Clock can count down
            // every second without new packets. For example, 600 received at realtime 100 gives a
            // deadline of 700, and Clock shows 5:00 at realtime 400.
            int freeRemain = BitConverter.ToInt32(p, 14);
            freePkEndsRealtime = Time.realtimeSinceStartup + freeRemain;
            // The start hour and the length in hours are single bytes. The free-PK card prints the
            // daily window from them and wraps the end hour with modulo 24.
            freePkStartHour = p[18];
            freePkTermHours = p[19];
            brightOn = p[20] != 0;
            // Byte 20 is the bright flag, and bytes 21 to 24 hold its remaining seconds, turned
            // into a deadline the same way as for free PK.
            brightEndsRealtime = Time.realtimeSinceStartup + BitConverter.ToInt32(p, 21);
            // The dungeon list and the switch table are cleared before parsing, so each reply
            // replaces them completely instead of merging with the last one.
            dungeons.Clear();
            int o = 25;
            // Each dungeon record is 12 bytes: three 32-bit ints. A record that would run past the
            // end stops the loop. For example, a count of 3 with 30 bytes left keeps only 2
            // records, and o then points past the second record.
            int count = (o < p.Length) ? p[o++] : 0;
            for (int i = 0; i < count && o + 12 <= p.Length; i++, o += 12)
            {
                dungeons.Add((BitConverter.ToInt32(p, o), BitConverter.ToInt32(p, o + 4), BitConverter.ToInt32(p, o + 8)));
            }
            {
                // Switch records hold a length-prefixed id, an enabled byte, a day-mask byte and a
                // length-prefixed time string. After the id, at least 2 bytes must remain or the
                // section stops. A truncated time string reads as empty and moves o to the end.
                serverSwitches.Clear();
                int sw = (o < p.Length) ? p[o++] : 0;
                for (int i = 0; i < sw && o < p.Length; i++)
                {
                    string id = ReadStr(p, o, out o);
                    if (o + 2 > p.Length)
                    {
                        break;
                    }
                    ServerSwitch entry = new ServerSwitch
                    {
                        Enabled = p[o++] != 0,
                        Days = p[o++]
                    };
                    entry.Time = ReadStr(p, o, out o);
                    // A record with an empty id is read past but not kept. A repeated id
                    // overwrites the earlier entry.
                    if (id.Length > 0)
                    {
                        serverSwitches[id] = entry;
                    }
                }
            }
            {
                // Settings records hold an id followed by level, duration, ready minutes and
                // per-side maximum as four 32-bit ints, 16 bytes in all. They only fill entries
                // already created by the switch section, so settings for an id without a switch
                // are dropped, except for the school war push below.
                int sv = (o < p.Length) ? p[o++] : 0;
                for (int i = 0; i < sv && o < p.Length; i++)
                {
                    string id = ReadStr(p, o, out o);
                    if (o + 16 > p.Length)
                    {
                        break;
                    }
                    int lv = BitConverter.ToInt32(p, o);
                    int dur = BitConverter.ToInt32(p, o + 4);
                    int ready = BitConverter.ToInt32(p, o + 8);
                    int per = BitConverter.ToInt32(p, o + 12);
                    o += 16;
                    // ServerSwitch is a class, so setting fields on the fetched entry changes the
                    // stored dictionary value itself.
                    if (serverSwitches.TryGetValue(id, out ServerSwitch entry))
                    {
                        entry.Level = lv;
                        entry.DurationMin = dur;
                        entry.ReadyMin = ready;
                        entry.MaxPerSide = per;
                    }
                    // School war settings are also handed to the war client, but only positive
                    // values. A zero from the server leaves the client's current value, and
                    // ReadyMin is not passed on.
                    if (id == "schoolwar")
                    {
                        if (lv > 0)
                        {
                            World.RanCtfWarClient.ServerLevel = lv;
                        }
                        if (dur > 0)
                        {
                            World.RanCtfWarClient.ServerDurationMin = dur;
                        }
                        if (per > 0)
                        {
                            World.RanCtfWarClient.ServerMaxPerSchool = per;
                        }
                    }
                }
            }
            // haveState turns on the clock. RebuildList builds any card still missing its UI and
            // re-sorts the list, so a reply that changes card states while the window is open
            // re-orders the rows at once.
            haveState = true;
            if (IsOpen)
            {
                RebuildList();
                Redraw();
            }
        }

        /// <summary>
        /// Wraps the body with PacketHandler.CreatePacket and sends it. Nothing is sent while there
        /// is no network manager.
        /// </summary>
        private static void Send(uint type, byte[] body)
        {
            if (NetworkManager.Instance == null)
            {
                return;
            }
            NetworkManager.Instance.SendData(PacketHandler.CreatePacket(type, body));
        }

        /// <summary>
        /// Message types for this window: Req asks for state and State carries the reply that
        /// Handle routes to OnState.
        /// </summary>
        private static class Msg
        {
            public const uint Req = 9820u;
            public const uint State = 9821u;
        }

        /// <summary>
        /// One server-controlled feature switch, stored under its switch id. Days uses the server's
        /// day layout and is converted by DaysOf. Level, DurationMin, ReadyMin and MaxPerSide stay
        /// 0 unless a settings record arrives for the same id.
        /// </summary>
        private sealed class ServerSwitch
        {
            public bool Enabled = true;
            public int Days;
            public int Level;
            public int DurationMin;
            public int ReadyMin;
            public int MaxPerSide;
            public string Time = string.Empty;
        }

        private float expScale = 1f;
        private float itemScale = 1f;
        private float moneyScale = 1f;
        /// <summary>
        /// Dungeon triples in record order. The dungeon card reads the second value as the daily
        /// maximum and the third as the count remaining, and a negative remaining count means
        /// unlimited.
        /// </summary>
        private readonly List<(int map, int mapMax, int group)> dungeons = new List<(int, int, int)>();

        /// <summary>
        /// Server-set switches, keyed by switch id: enabled/days/time shown instead
        /// of each card's built-in schedule. Empty until the first 9821.
        /// </summary>
        private readonly Dictionary<string, ServerSwitch> serverSwitches = new Dictionary<string, ServerSwitch>();

        /// <summary>
        /// False until the first 9821 reply; the clock shows "loading" until then.
        /// </summary>
        private bool haveState;

        private bool freePkAlways;
        private bool freePkOn;
        /// <summary>
        /// Realtime deadline of the running free-PK window, derived in OnState from the server's
        /// remaining seconds.
        /// </summary>
        private float freePkEndsRealtime;
        private int freePkStartHour;
        private int freePkTermHours;
        private bool brightOn;
        /// <summary>
        /// Deadline of the bright event. The bright card is Live only while brightOn is set and
        /// this time has not passed, so it turns Closed on its own even without a new packet.
        /// </summary>
        private float brightEndsRealtime;

        /// <summary>
        /// Card states. KindOrder sorts the list in this order, and Redraw picks the chip colours
        /// and labels from them.
        /// </summary>
        private enum Kind
        {
            Live,
            Open,
            Upcoming,
            Closed,
        }

        /// A row of the card list.
        private sealed class Card
        {
            public string Id;
            public string Title;
            public string Blurb;
            /// <summary>
            /// The tab the card is listed under. The All tab shows every group, and no card uses
            /// the Schedule value.
            /// </summary>
            public Tab Group;

            /// Returns the current state and a detail line. Evaluated on every redraw.
            public Func<(Kind, string)> Status;
            /// <summary>
            /// Button text, face colour, and whether the button can be pressed. A null Action means
            /// the card has no button, which also gives its text more width in BuildCard.
            /// </summary>
            public Func<(string label, Color color, bool enabled)> Action;
            public Action OnAction;
            /// <summary>
            /// When set and true at press time, the press first calls RanChannelTransfer.Ask with
            /// the card id. If Ask returns true, OnAction is not run by that press.
            /// </summary>
            public Func<bool> NeedsHost;
            public Func<string> ScheduleTime;
            /// <summary>
            /// Day mask with bit 0 for Monday through bit 6 for Sunday, matching ScheduleWords and
            /// the columns of the schedule grid.
            /// </summary>
            public Func<int> ScheduleDays;
            /// <summary>
            /// A nonzero value adds a second button that calls RanWarResultWindow.Request with this
            /// value, and moves the action button to the top of the card.
            /// </summary>
            public byte Latest;

            /// Height of this card's row (at least 78).
            public float Height = 78f;

            /// How many lines the blurb renders at. More than one puts the status on
            /// its own line above a wrapped blurb.
            public int BodyLines = 1;

            /// Card image glyph name; falls back to ico_card.
            public string Glyph = "ico_card";

            /// 0..1 fill of a thin bar under the blurb. Null = no bar.
            public Func<float> Progress;

            /// Whether this card gets a row on the schedule tab.
            public bool InSchedule = true;

            /// <summary>
            /// UI references filled in by BuildCard. Root stays null until the card is built, and
            /// RebuildList, LayoutList and Redraw check it before touching the card.
            /// </summary>
            public RectTransform Root;
            public Image Accent;
            public Image ChipBack;
            public Image BtnFace;
            public Text Chip;
            public Text StatusText;
            public Text BtnLabel;
            public Text BlurbText;
            public RanHudButton Btn;

            public Text TitleText;
            public RectTransform PillRt;
            public Image PillDot;
            public RectTransform ProgTrack;
            public RectTransform ProgFill;
        }

        /// <summary>
        /// The order matches the tab button index and the label array in BuildContent, because
        /// SelectTab compares the enum value with the index.
        /// </summary>
        private enum Tab
        {
            All,
            War,
            Pk,
            Daily,
            Schedule,
        }

        /// <summary>
        /// Card ids shown in this build; any other card stays hidden.
        /// </summary>
        private static readonly HashSet<string> R75LiveCards = new HashSet<string>
        {
            "tyranny", "clubwar_eroom", "clubwar", "oddeven",
            "pkmode", "pkbright", "pkduel",
        };

        /// <summary>
        /// Layout sizes in design units. BuildContent, BuildCard and LayoutList position elements
        /// from these.
        /// </summary>
        private static class Design
        {
            public const float Width = 820f;
            public const float Height = 470f;
            public const float Pad = 12f;
            public const float StripH = 30f;
            public const float TabH = 38f;
            public const float CardH = 78f;
            public const float CardGap = 6f;
            public const float BtnW = 132f;
            public const float BtnH = 38f;
            public const float AccentW = 5f;
            public const float IconTile = 44f;
        }
        private static readonly Color WindowGlass = new Color(0.047058824f, 0.05490196f, 0.07058824f, 0.94f);
        private static readonly Color PanelBack = new Color(0f, 0f, 0f, 0f);
        private static readonly Color CardBack = new Color(0.101960786f, 0.11764706f, 0.14117648f, 1f);
        private static readonly Color CardBackAlt = new Color(0.10980392f, 0.12941177f, 0.15294118f, 1f);
        private static readonly Color StripBack = new Color(0f, 0f, 0f, 0f);
        private static readonly Color TabBack = new Color(0f, 0f, 0f, 0f);
        private static readonly Color TabOn = new Color(0.17254902f, 0.19607843f, 0.22745098f, 1f);
        private static readonly Color TabTrack = new Color(0.08235294f, 0.09411765f, 0.11372549f, 1f);
        private static readonly Color ChipFace = new Color(0.101960786f, 0.11764706f, 0.14117648f, 1f);
        private static readonly Color IconFace = new Color(0.13333334f, 0.15294118f, 0.18039216f, 1f);
        private static readonly Color TextOn = RanGlass.Ink;
        private static readonly Color TextDim = RanGlass.Muted;
        private static readonly Color Gold = RanGlass.Ink;
        private static readonly Color Good = RanGlass.Mint;
        private static readonly Color LiveRed = RanGlass.Mint;
        private static readonly Color Upcoming = new Color(0.98039216f, 0.78039217f, 0.45882353f, 1f);
        private static readonly Color UpcomingDot = new Color(0.9372549f, 0.62352943f, 0.15294118f, 1f);
        private static readonly Color Closed = RanGlass.Faint;

        // Status chip and button faces.
        private static readonly Color PillPrimary = RanGlass.MintBar;
        private static readonly Color PillPrimaryInk = new Color(0.015686275f, 0.20392157f, 0.17254902f, 1f);
        private static readonly Color PillGlass = new Color(0.16470589f, 0.1882353f, 0.21960784f, 1f);
        private static readonly Color PillDanger = new Color(0.23921569f, 0.12941177f, 0.14509805f, 1f);
        private static readonly Color PillOff = new Color(0.12156863f, 0.13725491f, 0.16078432f, 1f);
        private static readonly Color PillLive = new Color(0.08235294f, 0.1882353f, 0.16470589f, 1f);
        private static readonly Color PillUpcoming = new Color(0.2f, 0.16078432f, 0.101960786f, 1f);
        private static readonly Color PillOpen = new Color(0.14901961f, 0.16862746f, 0.19607843f, 1f);
        private static readonly Color BtnBlue = Ep1Theme.Copper;
        private static readonly Color BtnGreen = new Color(0.22f, 0.55f, 0.3f, 1f);
        private static readonly Color BtnGold = new Color(0.62f, 0.48f, 0.16f, 1f);
        private static readonly Color BtnRed = new Color(0.62f, 0.26f, 0.24f, 1f);
        private static readonly Color BtnOff = Ep1Theme.Raised;

        /// <summary>
        /// Length of the three tab arrays. It must equal the number of Tab values, because
        /// SelectTab casts an index to Tab.
        /// </summary>
        private const int TabCount = 5;

        /// <summary>
        /// Current tab. It starts as All, the enum's first value, until SelectTab runs.
        /// </summary>
        private Tab tab;
        private readonly Image[] tabFaces = new Image[TabCount];
        private readonly Text[] tabLabels = new Text[TabCount];
        private readonly RanHudButton[] tabButtons = new RanHudButton[TabCount];
        private Text ratesExp;
        private Text ratesItem;
        private Text ratesMoney;
        private Text clockText;
        private RectTransform listViewport;
        private RectTransform listContent;
        private RectTransform scheduleRoot;
        private ScrollRect scroll;
        private readonly List<Card> cards = new List<Card>();
        /// <summary>
        /// One entry per schedule row built by BuildSchedule, holding the card, its seven day cells
        /// and its time text. RedrawSchedule updates these in place, and rows are never added after
        /// the build.
        /// </summary>
        private readonly List<(Card card, Text[] days, Text time)> scheduleRows = new List<(Card, Text[], Text)>();

        /// <summary>
        /// Whole-hour start times that NextTyranny falls back on when the server gives no start
        /// time in the future.
        /// </summary>
        private static readonly int[] TyrannyHours = { 13, 15, 17, 19, 22 };

        protected override string Title => Tr.T("กิจกรรม");
        protected override bool JadeChrome => true;
        protected override Vector2 ClientSize => new Vector2(820f, 470f);
        protected override float HeightFraction => 0.88f;

        protected override float FillScale => 1.75f;

        /// Design size is 820x470 until the client area is known.
        private float W => Client.x > 1f ? Client.x : Design.Width;
        /// <summary>
        /// Until the client area has a real size, layout uses the 820 by 470 design size.
        /// </summary>
        private float H => Client.y > 1f ? Client.y : Design.Height;

        /// Server switch id that governs a card.
        private static string SwitchIdOf(string cardId)
        {
            // Maps a card id to the id of the server switch that governs it. Any id not listed is
            // used as is, so a server switch named after the card applies directly.
            switch (cardId)
            {
                case "tyranny":
                    return "schoolwar";
                case "clubwar_eroom":
                    return "clubwar";
                case "clubwar":
                    return "clubbattle";
                default:
                    return cardId;
            }
        }

        private ServerSwitch SwitchOf(Card c)
        {
            return serverSwitches.TryGetValue(SwitchIdOf(c.Id), out ServerSwitch s) ? s : null;
        }

        /// <summary>
        /// A disabled switch makes any card Closed with a fixed message, whatever its own status
        /// says. A card without a Status delegate counts as Open with no detail.
        /// </summary>
        private (Kind Kind, string Detail) StatusOf(Card c)
        {
            ServerSwitch sw = SwitchOf(c);
            if (sw != null && !sw.Enabled)
            {
                return (Kind.Closed, Tr.T("ปิดชั่วคราวโดยทีมงาน"));
            }
            return c.Status == null ? (Kind.Open, string.Empty) : c.Status();
        }

        /// <summary>
        /// Requires c.Action to be non-null. A disabled switch keeps the card's label but greys the
        /// face and disables the button.
        /// </summary>
        private (string Label, Color Face, bool Enabled) ActionOf(Card c)
        {
            (string Label, Color Face, bool Enabled) action = c.Action();
            ServerSwitch sw = SwitchOf(c);
            return sw != null && !sw.Enabled ? (action.Label, BtnOff, false) : action;
        }

        /// Days read off the server bitmask instead of each feature's own method.
        private int DaysOf(Card c)
        {
            ServerSwitch sw = SwitchOf(c);
            // The server mask has Sunday in bit 0 and Monday in bit 1, so it is shifted down by
            // one and bit 0 moves to bit 6. For example, server 0x03 (Sunday and Monday) gives
            // 0x01 | 0x40 = 0x41, which is Monday and Sunday in the card layout. A zero server
            // mask falls back to the card's own days, and a card without days gives 0.
            return sw != null && sw.Days != 0 ? (((sw.Days >> 1) | ((sw.Days & 1) << 6)) & 0x7F) : c.ScheduleDays?.Invoke() ?? 0;
        }

        private string ScheduleWords(Card c)
        {
            int days = DaysOf(c);
            string[] th = { "จันทร์", "อังคาร", "พุธ", "พฤหัส", "ศุกร์", "เสาร์", "อาทิตย์" };
            string[] en = { "Mon", "Tue", "Wed", "Thu", "Fri", "Sat", "Sun" };
            string day;
            // All seven bits set gives a single every-day word instead of seven names.
            if ((days & 0x7F) == 0x7F)
            {
                day = Tr.Pick("ทุกวัน", "Daily");
            }
            else
            {
                List<string> parts = new List<string>();
                // Lists the set days from Monday on. For example, mask 90 (binary 1011010) sets
                // bits 1, 3, 4 and 6, giving Tuesday, Thursday, Friday and Sunday joined with
                // slashes.
                for (int b = 0; b < 7; b++)
                {
                    if ((days & (1 << b)) != 0)
                    {
                        parts.Add(Tr.Pick(th[b], en[b]));
                    }
                }
                day = string.Join("/", parts);
            }
            string time = TimeOf(c);
            // Trim removes the stray space when TimeOf returns empty. An empty day list leaves
            // only the time.
            return (day + " " + time).Trim();
        }

        /// `{sched}` in a blurb is replaced with the card's schedule words. The
        /// tyranny card builds its blurb from the server's settings when it has any.
        private string BlurbOf(Card c)
        {
            // The tyranny card replaces its built-in blurb once the server has sent a level, a
            // duration or a time string. Without any of these, the built-in text with its fixed
            // figures is used.
            if (c.Id == "tyranny")
            {
                ServerSwitch sw = SwitchOf(c);
                if (sw != null && (sw.Level > 0 || sw.DurationMin > 0 || sw.Time.Length > 0))
                {
                    List<string> bits = new List<string> { Tr.T("ตีเสา 3 บ้าน ระหว่างสถาบัน") };
                    if (sw.Level > 0)
                    {
                        bits.Add(Tr.F("Lv.{0}+", sw.Level));
                    }
                    // Rounds are counted from the time string split on spaces and commas, so
                    // "13:00 15:00,17:00" counts as 3 rounds. Each item is added only when its
                    // value is positive or present.
                    string[] rounds = sw.Time.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
                    if (rounds.Length > 0)
                    {
                        bits.Add(Tr.F("{0} รอบ/วัน", rounds.Length));
                    }
                    if (sw.DurationMin > 0)
                    {
                        bits.Add(Tr.F("รอบละ {0} นาที", sw.DurationMin));
                    }
                    if (sw.ReadyMin > 0)
                    {
                        bits.Add(Tr.F("เปิดสมัคร {0} นาทีก่อนเริ่ม", sw.ReadyMin));
                    }
                    if (sw.MaxPerSide > 0)
                    {
                        bits.Add(Tr.F("สถาบันละไม่เกิน {0} คน", sw.MaxPerSide));
                    }
                    return string.Join(" · ", bits);
                }
            }
            // Every {sched} token is replaced with the card's schedule words, and a null blurb
            // gives an empty string.
            return c.Blurb == null ? string.Empty : c.Blurb.Replace("{sched}", ScheduleWords(c));
        }

        private string ScheduleWordsFor(string cardId)
        {
            // Used from card status delegates. It returns empty when no card has the id.
            Card c = cards.Find(x => x.Id == cardId);
            return c == null ? string.Empty : ScheduleWords(c);
        }

        private string TimeOf(Card c)
        {
            ServerSwitch sw = SwitchOf(c);
            // A disabled switch shows a short closed label instead of any time.
            if (sw != null && !sw.Enabled)
            {
                return Tr.T("ปิดชั่วคราว");
            }
            // A non-empty server time goes through Tr.Server. Otherwise the card's own time is
            // used, with line breaks turned into double spaces so it fits one line, and a card
            // without a time gives empty.
            return sw != null && sw.Time.Length > 0 ? Tr.Server(sw.Time) : c.ScheduleTime == null ? string.Empty : c.ScheduleTime().Replace("\n", "  ");
        }

        /// <summary>
        /// Rebuilds the card list from scratch. The order here is the tie-break order in LayoutList
        /// and the row order of the schedule tab. The Status, Action and schedule delegates run on
        /// every redraw, so they must stay cheap and must not change UI.
        /// </summary>
        private void DefineCards()
        {
            // Clearing drops the old Card objects and the UI references they hold. BuildContent
            // calls this before building, so every new card starts with Root null.
            cards.Clear();
            // The school war card. Its status comes from TyrannyStatus, and its NeedsHost follows
            // the join condition of OnAction, except on map 222.
            cards.Add(new Card
            {
                Id = "tyranny",
                Group = Tab.War,
                Title = Tr.T("ไฟฟ้า (School War)"),
                Blurb = Tr.T("ตีเสา 3 บ้าน ระหว่างสถาบัน · Lv.200+ · 5 รอบ/วัน · รอบละ 45 นาที"),
                Status = TyrannyStatus,
                Action = () =>
                {
                    // The button follows the school war client state. Ready switches between
                    // joining and cancelling, Start offers entry unless the player is already on
                    // map 222, and every other state shows a disabled button.
                    switch (World.RanCtfWarClient.State)
                    {
                        case World.RanCtfWarClient.CtfState.Ready:
                            return World.RanCtfWarClient.Joined ? (Tr.T("ยกเลิกสมัคร"), BtnRed, true) : (Tr.T("สมัครเข้าร่วม"), BtnGreen, true);
                        case World.RanCtfWarClient.CtfState.Start:
                            if (GameSession.MapId == 222)
                            {
                                return (Tr.T("อยู่ในสนาม"), BtnOff, false);
                            }
                            return World.RanCtfWarClient.Joined ? (Tr.T("เข้าสนาม"), BtnGreen, true) : (Tr.T("สมัคร + เข้าสนาม"), BtnGreen, true);
                        default:
                            return (Tr.T("ยังไม่เปิดรับ"), BtnOff, false);
                    }
                },
                OnAction = () =>
                {
                    // join is false only while registration is open and the player has already
                    // joined, so the same button cancels. In any other state, a press asks to
                    // join.
                    bool join = World.RanCtfWarClient.State != World.RanCtfWarClient.CtfState.Ready || !World.RanCtfWarClient.Joined;
                    World.WorldNet.Instance?.SendCtfJoin(join);
                },
                NeedsHost = () => (World.RanCtfWarClient.State != World.RanCtfWarClient.CtfState.Ready || !World.RanCtfWarClient.Joined) && GameSession.MapId != 222,
                ScheduleTime = () => "13:00 15:00 17:00 19:05 22:05",
                ScheduleDays = () => 0x7F,
            });
            // The cross-server war card. ScheduleDays 90 sets bits 1, 3, 4 and 6: Tuesday,
            // Thursday, Friday and Sunday. Its id is not in R75LiveCards, so it gets no list row
            // and no schedule row, but RunAction can still find it by id.
            cards.Add(new Card
            {
                Id = "crosswar",
                Group = Tab.War,
                Title = Tr.T("ไฟฟ้าข้ามเซิร์ฟ"),
                Blurb = Tr.T("ชินจูกุ vs ฮาราจูกุ · ตีเสา 3 บ้าน ฝั่งละเซิร์ฟ (เซิร์ฟเดียวกันทุกสถาบันเป็นพวกเดียวกัน) · Lv.200+ · รอบละ 45 นาที · เปิดสมัคร 15 นาทีก่อนเริ่ม"),
                Status = () => World.RanXWarClient.InWar ? (Kind.Live, Tr.T("อยู่ในสนาม")) : (Kind.Upcoming, Tr.T("อ. พฤ. ศ. อา. 20:00")),
                Action = () => World.RanXWarClient.InWar ? (Tr.T("อยู่ในสนาม"), BtnOff, false) : (Tr.T("เข้าร่วม"), BtnGreen, true),
                OnAction = World.RanXWarClient.SendJoin,
                ScheduleTime = () => "20:00",
                ScheduleDays = () => 90,
            });
            // The free-PK card. Always-on wins over a running window. The upcoming text wraps the
            // end hour with modulo 24, so a start of 22 with 4 hours prints 22:00 - 02:00. It has
            // no Action, so it gets no button.
            cards.Add(new Card
            {
                Id = "freepk",
                Group = Tab.Pk,
                Title = Tr.T("สงครามสำนัก (PK เสรี)"),
                Blurb = Tr.T("คนละสำนักตีกันได้ทันทีโดยไม่ต้องเปิดโหมด PK · ฆ่าคนละสำนักช่วงนี้ไม่เสียค่าความสว่าง"),
                Status = () => freePkAlways
                    ? (Kind.Live, Tr.T("เปิดตลอดเวลา"))
                    : freePkOn
                        ? (Kind.Live, Tr.F("กำลังดำเนิน · เหลือ {0}", Clock(freePkEndsRealtime)))
                        : (Kind.Upcoming, Tr.F("ทุกวัน {0:00}:00 - {1:00}:00", freePkStartHour, (freePkStartHour + freePkTermHours) % 24)),
                Action = null,
                ScheduleTime = () => freePkAlways ? Tr.T("ตลอดเวลา") : string.Format("{0:00}:00 - {1:00}:00", freePkStartHour, (freePkStartHour + freePkTermHours) % 24),
                ScheduleDays = () => 0x7F,
            });
            // Capture-the-flag card. It is Open outside a match whether or not the player is
            // queued, so it sorts with the open cards.
            cards.Add(new Card
            {
                Id = "ctf",
                Group = Tab.War,
                Title = Tr.T("ชิงธงระหว่างสำนัก"),
                Blurb = Tr.T("แดง vs น้ำเงิน แย่งธงเข้าฐาน · เข้าคิวได้ตลอด เริ่มเมื่อครบคน"),
                Status = () =>
                {
                    if (World.RanCtfClient.InBattle)
                    {
                        return (Kind.Live, Tr.F("กำลังแข่ง · แดง {0} : น้ำเงิน {1} · เหลือ {2}", World.RanCtfClient.RedScore, World.RanCtfClient.BlueScore, ClockSec((int)World.RanCtfClient.SecondsLeft)));
                    }
                    if (World.RanCtfClient.InQueue)
                    {
                        // In the queue, a start countdown is shown when it is zero or more.
                        // Otherwise the number of players still missing to reach the minimum is
                        // shown, clamped at 0.
                        return (Kind.Open, Tr.F("อยู่ในคิว {0}/{1}", World.RanCtfClient.QueueCount, World.RanCtfClient.QueueMaxPlayers)
                            + (World.RanCtfClient.QueueSecondsToStart >= 0
                                ? Tr.F(" · เริ่มใน {0} วิ", World.RanCtfClient.QueueSecondsToStart)
                                : Tr.F(" · รออีก {0} คน", Mathf.Max(0, World.RanCtfClient.QueueMinPlayers - World.RanCtfClient.QueueCount))));
                    }
                    return (Kind.Open, Tr.F("เข้าคิวได้ตลอด · เริ่มเมื่อครบ {0} คน (สูงสุด {1})", World.RanCtfClient.QueueMinPlayers, World.RanCtfClient.QueueMaxPlayers));
                },
                Action = () => World.RanCtfClient.InBattle
                    ? (Tr.T("ออกจากสนาม"), BtnRed, true)
                    : World.RanCtfClient.InQueue
                        ? (Tr.T("ออกจากคิว"), BtnRed, true)
                        : (Tr.T("เข้าคิว"), BtnBlue, true),
                OnAction = () =>
                {
                    // Leaving a running match goes through the shared confirm dialog. Otherwise a
                    // press joins or leaves the queue through ToggleQueue.
                    if (World.RanCtfClient.InBattle)
                    {
                        AskLeaveWar(Tr.T("ชิงธงระหว่างสำนัก"), World.RanCtfClient.RequestExit);
                        return;
                    }
                    World.RanCtfClient.ToggleQueue();
                },
                NeedsHost = () => !World.RanCtfClient.InBattle && !World.RanCtfClient.InQueue,
                ScheduleTime = () => Tr.T("เข้าคิวได้ตลอด"),
                ScheduleDays = () => 0x7F,
            });
            // Capture-island card. ScheduleDays 32 is bit 5, Saturday, matching NextSaturday21 and
            // the disabled button's fixed text.
            cards.Add(new Card
            {
                Id = "cti",
                Group = Tab.War,
                Title = Tr.T("ยึดเกาะ (Capture Island)"),
                Blurb = Tr.Pick("สามประเทศแย่งยึดเครื่องจักรบนเกาะ · {sched}", "Three nations fight over the island's machines · {sched}"),
                Status = () =>
                {
                    if (World.RanCtiClient.InBattle)
                    {
                        // During a battle, phase 2 shows the result text instead of the countdown.
                        // Outside a battle, any nonzero phase means the field is open to join.
                        return (Kind.Live, World.RanCtiClient.Phase == 2
                            ? Tr.T("ประกาศผลแล้ว")
                            : Tr.F("กำลังแข่ง · ฝ่าย {0} · เหลือ {1}", World.RanCtiClient.MyCountryName, ClockSec((int)World.RanCtiClient.SecondsLeft)));
                    }
                    if (World.RanCtiClient.Phase != 0)
                    {
                        return (Kind.Open, Tr.T("เปิดสนามแล้ว · เข้าร่วมได้เลย"));
                    }
                    return (Kind.Upcoming, Tr.F("รอบถัดไป {0}", NextSaturday21()));
                },
                Action = () => World.RanCtiClient.InBattle
                    ? (Tr.T("ออกจากเกาะ"), BtnRed, true)
                    : World.RanCtiClient.Phase != 0
                        ? (Tr.T("เข้าร่วม"), BtnGreen, true)
                        : (Tr.T("เปิดวันเสาร์ 21:00"), BtnOff, false),
                OnAction = () =>
                {
                    if (World.RanCtiClient.InBattle)
                    {
                        AskLeaveWar(Tr.T("ยึดเกาะ"), World.RanCtiClient.RequestExit);
                        return;
                    }
                    World.RanCtiClient.RequestJoin();
                },
                NeedsHost = () => !World.RanCtiClient.InBattle,
                ScheduleTime = () => "21:00",
                ScheduleDays = () => 32,
            });
            // Computer-room club war card. Latest 2 adds the results button, and a height of 112
            // leaves room for it under the action button. ScheduleDays 85 sets bits 0, 2, 4 and 6:
            // Monday, Wednesday, Friday and Sunday.
            cards.Add(new Card
            {
                Id = "clubwar_eroom",
                Group = Tab.War,
                Title = Tr.T("Club War (ยึดห้องคอม)"),
                Latest = 2,
                Height = 112f,
                Blurb = Tr.Pick("คลับแย่งยึดห้องคอม เก็บภาษีร้านค้าในเขต · {sched} รอบละ 1 ชม. · รับรองที่เครื่องด้วยแผ่น CD 60 วิ", "Clubs fight for the computer room and tax the shops in it · {sched}, 1 hour · certify at the computer with a CD for 60 s"),
                Status = () =>
                {
                    // The countdown comes from the first room found in battle, while the count
                    // covers every room in battle.
                    World.RanClubWarClient.Room active = World.RanClubWarClient.Rooms.Find(r => r.Battle);
                    if (active != null)
                    {
                        int battles = 0;
                        foreach (World.RanClubWarClient.Room room in World.RanClubWarClient.Rooms)
                        {
                            if (room.Battle)
                            {
                                battles++;
                            }
                        }
                        return (Kind.Live, Tr.F("กำลังศึก {0} ห้อง · เหลือ {1}", battles, ClockSec(Mathf.CeilToInt(active.RemainNow))));
                    }
                    long next = World.RanClubWarClient.NextStartUnix();
                    if (next > 0L)
                    {
                        // The next start is converted from Unix seconds to UTC plus seven hours.
                        // The day-name arrays begin on Sunday to match DayOfWeek, which starts at
                        // Sunday = 0.
                        DateTime at = DateTimeOffset.FromUnixTimeSeconds(next).UtcDateTime.AddHours(7);
                        string[] th = { "อา.", "จ.", "อ.", "พ.", "พฤ.", "ศ.", "ส." };
                        string[] en = { "Sun", "Mon", "Tue", "Wed", "Thu", "Fri", "Sat" };
                        int day = (int)at.DayOfWeek;
                        return (Kind.Upcoming, Tr.F("รอบถัดไป {0} {1:HH:mm}", Tr.Pick(th[day], en[day]), at));
                    }
                    // Without a known next start, the schedule words are shown once the club war
                    // client has state, and a loading text before that.
                    return (Kind.Upcoming, World.RanClubWarClient.HaveState ? ScheduleWordsFor("clubwar_eroom") : Tr.T("กำลังโหลด..."));
                },
                Action = () => (Tr.T("ดูห้อง / ไปห้องรอ"), BtnBlue, true),
                OnAction = () =>
                {
                    // The parent is read before Hide, so the club war window opens under the same
                    // canvas.
                    Transform parent = transform.parent;
                    Hide();
                    RanClubWarWindow.Toggle(parent);
                },
                ScheduleTime = () => "21:00",
                ScheduleDays = () => 85,
            });
            // The CDM card is defined only when its client is enabled. Whether it exists, and so
            // its place in the list, depends on the flag at the time DefineCards runs.
            if (World.RanCdmClient.Enabled)
            {
                cards.Add(new Card
                {
                    Id = "cdm",
                    Group = Tab.War,
                    Title = "Club Death Match (CDM)",
                    Blurb = Tr.Pick("คลับ vs คลับ vs คลับ ในสนามเดียว นับฆ่าเป็นคะแนนคลับ · {sched} รอบละ 1 ชม. · คลับระดับ 4+ สูงสุด 8 คน/คลับ · รางวัลตามอันดับ", "Club vs club vs club in one arena, kills score for the club · {sched}, 1 hour · club level 4+, up to 8 per club · ranked rewards"),
                    Status = () =>
                    {
                        // State 2 is Live with a countdown, plus the club's rank when it is
                        // positive. State 1 is Open. States 3 and 4 are Live with the end-of-round
                        // text. Any other value is Upcoming, showing the next start when one is
                        // known.
                        switch (World.RanCdmClient.State)
                        {
                            case 2:
                                return (Kind.Live, Tr.F("กำลังแข่ง · เหลือ {0}", ClockSec(Mathf.CeilToInt(World.RanCdmClient.RemainNow)))
                                    + (World.RanCdmClient.MyRank > 0 ? Tr.F(" · คลับเรา อันดับ {0}", World.RanCdmClient.MyRank) : string.Empty));
                            case 1:
                                return (Kind.Open, Tr.T("สนามเปิดแล้ว เข้าได้เลย · เริ่มใน 10 นาที"));
                            case 3:
                            case 4:
                                return (Kind.Live, Tr.T("จบรอบ · กำลังแจกรางวัล"));
                            default:
                            {
                                if (World.RanCdmClient.NextStartUnix > 0L)
                                {
                                    DateTime at = DateTimeOffset.FromUnixTimeSeconds(World.RanCdmClient.NextStartUnix).UtcDateTime.AddHours(7);
                                    // The ddd format uses the current culture's short day name,
                                    // unlike the fixed day arrays of the computer-room card.
                                    return (Kind.Upcoming, Tr.F("รอบถัดไป {0:ddd HH:mm}", at));
                                }
                                return (Kind.Upcoming, World.RanCdmClient.HaveState ? Tr.T("จันทร์ 18:00") : Tr.T("กำลังโหลด..."));
                            }
                        }
                    },
                    Action = () => World.RanCdmClient.OnArena
                        ? (Tr.T("ออกจากสนาม"), BtnRed, true)
                        : World.RanCdmClient.State == 1 || World.RanCdmClient.State == 2
                            ? (Tr.T("ไปหน้าสนาม"), BtnGreen, true)
                            : (Tr.T("ไปหน้าสนาม"), BtnBlue, true),
                    OnAction = () =>
                    {
                        // Leaving the arena is confirmed first. Otherwise the press asks to go to
                        // the arena.
                        if (World.RanCdmClient.OnArena)
                        {
                            AskLeaveWar("Club Death Match", World.RanCdmClient.RequestLeave);
                            return;
                        }
                        World.RanCdmClient.RequestGo();
                    },
                    ScheduleTime = () => "18:00",
                    ScheduleDays = () => 1,
                });
            }
            // Club battle card. It is always Open outside a battle, and its button opens the club
            // window.
            cards.Add(new Card
            {
                Id = "clubwar",
                Group = Tab.War,
                Title = Tr.T("ศึกกิล (Club Battle)"),
                Blurb = Tr.T("ประกาศศึกกิลต่อกิล นับสังหารตามเวลาที่ตกลง · สงบศึก/ยอมแพ้ได้"),
                Status = () =>
                {
                    if (World.RanClubBattleClient.InBattle)
                    {
                        // During battle, the first war supplies the name and the kill and death
                        // counts. Any further wars only add a count suffix, and the time left is
                        // left out once the end time has passed.
                        World.RanClubBattleClient.War war = World.RanClubBattleClient.Wars[0];
                        long left = war.EndsAtUnix - Ep1ServerClock.UnixNow;
                        return (Kind.Live, Tr.F("กำลังรบกับ {0} · ฆ่า {1} / ตาย {2}", war.Name, war.MyKills, war.MyDeaths)
                            + (left > 0L ? Tr.F(" · เหลือ {0}", ClockSec((int)left)) : string.Empty)
                            + (World.RanClubBattleClient.Wars.Count > 1 ? Tr.F(" (+{0} ศึก)", World.RanClubBattleClient.Wars.Count - 1) : string.Empty));
                    }
                    return (Kind.Open, Tr.T("ประกาศศึกได้ตลอดจากหน้ากิล (หัวหน้ากิล)"));
                },
                Action = () => (World.RanClubBattleClient.InBattle ? Tr.T("เปิดหน้ากิล") : Tr.T("หน้ากิล"), BtnBlue, true),
                OnAction = () =>
                {
                    Transform parent = transform.parent;
                    Hide();
                    RanClubWindow.Toggle(parent);
                },
                ScheduleTime = () => Tr.T("ตลอดเวลา"),
                ScheduleDays = () => 0x7F,
            });
            // Attendance card. It turns Closed once today's book is complete, so it sinks to the
            // bottom of the list.
            cards.Add(new Card
            {
                Id = "attend",
                Group = Tab.Daily,
                Title = Tr.T("เช็คชื่อรายวัน"),
                Blurb = Tr.T("สมุดเช็คชื่อ: ทำภารกิจประจำวัน 4 ข้อ รับ EXP/ของรางวัล"),
                Status = () =>
                {
                    if (!World.RanAttendanceClient.DayCompleted)
                    {
                        // Before completion, the day number is shown only when the player has a
                        // book.
                        return (Kind.Open, World.RanAttendanceClient.HasBook
                            ? Tr.F("ยังไม่ครบวันนี้ · วันที่ {0}", World.RanAttendanceClient.Day)
                            : Tr.T("ยังไม่เช็คชื่อวันนี้"));
                    }
                    return (Kind.Closed, Tr.F("วันนี้เช็คชื่อแล้ว (วันที่ {0})", World.RanAttendanceClient.Day));
                },
                Action = () => (Tr.T("เช็คชื่อ"), BtnGreen, true),
                OnAction = () =>
                {
                    Hide();
                    Ep1AttendanceWindow.ToggleFromMenu();
                },
                ScheduleTime = () => Tr.T("ทั้งวัน"),
                ScheduleDays = () => 0x7F,
            });
            cards.Add(new Card
            {
                Id = "oddeven",
                Group = Tab.Daily,
                Title = Tr.T("ทายคี่คู่"),
                Blurb = Tr.T("เดิมพันเงินทายคี่-คู่ ชนะติดต่อกันรับของรางวัลขั้นสูง"),
                Status = () => (Kind.Open, Tr.T("เปิดตลอด")),
                Action = () => (Tr.T("เล่น"), BtnGold, true),
                OnAction = () =>
                {
                    Hide();
                    RanOddEvenWindow.ToggleFromMenu();
                },
                ScheduleTime = () => Tr.T("เปิดตลอด"),
                ScheduleDays = () => 0x7F,
            });
            // Dungeon card. Its status is built from the dungeon triples parsed in OnState, and
            // before any reply it just points to the hub.
            cards.Add(new Card
            {
                Id = "dungeon",
                Group = Tab.Daily,
                Title = Tr.T("ดันเจี้ยนอีเวนต์"),
                Blurb = Tr.T("ฮับดันเจี้ยน: Forbidden Tower, Outer Wall, Pyramid, ... · สิทธิ์รีเซ็ต 05:00"),
                Status = () =>
                {
                    if (dungeons.Count == 0)
                    {
                        return (Kind.Open, Tr.T("เข้าได้จากฮับดันเจี้ยน"));
                    }
                    int left = 0;
                    int total = 0;
                    int unlimited = 0;
                    // Negative remaining counts are counted as unlimited and left out of the
                    // totals. For example, records (_,5,2), (_,3,0) and (_,0,-1) give 2 of 8 left
                    // plus one unlimited dungeon, and the card stays Open.
                    foreach ((int _, int max, int remain) in dungeons)
                    {
                        if (remain < 0)
                        {
                            unlimited++;
                        }
                        else
                        {
                            left += Mathf.Max(0, remain);
                            total += max;
                        }
                    }
                    string text = Tr.F("สิทธิ์วันนี้เหลือ {0}/{1}", left, total);
                    if (unlimited > 0)
                    {
                        text += Tr.F(" · ไม่จำกัด {0} แห่ง", unlimited);
                    }
                    // The card is Closed only when no quota is left and no dungeon is unlimited.
                    return (left > 0 || unlimited > 0 ? Kind.Open : Kind.Closed, text);
                },
                Action = () => (Tr.T("เปิดฮับ"), BtnBlue, true),
                OnAction = () =>
                {
                    Hide();
                    RanDungeonHubWindow.ToggleFromMenu();
                },
                ScheduleTime = () => Tr.T("ทั้งวัน (รีเซ็ต 05:00)"),
                ScheduleDays = () => 0x7F,
            });
            cards.Add(new Card
            {
                Id = "boss",
                Group = Tab.Daily,
                Title = Tr.T("บอสประจำแมพ"),
                Blurb = Tr.T("ดูว่าบอสตัวไหนอยู่/ตาย และอีกกี่นาทีเกิดใหม่ ทุกแมพ"),
                Status = () => (Kind.Open, Tr.T("ตารางเกิดบอสแบบสด")),
                Action = () => (Tr.T("ดูบอส"), BtnBlue, true),
                OnAction = () =>
                {
                    Hide();
                    RanBossInfoWindow.ToggleFromMenu();
                },
                ScheduleTime = () => Tr.T("ตลอดเวลา"),
                ScheduleDays = () => 0x7F,
            });
            cards.Add(new Card
            {
                Id = "activity",
                Group = Tab.Daily,
                Title = Tr.T("สมุดกิจกรรม (Activity)"),
                Blurb = Tr.T("สะสมความสำเร็จ: เลเวล, ล่ามอน, สำรวจแมพ, ใช้ไอเทม, เควส · รับตรา/รางวัล"),
                Status = () => (Kind.Open, Tr.F("รายการทั้งหมด {0}", World.RanActivityClient.All.Count)),
                Action = () => (Tr.T("เปิดสมุด"), BtnGold, true),
                OnAction = () =>
                {
                    Hide();
                    Ep1ActivityWindow.ToggleFromMenu();
                },
                ScheduleTime = () => Tr.T("ตลอดเวลา"),
                ScheduleDays = () => 0x7F,
            });
            // Bonus Time card. It has no button and only reports the gauge state from the event
            // client.
            cards.Add(new Card
            {
                Id = "bonus",
                Group = Tab.Daily,
                Title = Tr.T("Bonus Time (EXP x เลเวลจำกัด)"),
                Blurb = Tr.T("เกจโบนัสสำหรับตัวละครในช่วงเลเวลที่กำหนด เต็มแล้วเปิดช่วง Buster"),
                Status = () =>
                {
                    // While bonus is inactive, the level range is shown only when the server has
                    // sent a positive maximum level.
                    if (!World.RanEventClient.BonusActive)
                    {
                        return (Kind.Closed, World.RanEventClient.BonusMaxLevel > 0
                            ? Tr.F("สำหรับ Lv.{0}-{1} · ยังไม่เข้าเงื่อนไข", World.RanEventClient.BonusMinLevel, World.RanEventClient.BonusMaxLevel)
                            : Tr.T("ยังไม่เปิด"));
                    }
                    // Both Live texts count down with BonusLeft, which keeps ticking locally
                    // between server updates.
                    return (Kind.Live, World.RanEventClient.BusterRunning
                        ? Tr.F("Buster! EXP x{0:0.#} ดรอป x{1:0.#} · เหลือ {2}", World.RanEventClient.BonusExpGain, World.RanEventClient.BonusItemGain, ClockSec(BonusLeft()))
                        : Tr.F("กำลังสะสมเกจ · เหลือ {0}", ClockSec(BonusLeft())));
                },
                Action = null,
                ScheduleTime = () => Tr.T("ตามเลเวล"),
                ScheduleDays = () => 0x7F,
            });
            // Bright event card. ScheduleDays 0 leaves every day cell of its schedule row off.
            cards.Add(new Card
            {
                Id = "bright",
                Group = Tab.Pk,
                Title = "Bright Event",
                Blurb = Tr.T("ช่วงที่ใครตีใครก็ได้ทุกสำนัก ตายไม่เสีย EXP ไม่ทำของหล่น · GM เปิดเป็นครั้งคราว"),
                Status = () => brightOn && Time.realtimeSinceStartup < brightEndsRealtime
                    ? (Kind.Live, Tr.F("PK ไม่มีบทลงโทษ · เหลือ {0}", Clock(brightEndsRealtime)))
                    : (Kind.Closed, Tr.T("ยังไม่เปิด")),
                Action = null,
                ScheduleTime = () => Tr.T("GM เปิด"),
                ScheduleDays = () => 0,
            });
            // The PK guide cards are appended last, so they come after all others that share the
            // same state in LayoutList.
            DefinePkGuideCards();
        }

        /// PK guide cards: how PK mode, bright points and duels work, with the
        /// player's own state as the status line.
        private void DefinePkGuideCards()
        {
            // PK mode guide. BodyLines 7 gives it a separate status line and a seven-line blurb,
            // and InSchedule false keeps it off the schedule tab.
            cards.Add(new Card
            {
                Id = "pkmode",
                Group = Tab.Pk,
                Title = Tr.T("โหมด PK - เปิดยังไง ตีใครได้บ้าง"),
                Blurb = Tr.T("เปิด/ปิดที่ปุ่ม PK บนหน้าจอ (โผล่เฉพาะแมพที่เป็นเขต PK) หรือปุ่มขวามือนี้\n· เขต PK มี 37 แมพจาก 70 แมพ โรงเรียน/เมืองเป็นเขตปลอดภัย ตีกันไม่ได้\n· ตีคนปาร์ตี้เดียวกันไม่ได้ และตีคนเลเวลต่ำกว่า 20 ไม่ได้\n· ช่วง PK เสรีหรือชาแนล PK คนละสำนักตีได้เลย ไม่ต้องเปิดโหมด\n· เพิ่งเข้าเกม เปลี่ยนแมพ หรือเพิ่งฟื้น ปลอดภัย 10 วินาที ตีกันไม่ได้\n· เปลี่ยนแมพหรือตาย โหมด PK ปิดเองทุกครั้ง ต้องกดเปิดใหม่"),
                BodyLines = 7,
                Height = 239f,
                InSchedule = false,
                Status = () =>
                {
                    // The checks run in order: a peace zone is reported before the PK-zone check,
                    // and the player's own PK mode before the channel and free-PK cases, so the
                    // first match decides the text.
                    int map = GameSession.MapId;
                    if (World.RanMapCatalog.IsPeaceZone(map))
                    {
                        return (Kind.Closed, Tr.T("แมพนี้เป็นเขตปลอดภัย · ตีผู้เล่นด้วยกันไม่ได้"));
                    }
                    if (!World.RanPvpClient.IsPkZone(map))
                    {
                        return (Kind.Closed, Tr.T("แมพนี้ไม่ใช่เขต PK · ตีผู้เล่นด้วยกันไม่ได้"));
                    }
                    if (World.RanPvpClient.PkMode)
                    {
                        return (Kind.Live, Tr.T("โหมด PK เปิดอยู่ · แตะผู้เล่นคนอื่นเพื่อเข้าตีได้เลย"));
                    }
                    if (GameSession.ChannelPk)
                    {
                        return (Kind.Open, Tr.T("ชาแนลนี้เป็น PK เสรี · คนละสำนักตีได้ทันที"));
                    }
                    if (World.RanPvpClient.SchoolFreePk)
                    {
                        return (Kind.Open, Tr.T("ตอนนี้ PK เสรีเปิดอยู่ · คนละสำนักตีได้ทันที"));
                    }
                    return (Kind.Open, Tr.T("แมพนี้เป็นเขต PK · กดปุ่มขวามือเพื่อเปิดโหมด"));
                },
                Action = () =>
                {
                    // The button is disabled on any map where PK cannot be enabled. Otherwise it
                    // offers the opposite of the current mode, and OnAction sends that opposite
                    // value.
                    int map = GameSession.MapId;
                    if (World.RanMapCatalog.IsPeaceZone(map) || !World.RanPvpClient.IsPkZone(map))
                    {
                        return (Tr.T("แมพนี้เปิดไม่ได้"), BtnOff, false);
                    }
                    if (!World.RanPvpClient.PkMode)
                    {
                        return (Tr.T("เปิดโหมด PK"), BtnGreen, true);
                    }
                    return (Tr.T("ปิดโหมด PK"), BtnRed, true);
                },
                OnAction = () => World.RanPvpClient.SendPkMode(!World.RanPvpClient.PkMode),
            });
            // Bright point guide. Its status grades the player's own bright points, and it has no
            // button.
            cards.Add(new Card
            {
                Id = "pkbright",
                Group = Tab.Pk,
                Title = Tr.T("ค่าความสว่าง (Bright) และบทลงโทษของคนฆ่า"),
                Blurb = Tr.T("เริ่มตีก่อน -1 แต้ม ฆ่าได้ -9 แต้ม (ไม่มีเพดานล่าง) · แต้มติดลบคืนเอง +1 ทุก 20 นาที\n· พอเริ่มตี ทั้งคู่ติดสถานะศัตรูกัน 60 วินาที ตีกันได้โดยไม่เสียแต้มเพิ่ม ตาย/เปลี่ยนแมพล้างสถานะ\n· แต้มติดลบแล้วตายจะเสีย EXP หนักขึ้นตามขั้น: -1..-20 = 120%, -21..-80 = 140%, -81..-160 = 180%, -161..-300 = 240%, ต่ำกว่านั้น 350%\n· ต่ำกว่า -20 = เป็นผู้ร้าย ชื่อเปลี่ยนสีให้ทุกคนเห็น (Bad/Killer/Crazy/Mad) ตายบนแมพที่ของหล่นได้จะทำของที่สวมอยู่หล่น 1-5 ชิ้น โอกาส 10-90% ตามขั้น (ช่วง PK เสรีบวกเพิ่ม)\n· คนสะอาดถูกผู้เล่นฆ่าไม่เสีย EXP · ฆ่าผู้ร้ายไม่ถูกหักแต้ม แถมได้แต้ม Living\n· ฆ่าคนละสำนักช่วง PK เสรี, ในชาแนล PK, ในศึกตามตาราง และช่วง Bright Event ไม่ถูกหักแต้มเลย"),
                BodyLines = 9,
                Height = 287f,
                InSchedule = false,
                Status = () =>
                {
                    // Zero or more is Open, from -1 to -20 is Upcoming, and below -20 is Live with
                    // a tier name, so players with lower points sort higher among the PK cards.
                    int bright = World.RanPvpClient.BrightPoint;
                    if (bright >= 0)
                    {
                        return (Kind.Open, Tr.F("ค่าความสว่างของคุณ {0} · สะอาด ไม่ติดบทลงโทษ", bright));
                    }
                    if (bright >= -20)
                    {
                        return (Kind.Upcoming, Tr.F("ค่าความสว่างของคุณ {0} · ยังไม่ถึงขั้นผู้ร้าย แต่ตายแล้วเสีย EXP 120%", bright));
                    }
                    return (Kind.Live, Tr.F("ค่าความสว่างของคุณ {0} · เป็นผู้ร้ายขั้น {1}", bright, PkTierName(bright)));
                },
                Action = null,
            });
            // Duel guide. It has no button, and its status reads the duel state and the current
            // map.
            cards.Add(new Card
            {
                Id = "pkduel",
                Group = Tab.Pk,
                Title = Tr.T("ท้าดวลตัวต่อตัว (Duel)"),
                Blurb = Tr.T("แตะตัวผู้เล่นคนอื่นบนจอ แล้วเลือก \"ท้าดวล\" ในเมนูที่เด้งขึ้น (มี \"ดวลปาร์ตี้\" กับ \"ดวลสโมสร\" ด้วย)\n· ดวลได้บนแมพสนามประลอง 120 จาก 189 แมพ ห้ามในเขตปลอดภัย ห้องคอม Club War และสนาม CDM\n· ขี่พาหนะอยู่ หรืออยู่ปาร์ตี้เดียวกัน ท้าไม่ได้ · ปิดรับคำท้าได้ที่หน้าตั้งค่า\n· นับถอยหลังแล้วสู้ในวงรัศมี 140 ก้าว ออกนอกวงถือว่าแพ้ · ยอมแพ้เองได้ · ครบ 30 นาทีถือว่าเสมอ\n· แพ้ไม่ใช่ตายจริง ไม่เสีย EXP ไม่ทำของหล่น จบแล้วเลือดเต็มทั้งคู่ ลุกเองใน 2.5 วินาที\n· คู่เดิมดวลติดกันได้ 3 ครั้ง เว้น 20 วินาทีต่อครั้ง ครบแล้วพัก 5 นาที\n· ดวลปาร์ตี้ที่เป็นคนละสำนักล้วน ฝ่ายละ 4 คนขึ้นไป = ศึกสำนัก มีกระดานคะแนนขึ้นให้ดู"),
                BodyLines = 9,
                Height = 287f,
                InSchedule = false,
                Status = () =>
                {
                    // An active duel overrides the map checks. Off sparring maps, duels are
                    // reported as impossible even in peace zones.
                    if (World.RanPvpClient.DuelPartner != 0)
                    {
                        return (Kind.Live, Tr.F("กำลังดวลกับ {0}", World.RanPvpClient.DuelPartnerName));
                    }
                    int map = GameSession.MapId;
                    if (!World.RanPvpClient.IsSparringMap(map))
                    {
                        return (Kind.Closed, Tr.T("แมพนี้ไม่ใช่สนามประลอง · ท้าดวลไม่ได้"));
                    }
                    if (World.RanMapCatalog.IsPeaceZone(map))
                    {
                        return (Kind.Open, Tr.T("แมพนี้ท้าดวลได้ · เป็นเขตปลอดภัย ตีได้เฉพาะคู่ประลองเท่านั้น"));
                    }
                    return (Kind.Open, Tr.T("แมพนี้ท้าดวลได้ · แตะที่ตัวคู่ต่อสู้เพื่อท้า"));
                },
                Action = null,
            });
        }

        /// <summary>
        /// Maps bright points to a tier name on the same boundaries as the guide text. For example,
        /// -50 is Bad, -161 is Crazy, and -301 or lower is Mad.
        /// </summary>
        private static string PkTierName(int bright)
        {
            if (bright >= -20)
            {
                return "Normal";
            }
            if (bright >= -80)
            {
                return "Bad";
            }
            if (bright >= -160)
            {
                return "Killer";
            }
            if (bright >= -300)
            {
                return "Crazy";
            }
            return "Mad";
        }

        /// <summary>
        /// Builds the UI once. Cards must be defined before DecorateCards and before the list and
        /// schedule builders that read them. The tabs, list and schedule share the area below the
        /// strip, and SelectTab shows either the list or the schedule.
        /// </summary>
        protected override void BuildContent()
        {
            DefineCards();
            DecorateCards();
            StyleGlassChrome();
            // A full-size transparent backing that takes no raycasts, so it never blocks clicks.
            Image back = Place(Body, "Back", new Vector4(0f, 0f, W, H)).gameObject.AddComponent<Image>();
            back.color = PanelBack;
            back.raycastTarget = false;

            // Rates and clock strip.
            RectTransform strip = Place(Body, "Strip", new Vector4(Design.Pad, Design.Pad, W - Design.Pad * 2f, Design.StripH));
            Image strip_fill = strip.gameObject.AddComponent<Image>();
            strip_fill.color = StripBack;
            strip_fill.raycastTarget = false;
            // Chip advances x, so the three rate chips sit at 0, 118 and 236.
            float x = 0f;
            ratesExp = Chip(strip, "Exp", ref x, "EXP x1");
            ratesItem = Chip(strip, "Drop", ref x, Tr.T("ดรอป x1"));
            ratesMoney = Chip(strip, "Money", ref x, Tr.T("เงิน x1"));
            // The clock is right-aligned near the strip's right edge. At design size it starts at
            // 626 and is 160 wide.
            clockText = TextAt(strip, "Clock", new Vector4(W - Design.Pad * 2f - 170f, 0f, 160f, Design.StripH), string.Empty, TextAnchor.MiddleRight, RanGlass.Faint);
            clockText.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(13 * Scale));

            // Tabs start 8 below the strip: 12 + 30 + 8 = 50 at design size.
            float tabTop = Design.Pad + Design.StripH + 8f;

            string[] rawTabNames = { Tr.T("ทั้งหมด"), Tr.T("สงคราม"), "PK", Tr.T("ประจำวัน"), Tr.T("ตารางสัปดาห์") };

            RanGlass.Panel(Place(Body, "TabTrack", new Vector4(Design.Pad, tabTop, W - Design.Pad * 2f, Design.TabH)).gameObject, 10f * Scale, TabTrack);
            // Inner width after the outer padding, a 3-unit inset on each side and spacing. At
            // design size this is 796 - 14 = 782, so each of the five tabs is 156.4 wide and the
            // last one ends at 793 inside the 796-wide track.
            float tabInner = W - Design.Pad * 2f - 6f - 4f * 2f;
            float tabW = tabInner / TabCount;
            for (int i = 0; i < TabCount; i++)
            {
                // A per-iteration copy, so each tab's Released handler selects its own tab and not
                // the loop variable's final value.
                int index = i;
                RectTransform holder = Place(Body, "Tab" + i, new Vector4(Design.Pad + 3f + i * (tabW + 2f), tabTop + 3f, tabW, Design.TabH - 6f));
                Image face = holder.gameObject.AddComponent<Image>();
                face.color = TabBack;
                face.raycastTarget = true;
                RanGlass.Round(face, 8f * Scale);
                Text label = TextAt(holder, "L", new Vector4(0f, 0f, tabW, Design.TabH - 6f), rawTabNames[i], TextAnchor.MiddleCenter, TextDim);
                label.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(15 * Scale));
                label.fontStyle = FontStyle.Normal;
                WrapInside(label, 1);
                RanHudButton button = holder.gameObject.AddComponent<RanHudButton>();
                button.Id = "event_tab" + i;
                button.Init(face, null, label);
                button.Released += () => SelectTab((Tab)index);

                tabFaces[i] = face;
                tabLabels[i] = label;
                tabButtons[i] = button;
            }

            // The list and the schedule both start 8 below the tabs, at 96 at design size, and
            // fill to 12 above the bottom, giving 362.
            float top = tabTop + Design.TabH + 8f;
            float h = H - top - 12f;

            listViewport = Place(Body, "List", new Vector4(Design.Pad, top, W - Design.Pad * 2f, h));
            // The mask clips cards that scroll outside the viewport.
            listViewport.gameObject.AddComponent<RectMask2D>();
            Image listBack = listViewport.gameObject.AddComponent<Image>();
            // A nearly transparent image that still takes raycasts, so drags on empty space
            // between cards still reach the ScrollRect.
            listBack.color = new Color(0f, 0f, 0f, 0.001f);
            listBack.raycastTarget = true;
            listContent = Place(listViewport, "Content", new Vector4(0f, 0f, W - Design.Pad * 2f, h));
            scroll = listViewport.gameObject.AddComponent<ScrollRect>();
            scroll.content = listContent;
            scroll.viewport = listViewport;
            scroll.horizontal = false;
            scroll.vertical = true;
            scroll.movementType = ScrollRect.MovementType.Elastic;
            scroll.scrollSensitivity = 30f;

            // The schedule panel takes the same rectangle as the list. SelectTab shows only one of
            // them at a time.
            scheduleRoot = Place(Body, "Schedule", new Vector4(Design.Pad, top, W - Design.Pad * 2f, h));
            RanGlass.Panel(scheduleRoot.gameObject, 12f * Scale, CardBack);
            BuildSchedule(scheduleRoot, W - Design.Pad * 2f, h);

            // RebuildList builds every card's UI and lays them out. SelectTab then shows the All
            // tab and runs the first Redraw.
            RebuildList();
            SelectTab(Tab.All);
        }

        /// <summary>
        /// Adds one 112-wide rate chip at x and moves x on by 118, leaving a 6-unit gap. Redraw
        /// sets the text later.
        /// </summary>
        private Text Chip(RectTransform parent, string id, ref float x, string caption)
        {
            RectTransform holder = Place(parent, "Chip" + id, new Vector4(x, 2f, 112f, Design.StripH - 4f));
            RanGlass.Panel(holder.gameObject, 13f * Scale, ChipFace);
            Text label = TextAt(holder, "L", new Vector4(0f, 0f, 112f, Design.StripH - 4f), caption, TextAnchor.MiddleCenter, TextDim);
            label.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(13 * Scale));
            label.fontStyle = FontStyle.Normal;
            label.supportRichText = true;
            x += 118f;
            return label;
        }

        /// <summary>
        /// Restyles the inherited window frame: removes its outline, repaints it as a rounded glass
        /// panel, makes the title bar image transparent, and restyles the title and close texts.
        /// Without a frame it does nothing.
        /// </summary>
        private void StyleGlassChrome()
        {
            RectTransform root = ChromeFrame;
            if (root == null)
            {
                return;
            }
            Outline ring = root.GetComponent<Outline>();
            if (ring != null)
            {
                Destroy(ring);
            }
            RanGlass.Panel(root.gameObject, 16f * Scale, WindowGlass).raycastTarget = true;
            Transform titleBar = root.Find("TitleBar");
            if (titleBar != null)
            {
                Image titleImage = titleBar.GetComponent<Image>();
                if (titleImage != null)
                {
                    titleImage.color = new Color(0f, 0f, 0f, 0f);
                }
            }
            Transform handle = root.Find("TitleDragHandle");
            Text title = handle != null ? handle.GetComponentInChildren<Text>(true) : null;
            if (title != null)
            {
                title.color = RanGlass.Ink;
                title.fontStyle = FontStyle.Normal;
            }
            if (root.Find("Close") is RectTransform closeRect)
            {
                Text closeText = closeRect.GetComponentInChildren<Text>(true);
                if (closeText != null)
                {
                    closeText.color = RanGlass.Muted;
                    closeText.fontStyle = FontStyle.Normal;
                    // The close glyph is sized from the button height: 46 percent of it, and the
                    // disc below uses 62 percent.
                    closeText.fontSize = Mathf.RoundToInt(closeRect.sizeDelta.y * 0.46f);
                }
                // SetAsFirstSibling puts the disc first among the close button's children, so it
                // is drawn behind the close text.
                GameObject disc = new GameObject("Disc", typeof(RectTransform), typeof(Image));
                disc.transform.SetParent(closeRect, false);
                disc.transform.SetAsFirstSibling();
                RectTransform discRect = (RectTransform)disc.transform;
                discRect.anchorMin = discRect.anchorMax = new Vector2(0.5f, 0.5f);
                float size = closeRect.sizeDelta.y * 0.62f;
                discRect.sizeDelta = new Vector2(size, size);
                RanGlass.Panel(disc, size * 0.5f, new Color(0.13333334f, 0.15294118f, 0.18039216f, 1f));
            }
        }

        /// <summary>
        /// Highlights the chosen tab and shows either the schedule panel or the card list. The list
        /// is re-laid out for the new tab's filter before Redraw fills in its text.
        /// </summary>
        private void SelectTab(Tab t)
        {
            tab = t;
            for (int i = 0; i < TabCount; i++)
            {
                bool on = (int)t == i;
                // Colour goes through the button when one exists, and straight onto the image
                // otherwise.
                if (tabButtons[i] != null)
                {
                    tabButtons[i].SetFaceColor(on ? TabOn : TabBack);
                }
                else if (tabFaces[i] != null)
                {
                    tabFaces[i].color = on ? TabOn : TabBack;
                }
                if (tabLabels[i] != null)
                {
                    tabLabels[i].color = on ? RanGlass.Ink : TextDim;
                }
            }
            bool showSchedule = t == Tab.Schedule;
            if (scheduleRoot != null)
            {
                scheduleRoot.gameObject.SetActive(showSchedule);
            }
            if (listViewport != null)
            {
                listViewport.gameObject.SetActive(!showSchedule);
            }
            if (!showSchedule)
            {
                LayoutList();
            }
            Redraw();
        }

        /// <summary>
        /// Builds UI only for cards that lack it, so calling this again after a state reply adds
        /// nothing twice. It then lays the list out.
        /// </summary>
        private void RebuildList()
        {
            if (listContent == null)
            {
                return;
            }
            foreach (Card c in cards)
            {
                if (c.Root == null)
                {
                    BuildCard(c);
                }
            }
            LayoutList();
        }

        /// <summary>
        /// Builds one card row under the list content. Single-line cards share one text for status
        /// and blurb. Wide cards (BodyLines over 1) get a status line and a wrapped blurb below it,
        /// and sit top-aligned.
        /// </summary>
        private void BuildCard(Card c)
        {
            float w = W - Design.Pad * 2f;
            // Row height is at least the 78 design height, even when Height is set lower.
            float cardH = Mathf.Max(Design.CardH, c.Height);
            bool widerCard = c.BodyLines > 1;
            c.Root = Place(listContent, "Card_" + c.Id, new Vector4(0f, 0f, w, cardH));
            RanGlass.Panel(c.Root.gameObject, 12f * Scale, CardBack);

            float iconSize = Design.IconTile;
            // Single-line cards centre the icon vertically, (78 - 44) / 2 = 17, while wide cards
            // pin it 12 from the top.
            float iconY = widerCard ? 12f : (cardH - iconSize) / 2f;
            RectTransform iconTile = Place(c.Root, "Icon", new Vector4(14f, iconY, iconSize, iconSize));
            RanGlass.Panel(iconTile.gameObject, 10f * Scale, IconFace);
            Sprite iconGlyph = BladeGlyphs.Get(c.Glyph) ?? BladeGlyphs.Get("ico_card");
            if (iconGlyph != null)
            {
                Image mark = Place(iconTile, "G", new Vector4(iconSize * 0.22f, iconSize * 0.22f, iconSize * 0.56f, iconSize * 0.56f)).gameObject.AddComponent<Image>();
                mark.sprite = iconGlyph;
                mark.preserveAspect = true;
                mark.raycastTarget = false;
                mark.color = RanGlass.Muted;
            }

            float textLeft = 14f + iconSize + 14f;
            // Cards with a button reserve 160 on the right, 132 for the button plus 28. At design
            // width this leaves the title 796 - 72 - 160 = 564 wide, or 708 when there is no
            // button.
            float actionW = c.Action != null ? Design.BtnW + 28f : 16f;
            float titleW = w - textLeft - actionW;

            // Single-line cards sit the title 30 above the centre line, at 9 for a 78-high card,
            // so the detail line below ends at 65.
            float titleY = widerCard ? 8f : cardH * 0.5f - 30f;
            Text title = TextAt(c.Root, "Title", new Vector4(textLeft, titleY, titleW, 30f), c.Title, TextAnchor.MiddleLeft, TextOn);
            title.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(18 * Scale));
            title.fontStyle = FontStyle.Normal;
            title.horizontalOverflow = HorizontalWrapMode.Overflow;
            title.verticalOverflow = VerticalWrapMode.Overflow;
            c.TitleText = title;

            // A placeholder position. LayoutPill moves the pill to just after the title and sizes
            // it to its label on each redraw.
            c.PillRt = Place(c.Root, "Pill", new Vector4(textLeft + 120f, titleY + 4f, 80f, 22f));
            c.ChipBack = RanGlass.Panel(c.PillRt.gameObject, 11f * Scale, PillOff);
            RectTransform dot = Place(c.PillRt, "Dot", new Vector4(9f, 7.5f, 7f, 7f));
            // The dot starts in the Closed colour. Redraw compares its colour with the new state
            // to detect changes, so the first redraw of any non-Closed card triggers a re-sort.
            c.Accent = RanGlass.Panel(dot.gameObject, 3.5f * Scale, Closed);
            c.PillDot = c.Accent;
            c.Chip = TextAt(c.PillRt, "L", new Vector4(21f, 0f, 200f, 22f), Tr.Pick("ปิด", "Closed"), TextAnchor.MiddleLeft, TextDim);
            c.Chip.horizontalOverflow = HorizontalWrapMode.Overflow;
            c.Chip.verticalOverflow = VerticalWrapMode.Overflow;
            c.Chip.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(12 * Scale));
            c.Chip.fontStyle = FontStyle.Normal;

            float detailY = titleY + 30f;
            if (!widerCard)
            {
                RectTransform detailClip = Place(c.Root, "DetailClip", new Vector4(textLeft, detailY, titleW, 26f));
                detailClip.gameObject.AddComponent<RectMask2D>();
                // The text is three times the clip width and does not wrap, so a long status and
                // blurb stay on one line and the RectMask2D cuts them off.
                c.BlurbText = TextAt(detailClip, "Detail", new Vector4(0f, 0f, titleW * 3f, 26f), BlurbOf(c), TextAnchor.MiddleLeft, RanGlass.Faint);
                c.BlurbText.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(13 * Scale));
                c.BlurbText.supportRichText = true;
                c.BlurbText.horizontalOverflow = HorizontalWrapMode.Overflow;
                c.BlurbText.verticalOverflow = VerticalWrapMode.Overflow;
                // On single-line cards StatusText and BlurbText are the same object, and Redraw
                // writes both into one rich-text line.
                c.StatusText = c.BlurbText;
            }
            else
            {
                // Status and blurb on separate lines: status first, then the
                // wrapped blurb below it.
                c.StatusText = TextAt(c.Root, "Status", new Vector4(textLeft, detailY, titleW, 24f), string.Empty, TextAnchor.MiddleLeft, TextDim);
                c.StatusText.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(14 * Scale));
                c.StatusText.horizontalOverflow = HorizontalWrapMode.Overflow;
                c.StatusText.verticalOverflow = VerticalWrapMode.Overflow;

                Text blurb = TextAt(c.Root, "Blurb", new Vector4(textLeft, detailY + 24f, titleW, 24f), BlurbOf(c), TextAnchor.UpperLeft, RanGlass.Faint);
                blurb.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(13 * Scale));
                WrapInside(blurb, c.BodyLines);
                c.BlurbText = blurb;
            }

            if (c.Progress != null)
            {
                // A 3-high track 9 above the card's bottom edge, 60 percent of the title width. It
                // starts hidden, and Redraw shows it only for a Live card with progress.
                c.ProgTrack = Place(c.Root, "Prog", new Vector4(textLeft, cardH - 9f, titleW * 0.6f, 3f));
                c.ProgFill = RanGlass.ThinBar(c.ProgTrack, "Bar", RanGlass.MintBar, out _);
                // The returned fill sits inside a holder that is stretched over the whole track.
                // Redraw then sets only the fill's right anchor.
                RectTransform fill = (RectTransform)c.ProgFill.parent;
                fill.anchorMin = Vector2.zero;
                fill.anchorMax = Vector2.one;
                fill.offsetMin = fill.offsetMax = Vector2.zero;
                c.ProgTrack.gameObject.SetActive(false);
            }

            if (c.Action != null)
            {
                // Cards with a "latest" button put the action button at the top.
                float btnY = c.Latest != 0 ? 8f : (cardH - 38f) * 0.5f;
                // The action button is 132 by 38 and sits 14 from the right edge. It is vertically
                // centred unless the card has a results button.
                RectTransform button = Place(c.Root, "Btn", new Vector4(w - 132f - 14f, btnY, 132f, 38f));
                c.BtnFace = RanGlass.Panel(button.gameObject, 19f * Scale, PillGlass);
                c.BtnFace.raycastTarget = true;
                c.BtnLabel = TextAt(button, "L", new Vector4(0f, 0f, 132f, 38f), string.Empty, TextAnchor.MiddleCenter, TextOn);
                c.BtnLabel.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(15 * Scale));
                c.BtnLabel.fontStyle = FontStyle.Normal;
                c.BtnLabel.verticalOverflow = VerticalWrapMode.Overflow;
                c.Btn = button.gameObject.AddComponent<RanHudButton>();
                c.Btn.Id = "event_" + c.Id;
                c.Btn.Init(c.BtnFace, null, c.BtnLabel);
                Card captured = c;
                // Re-evaluates the action at press time, because the label and state may have
                // changed since the last redraw. A disabled button ignores presses.
                c.Btn.Released += () =>
                {
                    (string Label, Color Face, bool Enabled) action = ActionOf(captured);
                    if (!action.Enabled)
                    {
                        return;
                    }
                    // When NeedsHost holds, RanChannelTransfer.Ask gets the card id first. If it
                    // returns true, only a redraw happens and OnAction is not called.
                    if (captured.NeedsHost != null && captured.NeedsHost() && World.RanChannelTransfer.Ask(captured.Id))
                    {
                        Redraw();
                        return;
                    }
                    captured.OnAction?.Invoke();
                    Redraw();
                };
            }

            if (c.Latest != 0)
            {
                // The results button's top is at 52, below the top-aligned action button, which
                // ends at 8 + 38 = 46. Its height is min(32, cardH - 60), so a 112-high card gets
                // 32.
                float latestW = 52f;
                float latestH = Mathf.Min(32f, cardH - latestW - 8f);
                RectTransform latestButton = Place(c.Root, "Latest", new Vector4(w - 132f - 14f, latestW, 132f, latestH));
                Image latestFace = RanGlass.Panel(latestButton.gameObject, latestH * 0.5f * Scale, PillOff);
                latestFace.raycastTarget = true;
                Text latestLabel = TextAt(latestButton, "L", new Vector4(0f, 0f, 132f, latestH), Tr.T("ล่าสุด"), TextAnchor.MiddleCenter, TextDim);
                latestLabel.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(13 * Scale));
                latestLabel.fontStyle = FontStyle.Normal;
                latestLabel.verticalOverflow = VerticalWrapMode.Overflow;
                RanHudButton latest = latestButton.gameObject.AddComponent<RanHudButton>();
                latest.Id = "event_latest_" + c.Id;
                latest.Init(latestFace, null, latestLabel);
                byte kind = c.Latest;
                // The byte is copied so the handler requests the value the card had when it was
                // built.
                latest.Released += () => RanWarResultWindow.Request(kind);
            }
        }

        /// <summary>
        /// Sort key for LayoutList. Closed cards drop to the bottom instead of being hidden.
        /// </summary>
        private static int KindOrder(Kind k)
        {
            // Live first, then open, then upcoming; closed drops to the bottom
            // rather than being hidden.
            switch (k)
            {
                case Kind.Live:
                    return 0;
                case Kind.Open:
                    return 1;
                case Kind.Upcoming:
                    return 2;
                default:
                    return 3;
            }
        }

        /// <summary>
        /// A card is shown only when its id is in R75LiveCards. The three ids named in the switch
        /// also need a feature flag, and any other id passes. The same check decides the schedule
        /// rows.
        /// </summary>
        private static bool FeatureVisible(string id) =>
            R75LiveCards.Contains(id) && id switch
            {
                "attend" => Ep7FeatureState.IsOn("attendance") || Ep7FeatureState.IsOn("daily_login"),
                "boss" => Ep7FeatureState.IsOn("boss_viewer"),
                "activity" => Ep7FeatureState.IsOn("activity"),
                _ => true,
            };

        /// <summary>
        /// Shows the current tab's rows, sorts them by state and stacks them,
        /// growing the content area to fit.
        /// </summary>
        private void LayoutList()
        {
            if (listContent == null)
            {
                return;
            }
            // Only built cards are shown or hidden. A card in another group or failing
            // FeatureVisible is deactivated, so Redraw skips it.
            List<(Card card, Kind kind)> rows = new List<(Card, Kind)>();
            foreach (Card c in cards)
            {
                bool on = (tab == Tab.All || c.Group == tab) && FeatureVisible(c.Id);
                if (c.Root == null)
                {
                    continue;
                }
                c.Root.gameObject.SetActive(on);
                if (on)
                {
                    rows.Add((c, StatusOf(c).Kind));
                }
            }
            // Same state keeps declaration order.
            rows.Sort((a, b) =>
            {
                int ka = KindOrder(a.kind);
                int kb = KindOrder(b.kind);
                // List.Sort is not stable, so equal states fall back to the position in cards to
                // keep declaration order.
                return ka != kb ? ka.CompareTo(kb) : cards.IndexOf(a.card).CompareTo(cards.IndexOf(b.card));
            });
            float y = 0f;
            int seen = 0;
            foreach ((Card card, Kind _) in rows)
            {
                Card c = card;
                // Rows are stacked downward. y is in design units and is scaled when placed, so
                // with three 78-high cards the offsets are 0, 84 and 168 times Scale.
                c.Root.anchoredPosition = new Vector2(0f, -y * Scale);
                Image wash = c.Root.GetComponent<Image>();
                // Rows alternate between two backgrounds by their sorted position, not by card.
                wash.color = seen++ % 2 == 0 ? CardBack : CardBackAlt;
                y += Mathf.Max(Design.CardH, c.Height) + Design.CardGap;
            }
            // The content is at least as tall as the viewport, so short lists do not scroll. Three
            // 78-high cards need 252 design units.
            float need = Mathf.Max(listViewport.sizeDelta.y, y * Scale);
            listContent.sizeDelta = new Vector2(listContent.sizeDelta.x, need);
            if (scroll != null)
            {
                // Every re-layout scrolls back to the top, because 1 is the top for a vertical
                // ScrollRect.
                scroll.verticalNormalizedPosition = 1f;
            }
        }

        /// <summary>
        /// Builds the weekly grid once: a header row with seven day columns and a time column, then
        /// one row for each card that is in the schedule and visible. Cells start as placeholders
        /// and RedrawSchedule fills them.
        /// </summary>
        private void BuildSchedule(RectTransform parent, float width, float height)
        {
            string[] dayHeads = { Tr.T("จ"), Tr.T("อ"), Tr.T("พ"), Tr.T("พฤ"), Tr.T("ศ"), Tr.T("ส"), Tr.T("อา") };
            float nameW = 214f;
            // The day columns share what remains after 28 units of padding, a 200 name column and
            // a 236 time column. At width 796 each cell is 332 / 7, about 47.4. The columns start
            // at 214.
            float cell = (width - 28f - 200f - 236f) / 7f;
            // DayOfWeek starts at Sunday = 0, so adding 6 modulo 7 makes Monday 0 and Sunday 6,
            // matching the column order. The header highlight is fixed when the grid is built.
            int today = ((int)Ep1ServerClock.ThaiNow.DayOfWeek + 6) % 7;
            Text head = TextAt(parent, "Head", new Vector4(14f, 8f, 200f, 22f), Tr.T("กิจกรรม"), TextAnchor.MiddleLeft, Gold);
            head.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(15 * Scale));
            head.fontStyle = FontStyle.Normal;
            head.color = TextDim;
            for (int d = 0; d < 7; d++)
            {
                Text label = TextAt(parent, string.Format("Day{0}", d), new Vector4(nameW + d * cell, 8f, cell, 22f), dayHeads[d], TextAnchor.MiddleCenter, d == today ? Gold : TextDim);
                label.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(14 * Scale));
                if (d == today)
                {
                    label.fontStyle = FontStyle.Bold;
                }
            }
            Text timeHead = TextAt(parent, "TimeHead", new Vector4(width - 14f - 236f, 8f, 236f, 22f), Tr.T("เวลา"), TextAnchor.MiddleRight, Gold);
            timeHead.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(15 * Scale));
            timeHead.fontStyle = FontStyle.Normal;
            timeHead.color = TextDim;

            // Row height fits all scheduled rows into the panel, at most 30.
            int rowCount = 0;
            foreach (Card c in cards)
            {
                if (c.InSchedule && FeatureVisible(c.Id))
                {
                    rowCount++;
                }
            }
            // Rows are capped at 30 high and shrink so every row fits under the 40-unit header. At
            // design height, 322 / 4 rows is 80.5, so the rows stay at 30.
            float rowH = Mathf.Min(30f, (height - 40f) / Mathf.Max(1, rowCount));
            float y = 36f;
            int seen = 0;
            foreach (Card c in cards)
            {
                if (!c.InSchedule || !FeatureVisible(c.Id))
                {
                    continue;
                }
                Image row = Place(parent, "Row_" + c.Id, new Vector4(Design.Pad / 2f, y, width - Design.Pad, rowH)).gameObject.AddComponent<Image>();
                row.color = seen++ % 2 == 0 ? new Color(0.1254902f, 0.14509805f, 0.16862746f, 1f) : new Color(0f, 0f, 0f, 0f);
                row.raycastTarget = false;

                Text name = TextAt(parent, "N_" + c.Id, new Vector4(14f, y, 200f, rowH), c.Title, TextAnchor.MiddleLeft, TextOn);
                name.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(15 * Scale));
                name.horizontalOverflow = HorizontalWrapMode.Overflow;
                name.verticalOverflow = VerticalWrapMode.Overflow;

                Text[] days = new Text[7];
                for (int d = 0; d < 7; d++)
                {
                    // Day cells start as grey dots. RedrawSchedule sets their real symbol and
                    // colour from DaysOf.
                    days[d] = TextAt(parent, string.Format("D_{0}_{1}", c.Id, d), new Vector4(nameW + d * cell, y, cell, rowH), "●", TextAnchor.MiddleCenter, Closed);
                    days[d].fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(12 * Scale));
                }

                Text time = TextAt(parent, "T_" + c.Id, new Vector4(width - 14f - 236f, y, 236f, rowH), string.Empty, TextAnchor.MiddleRight, TextDim);
                time.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(13 * Scale));
                time.horizontalOverflow = HorizontalWrapMode.Overflow;
                time.verticalOverflow = VerticalWrapMode.Overflow;

                scheduleRows.Add((c, days, time));
                y += rowH;
            }
        }

        /// <summary>
        /// Refreshes every schedule row from DaysOf and TimeOf, so server switch changes show up
        /// without rebuilding. Today's column is worked out again on each call.
        /// </summary>
        private void RedrawSchedule()
        {
            int tonight = ((int)Ep1ServerClock.ThaiNow.DayOfWeek + 6) % 7;
            foreach ((Card card, Text[] days, Text time) row in scheduleRows)
            {
                Card c = row.card;
                int mask = DaysOf(c);
                for (int d = 0; d < 7; d++)
                {
                    bool on = (mask & (1 << d)) != 0;
                    row.days[d].text = on ? "●" : "·";
                    // An off day shows a dim small dot. An on day shows a large dot, bright mint
                    // for today's column and a darker green for other days.
                    row.days[d].color = !on ? new Color(0.22745098f, 0.24705882f, 0.2784314f, 1f) : d == tonight ? RanGlass.Mint : new Color(0.24705882f, 0.56078434f, 0.47058824f, 1f);
                }
                row.time.text = TimeOf(c);
            }
        }

        /// <summary>
        /// Runs only while the window is open, and redraws at most once a second.
        /// </summary>
        private void Update()
        {
            if (!IsOpen)
            {
                return;
            }
            // Redraw once a second.
            if (Time.realtimeSinceStartup < nextTick)
            {
                return;
            }
            // Realtime is not affected by Time.timeScale, so the once-a-second pace holds even
            // when game time is slowed or paused.
            nextTick = Time.realtimeSinceStartup + 1f;
            Redraw();
        }

        /// <summary>
        /// Time of the next allowed redraw. It starts at 0, so the first Update after opening
        /// redraws at once.
        /// </summary>
        private float nextTick;

        /// <summary>
        /// Refreshes the rate chips, the clock and either the schedule grid or the visible cards'
        /// chip, text, progress bar and button. When any card's state colour changed, the list is
        /// re-sorted.
        /// </summary>
        private void Redraw()
        {
            // Nothing to draw until BuildContent has created the strip.
            if (ratesExp == null)
            {
                return;
            }
            ratesExp.text = "EXP " + RateTag(expScale);
            ratesItem.text = Tr.T("ดรอป") + " " + RateTag(itemScale);
            ratesMoney.text = Tr.T("เงิน") + " " + RateTag(moneyScale);
            ratesExp.color = ratesItem.color = ratesMoney.color = TextDim;
            // The clock shows a loading text until the first state reply, then the current time
            // from Ep1ServerClock.ThaiNow down to the second.
            clockText.text = haveState ? Ep1ServerClock.ThaiNow.ToString("dd/MM HH:mm:ss") : Tr.T("กำลังโหลด...");

            // On the schedule tab the card list is hidden, so only the grid is updated.
            if (tab == Tab.Schedule)
            {
                RedrawSchedule();
                return;
            }

            bool sortChanged = false;
            foreach (Card c in cards)
            {
                if (c.Root == null || !c.Root.gameObject.activeSelf)
                {
                    continue;
                }
                (Kind kind, string detail) = StatusOf(c);
                // The dot colour acts as the record of each card's last state. Any change in it
                // marks the list for re-sorting, which moves cards that turned Live, for example,
                // to the top.
                Color accent = kind == Kind.Open ? RanGlass.Muted : kind == Kind.Upcoming ? UpcomingDot : kind == Kind.Closed ? Closed : RanGlass.MintBar;
                if (c.Accent.color != accent)
                {
                    sortChanged = true;
                }
                c.Accent.color = accent;
                c.ChipBack.color = kind == Kind.Live ? PillLive : kind == Kind.Upcoming ? PillUpcoming : kind == Kind.Open ? PillOpen : PillOff;
                c.Chip.color = kind == Kind.Live ? RanGlass.Mint : kind == Kind.Upcoming ? Upcoming : kind == Kind.Open ? TextDim : RanGlass.Faint;
                c.Chip.text = kind == Kind.Live ? "LIVE" : kind == Kind.Upcoming ? Tr.T("ถัดไป") : kind == Kind.Open ? Tr.T("เปิดรับ") : Tr.Pick("ปิด", "Closed");
                LayoutPill(c);

                // A card with no blurb text has no blurb shown, even where BlurbOf would build one
                // from server settings.
                string blurb = c.Blurb == null ? string.Empty : BlurbOf(c);
                Color detailColor = kind == Kind.Upcoming ? Upcoming : kind == Kind.Live ? RanGlass.Mint : TextDim;

                // Wide cards have their own status line; the others show the
                // status inline before the blurb.
                if (c.BodyLines > 1)
                {
                    c.StatusText.text = detail;
                    c.StatusText.color = detailColor;
                    if (c.BlurbText != null && c.BlurbText.text != blurb)
                    {
                        c.BlurbText.text = blurb;
                    }
                }
                else if (c.BlurbText != null)
                {
                    // Single-line cards put the status first in a colour tag, then the blurb after
                    // a separator. An empty status leaves just the blurb. The text is written only
                    // when it changed.
                    string line = string.IsNullOrEmpty(detail)
                        ? blurb
                        : "<color=#" + ColorUtility.ToHtmlStringRGBA(detailColor) + ">" + detail + "</color>" + (blurb.Length > 0 ? "  ·  " + blurb : string.Empty);
                    if (c.BlurbText.text != line)
                    {
                        c.BlurbText.text = line;
                    }
                }

                // Thin bar under the blurb, live-only.
                if (c.ProgTrack != null)
                {
                    // Progress is read only for Live cards. A negative value, including the -1
                    // used when there is no progress, hides the bar.
                    bool haveProgress = kind == Kind.Live && c.Progress != null;
                    float prog = haveProgress ? c.Progress() : -1f;
                    bool showProg = prog >= 0f;
                    if (c.ProgTrack.gameObject.activeSelf != showProg)
                    {
                        c.ProgTrack.gameObject.SetActive(showProg);
                    }
                    if (showProg)
                    {
                        c.ProgFill.anchorMax = new Vector2(Mathf.Clamp01(prog), 1f);
                    }
                }

                if (c.Action != null && c.BtnFace != null)
                {
                    (string label, Color color, bool enabled) action = ActionOf(c);
                    c.BtnLabel.text = action.label;
                    // Faces are chosen by comparing the action colour with BtnGreen and BtnRed.
                    // Green gets the primary face, red the danger face, and every other colour the
                    // plain glass face. A disabled button always gets the off face.
                    Color btnFace = !action.enabled ? PillOff : action.color == BtnGreen ? PillPrimary : action.color == BtnRed ? PillDanger : PillGlass;
                    if (c.Btn != null)
                    {
                        c.Btn.SetFaceColor(btnFace);
                    }
                    else
                    {
                        c.BtnFace.color = btnFace;
                    }
                    c.BtnLabel.color = !action.enabled ? RanGlass.Faint : action.color == BtnGreen ? PillPrimaryInk : action.color == BtnRed ? RanGlass.Enemy : TextOn;
                    // Only an enabled green button gets a bold label.
                    c.BtnLabel.fontStyle = action.enabled && action.color == BtnGreen ? FontStyle.Bold : FontStyle.Normal;
                }
            }

            // A state change re-sorts the list.
            if (sortChanged)
            {
                LayoutList();
            }
        }

        /// <summary>
        /// Per-card glyphs, and the tyranny round's progress bar.
        /// </summary>
        private void DecorateCards()
        {
            // Sets icon glyphs for some cards and gives the tyranny card its progress bar. This
            // must run after DefineCards and before BuildCard, which reads Glyph and creates a
            // progress track only when Progress is set.
            foreach (Card c in cards)
            {
                switch (c.Id)
                {
                    case "tyranny":
                        c.Glyph = "ico_bolt";
                        c.Progress = () =>
                        {
                            long a = World.RanCtfWarClient.StartUnix;
                            long b = World.RanCtfWarClient.StopUnix;
                            // Outside the Start state, or with missing or reversed times, the
                            // result is -1, which means no bar.
                            if (World.RanCtfWarClient.State != World.RanCtfWarClient.CtfState.Start || a <= 0L || b <= a)
                            {
                                return -1f;
                            }
                            // The fraction of the round still left, which shrinks toward zero. For
                            // example, start 1000, stop 3700 and now 1900 give 1800 / 2700, about
                            // 0.67. After the stop time the value goes negative and the bar hides.
                            return (float)(b - Ep1ServerClock.UnixNow) / (b - a);
                        };
                        break;
                    case "clubwar_eroom":
                        c.Glyph = "ico_grid";
                        break;
                    case "clubwar":
                        c.Glyph = "ico_target";
                        break;
                    case "oddeven":
                        c.Glyph = "ico_card";
                        break;
                    case "pkmode":
                        c.Glyph = "ico_target";
                        break;
                    case "pkbright":
                        c.Glyph = "ico_star";
                        break;
                    case "pkduel":
                        c.Glyph = "ico_swirl";
                        break;
                }
            }
        }

        /// <summary>
        /// A multiplier of exactly 1 is shown in the neutral colour and any other value in the
        /// highlight colour. Format 0.# prints 2 as x2 and 1.5 as x1.5.
        /// </summary>
        private static string RateTag(float v) =>
            v == 1f ? string.Format("<color=#EEF1F4>x{0:0.#}</color>", v) : string.Format("<color=#7FE0D0>x{0:0.#}</color>", v);

        /// <summary>
        /// Places the status pill right after the title and sizes it to its label.
        /// </summary>
        private void LayoutPill(Card c)
        {
            if (c.PillRt == null || c.TitleText == null)
            {
                return;
            }
            float gap = 10f * Scale;
            // The pill starts one gap after the title's rendered width and is 32 wider than its
            // label, so it follows titles of any length.
            float tx = c.TitleText.rectTransform.anchoredPosition.x + c.TitleText.preferredWidth + gap;
            float chipW = c.Chip.preferredWidth + 32f * Scale;
            c.PillRt.anchoredPosition = new Vector2(tx, c.PillRt.anchoredPosition.y);
            c.PillRt.sizeDelta = new Vector2(chipW, c.PillRt.sizeDelta.y);
        }

        /// <summary>
        /// Reads a UTF-8 string with a two-byte length in front. When the length bytes are missing,
        /// it returns empty and next stays at offset. When the body runs past the end, it returns
        /// empty and next becomes the payload length, which ends the caller's loops.
        /// </summary>
        private static string ReadStr(byte[] p, int offset, out int next)
        {
            next = offset;
            if (offset + 2 > p.Length)
            {
                return string.Empty;
            }
            int len = BitConverter.ToUInt16(p, offset);
            next = offset + 2 + len;
            if (offset + 2 + len > p.Length)
            {
                next = p.Length;
                return string.Empty;
            }
            return System.Text.Encoding.UTF8.GetString(p, offset + 2, len);
        }

        /// <summary>
        /// Seconds left until a realtime deadline, rounded and clamped at 0, then formatted by
        /// ClockSec.
        /// </summary>
        private static string Clock(float deadlineRealtime)
        {
            return ClockSec(Mathf.Max(0, Mathf.RoundToInt(deadlineRealtime - Time.realtimeSinceStartup)));
        }

        /// Shared confirm dialog before leaving a war field mid-round.
        public static void AskLeaveWar(string what, System.Action leave)
        {
            // Shared leave confirmation for war cards. The leave action runs only if the player
            // confirms, and the dialog is marked as dangerous.
            RanConfirmDialog.Request r = new RanConfirmDialog.Request
            {
                Title = Tr.T("ออกจากสนาม"),
                Headline = what,
                Change = Tr.T("ในสนาม  →  ออก"),
                ConfirmLabel = Tr.T("ออกจากสนาม"),
                Danger = true,
                OnConfirm = leave,
            };
            r.Line(Tr.T("ออกระหว่างแข่ง คะแนน/สิทธิ์รางวัลของรอบนี้อาจหายไป"));
            r.Risk = Tr.T("อาจกลับเข้ารอบเดิมไม่ได้");
            RanConfirmDialog.Show(r);
        }

        /// <summary>
        /// Formats seconds as m:ss below one hour and h:mm:ss from one hour on. Negative input
        /// clamps to 0. For example, 125 gives 2:05 and 3725 gives 1:02:05.
        /// </summary>
        private static string ClockSec(int s)
        {
            s = Mathf.Max(0, s);
            return s < 3600 ? string.Format("{0}:{1:00}", s / 60, s % 60) : string.Format("{0}:{1:00}:{2:00}", s / 3600, (s / 60) % 60, s % 60);
        }

        /// <summary>
        /// Tyranny status from the episode-1 war state.
        /// </summary>
        private (Kind Kind, string Detail) Ep1TyrannyStatus()
        {
            Ep1War.War ty = Ep1War.Tyranny;
            int sTy = Mathf.CeilToInt(ty.Remain);
            switch (ty.State)
            {
                case 1:
                    return (Kind.Open, Tr.Pick("เปิดรับสมัคร · เริ่มใน " + ClockSec(sTy), "Registration open · starts in " + ClockSec(sTy))
                        + (ty.Registered ? Tr.Pick(" · สมัครแล้ว", " · registered") : ty.Queued ? Tr.Pick(string.Format(" · คิว #{0}", ty.QueueNum), string.Format(" · queue #{0}", ty.QueueNum)) : ""));
                case 2:
                    return (Kind.Live, Tr.Pick("กำลังรบ · เหลือ " + ClockSec(sTy), "Battle · " + ClockSec(sTy) + " left") + Tr.Pick(" · ผู้เล่น " + ty.Players[0] + "/" + ty.Players[1] + "/" + ty.Players[2], " · players " + ty.Players[0] + "/" + ty.Players[1] + "/" + ty.Players[2]));
                case 3:
                    return (Kind.Live, ty.Winner >= 0
                        ? Tr.Pick("จบรอบ · ผู้ชนะ " + Ep1War.SchoolName(ty.Winner), "Ended · winner " + Ep1War.SchoolName(ty.Winner))
                        : Tr.Pick("จบรอบ · ไม่มีผู้ชนะ", "Ended · no winner"));
                default:
                    if (ty.Next.Valid)
                    {
                        return (Kind.Upcoming, Tr.Pick(string.Format("รอบถัดไป {0:00}:{1:00}", ty.Next.StartHour, ty.Next.StartMinute), string.Format("Next {0:00}:{1:00}", ty.Next.StartHour, ty.Next.StartMinute)));
                    }
                    return (Kind.Upcoming, ty.Seen ? Tr.Pick("รอรอบถัดไป", "Waiting for the next round") : Tr.Pick("กำลังโหลด...", "Loading..."));
            }
        }

        /// <summary>
        /// Tyranny (school war) status from the capture-the-flag war client.
        /// </summary>
        private (Kind Kind, string Detail) TyrannyStatus()
        {
            // Maps the school war client state to a card state: Ready is Open, Start is Live, Done
            // and Reward are Live with the result, and anything else is Upcoming with the next
            // start.
            switch (World.RanCtfWarClient.State)
            {
                case World.RanCtfWarClient.CtfState.Ready:
                    return (Kind.Open, Tr.F("เปิดรับสมัคร · เหลือ {0} นาที", World.RanCtfWarClient.ReadyRemainMinutes)
                        + (World.RanCtfWarClient.Joined ? Tr.F(" · สมัครแล้ว (คิว #{0})", World.RanCtfWarClient.Queued) : string.Empty)
                        + (World.RanCtfWarClient.BlockedSchool >= 0 ? Tr.F(" · สถาบัน{0} ถูกงดรอบนี้ (แชมป์ติดต่อ)", World.RanCtfWarClient.SchoolNameOf(World.RanCtfWarClient.BlockedSchool)) : string.Empty));
                case World.RanCtfWarClient.CtfState.Start:
                    // The remaining time is taken from the server stop time when there is one, so
                    // the countdown follows the server clock. Otherwise the client's last
                    // remaining seconds are used.
                    int remain = World.RanCtfWarClient.BattleRemainSec;
                    if (World.RanCtfWarClient.StopUnix > 0L)
                    {
                        remain = (int)Math.Max(0L, World.RanCtfWarClient.StopUnix - Ep1ServerClock.UnixNow);
                    }
                    int[] pc = World.RanCtfWarClient.PlayerCounts;
                    // Player counts are added only once at least one side has players.
                    string players = pc[0] + pc[1] + pc[2] > 0 ? Tr.F(" · ผู้เล่น {0}/{1}/{2}", pc[0], pc[1], pc[2]) : string.Empty;
                    return (Kind.Live, Tr.F("กำลังรบ · เหลือ {0}", ClockSec(remain)) + players);
                case World.RanCtfWarClient.CtfState.Done:
                case World.RanCtfWarClient.CtfState.Reward:
                    return (Kind.Live, World.RanCtfWarClient.WinnerSchool >= 0
                        ? Tr.F("จบรอบ · ผู้ชนะ สถาบัน{0}", World.RanCtfWarClient.SchoolNameOf(World.RanCtfWarClient.WinnerSchool))
                        : Tr.T("จบรอบ · ไม่มีผู้ชนะ"));
                default:
                    return (Kind.Upcoming, Tr.F("รอบถัดไป {0}", NextTyranny()));
            }
        }

        /// <summary>
        /// Text for the next school war start, with the time still to wait.
        /// </summary>
        private static string NextTyranny()
        {
            // Prefer the server's exact next start; otherwise the fixed hours.
            if (World.RanCtfWarClient.NextStartUnix > 0L)
            {
                // The server's exact next start is converted from Unix seconds to UTC plus seven
                // hours and used only when it is still in the future.
                DateTime exact = DateTimeOffset.FromUnixTimeSeconds(World.RanCtfWarClient.NextStartUnix).UtcDateTime.AddHours(7);
                TimeSpan d = exact - Ep1ServerClock.ThaiNow;
                if (d.TotalSeconds > 0)
                {
                    return Tr.F("{0:HH:mm} (อีก {1})", exact, ClockSec((int)d.TotalSeconds));
                }
            }
            DateTime now = Ep1ServerClock.ThaiNow;
            // Otherwise the first fallback hour later today is used. For example, at 16:30 this
            // gives 17:00 with 30:00 to wait.
            foreach (int h in TyrannyHours)
            {
                DateTime at = new DateTime(now.Year, now.Month, now.Day, h, 0, 0);
                if (at > now)
                {
                    return Tr.F("{0:HH:mm} (อีก {1})", at, ClockSec((int)(at - now).TotalSeconds));
                }
            }
            // After the last fallback hour of the day, a fixed text for the next day's first round
            // is shown.
            return Tr.T("13:00 พรุ่งนี้");
        }

        /// <summary>
        /// Next Saturday 21:00 (Thai time), used for the capture-island card.
        /// </summary>
        private static string NextSaturday21()
        {
            DateTime now = Ep1ServerClock.ThaiNow;
            // Days ahead to the next Saturday, 0 on Saturday itself. For example, Thursday (4)
            // gives (6 - 4 + 7) % 7 = 2.
            int daysUntil = (((int)DayOfWeek.Saturday) - (int)now.DayOfWeek + 7) % 7;
            DateTime open = new DateTime(now.Year, now.Month, now.Day, 21, 0, 0).AddDays(daysUntil);
            // On a Saturday after 21:00 the target has already passed, so it moves a week ahead.
            if (open <= now)
            {
                open = open.AddDays(7);
            }
            TimeSpan d = open - now;
            // At a day or more away, the date and the whole number of days are shown. Under a day,
            // the today-at-21:00 text with a countdown is shown.
            return d.TotalDays >= 1
                ? Tr.F("เสาร์ {0:dd/MM} 21:00 (อีก {1} วัน)", open, (int)d.TotalDays)
                : Tr.F("วันนี้ 21:00 (อีก {0})", ClockSec((int)d.TotalSeconds));
        }

        /// <summary>
        /// For example, 300 seconds from the server stamped 40 seconds ago leaves 260. The result
        /// never goes below 0.
        /// </summary>
        private static int BonusLeft()
        {
            // The server's figure, counted down from when it arrived.
            float age = Time.realtimeSinceStartup - World.RanEventClient.BonusStampedAt;
            return Mathf.Max(0, World.RanEventClient.BonusRemainSeconds - Mathf.RoundToInt(age));
        }
    }
}
