/*
 * Draws the vehicle window from the static state of RanVehicleClient and Ep1Vehicle. Toggle
 * creates one shared instance on first use. BuildContent lays down the backdrop, the empty message
 * and the pane. Refresh then wipes the pane and rebuilds all of its rows, the fill gauge, the part
 * slots and the buttons. Refresh runs when the window opens and on every Changed event from either
 * source while the window is enabled. Rows are stacked downward from y 0 in 30-unit steps.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using RanUnityClient.Ep1;
using RanUnityClient.World;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// The vehicle window: the machine you have on, how full it is, whether
    /// your booster is up, who rides with you, and its parts.
    /// </summary>
    public sealed class RanVehicleWindow : RanAtlasWindow
    {
        /// <summary>
        /// The instance is created lazily under the given canvas and kept in a static field.
        /// Refresh runs only when the toggle leaves the window open, so closing it does not rebuild
        /// the pane.
        /// </summary>
        public static void Toggle(Transform canvas)
        {
            if (instance == null) instance = Create<RanVehicleWindow>(canvas);
            instance.Toggle();
            if (instance.IsOpen) instance.Refresh();
        }

        private static RanVehicleWindow instance;

        protected override string Title => RanGameWord.Get("VEHICLE_NAME_STATIC", 0);
        protected override Vector2 ClientSize { get { return new Vector2(480f, 420f); } }
        protected override float HeightFraction { get { return 0.7f; } }
        protected override float FillScale { get { return 1.85f; } }

        /// <summary>
        /// Client can still be zero before layout, so W and H fall back to the 480 by 420 design
        /// size whenever a side is 1 or less.
        /// </summary>
        private float W { get { return Client.x > 1f ? Client.x : 480f; } }
        private float H { get { return Client.y > 1f ? Client.y : 420f; } }

        protected override void BuildContent()
        {
            RectTransform Back = Place(Body, "Back", new Vector4(0, 0, W, H));
            Image BackArt = Back.gameObject.AddComponent<Image>();
            BackArt.color = PanelBack;
            BackArt.raycastTarget = false;
            RanPartyWindowParts.Outline(Back, PanelEdge);

            // The empty message is a 24-high strip centred vertically: it starts at H/2 - 12,
            // which is 198 when H is 420.
            emptyText = TextAt(Body, "Empty", new Vector4(Design.Pad, H * 0.5f - 12f, W - Design.Pad * 2f, 24f),
                Tr.T("ไม่ได้สวมใส่ยานพาหนะ"), TextAnchor.MiddleCenter, TextOff);
            emptyText.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(13f * Scale));

            pane = Place(Body, "Pane",
                new Vector4(Design.Pad, Design.Pad, W - Design.Pad * 2f, H - Design.Pad * 2f));

            // Refresh returns early while pane is null, so this is the first call that fills the
            // pane.
            Refresh();
        }

        private void OnEnable()
        {
            // Handlers are added on enable and removed on disable, so a hidden window does not
            // rebuild on every state change.
            RanVehicleClient.Changed += Refresh;
            Ep1Vehicle.Changed += Refresh;
        }

        private void OnDisable()
        {
            RanVehicleClient.Changed -= Refresh;
            Ep1Vehicle.Changed -= Refresh;
        }

        // ── rows ──────────────────────────────────────────────────────────

        private RectTransform pane;
        private Text emptyText;

        /// <summary>
        /// Codes 0 to 3 map to fixed names, and any other code is shown as its number, so type 7
        /// gives "7".
        /// </summary>
        public static string TypeName(int type)
        {
            switch (type)
            {
                case 0: return Tr.T("โฮเวอร์บอร์ด");
                case 1: return Tr.T("มอเตอร์ไซค์");
                case 2: return Tr.T("รถยนต์");
                case 3: return Tr.T("รถพ่วง");
                default: return type.ToString();
            }
        }

        private void Refresh()
        {
            // Guards against a Changed event arriving before BuildContent has created the pane.
            if (pane == null) return;

            int driver = Ep1Vehicle.MyDriver;
            // A non-zero driver means the player rides as someone else's passenger, which shows
            // the pane even without a vehicle of their own.
            bool haveVehicle = RanVehicleClient.HasVehicle || driver != 0;
            emptyText.gameObject.SetActive(!haveVehicle);
            pane.gameObject.SetActive(haveVehicle);

            // Every Refresh throws away all old children and lays the pane out again from scratch.
            Clear(pane);
            if (!haveVehicle) return;

            float R = W - Design.Pad * 2f;
            float y = 0f;

            // A passenger sees whose machine it rides on and may get off.
            if (driver != 0)
            {
                RemotePlayer rider = RemotePlayerManager.Instance != null
                    ? RemotePlayerManager.Instance.GetPlayer(driver) : null;
                Row(y, Tr.Pick("ซ้อนท้าย", "Riding with"),
                    rider != null ? rider.DisplayName : driver.ToString(), Gold);
                Button(pane, "PassLeave", new Vector4(R - 110f, y + 2f, 110f, 26f), Tr.Pick("ลง", "Get off"),
                    Ep1Vehicle.CancelPassenger);
                y += 30f;
                // A passenger with no vehicle of their own sees only the riding-with row and its
                // get-off button.
                if (!RanVehicleClient.HasVehicle) return;
            }

            RanItemTable.Item item = RanItemTable.Get(RanVehicleClient.VehMid, RanVehicleClient.VehSid);
            // When the item lookup fails or has no name, the raw ids are shown instead, so mid 3
            // and sid 12 read "3/12".
            string name = item != null && !string.IsNullOrEmpty(item.Name)
                ? item.Name : string.Format("{0}/{1}", RanVehicleClient.VehMid, RanVehicleClient.VehSid);

            Sprite art = item != null ? item.Icon : null;
            if (art != null)
            {
                // The icon tile sits at the top-right corner of the pane, beside the first rows.
                RectTransform tile = Place(pane, "VehicleIcon", new Vector4(R - 56f, 0f, 56f, 56f));
                Image panel = tile.gameObject.AddComponent<Image>();
                panel.color = new Color(0.05f, 0.055f, 0.07f, 1f);
                panel.raycastTarget = false;
                RanPartyWindowParts.Outline(tile, RowEdge);

                Image artwork = Place(tile, "Art", new Vector4(4f, 4f, 48f, 48f)).gameObject.AddComponent<Image>();
                artwork.sprite = art;
                artwork.preserveAspect = true;
                artwork.raycastTarget = false;
            }

            Row(y, RanGameWord.Get("VEHICLE_TEXT_STATIC", 0), name, Gold);
            y += 30f;
            Row(y, RanGameWord.Get("VEHICLE_TEXT_STATIC", 1), TypeName(RanVehicleClient.Type), TextOn);
            y += 30f;

            int full = RanVehicleClient.Full;
            // The divisor is kept at least 1 so the ratio never divides by zero. With full 30 and
            // MaxFull 120, the ratio is 0.25. When W is 480, R is 460, so the fill is (460 - 170 -
            // 2) * 0.25 = 72 wide.
            int maxFull = Mathf.Max(1, RanVehicleClient.MaxFull);
            Label(pane, "FullLabel", new Vector4(0f, y, LabelW, 30f),
                RanGameWord.Get("VEHICLE_TEXT_STATIC", 2), TextOff, TextAnchor.MiddleLeft);

            // A gauge rather than digits alone.
            RectTransform track = Place(pane, "BarBack",
                new Vector4(LabelW, y + 7f, R - LabelW, 16f));
            Image trackArt = track.gameObject.AddComponent<Image>();
            trackArt.color = new Color(0.05f, 0.05f, 0.07f, 1f);
            trackArt.raycastTarget = false;
            RanPartyWindowParts.Outline(track, RowEdge);

            float ratio = Mathf.Clamp01((float)full / maxFull);
            RectTransform bar = Place(track, "Fill",
                new Vector4(1f, 1f, Mathf.Max(0f, (R - LabelW - 2f) * ratio), 14f));
            Image barArt = bar.gameObject.AddComponent<Image>();
            barArt.color = RanVehicleClient.IsNotEnoughFull ? BarLow : BarOk;
            barArt.raycastTarget = false;

            Label(track, "FullValue", new Vector4(0f, 0f, R - LabelW, 16f),
                string.Format("{0}/{1}", full, maxFull), TextOn, TextAnchor.MiddleCenter);
            y += 30f;

            // With no booster, the text is game word 0. State 1 shows time left while boosting and
            // state 2 shows time left until the boost is ready; both round up, so 2.3 seconds
            // shows as 3. Any other state uses game word 1.
            string boost;
            if (!RanVehicleClient.HasBooster) boost = RanGameWord.Get("ITEM_VEHICLE_BOOST_LEARN", 0);
            else if (RanVehicleClient.BoostState == 1)
                boost = Tr.F("กำลังบูสต์ ({0} วิ)", Mathf.CeilToInt(RanVehicleClient.BoostRemain));
            else if (RanVehicleClient.BoostState == 2)
                boost = Tr.F("รอพร้อมใช้ ({0} วิ)", Mathf.CeilToInt(RanVehicleClient.BoostRemain));
            else boost = RanGameWord.Get("ITEM_VEHICLE_BOOST_LEARN", 1);

            Row(y, Tr.T("บูสต์"), boost, TextOn);
            y += 30f;
            Row(y, Tr.T("สถานะ"),
                RanVehicleClient.IsRiding ? Tr.T("กำลังขี่") : Tr.T("ไม่ได้ขี่"),
                RanVehicleClient.IsRiding ? Gold : TextOff);
            y += 30f;

            // Your own passenger, whom you may drop off.
            int pass = Ep1Vehicle.MyPassenger;
            if (pass != 0)
            {
                RemotePlayer rider = RemotePlayerManager.Instance != null
                    ? RemotePlayerManager.Instance.GetPlayer(pass) : null;
                Row(y, Tr.Pick("ผู้ซ้อน", "Passenger"),
                    rider != null ? rider.DisplayName : pass.ToString(), TextOn);
                Button(pane, "PassCancel", new Vector4(R - 110f, y + 2f, 110f, 26f), Tr.Pick("ให้ลง", "Drop off"),
                    Ep1Vehicle.CancelPassenger);
                y += 30f;
            }

            // Part slots are skipped when Ep1Vehicle.NoAcc is set or the vehicle is a board.
            if (!Ep1Vehicle.NoAcc && !RanVehicleClient.IsBoard)
            {
                Label(pane, "PartsLabel", new Vector4(0f, y, LabelW, PartIcon), Tr.Pick("ชิ้นส่วน", "Parts"), TextOff, TextAnchor.MiddleLeft);
                // Slots shrink below PartIcon when seven of them would not fit beside the label.
                float slot = Mathf.Min(PartIcon, (R - LabelW) / PartSlotCount);
                // The width left after seven slots is shared among the six gaps, from 0 to 16 each.
                float spare = Mathf.Clamp((R - LabelW - slot * PartSlotCount) / (PartSlotCount - 1), 0f, 16f);
                // With R 460, seven 52-wide slots need 364 but only 290 is left beside the label.
                // Each slot therefore shrinks to 290 / 7 ≈ 41.4, and spare works out to 0.
                for (int i = 0; i < PartSlotCount; i++)
                {
                    // Slot i stands for suit 12 + i, so the seven slots cover suits 12 to 18. That
                    // suit number is what PartName and RemovePart receive.
                    int suit = FirstPartSuit + i;
                    int mid = Ep1Vehicle.PartMid[i];
                    int sid = Ep1Vehicle.PartSid[i];
                    RectTransform cell = Place(pane, "Part" + i,
                        new Vector4(LabelW + i * (slot + spare), y, slot, slot));
                    Image cellArt = cell.gameObject.AddComponent<Image>();
                    cellArt.color = new Color(0.05f, 0.055f, 0.07f, 1f);
                    RanPartyWindowParts.Outline(cell, RowEdge);
                    // A mid of 0 or less marks an empty slot. Empty slots and parts without an
                    // icon show the suit's name in a 9-point-scaled label instead.
                    RanItemTable.Item part = mid > 0 ? RanItemTable.Get(mid, sid) : null;
                    if (part != null && part.Icon != null)
                    {
                        Image pic = Place(cell, "Icon", new Vector4(3f, 3f, slot - 6f, slot - 6f)).gameObject.AddComponent<Image>();
                        pic.sprite = part.Icon;
                        pic.preserveAspect = true;
                        pic.raycastTarget = false;
                    }
                    else Label(cell, "Name", new Vector4(0f, 0f, slot, slot), Ep1Vehicle.PartName(suit), TextOff, TextAnchor.MiddleCenter).fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(9f * Scale));
                    RanHudButton hit = cell.gameObject.AddComponent<RanHudButton>();
                    hit.Id = "veh_part" + i;
                    hit.Init(cellArt);
                    // Only filled slots get a handler. suit and part are declared inside the loop,
                    // so each lambda keeps its own slot's values, and removal waits for the
                    // confirm dialog.
                    if (part != null) hit.Released += () => RanConfirmDialog.Ask(part.Name,
                        Tr.Pick("ถอดชิ้นส่วนนี้ลงกระเป๋า?", "Take this part off into the bag?"),
                        () => Ep1Vehicle.RemovePart(suit));
                }
                // The row advance is a fixed 56, even when the slots shrink.
                y += 56f;
            }

            // The buttons are pinned to the bottom of the pane whatever y has reached. The gap is
            // min(24, (R - 390) / 2), which is 24 when R is 460, placing the buttons at x 0, 154
            // and 308.
            float btnY = H - Design.Pad * 2f - Design.ButtonH;
            float btnW = Mathf.Min(24f, (R - 390f) * 0.5f);

            Button(pane, "Ride", new Vector4(0, btnY, Design.ButtonW, Design.ButtonH),
                RanVehicleClient.IsRiding ? Tr.T("ลง") : Tr.T("ขี่"),
                () => RanVehicleClient.ToggleRide());

            // The boost button is live only while riding a non-board vehicle that has a booster in
            // state 0. Otherwise it gets a null action and so draws greyed out.
            bool boosting = !RanVehicleClient.IsBoard && RanVehicleClient.HasBooster
                && RanVehicleClient.IsRiding && RanVehicleClient.BoostState == 0;
            Button(pane, "Boost", new Vector4(Design.ButtonW + btnW, btnY, Design.ButtonW, Design.ButtonH),
                Tr.T("บูสต์"), boosting ? () => RanVehicleClient.UseBoost() : (Action)null);

            Button(pane, "Close", new Vector4((Design.ButtonW + btnW) * 2f, btnY, Design.ButtonW, Design.ButtonH),
                Tr.T("ปิด"), Hide);
        }

        /// <summary>
        /// Label names carry the y value, such as "L60" and "V60", which keeps each row's objects
        /// distinct.
        /// </summary>
        private void Row(float y, string caption, string value, Color valueColour)
        {
            float R = W - Design.Pad * 2f;
            Label(pane, "L" + y, new Vector4(0f, y, LabelW, Design.RowH), caption, TextOff, TextAnchor.MiddleLeft);
            Label(pane, "V" + y, new Vector4(LabelW, y, R - LabelW, Design.RowH), value, valueColour, TextAnchor.MiddleLeft);
        }

        private void Clear(RectTransform p)
        {
            for (int i = p.childCount - 1; i >= 0; i--) Destroy(p.GetChild(i).gameObject);
        }

        private Text Label(RectTransform parent, string name, Vector4 win, string text, Color color, TextAnchor anchor)
        {
            Text t = TextAt(parent, name, win, text, anchor, color);
            t.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(12f * Scale));
            return t;
        }

        /// <summary>
        /// A null action yields a grey caption and an empty delegate, so the button stays inert.
        /// </summary>
        private RectTransform Button(RectTransform parent, string name, Vector4 win, string caption, Action onRelease)
        {
            return RanPartyWindowParts.RectButton(Place, Scale,
                (p, n, w, c) => TextAt(p, n, w, c, TextAnchor.MiddleLeft),
                parent, name, win, caption, onRelease != null ? Color.white : new Color(0.5f, 0.5f, 0.5f),
                onRelease ?? delegate { });
        }

        // ── design ────────────────────────────────────────────────────────

        private const float LabelW = 170f;
        private const float PartIcon = 52f;
        private const int PartSlotCount = 7;
        private const int FirstPartSuit = 12;

        private static readonly Color PanelBack = Ep1Theme.Deep;
        private static readonly Color PanelEdge = Ep1Theme.Raised;
        private static readonly Color RowEdge = Ep1Theme.Raised;
        private static readonly Color TextOn = Ep1Theme.Light;
        private static readonly Color TextOff = Ep1Theme.Muted;
        private static readonly Color Gold = Ep1Theme.Gold;
        private static readonly Color BarOk = new Color(0.30f, 0.72f, 0.95f, 0.95f);
        private static readonly Color BarLow = new Color(0.90f, 0.20f, 0.18f, 0.95f);

        /// <summary>
        /// Layout code uses the class-level LabelW of 170, not Design.LabelW.
        /// </summary>
        private static class Design
        {
            public const float Width = 480f;
            public const float Height = 420f;
            public const float Pad = 10f;
            public const float RowH = 30f;
            public const float LabelW = 110f;
            public const float ButtonW = 130f;
            public const float ButtonH = 44f;
        }
    }
}
