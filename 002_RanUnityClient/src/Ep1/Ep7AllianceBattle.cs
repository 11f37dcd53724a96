/*
 * Handles the client side of alliance battles between clubs. The static Ep7AllianceBattle class
 * reads the server's alliance-battle messages in Handle, updates the shared war state in
 * RanClubBattleClient, and writes chat notices through Ep1Protocol.Say. Its sender methods build
 * and send the declare, answer, truce and surrender requests. Ep7AllianceBattleWindow is a single
 * reused window: it collects the battle length for a declaration, or shows an inbound challenge or
 * truce offer. While an offer is on screen it remembers that offer, so each offer gets exactly one
 * reply, even when the window is closed or replaced.
 */
using System;
using RanUnityClient.UI;
using RanUnityClient.UI.Hud;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.Ep1
{
    // Alliance battle. An alliance chief declares a battle against another
    // club with a duration. The enemy chief accepts or refuses. Either chief
    // can offer a truce, which the other confirms, and either chief can
    // surrender. Begin, score and end pushes from the server update the shared
    // war state and are shown as chat notices.
    public static class Ep7AllianceBattle
    {
        // ---- wire: declare ----
        public const ushort MsgReq = 0x0F25; // target cha u32, span min u32
        /// <summary>
        /// The values read in Handle follow the order given in each trailing comment, and the
        /// sender methods write their fields in that order.
        /// </summary>
        public const ushort MsgAsk = 0x0F26; // from cha u32, name str32, span min u32
        public const ushort MsgAns = 0x0F27; // from cha u32, accept u8
        public const ushort MsgFb = 0x0F28; // error word i32

        // ---- wire: armistice ----
        public const ushort MsgArmisticeReq = 0x0F29; // enemy chief club u32
        public const ushort MsgArmisticeAsk = 0x0F2A; // from chief club u32
        public const ushort MsgArmisticeAns = 0x0F2B; // from chief club u32, accept u8
        public const ushort MsgArmisticeFb = 0x0F2C; // error word i32

        // ---- wire: submission ----
        public const ushort MsgSubmissionReq = 0x0F2D; // enemy chief club u32

        public const ushort MsgSubmissionFb = 0x0F2E; // error word i32

        // ---- wire: battle notify ----
        public const ushort MsgBeginClt = 0x0F15; // driver name str32, alliance bool
        public const ushort MsgBeginClt2 = 0x0F16;
        public const ushort MsgOverClt = 0x0F18;
        public const ushort MsgKillUpdate = 0x0F21; // enemy chief club u32, kill u16, death u16
        public const ushort MsgPointUpdate = 0x0F22; // enemy chief club u32, time count i32

        /// <summary>Alliance battle end conditions.</summary>
        public const int OverDraw = 0;
        /// <summary>
        /// The value comes from the first field of MsgOverClt and picks the notice in OverText; any
        /// value not listed here falls to the target-submission text.
        /// </summary>
        public const int OverWin = 1;
        public const int OverLose = 2;
        public const int OverArmistice = 3;
        public const int OverSubmission = 4;
        public const int OverTarSubmission = 5;

        // declare / accept error words
        private const int FbOk = 1;
        /// <summary>
        /// These two values match the TIMEMIN and TIMEMAX positions in ReqKeys, and FbOk matches
        /// the OK position in all three key tables.
        /// </summary>
        private const int FbTimeMin = 18;
        private const int FbTimeMax = 19;

        /// <summary>My club is its own alliance chief and I am its master.</summary>
        public static bool IAmAllianceChief =>
            RanClubClient.IsMaster
            && RanClubClient.AllianceChiefId != 0
            && RanClubClient.AllianceChiefId == RanClubClient.ClubId;

        // ---------------- inbound dispatch (from Ep1World) ----------------

        internal static bool Handle(ushort id, ref Ep1Wire.Reader r)
        {
            // Each case reads its fields in wire order, because the reader is consumed one field
            // after another. It returns true once the message has been read, and false for any id
            // not listed here.
            switch (id)
            {
                // An inbound challenge goes straight to the window, which takes care of refusing
                // it if no window can be shown.
                case MsgAsk:
                {
                    var fromCha = r.U32();
                    var name = r.Str32();
                    var minutes = (int)r.U32();
                    Ep7AllianceBattleWindow.ShowAsk(fromCha, name, minutes);
                    return true;
                }
                case MsgFb:
                {
                    var fb = r.I32();
                    // Any failure word is first turned into a text key. Example: word 8 picks the
                    // REFUSE key, and word 30 is beyond the 21 entries, so only the fallback text
                    // is offered.
                    var key = Fb(ReqKeys, fb, Tr.T("ท้าศึกพันธมิตรไม่สำเร็จ"));
                    // The two time errors are filled with the allowed bounds, 0 h 10 min and 24 h
                    // 0 min. These are the same 10 to 1440 minutes shown in the declare dialog.
                    if (fb == FbTimeMin)
                        key = RanUnityClient.World.Ep7Net.Printf(key, 0, 10);
                    else if (fb == FbTimeMax)
                        key = RanUnityClient.World.Ep7Net.Printf(key, 24, 0);
                    // The second argument marks the notice as a success only for word 1.
                    Ep1Protocol.Say(key, fb == FbOk);
                    return true;
                }
                case MsgArmisticeAsk:
                {
                    // The server sends only the club; the name comes from
                    // the known alliance war entry.
                    var fromChief = r.U32();
                    Ep7AllianceBattleWindow.ShowTruceAsk(fromChief,
                        NameOf(fromChief));
                    return true;
                }
                case MsgArmisticeFb:
                {
                    var fb = r.I32();
                    Ep1Protocol.Say(Fb(ArmisticeKeys, fb,
                            Tr.T("ยุติศึกพันธมิตรไม่สำเร็จ")),
                        fb == FbOk);
                    return true;
                }
                case MsgSubmissionFb:
                {
                    var fb = r.I32();
                    Ep1Protocol.Say(Fb(SubmissionKeys, fb,
                            Tr.T("ยอมแพ้ศึกพันธมิตรไม่สำเร็จ")),
                        fb == FbOk);
                    return true;
                }
                // The bool picks the alliance text key or the club text key. Both forms take the
                // local club's name and the other side's name, in that order.
                case MsgBeginClt:
                {
                    var driverName = r.Str32();
                    var driver = r.Bool();
                    var leagueName = RanUnityClient.World.RanClubClient.ClubName;
                    Ep1Protocol.Say(
                        RanUnityClient.World.Ep7Net.Printf(
                            RanUnityClient.World.Ep7Net.Text(driver
                                    ? "ALLIANCE_BATTLE_BEGIN_READY"
                                    : "CLUB_BATTLE_BEGIN_READY",
                                Tr.T("ศึกระหว่าง '%s' และ '%s' จะเริ่มใน 1 นาที")),
                            leagueName, driverName), true);
                    return true;
                }
                case MsgBeginClt2:
                {
                    // club u32, chief name str32, i64, end-time i64, bool.
                    var club = r.U32();
                    var chiefName = r.Str32();
                    // This i64 and the trailing bool are read and dropped, so that the end time is
                    // taken from its place in the field order.
                    r.I64();
                    var endTime = r.I64();
                    r.Bool();
                    var leagueName = RanUnityClient.World.RanClubClient.ClubName;
                    // The war entry is stored or refreshed first. The begin notice is posted only
                    // when that call reports true.
                    if (RanUnityClient.World.RanClubBattleClient
                            .UpsertAllianceWar((int)club, chiefName, endTime))
                        Ep1Protocol.Say(
                            RanUnityClient.World.Ep7Net.Printf(
                                RanUnityClient.World.Ep7Net.Text(
                                        "ALLIANCE_BATTLE_BEGIN",
                                        Tr.T("ศึกพันธมิตรระหว่าง '%s' และ '%s' เริ่มแล้ว")),
                                leagueName, chiefName), true);
                    return true;
                }
                case MsgOverClt:
                {
                    var fb = r.I32();
                    var club = r.U32();
                    var kill = r.U16();
                    var death = r.U16();
                    // The name is looked up before the entry is removed, because NameOf reads that
                    // same entry and would fall back to the generic text afterwards.
                    var name = NameOf(club);
                    RanUnityClient.World.RanClubBattleClient
                        .RemoveAllianceWar((int)club);
                    Ep1Protocol.Say(OverText(fb, name, kill, death), true);
                    return true;
                }
                case MsgKillUpdate:
                {
                    var club = r.U32();
                    var kill = r.U16();
                    var death = r.U16();
                    // The kill and death counts are handed over as received, keyed by the enemy
                    // chief's club.
                    RanUnityClient.World.RanClubBattleClient
                        .SetAllianceScore((int)club, kill, death);
                    return true;
                }
                case MsgPointUpdate:
                {
                    var club = r.U32();
                    var timeCount = r.I32();
                    RanUnityClient.World.RanClubBattleClient
                        .AddAlliancePoint((int)club, timeCount != 0);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// A negative word or one past the end of the table gives a null key, so the text must come
        /// from the fallback.
        /// </summary>
        private static string Fb(string[] keys, int fb, string fallback) =>
            RanUnityClient.World.Ep7Net.Text(
                fb >= 0 && fb < keys.Length ? keys[fb] : null, fallback);

        /// <summary>
        /// This gives the stored enemy name, or a generic fallback when there is no war entry or
        /// its name is empty.
        /// </summary>
        private static string NameOf(uint chiefClub)
        {
            var w = RanUnityClient.World.RanClubBattleClient
                .AllianceWar((int)chiefClub);
            return w != null && !string.IsNullOrEmpty(w.Name)
                ? w.Name : Tr.T("ฝ่ายตรงข้าม");
        }

        /// <summary>
        /// Draw names both sides, with the local club first. Win and lose also show kills and
        /// deaths, for example "%s : 5 : 3". Armistice and both submission cases name only the
        /// enemy.
        /// </summary>
        private static string OverText(int fb, string name, int kill, int death)
        {
            switch (fb)
            {
                case OverDraw:
                    return RanUnityClient.World.Ep7Net.Printf(
                        RanUnityClient.World.Ep7Net.Text(
                                "ALLIANCE_BATTLE_OVER_DRAW",
                                Tr.T("ผลศึกพันธมิตรระหว่าง '%s' และ '%s' คือเสมอ")),
                            RanUnityClient.World.RanClubClient.ClubName, name);
                case OverWin:
                    return RanUnityClient.World.Ep7Net.Printf(
                        RanUnityClient.World.Ep7Net.Text(
                                "ALLIANCE_BATTLE_OVER_WIN",
                                Tr.T("ผลศึกพันธมิตรกับ '%s' คือ %d : %d ชนะ")),
                        name, kill, death);
                case OverLose:
                    return RanUnityClient.World.Ep7Net.Printf(
                        RanUnityClient.World.Ep7Net.Text(
                                "ALLIANCE_BATTLE_OVER_LOSE",
                                Tr.T("ผลศึกพันธมิตรกับ '%s' คือ %d : %d แพ้")),
                        name, kill, death);
                case OverArmistice:
                    return RanUnityClient.World.Ep7Net.Printf(
                        RanUnityClient.World.Ep7Net.Text(
                                "ALLIANCE_BATTLE_OVER_ARMISTICE",
                                Tr.T("ยุติศึกพันธมิตรกับ '%s' แล้ว")), name);
                case OverSubmission:
                    return RanUnityClient.World.Ep7Net.Printf(
                        RanUnityClient.World.Ep7Net.Text(
                                "ALLIANCE_BATTLE_OVER_SUBMISSION",
                                Tr.T("ยอมแพ้ต่อ '%s'")), name);
                // The default covers OverTarSubmission and also any unknown end code.
                default:
                    return RanUnityClient.World.Ep7Net.Printf(
                        RanUnityClient.World.Ep7Net.Text(
                                "ALLIANCE_BATTLE_OVER_TARSUBMISSION",
                                Tr.T("'%s' ยอมแพ้ในศึกพันธมิตร")), name);
            }
        }

        // Text keys indexed by the server's error word.
        private static readonly string[] ReqKeys = new[]
        {
            "EMALLIANCE_BATTLE_REQ_FB_FAIL",
            "EMALLIANCE_BATTLE_REQ_FB_OK",
            "EMALLIANCE_BATTLE_REQ_FB_NOTMASTER",
            "EMALLIANCE_BATTLE_REQ_FB_TARNOTMASTER",
            "EMALLIANCE_BATTLE_REQ_FB_ALREADY",
            "EMALLIANCE_BATTLE_REQ_FB_ALREADY2",
            "EMALLIANCE_BATTLE_REQ_FB_MAX",
            "EMALLIANCE_BATTLE_REQ_FB_TARMAX",
            "EMALLIANCE_BATTLE_REQ_FB_REFUSE",
            "EMALLIANCE_BATTLE_REQ_FB_GUIDMAP",
            "EMALLIANCE_BATTLE_REQ_FB_DISSOLUTION",
            "EMALLIANCE_BATTLE_REQ_FB_DISSOLUTION2",
            "EMALLIANCE_BATTLE_REQ_FB_ALLIANCE",
            "EMALLIANCE_BATTLE_REQ_FB_RANK",
            "EMALLIANCE_BATTLE_REQ_FB_TARRANK",
            "EMALLIANCE_BATTLE_REQ_FB_CONFT",
            "EMALLIANCE_BATTLE_REQ_FB_TARCONFT",
            "EMALLIANCE_BATTLE_REQ_FB_GUIDNBATTLE",
            "EMALLIANCE_BATTLE_REQ_FB_TIMEMIN",
            "EMALLIANCE_BATTLE_REQ_FB_TIMEMAX",
            "EMALLIANCE_BATTLE_REQ_FB_CDMMAP"
        };

        /// <summary>
        /// This table is indexed by the armistice feedback word, in the same way as ReqKeys, and
        /// has nine entries, 0 to 8.
        /// </summary>
        private static readonly string[] ArmisticeKeys = new[]
        {
            "EMALLIANCE_BATTLE_ARMISTICE_FB_FAIL",
            "EMALLIANCE_BATTLE_ARMISTICE_FB_OK",
            "EMALLIANCE_BATTLE_ARMISTICE_FB_NOTMASTER",
            "EMALLIANCE_BATTLE_ARMISTICE_FB_OFFMASTER",
            "EMALLIANCE_BATTLE_ARMISTICE_FB_REFUSE",
            "EMALLIANCE_BATTLE_ARMISTICE_FB_GUIDMAP",
            "EMALLIANCE_BATTLE_ARMISTICE_FB_NOBATTLE",
            "EMALLIANCE_BATTLE_ARMISTICE_FB_DISTIME",
            "EMALLIANCE_BATTLE_ARMISTICE_FB_CDMMAP"
        };

        /// <summary>
        /// This table is indexed by the surrender feedback word and has seven entries, 0 to 6.
        /// </summary>
        private static readonly string[] SubmissionKeys = new[]
        {
            "EMALLIANCE_BATTLE_SUBMISSION_FB_FAIL",
            "EMALLIANCE_BATTLE_SUBMISSION_FB_OK",
            "EMALLIANCE_BATTLE_SUBMISSION_FB_NOTMASTER",
            "EMALLIANCE_BATTLE_SUBMISSION_FB_GUIDMAP",
            "EMALLIANCE_BATTLE_SUBMISSION_FB_NOBATTLE",
            "EMALLIANCE_BATTLE_SUBMISSION_FB_DISTIME",
            "EMALLIANCE_BATTLE_SUBMISSION_FB_CDMMAP"
        };

        // ------------------------------ senders -----------------------------

        /// <summary>Declare an alliance battle on the target character's
        /// club for the given number of minutes.</summary>
        public static void Declare(int targetChaNum, int minutes)
        {
            // Negative minutes are clamped to zero before the cast to uint. Without the clamp, -5
            // would go out as 4294967291. The writer is disposed only after Bytes() has been
            // taken.
            using (var w = Ep1Wire.W())
                Ep1Wire.SendEnvelope(MsgReq, w.U32((uint)targetChaNum)
                    .U32((uint)Math.Max(0, minutes)).Bytes());
        }

        /// <summary>Answer the declaration sent by the given character.</summary>
        public static void Answer(uint fromCha, bool accept)
        {
            // The reply names the challenger's character number, taken from the MsgAsk message,
            // and sends accept as 1 or 0.
            using (var w = Ep1Wire.W())
                Ep1Wire.SendEnvelope(MsgAns, w.U32(fromCha)
                    .U8(accept ? 1 : 0).Bytes());
        }

        /// <summary>Offer a truce to an enemy alliance chief club.</summary>
        public static void OfferTruce(int enemyChiefClub)
        {
            // The enemy is named by its chief's club id; the int is cast to u32 on the wire.
            using (var w = Ep1Wire.W())
                Ep1Wire.SendEnvelope(MsgArmisticeReq,
                    w.U32((uint)enemyChiefClub).Bytes());
        }

        /// <summary>
        /// This replies to a MsgArmisticeAsk, echoing the club id that the offer came from.
        /// </summary>
        public static void AnswerTruce(uint fromChiefClub, bool accept)
        {
            using (var w = Ep1Wire.W())
                Ep1Wire.SendEnvelope(MsgArmisticeAns,
                    w.U32(fromChiefClub).U8(accept ? 1 : 0).Bytes());
        }

        /// <summary>Surrender to an allied enemy.</summary>
        public static void Surrender(int enemyChiefClub)
        {
            // A surrender needs no confirmation from the other side on this client. The result
            // comes back as MsgSubmissionFb.
            using (var w = Ep1Wire.W())
                Ep1Wire.SendEnvelope(MsgSubmissionReq,
                    w.U32((uint)enemyChiefClub).Bytes());
        }
    }

    // The chief-facing surface: Declare (hour and minute fields with the
    // info text as header), Ask (accept or refuse an inbound challenge) and
    // TruceAsk (accept or refuse a truce). One reusable window; the body rows
    // are unused.
    public sealed class Ep7AllianceBattleWindow : Ep1ListWindow
    {
        /// <summary>
        /// All three modes share one window, which Ensure creates or reuses.
        /// </summary>
        private static Ep7AllianceBattleWindow instance;

        private enum Mode { Declare, Ask, TruceAsk }

        private Mode mode;
        private int targetCha;
        private uint askFrom;
        /// <summary>
        /// This is true while an Ask or TruceAsk offer on screen has not yet been answered. Answer
        /// and Hide use it so that only one reply goes out per offer.
        /// </summary>
        private bool pending;

        private InputField hourField, minField;
        private RectTransform fieldsRow;

        protected override string Title => Tr.T("ศึกพันธมิตร");
        protected override float Width => 520f;
        protected override float Height => 330f;
        protected override float HeaderH => 190f;
        protected override float FooterH => 64f;

        // Menu gate: I am an alliance chief and the character belongs to a
        // different club.
        public static bool CanDeclareOn(int chaNum)
        {
            // The target must have a club (club 0 means none), and that club must not be our own.
            if (!Ep7AllianceBattle.IAmAllianceChief) return false;
            var (club, _, _) = RanUnityClient.World.RanClubClient.TagOf(chaNum);
            if (club == 0) return false;
            return club != RanUnityClient.World.RanClubClient.ClubId;
        }

        public static void OpenDeclare(int chaNum, string clubName)
        {
            // When Ensure gives null, the declaration is simply not opened.
            var w = Ensure(ref instance);
            if (w == null) return;
            w.SetMode(Mode.Declare);
            w.targetCha = chaNum;
            w.Header.text = Tr.F("คลับเป้าหมาย: {0}", clubName ?? string.Empty)
                + "\n" + RanUnityClient.World.Ep7Net.Text(
                    "ALLIANCE_BATTLE_MODAL_INFO",
                    Tr.T("ต้องการท้าศึกพันธมิตรหรือไม่?"))
                + "\n" + Tr.F("ระยะเวลา {0}-{1} นาที (ชั่วโมง / นาที)",
                    10, 1440);
            // The fields start at 0 h 10 min, which is the lowest length listed in the header.
            w.hourField.text = 0.ToString();
            w.minField.text = 10.ToString();
            // SetMode hid the field row, so only the declare mode shows it again here.
            w.fieldsRow.gameObject.SetActive(true);
            w.DrawButtons();
            w.Show();
        }

        public static void ShowAsk(uint fromCha, string allianceName, int minutes)
        {
            var w = Ensure(ref instance);
            // With no window, the challenge is refused right away so that it still gets an answer.
            if (w == null)
            {
                Ep7AllianceBattle.Answer(fromCha, false);
                return;
            }
            // This must run before SetMode, which clears pending and askFrom. Otherwise an earlier
            // offer would be dropped without a refusal being sent.
            w.ReplacePending();
            w.SetMode(Mode.Ask);
            w.askFrom = fromCha;
            w.pending = true;
            // The minutes are split for display; for example, 90 becomes 1 h and 30 min.
            w.Header.text = RanUnityClient.World.Ep7Net.Printf(
                RanUnityClient.World.Ep7Net.Text("ALLIANCE_BATTLE_ASK",
                    Tr.T("'%s' ท้าศึกพันธมิตร ยอมรับหรือไม่? เวลา %d ชม. %d นาที")),
                allianceName, minutes / 60, minutes % 60);
            w.DrawButtons();
            w.Show();
        }

        public static void ShowTruceAsk(uint fromChiefClub, string name)
        {
            var w = Ensure(ref instance);
            if (w == null)
            {
                Ep7AllianceBattle.AnswerTruce(fromChiefClub, false);
                return;
            }
            w.ReplacePending();
            w.SetMode(Mode.TruceAsk);
            w.askFrom = fromChiefClub;
            w.pending = true;
            w.Header.text = RanUnityClient.World.Ep7Net.Printf(
                    RanUnityClient.World.Ep7Net.Text(
                        "ALLIANCE_BATTLE_ARMISTICE_ASK",
                        Tr.T("'%s' ขอหยุดการต่อสู้ในศึกพันธมิตร ต้องการหยุดการต่อสู้หรือไม่?")), name)
                .Replace("\r\n", "\n");
            w.DrawButtons();
            w.Show();
        }

        // The row/detail layout is unused here; the header and the two
        // fields are the whole window.
        protected override void BuildExtra()
        {
            // Wrapping and top-left alignment let the header hold several lines of info text. Its
            // font size is never set smaller than the body font.
            Header.alignment = TextAnchor.UpperLeft;
            Header.horizontalOverflow = HorizontalWrapMode.Wrap;
            Header.verticalOverflow = VerticalWrapMode.Overflow;
            Header.fontSize = Mathf.Max(BodyFont, Header.fontSize);

            // The field row sits near the bottom of the header area, 56 units above HeaderH.
            fieldsRow = Place(Body, "Fields",
                new Vector4(8, HeaderH - 56, RowWidth, 52f));
            hourField = Field(fieldsRow, 0f, 2f, RowWidth * 0.5f - 6f,
                48f, Tr.T("ชั่วโมง"), 2);
            hourField.contentType = InputField.ContentType.IntegerNumber;
            minField = Field(fieldsRow, RowWidth * 0.5f + 6f, 2f,
                RowWidth * 0.5f - 6f, 48f, Tr.T("นาที"), 4);
            minField.contentType = InputField.ContentType.IntegerNumber;
        }

        /// <summary>
        /// Every mode change clears the target, the sender and the pending flag, and hides the
        /// fields. Callers then set only what their mode needs.
        /// </summary>
        private void SetMode(Mode m)
        {
            mode = m;
            pending = false;
            targetCha = 0;
            askFrom = 0;
            if (fieldsRow != null)
                fieldsRow.gameObject.SetActive(false);
            ClearRows();
        }

        private void ReplacePending()
        {
            // An offer that is still unanswered gets a refusal before it is replaced. The window
            // stays open for the new offer.
            if (pending) Answer(false, false);
        }

        private void DrawButtons()
        {
            // Old buttons are removed first, because the window is reused across modes.
            for (var i = Footer.childCount - 1; i >= 0; i--)
                Destroy(Footer.GetChild(i).gameObject);
            // Two buttons split the row width with a 12-unit gap. For example, if RowWidth were
            // 500, each button would be 244 wide and the second would start at 256.
            var half = (RowWidth - 12f) * 0.5f;
            var bh = FooterH - 10f;
            if (mode == Mode.Declare)
            {
                Skin(Button(Footer, "ok", 0f, 2f, half, bh,
                    RanUnityClient.World.RanGameWord.Get("MODAL_BUTTON", 0),
                    BtnGreen, OnDeclareOk), Ep1Theme.Kind.Primary);
                Skin(Button(Footer, "cancel", half + 12f, 2f, half, bh,
                    RanUnityClient.World.RanGameWord.Get("MODAL_BUTTON", 1),
                    BtnGrey, Hide), Ep1Theme.Kind.Secondary);
            }
            else
            {
                // Both ask modes use the same yes and no buttons. Answer picks the reply message
                // from the current mode.
                Skin(Button(Footer, "yes", 0f, 2f, half, bh,
                    RanUnityClient.World.RanGameWord.Get("MODAL_BUTTON",
                        2), BtnGreen, () => Answer(true, true)), Ep1Theme.Kind.Primary);
                Skin(Button(Footer, "no", half + 12f, 2f, half, bh,
                    RanUnityClient.World.RanGameWord.Get("MODAL_BUTTON",
                        3), BtnGrey, () => Answer(false, true)), Ep1Theme.Kind.Secondary);
            }
        }

        /// <summary>
        /// Buttons without an Image are left unskinned.
        /// </summary>
        private static void Skin(RanHudButton b, Ep1Theme.Kind kind)
        {
            var i = b != null ? b.GetComponent<Image>() : null;
            if (i != null) Ep1Theme.SkinButton(i, kind, true);
        }

        private void OnDeclareOk()
        {
            // Text that fails to parse counts as 0, and negative parts are raised to 0. For
            // example, "1" and "30" give 90 minutes, and "x" and "-4" give 0.
            int.TryParse(hourField.text, out var hour);
            int.TryParse(minField.text, out var min);
            var total = Math.Max(0, hour) * 60 + Math.Max(0, min);
            // A declaration goes out only when a target was set by OpenDeclare. The window closes
            // either way.
            if (targetCha != 0)
                Ep7AllianceBattle.Declare(targetCha, total);
            Hide();
        }

        private void Answer(bool yes, bool hide)
        {
            if (pending)
            {
                // The flag is cleared before sending, so a second click or the later Hide sends
                // nothing more.
                pending = false;
                if (mode == Mode.Ask)
                    Ep7AllianceBattle.Answer(askFrom, yes);
                else if (mode == Mode.TruceAsk)
                    Ep7AllianceBattle.AnswerTruce(askFrom, yes);
            }
            if (hide) Hide();
        }

        public override void Hide()
        {
            // Closing the window while an offer is open refuses it. Passing false for hide avoids
            // calling Hide again from inside Answer.
            if (pending) Answer(false, false);
            base.Hide();
        }
    }
}
