/*
 * Shows an item's details in a popup with one column, or two when comparing, and offers the
 * actions that fit the item. BuildContent creates a ground panel, a viewed and a compare column
 * and nine action buttons. Display then looks the item up, fills the columns and switches each
 * button on or off. Every column is filled through one shared rows buffer: AppendAll writes
 * coloured rich-text lines into it and Draw copies them into the column's pooled Text rows, so the
 * compare column is filled before the viewed one. Source lists and pet card details arrive later
 * through events and are appended or refilled into the shown column. When Docked, a host is
 * signalled and reads DockTitle, DockLines and DockActions instead.
 */
using System.Collections.Generic;
using System.Globalization;
using RanUnityClient.Ep1;
using RanUnityClient.Network;
using RanUnityClient.World;
using RanUnityClient.World.CharEffects;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// Item information. The left column holds the item that was just clicked. When a worn piece
    /// is handed in to compare with, it appears in a right column. Below both sit every detail
    /// row of the item: requirements in red when the character falls short, added stats, effects,
    /// trade flags, box contents and sources. The buttons underneath are whatever the item can
    /// actually do: use, wear, fashion, drop/sell, split, wish, hotkey, share and random-option
    /// preview.
    /// </summary>
    public sealed class RanItemInfoWindow : RanAtlasWindow
    {
        /// <summary>
        /// Each of these is raised by a handler wired in BuildActionRow and carries the copy last
        /// passed to Display. The window does not carry out these actions itself, so a press has no
        /// effect unless something listens. UnequipPressed carries the body-slot index given to
        /// Display instead of the copy.
        /// </summary>
        public event System.Action<GameSession.OwnedItem> UsePressed;
        public event System.Action<GameSession.OwnedItem> EquipPressed;
        public event System.Action<int> UnequipPressed;
        public event System.Action<GameSession.OwnedItem> DropPressed;
        public event System.Action<GameSession.OwnedItem> SellPressed;
        public event System.Action<GameSession.OwnedItem> GrindPressed;
        public event System.Action<GameSession.OwnedItem> SplitPressed;
        public event System.Action<GameSession.OwnedItem> GarbagePressed;

        protected override string Title
        {
            get { return Tr.Pick("ข้อมูลไอเทม", "Item Info"); }
        }

        /// <summary>
        /// One column's width by the full height (Layout.ColW by Layout.Height); SetWide later
        /// resizes the client to the two-column width when a compare item is shown, and back.
        /// </summary>
        protected override Vector2 ClientSize
        {
            get { return new Vector2(262f, 340f); }
        }

        protected override float BackdropAlpha
        {
            get { return 0.35f; }
        }

        protected override float HeightFraction
        {
            get { return 0.62f; }
        }

        protected override float MaxScreenFraction
        {
            get { return 0.8f; }
        }

        /// <summary>
        /// Unscaled layout units. The code that writes RectTransform values directly, such as
        /// LayoutActions and SetWide, multiplies these by Scale itself.
        /// </summary>
        static class Layout
        {
            // With a worn item to compare with, the window widens to hold two columns side by side.
            public const float Pad = 8f;
            /// <summary>
            /// Width of a single column window; a column itself is this minus Pad on both sides,
            /// 262 - 2 * 8 = 246.
            /// </summary>
            public const float ColW = 262f;
            public const float Gap = 10f;
            public const float Height = 340f;
            public const float CaptionH = 18f;
            public const float Icon = 38f;
            public const float Footer = 34f;
            public const float ButtonH = 34f;
            public const float ButtonGap = 6f;
            /// <summary>
            /// Two columns side by side plus the gap: 262 * 2 + 10 = 534.
            /// </summary>
            public const float CompareW = ColW * 2f + Gap;
        }

        static readonly Color ColumnBack = new Color(0.10f, 0.105f, 0.115f, 1f);
        static readonly Color ColumnEdge = new Color(0.42f, 0.44f, 0.48f, 1f);
        static readonly Color GroundBack = Ep1Theme.A(Ep1Theme.Panel, 0.98f);
        static readonly Color CaptionOn = new Color(0.96f, 0.96f, 0.97f);
        static readonly Color CaptionDim = new Color(0.70f, 0.72f, 0.76f);
        static readonly Color Better = new Color(0.35f, 0.9f, 0.40f);
        static readonly Color Worse = new Color(1.0f, 0.42f, 0.40f);
        static readonly Color Same = new Color(0.66f, 0.68f, 0.72f);
        static readonly Color SkillLinkColour = new Color(0.11764706f, 0.5647059f, 1f);
        /// <summary>
        /// Class bit flags, one per class and sex, tested against item.ReqCharClass and
        /// GameSession.CharClassBit with bitwise AND.
        /// </summary>
        const int CcFighterM = 1, CcArmsM = 2, CcArcherW = 4, CcSpiritW = 8, CcExtremeM = 16;
        const int CcExtremeW = 32, CcFighterW = 64, CcArmsW = 128, CcArcherM = 256, CcSpiritM = 512;
        const int CcScientistM = 1024, CcScientistW = 2048, CcAssassinM = 4096, CcAssassinW = 8192, CcTrickerM = 16384;
        const int CcTrickerW = 32768, CcEtcM = 65536, CcEtcW = 131072, CcActorM = 262144, CcActorW = 524288;
        /// <summary>
        /// Combined masks read by AppendLabel1: CcManListed and CcWomanListed are compared for
        /// exact equality, CcAll8 as a mask that must be fully contained.
        /// </summary>
        const int CcMan = 22291, CcWoman = 43244, CcManListed = 22291, CcWomanListed = 43244, CcAll = 975;
        const int CcAllNewSex = 1023, CcAllScientist = 4095, CcAllAssassin = 16383, CcAllTricker = 65535, CcAll8 = 65535;
        /// <summary>
        /// Mask of the three school bits; AppendLabel1 shows a single all-schools word when an
        /// item's school mask covers all of them.
        /// </summary>
        const int SchoolAll = 7;
        /// <summary>
        /// Bits of item.TradeFlags. Display and AppendLabel5 use TradeSale for selling and
        /// TradeThrow for dropping.
        /// </summary>
        const int TradeSale = 1, TradeExchange = 2, TradeThrow = 4;
        /// <summary>
        /// Item type ids compared with item.TypeId.
        /// </summary>
        const int TypeSuit = 0, TypeCure = 2, TypePetFood = 36, TypeVehicleOil = 46, SuitHandheld = 5;
        /// <summary>
        /// Blow types that AppendLabel4 has text for; any other type gives no effect rows.
        /// </summary>
        const int BlowNumb = 1, BlowStun = 2, BlowStone = 3, BlowBurn = 4, BlowFrozen = 5, BlowMad = 6, BlowPoison = 7, BlowCurse = 8;

        // Male flag, female flag and the class-name word index of each class.
        static readonly (int m, int f, int key)[] ClassPairs =
        {
            (CcFighterM, CcFighterW, 0), (CcArmsM, CcArmsW, 1), (CcArcherM, CcArcherW, 3),
            (CcSpiritM, CcSpiritW, 2), (CcExtremeM, CcExtremeW, 4), (CcScientistM, CcScientistW, 5),
            (CcAssassinM, CcAssassinW, 6), (CcTrickerM, CcTrickerW, 7)
        };

        // The window's own ground: this window is opened side by side with the shop or the
        // stats window, so it does not ride their backdrops or their panels.
        RectTransform ground;
        /// <summary>
        /// The shared buffer of rich-text lines. Every Append method writes here and Draw reads it.
        /// Fill and DetailLines clear it before a build, so it holds one copy's block at a time.
        /// </summary>
        readonly List<string> rows = new List<string>();
        /// <summary>
        /// The left column, filled with the copy passed to Display.
        /// </summary>
        Column viewed;
        /// <summary>
        /// The right column, active only while SetWide(true) is in effect; it shows the worn piece
        /// being compared with.
        /// </summary>
        Column compare;
        /// <summary>
        /// Each button has a face Image and a label Text. SetButton switches all three together.
        /// LayoutActions and DockActions treat an enabled face as the sign that a button is on.
        /// </summary>
        RanHudButton useButton, wearButton, dropButton, splitButton, fashionButton, shareButton;
        Image shareFace;
        Text shareLabel;
        Image fashionFace;
        Text fashionLabel;
        /// <summary>
        /// Set by each Display call. When present, the use button runs it and hides the window
        /// instead of raising UsePressed.
        /// </summary>
        System.Action customAction;
        string customLabel;
        Image useFace, wearFace, dropFace, splitFace;
        Text useLabel, wearLabel, dropLabel, splitLabel;
        // Which body slot the shown item is worn in (the stat window passes its slot list's index),
        // and whether it is worn at all.
        int shownSlot = -1;
        /// <summary>
        /// True while the window has two columns; LayoutActions then packs six buttons per row
        /// instead of four.
        /// </summary>
        bool shownWorn, wide;
        /// <summary>
        /// The copy and catalogue entry of the last Display that found its item. Before that, shown
        /// is the default struct with a count of zero, which the button handlers' Count checks
        /// reject.
        /// </summary>
        GameSession.OwnedItem shown; RanItemTable.Item shownItem;
        // Preview of the item's possible random options.
        RanHudButton rvButton;
        Image rvFace;
        Text rvLabel;
        // Pinning a potion to a quick-slot row of the HUD.
        RanHudButton keyButton;
        Image keyFace;
        Text keyLabel;
        // Adding the item to the wish list.
        RanHudButton wishButton;
        Image wishFace;
        Text wishLabel;
        // The column last filled, so late-arriving source rows can be drawn into it.
        Column lastColumn;
        // Box contents collected while the rows are built, drawn as an icon grid after pendingBoxRow.
        readonly List<(int MainId, int SubId, int Count)> pendingBox = new List<(int MainId, int SubId, int Count)>();
        /// <summary>
        /// Index in rows of the hint row the box grid is placed after, or -1 when the last build
        /// listed no box contents.
        /// </summary>
        int pendingBoxRow = -1;
        // When docked, the window's content is shown inside another window instead of as its own
        // popup; DockedDisplay tells that host to redraw.
        public bool Docked { get; set; }
        /// <summary>
        /// Set by the owner while a shop is open; Display reads it to turn the drop button into a
        /// sell button for items carrying the sale flag.
        /// </summary>
        public bool ShopOpen;
        /// <summary>
        /// These three are decided in Display and read again by the use and drop handlers, so a
        /// press does what the caption showed.
        /// </summary>
        bool showingSell;
        bool showingGrind;
        bool showingGarbage;
        /// <summary>
        /// Raised by the fashion button with the shown copy, never for a worn copy.
        /// </summary>
        public event System.Action<GameSession.OwnedItem> FashionPressed;
        public event System.Action DockedDisplay;

        /// <summary>
        /// Before anything has been shown the title is null and the colour white; otherwise it is
        /// the same name and colour that NameOf gives the viewed column's heading.
        /// </summary>
        public string DockTitle(out Color colour)
        {
            colour = Color.white;
            return shownItem != null ? NameOf(shownItem, shown, out colour) : null;
        }

        /// <summary>
        /// Rebuilds the block through DetailLines on every call. That method saves and restores the
        /// window's own rows, so a host gets fresh text without disturbing the drawn columns.
        /// </summary>
        public List<string> DockLines()
        {
            return shownItem != null ? DetailLines(shown, shownWorn) : new List<string>();
        }

        /// <summary>
        /// Lists the buttons in the same fixed order LayoutActions uses. A button counts only when
        /// its face is enabled and its label has text, which matches how SetButton turns a button
        /// off. Each Press calls FirePressed on the real button, so the handler from BuildActionRow
        /// runs just as for a tap. Only the drop button is marked Danger, whether it currently
        /// drops, sells or destroys.
        /// </summary>
        public List<DockAction> DockActions()
        {
            var actions = new List<DockAction>();
            (RanHudButton button, Image face, Text label)[] all = { (useButton, useFace, useLabel), (wearButton, wearFace, wearLabel), (fashionButton, fashionFace, fashionLabel), (dropButton, dropFace, dropLabel), (splitButton, splitFace, splitLabel), (wishButton, wishFace, wishLabel), (keyButton, keyFace, keyLabel), (shareButton, shareFace, shareLabel), (rvButton, rvFace, rvLabel) };
            foreach ((RanHudButton button, Image face, Text label) in all)
            {
                if (button == null || face == null || !face.enabled || label == null || string.IsNullOrEmpty(label.text)) continue;
                RanHudButton captured = button;
                actions.Add(new DockAction { Label = label.text, Press = () => captured.FirePressed(), Danger = button == dropButton });
            }
            return actions;
        }

        // Which iteration of Display this copy is on (bumped on every Display call).
        public int DisplayGeneration { get; private set; }

        /// <summary>
        /// Creates the window's UI. The pet card handler is removed before it is added, so running
        /// this more than once never leaves two subscriptions. The ground starts at single-column
        /// size; SetWide resizes it when a compare item appears.
        /// </summary>
        protected override void BuildContent()
        {
            RanPetClient.CardInfoReceived -= OnPetCardInfo;
            RanPetClient.CardInfoReceived += OnPetCardInfo;
            ground = Place(Body, "Ground", new Vector4(0f, 0f, Layout.ColW, Layout.Height));
            var groundImage = ground.gameObject.AddComponent<Image>();
            groundImage.color = GroundBack;
            groundImage.raycastTarget = true;
            // Only the starting height: LayoutActions recalculates both column heights once it
            // knows how many button rows there are.
            float columnHeight = 290f;
            viewed = BuildColumn("Viewed", Layout.Pad, columnHeight);
            // The compare column starts at x 264, right of the viewed column, which spans 8 to
            // 254. It stays hidden until SetWide turns it on.
            compare = BuildColumn("Worn", 264f, columnHeight);
            compare.Root.gameObject.SetActive(false);
            BuildActionRow();
        }

        /// <summary>
        /// Shows a catalogue entry by its ids, with nothing owned behind it.
        /// </summary>
        public void Display(int mainId, int subId, bool readOnly = true)
        {
            // Builds a copy from just slot -1, the ids and a count of 1, not worn and not
            // compared. The main overload shows the window itself unless docked.
            Display(new GameSession.OwnedItem(-1, mainId, subId, 1), false, readOnly: readOnly);
            if (!Docked) Show();
        }

        /// <param name="owned">The stack being viewed, with its own options.</param>
        /// <param name="worn">How the wear button reads: true means this copy is on the character
        /// (so it offers removal), which only the stat window knows.</param>
        /// <param name="slot">Body slot a worn copy is on (the same index the stat window's slot
        /// list uses); -1 outside the stat window.</param>
        /// <param name="readOnly">true when opened from the NPC shop catalogue: there is nothing
        /// to do with that copy, so the use, wear, drop and split buttons are all left off.
        /// </param>
        public void Display(GameSession.OwnedItem owned, bool worn, int slot = -1, bool readOnly = false,
                             GameSession.OwnedItem compareWith = default, string customLabel = null,
                             System.Action customAction = null)
        {
            // Bumped before the lookup, so a call for an unknown item still counts as a new
            // generation.
            DisplayGeneration++;
            this.customLabel = customLabel;
            this.customAction = customAction;
            RanItemTable.Item item = RanItemTable.Get(owned.MainId, owned.SubId);
            // An unknown item returns before any shown state changes: the previous copy and rows
            // stay as they were. Only the generation and the custom label and action have already
            // been replaced.
            if (item == null)
            {
                Debug.LogWarning("[items] (" + owned.MainId + "," + owned.SubId + ") is not in "
                                 + "items.json - there is nothing to show about it.");
                return;
            }
            shown = owned;
            shownItem = item;
            shownWorn = worn;
            shownSlot = slot;
            // A pet card whose details are not cached yet triggers a fetch. The answer comes
            // through CardInfoReceived into OnPetCardInfo, which refills the viewed column; until
            // then AppendPetCard shows a loading row.
            if (item.IsPetCard && owned.Guid != 0 && RanPetClient.CardInfoOf(owned.Guid) == null)
                RanPetClient.RequestCardInfo(owned.Guid);
            // A compare copy with a count of zero, as the default value has, means no comparison
            // and a single column.
            var against = compareWith.Count > 0
                ? RanItemTable.Get(compareWith.MainId, compareWith.SubId) : null;
            // A worn copy gets the worn caption in the equipment colour. A copy viewed against a
            // worn piece gets its own caption. A lone bag copy gets the plain details caption.
            viewed.Caption.text = worn ? Tr.T("สวมใส่อยู่")
                                : against != null ? Tr.T("กำลังดู") : Tr.T("รายละเอียด");
            viewed.Caption.color = worn ? RanItemColors.EquipCostum : CaptionOn;
            // Switches between one and two columns before either column is filled.
            SetWide(against != null);
            if (against != null)
            {
                compare.Caption.text = Tr.T("สวมใส่อยู่");
                compare.Caption.color = RanItemColors.EquipCostum;
                // The worn piece is filled as worn and with nothing to compare against, so its own
                // block has no compare section.
                Fill(compare, against, compareWith, true, null);
            }
            // The viewed column is filled last, so its source rows arriving late land in it.
            Fill(viewed, item, owned, worn, against, compareWith);
            // The hotkey, wish and random-option buttons are set after this branch for both cases,
            // so a catalogue view can still offer them.
            if (readOnly)
            {
                // A catalogue entry is something to look at: every stat, nothing to act on.
                showingGrind = false;
                showingGarbage = false;
                // In a catalogue view the use button is on only when a custom action was given,
                // and it reads the custom label or nothing.
                SetButton(useButton, useFace, useLabel, customAction != null, customLabel ?? string.Empty);
                SetButton(wearButton, wearFace, wearLabel, false, string.Empty);
                SetButton(fashionButton, fashionFace, fashionLabel, false, string.Empty);
                SetButton(dropButton, dropFace, dropLabel, false, string.Empty);
                SetButton(splitButton, splitFace, splitLabel, false, string.Empty);
                SetButton(shareButton, shareFace, shareLabel, false, string.Empty);
            }
            else
            {
                // Grinding stones are used on gear rather than worn.
                showingGrind = !worn && item.IsGrindingStone && !readOnly;
                // Pet, vehicle and friend cards are used from the bag as well.
                bool petUse = !worn && (item.IsPetFood || item.IsPetSkillBook || item.IsPetRename
                                        || item.IsPetDualSkill || item.IsPetSkinPack
                                        || item.IsPetColorCard || item.IsPetStyleCard
                                        || item.IsVehicleOil || item.IsBikeBoostCard
                                        || item.IsFriendCard);
                // The use button shows for a usable bag item, a grinding stone or a pet, vehicle
                // or friend item. Every one of these terms requires the copy not to be worn, so a
                // worn copy never gets it. The caption is the grind caption for stones, else
                // UseCaption's.
                bool usable = (item.IsUsable && !worn) || showingGrind || petUse;
                SetButton(useButton, useFace, useLabel, usable, showingGrind ? Tr.T("ตีบวก") : UseCaption(item, owned));
                // A fashion piece is worn through the fashion button, not the body-slot wear path.
                bool fashionWear = !worn && item.IsFashion;
                // A worn copy always gets this button, captioned Remove, or Remove fashion for a
                // fashion piece. A bag copy gets it only when wearable and not a fashion piece,
                // since those go through the fashion button.
                bool equippable = (worn || item.IsWearable) && !fashionWear;
                SetButton(wearButton, wearFace, wearLabel, equippable,
                          worn ? (item.IsFashion ? Tr.Pick("ถอดแฟชั่น", "Remove fashion") : Tr.Pick("ถอด", "Remove")) : Tr.T("สวมใส่"));
                // Fashion items, or any gear with a look slot while a fashion gear pass is held.
                bool fashion = !worn
                               && (item.IsFashion || (RanItemTable.LookSlotOf(item) >= 0
                                                      && RanItemTable.HasFashionGearPass()));
                SetButton(fashionButton, fashionFace, fashionLabel, fashion, Tr.Pick("ใส่แฟชั่น", "Wear fashion"));
                // Selling needs both an open shop and the item's sale flag; when it applies it
                // takes over the drop button.
                showingSell = ShopOpen && (item.TradeFlags & TradeSale) != 0;
                // Dropping needs the throw flag and an unbound copy.
                bool offerable = (item.TradeFlags & TradeThrow) != 0 && !owned.IsBound;
                // Destroying is the way out for what can be neither sold here nor dropped.
                showingGarbage = !worn && !showingSell && !offerable && CanDestroy(item, owned);
                // Example: a bound copy with the throw flag, outside a shop. It cannot be sold
                // here, is not offerable because it is bound, and CanDestroy is true because it is
                // bound. So the drop button shows the destroy caption and its press raises
                // GarbagePressed.
                bool drop = !worn && (showingSell || offerable || showingGarbage);
                SetButton(dropButton, dropFace, dropLabel, drop,
                          showingSell ? Tr.T("ขาย") : showingGarbage ? RanGameWord.Get("INVENTORY_BUTTON_TEXT", 2) + Tr.T("(ทำลาย)") : Tr.T("ทิ้ง"));
                // Splitting needs more than one in the stack, an item that stacks and a copy with
                // a guid, so a catalogue copy never offers it.
                bool split = !worn && owned.Count > 1 && item.PileMax > 1 && owned.HasGuid;
                SetButton(splitButton, splitFace, splitLabel, split, Tr.T("แยก"));
                // Share is offered for any copy with a guid, worn ones included.
                SetButton(shareButton, shareFace, shareLabel, shown.HasGuid, Tr.Pick("แชร์", "Share"));
            }
            // The item's possible random options.
            SetButton(rvButton, rvFace, rvLabel,
                      !owned.IsWrapped && Ep7MaxRvPreviewNet.HasTable(item)
                      && Ep7FeatureState.IsOn("max_rv_preview"), Tr.T("ออปชันที่สุ่มได้"));
            // Wish is always on. Its caption is written by RefreshWishCaption right after, because
            // SetButton here leaves the label empty.
            SetButton(wishButton, wishFace, wishLabel, true, string.Empty);
            RefreshWishCaption();
            RefreshQuickSlotCaption();
            // Must follow every SetButton call, because LayoutActions reads the enabled faces to
            // decide which buttons to place and how tall the columns may be.
            LayoutActions();
            // A docked window never calls Show; its host is told to redraw and pulls the content
            // through the Dock methods.
            if (Docked) { DockedDisplay?.Invoke(); return; }
            Show();
        }

        /// <summary>
        /// Whether a copy may be thrown away for good: junk, bound copies and copies of origin 2.
        /// The caller still has to know the shop is not open - selling comes first there.
        /// </summary>
        public static bool CanDestroy(RanItemTable.Item item, GameSession.OwnedItem owned)
        {
            // A null item gives false whatever the copy says; otherwise any one of the three
            // conditions is enough.
            return item != null && (item.IsGarbage || owned.IsBound || owned.GenType == 2);
        }

        /// <summary>
        /// The first match wins, so the order matters. A wrapped copy reads as unwrap whatever the
        /// item is, and an item matching none of the tests gets the plain use caption.
        /// </summary>
        static string UseCaption(RanItemTable.Item item, GameSession.OwnedItem owned = default)
        {
            if (owned.IsWrapped) return Tr.T("แกะห่อ");
            if (item.IsSkillBook) return Tr.Pick("เรียนสกิล", "Learn");
            if (item.IsResetA || item.IsResetB) return Tr.T("รีเซ็ต");
            if (item.IsSelectBox) return Tr.T("เลือกเปิด");
            // The same lock box reads as unlock while the copy is locked and as open afterwards.
            if (item.IsLockBox) return owned.Locked ? Tr.T("ปลดล็อก") : Tr.T("เปิด");
            if (item.IsWrapper) return Tr.T("ห่อ");
            if (item.IsHairCard || item.IsHairStyleCard) return Tr.Pick("เปลี่ยนผม", "Hair");
            if (item.IsHairColorCard) return Tr.Pick("ย้อมผม", "Dye");
            if (item.IsFaceStyleCard) return Tr.Pick("เปลี่ยนหน้า", "Face");
            if (item.IsRenameCard) return Tr.T("เปลี่ยนชื่อ");
            if (item.IsGenderCard) return Tr.Pick("เปลี่ยนเพศ", "Gender");
            if (item.IsClassChangeCard) return Tr.Pick("เปลี่ยนอาชีพ", "Class");
            if (item.IsSchoolCard) return Tr.Pick("ย้ายสถาบัน", "School");
            if (item.IsFireCracker) return Tr.T("จุดพลุ");
            if (item.IsPetFood) return Tr.T("ให้อาหาร");
            if (item.IsVehicleOil) return Tr.T("เติมพลังงาน");
            if (item.IsBikeBoostCard) return Tr.Pick("เรียนบูสต์", "Boost");
            if (item.IsPetSkillBook) return Tr.Pick("เรียนสกิล", "Learn");
            if (item.IsPetRename) return Tr.Pick("ตั้งชื่อ", "Rename");
            if (item.IsPetDualSkill) return Tr.Pick("เปิดช่องสกิล", "Slot");
            if (item.IsPetSkinPack) return Tr.Pick("เปลี่ยนโฉม", "Skin");
            if (item.IsPetColorCard) return Tr.T("เปลี่ยนสี");
            if (item.IsPetStyleCard) return Tr.T("เปลี่ยนทรง");
            if (item.IsTaxiCard) return Tr.T("แท็กซี่");
            if (item.IsFriendCard) return Tr.Pick("ไปหาเพื่อน", "Friend");
            if (item.TypeId == 65) return Tr.T("ย้อมสี");
            return Tr.T("ใช้");
        }

        /// <summary>
        /// The item name with its grade, or for a wrapped stack the wrapper's name around the
        /// packed item's graded name; the colour is the grade's, else the rank's.
        /// </summary>
        public static string NameOf(RanItemTable.Item item, GameSession.OwnedItem owned, out Color colour)
        {
            // For a wrapped stack the target is the packed item's graded name, or its ids in
            // parentheses when the packed item is unknown. The colour follows the packed item's
            // level when known, else the wrapper's.
            if (owned.IsWrapped)
            {
                RanItemTable.Item wrapped = RanItemTable.Get(owned.WrappedMid, owned.WrappedSid);
                string target = wrapped != null ? RanItemCustom.GradedName(wrapped, owned)
                                                : "(" + owned.WrappedMid + "," + owned.WrappedSid + ")";
                colour = GradeOrRank(owned, wrapped != null ? wrapped.Level : item.Level);
                // A wrapper name containing the %1% placeholder gets the target put in its place;
                // otherwise the target is appended in brackets, so a name Gift with target T reads
                // Gift [T].
                return item.Name != null && item.Name.Contains("%1%")
                    ? item.Name.Replace("%1%", target)
                    : item.Name + " [" + target + "]";
            }
            colour = GradeOrRank(owned, item.Level);
            return RanItemCustom.GradedName(item, owned);
        }

        /// <summary>
        /// Builds one column under Body at x, Pad from the top and 246 units wide: a backed,
        /// outlined panel with a caption band, a clickable icon box, a wrapping name beside the
        /// icon, and a masked scrolling list whose content grows with its rows. The returned Column
        /// keeps the pieces that Fill and Draw write into.
        /// </summary>
        Column BuildColumn(string name, float x, float height)
        {
            var column = new Column();
            // Example: 262 - 2 * 8 = 246 units wide.
            float colW = Layout.ColW - 2 * Layout.Pad;
            column.Root = Place(Body, name, new Vector4(x, Layout.Pad, colW, height));
            column.Root.gameObject.AddComponent<Image>().color = ColumnBack;
            // The column itself never takes clicks.
            column.Root.GetComponent<Image>().raycastTarget = false;
            Outline(column.Root, ColumnEdge);
            // A darker caption band across the top, naming which copy this column shows.
            RectTransform capBand = Place(column.Root, "CaptionBack", new Vector4(0, 0, colW, Layout.CaptionH));
            capBand.gameObject.AddComponent<Image>().color = new Color(0.18f, 0.19f, 0.22f, 1f);
            capBand.GetComponent<Image>().raycastTarget = false;
            column.Caption = TextAt(capBand, "Caption", new Vector4(6, 0, colW - 12, Layout.CaptionH),
                                    string.Empty, TextAnchor.MiddleLeft, CaptionDim);
            column.Caption.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(10 * Scale));
            column.Caption.fontStyle = FontStyle.Bold;
            float top = Layout.CaptionH + 6;
            RectTransform iconBack = Place(column.Root, "Icon",
                                           new Vector4(6, top, Layout.Icon, Layout.Icon));
            var back = iconBack.gameObject.AddComponent<Image>();
            back.sprite = RanUiAtlas.SpriteFor("ITEM_IMAGE_BACK0");
            back.raycastTarget = false;
            // Without the atlas sprite the icon box falls back to a half-transparent black square.
            if (back.sprite == null) back.color = new Color(0f, 0f, 0f, 0.5f);
            var artObject = new GameObject("Art", typeof(RectTransform), typeof(Image));
            artObject.transform.SetParent(iconBack, false);
            RectTransform artRect = artObject.GetComponent<RectTransform>();
            artRect.anchorMin = Vector2.zero;
            artRect.anchorMax = Vector2.one;
            artRect.offsetMin = new Vector2(2 * Scale, 2 * Scale);
            artRect.offsetMax = new Vector2(-2 * Scale, -2 * Scale);
            column.Icon = artObject.GetComponent<Image>();
            column.Icon.preserveAspect = true;
            column.Icon.raycastTarget = false;
            // Hidden until Fill gives it a sprite.
            column.Icon.enabled = false;
            // The icon box is clickable: it opens the item preview window for this column's item.
            back.raycastTarget = true;
            var previewTip = iconBack.gameObject.AddComponent<RanHudButton>();
            previewTip.Id = "iteminfo_preview_" + name;
            previewTip.Init(back, null, null);
            // Reads column.Owned when clicked, so the click previews whatever Fill last put in
            // this column, and only when the preview window accepts that item.
            previewTip.Released += () =>
            {
                GameSession.OwnedItem copy = column.Owned;
                if (Ep1.Ep1ItemPreviewWindow.CanPreview(RanItemTable.Get(copy.MainId, copy.SubId)))
                    Ep1.Ep1ItemPreviewWindow.Open(copy);
            };

            column.Name = TextAt(column.Root, "Name",
                                 new Vector4(6 + Layout.Icon + 6, top,
                                             colW - Layout.Icon - 18, Layout.Icon),
                                 string.Empty, TextAnchor.MiddleLeft, null);
            column.Name.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(13 * Scale));
            column.Name.horizontalOverflow = HorizontalWrapMode.Wrap;
            column.Name.fontStyle = FontStyle.Bold;
            WrapInside(column.Name, 1);

            // Example with the starting height of 290: the icon row starts at 18 + 6 = 24, the
            // list starts at 24 + 38 + 6 = 68, and the list is 290 - 68 - 6 = 216 tall.
            float linesTop = top + Layout.Icon + 6;
            float linesHeight = height - linesTop - 6;
            // The scrolling list of detail rows.
            RectTransform lines = Place(column.Root, "Lines",
                                        new Vector4(6, linesTop, colW - 12, linesHeight));
            column.Lines = lines;
            // ListTop is kept so LayoutActions can recompute the list height when the column
            // shrinks.
            column.ListTop = linesTop;
            // Clips rows scrolled outside the list area.
            lines.gameObject.AddComponent<RectMask2D>();
            var wrapper = new GameObject("Content", typeof(RectTransform));
            wrapper.transform.SetParent(lines, false);
            column.Content = wrapper.GetComponent<RectTransform>();
            // Anchored to the top edge and stretched across, with the pivot at the top. Extra
            // height therefore extends downward, and an anchoredPosition of zero means scrolled to
            // the top, which Draw resets to.
            column.Content.anchorMin = new Vector2(0f, 1f);
            column.Content.anchorMax = new Vector2(1f, 1f);
            column.Content.pivot = new Vector2(0.5f, 1f);
            column.Content.offsetMin = Vector2.zero;
            column.Content.offsetMax = Vector2.zero;
            var stack = wrapper.AddComponent<VerticalLayoutGroup>();
            stack.childControlWidth = true;
            stack.childControlHeight = true;
            stack.childForceExpandWidth = true;
            stack.childForceExpandHeight = false;
            // Tight spacing, so more rows fit without scrolling.
            stack.spacing = 1 * Scale;
            // The content takes its preferred height, so the scroll range follows however many
            // rows are active.
            wrapper.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            var scroll = lines.gameObject.AddComponent<ScrollRect>();
            // Lets a drag that starts anywhere on the list drive its scroll.
            lines.gameObject.AddComponent<RanScrollDragSurface>();
            scroll.content = column.Content;
            scroll.viewport = lines;
            scroll.horizontal = false;
            scroll.vertical = true;
            scroll.movementType = ScrollRect.MovementType.Elastic;
            scroll.scrollSensitivity = 20f;
            return column;
        }

        static void Outline(RectTransform target, Color colour)
        {
            // Four thin bars - a 1px outline around the target.
            Vector2[] min = { new Vector2(0, 1), new Vector2(0, 0), new Vector2(0, 0), new Vector2(1, 0) };
            // Array entries by index are the top, bottom, left and right bar. The anchors pin each
            // bar to one edge and the offsets make it one unit thick just inside it; for example,
            // the right bar is anchored at x 1 with offsetMin x -1.
            Vector2[] max = { new Vector2(1, 1), new Vector2(1, 0), new Vector2(0, 1), new Vector2(1, 1) };
            Vector2[] lo = { new Vector2(0, -1), new Vector2(0, 0), new Vector2(0, 0), new Vector2(-1, 0) };
            Vector2[] hi = { new Vector2(0, 0), new Vector2(0, 1), new Vector2(1, 0), new Vector2(0, 0) };
            for (int i = 0; i < 4; i++)
            {
                var edge = new GameObject("Edge", typeof(RectTransform), typeof(Image));
                edge.transform.SetParent(target, false);
                RectTransform rect = edge.GetComponent<RectTransform>();
                rect.anchorMin = min[i];
                rect.anchorMax = max[i];
                rect.offsetMin = lo[i];
                rect.offsetMax = hi[i];
                Image image = edge.GetComponent<Image>();
                image.color = colour;
                image.raycastTarget = false;
            }
        }

        /// <summary>
        /// Creates all nine action buttons and wires their handlers. The positions given here are a
        /// single row of eight cells, with the random-option button on the first cell.
        /// LayoutActions replaces every position and size once Display knows which buttons are on.
        /// </summary>
        void BuildActionRow()
        {
            float left = Layout.Pad;
            // Initial placement on one row; LayoutActions rearranges whatever is shown.
            int count = 8;
            float gap = 5f;
            // Example: (262 - 16 - 7 * 5) / 8 = 26.375 units per cell; the row sits at y = 340 -
            // 34 - 8 = 298.
            float width = (Layout.ColW - 2 * Layout.Pad - (count - 1) * gap) / count;
            float y = Layout.Height - Layout.ButtonH - Layout.Pad;
            useButton = MakeActionButton("Use", new Vector4(left, y, width, Layout.ButtonH),
                                         Color.white, out useFace, out useLabel);
            // A custom action takes priority and closes the window. Otherwise, when a real copy is
            // shown, the grind flag from Display chooses GrindPressed over UsePressed.
            useButton.Pressed += () =>
            {
                if (customAction != null)
                {
                    customAction();
                    Hide();
                }
                else if (shown.Count > 0)
                {
                    if (showingGrind) GrindPressed?.Invoke(shown);
                    else UsePressed?.Invoke(shown);
                }
            };
            wearButton = MakeActionButton("Wear", new Vector4(left + (width + gap), y, width,
                                                                 Layout.ButtonH),
                                          new Color(0.70f, 0.85f, 1.0f), out wearFace, out wearLabel);
            // A worn copy asks to be removed by its slot index, which is -1 when Display was given
            // none. Any other copy is offered for equipping.
            wearButton.Pressed += () =>
            {
                if (shown.Count <= 0) return;
                if (shownWorn) UnequipPressed?.Invoke(shownSlot);
                else EquipPressed?.Invoke(shown);
            };
            fashionButton = MakeActionButton("Fashion", new Vector4(left + 2 * (width + gap), y,
                                                                 width, Layout.ButtonH),
                                          new Color(1f, 0.78f, 0.95f), out fashionFace,
                                          out fashionLabel);
            fashionButton.Pressed += () =>
            {
                if (shown.Count <= 0 || shownWorn) return;
                FashionPressed?.Invoke(shown);
            };
            dropButton = MakeActionButton("Drop", new Vector4(left + 3 * (width + gap), y, width,
                                                                 Layout.ButtonH),
                                          new Color(1.0f, 0.70f, 0.68f), out dropFace, out dropLabel);
            // The same flags that chose the caption in Display choose the event: sell first, then
            // destroy, then a plain drop.
            dropButton.Pressed += () =>
            {
                if (shown.Count <= 0 || shownWorn) return;
                if (showingSell) SellPressed?.Invoke(shown);
                else if (showingGarbage) GarbagePressed?.Invoke(shown);
                else DropPressed?.Invoke(shown);
            };
            splitButton = MakeActionButton("Split", new Vector4(left + 4 * (width + gap), y, width,
                                                                   Layout.ButtonH),
                                           new Color(0.85f, 0.95f, 0.75f), out splitFace, out splitLabel);
            splitButton.Pressed += () =>
            {
                // Rechecks the stack size and wear state, so a single copy never raises
                // SplitPressed.
                if (shown.Count > 1 && !shownWorn) SplitPressed?.Invoke(shown);
            };
            wishButton = MakeActionButton("Wish", new Vector4(left + 5 * (width + gap), y, width,
                                                                 Layout.ButtonH),
                                          new Color(1f, 0.9f, 0.55f), out wishFace, out wishLabel);
            wishButton.Pressed += () =>
            {
                // Does nothing when both ids are zero or below. Toggle's returned flag picks which
                // of the two notices appears, and the caption is re-read from the list.
                if (shown.MainId <= 0 && shown.SubId <= 0) return;
                bool added = RanWishList.Toggle(shown.MainId, shown.SubId);
                RefreshWishCaption();
                RanHudMobile.Instance?.ShowNotice(added
                    ? Tr.T("จดลงรายการอยากได้แล้ว (ดูได้ที่แท็บ อยากได้ ในกระเป๋า)")
                    : Tr.T("เอาออกจากรายการอยากได้แล้ว"));
            };
            // Share starts in cell 7 and hotkey in cell 6; once shown, only LayoutActions' fixed
            // order decides where they go.
            shareButton = MakeActionButton("Share", new Vector4(left + 7 * (width + gap), y, width,
                                                                   Layout.ButtonH),
                                           new Color(1f, 0.88f, 0.55f), out shareFace, out shareLabel);
            shareButton.Pressed += () =>
            {
                // Only a copy with a guid can be shared; the chat share is armed with that copy
                // and the window closes.
                if (!shown.HasGuid) return;
                RanChatManager.ArmShare(shown);
                Hide();
            };
            keyButton = MakeActionButton("Key", new Vector4(left + 6 * (width + gap), y, width,
                                                                   Layout.ButtonH),
                                         new Color(0.72f, 0.86f, 0.72f), out keyFace, out keyLabel);
            // ToggleQuickSlot decides itself whether to pin or unpin.
            keyButton.Pressed += () => ToggleQuickSlot();
            rvButton = MakeActionButton("MaxRv", new Vector4(left, y, width, Layout.ButtonH),
                                        Color.white, out rvFace, out rvLabel);
            rvButton.Pressed += () =>
            {
                if (shown.MainId < 0) return;
                Ep7MaxRvPreviewNet.Request(shown);
            };
        }

        // A potion can be pinned to a HUD quick-slot row (HP / MP / SP) per stat it restores.
        static List<int> QuickSlotsFor(RanItemTable.Item item)
        {
            var slots = new List<int>();
            // Row indices 0, 1 and 2 line up with QuickSlotNames, so a drug restoring HP and MP
            // maps to rows 0 and 1. Non-drugs and unknown items give an empty list, which hides
            // the hotkey button.
            if (item == null || !item.IsDrug) return slots;
            if (item.RestoresHp) slots.Add(0);
            if (item.RestoresMp) slots.Add(1);
            if (item.RestoresSp) slots.Add(2);
            return slots;
        }

        static readonly string[] QuickSlotNames = { "HP", "MP", "SP" };

        /// <summary>
        /// All or nothing: only when every row the potion fits already holds this exact item are
        /// they all cleared; otherwise every row is set to it. Example: an HP and MP potion pinned
        /// only to the HP row gets pinned to both.
        /// </summary>
        void ToggleQuickSlot()
        {
            List<int> slots = QuickSlotsFor(RanItemTable.Get(shown.MainId, shown.SubId));
            if (slots.Count == 0) return;
            bool allPinned = true;
            foreach (int slot in slots)
            {
                (int mid, int sid) = RanItemQuickSlots.Get(slot);
                if (mid != shown.MainId || sid != shown.SubId) { allPinned = false; break; }
            }
            var names = new List<string>();
            foreach (int slot in slots)
            {
                if (allPinned) RanItemQuickSlots.Clear(slot);
                else RanItemQuickSlots.Set(slot, shown.MainId, shown.SubId);
                // The notice names the touched rows joined by slashes, for example HP / MP.
                names.Add(QuickSlotNames[slot]);
            }
            RefreshQuickSlotCaption();
            RanHudMobile.Instance?.ShowNotice(allPinned
                ? Tr.F("ถอดออกจากปุ่ม {0} แล้ว", new object[] { string.Join(" / ", names) })
                : Tr.F("ตั้งเป็นปุ่ม {0} แล้ว - ช่องนี้จะใช้ยาขวดนี้ จนกว่าจะหมดจากกระเป๋าจริง ๆ", new object[] { string.Join(" / ", names) }));
        }

        /// <summary>
        /// Uses the same all-pinned test as ToggleQuickSlot to choose the unset or Hotkey caption,
        /// and turns the button off for an item that fits no row. It returns early until
        /// BuildActionRow has made the button.
        /// </summary>
        void RefreshQuickSlotCaption()
        {
            if (keyButton == null) return;
            List<int> slots = QuickSlotsFor(RanItemTable.Get(shown.MainId, shown.SubId));
            if (slots.Count == 0) { SetButton(keyButton, keyFace, keyLabel, false, string.Empty); return; }
            bool allPinned = true;
            foreach (int slot in slots)
            {
                (int mid, int sid) = RanItemQuickSlots.Get(slot);
                if (mid != shown.MainId || sid != shown.SubId) { allPinned = false; break; }
            }
            SetButton(keyButton, keyFace, keyLabel, true, allPinned ? Tr.T("เลิกตั้ง") : Tr.Pick("ตั้งคีย์ลัด", "Hotkey"));
        }

        /// <summary>
        /// Only rewrites the label; whether the button is on is left to SetButton in Display.
        /// </summary>
        void RefreshWishCaption()
        {
            if (wishLabel == null) return;
            bool wished = RanWishList.Contains(shown.MainId, shown.SubId);
            wishLabel.text = wished ? Tr.Pick("เลิกอยากได้", "Unwish") : Tr.Pick("อยากได้", "Wish");
        }

        /// <summary>
        /// Creates a button under Body with a face Image and a label stretched over it, inset 3
        /// units on each side. Best fit lets long captions shrink down to MinFont, wrapping and
        /// then truncating rather than spilling. The name chooses the theme kind: Use and Wear are
        /// primary, Drop is danger, the rest secondary. The Id is iteminfo_ plus the lowercased
        /// name.
        /// </summary>
        RanHudButton MakeActionButton(string name, Vector4 win, Color tint, out Image face, out Text label)
        {
            RectTransform button = Place(Body, name, win);
            face = button.gameObject.AddComponent<Image>();
            face.raycastTarget = true;
            label = TextAt(button, "Label", new Vector4(0, 0, win.z, win.w),
                           string.Empty, TextAnchor.MiddleCenter, null);
            RectTransform textRect = label.rectTransform;
            textRect.anchorMin = Vector2.zero;
            textRect.anchorMax = Vector2.one;
            textRect.offsetMin = new Vector2(3 * Scale, 0);
            textRect.offsetMax = new Vector2(-3 * Scale, 0);
            label.fontSize = Mathf.Max(MinFont, ButtonFont);
            label.resizeTextForBestFit = true;
            label.resizeTextMinSize = MinFont;
            label.resizeTextMaxSize = Mathf.Max(MinFont, ButtonFont);
            label.horizontalOverflow = HorizontalWrapMode.Wrap;
            label.verticalOverflow = VerticalWrapMode.Truncate;
            // The button skin comes from the theme; the tint is not applied.
            Ep1Theme.Kind kind = name == "Use" || name == "Wear" ? Ep1Theme.Kind.Primary
                                 : name == "Drop" ? Ep1Theme.Kind.Danger
                                 : Ep1Theme.Kind.Secondary;
            Ep1Theme.SkinButton(face, kind, true);
            var hud = button.gameObject.AddComponent<RanHudButton>();
            hud.Id = "iteminfo_" + name.ToLowerInvariant();
            hud.Init(face, null, label);
            return hud;
        }

        // Only the buttons that are on are shown, packed into rows under the columns (four per
        // row in the single-column window, six when wide); the columns shrink to make room.
        void LayoutActions()
        {
            (RanHudButton button, Image face)[] all = { (useButton, useFace), (wearButton, wearFace), (fashionButton, fashionFace), (dropButton, dropFace), (splitButton, splitFace), (wishButton, wishFace), (keyButton, keyFace), (shareButton, shareFace), (rvButton, rvFace) };
            // Deactivates each button whose face is off, so hidden ones also stop taking clicks,
            // and keeps the rest in this fixed order.
            var visible = new List<RectTransform>();
            foreach ((RanHudButton button, Image face) in all)
            {
                if (button == null) continue;
                bool on = face != null && face.enabled;
                button.gameObject.SetActive(on);
                if (on) visible.Add((RectTransform)button.transform);
            }
            // Worked example, single column with five buttons: width 262 - 16 = 246, four per row,
            // two rows, cell (246 - 3 * 6) / 4 = 57, block 2 * 34 + 6 = 74, and the block starts
            // at 340 - 8 - 74 = 258.
            float width = (wide ? Layout.CompareW : Layout.ColW) - 2 * Layout.Pad;
            int perRow = wide ? 6 : 4;
            // The max with 1 keeps one row's height reserved even when no button is on.
            int lineCount = Mathf.Max(1, (visible.Count + perRow - 1) / perRow);
            // Fewer buttons than a full row spread wider: three buttons in one column get (246 - 2
            // * 6) / 3 = 78 units each.
            int across = Mathf.Clamp(visible.Count, 1, perRow);
            float cell = (width - (across - 1) * Layout.ButtonGap) / across;
            float block = lineCount * Layout.ButtonH + (lineCount - 1) * Layout.ButtonGap;
            float top = Layout.Height - Layout.Pad - block;
            for (int i = 0; i < visible.Count; i++)
            {
                int line = i / perRow;
                int at = i % perRow;
                RectTransform rect = visible[i];
                // Scaled here and negated on y, since positions run downward from the top.
                rect.anchoredPosition = new Vector2((Layout.Pad + at * (cell + Layout.ButtonGap)) * Scale,
                                                    -(top + line * (Layout.ButtonH + Layout.ButtonGap)) * Scale);
                rect.sizeDelta = new Vector2(cell * Scale, Layout.ButtonH * Scale);
            }
            // Columns take what is left above the button block, less a 4-unit gap: with the
            // 74-unit block, 340 - 16 - 74 - 4 = 246.
            float columnHeight = Layout.Height - 2 * Layout.Pad - block - 4f;
            foreach (Column column in new[] { viewed, compare })
            {
                if (column?.Root == null) continue;
                column.Root.sizeDelta = new Vector2(column.Root.sizeDelta.x, columnHeight * Scale);
                // The list shrinks with its column but never below 20 units: for a 246-unit column
                // with ListTop 68 it becomes 246 - 68 - 6 = 172.
                if (column.Lines != null)
                    column.Lines.sizeDelta = new Vector2(column.Lines.sizeDelta.x,
                                                         Mathf.Max(20f, columnHeight - column.ListTop - 6f) * Scale);
            }
        }

        /// <summary>
        /// Switches the face, the caption and the button behaviour together. A button that is off
        /// also loses its caption, which DockActions relies on to skip it.
        /// </summary>
        static void SetButton(RanHudButton button, Image face, Text label, bool on, string caption)
        {
            face.enabled = on;
            label.text = on ? caption : string.Empty;
            button.enabled = on;
        }

        /// <summary>
        /// Returns early when neither the flag nor the compare column's active state would change.
        /// Otherwise it shows or hides the compare column and resizes both the ground and the
        /// client: 262 units wide for one column, 534 for two, 340 tall either way.
        /// </summary>
        void SetWide(bool twoColumns)
        {
            if (wide == twoColumns && compare.Root.gameObject.activeSelf == twoColumns) return;
            wide = twoColumns;
            compare.Root.gameObject.SetActive(twoColumns);
            float width = twoColumns ? Layout.CompareW : Layout.ColW;
            ground.sizeDelta = new Vector2(width * Scale, Layout.Height * Scale);
            ResizeClient(new Vector2(width, Layout.Height));
        }

        /// <summary>
        /// Fills one column from one copy: the icon, the coloured name, then the shared rows
        /// rebuilt by AppendAll and drawn. The box entries gathered by that build are copied into
        /// the column before anything else can clear them. The column becomes lastColumn, where
        /// late source rows are drawn.
        /// </summary>
        void Fill(Column column, RanItemTable.Item item, GameSession.OwnedItem owned, bool worn,
                          RanItemTable.Item against, GameSession.OwnedItem againstOwned = default)
        {
            column.Owned = owned;
            column.Icon.sprite = item.Icon;
            // An item without an icon leaves the icon Image disabled rather than showing an empty
            // sprite.
            column.Icon.enabled = item.Icon != null;
            Color nameColour;
            column.Name.text = NameOf(item, owned, out nameColour);
            column.Name.color = nameColour;
            RanRainbowText.Apply(column.Name, RanPieceEffect.IsRainbowGrade(RanItemCustom.DisplayGrade(owned)));
            rows.Clear();
            AppendAll(item, owned, worn, against, againstOwned);
            column.BoxItems.Clear();
            // This is a copy, not a reference: pendingBox is cleared by the next AppendAll, which
            // runs again for the other column and for DetailLines.
            column.BoxItems.AddRange(pendingBox);
            // The grid position is recorded only when the box has entries; -1 makes DrawBoxGrid
            // hide the grid.
            column.BoxAfterRow = pendingBox.Count > 0 ? pendingBoxRow : -1;
            lastColumn = column;
            Draw(column);
        }

        /// <summary>
        /// The packed item of a wrapped stack, as an owned copy of its own.
        /// </summary>
        static GameSession.OwnedItem Unwrapped(GameSession.OwnedItem o)
        {
            // The packed ids become the main ids, and slot, count, guid, grades, options and the
            // other fields listed are taken from the wrapped stack. The packed item's rows
            // therefore reflect the stack's own enhancements. The constant false and zero
            // arguments are passed instead of the remaining fields.
            return new GameSession.OwnedItem(
                o.Slot, o.WrappedMid, o.WrappedSid, o.Count, o.Guid, o.GenType,
                o.GradeDamage, o.GradeDefense, o.Resist, o.BornTime, o.Options, o.Cell, o.Locked,
                false, 0, 0, o.PeriodEx, o.DisguiseMid, o.DisguiseSid, 0, 0);
        }

        /// <summary>
        /// Builds one copy's full block in a fixed order: fashion note, requirements, kind and
        /// basic stats, compare, granted stats, state blow and linked skill, pet card, time left
        /// with description and trade flags, box contents, then sources. It does not clear rows;
        /// callers do that first. It does reset pendingBox, so box entries always belong to the
        /// latest build.
        /// </summary>
        void AppendAll(RanItemTable.Item item, GameSession.OwnedItem owned, bool worn,
                       RanItemTable.Item against, GameSession.OwnedItem againstOwned)
        {
            pendingBox.Clear();
            pendingBoxRow = -1;
            GameSession.OwnedItem base2 = owned;
            // For a wrapped stack most sections describe the packed item. The wrapper stays the
            // item only when the packed id is unknown. AppendLabel5 still gets the wrapped stack
            // itself, so time left and disguise use its own fields.
            if (owned.IsWrapped)
            {
                RanItemTable.Item wrappedItem = RanItemTable.Get(owned.WrappedMid, owned.WrappedSid);
                if (wrappedItem != null)
                {
                    item = wrappedItem;
                    base2 = Unwrapped(owned);
                }
            }
            // A fashion piece says so before any stat line.
            if (item.IsFashion)
                AppendText(Tr.Pick("[แฟชั่น] ใส่ได้เฉพาะแท็บแฟชั่น - ได้ออปชันของชิ้น ไม่ได้ค่าพื้นฐาน/ตีบวก", "[Fashion] Fashion tab only - gives its options, not base stats/upgrade"), new Color(1f, 0.55f, 0.85f));
            // Copies of this origin are exempt from the level requirement.
            levelFree = owned.GenType == 5;
            // levelFree has to be set before this call, because AppendLabel1 reads it for the
            // level colour.
            AppendLabel1(item);
            AppendLabel2(item, base2, worn);
            if (against != null) AppendCompare(item, base2, against, againstOwned);
            AppendLabel3(item, base2);
            AppendLabel4(item);
            // Pet details are looked up by the copy's guid, the unwrapped copy's when the stack is
            // wrapped.
            if (item.IsPetCard) AppendPetCard(base2);
            AppendLabel5(item, owned);
            // Box contents are listed only while the box_contents feature is on.
            if (Ep7FeatureState.IsOn("box_contents")) AppendBoxContents(item);
            AppendSources(item);
        }

        /// <summary>
        /// Just this copy's detail block as plain rows, for callers that draw it themselves;
        /// box contents come as bullet lines after it.
        /// </summary>
        public List<string> DetailLines(GameSession.OwnedItem owned, bool worn,
                                        GameSession.OwnedItem compareWith = default)
        {
            var lines = new List<string>();
            RanItemTable.Item item = RanItemTable.Get(owned.MainId, owned.SubId);
            // Unknown ids give an empty list.
            if (item == null) return lines;
            if (item.IsPetCard && owned.Guid != 0 && RanPetClient.CardInfoOf(owned.Guid) == null)
                RanPetClient.RequestCardInfo(owned.Guid);
            // Same rule as Display: a compare copy with a count of zero means no comparison.
            RanItemTable.Item against = compareWith.Count > 0
                ? RanItemTable.Get(compareWith.MainId, compareWith.SubId) : null;
            // The window's own rows are saved and restored around the build.
            var saved = new List<string>(rows);
            rows.Clear();
            // AppendAll may ask for sources here; an answer that comes later is drawn into
            // lastColumn, not added to these lines.
            AppendAll(item, owned, worn, against, compareWith);
            lines.AddRange(rows);
            foreach (var entry in pendingBox)
            {
                RanItemTable.Item boxed = RanItemTable.Get(entry.MainId, entry.SubId);
                // Each box entry becomes a bullet line. An unknown item shows its ids as main/sub,
                // and a count above one adds a suffix, so five of an item read as its name
                // followed by x5.
                lines.Add("• " + (boxed != null ? boxed.Name : entry.MainId + "/" + entry.SubId)
                          + (entry.Count > 1 ? " x" + entry.Count : string.Empty));
            }
            // Clears the box entries and restores the saved rows, leaving the window's own buffer
            // as it was before the call.
            pendingBox.Clear();
            rows.Clear();
            rows.AddRange(saved);
            return lines;
        }

        // Drops and shops that give this item: one server request per distinct item, then a
        // cache lookup; answers arrive through WorldNet.ItemSourceReceived.
        static readonly Dictionary<(int, int), (List<(string, string)> Drops, List<(string, string)> Shops)>
            sourceCache = new Dictionary<(int, int), (List<(string, string)>, List<(string, string)>)>();

        /// <summary>
        /// Items already asked about; an item is requested only the first time its key is added
        /// here.
        /// </summary>
        static readonly HashSet<(int, int)> sourceAsked = new HashSet<(int, int)>();

        // Every answer is cached even while no window hears it: a docked window is never shown, so
        // its host finds the sources on the item's next view.
        static RanItemInfoWindow()
        {
            // Keyed by main and sub id; a later answer for the same item replaces the earlier one.
            RanUnityClient.World.WorldNet.ItemSourceReceived += (mid, sid, drops, shops) => sourceCache[(mid, sid)] = (drops, shops);
        }

        /// <summary>
        /// The instance handlers are attached only while the window object is enabled, so a
        /// disabled window neither draws late sources nor refills web box lists. The static handler
        /// keeps caching either way.
        /// </summary>
        void OnEnable()
        {
            RanUnityClient.World.WorldNet.ItemSourceReceived += OnItemSource;
            RanUnityClient.World.RanWebBoxCatalog.InfoReceived += OnWebBoxInfo;
        }

        void OnDisable()
        {
            RanUnityClient.World.WorldNet.ItemSourceReceived -= OnItemSource;
            RanUnityClient.World.RanWebBoxCatalog.InfoReceived -= OnWebBoxInfo;
        }

        // Contents of a web-catalogued box arrive later; refill the shown box when they do.
        void OnWebBoxInfo(int subId)
        {
            // this == null catches a destroyed Unity object that is still subscribed. Only an open
            // window showing main id 2000 with the matching sub id refills.
            if (this == null || !IsOpen || shownItem == null) return;
            if (shownItem.MainId != 2000 || shownItem.SubId != subId) return;
            // Refills the viewed column alone; buttons and the compare column stay as they are.
            Fill(viewed, shownItem, shown, shownWorn, null);
        }

        /// <summary>
        /// A cached answer is appended at once. Otherwise a request goes out the first time, this
        /// build shows no source rows, and OnItemSource adds them when the answer arrives.
        /// </summary>
        void AppendSources(RanItemTable.Item item)
        {
            var key = (item.MainId, item.SubId);
            if (sourceCache.TryGetValue(key, out var known))
            {
                AppendSourceRows(known.Drops, known.Shops);
                return;
            }
            if (sourceAsked.Add(key) && RanUnityClient.World.WorldNet.Instance != null)
                RanUnityClient.World.WorldNet.Instance.SendItemSourceReq(item.MainId, item.SubId);
        }

        /// <summary>
        /// Nothing at all, not even the heading, when both lists are empty. Otherwise a blank
        /// spacer, a gold heading, then one bullet per drop and one per shop, each with its map.
        /// </summary>
        void AppendSourceRows(List<(string, string)> drops, List<(string, string)> shops)
        {
            if (drops.Count == 0 && shops.Count == 0) return;
            rows.Add(string.Empty);
            rows.Add(Span(Tr.T("หาได้จาก"), RanDraggableWindow.GoldText));
            foreach ((string npc, string map) in drops) rows.Add(Tr.F("• ดรอปจาก {0} ({1})", new object[] { npc, map }));
            foreach ((string shop, string map) in shops) rows.Add(Tr.F("• ซื้อจาก {0} ({1})", new object[] { shop, map }));
        }

        /// <summary>
        /// Caches first, then draws only when the answer is for the item currently shown and the
        /// window is active. The rows are appended to the shared buffer, which still holds the last
        /// built block, and lastColumn is redrawn. When comparing, the viewed column was filled
        /// last, so the sources land under the viewed item.
        /// </summary>
        void OnItemSource(int mid, int sid, List<(string, string)> drops, List<(string, string)> shops)
        {
            sourceCache[(mid, sid)] = (drops, shops);
            if (shownItem == null || shownItem.MainId != mid || shownItem.SubId != sid) return;
            if (lastColumn == null || !gameObject.activeInHierarchy) return;
            AppendSourceRows(drops, shops);
            Draw(lastColumn);
        }

        // The grade's own text colour when the copy has one, else the item rank's colour.
        static Color GradeOrRank(GameSession.OwnedItem owned, int itemLevel)
        {
            return RanPieceEffect.GradeTextColor(RanItemCustom.DisplayGrade(owned))
                ?? RanItemColors.Rank(itemLevel);
        }

        /// <summary>
        /// The viewed copy's attack, defence, hit and avoid against the worn piece's, as signed
        /// differences; "(equal)" when none differs.
        /// </summary>
        void AppendCompare(RanItemTable.Item item, GameSession.OwnedItem owned,
                           RanItemTable.Item against, GameSession.OwnedItem againstOwned)
        {
            // The heading row's index is kept so the equal note can be added to that row when no
            // stat differs.
            int from = AppendText(Tr.T("เทียบกับที่สวมใส่อยู่"), CaptionDim);
            bool any = false;
            (int lo, int hi) ad = RanItemCustom.GetDamage(owned, item, 0f, -1);
            (int lo, int hi) bd = RanItemCustom.GetDamage(againstOwned, against, 0f, -1);
            // Each Delta adds a row only when its stat differs, and |= records whether any did;
            // all four still run. Example: attack 30~40 against 28~45 gives a row reading +2 ~ -5,
            // the first part in the better colour and the second in the worse.
            any |= Delta(RanGameWord.Get("ITEM_ADVANCED_INFO", 0), ad.lo, bd.lo, ad.hi, bd.hi);
            any |= Delta(RanGameWord.Get("ITEM_ADVANCED_INFO", 1), RanItemCustom.GetDefense(owned, item, 0f, -1),
                         RanItemCustom.GetDefense(againstOwned, against, 0f, -1));
            any |= Delta(RanGameWord.Get("ITEM_ADVANCED_INFO", 3), RanItemCustom.GetHitRate(owned, item),
                         RanItemCustom.GetHitRate(againstOwned, against));
            any |= Delta(RanGameWord.Get("ITEM_ADVANCED_INFO", 4), RanItemCustom.GetAvoidRate(owned, item),
                         RanItemCustom.GetAvoidRate(againstOwned, against));
            if (!any) AddString(from, Tr.T("  (เท่ากัน)"), Same);
        }

        /// <summary>
        /// One compare row: nothing at all when the two copies agree on this stat.
        /// </summary>
        bool Delta(string label, int mine, int theirs)
        {
            // Example: 12 against 15 gives -3 in the worse colour; 15 against 12 gives +3 in the
            // better colour.
            int diff = mine - theirs;
            if (diff == 0) return false;
            // The label row is appended first; the value then goes onto it as the newest row.
            AppendText("  " + label + " ", RanItemColors.Default);
            AddString(rows.Count - 1, (diff > 0 ? "+" : string.Empty) + diff, diff > 0 ? Better : Worse);
            return true;
        }

        bool Delta(string label, int minA, int minB, int maxA, int maxB)
        {
            int dMin = minA - minB, dMax = maxA - maxB;
            // Either end differing makes the row. An end that did not change shows 0 in the
            // neutral colour, so 30~40 against 30~45 reads 0 ~ -5.
            if (dMin == 0 && dMax == 0) return false;
            int row = AppendText("  " + label + " ", RanItemColors.Default);
            // Zero and negative differences get no plus sign, since the minus comes from the
            // number itself.
            AddString(row, (dMin > 0 ? "+" : string.Empty) + dMin, dMin > 0 ? Better : dMin < 0 ? Worse : Same);
            AddString(row, " ~ ", RanItemColors.Default);
            AddString(row, (dMax > 0 ? "+" : string.Empty) + dMax, dMax > 0 ? Better : dMax < 0 ? Worse : Same);
            return true;
        }

        /// <summary>
        /// A pet card's pet: name, fullness, skill slots, active and learned skills and skin,
        /// as fetched by RanPetClient.
        /// </summary>
        void AppendPetCard(GameSession.OwnedItem owned)
        {
            Color ok = RanItemColors.Default;
            RanPetClient.CardInfo info = RanPetClient.CardInfoOf(owned.Guid);
            // Three states: no info yet gives a loading row, later replaced through OnPetCardInfo;
            // info with Ok false gives a single note; otherwise the full details follow.
            if (info == null) { AppendText(Tr.T("ข้อมูลสัตว์เลี้ยง : กำลังโหลด..."), ok); return; }
            if (!info.Ok) { AppendText(Tr.T("ยังไม่เคยเรียกสัตว์เลี้ยงจากบัตรนี้"), ok); return; }
            int line = AppendText(RanGameWord.Get("PET_TEXT_STATIC", 0) + " : ", ok);
            AddString(line, info.Name, Color.white);
            line = AppendText(RanGameWord.Get("ITEM_PET_FULL", 0) + " ", ok);
            // Fullness under 10 is shown in red.
            AddString(line, info.Full + "/" + info.MaxFull, info.Full < 10 ? new Color(1f, 0.4f, 0.4f) : Color.white);
            AppendText(Tr.F("ช่องสกิล : {0}", new object[] { info.MaxSlot }), ok);
            for (int i = 0; i < info.Active.Length; i++)
            {
                // Slots with a negative main id are empty and skipped. The first slot is labelled
                // A and every later one B.
                if (info.Active[i].Item1 < 0) continue;
                AppendText(Tr.F("  สกิล {0} : {1}", new object[] { i == 0 ? "A" : "B",
                           PetSkillName(info.Active[i].Item1, info.Active[i].Item2) }), ok);
            }
            if (info.Learned.Count > 0)
            {
                var names = new List<string>();
                foreach ((int mid, int sid) in info.Learned) names.Add(PetSkillName(mid, sid));
                AppendText(Tr.F("เรียนแล้ว : {0}", new object[] { string.Join(", ", names) }), ok);
            }
            // The skin line needs a skin id and time left; the seconds are shown as whole minutes,
            // so 150 seconds reads as 2.
            if (info.SkinMid >= 0 && info.SkinSecondsLeft > 0)
                AppendText(Tr.F("โฉม : {0}/{1} (เหลือ {2} นาที)",
                                new object[] { info.SkinMid, info.SkinSid, info.SkinSecondsLeft / 60 }), ok);
        }

        /// <summary>
        /// Null for an unbound copy. Otherwise the text is chosen by the copy's GenType, and the
        /// fallback text differs for wearable and other items.
        /// </summary>
        static string BoundReason(GameSession.OwnedItem owned, RanItemTable.Item item)
        {
            if (!owned.IsBound) return null;
            bool wearable = item != null && item.IsWearable;
            switch (owned.GenType)
            {
                case 6: return Tr.T("เหตุผล: เป็นของเริ่มต้นตัวละคร");
                case 18:
                    return Tr.T("เหตุผล: ตีบวก ปรับเรท หรือผลิตด้วยหิน/ยันต์/วัตถุดิบที่ผูกติดตัว (ซื้อด้วยพ้อยล็อค หรือของแจก)");
                default:
                    return wearable ? Tr.T("เหตุผล: ได้จากไอเทมมอลล์ด้วยพ้อยล็อค/ของแจก/รางวัล หรือใช้ของผูกติดตัวกับชิ้นนี้")
                                    : Tr.T("เหตุผล: ซื้อด้วยพ้อยล็อค หรือได้จากของแจก/รางวัล");
            }
        }

        /// <summary>
        /// Falls back to main/sub ids when the skill is unknown or has no name, for example 12/3.
        /// </summary>
        static string PetSkillName(int mid, int sid)
        {
            RanSkillTable.Skill skill = RanSkillTable.Get(mid, sid);
            return skill != null && !string.IsNullOrEmpty(skill.Name) ? skill.Name : mid + "/" + sid;
        }

        /// <summary>
        /// Refills only when the answer is for the pet card shown in an open window, and then only
        /// the viewed column.
        /// </summary>
        void OnPetCardInfo(long guid)
        {
            if (this == null || !IsOpen || shownItem == null || !shownItem.IsPetCard
                || shown.Guid != guid) return;
            Fill(viewed, shownItem, shown, shownWorn, null);
        }

        /// <summary>
        /// Returns the new row's index so later AddString calls can extend that same row.
        /// </summary>
        int AppendText(string text, Color colour)
        {
            rows.Add(Span(text, colour));
            return rows.Count - 1;
        }

        // Several differently-coloured runs on one line.
        void AddString(int row, string text, Color colour)
        {
            // Indices outside the buffer are ignored, so a row that has been removed is never
            // written.
            if (row < 0 || row >= rows.Count) return;
            rows[row] += Span(text, colour);
        }

        /// <summary>
        /// Wraps the text in a Unity rich-text colour tag using the colour's RGB hex, with alpha
        /// dropped; pure red gives &lt;color=#FF0000&gt;text&lt;/color&gt;. Empty or null text
        /// gives an empty string, so adding an empty part changes nothing.
        /// </summary>
        static string Span(string text, Color colour)
        {
            return string.IsNullOrEmpty(text)
                ? string.Empty
                : "<color=#" + ColorUtility.ToHtmlStringRGB(colour) + ">" + text + "</color>";
        }

        /// <summary>
        /// The requirement block: school and class on one line, level, brightness and stats on
        /// the next, each part red when the character falls short.
        /// </summary>
        void AppendLabel1(RanItemTable.Item item)
        {
            Color ok = RanItemColors.Default;
            Color bad = RanItemColors.ReqWrong;
            int charClass = GameSession.CharClassBit;
            // Starts an empty row for Part to fill; if nothing is added, the row is removed again
            // below.
            int line = AppendText(string.Empty, ok);
            bool first = true;
            // Adds a slash before every part but the first and skips empty text, so the parts join
            // as A/B/C on one row.
            void Part(string text, Color c)
            {
                if (string.IsNullOrEmpty(text)) return;
                if (!first) AddString(line, "/", ok);
                first = false;
                AddString(line, text, c);
            }

            // One colour for all school names, decided by whether the character's school bit is in
            // the item's mask.
            Color schoolOk = (item.ReqSchool & (1 << GameSession.School)) != 0 ? ok : bad;
            // A mask covering all three school bits shows a single all-schools word; otherwise
            // each set school among the three is named.
            if ((item.ReqSchool & SchoolAll) == SchoolAll) Part(RanGameWord.Get("ITEM_ALL_SCHOOL", 0), schoolOk);
            else for (int s = 0; s < 3; s++)
                    if ((item.ReqSchool & (1 << s)) != 0) Part(RanGameWord.Get("ACADEMY_NAME", s), schoolOk);
            if (item.ReqCharClass != 0)
            {
                // Also a single verdict: any overlap between the item's class mask and the
                // character's class bit passes.
                Color classOk = (item.ReqCharClass & charClass) != 0 ? ok : bad;
                // Checked in order: a mask containing every bit of CcAll8, exactly the male list,
                // exactly the female list, then the class-by-class names.
                if ((item.ReqCharClass & CcAll8) == CcAll8) Part(RanGameWord.Get("ITEM_ALL_CLASS", 0), classOk);
                else if (item.ReqCharClass == CcManListed) Part(RanGameWord.Get("ITEM_ALL_MALE_CLASS", 0), classOk);
                else if (item.ReqCharClass == CcWomanListed) Part(RanGameWord.Get("ITEM_ALL_FEMALE_CLASS", 0), classOk);
                else
                {
                    foreach ((int m, int f, int key) in ClassPairs)
                    {
                        // Example: a mask with only the male fighter bit names the fighter class
                        // followed by the first sex word; with both fighter bits the class name
                        // stands alone.
                        bool man = (item.ReqCharClass & m) != 0, woman = (item.ReqCharClass & f) != 0;
                        if (!man && !woman) continue;
                        string name = RanGameWord.Get("ITEM_SHOP_SEARCH_CLASS", key);
                        // A class open to one sex only names that sex after it.
                        Part(man && woman ? name : name + "(" + RanGameWord.Get("BASIC_SEX", man ? 0 : 1) + ")", classOk);
                    }
                }
            }
            // With no school or class part the first row is empty and is dropped; the next
            // AppendText then gives the second row its own index.
            if (first) rows.RemoveAt(line);
            line = AppendText(string.Empty, ok);
            first = true;
            // A range needs the level within both bounds; a minimum alone needs at least that
            // level. levelFree passes either check. Example: a range of 20~30 at level 35 is drawn
            // in the requirement-wrong colour.
            if (item.ReqLevelMin != 0 && item.ReqLevelMax != 0)
                Part($"{RanGameWord.Get("ITEM_ADVANCED_INFO_CONDITION", 0)}:{item.ReqLevelMin}~{item.ReqLevelMax}",
                     levelFree || (item.ReqLevelMin <= GameSession.Level && item.ReqLevelMax >= GameSession.Level) ? ok : bad);
            else if (item.ReqLevelMin != 0)
                Part($"{RanGameWord.Get("ITEM_ADVANCED_INFO_CONDITION", 0)}:{item.ReqLevelMin}",
                     levelFree || item.ReqLevelMin <= GameSession.Level ? ok : bad);
            // 2 means no brightness requirement.
            if (item.ReqBright != 2)
                Part(RanItemWords.BrightName(item.ReqBright),
                     (MyBright() == item.ReqBright) ? ok : bad);
            // Stat requirements are checked against the combat totals once they are known, and
            // against the base stats before that.
            bool hasChar = GameSession.HasCombatStats;
            (int value, int mine, int label)[] reqs =
            {
                (item.ReqPow, hasChar ? GameSession.SumPow : GameSession.Power, 0),
                (item.ReqStr, hasChar ? GameSession.SumStr : GameSession.Str, 1),
                (item.ReqSpi, hasChar ? GameSession.SumSpi : GameSession.Spirit, 2),
                (item.ReqDex, hasChar ? GameSession.SumDex : GameSession.Dex, 3),
                (item.ReqInt, hasChar ? GameSession.SumInt : GameSession.Intel, 4),
                (item.ReqSta, hasChar ? GameSession.SumSta : GameSession.Sta, 5)
            };
            // A stat requirement passes when the character's value reaches it: a need of 50 with
            // 48 fails, 50 with 50 passes. Zero requirements add nothing.
            foreach ((int value, int mine, int label) in reqs)
                if (value != 0)
                    Part($"{RanGameWord.Get("ITEM_ADVANCED_INFO_CONDITION_STATS", label)}:{value}",
                         value <= mine ? ok : bad);
            // Contribution and activity points always use the passing colour; the character's own
            // values are not checked here.
            if (item.ReqContribution != 0)
                Part($"{RanGameWord.Get("ITEM_ADVANCED_INFO_CONDITION", 4)}:{item.ReqContribution}", ok);
            if (item.ReqActPointMin != 0)
                Part($"{RanGameWord.Get("ITEM_ADVANCED_INFO_CONDITION", 3)}:{item.ReqActPointMin}", ok);
            // Same as the first row: a second row with no part is removed.
            if (first) rows.RemoveAt(line);
        }

        // The character's brightness as a requirement index: 1 when dark, else 0.
        static int MyBright()
        {
            // Example: Bright -5 gives 1, while 0 or any positive value gives 0.
            return GameSession.Bright < 0 ? 1 : 0;
        }

        /// <summary>
        /// Set by AppendAll from the copy's origin before AppendLabel1 reads it.
        /// </summary>
        bool levelFree;

        /// <summary>
        /// The item's kind, binding, special-use notes and basic stats - attack, defence, hit,
        /// avoid with their enhancement bonuses - then SP, stack, cure, cooldown and the copy's
        /// own random options.
        /// </summary>
        void AppendLabel2(RanItemTable.Item item, GameSession.OwnedItem owned, bool worn)
        {
            Color ok = RanItemColors.Default;
            // A worn copy gets a leading worn row in the equipment colour.
            if (worn) AppendText(RanGameWord.Get("WEAR_ITEM", 0), RanItemColors.EquipCostum);
            Color typeColour = RanItemColors.Rank(item.Level);
            string type = RanItemWords.LevelName(item.Level);
            int word;
            // Gear names its attack type when it has one, else its suit slot; any other type names
            // its type word. Both are prefixed with the level name in brackets and coloured by
            // rank.
            if (item.TypeId == TypeSuit)
            {
                string kind = item.AttackType != 0 ? RanItemWords.AttackName(item.AttackType)
                                                   : RanItemWords.SuitName(item.SuitSlot);
                word = AppendText("[" + type + "]" + kind, typeColour);
                // A disguise piece is marked, and the item it takes the look of is named, red
                // when this character's class cannot use it.
                if (owned.DisguiseMid > 0 || item.IsDisguise)
                {
                    AddString(word, "(" + RanGameWord.Get("ITEM_BASIC_INFO", 3) + ")", RanItemColors.EquipCostum);
                }
                // The look target's row is red when the target has a class mask that does not
                // include the character's class bit.
                var target = owned.DisguiseMid > 0
                    ? RanItemTable.Get(owned.DisguiseMid, owned.DisguiseSid) : null;
                if (target != null)
                    AppendText(RanGameWord.Get("ITEM_BASIC_INFO", 3) + ":" + target.Name,
                               (target.ReqCharClass & GameSession.CharClassBit) != 0 || target.ReqCharClass == 0
                                   ? RanItemColors.EquipCostum : RanItemColors.ReqWrong);
            }
            else
            {
                word = AppendText("[" + type + "]" + RanItemWords.TypeName(item.TypeId), typeColour);
            }

            // A locked box says whether it still needs its key.
            if (item.IsLockBox)
                AppendText(owned.Locked ? Tr.T("ล็อกอยู่ - ต้องใช้กุญแจปลดล็อก") : Tr.T("ปลดล็อกแล้ว"),
                           owned.Locked ? RanItemColors.ReqWrong : RanItemColors.AddAbility);
            // A bound copy gets the binding note and, when BoundReason gives one, the reason on
            // the next row.
            if (owned.IsBound)
            {
                AppendText(Tr.T("ผูกติดตัว / ห้ามแลกเปลี่ยน (ขายร้านค้า NPC ได้ ห้ามตั้งร้าน ทิ้ง ห่อ หรือส่งต่อ)"), RanItemColors.ReqWrong);
                string reason = BoundReason(owned, item);
                if (reason != null) AppendText(reason, RanItemColors.ReqWrong);
            }
            // Bound upgrade materials pass their binding on to the gear they are used on.
            if (owned.IsBound && (item.TypeId == 44
                                  || item.TypeId == 73
                                  || item.IsGrindingStone
                                  || item.TypeId == 43
                                  || item.TypeId == 60
                                  || item.TypeId == 61))
                AppendText(Tr.T("ใช้ตีบวก/ปรับเรทกับอุปกรณ์ที่ไม่ผูก อุปกรณ์ชิ้นนั้นจะกลายเป็นผูกติดตัว"),
                               RanItemColors.ReqWrong);
            // A bound wrapper cannot wrap anything.
            if (owned.IsBound && item.IsWrapper)
                AppendText(Tr.T("กระดาษห่อผูกติดตัว ใช้ห่อของไม่ได้"), RanItemColors.ReqWrong);
            // A skill book names the skill it teaches.
            if (item.IsSkillBook)
            {
                RanSkillTable.Skill skill = RanSkillTable.Get(item.SkillBookMid, item.SkillBookSid);
                AppendText(Tr.F("สอนสกิล {0}", new object[] { skill != null ? skill.Name : item.SkillBookMid + "/" + item.SkillBookSid }),
                           RanItemColors.AddAbility);
            }
            // A wrapped stack names the item packed inside.
            if (owned.IsWrapped)
            {
                RanItemTable.Item target = RanItemTable.Get(owned.WrappedMid, owned.WrappedSid);
                AppendText(Tr.F("ของที่ห่ออยู่: {0} - กด \"แกะห่อ\" เพื่อนำออกมาใช้", new object[] { target != null
                    ? RanItemCustom.GradedName(target, Unwrapped(owned))
                    : "(" + owned.WrappedMid + "," + owned.WrappedSid + ")" }), RanItemColors.AddAbility);
            }
            // Reset cards: everything, skills only, or a number of stat points.
            if (item.IsResetA || item.IsResetB)
                AppendText(item.CureVolume == 65535 ? Tr.T("รีเซ็ตสเตตัสทั้งหมดและสกิลทั้งหมด")
                           : item.CureVolume == 0 ? Tr.T("รีเซ็ตสกิลทั้งหมด")
                           : Tr.F("คืนแต้มสเตตัส {0} แต้ม (รีเซ็ตสกิลด้วย)", new object[] { item.CureVolume }),
                           RanItemColors.AddAbility);
            // Catalog values, then the copy's own enhancement bonus (Inchant1) and grade tier
            // bonus (Inchant2) in their own colours.
            Color inchant1 = RanItemColors.Inchant1, inchant2 = RanItemColors.Inchant2;
            (int lo, int hi) dmgB = RanItemCustom.GetDamageBase(owned, item, 0f, -1);
            int dmgLo = item.DamageMin, dmgHi = item.DamageMax;
            // grindGem is how far the copy's computed base minimum sits above the catalogue
            // minimum, and the same bonus is shown after both ends. Example: catalogue 20~30 with
            // a base minimum of 26 reads 20(+6) ~ 30(+6).
            int grindGem = dmgB.lo - item.DamageMin;
            int gradeTierDmg = RanItemCustom.GetGradeDamage(owned, item, RanItemLevel.Get(item.Level));
            int gradeTierW = RanItemCustom.GetGrade(owned, 1, item);
            // The attack row appears when any part is non-zero. The grade tier bonus is shown only
            // when both the grade weight and the tier damage are non-zero.
            if (dmgLo != 0 || dmgHi != 0 || grindGem != 0 || gradeTierDmg != 0 || gradeTierW != 0)
            {
                int row = AppendText(RanGameWord.Get("ITEM_ADVANCED_INFO", 0) + " :", ok);
                AddString(row, dmgLo.ToString(), ok);
                if (grindGem != 0) AddString(row, Signed(grindGem), inchant1);
                if (gradeTierW != 0 && gradeTierDmg != 0) AddString(row, Signed(gradeTierDmg), inchant2);
                AddString(row, " ~ ", ok);
                AddString(row, dmgHi.ToString(), ok);
                if (grindGem != 0) AddString(row, Signed(grindGem), inchant1);
                if (gradeTierW != 0 && gradeTierDmg != 0) AddString(row, Signed(gradeTierDmg), inchant2);
            }

            // Defence follows the same pattern: the catalogue value, the difference the copy's
            // base defence adds on top, and the tier bonus when both tier values are non-zero.
            int baseDef = item.Defense, gradeDef = RanItemCustom.GetDefenseBase(owned, item, 0f, -1) - item.Defense;
            int gradeTierD = RanItemCustom.GetGradeDefense(owned, item, RanItemLevel.Get(item.Level));
            int gradeTierD2 = RanItemCustom.GetGrade(owned, 2, item);
            if (baseDef != 0 || gradeTierD2 != 0 || gradeDef != 0)
            {
                int row = AppendText(RanGameWord.Get("ITEM_ADVANCED_INFO", 1) + " :", ok);
                AddString(row, baseDef.ToString(), ok);
                if (gradeDef != 0) AddString(row, Signed(gradeDef), inchant1);
                if (gradeTierD2 != 0 && gradeTierD != 0) AddString(row, Signed(gradeTierD), inchant2);
            }

            // Hit and avoid show the catalogue figure and any difference the copy's computed rate
            // adds, in the enhancement colour.
            int socketHit = RanItemCustom.GetHitRate(owned, item) - item.HitRate;
            if (item.HitRate != 0 || socketHit != 0)
            {
                int row = AppendText(RanGameWord.Get("ITEM_ADVANCED_INFO", 3) + " :", ok);
                AddString(row, item.HitRate.ToString(), ok);
                if (socketHit != 0) AddString(row, Signed(socketHit), inchant1);
            }
            int socketDodge = RanItemCustom.GetAvoidRate(owned, item) - item.AvoidRate;
            if (item.AvoidRate != 0 || socketDodge != 0)
            {
                int row = AppendText(RanGameWord.Get("ITEM_ADVANCED_INFO", 4) + " :", ok);
                AddString(row, item.AvoidRate.ToString(), ok);
                if (socketDodge != 0) AddString(row, Signed(socketDodge), inchant1);
            }

            if (item.ReqSp != 0)
                AppendText(RanGameWord.Get("ITEM_ADVANCED_INFO", 7) + " :" + item.ReqSp, ok);
            // Stackable items show the copy's count over the stack limit, for example 7/100.
            if (item.PileMax > 1)
                AppendText(RanGameWord.Get("ITEM_TURN_INFO", 0) + " :" + owned.Count + "/" + item.PileMax, ok);
            // Cure items show the drug word, with the volume when it is non-zero and a percent
            // sign when the ratio flag is set.
            if (item.TypeId == TypeCure)
            {
                string cure = item.CureVolume == 0
                    ? RanItemWords.DrugName(item.DrugId)
                    : RanItemWords.DrugName(item.DrugId) + " :" + item.CureVolume;
                if (item.Ratio) cure += "%";
                AppendText(cure, ok);
            }
            if (item.CoolTime != 0)
            {
                // The cooldown is split into hours, minutes and seconds, skipping zero parts: 3725
                // seconds gives 1 hour, 2 minutes and 5 seconds.
                var gap = System.TimeSpan.FromSeconds(item.CoolTime);
                string at = string.Empty;
                if (gap.Hours > 0) at += gap.Hours + RanGameWord.Get("ITEM_BASIC_TIME", 0) + " ";
                if (gap.Minutes > 0) at += gap.Minutes + RanGameWord.Get("ITEM_BASIC_TIME", 1) + " ";
                if (gap.Seconds > 0) at += gap.Seconds + RanGameWord.Get("ITEM_BASIC_TIME", 2) + " ";
                AppendText(RanGameWord.Get("ITEM_BASIC_INFO", 8) + " :" + at, ok);
            }

            // The copy's own random options, up to four.
            if (RanItemCustom.HasRandomOptions(owned))
            {
                Color opt = RanItemColors.RandomAbility;
                GameSession.ItemOption[] options = owned.Options;
                // At most the first four options are shown, and an option whose value FormatValue
                // returns null for is skipped.
                for (int i = 0; i < options.Length && i < 4; i++)
                {
                    int optType = options[i].Type;
                    string body = RanRandomOptType.FormatValue(optType, options[i].Value);
                    if (body == null) continue;
                    int row = AppendText(RanGameWord.Get("ITEM_RANDOM_OPTION", optType) + " :", opt);
                    AddString(row, body, opt);
                }
            }
        }

        // A bonus in brackets, with its sign: "(+5)", "(-3)".
        static string Signed(int n)
        {
            // Zero gets no plus sign: Signed(0) is (0), Signed(5) is (+5), Signed(-3) is (-3).
            return n <= 0 ? "(" + n + ")" : "(+" + n + ")";
        }

        /// <summary>
        /// The remaining time of a time-limited copy, the description and usage notes, then the
        /// trading flags three to a line, dimmed where forbidden, and for gear the reform count
        /// and RV-card suitability.
        /// </summary>
        void AppendLabel5(RanItemTable.Item item, GameSession.OwnedItem owned = default)
        {
            Color gold = RanItemColors.Default;
            Color white = RanItemColors.Trade;
            // Time left needs a time-limited item with a positive limit and a copy with a birth
            // time: birth plus limit plus extension, minus the server's current time.
            if (item.IsTimeLimit && item.TimeLimitSec > 0 && owned.BornTime > 0)
            {
                long left = owned.BornTime + item.TimeLimitSec + owned.PeriodEx
                            - Ep1ServerClock.UnixNow;
                if (left <= 0)
                    AppendText(Tr.T("หมดอายุแล้ว"), white);
                else
                {
                    // Example: 200000 seconds left gives 55 hours, which is 48 or more and reads 2
                    // days 7 hours; 5000 seconds gives 1 hour 23 minutes.
                    long h = left / 3600;
                    long m = left % 3600 / 60;
                    AppendText(h >= 48 ? Tr.F("คงเหลือ {0} วัน {1} ชม.", new object[] { h / 24, h % 24 })
                        : Tr.F("คงเหลือ {0} ชม. {1} นาที", new object[] { h, m }),
                        RanItemColors.AddAbility);
                }
            }
            // The description is followed by any bus or friend card usage notes and then a blank
            // spacer; the spacer appears only when there is a description.
            bool haveText = !string.IsNullOrEmpty(item.Description);
            if (haveText) AppendText(item.Description, gold);
            if (item.IsBusTicket)
                AppendText(Tr.T("วิธีใช้: คุยกับ NPC ป้ายรถเมล์ แล้วเลือกจุดหมาย บัตรจะถูกใช้ตอนขึ้นรถ"),
                               RanItemColors.AddAbility);
            if (item.IsFriendCard)
                AppendText(Tr.T("วิธีใช้: เปิดหน้าต่างเพื่อน แตะชื่อเพื่อนที่ออนไลน์ แล้วเลือก \"ไปหาเพื่อน\""),
                               RanItemColors.AddAbility);
            if (haveText) AppendText(string.Empty, gold);
            // Trade cells are gold when allowed and muted when not.
            Color off = Ep1Theme.Muted;
            bool sale = (item.TradeFlags & TradeSale) != 0;
            bool offerable = (item.TradeFlags & TradeThrow) != 0;
            bool exchange = (item.TradeFlags & TradeExchange) != 0;
            bool locker = item.CanLocker;
            bool club = item.CanClubLocker;
            bool junk = item.IsGarbage;

            // A disguised piece also carries the restrictions of the item it takes the look of.
            var disguise = owned.DisguiseMid > 0
                ? RanItemTable.Get(owned.DisguiseMid, owned.DisguiseSid) : null;
            // A disguise can only turn permissions off, never on.
            if (disguise != null)
            {
                if ((disguise.TradeFlags & TradeSale) == 0) sale = false;
                if ((disguise.TradeFlags & TradeExchange) == 0) exchange = false;
                if (!disguise.CanLocker) locker = false;
                if (!disguise.CanClubLocker) club = false;
                if ((disguise.TradeFlags & TradeThrow) == 0) offerable = false;
            }

            var cells = new List<(string Text, Color Colour)>
            {
                (RanGameWord.Get("ITEM_INFO_TRADE", 0), sale ? gold : off),
                (RanGameWord.Get("ITEM_INFO_TRADE", 1), offerable ? gold : off),
                (RanGameWord.Get("ITEM_INFO_TRADE", 3), exchange ? gold : off),
                (RanGameWord.Get("ITEM_INFO_TRADE", 2), locker ? gold : off),
                (RanGameWord.Get("ITEM_INFO_TRADE_EX", 0), club ? gold : off),
                (RanGameWord.Get("ITEM_INFO_TRADE", 4), junk ? gold : off)
            };
            // Gear adds its reform count (red once the limit is reached) and RV-card suitability.
            if (item.TypeId == TypeSuit)
            {
                // A reform count shows for gear that allows rebuilding and has a random option
                // name longer than three characters. A MaxItemReform of zero shows the second
                // extra word instead of a count. Otherwise it reads used/max, red once used
                // reaches max, such as 3/3.
                bool hasRform = item.UseRebuild && item.RandomOptName != null
                                && item.RandomOptName.Length > 3;
                if (hasRform && item.MaxItemReform == 0)
                    cells.Add((RanGameWord.Get("ITEM_INFO_EXTRA_INFO", 0) + "("
                               + RanGameWord.Get("ITEM_INFO_EXTRA_INFO", 1) + ")", RanItemColors.Default));
                else if (hasRform)
                    cells.Add((RanGameWord.Get("ITEM_INFO_EXTRA_INFO", 0) + "("
                               + owned.ReformUseCount + "/" + item.MaxItemReform + ")",
                               owned.ReformUseCount >= item.MaxItemReform ? RanItemColors.ReqWrong
                                                                          : RanItemColors.AddAbility));
                else
                    cells.Add((RanGameWord.Get("ITEM_INFO_EXTRA_INFO", 0), off));
                cells.Add((RanGameWord.Get("ITEM_INFO_EXTRA_INFO", 2), item.UseRvCard ? gold : off));
            }
            // Cells are packed three per row and joined by slashes: the eight cells of a gear item
            // fill rows of 3, 3 and 2.
            int line = -1;
            for (int i = 0; i < cells.Count; i++)
            {
                if (i % 3 == 0) line = AppendText(string.Empty, gold);
                else AddString(line, "/", gold);
                AddString(line, cells[i].Text, cells[i].Colour);
            }
        }

        /// <summary>
        /// The granted stats: addons summed by type (plus the copy's random attack, defence and
        /// hit options), the special rate, experience multiplier, special volume and resistances.
        /// </summary>
        void AppendLabel3(RanItemTable.Item item, GameSession.OwnedItem owned = default)
        {
            Color ok = RanItemColors.AddAbility;
            var values = new Dictionary<int, float>();
            // Addons of the same type are summed, and type 0 entries are ignored.
            foreach (RanItemTable.Item.Addon addon in item.Addons)
                if (addon.Type != 0)
                {
                    values.TryGetValue(addon.Type, out float had);
                    values[addon.Type] = had + addon.Value;
                }
            // With random options, the option values of types 5, 6 and 7 are added to the totals
            // of the same keys, truncated to whole numbers. Key 16 is replaced outright by
            // GetMaDamageBase whenever it already exists or that value is non-zero.
            if (RanItemCustom.HasRandomOptions(owned))
            {
                float optAtk = RanItemCustom.GetOptValue(owned, 5);
                float optDef = RanItemCustom.GetOptValue(owned, 6);
                float optHp = RanItemCustom.GetOptValue(owned, 7);
                if (optAtk != 0) { values.TryGetValue(5, out float had); values[5] = had + (int)optAtk; }
                if (optDef != 0) { values.TryGetValue(6, out float had); values[6] = had + (int)optDef; }
                if (optHp != 0) { values.TryGetValue(7, out float had); values[7] = had + (int)optHp; }
                int optMaUnique = RanItemCustom.GetMaDamageBase(owned, item);
                if (values.ContainsKey(16) || optMaUnique != 0)
                    values[16] = optMaUnique;
            }
            // Types are printed in ascending order from 1 up to the length of AddonValueIsInteger.
            // Zero totals and any type outside that range give no row.
            for (int type = 1; type < RanItemTable.AddonValueIsInteger.Length; type++)
            {
                if (!values.TryGetValue(type, out float value) || value == 0f) continue;
                int row = AppendText(RanGameWord.Get("ITEM_ADDON_INFO", type) + " :", ok);
                AddString(row, FormatAddon(type, value), ok);
            }
            // The value is scaled by ItemVar for its type, except for pet food and vehicle oil,
            // then formatted by CutZero with 2, plus a percent sign for percent types.
            if (item.SpecialRate != null && item.SpecialRate.Value != 0f)
            {
                int type = item.SpecialRate.Type;
                // Pet food and vehicle oil keep the raw value; everything else is scaled.
                float specialVal = item.SpecialRate.Value;
                if (item.TypeId != TypePetFood && item.TypeId != TypeVehicleOil)
                    specialVal *= RanItemScales.ItemVar(type);
                string body = RanTextFormat.CutZero(specialVal, 2);
                if (RanItemScales.ItemVarIsPercent(type)) body += "%";
                int row = AppendText(RanGameWord.Get("ITEM_ADVANCED_INFO_SPECIAL_ADD", type) + " :", ok);
                AddString(row, body, ok);
            }
            // A multiplier of 1 shows nothing; 1.5 shows +50%.
            if (item.ExpMultiple != 1f)
            {
                int row = AppendText(RanGameWord.Get("ITEM_ADVANCED_INFO_SPECIAL_EX", 0) + " :", ok);
                AddString(row, "+" + RanTextFormat.CutZero(item.ExpMultiple * 100f - 100f, 2) + "%",
                          ok);
            }
            // Special volume is printed through CutZero with 4 and without the scaling applied to
            // the special rate.
            if (item.SpecialVolume != null && item.SpecialVolume.Value != 0f)
            {
                int type = item.SpecialVolume.Type;
                int row = AppendText(RanGameWord.Get("ITEM_ADVANCED_INFO_SPECIAL_ADD_VOL", type) + " :", ok);
                AddString(row, RanTextFormat.CutZero(item.SpecialVolume.Value, 4), ok);
            }

            // Grade resistance bonuses are looked up per element with indices 3 to 7. The block
            // appears when the item has resistances or the copy gains any, and AppendResist skips
            // elements that are zero on both counts.
            RanItemLevel.Info grade = RanItemLevel.Get(item.Level);
            int resistExtraFire = RanItemCustom.GetGradeResist(owned, 3, grade);
            int resistExtraIce = RanItemCustom.GetGradeResist(owned, 4, grade);
            int resistExtraElectric = RanItemCustom.GetGradeResist(owned, 5, grade);
            int resistExtraPoison = RanItemCustom.GetGradeResist(owned, 6, grade);
            int resistExtraSpirit = RanItemCustom.GetGradeResist(owned, 7, grade);
            if (item.HasResist || resistExtraFire != 0 || resistExtraIce != 0 || resistExtraElectric != 0
                || resistExtraPoison != 0 || resistExtraSpirit != 0)
            {
                AppendText(RanGameWord.Get("CHARACTER_RESI_STATIC", 0) + " :", ok);
                AppendResist(1, item.ResistFire, resistExtraFire, ok);
                AppendResist(2, item.ResistIce, resistExtraIce, ok);
                AppendResist(3, item.ResistElectric, resistExtraElectric, ok);
                AppendResist(4, item.ResistPoison, resistExtraPoison, ok);
                AppendResist(5, item.ResistSpirit, resistExtraSpirit, ok);
            }
        }

        /// <summary>
        /// One element row: the raw figure and its grade bonus, nothing for an element the item
        /// neither has nor gains.
        /// </summary>
        void AppendResist(int wordIndex, int value, int graded, Color colour)
        {
            if (value == 0 && graded == 0) return;
            // Example: fire 10 with a grade bonus of 2 reads 10(+2), the bonus in the grade
            // colour.
            int row = AppendText("  " + RanGameWord.Get("CHARACTER_RESI_STATIC", wordIndex) + " :" + value, colour);
            if (graded != 0) AddString(row, Signed(graded), RanItemColors.Inchant2);
        }

        /// <summary>
        /// Integer stats whole, the others with trailing zeros cut; positive values get a "+".
        /// </summary>
        static string FormatAddon(int type, float value)
        {
            // Integer types are rounded to a whole number: 2.6 gives +3, 0.4 gives 0 without a
            // sign, and -1.4 gives -1.
            if (type < RanItemTable.AddonValueIsInteger.Length && RanItemTable.AddonValueIsInteger[type])
            {
                int whole = Mathf.RoundToInt(value);
                return whole <= 0 ? whole.ToString() : "+" + whole;
            }
            // Other types keep the CutZero form with 4 and get a plus only when positive.
            string number = RanTextFormat.CutZero(value, 4);
            return value > 0f ? "+" + number : number;
        }

        /// <summary>
        /// The state blow the item deals (one text per blow type, picked by which of its two
        /// magnitudes are present) and the skill attached to it with its chance.
        /// </summary>
        void AppendLabel4(RanItemTable.Item item)
        {
            // Looks up the game text by key and fills its placeholders with the arguments.
            string Fmt(string key, params object[] args)
                => RanTextFormat.Boost(RanGameText.Get(key), args);
            Color ok = RanItemColors.ElementalAbility;
            RanItemTable.Item.Blow blow = item.StateBlow;
            if (blow != null && blow.Type != 0)
            {
                // Both amounts are scaled per blow type and made non-negative; which of them are
                // non-zero chooses the text variant.
                float var1 = Mathf.Abs(blow.Var1 * RanItemScales.BlowVar1(blow.Type));
                float var2 = Mathf.Abs(blow.Var2 * RanItemScales.BlowVar2(blow.Type));
                float rate = blow.Rate, life = blow.Life;
                bool v1 = var1 != 0f, v2 = var2 != 0f, both = v1 && v2;
                // Numb, stone, frozen and mad use a full text when both amounts are present and a
                // variant for either alone. Burn, poison and curse use one text and prefer the
                // second amount; curse with neither falls back to a rate-only text. Stun shows
                // only rate and duration. When no text results, no rows are added.
                string at = blow.Type switch
                {
                    BlowNumb => both ? Fmt("DES_STATE_BLOW_NUMB", rate, life, var1, var2)
                                : v1 ? Fmt("DES_STATE_BLOW_NUMB_1", rate, life, var1)
                                : v2 ? Fmt("DES_STATE_BLOW_NUMB_2", rate, life, var2) : null,
                    BlowStun => Fmt("DES_STATE_BLOW_STUN", rate, life),
                    BlowStone => both ? Fmt("DES_STATE_BLOW_STONE", rate, life, var1, var2)
                                : v1 ? Fmt("DES_STATE_BLOW_STONE_1", rate, life, var1)
                                : v2 ? Fmt("DES_STATE_BLOW_STONE_2", rate, life, var2) : null,
                    BlowBurn => v2 ? Fmt("DES_STATE_BLOW_BURN", rate, life, var2)
                                : v1 ? Fmt("DES_STATE_BLOW_BURN", rate, life, var1) : null,
                    BlowFrozen => both ? Fmt("DES_STATE_BLOW_FROZEN", rate, life, var1, var2)
                                : v1 ? Fmt("DES_STATE_BLOW_FROZEN_1", rate, life, var1)
                                : v2 ? Fmt("DES_STATE_BLOW_FROZEN_2", rate, life, var2) : null,
                    BlowMad => both ? Fmt("DES_STATE_BLOW_MAD", rate, life, var1, var2)
                                : v1 ? Fmt("DES_STATE_BLOW_MAD_1", rate, life, var1)
                                : v2 ? Fmt("DES_STATE_BLOW_MAD_2", rate, life, var2) : null,
                    BlowPoison => v2 ? Fmt("DES_STATE_BLOW_POISON", rate, life, var2)
                                : v1 ? Fmt("DES_STATE_BLOW_POISON", rate, life, var1) : null,
                    BlowCurse => v2 ? Fmt("DES_STATE_BLOW_CURSE", rate, life, var2)
                                : v1 ? Fmt("DES_STATE_BLOW_CURSE", rate, life, var1)
                                : Fmt("DES_STATE_BLOW_CURSE_1", rate),
                    _ => null
                };
                if (!string.IsNullOrEmpty(at))
                {
                    AppendText(string.Empty, ok);  // blank line: these read as their own effect block
                    // Windows line breaks in the game text are flattened to spaces so the effect
                    // stays on one row.
                    AppendText(at.Replace("\r\n", " "), ok);
                }
            }
            // 65535 means no attached skill.
            if (item.SkillMainId != 65535 && item.SkillTarget >= 0 && item.SkillTarget <= 3)
            {
                // Only targets 0 to 3 have link text, and an unknown skill adds nothing. The occur
                // rate is shown as a rounded percentage, so 0.25 gives 25.
                RanSkillTable.Skill attach = RanSkillTable.Get(item.SkillMainId, item.SkillSubId);
                if (attach != null)
                {
                    string body = RanGameText.Get("ITEM_SKILL_LINK_INFO", item.SkillTarget);
                    AppendText(RanTextFormat.Boost(body, new object[] { Mathf.RoundToInt(item.SkillOccurRate * 100), attach.Name }),
                               SkillLinkColour);
                }
            }
        }

        /// <summary>
        /// A box's contents: a caption saying how many entries it holds and how they are given
        /// out, then a hint row after which Draw places the icon grid.
        /// </summary>
        void AppendBoxContents(RanItemTable.Item item)
        {
            string caption;
            // Types 12 and 87 read the fixed Box list, each with its own caption; type 22 reads
            // RandomBox. Every other type adds nothing.
            if (item.TypeId == 12 || item.TypeId == 87)
            {
                // An empty or missing list adds no rows and no grid.
                if (item.Box == null || item.Box.Length == 0) return;
                foreach (RanItemTable.Item.BoxEntry entry in item.Box)
                    pendingBox.Add((entry.MainId, entry.SubId, entry.Count));
                caption = item.TypeId == 12
                    ? Tr.F("ของในกล่อง - เปิดแล้วได้ทั้งหมด {0} รายการ", new object[] { pendingBox.Count })
                    : Tr.F("ของในกล่อง - เลือกรับได้ 1 จาก {0} รายการ", new object[] { pendingBox.Count });
            }
            else if (item.TypeId == 22)
            {
                // An empty random list on main id 2000 gets a loading row; the list arrives
                // through RanWebBoxCatalog.InfoReceived, and OnWebBoxInfo refills the column.
                if (item.RandomBox == null || item.RandomBox.Length == 0)
                {
                    // Web-catalogued boxes get their list later (see OnWebBoxInfo).
                    if (item.MainId == 2000)
                        AppendText(Tr.T("ของในกล่อง: กำลังโหลดรายการ..."), CaptionDim);
                    return;
                }
                foreach (RanItemTable.Item.RandomBoxEntry entry in item.RandomBox)
                    pendingBox.Add((entry.MainId, entry.SubId, entry.Count));
                // With more than one draw the caption names DrawCount as well as the entry count.
                caption = item.DrawCount > 1
                    ? Tr.F("ของในกล่อง - สุ่มได้ {0} ครั้ง จาก {1} รายการ", new object[] { item.DrawCount, pendingBox.Count })
                    : Tr.F("ของในกล่อง - สุ่มได้ 1 จาก {0} รายการ", new object[] { pendingBox.Count });
            }
            else
            {
                return;
            }
            // A blank spacer, the gold caption, then the hint row whose index tells DrawBoxGrid
            // where the grid goes.
            rows.Add(string.Empty);
            rows.Add(Span(caption, RanDraggableWindow.GoldText));
            pendingBoxRow = AppendText(Tr.T("แตะรูปเพื่อดูรายละเอียดไอเทม"), CaptionDim);
        }

        // The box contents as a grid of item icons with counts, right after the hint row.
        void DrawBoxGrid(Column column)
        {
            // The grid shows only when the column has entries and its anchor row is among the row
            // Texts.
            bool show = column.BoxItems.Count > 0 && column.BoxAfterRow >= 0
                        && column.BoxAfterRow < column.RowTexts.Count;
            if (!show)
            {
                if (column.BoxGrid != null) column.BoxGrid.gameObject.SetActive(false);
                return;
            }
            // Created once per column as a child of the list content: seven fixed columns of
            // 30-unit cells with 3-unit spacing.
            if (column.BoxGrid == null)
            {
                var gridObject = new GameObject("BoxContents", typeof(RectTransform));
                gridObject.transform.SetParent(column.Content, false);
                column.BoxGrid = gridObject.GetComponent<RectTransform>();
                var grid = gridObject.AddComponent<GridLayoutGroup>();
                grid.cellSize = new Vector2(30 * Scale, 30 * Scale);
                grid.spacing = new Vector2(3 * Scale, 3 * Scale);
                grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
                grid.constraintCount = 7;
                grid.startCorner = GridLayoutGroup.Corner.UpperLeft;
                grid.childAlignment = TextAnchor.UpperLeft;
            }
            // Cells are only added here, never destroyed, so the pool grows to the largest box
            // this column has shown; surplus cells are hidden below.
            while (column.BoxIcons.Count < column.BoxItems.Count)
            {
                var cellObject = new GameObject("Cell", typeof(RectTransform), typeof(Image));
                cellObject.transform.SetParent(column.BoxGrid, false);
                Image cellBack = cellObject.GetComponent<Image>();
                cellBack.sprite = RanUiAtlas.SpriteFor("ITEM_IMAGE_BACK0");
                if (cellBack.sprite == null) cellBack.color = new Color(0f, 0f, 0f, 0.5f);
                cellBack.raycastTarget = false;
                var artObject = new GameObject("Art", typeof(RectTransform), typeof(Image));
                artObject.transform.SetParent(cellObject.transform, false);
                RectTransform artRect = artObject.GetComponent<RectTransform>();
                artRect.anchorMin = Vector2.zero;
                artRect.anchorMax = Vector2.one;
                artRect.offsetMin = new Vector2(2 * Scale, 2 * Scale);
                artRect.offsetMax = new Vector2(-2 * Scale, -2 * Scale);
                Image art = artObject.GetComponent<Image>();
                art.preserveAspect = true;
                var countObject = new GameObject("Count", typeof(RectTransform), typeof(Text));
                countObject.transform.SetParent(cellObject.transform, false);
                RectTransform countRect = countObject.GetComponent<RectTransform>();
                countRect.anchorMin = Vector2.zero;
                countRect.anchorMax = Vector2.one;
                countRect.offsetMin = new Vector2(1 * Scale, 0f);
                countRect.offsetMax = new Vector2(-2 * Scale, 0f);
                Text countText = countObject.GetComponent<Text>();
                countText.font = Font;
                countText.alignment = TextAnchor.LowerRight;
                countText.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(9 * Scale));
                countText.color = Color.white;
                countText.raycastTarget = false;
                countObject.AddComponent<UnityEngine.UI.Outline>().effectColor = new Color(0f, 0f, 0f, 0.9f);
                column.BoxIcons.Add(art);
                column.BoxCounts.Add(countText);
            }
            for (int i = 0; i < column.BoxIcons.Count; i++)
            {
                bool used = i < column.BoxItems.Count;
                Image icon = column.BoxIcons[i];
                // Toggling the cell, the icon's parent, hides its background and count along with
                // the icon.
                icon.transform.parent.gameObject.SetActive(used);
                if (!used)
                {
                    // Hidden cells are cleared from RanItemPeek; shown cells are registered with
                    // their ids below.
                    RanItemPeek.Clear(icon);
                    continue;
                }
                (int mid, int sid, int count) = column.BoxItems[i];
                RanItemTable.Item boxed = RanItemTable.Get(mid, sid);
                // Unknown ids fall back to the table's unknown icon, and a null sprite disables
                // the Image. A count of one is left blank, while 5 shows as 5.
                icon.sprite = boxed?.Icon ?? RanItemTable.UnknownIcon;
                icon.enabled = icon.sprite != null;
                column.BoxCounts[i].text = count > 1 ? count.ToString(CultureInfo.InvariantCulture) : string.Empty;
                RanItemPeek.Set(icon, mid, sid);
            }
            column.BoxGrid.gameObject.SetActive(true);
            // Moving the grid to the end first means the hint row's index does not count the grid;
            // one past that index then puts the grid directly under the hint row, among the row
            // Texts.
            column.BoxGrid.SetAsLastSibling();
            int after = column.RowTexts[column.BoxAfterRow].transform.GetSiblingIndex() + 1;
            column.BoxGrid.SetSiblingIndex(after);
        }

        /// <summary>
        /// Copies the shared rows into the column's pooled Text rows. A row is created only when
        /// the column has fewer than needed, and the surplus is hidden, so a shorter block reuses
        /// the same objects. Then it places the box grid and scrolls the list back to the top.
        /// </summary>
        void Draw(Column column)
        {
            for (int i = 0; i < rows.Count; i++)
            {
                if (i >= column.RowTexts.Count) column.RowTexts.Add(MakeRow(column.Content));
                Text line = column.RowTexts[i];
                line.text = rows[i];
                line.gameObject.SetActive(true);
            }
            for (int i = rows.Count; i < column.RowTexts.Count; i++)
                column.RowTexts[i].gameObject.SetActive(false);
            DrawBoxGrid(column);
            column.Content.anchoredPosition = Vector2.zero;
        }

        /// <summary>
        /// Each row is rich text that wraps across and overflows downward, so a long line takes
        /// more height in the vertical layout.
        /// </summary>
        Text MakeRow(RectTransform content)
        {
            var lineObject = new GameObject("Line", typeof(RectTransform), typeof(Text));
            lineObject.transform.SetParent(content, false);
            Text text = lineObject.GetComponent<Text>();
            text.font = Font;
            text.alignment = TextAnchor.UpperLeft;
            text.color = RanItemColors.Default;
            text.raycastTarget = false;
            text.supportRichText = true;
            text.horizontalOverflow = HorizontalWrapMode.Wrap;
            text.verticalOverflow = VerticalWrapMode.Overflow;
            text.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(10 * Scale));
            // A minimum height of 0.7 times the font size keeps empty spacer rows as visible gaps:
            // 7 units for a 10-point font.
            lineObject.AddComponent<LayoutElement>().minHeight = text.fontSize * 0.7f;
            return text;
        }

        /// <summary>
        /// Per-column state: the pieces BuildColumn creates, the copy last filled in (read by the
        /// icon click), pooled row Texts and grid cells that only grow, and the box entries with
        /// the row index the grid follows.
        /// </summary>
        sealed class Column
        {
            public RectTransform Root;
            public Image Icon;
            public Text Caption;
            public Text Name;
            public GameSession.OwnedItem Owned;
            public RectTransform Content;
            public RectTransform Lines;
            public float ListTop;
            public RectTransform BoxGrid;
            public readonly List<Text> RowTexts = new List<Text>();
            public readonly List<Image> BoxIcons = new List<Image>();
            public readonly List<Text> BoxCounts = new List<Text>();
            public readonly List<(int MainId, int SubId, int Count)> BoxItems = new List<(int MainId, int SubId, int Count)>();
            /// <summary>
            /// -1 means no grid for this column.
            /// </summary>
            public int BoxAfterRow = -1;
        }

        /// <summary>
        /// One button offered to a docking host: its caption, a callback that fires the real
        /// button's handler, and whether it is the drop button, whichever of drop, sell or destroy
        /// that currently means.
        /// </summary>
        public struct DockAction
        {
            public string Label;
            public System.Action Press;
            public bool Danger;
        }
    }
}
