/*
 * Decodes the server's answers for message ids 10700 to 10729, updates shared static state, tells
 * the player the result and raises events, and also builds and sends the matching requests. The
 * shared state is the contribution total kept in Ep1Envelope, the exchange-item points, the reborn
 * count and three personal-lock flags. EnsureListening must run first so that OnPacket is attached
 * to the current PacketHandler. OnPacket drops ids outside First..Last and passes the rest to
 * Handle, which reads each payload in wire order. Feedback text comes from per-answer key tables
 * indexed by the feedback code, with a fallback text when the code is out of range or its key is
 * null or missing. Small helpers also search GameSession.Bag by guid or by item type.
 */
using System;
using UnityEngine;
using RanUnityClient.Ep1;
using RanUnityClient.Network;

namespace RanUnityClient.World
{
    /// <summary>Ep7 message handler for msg 10700-10729: contribution points, item exchange, costume extension,
    ///          set options, random option rebuild, item boxes, contribution shop, self-buff, reborn,
    ///          chaos machine and personal locks.</summary>
    public static class Ep7Net
    {
        /// <summary>emCROW_CONTRIBUTION_CARD: ใช้การ์ดแต้มผลงาน</summary>
        public const uint ContributionCard = 10700;
        /// <summary>NET_CONTRIBUTION_INFO: ปรับแต้มผลงาน (server → client)</summary>
        public const uint ContributionUpdate = 10701;
        /// <summary>emCROW_EXCHANGE_POINT_CARD: ใช้การ์ดแต้มแลกไอเทม</summary>
        public const uint ExchangePointCard = 10702;
        /// <summary>emCROW_EXCHANGE_ITEM: แลกไอเทม</summary>
        public const uint ExchangeItem = 10703;
        /// <summary>emCrow_COSTUME_EXTEND</summary>
        public const uint CostumeExtend = 10704;
        /// <summary>emCrow_SET_OPTION_INSERT</summary>
        public const uint SetOptionInsert = 10705;
        /// <summary>emCrow_SET_OPTION_REROLL</summary>
        public const uint SetOptionReroll = 10706;
        /// <summary>emCrow_RANDOM_OPTION_REBUILD</summary>
        public const uint RandomOptionRebuild = 10707;
        /// <summary>emCrow_ITEM_BOX_SPECIFIC (client sends chosen row)</summary>
        public const uint BoxSpecific = 10708;
        /// <summary>emCrow_CONTRIBUTION_SHOP_LIST — open the contribution shop window</summary>
        public const uint ContributionShopList = 10709;
        /// <summary>emCrow_CONTRIBUTION_SHOP_BUY — buy from the contribution shop</summary>
        public const uint ContributionShopBuy = 10710;
        /// <summary>emCROW_SELF_BUFF</summary>
        public const uint SelfBuff = 10711;
        /// <summary>emCrow_REBORN_A</summary>
        public const uint RebornA = 10712;
        /// <summary>emCrow_REBORN_B</summary>
        public const uint RebornB = 10713;
        /// <summary>emCrow_CHAOS_MACHINE</summary>
        public const uint ChaosMachine = 10714;
        /// <summary>NET_PERSONAL_LOCK_REQUEST</summary>
        public const uint LockRequest = 10715;
        /// <summary>NET_PERSONAL_LOCK_CREATE_PIN</summary>
        public const uint LockCreate = 10716;
        /// <summary>NET_PERSONAL_LOCK_INPUT_PIN</summary>
        public const uint LockInput = 10717;
        /// <summary>NET_PERSONAL_LOCK_PIN_RESET</summary>
        public const uint LockReset = 10718;
        /// <summary>NET_PERSONAL_LOCK_PIN_CHANGE</summary>
        public const uint LockChange = 10719;
        /// <summary>NET_PERSONAL_LOCK_PIN_RECOVER</summary>
        public const uint LockRecover = 10720;
        /// <summary>Personal lock states (server → client)</summary>
        public const uint LockState = 10721;

        /// <summary>
        /// Last is above the highest named id (10721), so ids 10722..10729 pass the OnPacket filter
        /// but reach Handle's default case and return without raising Answered.
        /// </summary>
        public const uint First = 10700;
        public const uint Last = 10729;  // heard by OnPacket

        /// <summary>
        /// Lock type numbers double as indices into the locks array; LockSize sizes that array and
        /// bounds every loop over it.
        /// </summary>
        public const int LockEquip = 0;
        public const int LockInven = 1;
        public const int LockLocker = 2;
        public const int LockSize = 3;         // 3 lock types
        /// <summary>
        /// LockAll equals LockSize, so it falls outside every per-type range check: IsLocked
        /// returns false, SetLock ignores it, and LockName returns the all-locks text.
        /// </summary>
        public const int LockAll = 3;
        public const int PinSize = 4;

