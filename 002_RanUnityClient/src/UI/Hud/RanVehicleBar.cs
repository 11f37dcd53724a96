/*
 * Builds the riding HUD widget: a dark plate with the vehicle icon, a narrow vertical gauge strip
 * to its right, a percentage label laid over the plate and a boost label further right. Create
 * stores the HUD scale and sizes before Build runs, so every design size from the nested Design
 * table is multiplied by that scale. Redraw runs at the end of Build, on enable and on every
 * RanVehicleClient.Changed event. With no vehicle it hides every child of the root; otherwise it
 * sets the gauge fill, its colour and the percentage. While a vehicle is out and the boost state
 * is nonzero, Update polls the boost label every frame, and UpdateBoostText rewrites it only when
 * the shown state or seconds differ.
 */
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>The vehicle bar - the energy gauge that only shows while RIDING, with the
    /// boost countdown beside it.</summary>
    public sealed class RanVehicleBar : MonoBehaviour
    {
        private static readonly Color BarBack = Ep1Theme.A(Ep1Theme.Deep, 0.85f);
        private static readonly Color BarOk = new Color(0.36f, 0.9f, 0.36f, 0.95f);
        private static readonly Color BarLow = new Color(0.9f, 0.2f, 0.18f, 0.95f);
        private static readonly Color TextOn = Ep1Theme.Light;
        private static readonly Color Gold = Ep1Theme.Gold;

        /// <summary>
        /// Points at the most recently created bar; OnDestroy clears it only if it still refers to
        /// the bar being destroyed.
        /// </summary>
        public static RanVehicleBar Instance { get; private set; }

        private RectTransform root;
        private float scale = 1f;
        private float rowWidth = 44f;
        private float rowHeight = 44f;
        private UnityEngine.Font font;
        private Image fill;
        private Image plateImage;
        private Text valueText;
        private Text boostText;
        /// <summary>
        /// Both start at int.MinValue, which no real state or second count equals, so the first
        /// UpdateBoostText call always writes the label.
        /// </summary>
        private int lastBoostSecs = int.MinValue;
        private int lastBoostState = int.MinValue;

        // ------------------------------------------------------------ construction

        public static RanVehicleBar Create(RectTransform parent, float hudScale, Vector2 pos, float width, float height)
        {
            GameObject go = new GameObject("RanVehicleBar", typeof(RectTransform));
            go.transform.SetParent(parent, false);

            RanVehicleBar bar = go.AddComponent<RanVehicleBar>();
            bar.scale = hudScale;
            bar.rowWidth = width;
            bar.rowHeight = height;
            // Build must run after scale is set, because it multiplies every position and size by
            // it.
            bar.Build(go.GetComponent<RectTransform>(), pos);

            Instance = bar;

            return bar;
        }

        private void Build(RectTransform rt, Vector2 pos)
        {
            root = rt;
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            // pos is in design pixels and is offset from the parent's top-left corner; with
            // Unity's upward y, a point below that corner needs a negative y.
            rt.anchoredPosition = pos * scale;
            // The root spans plate, one-pixel gap and strip: 44 + 1 + 7 = 52 by 44 design pixels,
            // so 78 by 66 at scale 1.5. The boost label sits outside this rect.
            rt.sizeDelta = new Vector2(Design.Icon + Design.Strip + 1f, Design.Icon) * scale;

            // When RanFont.Main is null the text falls back to an OS Arial font at size 14.
            font = RanFont.Main ?? UnityEngine.Font.CreateDynamicFontFromOSFont("Arial", 14);

            // The plate with the vehicle icon on it.
            GameObject plateGo = new GameObject("Plate", typeof(RectTransform), typeof(Image));
            plateGo.transform.SetParent(rt, false);
            RectTransform plateRect = plateGo.GetComponent<RectTransform>();
            plateRect.anchorMin = plateRect.anchorMax = new Vector2(0f, 1f);
            plateRect.pivot = new Vector2(0f, 1f);
            plateRect.sizeDelta = new Vector2(Design.Icon, Design.Icon) * scale;

            plateImage = plateGo.GetComponent<Image>();
            plateImage.color = new Color(0.05f, 0.05f, 0.07f, 0.85f);
            plateImage.raycastTarget = false;

            GameObject iconGo = new GameObject("Icon", typeof(RectTransform), typeof(Image));
            iconGo.transform.SetParent(plateRect, false);
            RectTransform iconRect = iconGo.GetComponent<RectTransform>();
            iconRect.anchorMin = Vector2.zero;
            iconRect.anchorMax = Vector2.one;
            iconRect.offsetMin = new Vector2(Design.Gap, Design.Gap) * scale;
            iconRect.offsetMax = new Vector2(-Design.Gap, -Design.Gap) * scale;

            Image icon = iconGo.GetComponent<Image>();
            icon.sprite = RanMenuIcons.Get("vehicle");
            icon.color = new Color(0.86f, 0.92f, 1f);
            icon.preserveAspect = true;
            icon.raycastTarget = false;

            // The narrow strip beside the plate that holds the gauge.
            GameObject backGo = new GameObject("Back", typeof(RectTransform), typeof(Image));
            backGo.transform.SetParent(rt, false);
            RectTransform backRect = backGo.GetComponent<RectTransform>();
            backRect.anchorMin = backRect.anchorMax = new Vector2(0f, 1f);
            backRect.pivot = new Vector2(0f, 1f);
            // The strip starts at x = 45, one design pixel past the plate's right edge.
            backRect.anchoredPosition = new Vector2(Design.Icon + 1f, 0f) * scale;
            backRect.sizeDelta = new Vector2(Design.Strip, Design.Icon) * scale;

            Image back = backGo.GetComponent<Image>();
            back.color = BarBack;
            back.raycastTarget = false;

            GameObject fillGo = new GameObject("Fill", typeof(RectTransform), typeof(Image));
            fillGo.transform.SetParent(backRect, false);
            RectTransform fillRect = fillGo.GetComponent<RectTransform>();
            fillRect.anchorMin = Vector2.zero;
            fillRect.anchorMax = Vector2.one;
            fillRect.offsetMin = new Vector2(1f, 1f) * scale;
            // The fill is inset one scaled pixel on every side, so at scale 1 it is 5 by 42 inside
            // the 7 by 44 strip.
            fillRect.offsetMax = new Vector2(-1f, -1f) * scale;

            fill = fillGo.GetComponent<Image>();
            fill.color = BarOk;
            fill.raycastTarget = false;
            fill.sprite = RanHudSkin.Load("solid");
            fill.type = Image.Type.Filled;
            fill.fillMethod = Image.FillMethod.Vertical;
            // A vertical fill with origin 0 grows from the bottom, so fillAmount 0.25 lights the
            // lower quarter of the strip.
            fill.fillOrigin = 0;
            fill.fillAmount = 1f;

            valueText = MakeText(plateRect, "Value", 0f, Design.Icon, string.Empty, TextAnchor.LowerRight, TextOn, 11f);
            // MakeText's middle-left placement is overwritten here: the label stretches over the
            // whole plate, inset 2 pixels from the right and 1 from the top, so the lower-right
            // anchor puts the percentage in the plate's bottom-right corner.
            RectTransform valueRect = valueText.rectTransform;
            valueRect.anchorMin = Vector2.zero;
            valueRect.anchorMax = Vector2.one;
            valueRect.offsetMin = Vector2.zero;
            valueRect.offsetMax = new Vector2(-2f, -1f) * scale;

            // x = 44 + 7 + 6 = 57 design pixels, just right of the strip, 150 pixels wide.
            boostText = MakeText(rt, "Boost", Design.Icon + Design.Strip + Design.Gap, Design.TextW, string.Empty, TextAnchor.MiddleLeft, TextOn, 12f);

            Redraw();
        }

        private Text MakeText(RectTransform parent, string name, float x, float w, string content, TextAnchor align, Color colour, float size)
        {
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(Text));
            go.transform.SetParent(parent, false);

            RectTransform rect = go.GetComponent<RectTransform>();
            // Anchored at the parent's vertical middle on its left edge, so x is a left offset and
            // the rect is one icon high, centred vertically.
            rect.anchorMin = rect.anchorMax = new Vector2(0f, 0.5f);
            rect.pivot = new Vector2(0f, 0.5f);
            rect.anchoredPosition = new Vector2(x, 0f) * scale;
            rect.sizeDelta = new Vector2(w, Design.Icon) * scale;

            Text text = go.GetComponent<Text>();
            text.font = font;
            text.text = content;
            // The size follows the HUD scale with a floor of 8; 11 at scale 0.8 gives 8.8, rounded
            // to 9.
            text.fontSize = Mathf.Max(8, Mathf.RoundToInt(size * scale));
            text.alignment = align;
            text.color = colour;
            text.raycastTarget = false;
            text.horizontalOverflow = HorizontalWrapMode.Overflow;
            text.verticalOverflow = VerticalWrapMode.Overflow;

            Shadow shadow = go.AddComponent<Shadow>();
            shadow.effectColor = new Color(0f, 0f, 0f, 0.9f);
            shadow.effectDistance = new Vector2(1f, -1f);

            return text;
        }

        // ------------------------------------------------------------ lifetime

        private void OnEnable()
        {
            // Subscribing here and unsubscribing in OnDisable keeps the static event from calling
            // into a disabled or destroyed bar.
            RanVehicleClient.Changed += Redraw;
            // AddComponent on an active object runs OnEnable before Create reaches Build, which is
            // why Redraw returns early while root is still null.
            Redraw();
        }

        private void OnDisable()
        {
            RanVehicleClient.Changed -= Redraw;
        }

        private void OnDestroy()
        {
            if (Instance == this)
            {
                Instance = null;
            }
        }

        private void Redraw()
        {
            if (root == null)
            {
                return;
            }

            // Everything on the bar shows only while a vehicle is out.
            bool riding = RanVehicleClient.HasVehicle;

            for (int i = 0; i < root.childCount; i++)
            {
                // Toggling every child of the root hides plate, strip and both labels together
                // while no vehicle is out.
                root.GetChild(i).gameObject.SetActive(riding);
            }

            if (plateImage != null)
            {
                plateImage.enabled = riding;
            }

            if (!riding)
            {
                return;
            }

            int full = RanVehicleClient.Full;
            // The maximum is floored at 1 to keep the divisions defined; full 30 of 120 gives
            // fillAmount 0.25 and "25%". Only the fill is clamped, so 150 of 120 reads "125%".
            int maxFull = Mathf.Max(1, RanVehicleClient.MaxFull);

            fill.fillAmount = Mathf.Clamp01((float)full / maxFull);
            // Red or green follows the client's own low flag, not the fill ratio computed here.
            fill.color = RanVehicleClient.IsNotEnoughFull ? BarLow : BarOk;
            valueText.text = Mathf.RoundToInt(100f * full / maxFull) + "%";

            UpdateBoostText();
        }

        private void UpdateBoostText()
        {
            if (boostText == null)
            {
                return;
            }

            // -1 stands for "no vehicle" and differs from every boost state, so losing the vehicle
            // always counts as a change and clears the label.
            int state = RanVehicleClient.HasVehicle ? RanVehicleClient.BoostState : -1;
            // Seconds are only counted in states 1 and 2 and rounded up, so 2.1 seconds left shows
            // 3; any other state uses 0.
            int secs = state == 1 || state == 2 ? Mathf.CeilToInt(RanVehicleClient.BoostRemain) : 0;

            // Only rewrite the label when what it says has changed.
            if (state == lastBoostState && secs == lastBoostSecs)
            {
                return;
            }

            lastBoostState = state;
            lastBoostSecs = secs;

            if (state < 0)
            {
                boostText.text = string.Empty;

                return;
            }

            switch (state)
            {
                case 1:
                    // State 1 shows the remaining seconds in gold.
                    boostText.text = Tr.F("บูสต์ {0} วิ", new object[] { secs });
                    boostText.color = Gold;
                    break;

                case 2:
                    // State 2 shows a countdown in the normal text colour.
                    boostText.text = Tr.F("บูสต์พร้อมใน {0} วิ", new object[] { secs });
                    boostText.color = TextOn;
                    break;

                default:
                    boostText.text = string.Empty;
                    boostText.color = TextOn;
                    break;
            }
        }

        private void Update()
        {
            if (!RanVehicleClient.HasVehicle)
            {
                return;
            }

            // With boost state 0 nothing is polled; the label then changes only when Redraw runs.
            if (RanVehicleClient.BoostState != 0)
            {
                UpdateBoostText();
            }
        }

        /// <summary>Every size on the bar, in design pixels before the HUD scale.</summary>
        private static class Design
        {
            /// <summary>
            /// Icon is the plate's side, Strip the gauge width, TextW the boost label width and Gap
            /// both the icon inset inside the plate and the space before the boost label.
            /// </summary>
            public const float Icon = 44f;
            public const float Strip = 7f;
            public const float TextW = 150f;
            public const float Gap = 6f;
        }
    }
}
