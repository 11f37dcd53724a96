/*
 * Builds a screen-space HUD from a JSON layout of named controls, each with a window rectangle, an
 * optional atlas name and a uv cut. Create builds the whole hierarchy once, with info frame, menu
 * bar, minimap and round buttons. After that, Update refreshes the bars, readouts and map markers
 * every frame from GameSession. Layout parsing fills the layout dictionary first, and every
 * builder then looks up controls by id and silently skips any that are absent. Atlas textures and
 * the sprites cut from them are cached per name and per cut, so repeated controls share them. If
 * no layout loads, the simple PlayerHud is built instead and this object destroys itself.
 */
using System.Collections.Generic;
using System.IO;
using RanUnityClient.Network;
using RanUnityClient.UI;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.World
{
    /// <summary>
    /// Textured Interface_Main frames driven by Assets/Resources/UI/hud_layout.json (win + uv cut
    /// from the atlas). Each frame is a UI Image showing its cut-out sprite; live readouts are
    /// built here.
    /// </summary>
    public sealed class RanHud : MonoBehaviour
    {
        /// <summary>
        /// Fill images and text readouts created by BuildInfoPanel; any stays null when its control
        /// id is missing from the layout, and Refresh and SetBar check for null before writing.
        /// </summary>
        private Image hpFill;
        private Image mpFill;
        private Image spFill;
        private Image expFill;
        private Text hpText;
        private Text mpText;
        private Text spText;
        private Text levelText;
        /// <summary>
        /// Player object resolved lazily by TrackPlayerOnMinimap; Unity's overloaded null test also
        /// treats a destroyed object as null, so a replaced player is looked up again.
        /// </summary>
        private GameObject cachedPlayer;

        // ----- Atlas-driven HUD state -----
        private readonly Dictionary<string, Ctrl> layout = new Dictionary<string, Ctrl>();
        /// <summary>
        /// Reference resolution that layout coordinates are written against; ParseLayout overwrites
        /// w and h only with positive values, so 800x600 remains when screenRef is absent or
        /// unparsable.
        /// </summary>
        private ScreenRef screenRef = new ScreenRef { w = 800, h = 600 };
        /// <summary>
        /// Atlas name to texture; a null value is stored for atlases that failed to load so the
        /// Resources lookup and warning are not repeated.
        /// </summary>
        private readonly Dictionary<string, Texture2D> atlases = new Dictionary<string, Texture2D>();
        /// <summary>
        /// Keyed by atlas name plus the four uv values, so controls sharing an identical cut reuse
        /// one Sprite; null entries record cuts whose atlas could not load.
        /// </summary>
        private readonly Dictionary<string, Sprite> spriteCache = new Dictionary<string, Sprite>();
        // Solid art-fill colors (used when an atlas cut is missing/empty).
        private static readonly Color HpCol = new Color(0.80f, 0.17f, 0.17f);
        /// <summary>
        /// Solid fallback fills for the MP, SP and EXP bars, used with SolidSprite when the
        /// overimage cut cannot be used.
        /// </summary>
        private static readonly Color MpCol = new Color(0.24f, 0.34f, 0.86f);
        private static readonly Color SpCol = new Color(0.36f, 0.70f, 0.25f);
        private static readonly Color ExpCol = new Color(0.82f, 0.59f, 0.20f);

        /// <summary>
        /// Stretches the HUD root to fill the canvas with zero offsets, so right and bottom anchors
        /// of children resolve against the full canvas rect. Build runs immediately, and if it
        /// falls back, the returned component is destroyed at the end of the frame by Unity's
        /// deferred Destroy.
        /// </summary>
        public static RanHud Create(Transform canvas)
        {
            var go = new GameObject("RanHud", typeof(RectTransform));
            go.transform.SetParent(canvas, false);
            var root = go.GetComponent<RectTransform>();
            root.anchorMin = Vector2.zero; root.anchorMax = Vector2.one;
            root.offsetMin = Vector2.zero; root.offsetMax = Vector2.zero;
            var hud = go.AddComponent<RanHud>();
            hud.Build(root);
            return hud;
        }

        /// <summary>
        /// Pixel scale applied to layout coordinates, plus the canvas size cached for the
        /// proportionally sized menu, minimap and button elements.
        /// </summary>
        private float uiScale = 1f;
        private float canvasWidth = 800f, canvasHeight = 600f;

        /// <summary>
        /// Layout must load before any builder runs, because every builder reads the layout
        /// dictionary and the scale fields set below.
        /// </summary>
        private void Build(RectTransform root)
        {
            if (!LoadLayout())
            {
                // No extracted layout: fall back to the simple text HUD so gameplay still works.
                Debug.LogWarning("[RanHud] hud_layout.json missing - falling back to simple HUD.");
                // Parents the fallback HUD to the canvas (this root's parent), since this object
                // is about to be destroyed.
                PlayerHud.Create(root.parent);
                Destroy(gameObject);
                return;
            }

            // Atlas coords are at the 800x600 reference; scale to this canvas.
            var parentRect = root.parent as RectTransform;
            float canvasH = parentRect != null ? parentRect.rect.height : 600f;
            float canvasW = parentRect != null ? parentRect.rect.width : 800f;
            // Scale is derived from canvas height alone, mapping 57 layout units to 8% of the
            // height; for a 1080-high canvas, 1080 * 0.08 / 57 ≈ 1.516, and for 600 it is ≈ 0.842.
            uiScale = canvasH * 0.08f / 57f;
            canvasWidth = canvasW;
            canvasHeight = canvasH;

            // Info panel comes first so that its bar and text fields exist before Start calls
            // Refresh.
            BuildInfoPanel(root);
            BuildMenuBar(root);
            BuildMinimap(root);
            BuildActionButtons(root);
        }

        /// <summary>
        /// Returns false both when the asset is absent and when parsing yields no control with a
        /// win array, and either case sends Build to the fallback.
        /// </summary>
        private bool LoadLayout()
        {
            var ta = Resources.Load<TextAsset>("UI/hud_layout");
            if (ta == null) return false;
            ParseLayout(ta.text);
            return layout.Count > 0;
        }

        /// <summary>Parse the extracted hud_layout.json with a small hand parser.</summary>
        private void ParseLayout(string json)
        {
            // The screenRef key is searched anywhere in the text, and w and h are read from the
            // first "w" and "h" keys that follow it.
            int sr = json.IndexOf("\"screenRef\"", System.StringComparison.Ordinal);
            if (sr >= 0)
            {
                int w = ReadIntAfter(json, sr, "\"w\"");
                int h = ReadIntAfter(json, sr, "\"h\"");
                if (w > 0) screenRef.w = w;
                if (h > 0) screenRef.h = h;
            }
            // Without a controls key, screenRef may still be read but the layout stays empty, so
            // LoadLayout reports failure.
            int cs = json.IndexOf("\"controls\"", System.StringComparison.Ordinal);
            if (cs < 0) return;
            // Scanning starts just past the opening brace of the controls object. Each iteration
            // reads the next quoted string as the control id and takes everything from the
            // following '{' to the first '}' as its body, so a control object must contain no
            // nested objects.
            int i = json.IndexOf('{', cs) + 1;
            while (i < json.Length)
            {
                int q1 = json.IndexOf('"', i); if (q1 < 0) break;
                int q2 = json.IndexOf('"', q1 + 1); if (q2 < 0) break;
                string name = json.Substring(q1 + 1, q2 - q1 - 1);
                int ob = json.IndexOf('{', q2), cb = json.IndexOf('}', ob);
                if (ob < 0 || cb < 0) break;
                string block = json.Substring(ob, cb - ob + 1);
                var c = new Ctrl { id = name };
                c.win = ReadIntArray(block, "\"win\"");
                c.uv = ReadIntArray(block, "\"uv\"");
                c.atlas = ReadString(block, "\"atlas\"");
                // Controls lacking a win array are dropped, because every placement routine
                // indexes win directly. A repeated id overwrites the earlier entry.
                if (c.win != null) layout[name] = c;
                i = cb + 1;
                // Stops when a closing brace comes before the next quote, which marks the end of
                // the controls object, or when no quote remains.
                int q = json.IndexOf('"', i); int nb = json.IndexOf('}', i);
                if (q < 0 || (nb >= 0 && nb < q)) break;
            }
        }

        /// <summary>
        /// Reads an optional run of digits and minus signs after the colon that follows key,
        /// skipping spaces and tabs only; any parse failure or missing key gives -1, which callers
        /// treat as absent. For "w": 800 the result is 800.
        /// </summary>
        private static int ReadIntAfter(string s, int from, string key)
        {
            int k = s.IndexOf(key, from, System.StringComparison.Ordinal); if (k < 0) return -1;
            int c = s.IndexOf(':', k); if (c < 0) return -1;
            int st = c + 1; while (st < s.Length && (s[st] == ' ' || s[st] == '\t')) st++;
            int en = st; while (en < s.Length && (char.IsDigit(s[en]) || s[en] == '-')) en++;
            return int.TryParse(s.Substring(st, en - st), out int v) ? v : -1;
        }

        /// <summary>
        /// Splits the text between the first '[' after key and the next ']' on commas. Entries that
        /// fail to parse become 0 instead of removing the array, so "[10, x, 5]" yields {10, 0, 5}.
        /// </summary>
        private static int[] ReadIntArray(string s, string key)
        {
            int k = s.IndexOf(key, System.StringComparison.Ordinal); if (k < 0) return null;
            int lb = s.IndexOf('[', k), rb = s.IndexOf(']', lb); if (lb < 0 || rb < 0) return null;
            var parts = s.Substring(lb + 1, rb - lb - 1).Split(',');
            var arr = new int[parts.Length];
            for (int p = 0; p < parts.Length; p++) int.TryParse(parts[p].Trim(), out arr[p]);
            return arr;
        }

        /// <summary>
        /// Returns the text between the first pair of quotes after the colon following key, with no
        /// escape handling, or null when the key or quotes are missing.
        /// </summary>
        private static string ReadString(string s, string key)
        {
            int k = s.IndexOf(key, System.StringComparison.Ordinal); if (k < 0) return null;
            int c = s.IndexOf(':', k); if (c < 0) return null;
            int q1 = s.IndexOf('"', c + 1), q2 = s.IndexOf('"', q1 + 1);
            return q1 >= 0 && q2 >= 0 ? s.Substring(q1 + 1, q2 - q1 - 1) : null;
        }

        /// <summary>
        /// Loads UI/&lt;name&gt; from Resources once per name; the cache check also returns stored
        /// nulls, so a missing atlas is only reported once.
        /// </summary>
        private Texture2D LoadAtlas(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (atlases.TryGetValue(name, out var cached)) return cached;
            var src = Resources.Load<Texture2D>("UI/" + name);
            if (src == null) { Debug.LogWarning("[RanHud] atlas UI/" + name + " not found"); atlases[name] = null; return null; }

            // Interface_Main.png / CharInven.png ship without an alpha channel, so near-black
            // backdrop pixels are keyed out to transparent and everything else is made opaque.
            Texture2D tex = src;
            // Only these two atlases are colour-keyed. The source must be import-readable for
            // GetPixels32, otherwise the unkeyed texture is cached and used as is.
            bool needKey = name == "Interface_Main" || name == "CharInven";
            if (needKey && src.isReadable)
            {
                tex = new Texture2D(src.width, src.height, TextureFormat.RGBA32, false);
                Color32[] px = src.GetPixels32();
                for (int i = 0; i < px.Length; i++)
                {
                    var c = px[i];
                    // A pixel becomes transparent when its brightest channel is at most 12 and
                    // fully opaque otherwise; for example (10,5,12) gets alpha 0 and (13,0,0) gets
                    // alpha 255.
                    int m = Mathf.Max(c.r, Mathf.Max(c.g, c.b));
                    c.a = (byte)(m <= 12 ? 0 : 255);
                    px[i] = c;
                }
                tex.SetPixels32(px);
                // The keyed copy stays readable, which matters because the builders only call
                // SpriteFor when the atlas reports isReadable.
                tex.Apply(updateMipmaps: false, makeNoLongerReadable: false);
            }
            else if (needKey && !src.isReadable)
            {
                Debug.LogWarning("[RanHud] atlas UI/" + name + " not readable - key skipped.");
            }
            // The keyed copy replaces the source under the same name, so every later sprite cut
            // from this atlas uses the transparent version.
            atlases[name] = tex;
            return tex;
        }

        /// <summary>
        /// Needs both a uv array and an atlas name; the key and rect read uv[0] through uv[3] as x,
        /// y, width and height.
        /// </summary>
        private Sprite SpriteFor(Ctrl c)
        {
            if (c.uv == null || c.atlas == null) return null;
            string key = c.atlas + ":" + c.uv[0] + "," + c.uv[1] + "," + c.uv[2] + "," + c.uv[3];
            if (spriteCache.TryGetValue(key, out var cached)) return cached;
            var tex = LoadAtlas(c.atlas);
            if (tex == null) { spriteCache[key] = null; return null; }
            // Stored uv is top-left origin; Unity sprite rect is bottom-left origin.
            float sy = tex.height - c.uv[1] - c.uv[3];
            var rect = new Rect(c.uv[0], sy, c.uv[2], c.uv[3]);
            var spr = Sprite.Create(tex, rect, new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect);
            spriteCache[key] = spr;
            return spr;
        }

        /// <summary>
        /// Pivot is the top-left corner, so positions measure from the anchor to the element's
        /// top-left. A left corner uses wx directly, while a right corner converts to a negative
        /// offset from the right edge: win [700, 10, 90, 40] with screenRef.w 800 gives dx -100,
        /// and at scale 1.516 the anchored position is about (-151.6, -15.2).
        /// </summary>
        private RectTransform Place(RectTransform parent, int[] win, Vector2 corner)
        {
            // win = [wx, wy, w, h] in the 800x600 reference (x-from-right for right groups, y-from-top
            // for all).
            var go = new GameObject("ui", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rt = go.GetComponent<RectTransform>();
            rt.anchorMin = rt.anchorMax = corner;
            rt.pivot = new Vector2(0f, 1f);
            float wx = win[0], wy = win[1], w = win[2], h = win[3];
            float dx = corner.x < 0.5f ? wx : wx - screenRef.w;
            rt.anchoredPosition = new Vector2(dx * uiScale, -wy * uiScale);
            rt.sizeDelta = new Vector2(w * uiScale, h * uiScale);
            return rt;
        }

        /// <summary>
        /// Places a control and shows its atlas cut; when no sprite can be made, the Image is kept
        /// but made fully transparent instead of drawing a white box.
        /// </summary>
        private Image AddSprite(RectTransform parent, Ctrl c, Vector2 corner)
        {
            var rt = Place(parent, c.win, corner);
            var img = rt.gameObject.AddComponent<Image>();
            img.sprite = SpriteFor(c);
            img.raycastTarget = false;
            if (img.sprite == null) img.color = new Color(1f, 1f, 1f, 0f);
            return img;
        }

        /// <summary>
        /// The frame is placed at the top-left corner, and the bars and readouts become its
        /// children using frame-relative win values through PlaceChild.
        /// </summary>
        private void BuildInfoPanel(RectTransform root)
        {
            // HP line over MP line at the bottom-left, level box to their right (atlas layout).
            if (!layout.TryGetValue("BASIC_INFO_VIEW", out var info)) return;
            var panel = Place(root, info.win, new Vector2(0f, 1f)); // top-left origin
            panel.name = "InfoFrame";
            var frame = panel.gameObject.AddComponent<Image>();
            var atlas = info.atlas != null ? LoadAtlas(info.atlas) : null;
            // A sprite is cut only when the atlas loaded and is readable; otherwise the frame is
            // drawn as a translucent black box.
            frame.sprite = atlas != null && atlas.isReadable ? SpriteFor(info) : null;
            frame.raycastTarget = false;
            if (frame.sprite == null) frame.color = new Color(0f, 0f, 0f, 0.45f);

            // HP / MP / SP / EXP fill bars placed inside the frame.
            hpFill = MakeBarChild(panel, "BASIC_INFO_VIEW_HP", "BASIC_INFO_VIEW_HP_OVERIMAGE", HpCol);
            mpFill = MakeBarChild(panel, "BASIC_INFO_VIEW_MP", "BASIC_INFO_VIEW_MP_OVERIMAGE", MpCol);
            spFill = MakeBarChild(panel, "BASIC_INFO_VIEW_SP", "BASIC_INFO_VIEW_SP_OVERIMAGE", SpCol);
            expFill = MakeBarChild(panel, "BASIC_INFO_VIEW_EXP", "BASIC_INFO_VIEW_EXP_OVERIMAGE", ExpCol);

            // "<cur>/<max>" readouts: a Text overlay on each groove.
            hpText = MakeReadoutChild(panel, "BASIC_INFO_VIEW_HP_TEXT");
            mpText = MakeReadoutChild(panel, "BASIC_INFO_VIEW_MP_TEXT");
            spText = MakeReadoutChild(panel, "BASIC_INFO_VIEW_SP_TEXT");

            // The level box is placed against the HUD root instead of the info frame, so its win
            // is read in root coordinates. levelText stays null when this control is absent.
            if (layout.TryGetValue("BASIC_LEVEL_DISPLAY", out var lvl))
            {
                var lvlRect = Place(root, lvl.win, new Vector2(0f, 1f));
                var lvlImg = lvlRect.gameObject.AddComponent<Image>();
                var atlasL = lvl.atlas != null ? LoadAtlas(lvl.atlas) : null;
                lvlImg.sprite = atlasL != null && atlasL.isReadable ? SpriteFor(lvl) : null;
                lvlImg.raycastTarget = false;
                if (lvlImg.sprite == null) lvlImg.color = new Color(0f, 0f, 0f, 0.5f);
                var go = new GameObject("LevelText", typeof(RectTransform));
                go.transform.SetParent(lvlRect, false);
                var rt = go.GetComponent<RectTransform>();
                rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
                rt.offsetMin = Vector2.zero; rt.offsetMax = Vector2.zero;
                levelText = go.AddComponent<Text>();
                levelText.font = RanFont.Main ?? Font.CreateDynamicFontFromOSFont("Arial", 14);
                // Font size follows uiScale with a floor of 9; at scale 0.842, 13 * 0.842
                // truncates to 10.
                levelText.fontSize = Mathf.Max(9, (int)(13f * uiScale));
                levelText.alignment = TextAnchor.MiddleRight;
                levelText.color = Color.white;
                levelText.raycastTarget = false;
                var sh = go.AddComponent<Shadow>();
                sh.effectColor = new Color(0f, 0f, 0f, 0.85f); sh.effectDistance = new Vector2(1f, -1f);
            }
        }

        /// <summary>Child rect of the frame with the given win, positioned relative to the
        /// frame's top-left origin.</summary>
        private RectTransform PlaceChild(RectTransform frame, int[] win)
        {
            // Same top-left pivot and scaling as Place, but always anchored to the frame's
            // top-left and with no right-edge conversion, because child win values are relative to
            // the frame.
            var go = new GameObject("ui", typeof(RectTransform));
            go.transform.SetParent(frame, false);
            var rt = go.GetComponent<RectTransform>();
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = new Vector2(win[0] * uiScale, -win[1] * uiScale);
            rt.sizeDelta = new Vector2(win[2] * uiScale, win[3] * uiScale);
            return rt;
        }

        /// <summary>Horizontally filled bar placed on its groove, showing the
        /// HP_/MP_/SP_/EXP_OVERIMAGE atlas cut. When the atlas cut is unusable the bar is drawn
        /// as a solid fill in the given color.</summary>
        private Image MakeBarChild(RectTransform frame, string grooveId, string artId, Color solidColor)
        {
            // No groove means no bar. When the overimage id is missing, the groove's own atlas cut
            // is used as the fill art.
            if (!layout.TryGetValue(grooveId, out var groove)) return null;
            if (!layout.TryGetValue(artId, out var art)) art = groove;
            RectTransform rt = PlaceChild(frame, groove.win);
            var img = rt.gameObject.AddComponent<Image>();
            img.name = artId;
            img.raycastTarget = false;
            // Filled horizontally from the left, so SetBar's fillAmount of 0.75 shows the left
            // three quarters of the sprite.
            img.type = Image.Type.Filled;
            img.fillMethod = Image.FillMethod.Horizontal;
            img.fillOrigin = (int)Image.OriginHorizontal.Left;
            var tex = art.atlas != null ? LoadAtlas(art.atlas) : null;
            var spr = (tex != null && tex.isReadable) ? SpriteFor(art) : null;

            if (spr != null)
            {
                img.sprite = spr;
            }
            else
            {
                // No usable atlas cut: solid color fill.
                img.sprite = SolidSprite();
                img.color = solidColor;
            }
            return img;
        }

        /// <summary>Right-aligned numeral overlay over one groove.</summary>
        private Text MakeReadoutChild(RectTransform frame, string id)
        {
            // Returns null when the id is absent; SetBar then only updates the fill. The readout's
            // font size uses 11 * uiScale with a floor of 9.
            if (!layout.TryGetValue(id, out var c)) return null;
            var rt = PlaceChild(frame, c.win);
            var txt = rt.gameObject.AddComponent<Text>();
            txt.font = RanFont.Main ?? Font.CreateDynamicFontFromOSFont("Arial", 14);
            txt.fontSize = Mathf.Max(9, (int)(11f * uiScale));
            txt.alignment = TextAnchor.MiddleRight;
            txt.color = Color.white;
            txt.raycastTarget = false;
            var sh = rt.gameObject.AddComponent<Shadow>();
            sh.effectColor = new Color(0f, 0f, 0f, 0.85f); sh.effectDistance = new Vector2(1f, -1f);
            return txt;
        }

        private static Sprite solidSprite;
        /// <summary>
        /// One shared 2x2 white sprite for all instances, created on first use; tinting it with
        /// Image.color gives the solid bar colour.
        /// </summary>
        private static Sprite SolidSprite()
        {
            if (solidSprite == null)
            {
                var t = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                var w = new Color32(255, 255, 255, 255);
                t.SetPixels32(new[] { w, w, w, w });
                t.Apply();
                solidSprite = Sprite.Create(t, new Rect(0, 0, 2, 2), new Vector2(0.5f, 0.5f), 100f);
            }
            return solidSprite;
        }

        /// <summary>
        /// Same text styling as MakeReadoutChild but centred and placed through Place against a
        /// root corner.
        /// </summary>
        private Text MakeReadout(RectTransform root, string id, Vector2 corner)
        {
            if (!layout.TryGetValue(id, out var c)) return null;
            var rt = Place(root, c.win, corner);
            var txt = rt.gameObject.AddComponent<Text>();
            txt.font = RanFont.Main ?? Font.CreateDynamicFontFromOSFont("Arial", 14);
            txt.fontSize = Mathf.Max(9, (int)(11f * uiScale));
            txt.alignment = TextAnchor.MiddleCenter;
            txt.color = Color.white;
            txt.raycastTarget = false;
            var sh = rt.gameObject.AddComponent<Shadow>();
            sh.effectColor = new Color(0f, 0f, 0f, 0.85f); sh.effectDistance = new Vector2(1f, -1f);
            return txt;
        }

        /// <summary>
        /// Sizes come from the canvas, not the layout; for a 600-high canvas the toggle is 45 px
        /// and its top sits at 90 + 12 = 102 px, just below the 15%-of-height minimap and its 2%
        /// margin.
        /// </summary>
        private void BuildMenuBar(RectTransform root)
        {
            float btnSize = canvasHeight * 0.075f;
            float marginRight = canvasWidth * 0.015f;
            float marginTop = canvasHeight * 0.15f + canvasHeight * 0.02f;

            var togGo = new GameObject("MenuToggle", typeof(RectTransform), typeof(Image), typeof(Button));
            togGo.transform.SetParent(root, false);
            var tog = togGo.GetComponent<RectTransform>();
            tog.anchorMin = tog.anchorMax = new Vector2(1f, 1f);
            tog.pivot = new Vector2(1f, 1f);
            tog.anchoredPosition = new Vector2(-marginRight, -marginTop);
            tog.sizeDelta = new Vector2(btnSize, btnSize);
            var togImg = togGo.GetComponent<Image>();
            togImg.sprite = UiCircle.Disc();
            togImg.color = new Color(0.10f, 0.10f, 0.12f, 0.55f);
            togImg.raycastTarget = true;
            // Hamburger lines
            for (int i = 0; i < 3; i++)
            {
                var line = new GameObject("bar", typeof(RectTransform), typeof(Image));
                line.transform.SetParent(tog, false);
                var lr = line.GetComponent<RectTransform>();
                lr.anchorMin = lr.anchorMax = new Vector2(0.5f, 0.5f);
                lr.sizeDelta = new Vector2(btnSize * 0.42f, btnSize * 0.06f + 1f);
                // Three bars centred vertically at offsets -0.16, 0 and +0.16 of the button size.
                lr.anchoredPosition = new Vector2(0f, (i - 1) * btnSize * 0.16f);
                var li = line.GetComponent<Image>();
                li.color = new Color(1f, 1f, 1f, 0.90f);
                li.raycastTarget = false;
            }

            // The panel is built before the listener is attached, so the click handler can find
            // menuPanel.
            BuildMenuPanel(root, btnSize);

            var btn = togGo.GetComponent<Button>();
            // Toggles the panel's visibility; the null check covers the case where the panel was
            // never created.
            btn.onClick.AddListener(() => { if (menuPanel != null) menuPanel.SetActive(!menuPanel.activeSelf); });
        }

        private GameObject menuPanel;
        /// <summary>
        /// anchorBtn is the toggle's size, used to start the panel one gap below the toggle; at 600
        /// high, 102 + 45 + 7.14 ≈ 154 px from the top.
        /// </summary>
        private void BuildMenuPanel(RectTransform root, float anchorBtn)
        {
            string[] menuIds = { "MENU_INVENTORY_BUTTON", "MENU_CHARACTER_BUTTON", "MENU_SKILL_BUTTON", "MENU_PARTY_BUTTON", "MENU_GUILD_BUTTON", "MENU_QUEST_BUTTON" };
            float buttonSize = canvasHeight * 0.085f;
            float gap = buttonSize * 0.14f;
            float mr = canvasWidth * 0.015f;
            float mt = canvasHeight * 0.15f + canvasHeight * 0.02f + anchorBtn + gap;
            int count = menuIds.Length;

            menuPanel = new GameObject("MenuPanel", typeof(RectTransform), typeof(Image));
            menuPanel.transform.SetParent(root, false);
            var pr = menuPanel.GetComponent<RectTransform>();
            pr.anchorMin = pr.anchorMax = new Vector2(1f, 1f);
            pr.pivot = new Vector2(1f, 1f);
            pr.anchoredPosition = new Vector2(-mr, -mt);
            // Height fits all six slots whether or not each id exists; with 51 px buttons and 7.14
            // px gaps it is 6 * 51 + 5 * 7.14 ≈ 341.7 px.
            pr.sizeDelta = new Vector2(buttonSize, count * buttonSize + (count - 1) * gap);
            var pp = menuPanel.GetComponent<Image>();
            pp.color = new Color(0f, 0f, 0f, 0.40f);
            pp.raycastTarget = false;

            for (int i = 0; i < count; i++)
            {
                // Missing ids leave their slot empty but keep the other buttons at their fixed
                // index positions.
                if (!layout.TryGetValue(menuIds[i], out var c)) continue;
                var go = new GameObject(menuIds[i], typeof(RectTransform), typeof(Image), typeof(Button));
                go.transform.SetParent(pr, false);
                var rt = go.GetComponent<RectTransform>();
                rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 1f);
                rt.pivot = new Vector2(0.5f, 1f);
                // Each button is 82% of a slot and hangs from the panel's top centre, stepping
                // down one slot plus gap per index.
                rt.anchoredPosition = new Vector2(0f, -(i * (buttonSize + gap)));
                rt.sizeDelta = new Vector2(buttonSize * 0.82f, buttonSize * 0.82f);
                
                var img = go.GetComponent<Image>();
                var atlas = c.atlas != null ? LoadAtlas(c.atlas) : null;
                img.sprite = atlas != null && atlas.isReadable ? SpriteFor(c) : null;
                if (img.sprite == null) img.color = new Color(0.20f, 0.20f, 0.24f, 0.85f);
                img.raycastTarget = true;
            }
            // Starts hidden; only the hamburger toggle shows it.
            menuPanel.SetActive(false);
        }

        /// <summary>
        /// Three tinted round buttons are anchored bottom-right, and five dark buttons form a
        /// centred shortcut row at the bottom. All sizes except the fixed 215 and 245 pixel bases
        /// scale with canvas height.
        /// </summary>
        private void BuildActionButtons(RectTransform root)
        {
            float actionMR = 215f;
            float actionMB = 245f;
            float actionMB_Offset = canvasHeight * 0.085f;

            // Offsets from the bottom-right corner; at 600 high the unit is 51, so the first
            // button sits at (215 + 76.5, 245 + 20.4) = (291.5, 265.4), negated on x when passed
            // to RoundButton.
            Vector2[] actionOffsetsMR = {
                new Vector2(actionMR + actionMB_Offset * 1.50f, actionMB + actionMB_Offset * 0.40f),
                new Vector2(actionMR + actionMB_Offset * 1.20f, actionMB + actionMB_Offset * 1.50f),
                new Vector2(actionMR + actionMB_Offset * 0.20f, actionMB + actionMB_Offset * 1.90f)
            };
            Color[] actionBgTints = new Color[] {
                new Color(0.30f, 0.55f, 0.95f, 0.55f),
                new Color(0.55f, 0.35f, 0.90f, 0.55f),
                new Color(0.95f, 0.55f, 0.25f, 0.55f)
            };
            for (int i = 0; i < actionOffsetsMR.Length; i++)
            {
                RoundButton(root, new Vector2(1f, 0f), new Vector2(-actionOffsetsMR[i].x, actionOffsetsMR[i].y), actionMB_Offset, actionBgTints[i], null);
            }

            // Shortcuts Bar (5 buttons)
            float shortcutBarBtnSize = canvasHeight * 0.07f;
            float shortcutBarBtnSpacing = shortcutBarBtnSize * 0.35f;
            int shortcutBarBtnCount = 5;
            // Width of the whole row; at 600 high the button size is 42 and the spacing 14.7, so 5
            // * 42 + 4 * 14.7 = 268.8 and the row starts at -134.4.
            float totalWidth = (shortcutBarBtnCount * shortcutBarBtnSize) + ((shortcutBarBtnCount - 1) * shortcutBarBtnSpacing);
            float startX = -(totalWidth * 0.5f);

            for (int i = 0; i < shortcutBarBtnCount; i++)
            {
                // The start offset is shifted by half a button because the pivot of a
                // bottom-centre anchor is (0.5, 0), so each position is the button's centre; the
                // first is at -134.4 + 21 = -113.4.
                float xPos = startX + (i * (shortcutBarBtnSize + shortcutBarBtnSpacing)) + (shortcutBarBtnSize * 0.5f);
                Color tint = new Color(0.12f, 0.12f, 0.15f, 0.50f);
                RoundButton(root, new Vector2(0.5f, 0f), new Vector2(xPos, shortcutBarBtnSize * 0.6f), shortcutBarBtnSize, tint, null);
            }
        }

        /// <summary>
        /// Pivot equals the anchor corner, so the offset measures from that screen corner to the
        /// matching point of the button. The icon parameter is not applied here. Children are a
        /// disc background that receives raycasts and a ring overlay that does not.
        /// </summary>
        private void RoundButton(RectTransform root, Vector2 corner, Vector2 offset, float size, Color tint, Sprite icon)
        {
            var go = new GameObject("RoundBtn", typeof(RectTransform), typeof(Image), typeof(Button));
            go.transform.SetParent(root, false);
            var rt = go.GetComponent<RectTransform>();
            rt.anchorMin = rt.anchorMax = corner;
            rt.pivot = new Vector2(corner.x, corner.y);
            rt.anchoredPosition = offset;
            rt.sizeDelta = new Vector2(size, size);
            var bg = go.GetComponent<Image>();
            bg.sprite = UiCircle.Disc();
            bg.color = tint; bg.raycastTarget = true;
            // Ring stroke.
            var ring = new GameObject("ring", typeof(RectTransform), typeof(Image));
            ring.transform.SetParent(rt, false);
            var rrt = ring.GetComponent<RectTransform>();
            rrt.anchorMin = Vector2.zero; rrt.anchorMax = Vector2.one;
            rrt.offsetMin = Vector2.zero; rrt.offsetMax = Vector2.zero;
            var ri = ring.GetComponent<Image>();
            ri.sprite = UiCircle.Ring();
            ri.color = new Color(1f, 1f, 1f, 0.35f); ri.raycastTarget = false;
        }

        // ----- Minimap -----
        private RawImage minimapImage;
        /// <summary>
        /// Minimap and full-map references are used by TrackPlayerOnMinimap each frame; the
        /// full-map fields stay null until the minimap is first clicked.
        /// </summary>
        private RectTransform minimapArea;
        private Text coordText;
        private GameObject fullMapPanel;
        private RectTransform fullMapArea;
        private RectTransform fullMapDot;
        private Text fullMapTitle;
        private RectTransform playerDot;
        private Bounds worldBounds;
        private bool haveBounds;
        private string fullMapName = string.Empty;

        /// <summary>
        /// Square frame at the top-right whose side is 15% of canvas height, with a 2% margin on
        /// both axes; at 600 high that is 90 px with 12 px margins.
        /// </summary>
        private void BuildMinimap(RectTransform root)
        {
            float minimapSize = canvasHeight * 0.15f;
            float marginRight = canvasHeight * 0.02f;

            var miniGo = new GameObject("MinimapFrame", typeof(RectTransform), typeof(Image));
            miniGo.transform.SetParent(root, false);
            var mini = miniGo.GetComponent<RectTransform>();
            mini.anchorMin = mini.anchorMax = new Vector2(1f, 1f);
            mini.pivot = new Vector2(1f, 1f);
            mini.anchoredPosition = new Vector2(-marginRight, -marginRight);
            mini.sizeDelta = new Vector2(minimapSize, minimapSize);
            var miniBg = miniGo.GetComponent<Image>();
            miniBg.color = new Color(0f, 0f, 0f, 0.35f);
            miniBg.raycastTarget = true;

            // Click on the minimap opens the full map.
            var btn = miniGo.AddComponent<Button>();
            // No transition keeps the frame's colour steady on hover and press, while the click
            // still opens the full map.
            btn.transition = Selectable.Transition.None;
            btn.onClick.AddListener(ToggleFullMap);

            minimapArea = mini;

            // Minimap image inner
            var imgGo = new GameObject("MinimapImage", typeof(RectTransform), typeof(RawImage));
            imgGo.transform.SetParent(mini, false);
            minimapImage = imgGo.GetComponent<RawImage>();
            var miniImgRT = minimapImage.rectTransform;
            miniImgRT.anchorMin = Vector2.zero;
            miniImgRT.anchorMax = Vector2.one;
            // Insets the map image 3 px from every edge of the frame, leaving the translucent
            // backdrop as a border.
            miniImgRT.offsetMin = new Vector2(3f, 3f);
            miniImgRT.offsetMax = new Vector2(-3f, -3f);
            minimapImage.raycastTarget = false;

            var miniTex = ResolveMinimapTexture();
            if (miniTex != null)
                minimapImage.texture = miniTex;
            else
                minimapImage.color = new Color(0.10f, 0.10f, 0.12f, 0.85f);

            // Player position marker on the small map.
            var dotGo = new GameObject("PlayerDot", typeof(RectTransform), typeof(Image));
            dotGo.transform.SetParent(mini, false);
            playerDot = dotGo.GetComponent<RectTransform>();
            // The dot is anchored at the centre, so TrackPlayerOnMinimap's offsets from the centre
            // position it directly.
            playerDot.sizeDelta = new Vector2(minimapSize * 0.06f, minimapSize * 0.06f);
            playerDot.anchorMin = playerDot.anchorMax = new Vector2(0.5f, 0.5f);
            var dotImg = dotGo.GetComponent<Image>();
            dotImg.color = new Color(1.0f, 0.95f, 0.2f);
            dotImg.raycastTarget = false;

            // "XXX / YYY" row UNDER the small map.
            var coords = new GameObject("MinimapCoords", typeof(RectTransform), typeof(Text));
            coords.transform.SetParent(mini, false);
            coordText = coords.GetComponent<Text>();
            coordText.font = RanFont.Main ?? Font.CreateDynamicFontFromOSFont("Arial", 14);
            coordText.fontSize = Mathf.RoundToInt(minimapSize * 0.13f);
            coordText.alignment = TextAnchor.MiddleCenter;
            coordText.color = new Color(1f, 0.95f, 0.6f);
            coordText.raycastTarget = false;
            var crt = coordText.rectTransform;
            // Anchored along the frame's bottom edge with a top pivot and y of -2, so the row
            // hangs just below the map instead of over it.
            crt.anchorMin = new Vector2(0f, 0f);
            crt.anchorMax = new Vector2(1f, 0f);
            crt.pivot = new Vector2(0.5f, 1f);
            crt.anchoredPosition = new Vector2(0f, -2f);
            crt.sizeDelta = new Vector2(0f, minimapSize * 0.18f);
        }

        /// <summary>
        /// Shared by the minimap and full map. The catalog name and axis info are only used to
        /// build the diagnostic message, and the texture itself comes from LoadMinimap.
        /// </summary>
        private Texture2D ResolveMinimapTexture()
        {
            string mapName = RanMapCatalog.Resolve(GameSession.MapId) ?? "w_school_01";
            var axisInfo = RanMapAxis.Resolve(GameSession.MapId);

            // Minimap texture for the current map; missing => blank pad.
            var tex = RanMapAxis.LoadMinimap(GameSession.MapId);
            if (tex == null)
                Debug.Log("[RanHud] no minimap texture for '" + mapName
                    + "' (tried UI/" + (axisInfo != null ? axisInfo.MinimapTexture : null)
                    + " and UI/" + mapName + "_minimap_00) - using blank.");
            return tex;
        }

        /// <summary>
        /// One refresh before the first Update, so the readouts are filled on the first frame.
        /// </summary>
        private void Start()
        {
            Refresh();
        }

        /// <summary>
        /// Polls GameSession every frame, with no event subscription.
        /// </summary>
        private void Update()
        {
            Refresh();
            TrackPlayerOnMinimap();
        }

        private void Refresh()
        {
            // Until a character exists, the bars and texts keep whatever values they were created
            // with.
            if (!GameSession.HasCharacter) return;
            SetBar(hpFill, hpText, GameSession.Hp, GameSession.MaxHp);
            SetBar(mpFill, mpText, GameSession.Mp, GameSession.MaxMp);
            SetBar(spFill, spText, GameSession.Sp, GameSession.MaxSp);
            if (expFill != null) expFill.fillAmount = ExpFraction();
            if (levelText != null) levelText.text = GameSession.Level.ToString();
        }

        /// <summary>
        /// Either the fill or the label may be null, and each is handled independently.
        /// </summary>
        private static void SetBar(Image fill, Text label, int cur, int max)
        {
            // Divides in floating point and clamps; cur 150 and max 200 give 0.75, cur 250 gives
            // 1, and max 0 gives 0 so there is no division by zero.
            if (fill != null) fill.fillAmount = max > 0 ? Mathf.Clamp01(cur / (float)max) : 0f;
            if (label != null) label.text = $"{cur}/{max}";
        }

        // Experience progress toward the next level.
        private static float ExpFraction()
        {
            // Zero or negative experience gives an empty bar before the ExpToNext check, so a
            // maximum-level character with no experience also shows empty.
            if (GameSession.Exp <= 0) return 0f;
            if (GameSession.ExpToNext <= 0) return 1f;           // max-level branch
            // The double division avoids integer truncation; Exp 300 with ExpToNext 1200 gives
            // 0.25.
            return Mathf.Clamp01((float)((double)GameSession.Exp / GameSession.ExpToNext));
        }

        /// <summary>World-space player position to the mini-map marker and the fullmap dot.</summary>
        private void TrackPlayerOnMinimap()
        {
            // Nothing exists to track when BuildMinimap has not run.
            if (minimapArea == null) return;
            // Tries the Player tag, then two object names, each lookup running only while the
            // cache is empty.
            if (cachedPlayer == null)
            {
                cachedPlayer = GameObject.FindWithTag("Player");
                if (cachedPlayer == null) cachedPlayer = GameObject.Find("PlayerCharacter");
                if (cachedPlayer == null) cachedPlayer = GameObject.Find("Player");
            }
            var go = cachedPlayer;
            if (go == null) return;

            Vector3 pos = go.transform.position;
            int mapId = GameSession.MapId;

            // Map coordinates are shown only when the map axis can convert the position;
            // otherwise the row stays blank.
            if (coordText != null)
            {
                coordText.text = RanMapAxis.TryMapPos(mapId, pos, out int mx, out int my)
                    ? $"{mx:000} / {my:000}" : string.Empty;
            }

            if (playerDot != null && RanMapAxis.TryMinimapUv(mapId, pos, out Vector2 uv))
            {
                Vector2 size = minimapArea.rect.size;
                // Turns a uv with a top-left origin into an offset from the centre, flipping y; uv
                // (0.25, 0.25) on a 200 px area gives (-50, 50).
                playerDot.anchoredPosition = new Vector2((uv.x - 0.5f) * size.x, (0.5f - uv.y) * size.y);
            }

            if (fullMapDot != null && fullMapArea != null && RanMapAxis.TryMinimapUv(mapId, pos, out Vector2 uv2))
            {
                Vector2 size = fullMapArea.rect.size;
                fullMapDot.anchoredPosition = new Vector2((uv2.x - 0.5f) * size.x, (0.5f - uv2.y) * size.y);
            }

            // The title is updated only while the full map is visible, and coordinates are
            // appended to the name cached when the full map was built.
            if (fullMapTitle != null && fullMapPanel != null && fullMapPanel.activeSelf)
            {
                RanMapAxis.TryMapPos(mapId, pos, out int fx, out int fy);
                fullMapTitle.text = $"{fullMapName}   {fx:000} / {fy:000}\n" +
                                    $"world ({pos.x:F1}, {pos.y:F1}, {pos.z:F1})";
            }

            // Party/raid markers on the maps.
            RanPartyClient.CollectMinimapDots(partyUvs);
            PlacePartyDots(minimapArea, minimapPartyDots, partyUvs,
                minimapArea != null ? minimapArea.rect.size.x * 0.05f : 6f);
            if (fullMapPanel != null && fullMapPanel.activeSelf)
                PlacePartyDots(fullMapArea, fullMapPartyDots, partyUvs,
                    fullMapArea != null ? fullMapArea.rect.size.x * 0.018f : 8f);
        }

        /// <summary>
        /// Grows the pool to the number of markers and never shrinks it, hiding surplus dots
        /// instead. dotSize applies only to newly created dots, so existing dots keep their
        /// original size after a resize.
        /// </summary>
        private static void PlacePartyDots(RectTransform area,
            List<(RectTransform rt, Image img)> pool, List<(Vector2 uv, bool raid)> uvs,
            float dotSize)
        {
            if (area == null) return;
            while (pool.Count < uvs.Count)
            {
                var go = new GameObject("PartyDot", typeof(RectTransform), typeof(Image));
                go.transform.SetParent(area, false);
                var rt = go.GetComponent<RectTransform>();
                rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
                rt.sizeDelta = new Vector2(dotSize, dotSize);
                var img = go.GetComponent<Image>();
                img.raycastTarget = false;
                pool.Add((rt, img));
            }
            // Position uses the same centre-relative, y-flipped mapping as the player dot; the
            // colour is chosen by the raid flag on each update.
            Vector2 size = area.rect.size;
            for (int i = 0; i < pool.Count; i++)
            {
                bool show = i < uvs.Count;
                pool[i].rt.gameObject.SetActive(show);
                if (show)
                {
                    var uv = uvs[i].uv;
                    pool[i].rt.anchoredPosition = new Vector2(
                        (uv.x - 0.5f) * size.x, (0.5f - uv.y) * size.y);
                    pool[i].img.color = uvs[i].raid
                        ? new Color(1f, 0.55f, 0.15f) : new Color(0.68f, 1f, 0.18f);
                }
            }
        }

        // Minimap click -> fullmap.
        private void ToggleFullMap()
        {
            // The full map is built lazily on first use; if no parent Canvas is found,
            // fullMapPanel stays null and the click does nothing.
            if (fullMapPanel == null) BuildFullMap();
            if (fullMapPanel != null) fullMapPanel.SetActive(!fullMapPanel.activeSelf);
        }

        /// <summary>
        /// Builds a full-screen dimming panel on the canvas itself, not on the HUD root, with a
        /// centred square map and its title above it.
        /// </summary>
        private void BuildFullMap()
        {
            var canvas = GetComponentInParent<Canvas>();
            if (canvas == null) return;

            fullMapPanel = new GameObject("FullMapPanel", typeof(RectTransform), typeof(Image));
            fullMapPanel.transform.SetParent(canvas.transform, false);
            var prt = fullMapPanel.GetComponent<RectTransform>();
            prt.anchorMin = Vector2.zero; prt.anchorMax = Vector2.one;
            prt.offsetMin = Vector2.zero; prt.offsetMax = Vector2.zero;
            var pimg = fullMapPanel.GetComponent<Image>();
            pimg.color = new Color(0f, 0f, 0f, 0.75f);
            // The panel is also a Button wired to ToggleFullMap, so a click anywhere on it closes
            // the full map.
            pimg.raycastTarget = true; // hold clicks off game

            var btn = fullMapPanel.AddComponent<Button>();
            btn.transition = Selectable.Transition.None;
            btn.onClick.AddListener(ToggleFullMap);

            // The map square is 80% of the canvas's shorter side; for 800x600 that is 480 px.
            float mapSize = Mathf.Min(canvasHeight, canvasWidth) * 0.8f;

            // Map image
            var imgGo = new GameObject("FullMapImage", typeof(RectTransform), typeof(RawImage));
            imgGo.transform.SetParent(prt, false);
            var tex = imgGo.GetComponent<RawImage>();
            tex.raycastTarget = false;
            var texRT = tex.rectTransform;
            texRT.anchorMin = texRT.anchorMax = new Vector2(0.5f, 0.5f);
            texRT.pivot = new Vector2(0.5f, 0.5f);
            texRT.anchoredPosition = Vector2.zero;
            texRT.sizeDelta = new Vector2(mapSize, mapSize);
            fullMapArea = texRT;

            var tReg = ResolveMinimapTexture();
            if (tReg != null)
                tex.texture = tReg;
            else
                tex.color = new Color(0.10f, 0.10f, 0.12f, 0.9f);

            // Player dot (full map)
            var dotGo = new GameObject("FullMapDot", typeof(RectTransform), typeof(Image));
            dotGo.transform.SetParent(texRT, false);
            fullMapDot = dotGo.GetComponent<RectTransform>();
            fullMapDot.sizeDelta = new Vector2(mapSize * 0.02f, mapSize * 0.02f);
            fullMapDot.anchorMin = fullMapDot.anchorMax = new Vector2(0.5f, 0.5f);
            var dotImg = dotGo.GetComponent<Image>();
            dotImg.color = new Color(1.0f, 0.95f, 0.2f);
            dotImg.raycastTarget = false;

            // Map title (display name from RanMapNames)
            var txtGo = new GameObject("FullMapTitle", typeof(RectTransform), typeof(Text));
            txtGo.transform.SetParent(prt, false);
            var txt = txtGo.GetComponent<Text>();
            txt.font = RanFont.Main ?? Font.CreateDynamicFontFromOSFont("Arial", 14);
            txt.fontSize = Mathf.RoundToInt(canvasHeight * 0.035f);
            txt.alignment = TextAnchor.MiddleCenter;
            txt.color = Color.white;
            txt.raycastTarget = false;
            var axisInfo = RanMapAxis.Resolve(GameSession.MapId);
            txt.text = RanMapNames.Resolve(GameSession.MapId);
            fullMapTitle = txt;
            // Caches the display name so each frame's title update can append live coordinates
            // without resolving the name again.
            fullMapName = txt.text;
            var txtRT = txt.rectTransform;
            txtRT.anchorMin = txtRT.anchorMax = new Vector2(0.5f, 0.5f);
            txtRT.pivot = new Vector2(0.5f, 0f);
            txtRT.anchoredPosition = new Vector2(0f, mapSize * 0.5f + 8f);
            txtRT.sizeDelta = new Vector2(mapSize, canvasHeight * 0.06f);
        }

        // Party/raid marker positions and their dot pools.
        private readonly List<(Vector2 uv, bool raid)> partyUvs = new List<(Vector2 uv, bool raid)>();
        /// <summary>
        /// Separate pools per map area, because each dot is parented to its own area.
        /// </summary>
        private readonly List<(RectTransform rt, Image img)> minimapPartyDots = new List<(RectTransform rt, Image img)>();
        private readonly List<(RectTransform rt, Image img)> fullMapPartyDots = new List<(RectTransform rt, Image img)>();

        /// <summary>
        /// One layout control: win is x, y, width and height in reference units, and uv is x, y,
        /// width and height in atlas pixels from the top-left.
        /// </summary>
        [System.Serializable]
        private sealed class Ctrl
        {
            public string id;
            public int[] win;
            public string atlas;
            public int[] uv;
        }

        /// <summary>
        /// Reference screen size; only w is read, when placing right-anchored controls.
        /// </summary>
        [System.Serializable]
        private sealed class ScreenRef
        {
            public int w;
            public int h;
        }
    }
}
