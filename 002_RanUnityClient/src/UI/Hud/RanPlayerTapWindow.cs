/*
 * Builds and drives a fixed-size, non-draggable popup of actions for another player, opened either
 * for a rendered player (ShowFor) or by name alone (ShowForName). BuildContent creates every
 * control once. Each Show path then sets the target number and name and fills the head card. It
 * switches each button on or off from client-side party, club, trade, market, map and duel state,
 * and calls LayoutButtons to pack only the visible buttons before showing the window. Portraits
 * come from the rendered player, from a per-name cache, or from a look request to the world
 * session answered through OnCharLook, and Update shows a hint when no answer arrives within three
 * seconds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RanUnityClient.Network;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    // Action menu for a tapped player: a head card with a portrait preview, then the action tiles and the
    // social and fight chip groups under their section labels.
    public sealed class RanPlayerTapWindow : RanAtlasWindow
    {
        /// <summary>
        /// Panel fill for the re-skinned chrome, applied in StyleGlassChrome; its 0.94 alpha leaves
        /// the glass slightly see-through.
        /// </summary>
        private static readonly Color WindowGlass = new Color(0.047058824f, 0.05490196f, 0.07058824f, 0.94f);

        /// <summary>
        /// Surface fills for the head card, the tiles, the chips and the portrait; BlockRed tints
        /// only the Block chip's label.
        /// </summary>
        private static readonly Color HeadBack = new Color(0.08235294f, 0.09411765f, 0.11372549f, 1f);
        private static readonly Color TileBack = new Color(0.101960786f, 0.11764706f, 0.14117648f, 1f);
        private static readonly Color ChipBack = new Color(0.11764706f, 0.13333334f, 0.16078432f, 1f);
        private static readonly Color PortraitBack = new Color(0.07450981f, 0.09019608f, 0.10980392f, 1f);
        private static readonly Color BlockRed = new Color(0.9098039f, 0.47058824f, 0.40784314f, 1f);
        private static readonly Color Gold = Ep1Theme.Gold;

        /// <summary>
        /// The info text holds the class and school line plus an optional club line; the level text
        /// sits in a badge rect that SetInfo shows or hides through its parent.
        /// </summary>
        private Text infoText, levelText;

        // Section labels over the two chip groups; LayoutButtons moves them along with their groups.
        private Text socialLabel, fightLabel;

        /// <summary>
        /// Layout numbers in design units; LayoutButtons multiplies them by Scale when it writes
        /// positions and sizes.
        /// </summary>
        private static class Design
        {
            public const float Width = 380f, Height = 452f, Pad = 12f;
            public const float HeadH = 92f, Portrait = 80f;
            public const float TileH = 74f, TileGap = 8f;
            public const float ChipH = 34f, ChipGap = 8f;
            public const float LabelH = 22f;
            /// <summary>
            /// Columns per chip group; with three columns the fourth visible chip starts a new row.
            /// </summary>
            public const int ChipCols = 3;
            /// <summary>
            /// Width, height and gap of the grid used at build time; LayoutButtons later reuses
            /// ButtonH and ButtonGap for chip rows but works out chip width itself.
            /// </summary>
            public const float ButtonW = 112f, ButtonH = 34f, ButtonGap = 8f;
            public const float ColX = 12f;
        }

        /// <summary>The tile actions: invite, whisper, trade and refer.</summary>
        private RectTransform[] primary;
        /// Social chips.
        private RectTransform[] social;
        /// Fight chips.
        private RectTransform[] fight;

        private Text nameText;
        /// <summary>
        /// One handle per action. BuildContent creates them all, and the Show paths toggle them
        /// before LayoutButtons positions the visible ones.
        /// </summary>
        private RectTransform inviteButton, tradeButton, clubInviteButton, stallButton, duelButton,
                              partyDuelButton, clubDuelButton, clubBattleButton, allianceButton, allianceBattleButton,
                              passengerButton;

        /// <summary>
        /// The passenger action stays hidden.
        /// </summary>
        private const bool PassengersEnabled = false;

        private RectTransform referButton;
        private RectTransform gchatButton, whisperButton, addFriendButton, blockButton;
        /// All action buttons in order.
        private RectTransform[] buttonOrder;

        /// <summary>
        /// Character number of the current target; zero marks a target opened by name only, which
        /// the refer action checks.
        /// </summary>
        private int chaNum;

        /// <summary>Gets the title text shown by the dialog header.</summary>
        protected override string Title
        {
            // The header text is looked up in the game word table under a fixed key.
            get { return RanGameWord.Get("PARTY_NAME_STATIC"); }
        }

        /// <summary>Gets the window size.</summary>
        protected override Vector2 ClientSize
        {
            get { return new Vector2(Design.Width, Design.Height); }
        }

        /// <summary><see cref="RanAtlasWindow.HeightFraction"/> for the tiles and both chip groups.</summary>
        protected override float HeightFraction { get { return 0.86f; } }

        /// <summary>
        /// The window cannot be dragged.
        /// </summary>
        protected override bool IsDraggable
        {
            get { return false; }
        }

        /// <summary>
        /// Uses the jade chrome, re-skinned into the glass panel by <see cref="StyleGlassChrome"/>.
        /// </summary>
        protected override bool JadeChrome { get { return true; } }

        /// <summary>
        /// Hands a duel request of the kind passed by the button (1, 2 or 3 from Duel, PartyDuel
        /// and ClubDuel) to the HUD's duel-invite prompt, together with the target's number and
        /// name.
        /// </summary>
        private void AskDuel(int type)
        {
            RanDuelInviteWindow prompt = RanHudWindows.Instance != null ? RanHudWindows.Instance.DuelInvite : null;
            if (prompt != null) { prompt.ShowRequest(type, chaNum, chaName); return; }
            // Without a HUD or prompt, the request goes straight out with the target number.
            RanUnityClient.World.RanPvpClient.SendConfrontRequest(type, chaNum);
        }

        /// <summary>
        /// Builds the player-tap action content: the head card with portrait, level badge, name and info,
        /// the section labels and every action button.
        /// </summary>
        protected override void BuildContent()
        {
            StyleGlassChrome();
            // The head card spans the full width at the top and ignores raycasts, so it never
            // takes a tap meant for the controls drawn over it.
            var head = Place(Body, "Head", new Vector4(0, 0, Design.Width, Design.HeadH)).gameObject.AddComponent<Image>();
            head.color = HeadBack;
            RanGlass.Round(head, 12 * Scale);
            head.raycastTarget = false;

            // The portrait frame is rounded with a radius of half its 80-unit side, and the
            // RectMask2D clips the preview layer to the portrait's rectangle.
            var portraitView = Place(Body, "Portrait", new Vector4(6, 6, Design.Portrait, Design.Portrait));
            var portraitFrame = portraitView.gameObject.AddComponent<Image>();
            portraitFrame.color = PortraitBack;
            RanGlass.Round(portraitFrame, (Design.Portrait / 2) * Scale);
            portraitFrame.raycastTarget = false;
            portraitView.gameObject.AddComponent<RectMask2D>();
            var previewLayer = Place(portraitView, "PortraitView", new Vector4(0, 0, Design.Portrait, Design.Portrait));
            previewImage = previewLayer.gameObject.AddComponent<RawImage>();
            previewImage.raycastTarget = false;
            previewImage.color = Color.white;
            // The head-shot renderer draws into previewImage; ApplyLook later feeds it a look.
            preview = RanInventoryPreview3D.CreateHeadShot(previewImage, 1f);
            // The hint overlay shares the portrait rectangle, inset 4 units each side, and starts
            // hidden; NoPortrait shows it in place of the preview.
            previewHint = TextAt(portraitView, "PortraitHint", new Vector4(4, 0, Design.Portrait - 8, Design.Portrait),
                                 Tr.T("ไม่ได้อยู่ในสายตา"), TextAnchor.MiddleCenter, RanGlass.Muted);
            previewHint.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(10 * Scale));
            WrapInside(previewHint, 1);
            previewHint.gameObject.SetActive(false);

            // The level badge overlaps the lower-left of the portrait (y 66 to 86, against the
            // portrait's 6 to 86). SetInfo toggles this whole rect through levelText's parent.
            var levelRect = Place(Body, "Level", new Vector4(4, 66, 50, 20));
            var levelBg   = levelRect.gameObject.AddComponent<Image>();
            levelBg.color = new Color(0.09411765f, 0.1882353f, 0.18039216f, 1f);
            RanGlass.Round(levelBg, 10 * Scale);
            levelBg.raycastTarget = false;
            levelText = TextAt(levelRect, "T", new Vector4(0, 0, 50, 20), string.Empty, TextAnchor.MiddleCenter, RanGlass.Mint);
            levelText.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(11 * Scale));
            levelText.fontStyle = FontStyle.Bold;

            // Name and info start 18 units right of the 80-unit portrait, at x 98, and stop 10
            // units short of the right edge, so each is 380 - 98 - 10 = 272 units wide.
            float textX = Design.Portrait + 18f;
            nameText = TextAt(Body, "Name", new Vector4(textX, 12, Design.Width - textX - 10f, 28), string.Empty, TextAnchor.MiddleLeft, RanGlass.Ink);
            nameText.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(17 * Scale));
            nameText.fontStyle = FontStyle.Bold;
            WrapInside(nameText, 1);

            infoText = TextAt(Body, "Info", new Vector4(textX, 42, Design.Width - textX - 10f, 22), string.Empty,
                              TextAnchor.UpperLeft, RanGlass.Muted);
            infoText.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(12 * Scale));
            WrapInside(infoText, 2);   // clan tag may add a second line below class · school

            // Section labels are placed in LayoutButtons, above whichever buttons of their group are visible.
            socialLabel = TextAt(Body, "SocialLabel", new Vector4(2f, 0, 200, 22), Tr.T("สังคม"),
                                 TextAnchor.MiddleLeft, RanGlass.Muted);
            socialLabel.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(12 * Scale));
            fightLabel = TextAt(Body, "FightLabel", new Vector4(2f, 0, 200, 22), Tr.T("ต่อสู้"),
                                TextAnchor.MiddleLeft, RanGlass.Muted);
            fightLabel.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(12 * Scale));

            // Adapter that gives RectButton a four-argument label maker with fixed left alignment.
            Func<RectTransform, string, Vector4, string, Text> buttonText =
                (parent, name, rect, text) => TextAt(parent, name, rect, text, TextAnchor.MiddleLeft, null);

            // Buttons are first set on a grid of 112-unit columns. Here row is 452 - 12 - 34 =
            // 406, and each following row value is 42 smaller (364, 322, 280, 238). Both Show
            // paths run LayoutButtons before Show, which replaces these positions.
            float x = Design.ColX;
            const float row = Design.Height - 12f - Design.ButtonH;
            // Every handler reads chaNum and chaName at click time, so it acts on whoever was last
            // shown, and it hides the window after acting.
            inviteButton = RanPartyWindowParts.RectButton(Place, Scale, buttonText, Body, "Invite", new Vector4(x, row, Design.ButtonW, Design.ButtonH),
                                                          Tr.T("ชวนตี้"), Color.white,
                                                          () => { RanPartyClient.Invite(chaNum, chaName); Hide(); });
            x += Design.ButtonW + Design.ButtonGap;
            tradeButton = RanPartyWindowParts.RectButton(Place, Scale, buttonText, Body, "Trade", new Vector4(x, row, Design.ButtonW, Design.ButtonH),
                                                         RanGameWord.Get("TRADE_NAME_STATIC"), Color.white,
                                                         () => { RanTradeClient.Request(chaNum); Hide(); });
            x += Design.ButtonW + Design.ButtonGap;
            // Whisper works by submitting a chat command built from the target's name; with no
            // chat manager nothing is sent, but the window still hides.
            whisperButton = RanPartyWindowParts.RectButton(Place, Scale, buttonText, Body, "Whisper", new Vector4(x, row, Design.ButtonW, Design.ButtonH),
                                                           RanPartyWindowParts.Whisper, Color.white,
                                                           () => { RanChatManager.Instance?.Submit("/w " + chaName); Hide(); });
            const float row2 = row - Design.ButtonH - Design.ButtonGap;
            x = Design.ColX;
            addFriendButton = RanPartyWindowParts.RectButton(Place, Scale, buttonText, Body, "AddFriend",
                                                            new Vector4(x, row2, Design.ButtonW, Design.ButtonH), (RanGameWord.GetOrNull("MODERN_FRIEND_WINDOW_BUTTON") ?? Tr.T("เพิ่มเพื่อน")), Color.white,
                                                            () => { RanFriendClient.Add(chaName); Hide(); });
            x += Design.ButtonW + Design.ButtonGap;
            blockButton = RanPartyWindowParts.RectButton(Place, Scale, buttonText, Body, "Block",
                                                         new Vector4(x, row2, Design.ButtonW, Design.ButtonH), (RanGameWord.GetOrNull("MODERN_FRIEND_WINDOW_BUTTON", 2) ?? Tr.T("บล็อก")), Color.white,
                                                         () => { RanFriendClient.Block(chaName, true); Hide(); });
            x += Design.ButtonW + Design.ButtonGap;
            clubInviteButton = RanPartyWindowParts.RectButton(Place, Scale, buttonText, Body, "ClubInvite", new Vector4(x, row2, Design.ButtonW, Design.ButtonH),
                                                              Tr.T("ชวนเข้าคลับ"), Color.white,
                                                              () => { RanClubClient.InviteMember(chaNum, chaName); Hide(); });
            var row3 = row2 - Design.ButtonH - Design.ButtonGap;
            x = Design.ColX;
            stallButton = RanPartyWindowParts.RectButton(Place, Scale, buttonText, Body, "Stall", new Vector4(x, row3, Design.ButtonW, Design.ButtonH),
                                                         Tr.T("ร้านค้า"), Color.white,
                                                         () => { RanUnityClient.World.RanMarketClient.RequestStall(chaNum); Hide(); });
            x += Design.ButtonW + Design.ButtonGap;
            duelButton = RanPartyWindowParts.RectButton(Place, Scale, buttonText, Body, "Duel", new Vector4(x, row3, Design.ButtonW, Design.ButtonH),
                                                        Tr.T("ท้าดวล"), Color.white,
                                                        () => { AskDuel(1); Hide(); });
            x += Design.ButtonW + Design.ButtonGap;
            // When the character-info window is enabled, refer uses it by number, or by name for a
            // name-only target. Otherwise a refer request goes out only when the number is known,
            // so a name-only target just closes the window.
            referButton = RanPartyWindowParts.RectButton(Place, Scale, buttonText, Body, "Refer", new Vector4(x, row3, Design.ButtonW, Design.ButtonH),
                                                         Tr.T("ดูข้อมูล"), Color.white,
                                                         () => { if (Ep7CharInfoViewWindow.Enabled) { if (chaNum != 0) Ep7CharInfoViewWindow.RequestGaea(chaNum); else Ep7CharInfoViewWindow.RequestName(chaName); }
                                                                 else if (chaNum != 0) WorldNet.Instance?.SendReferChar(chaNum); Hide(); });
            var row4 = row3 - Design.ButtonH - Design.ButtonGap;
            x = Design.ColX;
            gchatButton = RanPartyWindowParts.RectButton(Place, Scale, buttonText, Body, "GChat", new Vector4(x, row4, Design.ButtonW, Design.ButtonH),
                                                         Tr.T("ชวนเข้าห้อง"), Color.white,
                                                         () => { RanGroupChatClient.Invite(chaNum); Hide(); });
            var row5 = row4 - Design.ButtonH - Design.ButtonGap;
            x = Design.ColX;
            clubBattleButton = RanPartyWindowParts.RectButton(Place, Scale, buttonText, Body, "ClubBattle", new Vector4(x, row5, Design.ButtonW, Design.ButtonH),
                                                              Tr.T("คลับแบทเทิล"), Color.white,
                                                              () => {
                                                                  // Declaring needs the target's club; with a zero
                                                                  // club id the button only hides the window.
                                                                  var tag = RanClubClient.TagOf(chaNum);
                                                                  if (tag.clubId != 0) RanHudWindows.Instance?.ClubBattleDeclare.ShowDeclare(tag.clubId, tag.name);
                                                                  Hide();
                                                              });
            x += Design.ButtonW + Design.ButtonGap;
            allianceButton = RanPartyWindowParts.RectButton(Place, Scale, buttonText, Body, "Alliance", new Vector4(x, row5, Design.ButtonW, Design.ButtonH),
                                                            Tr.T("ชวนเป็นพันธมิตร"), Color.white,
                                                            () => { RanClubClient.AllianceReq(chaNum); Hide(); });
            // Built at the same spot as ClubBattle; LayoutButtons moves it into the fight group
            // anyway.
            allianceBattleButton = RanPartyWindowParts.RectButton(Place, Scale, buttonText, Body, "AllianceBattle", new Vector4(Design.ColX, row5, Design.ButtonW, Design.ButtonH),
                                                                  Tr.T("ศึกพันธมิตร"), Color.white,
                                                                  () => {
                                                                      // Opens the declare dialog with the tapped number
                                                                      // and the name from that player's club tag.
                                                                      var target = RanClubClient.TagOf(chaNum);
                                                                      RanUnityClient.Ep1.Ep7AllianceBattleWindow.OpenDeclare(chaNum, target.name); Hide();
                                                                  });
            x = Design.ColX + Design.ButtonW + Design.ButtonGap;
            partyDuelButton = RanPartyWindowParts.RectButton(Place, Scale, buttonText, Body, "PartyDuel", new Vector4(x, row4, Design.ButtonW, Design.ButtonH),
                                                             Tr.T("ดวลปาร์ตี้"), Color.white,
                                                             () => { AskDuel(2); Hide(); });
            x += Design.ButtonW + Design.ButtonGap;
            clubDuelButton = RanPartyWindowParts.RectButton(Place, Scale, buttonText, Body, "ClubDuel", new Vector4(x, row4, Design.ButtonW, Design.ButtonH),
                                                            Tr.T("ดวลสโมสร"), Color.white,
                                                            () => { AskDuel(3); Hide(); });
            // x is still 252 from the club duel column, so Passenger shares row5's third column;
            // both Show paths keep it hidden.
            passengerButton = RanPartyWindowParts.RectButton(Place, Scale, buttonText, Body, "Passenger", new Vector4(x, row5, Design.ButtonW, Design.ButtonH),
                                                             Tr.Pick("ชวนซ้อนท้าย", "Offer a ride"), Color.white,
                                                             () => { RanUnityClient.Ep1.Ep1Vehicle.InvitePassenger(chaNum); Hide(); });
            // Every action button in one array; the tile and chip groups below split the same
            // buttons, and Block is styled separately.
            buttonOrder = new RectTransform[] { inviteButton, tradeButton, whisperButton, referButton, addFriendButton, blockButton, gchatButton, clubInviteButton, stallButton, duelButton, partyDuelButton, clubDuelButton, clubBattleButton, allianceBattleButton, allianceButton, passengerButton };
            // Tile order is invite, whisper, trade, refer. tileIcons pairs with it index by index,
            // so the two arrays must keep the same length and order.
            primary = new RectTransform[] { inviteButton, whisperButton, tradeButton, referButton };
            // Group membership, not build position, decides where LayoutButtons puts each chip.
            social = new RectTransform[] { addFriendButton, clubInviteButton, gchatButton, stallButton, allianceButton, passengerButton };
            fight = new RectTransform[] { duelButton, partyDuelButton, clubDuelButton, clubBattleButton, allianceBattleButton };

            string[] tileIcons = { "party", "mail", "stall", "status" };
            for (int i = 0; i < primary.Length; i++) StyleTile(primary[i], tileIcons[i]);
            foreach (var b in social) StyleChip(b, false);
            foreach (var b in fight) StyleChip(b, false);
            StyleChip(blockButton, true);   // Block is destructive; danger-tinted
        }

        /// <summary>
        /// A tile: dark round surface, an icon up top, and its label pinned along the bottom
        /// instead of <see cref="RanHudButton"/>'s centre. Invite, whisper, trade and refer use this shape.
        /// </summary>
        private void StyleTile(RectTransform b, string icon)
        {
            if (b == null) return;
            var img = b.GetComponent<Image>();
            var btn = b.GetComponent<RanHudButton>();
            // A RanHudButton owns its face colour, so the fill goes through SetFaceColor; a plain
            // Image is tinted directly.
            if (img != null) { RanGlass.Round(img, 12 * Scale); if (btn != null) btn.SetFaceColor(TileBack); else img.color = TileBack; }
            var label = b.Find("Label")?.GetComponent<Text>();
            if (label != null)
            {
                label.color = RanGlass.Ink; label.fontStyle = FontStyle.Normal; label.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(12 * Scale));
                label.alignment = TextAnchor.LowerCenter;
                var lr = label.rectTransform;
                // The label stretches along the bottom edge, pivoted on the bottom, lifted 6 units
                // and 24 units tall. Because its anchors differ, Put in LayoutButtons leaves its
                // size to the stretch.
                lr.anchorMin = new Vector2(0, 0); lr.anchorMax = new Vector2(1, 0); lr.pivot = new Vector2(0.5f, 0f);
                lr.anchoredPosition = new Vector2(0, 6f * Scale); lr.sizeDelta = new Vector2(0, 24 * Scale);
            }
            // The icon is added only when the menu icon set returns a sprite for the key;
            // otherwise the tile shows just its label.
            var spr = RanMenuIcons.Get(icon);
            if (spr != null)
            {
                var iconRect = new GameObject("Icon", typeof(RectTransform), typeof(Image)).GetComponent<RectTransform>();
                iconRect.SetParent(b, false);
                // The icon hangs from the top centre, 10 units down, 30 by 30 scaled, and ignores
                // raycasts so the tap reaches the button.
                iconRect.anchorMin = iconRect.anchorMax = new Vector2(0.5f, 1f); iconRect.pivot = new Vector2(0.5f, 1f);
                iconRect.anchoredPosition = new Vector2(0, -10f * Scale); iconRect.sizeDelta = new Vector2(30, 30) * Scale;
                var im = iconRect.GetComponent<Image>();
                im.sprite = spr; im.preserveAspect = true; im.raycastTarget = false; im.color = RanGlass.MintBar;
            }
        }

        /// <summary>Grid chips: a rounded filled surface with a centred label. Block stays unfilled with a
        /// bold red right-aligned label because it is destructive.</summary>
        private void StyleChip(RectTransform b, bool danger)
        {
            if (b == null) return;
            var img = b.GetComponent<Image>();
            var btn = b.GetComponent<RanHudButton>();
            // Danger chips get a fully transparent fill, leaving only the red label visible.
            var fill = danger ? new Color(0f, 0f, 0f, 0f) : ChipBack;
            // A radius of half the 34-unit chip height (17 units) rounds the chip ends into a pill
            // shape.
            if (img != null) { RanGlass.Round(img, (Design.ChipH / 2) * Scale); if (btn != null) btn.SetFaceColor(fill); else img.color = fill; }
            var label = b.Find("Label")?.GetComponent<Text>();
            if (label != null)
            {
                label.color = danger ? BlockRed : RanGlass.Ink; label.fontStyle = danger ? FontStyle.Bold : FontStyle.Normal; label.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(12 * Scale));
                label.alignment = danger ? TextAnchor.MiddleRight : TextAnchor.MiddleCenter;
            }
        }

        /// <summary>
        /// Re-skins the atlas dialog chrome (frame, title bar, title and close button) into the glass panel.
        /// </summary>
        private void StyleGlassChrome()
        {
            // Nothing is styled when the base window has no chrome frame.
            var chrome = ChromeFrame;
            if (chrome == null) return;
            var frame = chrome.GetComponent<Outline>();
            // The Outline is removed so the rounded glass panel has no square border.
            if (frame != null) UnityEngine.Object.Destroy(frame);
            // The glass panel replaces the frame look and stays a raycast target, so the panel
            // itself receives raycasts.
            RanGlass.Panel(chrome.gameObject, 16 * Scale, WindowGlass).raycastTarget = true;
            var titleBar = chrome.Find("TitleBar");
            // The title bar is made fully transparent so the glass shows through.
            if (titleBar != null) { var tb = titleBar.GetComponent<Image>(); if (tb != null) tb.color = new Color(0, 0, 0, 0); }
            var title = chrome.Find("TitleDragHandle");
            var titleText = title != null ? title.GetComponentInChildren<Text>(true) : null;
            if (titleText != null) { titleText.color = RanGlass.Ink; titleText.fontStyle = FontStyle.Normal; }
            var close = chrome.Find("Close") as RectTransform;
            if (close != null)
            {
                var label = close.GetComponentInChildren<Text>(true);
                // The close glyph's font size follows the button: 46 percent of its height, so a
                // 30-unit close gets 14 (13.8 rounded).
                if (label != null) { label.color = RanGlass.Muted; label.fontStyle = FontStyle.Normal; label.fontSize = Mathf.RoundToInt(close.sizeDelta.y * 0.46f); }
                // Dark filled pip behind the close glyph.
                var back = new GameObject("Disc", typeof(RectTransform), typeof(Image));
                back.transform.SetParent(close, false);
                // Unity UI draws earlier siblings first, which puts the disc behind the close
                // glyph.
                back.transform.SetAsFirstSibling();
                var disc = (RectTransform)back.transform;
                disc.anchorMin = disc.anchorMax = new Vector2(0.5f, 0.5f);
                // The disc is 62 percent of the close height, and a radius of half that makes it
                // round.
                float pip = close.sizeDelta.y * 0.62f;
                disc.sizeDelta = new Vector2(pip, pip);
                RanGlass.Panel(back, pip * 0.5f, new Color(0.13333334f, 0.15294118f, 0.18039216f, 1f));
            }
        }

        /// <summary>
        /// Fills the info line and level badge for a rendered player; a null player clears the text
        /// and hides the badge.
        /// </summary>
        private void SetInfo(RemotePlayer p)
        {
            if (infoText == null) return;
            if (p == null) { infoText.text = string.Empty; if (levelText != null) levelText.transform.parent.gameObject.SetActive(false); return; }
            // A negative class index gives no class text.
            string azCls = p.ClassIndex >= 0 ? RanCharClassWord.Full(p.ClassIndex) : string.Empty;
            string schoolName = RanGameWord.GetOrNull("ACADEMY_NAME", p.School) ?? string.Empty;
            // The separator appears only when both parts exist. Class and school give "class ·
            // school", one alone gives just that part, and neither gives an empty line.
            string row2 = azCls.Length > 0 && schoolName.Length > 0 ? azCls + " · " + schoolName : azCls + schoolName;
            // The club line is looked up by the stored chaNum, so ShowFor must set chaNum before
            // calling this.
            var clubTag = RanClubClient.TagOf(chaNum);
            if (clubTag.clubId != 0 && !string.IsNullOrEmpty(clubTag.name))
                row2 += "\n" + Tr.F("คลับ: {0}", clubTag.name);
            infoText.text = row2;
            if (levelText != null)
            {
                // The badge is hidden for level 0 or below; its text is set either way.
                levelText.transform.parent.gameObject.SetActive(p.Level > 0);
                levelText.text = "Lv." + p.Level;
            }
        }

        /// <summary>
        /// Lays out the visible tiles in one row under the head card, then each chip group under its section
        /// label in three columns; a visible Block chip goes to the right edge below them, clamped to the bottom row.
        /// </summary>
        private void LayoutButtons()
        {
            // There is nothing to lay out before BuildContent has filled the groups.
            if (primary == null) return;
            float cw = Design.Width;
            float bw;
            // Layout runs downward in design units, starting 12 below the 92-unit head card at y =
            // 104; each placement pushes y further down.
            float y = Design.HeadH + 12f;
            // Writes a design-unit rect scaled by Scale, with g as a downward offset, hence the
            // negated y.
            void Put(RectTransform b, float x, float g, float w, float h)
            {
                b.anchoredPosition = new Vector2(x * Scale, -g * Scale);
                b.sizeDelta = new Vector2(w * Scale, h * Scale);
                // RanHudButton sizes its label with the button, so resize that too.
                var lab = b.Find("Label")?.GetComponent<Text>();
                // Only labels anchored to a single point are resized; tile labels stretched by
                // StyleTile already follow the button.
                if (lab != null && lab.rectTransform.anchorMin == lab.rectTransform.anchorMax) lab.rectTransform.sizeDelta = new Vector2(w * Scale, h * Scale);
            }
            // Visibility is read from activeSelf, so the Show paths must toggle buttons before
            // this runs.
            var primaryVisible = primary.Where(b => b != null && b.gameObject.activeSelf).ToList();
            // Shows the label only when its group has a visible button, then places those buttons
            // row by row in ChipCols columns and moves y past them.
            void Section(Text label, RectTransform[] group)
            {
                var buttons = group.Where(b => b != null && b.gameObject.activeSelf).ToList();
                label.gameObject.SetActive(buttons.Count > 0);
                if (buttons.Count == 0) return;
                // The label sits at the current y, and its chips start 26 units lower.
                label.rectTransform.anchoredPosition = new Vector2(2f * Scale, -y * Scale);
                y += 26f;
                for (int i = 0; i < buttons.Count; i++)
                {
                    // For example, the fifth visible chip (i = 4) lands in column 1, row 1.
                    int col = i % Design.ChipCols, row = i / Design.ChipCols;
                    Put(buttons[i], col * (bw + Design.ChipGap),
                        y + row * (Design.ButtonH + Design.ButtonGap),
                        bw, Design.ButtonH);
                }
                // Rounds up: 4 chips make (4 + 2) / 3 = 2 rows, and y then advances 2 * 42 + 6 =
                // 90.
                int rows = (buttons.Count + Design.ChipCols - 1) / Design.ChipCols;
                y += rows * (Design.ButtonH + Design.ButtonGap) + 6f;
            }
            if (primaryVisible.Count > 0)
            {
                // Tile width always assumes four slots, (380 - 24) / 4 = 89, so fewer visible
                // tiles leave the right end of the row empty instead of widening.
                float gap = Design.TileGap, tw = (cw - gap * 3f) / 4f;
                for (int i = 0; i < primaryVisible.Count; i++) Put(primaryVisible[i], i * (tw + gap), y, tw, Design.TileH);
                // After the tiles, y is 104 + 74 + 12 = 190.
                y += Design.TileH + 12f;
            }
            // Chip width splits the full 380 into three columns with two 8-unit gaps, (380 - 16) /
            // 3 ≈ 121.3. It must be set before Section runs, since Section reads it.
            bw = (cw - (Design.ButtonGap * 2f)) / Design.ChipCols;
            // Social goes first and fight below it, each pushing y further down.
            Section(socialLabel, social);
            Section(fightLabel, fight);
            // Block is pinned 120 units wide against the right edge under the groups. Its offset
            // is clamped to 418 (452 - 34) so it stays within the window height.
            if (blockButton != null && blockButton.gameObject.activeSelf)
                Put(blockButton, cw - 120f, Mathf.Min(y, Design.Height - Design.ButtonH), 120f, Design.ButtonH);
        }

        /// <summary>
        /// Shows the actions for a target known only by name, e.g. clicked in chat or a roster. A rendered
        /// player with that name gets the full menu instead.
        /// </summary>
        public void ShowForName(string name)
        {
            // Blank names and the local player's own name are ignored.
            if (string.IsNullOrEmpty(name) || name == GameSession.Name) return;
            // A rendered player found under that name switches to the full ShowFor menu.
            var hit = RemotePlayerManager.Instance?.FindByName(name);
            var rp = hit != null ? hit.GetComponentInParent<RemotePlayer>() : null;
            if (rp != null) { ShowFor(rp.ChaNum); return; }
            // A zero number marks a name-only target; the refer handler and the portrait lookup
            // then go by chaName.
            chaNum = 0;
            chaName = name;
            nameText.text = RanCharName.Display(name);
            // A null player makes ShowPortrait use the look cache or a server request keyed by
            // chaName, which is why chaName is set first.
            ShowPortrait(null);
            SetInfo(null);
            // Every action that needs a number or in-world context is hidden. Whisper, add-friend
            // and block are not touched here and keep whatever state they already had.
            inviteButton.gameObject.SetActive(false);
            tradeButton.gameObject.SetActive(false);
            if (clubInviteButton != null) clubInviteButton.gameObject.SetActive(false);
            if (stallButton != null) stallButton.gameObject.SetActive(false);
            if (duelButton != null) duelButton.gameObject.SetActive(false);
            if (partyDuelButton != null) partyDuelButton.gameObject.SetActive(false);
            if (clubDuelButton != null) clubDuelButton.gameObject.SetActive(false);
            if (clubBattleButton != null) clubBattleButton.gameObject.SetActive(false);
            if (allianceBattleButton != null) allianceBattleButton.gameObject.SetActive(false);
            if (allianceButton != null) allianceButton.gameObject.SetActive(false);
            // Refer stays only when the character-info window is enabled, since that is the path
            // that can look up by name.
            if (referButton != null) referButton.gameObject.SetActive(Ep7CharInfoViewWindow.Enabled);
            if (gchatButton != null) gchatButton.gameObject.SetActive(false);
            if (passengerButton != null) passengerButton.gameObject.SetActive(false);
            LayoutButtons();
            Show();
        }

        /// <summary>
        /// Target name, empty until a Show path sets it; look requests, cache lookups and
        /// OnCharLook all key on it.
        /// </summary>
        private string chaName = string.Empty;
        // Looks received per character name, so reopening a recently tapped player paints the portrait at once.
        private readonly Dictionary<string, RemotePlayer.Look> lookCache = new Dictionary<string, RemotePlayer.Look>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Paints a look into the portrait and clears any pending look request.
        /// </summary>
        private void ApplyLook(RemotePlayer.Look k)
        {
            // The pending timeout is cleared before the preview check, so Update cannot later
            // overwrite an applied look with the hint.
            lookDeadline = 0f;
            if (preview == null) return;
            // Shows the preview and hides the hint, undoing any earlier NoPortrait.
            if (previewImage != null) previewImage.gameObject.SetActive(true);
            if (previewHint != null) previewHint.gameObject.SetActive(false);
            preview.SetAppearance(k.Sex, k.ClassIndex, k.Face, k.Hair, k.WeaponMid, k.UpperMid, k.LowerMid, k.FootMid,
                                  k.HairColor, k.UpperSid, k.LowerSid, k.FootSid, k.WeaponSid, k.HeadMid, k.HeadSid,
                                  k.HandMid, k.HandSid);
        }

        /// <summary>
        /// Hides the preview and shows the given hint in its place; without a hint text object only
        /// the hiding happens.
        /// </summary>
        private void NoPortrait(string hint)
        {
            if (previewImage != null) previewImage.gameObject.SetActive(false);
            if (previewHint == null) return;
            previewHint.text = hint;
            previewHint.gameObject.SetActive(true);
        }

        /// <summary>
        /// A rendered remote player paints at once; a name-only target uses a cached look, or else asks the
        /// server for it and shows a loading hint until the answer or the timeout.
        /// </summary>
        private void ShowPortrait(RemotePlayer p)
        {
            // A rendered player carries its own look, so no request is needed.
            if (p != null) { ApplyLook(p.Appearance); return; }
            RemotePlayer.Look cached;
            // The cache ignores case, matching the name comparison in OnCharLook.
            if (lookCache.TryGetValue(chaName, out cached)) { ApplyLook(cached); return; }
            // This first hint shows while the request is pending.
            NoPortrait(Tr.T("กำลังโหลด..."));
            var session = WorldNet.Instance;
            // Without a world session there is no one to ask. The build-time hint replaces the
            // first one, and no deadline is armed.
            if (session == null) { NoPortrait(Tr.T("ไม่ได้อยู่ในสายตา")); return; }
            // The handler is attached once per session instance; a different WorldNet instance
            // gets its own subscription.
            if (!ReferenceEquals(lookHookedOn, session))
            {
                session.CharLookReceived += OnCharLook;
                lookHookedOn = session;
            }
            // Unscaled time keeps the 3-second timeout running even when the game's time scale
            // changes.
            lookDeadline = Time.unscaledTime + 3f;
            session.SendCharLookReq(chaName);
        }

        // The 3D head-shot portrait and its hint text, built in BuildContent.
        private RawImage previewImage;
        private RanInventoryPreview3D preview;
        private Text previewHint;
        /// <summary>
        /// The session the look handler is attached to, compared by reference so the same session
        /// never gets a second subscription.
        /// </summary>
        private WorldNet lookHookedOn;
        // Time by which a pending look request must be answered; zero means nothing is in flight.
        private float lookDeadline;

        /// <summary>
        /// Checks the timeout each frame. Once the deadline passes with no answer it is cleared,
        /// and the hint replaces the portrait only if the window is still open.
        /// </summary>
        private void Update()
        {
            // Zero means no request is pending.
            if (lookDeadline <= 0f || Time.unscaledTime < lookDeadline) return;
            lookDeadline = 0f;
            if (IsOpen) NoPortrait(Tr.T("ไม่ได้อยู่ในสายตา"));
        }

        /// <summary>
        /// Caches every answer by character name and paints it only when it answers the window currently showing,
        /// so opening a second player while the first is still in flight never paints the wrong look.
        /// </summary>
        private void OnCharLook(string name, bool found, RemotePlayer.Look look)
        {
            // Found answers are cached even for names no longer showing, so reopening them paints
            // at once.
            if (found) lookCache[name] = look;
            // A matching answer cancels the timeout even while the window is closed, so a later
            // Update cannot treat it as unanswered.
            if (string.Equals(chaName, name, StringComparison.OrdinalIgnoreCase)) lookDeadline = 0f;
            // When the window is closed or showing a different target, the answer is only cached.
            if (!IsOpen || !string.Equals(chaName, name, StringComparison.OrdinalIgnoreCase)) return;
            if (found) ApplyLook(look);
            else NoPortrait(Tr.T("ไม่ได้อยู่ในสายตา"));
        }

        /// <summary>
        /// Opens the actions for a rendered remote player, showing each action only where the game state allows it.
        /// </summary>
        public void ShowFor(int tappedChaNum)
        {
            // Only rendered players open this menu; an unknown number does nothing.
            var rp = RemotePlayerManager.Instance?.GetPlayer(tappedChaNum);
            if (rp == null) return;
            // Number and name are stored before the portrait and info calls; SetInfo reads chaNum
            // for the club line.
            chaNum = tappedChaNum;
            chaName = rp.DisplayName ?? string.Empty;
            nameText.text = RanCharName.Display(chaName);
            ShowPortrait(rp);
            SetInfo(rp);
            // Refer is always offered for a rendered player, and the group chat invite is always
            // hidden here.
            if (referButton != null) referButton.gameObject.SetActive(true);
            if (gchatButton != null) gchatButton.gameObject.SetActive(false);
            bool inBattleField = RanCtfWarClient.InBattleField;   // global Battle Field: no invites, no trades
            // Enemy means a different school from the local player; it blocks party invites only
            // inside the Battle Field.
            bool enemy = rp.School != GameSession.School;
            // Inviting needs either no party or IsMaster in the current one.
            bool canInvite = !RanPartyClient.InParty || RanPartyClient.IsMaster;
            // For example, as IsMaster inside the Battle Field, a same-school non-member gets the
            // invite and a different-school one does not.
            inviteButton.gameObject.SetActive(canInvite && !RanPartyClient.IsPartyMate(chaNum) && !(inBattleField && enemy));
            // Trade needs no trade already active and no Battle Field.
            tradeButton.gameObject.SetActive(!RanTradeClient.Active && !inBattleField);
            // A club invite needs membership, the authority HasAuth tests, a target outside the
            // club, and no Battle Field.
            if (clubInviteButton != null) clubInviteButton.gameObject.SetActive(RanClubClient.InClub
                && RanClubClient.HasAuth(1u) && !RanClubClient.IsClubMate(chaNum) && !inBattleField);
            // Only players with an open stall offer it.
            if (stallButton != null) stallButton.gameObject.SetActive(RanUnityClient.World.RanMarketClient.StallTitleOf(chaNum) != null);
            // No duels in peace zones, on war maps, while already duelling or in the Battle Field.
            if (duelButton != null) duelButton.gameObject.SetActive(!RanMapCatalog.IsPeaceZone(GameSession.MapId)
                && !RanUnityClient.Ep1.Ep1War.IsWarMap(GameSession.MapId) && RanPvpClient.DuelPartner == 0 && !inBattleField);
            // The same conditions as the single duel above, reused for party and club duels, which
            // also need the local player in a party or club.
            bool friendlyDuel = !RanUnityClient.Ep1.Ep1War.IsWarMap(GameSession.MapId) && !RanMapCatalog.IsPeaceZone(GameSession.MapId)
                             && RanPvpClient.DuelPartner == 0 && !inBattleField;
            if (partyDuelButton != null) partyDuelButton.gameObject.SetActive(friendlyDuel && RanPartyClient.InParty);
            if (clubDuelButton != null) clubDuelButton.gameObject.SetActive(friendlyDuel && RanClubClient.InClub);
            if (clubBattleButton != null)
            {
                var tappedTag = RanClubClient.TagOf(chaNum);
                // Club battle is offered only to a club master, and only against a target in
                // another club with a nonzero id.
                clubBattleButton.gameObject.SetActive(RanClubClient.InClub && RanClubClient.IsMaster
                    && tappedTag.clubId != 0 && tappedTag.clubId != RanClubClient.ClubId && !inBattleField);
            }
            // Eligibility for this target is decided by the alliance battle window, then blocked
            // inside the Battle Field.
            if (allianceBattleButton != null) allianceBattleButton.gameObject.SetActive(
                RanUnityClient.Ep1.Ep7AllianceBattleWindow.CanDeclareOn(chaNum) && !inBattleField);
            if (passengerButton != null) passengerButton.gameObject.SetActive(false);   // passenger action stays hidden
            if (allianceButton != null)
            {
                var targetTag = RanClubClient.TagOf(chaNum);
                // Alliance invites are for a club master whose club leads the alliance or has none yet,
                // towards another club that is not already an ally.
                bool leaderSlot = RanClubClient.AllianceChiefId == 0 || RanClubClient.AllianceChiefId == RanClubClient.ClubId;
                // For example, as master of club 5 with no alliance chief, a target in club 9 that
                // is missing from the alliance list shows the button; a target in club 5 or with
                // no club hides it.
                allianceButton.gameObject.SetActive(RanClubClient.IsMaster && leaderSlot
                    && targetTag.clubId != 0 && targetTag.clubId != RanClubClient.ClubId
                    && !RanClubClient.Alliance.Exists(a => a.ClubId == targetTag.clubId) && !inBattleField);
            }
            // Layout must follow the toggles above, since it packs only active buttons.
            LayoutButtons();
            Show();
        }

    }
}
