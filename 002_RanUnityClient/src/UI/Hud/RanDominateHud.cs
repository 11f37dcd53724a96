/*
 * Builds a single toggle button under the minimap that flips `RanDominateClient.SteerMode`,
 * visible only while `HasControl` is true. `Create` makes a container stretched over its parent,
 * and `Build` places the button from the layout's minimap position and size. `Repaint` sets
 * visibility, colour and label. It runs from the `Changed` event, once at build time, and from
 * `Update` whenever `HasControl` differs from the last state shown.
 */
using System.Diagnostics.CodeAnalysis;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// Touch-steering control for a held Dominate objective: a single button below the minimap that toggles steer
    /// mode on and off. Hidden entirely unless this client actually holds control, rather than sitting disabled
    /// all match.
    /// </summary>
    public sealed class RanDominateHud : MonoBehaviour
    {
        RectTransform button;
        Image back;
        Text label;
        /// <summary>
        /// HUD scale, never below 0.8 because `Create` clamps it.
        /// </summary>
        float S = 1f;
        static readonly Color Idle = new Color(0.12f, 0.20f, 0.40f, 0.88f);
        static readonly Color Armed = new Color(0.75f, 0.35f, 0.10f, 0.95f);

        public static RanDominateHud Create(RectTransform parent, float hudScale = 1f)
        {
            GameObject go = new GameObject("RanDominateHud", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            RectTransform full = (RectTransform)go.transform;
            full.anchorMin = Vector2.zero;
            full.anchorMax = Vector2.one;
            full.offsetMin = full.offsetMax = Vector2.zero;
            RanDominateHud hud = go.AddComponent<RanDominateHud>();
            hud.S = Mathf.Max(0.8f, hudScale);
            hud.Build(full);
            return hud;
        }

        void Build(RectTransform root)
        {
            GameObject go = new GameObject("Steer", typeof(RectTransform), typeof(Image), typeof(Button));
            go.transform.SetParent(root, false);
            button = (RectTransform)go.transform;
            // The button is anchored and pivoted at the container's top-right, so the layout's
            // minimap position is read as an offset from that corner.
            button.pivot = button.anchorMax = button.anchorMin = new Vector2(1f, 1f);
            Vector2 p = RanHudLayout.Pos("minimap") * S;
            Vector2 size = RanHudLayout.Size("minimap") * S;
            // The button sits 8 units below the minimap's scaled bottom edge. Its width is at
            // least 170, while the 52 height and the 8-unit gap are not scaled by `S`.
            button.anchoredPosition = new Vector2(p.x, p.y - size.y - 8f);
            button.sizeDelta = new Vector2(Mathf.Max(170f, size.x), 52f);

            back = go.GetComponent<Image>();
            back.color = Idle;
            go.GetComponent<Button>().onClick.AddListener(() =>
            {
                // Only the flag flips here. Colour and label change when `Repaint` runs next, from
                // `Changed` or a change in `HasControl`.
                RanDominateClient.SteerMode = !RanDominateClient.SteerMode;
            });

            GameObject lbl = new GameObject("L", typeof(RectTransform), typeof(Text));
            lbl.transform.SetParent(button, false);
            RectTransform lRt = (RectTransform)lbl.transform;
            lRt.anchorMin = Vector2.zero;
            lRt.anchorMax = Vector2.one;
            lRt.offsetMin = new Vector2(6, 2);
            lRt.offsetMax = new Vector2(-6, -2);
            label = lbl.GetComponent<Text>();
            label.font = RanFont.Main ?? Font.CreateDynamicFontFromOSFont("Arial", 14);
            label.fontSize = 18; label.fontStyle = FontStyle.Bold;
            label.alignment = TextAnchor.MiddleCenter;
            label.color = Color.white;
            label.horizontalOverflow = HorizontalWrapMode.Wrap;
            label.verticalOverflow = VerticalWrapMode.Overflow;
            label.raycastTarget = false;

            RanDominateClient.Changed += Repaint;
            // Painting once now makes visibility match the current control state before any event
            // arrives.
            Repaint();
        }

        void OnDestroy() { RanDominateClient.Changed -= Repaint; }

        /// <summary>
        /// Holds the `HasControl` value `Repaint` last applied; `Update` compares against it.
        /// </summary>
        bool shown;

        void Update()
        {
            // Control can drop at any time; polling the flag lets the button hide itself.
            if (shown != RanDominateClient.HasControl) Repaint();
        }

        void Repaint()
        {
            // Returns without painting when the button has not been built or has already been
            // destroyed.
            if (button == null) return;
            shown = RanDominateClient.HasControl;
            button.gameObject.SetActive(shown);
            if (!shown) return;
            bool armed = RanDominateClient.SteerMode;
            back.color = armed ? Armed : Idle;
            label.text = armed
                ? Tr.T("บังคับเป้าหมาย: แตะพื้นเพื่อสั่งเดิน")
                : Tr.T("บังคับเป้าหมาย");
        }
    }
}
