/*
 * Runs the client side of a dice odd-or-even mini-game as a single shared window. Server messages
 * come in through Handle, which finds or creates the window and routes each payload to a parser.
 * Each parser copies fields into instance state, sets the hint line and calls Redraw, which
 * rebuilds every label, colour and visibility from that state. Button handlers check the current
 * stage, then send a request and change nothing locally; the screen only updates when the server
 * replies. The one static instance is created lazily on a root canvas and cleared when it is
 * destroyed.
 */
using System;
using System.Collections.Generic;
using RanUnityClient.Assets;
using RanUnityClient.Network;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// Odd-even dice mini-game window.
    ///
    /// Pure presentation: the server rolls the dice, picks the box rewards and
    /// tracks the round. The client only renders the states it is sent and
    /// forwards the player's choices.
    /// </summary>
    public sealed class RanOddEvenWindow : RanAtlasWindow
    {
        /// <summary>
        /// The only live window. ToggleFromMenu and Ensure both reuse it, so menu toggles and
        /// server pushes reach the same object.
        /// </summary>
        private static RanOddEvenWindow instance;

        /// <summary>
        /// Stage codes read from server payloads. Any other stage value greys the guess and bet
        /// buttons and hides the boxes unless a reward has already been revealed.
        /// </summary>
        private const byte StageReady = 0;
        private const byte StageSelect = 1;
        private const byte StageSelectReward = 4;
        /// <summary>
        /// Byte sent as the only payload of a guess request.
        /// </summary>
        private const byte Even = 1;
        private const byte Odd = 2;

        private static readonly Color PanelBack = Ep1Theme.Deep;
        private static readonly Color CardBack = Ep1Theme.Panel;
        private static readonly Color TextOn = Ep1Theme.Light;
        private static readonly Color TextDim = Ep1Theme.Muted;
        private static readonly Color Gold = Ep1Theme.Gold;
        /// <summary>
        /// Good and Bad colour hint and dice text for success or failure; the Btn colours fill
        /// buttons, and grey marks a button as inactive.
        /// </summary>
        private static readonly Color Good = new Color(0.50f, 0.90f, 0.52f);
        private static readonly Color Bad = new Color(1.00f, 0.46f, 0.42f);
        private static readonly Color BtnBlue = new Color(0.22f, 0.42f, 0.66f, 1f);
        private static readonly Color BtnGreen = new Color(0.22f, 0.55f, 0.30f, 1f);
        private static readonly Color BtnRed = new Color(0.55f, 0.26f, 0.24f, 1f);
        private static readonly Color BtnGrey = new Color(0.20f, 0.21f, 0.23f, 1f);

        /// <summary>
        /// Layout in design units. Width and Height are also used as ClientSize, and every
        /// rectangle below is placed inside that 520 by 332 area.
        /// </summary>
        private static class Design
        {
            public const float Width = 520f;
            public const float Height = 332f;
            public const float Pad = 12f;
            public const float BtnH = 46f;
        }

        /// <summary>
        /// Start, Guess, PickReward and Quit are sent by this window; State, Result and Reward are
        /// the only types Handle accepts.
        /// </summary>
        private static class Msg
        {
            public const uint Start = 9806u;
            public const uint State = 9807u;
            public const uint Guess = 9808u;
            public const uint Result = 9809u;
            public const uint PickReward = 9810u;
            public const uint Reward = 9811u;
            public const uint Quit = 9812u;
        }

        /// <summary>
        /// Round state mirrored from the server. It is overwritten by each State, Result or Reward
        /// message and read only by Redraw and the button guards.
        /// </summary>
        private byte stage;
        private int step;
        /// <summary>
        /// Default round count, used until the first State message supplies the real value.
        /// </summary>
        private int maxWin = 4;
        private bool loseReward = true;
        private int requireLevel;
        private long requireMoney;
        private long costMoney;
        /// <summary>
        /// True once a Result has supplied die values. A State at StageSelect clears it, so the
        /// guess prompt replaces the old roll.
        /// </summary>
        private bool haveDice;
        private int die1;
        private int die2;
        /// <summary>
        /// Outcome of the latest guess. It picks the dice colour and decides whether only the first
        /// box can be picked.
        /// </summary>
        private bool lastWin;
        /// <summary>
        /// Set when a Reward arrives. It freezes box picking and switches box labels to item names
        /// until a Result, or a State with another stage, clears it.
        /// </summary>
        private bool boxesRevealed;
        /// <summary>
        /// Index of the box the server opened, or -1 for none. Only the box at this index is drawn
        /// green after the reveal.
        /// </summary>
        private int openedBox = -1;

        /// <summary>
        /// Server preview list of (mid, sid) pairs. Redraw shows at most four entries, even if the
        /// payload carried more.
        /// </summary>
        private readonly List<(int, int)> preview = new List<(int, int)>();
        /// <summary>
        /// Contents of all four boxes, filled only by OnReward.
        /// </summary>
        private readonly (int, int)[] boxes = new (int, int)[4];
        /// <summary>
        /// Pairs currently shown on the preview tiles, copied in Redraw so a tap opens what the
        /// player sees. (0,0) marks a tile that was never filled.
        /// </summary>
        private readonly (int, int)[] previewIds = new (int, int)[4];

        private Text roundText;
        private Text feeText;
        private Text diceText;
        private Text previewText;
        private Text hintText;
        private Image oddFace;
        private Image evenFace;
        private Image betFace;
        private Image quitFace;
        private Text oddLabel;
        private Text evenLabel;
        private Text betLabel;
        private Text quitLabel;
        private readonly Image[] boxFaces = new Image[4];
        private readonly Text[] boxLabels = new Text[4];
        private readonly RectTransform[] previewTiles = new RectTransform[4];
        private readonly Image[] previewIcons = new Image[4];
        private readonly Text[] previewNames = new Text[4];

        protected override string Title { get { return Tr.T("ทายคี่คู่"); } }
        protected override Vector2 ClientSize { get { return new Vector2(Design.Width, Design.Height); } }
        protected override float HeightFraction { get { return 0.78f; } }

        public static void ToggleFromMenu()
        {
            // With no root canvas there is nowhere to build the window, so the menu action does
            // nothing.
            Transform canvas = FindCanvas();
            if (canvas == null) return;
            if (instance == null) instance = Create<RanOddEvenWindow>(canvas);
            if (instance == null) return;
            instance.Toggle();
            // Start is sent only when the toggle leaves the window open, so closing it sends
            // nothing.
            if (instance.IsOpen) Send(Msg.Start, Array.Empty<byte>());
        }

        /// <summary>
        /// A window's parent transform is the Canvas the window manager rides on
        /// (`RanAtlasWindow.Create` is given the canvas), so reuse the live one rather
        /// than re-searching. The search below keeps only the highest-sorted canvas.
        /// </summary>
        private static Transform FindCanvas()
        {
            // Once the window exists, its parent is returned, so the canvas search below runs only
            // before first creation.
            if (instance != null) return instance.transform.parent;

            Canvas[] canvases = UnityEngine.Object.FindObjectsByType<Canvas>(
                UnityEngine.FindObjectsSortMode.None);
            Canvas best = null;
            foreach (Canvas candidate in canvases)
            {
                if (candidate == null || !candidate.isRootCanvas) continue;
                if (best == null || candidate.sortingOrder > best.sortingOrder) best = candidate;
            }
            // Returns null when no root canvas exists; every caller then stops without creating a
            // window.
            return best != null ? best.transform : null;
        }

        private void OnDestroy()
        {
            // Clearing the static reference lets the next menu toggle or server message build a
            // new window instead of using the destroyed one.
            if (instance == this) instance = null;
        }

        /// <summary>
        /// Returns true for the three message types this window consumes, even when no window could
        /// be created and the payload is dropped.
        /// </summary>
        public static bool Handle(uint msgType, byte[] p)
        {
            switch (msgType)
            {
                case Msg.State: Ensure()?.OnState(p); return true;
                case Msg.Result: Ensure()?.OnResult(p); return true;
                case Msg.Reward: Ensure()?.OnReward(p); return true;
                default: return false;
            }
        }

        /// <summary>
        /// Lets a server message create the window before the player has opened it. OnState then
        /// shows it; OnResult and OnReward only update it.
        /// </summary>
        private static RanOddEvenWindow Ensure()
        {
            if (instance != null) return instance;
            Transform canvas = FindCanvas();
            if (canvas == null) return null;
            instance = Create<RanOddEvenWindow>(canvas);
            return instance;
        }

        private void OnState(byte[] p)
        {
            // Layout: reason, stage, step, round count and flag bytes at 0 to 4, an Int32 level at
            // 5, Int64 money amounts at 9 and 17, a preview count at 25, then 4-byte entries from
            // 26. Multi-byte values use the platform byte order of BitConverter.
            if (p == null || p.Length < 26) return;
            byte reason = p[0];
            stage = p[1];
            step = p[2];
            maxWin = p[3];
            loseReward = p[4] != 0;
            requireLevel = BitConverter.ToInt32(p, 5);
            requireMoney = BitConverter.ToInt64(p, 9);
            costMoney = BitConverter.ToInt64(p, 17);
            preview.Clear();
            // The loop stops at the declared count or at the first entry that does not fit
            // entirely in the buffer. With a length of 34 and a count of 5, only entries 0 and 1
            // are read, because entry 1 ends at byte 33.
            int count = p[25];
            for (int i = 0; i < count && 26 + i * 4 + 3 < p.Length; ++i)
                preview.Add((BitConverter.ToUInt16(p, 26 + i * 4), BitConverter.ToUInt16(p, 28 + i * 4)));
            // Leaving the reward stage drops any revealed boxes, so the next reward phase starts
            // with closed boxes.
            if (stage != StageSelectReward) { boxesRevealed = false; openedBox = -1; }
            if (stage == StageSelect) haveDice = false;
            // Reasons 1 to 3 embed the level, money and cost just parsed. Reason 0, or any code
            // not listed, leaves the hint empty.
            hintText.text = reason switch
            {
                1 => Tr.F("ต้องเลเวล {0} ขึ้นไป", requireLevel),
                2 => Tr.F("ต้องมีเงินติดตัวอย่างน้อย {0:N0}", requireMoney),
                3 => Tr.F("เงินไม่พอค่าเล่นรอบนี้ ({0:N0})", costMoney),
                4 => Tr.T("ยังไม่ถึงขั้นตอนนั้น"),
                5 => Tr.T("ชนะครบทุกรอบแล้ว"),
                6 => Tr.T("มินิเกมยังไม่เปิดให้บริการ"),
                _ => string.Empty,
            };
            // Reason 0 is treated as success and shown in gold; every other reason shows in the
            // failure colour.
            hintText.color = reason == 0 ? Gold : Bad;
            // A state push opens the window if it is closed, for example when the round was
            // started from outside the menu.
            if (!IsOpen) Show();
            Redraw();
        }

        private void OnResult(byte[] p)
        {
            // Layout: win flag at 0, the two dice at 1 and 2, the new step at 5 and the new stage
            // at 6.
            if (p == null || p.Length < 7) return;
            lastWin = p[0] != 0;
            RanSoundTable.PlayNamed(lastWin ? "GAMBLING_WIN" : "GAMBLING_LOSE");
            die1 = p[1];
            die2 = p[2];
            haveDice = true;
            step = p[5];
            stage = p[6];
            // A new roll discards any earlier box reveal so the boxes can be picked again.
            boxesRevealed = false;
            openedBox = -1;
            // After a loss, the hint says a consolation box is available only when the server has
            // moved to the reward stage.
            hintText.text = lastWin
                ? Tr.T("ทายถูก! เลือกกล่องรางวัล")
                : (stage == StageSelectReward ? Tr.T("ทายผิด... รับกล่องปลอบใจกล่องที่ 1") : Tr.T("ทายผิด..."));
            hintText.color = lastWin ? Good : Bad;
            Redraw();
        }

        private void OnReward(byte[] p)
        {
            // Needs 23 bytes: flags at 0 and 1, the received item at 2 and 4, step at 6, then four
            // 4-byte box entries at 7, 11, 15 and 19.
            if (p == null || p.Length < 23) return;
            bool inserted = p[0] != 0;
            openedBox = p[1];
            // A zero item id means the opened box was empty. A nonzero id is reported as received
            // or as lost to a full bag, based on the inserted flag.
            int mid = BitConverter.ToUInt16(p, 2);
            int sid = BitConverter.ToUInt16(p, 4);
            step = p[6];
            for (int i = 0; i < 4; ++i)
                boxes[i] = (BitConverter.ToUInt16(p, 7 + i * 4), BitConverter.ToUInt16(p, 9 + i * 4));
            boxesRevealed = true;
            if (mid <= 0) hintText.text = Tr.T("กล่องว่างเปล่า...");
            else if (inserted) hintText.text = Tr.F("ได้รับ {0}!", ItemName(mid, sid));
            else hintText.text = Tr.F("กระเป๋าเต็ม - ไม่ได้รับ {0}", ItemName(mid, sid));
            // Only an actual item that was put in the bag counts as success for the hint colour.
            hintText.color = (mid > 0 && inserted) ? Good : Bad;
            Redraw();
        }

        private static void Send(uint type, byte[] body)
        {
            // Requests are dropped while there is no network manager.
            if (NetworkManager.Instance == null) return;
            NetworkManager.Instance.SendData(PacketHandler.CreatePacket(type, body));
        }

        private void OnPreviewTapped(int index)
        {
            (int mid, int sid) = previewIds[index];
            // (0,0) is the default of previewIds, so a tile that Redraw never filled opens
            // nothing.
            if (mid == 0 && sid == 0) return;
            // Tries the HUD's own item-info panel first, then any existing info window, and as a
            // last resort creates one beside this window.
            RanHudWindows hud = GetComponentInParent<RanHudWindows>()
                                 ?? UnityEngine.Object.FindAnyObjectByType<RanHudWindows>();
            if (hud != null) { hud.ItemInfo.Display(mid, sid, true); return; }
            RanItemInfoWindow info = UnityEngine.Object.FindAnyObjectByType<RanItemInfoWindow>()
                                     ?? Create<RanItemInfoWindow>(transform.parent);
            info.Display(mid, sid, true);
        }

        private static string ItemName(int mid, int sid)
        {
            RanItemTable.Item item = RanItemTable.Get(mid, sid);
            // Unknown items fall back to their ids, so (12,3) is shown as "(12,3)".
            return item == null ? $"({mid},{sid})" : item.Name;
        }

        // ----- layout ---------------------------------------------------------

        protected override void BuildContent()
        {
            // Vector4 rectangles here are x, y, width and height in design units, as the Button
            // helper's use of win.z and win.w shows.
            Image panel = Place(Body, "Back", new Vector4(0, 0, Design.Width, Design.Height)).gameObject.AddComponent<Image>();
            panel.color = PanelBack;
            // The background does not take raycasts, so taps reach the tiles and buttons drawn on
            // top of it.
            panel.raycastTarget = false;

            roundText = TextAt(Body, "Round",
                new Vector4(Design.Pad, 10, 260, 24), string.Empty,
                TextAnchor.MiddleLeft, TextOn);
            // Font sizes scale with the window but never drop below MinFont; at Scale 2 this label
            // is 34.
            roundText.fontSize = UnityEngine.Mathf.Max(MinFont, UnityEngine.Mathf.RoundToInt(17 * Scale));
            roundText.fontStyle = FontStyle.Bold;

            feeText = TextAt(Body, "Fee",
                new Vector4(Design.Pad, 34, Design.Width - Design.Pad * 2, 20), string.Empty,
                TextAnchor.MiddleLeft, Gold);
            feeText.fontSize = UnityEngine.Mathf.Max(MinFont, UnityEngine.Mathf.RoundToInt(13 * Scale));

            // Dice card.
            RectTransform diceCard = Place(Body, "DiceCard", new Vector4(12, 60, 200, 96));
            Image diceBack = diceCard.gameObject.AddComponent<Image>();
            diceBack.color = CardBack;
            diceBack.raycastTarget = false;
            diceText = TextAt(diceCard, "Dice", new Vector4(0, 0, 200, 96),
                "- ?  ? -", TextAnchor.MiddleCenter, TextOn);
            diceText.fontSize = UnityEngine.Mathf.Max(MinFont, UnityEngine.Mathf.RoundToInt(26 * Scale));
            diceText.fontStyle = FontStyle.Bold;

            // Preview strip: up to four reward tiles beside the dice card.
            float px = 12f + 200f + 12f;
            // The preview strip starts at x 224 after the dice card and its gaps, leaving 284
            // units up to the right padding.
            float pwidth = Design.Width - px - 12f;
            previewText = TextAt(Body, "Preview", new Vector4(px, 60, pwidth, 18),
                Tr.T("รางวัลรอบนี้:"), TextAnchor.UpperLeft, TextDim);
            previewText.fontSize = UnityEngine.Mathf.Max(MinFont, UnityEngine.Mathf.RoundToInt(12 * Scale));

            // Tiles are 64 wide here, since (284 - 18) / 4 = 66.5 is capped at 64. That places
            // them at x 224, 294, 364 and 434 with 6-unit gaps.
            float tileWidth = UnityEngine.Mathf.Min(64f, (pwidth - 18f) / 4);
            for (int i = 0; i < 4; ++i)
            {
                // C# for loops share one variable across iterations, so each click handler needs
                // its own copy; otherwise every tile would report index 4.
                int captured = i;
                RectTransform tile = Place(Body, $"PvTile{i}",
                    new Vector4(px + i * (tileWidth + (Design.Pad / 2)), 80, tileWidth, 76));
                Image tileBack = tile.gameObject.AddComponent<Image>();
                tileBack.color = CardBack;
                // The tile background is the raycast target that makes the whole tile tappable.
                // The icon and name below let taps pass through to it.
                tileBack.raycastTarget = true;
                Image icon = Place(tile, "Icon",
                    new Vector4((tileWidth - 44f) * 0.5f, 4, 44f, 44f))
                    .gameObject.AddComponent<Image>();
                icon.preserveAspect = true;
                icon.raycastTarget = false;
                Text name = TextAt(tile, "Name",
                    new Vector4(2, 50, tileWidth - 4, 24), string.Empty,
                    TextAnchor.UpperCenter, TextOn);
                name.fontSize = UnityEngine.Mathf.Max(MinFont, UnityEngine.Mathf.RoundToInt(9 * Scale));
                name.horizontalOverflow = HorizontalWrapMode.Wrap;
                name.verticalOverflow = VerticalWrapMode.Overflow;
                RanHudButton tap = tile.gameObject.AddComponent<RanHudButton>();
                tap.Id = $"oddeven_pv{i}";
                tap.Init(tileBack, null, null);
                tap.Released += () => OnPreviewTapped(captured);
                previewTiles[i] = tile;
                previewIcons[i] = icon;
                previewNames[i] = name;
                // Tiles start hidden; Redraw enables only as many as there are preview entries.
                tile.gameObject.SetActive(false);
            }

            // Reward boxes.
            const float boxWidth = 118f;
            for (int i = 0; i < 4; ++i)
            {
                int captured = i;
                // Four 118-wide boxes with 8-unit gaps sit at x 12, 138, 264 and 390, so the last
                // one ends at 508, the right padding edge.
                float x = Design.Pad + i * (boxWidth + 8f);
                (boxFaces[i], boxLabels[i]) = Button(Body, $"Box{i}",
                    new Vector4(x, 164, boxWidth, 40), Tr.F("กล่อง {0}", i + 1), BtnGrey,
                    () => OnPickBox(captured));
            }

            // Guess buttons on the top row, bet and quit below.
            const float halfWidth = 244f;
            // Rows: guesses from 212 to 258, bet and quit from 266 to 296, and the hint from 304
            // to 326, inside the 332 height.
            float top = 212f;
            (oddFace, oddLabel) = Button(Body, "OddBtn", new Vector4(Design.Pad, top, halfWidth, Design.BtnH),
                                          Tr.T("คี่"), BtnBlue, () => OnGuess(Odd));
            (evenFace, evenLabel) = Button(Body, "EvenBtn",
                new Vector4(Design.Pad + halfWidth + 8f, top, halfWidth, Design.BtnH),
                Tr.T("คู่"), BtnGreen, () => OnGuess(Even));
            top += 54f;
            (betFace, betLabel) = Button(Body, "BetBtn", new Vector4(Design.Pad, top, halfWidth, 30),
                                          Tr.T("วางเดิมพัน"), BtnBlue, OnBet);
            (quitFace, quitLabel) = Button(Body, "QuitBtn",
                new Vector4(Design.Pad + halfWidth + 8f, top, halfWidth, 30),
                Tr.T("เลิกเล่น"), BtnRed, OnQuit);

            hintText = TextAt(Body, "Hint",
                new Vector4(Design.Pad, 304, Design.Width - Design.Pad * 2, 22), string.Empty,
                TextAnchor.MiddleCenter, Gold);
            hintText.fontSize = UnityEngine.Mathf.Max(MinFont, UnityEngine.Mathf.RoundToInt(12 * Scale));

            // The first draw uses the field defaults until a State message arrives.
            Redraw();
        }

        /// <summary>
        /// Builds a coloured, tappable button with a bold centred caption. It returns the face and
        /// label so Redraw can recolour or relabel them later.
        /// </summary>
        private (Image face, Text label) Button(RectTransform parent, string id, Vector4 win,
            string caption, Color colour, System.Action onClick)
        {
            RectTransform rect = Place(parent, id, win);
            Image face = rect.gameObject.AddComponent<Image>();
            face.color = colour;
            face.raycastTarget = true;
            Text label = TextAt(rect, "L", new Vector4(0, 0, win.z, win.w), caption,
                TextAnchor.MiddleCenter, Color.white);
            label.fontSize = UnityEngine.Mathf.Max(MinFont, UnityEngine.Mathf.RoundToInt(16 * Scale));
            label.fontStyle = FontStyle.Bold;
            RanHudButton button = rect.gameObject.AddComponent<RanHudButton>();
            button.Id = $"oddeven_{id}";
            button.Init(face, null, label);
            // The handler runs on release, and each button gets the Id prefixed with "oddeven_".
            button.Released += () => onClick();
            return (face, label);
        }

        private void OnBet()
        {
            // Bet and guess only send requests. The local stage changes only when the server
            // answers with a State or Result.
            if (stage != StageReady) return;
            Send(Msg.Start, Array.Empty<byte>());
        }

        private void OnGuess(byte oddEven)
        {
            if (stage != StageSelect) return;
            Send(Msg.Guess, new byte[] { oddEven });
        }

        private void OnPickBox(int index)
        {
            // Picking is blocked outside the reward stage and after a reveal, so the player cannot
            // pick a second box.
            if (stage != StageSelectReward || boxesRevealed) return;
            // After a loss, only the first box may be opened. Other boxes show a hint locally and
            // send nothing.
            if (!lastWin && index != 0)
            {
                hintText.text = Tr.T("แพ้แล้วเปิดได้เฉพาะกล่องที่ 1");
                hintText.color = Bad;
                return;
            }
            Send(Msg.PickReward, new byte[] { (byte)index });
        }

        private void OnQuit()
        {
            // The window closes right after sending quit, without waiting for any reply.
            Send(Msg.Quit, Array.Empty<byte>());
            Hide();
        }

        private void Redraw()
        {
            // Redraw can run before BuildContent has created the widgets; this check covers that
            // case.
            if (roundText == null) return;
            // The round number is capped at maxWin, so step 3 and step 4 with a maxWin of 4 both
            // read "4 / 4".
            roundText.text = Tr.F("รอบที่ {0} / {1}", UnityEngine.Mathf.Min(step + 1, maxWin), maxWin);
            feeText.text = Tr.F("ค่าเล่นรอบนี้ {0:N0}   (ต้องมีเงินติดตัว {1:N0}, เลเวล {2}+)",
                                costMoney, requireMoney, requireLevel);

            if (haveDice)
            {
                int total = die1 + die2;
                // Parity comes from the sum's low bit: 3 + 4 = 7 is odd, 2 + 4 = 6 is even.
                string parity = (total & 1) != 0 ? Tr.T("คี่") : Tr.T("คู่");
                diceText.text = $"{die1} + {die2} = {total} ({parity})";
                diceText.color = lastWin ? Good : Bad;
            }
            else
            {
                // With no roll yet, a guess prompt appears only in the select stage; otherwise
                // placeholder dice are shown.
                diceText.text = stage == StageSelect ? Tr.T("ทายเลย: คี่ หรือ คู่?") : "- ?  ? -";
                diceText.color = TextOn;
            }

            previewText.text = preview.Count == 0 ? Tr.T("รางวัลรอบนี้: -") : Tr.T("รางวัลรอบนี้ (แตะดูรายละเอียด):");
            // Tiles past the preview count are hidden. Visible ones take a fresh copy of their
            // pair into previewIds for taps.
            for (int i = 0; i < previewTiles.Length; ++i)
            {
                if (previewTiles[i] == null) continue;
                bool has = i < preview.Count;
                previewTiles[i].gameObject.SetActive(has);
                if (!has) continue;
                (int mid, int sid) = preview[i];
                previewIds[i] = (mid, sid);
                // Items missing from the table, or without an icon, hide the icon Image instead of
                // drawing an empty sprite.
                Sprite icon = RanItemTable.Get(mid, sid)?.Icon;
                previewIcons[i].sprite = icon;
                previewIcons[i].enabled = icon != null;
                previewNames[i].text = ItemName(mid, sid);
            }

            // Inactive buttons are only greyed. The handlers enforce the stage themselves.
            bool canGuess = stage == StageSelect;
            oddFace.color = canGuess ? BtnBlue : BtnGrey;
            evenFace.color = canGuess ? BtnGreen : BtnGrey;
            betFace.color = stage == StageReady ? BtnBlue : BtnGrey;
            betLabel.text = stage == StageReady ? Tr.F("วางเดิมพัน ({0:N0})", costMoney) : Tr.T("วางเดิมพัน");

            bool canPick = stage == StageSelectReward && !boxesRevealed;
            for (int i = 0; i < 4; ++i)
            {
                // Boxes are visible during the reward stage and after a reveal, and hidden
                // otherwise.
                boxFaces[i].gameObject.SetActive(stage == StageSelectReward || boxesRevealed);
                if (boxesRevealed)
                {
                    (int bmid, int bsid) = boxes[i];
                    boxLabels[i].text = bmid > 0 ? ItemName(bmid, bsid) : Tr.T("ว่าง");
                    boxLabels[i].fontSize = UnityEngine.Mathf.Max(MinFont, UnityEngine.Mathf.RoundToInt(11 * Scale));
                    // After the reveal, each box shows its content. Only the opened box is green.
                    boxFaces[i].color = (i == openedBox) ? BtnGreen : BtnGrey;
                }
                else
                {
                    boxLabels[i].text = Tr.F("กล่อง {0}", i + 1);
                    boxLabels[i].fontSize = UnityEngine.Mathf.Max(MinFont, UnityEngine.Mathf.RoundToInt(16 * Scale));
                    // Pickable boxes are tinted gold: all four after a win, and only the first
                    // after a loss. Multiplying a Unity Color by 0.75 scales alpha as well as the
                    // colour channels.
                    boxFaces[i].color = (canPick && (lastWin || i == 0)) ? Gold * 0.75f : BtnGrey;
                }
            }
        }
    }
}