        /// <summary>Lock request answer: no PIN yet, open PIN creation.</summary>
        public const byte PlReqToCreate = 4;
        /// <summary>Lock request answer: PIN exists, open PIN input.</summary>
        public const byte PlReqToInput = 5;
        /// <summary>Result code on PIN input success.</summary>
        public const byte PlInDone = 9;
        /// <summary>Result code on PIN creation success.</summary>
        public const byte PlCrDone = 9;
        /// <summary>Result code on PIN reset success.</summary>
        public const byte PlRsDone = 5;
        /// <summary>Result code on PIN change success.</summary>
        public const byte PlChDone = 9;
        /// <summary>Result code on PIN recover success.</summary>
        public const byte PlRcDone = 5;

        /// <summary>Success codes of the insert/reroll, box, chaos machine and shop answers.</summary>
        public const byte RorSuccess = 6;
        /// <summary>
        /// 5 is the code Handle treats as a successful reroll; it matches the DONE key at index 5
        /// of SetRerollKeys.
        /// </summary>
        public const byte RorDestroyed = 5;
        public const byte BoxDone = 7;
        public const byte ChaosSuccess = 9;
        public const byte CshopPurchased = 0;

        /// <summary>
        /// One flag per lock type. It is written by the LockState, LockReset and LockInput answers,
        /// OnJoinedWorld and SetSampleState, and is static, so every reader in the process sees the
        /// same flags.
        /// </summary>
        static readonly bool[] locks = new bool[LockSize];
        /// <summary>true while the given personal lock (equipment/inventory/locker) is on.</summary>
        public static bool IsLocked(int type) => type >= 0 && type < LockSize && locks[type];

        /// <summary>Contribution points as held by the Ep1 envelope.</summary>
        public static long ContributionPoint => Ep1Envelope.ContributionPoint;
        /// <summary>
        /// Last total sent with an exchange-point-card or exchange-item answer. It is read as an
        /// unsigned 16-bit value, so it stays within 0..65535.
        /// </summary>
        public static int ExchangeItemPoints { get; private set; }
        /// <summary>Reborn count reported by the last reborn answer.</summary>
        public static int Reborn { get; private set; }

        /// <summary>Pulses after contribution / exchange point totals change.</summary>
        public static event Action PointsChanged;
        /// <summary>Pulses after personal-lock state changes.</summary>
        public static event Action LocksChanged;
        /// <summary>
        /// Raised at the end of Handle with the message id and the feedback code. fb stays -1 for
        /// answers that carry no code (ContributionUpdate, ContributionShopList); LockState and
        /// unknown ids never raise it.
        /// </summary>
        public static event Action<uint, int> Answered;   // msgType, fb

        /// <summary>
        /// The handler instance OnPacket is currently attached to, so repeated EnsureListening
        /// calls neither double-subscribe nor stay bound to a replaced handler.
        /// </summary>
        static PacketHandler hooked;
        /// <summary>Installs the Ep7 packet listener once the handler appears.</summary>
        public static void EnsureListening()
        {
            var p = PacketHandler.Instance;
            // Returns when no handler exists yet or when it is already hooked, so calling this
            // every frame or on every join adds no duplicate subscription.
            if (p == null || p == hooked) return;
            // Detaches from the previous handler instance first, so a replaced handler no longer
            // feeds Handle.
            if (hooked != null) hooked.OnPacketReceived -= OnPacket;
            hooked = p;
            p.OnPacketReceived += OnPacket;
            // Runs only when a new handler has just been hooked, not on every call.
            Ep7ItemUse.EnsureWired();
        }

        /// <summary>Per-session reset on entering the world: personal locks released,
        /// exchange points and reborn count zeroed.</summary>
        public static void OnJoinedWorld()
        {
            // Listening is ensured before the reset, so answers later in the session reach
            // OnPacket.
            EnsureListening();
            // The contribution total is not reset here; it lives in Ep1Envelope and is replaced by
            // the next ContributionUpdate answer.
            for (int i = 0; i < LockSize; i++) locks[i] = false;
            ExchangeItemPoints = 0;
            Reborn = 0;
            // Both events fire so that open windows redraw with the cleared values.
            LocksChanged?.Invoke(); PointsChanged?.Invoke();
        }

        static void OnPacket(uint msgType, byte[] p)
        {
            // Inclusive range check on the numbers in First and Last.
            if (msgType < First || msgType > Last) return;
            // A null payload becomes an empty array so the reader always has a buffer. A throw
            // inside Handle is logged with the message id and does not reach PacketHandler, but
            // state already changed before the throw stays changed and Answered is not raised.
            try { Handle(msgType, p ?? Array.Empty<byte>()); }
            catch (Exception e) { Debug.LogWarning($"[ep7] อ่านข้อความ {msgType} ไม่ได้: {e.Message}"); }
        }

