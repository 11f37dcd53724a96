/*
 * Manages the windows on the mobile HUD's window canvas. Most windows are built lazily: a property
 * calls RanAtlasWindow.Create on first read and then reuses the stored field. Attach adds the
 * component to the HUD object and wires HUD buttons and many static client events to toggles and
 * handlers. It also replays invites, requests, trades, death info and stall state that were
 * already pending, then publishes itself as Instance. Handlers usually hide competing windows
 * before showing their own, and server feedback codes become chat lines through Say on success or
 * Refuse on failure, while Update keeps the open large map's markers current.
 */
using System;
using System.Collections.Generic;
using RanUnityClient.Network;
using RanUnityClient.Ep1;
using RanUnityClient.World;
using UnityEngine;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// Created through Attach, which sets hud and canvas before wiring any handler that reads the
    /// lazy window properties.
    /// </summary>
    public sealed class RanHudWindows : MonoBehaviour
    {
        /// <summary>
        /// The HUD this component sits on; it is used for button event wiring, the attack button
        /// lock and the mail badge, and it is null-checked before those uses.
        /// </summary>
        RanHudMobile hud;
        Transform canvas; // owns UI windows; hud itself is pointer-transparent
        /// <summary>
        /// Window fields stay null until their property or a handler first builds them; handlers
        /// test the field, not the property, so hiding a window never forces it to be created.
        /// </summary>
        RanInventoryWindow inventory;
        RanStatusWindow status;
        RanLargeMapWindow largeMap;
        RanItemInfoWindow itemInfo;
        RanNpcShopWindow npcShop;
        RanBotWindow bot;
        RanBotPotionWindow botPotions;
        RanBotSkillWindow botSkills;
        RanAutoSellWindow autoSell;
        RanAutoSellOptionWindow autoSellOption;
        RanAutoSellHistoryWindow autoSellHistory;
        RanAutoSellConfirmWindow autoSellConfirm;
        RanGrindWindow grind;
        RanNpcTalkWindow npcTalk;
        RanQuestWindow questWindow;
        RanQuestTracker questTracker;
        RanPartyInviteWindow partyInvite;
        RanPartyJoinAskWindow partyJoinAsk;
        RanPlayerTapWindow playerTap;
        RanEmojiPickerWindow emojiPicker;
        RanStorageWindow storageWindow;
        RanStorageCardWindow storageCard;
        RanTradeWindow tradeWindow;
        RanTradeInviteWindow tradeInvite;
        RanEquipSideWindow equipSide;
        RanDuelInviteWindow duelInvite;
        RanDuelBanner duelBanner;
        RanClubBattleAskWindow clubBattleAsk;
        RanClubBattleDeclareWindow clubBattleDeclare;
        RanRebirthWindow rebirth;
        RanBuffCancelWindow buffCancel;
        /// <summary>
        /// Player object cached by Update; it is looked up again only when it compares null under
        /// Unity's rules, which also covers a destroyed player.
        /// </summary>
        GameObject largeMapPlayer;
        RanClubAskWindow clubAsk;
        RanClubMakeWindow clubMake;
        RanBusWindow bus;
        RanTaxiWindow taxi;
        RanPetRenameWindow petRename;
        RanCardSlotPickWindow cardSlotPick;
        RanStatsResetWindow statsReset;
        RanSelectBoxWindow selectBox;
        RanWrapWindow wrapPick;
        RanLookCardWindow lookCard;
        RanRenameWindow rename;
        RanClassChangeWindow classChange;
        RanStallSetupWindow stallSetup;
        RanStallSaleLogWindow stallSaleLog;
        RanStallWindow stallWindow;
        RanMarketSearchWindow marketSearch;
        RanPostBoxWindow postBox;

        /// <summary>
        /// Set at the end of Attach and cleared in OnDestroy only while it still points at this
        /// component, so destroying an older instance cannot wipe a newer one.
        /// </summary>
        public static RanHudWindows Instance { get; private set; }

        /// <summary>The window canvas (not the pointer-transparent HUD) — anything
        /// survivable parents here.</summary>
        public Transform Canvas => canvas;

        /// <summary>Bot settings are tabs now: the panel + skills/potions/autosell
        /// editors share one space and swap, instead of three floating overlap
        /// stacks.</summary>
        public RanBotWindow Bot => bot != null ? bot : (bot = RanAtlasWindow.Create<RanBotWindow>(canvas));
        /// <summary>
        /// Same lazy pattern as Bot: Unity's overloaded != null treats a destroyed window as
        /// missing, so the next read builds a fresh one on the canvas.
        /// </summary>
        public RanBotPotionWindow BotPotions =>
            botPotions != null ? botPotions : (botPotions = RanAtlasWindow.Create<RanBotPotionWindow>(canvas));
        public RanBotSkillWindow BotSkills =>
            botSkills != null ? botSkills : (botSkills = RanAtlasWindow.Create<RanBotSkillWindow>(canvas));
        /// <summary>
        /// Unlike the plain lazy getters, AutoSell goes through BuildAutoSell because a new window
        /// also needs its option and history buttons wired.
        /// </summary>
        public RanAutoSellWindow AutoSell => autoSell != null ? autoSell : BuildAutoSell();

        RanAutoSellWindow BuildAutoSell()
        {
            autoSell = RanAtlasWindow.Create<RanAutoSellWindow>(canvas);
            // Both buttons hide the rules list before showing the sub-window, so one panel holds
            // the bot area; the sub-windows return to it through ReopenAutoSell.
            autoSell.AddOptionPressed += () => { autoSell.Hide(); AutoSellOption.Show(); };
            autoSell.HistoryPressed += () => { autoSell.Hide(); AutoSellHistory.Show(); };
            return autoSell;
        }
        public RanAutoSellOptionWindow AutoSellOption => autoSellOption != null ? autoSellOption : BuildAutoSellOption();

        RanAutoSellOptionWindow BuildAutoSellOption()
        {
            autoSellOption = RanAtlasWindow.Create<RanAutoSellOptionWindow>(canvas);
            // A picked entry is added through the AutoSell property, which rebuilds the rules
            // window if it was destroyed in the meantime.
            autoSellOption.Picked += t => AutoSell.AddWanted(t);
            // Both the explicit return and a plain close lead back to the rules list with a fresh
            // Rebuild, so a newly picked entry shows up.
            autoSellOption.ReturnToRules = ReopenAutoSell;
            autoSellOption.Closed += ReopenAutoSell;
            return autoSellOption;
        }

        public RanAutoSellHistoryWindow AutoSellHistory => autoSellHistory != null ? autoSellHistory : BuildAutoSellHistory();

        RanAutoSellHistoryWindow BuildAutoSellHistory()
        {
            autoSellHistory = RanAtlasWindow.Create<RanAutoSellHistoryWindow>(canvas);
            // History has no pick event; closing it only returns to the rules list.
            autoSellHistory.Closed += ReopenAutoSell;
            return autoSellHistory;
        }

        public RanAutoSellConfirmWindow AutoSellConfirm => autoSellConfirm != null ? autoSellConfirm : BuildAutoSellConfirm();

        RanAutoSellConfirmWindow BuildAutoSellConfirm()
        {
            // Built with no extra wiring; ShowAutoSellConfirm is the route that opens it with
            // rows.
            autoSellConfirm = RanAtlasWindow.Create<RanAutoSellConfirmWindow>(canvas);
            return autoSellConfirm;
        }

        public void ShowAutoSellConfirm(List<GameSession.OwnedItem> rows)
        {
            // Inventory and status are hidden first so the confirm list is not drawn over them;
            // each is hidden only if already built.
            if (inventory != null) inventory.Hide();
            if (status != null) status.Hide();
            AutoSellConfirm.Open(rows);
        }

        void ReopenAutoSell()
        {
            // Rebuild runs before Show so rules added or changed while a sub-window was open are
            // displayed.
            AutoSell.Rebuild();
            AutoSell.Show();
        }

        /// <summary>0 setting · 1 skills · 2 potions · 3 autosell — one open at a
        /// time, switching toggles the previous tab away.</summary>
        public void ShowBotTab(int tab)
        {
            // All four tabs are hidden first, so asking for a tab that is already open rebuilds
            // and reshows it instead of stacking two panels.
            HideBotTabs();
            // Any value other than 1, 2 or 3 falls to the settings panel, e.g. ShowBotTab(0) and
            // ShowBotTab(9) both open Bot.
            switch (tab)
            {
                case 1:
                    BotSkills.Rebuild();
                    BotSkills.Show();
                    break;
                case 2:
                    BotPotions.Rebuild();
                    BotPotions.Show();
                    break;
                case 3:
                    AutoSell.Rebuild();
                    AutoSell.Show();
                    break;
                default:
                    Bot.Rebuild();
                    Bot.Show();
                    break;
            }
        }

        /// <summary>
        /// Reads the fields, not the properties, so checking for an open tab never builds a window.
        /// </summary>
        bool AnyBotTabOpen =>
            (bot != null && bot.IsOpen) ||
            (botSkills != null && botSkills.IsOpen) ||
            (botPotions != null && botPotions.IsOpen) ||
            (autoSell != null && autoSell.IsOpen);

        void HideBotTabs()
        {
            // Hides only tabs that are built and open, again without forcing construction.
            if (bot != null && bot.IsOpen) bot.Hide();
            if (botSkills != null && botSkills.IsOpen) botSkills.Hide();
            if (botPotions != null && botPotions.IsOpen) botPotions.Hide();
            if (autoSell != null && autoSell.IsOpen) autoSell.Hide();
        }

        /// <summary>The AUTO side of the combined bag|AUTO button.</summary>
        public void ToggleBot()
        {
            // Bag, status and item info are hidden whichever way the toggle goes, because they
            // share the screen area with the bot tabs.
            if (inventory != null) inventory.Hide();
            if (status != null) status.Hide();
            if (itemInfo != null) itemInfo.Hide();
            // If any tab is open the whole group closes; otherwise the settings tab opens, so a
            // press while the skills tab is open closes it rather than switching to settings.
            if (AnyBotTabOpen) HideBotTabs();
            else ShowBotTab(0);
        }

        public RanItemInfoWindow ItemInfo => itemInfo != null ? itemInfo : (itemInfo = RanAtlasWindow.Create<RanItemInfoWindow>(canvas));

        public RanNpcShopWindow NpcShop => npcShop != null ? npcShop : (npcShop = RanAtlasWindow.Create<RanNpcShopWindow>(canvas));

        /// <summary>The shop tree if it has been built — for callers that only want
        /// to close/refresh it without force-building it first.</summary>
        public RanNpcShopWindow NpcShopIfBuilt => npcShop;

        /// <summary>Grinding session panel — built on first use.</summary>
        public RanGrindWindow Grind => grind != null ? grind : (grind = RanAtlasWindow.Create<RanGrindWindow>(canvas));

        /// <summary>The tree if built.</summary>
        public RanGrindWindow GrindIfBuilt => grind;

        /// <summary>
        /// NpcTalk and Quest are plain lazy getters; OnTalkPage and ToggleQuest build them on first
        /// use.
        /// </summary>
        public RanNpcTalkWindow NpcTalk => npcTalk != null ? npcTalk : (npcTalk = RanAtlasWindow.Create<RanNpcTalkWindow>(canvas));
        public RanQuestWindow Quest => questWindow != null ? questWindow : (questWindow = RanAtlasWindow.Create<RanQuestWindow>(canvas));

        void OnTalkPage(RanQuestState.TalkPage page)
        {
            if (npcShop != null) npcShop.Hide(); // never stack two windows
            // ShowPage receives the page straight from RanQuestState.PageReceived and builds the
            // talk window if needed.
            NpcTalk.ShowPage(page);
        }

        /// <summary>
        /// Handles the server's reply to a chosen talk option. Only result 0 does anything, and the
        /// first matching sub code wins. For example sub 1 with result 0 closes the talk box and
        /// opens the shop for that NPC, while sub 1 with result 3 matches no branch and leaves the
        /// talk box as it is.
        /// </summary>
        void OnTalkAction(int gaeaId, int sub, int result)
        {
            if (sub == 1 && result == 0) // shop
            {
                if (npcTalk != null) npcTalk.Hide();
                NpcShop.OpenFor(gaeaId);
            }
            else if (sub == 0 && result == 0) // storage (STORAGE_OPEN)
            {
                if (npcTalk != null) npcTalk.Hide();
                // Storage shares the inventory area, so the bag and item info close before it
                // opens.
                if (inventory != null) inventory.Hide();
                if (itemInfo != null) itemInfo.Hide();
                Storage.OpenFor(gaeaId);
            }
            else if (sub == 13 && result == 0) // odd/even minigame
            {
                if (npcTalk != null) npcTalk.Hide();
                Ep1.Ep1OddEvenWindow.OpenFor(canvas, gaeaId);
            }
            else if (sub == 7 && result == 0) // club make / full rename — open the
            {                                 // form from the ACTION, not the page, so
                                              // the talk box closes and leaves no gap
                if (npcTalk != null) npcTalk.Hide();
                ClubMake.ShowMake(gaeaId);
            }
            else if (sub == 8 && result == 0) // club rank raise
            {
                if (npcTalk != null) npcTalk.Hide();
                ClubMake.ShowRankUp(gaeaId);
            }
            else if (sub == 11 && result == 0) // club storage
            {
                if (npcTalk != null) npcTalk.Hide();
                RanClubWindow.OpenStorage(canvas, gaeaId);
            }
            else if (sub == 6 && result == 0) // bus stations
            {
                if (npcTalk != null) npcTalk.Hide();
                // Uses the last bus list stored by RanTransportClient; with none on hand the
                // player gets a refusal line instead of an empty window.
                if (RanUnityClient.World.RanTransportClient.LastBus != null)
                    Bus.ShowList(RanUnityClient.World.RanTransportClient.LastBus);
                else Refuse(Tr.T("ไม่มีข้อมูลเส้นทางรถบัส")); // POST_NODATA
            }
            else if (sub == 1000 && result == 0) // hire mercenary/crow
            {
                if (npcTalk != null) npcTalk.Hide();
                // The hire carries both the NPC id and the talk option id last stored by
                // RanQuestState.
                RanSummonPlaceholder.SendHire(gaeaId, RanUnityClient.World.RanQuestState.LastSelectedTalkGlobId);
            }
            else if (sub == 12 && result == 0) // item reform bench
            {
                if (npcTalk != null) npcTalk.Hide();
                Ep1.Ep1RebuildWindow.OpenBench(gaeaId);
            }
            else if ((sub == 29 || sub == 30) && result == 0) // combat/weapon suit refund
            {
                // For these codes this side only closes the talk box.
                if (npcTalk != null) npcTalk.Hide();
            }
            else if (sub == 16 && result == 0) // item search (市場)
            {
                if (npcTalk != null) npcTalk.Hide();
                // The search window opens only while RanMarketClient.ItemSearch is true; otherwise
                // a refusal is printed.
                if (RanMarketClient.ItemSearch)
                    Ep1.Ep1ItemSearchWindow.Open();
                else
                    Refuse(Tr.T("ระบบค้นหาไอเทมในร้านค้าส่วนตัวปิดอยู่"));
            }
            else if (result == 0 && (sub == 2 || sub == 3 || sub == 5))
            {
                // card / state storage / forwarding: only the talk box closes
                if (npcTalk != null) npcTalk.Hide();
            }
        }
        /// <summary>
        /// Hides the bag, status and item info before toggling, the same yield rule the other main
        /// panels follow.
        /// </summary>
        public void ToggleQuest()
        {
            if (inventory != null) inventory.Hide();
            if (status != null) status.Hide();
            if (itemInfo != null) itemInfo.Hide();
            Quest.Toggle();
        }
        /// <summary>
        /// Storage and EquipSide are plain lazy getters; StorageIfBuilt returns the field, possibly
        /// null, without building.
        /// </summary>
        public RanStorageWindow Storage => storageWindow != null ? storageWindow : (storageWindow = RanAtlasWindow.Create<RanStorageWindow>(canvas));
        public RanEquipSideWindow EquipSide => equipSide != null ? equipSide : (equipSide = RanAtlasWindow.Create<RanEquipSideWindow>(canvas));
        public RanStorageWindow StorageIfBuilt => storageWindow;

        /// <summary>Opened on the NPC's order (logout card) — no room grid, no
        /// BANK tab: just rent, then its own bag + sell.</summary>
        void OnStorageOpenedByCard()
        {
            if (npcTalk != null) npcTalk.Hide();
            if (inventory != null) inventory.Hide();
            if (itemInfo != null) itemInfo.Hide();
            // ShowFromCard is the card-mode entry, separate from Storage.OpenFor, which the NPC
            // talk branch uses.
            Storage.ShowFromCard();
        }
        public RanStorageCardWindow StorageCard => storageCard != null ? storageCard : (storageCard = RanAtlasWindow.Create<RanStorageCardWindow>(canvas));

        /// <summary>
        /// Trade and its invite window are built on first read with no event wiring.
        /// </summary>
        public RanTradeWindow Trade => tradeWindow != null ? tradeWindow : (tradeWindow = RanAtlasWindow.Create<RanTradeWindow>(canvas));

        public RanTradeInviteWindow TradeInvite => tradeInvite != null ? tradeInvite : (tradeInvite = RanAtlasWindow.Create<RanTradeInviteWindow>(canvas));

        void OnTradeInvite(RanUnityClient.World.RanTradeClient.InviteInfo invite)
        {
            // Runs both from RanTradeClient.InviteReceived and from Attach for an invite that was
            // already pending.
            TradeInvite.ShowInvite(invite);
        }

        /// <summary>
        /// Also runs from Attach when a trade is already active, so a trade started before the HUD
        /// existed still shows.
        /// </summary>
        void OnTradeOpened()
        {
            if (inventory != null) inventory.Hide();
            if (status != null) status.Hide();
            if (itemInfo != null) itemInfo.Hide();
            if (npcShop != null) npcShop.Hide();
            if (npcTalk != null) npcTalk.Hide();
            // Storage is hidden only when open; the other windows are hidden whenever they are
            // built.
            if (storageWindow != null && storageWindow.IsOpen) storageWindow.Hide();
            if (playerTap != null) playerTap.Hide();
            Trade.Show();
        }

        /// <summary>
        /// Party invite, player tap and emoji picker windows are created on first read with no
        /// event wiring.
        /// </summary>
        public RanPartyInviteWindow PartyInvite => partyInvite != null ? partyInvite : (partyInvite = RanAtlasWindow.Create<RanPartyInviteWindow>(canvas));

        public RanPlayerTapWindow PlayerTap => playerTap != null ? playerTap : (playerTap = RanAtlasWindow.Create<RanPlayerTapWindow>(canvas));

        public RanEmojiPickerWindow EmojiPicker => emojiPicker != null ? emojiPicker : (emojiPicker = RanAtlasWindow.Create<RanEmojiPickerWindow>(canvas));

        void OnPartyInvite(RanUnityClient.World.RanPartyClient.InviteInfo invite)
        {
            PartyInvite.ShowInvite(invite);
        }

        void OnPartyJoinAsk(int chaNum, string name, int level, int classIndex)
        {
            // Built inline on the first join request; this window has no public property.
            if (partyJoinAsk == null)
                partyJoinAsk = RanAtlasWindow.Create<RanPartyJoinAskWindow>(canvas);
            partyJoinAsk.ShowAsk(chaNum, name, level, classIndex);
        }

        public RanDuelInviteWindow DuelInvite => duelInvite != null ? duelInvite : (duelInvite = RanAtlasWindow.Create<RanDuelInviteWindow>(canvas));

        void OnDuelAsked(int reqChaNum, string reqName)
        {
            DuelInvite.ShowAsk(reqChaNum, reqName);
        }

        public RanClubBattleAskWindow ClubBattleAsk => clubBattleAsk != null ? clubBattleAsk : (clubBattleAsk = RanAtlasWindow.Create<RanClubBattleAskWindow>(canvas));
        public RanClubBattleDeclareWindow ClubBattleDeclare => clubBattleDeclare != null ? clubBattleDeclare : (clubBattleDeclare = RanAtlasWindow.Create<RanClubBattleDeclareWindow>(canvas));
        /// <summary>
        /// Challenges and truce offers both go to the same ask window, each through its own Show
        /// method.
        /// </summary>
        void OnClubBattleChallenged(int fromClub, string fromName, int minutes) => ClubBattleAsk.ShowChallenge(fromClub, fromName, minutes);
        void OnClubBattleTruceOffered(int fromClub, string fromName) => ClubBattleAsk.ShowTruce(fromClub, fromName);

        void OnDuelStarted()
        {
            // The banner is attached once and kept in the field, so later duel starts do nothing
            // here while it still exists.
            if (duelBanner == null) duelBanner = RanDuelBanner.Attach(canvas);
        }

        /// <summary>
        /// Plain lazy getters; Rebirth is shown by OnResurrectInfo and hidden by OnDownStateChanged
        /// only if built and open.
        /// </summary>
        public RanRebirthWindow Rebirth => rebirth != null ? rebirth : (rebirth = RanAtlasWindow.Create<RanRebirthWindow>(canvas));
        public RanBuffCancelWindow BuffCancel => buffCancel != null ? buffCancel : (buffCancel = RanAtlasWindow.Create<RanBuffCancelWindow>(canvas));

        /// <summary>
        /// Chooses between a countdown overlay, a war rebirth and the rebirth offer dialog, based
        /// on the option flags in info. With flag 16 set and neither 1 nor 8, only the overlay
        /// shows and the method returns; e.g. ForcedSeconds 4.2 gives Mathf.CeilToInt 5 seconds.
        /// </summary>
        void OnResurrectInfo(RanDeathClient.Info info)
        {
            if (info.Allows(16))
            {
                // ORIGINAL: LOBBY tournament players die with KEEP_TIME only — no rebirth dialog.
                if (!info.Allows(1) && !info.Allows(8))
                {
                    RanUnityClient.World.RanDeathOverlay.Show(Mathf.CeilToInt(info.ForcedSeconds));
                    return;
                }
            }
            // Without flag 8 the war handlers are tried in order, and evaluation stops at the
            // first that returns true; that handler takes over and no dialog opens.
            if (!info.Allows(8) && Ep1.Ep1War.TryWarRebirth()) return;
            // ORIGINAL wm_process.cpp / emrebirth.cpp: battle-map deaths are forced to the
            // base school after the death overlay, without recovery dialog.
            if (!info.Allows(8) && (Ep7CdmNet.TryWarRebirth() || Ep7WoePbg.TryWarRebirth()))
                return;
            // A flag-16 death may already show the overlay, so it is hidden before the offer
            // dialog takes its place.
            if (info.Allows(16)) RanUnityClient.World.RanDeathOverlay.Hide();
            Rebirth.ShowOffer(info);
        }

        void OnDownStateChanged(bool down)
        {
            // Entering the down state does nothing here; only leaving it clears the death UI.
            if (down) return;
            // Server cleared the timer (or a server rebirth came through): the
            // survivable window closes instead of stranding the player at 0 s.
            RanUnityClient.World.RanDeathOverlay.Hide();
            // Attach replays RanDeathClient.Pending into OnResurrectInfo, so this call runs
            // alongside hiding the overlay and the dialog.
            RanUnityClient.World.RanDeathClient.ClearPending();
            if (rebirth != null && rebirth.IsOpen) rebirth.Hide();
        }

        public RanLargeMapWindow LargeMap
        {
            get
            {
                // MapClicked is subscribed only when the window is built, so each window instance
                // gets the handler once.
                if (largeMap == null)
                {
                    largeMap = RanAtlasWindow.Create<RanLargeMapWindow>(canvas);
                    largeMap.MapClicked += OnLargeMapClicked;
                }
                return largeMap;
            }
        }

        /// <summary>
        /// Turns a tap on the large map into a walk order. The uv is converted to a world point for
        /// the current map. Nothing happens if the conversion fails or if no player object or
        /// PlayerMovement is found.
        /// </summary>
        void OnLargeMapClicked(Vector2 uv)
        {
            if (RanMapAxis.TryWorldFromUv(GameSession.MapId, uv, out Vector3 world))
            {
                // Looks first by the Player tag, then by two object names in turn.
                var player = GameObject.FindWithTag("Player") ?? GameObject.Find("PlayerCharacter") ?? GameObject.Find("Player");
                if (player != null)
                {
                    var move = player.GetComponent<PlayerMovement>();
                    if (move != null)
                    {
                        // ORIGINAL minimap/worldmap7.cpp:2215 — SimpleAutoMove(..., 2):
                        // store the click and clear the old target; NO running=false.
                        // ormain.cpp:1606 disables only the bot-FOLLOW radius (the other
                        // task), and bot_panel is NOT hidden. Our single RanBotMotor shares
                        // the follow radius, so the running BOT must stop hunting before it
                        // chases the map — and its panel/visualizer/button keep showing.
                        if (RanBotSettings.Running)
                        {
                            RanBotSettings.Running = false;       // RiDisableBot only where ORIGINAL does
                            RanAutoBot.Instance?.Stop();
                            RanBotRangeVisualizer.Instance?.HideIfNotRunning(); // visual only, bot.cpp:402
                            // AUTO goes off because the follow settings lost their
                            // target — that must be visible (ORIGINAL: bot_panel
                            // unpressed, "Exit the bot fight mode"). bot_panel /
                            // visualizer keep showing; the action bar is the only
                            // recolour, exactly as in the original.
                            RanHudMobile.Instance?.PaintAuto();
                            RanBotSettings.Touch();
                        }
                        RanAutoBot.NotePlayerAction(); // manual walk hands control back
                        // NotePlayerAction runs before WalkTo, so the manual action is recorded
                        // before movement starts.
                        move.WalkTo(world);
                    }
                }
            }
        }

        /// <summary>
        /// Inventory is a plain lazy getter; ToggleInventory tracks whether this read is the one
        /// that builds it.
        /// </summary>
        public RanInventoryWindow Inventory => inventory != null ? inventory : (inventory = RanAtlasWindow.Create<RanInventoryWindow>(canvas));

        public RanStatusWindow Status
        {
            get
            {
                // Both stat events are wired when the window is built, so previews and applies
                // need no other setup.
                if (status == null)
                {
                    status = RanAtlasWindow.Create<RanStatusWindow>(canvas);
                    status.StatApplyPressed += OnStatApply;
                    status.PendingChanged += OnStatPendingChanged;
                }
                return status;
            }
        }

        /// <summary>
        /// Runs whenever the planned stat points change. pending holds points per stat category. A
        /// total of zero means the plan was emptied, so the derived preview is cleared instead of
        /// asking the server. For example {0,0,0} clears, while {2,0,1} sends one preview request
        /// with the whole array.
        /// </summary>
        void OnStatPendingChanged(int[] pending)
        {
            // No preview runs without a built window, a plan or a loaded character.
            if (status == null || pending == null || !GameSession.HasCharacter) return;
            int total = 0;
            foreach (int p in pending) total += p;
            if (total == 0)
            {
                status.ClearDerivedDelta(); // canceled plan — back to live totals
                return;
            }
            RanUnityClient.World.WorldNet.Instance?.SendStatPreviewRequest(pending);
        }

        /// <summary>
        /// Sends one StatUp request per planned point, category by category: {2,0,1} sends category
        /// 0 twice, then category 2 once, three requests in all. Nothing is sent when there is no
        /// WorldNet instance.
        /// </summary>
        void OnStatApply(int[] pending)
        {
            if (pending == null || RanUnityClient.World.WorldNet.Instance == null) return;
            for (int ncategory = 0; ncategory < pending.Length; ncategory++)
                for (int i = 0; i < pending[ncategory]; i++)
                    RanUnityClient.World.WorldNet.Instance.SendStatUpRequest(ncategory);
        }

        /// <summary>
        /// These IfBuilt getters return the field as it is, possibly null, so callers can close or
        /// refresh a window without building it.
        /// </summary>
        public RanItemInfoWindow ItemInfoIfBuilt => itemInfo;
        public RanStatusWindow StatusIfBuilt => status;
        public RanInventoryWindow InventoryIfBuilt => inventory;

        /// <summary>
        /// hud must not be null, since it is used at once. A null canvas falls back to the HUD's
        /// parent transform.
        /// </summary>
        public static RanHudWindows Attach(RanHudMobile hud, Transform canvas)
        {
            var windows = hud.gameObject.AddComponent<RanHudWindows>();
            windows.hud = hud;
            windows.canvas = canvas != null ? canvas : hud.transform.parent;
            // HUD buttons go to instance toggles, except MenuPressed, which takes the static
            // ToggleSystemMenu.
            hud.QuickSlotsPressed += windows.ToggleMenu;
            hud.MenuPressed += ToggleSystemMenu;
            hud.BagPressed += windows.ToggleInventory;
            hud.SkillsPressed += windows.ToggleSkills;
            hud.PartyPressed += windows.ToggleParty;
            hud.ClubPressed += windows.ToggleClub;
            hud.FriendPressed += windows.ToggleFriend;
            hud.EmotePressed += windows.ToggleEmote;
            hud.VehiclePressed += windows.OnVehiclePressed;
            hud.PetPressed += windows.TogglePet;
            hud.VitalsPressed += windows.ToggleStatus;
            hud.MinimapPressed += windows.ToggleLargeMap;
            hud.AutoPressed += windows.ToggleBot;
            hud.QuestPressed += windows.ToggleQuest;
            hud.TargetPressed += () => CombatController.Instance?.CycleTarget();
            RanQuestState.PageReceived += windows.OnTalkPage;
            RanQuestState.ActionReceived += windows.OnTalkAction;
            // The quest tracker gets a callback that opens the quest window on the chosen quest
            // id; Quest builds that window on first use.
            windows.questTracker = RanQuestTracker.Attach(windows.canvas, id => windows.Quest.ShowQuest(id));
            RanPartyClient.InviteReceived += windows.OnPartyInvite;
            RanPartyClient.JoinAskReceived += windows.OnPartyJoinAsk;
            // Pending states are replayed right after the matching subscription, so something that
            // arrived before this HUD existed is still shown; the same is done for friend
            // requests, trade invites, an active trade and death info.
            if (RanPartyClient.PendingInvite != null)
                windows.OnPartyInvite(RanPartyClient.PendingInvite);
            RanClubClient.AskReceived += windows.OnClubAsk;
            RanFriendClient.AddRequest += windows.OnFriendAddRequest;
            if (!string.IsNullOrEmpty(RanFriendClient.PendingRequest))
                windows.OnFriendAddRequest(RanFriendClient.PendingRequest);
            RanPvpClient.DuelAsked += windows.OnDuelAsked;
            RanClubBattleClient.Challenged += windows.OnClubBattleChallenged;
            RanClubBattleClient.TruceOffered += windows.OnClubBattleTruceOffered;
            RanPvpClient.DuelStarted += windows.OnDuelStarted;
            RanTradeClient.InviteReceived += windows.OnTradeInvite;
            RanTradeClient.Opened += windows.OnTradeOpened;
            if (RanTradeClient.PendingInvite != null)
                windows.OnTradeInvite(RanTradeClient.PendingInvite);
            // An active trade opens the trade window as if Opened had just fired.
            if (RanTradeClient.Active)
                windows.OnTradeOpened();
            RanDeathClient.InfoReceived += windows.OnResurrectInfo;
            if (RanDeathClient.Pending != null) windows.OnResurrectInfo(RanDeathClient.Pending);
            GameSession.DownStateChanged += windows.OnDownStateChanged;
            RanVehicleClient.ActiveFb += windows.OnVehicleActiveFb;
            RanVehicleClient.BatteryFb += windows.OnVehicleBatteryFb;
            RanVehicleClient.BoostFb += windows.OnVehicleBoostFb;
            RanTransportClient.MoveResult += windows.OnMoveResult;
            RanTransportClient.BusStationsReceived += windows.OnBusStations;
            RanTransportClient.TaxiStationsReceived += windows.OnTaxiStations;
            RanPetClient.CardFb += windows.OnPetCardFb;
            RanPetClient.FoodFb += windows.OnPetFoodFb;
            RanPetClient.LearnFb += windows.OnPetLearnFb;
            RanPetClient.RenameFb += windows.OnPetRenameFb;
            RanPetClient.SlotFb += windows.OnPetSlotFb;
            RanPetClient.SkinFb += windows.OnPetSkinFb;
            RanPetClient.LookFb += windows.OnPetLookFb;
            RanPetClient.AccFb += windows.OnPetAccFb;
            RanPetClient.SkillChangeFb += windows.OnPetSkillChangeFb;
            RanSummonPlaceholder.HireFb += windows.OnHireSummonFb;
            RanMarketClient.BrowseReceived += windows.OnStallBrowse;
            RanMarketClient.SearchOpened += windows.OnSearchOpened;
            RanMarketClient.StallOpened += windows.OnMyStallOpened;
            RanMarketClient.StallClosed += windows.OnMyStallClosed;
            RanPostClient.Opened += windows.OnPostBoxOpened;
            RanPostClient.NotifyChanged += windows.OnPostNotify;
            // NPC leg of the order (sg_startdata 287/291): universal, no gear needed.
            RanStorageClient.OpenedByCard += windows.OnStorageOpenedByCard;
            hud.MailPressed += windows.ToggleMail;
            // Locks the attack button if this character's stall was already open.
            if (RanMarketClient.MyStallOpen) windows.OnMyStallOpened();
            // Seeds the mail badge with the current unread count instead of waiting for the first
            // NotifyChanged.
            windows.OnPostNotify();
            // Instance is set last, so during the replays above RanHudWindows.Instance still holds
            // its previous value.
            Instance = windows;
            return windows;
        }

        void OnDestroy()
        {
            // Removes the handlers Attach added to static client events, so those events stop
            // calling into this destroyed component.
            if (Instance == this) Instance = null;
            RanVehicleClient.ActiveFb -= OnVehicleActiveFb;
            RanVehicleClient.BatteryFb -= OnVehicleBatteryFb;
            RanVehicleClient.BoostFb -= OnVehicleBoostFb;
            RanTransportClient.MoveResult -= OnMoveResult;
            RanTransportClient.BusStationsReceived -= OnBusStations;
            RanTransportClient.TaxiStationsReceived -= OnTaxiStations;
            RanPetClient.CardFb -= OnPetCardFb;
            RanPetClient.FoodFb -= OnPetFoodFb;
            RanPetClient.LearnFb -= OnPetLearnFb;
            RanPetClient.RenameFb -= OnPetRenameFb;
            RanPetClient.SlotFb -= OnPetSlotFb;
            RanPetClient.SkinFb -= OnPetSkinFb;
            RanPetClient.LookFb -= OnPetLookFb;
            RanPetClient.AccFb -= OnPetAccFb;
            RanPetClient.SkillChangeFb -= OnPetSkillChangeFb;
            RanSummonPlaceholder.HireFb -= OnHireSummonFb;
            RanMarketClient.BrowseReceived -= OnStallBrowse;
            RanMarketClient.SearchOpened -= OnSearchOpened;
            RanMarketClient.StallOpened -= OnMyStallOpened;
            RanMarketClient.StallClosed -= OnMyStallClosed;
            RanPostClient.Opened -= OnPostBoxOpened;
            RanPostClient.NotifyChanged -= OnPostNotify;
            RanStorageClient.OpenedByCard -= OnStorageOpenedByCard;
            // These three HUD events are detached only while the HUD still exists.
            if (hud != null)
            {
                hud.VehiclePressed -= OnVehiclePressed;
                hud.PetPressed -= TogglePet;
                hud.MailPressed -= ToggleMail;
            }
            RanClubClient.AskReceived -= OnClubAsk;
            RanFriendClient.AddRequest -= OnFriendAddRequest;
            RanPvpClient.DuelAsked -= OnDuelAsked;
            RanClubBattleClient.Challenged -= OnClubBattleChallenged;
            RanClubBattleClient.TruceOffered -= OnClubBattleTruceOffered;
            RanPvpClient.DuelStarted -= OnDuelStarted;
            hud.ClubPressed -= ToggleClub;
            hud.FriendPressed -= ToggleFriend;
            hud.EmotePressed -= ToggleEmote;
            RanPartyClient.InviteReceived -= OnPartyInvite;
            RanPartyClient.JoinAskReceived -= OnPartyJoinAsk;
            RanTradeClient.InviteReceived -= OnTradeInvite;
            RanTradeClient.Opened -= OnTradeOpened;
            RanDeathClient.InfoReceived -= OnResurrectInfo;
            GameSession.DownStateChanged -= OnDownStateChanged;
            RanQuestState.PageReceived -= OnTalkPage;
            RanQuestState.ActionReceived -= OnTalkAction;
            if (hud == null) return;
            hud.QuickSlotsPressed -= ToggleMenu;
            hud.MenuPressed -= ToggleSystemMenu;
            hud.BagPressed -= ToggleInventory;
            hud.SkillsPressed -= ToggleSkills;
            hud.PartyPressed -= ToggleParty;
            hud.VitalsPressed -= ToggleStatus;
            hud.MinimapPressed -= ToggleLargeMap;
            hud.AutoPressed -= ToggleBot;
            hud.QuestPressed -= ToggleQuest;
            RanQuestState.PageReceived -= OnTalkPage;
            RanQuestState.ActionReceived -= OnTalkAction;
        }

        void Update()
        {
            // Runs every frame but does work only while the large map is built and active.
            if (largeMap != null && largeMap.isActiveAndEnabled)
            {
                if (largeMapPlayer == null) // cached: was allocating two FindWithTag strings per frame
                    largeMapPlayer = GameObject.FindWithTag("Player") ?? GameObject.Find("PlayerCharacter") ?? GameObject.Find("Player");
                var player = largeMapPlayer;
                // Each marker update is skipped for the frame when the player's position does not
                // map onto the current map.
                if (player != null && RanMapAxis.TryMinimapUv(GameSession.MapId, player.transform.position, out Vector2 uv))
                    largeMap.SetPlayerUv(uv);
                if (player != null && RanMapAxis.TryMapPos(GameSession.MapId, player.transform.position, out int x, out int y))
                    largeMap.SetCoords(x, y);
                // Facing is the player's yaw in degrees.
                if (player != null)
                    largeMap.SetPlayerFacing(player.transform.eulerAngles.y);
                // Party members on the map (ORIGINAL: GLPartyClient minimaplist) —
                // rebuilt while open: this list changes as people move around.
                RanPartyClient.CollectMinimapDots(largeMapPartyDots);
                // The party list field is reused each frame instead of allocated;
                // CollectMinimapDots fills it and the map reads it.
                largeMap.SetPartyUvs(largeMapPartyDots);
                // CTF flag carriers (ORIGINAL: vm_flag_client.cpp) — only while
                // the match is running and your own copy says the flag is out.
                largeMapWarMarks.Clear();
                // Flag marks are added only when the match state is 2 and a flag is out on the
                // field. Each of the two team flags adds a mark, in its team colour, if it is
                // valid and its position maps to the minimap. The list is cleared first, so a flag
                // that stops qualifying disappears on the next frame.
                if (Ep1.Ep1War.Ctf.Seen && Ep1.Ep1War.Ctf.State == 2 && Ep1.Ep1War.Ctf.OnField)
                    for (int team = 0; team < 2; team++)
                        if (Ep1.Ep1War.CtfFlags[team].Valid &&
                            RanMapAxis.TryMinimapUv(GameSession.MapId, Ep1.Ep1War.CtfFlags[team].Pos, out Vector2 b))
                            largeMapWarMarks.Add((b, Ep1.Ep7CtfLocator.TeamColor(team)));
                largeMap.SetWarUvs(largeMapWarMarks);
            }
        }

        public void ToggleInventory()
        {
            // Status and item info yield to the bag.
            if (status != null) status.Hide();
            if (itemInfo != null) itemInfo.Hide();
            // wasNull records whether this call is the one that builds the window; Toggle then
            // opens it.
            bool wasNull = inventory == null;
            Inventory.Toggle();
            // First build only: every later Build() refreshes from its own
            // Awake/open path, so this no longer re-materializes the backpack a
            // second time on the first open (GetBackpack traversal ×2).
            if (wasNull) GetComponent<RanInventoryBinder>()?.Refresh();
        }

        /// <summary>
        /// Status and inventory share space, so each toggle hides the other along with item info.
        /// </summary>
        public void ToggleStatus()
        {
            if (inventory != null) inventory.Hide();
            if (itemInfo != null) itemInfo.Hide();
            Status.Toggle();
        }

        /// <summary>
        /// Skill, party, friend and emote windows are opened by static Toggle calls given the
        /// canvas; no field here holds them.
        /// </summary>
        public void ToggleSkills() { RanSkillWindow.Toggle(canvas); }
        public void ToggleParty()
        {
            RanPartyWindow.Toggle(canvas);
        }

        /// <summary>
        /// The club toggle also clears the bag and status before opening.
        /// </summary>
        public void ToggleClub() { if (inventory != null) inventory.Hide(); if (status != null) status.Hide(); RanClubWindow.Toggle(canvas); }
        public void ToggleFriend() => RanFriendWindow.Toggle(canvas);

        /// <summary>
        /// Friend requests from the event, or one still pending at Attach, go to the friend
        /// window's incoming view.
        /// </summary>
        void OnFriendAddRequest(string reqName) => RanFriendWindow.ShowIncoming(canvas, reqName);
        public void ToggleEmote()
        {
            RanEmoteWindow.Toggle(canvas);
        }

        public RanClubAskWindow ClubAsk => clubAsk != null ? clubAsk : (clubAsk = RanAtlasWindow.Create<RanClubAskWindow>(canvas));
        public RanClubMakeWindow ClubMake => clubMake != null ? clubMake : (clubMake = RanAtlasWindow.Create<RanClubMakeWindow>(canvas));

        void OnClubAsk(int kind, int from, string fromName, string clubName)
        {
            // One ask window serves every kind; kind is passed through unchanged.
            ClubAsk.ShowAsk(kind, from, fromName, clubName);
        }

        /// <summary>
        /// Bus and taxi windows are filled from transport events: the talk action and OnBusStations
        /// feed the bus, and OnTaxiStations feeds the taxi.
        /// </summary>
        public RanBusWindow Bus => bus != null ? bus : (bus = RanAtlasWindow.Create<RanBusWindow>(canvas));

        public RanTaxiWindow Taxi => taxi != null ? taxi : (taxi = RanAtlasWindow.Create<RanTaxiWindow>(canvas));

        /// <summary>
        /// Colour and style pickers are opened statically on the canvas for the given pet card.
        /// </summary>
        public void OpenPetColorPicker(GameSession.OwnedItem card) =>
            RanPetWindow.OpenColorPicker(canvas, card);

        public void OpenPetStylePicker(GameSession.OwnedItem card) =>
            RanPetWindow.OpenStylePicker(canvas, card);

        /// <summary>
        /// The getters from here down are plain lazy ones; the stall, market search and post box
        /// windows are opened by the market and post handlers below.
        /// </summary>
        public RanPetRenameWindow PetRename => petRename != null ? petRename : (petRename = RanAtlasWindow.Create<RanPetRenameWindow>(canvas));

        public RanCardSlotPickWindow CardSlotPick => cardSlotPick != null ? cardSlotPick : (cardSlotPick = RanAtlasWindow.Create<RanCardSlotPickWindow>(canvas));

        public RanStatsResetWindow StatsReset => statsReset != null ? statsReset : (statsReset = RanAtlasWindow.Create<RanStatsResetWindow>(canvas));

        public RanSelectBoxWindow SelectBox => selectBox != null ? selectBox : (selectBox = RanAtlasWindow.Create<RanSelectBoxWindow>(canvas));

        public RanWrapWindow WrapPick => wrapPick != null ? wrapPick : (wrapPick = RanAtlasWindow.Create<RanWrapWindow>(canvas));

        public RanLookCardWindow LookCard => lookCard != null ? lookCard : (lookCard = RanAtlasWindow.Create<RanLookCardWindow>(canvas));

        public RanClassChangeWindow ClassChange => classChange != null ? classChange : (classChange = RanAtlasWindow.Create<RanClassChangeWindow>(canvas));

        public RanRenameWindow Rename => rename != null ? rename : (rename = RanAtlasWindow.Create<RanRenameWindow>(canvas));

        public RanStallSetupWindow StallSetup => stallSetup != null ? stallSetup : (stallSetup = RanAtlasWindow.Create<RanStallSetupWindow>(canvas));

        public RanStallSaleLogWindow StallSaleLog => stallSaleLog != null ? stallSaleLog : (stallSaleLog = RanAtlasWindow.Create<RanStallSaleLogWindow>(canvas));

        public RanStallWindow Stall => stallWindow != null ? stallWindow : (stallWindow = RanAtlasWindow.Create<RanStallWindow>(canvas));

        public RanMarketSearchWindow MarketSearch => marketSearch != null ? marketSearch : (marketSearch = RanAtlasWindow.Create<RanMarketSearchWindow>(canvas));

        public RanPostBoxWindow PostBox => postBox != null ? postBox : (postBox = RanAtlasWindow.Create<RanPostBoxWindow>(canvas));

        /// <summary>
        /// Browsing another player's stall closes the bag, item info and the player tap menu first.
        /// </summary>
        void OnStallBrowse()
        {
            if (inventory != null) inventory.Hide();
            if (itemInfo != null) itemInfo.Hide();
            if (playerTap != null) playerTap.Hide();
            Stall.ShowBrowse();
        }

        /// <summary>
        /// Search results take the bag and item info area, so both yield.
        /// </summary>
        void OnSearchOpened()
        {
            if (inventory != null) inventory.Hide();
            if (itemInfo != null) itemInfo.Hide();
            MarketSearch.ShowOpened();
        }

        void OnMyStallOpened()
        {
            // While your own stall is open, the attack button is disabled with a reason;
            // OnMyStallClosed reverses both. Both handlers do nothing if the HUD or its attack
            // button is missing.
            if (hud != null && hud.AttackButton != null)
            {
                hud.AttackButton.Interactable = false;
                hud.AttackButton.DisabledReason = Tr.T("เปิดร้านค้าอยู่ โจมตีไม่ได้");
            }
        }
        void OnMyStallClosed()
        {
            if (hud != null && hud.AttackButton != null)
            {
                hud.AttackButton.Interactable = true;
                hud.AttackButton.DisabledReason = null;
            }
        }

        void OnPostBoxOpened()
        {
            // The post box takes the bag and item info area, so both are hidden first.
            if (inventory != null) inventory.Hide();
            if (itemInfo != null) itemInfo.Hide();
            PostBox.ShowOpened();
        }

        /// <summary>
        /// With no HUD the badge call is skipped.
        /// </summary>
        void OnPostNotify() => hud?.SetMailBadge(RanPostClient.UnreadCount);

        /// <summary>
        /// The mail button toggles the post box, building it on the first press.
        /// </summary>
        public void ToggleMail() => PostBox.ToggleFromHud();

        /// <summary>
        /// The quick slots button opens the in-game menu, which is handed this component.
        /// </summary>
        public void ToggleMenu() { RanMenuWindow.Toggle(canvas, this); }

        // Esc only toggles the system menu now — closing the open window(s)
        // first was the ORIGINAL's sweep (it closed interfaces and returned
        // before reaching the menu), but on a touch client it was the only
        // route to the menu (the ABC button is gone), so closing a window
        // no longer swallows the press.
        public static void ToggleSystemMenu()
        {
            RanEscMenu.Instance?.Toggle();
        }

        /// <summary>
        /// The HUD's vehicle button does not call ToggleVehicle; it goes to OnVehiclePressed.
        /// </summary>
        public void ToggleVehicle() => RanVehicleWindow.Toggle(canvas);
        public void TogglePet() => RanPetWindow.Toggle(canvas);

        // ORIGINAL: touching the vehicle button STARTS a ride — ENGINE_ON_REQ with the
        // driver flag (AttackSlot.cpp:380 → GLVehicle::ReqMode).
        void OnVehiclePressed()
        {
            if (!RanVehicleClient.HasVehicle) return; // original likewise does nothing while riding-state unknown
            RanVehicleClient.ToggleRide();
        }

        /// <summary>
        /// Success lines go through RanTradeClient.Print and failures through
        /// RanTradeClient.Refuse; every feedback handler below reports through these two.
        /// </summary>
        static void Say(string text) => RanUnityClient.World.RanTradeClient.Print(text);
        static void Refuse(string text) => RanUnityClient.World.RanTradeClient.Refuse(text);

        // ORIGINAL: ENGINE_ON_REQ against your own vehicles works — answers in
        // EMVEHICLE_REQ_ENABLE_FB_*. fb!=1: your own gate closed it first.
        void OnVehicleActiveFb(bool active, int fb)
        {
            // Codes 1 and 5 stay silent; any other code, e.g. 3, prints the text SetFbText gives
            // for it.
            if (fb != /*OK*/1 && fb != /*ING*/5) Refuse(RanVehicleClient.SetFbText(fb));
        }

        // ORIGINAL: EMVEHICLE_REQ_GIVE_BATTERY_FB_* — charge confirmations sound here.
        void OnVehicleBatteryFb(int fb, int full, int mid, int sid)
        {
            switch (fb)
            {
                case 0: // OK
                case 4: // CHANGE
                    // Cases 0 and 4 report the charge as a percent of the maximum: full 750 with
                    // MaxFull 1000 prints 75. max is clamped to at least 1, so a zero MaxFull does
                    // not divide by zero. The item name falls back to mid/sid when the table has
                    // no entry.
                    var item = RanUnityClient.World.RanItemTable.Get(mid, sid);
                    int max = Mathf.Max(1, RanUnityClient.World.RanVehicleClient.MaxFull);
                    // Print uses %s %d %s slots; PRINTMSG_TEXTCOLOR is '%1%' (vehicle.cpp:87).
                    Say(RanUnityClient.World.RanTextFormat.Boost(RanUnityClient.World.RanGameText.Get("EMVEHICLE_REQ_GIVE_BATTERY_FB_OK"),
                        item != null ? item.Name : $"{mid}/{sid}", Mathf.RoundToInt(full * 100f / max)));
                    break;
                case 2: Refuse(Tr.T("แบตเตอรี่นี้ใช้กับยานพาหนะชนิดนี้ไม่ได้")); break; // INVALIDTYPE
                case 6: Refuse(Tr.T("แบตเตอรี่นี้ใช้กับยานพาหนะคันนี้ไม่ได้")); break;   // INVALIDVEHICLE
                case 3: Refuse(RanUnityClient.World.RanGameText.Get("VEHICLE_GET_FB_INVALIDITEM")); break;
                case 1: // FULL
                    // FULL with a non-zero charge means the battery is full; with zero charge it
                    // is reported as the general failure.
                    if (full > 0) Refuse(Tr.T("แบตเต็มแล้ว"));
                    else Refuse(RanUnityClient.World.RanGameText.Get("VEHICLE_GET_FB_FAIL"));
                    break;
                default: Refuse(RanUnityClient.World.RanGameText.Get("VEHICLE_GET_FB_FAIL")); break;
            }
        }

        // ORIGINAL: EMVEHICLE_REQ_ENABLE_BOOSTER_FB_* (vehicle.cpp:899-916); the
        // activation message is VEHICLE_BOOSTER_START, SystemMessage type 0 (normal).
        void OnVehicleBoostFb(int fb, int state)
        {
            // fb -1 marks the enable or disable answer, and state picks the text key, with unknown
            // states taking the FAIL key. fb 1 with a non-zero state prints the start line, and
            // any other fb prints nothing.
            if (fb == -1) // enable/disable booster
            {
                string key;
                switch (state)
                {
                    case 0: key = "EMVEHICLE_REQ_ENABLE_BOOSTER_FB_OK"; break;
                    case 2: key = "EMVEHICLE_REQ_ENABLE_BOOSTER_FB_INVALID_CARD"; break;
                    case 3: key = "EMVEHICLE_REQ_ENABLE_BOOSTER_FB_INVALID_ITEM"; break;
                    case 4: key = "EMVEHICLE_REQ_ENABLE_BOOSTER_FB_INVALID_TYPE"; break;
                    case 5: key = "EMVEHICLE_REQ_ENABLE_BOOSTER_FB_ALREADY_ENABLED"; break;
                    default: key = "EMVEHICLE_REQ_ENABLE_BOOSTER_FB_FAIL"; break;
                }
                // ORIGINAL: "'%s' Booster activated" → the server string already reads
                // "Booster activated" once the item name has the quotes stripped.
                string text = RanUnityClient.World.RanGameText.Get(key)
                    .Replace("'%s' ", string.Empty).Replace("%s", "Booster");
                if (state == 0) Say(text); else Refuse(text); // PRINTMSG normal vs heavyweight error
            }
            else if (fb == /*ENGINE*/1 && state != 0)
            {
                Say(RanUnityClient.World.RanGameText.Get("BIKE_BOOSTER_START")); // ORIGINAL type 0 = PRINTMSG_TEXTCOLOR
            }
        }

        // ORIGINAL — transport NPC reply (STARTMOVE/STARTBUS/REQ_TAKEBUS).
        void OnMoveResult(int moveType, int fb)
        {
            // Bus moves (types 2 and 3) succeed on fb 1, and other move types succeed on fb 0. So
            // moveType 2 with fb 0 is a refusal, while moveType 1 with fb 0 is a success.
            bool ok = moveType == 2 || moveType == 3 ? fb == 1 : fb == 0;
            string text = RanUnityClient.World.RanTransportClient.ResultText(moveType, fb);
            if (ok)
            {
                if (taxi != null) taxi.Hide(); // ORIGINAL: the window closes on a successful fare
                if (bus != null) bus.Hide();
                Say(text);
            }
            else Refuse(text);
        }

        // ORIGINAL view.cpp:265 — the take method re-reads when the window is already showing.
        void OnBusStations(RanUnityClient.World.RanTransportClient.BusList list)
        {
            // Only refreshes a bus window that already exists; this handler never opens one.
            if (bus != null) bus.RefreshIfShowing(list);
        }

        // ORIGINAL: REQ_CALLTAXI list → GLTaxiWindow (fetched at MsgTalkAction time).
        void OnTaxiStations(RanUnityClient.World.RanTransportClient.TaxiList list)
        {
            // ORIGINAL gl_interface.cpp:2473 — the list window yields to the item window.
            if (itemInfo != null) itemInfo.Hide();
            // Unlike the bus list, the taxi list opens its window, building it if needed.
            Taxi.ShowList(list);
        }

        // ORIGINAL: EMREQ_SUMMON_BASICCARD_FB_* + SummonMsg (emaction_npc.cpp).
        void OnPetCardFb(int fb)
        {
            string text = RanUnityClient.World.RanPetClient.CardFbText(fb);
            // On success the pet's name is filled into the message through RanItemCustom.Printf.
            if (fb == /*OK*/0) Say(RanUnityClient.World.RanItemCustom.Printf(text, RanUnityClient.World.RanPetClient.Name));
            else Refuse(text);
        }

        void OnPetFoodFb(int fb, int full)
        {
            switch (fb)
            {
                case 0: // OK
                case 4: // CHANGE
                    // Same percent math as the battery: full 30 with MaxFull 60 prints 50, and max
                    // is at least 1.
                    int max = Mathf.Max(1, RanUnityClient.World.RanPetClient.MaxFull);
                    Say(Tr.F("{0} กินอาหารแล้ว ความอิ่ม {1}%", RanUnityClient.World.RanPetClient.Name, Mathf.RoundToInt(full * 100f / max)));
                    break;
                case 2: Refuse(Tr.T("ไม่ใช่อาหารสัตว์เลี้ยง")); break; // INVALIDTYPE
                case 3: Refuse(RanUnityClient.World.RanGameText.Get("EMPET_USECARD_FB_INVALIDCARD")); break;
                case 1: // FULL
                    // FULL with a non-zero value means the pet is full; with zero it gets a
                    // different refusal text.
                    if (full > 0) { Refuse(Tr.T("สัตว์เลี้ยงอิ่มแล้ว")); break; }
                    Refuse(Tr.T("ต้องเรียกสัตว์เลี้ยงจากบัตรนี้ออกมาก่อนอย่างน้อยหนึ่งครั้ง")); // FAIL
                    break;
                default: Refuse(Tr.T("ให้อาหารไม่สำเร็จ")); break;
            }
        }

        // ORIGINAL: EMREQ_SKILL_LEARN_FB_* — the message embeds the pet's name
        void OnPetLearnFb(int fb, int mid, int sid)
        {
            string key;
            switch (fb)
            {
                case 1: key = "EMPET_REQ_LEARNSKILL_FB_OK"; break;
                case 2: key = "EMPET_REQ_LEARNSKILL_FB_NOITEM"; break;
                case 3: key = "EMPET_REQ_LEARNSKILL_FB_BADITEM"; break;
                case 4: key = "EMPET_REQ_LEARNSKILL_FB_ALREADY"; break;
                default: key = "EMPET_REQ_LEARNSKILL_FB_FAIL"; break;
            }
            // Only fb 1 is a success, and only its text gets the pet's name; unknown codes use the
            // FAIL key.
            if (fb == 1)
                Say(RanUnityClient.World.RanTextFormat.Boost(RanUnityClient.World.RanGameText.Get(key), RanUnityClient.World.RanPetClient.Name));
            else Refuse(RanUnityClient.World.RanGameText.Get(key));
        }

        void OnPetSlotFb(int fb, int maxSlot)
        {
            string text = RanUnityClient.World.RanPetClient.SlotFbText(fb, maxSlot);
            // Here fb 0 is success, unlike the learn answer, where success is 1.
            if (fb == 0) Say(text); else Refuse(text);
        }

        void OnPetSkinFb(int fb, string mobName)
        {
            // Codes 2 and 3 both print as normal lines, one for a new look and one for a look
            // expiring; every other code is a refusal.
            switch (fb)
            {
                case 2: Say(Tr.F("{0} เปลี่ยนโฉมเป็น {1}", RanUnityClient.World.RanPetClient.Name, mobName)); break;   // OK
                case 3: Say(Tr.T("โฉมสัตว์เลี้ยงหมดเวลาแล้ว กลับเป็นร่างเดิม")); break;   // RELEASE
                case 1: Refuse(Tr.T("ต้องมีบัตรของสัตว์เลี้ยงตัวนี้ในกระเป๋า")); break;
                case 100: Refuse(Tr.T("ต้องเรียกสัตว์เลี้ยงออกมาก่อน")); break;
                default: Refuse(Tr.T("เปลี่ยนโฉมไม่สำเร็จ")); break;
            }
        }

        // Color (kind 0) or style change of the summoned pet.
        void OnPetLookFb(int fb, int kind)
        {
            // kind 0 picks one noun and any other kind the other; the same noun fills the success
            // text and several failure texts.
            string what = kind == 0 ? Tr.T("สี") : Tr.T("ทรง");
            switch (fb)
            {
                // Codes 1 and 2 both count as success.
                case 1:
                case 2: Say(Tr.F("เปลี่ยน{0}สัตว์เลี้ยงแล้ว", what)); break;
                case 6: Refuse(Tr.Pick("ยังเปลี่ยนไม่ได้ รอสักครู่", "Not yet - please wait")); break;
                case 5: Refuse(Tr.T("สัตว์เลี้ยงชนิดนี้เปลี่ยนสีไม่ได้")); break;
                case 7: Refuse(Tr.T("ถอดโฉมสัตว์เลี้ยงก่อน (รอหมดเวลา)")); break;
                case 3: Refuse(Tr.T("ไม่พบบัตร")); break;
                case 4: Refuse(Tr.F("ไอเทมนี้ไม่ใช่บัตรเปลี่ยน{0}สัตว์เลี้ยง", what)); break;
                case 100: Refuse(Tr.T("ต้องเรียกสัตว์เลี้ยงออกมาก่อน")); break;
                default: Refuse(Tr.F("เปลี่ยน{0}ไม่สำเร็จ", what)); break;
            }
        }

        void OnPetRenameFb(int fb, string name)
        {
            switch (fb)
            {
                // Success fills the new name into the server text; codes 7 and 9 share one
                // refusal.
                case 1: Say(RanUnityClient.World.RanTextFormat.Boost(RanUnityClient.World.RanGameText.Get("EMINVEN_RENAME_FB_OK"), name)); break;
                case 2: Refuse(RanUnityClient.World.RanGameText.Get("EMINVEN_RENAME_FB_NOITEM")); break;
                case 3: Refuse(RanUnityClient.World.RanGameText.Get("EMINVEN_RENAME_FB_BADITEM")); break;
                case 4: Refuse(Tr.F("ชื่อต้องยาว 4-{0} ตัว ห้ามเว้นวรรค", 12 /* NAME_LENGTH */)); break;
                case 6: Refuse(Tr.T("ชื่อนี้มีผู้ใช้แล้ว")); break;
                case 7: case 9: Refuse(Tr.T("ชื่อนี้ใช้ไม่ได้ ลองชื่ออื่น")); break;
                default: Refuse(RanUnityClient.World.RanGameText.Get("EMINVEN_RENAME_FB_FAIL")); break;
            }
        }

        void OnPetAccFb(int fb, int suit)
        {
            // Removal is judged after the change: an empty suit slot now means the accessory came
            // off. That choice picks both the success text and the variant of the failure text.
            bool remove = RanUnityClient.World.RanPetClient.AccessoryInSuit(suit) == null;
            if (fb == /*OK*/1) Say(remove ? Tr.T("ถอดชุดสัตว์เลี้ยงแล้ว") : Tr.F("ใส่ชุดให้ {0} แล้ว", RanUnityClient.World.RanPetClient.Name));
            else Refuse(RanUnityClient.World.RanPetClient.AccFbText(fb, remove));
        }

        // ORIGINAL wm_pet_changeskill.cpp: the Comic skill-change answer window.
        void OnPetSkillChangeFb(int fb, int slot, int mid, int sid)
        {
            if (fb == 0) return; // SUCCESS — the replaced button says the result
            // Slot 0 is labelled A and any other slot B.
            string w = slot == 0 ? "A" : "B";
            Refuse(Tr.F("ช่อง {0}: ", w) + RanUnityClient.World.RanPetClient.SkillChangeFbText(fb));
        }

        void OnHireSummonFb(int fb, int crowMid, int crowSid)
        {
            string text = RanSummonPlaceholder.FbText(fb, crowMid, crowSid);
            // fb 0 is success; FbText receives the crow ids for its message.
            if (fb == 0) Say(text); else Refuse(text);
        }

        public void ToggleLargeMap()
        {
            // Toggles first, then checks isActiveAndEnabled: only an opening loads the minimap for
            // the current map, so each open reflects any map change since the last one.
            LargeMap.Toggle();
            if (LargeMap.isActiveAndEnabled)
            {
                int mapId = GameSession.MapId;
                Texture2D map = RanMapAxis.LoadMinimap(mapId);
                LargeMap.SetMap(mapId, map);
            }
        }
        /// <summary>
        /// Reused every frame by Update so drawing the large map allocates no new lists; each entry
        /// is a minimap uv with a team colour.
        /// </summary>
        readonly List<(Vector2 uv, Color c)> largeMapWarMarks = new List<(Vector2, Color)>();
        /// <summary>
        /// Party dots as a minimap uv plus a flag, filled each frame by
        /// RanPartyClient.CollectMinimapDots.
        /// </summary>
        readonly List<(Vector2 uv, bool mine)> largeMapPartyDots = new List<(Vector2, bool)>();
    }
}
