/*
 * An always-visible HUD panel showing the hired summon's name, whether it is out, and its HP bar.
 * Ensure creates one instance under a canvas, and Build lays it out at the "hireSummon" slot from
 * RanHudLayout. Refresh runs on RanSummonPlaceholder.StateChanged to show or hide the panel and
 * set the name. Update polls HP four times a second.
 */
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// The hired minion's own HP bar, on screen at all times, so it can be watched
    /// without hunting for the summon in the world.
    /// </summary>
    public sealed class RanHireSummonHud : MonoBehaviour
    {
        /// <summary>
        /// Panel size in canvas units; inner widths are inset 8 px per side, giving 154.
        /// </summary>
        private const float W = 170f, H = 40f;

        private static RanHireSummonHud instance;
        private GameObject root;
        private Text nameText, stateText;
        private Image hpFill;
        /// <summary>
        /// Unscaled time at which Update may poll HP next.
        /// </summary>
        private float nextPoll;

        public static void Ensure(Transform canvas)
        {
            // Does nothing if the panel already exists or no canvas is given.
            if (instance != null || canvas == null) return;
            var go = new GameObject("HireSummonHud");
            go.transform.SetParent(canvas, false);
            instance = go.AddComponent<RanHireSummonHud>();
            instance.Build();
        }

        private void Build()
        {
            // Falls back to an OS Arial font when RanFont.Main is null.
            Font font = RanFont.Main ?? Font.CreateDynamicFontFromOSFont("Arial", 16);

            root = new GameObject("Panel", typeof(RectTransform), typeof(Image));
            root.transform.SetParent(transform, false);
            RectTransform rt = (RectTransform)root.transform;
            rt.anchorMin = rt.anchorMax = RanHudLayout.AnchorOf("hireSummon");
            // The pivot equals the anchor, so the layout position is measured from that same point
            // of the panel.
            rt.pivot = rt.anchorMin;
            rt.anchoredPosition = RanHudLayout.Pos("hireSummon");
            rt.sizeDelta = new Vector2(W, H);

            Image bg = root.GetComponent<Image>();
            bg.color = new Color(0.05f, 0.06f, 0.09f, 0.78f);
            bg.raycastTarget = false;
            // When SkinFrame returns true, the tint switches to near-white so the applied frame
            // shows in its own colours.
            if (RanHudSkin.SkinFrame(bg, 1.5f))
                bg.color = new Color(1f, 1f, 1f, 0.9f);

            nameText = MakeText(rt, font, 13, TextAnchor.UpperLeft, new Vector2(8, -4), new Vector2(W - 16, 18));
            nameText.color = new Color(1f, 0.88f, 0.55f);
            // The state text shares the top row with the name, right-aligned in the same 154 px
            // box.
            stateText = MakeText(rt, font, 11, TextAnchor.UpperRight, new Vector2(8, -5), new Vector2(W - 16, 16));
            stateText.color = new Color(0.8f, 0.85f, 0.9f);

            GameObject track = new GameObject("HpTrack", typeof(RectTransform), typeof(Image));
            track.transform.SetParent(rt, false);
            RectTransform tt = (RectTransform)track.transform;
            tt.anchorMin = tt.anchorMax = tt.pivot = new Vector2(0f, 1f);
            // The HP track sits 8 px in and 26 px down, 154 × 7 px.
            tt.anchoredPosition = new Vector2(8, -26);
            tt.sizeDelta = new Vector2(W - 16, 7);
            Image tb = track.GetComponent<Image>();
            tb.color = new Color(0f, 0f, 0f, 0.65f);
            tb.raycastTarget = false;

            GameObject fill = new GameObject("HpFill", typeof(RectTransform), typeof(Image));
            fill.transform.SetParent(tt, false);
            RectTransform ft = (RectTransform)fill.transform;
            ft.anchorMin = Vector2.zero;
            ft.anchorMax = Vector2.one;
            // The fill stretches over the whole track, and RefreshHp narrows it through
            // anchorMax.x.
            ft.offsetMin = ft.offsetMax = Vector2.zero;
            hpFill = fill.GetComponent<Image>();
            hpFill.color = new Color(0.86f, 0.2f, 0.18f);
            hpFill.raycastTarget = false;

            // Subscribed after the widgets exist, because Refresh writes to them; OnDestroy
            // unsubscribes.
            RanSummonPlaceholder.StateChanged += Refresh;
            Refresh();
        }

        private void OnDestroy()
        {
            RanSummonPlaceholder.StateChanged -= Refresh;
            if (instance == this) instance = null;
        }

        private static Text MakeText(RectTransform parent, Font font, int size, TextAnchor align, Vector2 pos, Vector2 box)
        {
            var go = new GameObject("Text", typeof(RectTransform), typeof(Text));
            go.transform.SetParent(parent, false);
            RectTransform rt = (RectTransform)go.transform;
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = pos;
            rt.sizeDelta = box;
            Text t = go.GetComponent<Text>();
            t.font = font;
            t.fontSize = size;
            t.alignment = align;
            t.horizontalOverflow = HorizontalWrapMode.Overflow;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            t.raycastTarget = false;
            return t;
        }

        private void Update()
        {
            // Unscaled time keeps the bar updating even when timeScale is 0.
            if (Time.unscaledTime < nextPoll) return;
            nextPoll = Time.unscaledTime + 0.25f;
            RefreshHp();
        }

        private void Refresh()
        {
            if (root == null) return;
            // A HiredMid of 0 or above means a minion is hired; otherwise the panel is hidden.
            bool any = RanSummonPlaceholder.HiredMid >= 0;
            if (root.activeSelf != any) root.SetActive(any);
            if (!any) return;
            // Without a name the ids are shown instead, e.g. "12/3" for mid 12 and sid 3.
            nameText.text = string.IsNullOrEmpty(RanSummonPlaceholder.HiredName)
                ? string.Format("{0}/{1}", RanSummonPlaceholder.HiredMid, RanSummonPlaceholder.HiredSid)
                : RanLocaleText.CrowName(RanSummonPlaceholder.HiredName);
            RefreshHp();
        }

        private void RefreshHp()
        {
            // Skipped while the panel is hidden.
            if (root == null || !root.activeSelf) return;
            int gaeaId = RanSummonPlaceholder.HiredGaeaId;
            // A GaeaId of 0 means the minion is not called out: the bar is empty and the state
            // reads "not summoned".
            bool alive = gaeaId != 0;
            float frac = 0f;
            int hp, max;
            string hName;
            // With hp 30 and max 120, frac = 0.25. If the minion is out but its status cannot be
            // read, or max is 0, the bar shows full.
            if (alive && WorldNet.Instance != null && WorldNet.Instance.TryGetMobStatus(gaeaId, out hName, out hp, out max) && max > 0)
                frac = Mathf.Clamp01(hp / (float)max);
            else if (alive) frac = 1f;

            stateText.text = alive ? Tr.T("ออกมาแล้ว") : Tr.T("ยังไม่ได้เรียก");
            // anchorMax.x sets the fill width as a fraction of the track: 0.25 fills the left
            // quarter.
            hpFill.rectTransform.anchorMax = new Vector2(frac, 1f);
        }
    }
}