        /// <summary>
        /// Public and unfiltered, so callers can feed a payload directly. Each case reads its
        /// fields in the fixed wire order, and changing the order of reads changes the meaning of
        /// every later field.
        /// </summary>
        public static void Handle(uint msgType, byte[] p)
        {
            var r = new Ep1.Ep1Wire.Reader(p);
            int fb = -1;
            switch (msgType)
            {
                case ContributionCard:
                    // Code 1 is success and shows the CLOSE key. Other codes index
                    // ContributionKeys; for example, 3 gives NOITEMINVEN and 9 is out of range, so
                    // it gives the fallback text.
                    fb = r.U8(); Say(fb == 1 ? Text("EMINVEN_CARD_CONTRIBUTION_FB_CLOSE", Tr.T("ใช้บัตรแต้มผลงานสำเร็จ"))
                                               : FbText(ContributionKeys, fb, Tr.T("ใช้บัตรแต้มผลงานไม่สำเร็จ")), fb == 1); break;
                case ContributionUpdate:
                {
                    // The old total is captured before Ep1Envelope is overwritten, because the
                    // gain is the difference between the two.
                    long before = Ep1Envelope.ContributionPoint;
                    long total = r.I64(); bool showMessage = r.Bool();
                    // Example: before 1200, total 1500 gives gained 300, shown only if the server
                    // set the message flag. A drop or an unchanged total shows nothing, but it is
                    // still stored and PointsChanged still fires.
                    long gained = total - before;
                    Ep1Envelope.ContributionPoint = total;
                    if (showMessage && gained > 0)
                        Line(Printf(Text("CONTRIBUTION_POINT_UPDATE", Tr.T("ได้รับแต้มผลงาน %u แต้ม")), gained));
                    PointsChanged?.Invoke(); break;
                }
                case ExchangePointCard:
                    // old is kept so the success text can show the gain; for example, old 40 and
                    // new 55 shows 15. The new total is stored whatever the code, and success is
                    // code 2, the DONE index of ExchangePointKeys.
                    fb = r.U8(); int old = ExchangeItemPoints; ExchangeItemPoints = r.U16();
                    Say(fb == 2 ? Printf(Text("EMEXCHANGE_ITEM_POINT_CARD_DONE", Tr.T("แต้มการ์ดแลกไอเทมเพิ่มขึ้น: %d")),
                                        ExchangeItemPoints - old)
                                : FbText(ExchangePointKeys, fb, Tr.T("แต้มแลกไอเทมผิดพลาด")), fb == 2); PointsChanged?.Invoke(); break;
                case ExchangeItem:
                    // The point total is replaced even on failure; success is 6, the DONE index of
                    // ExchangeKeys.
                    fb = r.U8(); ExchangeItemPoints = r.U16(); Say(FbText(ExchangeKeys, fb, Tr.T("แลกไอเทมผิดพลาด")), fb == 6); PointsChanged?.Invoke(); break;
                case CostumeExtend:
                    // Any nonzero code counts as success. There is no key table here, only the two
                    // fixed texts.
                    fb = r.U8(); Say(fb != 0 ? Tr.T("ต่ออายุชุดแฟชั่นสำเร็จ") : Tr.T("ต่ออายุชุดแฟชั่นไม่สำเร็จ"), fb != 0); break;
                case SetOptionInsert: case SetOptionReroll:
                    fb = r.U8(); int setId = r.U16(); bool insert = msgType == SetOptionInsert;
                    // Insert succeeds on 6 and reroll on 5, each the DONE index of its own key
                    // table. setId is read for both and used only in the success log.
                    bool ok = insert ? fb == RorSuccess : fb == RorDestroyed;
                    Say(insert ? FbText(SetInsertKeys, fb, Tr.T("ใส่ออปชันเซ็ตไม่สำเร็จ")) : FbText(SetRerollKeys, fb, Tr.T("สุ่มออปชันเซ็ตใหม่ไม่สำเร็จ")), ok);
                    if (ok) Debug.Log($"[ep7] set option {(insert ? "insert" : "reroll")} -> set id {setId}"); break;
                case RandomOptionRebuild:
                    // Code 7 has a null key in RebuildKeys, so it gets its own inline text;
                    // success is 6.
                    fb = r.U8(); Say(fb == 7 ? Tr.T("เลือกออปชันที่จะล็อกเกินจำนวนที่การ์ดผนึกรับได้")
                                                : FbText(RebuildKeys, fb, Tr.T("รีบิลด์ไม่สำเร็จ")), fb == 6); break;
                case BoxSpecific:
                    fb = r.U8(); Say(FbText(BoxKeys, fb, Tr.T("รับไอเทมไม่สำเร็จ")), fb == 7); break;
                case ContributionShopList:
                    // The whole raw payload goes to the shop window, not the reader, so fb stays
                    // -1 for Answered.
                    RanUnityClient.UI.Hud.Ep7ContributionShopWindow.HandleList(p); break;
                case ContributionShopBuy:
                    // Here 0 is the success code, matching the PURCHASED key at index 0 of
                    // CshopKeys.
                    fb = r.U8(); Say(FbText(CshopKeys, fb, Tr.T("ซื้อไม่สำเร็จ")), fb == 0); break;
                case SelfBuff:
                    // The first byte is skipped; the second is the feedback code, and 1 is
                    // success.
                    r.U8(); fb = r.U8(); Say(FbText(SelfBuffKeys, fb, Tr.T("บัฟตัวเองไม่สำเร็จ")), fb == 1); break;
                case RebornA:
                    // Code 2 has a null key in RebornKeys and is given an inline text instead; 1
                    // is success.
                    fb = r.U8(); Say(fb == 2 ? Tr.T("ปิดระบบจุติอยู่")
                                               : FbText(RebornKeys, fb, Tr.T("จุติไม่สำเร็จ")), fb == 1); break;
                case RebornB:
                    fb = r.U8(); int reb = r.I32();
                    // The count is stored only when the reader does not report Short after the
                    // 32-bit read; otherwise the previous count stays.
                    if (!r.Short) Reborn = reb;
                    Say(Text(fb != 0 ? "REBORN2_OK" : "REBORN2_FAILED", fb != 0 ? Tr.T("จุติสำเร็จ") : Tr.T("จุติไม่สำเร็จ")), fb != 0);
                    // PointsChanged also fires here so that views showing the reborn count
                    // refresh.
                    PointsChanged?.Invoke(); break;
                case ChaosMachine:
                    fb = r.U8(); Say(FbText(ChaosKeys, fb, Tr.T("ทำรายการไม่สำเร็จ")), fb == 9); break;
                case LockRequest:
                {
                    int type = r.U8(); fb = r.U8();
                    // Code 4 opens PIN creation and code 5 opens PIN input for the reported type.
                    // No text is shown for these two codes, only for the other codes.
                    if (fb == 4) RanUnityClient.UI.Hud.Ep7PersonalLockWindow.OpenCreate(type);
                    else if (fb == 5) RanUnityClient.UI.Hud.Ep7PersonalLockWindow.OpenInput(type);
                    else Say(FbText(LockRequestKeys, fb, Tr.T("คำขอไม่สำเร็จ")), false);
                    break;
                }
                case LockCreate:
                    // The type byte is skipped; success is 9, the DONE index of LockCreateKeys.
                    // Lock flags do not change on PIN creation.
                    r.U8(); fb = r.U8(); Say(FbText(LockCreateKeys, fb, Tr.T("ตั้ง PIN ไม่สำเร็จ")), fb == 9); break;
                case LockInput:
                {
                    int type = r.U8(); fb = r.U8(); bool on = r.Bool();
                    // On success the flag is set through SetLock, which ignores an out-of-range
                    // type. The message pairs the lock name with the on or off text instead of
                    // using LockInputKeys.
                    if (fb == 9) { SetLock(type, on); Say($"{LockName(type)}: {Text(on ? "EMFB_PERSONAL_LOCK_INPUT_PIN_DONE_1" : "EMFB_PERSONAL_LOCK_INPUT_PIN_DONE_2", on ? Tr.T("เปิดใช้งานแล้ว") : Tr.T("ปิดใช้งานแล้ว"))}", true); }
                    else Say(FbText(LockInputKeys, fb, Tr.T("PIN ผิดพลาด")), false);
                    break;
                }
                case LockReset:
                {
                    int type = r.U8(); fb = r.U8();
                    // Reads up to three flags while bytes remain, so a shorter answer updates only
                    // the leading flags. The flags and LocksChanged are applied whatever the
                    // feedback code.
                    for (int i = 0; i < LockSize && r.Has(1); i++) locks[i] = r.Bool();
                    LocksChanged?.Invoke();
                    // The all-locks text is used only when the reset succeeds for a type of
                    // LockSize or above, for example LockAll. A single-type success of 5 resolves
                    // through LockResetKeys index 5 to the DONE key.
                    Say(fb == 5 && type >= LockSize ? Text("EMFB_PERSONAL_LOCK_PIN_RESET_DONE_ALL", Tr.T("ปลดล็อกทั้งหมดและลบ PIN แล้ว"))
                                                        : FbText(LockResetKeys, fb, Tr.T("รีเซ็ต PIN ไม่สำเร็จ")), fb == 5);
                    break;
                }
                case LockChange:
                {
                    int type = r.U8(); fb = r.U8();
                    string fmt = FbText(LockChangeKeys, fb, Tr.T("ทำรายการไม่สำเร็จ"));
                    // If the resolved text holds a %s placeholder, it is filled with the lock
                    // name; success is 9.
                    Say(fmt.Contains("%s") ? Printf(fmt, LockName(type)) : fmt, fb == 9);
                    break;
                }
                case LockRecover:
                {
                    int type = r.U8(); fb = r.U8();
                    string[] pins = new string[LockSize];
                    // Three PIN strings are always read, one per lock type in equip, inventory,
                    // locker order, but they reach the window only on code 5.
                    for (int i = 0; i < LockSize; i++) pins[i] = r.Str8();
                    if (fb == 5)
                    {
                        Say(Text("EMFB_PERSONAL_LOCK_PIN_RECOVER_DONE", Tr.T("กู้คืนข้อมูล PIN แล้ว")), true);
                        RanUnityClient.UI.Hud.Ep7PersonalLockWindow.OpenRecoverResult(type, pins);
                    }
                    else Say(FbText(LockRecoverKeys, fb, Tr.T("กู้คืน PIN ไม่สำเร็จ")), false);
                    break;
                }
                case LockState:
                    // Same partial-read rule as the reset answer. The early return below skips
                    // Answered for this message.
                    for (int i = 0; i < LockSize && r.Has(1); i++) locks[i] = r.Bool();
                    LocksChanged?.Invoke(); return;
                default: return;
            }
            // Reached by every handled case except LockState.
            Answered?.Invoke(msgType, fb);
        }

