using System;
using System.Collections.Generic;
using System.Text;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// Irreversible-action dialog - bag disassemble, grind/remodel, random
    /// boxes. Shows the item with its grade colour, the loss against what
    /// the player holds, and a master <b>Don't ask again</b> that persists.
    /// Shared by the bag and the find-item UI - one confirm for every
    /// destructive action, not a differently worded prompt per caller.
    /// </summary>
    public sealed class RanConfirmDialog : RanAtlasWindow
    {
        /// <summary>
        /// Each remembered tick is a PlayerPrefs int stored under this prefix plus the caller's
        /// key. ClearSuppressed rebuilds the same names, so changing the prefix leaves old ticks
        /// stored but never read or cleared.
        /// </summary>
        private const string PrefPrefix = "ran.confirm.skip.";

        private static RanConfirmDialog instance;

        // Confirm is the one panel that interrupts the player, so it is
        // the one place the clientbin atlas is put back in - the same
        // flat dark-navy / cyan of every other client UI. Hex strings
        // mirror the values; kept for the rich-text tags below.
        private static readonly Color PanelBack = Ep1Theme.Deep;
        private static readonly Color HeadBack = Ep1Theme.Raised;
        private static readonly Color Edge = Ep1Theme.Raised;
        private static readonly Color TextOn = Ep1Theme.Light;
        private static readonly Color TextDim = Ep1Theme.Muted;
        private static readonly Color Good = new Color(0.55f, 0.95f, 1f);
        private const string HexOk = "#7CE08A";
        private const string HexNo = "#FF7A6A";
        private const string HexRisk = "#FF6B5E";
        private const string HexDim = "#9EA3AB";

        private static readonly Color BtnConfirm = new Color(0.30f, 0.62f, 0.36f, 1f);
        private static readonly Color BtnDanger = new Color(0.78f, 0.26f, 0.22f, 1f);
        private static readonly Color BtnSuggest = new Color(0.95f, 0.78f, 0.30f, 1f);
        private static readonly Color BtnCancel = new Color(0.80f, 0.80f, 0.82f, 1f);
        private static readonly Color BtnOff = new Color(0.35f, 0.35f, 0.37f, 1f);

        /// <summary>Panel size in design pixels; every offset below is authored against these.</summary>
        private static class Design
        {
            public const float Width = 440f;
            public const float Height = 360f;
            public const float Pad = 12f;
            public const float Icon = 48f;
            public const float ButtonH = 44f;
            public const float AskH = 24f;
        }

        private RectTransform head;
        private RectTransform buttonRow;
        private RectTransform askRow;
        private Image icon;
        private Text nameText;
        private Text changeText;
        private Text bodyText;
        private Text askText;
        private Request current;
        private bool dontAsk;

        /// <summary>
        /// Shows <paramref name="r"/>. When <c>DontAskKey</c> was ticked before the
        /// request confirms immediately and nothing is shown; a blocked one still
        /// shows, because a suppressed red prompt would look like a silent failure -
        /// the block is the new information. Returns false when no canvas to host it.
        /// </summary>
        public static bool Show(Request r)
        {
            // A null request shows nothing and fires no callback.
            if (r == null) { return false; }
            bool canSuggest = !string.IsNullOrEmpty(r.SuggestLabel) && r.OnSuggest != null;
            // Skipping is allowed only when the key was ticked, there is no alternative button,
            // and nothing blocks the action. The skip path can only confirm, so a request offering
            // a second way out must still be shown.
            if (!string.IsNullOrEmpty(r.DontAskKey) && IsSuppressed(r.DontAskKey) && !canSuggest
                && string.IsNullOrEmpty(r.BlockReason))
            {
                // Runs synchronously, before Show returns. OnCancel never fires on this path.
                r.OnConfirm?.Invoke();
                return true;
            }
            RanConfirmDialog d = Ensure();
            // With no canvas, neither OnConfirm nor OnCancel runs. The caller learns only from the
            // false return.
            if (d == null) { return false; }
            d.Open(r);
            return true;
        }

        /// <summary>
        /// Shared confirm flow for every destructive action. The caller only names
        /// the action (sell, scrap, drop, craft material) - the dialog, its
        /// don't-ask switch and its persistence live here once, so nothing grows a
        /// private native confirm again.
        /// </summary>
        public static bool Ask(string title, string message, Action onYes, bool danger = false,
            string dontAskKey = null, string dontAskLabel = null)
        {
            // A plain title and message confirm is just a Request with one line. A null or empty
            // message leaves the body empty, because Line drops it.
            var r = new Request
            {
                Title = title,
                Headline = null,
                Danger = danger,
                OnConfirm = onYes,
                DontAskKey = dontAskKey,
                DontAskLabel = dontAskLabel,
            };
            r.Line(message);
            return Show(r);
        }

        /// <summary>True when this <paramref name="key"/> was ticked on an earlier confirm.</summary>
        public static bool IsSuppressed(string key)
        {
            if (string.IsNullOrEmpty(key)) { return false; }
            // Only a stored 1 counts as ticked. A PlayerPrefs failure reads as not suppressed, so
            // the prompt shows rather than confirming unasked.
            try { return PlayerPrefs.GetInt(PrefPrefix + key, 0) == 1; }
            catch { return false; }
        }

        /// <summary>Forget every saved choice, or one key - Settings can offer a way back.</summary>
        public static void ClearSuppressed(string key = null)
        {
            try
            {
                if (!string.IsNullOrEmpty(key)) { PlayerPrefs.DeleteKey(PrefPrefix + key); return; }
                // Without a key, only the names in KnownKeys are cleared. A key missing from that
                // list stays suppressed until it is cleared by name.
                foreach (string k in KnownKeys) { PlayerPrefs.DeleteKey(PrefPrefix + k); }
            }
            catch { }
        }

        /// <summary>Every key a caller may pass - the list Settings clears.</summary>
        public static readonly string[] KnownKeys =
        {
            "grind_safe", "remodel_roll", "remodel_keep", "drop_item",
            "sell_valuable", "unwrap", "exp_capsule",
        };

        /// <summary>
        /// Checks current as well as IsOpen, because Finish and Suggest clear the request before
        /// hiding.
        /// </summary>
        public static bool IsAsking => instance != null && instance.IsOpen && instance.current != null;

        protected override string Title => Tr.T("ยืนยัน");

        /// <summary>The Inventory sells its width; this popup is narrower, held by the height.</summary>
        protected override Vector2 ClientSize => new Vector2(Design.Width, Design.Height);
        protected override float HeightFraction => 0.62f;
        protected override float MaxScreenFraction => 0.86f;
        protected override bool IsDraggable => false;

        private static Transform FindCanvas()
        {
            // Once built, the dialog stays on the canvas it was first created under.
            if (instance != null)
            {
                return instance.transform.parent;
            }
            Canvas[] all = FindObjectsByType<Canvas>(FindObjectsSortMode.None);
            Canvas host = null;
            foreach (Canvas c in all)
            {
                if (c == null || !c.isRootCanvas) { continue; }
                // Picks the root canvas with the highest sortingOrder, so the dialog draws above
                // the other root canvases. On a tie, the first one found wins, and
                // FindObjectsSortMode.None gives no fixed order.
                if (host == null || c.sortingOrder > host.sortingOrder) { host = c; }
            }
            return host != null ? host.transform : null;
        }

        private static RanConfirmDialog Ensure()
        {
            if (instance == null)
            {
                Transform canvas = FindCanvas();
                if (canvas == null) { return null; }
                instance = Create<RanConfirmDialog>(canvas);
            }
            return instance;
        }

        private void OnDestroy()
        {
            // Clears the static reference, so the next Show builds a new dialog instead of reusing
            // a destroyed one.
            if (instance == this) { instance = null; }
        }

        protected override void BuildContent()
        {
            RectTransform back = Place(Body, "Back", new Vector4(0, 0, Design.Width, Design.Height));
            Image backImg = back.gameObject.AddComponent<Image>();
            backImg.color = PanelBack;
            backImg.raycastTarget = false;
            RanPartyWindowParts.Outline(back, Edge);

            const float IconH = 60f; // item icon plus a little air above and below
            head = Place(Body, "Head", new Vector4(Design.Pad, Design.Pad, Design.Width - Design.Pad * 2, IconH));
            Image hb = head.gameObject.AddComponent<Image>();
            hb.color = HeadBack;
            hb.raycastTarget = false;

            RectTransform slot = Place(head, "Icon", new Vector4(6, 6, Design.Icon, Design.Icon));
            Image frame = slot.gameObject.AddComponent<Image>();
            frame.sprite = RanUiAtlas.SpriteFor("ITEM_IMAGE_BACK0");
            frame.raycastTarget = false;
            if (frame.sprite == null) { frame.color = new Color(0f, 0f, 0f, 0.5f); }
            GameObject iconGo = new GameObject("Art", typeof(RectTransform), typeof(Image));
            iconGo.transform.SetParent(slot, false);
            RectTransform iconRt = iconGo.GetComponent<RectTransform>();
            iconRt.anchorMin = Vector2.zero; iconRt.anchorMax = Vector2.one;
            // A slightly smaller icon than the slot holds, so the frame stays
            // visible around it - the same retail behaviour.
            const float inset = 3f;
            // The inset is in design pixels: at Scale 1 the 48 px slot shows a 42 px icon with 3
            // px of frame on each side.
            iconRt.offsetMin = new Vector2(inset * Scale, inset * Scale);
            iconRt.offsetMax = new Vector2(-inset * Scale, -inset * Scale);
            icon = iconGo.GetComponent<Image>();
            icon.preserveAspect = true;
            icon.raycastTarget = false;
            icon.enabled = false;

            // textX = 6 + 48 + 8 = 62 and textW = 440 - 24 - 62 - 8 = 346. Open's SetX reproduces
            // this through Design.Icon + 14 = 62.
            const float textX = 6f + Design.Icon + 8f;
            const float textW = Design.Width - Design.Pad * 2 - textX - 8f;
            nameText = TextAt(head, "Name", new Vector4(textX, 6, textW, 24), string.Empty, TextAnchor.MiddleLeft, TextOn);
            nameText.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(15 * Scale));
            nameText.fontStyle = FontStyle.Bold;
            WrapInside(nameText);
            changeText = TextAt(head, "Change", new Vector4(textX, 30, textW, 24), string.Empty, TextAnchor.MiddleLeft, Good);
            changeText.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(16 * Scale));
            changeText.fontStyle = FontStyle.Bold;
            WrapInside(changeText);

            // Its top and height are set per request in Open.
            bodyText = TextAt(Body, "BodyText", new Vector4(Design.Pad + 4, 0, Design.Width - (Design.Pad + 4) * 2, 10),
                string.Empty, TextAnchor.UpperLeft, TextOn);
            bodyText.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(13 * Scale));
            bodyText.horizontalOverflow = HorizontalWrapMode.Wrap;
            bodyText.verticalOverflow = VerticalWrapMode.Truncate;
            // Long bodies first shrink from 13*Scale down to 9*Scale, never below MinFont, before
            // any text is truncated.
            bodyText.resizeTextForBestFit = true;
            bodyText.resizeTextMinSize = Mathf.Max(MinFont, Mathf.RoundToInt(9 * Scale));
            bodyText.resizeTextMaxSize = bodyText.fontSize;
            bodyText.lineSpacing = 1.05f;

            // askY = 360 - 12 - 44 - 6 - 24 = 274, which leaves 6 px between this row and the
            // button row at 304.
            const float askY = Design.Height - Design.Pad - Design.ButtonH - 6f - Design.AskH;
            askRow = Place(Body, "DontAsk", new Vector4(Design.Pad, askY, Design.Width - Design.Pad * 2, Design.AskH));
            Image askBack = askRow.gameObject.AddComponent<Image>();
            askBack.color = new Color(0f, 0f, 0f, 0f);
            // The image is fully transparent but still catches raycasts, so the whole row is the
            // tap target.
            askBack.raycastTarget = true;
            askText = TextAt(askRow, "L", new Vector4(4, 0, Design.Width - Design.Pad * 2 - 8, Design.AskH),
                string.Empty, TextAnchor.MiddleLeft, TextDim);
            askText.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(12 * Scale));
            WrapInside(askText, 1);
            RanHudButton ak = askRow.gameObject.AddComponent<RanHudButton>();
            ak.Id = "confirm_dontask";
            ak.Init(askBack, null, null);
            // The toggle only changes this request's pending answer. Nothing is stored until
            // Finish confirms.
            ak.Released += () => { dontAsk = !dontAsk; PaintAsk(); };

            buttonRow = Place(Body, "Buttons", new Vector4(Design.Pad, Design.Height - Design.Pad - Design.ButtonH,
                Design.Width - Design.Pad * 2, Design.ButtonH));
            // Closing the window any other way counts as cancel. If a Hide called from Finish
            // raises Closed, the second Finish finds current null and returns.
            Closed += () => Finish(false);
        }

        private void Open(Request r)
        {
            // The previous request is abandoned - its caller must learn it did
            // not fire, otherwise a held state stays stuck.
            Request prev = current;
            // Cleared before the old OnCancel runs, so anything that callback triggers does not
            // see the abandoned request as pending.
            current = null;
            prev?.OnCancel?.Invoke();
            current = r;
            // The tick starts unticked for every request and never carries over from the previous
            // one.
            dontAsk = false;

            SetTitle(string.IsNullOrEmpty(r.Title) ? Tr.T("ยืนยัน") : r.Title);

            bool showHead = r.ShowItem || !string.IsNullOrEmpty(r.Headline) || !string.IsNullOrEmpty(r.Change);
            head.gameObject.SetActive(showHead);
            if (showHead)
            {
                // The item is looked up only when ShowItem is set. An id missing from the table
                // leaves the icon off and the name empty unless a Headline is given.
                RanItemTable.Item item = r.ShowItem ? RanItemTable.Get(r.Item.MainId, r.Item.SubId) : null;
                icon.sprite = item != null ? item.Icon : null;
                icon.enabled = item != null && item.Icon != null;
                // A header with only a headline or change text hides the icon frame instead of
                // showing an empty slot.
                icon.transform.parent.gameObject.SetActive(r.ShowItem);
                if (r.ShowItem) { RanItemPeek.Set(icon, r.Item); }
                nameText.text = !string.IsNullOrEmpty(r.Headline)
                    ? r.Headline
                    : (item != null ? RanItemInfoWindow.NameOf(item, r.Item, out _) : string.Empty);
                nameText.color = item != null ? RanItemColors.Rank(item.Level) : TextOn;
                changeText.text = r.Change ?? string.Empty;
                // Aligned with where the body reads from, so the header belongs to it.
                float textX = r.ShowItem ? Design.Icon + 14f : 8f;
                SetX(nameText.rectTransform, textX);
                SetX(changeText.rectTransform, textX);
            }

            StringBuilder body = new StringBuilder();
            foreach (string line in r.Lines)
            {
                if (body.Length > 0) { body.Append('\n'); }
                body.Append(line);
            }
            // Body order is fixed: lines, then checks, then risk, then block reason, then note.
            // The block reason always sits right above the note.
            if (r.Status.Count > 0)
            {
                if (body.Length > 0) { body.Append('\n'); }
                for (int i = 0; i < r.Status.Count; i++)
                {
                    (bool ok, string text) = r.Status[i];
                    if (i > 0) { body.Append('\n'); }
                    body.Append("<color=").Append(ok ? HexOk : HexNo).Append(">")
                        .Append(ok ? "✓ " : "✗ ").Append(text).Append("</color>");
                }
            }
            if (!string.IsNullOrEmpty(r.Risk))
            {
                if (body.Length > 0) { body.Append('\n'); }
                body.Append("<color=").Append(HexRisk).Append("><b>").Append(r.Risk).Append("</b></color>");
            }
            if (!string.IsNullOrEmpty(r.BlockReason))
            {
                if (body.Length > 0) { body.Append('\n'); }
                body.Append("<color=").Append(HexRisk).Append("><b>").Append(r.BlockReason).Append("</b></color>");
            }
            if (!string.IsNullOrEmpty(r.Note))
            {
                if (body.Length > 0) { body.Append('\n'); }
                // The note's rich-text size is computed in scaled pixels, so it tracks Scale like
                // the other fonts.
                body.Append("<size=").Append(Mathf.Max(MinFont, Mathf.RoundToInt(11 * Scale)))
                    .Append("><color=").Append(HexDim).Append(">").Append(r.Note).Append("</color></size>");
            }
            bodyText.text = body.ToString();

            // The choice is only offered for an action that can actually be remembered -
            // ticking it on a blocked confirm would pretend to store an answer the game
            // can never have reached.
            bool showAsk = !string.IsNullOrEmpty(r.DontAskKey) && string.IsNullOrEmpty(r.BlockReason);
            askRow.gameObject.SetActive(showAsk);
            PaintAsk();

            // The body starts below the item header and ends above the don't-ask row
            // and the button row, so its top and height follow what is shown.
            float bodyTop = showHead ? Design.Pad + 60f + 8f : Design.Pad;
            // bodyBottom is 360 - 12 - 44 - 6 = 298, or 270 with the don't-ask row. With both
            // header and ask row, the body is 190 design px tall, and never less than 20.
            float bodyBottom = (Design.Height - Design.Pad - Design.ButtonH - 6f) - (showAsk ? Design.AskH + 4f : 0f);
            RectTransform bt = bodyText.rectTransform;
            // Negative y because design offsets run down from the panel's top edge.
            bt.anchoredPosition = new Vector2(bt.anchoredPosition.x, -bodyTop * Scale);
            bt.sizeDelta = new Vector2(bt.sizeDelta.x, Mathf.Max(20f, bodyBottom - bodyTop) * Scale);

            BuildButtons(r);
            Show();
        }

        private void SetX(RectTransform rt, float x)
        {
            float w = Design.Width - Design.Pad * 2 - x - 8f;
            rt.anchoredPosition = new Vector2(x * Scale, rt.anchoredPosition.y);
            rt.sizeDelta = new Vector2(w * Scale, rt.sizeDelta.y);
        }

        private void PaintAsk()
        {
            if (askText == null || current == null) { return; }
            string what = string.IsNullOrEmpty(current.DontAskLabel) ? Tr.T("เรื่องนี้") : current.DontAskLabel;
            askText.text = (dontAsk ? "<color=#7CE08A>[✓]</color> " : "[  ] ")
                + Tr.F("ไม่ต้องถามอีกสำหรับ{0}", what);
        }

        private void BuildButtons(Request r)
        {
            // Destroy only takes effect at the end of the frame. Old buttons are disabled and
            // renamed first so they neither draw nor answer a tap alongside the new ones. The loop
            // walks backwards over the children.
            for (int i = buttonRow.childCount - 1; i >= 0; i--)
            {
                GameObject old = buttonRow.GetChild(i).gameObject;
                old.SetActive(false);
                old.name += " (retired)";
                Destroy(old);
            }
            bool canSuggest = !string.IsNullOrEmpty(r.SuggestLabel) && r.OnSuggest != null;
            bool blocked = !string.IsNullOrEmpty(r.BlockReason);
            float rowW = Design.Width - Design.Pad * 2;
            int buttons = canSuggest ? 3 : 2;
            float gap = 8f;
            // Two buttons: (416 - 8) / 2 = 204 each. Three buttons: (416 - 16) / 3 ≈ 133.3 each.
            float bw = (rowW - gap * (buttons - 1)) / buttons;
            float x = 0f;

            if (canSuggest)
            {
                Btn("Suggest", x, bw, r.SuggestLabel, BtnSuggest, Suggest);
                x += bw + gap;
            }
            string yes = string.IsNullOrEmpty(r.ConfirmLabel) ? Tr.T("ยืนยัน") : r.ConfirmLabel;
            RectTransform ok = Btn("Ok", x, bw, yes, blocked ? BtnOff : (r.Danger ? BtnDanger : BtnConfirm), () =>
            {
                // The block is checked again at press time, since the button being disabled is the
                // only other guard.
                if (current != null && string.IsNullOrEmpty(current.BlockReason)) { Finish(true); }
            });
            if (blocked)
            {
                RanHudButton rb = ok.GetComponent<RanHudButton>();
                if (rb != null) { rb.Interactable = false; }
            }
            x += bw + gap;
            Btn("Cancel", x, bw, Tr.T("ยกเลิก"), BtnCancel, () => Finish(false));
        }

        private RectTransform Btn(string id, float x, float w, string caption, Color tint, Action onClick)
        {
            return RanPartyWindowParts.RectButton(
                (p, n, pos) => Place(p, n, pos),
                Scale,
                (p, n, pos, text) => TextAt(p, n, pos, text, TextAnchor.MiddleLeft),
                buttonRow,
                id,
                new Vector4(x, 0, w, Design.ButtonH),
                caption,
                tint,
                onClick);
        }

        private void Finish(bool yes)
        {
            // Cleared before any callback. A Show called from OnConfirm then opens fresh instead
            // of cancelling the request that just confirmed.
            Request r = current;
            current = null;
            if (r == null) { return; }
            if (IsOpen) { Hide(); }
            if (yes)
            {
                // The choice is stored only on confirm with the tick set. Cancelling with it
                // ticked stores nothing.
                if (dontAsk && !string.IsNullOrEmpty(r.DontAskKey))
                {
                    // Saved at once so the choice survives the app being killed right after. A
                    // failed write is ignored and the prompt simply returns.
                    try { PlayerPrefs.SetInt(PrefPrefix + r.DontAskKey, 1); PlayerPrefs.Save(); }
                    catch { }
                }
                r.OnConfirm?.Invoke();
            }
            else { r.OnCancel?.Invoke(); }
        }

        private void Suggest()
        {
            // The alternative ends the request without OnConfirm or OnCancel, and the tick is not
            // stored.
            Request r = current;
            current = null;
            if (r == null) { return; }
            if (IsOpen) { Hide(); }
            r.OnSuggest?.Invoke();
        }

        /// <summary>
        /// One confirm: the item it is about, the change, the risk, the checks that
        /// passed or failed, and what the player could do about it first. Every field
        /// is optional; an empty request degenerates to a plain title/message confirm.
        /// </summary>
        public sealed class Request
        {
            public string Title;
            public RanUnityClient.Network.GameSession.OwnedItem Item;
            public bool ShowItem;
            public string Headline;
            public string Change;
            public string Risk;
            public string Note;
            public string ConfirmLabel;
            public bool Danger;

            /// <summary>
            /// When set the confirm cannot be pressed and this is shown in red in the
            /// body as the reason.
            /// </summary>
            public string BlockReason;
            public readonly List<string> Lines = new List<string>();
            public readonly List<(bool ok, string text)> Status = new List<(bool, string)>();
            public Action OnConfirm;
            public Action OnCancel;

            /// <summary>
            /// An optional second way out - <c>XCH_ITEM_CHECK_OPEN</c>'s
            /// "Select XChange". Absent, the button does not exist; the dialog keeps its
            /// two-button shape for every other caller.
            /// </summary>
            public string SuggestLabel;
            public Action OnSuggest;

            /// <summary>
            /// What the <c>Don't ask again</c> tick is remembered under, and a noun for its
            /// own label ("ไม่ต้องถามอีกสำหรับ...") - the one thing the player is actually
            /// choosing. Absent, the switch does not exist.
            /// </summary>
            public string DontAskKey;
            public string DontAskLabel;

            public Request Line(string text)
            {
                // Null or empty text is dropped, so it never adds a blank line.
                if (!string.IsNullOrEmpty(text)) { Lines.Add(text); }
                return this;
            }

            public Request Ok(string text) { Status.Add((true, text)); return this; }
            public Request Missing(string text) { Status.Add((false, text)); return this; }
        }
    }
}
