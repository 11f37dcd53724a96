using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    // A client-owned Canvas beside the game's own root canvas, drawn at a zoom of its own.
    // It copies the source canvas's render mode, camera and sorting, never modifies the
    // source itself, and follows the source's scale factor multiplied by the zoom.
    public sealed class RanSharpCanvas : MonoBehaviour
    {
        private Canvas source;
        private Canvas own;
        private CanvasScaler scaler;
        private float zoom = 1f;

        public static RectTransform Host(Transform near, string name, float zoom)
        {
            Canvas source = near != null ? near.GetComponentInParent<Canvas>() : null;
            // The root canvas is used, so the settings and scale factor copied are those of the
            // top-level canvas rather than a nested one.
            if (source != null) source = source.rootCanvas;

            GameObject go = new GameObject(name, typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler));
            // As a sibling rather than a child, it stays a root canvas, so its own CanvasScaler
            // sets its scale. Without a source it stays at the scene root, with a reference of 100
            // pixels per unit.
            if (source != null) go.transform.SetParent(source.transform.parent, false);

            RanSharpCanvas sharp = go.AddComponent<RanSharpCanvas>();
            sharp.source = source;
            sharp.own = go.GetComponent<Canvas>();
            sharp.scaler = go.GetComponent<CanvasScaler>();
            // With ConstantPixelSize, the factor Sync writes is used as is. For example, a source
            // factor of 1.5 at zoom 2 gives 3.
            sharp.scaler.uiScaleMode = CanvasScaler.ScaleMode.ConstantPixelSize;
            sharp.scaler.referencePixelsPerUnit = source != null && source.GetComponent<CanvasScaler>() != null
                ? source.GetComponent<CanvasScaler>().referencePixelsPerUnit : 100f;

            if (source != null)
            {
                sharp.own.renderMode = source.renderMode;
                sharp.own.worldCamera = source.worldCamera;
                sharp.own.planeDistance = source.planeDistance;
                sharp.own.sortingLayerID = source.sortingLayerID;
                sharp.own.sortingOrder = source.sortingOrder;
            }
            sharp.own.pixelPerfect = false;
            sharp.SetZoom(zoom);
            return (RectTransform)go.transform;
        }

        public void SetZoom(float z)
        {
            // The zoom is floored at 0.1, and Sync floors the product at 0.01, so the canvas never
            // collapses to zero scale.
            zoom = Mathf.Max(0.1f, z);
            Sync();
        }

        // Re-derive the scale from the live source scaleFactor every frame, not once at
        // build, so a later change on the source is followed. Applied only on change.
        private void Sync()
        {
            if (scaler == null) return;
            float src = source != null ? source.scaleFactor : 1f;
            float want = Mathf.Max(0.01f, src * zoom);
            if (!Mathf.Approximately(scaler.scaleFactor, want)) scaler.scaleFactor = want;

            // Follow the source's camera when it is replaced.
            if (source != null && own != null && own.renderMode != RenderMode.ScreenSpaceOverlay
                && own.worldCamera != source.worldCamera)
            {
                own.worldCamera = source.worldCamera;
            }
        }

        private void LateUpdate()
        {
            Sync();

            // Take the sorting order from active children that override sorting.
            if (own == null) return;
            int want = own.sortingOrder;
            bool any = false;
            for (int i = 0; i < transform.childCount; i++)
            {
                Transform child = transform.GetChild(i);
                if (!child.gameObject.activeSelf) continue;
                Canvas cc = child.GetComponent<Canvas>();
                if (cc == null || !cc.overrideSorting) continue;
                // The first active override child replaces the canvas's own order, even with a
                // lower value. After that the highest wins: children at 5 and 12 give 12. With
                // none, the order is left unchanged.
                want = any ? Mathf.Max(want, cc.sortingOrder) : cc.sortingOrder;
                any = true;
            }
            if (any && own.sortingOrder != want) own.sortingOrder = want;
        }
    }
}
