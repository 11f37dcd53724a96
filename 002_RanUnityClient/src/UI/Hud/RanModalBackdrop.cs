using System;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    // Dims the world behind a HUD popup panel. RanModalBackdrop.Attach adds a full-screen dim
    // image + tap-outside button as a sibling of the panel at a smaller sibling index, so the
    // panel draws on top of it while the world behind stays visible but dimmed. The dim catches
    // clicks that land outside the panel (optionally closing the popup). A separate Follower
    // component on the panel keeps the dim's visibility tied to the panel's own SetActive calls.

    /// <summary>
    /// Attach a dim + tap-outside-to-close backdrop to an already-built popup panel.
    /// </summary>
    public static class RanModalBackdrop
    {
        /// <param name="panel">The popup's own root RectTransform (the thing being shown/hidden).</param>
        /// <param name="alpha">Dim strength (0..1).</param>
        /// <param name="onTapOutside">Called when the player taps the dim (outside the panel) — close the popup.</param>
        public static GameObject Attach(RectTransform panel, float alpha = 0.55f, Action onTapOutside = null)
        {
            // Returns null and attaches nothing when there is no panel or its parent is not a
            // RectTransform, because the dim is sized by stretching across that parent.
            if (panel == null) return null;
            var parentRt = panel.parent as RectTransform;
            if (parentRt == null) return null;

            var dim = new GameObject("ModalBackdrop", typeof(RectTransform), typeof(Image), typeof(Button));
            dim.transform.SetParent(parentRt, false);
            var drt = dim.GetComponent<RectTransform>();
            // Anchors at 0..1 with zero offsets stretch the dim over the whole parent rect.
            drt.anchorMin = Vector2.zero;
            drt.anchorMax = Vector2.one;
            drt.offsetMin = Vector2.zero;
            drt.offsetMax = Vector2.zero;

            var img = dim.GetComponent<Image>();
            img.color = new Color(0f, 0f, 0f, Mathf.Clamp01(alpha));
            // The dim stays a raycast target even with no callback, so taps outside the panel are
            // still swallowed rather than reaching whatever lies behind it.
            img.raycastTarget = true;

            var btn = dim.GetComponent<Button>();
            // No colour transition, so pressing the dim does not flash its tint.
            btn.transition = Selectable.Transition.None;
            if (onTapOutside != null) btn.onClick.AddListener(() => onTapOutside());

            // Place dim directly BELOW the panel in sibling order: the dim still spans the whole
            // screen and blocks input aimed at the world behind the popup, but the panel draws
            // ON TOP of it and is what remains tappable — a click that lands on the dim
            // (i.e. outside the panel) goes to the tap-outside callback instead.
            dim.transform.SetSiblingIndex(panel.GetSiblingIndex());
            // AddComponent on an active panel runs Follower.OnEnable at once, while Dim is still
            // unset, so that first call does nothing.
            panel.gameObject.AddComponent<Follower>().Dim = dim;
            // Because of that, the initial visibility is set here by hand to match the panel.
            dim.SetActive(panel.gameObject.activeSelf);
            return dim;
        }

        /// <summary>The dim attached to this panel, if any (null otherwise).</summary>
        public static GameObject DimOf(GameObject panel)
        {
            // Null for a null panel or for one that never went through Attach.
            return panel != null && panel.TryGetComponent(out Follower f) ? f.Dim : null;
        }

        // Keeps the dim's visible/hidden state tied to the panel's own SetActive() calls
        // (popup modules use SetActive(false)/(true) as their show/hide), wired up via
        // OnEnable/OnDisable rather than having every call site know about the dim.
        private sealed class Follower : MonoBehaviour
        {
            public GameObject Dim;

            private void OnEnable()
            {
                if (Dim == null) return;
                Dim.SetActive(true);
                // Re-assert the order on every enable: dim just below the panel, both at the end
                // of the parent's children. Only when the dim still shares the panel's parent —
                // a caller may have re-parented the panel elsewhere.
                if (Dim.transform.parent != transform.parent) return;
                // Dim goes last, then the panel goes last, which leaves the dim directly under the
                // panel at the top of the parent's children.
                Dim.transform.SetAsLastSibling();
                transform.SetAsLastSibling();
            }

            private void OnDisable()
            {
                if (Dim != null) Dim.SetActive(false);
            }

            private void OnDestroy()
            {
                // A popup that's actually destroyed (not just hidden) takes its backdrop with it
                // rather than leaking an orphan dim layer.
                if (Dim != null) Destroy(Dim);
            }
        }
    }
}
