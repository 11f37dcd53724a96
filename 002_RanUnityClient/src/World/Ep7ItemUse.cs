/*
 * Turns the use of an EP-7 inventory item into a server request or a window, and reacts to EP-7
 * function ids arriving from NPC talk entries. TryUse first filters by item type through IsUsable,
 * then checks the server feature switch through GuardUse and FeatureKeyOf, and finally dispatches
 * by type. Several branches go through PickBag to choose a second bag item, then show a
 * confirmation dialog before anything is sent. The talk side is separate: EnsureWired subscribes
 * OnTalkAction to RanQuestState.ActionReceived once, and the static wired flag is the only state
 * kept between calls.
 */
using RanUnityClient.Ep1;
using RanUnityClient.Network;
using RanUnityClient.UI.Hud;

namespace RanUnityClient.World
{
    /// <summary>
    /// EP-7 的 EMITEM_TYPE 物品使用：背包使用、功能開關檢查，以及 NPC 對話條目上的功能。
    /// </summary>
    public static class Ep7ItemUse
    {
        public const int TypeSuit                  = 0;
        public const int TypePersonalLockEnable    = 79;
        public const int TypePersonalLockReset     = 80;
        public const int TypeSealedCard            = 85;
        public const int TypeRandomOptionRebuild   = 86;
        public const int TypeSelectBox             = 87;
        public const int TypePersonalLockChangePin = 88;
        public const int TypePersonalLockRecoverPin= 89;
        public const int TypeSetOptionInsert       = 90;
        public const int TypeSetOptionReroll       = 91;
        public const int TypeRebordCardA           = 92;
        public const int TypeRebordCardB           = 93;
        public const int TypeExchangeItem          = 94;
        public const int TypeExchangeItemPoint     = 95;
        public const int TypeCostumeExtender       = 96;
        public const int TypeContributionCard      = 98;

        // ———— NPC 對話功能 id ————
        public const int BasicItemMix            = 18;
        public const int BasicNpcShop            = 29;
        public const int BasicItemExchange       = 30;
        public const int BasicCurrencyShop       = 31;
        public const int BasicChaosMachine       = 32;
        public const int BasicContributionShop   = 33;
        public const int BasicSelfBuffBaOnly     = 34;
        public const int BasicSelfBuffFull       = 35;
        public const int BasicSelfBuffFullNoBa   = 36;

        public const int TypeCostumeColor        = 65;

        private static bool wired;

        /// <summary>
        /// True for the sixteen type ids that TryUse has a branch for; TypeSuit (0) is not among
        /// them, so suit items are never handled here.
        /// </summary>
        public static bool IsUsable(int typeId)
        {
            switch (typeId)
            {
                case TypeCostumeColor:
                case TypePersonalLockEnable:
                case TypePersonalLockReset:
                case TypeSealedCard:
                case TypeRandomOptionRebuild:
                case TypeSelectBox:
                case TypePersonalLockChangePin:
                case TypePersonalLockRecoverPin:
                case TypeSetOptionInsert:
                case TypeSetOptionReroll:
                case TypeRebordCardA:
                case TypeRebordCardB:
                case TypeExchangeItem:
                case TypeExchangeItemPoint:
                case TypeCostumeExtender:
                case TypeContributionCard:
                    return true;
            }
            return false;
        }

        // 物品種類 → 伺服端功能開關 key。種類不在這裡的物品不受控制。
        public static string FeatureKeyOf(int typeId)
        {
            // Several ids here, such as 71, 72, 75 to 78, 81, 97 and -1911, are not in IsUsable,
            // so TryUse never reaches this switch with them; they are gated only when GuardUse is
            // called directly with such an item.
            switch (typeId)
            {
                case -1911:                return "card_color_name";
                case TypeCostumeColor:     return "item_color";
                case TypeRebordCardA:
                case TypeRebordCardB:      return "reborn";
                case 97:                   return "gacha";
                case 81:                   return "item_transfer";
                case 76:
                case 77:                   return "item_wrapper";
                case 72:                   return "nondrop_card";
                case 75:                   return "card_change_scale";
                case 78:                   return "card_change_school";
                case 71:                   return "rv_card";
                case TypeSealedCard:
                case TypeRandomOptionRebuild:
                    return "item_rebuild";
            }
            return null;
        }

        // 該物品用得動嗎？沒有對應項目就放行（未知物品不列入控制）。
        public static bool GuardUse(RanItemTable.Item item)
        {
            // A null item gives a null key, so it passes; Ep7FeatureState.Guard is consulted only
            // when a key exists.
            var key = item == null ? null : FeatureKeyOf(item.TypeId);
            return key == null || Ep7FeatureState.Guard(key);
        }