        static void SetLock(int type, bool on)
        {
            // An out-of-range type is ignored and raises no event.
            if (type < 0 || type >= LockSize) return;
            locks[type] = on;
            LocksChanged?.Invoke();
        }
        public static string LockName(int type)
        {
            if (type < 0 || type >= LockSize) return Tr.T("ทั้งหมด");
            // An in-range type looks up the PERSONAL_LOCK_INFO word at that index, then falls back
            // to a built-in name.
            return RanGameWord.GetOrNull("PERSONAL_LOCK_INFO", type) ?? LockNameFallback(type);
        }

        /// <summary>
        /// Any type other than inventory or equipment gets the locker name; inside LockName only 2
        /// can reach that arm.
        /// </summary>
        static string LockNameFallback(int type) => type switch
        {
            LockInven => Tr.T("ล็อกกระเป๋า"),
            LockEquip => Tr.T("ล็อกอุปกรณ์"),
            _ => Tr.T("ล็อกล็อกเกอร์"),
        };

        // Game text keys, indexed by the feedback code of each answer.
        static readonly string[] ContributionKeys =
        {
            "EMINVEN_CARD_CONTRIBUTION_FB_FAIL", "EMINVEN_CARD_CONTRIBUTION_FB_CLOSE",
            "EMINVEN_CARD_CONTRIBUTION_FB_CLOSE",
            "EMINVEN_CARD_CONTRIBUTION_FB_NOITEMINVEN",
            "EMINVEN_CARD_CONTRIBUTION_FB_NOITEMDATA", "EMINVEN_CARD_CONTRIBUTION_FB_NOITEMTYPE",
        };
        /// <summary>
        /// Index 2 is DONE, but Handle formats its own gain text for code 2, so this table only
        /// serves codes 0 and 1.
        /// </summary>
        static readonly string[] ExchangePointKeys = { "EMEXCHANGE_ITEM_POINT_ERROR", "EMEXCHANGE_ITEM_POINT_CARD_ERROR", "EMEXCHANGE_ITEM_POINT_CARD_DONE" };
        /// <summary>
        /// Index 6 (DONE) is the success code Handle checks for exchange answers.
        /// </summary>
        static readonly string[] ExchangeKeys =
        {
            "EMEXCHANGE_ITEM_ERROR", "EMEXCHANGE_ITEM_CARD_ERROR", "EMEXCHANGE_ITEM_ITEM_ERROR",
            "EMEXCHANGE_ITEM_ITEMTYPE_ERROR", "EMEXCHANGE_ITEM_INVALID_ITEM",
            "EMEXCHANGE_ITEM_ERROR_NOCIP", "EMEXCHANGE_ITEM_DONE",
        };
        static readonly string[] SetInsertKeys =
        {
            "EM_SET_OPTION_INSERT_FAILED", "EM_SET_OPTION_INSERT_INVALID_TARGET_ITEM",
            "EM_SET_OPTION_INSERT_INVALID_CARD_ITEM", "EM_SET_OPTION_INSERT_TARGET_NOT_SUIT",
            "EM_SET_OPTION_INSERT_TARGET_NOT_SET_OPTION", "EM_SET_OPTION_INSERT_TARGET_ALREADY",
            "EM_SET_OPTION_INSERT_DONE",
        };
        static readonly string[] SetRerollKeys =
        {
            "EM_SET_OPTION_REROLL_FAILED", "EM_SET_OPTION_REROLL_INVALID_TARGET_ITEM",
            "EM_SET_OPTION_REROLL_INVALID_CARD_ITEM", "EM_SET_OPTION_REROLL_TARGET_NOT_SUIT",
            "EM_SET_OPTION_REROLL_TARGET_NOT_SET_OPTION", "EM_SET_OPTION_REROLL_DONE",
        };
        /// <summary>
        /// Index 7 is null, so FbText would return the fallback; Handle gives code 7 its own text.
        /// Codes 8 to 10 reach the delay, task and maxed keys.
        /// </summary>
        static readonly string[] RebuildKeys =
        {
            "EMFB_ITEM_RANDOM_OPTION_REBUILD_FAILED", "EMFB_ITEM_RANDOM_OPTION_REBUILD_NOT_CARD",
            "EMFB_ITEM_RANDOM_OPTION_REBUILD_NOT_TARGET", "EMFB_ITEM_RANDOM_OPTION_REBUILD_TARGET_NOT_SUIT",
            "EMFB_ITEM_RANDOM_OPTION_REBUILD_TARGET_NOT_RANDOM", "EMFB_ITEM_RANDOM_OPTION_REBUILD_TARGET_DESTROYED",
            "EMFB_ITEM_RANDOM_OPTION_REBUILD_SUCCESS", null,
            "EMFB_ITEM_RANDOM_OPTION_REBUILD_DELAY_TIME", "EMFB_ITEM_RANDOM_OPTION_REBUILD_TASK_ACTIVE",
            "EMFB_ITEM_RANDOM_OPTION_REBUILD_TARGET_MAXED",
        };
        static readonly string[] BoxKeys =
        {
            "EMREQ_ITEM_BOX_SPECIFIC_FAILED", "EMREQ_ITEM_BOX_SPECIFIC_BAD_ITEM",
            "EMREQ_ITEM_BOX_SPECIFIC_BAD_BOX", "EMREQ_ITEM_BOX_SPECIFIC_BAD_CONTENTS",
            "EMREQ_ITEM_BOX_SPECIFIC_BAD_SELECTED", "EMREQ_ITEM_BOX_SPECIFIC_BAD_SELECTED_EXIST",
            "EMREQ_ITEM_BOX_SPECIFIC_NO_INVEN_SPACE", "EMREQ_ITEM_BOX_SPECIFIC_DONE",
        };
        /// <summary>
        /// Unlike the other tables, index 0 here is the success key.
        /// </summary>
        static readonly string[] CshopKeys =
        {
            "EMNPC_CONTRIBUTION_SHOP_PURCHASE_FB_PURCHASED", "EMNPC_CONTRIBUTION_SHOP_PURCHASE_FB_INVALID_ITEM",
            "EMNPC_CONTRIBUTION_SHOP_PURCHASE_FB_INVALID_CROW", "EMNPC_CONTRIBUTION_SHOP_PURCHASE_FB_INVALID_SHOPITEM",
            "EMNPC_CONTRIBUTION_SHOP_PURCHASE_FB_INVALID_SHOP", "EMNPC_CONTRIBUTION_SHOP_PURCHASE_FB_NOT_CONTRIBUTION",
            "EMNPC_CONTRIBUTION_SHOP_PURCHASE_FB_NOT_INVEN_SPACE", "EMNPC_CONTRIBUTION_SHOP_PURCHASE_FB_NOT_GOLD",
        };
        static readonly string[] SelfBuffKeys = { "EM_SELFBUFF_FAIL", "EM_SELFBUFF_SUCCESS", "EM_SELFBUFF_NO_MONEY" };
        /// <summary>
        /// Index 2 is null; Handle shows an inline text for that code.
        /// </summary>
        static readonly string[] RebornKeys =
        {
            "REBORN_CARD_FAIL", "REBORN_CARD_OK", null,
            "REBORN_CARD_POS_ERROR", "REBORN_CARD_ITEM_ERROR", "REBORN_CARD_ITEMTYPE_ERROR",
            "REBORN_CARD_NOT_MONEY", "REBORN_CARD_NOT_LEVEL",
        };
        /// <summary>
        /// Ten entries; index 9 is success, the code Handle compares against.
        /// </summary>
        static readonly string[] ChaosKeys =
        {
            "EMFB_CHAOS_MACHINE_ERROR", "EMFB_CHAOS_MACHINE_INVALID_ITEM", "EMFB_CHAOS_MACHINE_INVALID_NPC",
            "EMFB_CHAOS_MACHINE_NON_DROP", "EMFB_CHAOS_MACHINE_COST", "EMFB_CHAOS_MACHINE_NO_INVEN_SPACE",
            "EMFB_CHAOS_MACHINE_NO_MATERIAL", "EMFB_CHAOS_MACHINE_FAILED_DELETE",
            "EMFB_CHAOS_MACHINE_FAILED", "EMFB_CHAOS_MACHINE_SUCCESS",
        };
        static readonly string[] LockRequestKeys =
        {
            "EMREQ_PERSONAL_LOCK_REQUEST_FAIL", "EMREQ_PERSONAL_LOCK_REQUEST_FUNCTION_DISABLED",
            "EMREQ_PERSONAL_LOCK_REQUEST_INVALID_LOCK_TYPE", "EMREQ_PERSONAL_LOCK_REQUEST_REQUIRE_TIME",
        };
        static readonly string[] LockCreateKeys =
        {
            "EMFB_PERSONAL_LOCK_CREATE_PIN_FAILED", "EMFB_PERSONAL_LOCK_CREATE_PIN_FUNCTION_DISABLED",
            "EMFB_PERSONAL_LOCK_CREATE_PIN_INVALID_LOCK_TYPE", "EMFB_PERSONAL_LOCK_CREATE_PIN_ALREADY_ENABLED",
            "EMFB_PERSONAL_LOCK_CREATE_PIN_KEY_EMPTY", "EMFB_PERSONAL_LOCK_CREATE_PIN_KEY_SIZE",
            "EMFB_PERSONAL_LOCK_CREATE_PIN_KEY_MISMATCH", "EMFB_PERSONAL_LOCK_CREATE_PIN_KEY_NUMBER_ONLY",
            "EMFB_PERSONAL_LOCK_CREATE_PIN_TIME_OUT", "EMFB_PERSONAL_LOCK_CREATE_PIN_DONE",
        };
        /// <summary>
        /// Index 9 is DONE_1, but the success path builds its own on or off text, so this table
        /// serves failure codes 0 to 8.
        /// </summary>
        static readonly string[] LockInputKeys =
        {
            "EMFB_PERSONAL_LOCK_INPUT_PIN_FAILED", "EMFB_PERSONAL_LOCK_INPUT_PIN_FUNCTION_DISABLED",
            "EMFB_PERSONAL_LOCK_INPUT_PIN_INVALID_LOCK_TYPE", "EMFB_PERSONAL_LOCK_INPUT_PIN_KEY_EMPTY",
            "EMFB_PERSONAL_LOCK_INPUT_PIN_KEY_SIZE", "EMFB_PERSONAL_LOCK_INPUT_PIN_KEY_NUMBER_ONLY",
            "EMFB_PERSONAL_LOCK_INPUT_PIN_TIME_OUT", "EMFB_PERSONAL_LOCK_INPUT_PIN_KEY_WRONG",
            "EMFB_PERSONAL_LOCK_INPUT_PIN_KEY_WRONG_MAXED", "EMFB_PERSONAL_LOCK_INPUT_PIN_DONE_1",
        };
        static readonly string[] LockResetKeys =
        {
            "EMFB_PERSONAL_LOCK_PIN_RESET_FAILED", "EMFB_PERSONAL_LOCK_PIN_RESET_FUNCTION_DISABLED",
            "EMFB_PERSONAL_LOCK_PIN_RESET_INVALID_LOCK_TYPE", "EMFB_PERSONAL_LOCK_PIN_RESET_TIME_OUT",
            "EMFB_PERSONAL_LOCK_PIN_RESET_NOT_CARD", "EMFB_PERSONAL_LOCK_PIN_RESET_DONE",
        };
        /// <summary>
        /// DONE sits at index 9, the success code, and TIME_OUT follows at 10.
        /// </summary>
        static readonly string[] LockChangeKeys =
        {
            "EMFB_PERSONAL_LOCK_PIN_CHANGE_FAILED", "EMFB_PERSONAL_LOCK_PIN_CHANGE_FUNCTION_DISABLED",
            "EMFB_PERSONAL_LOCK_PIN_CHANGE_INVALID_LOCK_TYPE", "EMFB_PERSONAL_LOCK_PIN_CHANGE_NOT_CARD",
            "EMFB_PERSONAL_LOCK_PIN_CHANGE_PIN_EMPTY", "EMFB_PERSONAL_LOCK_PIN_CHANGE_PIN_SIZE",
            "EMFB_PERSONAL_LOCK_PIN_CHANGE_PIN_NUMBER_ONLY", "EMFB_PERSONAL_LOCK_PIN_CHANGE_PIN_MISMATCH",
            "EMFB_PERSONAL_LOCK_PIN_CHANGE_PIN_INCORRECT", "EMFB_PERSONAL_LOCK_PIN_CHANGE_PIN_DONE",
            "EMFB_PERSONAL_LOCK_PIN_CHANGE_TIME_OUT",
        };
        static readonly string[] LockRecoverKeys =
        {
            "EMFB_PERSONAL_LOCK_PIN_RECOVER_FAILED", "EMFB_PERSONAL_LOCK_PIN_RECOVER_FUNCTION_DISABLED",
            "EMFB_PERSONAL_LOCK_PIN_RECOVER_INVALID_LOCK_TYPE", "EMFB_PERSONAL_LOCK_PIN_RECOVER_TIME_OUT",
            "EMFB_PERSONAL_LOCK_PIN_RECOVER_NOT_CARD", "EMFB_PERSONAL_LOCK_PIN_RECOVER_DONE",
        };

