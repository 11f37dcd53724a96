/*
 * Builds and runs one top-centre HUD strip for the Club War map. It shows the room name, the
 * battle countdown, the owner club's mark with commission and phase text, a certify button, a
 * rooms toggle, a ranking button and a CD-insert progress bar. Ensure builds it once under a
 * canvas. Redraw runs on RanClubWarClient.Changed, and on a mark change for the current owner, to
 * decide visibility and rewrite the fixed text. Update ticks RanClubWarClient every frame; while
 * the strip is shown it refreshes the clock, progress bar and buttons at most every 0.25 s of
 * unscaled time, and Redraw resets that timer so the next frame refreshes at once.
 */
using RanUnityClient.Ep1;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    // แถบ "Club War" ตอนอยู่ในแผนที่ Club War — อ่านสถานะจาก RanClubWarClient
    //
    // แถบนี้แสดง: ชื่อห้อง + โลโก้คลับเจ้าของ / เวลาศึก / ภาษี / ปุ่ม รับรอง (ใช้แผ่น CD)
    // เมื่ออยู่ใกล้ Mainframe Computer / ปุ่ม ห้อง / ปุ่ม อันดับ / สถานะเมื่อมีคลับ
    // (หรือเราเอง) กำลังเสียบแผ่น
    public sealed class RanClubWarBanner : MonoBehaviour
    {
        /// <summary>
        /// The one live banner. Ensure does nothing while it is set, and OnDestroy clears it only
        /// when it still points at the object being destroyed.
        /// </summary>
        static RanClubWarBanner instance;

        /// <summary>
        /// Returns without building when a banner already exists or the canvas is null; the canvas
        /// supplies both the HUD scale and the parent for the rooms window.
        /// </summary>
        public static void Ensure(Transform canvas)
        {
            if (instance != null || canvas == null) return;
            GameObject go = new GameObject("ClubWarBanner");
            go.transform.SetParent(canvas, false);
            instance = go.AddComponent<RanClubWarBanner>();
            instance.Build(canvas);
        }

        GameObject root;
        Text titleLine;
        Text clock;
        Text infoLine;
        RawImage ownerMark;           // mark ของคลับเจ้าของ ติดหน้าข้อความคลับ
        RectTransform infoRt;
        const float MarkH = 13f;      // ความสูง mark
        /// <summary>
        /// Width keeps a fixed ratio to MarkH; with MarkH at 13 it is 18.909092 before scale.
        /// </summary>
        static float MarkW => MarkH * 18.909092f / 13f;
        GameObject certifyGo;
        GameObject rankGo;
        Text certifyLabel;
        Image certifyImage;
        GameObject statusGo;        // สถานะคลับที่กำลังเสียบแผ่น CD + แถบเวลา
        RectTransform statusFill;
        Text statusLabel;
        Font font;
        /// <summary>
        /// Node and Label multiply by this, so Build sets it before creating any child.
        /// </summary>
        float scale = 1f;
        /// <summary>
        /// Next unscaled time at which Update may refresh; Redraw sets it to 0 to force a refresh
        /// on the next frame.
        /// </summary>
        float nextRefresh;

        void Build(Transform canvas)
        {
            RectTransform cr = canvas as RectTransform;
            // Falls back to a 1920-wide canvas when the parent is not a RectTransform.
            scale = RanUiScale.HudScale(cr != null ? cr.rect.width : 1920f);
            // Label reads this field, so it must be set before the first Label call.
            font = RanFont.Main ?? Font.CreateDynamicFontFromOSFont("Arial", 14);

            // แถบบนกลางจอ: ชื่อห้อง/เวลา บรรทัดแรก, คลับ/ภาษี บรรทัดที่สอง
            root = new GameObject("Strip", typeof(RectTransform), typeof(Image));
            root.transform.SetParent(transform, false);
            RectTransform rt = (RectTransform)root.transform;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 1f);
            rt.pivot = new Vector2(0.5f, 1f);
            // With a top-centre anchor and pivot, the negative y moves the strip 64 units down
            // from the top edge.
            rt.anchoredPosition = new Vector2(0f, -64f) * scale;
            rt.sizeDelta = new Vector2(430f, 58f) * scale;
            RanGlass.Panel(root, 10f * scale, RanGlass.BackStrong);

            // Unscaled width, because Node scales positions itself: the title is 350 wide, and the
            // clock starts at 358 and ends at 422, leaving an 8 margin.
            float barW = 430f;
            RectTransform titleNode = Node(rt, "Title", new Vector2(8f, -4f), new Vector2(barW - 80f, 20f));
            titleLine = Label(titleNode, "Club War", 15, TextAnchor.MiddleLeft, RanGlass.Ink);

            RectTransform clockNode = Node(rt, "Clock", new Vector2(barW - 72f, -4f), new Vector2(64f, 20f));
            clock = Label(clockNode, string.Empty, 15, TextAnchor.MiddleRight, RanGlass.Muted);

            // mark ของคลับเจ้าของ หน้าข้อความคลับ — ซ่อน/แสดงเองใน Redraw
            RectTransform ownerMarkNode = Node(rt, "OwnerMark", new Vector2(8f, -27f), new Vector2(MarkW, MarkH));
            ownerMark = ownerMarkNode.gameObject.AddComponent<RawImage>();
            ownerMark.color = Color.white;
            ownerMark.raycastTarget = false;
            // Stays hidden until Redraw finds a mark texture for the owner club.
            ownerMarkNode.gameObject.SetActive(false);
            // Starts at x = 8; Redraw moves it right when the mark is visible.
            infoRt = Node(rt, "Info", new Vector2(8f, -26f), new Vector2(barW - 16f, 18f));
            infoLine = Label(infoRt, string.Empty, 13, TextAnchor.MiddleLeft, RanGlass.Muted);

            // ปุ่ม รับรอง (ใช้แผ่น CD) ใต้แถบ
            certifyGo = new GameObject("Certify", typeof(RectTransform), typeof(Image), typeof(RanHudButton));
            certifyGo.transform.SetParent(rt, false);
            RectTransform cb = (RectTransform)certifyGo.transform;
            cb.anchorMin = cb.anchorMax = new Vector2(0.5f, 0f);
            cb.pivot = new Vector2(0.5f, 1f);
            // Bottom-centre anchor with a top pivot hangs the button 6 units below the strip.
            cb.anchoredPosition = new Vector2(0f, -6f * scale);
            cb.sizeDelta = new Vector2(220f, 40f) * scale;
            certifyImage = certifyGo.GetComponent<Image>();
            certifyImage.sprite = RanHudSkin.RectButton;
            certifyImage.type = Image.Type.Sliced;
            // Dividing by scale lets the sliced borders follow the HUD size, and the 0.01 floor
            // guards against division by zero.
            certifyImage.pixelsPerUnitMultiplier = 1f / Mathf.Max(0.01f, scale);
            // Update restores this same green whenever channelling stops.
            certifyImage.color = new Color(0.16f, 0.45f, 0.2f, 0.95f);
            certifyLabel = Label(cb, Tr.T("รับรอง (ใช้แผ่น CD)"), 15, TextAnchor.MiddleCenter, Color.white);
            RanHudButton cbut = certifyGo.GetComponent<RanHudButton>();
            cbut.Id = "clubwar_certify";
            cbut.Init(certifyImage, null, certifyLabel);
            // OnCertifyPressed ignores presses while channelling or when no computer id is known.
            cbut.Pressed += OnCertifyPressed;
            // Hidden until Update finds the player in battle and near the computer.
            certifyGo.SetActive(false);

            // ปุ่ม ห้อง (เปิด/ปิดหน้าต่างห้อง Club War) ขวาบนของแถบ
            GameObject roomsGo = new GameObject("Rooms", typeof(RectTransform), typeof(Image), typeof(RanHudButton));
            roomsGo.transform.SetParent(rt, false);
            RectTransform rmb = (RectTransform)roomsGo.transform;
            rmb.anchorMin = rmb.anchorMax = new Vector2(1f, 1f);
            // A top-right anchor with a left pivot places the button outside the strip, 6 units to
            // its right.
            rmb.pivot = new Vector2(0f, 1f);
            rmb.anchoredPosition = new Vector2(6f * scale, 0f);
            rmb.sizeDelta = new Vector2(56f, 30f) * scale;
            Image rmImg = roomsGo.GetComponent<Image>();
            rmImg.sprite = RanHudSkin.RectButton;
            rmImg.type = Image.Type.Sliced;
            rmImg.pixelsPerUnitMultiplier = 1f / Mathf.Max(0.01f, scale);
            rmImg.color = new Color(0.22f, 0.42f, 0.66f, 0.95f);
            Text rmLabel = Label(rmb, Tr.T("ห้อง"), 14, TextAnchor.MiddleCenter, Color.white);
            RanHudButton rmBtn = roomsGo.GetComponent<RanHudButton>();
            rmBtn.Id = "clubwar_rooms";
            rmBtn.Init(rmImg, null, rmLabel);
            // The lambda captures this local so the rooms window opens on the banner's own canvas.
            Transform canvasRef = canvas;
            rmBtn.Pressed += () => RanClubWarWindow.Toggle(canvasRef);

            // ปุ่ม อันดับ — เปิดหน้าต่างอันดับแบบสด (tab 0)
            rankGo = new GameObject("Rank", typeof(RectTransform), typeof(Image), typeof(RanHudButton));
            rankGo.transform.SetParent(rt, false);
            RectTransform rk = (RectTransform)rankGo.transform;
            rk.anchorMin = rk.anchorMax = new Vector2(1f, 1f);
            rk.pivot = new Vector2(0f, 1f);
            // Stacked under the 30-tall rooms button with a 4-unit gap, hence -34.
            rk.anchoredPosition = new Vector2(6f * scale, -34f * scale);
            rk.sizeDelta = new Vector2(72f, 30f) * scale;
            Image rkImg = rankGo.GetComponent<Image>();
            Ep1Theme.SkinButton(rkImg, Ep1Theme.Kind.Primary, true);
            Text rkLabel = Label(rk, Tr.T("อันดับ"), 14, TextAnchor.MiddleCenter, Color.white);
            RanHudButton rkBtn = rankGo.GetComponent<RanHudButton>();
            rkBtn.Id = "clubwar_rank";
            rkBtn.Init(rkImg, null, rkLabel);
            rkBtn.Pressed += () => RanUnityClient.Ep1.Ep7ClubWarRankWindow.OpenLive(0);
            rankGo.SetActive(false);

            // สถานะ: เรา/คลับอื่นกำลังเสียบแผ่น CD — ข้อความ + แถบความคืบหน้า
            statusGo = new GameObject("CertifyStatus", typeof(RectTransform), typeof(Image));
            statusGo.transform.SetParent(rt, false);
            RectTransform sb = (RectTransform)statusGo.transform;
            sb.anchorMin = sb.anchorMax = new Vector2(0.5f, 0f);
            sb.pivot = new Vector2(0.5f, 1f);
            // Sits below the certify button: 6 gap plus 40 height is 46, leaving 6 more.
            sb.anchoredPosition = new Vector2(0f, -52f * scale);
            sb.sizeDelta = new Vector2(430f, 26f) * scale;
            RanGlass.Panel(statusGo, 13f * scale, RanGlass.BackStrong);
            GameObject fillGo = new GameObject("Fill", typeof(RectTransform), typeof(Image));
            fillGo.transform.SetParent(sb, false);
            statusFill = (RectTransform)fillGo.transform;
            statusFill.anchorMin = Vector2.zero;
            // The fill's width comes only from anchorMax.x, which Update sets to the fraction done
            // while the left edge stays at 0.
            statusFill.anchorMax = new Vector2(0f, 1f);
            statusFill.pivot = new Vector2(0f, 0.5f);
            statusFill.offsetMin = new Vector2(2f, 2f) * scale;
            statusFill.offsetMax = new Vector2(0f, -2f) * scale;
            Image fill = fillGo.GetComponent<Image>();
            fill.color = RanGlass.MintBar;
            fill.raycastTarget = false;
            statusLabel = Label(sb, string.Empty, 13, TextAnchor.MiddleCenter, Color.white);
            statusGo.SetActive(false);

            // Static events outlive this object, so OnDestroy removes both handlers.
            RanClubWarClient.Changed += Redraw;
            RanClubClient.MarkChanged += OnMarkChanged;
            // Build does not call Redraw, so the strip stays hidden until the first Changed event.
            root.SetActive(false);
        }

        void OnDestroy()
        {
            RanClubWarClient.Changed -= Redraw;
            RanClubClient.MarkChanged -= OnMarkChanged;
            if (instance == this) instance = null;
        }

        // mark ของคลับเจ้าของเข้ามา = วาดแถบใหม่ทันที
        void OnMarkChanged(int clubId)
        {
            // Only a mark for the current owner changes what is drawn; id 0 means no owner and is
            // skipped.
            if (clubId != 0 && clubId == RanClubWarClient.LandOwnerClub) Redraw();
        }

        void OnCertifyPressed()
        {
            // Avoids sending a second request while one is in progress, or one with no target
            // computer.
            if (RanClubWarClient.Channelling) return; // กำลังเสียบอยู่
            if (RanClubWarClient.ComputerGaea == 0) return;
            RanClubWarClient.RequestCertify(RanClubWarClient.ComputerGaea);
        }

        void Update()
        {
            // Runs before the visibility check, so client timers keep advancing while this banner
            // is enabled, even with the strip hidden.
            RanClubWarClient.Tick(Time.deltaTime);
            if (root == null || !root.activeSelf) return;
            // Throttles the text and layout refresh to four times a second.
            if (Time.unscaledTime < nextRefresh) return;
            nextRefresh = Time.unscaledTime + 0.25f;

            RanClubWarClient.Room room = RanClubWarClient.LandRoom;
            // เวลาศึกที่เหลือ M:SS เฉพาะตอนกำลังศึก
            if (room != null && room.Battle)
            {
                // Rounding up shows 125.3 s left as 126, which prints as "2:06".
                int sec = Mathf.CeilToInt(room.RemainNow);
                clock.text = string.Format("{0}:{1:00}", sec / 60, sec % 60);
            }
            else clock.text = string.Empty;

            // Either battle flag counts; the result gates both the ranking and the certify
            // buttons.
            bool clubwarRanking = RanClubWarClient.LandBattle || (room != null && room.Battle);
            bool nearComputer = false;
            GameObject player = GameObject.FindGameObjectWithTag("Player");
            if (player != null && RanClubWarClient.ComputerGaea != 0)
            {
                // ระยะบนระนาบ XZ ถึง Mainframe Computer <= 2000
                Vector3 pp = player.transform.position;
                Vector3 cp = RanClubWarClient.ComputerPos;
                float dx = pp.x - cp.x, dz = pp.z - cp.z;
                // Compares squared distances, so no square root is needed; height is ignored.
                nearComputer = dx * dx + dz * dz <= 2000f * 2000f;
            }
            // สถานะคลับที่กำลังเสียบแผ่นในห้องนี้
            float certifyLeft = RanClubWarClient.CertifyStatusLeft;
            // Shown only while time remains and the room being certified is the room the player is
            // in.
            bool showStatus = certifyLeft > 0f
                && RanClubWarClient.CertifyStatusRoom == RanClubWarClient.LandRoomId;
            if (statusGo.activeSelf != showStatus) statusGo.SetActive(showStatus);
            if (showStatus)
            {
                // The floor of 1 avoids division by zero; for example, 30 s left of 120 gives
                // 0.75, shown as 75% and "30".
                float total = Mathf.Max(1f, RanClubWarClient.CertifyStatusTotal);
                float filled = Mathf.Clamp01(1f - certifyLeft / total);
                statusFill.anchorMax = new Vector2(filled, 1f);
                // With no club name, only the player name is shown.
                string who = RanClubWarClient.CertifyStatusClub.Length > 0
                    ? Tr.F("คลับ {0} ({1})", RanClubWarClient.CertifyStatusClub, RanClubWarClient.CertifyStatusName)
                    : RanClubWarClient.CertifyStatusName;
                statusLabel.text = Tr.F("{0} กำลังเสียบแผ่น {1}% - อีก {2} วิ",
                    who, Mathf.FloorToInt(filled * 100f), Mathf.CeilToInt(certifyLeft));
            }

            if (rankGo.activeSelf != clubwarRanking) rankGo.SetActive(clubwarRanking);

            // ปุ่มรับรองโชว์เฉพาะตอนอยู่ใกล้ Mainframe Computer (หรือกำลังเสียบอยู่)
            bool showCert = clubwarRanking && (nearComputer || RanClubWarClient.Channelling);
            if (certifyGo.activeSelf != showCert) certifyGo.SetActive(showCert);
            if (showCert)
            {
                bool ch = RanClubWarClient.Channelling;
                float total = Mathf.Max(1f, RanClubWarClient.ChannelTotalSeconds);
                // Clamped to 0–100; for example, 4.5 s left of 10 gives 55.
                int pct = Mathf.Clamp(Mathf.FloorToInt((1f - RanClubWarClient.ChannelSecondsLeft / total) * 100f), 0, 100);
                certifyLabel.text = ch
                    ? Tr.F("กำลังรับรอง {0}% - อีก {1} วิ (ห้ามขยับ)", pct, Mathf.CeilToInt(RanClubWarClient.ChannelSecondsLeft))
                    : Tr.T("รับรอง (ใช้แผ่น CD)");
                // Amber while channelling, otherwise the same green set in Build.
                certifyImage.color = ch ? new Color(0.55f, 0.45f, 0.12f, 0.95f) : new Color(0.16f, 0.45f, 0.2f, 0.95f);
            }
        }

        void Redraw()
        {
            if (root == null) return;
            // Requires both a club map and a non-zero room id; otherwise the whole strip is
            // hidden.
            bool show = RanClubWarClient.LandIsClubMap && RanClubWarClient.LandRoomId != 0;
            root.SetActive(show);
            if (!show) return;

            RanClubWarClient.Room room = RanClubWarClient.LandRoom;
            // When the room object is null but the id is known, the title falls back to "room"
            // plus the id.
            string roomName = room != null
                ? room.Name
                : Tr.F("ห้อง {0}", RanClubWarClient.LandRoomId);
            titleLine.text = "Club War " + roomName;
            string ownerText = RanClubWarClient.LandOwnerClub != 0
                ? Tr.F("เจ้าของ: {0}", RanClubWarClient.LandOwnerName)
                : Tr.T("ยังไม่มีคลับใดยึด");
            string phaseText = room != null && room.Battle
                ? Tr.T("กำลังศึก - รับรองที่เครื่อง Mainframe Computer")
                : Tr.T("นอกเวลาศึก");
            // The commission shows up to two decimals, for example 7.5 or 10.
            infoLine.text = Tr.F("{0} · ภาษี {1:0.##}% · {2}", ownerText, RanClubWarClient.LandCommission, phaseText);
            // With no owner, or when MarkOf gives null, the mark is hidden and the info text stays
            // at x = 8.
            Texture2D mark = RanClubWarClient.LandOwnerClub != 0
                ? RanClubClient.MarkOf(RanClubWarClient.LandOwnerClub) : null;
            if (ownerMark != null)
            {
                ownerMark.texture = mark;
                if (ownerMark.gameObject.activeSelf != (mark != null)) ownerMark.gameObject.SetActive(mark != null);
            }
            // Moves past the mark plus a 4-unit gap, 8 + 18.909 + 4 ≈ 30.9 before scale.
            if (infoRt != null)
                infoRt.anchoredPosition = new Vector2(((mark != null ? 8f + MarkW + 4f : 8f)) * scale,
                    -26f * scale);
            // Makes the next Update refresh at once instead of waiting out the 0.25 s interval.
            nextRefresh = 0f;
        }

        /// <summary>
        /// Creates a top-left-anchored child; pos and size are unscaled, and a negative y moves it
        /// down.
        /// </summary>
        RectTransform Node(RectTransform parent, string name, Vector2 pos, Vector2 size)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            RectTransform rt = (RectTransform)go.transform;
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = pos * scale;
            rt.sizeDelta = size * scale;
            return rt;
        }

        /// <summary>
        /// Creates a shadowed text that stretches over its parent. The font size is scaled with a
        /// floor of 8: for example, 13 at scale 0.5 rounds to 6 and is raised to 8.
        /// </summary>
        Text Label(RectTransform parent, string content, int size, TextAnchor align, Color colour)
        {
            GameObject go = new GameObject("Text", typeof(RectTransform), typeof(Text));
            go.transform.SetParent(parent, false);
            RectTransform rt = (RectTransform)go.transform;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = rt.offsetMax = Vector2.zero;
            Text t = go.GetComponent<Text>();
            t.font = font;
            t.text = content;
            t.fontSize = Mathf.Max(8, Mathf.RoundToInt(size * scale));
            t.alignment = align;
            t.color = colour;
            // Labels do not catch pointer input, so clicks reach the buttons behind them.
            t.raycastTarget = false;
            Shadow s = go.AddComponent<Shadow>();
            s.effectColor = new Color(0f, 0f, 0f, 0.9f);
            s.effectDistance = new Vector2(1.2f, -1.2f);
            return t;
        }
    }

}
