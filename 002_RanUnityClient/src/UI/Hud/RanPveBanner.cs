/*
 * Shows a dungeon run's stage, kills, clears and remaining time in one draggable strip, and runs
 * the countdown locally. Ensure builds a single instance on the HUD canvas and asks the server for
 * the current run. Build lays the strip out from the saved RanHudLayout position and size and
 * subscribes Redraw to RanPveClient.Changed. Redraw shows or hides the strip and rewrites every
 * text on each server update. Update ticks RanPveClient and rewrites the clock only when the whole
 * second changes.
 */
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// The dungeon stage-run strip at the top of the HUD: stage, kills, clears and the clock of
    /// the run, with a leave button. It shows only while <see cref="RanPveClient.InRun"/>, and it
    /// is what runs the run's clock down between the server's updates.
    /// </summary>
    public sealed class RanPveBanner : MonoBehaviour
    {
        const string DragKey = "pveBanner";
        const float BarH = 28f;
        const float LeaveW = 64f;
        /// <summary>
        /// One banner at a time; OnDestroy clears this so Ensure can build again.
        /// </summary>
        static RanPveBanner instance;

        GameObject root;
        Text title, stats, clock;
        float scale = 1f;
        int shownSeconds = -1;

        public static void Ensure(Transform canvas)
        {
            if (instance != null || canvas == null) return;
            var go = new GameObject("PveBanner", typeof(RectTransform));
            go.transform.SetParent(canvas, false);
            instance = go.AddComponent<RanPveBanner>();
            instance.Build(canvas);
            // A run already under way when the HUD is built (a map change into the dungeon).
            RanPveClient.RequestInfo();
        }

        void Build(Transform canvas)
        {
            RectTransform canvasRect = canvas as RectTransform;
            // Falls back to a 1920-wide canvas when the parent is not a RectTransform.
            scale = RanUiScale.HudScale(canvasRect != null ? canvasRect.rect.width : 1920f);
            Font font = RanFont.Main;
            Vector2 pos = RanHudLayout.Pos(DragKey), size = RanHudLayout.Size(DragKey);
            var self = (RectTransform)transform;
            self.anchorMin = self.anchorMax = RanHudLayout.AnchorOf(DragKey);
            // The pivot is at the top centre, so the saved position places the strip's top edge.
            self.pivot = new Vector2(0.5f, 1f);
            self.anchoredPosition = pos * scale;
            self.sizeDelta = size * scale;

            root = new GameObject("Strip", typeof(RectTransform), typeof(Image));
            root.transform.SetParent(transform, false);
            var rt = (RectTransform)root.transform;
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one; rt.offsetMin = rt.offsetMax = Vector2.zero;
            Image frame = root.GetComponent<Image>();
            RanOverlayChrome.SkinFrame(frame, scale);
            frame.raycastTarget = true;
            RanOverlayChrome.TitleBar(rt, BarH * scale);
            // The drag handle stops short of the leave button by its width plus 8.
            RanOverlayChrome.Handle(rt, BarH * scale, (LeaveW + 8f) * scale, DragKey);

            float indent = RanOverlayChrome.TitleIndent(BarH * scale);
            title = Line(rt, "Title", font, new Vector2(indent, 0f), new Vector2(size.x * 0.5f * scale, BarH * scale), 15, TextAnchor.MiddleLeft, new Color(1f, 0.85f, 0.4f));
            // The clock runs from the middle to 12 units before the leave button and is
            // right-aligned against it.
            clock = Line(rt, "Clock", font, new Vector2(size.x * 0.5f * scale, 0f), new Vector2((size.x * 0.5f - LeaveW - 12f) * scale, BarH * scale), 16, TextAnchor.MiddleRight, Color.white);
            // indent is already in canvas units, so it is divided by scale before the width is
            // scaled back up; the stats line fills the strip below the title bar.
            stats = Line(rt, "Stats", font, new Vector2(indent, BarH * scale), new Vector2((size.x - 2f * indent / scale) * scale, (size.y - BarH) * scale), 14, TextAnchor.MiddleCenter, Ep1Theme.Light);

            // The leave button is placed top-left based and scaled by this banner's own Node. Its
            // press hands RequestExit to RanEventWindow.AskLeaveWar rather than calling it
            // directly.
            RanPartyWindowParts.RectButton(
                (p, n, v) => Node(p, n, new Vector2(v.x, v.y) * scale, new Vector2(v.z, v.w) * scale), scale,
                (p, n, v, c) => { Text t = Line(p, n, font, Vector2.zero, new Vector2(v.z, v.w) * scale, 14, TextAnchor.MiddleCenter, Color.white); t.text = c; return t; },
                rt, "pve_leave", new Vector4(size.x - LeaveW - 4f, 2f, LeaveW, BarH - 4f), Tr.T("ออก"),
                new Color(0.55f, 0.16f, 0.14f, 0.95f),
                () => RanEventWindow.AskLeaveWar(Tr.T("ดันเจี้ยน"), RanPveClient.RequestExit));

            RanPveClient.Changed += Redraw;
            Redraw();
        }

        void OnDestroy()
        {
            RanPveClient.Changed -= Redraw;
            if (instance == this) instance = null;
        }

        void Update()
        {
            if (!RanPveClient.InRun) return;
            // Ticking uses the scaled Time.deltaTime and happens only during a run.
            RanPveClient.Tick(Time.deltaTime);
            // Rounded up, so 0.2 seconds left still reads 00:01 until the time reaches 0.
            int secs = Mathf.CeilToInt(RanPveClient.SecondsLeft);
            // The text is rewritten only when the shown second changes, not every frame.
            if (secs != shownSeconds) { shownSeconds = secs; clock.text = Clock(secs); }
        }

        void Redraw()
        {
            if (root == null) return;
            bool on = RanPveClient.InRun;
            root.SetActive(on);
            // Texts are left stale while hidden; the next Redraw during a run rewrites them.
            if (!on) return;
            // With a StageCount of 0 the total is left off.
            title.text = RanPveClient.StageCount > 0
                ? Tr.F("ดันเจี้ยน ด่าน {0}/{1}", RanPveClient.Stage, RanPveClient.StageCount)
                : Tr.F("ดันเจี้ยน ด่าน {0}", RanPveClient.Stage);
            stats.text = Tr.F("สังหาร {0}   ผ่านแล้ว {1}", RanPveClient.Kills, RanPveClient.ClearCount);
            // Setting shownSeconds here stops Update from writing the same value again.
            shownSeconds = Mathf.CeilToInt(RanPveClient.SecondsLeft);
            clock.text = Clock(shownSeconds);
        }

        static string Clock(int seconds)
        {
            // Negative time shows 00:00, and 125 seconds gives 02:05.
            seconds = Mathf.Max(0, seconds);
            return (seconds / 60).ToString("00") + ":" + (seconds % 60).ToString("00");
        }

        static RectTransform Node(RectTransform parent, string name, Vector2 topLeft, Vector2 size)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0f, 1f);
            // topLeft.y counts down, so it is negated under the top-left anchor.
            rt.anchoredPosition = new Vector2(topLeft.x, -topLeft.y);
            rt.sizeDelta = size;
            return rt;
        }

        Text Line(RectTransform parent, string name, Font font, Vector2 topLeft, Vector2 size, int fontSize, TextAnchor align, Color colour)
        {
            Text t = Node(parent, name, topLeft, size).gameObject.AddComponent<Text>();
            t.font = font;
            // Unlike the HUD labels, there is no minimum size: 14 at scale 0.5 gives 7.
            t.fontSize = Mathf.RoundToInt(fontSize * scale);
            t.alignment = align;
            t.color = colour;
            t.raycastTarget = false;
            t.horizontalOverflow = HorizontalWrapMode.Overflow;
            return t;
        }
    }
}
