using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI
{
    /// <summary>
    /// Sizes a full-screen picture to cover its parent without stretching: the sprite keeps its
    /// aspect, is centred, and the overflow on one axis is cut by the screen edge. Fits again
    /// whenever the parent's size changes.
    /// </summary>
    public sealed class CoverParentImage : MonoBehaviour
    {
        Vector2 fittedTo;

        public void Apply()
        {
            var rect = transform as RectTransform;
            var parent = transform.parent as RectTransform;
            var image = GetComponent<Image>();
            if (rect == null || parent == null || image == null || image.sprite == null) return;
            Vector2 room = parent.rect.size, art = image.sprite.rect.size;
            fittedTo = room;
            if (art.x <= 0f || art.y <= 0f || room.x <= 0f || room.y <= 0f) return;
            // The larger ratio covers both axes: 1000x1000 art in a 1920x1080 parent is 1920 square.
            float k = Mathf.Max(room.x / art.x, room.y / art.y);
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = Vector2.zero;
            rect.sizeDelta = art * k;
        }

        void LateUpdate()
        {
            var parent = transform.parent as RectTransform;
            if (parent != null && parent.rect.size != fittedTo) Apply();
        }
    }
}