        // ---------------------------------------------------------------- sends

        /// <summary>Use a contribution-point card.</summary>
        public static void SendContributionCard(long guid) => Send(ContributionCard, W().I64(guid));
        /// <summary>Redeem an exchange-point card.</summary>
        public static void SendExchangePointCard(long guid) => Send(ExchangePointCard, W().I64(guid));
        /// <summary>Redeem exchange points for an item.</summary>
        public static void SendExchangeItem(long card, long target, int mid, int sid)
            => Send(ExchangeItem, W().I64(card).I64(target).I32(mid).I32(sid));
        /// <summary>Extend a costume's time with a card.</summary>
        public static void SendCostumeExtend(long card, long target)
            => Send(CostumeExtend, W().I64(card).I64(target));
        /// <summary>Insert a set option (insert=true) or reroll it (insert=false).</summary>
        public static void SendSetOption(bool insert, long card, long target)
            => Send(insert ? SetOptionInsert : SetOptionReroll, W().I64(card).I64(target));
        /// <summary>Rebuild an item's random options; lockMask keeps its low four bits.</summary>
        public static void SendRandomOptionRebuild(long target, long stamp, int lockMask)
            => Send(RandomOptionRebuild, W().I64(target).I64(stamp).U8(lockMask & 0x0F));
        /// <summary>Open a box and take the chosen row.</summary>
        public static void SendBoxSpecific(long box, int index, int mid, int sid)
            => Send(BoxSpecific, W().I64(box).U8(index).I32(mid).I32(sid));
        /// <summary>Buy an item from the contribution shop.</summary>
        public static void SendContributionShopBuy(int gaeaId, int mid, int sid)
            => Send(ContributionShopBuy, W().I32(gaeaId).I32(mid).I32(sid));
        /// <summary>Reborn requests.</summary>
        public static void SendRebornA(long guid) => Send(RebornA, W().I64(guid));
        /// <summary>
        /// Same payload shape as SendRebornA; only the message id differs.
        /// </summary>
        public static void SendRebornB(long guid) => Send(RebornB, W().I64(guid));
        /// <summary>Start a Chaos Machine NPC with the main item.</summary>
        public static void SendChaosMachine(int gaeaId, long mainGuid) => Send(ChaosMachine, W().I32(gaeaId).I64(mainGuid));

