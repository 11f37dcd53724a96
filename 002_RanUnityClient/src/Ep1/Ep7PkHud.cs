/*
 * Builds one overlay canvas on first use, kept across scene loads, for a combo title, a stack of
 * notice lines and a free-PK countdown pill. Every public method calls Ensure first, so any of
 * them may come first. ShowCombo and Notice only set text and record a start time in unscaled
 * time. The nested Driver, added to the canvas object, animates and expires these every frame
 * through the shared static fields. The pill follows Ep7PkNet.FreePkOn and Ep7PkNet.FreePkLeft,
 * polled by the Driver every half second or applied at once by RefreshFreePk.
 */
using System.Collections.Generic;
using RanUnityClient.Assets;
using RanUnityClient.UI;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.Ep1
{
    /// <summary>Screen overlay for PK: the combo title pop (with its sound), up to three fading
    /// notice lines and the free-PK countdown pill.</summary>
    public static class Ep7PkHud
    {
        static Canvas canvas;
        static Text comboText;
        static Outline comboOutline;
        static RectTransform noticeBox;
        static GameObject freePkPill;
        static Text freePkText;

        public static void Ensure()
        {
            // A non-null canvas means all the other fields were built in the same call, so later
            // callers skip straight to their work.
            if (canvas != null) return;
            var go = new GameObject("Ep7PkHud", typeof(RectTransform));
            Object.DontDestroyOnLoad(go);
            canvas = go.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 34;
            var s = go.AddComponent<CanvasScaler>();
            s.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            s.referenceResolution = new Vector2(1920, 1080);
            // A value of 1 scales by screen height alone. A 1280×720 screen gives a factor of
            // 720/1080 ≈ 0.67 whatever its width.
            s.matchWidthOrHeight = 1f;
            // The Driver lives on the canvas object, so combo, notice and pill animation only run
            // after the first Ensure.
            go.AddComponent<Driver>();

            comboText = MakeText(go.transform, "Combo", new Vector2(0.5f, 0.72f), new Vector2(1400, 130), 72, TextAnchor.MiddleCenter);
            comboText.fontStyle = FontStyle.Bold;
            comboOutline = comboText.gameObject.AddComponent<Outline>();
            comboOutline.effectColor = new Color(0.31f, 0.07f, 0.07f, 0.95f);
            comboOutline.effectDistance = new Vector2(3, -3);
            comboText.gameObject.SetActive(false);

            var box = new GameObject("Notices", typeof(RectTransform));
            box.transform.SetParent(go.transform, false);
            noticeBox = (RectTransform)box.transform;
            // Notices sit at 62% of screen height, just below the combo title at 72%. The layout
            // group stacks them downward, oldest at the top.
            noticeBox.anchorMin = noticeBox.anchorMax = new Vector2(0.5f, 0.62f);
            noticeBox.sizeDelta = new Vector2(1500, 180);
            var vlg = box.AddComponent<VerticalLayoutGroup>();
            vlg.childAlignment = TextAnchor.UpperCenter;
            vlg.childControlWidth = vlg.childControlHeight = true;
            vlg.childForceExpandHeight = false;
            vlg.spacing = 6;

            // Free-PK pill: shown while the free-PK countdown runs.
            freePkPill = new GameObject("FreePk", typeof(RectTransform));
            freePkPill.transform.SetParent(go.transform, false);
            var pill = (RectTransform)freePkPill.transform;
            pill.anchorMin = pill.anchorMax = new Vector2(0.5f, 1f);
            pill.pivot = new Vector2(0.5f, 1f);
            pill.anchoredPosition = new Vector2(0f, -96);
            pill.sizeDelta = new Vector2(560, 52);
            var pillImg = freePkPill.AddComponent<Image>();
            Ep1Theme.SkinPlate(pillImg, Ep1Theme.RowHotPlate, 1f);
            pillImg.raycastTarget = false;
            freePkText = MakeText(freePkPill.transform, "Text", new Vector2(0.5f, 0.5f), new Vector2(540, 52), 26, TextAnchor.MiddleCenter);
            freePkText.fontStyle = FontStyle.Bold;
            freePkText.color = Ep1Theme.Light;
            freePkPill.SetActive(false);
        }

        static Text MakeText(Transform parent, string name, Vector2 anchor, Vector2 size, int fontPx, TextAnchor align)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = rt.anchorMax = anchor;
            rt.sizeDelta = size;
            var t = go.AddComponent<Text>();
            t.font = RanFont.Main;
            // Font sizes below 24 are raised to 24 (20 becomes 24). The combo's 72 and the pill's
            // 26 pass through unchanged.
            t.fontSize = Mathf.Max(fontPx, 24);
            t.alignment = align;
            t.supportRichText = true;
            t.raycastTarget = false;
            t.horizontalOverflow = HorizontalWrapMode.Wrap;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            t.color = Color.white;
            var sh = go.AddComponent<Shadow>();
            sh.effectColor = new Color(0, 0, 0, 0.85f);
            sh.effectDistance = new Vector2(2, -2);
            return t;
        }

        public static void ShowCombo(int combo)
        {
            Ensure();
            // The clamp keeps the sound and name lookups and the colour blend in range. Combo 0 is
            // pure gold, 19 is pure Accent, and 10 blends at 10/19 ≈ 0.53.
            combo = Mathf.Clamp(combo, 0, 19);
            string sound = Ep7PkData.ComboSound(combo);
            if (!string.IsNullOrEmpty(sound)) RanAudioManager.Instance?.PlayUISound(sound);
            comboText.text = Ep7PkData.ComboName(combo);
            comboText.color = Color.Lerp(new Color(1f, 0.82f, 0.25f), Ep1Theme.Accent, combo / 19f);
            comboText.gameObject.SetActive(true);
            // Resetting the time restarts the pop and the fade even if the previous combo is still
            // showing.
            comboAt = Time.unscaledTime;
        }

        static float comboAt = -10f;

        public static void Notice(string rich)
        {
            if (string.IsNullOrEmpty(rich)) return;
            Ensure();
            // Drops the oldest lines until fewer than three remain, so at most three show after
            // the add. The null check covers a line whose object is already gone.
            while (notices.Count >= 3)
            {
                if (notices[0].Item1 != null) Object.Destroy(notices[0].Item1.gameObject);
                notices.RemoveAt(0);
            }
            var go = new GameObject("Notice", typeof(RectTransform));
            go.transform.SetParent(noticeBox, false);
            var t = go.AddComponent<Text>();
            t.font = RanFont.Main;
            t.fontSize = 30;
            t.fontStyle = FontStyle.Bold;
            t.alignment = TextAnchor.MiddleCenter;
            t.supportRichText = true;
            t.raycastTarget = false;
            t.color = Color.white;
            t.text = rich;
            var ol = go.AddComponent<Outline>();
            ol.effectColor = new Color(0, 0, 0, 0.9f);
            ol.effectDistance = new Vector2(2, -2);
            // Unscaled time lets notices fade out even while the game's time scale is zero.
            notices.Add((t, Time.unscaledTime));
        }

        static readonly List<(Text, float)> notices = new List<(Text, float)>();

        public static void RefreshFreePk()
        {
            Ensure();
            // Applies the on/off state at once instead of waiting up to half a second for the
            // Driver's poll. The text is filled in by the Driver.
            freePkPill.SetActive(Ep7PkNet.FreePkOn);
        }

        sealed class Driver : MonoBehaviour
        {
            void Update()
            {
                float now = Time.unscaledTime;
                if (comboText != null && comboText.gameObject.activeSelf)
                {
                    float age = now - comboAt;
                    // Past 3.4 s the title is hidden. It stays hidden until the next ShowCombo.
                    if (age > ComboSeconds)
                        comboText.gameObject.SetActive(false);
                    else
                    {
                        // Small overshoot pop, then hold and fade.
                        float scale = age < 0.2f ? Mathf.Lerp(2.2f, 1.0f, age / 0.2f) : 1f;
                        comboText.rectTransform.localScale = Vector3.one * scale;
                        Color c = comboText.color;
                        // The alpha stays 1 until the last 0.3 s. At age 3.25 it is 0.15/0.3 =
                        // 0.5.
                        c.a = Mathf.Clamp01((ComboSeconds - age) / 0.3f);
                        comboText.color = c;
                    }
                }
                // Walking backward keeps RemoveAt from skipping the next entry.
                for (int i = notices.Count - 1; i >= 0; i--)
                {
                    var (t, born) = notices[i];
                    if (t == null) { notices.RemoveAt(i); continue; }
                    float left = NoticeSeconds - (now - born);
                    if (left <= 0)
                    {
                        Object.Destroy(t.gameObject);
                        notices.RemoveAt(i);
                        continue;
                    }
                    Color c = t.color;
                    // Each line fades over its last half second. With 0.25 s left its alpha is
                    // 0.5.
                    c.a = Mathf.Clamp01(left / 0.5f);
                    t.color = c;
                }
                // Free-PK pill: refreshed twice a second (the countdown changes once a second).
                if (freePkPill != null && now >= nextClock)
                {
                    // nextClock starts at 0, so the first Update after Ensure refreshes the pill
                    // at once.
                    nextClock = now + 0.5f;
                    bool on = Ep7PkNet.FreePkOn;
                    if (freePkPill.activeSelf != on) freePkPill.SetActive(on);
                    if (on)
                    {
                        // Rounding up shows 0:01 until the countdown truly ends. 3725 s shows as
                        // 1:02:05 and 125 s as 2:05.
                        int left = Mathf.CeilToInt(Ep7PkNet.FreePkLeft);
                        freePkText.text = Tr.F("อีเวนต์ PK - ไม่เสียแต้ม ไม่ดรอป ({0})",
                            left >= 3600 ? left / 3600 + ":" + (left / 60 % 60).ToString("00") + ":" + (left % 60).ToString("00")
                                         : left / 60 + ":" + (left % 60).ToString("00"));
                    }
                }
            }
            float nextClock;
        }

        /// <summary>
        /// Each notice line lives 6 s from its creation, fading over the final 0.5 s.
        /// </summary>
        const float NoticeSeconds = 6.0f;
        const float ComboSeconds = 3.4f; // combo line visibility
    }
}
