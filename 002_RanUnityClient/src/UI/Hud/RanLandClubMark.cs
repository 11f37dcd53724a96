/*
 * Shows the map-owning club's mark as a small tappable image just left of the HUD clock dot, and
 * supplies touch helpers for a map image. RanLandClubMark is created once through Ensure, then
 * polls in Update every half second until the HUD clock area exists, builds its image as a child
 * of it, and afterwards refreshes on club-war and mark-change events plus a one-second recheck
 * while the texture is still missing. MapClickHandler turns a press and release into a click only
 * if no drag beyond TapSlop happened and no two-finger touch was read recently. MapPinch stamps
 * the time of each successful two-touch read, so Active stays true for 0.3 s afterwards.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using RanUnityClient.World;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// เครื่องหมายคลับของคลับที่ครอบครองแผนที่นี้ — ซ้อนทับข้าง clock dot ในแถบเวลา
    /// </summary>
    public sealed class RanLandClubMark : MonoBehaviour
    {
        /// <summary>
        /// Single instance per scene; cleared in OnDestroy so a later Ensure can create a new one.
        /// </summary>
        private static RanLandClubMark instance;

        private RawImage image;
        private RectTransform rect;          // ขนาดเครื่องหมาย แยกจาก ClockArea (ห้ามแทน)
        /// <summary>
        /// Shared by both polls: 0.5 s while building, 1 s while waiting for a texture; unscaled
        /// time keeps polling even when timeScale is zero.
        /// </summary>
        private float nextPoll;

        private const float MarkHeight = 15f;   // px ที่สเกล 1.0
        private const float GapX = 3f;          // ช่องว่างระหว่างเครื่องหมายกับ clock dot
        private const float NudgeY = 1f;        // ขยับลงนิด ให้ตรงแนว dot

        /// <summary>สร้างครั้งเดียวต่อ scene</summary>
        public static void Ensure(Transform canvas)
        {
            if (instance != null || canvas == null) return;
            var go = new GameObject("LandClubMark");
            go.transform.SetParent(canvas, false);
            instance = go.AddComponent<RanLandClubMark>();
        }

        private void OnEnable()
        {
            // The events are static, so subscribing here and unsubscribing in OnDisable keeps them
            // from calling into a disabled or destroyed component.
            RanClubWarClient.Changed += Refresh;
            RanClubClient.MarkChanged += OnMarkChanged;
        }

        private void OnDisable()
        {
            RanClubWarClient.Changed -= Refresh;
            RanClubClient.MarkChanged -= OnMarkChanged;
        }

        private void OnDestroy()
        {
            if (instance == this) instance = null;
        }

        private void OnMarkChanged(int clubId)
        {
            // Id 0 means no owner; marks of other clubs are ignored.
            if (clubId != 0 && clubId == RanClubWarClient.LandOwnerClub) Refresh();
        }

        private void Update()
        {
            if (image == null)
            {
                if (Time.unscaledTime < nextPoll) return;
                nextPoll = Time.unscaledTime + 0.5f;
                Build();              // RanHudMobile.Instance อาจเกิดหลัง Canvas
                return;
            }
            // ภาพเครื่องหมายอาจมาถึงหลัง change event → ตรวจซ้ำเป็นระยะจนกว่าจะมีภาพ
            if (Time.unscaledTime < nextPoll) return;
            nextPoll = Time.unscaledTime + 1f;
            // Recheck only while an owner exists but no texture has been assigned yet.
            if (RanClubWarClient.LandOwnerClub != 0
                && image.texture == null) Refresh();
        }

        private float scale = 1f;

        private void Build()
        {
            var hud = RanHudMobile.Instance;
            var clock = hud != null ? hud.ClockArea : null;
            if (clock == null) return;                 // ยังไม่พร้อม → poll ใหม่
            // Scale is read once at build time; later width changes do not resize the mark.
            scale = RanUiScale.HudScale(Screen.width);

            // ← ลูกของ ClockArea (อยู่ frame เดียวกันกับ clock dot เป๊ะ ไม่ต้อง world-math)
            var go = new GameObject("Mark", typeof(RectTransform), typeof(RawImage),
                typeof(MarkTap));
            go.transform.SetParent(clock, false);
            // rect แยกของตัวเอง ขนาดคำนวณจาก MarkHeight เท่านั้น
            rect = (RectTransform)go.transform;
            // Anchored at the left-middle of ClockArea with a right-edge pivot, so the mark sits
            // outside the clock's left edge. At scale 1: height 15, width about 21.8, offset (-3,
            // -1).
            rect.anchorMin = rect.anchorMax = new Vector2(0f, 0.5f);
            rect.pivot = new Vector2(1f, 0.5f);
            float h = MarkHeight * scale;
            float w = h * (16f / 11f);                  // กว้างตามสัดส่วน 16×11
            rect.sizeDelta = new Vector2(w, h);
            rect.anchoredPosition = new Vector2(-GapX * scale, -NudgeY * scale);

            image = go.GetComponent<RawImage>();
            image.color = Color.white;
            image.raycastTarget = true;                 // แตะดูชื่อเจ้าของแผนที่
            go.GetComponent<MarkTap>().Init(this);
            var shadow = go.AddComponent<Outline>();
            shadow.effectColor = new Color(0f, 0f, 0f, 0.85f);
            shadow.effectDistance = new Vector2(1.1f, -1.1f);

            // Starts hidden; Refresh makes it visible only once a texture is available.
            go.SetActive(false);
            Refresh();
        }

        private void Refresh()
        {
            if (image == null) return;
            int club = RanClubWarClient.LandOwnerClub;
            if (club == 0)
            {
                // No owner: clear the texture and hide, so a stale mark is not shown.
                image.texture = null;
                if (image.gameObject.activeSelf) image.gameObject.SetActive(false);
                return;
            }
            Texture2D tex = RanClubClient.MarkOf(club);
            // The mark may not have arrived yet. An already shown texture stays visible, and the
            // object is hidden only when it has nothing to show; the Update recheck retries later.
            if (tex == null)
            {
                if (image.gameObject.activeSelf && image.texture == null)
                    image.gameObject.SetActive(false);
                return;
            }
            image.texture = tex;
            if (!image.gameObject.activeSelf) image.gameObject.SetActive(true);
        }

        /// <summary>แตะเครื่องหมาย → แจ้งชื่อเจ้าของแผนที่</summary>
        private void ShowOwnerName()
        {
            string name = RanClubWarClient.LandOwnerName;
            // Null or empty owner name shows no notice.
            if (string.IsNullOrEmpty(name)) return;
            RanHudMobile.Instance?.ShowNotice(Tr.F("พื้นที่นี้เป็นของคลับ {0}", name));
        }

        private sealed class MarkTap : MonoBehaviour, IPointerClickHandler
        {
            private RanLandClubMark owner;
            public void Init(RanLandClubMark o) { owner = o; }
            /// <summary>
            /// The null check covers a tap before Init has run.
            /// </summary>
            public void OnPointerClick(PointerEventData eventData) { owner?.ShowOwnerName(); }
        }
    }

    /// <summary>
    /// ผูกการคลิก/ลากกับ RawImage — ลากเกิน TapSlop ไม่นับเป็นคลิก
    /// </summary>
    public sealed class MapClickHandler : MonoBehaviour,
        IPointerDownHandler, IPointerUpHandler, IDragHandler, IBeginDragHandler, IEndDragHandler
    {
        public Action<PointerEventData> OnClick;
        public Action<PointerEventData> OnDragDelta;
        /// <summary>
        /// Compared squared in OnDrag to avoid a square root: the default 12 px becomes 144.
        /// </summary>
        public float TapSlop = 12f;

        private Vector2 downPos;
        private bool dragged;

        public void OnPointerDown(PointerEventData eventData)
        {
            // บันทึกเวลาที่ UI รับ pointer ล่าสุด
            RanPointerGesture.LastUITime = Time.time;
            downPos = eventData.position;
            // Reset on every press; once set in OnDrag it stays true until the next press.
            dragged = false;
        }

        public void OnBeginDrag(PointerEventData eventData) { }

        public void OnDrag(PointerEventData eventData)
        {
            RanPointerGesture.LastUITime = Time.time;
            if ((eventData.position - downPos).sqrMagnitude > TapSlop * TapSlop) dragged = true;
            OnDragDelta?.Invoke(eventData);
        }

        public void OnEndDrag(PointerEventData eventData) { }

        public void OnPointerUp(PointerEventData eventData)
        {
            // Any drag past the slop, or a two-finger read within the last 0.3 s, suppresses the
            // click even though the pointer was released.
            RanPointerGesture.LastUITime = Time.time;
            // ระหว่าง/หลัง pinch-zoom ไม่นาน การยกนิ้วต้องไม่นับเป็นคลิก
            if (!dragged && !MapPinch.Active) OnClick?.Invoke(eventData);
        }
    }

    /// <summary>มี ≥2 จุดสัมผัสที่ถูกกดอยู่ (Active) — ใช้กันแตะ 2 นิ้วถูกตีความเป็นการเลือกปลายทาง/เดิน</summary>
    internal static class MapPinch
    {
        /// <summary>
        /// Starts 10 s in the past so Active is false at startup, since 0 - (-10) = 10 is not below
        /// 0.3.
        /// </summary>
        private static float lastActive = -10f;

        /// <summary>
        /// Uses scaled Time.time, the same clock MapClickHandler stamps.
        /// </summary>
        public static bool Active => Time.time - lastActive < 0.3f;

        public static bool Read(out float distance, out Vector2 mid)
        {
            distance = 0f;
            mid = Vector2.zero;
            var ts = UnityEngine.InputSystem.Touchscreen.current;
            if (ts == null) return false;
            Vector2 p0 = default, p1 = default;
            // Counts pressed touches in order; only the first two positions are kept.
            int n = 0;
            foreach (var t in ts.touches)
            {
                if (!t.press.isPressed) continue;
                if (n == 0) p0 = t.position.ReadValue();
                else if (n == 1) p1 = t.position.ReadValue();
                // Stops after two pressed touches, so any third finger is ignored.
                if (++n >= 2) break;
            }
            // Fewer than two presses leaves the out values at zero and does not refresh
            // lastActive.
            if (n < 2) return false;
            distance = Vector2.Distance(p0, p1);
            mid = (p0 + p1) * 0.5f;
            // Only a successful read extends the Active window.
            lastActive = Time.time;
            return true;
        }
    }
}