        /// <summary>
        /// Lock requests carry the lock type as a single byte, so only its low eight bits are sent.
        /// </summary>
        public static void SendLockRequest(int type) => Send(LockRequest, W().U8(type));
        /// <summary>
        /// The PIN is sent twice, the second copy as confirmation.
        /// </summary>
        public static void SendLockCreate(int type, string pin1, string pin2)
            => Send(LockCreate, W().U8(type).Str8(pin1).Str8(pin2));
        public static void SendLockInput(int type, string pin) => Send(LockInput, W().U8(type).Str8(pin));
        public static void SendLockReset(int type) => Send(LockReset, W().U8(type));
        /// <summary>
        /// Sends the old PIN, then the new PIN and its confirmation copy, in that order.
        /// </summary>
        public static void SendLockChange(int type, string oldPin, string newPin, string newPin2)
            => Send(LockChange, W().U8(type).Str8(oldPin).Str8(newPin).Str8(newPin2));
        public static void SendLockRecover(int type) => Send(LockRecover, W().U8(type));

        /// <summary>
        /// Each request starts from a fresh writer.
        /// </summary>
        static Ep1.Ep1Wire.Writer W() => Ep1.Ep1Wire.W();
        /// <summary>
        /// The writer is disposed once its bytes have been handed to Ep1Wire.Send, so a writer is
        /// used for exactly one message.
        /// </summary>
        static void Send(uint id, Ep1.Ep1Wire.Writer w) { using (w) Ep1.Ep1Wire.Send(id, w.Bytes()); }

