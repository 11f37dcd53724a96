/*
 * Builds a dock of three round buttons that pick which panel occupies the shared popup slot: the
 * quest tracker, the party bar or the target list. The choice is an integer mode kept in
 * PlayerPrefs: 0 is quest, 1 is party, 2 is folded (nothing shown) and 3 is target. Pressing the
 * active mode's button folds the slot; pressing another switches to it. ApplyState pushes the mode
 * to each panel's singleton and repaints the icons. Create sets Instance and applies the saved
 * mode straight away.
 */
using UnityEngine;
using UnityEngine.UI;
using RanUnityClient.UI;
namespace RanUnityClient.UI.Hud
{
    public sealed class RanHudPanelDock : MonoBehaviour
    {
        /// <summary>
        /// The mode survives restarts. A missing key reads as 0, so a first run shows the quest
        /// panel.
        /// </summary>
        const string ModeKey = "Ran_Dock_Mode";
        public const int ModeFolded = 2;
        public const int ModeTarget = 3;
        static readonly Color Dim = new(0.62f, 0.62f, 0.62f, 1.0f);
        const float ArtFill = 0.744f;
        Image questIcon, partyIcon, targetIcon, targetGlyph;
        float scale = 1f;
        /// <summary>
        /// Points to the most recently created dock.
        /// </summary>
        public static RanHudPanelDock Instance { get; private set; }
        /// <summary>
        /// The target list panel is created first so its Instance exists when ApplyState runs at
        /// the end. The dock stretches over the whole parent.
        /// </summary>
        public static RanHudPanelDock Create(RectTransform parent, float hudScale)
        {
            // The target list is the THIRD occupant of the one popup slot - same
            // owner-less lifetime as the quest and party panels sharing it.
            RanTargetListPanel.Create(parent, hudScale);
            var go = new GameObject("RanHudPanelDock", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rt = go.GetComponent<RectTransform>();
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one; rt.offsetMin = rt.offsetMax = Vector2.zero;
            var d = go.AddComponent<RanHudPanelDock>();
            d.scale = hudScale;
            d.questIcon = d.MakeButton("dockQuest", "quest", 0);
            d.partyIcon = d.MakeButton("dockParty", "party", 1);
            d.targetIcon = d.MakeTargetButton();
            Instance = d;
            d.ApplyState();
            return d;
        }
        /// <summary>
        /// Every write saves PlayerPrefs immediately.
        /// </summary>
        int Mode { get => PlayerPrefs.GetInt(ModeKey, 0); set { PlayerPrefs.SetInt(ModeKey, value); PlayerPrefs.Save(); } }
        /// <summary>
        /// The circle's x,y are scaled by hudScale and z is the diameter. For example, a circle of
        /// (40, 120, 64) at scale 1.5 is placed at (60, 180) and sized 96.
        /// </summary>
        Image MakeButton(string layoutId, string iconId, int mode)
        {
            Vector3 c = RanHudLayout.Circle(layoutId);
            float d = c.z * scale;
            var go = new GameObject(layoutId, typeof(RectTransform), typeof(Image));
            go.transform.SetParent(transform, false);
            var rt = go.GetComponent<RectTransform>();
            rt.anchorMin = rt.anchorMax = RanHudLayout.AnchorOf(layoutId);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = new Vector2(c.x, c.y) * scale;
            // The icon is mounted at the full diameter; supplied art is flagged
            // so the theme knows it already includes the diamond.
            bool supplied = RanMenuIcons.IsSuppliedArt(iconId);
            float size = d;
            rt.sizeDelta = new Vector2(size, size);
            var img = go.GetComponent<Image>();
            img.raycastTarget = true;
            Ep1Theme.DiamondArt(img, RanMenuIcons.Get(iconId), supplied);
            var btn = go.AddComponent<Button>();
            btn.transition = Selectable.Transition.None;
            // The rule is: pressing the current mode's button folds to 2, and any other mode
            // switches to that mode.
            btn.onClick.AddListener(() => { Mode = Mode == mode ? ModeFolded : mode; ApplyState(); });
            return img;
        }
        Image MakeTargetButton()
        {
            // Place the target button one step past the party button along the
            // quest-to-party line; when the two sit side by side, centre it
            // below them instead.
            Vector3 q = RanHudLayout.Circle("dockQuest"), p = RanHudLayout.Circle("dockParty");
            Vector2 sep = new(p.x - q.x, p.y - q.y);
            // If quest and party sit on the same spot (squared distance under 1), the step falls
            // back to one party diameter along negative y.
            if (sep.sqrMagnitude < 1f) sep = new(0f, -p.z);
            // The target button is 86% of the party button's diameter.
            float d = p.z * scale * 0.86f;
            var go = new GameObject("dockTarget", typeof(RectTransform), typeof(Image));
            go.transform.SetParent(transform, false);
            var rt = go.GetComponent<RectTransform>();
            rt.anchorMin = rt.anchorMax = RanHudLayout.AnchorOf("dockParty");
            rt.pivot = new Vector2(0.5f, 0.5f);
            Vector2 target = new Vector2(p.x, p.y) + sep;
            // Side by side means the horizontal gap is at least the vertical one. For example,
            // quest (0,0,60) and party (70,0,60) give x = 35 and y = 0 + (60 + 51.6) / 2 + 4 =
            // 59.8, before scaling.
            if (Mathf.Abs(sep.x) >= Mathf.Abs(sep.y) && sep.sqrMagnitude >= 1f)
                target = new Vector2((p.x + q.x) * 0.5f, Mathf.Max(p.y, q.y) + (Mathf.Max(p.z, q.z) + p.z * 0.86f) * 0.5f + 4f);
            rt.anchoredPosition = new Vector2(target.x, target.y) * scale;
            rt.sizeDelta = new Vector2(d, d);
            var img = go.GetComponent<Image>();
            Ep1Theme.SkinHud(img, false); img.raycastTarget = true;
            var glyph = new GameObject("Icon", typeof(RectTransform), typeof(Image));
            glyph.transform.SetParent(rt, false);
            var grt = glyph.GetComponent<RectTransform>();
            grt.anchorMin = Vector2.zero; grt.anchorMax = Vector2.one;
            float em = d * 0.24f;
            grt.offsetMin = new Vector2(em, em); grt.offsetMax = new Vector2(-em, -em);
            targetGlyph = glyph.GetComponent<Image>();
            targetGlyph.sprite = RanHudSkin.Target;
            targetGlyph.color = Ep1Theme.GlyphTint(targetGlyph.sprite, Ep1Theme.Warm);
            targetGlyph.preserveAspect = true;
            targetGlyph.raycastTarget = false;
            var btn = go.AddComponent<Button>();
            btn.transition = Selectable.Transition.None;
            // Same fold rule as the other two buttons, but it goes through SetMode.
            btn.onClick.AddListener(() => { SetMode(Mode == ModeTarget ? ModeFolded : ModeTarget); });
            return img;
        }
        public void SetMode(int mode) { Mode = mode; ApplyState(); }
        public void ApplyState()
        {
            // Each panel is shown only when the mode matches, so mode 2 hides all three. The ?.
            // skips panels that do not exist.
            int m = Mode;
            RanQuestTracker.Instance?.ShowPanel(m == 0);
            RanPartyHudBar.Instance?.SetShown(m == 1);
            RanTargetListPanel.Instance?.SetShown(m == ModeTarget);
            Paint(questIcon, m == 0); Paint(partyIcon, m == 1); Paint(targetIcon, m == ModeTarget);
            // the target glyph is tinted by state
            if (targetGlyph != null)
            {
                // untinted glyphs go white on and dim off; tinted ones go light
                // on and warm-dim off
                bool unbacked = Ep1Theme.GlyphTint(targetGlyph.sprite, Color.clear) == Color.white;
                // Dim is 0.62 per channel with alpha 1, so for a tinted glyph the off state is
                // Warm darkened to 62%.
                targetGlyph.color = m == ModeTarget
                    ? (unbacked ? Color.white : Ep1Theme.Light)
                    : (unbacked ? Dim : Ep1Theme.Warm * Dim);
            }
        }
        void Paint(Image face, bool on)
        {
            if (face == null) return;
            // Diamond faces are re-skinned for the state, then tinted.
            if (Ep1Theme.IsDiamond(face)) Ep1Theme.SkinHud(face, on);
            face.color = on ? Color.white : Dim;
        }
        /// <summary>
        /// The check keeps a newer dock's Instance from being cleared.
        /// </summary>
        void OnDestroy() { if (Instance == this) Instance = null; }
    }
}
