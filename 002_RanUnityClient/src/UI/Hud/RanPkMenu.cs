/*
 * Shows a full-screen PK mode picker over the HUD and sends the chosen mode to the server. Toggle
 * either destroys the open picker or creates a stretched child of the given parent and calls
 * Build. Build adds a dimmed backdrop that closes on tap, a centred panel with a header, and one
 * button per option. Each button sets RanPvpClient.PkFilter, then calls SendPkMode, then closes.
 * The static open field holds the one live picker; OnDestroy clears it, whether the picker was
 * closed by Toggle, the backdrop or a button.
 */
using RanUnityClient.Network;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// PK mode picker: a centred panel over a dimming backdrop, one button per combat mode.
    /// Tapping a mode sends the request and closes the panel.
    /// </summary>
    public sealed class RanPkMenu : MonoBehaviour
    {
        /// <summary>
        /// The live picker, or null. Toggle reads it to decide between closing and opening.
        /// </summary>
        private static RanPkMenu open;
        private Font font;

        /// <summary>Open / close over the mobile HUD — the HUD hosts it.</summary>
        public static void Toggle(Transform parent)
        {
            if (open != null)
            {
                // Destroy is deferred to the end of the frame, so the field is cleared at once. A
                // second Toggle in the same frame then builds a new picker instead of destroying
                // the old one again.
                Destroy(open.gameObject);
                open = null;
                return;
            }
            if (parent == null) return;
            var canvas = new GameObject("PkMenu", typeof(RectTransform));
            canvas.transform.SetParent(parent, false);
            open = canvas.AddComponent<RanPkMenu>();
            open.Build((RectTransform)canvas.transform);
        }

        private void OnDestroy()
        {
            // Checks identity so a picker being torn down does not clear a newer one.
            if (open == this) open = null;
        }

        private void Build(RectTransform rt)
        {
            // Falls back to an OS Arial font when RanFont.Main is null.
            font = RanFont.Main ?? Font.CreateDynamicFontFromOSFont("Arial", 14);
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = rt.offsetMax = Vector2.zero;
            // Drawn last among its siblings, so it covers the rest of the HUD.
            rt.SetAsLastSibling();

            // Dim the play area; a tap on the backdrop closes it.
            rt.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.35f);
            // The Button on the backdrop catches taps that land outside the option buttons. With
            // no transition, the dimming colour does not flicker on press.
            var dismiss = rt.gameObject.AddComponent<Button>();
            dismiss.transition = Selectable.Transition.None;
            dismiss.onClick.AddListener(Close);

            bool currentOn = RanPvpClient.PkMode;
            int currentFilter = RanPvpClient.PkFilter;

            (string Label, int Filter, bool TurnOn)[] options =
            {
                (Tr.Pick("เปิด PK", "PK on"), 0, true),
                (Tr.Pick("ปิด PK", "PK off"), 0, false),
            };
            // Two options give 88 + 2 × 72 = 232 units: room for the header plus one 72-unit step
            // per button.
            float panelH = 88f + options.Length * 72f;

            var panel = new GameObject("Panel", typeof(RectTransform), typeof(Image));
            panel.transform.SetParent(rt, false);
            var pr = (RectTransform)panel.transform;
            pr.anchorMin = pr.anchorMax = new Vector2(0.5f, 0.5f);
            pr.pivot = new Vector2(0.5f, 0.5f);
            pr.sizeDelta = new Vector2(520f, panelH);
            panel.GetComponent<Image>().color = new Color(0.07f, 0.08f, 0.11f, 0.96f);

            var header = Label(pr, Tr.T("โหมด PK"), 26, new Vector2(0, -18), new Vector2(520, 52), Color.white);
            header.fontStyle = FontStyle.Bold;

            float y = -70f;
            foreach (var opt in options)
            {
                // An "on" option is marked only when PK is on with the same filter. The "off"
                // option is marked whenever PK is off.
                bool active = opt.TurnOn ? (currentOn && currentFilter == opt.Filter) : !currentOn;
                var btn = new GameObject("Opt", typeof(RectTransform), typeof(Image), typeof(Button));
                btn.transform.SetParent(pr, false);
                var br = (RectTransform)btn.transform;
                br.anchorMin = br.anchorMax = new Vector2(0.5f, 1f);
                br.pivot = new Vector2(0.5f, 1f);
                br.anchoredPosition = new Vector2(0, y);
                br.sizeDelta = new Vector2(484, 64);
                // The "off" button is always grey. "On" buttons are bright red when active and
                // dark red otherwise.
                btn.GetComponent<Image>().color = !opt.TurnOn
                    ? new Color(0.30f, 0.30f, 0.34f, 0.95f)
                    : active ? new Color(0.70f, 0.16f, 0.14f, 0.95f) : new Color(0.42f, 0.13f, 0.12f, 0.92f);
                var txt = Label(br, (active ? "● " : "") + opt.Label, 22, Vector2.zero, new Vector2(484, 64), Color.white);
                // Overrides the top-centred box from Label so the text fills the whole button.
                txt.rectTransform.anchorMin = Vector2.zero;
                txt.rectTransform.anchorMax = Vector2.one;
                txt.rectTransform.offsetMin = txt.rectTransform.offsetMax = Vector2.zero;

                // Copies the tuple fields into locals, so the click closure keeps this option's
                // values.
                int filter = opt.Filter;
                bool on = opt.TurnOn;
                btn.GetComponent<Button>().onClick.AddListener(() =>
                {
                    // The filter is set before SendPkMode, so the request goes out with the new
                    // value.
                    RanPvpClient.PkFilter = filter;
                    RanPvpClient.SendPkMode(on);
                    Close();
                });
                // Buttons start 70 units below the panel top and step down 72 units: 64 for the
                // button and 8 for the gap.
                y -= 72f;
            }
        }

        private void Close() => Destroy(gameObject);

        /// <summary>
        /// Creates a Text anchored at its parent's top centre, with pos measured from that point.
        /// It is not a raycast target, so taps pass through to the button or backdrop behind it.
        /// </summary>
        private Text Label(RectTransform parent, string content, int size, Vector2 pos, Vector2 box, Color colour)
        {
            var go = new GameObject("Text", typeof(RectTransform), typeof(Text));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 1f);
            rt.pivot = new Vector2(0.5f, 1f);
            rt.anchoredPosition = pos;
            rt.sizeDelta = box;
            var t = go.GetComponent<Text>();
            t.font = font;
            t.text = content;
            t.fontSize = size;
            t.color = colour;
            t.alignment = TextAnchor.MiddleCenter;
            t.raycastTarget = false;
            return t;
        }
    }
}
