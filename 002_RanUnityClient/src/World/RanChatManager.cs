/*
 * Runs the in-game chat for one scene component, in both directions. Submit parses a typed line
 * (client commands, gesture triggers, the reply symbol and channel symbols) and passes the body to
 * Send. Send applies local checks and the flood limit, rewrites armed item-share chips into
 * outbound markers, and writes the packet through SendPacket. For channels the server does not
 * echo, Send also shows the line locally through AddLine. HandlePacket is subscribed in OnEnable
 * and routes inbound messages: chat lines have their share markers turned into chips and are
 * rendered by AddLine and AppendBody, which neutralise rich-text tags and keep an index-aligned
 * plain copy. The armed shares, the share-item cache and the pending share request are static,
 * while the chat mode, whisper target and flood counters belong to the instance.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using RanUnityClient.Network;
using Hud = RanUnityClient.UI.Hud;

namespace RanUnityClient.World
{
    /// <summary>
    /// RO-style chat: typed lines, symbol prefixes, whisper mode, and
    /// server-relayed broadcast, whispers, GM and announcements.
    /// </summary>
    public class RanChatManager : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake to the most recently awakened manager. The static helpers SendCommandLine
        /// and PrintSystem do nothing while it is null.
        /// </summary>
        public static RanChatManager Instance { get; private set; }

        /// <summary>
        /// The sticky outgoing channel. Send reads it both for the local membership and flood
        /// checks and for the channel field of the packet.
        /// </summary>
        public RanChatType ChatType { get; private set; } = RanChatType.Normal;
        /// <summary>
        /// The current whisper target. It is set by the whisper symbol, the reply symbol or the
        /// whisper tab, and Send refuses private lines while it is empty.
        /// </summary>
        public string WhisperName { get; private set; } = string.Empty;
        /// <summary>
        /// The sender of the latest inbound whisper that carried a name, recorded by
        /// HandleChatLinkFb. The reply symbol and the whisper tab fall back to it.
        /// </summary>
        public string ReplyName { get; private set; } = string.Empty;

        /// <summary>
        /// Marker character wrapping a shared-item chip inside chat text.
        /// Payload grammar:
        ///   \x01ITEM:&lt;shareId&gt;:&lt;display name&gt;\x01   (inbound)
        ///   \x01IREQ:&lt;item guid&gt;\x01   (outbound only)
        /// </summary>
        public const char ShareMark = '\x01';

        /// <summary>Gold color of a shared-item chip.</summary>
        private const string ItemChipHex = "FFD84A";

        /// <summary>RO caps item links at three per chat message.</summary>
        public const int MaxSharesPerMessage = 3;

        /// <summary>Whisper failure reasons sent by the server.</summary>
        public const int PrivateFailNotFound = 0;
        /// <summary>
        /// HandleChatPrivateFail compares the received reason against the literal values 0, 1 and
        /// 2, which match these constants.
        /// </summary>
        public const int PrivateFailBlock = 1;
        public const int PrivateFailGmIgnore = 2;

        /// <summary>Zero-width space placed after '&lt;' so rich text cannot open a tag.</summary>
        public const char RichBreaker = '\u200B';

        /// <summary>Outbound shortcuts of shares the player armed this session,
        /// cleared once the next line is sent (consumed or discarded).
        /// Item = the exact snapshot the chip displays. Bounded by the per-message cap.</summary>
        private static readonly List<(string Shortcut, GameSession.OwnedItem Item)>
            pendingShares = new List<(string, GameSession.OwnedItem)>();

        /// <summary>Item data of every share this session has opened, keyed by
        /// server share id, so a re-opened chip shows instantly without a packet.</summary>
        private static readonly Dictionary<int, GameSession.OwnedItem> shareCache
            = new Dictionary<int, GameSession.OwnedItem>();

        /// <summary>
        /// Start of the current flood window, in realtime seconds. Starting at -100 guarantees that
        /// the first public line opens a fresh window, because now minus -100 is at least 3.
        /// </summary>
        private float paperingStart = -100f;
        /// <summary>
        /// Public lines accepted in the current window. It is reset to zero whenever
        /// PaperingBlocked opens a new window.
        /// </summary>
        private int paperingSent;

        /// <summary>
        /// Overwrites the static unconditionally, so if two managers exist, the one that woke last
        /// becomes Instance.
        /// </summary>
        private void Awake()
        {
            // Must run before any static helper or HUD callback expects a live instance.
            Instance = this;
        }

        private void OnDestroy()
        {
            // Clears the static only if it still points here, so destroying an older duplicate
            // does not unset a newer live manager.
            if (Instance == this)
            {
                Instance = null;
            }
        }

        /// <summary>
        /// Subscribes only to singletons that already exist at enable time. Nothing retries later,
        /// so the HUD and the packet handler must be alive before this component is enabled.
        /// </summary>
        private void OnEnable()
        {
            if (Hud.RanHudMobile.Instance != null)
            {
                Hud.RanHudMobile.Instance.ChatSubmitted += Submit;
                Hud.RanHudMobile.Instance.ChatTabPicked += OnTabPicked;
            }

            if (PacketHandler.Instance != null)
            {
                PacketHandler.Instance.OnPacketReceived += HandlePacket;
            }
        }

        /// <summary>
        /// Mirrors OnEnable by removing the same two HUD handlers and the packet handler from
        /// whichever singletons currently exist.
        /// </summary>
        private void OnDisable()
        {
            if (Hud.RanHudMobile.Instance != null)
            {
                Hud.RanHudMobile.Instance.ChatSubmitted -= Submit;
                Hud.RanHudMobile.Instance.ChatTabPicked -= OnTabPicked;
            }

            if (PacketHandler.Instance != null)
            {
                PacketHandler.Instance.OnPacketReceived -= HandlePacket;
            }
        }

        /// <summary>
        /// Stores the mode and refreshes the HUD label, passing WhisperName. For that reason
        /// callers set WhisperName before switching to Private, so the label shows the new target.
        /// </summary>
        public void SetChatType(RanChatType type, bool announce = true)
        {
            ChatType = type;
            Hud.RanHudMobile.Instance?.SetChatTypeLabel(type, WhisperName);

            if (!announce)
            {
                return;
            }

            // An empty mode line means that type has no announcement. A non-empty line is logged
            // under RanChatType.No, in the channel's own colour.
            string line = RanChatText.ModeLine(type);
            if (!string.IsNullOrEmpty(line))
            {
                Hud.RanHudMobile.Instance?.AddChatLine(
                    "<color=#" + RanChatColor.HexOf(type) + ">" + line + "</color>", RanChatType.No);
            }
        }

        private void OnTabPicked(RanChatType type)
        {
            // The whisper tab falls back to the last whisper partner when no
            // target has been chosen yet.
            if (type == RanChatType.Private && string.IsNullOrEmpty(WhisperName))
            {
                // With neither a chosen target nor a previous whisper partner, the switch is
                // refused and ChatType stays unchanged.
                if (string.IsNullOrEmpty(ReplyName))
                {
                    Refuse(NoPrivateLine());
                    return;
                }
                // Adopting the partner here makes it the sticky target for every later private
                // line until something else replaces it.
                WhisperName = ReplyName;
            }

            SetChatType(type);
        }

        /// <summary>
        /// The order of the checks matters. Clear and motion commands come first, then gesture
        /// triggers on the whole text, then the reply symbol, then channel symbols; anything else
        /// is sent in the current mode. For example, "&lt;private symbol&gt; Bob hello there" sets
        /// WhisperName to Bob, switches to Private and sends "hello there".
        /// </summary>
        public void Submit(string raw)
        {
            if (string.IsNullOrEmpty(raw))
            {
                return;
            }

            // Only leading spaces are removed here. Send trims trailing spaces later, and other
            // whitespace characters are kept.
            string text = raw.TrimStart(' ');
            if (text.Length == 0)
            {
                return;
            }

            // Splits at the first space only. For "/m  wave", first is "/m", and Rest skips the
            // extra spaces to give "wave".
            string first = FirstWord(text);

            // Client-only commands.
            if (first.Equals("/clear", StringComparison.OrdinalIgnoreCase)
                || first.Equals("/cls", StringComparison.OrdinalIgnoreCase))
            {
                Hud.RanHudMobile.Instance?.ClearChat();
                return;
            }

            if (first.Equals("/motion", StringComparison.OrdinalIgnoreCase)
                || first.Equals("/m", StringComparison.OrdinalIgnoreCase))
            {
                RanGestureClient.TryMotionCommand(Rest(text, first).Trim());
                return;
            }

            // Gesture triggers are tested before any chat symbol, so a matching line is consumed
            // entirely and never reaches the server.
            if (RanGestureClient.TryTriggerFromChat(text))
            {
                return;
            }

            // The reply symbol makes the last whisper sender the sticky target, so later plain
            // lines keep going to that sender.
            if (RanChatSymbols.IsReply(first))
            {
                if (string.IsNullOrEmpty(ReplyName))
                {
                    Refuse(NoPrivateLine());
                    return;
                }

                // The body may be empty, in which case the mode still switches to Private but Send
                // sends nothing.
                string replyBody = Rest(text, first);
                WhisperName = ReplyName;
                SetChatType(RanChatType.Private);
                Send(replyBody);
                return;
            }

            // Check returns No when the first word is not a channel symbol, and the whole text is
            // then sent in the current mode.
            RanChatType symbol = RanChatSymbols.Check(first);
            if (symbol != RanChatType.No)
            {
                string body = Rest(text, first);

                if (symbol == RanChatType.Private)
                {
                    // The first word after the whisper symbol is taken as the target name, and
                    // everything after that name is the body.
                    string target = FirstWord(body);
                    if (target.Length == 0)
                    {
                        // Switch to whisper mode but refuse to send.
                        SetChatType(RanChatType.Private);
                        return;
                    }

                    // Set before SetChatType so that the HUD label already shows the new target.
                    WhisperName = target;
                    SetChatType(RanChatType.Private);
                    Send(Rest(body, target));
                    return;
                }

                // The symbol changes the sticky mode before sending. An empty body therefore only
                // switches channel, because Send stops on empty text.
                SetChatType(symbol);
                Send(body);
                return;
            }

            Send(text);
        }

        /// <summary>Sends one raw text line through the server chat dispatcher
        /// (slash commands and party slash commands alike), bypassing the
        /// client-side command intercepts of Submit.</summary>
        public static void SendCommandLine(string line)
        {
            // Goes straight to SendPacket on the Normal channel with no target. It skips Send, so
            // there is no flood check, no share conversion and no local echo.
            if (Instance == null || string.IsNullOrWhiteSpace(line))
            {
                return;
            }
            Instance.SendPacket(RanChatType.Normal, string.Empty, line.Trim());
        }

        /// <summary>A purely local system line (no server round trip) - for
        /// client-side command feedback.</summary>
        public static void PrintSystem(string text)
        {
            // Routed through Refuse, so the text appears both as a refused-coloured chat line and
            // as a HUD notice.
            if (Instance != null)
            {
                Instance.Refuse(text);
            }
        }

        /// <summary>Arms an inventory item to be shared in chat: inserts a
        /// [Name +g xN] chip at the caret and tracks it for outbound conversion.
        /// Refuses items without identity, a disabled feature and the per-message cap.</summary>
        public static void ArmShare(GameSession.OwnedItem item)
        {
            // The outbound marker carries the item's guid, so an item without one cannot be
            // shared.
            if (!item.HasGuid)
            {
                return;
            }

            if (!Ep1.Ep7FeatureState.Guard("item_link"))
            {
                return;
            }

            // The cap counts armed shares that have not been sent yet. The list only empties on
            // the next Send, so a chip deleted from the input box still holds its slot until then.
            if (pendingShares.Count >= MaxSharesPerMessage)
            {
                Hud.RanHudMobile.Instance?.ShowNotice(
                    Tr.F("แชร์ได้ครั้งละไม่เกิน {0} ชิ้นต่อข้อความ", MaxSharesPerMessage));
                return;
            }

            // The chip text doubles as the shortcut that Send later searches for in the typed
            // line. A chip the player edits no longer matches and goes out as plain text.
            string chip = ItemChipText(item);
            pendingShares.Add((chip, item));
            Hud.RanHudMobile.Instance?.InsertChatText(chip + " ");
        }

        /// <summary>Text a chip displays for an item: name, grade and count.</summary>
        private static string ItemChipText(GameSession.OwnedItem item)
        {
            // Falls back to the two ids when the item table has no entry or an empty name. For
            // example, damage grade 3, defense grade 5 and count 2 give "[Name +5 x2]", while
            // grade 0 with count 1 gives "[Name]".
            var it = RanItemTable.Get(item.MainId, item.SubId);
            string label = it != null && !string.IsNullOrEmpty(it.Name)
                ? it.Name
                : Tr.F("ไอเทม {0}/{1}", item.MainId, item.SubId);
            // Only the higher of the two grades is shown.
            int grade = Math.Max(item.GradeDamage, item.GradeDefense);
            return "[" + label
                + (grade > 0 ? string.Format(" +{0}", grade) : string.Empty)
                + (item.Count > 1 ? string.Format(" x{0}", item.Count) : string.Empty)
                + "]";
        }

        /// <summary>Speech bubble text: chips collapse back to their text form
        /// and emoji placeholders are stripped.</summary>
        private static string BubbleText(
            string message, List<Hud.RanChatLineMeta.ItemChip> chips)
        {
            // Rebuilds the text only when a marker is present. The k-th marker is replaced by the
            // k-th chip's text, and markers beyond the chip list disappear.
            if (message.IndexOf(ShareMark) >= 0)
            {
                var bubble = new System.Text.StringBuilder(message.Length + 32);
                int k = 0;
                for (int i = 0; i < message.Length; i++)
                {
                    if (message[i] != ShareMark)
                    {
                        bubble.Append(message[i]);
                        continue;
                    }
                    if (chips != null && k < chips.Count)
                    {
                        var chip = chips[k++];
                        bubble.Append(chip.HasItem
                            ? ItemChipText(chip.Item)
                            : "[" + chip.Label + "]");
                    }
                }
                message = bubble.ToString();
            }

            // Extract separates the emoji from the text. Only the placeholder-stripped text is
            // returned for the bubble.
            List<RanChatEmoji.Entry> emoji;
            return RanChatEmoji.StripPlaceholders(
                RanChatEmoji.Extract(message, out emoji));
        }

        /// <summary>Pulls ITEM share payloads out of an inbound line, leaving a
        /// single marker per recognised chip; anything else between markers is dropped.</summary>
        private static string ExtractSharedItems(string message,
            List<Hud.RanChatLineMeta.ItemChip> chips)
        {
            // Scans for marker pairs. For example, "hi \x01ITEM:42:Sword\x01!" becomes "hi \x01!"
            // and adds a chip with ShareId 42 and Label "Sword".
            var plain = new System.Text.StringBuilder(message.Length);
            int open = 0;
            while (open < message.Length)
            {
                char c = message[open];
                if (c != ShareMark)
                {
                    plain.Append(c);
                    open++;
                    continue;
                }

                int close = message.IndexOf(ShareMark, open + 1);
                // A marker with no closing partner is dropped, and scanning continues with the
                // next character.
                if (close < 0)
                {
                    open++;
                    continue;
                }

                string payload = message.Substring(open + 1, close - open - 1);
                open = close + 1;

                // Payloads past the per-message cap, or of any other kind such as IREQ, are
                // removed completely, without leaving a marker.
                if (chips.Count >= MaxSharesPerMessage || !payload.StartsWith("ITEM:", StringComparison.Ordinal))
                {
                    continue;
                }

                // Looks for the name separator from index 5, just past "ITEM:". A missing
                // separator gives -1, and an empty id such as "ITEM::x" gives 5; both are
                // rejected.
                int name = payload.IndexOf(':', 5);
                if (name <= 5 || !int.TryParse(payload.Substring(5, name - 5), out int sid) || sid <= 0)
                {
                    continue;
                }

                chips.Add(new Hud.RanChatLineMeta.ItemChip
                {
                    ShareId = sid,
                    Label = payload.Substring(name + 1),
                });
                // Leaves a single marker where the payload was, so AppendBody and BubbleText can
                // put the chip back at the same position.
                plain.Append(ShareMark);
            }
            return plain.ToString();
        }

        /// <summary>Clicking a chip asks the server for the shared item's data;
        /// the answer opens the item window. A repeat click reads the cache
        /// with no packet at all.</summary>
        public static void RequestSharedItem(int id)
        {
            if (id <= 0)
            {
                return;
            }

            // Cached data opens at once, even with no connection.
            if (shareCache.TryGetValue(id, out var cached))
            {
                OpenShared(cached);
                return;
            }

            if (NetworkManager.Instance == null || !NetworkManager.Instance.IsConnected)
            {
                return;
            }

            // Remembers only the latest click, so an answer to an earlier pending id will no
            // longer open a window.
            shareReqId = id;
            shareReqAt = Time.unscaledTime;
            // The request body is just the share id, written as four little-endian bytes.
            byte[] body = new byte[4];
            int at = 0;
            WriteInt(body, ref at, id);
            NetworkManager.Instance.SendData(
                PacketHandler.CreatePacket(9980u, body));
        }

        private static void OpenShared(GameSession.OwnedItem item)
        {
            // Items whose ids are missing from the item table are not shown.
            if (RanItemTable.Get(item.MainId, item.SubId) == null)
            {
                return; // unknown id - never draw a broken window for it
            }

            // Searches the scene on every open. Nothing is displayed if no windows object exists.
            UnityEngine.Object.FindAnyObjectByType<Hud.RanHudWindows>()
                ?.ItemInfo.Display(item, false, -1, true, default(GameSession.OwnedItem), null, null);
        }

        /// <summary>
        /// Id of the outstanding share request, zeroed once it is answered or reported as expired.
        /// RequestSharedItem only stores positive ids.
        /// </summary>
        private static int shareReqId;
        /// <summary>
        /// unscaledTime of the request. Answers that arrive 10 seconds or more later are cached but
        /// do not open a window.
        /// </summary>
        private static float shareReqAt;

        private static void HandleItemShareSc(byte[] p)
        {
            if (p == null || p.Length < 4)
            {
                return;
            }

            try
            {
                // The first four bytes hold the share id; an item record, if any, follows them.
                int id = BitConverter.ToInt32(p, 0);

                // An id-only answer means the share has expired. Only report it
                // while the request is still pending.
                if (p.Length == 4)
                {
                    if (id == shareReqId
                        && Time.unscaledTime - shareReqAt < 10f)
                    {
                        shareReqId = 0;
                        Hud.RanHudMobile.Instance?.ShowNotice(
                            Tr.T("การแชร์ไอเทมนี้หมดอายุแล้ว (เกิน 2 ชั่วโมง)"));
                    }

                    return;
                }

                int at = 4;
                // An unreadable record is ignored silently, and nothing is cached.
                if (!WorldNet.TryReadItemRecord(p, ref at, -1, out var item))
                {
                    return;
                }

                // Bounded cache: dropping it only costs a future re-request a packet.
                if (shareCache.Count > 64)
                {
                    shareCache.Clear();
                }

                // Cached even when no request is pending, so a late answer still makes the next
                // click on that chip instant.
                shareCache[id] = item;

                // A late answer must not open a window the player walked away from.
                if (id == shareReqId
                    && Time.unscaledTime - shareReqAt < 10f)
                {
                    shareReqId = 0;
                    OpenShared(item);
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning("[chat] malformed ITEM_SHARE_SC: " + e.Message);
            }
        }

        /// <summary>
        /// Returns with no packet for client-only commands, empty text, a missing whisper target or
        /// a failed check. Otherwise it converts shares, sends, and echoes locally where needed.
        /// </summary>
        private void Send(string message)
        {
            if (message == null)
            {
                return;
            }
            // Only spaces are trimmed, matching the trimming done in Submit.
            message = message.Trim(' ');

            // Client-only commands that never reach the server.
            if (message.Equals("/uigm", StringComparison.OrdinalIgnoreCase))
            {
                Hud.RanGmWindow.ToggleFromChat();
                return;
            }
            // Any line starting with "/shadow" matches, including longer words. The characters
            // after the first seven form the argument, and the result text is shown through
            // Refuse.
            if (message.StartsWith("/shadow", StringComparison.OrdinalIgnoreCase))
            {
                Refuse(RanShadowToggle.Apply(
                    message.Length > 7 ? message.Substring(7).Trim() : string.Empty));
                return;
            }

            if (message.Length == 0)
            {
                return;
            }

            if (ChatType == RanChatType.Private && string.IsNullOrEmpty(WhisperName))
            {
                Refuse(NoPrivateLine());
                return;
            }

            // Plain chat is checked against party/club membership and the flood
            // limit; slash commands go through unchecked.
            if (message[0] != '/')
            {
                // The membership checks run before the flood check, so a refused party or club
                // line does not use up a flood slot.
                if (ChatType == RanChatType.Party && !RanPartyClient.InParty)
                {
                    Refuse(RanGameText.GetOrNull("CHAT_ERROR_NOPARTY")
                        ?? Tr.Pick("คุณไม่มีปาร์ตี้", "You are not in a party"));
                    return;
                }
                if (ChatType == RanChatType.Guild || ChatType == RanChatType.Alliance)
                {
                    if (!RanClubClient.InClub)
                    {
                        Refuse(RanGameText.GetOrNull("CHAT_ERROR_NOGUILD")
                            ?? Tr.Pick("คุณไม่มีคลับ", "You are not in a club"));
                        return;
                    }
                }
                // When the line is allowed, PaperingBlocked also records it as sent, so this call
                // has to stay the last check before sending.
                if (PaperingBlocked(ChatType))
                {
                    Refuse(Tr.F("ส่งข้อความเร็วเกินไป - ได้ {0} ข้อความต่อ {1} วินาที",
                        PaperingCount, (int)PaperingWindow));
                    return;
                }
            }

            // Used for the local echo and the head bubble. It does not affect the packet itself.
            string speaker = GameSession.Name;
            if (string.IsNullOrEmpty(speaker))
            {
                speaker = "Player";
            }

            string sendMessage = message;
            List<Hud.RanChatLineMeta.ItemChip> chips = null;

            // Shares are dropped when the feature has been switched off since arming.
            if (pendingShares.Count > 0 && !Ep1.Ep7FeatureState.IsOn("item_link"))
            {
                pendingShares.Clear();
            }

            if (pendingShares.Count > 0)
            {
                // Earliest shortcut first, each armed share used at most once.
                var rest = new List<(string Shortcut, GameSession.OwnedItem Item)>(pendingShares);
                var outbound = new System.Text.StringBuilder(message.Length + 64);
                var inbound = new System.Text.StringBuilder(message.Length);
                int scan = 0;
                while (scan < message.Length && rest.Count > 0)
                {
                    int hit = -1;
                    int hitAt = int.MaxValue;
                    for (int i = 0; i < rest.Count; i++)
                    {
                        // Ordinal search from scan onward, so two shares with identical chip text
                        // are matched to successive occurrences.
                        int at = message.IndexOf(rest[i].Shortcut, scan, StringComparison.Ordinal);
                        if (at >= 0 && at < hitAt)
                        {
                            hitAt = at;
                            hit = i;
                        }
                    }
                    if (hit < 0)
                    {
                        break;
                    }

                    // Outbound asks the server to resolve the guid. Inbound keeps a bare marker
                    // for the local echo, which is paired with the chips by order.
                    outbound.Append(message, scan, hitAt - scan)
                        .Append(ShareMark).Append("IREQ:")
                        .Append(rest[hit].Item.Guid).Append(ShareMark);
                    inbound.Append(message, scan, hitAt - scan).Append(ShareMark);
                    (chips ?? (chips = new List<Hud.RanChatLineMeta.ItemChip>()))
                        .Add(new Hud.RanChatLineMeta.ItemChip
                        {
                            HasItem = true,
                            Item = rest[hit].Item,
                        });
                    // Continues past the matched shortcut, so overlapping text is never matched
                    // twice.
                    scan = hitAt + rest[hit].Shortcut.Length;
                    rest.RemoveAt(hit);
                }

                // The unmatched tail is copied unchanged into both versions.
                outbound.Append(message, scan, message.Length - scan);
                inbound.Append(message, scan, message.Length - scan);
                sendMessage = outbound.ToString();
                message = inbound.ToString();
                // Every armed share is discarded after one line, whether or not it was found in
                // the text.
                pendingShares.Clear();
            }

            // SendPacket drops the line silently when disconnected, but the local echo below still
            // runs.
            SendPacket(ChatType, WhisperName, sendMessage);

            // Slash commands never echo back as if spoken. Other lines show
            // locally unless the server echoes the channel itself.
            if (message[0] == '/')
            {
                return;
            }

            // These channels appear when the server's copy arrives through HandleChatLinkFb.
            // Echoing them here as well would show the line twice.
            if (RanChatText.ServerEchoes(ChatType))
            {
                return;
            }

            if (ChatType == RanChatType.Private
                && string.Equals(WhisperName, GameSession.Name, StringComparison.Ordinal))
            {
                // Self-whisper: the server both delivers and echoes it.
                return;
            }

            // isMine makes AddLine caption whispers with WhisperName and skip language
            // classification.
            AddLine(ChatType, speaker, message, false, true, chips);

            if (RanChatText.ShowsHeadChat(ChatType))
            {
                // The bubble uses the inbound text, so chips appear there as their bracketed text.
                ShowHeadChat(speaker, BubbleText(message, chips), true, false);
            }
        }

        /// <summary>Wire: int channel, 2-byte-prefixed target text,
        /// 2-byte-prefixed message text.</summary>
        private void SendPacket(RanChatType type, string target, string message)
        {
            // Without a connected network the line is lost, and no error is shown.
            if (NetworkManager.Instance == null || !NetworkManager.Instance.IsConnected)
            {
                return;
            }

            byte[] targetBytes = System.Text.Encoding.UTF8.GetBytes(target ?? string.Empty);
            byte[] messageBytes = System.Text.Encoding.UTF8.GetBytes(message ?? string.Empty);

            // Sized from the full byte counts. For example, target "Bob" (3 bytes) and message
            // "hi" (2 bytes) give 4+2+3+2+2 = 13 bytes.
            byte[] payload = new byte[4 + 2 + targetBytes.Length + 2 + messageBytes.Length];
            int at = 0;
            // The channel is mapped to its network code by ToNet, not written as the enum value.
            WriteInt(payload, ref at, (int)RanChatText.ToNet(type));
            WriteBlock(payload, ref at, targetBytes);
            WriteBlock(payload, ref at, messageBytes);

            NetworkManager.Instance.SendData(PacketHandler.CreatePacket(9110u, payload));
        }

        /// <summary>
        /// Message types that are not listed are ignored, so this handler can share the packet
        /// event with other listeners.
        /// </summary>
        private void HandlePacket(uint msgType, byte[] payload)
        {
            switch ((NetMsgType)msgType)
            {
                case NetMsgType.NET_MSG_CHAT_LINK_FB:
                    HandleChatLinkFb(payload);
                    break;

                case NetMsgType.NET_MSG_CHAT_PRIVATE_FAIL:
                    HandleChatPrivateFail(payload);
                    break;

                case NetMsgType.NET_MSG_ITEM_SHARE_SC:
                    HandleItemShareSc(payload);
                    break;

                case NetMsgType.NET_MSG_CHAT_BLOCK_FB:
                    HandleChatBlock(payload);
                    break;

                case NetMsgType.NET_MSG_CHAT_LOUDSPEAKER_FB:
                    HandleLoudSpeakerFb(payload);
                    break;

                case NetMsgType.NET_MSG_GM_SET_MEGAPHONE_BRD:
                    HandleMegaphoneBrd(payload);
                    break;

                // Cast because this id is a local constant rather than a NetMsgType member.
                case (NetMsgType)MsgChatGeneralFail:
                    Refuse(RanGameText.GetOrNull("CHAT_GENERAL_FAIL") ?? Tr.T("พื้นที่นี้ปิดแชททั่วไป"));
                    break;
            }
        }

        // ---- client throttles -----------------------------------------
        private const uint MsgChatGeneralFail = 10760u;

        /// <summary>At most five public lines per three seconds.</summary>
        private const int PaperingCount = 5;
        /// <summary>
        /// With PaperingCount, this allows five public lines in each three-second window.
        /// </summary>
        private const float PaperingWindow = 3f;

        /// <summary>
        /// Uses a fixed window, not a sliding one. For example, a window opens at t=10.0 and five
        /// lines by 10.8 fill it, so a line at 11.0 is refused; a line at 13.0 opens a new window
        /// and is allowed.
        /// </summary>
        private bool PaperingBlocked(RanChatType type)
        {
            switch (type)
            {
                // Only the public channels are throttled; whispers are exempt.
                case RanChatType.Normal:
                case RanChatType.Area:
                case RanChatType.ToAll:
                    // realtimeSinceStartup ignores time scale, so pausing the game does not reset
                    // the limit.
                    float now = Time.realtimeSinceStartup;
                    if (now - paperingStart >= PaperingWindow)
                    {
                        paperingStart = now;
                        paperingSent = 0;
                    }

                    // Blocked attempts are not counted.
                    if (paperingSent >= PaperingCount)
                    {
                        return true;
                    }

                    paperingSent++;
                    break;
            }

            return false;
        }

        /// <summary>
        /// The first eight bytes are read as Unix seconds and shown in device local time as
        /// day/month hour:minute.
        /// </summary>
        private void HandleChatBlock(byte[] p)
        {
            if (p == null || p.Length < 8)
            {
                return;
            }

            long until = BitConverter.ToInt64(p, 0);
            DateTime local = DateTimeOffset.FromUnixTimeSeconds(until).LocalDateTime;
            Refuse(Tr.Pick(
                string.Format("คุณถูกระงับการแชทถึง {0:dd/MM HH:mm}", local),
                string.Format("You are chat-blocked until {0:dd/MM HH:mm}", local)));
        }

        /// <summary>
        /// Codes 2 and 4 have their own texts, and every other code falls back to the generic
        /// failure text. Each text prefers the game-text table over the built-in pair.
        /// </summary>
        private void HandleLoudSpeakerFb(byte[] p)
        {
            if (p == null || p.Length < 1)
            {
                return;
            }

            switch (p[0])
            {
                case 2: Refuse(RanGameText.GetOrNull("EMCHAT_LOUDSPEAKER_NOITEM")
                    ?? Tr.Pick("ไม่มีลำโพงในกระเป๋า", "No loudspeaker in your bag")); break;
                case 4: Refuse(RanGameText.GetOrNull("EMCHAT_LOUDSPEAKER_DISABLED")
                    ?? Tr.Pick("ลำโพงถูกปิดใช้งานชั่วคราว", "Loudspeaker is disabled")); break;
                default: Refuse(RanGameText.GetOrNull("EMCHAT_LOUDSPEAKER_FAIL")
                    ?? Tr.Pick("ใช้ลำโพงไม่ได้", "Loudspeaker failed")); break;
            }
        }

        /// <summary>
        /// A nonzero first byte means enabled. LocalSystem logs it as a system line without raising
        /// a notice.
        /// </summary>
        private void HandleMegaphoneBrd(byte[] p)
        {
            if (p == null || p.Length < 1)
            {
                return;
            }
            LocalSystem(RanGameText.GetOrNull(p[0] != 0
                ? "MEGAPHONE_SET_ON" : "MEGAPHONE_SET_OFF")
                ?? (p[0] != 0
                    ? Tr.Pick("GM เปิดใช้ลำโพงแล้ว", "Loudspeakers enabled by GM")
                    : Tr.Pick("GM ปิดใช้ลำโพงชั่วคราว", "Loudspeakers disabled by GM")));
        }

        /// <summary>
        /// Reads an int channel code, then a name and a message, each with a two-byte length
        /// prefix. Eight bytes is the minimum: four for the code plus two empty strings. Any read
        /// past the end throws and is logged below.
        /// </summary>
        private void HandleChatLinkFb(byte[] payload)
        {
            if (payload == null || payload.Length < 8)
            {
                return;
            }

            try
            {
                int at = 0;
                int typeCode = ReadInt(payload, ref at);
                string name = ReadString(payload, ref at);
                string message = ReadString(payload, ref at);

                bool isGm;
                // FromNet yields both the display channel and whether the sender is a GM.
                RanChatType type = RanChatText.FromNet(typeCode, out isGm);

                // Item links travel inside \x01 marker pairs; ordinary chat has none.
                List<Hud.RanChatLineMeta.ItemChip> linkChips = null;
                if (message.IndexOf(ShareMark) >= 0)
                {
                    linkChips = new List<Hud.RanChatLineMeta.ItemChip>(2);
                    message = ExtractSharedItems(message, linkChips);
                    // Markers are only kept for recognised chips, so an empty list means the text
                    // has none, and the list is dropped.
                    if (linkChips.Count == 0)
                    {
                        linkChips = null;
                    }
                }

                // Captured before system lines get a sender name. System text that arrived with no
                // sender goes through Tr.Server, while named system text is shown as received.
                bool rawSender = string.IsNullOrEmpty(name);
                if (type == RanChatType.System)
                {
                    name = RanChatText.SystemSenderName(typeCode);
                }

                // Any private line carrying a name updates the reply target.
                if (type == RanChatType.Private && !string.IsNullOrEmpty(name))
                {
                    ReplyName = name;
                }

                // A map announcement carries a zero-width space after its prefix;
                // it is stripped before display.
                bool map = type == RanChatType.System
                    && message.StartsWith("[ประกาศ]\u200B",
                        StringComparison.Ordinal);
                // Removes only the zero-width space after the prefix, keeping the prefix itself
                // for display.
                if (map)
                {
                    message = "[ประกาศ]" + message.Substring("[ประกาศ]\u200B".Length);
                }

                string shown = type == RanChatType.System && rawSender
                    ? Tr.Server(message)
                    : message;

                // Map announcements go to their own queue instead of the chat log.
                if (map && Hud.RanHudMobile.Instance != null)
                {
                    Hud.RanHudMobile.Instance.AddChatAnnouncement(shown);
                }
                else
                {
                    AddLine(type, name, shown, isGm, false, linkChips);
                }

                // Every system line starting with the prefix, including map announcements, also
                // raises a notice. Its body is the shown text after the first closing bracket.
                if (type == RanChatType.System
                    && message.StartsWith("[ประกาศ]", StringComparison.Ordinal))
                {
                    // If the shown text does not start with '[', the notice falls back to the raw
                    // message after its prefix.
                    int close = shown.Length > 0 && shown[0] == '[' ? shown.IndexOf(']') : -1;
                    string body = close >= 0 ? shown.Substring(close + 1) : message.Substring(8);
                    Hud.RanHudMobile.Instance?.ShowNotice(body.Trim(), 8f);
                }
                // Bubbles for others are hidden when the line's language does not pass the
                // player's chat-language option.
                if (RanChatText.ShowsHeadChat(type)
                    && RanChatLangFilter.Shows(LangOf(type, message, false), RanGameOptions.ChatLanguage))
                {
                    ShowHeadChat(name, BubbleText(message, linkChips), false, isGm);
                }
                // Plays for every well-formed line, announcements included.
                RanUnityClient.Assets.RanAudioManager.Instance?.PlayUISound(720, 0.6f);
            }
            catch (Exception e)
            {
                Debug.LogWarning("[chat] malformed CHAT_LINK_FB: " + e.Message);
            }
        }

        /// <summary>
        /// Prefers the specific game text, then the mode text, then a built-in pair.
        /// </summary>
        private static string NoPrivateLine()
        {
            return RanGameText.GetOrNull("CHAT_ERROR_NOPRIVATE")
                ?? RanGameText.GetOrNull("CHAT_PRIVATE_MODE")
                ?? Tr.Pick("ยังไม่ได้เลือกผู้รับกระซิบ", "No whisper target");
        }

        private void HandleChatPrivateFail(byte[] payload)
        {
            if (payload == null || payload.Length < 4)
            {
                return;
            }

            try
            {
                int at = 0;
                // The reason is always present; the name follows only for some reasons.
                int reason = ReadInt(payload, ref at);

                // The GM-ignore answer carries only the reason:
                //   reason:4 | nameLen:2 | name:var
                //   reason:4
                string name = at < payload.Length ? ReadString(payload, ref at) : string.Empty;

                // The GM-ignore answer carries no name, so it is handled before the name is used.
                if (reason == 2)
                {
                    Refuse(RanGameText.GetOrNull("CHAT_PRIVATE_FAIL_GM_IGNORE")
                        ?? Tr.Pick("ส่งข้อความส่วนตัวถึงผู้ดูแลเกมไม่ได้", "You cannot whisper to a GM"));
                    return;
                }

                // The target name is embedded in the notice, so it must not carry markup.
                name = NeutraliseRich(name);

                // Reason 0 and any unknown reason both use the not-found text, with %s replaced by
                // the neutralised name.
                if (reason == 0)
                {
                    Refuse(RanGameText.Get("CHAT_PRIVATE_FAIL").Replace("%s", name));
                }
                else if (reason == 1)
                {
                    Refuse(Tr.F("{0} บล็อกคุณอยู่", name));
                }
                else
                {
                    Refuse(RanGameText.Get("CHAT_PRIVATE_FAIL").Replace("%s", name));
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning("[chat] malformed CHAT_PRIVATE_FAIL: " + e.Message);
            }
        }

        /// <summary>Local-only system line - never sent to the server.</summary>
        public void LocalSystem(string message)
        {
            if (string.IsNullOrEmpty(message))
            {
                return;
            }
            // Uses sender code 0 for the system caption and is never marked as the player's own
            // line.
            AddLine(RanChatType.System, RanChatText.SystemSenderName(0), message, false, false);
        }

        /// <summary>
        /// Builds two parallel strings: rich for display and line as plain text, with meta
        /// recording where the speaker's name sits in the plain copy. For example, with caption "X"
        /// and name "Bob", the plain text starts "[X](Bob):", with NameStart 4 and NameLen 3.
        /// </summary>
        private void AddLine(RanChatType type, string name, string message, bool isGm, bool isMine,
            List<Hud.RanChatLineMeta.ItemChip> chips = null)
        {
            string sourceHex = RanChatColor.HexOf(type);
            // GM names are drawn in yellow, and everyone else's in blue.
            string nameHex = isGm ? "FFFF00" : "00A8FF";

            var rich = new System.Text.StringBuilder(message.Length + 96);
            var line = new System.Text.StringBuilder(message.Length + 32);
            var meta = new Hud.RanChatLineMeta();

            // Character names come from the wire, so they are neutralised
            // before they enter the color tags and the plain text.
            if (type == RanChatType.Private)
            {
                // Own whispers are captioned with the target, received ones with the sender.
                string caption = NeutraliseRich(
                    RanChatText.WhisperCaption(RanCharName.Display(isMine ? WhisperName : name)));
                meta.Speaker = isMine ? WhisperName : name;
                rich.Append("<color=#").Append(sourceHex).Append(">[</color>")
                    .Append("<color=#").Append(nameHex).Append('>');
                line.Append('[');
                meta.NameStart = line.Length;
                meta.NameLen = caption.Length;
                rich.Append(caption);
                line.Append(caption);
                rich.Append("</color><color=#").Append(sourceHex).Append(">]");
                line.Append(']');
            }
            else
            {
                string caption = RanChatText.Caption(type);
                meta.Speaker = name;
                rich.Append("<color=#").Append(sourceHex).Append(">[").Append(caption)
                    .Append("](</color><color=#").Append(nameHex).Append('>');
                line.Append('[').Append(caption).Append("](");
                meta.NameStart = line.Length;
                string talker = NeutraliseRich(RanCharName.Display(name));
                meta.NameLen = talker.Length;
                rich.Append(talker);
                line.Append(talker);
                rich.Append("</color><color=#").Append(sourceHex).Append(">):");
                line.Append("):");
            }

            AppendBody(rich, line, meta, message, sourceHex, chips);

            rich.Append("</color>");

            meta.Plain = line.ToString();

            // System / unnamed lines carry no speaker for classification.
            if (type == RanChatType.System || type == RanChatType.Normal || string.IsNullOrEmpty(meta.Speaker))
            {
                meta.NameStart = -1;
            }

            // Only whispers from others count as received.
            if (type == RanChatType.Private && !isMine)
            {
                Hud.RanHudMobile.Instance?.NoteWhisperReceived();
            }

            Hud.RanHudMobile.Instance?.AddChatLine(rich.ToString(), type,
                LangOf(type, message, isMine), meta);
        }

        /// <summary>Writes the message body, replacing share markers with item
        /// chips and emoji with placeholder glyphs recorded in the meta.</summary>
        private static void AppendBody(System.Text.StringBuilder rich, System.Text.StringBuilder line,
            Hud.RanChatLineMeta meta, string message, string bodyHex, List<Hud.RanChatLineMeta.ItemChip> chips)
        {
            // Every kept character goes to both builders, so the indices recorded for chips and
            // emoji in the plain text stay valid. Only rich gets the colour tags.
            int nextChip = 0;
            for (int i = 0; i < message.Length; i++)
            {
                char c = message[i];

                if (c == ShareMark)
                {
                    // The marker never reaches the screen; a marker without a
                    // chip is simply skipped.
                    if (chips != null && nextChip < chips.Count)
                    {
                        var chip = chips[nextChip++];
                        string label = NeutraliseRich(chip.HasItem
                            ? ItemChipText(chip.Item) : "[" + chip.Label + "]");
                        // Start and length are measured in the plain text, where the neutralised
                        // label sits.
                        chip.Start = line.Length;
                        chip.Len = label.Length;
                        var withChips = meta;
                        (withChips.Chips
                            ?? (withChips.Chips = new List<Hud.RanChatLineMeta.ItemChip>(chips.Count)))
                            .Add(chip);

                        // Closes the body colour, writes the label in gold, then reopens the body
                        // colour so the closing tag that AddLine appends still pairs up.
                        rich.Append("</color><color=#").Append(ItemChipHex).Append('>')
                            .Append(label).Append("</color><color=#").Append(bodyHex).Append('>');
                        line.Append(label);
                    }
                    continue;
                }

                // Control characters are dropped from both outputs so the rich
                // text and the plain-text indices stay aligned.
                if (c < ' ')
                {
                    continue;
                }

                // '<' is always followed by a zero-width space so no tag can open.
                if (c == '<')
                {
                    rich.Append('<').Append(RichBreaker);
                    line.Append('<').Append(RichBreaker);

                    // An already-present breaker is not doubled.
                    if (i + 1 < message.Length && message[i + 1] == RichBreaker)
                    {
                        i++;
                    }
                    continue;
                }

                int cp = c;
                int width = 1;
                // A valid surrogate pair is handled as one code point so that emoji outside the
                // basic plane are recognised. A lone surrogate passes through as a single
                // character.
                if (char.IsHighSurrogate(c) && i + 1 < message.Length && char.IsLowSurrogate(message[i + 1]))
                {
                    cp = char.ConvertToUtf32(c, message[i + 1]);
                    width = 2;
                }

                // Each emoji becomes one block character, transparent in rich text. Meta records
                // its plain index and code point for the HUD.
                if (RanChatEmoji.Has(cp))
                {
                    if (meta.Emoji == null)
                    {
                        meta.Emoji = new List<RanChatEmoji.Entry>(4);
                    }
                    meta.Emoji.Add(new RanChatEmoji.Entry { Index = line.Length, Cp = cp });
                    rich.Append("<color=#00000000>")
                        .Append('█').Append("</color>");
                    line.Append('█');
                    // Skips the low surrogate when the emoji was a pair.
                    i += width - 1;
                }
                else
                {
                    rich.Append(c);
                    line.Append(c);
                    if (width == 2)
                    {
                        rich.Append(message[i + 1]);
                        line.Append(message[i + 1]);
                        i++;
                    }
                }
            }
        }

        /// <summary>
        /// Makes speaker-controlled text safe for rich text: a zero-width space
        /// follows every '&lt;' so no tag can open, and control characters other
        /// than the share marker are removed.
        /// </summary>
        public static string NeutraliseRich(string s)
        {
            // Null becomes an empty string; an empty string is returned as it is.
            if (string.IsNullOrEmpty(s)) { return s ?? string.Empty; }

            // The first pass finds whether any change is needed. If none is, the same string is
            // returned without building a new one.
            bool clean = true;
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '<' || (c < ' ' && c != ShareMark)) { clean = false; break; }
            }
            if (clean) { return s; }

            var b = new System.Text.StringBuilder(s.Length + 4);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                // Control characters are dropped, except the share marker, which has to survive so
                // callers can still find chips.
                if (c >= ' ' || c == ShareMark)
                {
                    b.Append(c);
                    if (c == '<')
                    {
                        b.Append(RichBreaker);
                        if (i + 1 < s.Length && s[i + 1] == RichBreaker)
                        {
                            i++;
                        }
                    }
                }
            }
            return b.ToString();
        }

        /// <summary>
        /// Lines that are not filtered get Any. Other channels are classified from the message
        /// text.
        /// </summary>
        private static RanChatLang LangOf(RanChatType type, string message, bool isMine)
        {
            // Own lines and these channels are never language-filtered.
            if (isMine || type == RanChatType.Private
                || type == RanChatType.System || type == RanChatType.Normal)
            {
                return RanChatLang.Any;
            }
            return RanChatLangFilter.Classify(message);
        }

        /// <summary>Client-side refusals never reach the server; surface them as
        /// a coloured chat line plus the matching notice.</summary>
        private void Refuse(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return;
            }
            // Uses RGB without alpha, because the rich-text tag takes six hex digits.
            string hex = ColorUtility.ToHtmlStringRGB(RanChatColor.Refused);
            Hud.RanHudMobile.Instance?.AddChatLine("<color=#" + hex + ">" + text + "</color>", RanChatType.No);
            Hud.RanHudMobile.Instance?.ShowNotice(text);
        }

        /// <summary>Speech bubble over the speaker's head: own lines use the
        /// player, others' lines the speaker's remote model; unknown speakers
        /// get no bubble.</summary>
        private void ShowHeadChat(string speaker, string message, bool mine, bool isGm)
        {
            // Without a scene object for the speaker, no bubble is shown.
            Transform target = FindSpeaker(speaker, mine);
            if (target == null)
            {
                return;
            }
            // The header colour marks GM speakers, while the body always uses the normal colour.
            Color header = isGm ? RanChatColor.Gm : RanChatColor.IdColor;
            RanHeadChat.ShowBubble(target, speaker, header, message, RanChatColor.Normal);
        }

        private Transform FindSpeaker(string speaker, bool mine)
        {
            // Own lines use the first PlayerMovement found in the scene.
            if (mine)
            {
                var player = FindFirstObjectByType<PlayerMovement>();
                return player != null ? player.transform : null;
            }

            var manager = RemotePlayerManager.Instance;
            if (manager != null)
            {
                // Others are looked up by name among remote players, so a speaker out of range
                // gets no bubble.
                var remote = manager.FindByName(speaker);
                if (remote != null)
                {
                    return remote;
                }
            }
            return null;
        }

        private static string FirstWord(string text)
        {
            // With no space, the whole text is the first word.
            int space = text.IndexOf(' ');
            return space < 0 ? text : text.Substring(0, space);
        }

        private static string Rest(string text, string word)
        {
            // Assumes text starts with word; every caller passes a word taken from the start of
            // the same text.
            if (text.Length <= word.Length)
            {
                return string.Empty;
            }
            return text.Substring(word.Length).TrimStart(' ');
        }

        private static void WriteInt(byte[] buffer, ref int at, int value)
        {
            // Little-endian, lowest byte first.
            buffer[at++] = (byte)value;
            buffer[at++] = (byte)(value >> 8);
            buffer[at++] = (byte)(value >> 16);
            buffer[at++] = (byte)(value >> 24);
        }

        // 2-byte little-endian length prefix, capped at 65535 bytes.
        private static void WriteBlock(byte[] buffer, ref int at, byte[] bytes)
        {
            // The prefix stores the capped count, so the prefix and the copied bytes always agree.
            int n = Math.Min(bytes.Length, 65535);
            buffer[at++] = (byte)n;
            buffer[at++] = (byte)(n >> 8);
            Array.Copy(bytes, 0, buffer, at, n);
            at += n;
        }

        private static int ReadInt(byte[] buffer, ref int at)
        {
            // Advances past the four bytes it reads and throws when fewer than four remain;
            // callers catch the exception.
            int value = BitConverter.ToInt32(buffer, at);
            at += 4;
            return value;
        }

        private static string ReadString(byte[] buffer, ref int at)
        {
            // Reads a little-endian two-byte length, then that many UTF-8 bytes. An out-of-range
            // read throws into the caller's try block.
            int n = buffer[at] | (buffer[at + 1] << 8);
            at += 2;
            if (n == 0)
            {
                return string.Empty;
            }
            string text = System.Text.Encoding.UTF8.GetString(buffer, at, n);
            at += n;
            return text;
        }
    }
}