        // --------------------------------------------- panel/Chat helpers (one behaviour, many windows)

        /// <summary>Game text for the key via RanGameText.GetOrNull, or the fallback when the key is null or missing.</summary>
        public static string Text(string key, string fallback) => (key != null ? RanGameText.GetOrNull(key) : null) ?? fallback;

        /// <summary>
        /// A null table, a negative code or a code past the end gives a null key, so Text returns
        /// the fallback. For example, ChaosKeys has 10 entries, so fb 12 shows the fallback.
        /// </summary>
        static string FbText(string[] keys, int fb, string fallback)
            => Text((keys != null && fb >= 0 && fb < keys.Length) ? keys[fb] : null, fallback);

        /// <summary>Formats through RanItemCustom.Printf.</summary>
        public static string Printf(string format, params object[] args) => RanItemCustom.Printf(format, args);

        /// <summary>Message and chat output through Ep1Protocol.</summary>
        public static void Say(string text, bool ok = false) => Ep1Protocol.Say(text, ok);
        /// <summary>
        /// Takes no success flag; Handle uses it only for the contribution-gain notice.
        /// </summary>
        public static void Line(string text) => Ep1Protocol.Line(text);

        /// <summary>Test seam: inject contribution totals, exchange points and lock states.</summary>
        public static void SetSampleState(long contribution, int exchangePoints, bool[] lockState)
        {
            Ep1Envelope.ContributionPoint = contribution;
            ExchangeItemPoints = exchangePoints;
            // A null or short lockState array leaves every missing entry false.
            for (int i = 0; i < LockSize; i++) locks[i] = lockState != null && i < lockState.Length && lockState[i];
            // Both events fire after all values are set, so listeners see a consistent state.
            PointsChanged?.Invoke(); LocksChanged?.Invoke();
        }

