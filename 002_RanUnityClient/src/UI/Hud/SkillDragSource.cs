/*
 * Lets a skill icon be dragged onto a skill-bar slot to assign it there. Attach adds the component
 * to an icon, or reuses one already there. OnBeginDrag puts a translucent copy of the icon on top
 * of the canvas, and the copy follows the pointer. OnEndDrag removes the copy, finds the mobile or
 * PC bar slot under the pointer, and sends a quick-set request. The static Dragging flag is true
 * while a copy exists and is cleared whenever the copy is removed, including on disable or
 * destroy.
 */
using RanUnityClient.Network;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    public sealed class SkillDragSource : MonoBehaviour,
        IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        RanSkillTable.Skill skill;
        GameObject ghost;
        Canvas canvas;

        public static bool Dragging { get; private set; }

        /// <summary>
        /// Reattaching to the same object only replaces the skill, keeping one component per icon.
        /// </summary>
        public static void Attach(GameObject target, RanSkillTable.Skill skill)
        {
            var existing = target.GetComponent<SkillDragSource>();
            if (existing == null) existing = target.AddComponent<SkillDragSource>();
            existing.skill = skill;
        }

        public void OnBeginDrag(PointerEventData eventData)
        {
            // With no skill or no parent canvas, no copy is made and Dragging stays false.
            if (skill == null) return;
            canvas = GetComponentInParent<Canvas>();
            if (canvas == null) return;
            Dragging = true;
            ghost = new GameObject("SkillDragGhost", typeof(RectTransform), typeof(RawImage));
            ghost.transform.SetParent(canvas.transform, false);
            ghost.transform.SetAsLastSibling();
            var image = ghost.GetComponent<RawImage>();
            image.raycastTarget = false;
            image.color = new Color(1f, 1f, 1f, 0.85f);
            var sprite = skill.Icon;
            if (sprite != null && sprite.texture != null)
            {
                image.texture = sprite.texture;
                // A sprite may be one region of a larger texture, so uvRect gives that region in
                // 0..1 units: x 128 in a 512-wide texture gives u 0.25.
                var rect = sprite.textureRect;
                image.uvRect = new Rect(
                    rect.x / sprite.texture.width,
                    rect.y / sprite.texture.height,
                    rect.width / sprite.texture.width,
                    rect.height / sprite.texture.height);
            }
            else image.color = new Color(0.42f, 0.45f, 0.5f, 0.85f);
            var rt = (RectTransform)ghost.transform;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(72f, 72f);
            MoveGhost(eventData);
        }

        public void OnDrag(PointerEventData eventData) => MoveGhost(eventData);

        void OnDisable()
        {
            DropGhost();
        }

        void OnDestroy()
        {
            DropGhost();
        }

        void DropGhost()
        {
            Dragging = false;
            if (ghost == null) return;
            Object.Destroy(ghost);
            ghost = null;
        }

        public void OnEndDrag(PointerEventData eventData)
        {
            // The copy is removed first, so it disappears even when the drop lands on no slot.
            DropGhost();
            if (skill == null) return;
            int barSlot = BarSlotUnder(eventData);
            if (barSlot < 0) return;
            var existing = SkillOnBarSlot(barSlot);
            // Dropping the skill onto the slot that already holds it sends -1 for both ids, which
            // clears the slot.
            bool same = existing != null && existing.MainId == skill.MainId
                                         && existing.SubId == skill.SubId;
            WorldNet.Instance?.SendSkillQuickSet(barSlot, same ? -1 : skill.MainId, same ? -1 : skill.SubId);
        }

        void MoveGhost(PointerEventData eventData)
        {
            if (ghost == null || canvas == null) return;
            // For a screen-space overlay canvas, the point conversion needs a null camera.
            var camera = canvas.renderMode == RenderMode.ScreenSpaceOverlay
                ? null : canvas.worldCamera;
            if (RectTransformUtility.ScreenPointToLocalPointInRectangle(
                canvas.transform as RectTransform, eventData.position, camera,
                out var pos))
                ((RectTransform)ghost.transform).anchoredPosition = pos;
        }

        /// <summary>
        /// Returns the bar index for the first raycast hit on a mobile skill button or inside a PC
        /// bar slot, or -1 if there is none.
        /// </summary>
        static int BarSlotUnder(PointerEventData eventData)
        {
            if (EventSystem.current == null) return -1;
            var results = new System.Collections.Generic.List<RaycastResult>();
            EventSystem.current.RaycastAll(eventData, results);
            var mobileSlots = RanHudMobile.Instance != null ? RanHudMobile.Instance.SkillButtons : null;
            foreach (var result in results)
            {
                if (mobileSlots != null)
                {
                    var button = result.gameObject.GetComponentInParent<RanHudButton>();
                    if (button != null)
                        for (int i = 0; i < mobileSlots.Count; i++)
                            if (mobileSlots[i] == button) return RanSkillBar.BarIndexOf(i);
                }
                if (RanPcSkillBar.Instance != null
                    && result.gameObject.transform.IsChildOf(RanPcSkillBar.Instance.transform))
                {
                    Transform t = result.gameObject.transform;
                    while (t != null && !t.name.StartsWith("PcSlot")) t = t.parent;
                    if (t != null && int.TryParse(t.name.Substring(6), out int s))
                        return RanPcSkillBar.BarIndexOfPc(s);
                }
            }
            return -1;
        }

        static RanSkillTable.Skill SkillOnBarSlot(int barSlot)
        {
            var bar = GameSession.SkillBar;
            // An index outside the bar, or an empty slot, gives null, so the drop counts as a new
            // assignment.
            if (bar == null || barSlot < 0 || barSlot >= bar.Count || bar[barSlot].IsEmpty) return null;
            return RanSkillTable.Get(bar[barSlot].MainId, bar[barSlot].SubId);
        }
    }
}
