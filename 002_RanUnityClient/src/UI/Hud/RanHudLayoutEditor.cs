/*
 * Runs an in-game layout editor over the mobile HUD. Open creates the editor on the HUD's root
 * canvas, and Build records every layout element's position and scale, lays a tinted handle over
 * each editable element and builds a toolbar. Each frame, LateUpdate refits the handles to the
 * live element bounds, so they follow the moves made by the nested Handle drags and the resizes
 * made by the −/+ buttons. Every move or resize is clamped to the canvas. Cancel (button or
 * Escape) writes the recorded values back, while Save writes non-default elements to
 * RanHudUserLayout; both end in Close, and OnDestroy clears Instance so Open can run again.
 */
using System;
using System.Collections.Generic;
using RanUnityClient.Assets;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// Drag-and-resize editor for the mobile HUD. Each editable element gets a highlighted frame
    /// you drag to reposition; select it and use &minus; / + to resize.
    ///
    /// Save stores only the elements that differ from the default layout, per account.
    /// </summary>
    public sealed class RanHudLayoutEditor : MonoBehaviour
    {
        /// <summary>
        /// Used with overrideSorting on the editor's own Canvas so its overlay sorts above the
        /// HUD's canvases.
        /// </summary>
        const int SortingOrder = 31000;
        /// <summary>
        /// Each −/+ press changes Scale by this amount, which the toolbar shows as 10 percentage
        /// points, e.g. 1.0 (100%) becomes 1.1 (110%).
        /// </summary>
        const float ScaleStep = 0.10f;
        // Never let a shrunk element disappear - keep a grabbable minimum.
        const float MinHandle = 48f;

        /// <summary>
        /// The idle fill and edge colors; Handle.Paint swaps them for the Selected pair when a
        /// handle is picked.
        /// </summary>
        static readonly Color HandleFill = new Color(0.30f, 0.72f, 1f, 0.16f);
        static readonly Color HandleEdge = new Color(0.40f, 0.82f, 1f, 0.95f);
        static readonly Color SelectedFill = new Color(1f, 0.82f, 0.30f, 0.22f);
        static readonly Color SelectedEdge = new Color(1f, 0.86f, 0.36f, 1f);
        static readonly Color BarBack = Ep1Theme.A(Ep1Theme.Deep, 0.94f);
        static readonly Color BtnBack = new Color(0.22f, 0.24f, 0.28f, 1f);
        static readonly Color BtnGold = new Color(0.55f, 0.42f, 0.12f, 1f);
        static readonly Color TextOn = Ep1Theme.Light;
        static readonly Color TextDim = Ep1Theme.Muted;

        /// <summary>
        /// Open sets hud and canvas before calling Build; canvas is always the root canvas.
        /// </summary>
        RanHudMobile hud;
        Canvas canvas;
        RectTransform root;
        /// <summary>
        /// HUD scale factor derived from the canvas width in Build; it multiplies handle minimums,
        /// label sizes and button text.
        /// </summary>
        float ui = 1f;
        Font font;

        /// <summary>
        /// One handle per editable element; SyncHandles walks this list every frame.
        /// </summary>
        readonly List<Handle> handles = new List<Handle>();
        /// <summary>
        /// The handle that −/+ act on; null means nothing is selected and the toolbar shows the
        /// prompt text.
        /// </summary>
        Handle selected;
        Text selName;
        Text selScale;
        Text hint;
        // Snapshot so Cancel can restore the pre-edit layout.
        readonly Dictionary<RanHudLayoutElement, (Vector2 pos, float scale)> snapshot
            = new Dictionary<RanHudLayoutElement, (Vector2, float)>();
        /// <summary>
        /// True only when Build switched a hidden chat panel on, so Close hides only what the
        /// editor itself showed.
        /// </summary>
        bool chatForced;

        /// <summary>
        /// Assigned only after Build finishes, so IsOpen stays false while the editor is being
        /// built.
        /// </summary>
        public static RanHudLayoutEditor Instance { get; private set; }
        public static bool IsOpen => Instance != null;

        /// <summary>
        /// Returns without doing anything when there is no HUD, when an editor is already open, or
        /// when the HUD has no parent Canvas.
        /// </summary>
        public static void Open()
        {
            var hud = RanHudMobile.Instance;
            if (hud == null) return;
            if (Instance != null) return;  // already editing
            var canvas = hud.GetComponentInParent<Canvas>();
            if (canvas == null) return;
            // The root canvas is used so the overlay covers the whole screen even when the HUD
            // sits in a nested canvas.
            canvas = canvas.rootCanvas;
            RanOptionWindow.Close();

            // The object is created with a RectTransform so that Build can cast transform to
            // RectTransform.
            var go = new GameObject("RanHudLayoutEditor", typeof(RectTransform));
            go.transform.SetParent(canvas.transform, false);
            var e = go.AddComponent<RanHudLayoutEditor>();
            e.hud = hud;
            e.canvas = canvas;
            e.Build();
            Instance = e;
        }


        // ---------------------------------------------------------------- build

        void Build()
        {
            // Size the chrome from the canvas width so it stays readable at any resolution.
            font = RanFont.Main ?? Font.CreateDynamicFontFromOSFont("Arial", 14);
            var canvasRect = canvas.transform as RectTransform;
            // The width falls back to 1920 when the canvas transform is not a RectTransform.
            ui = RanUiScale.HudScale(canvasRect != null ? canvasRect.rect.width : 1920f);

            // Fullscreen host for outlines + toolbar, drawn above the HUD.
            root = (RectTransform)transform;
            root.anchorMin = Vector2.zero; root.anchorMax = Vector2.one;
            root.offsetMin = root.offsetMax = Vector2.zero;
            // A zero pivot keeps the root's local origin at its bottom-left corner, which BoundsOf
            // and handle placement rely on.
            root.pivot = Vector2.zero;
            root.SetAsLastSibling();

            // A nested Canvas with override sorting plus its own GraphicRaycaster lets the overlay
            // both draw above the HUD and receive pointer events for handles and buttons.
            var ownCanvas = gameObject.AddComponent<Canvas>();
            ownCanvas.overrideSorting = true;
            ownCanvas.sortingOrder = SortingOrder;
            gameObject.AddComponent<GraphicRaycaster>();

            // Full-screen blocker so nothing activates a button underneath.
            var blocker = new GameObject("Blocker", typeof(RectTransform), typeof(Image), typeof(Blocker));
            blocker.transform.SetParent(root, false);
            var br = (RectTransform)blocker.transform;
            br.anchorMin = Vector2.zero; br.anchorMax = Vector2.one;
            br.offsetMin = br.offsetMax = Vector2.zero;
            var bi = blocker.GetComponent<Image>();
            bi.color = new Color(0f, 0f, 0f, 0.30f);
            bi.raycastTarget = true;
            blocker.GetComponent<Blocker>().Editor = this;

            // The chat panel hides itself while the feed is quiet; pin it on for the session and
            // put the original visibility back when the editor closes.
            var chat = RanHudLayoutElement.Find("chat");
            // The chat element is shown only if it is currently inactive; an already visible chat
            // is left alone and never hidden on close.
            if (chat != null && !chat.gameObject.activeSelf) { hud.ShowChat(true); chatForced = true; }

            // Snapshot for Cancel, then build a handle for every editable element.
            snapshot.Clear();
            // Every element, editable or not, is recorded for Cancel, but only editable ones get a
            // handle.
            foreach (var el in RanHudLayoutElement.All)
            {
                if (el == null) continue;
                snapshot[el] = (el.Pos, el.Scale);
                if (el.IsEditable) handles.Add(MakeHandle(el));
            }

            BuildToolbar();
            // Select(null) runs after BuildToolbar so selName exists and shows the prompt;
            // SyncHandles places the handles before the first frame is drawn.
            Select(null);
            SyncHandles();
        }

        Handle MakeHandle(RanHudLayoutElement el)
        {
            // The Image on the handle itself is the hit area for presses and drags, and the Handle
            // component receives those events.
            var go = new GameObject("Handle_" + el.Id, typeof(RectTransform), typeof(Image), typeof(Handle));
            go.transform.SetParent(root, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = rt.anchorMax = Vector2.zero;
            rt.pivot = Vector2.zero;   // origin bottom-left: position + size map 1:1
            var fill = go.GetComponent<Image>();          // the drag surface, clearly tinted
            fill.color = HandleFill;
            fill.raycastTarget = true;

            var h = go.GetComponent<Handle>();
            h.Editor = this;
            h.Element = el;
            h.Rect = rt;
            h.Fill = fill;
            // The edges are built in order top, bottom, left and right, each 2 units thick.
            h.Edges = new[]               // bright border, so the touch zone reads at a glance
                          {
                              Edge(rt, new Vector2(0, 1), new Vector2(1, 1), new Vector2(0, 2)),
                              Edge(rt, new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 2)),
                              Edge(rt, new Vector2(0, 0), new Vector2(0, 1), new Vector2(2, 0)),
                              Edge(rt, new Vector2(1, 0), new Vector2(1, 1), new Vector2(2, 0)),
                          };
            // A top-left caption inset by 4 and 3 units, 300 units wide with overflow allowed, so
            // long names are not wrapped.
            h.Label = MakeText(rt, Tr.T(el.Caption), Mathf.RoundToInt(13 * ui), TextAnchor.UpperLeft, TextOn);
            var lt = h.Label.rectTransform;
            lt.anchorMin = lt.anchorMax = new Vector2(0, 1);
            lt.pivot = new Vector2(0, 1);
            lt.anchoredPosition = new Vector2(4f, -3);
            lt.sizeDelta = new Vector2(300, 20f * ui);
            // Starts in the unselected colors.
            h.Paint(false);
            return h;
        }

        /// <summary>
        /// The anchors span one side of the parent, and the pivot sits on that side, so the line
        /// lies just inside it. For example, the top edge has anchors (0,1)-(1,1), pivot (0.5,1)
        /// and size (0,2), which gives a full-width bar 2 units tall hanging down from the top.
        /// </summary>
        static Image Edge(RectTransform parent, Vector2 aMin, Vector2 aMax, Vector2 thickness)
        {
            var go = new GameObject("Edge", typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = aMin; rt.anchorMax = aMax;
            rt.pivot = new Vector2(aMin.x == aMax.x ? aMin.x : 0.5f, aMin.y == aMax.y ? aMin.y : 0.5f);
            rt.anchoredPosition = Vector2.zero;
            rt.sizeDelta = thickness;   // thin line on one axis; the other axis stretches full length
            var img = go.GetComponent<Image>();
            img.color = HandleEdge;
            // With raycasting off, presses on the border fall through to the handle's fill, so the
            // border never steals a drag.
            img.raycastTarget = false;
            return img;
        }

        // Bounds of an element's rect in the root's local pixel space. Origin is bottom-left because
        // the root uses a 0..1 anchor with zero offsets, so these coordinates equal anchoredPosition
        // and sizeDelta directly.
        readonly Vector3[] corners = new Vector3[4];
        Rect BoundsOf(RanHudLayoutElement el) => BoundsOf(el.Rect);
        Rect BoundsOf(RectTransform rt)
        {
            // Each world corner is mapped into root space, and their min/max forms an axis-aligned
            // box that stays correct for scaled or nested elements.
            rt.GetWorldCorners(corners);
            float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
            for (int i = 0; i < 4; i++)
            {
                var p = root.InverseTransformPoint(corners[i]);   // root-local space, bottom-left origin
                if (p.x < minX) minX = p.x;
                if (p.y < minY) minY = p.y;
                if (p.x > maxX) maxX = p.x;
                if (p.y > maxY) maxY = p.y;
            }
            return Rect.MinMaxRect(minX, minY, maxX, maxY);
        }

        void SyncHandles()
        {
            // For example, with ui = 1.5 the floor is 72 units.
            float floor = MinHandle * ui;
            foreach (var h in handles)
            {
                if (h == null || h.Element == null) continue;
                var b = BoundsOf(h.Element);
                // Keep a grabbable minimum even for a tiny element.
                var size = b.size;
                var pos = b.min;
                // A small element is padded evenly around its centre. For example, a width of 30
                // against a floor of 48 moves pos.x left by 9 and sets the width to 48.
                if (size.x < floor) { pos.x -= (floor - size.x) * 0.5f; size.x = floor; }
                if (size.y < floor) { pos.y -= (floor - size.y) * 0.5f; size.y = floor; }
                // Values are assigned only when they differ, so an idle editor does not mark the
                // handles dirty every frame.
                if (h.Rect.anchoredPosition != pos) h.Rect.anchoredPosition = pos;
                if (h.Rect.sizeDelta != size) h.Rect.sizeDelta = size;
            }
        }

        // ------------------------------------------------------------ mutation

        /// <summary>Keeps an element inside the root canvas while the editor is open.</summary>
        internal void ClampToScreen(RanHudLayoutElement el)
        {
            // Bounds are measured in root space, and the resulting shift is added directly to the
            // element's anchoredPosition.
            if (el == null || hud == null) return;
            var bounds = BoundsOf(el);
            RectTransform safeRect = canvas != null ? canvas.transform as RectTransform : null;
            // The cast to object makes this a plain reference test rather than Unity's overloaded
            // null check; the HUD transform is the fallback bounds.
            if ((object)safeRect == null) safeRect = (RectTransform)hud.transform;
            var safe = BoundsOf(safeRect);

            Vector2 shift = Vector2.zero;
            // The right edge is tested first and the left edge may then override it, so an element
            // wider than the canvas ends up left-aligned. For example, with a canvas spanning
            // 0..1000, an element at 950..1150 gets a shift of -150 and ends at 800..1000, while
            // an element at -100..1100 ends at 0..1200.
            if (bounds.xMax > safe.xMax) shift.x = safe.xMax - bounds.xMax; // nudge back inside
            if (bounds.xMin + shift.x < safe.xMin) shift.x = safe.xMin - bounds.xMin;
            if (bounds.yMax > safe.yMax) shift.y = safe.yMax - bounds.yMax;
            if (bounds.yMin + shift.y < safe.yMin) shift.y = safe.yMin - bounds.yMin;
            if (shift != Vector2.zero) el.Rect.anchoredPosition += shift;
        }

        /// <summary>Screen delta -&gt; canvas-space units.</summary>
        internal Vector2 ToCanvas(Vector2 screenDelta)
        {
            // Divides by the canvas scale factor; for example, a 30 px pointer delta at a factor
            // of 1.5 moves the element 20 units. A factor near zero is treated as 1.
            float s = canvas != null ? canvas.scaleFactor : 1f;
            return screenDelta / (s > 0.0001f ? s : 1f);
        }

        // -------------------------------------------------------- selection / toolbar

        internal void Select(Handle h)
        {
            // The old selection is repainted before the new one, so selecting the same handle
            // again leaves it highlighted.
            if (selected != null) selected.Paint(false);
            selected = h;
            if (selected != null) selected.Paint(true);
            RefreshSelection();
        }

        void RefreshSelection()
        {
            // selName stays null until BuildToolbar has run.
            if (selName == null) return;
            if (selected == null || selected.Element == null)
            {
                // When nothing is selected, the name slot shows the prompt and the scale slot
                // shows a dash.
                selName.text = Tr.T("แตะชิ้นที่ต้องการย่อขยาย");
                selScale.text = "-";
                return;
            }
            selName.text = Tr.T(selected.Element.Caption);
            // For example, a Scale of 1.1 shows as "110%".
            selScale.text = Mathf.RoundToInt(selected.Element.Scale * 100f) + "%";
        }

        void NudgeScale(float step)
        {
            // The step is added straight to the element's Scale; the handle is resized on the next
            // LateUpdate when SyncHandles refits it.
            if (selected == null || selected.Element == null) return;
            selected.Element.Scale += step;
            ClampToScreen(selected.Element);   // growing past the screen edge shouldn't hide it
            RefreshSelection();
        }

        void BuildToolbar()
        {
            // For example, with ui = 1 on a 1800-wide touch canvas: min(1800 × 0.96 / 900, 2) =
            // 1.92, so the toolbar is 1728 units wide. PC layouts keep scale = ui.
            float scale = ui;
            // On touch layouts, widen the toolbar up to 96% of the canvas (at most twice the HUD
            // scale) so every control stays readable.
            if (!RanPcSkillBar.UsesPcLayout)
            {
                var canvasRect = canvas != null ? canvas.transform as RectTransform : null;
                float canvasWidth = canvasRect != null ? canvasRect.rect.width : 900f;
                scale = Mathf.Max(scale, Mathf.Min(canvasWidth * 0.96f / 900f, ui * 2f));
            }
            float barW = 900f * scale;   // wide enough for the full control row
            float barH = 56f * scale;
            float btnH = 42f * scale;
            var bar = new GameObject("Toolbar", typeof(RectTransform), typeof(Image));
            bar.transform.SetParent(root, false);
            var brt = (RectTransform)bar.transform;
            brt.anchorMin = brt.anchorMax = new Vector2(0.5f, 1f);
            brt.pivot = new Vector2(0.5f, 1f);
            brt.anchoredPosition = new Vector2(0f, -6f * scale);
            brt.sizeDelta = new Vector2(barW, barH);
            var bg = bar.GetComponent<Image>();
            // The HUD plate sprite, 9-sliced so it scales with the UI size without smearing the corners.
            bg.sprite = RanHudSkin.Plate;
            bg.type = Image.Type.Sliced;
            // Keep the border thickness constant at every editor scale.
            bg.pixelsPerUnitMultiplier = 1f / Mathf.Max(0.01f, scale);
            bg.color = BarBack;
            bg.raycastTarget = true;

            // x is a running left cursor: each control is placed at x, then x advances by that
            // control's width plus a small gap. The row ends at about 780 × scale, inside the 900
            // × scale bar.
            float x = 12 * scale;
            selName = MakeText(brt, string.Empty, Mathf.RoundToInt(16 * scale), TextAnchor.MiddleLeft, TextOn);
            PlaceLeft(selName.rectTransform, x, 220 * scale, btnH);
            x += 226 * scale;

            // Each press plays the click sound, then nudges the selected element by one step.
            MakeButton(brt, "−", x, 46 * scale, btnH, BtnBack, () => NudgeScale(-ScaleStep));
            x += 50 * scale;
            selScale = MakeText(brt, "-", Mathf.RoundToInt(16 * scale), TextAnchor.MiddleCenter, TextOn);
            PlaceLeft(selScale.rectTransform, x, 64 * scale, btnH);
            x += 66 * scale;
            MakeButton(brt, "+", x, 46 * scale, btnH, BtnBack, () => NudgeScale(+ScaleStep));
            x += 62 * scale;

            // Reset and Cancel use the grey back color, while Save gets the gold one.
            MakeButton(brt, Tr.T("รีเซ็ต"), x, 112 * scale, btnH, BtnBack, ResetAll);
            x += 118 * scale;
            MakeButton(brt, Tr.T("ยกเลิก"), x, 112 * scale, btnH, BtnBack, Cancel);
            x += 118 * scale;
            MakeButton(brt, Tr.T("บันทึก"), x, 128 * scale, btnH, BtnGold, SaveAndClose);

            // The hint sits below the toolbar, because the bar's 6-unit offset plus its 56-unit
            // height ends at 62 × scale, just above the hint's 66.
            hint = MakeText(root,
                Tr.Pick("ลากกรอบเพื่อย้าย · แตะเลือกแล้วกด − / + เพื่อย่อขยาย · บันทึกแยกต่อบัญชี (ไอดี)",
                        "Drag a frame to move · tap it, then − / + to resize · saved per account"),
                Mathf.RoundToInt(15 * scale), TextAnchor.MiddleCenter, TextDim);
            var ht = hint.rectTransform;
            ht.anchorMin = ht.anchorMax = new Vector2(0.5f, 1f);
            ht.pivot = new Vector2(0.5f, 1f);
            ht.anchoredPosition = new Vector2(0f, -66f * scale);
            ht.sizeDelta = new Vector2(barW, 22f * scale);
            Shadow(hint);
        }

        /// <summary>
        /// Anchors and pivot are set to the parent's left-middle, so x is measured from the
        /// toolbar's left edge and the control is vertically centred.
        /// </summary>
        void PlaceLeft(RectTransform rt, float x, float w, float h)
        {
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 0.5f);
            rt.pivot = new Vector2(0f, 0.5f);
            rt.anchoredPosition = new Vector2(x, 0f);
            rt.sizeDelta = new Vector2(w, h);
        }

        Button MakeButton(RectTransform parent, string caption, float x, float w, float h, Color back,
                          UnityEngine.Events.UnityAction onClick)
        {
            var go = new GameObject("Btn_" + caption, typeof(RectTransform), typeof(Image), typeof(Button));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            PlaceLeft(rt, x, w, h);
            var img = go.GetComponent<Image>();
            img.sprite = RanHudSkin.Plate;
            img.type = Image.Type.Sliced;
            // This uses ui rather than the widened toolbar scale, as does the caption size below,
            // so button text and borders do not grow with the touch widening.
            img.pixelsPerUnitMultiplier = 1f / Mathf.Max(0.01f, ui);
            img.color = back;
            img.raycastTarget = true;
            var btn = go.GetComponent<Button>();
            // The click sound is played first, and RanAudioManager.Instance may be null.
            btn.onClick.AddListener(() =>
            {
                RanAudioManager.Instance?.PlayButtonClick();
                onClick();
            });

            var txt = MakeText(rt, caption, Mathf.RoundToInt(17 * ui), TextAnchor.MiddleCenter, TextOn);
            txt.fontStyle = FontStyle.Bold;
            txt.rectTransform.anchorMin = Vector2.zero;
            txt.rectTransform.anchorMax = Vector2.one;
            txt.rectTransform.offsetMin = txt.rectTransform.offsetMax = Vector2.zero;
            return btn;
        }

        Text MakeText(Transform parent, string content, int size, TextAnchor align, Color color)
        {
            var go = new GameObject("Text", typeof(RectTransform), typeof(Text));
            go.transform.SetParent(parent, false);
            var t = go.GetComponent<Text>();
            t.font = font;
            t.text = content;
            // Font sizes below 9 are raised to 9, so small ui values stay legible.
            t.fontSize = Mathf.Max(9, size);
            t.alignment = align;
            t.color = color;
            t.raycastTarget = false;
            // Overflow on both axes means captions are never wrapped or clipped by their rects.
            t.horizontalOverflow = HorizontalWrapMode.Overflow;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            return t;
        }

        static void Shadow(Text t)
        {
            var s = t.gameObject.AddComponent<Shadow>();
            s.effectColor = new Color(0f, 0f, 0f, 0.9f);
            s.effectDistance = new Vector2(1.2f, -1.2f);
        }

        // ------------------------------------------------------------- actions

        void ResetAll()
        {
            // Only the live layout changes here; nothing is saved until Save, and Cancel still
            // restores the values recorded when the editor opened.
            foreach (var el in RanHudLayoutElement.All)
                if (el != null) el.ResetToDefault();
            RefreshSelection();
            if (hint != null) hint.text = Tr.T("คืนค่าเริ่มต้นแล้ว - กด บันทึก เพื่อยืนยัน หรือ ยกเลิก เพื่อกลับไปผังเดิม");
        }

        void Cancel()
        {
            // Destroyed elements compare equal to null through Unity's operator and are skipped.
            foreach (var kv in snapshot)
            {
                if (kv.Key == null) continue;
                kv.Key.Pos = kv.Value.pos;
                kv.Key.Scale = kv.Value.scale;
            }
            Close();
        }

        /// <summary>
        /// An element that is back at its default has any stored entry removed, so a stale override
        /// does not survive the save.
        /// </summary>
        void SaveAndClose()
        {
            // An element only gets an entry when it differs from the default layout.
            foreach (var el in RanHudLayoutElement.All)
            {
                if (el == null) continue;
                if (el.IsDefault) RanHudUserLayout.Remove(el.Id);
                else RanHudUserLayout.Set(el.Id, el.ToEntry());
            }
            // Everything is persisted once, after all entries have been updated.
            RanHudUserLayout.Save();
            hud?.ShowNotice(Tr.T("บันทึกผัง UI แล้ว"));
            Close();
        }

        void Close()
        {
            // The chat panel is hidden only when Build forced it on, which restores its visibility
            // from before the editor opened.
            if (chatForced && hud != null) hud.ShowChat(false);
            chatForced = false;
            // Destroying the object triggers OnDestroy, which clears Instance.
            Destroy(gameObject);
        }

        void LateUpdate()
        {
            // If the HUD was destroyed, close instead of touching freed RectTransforms.
            if (hud == null) { Destroy(gameObject); return; }
            // The handles are refitted after the frame's drags and scale changes.
            SyncHandles();
            var kb = Keyboard.current;
            // Keyboard.current can be null, for example on touch-only devices, so it is checked
            // before the Escape test.
            if (kb != null && kb.escapeKey.wasPressedThisFrame) Cancel();   // same close contract as modals
        }

        void OnDestroy()
        {
            // Instance is cleared only when it points at this editor.
            if (Instance == this) Instance = null;
        }

        // A tap on empty screen inside the editor deselects.
        sealed class Blocker : MonoBehaviour, IPointerDownHandler
        {
            public RanHudLayoutEditor Editor;
            /// <summary>
            /// Clears the selection, so the −/+ buttons do nothing until a handle is pressed again.
            /// </summary>
            public void OnPointerDown(PointerEventData e) { Editor?.Select(null); }
        }

        /// <summary>One draggable rectangle per HUD element.</summary>
        internal sealed class Handle : MonoBehaviour, IPointerDownHandler, IBeginDragHandler, IDragHandler, IEndDragHandler
        {
            /// <summary>
            /// MakeHandle fills in these fields right after the component is added.
            /// </summary>
            public RanHudLayoutEditor Editor;
            public RanHudLayoutElement Element;
            public RectTransform Rect;
            public Image Fill;
            public Image[] Edges;
            public Text Label;

            /// <summary>
            /// on = true applies the selected colors to the fill and all edges, and false restores
            /// the idle ones.
            /// </summary>
            public void Paint(bool on)
            {
                if (Fill != null) Fill.color = on ? SelectedFill : HandleFill;
                if (Edges != null)
                    foreach (var e in Edges)
                        if (e != null) e.color = on ? SelectedEdge : HandleEdge;
            }

            public void OnPointerDown(PointerEventData e)
            {
                // Stamp the UI time so world-tap handling ignores this press.
                RanPointerGesture.LastUITime = UnityEngine.Time.time;
                // The press selects the handle before any drag starts, so a drag also makes that
                // element the target of −/+.
                Editor?.Select(this);
            }

            public void OnBeginDrag(PointerEventData e) { }

            public void OnDrag(PointerEventData e)
            {
                if (Editor == null || Element == null) return;
                // The screen-pixel delta is converted to canvas units and the element is clamped
                // after every move, so it cannot be dragged off the canvas.
                Element.Rect.anchoredPosition += Editor.ToCanvas(e.delta);
                Editor.ClampToScreen(Element);
            }

            public void OnEndDrag(PointerEventData e)
            {
                if (Editor == null || Element == null) return;
                // The element is clamped once more on release.
                Editor.ClampToScreen(Element);
            }
        }
    }
}
