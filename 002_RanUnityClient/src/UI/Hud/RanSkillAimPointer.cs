using RanUnityClient.World;
using UnityEngine;
using UnityEngine.EventSystems;

namespace RanUnityClient.UI.Hud
{
    // The touch field behind aim mode: it tracks one finger and, while the owning slot has
    // it feeding, forwards that finger's position to the skill aim.
    public sealed class RanSkillAimPointer : MonoBehaviour,
        IPointerDownHandler, IPointerUpHandler, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        private RectTransform rect;
        private Canvas canvas;
        private bool down;
        private Vector2 last;
        /// <summary>
        /// int.MinValue means no finger is held. Mouse pointer ids are negative, so -1 cannot serve
        /// as the marker.
        /// </summary>
        private int finger = int.MinValue;

        // Set by the owning slot while the aim session is running.
        public bool Feeding { get; set; }

        // The field's own screen point, for the indicator.
        public Vector2 ScreenCentre
        {
            get
            {
                if (rect == null) rect = (RectTransform)transform;
                if (canvas == null) canvas = GetComponentInParent<Canvas>();
                // Overlay canvases need a null camera when converting to screen space.
                Camera cam = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay
                    ? canvas.worldCamera : null;
                return RectTransformUtility.WorldToScreenPoint(cam, rect.position);
            }
        }

        public void OnPointerDown(PointerEventData eventData)
        {
            if (eventData == null || eventData.button != PointerEventData.InputButton.Left) return;
            if (down) return;
            down = true;
            finger = eventData.pointerId;
            last = eventData.position;
        }

        public void OnPointerUp(PointerEventData eventData)
        {
            if (eventData == null || eventData.button != PointerEventData.InputButton.Left) return;
            // A release that never pressed here: the finger began elsewhere and merely ends
            // over us.
            if (!down || eventData.pointerId != finger) return;
            down = false;
            last = eventData.position;
            // Feeding is cleared before Release, so the aim session ends with this finger and only
            // one Release is sent.
            bool feeding = Feeding;
            Feeding = false;
            if (feeding) RanSkillAim.Release(finger, last);
            finger = int.MinValue;
        }

        public void OnBeginDrag(PointerEventData eventData)
        {
        }

        public void OnDrag(PointerEventData eventData)
        {
            // Drags from any other finger are ignored, so a second touch cannot steer the aim.
            if (eventData == null || !down || eventData.pointerId != finger) return;
            last = eventData.position;
            if (Feeding) RanSkillAim.Move(finger, last);
        }

        public void OnEndDrag(PointerEventData eventData)
        {
        }

        private void Update()
        {
            // A finger that holds still produces no drag event, so the last position is
            // delivered every frame.
            if (down && Feeding) RanSkillAim.Move(finger, last);
        }

        private void OnDisable()
        {
            // Aborted, not released: a finger lifting under a closing canvas is not a cast
            // the player made.
            if (!down) return;
            down = false;
            finger = int.MinValue;
            // The aim session is aborted only if this field was feeding it. Otherwise only the
            // held finger is dropped.
            if (Feeding) RanSkillAim.Abort();
            Feeding = false;
        }
    }
}