        /// <summary>
        /// 對一個 EP-7 使用型物品發出伺服器請求或開啟對應視窗。回 false ＝ 非使用型物品。
        /// </summary>
        public static bool TryUse(RanItemTable.Item item, GameSession.OwnedItem owned)
        {
            // Null items and types outside IsUsable return false before any feature check, so the
            // switch check below only runs for EP-7 use types.
            if (item == null || !IsUsable(item.TypeId)) return false;

            // 總開關：功能未開啟時不送請求，視為已處理。
            if (!GuardUse(item)) return true;

            switch (item.TypeId)
            {
                case TypeContributionCard:
                    // Nothing is sent unless the dialog is confirmed. The point line is appended
                    // only when CureVolume is positive; for example, 1500 is shown with the N0
                    // format as a grouped number.
                    RanConfirmDialog.Ask(item.Name,
                        Ep7Net.Text("EMINVEN_CARD_CONTRIBUTION_FB_MODAL", Tr.T("ต้องการเพิ่มแต้มผลงานหรือไม่?")) +
                        (item.CureVolume > 0 ? $"\n{Tr.F("+{0:N0} แต้ม", item.CureVolume)}" : string.Empty),
                        () => Ep7Net.SendContributionCard(owned.Guid));
                    return true;

                case TypeExchangeItemPoint:
                    // A point card whose ReModel is 0 is rejected on the client with a message and
                    // still returns true, so the use counts as handled without a request.
                    if (item.ReModel == 0)
                    { Ep7Net.Say(Ep7Net.Text("EMEXCHANGE_ITEM_POINT_CARD_ERROR", Tr.T("การ์ดแต้มแลกไอเทมไม่ถูกต้อง"))); return true; }
                    Ep7Net.SendExchangePointCard(owned.Guid);
                    return true;
                // Reborn card B is sent straight to the server with no window or confirmation,
                // unlike card A, which opens Ep7RebornWindow.
                case TypeRebordCardB: Ep7Net.SendRebornB(owned.Guid); return true;
                case TypeRebordCardA:
                    Ep7RebornWindow.Open(owned);
                    return true;
                case TypeSelectBox:
                    Ep7BoxSpecificWindow.Open(owned);
                    return true;
                case TypeCostumeColor:
                    Ep7ItemColorWindow.Open(owned);
                    return true;
                case TypeRandomOptionRebuild:
                    // The same window is opened with 0L for the rebuild item but with the card's
                    // own Guid for the sealed card.
                    Ep7RandomOptionRebuildWindow.Open(0L);
                    return true;
                case TypeSealedCard:
                    Ep7RandomOptionRebuildWindow.Open(owned.Guid);
                    return true;
                case TypeSetOptionInsert:
                case TypeSetOptionReroll:
                {
                    // One branch serves both set-option types; the insert flag chooses the header
                    // text and is passed through to SendSetOption.
                    bool insert = item.TypeId == TypeSetOptionInsert;
                    // Targets must be suit items (TypeId 0) with a non-negative SuitSlot, and
                    // passing owned.Guid excludes the card itself; the request goes out only after
                    // a target is picked and the dialog is confirmed.
                    PickBag(item.Name, insert ? Tr.T("เลือกไอเทมที่จะใส่ออปชันเซ็ต") : Tr.T("เลือกไอเทมที่จะสุ่มออปชันเซ็ตใหม่"),
                        d => d.TypeId == 0 && d.SuitSlot >= 0,
                        owned.Guid, t =>
                        {
                            RanConfirmDialog.Ask(item.Name, Tr.F("ใช้กับ {0}?", NameOf(t)), () =>
                                Ep7Net.SendSetOption(insert, owned.Guid, t.Guid));
                        });
                    return true;
                }
                case TypeCostumeExtender:
                    // Only time-limited disguise items qualify as targets; the extender's Guid and
                    // then the target's Guid are passed to SendCostumeExtend.
                    PickBag(item.Name, Tr.T("เลือกชุดแฟชั่นที่จะต่ออายุ"), d => d.IsDisguise && d.IsTimeLimit,
                        owned.Guid, t =>
                        {
                            RanConfirmDialog.Ask(item.Name, Tr.F("ต่ออายุ {0}?", NameOf(t)), () => Ep7Net.SendCostumeExtend(owned.Guid, t.Guid));
                        });
                    return true;
                case TypeExchangeItem:
                    // The game word is used when present, otherwise the fallback text; picking a
                    // suit item only shows a message, and no exchange request is sent from here.
                    PickBag(item.Name, RanGameWord.GetOrNull("EXCHANGE_ITEM_WINDOW", 3) ?? Tr.T("ใส่ไอเทมที่จะแลก"),
                        d => d.TypeId == 0,
                        owned.Guid, _ => Ep7Net.Say(Tr.T("ไม่มีรายการไอเทมให้แลกสำหรับไอเทมนี้")));
                    return true;
                case TypePersonalLockEnable:
                    // Each personal lock type only opens the lock window in the matching mode;
                    // creation is opened with 0.
                    Ep7PersonalLockWindow.OpenCreate(0);
                    return true;
                case TypePersonalLockReset:
                    Ep7PersonalLockWindow.OpenReset();
                    return true;
                case TypePersonalLockChangePin:
                    Ep7PersonalLockWindow.OpenChange();
                    return true;
                case TypePersonalLockRecoverPin:
                    Ep7PersonalLockWindow.OpenRecover();
                    return true;
            }
            // Reached only if a type passes IsUsable but has no case above; with the current
            // constants every usable type has one.
            return false;
        }

