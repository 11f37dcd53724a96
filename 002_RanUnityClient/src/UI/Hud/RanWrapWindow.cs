/*
 * A window that lets the player pick a bag item to wrap with the held wrap item or, when the held
 * item is the 900/131 unbind card, pick a bound item to unbind. Open stores the held item, hooks
 * the inventory, server-answer and feature-toggle events once, then Refresh builds the header and
 * one row per eligible bag item. Tapping a row opens a RanConfirmDialog. Its confirm sends
 * SendWrapItem with both GUIDs and sets a waiting flag that blocks further sends. The flag clears
 * on answer codes 34–36, on any bag change, or after five seconds; the window hides when the held
 * item runs out or the feature is switched off.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using RanUnityClient.Ep1;
using RanUnityClient.Network;
using RanUnityClient.World;

namespace RanUnityClient.UI.Hud
{
    /// <summary>ห่อไอเทมด้วยกระดาษห่อของขวัญ หรือปลดผูกไอเทมด้วยบัตรปลดผูก
    /// เลือกไอเทมจากกระเป๋า ยืนยันแล้วส่งคำขอไป server</summary>
    public sealed class RanWrapWindow : RanAtlasWindow
    {
        /// <summary>
        /// Layout values in design units; row heights are additionally multiplied by Scale where
        /// rows are built.
        /// </summary>
        static class Design
        {
            public const float Width = 300f;
            public const float Height = 360f;
            public const float Pad = 8f;
            public const float HeadH = 44f;
            public const float RowH = 44f;
            public const float Icon = 34f;
        }

        static readonly Color GroundBack = Ep1Theme.A(Ep1Theme.Panel, 0.98f);
        static readonly Color RowBack = Ep1Theme.Panel;
        static readonly Color RowEdge = Ep1Theme.Raised;
        static readonly Color TextOn = Ep1Theme.Light;
        static readonly Color TextDim = Ep1Theme.Muted;

        Text headName;
        Image headIcon;
        Text empty;
        RectTransform listContent;
        readonly List<GameObject> rowPool = new List<GameObject>();

        /// <summary>
        /// The held wrap item. OnItemsChanged swaps in the fresh bag copy so the header count and
        /// the GUID used for sends stay current.
        /// </summary>
        GameSession.OwnedItem wrapper;
        /// <summary>
        /// Set when a request is sent and cleared by an answer, a bag change or the timeout; while
        /// set, rows show a notice instead of a dialog.
        /// </summary>
        bool waiting;
        float waitingSince;
        const float WaitTimeout = 5f;
        /// <summary>
        /// Keeps the three event subscriptions to one set across repeated Open calls; OnDestroy
        /// removes them only if they were made.
        /// </summary>
        bool hooked;

        protected override string Title => Tr.T("\u0E2B\u0E48\u0E2D\u0E44\u0E2D\u0E40\u0E17\u0E21");
        protected override Vector2 ClientSize => new Vector2(Design.Width, Design.Height);
        protected override float BackdropAlpha => 0.35f;
        protected override float HeightFraction => 0.62f;
        protected override float MaxScreenFraction => 0.80f;

        protected override void BuildContent()
        {
            // Full-size ground that is a raycast target across the whole client area.
            var ground = Place(Body, "Ground",
                new Vector4(0f, 0f, Design.Width, Design.Height)).gameObject
                .AddComponent<Image>();
            ground.color = GroundBack;
            ground.raycastTarget = true;

            // Header strip showing the held item's icon, name and count; it takes no raycasts.
            var wrapper = Place(Body, "Wrapper",
                new Vector4(Design.Pad, Design.Pad,
                    Design.Width - Design.Pad * 2f, Design.HeadH));
            var wrapperPanel = wrapper.gameObject.AddComponent<Image>();
            wrapperPanel.color = RowBack;
            wrapperPanel.raycastTarget = false;
            RanPartyWindowParts.Outline(wrapper, RowEdge);

            var icon = Place(wrapper, "Icon",
                new Vector4(5f, 5f, Design.Icon, Design.Icon));
            headIcon = icon.gameObject.AddComponent<Image>();
            headIcon.preserveAspect = true;
            headIcon.raycastTarget = false;

            headName = TextAt(wrapper, "Name",
                new Vector4(46f, 0f, Design.Width - Design.Pad * 2f - Design.Icon - 20f,
                    Design.HeadH),
                string.Empty, TextAnchor.MiddleLeft, TextOn);
            headName.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(12f * Scale));
            headName.fontStyle = FontStyle.Bold;

            // The list starts one Pad below the header: 8 + 44 + 8 = 60, leaving 360 - 60 - 8 =
            // 292 of list height.
            var listTop = Design.Pad + Design.HeadH + Design.Pad;
            var listArea = Place(Body, "List",
                new Vector4(Design.Pad, listTop,
                    Design.Width - Design.Pad * 2f,
                    Design.Height - listTop - Design.Pad));
            // Clips rows scrolled outside the list area.
            listArea.gameObject.AddComponent<RectMask2D>();

            var content = new GameObject("Content", typeof(RectTransform));
            content.transform.SetParent(listArea, false);
            listContent = content.GetComponent<RectTransform>();
            // Content is pinned to the top edge and stretched across. The size fitter grows its
            // height to the rows' preferred heights, which gives the ScrollRect something to
            // scroll.
            listContent.anchorMin = new Vector2(0f, 1f);
            listContent.anchorMax = new Vector2(1f, 1f);
            listContent.pivot = new Vector2(0.5f, 1f);
            listContent.offsetMin = Vector2.zero;
            listContent.offsetMax = Vector2.zero;

            var layout = content.AddComponent<VerticalLayoutGroup>();
            layout.childControlWidth = true;
            // The layout sets row widths but leaves each height to the row's LayoutElement.
            layout.childControlHeight = false;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;
            layout.spacing = 3f * Scale;
            var fitter = content.AddComponent<ContentSizeFitter>();
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            var scroll = listArea.gameObject.AddComponent<ScrollRect>();
            listArea.gameObject.AddComponent<RanScrollDragSurface>();
            scroll.content = listContent;
            scroll.viewport = listArea;
            scroll.horizontal = false;
            scroll.vertical = true;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 20f;

            // Overlaid on the list area; Refresh shows it when no row was made.
            empty = TextAt(Body, "Empty",
                new Vector4(Design.Pad, listTop + 20f,
                    Design.Width - Design.Pad * 2f, 24f),
                Tr.T("\u0E44\u0E21\u0E48\u0E21\u0E35\u0E44\u0E2D\u0E40\u0E17\u0E21\u0E17\u0E35\u0E48\u0E2B\u0E48\u0E2D\u0E44\u0E14\u0E49\u0E43\u0E19\u0E01\u0E23\u0E30\u0E40\u0E1B\u0E4B\u0E32"),
                TextAnchor.MiddleCenter, TextDim);
            empty.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(12f * Scale));
            empty.gameObject.SetActive(false);
        }

        /// <summary>
        /// Returns without opening when the feature guard says off. Clearing waiting keeps a
        /// pending state from an earlier session from blocking the new one.
        /// </summary>
        public void Open(GameSession.OwnedItem heldWrapper)
        {
            // ฟีเจอร์ปิดอยู่ ไม่เปิดหน้าต่าง
            if (!Ep7FeatureState.Guard("item_wrapper")) return;
            wrapper = heldWrapper;
            waiting = false;
            if (!hooked)
            {
                hooked = true;
                GameSession.ItemsChanged += OnItemsChanged;
                WorldNet.ItemActionAnswered += OnAnswered;
                Ep7FeatureState.Changed += OnFeatureChanged;
            }
            // Refresh runs before Show so the list is built before the window appears.
            Refresh();
            Show();
        }

        void OnDestroy()
        {
            if (!hooked) return;
            GameSession.ItemsChanged -= OnItemsChanged;
            WorldNet.ItemActionAnswered -= OnAnswered;
            Ep7FeatureState.Changed -= OnFeatureChanged;
        }

        void OnFeatureChanged(string key, bool on)
        {
            // Closes only for this feature's key being turned off while the window is open.
            if (!on && key == "item_wrapper" && IsOpen) Hide();
        }

        void Update()
        {
            // server ไม่ตอบ → หมดเวลาแล้วปลดล็อก ให้ลองใหม่ได้
            if (waiting && Time.unscaledTime - waitingSince > WaitTimeout)
                waiting = false;
        }

        void OnAnswered(int code)
        {
            if (!IsOpen) return;
            switch (code)
            {
                // Only codes 34, 35 and 36 clear waiting; other codes leave it to a bag change or
                // the timeout.
                case 34: case 35: case 36: waiting = false; break;
            }
        }

        void OnItemsChanged()
        {
            if (!IsOpen) return;
            // Any bag change clears waiting, as the inventory has been updated.
            waiting = false;
            bool found = false;
            foreach (var held in GameSession.Bag)
            {
                // Matches by GUID with a positive count. If nothing matches, the wrap item is used
                // up and the window hides.
                if (held.Guid == wrapper.Guid && held.Count > 0)
                {
                    wrapper = held;
                    found = true;
                    break;
                }
            }
            if (!found) { Hide(); return; }
            Refresh();
        }

        void Refresh()
        {
            var wrapDef = RanItemTable.Get(wrapper.MainId, wrapper.SubId);
            // Hides if the held item has no table entry or is not a wrapper.
            if (wrapDef == null || !wrapDef.IsWrapper) { Hide(); return; }

            headIcon.sprite = wrapDef.Icon;
            headIcon.enabled = headIcon.sprite != null;
            RanItemPeek.Set(headIcon, wrapper);
            headName.text = $"{wrapDef.Name} x{wrapper.Count}";

            // Every refresh destroys all rows and rebuilds them; rowPool only tracks them for that
            // purpose.
            foreach (var go in rowPool) Destroy(go);
            rowPool.Clear();

            var contentW = Design.Width - Design.Pad * 2f;
            var count = 0;
            // 900/131 = บัตรปลดผูกไอเทม — ใช้ได้กับไอเทมที่ผูกติดตัวเท่านั้น
            bool unbindCard = wrapper.MainId == 900 && wrapper.SubId == 131;
            foreach (var target in GameSession.Bag)
            {
                // Skips empty stacks, the held wrapper itself and items already wrapped. Items
                // with no table entry are skipped next.
                if (target.Count <= 0 || target.Guid == wrapper.Guid || target.IsWrapped) continue;
                var targetItem = RanItemTable.Get(target.MainId, target.SubId);
                if (targetItem == null) continue;
                // In unbind mode, only bound items are listed; wrap mode uses the rules below.
                if (unbindCard) { if (!target.IsBound) continue; }
                else
                {
                    // ห่อของขวัญ: เฉพาะไอเทมที่ห่อได้ และไม่ใช่บัตรสัตว์เลี้ยง
                    if (!targetItem.IsBoxWrappable || targetItem.IsPetCard) continue;
                    // ใส่ชุดแฝงไว้ — ชุดแฝงต้องห่อได้ด้วย
                    if (target.DisguiseMid > 0)
                    {
                        var disguise = RanItemTable.Get(target.DisguiseMid, target.DisguiseSid);
                        // A disguise with no table entry does not exclude the item; only a known,
                        // non-wrappable disguise does.
                        if (disguise != null && !disguise.IsBoxWrappable) continue;
                    }
                }
                // Local copy that the row's click and confirm closures capture.
                var target1 = target;

                var row = new GameObject($"Row{count}", typeof(RectTransform));
                row.transform.SetParent(listContent, false);
                var rowRect = row.GetComponent<RectTransform>();
                var element = row.AddComponent<LayoutElement>();
                // Row height scales with Scale, e.g. 44 * 1.5 = 66 at Scale 1.5.
                element.preferredHeight = Design.RowH * Scale;
                element.minHeight = Design.RowH * Scale;

                var rowPanel = row.AddComponent<Image>();
                rowPanel.color = RowBack;
                rowPanel.raycastTarget = true;
                RanPartyWindowParts.Outline(row.GetComponent<RectTransform>(), RowEdge);

                var icon = Place(rowRect, "Icon",
                    new Vector4(5f, 5f, Design.Icon, Design.Icon));
                var iconImage = icon.gameObject.AddComponent<Image>();
                iconImage.preserveAspect = true;
                iconImage.raycastTarget = false;
                iconImage.sprite = targetItem.Icon;
                iconImage.enabled = iconImage.sprite != null;
                RanItemPeek.Set(iconImage, target1);

                var nameText = TextAt(rowRect, "Name",
                    new Vector4(46f, 3f, contentW - Design.Icon - 20f,
                        20f),
                    RanItemCustom.GradedName(targetItem, target1), TextAnchor.MiddleLeft, TextOn);
                nameText.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(12f * Scale));
                nameText.fontStyle = FontStyle.Bold;
                // The name colour follows the item's level rank, not the label default.
                nameText.color = RanItemColors.Rank(targetItem.Level);

                TextAt(rowRect, "Count",
                    new Vector4(46f, 23f, contentW - Design.Icon - 20f, 18f),
                    $"x{target1.Count}", TextAnchor.MiddleLeft, TextDim).fontSize =
                    Mathf.Max(MinFont, Mathf.RoundToInt(10f * Scale));

                var btn = row.AddComponent<RanHudButton>();
                // Row index makes each button Id unique within the list.
                btn.Id = "wrap_row" + count;
                btn.Init(rowPanel, null, null);
                btn.Released += () =>
                {
                    if (waiting) { RanHudMobile.Instance?.ShowNotice(Tr.T("\u0E01\u0E33\u0E25\u0E31\u0E07\u0E23\u0E2D\u0E40\u0E0B\u0E34\u0E23\u0E4C\u0E1F\u0E40\u0E27\u0E2D\u0E23\u0E4C...")); return; }
                    if (WorldNet.Instance == null) return;
                    // Both GUIDs are read at tap time; wrapperGuid is the field's value at that
                    // moment.
                    long targetGuid = target1.Guid;
                    long wrapperGuid = wrapper.Guid;
                    var request = new RanConfirmDialog.Request
                    {
                        Title = unbindCard
                            ? Tr.Pick("ยืนยันปลดผูกไอเทม", "Confirm unbind")
                            : Tr.T("ยืนยันห่อไอเทม"),
                        Item = target1,
                        ShowItem = true,
                        Change = unbindCard
                            ? Tr.Pick("ผูกติดตัว  →  ซื้อขาย/แลกได้", "Bound  →  Tradeable")
                            : Tr.T("ปกติ  →  ห่อของขวัญ"),
                        ConfirmLabel = unbindCard ? Tr.Pick("ปลดผูก", "Unbind") : Tr.T("ห่อ"),
                        OnConfirm = () =>
                        {
                            // Checked again at confirm, since waiting can become set after the
                            // dialog opened. Setting waiting and the timestamp before sending
                            // makes Update's timeout count from the send.
                            if (waiting || WorldNet.Instance == null) return;
                            waiting = true;
                            waitingSince = Time.unscaledTime;
                            WorldNet.Instance.SendWrapItem(targetGuid, wrapperGuid);
                        }
                    };
                    // Shows the wrap item's name and its current count at the time of the tap.
                    request.Line(Tr.F("ใช้ {0} x1 (มี {1})", wrapDef.Name, wrapper.Count));
                    request.Note = unbindCard
                        ? Tr.Pick("ใช้บัตร 1 ใบ ไอเทมจะไม่ผูกติดตัวอีก",
                                  "Uses 1 card; the item will no longer be bound")
                        : Tr.T("\u0E41\u0E01\u0E30\u0E2B\u0E48\u0E2D\u0E41\u0E25\u0E49\u0E27\u0E08\u0E30\u0E2B\u0E48\u0E2D\u0E01\u0E25\u0E31\u0E1A\u0E44\u0E21\u0E48\u0E44\u0E14\u0E49 \u0E16\u0E49\u0E32\u0E44\u0E21\u0E48\u0E21\u0E35\u0E01\u0E23\u0E30\u0E14\u0E32\u0E29\u0E2B\u0E48\u0E2D\u0E43\u0E1A\u0E43\u0E2B\u0E21\u0E48");
                    RanConfirmDialog.Show(request);
                };

                rowPool.Add(row);
                count++;
            }
            // The empty notice shows only when no row was built.
            empty.gameObject.SetActive(count == 0);
        }
    }
}
