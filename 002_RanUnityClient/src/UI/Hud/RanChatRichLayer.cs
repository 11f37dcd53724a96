/*
 * Lays clickable links and emoji sprites over a UI Text chat log that contains rich-text tags.
 * SetModel receives spans and emoji positions as tag-free (plain) character indices, together with
 * the plain text itself. The Text's own string is mapped from plain to raw indices by skipping
 * TagRx matches, because the text generator reports glyphs by raw index. Two LateUpdates after
 * SetModel, the emoji overlays are rebuilt from the generator's glyph and line geometry, reusing
 * pooled Image children. A left click that stays within the tap slop becomes a raw glyph index,
 * then a plain index; the first span covering it opens an item view, requests a shared item or
 * opens the speaker's player menu, and most other outcomes raise MissedTap.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using RanUnityClient.World;

namespace RanUnityClient.UI.Hud
{
    public sealed class RanChatRichLayer : MonoBehaviour, IPointerClickHandler
    {
        /// <summary>
        /// One clickable region of the log in plain (tag-free) indices: Start and Len give the
        /// range, Expect is the text that must still sit there for a tap to count, and IsItem
        /// chooses between the item Chip and the speaker in Meta.
        /// </summary>
        public struct Span
        {
            public int Start;
            public int Len;
            public bool IsItem;
            public string Expect;
            public RanChatLineMeta Meta;
            public RanChatLineMeta.ItemChip Chip;
        }

        /// <summary>
        /// Spans in plain-index space; a tap is handled by the first one in list order that covers
        /// the tapped character.
        /// </summary>
        private readonly List<Span> spans = new List<Span>();
        /// <summary>
        /// Emoji as (plain index of a placeholder glyph, sprite id passed to
        /// RanChatEmoji.SpriteOf), capped at MaxOverlays entries by SetModel.
        /// </summary>
        private readonly List<(int plain, int sprite)> emoji = new List<(int, int)>();
        /// <summary>
        /// Tag-free copy of the log text; span Expect strings and emoji placeholders are checked
        /// against it.
        /// </summary>
        private string fullPlain = string.Empty;
        private Text log;
        /// <summary>
        /// Overlay Images made by NewOverlay; each rebuild reuses the first entries and deactivates
        /// the rest, and none are destroyed here.
        /// </summary>
        private readonly List<Image> pool = new List<Image>();
        /// <summary>
        /// Countdown of LateUpdate calls until the next RebuildOverlay; 0 means nothing is pending.
        /// </summary>
        private int dirtyFrames;
        private const int MaxOverlays = 200;

        private void Awake()
        {
            log = GetComponent<Text>();
        }

        private RanHudWindows windows;
        public Action MissedTap;

        public const bool ChatTapDebug = true;

        /// <summary>
        /// The exact string instance the map was last built from. It is compared by reference, so a
        /// new text with equal content still causes a rebuild.
        /// </summary>
        private string mapSource;
        /// <summary>
        /// Count of plain characters in the current map; entries 0 to plainMapLen - 1 are valid,
        /// and plainToRaw[plainMapLen] holds the raw length.
        /// </summary>
        private int plainMapLen;
        /// <summary>
        /// plainToRaw[p] is the raw index in log.text of plain character p. The array only grows,
        /// so it can be longer than the current text needs.
        /// </summary>
        private int[] plainToRaw = new int[0];

        /// <summary>
        /// Rebuilds the plain-to-raw map only when log.text is a different string object. Raw
        /// characters before each tag match are copied one by one, and the tag itself is skipped.
        /// Example: "&lt;b&gt;hi&lt;/b&gt;" gives plainToRaw = {3, 4, 9} and plainMapLen = 2.
        /// </summary>
        private void EnsureIndexMap()
        {
            var rich = log != null ? log.text : null;
            if (rich == null)
            {
                mapSource = null;
                plainMapLen = 0;
                return;
            }
            if (ReferenceEquals(rich, mapSource))
            {
                return;
            }
            mapSource = rich;
            // Sized rich.Length + 1 because the plain count never exceeds the raw length, and one
            // extra slot holds the end sentinel.
            if (plainToRaw.Length < rich.Length + 1)
            {
                plainToRaw = new int[rich.Length + 1];
            }
            int plain = 0;
            int raw = 0;
            foreach (Match m in TagRx.Matches(rich))
            {
                while (raw < m.Index)
                {
                    plainToRaw[plain++] = raw++;
                }
                raw = m.Index + m.Length;
            }
            while (raw < rich.Length)
            {
                plainToRaw[plain++] = raw++;
            }
            plainToRaw[plain] = rich.Length;
            plainMapLen = plain;
        }

        /// <summary>
        /// Returns -1 for any index outside the current plain text, which callers treat as no hit.
        /// </summary>
        private int RawOfPlain(int plain)
        {
            EnsureIndexMap();
            return plain >= 0 && plain < plainMapLen ? plainToRaw[plain] : -1;
        }

        /// <summary>
        /// Binary search for the last plain character whose raw index is at or before raw. A raw
        /// index inside a tag therefore resolves to the plain character before it. With the map {3,
        /// 4} from "&lt;b&gt;hi&lt;/b&gt;", raw 4 gives 1 and raw 7 gives 1, while raw 0 gives -1
        /// because no plain character starts at or before it.
        /// </summary>
        private int PlainOfRaw(int raw)
        {
            EnsureIndexMap();
            if (plainMapLen <= 0 || raw < 0)
            {
                return -1;
            }
            int lo = 0;
            int hi = plainMapLen - 1;
            int best = -1;
            while (lo <= hi)
            {
                int mid = (lo + hi) >> 1;
                if (plainToRaw[mid] <= raw)
                {
                    best = mid;
                    lo = mid + 1;
                }
                else
                {
                    hi = mid - 1;
                }
            }
            return best;
        }

        /// <summary>
        /// Replaces the whole model. Spans are copied, but newEmoji itself is trimmed in place
        /// before copying, so the caller's list also loses its oldest entries. The overlay rebuild
        /// is only scheduled here, not run.
        /// </summary>
        public void SetModel(List<Span> newSpans, List<(int, int)> newEmoji, string plain)
        {
            spans.Clear();
            spans.AddRange(newSpans);
            emoji.Clear();
            // chat log cap ลิงก์สะสมของเก่าไว้ - overlay เลยพุ่ง (เห็น 4 ขีด/สปริต)
            //   หัว list = ของเก่า: ไม่จำเป็นอยู่แล้ว (ช่อง 200 รีไซเคิล) - เก็บช่วงท้าย
            if (newEmoji.Count > MaxOverlays)
            {
                newEmoji.RemoveRange(0, newEmoji.Count - MaxOverlays);
            }
            emoji.AddRange(newEmoji);
            fullPlain = plain ?? string.Empty;
            // Two frames are needed because the first LateUpdate only counts down; this gives the
            // Text a frame to regenerate its glyphs for the new content before RebuildOverlay
            // reads them.
            dirtyFrames = 2;
        }

        private void LateUpdate()
        {
            if (dirtyFrames <= 0)
            {
                return;
            }
            if (--dirtyFrames > 0)
            {
                return;
            }
            RebuildOverlay();
        }

        /// <summary>
        /// Places one sprite over each emoji placeholder using the cached text generator. The plain
        /// index is mapped to a raw glyph index; the line containing that glyph gives the height
        /// and top, and the glyph gives the x position and width. Generator values are in pixels,
        /// so each is divided by pixelsPerUnit to reach the Text's local units.
        /// </summary>
        private void RebuildOverlay()
        {
            if (log == null)
            {
                return;
            }
            var tg = log.cachedTextGenerator;
            if (tg == null || tg.lineCount == 0)
            {
                // No generated lines means the geometry is not ready yet; if emoji are pending,
                // the rebuild is retried two frames later instead of giving up.
                if (emoji.Count > 0)
                {
                    dirtyFrames = 2;
                }
                return;
            }
            // Clamped so that a zero or negative pixelsPerUnit cannot cause a division by zero
            // below.
            float ppu = Mathf.Max(0.01f, log.pixelsPerUnit);
            int used = 0;
            var chars = tg.characters;
            var lines = tg.lines;
            foreach ((int plain, int sprite) in emoji)
            {
                if (plain < 0 || plain >= fullPlain.Length || fullPlain[plain] != '\u2588')
                {
                    continue;
                }
                int raw = RawOfPlain(plain);
                // The raw index is also used to index the generator's character list, so it must
                // fall inside that list.
                if (raw < 0 || raw >= chars.Count)
                {
                    continue;
                }
                Sprite s = RanChatEmoji.SpriteOf(sprite);
                if (s == null)
                {
                    continue;
                }
                int row = RowOf(lines, raw);
                if (row < 0)
                {
                    continue;
                }
                UICharInfo ci = chars[raw];
                float h = lines[row].height;
                if (ci.charWidth <= 0f || h <= 0f)
                {
                    continue;
                }
                Image img = used < pool.Count ? pool[used] : NewOverlay();
                used++;
                img.gameObject.SetActive(true);
                img.sprite = s;
                // A square icon capped at 98% of the line height and 135% of the glyph width.
                // Example: line height 20, glyph width 12 and ppu 1 give min(19.6, 16.2) = 16.2.
                float size = Mathf.Min(h * 0.98f, ci.charWidth * 1.35f) / ppu;
                var rt = (RectTransform)img.transform;
                rt.sizeDelta = new Vector2(size, size);
                // Centered horizontally on the glyph and vertically on its line; this works
                // because the overlay's pivot is its center.
                rt.localPosition = new Vector3(
                    (ci.cursorPos.x + ci.charWidth * 0.5f) / ppu,
                    (lines[row].topY - h * 0.5f) / ppu,
                    0f);
            }
            // Overlays beyond those used in this pass are hidden, so an emoji removed from the
            // model disappears while its Image stays pooled.
            for (int i = used; i < pool.Count; i++)
            {
                if (pool[i] != null && pool[i].gameObject.activeSelf)
                {
                    pool[i].gameObject.SetActive(false);
                }
            }
        }

        /// <summary>
        /// Creates a pooled overlay as a child of this object. raycastTarget is off so the overlay
        /// never takes taps meant for the text beneath. The centered anchors and pivot make
        /// localPosition the overlay's center.
        /// </summary>
        private Image NewOverlay()
        {
            var go = new GameObject("emoji", typeof(RectTransform), typeof(Image));
            go.transform.SetParent(transform, false);
            var img = go.GetComponent<Image>();
            img.raycastTarget = false;
            img.preserveAspect = true;
            var rt = (RectTransform)go.transform;
            rt.pivot = rt.anchorMax = rt.anchorMin = new Vector2(0.5f, 0.5f);
            pool.Add(img);
            return img;
        }

        /// <summary>
        /// Scans from the bottom and returns the last line whose first character index is at or
        /// before charIndex; the result is -1 only when charIndex comes before the first line's
        /// start.
        /// </summary>
        private static int RowOf(IList<UILineInfo> lines, int charIndex)
        {
            for (int i = lines.Count - 1; i >= 0; i--)
            {
                if (charIndex >= lines[i].startCharIdx)
                {
                    return i;
                }
            }
            return -1;
        }

        // เกณฑ์เดียวกับ EventSystem (10px desk / drag threshold มือถือ) + แรงขั้นต่ำ 4mm ต่อจอจริง
        private static float TapSlop
        {
            // The larger of the EventSystem drag threshold (10 px if there is no EventSystem) and
            // 4 mm in pixels. At 320 dpi the 4 mm floor is 320 / 25.4 * 4 ≈ 50.4 px. A dpi of 1 or
            // less leaves only the base threshold.
            get
            {
                float baseSlop = EventSystem.current != null ? EventSystem.current.pixelDragThreshold : 10f;
                float dpi = Screen.dpi;
                return dpi > 1f ? Mathf.Max(baseSlop, dpi / 25.4f * 4f) : baseSlop;
            }
        }

        /// <summary>
        /// Handles a finished tap on the log. Movement is checked first so that a scroll gesture
        /// opens nothing. The tap is then mapped from screen position to raw glyph to plain index,
        /// and only after that matched against spans.
        /// </summary>
        public void OnPointerClick(PointerEventData e)
        {
            if (e.button != PointerEventData.InputButton.Left)
            {
                return;
            }
            float slop = TapSlop;
            if ((e.position - e.pressPosition).sqrMagnitude > slop * slop)
            {
                return; // กลิ้ง ไม่ใช่แตะ
            }
            int raw = CharIndexAt(e);
            int plain = PlainOfRaw(raw);
            Debug.Log($"[chattap] pos={e.position} raw={raw} idx={plain} spans={spans.Count} plain={fullPlain.Length} " +
                      $"slop={slop:0.#} moved={(e.position - e.pressPosition).magnitude:0.#} drag={e.dragging}");
            // A result of -1 covers both a tap away from any glyph and one that resolves to no
            // plain character.
            if (plain < 0)
            {
                MissedTap?.Invoke();
                return;
            }
            // Only the first span covering the index is acted on, because every path inside the
            // loop returns.
            for (int i = 0; i < spans.Count; i++)
            {
                Span sp = spans[i];
                if (plain < sp.Start || plain >= sp.Start + sp.Len)
                {
                    continue;
                }
                Debug.Log($"[chattap] โดนช่วง #{i} start={sp.Start} len={sp.Len} item={sp.IsItem} " +
                          $"speaker='{sp.Meta?.Speaker}' expect='{sp.Expect}'");
                // The span's text must still match fullPlain at its Start. A span whose range runs
                // past the text, or whose content differs, counts as a miss rather than acting on
                // whatever now sits there.
                if (sp.Start + sp.Len > fullPlain.Length ||
                    string.CompareOrdinal(fullPlain, sp.Start, sp.Expect, 0, sp.Len) != 0)
                {
                    MissedTap?.Invoke();
                    return;
                }
                if (windows == null)
                {
                    // Looked up on the first matching tap and then cached; if none exists, the tap
                    // counts as a miss.
                    windows = FindAnyObjectByType<RanHudWindows>();
                }
                if (windows == null)
                {
                    MissedTap?.Invoke();
                    return;
                }
                // Item spans never raise MissedTap. A chip with an item opens read-only item info,
                // but only if the item table knows its ids. Otherwise, a positive ShareId asks the
                // chat manager for the shared item.
                if (sp.IsItem)
                {
                    if (sp.Chip.HasItem)
                    {
                        if (RanItemTable.Get(sp.Chip.Item.MainId, sp.Chip.Item.SubId) != null)
                        {
                            windows.ItemInfo.Display(sp.Chip.Item, false, readOnly: true);
                        }
                    }
                    else if (sp.Chip.ShareId > 0)
                    {
                        RanChatManager.RequestSharedItem(sp.Chip.ShareId);
                    }
                    return;
                }
                // Tapping your own name, or a span with no speaker, falls through to MissedTap
                // instead of opening the player menu.
                if (!string.IsNullOrEmpty(sp.Meta.Speaker) &&
                    sp.Meta.Speaker != RanUnityClient.Network.GameSession.Name)
                {
                    windows.PlayerTap.ShowForName(sp.Meta.Speaker);
                }
                else
                {
                    MissedTap?.Invoke();
                }
                return;
            }
            MissedTap?.Invoke();
        }

        /// <summary>
        /// Finds the raw glyph index under the pointer. The local point is scaled by pixelsPerUnit
        /// into generator pixels, and the first line whose vertical band (topY down to topY -
        /// height) contains it is chosen. Within that line, a glyph containing the x position wins
        /// outright; otherwise the nearest glyph is used.
        /// </summary>
        private int CharIndexAt(PointerEventData e)
        {
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(
                    (RectTransform)transform, e.position, e.pressEventCamera, out Vector2 local))
            {
                return -1;
            }
            var tg = log.cachedTextGenerator;
            if (tg == null || tg.lineCount == 0)
            {
                return -1;
            }
            float ppu = Mathf.Max(0.01f, log.pixelsPerUnit);
            Vector2 p = local * ppu;
            var lines = tg.lines;
            var chars = tg.characters;
            for (int i = 0; i < lines.Count; i++)
            {
                float top = lines[i].topY;
                float bottom = top - lines[i].height;
                if (p.y > top || p.y < bottom)
                {
                    continue;
                }
                int start = lines[i].startCharIdx;
                // The last line runs to the end of the character list.
                int end = i + 1 < lines.Count ? lines[i + 1].startCharIdx : chars.Count;
                // Tolerance for a tap just beside a glyph is 35% of the line height, so a 20 px
                // line accepts taps up to 7 px from the nearest glyph edge.
                float slop = lines[i].height * 0.35f;
                int pick = -1;
                float best = float.MaxValue;
                for (int j = start; j < end && j < chars.Count; j++)
                {
                    float cx = chars[j].cursorPos.x;
                    float cr = cx + chars[j].charWidth;
                    if (p.x >= cx && p.x <= cr)
                    {
                        return j;
                    }
                    float d = p.x < cx ? cx - p.x : p.x - cr;
                    if (d < best)
                    {
                        best = d;
                        pick = j;
                    }
                }
                // Only the line containing y is examined. If no glyph on it lies within the
                // tolerance, the result is -1 rather than a glyph on another line.
                return best <= slop ? pick : -1;
            }
            return -1;
        }

        // = ตัด tag ที่ Log.Set หยอด: <b><color=#RRGGBB>..</color></b>
        private static readonly Regex TagRx = new Regex(
            @"</?(?:b|i|color(?:=[^>]*)?|size(?:=[^>]*)?|material(?:=[^>]*)?)>",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Returns null or empty input, and any string without '&lt;', unchanged without running
        /// the regex.
        /// </summary>
        public static string Strip(string rich)
        {
            return string.IsNullOrEmpty(rich) || rich.IndexOf('<') < 0 ? rich : TagRx.Replace(rich, string.Empty);
        }
    }
}