        // ———— NPC 對話條目上的 EP-7 功能 ————

        public static void EnsureWired()
        {
            // The flag stops repeated calls from adding OnTalkAction to the event more than once,
            // which would run each action twice.
            if (wired) return;
            wired = true;
            RanQuestState.ActionReceived += OnTalkAction;
        }

        // NPC 對話條目動作：result 為 0 時依功能 id 開啟對應視窗。
        private static void OnTalkAction(int gaeaId, int sub, int result)
        {
            // Non-zero results are ignored, so no window opens; sub ids 29, 30 and 31 have no case
            // and are ignored as well.
            if (result != 0) return;
            switch (sub)
            {
                case BasicItemMix: // 18
                    HideTalk();
                    OpenProduct();
                    break;
                case BasicChaosMachine: // 32 混沌合成
                    HideTalk();
                    Ep7ChaosMachineWindow.Open(gaeaId);
                    break;
                case BasicContributionShop: // 33 貢獻點商店
                    HideTalk();
                    Ep7ContributionShopWindow.ShowIfLoaded(gaeaId);
                    break;
                // The three self-buff ids only close the talk window; nothing else is opened for
                // them.
                case BasicSelfBuffBaOnly:
                case BasicSelfBuffFull:
                case BasicSelfBuffFullNoBa:
                    HideTalk();
                    break;
            }
        }

        private static void HideTalk()
        {
            // Either the HUD instance or its NpcTalk window may be null, in which case nothing is
            // hidden.
            var hud = RanHudWindows.Instance;
            if (hud != null && hud.NpcTalk != null) hud.NpcTalk.Hide();
        }

        // 已有視窗不重開。
        private static void OpenProduct()
        {
            // ToggleFromMenu is called only when no product window is found or the one found is
            // closed.
            var product = UnityEngine.Object.FindAnyObjectByType<RanProductWindow>();
            if (product != null && product.IsOpen) return;
            RanProductWindow.ToggleFromMenu();
        }

        // ———— 挑目標道具（背包）————

        private static string NameOf(GameSession.OwnedItem it)
        {
            // Falls back to the raw ids when the table has no entry or the name is empty; for
            // example, MainId 12 and SubId 3 give "(12/3)".
            var def  = RanItemTable.Get(it.MainId, it.SubId);
            return def == null || string.IsNullOrEmpty(def.Name)
                ? "(" + it.MainId + "/" + it.SubId + ")"
                : def.Name;
        }

        public static void PickBag(string title, string header,
                                   System.Func<RanItemTable.Item, bool> filter,
                                   long exclude, System.Action<GameSession.OwnedItem> then)
        {
            // rows and choices are filled in step, so the index the choice window reports maps
            // straight back to rows[i].
            var rows    = new System.Collections.Generic.List<GameSession.OwnedItem>();
            var choices = new System.Collections.Generic.List<Ep1ChoiceWindow.Choice>();

            foreach (var it in GameSession.Bag)
            {
                // Empty stacks, items with Guid 0 and the excluded Guid, which is the item being
                // used, are skipped before the table lookup.
                if (it.Count <= 0 || it.Guid == 0 || it.Guid == exclude) continue;
                var def = RanItemTable.Get(it.MainId, it.SubId);
                // Items missing from RanItemTable are dropped, so the filter always receives a
                // non-null definition.
                if (def == null || !filter(def)) continue;
                rows.Add(it);
                // The option summary is attached only to items with random options; the others
                // pass null.
                choices.Add(Ep1ChoiceWindow.Choice.Item(it,
                    RanItemCustom.HasRandomOptions(it) ? Ep7Text.OptionSummary(it) : null));
            }
            // The list may be empty; the last argument is the text handed to the window along with
            // it.
            Ep1ChoiceWindow.Show(title, header, choices, i => then(rows[i]),
                                 Tr.T("ไม่มีไอเทมที่ใช้กับบัตรนี้ได้"));
        }
    }
}