        /// <summary>Finds an occupied bag item by its guid.</summary>
        public static bool TryFindBag(long guid, out RanUnityClient.Network.GameSession.OwnedItem found)
        {
            // Returns the first slot with this guid and a positive count; empty slots with the
            // same guid are skipped.
            foreach (var it in RanUnityClient.Network.GameSession.Bag)
                if (it.Guid == guid && it.Count > 0) { found = it; return true; }
            found = default; return false;
        }

        /// <summary>First occupied bag slot whose item data has the given type.</summary>
        public static bool TryFindType(int typeId, out RanUnityClient.Network.GameSession.OwnedItem found)
        {
            foreach (var it in RanUnityClient.Network.GameSession.Bag)
            {
                // Empty slots are skipped before the table lookup, and items with no table row
                // never match.
                if (it.Count <= 0) continue;
                var td = RanItemTable.Get(it.MainId, it.SubId);
                if (td != null && td.TypeId == typeId) { found = it; return true; }
            }
            found = default;
            return false;
        }

        /// <summary>Total count of bag items of the given type.</summary>
        public static int CountType(int typeId)
        {
            int n = 0;
            // Unlike TryFindType, empty slots are not skipped; Math.Max clamps any negative count
            // to 0. For example, counts 3, 0 and 5 of the type give 8.
            foreach (var it in RanUnityClient.Network.GameSession.Bag) { var td = RanItemTable.Get(it.MainId, it.SubId); if (td != null && td.TypeId == typeId) n += Math.Max(0, it.Count); }
            return n;
        }
    }
}
