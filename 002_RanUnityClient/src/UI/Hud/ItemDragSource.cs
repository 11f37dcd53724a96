/*
 * Pins a drug or card item to a HUD quick slot by dragging it there. Attach installs the component
 * with a resolver for the slot's item. OnBeginDrag builds a translucent icon ghost on the parent
 * canvas, and OnDrag moves it. OnEndDrag destroys the ghost and hands the item to DropOnHud, which
 * raycasts for the HUD button under the pointer. DropOnHud then sets or toggles that slot in
 * RanCardQuickSlots or RanItemQuickSlots. The ghost and canvas fields are shared between the drag
 * callbacks.
 */
using System;
using RanUnityClient.Network;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    // ลากยา/การ์ดจากช่องของในกระเป๋า มาวางบนช่อง HUD เพื่อตรึงติดช่อง
    // ทำงานฝั่ง client ล้วน ไม่ส่งข้อความไปเซิร์ฟเวอร์
    public sealed class ItemDragSource : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        /// <summary>
        /// This is called at drag start and again at drag end, so the slot's item is read fresh
        /// each time instead of being cached.
        /// </summary>
        private Func<GameSession.OwnedItem> resolve;
        private GameObject ghost;
        private Canvas canvas;

        // ผูกกับช่อง — resolve คืน OwnedItem ของช่อง ณ ตอนลาก
        public static void Attach(GameObject target, Func<GameSession.OwnedItem> resolve)
        {
            // An existing component is reused, so calling Attach again only replaces the resolver.
            var src = target.GetComponent<ItemDragSource>();
            if (src == null) src = target.AddComponent<ItemDragSource>();
            src.resolve = resolve;
        }

        private RanItemTable.Item Dragged(out GameSession.OwnedItem owned)
        {
            // With no resolver, owned becomes default. Both ids are then zero, which is treated as
            // an empty slot and gives null.
            owned = resolve != null ? resolve() : default;
            return owned.MainId != 0 || owned.SubId != 0 ? RanItemTable.Get(owned.MainId, owned.SubId) : null;
        }

        private static bool Pinnable(RanItemTable.Item item) => item != null && (item.IsDrug || item.IsCardSlotItem);

        public void OnBeginDrag(PointerEventData eventData)
        {
            var item = Dragged(out _);
            // A non-pinnable item gets no ghost. OnEndDrag still calls DropOnHud, which rejects it
            // again.
            if (!Pinnable(item)) return;
            canvas = GetComponentInParent<Canvas>();
            if (canvas == null) return;
            ghost = new GameObject("ItemDragGhost", typeof(RectTransform), typeof(Image));
            ghost.transform.SetParent(canvas.transform, false);
            // Being the last sibling makes the ghost draw above the rest of the canvas.
            ghost.transform.SetAsLastSibling();
            var img = ghost.GetComponent<Image>();
            // The ghost is excluded from raycasts so it cannot hide the HUD button beneath the
            // pointer from SlotUnder.
            img.raycastTarget = false;
            img.color = new Color(1f, 1f, 1f, 0.85f);
            img.sprite = item.Icon;
            // With no icon, the ghost shows as a grey square.
            if (item.Icon == null) img.color = new Color(0.42f, 0.45f, 0.5f, 0.85f);
            var rt = (RectTransform)ghost.transform;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(64f, 64f);
            MoveGhost(eventData);
        }

        public void OnDrag(PointerEventData eventData) => MoveGhost(eventData);

        // ช่องถูกปิดระหว่างลาก → ทิ้งไอคอนที่เหลือ
        private void OnDisable() => DropGhost();
        private void OnDestroy() => DropGhost();

        private void DropGhost()
        {
            if (ghost == null) return;
            Destroy(ghost);
            ghost = null;
        }

        public void OnEndDrag(PointerEventData eventData)
        {
            if (ghost != null)
            {
                Destroy(ghost);
                ghost = null;
            }
            Dragged(out var owned);
            DropOnHud(eventData, owned);
        }

        // ปล่อยบนช่อง HUD: การ์ดลงช่องการ์ด ยาลงช่องยา — วางซ้ำช่องเดิม=ถอดออก
        public static void DropOnHud(PointerEventData eventData, GameSession.OwnedItem owned)
        {
            // This repeats the lookup that Dragged does, because this static method may be called
            // without an ItemDragSource.
            var item = owned.MainId != 0 || owned.SubId != 0 ? RanItemTable.Get(owned.MainId, owned.SubId) : null;
            if (!Pinnable(item)) return;
            var (onCards, slot) = SlotUnder(eventData);
            if (slot < 0) return;
            if (onCards)
            {
                // An item dropped on the card row must be a card-slot item.
                if (!item.IsCardSlotItem) return;
                // วางซ้ำช่องที่ผูกอยู่ = ถอดออก
                if (RanCardQuickSlots.SlotOf(owned.MainId, owned.SubId) == slot) RanCardQuickSlots.Clear(slot);
                else RanCardQuickSlots.Set(slot, owned.MainId, owned.SubId);
            }
            else
            {
                // The potion row checks IsPotionRowItem, not IsDrug. A drug without that flag
                // shows a ghost but is not pinned.
                if (!item.IsPotionRowItem) return;
                var (m, s) = RanItemQuickSlots.Get(slot);
                // This toggles the slot. For example, if slot 2 holds (5, 10) and item (5, 10) is
                // dropped on it, the slot is cleared. Any other item overwrites it.
                if (m == owned.MainId && s == owned.SubId) RanItemQuickSlots.Clear(slot);
                else RanItemQuickSlots.Set(slot, owned.MainId, owned.SubId);
            }
        }


        private void MoveGhost(PointerEventData eventData)
        {
            if (ghost == null || canvas == null) return;
            // Overlay canvases convert screen points with a null camera, while other render modes
            // use the canvas's world camera.
            var cam = canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
            if (RectTransformUtility.ScreenPointToLocalPointInRectangle(
                (RectTransform)canvas.transform, eventData.position, cam, out var local))
            {
                ((RectTransform)ghost.transform).anchoredPosition = local;
            }
        }

        // หาช่องใต้ตัวชี้: ช่องยา (ItemButtons) หรือช่องการ์ด (CardButtons)
        private static (bool onCards, int slot) SlotUnder(PointerEventData eventData)
        {
            if (EventSystem.current == null || RanHudMobile.Instance == null)
                return (false, -1);
            var hits = new System.Collections.Generic.List<RaycastResult>();
            EventSystem.current.RaycastAll(eventData, hits);
            var itemButtons = RanHudMobile.Instance.ItemButtons;
            var cardButtons = RanHudMobile.Instance.CardButtons;
            foreach (var r in hits)
            {
                // The search walks up from each hit, so a hit on a button's child image still
                // resolves to the button.
                var b = r.gameObject.GetComponentInParent<RanHudButton>();
                if (b == null) continue;
                // Hits are checked in raycast order, with the item row tested before the card row.
                // The first hit that matches either list decides the slot.
                if (itemButtons != null)
                    for (int i = 0; i < itemButtons.Count; i++)
                        if (itemButtons[i] == b) return (false, i);
                if (cardButtons != null)
                    for (int i = 0; i < cardButtons.Count; i++)
                        if (cardButtons[i] == b) return (true, i);
            }
            return (false, -1);
        }
    }
}
