/*
 * Holds the nested types and static tables the mobile HUD uses. Chat tab definitions both filter
 * received chat by a type mask and choose the type that plain text is sent as. Small pointer
 * handlers route taps on the chat scrim, peek and panel back into the owning HUD. Layout resolves
 * most mobile positions and sizes by key from RanHudLayout each time a property is read, so layout
 * changes show up on the next read. Fixed pixel geometry for the vitals frame, a colour palette
 * and the Bar helper turn current/max values into a fill or a stretched rect with a caption.
 */
using System;
using RanUnityClient.UI;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    public sealed partial class RanHudMobile : MonoBehaviour
    {
        /// <summary>
        /// Tint for party members' dots, with a separate orange tint for the party master.
        /// </summary>
        static readonly Color PartyDotColor = new(0.68f, 1f, 0.18f);
        static readonly Color PartyMasterDotColor = new(1f, 0.55f, 0.15f);

        /// <summary>
        /// Each entry pairs a Mask of received types with the Send type used for plain text. Masks
        /// overlap: Alliance is in both the club and the alliance masks, so an alliance line
        /// matches both tabs. The system tab sets no Send, so that field keeps its default value,
        /// and the first tab's Mask is RanChatType.No rather than a combination of types.
        /// </summary>
        static readonly ChatTabDef[] ChatTabs =
        {
            new ChatTabDef { Id = "all", Label = "ทั้งหมด", Width = 116f, Mask = RanChatType.No, Send = RanChatType.Normal },
            new ChatTabDef { Id = "area", Label = "ตะโกน", Width = 100f, Mask = RanChatType.ToAll, Send = RanChatType.ToAll },
            new ChatTabDef { Id = "regional", Label = "พื้นที่", Width = 104f, Mask = RanChatType.Area, Send = RanChatType.Area },
            new ChatTabDef { Id = "party", Label = "ปาร์ตี้", Width = 100f, Mask = RanChatType.Party | RanChatType.Master, Send = RanChatType.Party },
            new ChatTabDef { Id = "club", Label = "คลับ", Width = 88f, Mask = RanChatType.Guild | RanChatType.Alliance, Send = RanChatType.Guild },
            new ChatTabDef { Id = "alliance", Label = "พันธมิตร", Width = 120f, Mask = RanChatType.Alliance | RanChatType.Faction, Send = RanChatType.Alliance },
            new ChatTabDef { Id = "whisper", Label = "กระซิบ", Width = 104f, Mask = RanChatType.Private, Send = RanChatType.Private },
            new ChatTabDef { Id = "system", Label = "ระบบ", Width = 88f, Mask = RanChatType.System },
        };

        /// <summary>
        /// Card glyphs take the theme's Warm colour. The three item colours line up one to one with
        /// the three circles in Layout.Items.
        /// </summary>
        static readonly Color CardSlotGlyph = Ep1Theme.Warm;
        /// <summary>
        /// Three entries, one per item slot, so an index from 0 to 2 is valid.
        /// </summary>
        static readonly Color[] ItemSlotColors = { new(1f, 0.42f, 0.38f), new(0.48f, 0.62f, 1f), new(0.52f, 0.94f, 0.55f) };

        /// <summary>
        /// Anchor presets in normalised parent space: (0,1) is the top-left corner, (0.5,0) the
        /// bottom centre, and so on.
        /// </summary>
        static readonly Vector2 TopLeft = new(0f, 1f);
        static readonly Vector2 TopRight = new(1f, 1f);
        static readonly Vector2 BottomLeft = new(0f, 0f);
        static readonly Vector2 BottomRight = new(1f, 0f);
        static readonly Vector2 BottomCentre = new(0.5f, 0f);
        static readonly Vector2 TopCentre = new(0.5f, 1f);

        /// <summary>
        /// Keeps the chat type alongside the text so a stored line can be tested against a tab's
        /// Mask.
        /// </summary>
        struct ChatLine
        {
            public RanUnityClient.UI.Hud.RanChatLineMeta Meta;
            public RanUnityClient.World.RanChatType Type;
            public string Text;
            public RanUnityClient.World.RanChatLang Lang;
            public bool Announce;
        }

        // The AllText tabs double as chat-mode filters. Mask = which received
        // types appear; Send = what plain (unprefixed) text is sent as.
        struct ChatTabDef
        {
            public string Id, Label;
            public float Width;
            /// <summary>
            /// Mask may combine several flags with |, while Send names a single type.
            /// </summary>
            public RanUnityClient.World.RanChatType Mask, Send;
        }

        /// <summary>
        /// Unlike the other two handlers, this one does not check eventData.dragging, so any click
        /// on its object closes chat.
        /// </summary>
        sealed class ChatScrimTap : UnityEngine.MonoBehaviour, UnityEngine.EventSystems.IPointerClickHandler
        {
            /// <summary>
            /// Set by whoever adds the component. While it is null, clicks do nothing.
            /// </summary>
            public RanHudMobile Owner;
            public void OnPointerClick(UnityEngine.EventSystems.PointerEventData eventData) { if (Owner != null) Owner.ShowChat(false); }
        }
        sealed class ChatPeekTap : UnityEngine.MonoBehaviour, UnityEngine.EventSystems.IPointerClickHandler
        {
            public RanHudMobile Owner;
            public void OnPointerClick(UnityEngine.EventSystems.PointerEventData eventData)
            {
                // A drag release is ignored so that scrolling does not reopen chat.
                if (eventData.dragging || Owner == null) return;
                // Recover from a lost collapse transition.
                Owner.ShowChat(true);
                // Compose is switched off after showing, so a peek tap lands on the read-only
                // view.
                Owner.SetChatCompose(false);
            }
        }
        // Taps on the chat panel toggle the compose row. Drags are ignored so a
        // scroll is not mistaken for a tap.
        sealed class ChatPanelTap : UnityEngine.MonoBehaviour, UnityEngine.EventSystems.IPointerClickHandler
        {
            public RanHudMobile Owner;
            public void OnPointerClick(UnityEngine.EventSystems.PointerEventData eventData)
            {
                if (eventData.dragging || Owner == null) return;
                // Whether compose opens or closes is decided by the owner, not by this handler.
                Owner.ToggleChatComposeByTap();
            }
        }
        /// <summary>
        /// Circle values carry the centre in x,y and the diameter in z, as RanHudPanelDock reads
        /// them. None of the properties cache, so every read costs a lookup. Items, Cards and
        /// Skills also allocate a fresh array on each access.
        /// </summary>
        static class Layout
        {
            // Mobile geometry comes from RanHudLayout.
            public const float RefHeight = 845f;
            public static UnityEngine.Vector2 VitalsPos { get { return RanHudLayout.Pos("vitals"); } }
            public static float VitalsWidth => RanHudLayout.Size("vitals").x;
            public static UnityEngine.Vector2 CpRowPos => RanHudLayout.Pos("cpRow");
            public static float VitalRowHeight => RanHudLayout.Size("cpRow").y;
            public static UnityEngine.Vector2 EnergyIconPos => RanHudLayout.Pos("energyIcon");
            public static UnityEngine.Vector2 PetIconPos => RanHudLayout.Pos("petIcon");
            public static UnityEngine.Vector2 LevelPos => RanHudLayout.Pos("level");
            public static float LevelWidth => RanHudLayout.Size("level").x;
            public static UnityEngine.Vector2 PingPos => RanHudLayout.Pos("ping");
            public static UnityEngine.Vector2 FpsPos => RanHudLayout.Pos("fps");
            public static UnityEngine.Vector2 ClockPos => RanHudLayout.Pos("clock");
            public static Vector2 ClockSize => RanHudLayout.Size("clock");
            public static Vector2 CoordPos => RanHudLayout.Pos("coord");
            public static Vector2 CoordSize => RanHudLayout.Size("coord");
            public static Vector2 MinimapPos => RanHudLayout.Pos("minimap");
            public static Vector2 MinimapSize => RanHudLayout.Size("minimap");
            public static Vector2 MenuPos => RanHudLayout.Pos("menu");
            public static Vector2 MenuSize => RanHudLayout.Size("menu");
            public static Vector2 QuestPos => RanHudLayout.Pos("quest");
            public static Vector2 QuestSize => RanHudLayout.Size("quest");
            public static Vector2 BagPos => RanHudLayout.Pos("bag");
            public static Vector2 BagSize => RanHudLayout.Size("bag");

            public static Vector2 QuickPos => RanHudLayout.Pos("quick");
            public static float QuickSize => RanHudLayout.Diameter("quick");
            /// <summary>
            /// ClubPos and SocialSize both read the "pk" entry.
            /// </summary>
            public static Vector2 ClubPos => RanHudLayout.Pos("pk");
            public static Vector2 SocialSize => RanHudLayout.Size("pk");
            public static Vector2 BonusPos => RanHudLayout.Pos("bonus");
            public static Vector2 BonusSize => RanHudLayout.Size("bonus");
            public static Vector2 NoticePos => RanHudLayout.Pos("notice");
            public static Vector2 NoticeSize => RanHudLayout.Size("notice");
            public static Vector2 TargetPos => RanHudLayout.Pos("target");
            public static Vector2 TargetSize => RanHudLayout.Size("target");

            /// <summary>
            /// Index i maps to the key "item" + i. Cards and Skills follow the same scheme, with 3
            /// and 10 entries.
            /// </summary>
            public static Vector3[] Items => new[] { RanHudLayout.Circle("item0"), RanHudLayout.Circle("item1"), RanHudLayout.Circle("item2") };
            public static Vector3[] Cards => new[] { RanHudLayout.Circle("card0"), RanHudLayout.Circle("card1"), RanHudLayout.Circle("card2") };
            public static Vector3[] Skills => new[] { RanHudLayout.Circle("skill0"), RanHudLayout.Circle("skill1"),
                RanHudLayout.Circle("skill2"), RanHudLayout.Circle("skill3"), RanHudLayout.Circle("skill4"), RanHudLayout.Circle("skill5"),
                RanHudLayout.Circle("skill6"), RanHudLayout.Circle("skill7"), RanHudLayout.Circle("skill8"), RanHudLayout.Circle("skill9") };
            public static Vector3 Attack => RanHudLayout.Circle("attack");
            /// <summary>
            /// Layout keys are 1-based: Page(0) reads "page1".
            /// </summary>
            public static Vector3 Page(int index) => RanHudLayout.Circle("page" + (index + 1));
            public static Vector3 ArmSwap => RanHudLayout.Circle("armSwap");
            public static Vector2 AmmoPos => RanHudLayout.Pos("ammo");
            public static Vector2 AmmoSize => RanHudLayout.Size("ammo");

            public static Vector3 Walk => RanHudLayout.Circle("walk");
            public static Vector3 Run => RanHudLayout.Circle("run");
            public static Vector3 Ride => RanHudLayout.Circle("ride");
            public static Vector3 Pickup => RanHudLayout.Circle("pickup");
            public static Vector3 Macro => RanHudLayout.Circle("macro");
            public static Vector3 Auto => RanHudLayout.Circle("auto");

            public static Vector2 ChatBtnPos => RanHudLayout.Pos("chatBtn");
            public static Vector2 ChatBtnSize => RanHudLayout.Size("chatBtn");
            public static Vector2 QuickChatPos => RanHudLayout.Pos("quickChat");
            public static Vector2 QuickChatSize => RanHudLayout.Size("quickChat");
            public static Vector3 TargetBtn => RanHudLayout.Circle("targetBtn");
            public static Vector2 Stick => RanHudLayout.Pos("stick");
            /// <summary>
            /// Half the "stick" diameter; for example, a diameter of 200 gives a radius of 100.
            /// </summary>
            public static float StickRadius => RanHudLayout.Diameter("stick") * 0.5f;

            /// <summary>
            /// ChatRight comes from the x of the chat size entry, while ChatLeft and ChatBottom
            /// come from its position entry.
            /// </summary>
            public static float ChatLeft => RanHudLayout.Pos("chat").x;
            public static float ChatRight => RanHudLayout.Size("chat").x;
            public static float ChatBottom => RanHudLayout.Pos("chat").y;
            public static float ChatHeight => RanHudLayout.Size("chat").y;
            /// <summary>
            /// Fixed chat metrics that are not read from RanHudLayout.
            /// </summary>
            public const float ChatTabHeight = 46f, ChatInputHeight = 48f, ChatPad = 10f, ChatSendWidth = 120f, ChatScrollWidth = 10f,
                ChatTypeWidth = 120f;
        }

        /// <summary>
        /// Phone-metric vitals geometry: the cartouche frame, its bar strips and
        /// the level numeral plate.
        /// </summary>
        static class PcVitals
        {
            // Bar rects are (x, y, width, height) inside the frame.
            public static readonly Vector2 Frame = new(162f, 57f);
            /// <summary>
            /// The four strips are stacked 14 units apart (y = 1, 15, 29, 43) and are each 13 high,
            /// leaving 1 unit between them. The last strip ends at 56, inside the 57-high frame.
            /// </summary>
            public static readonly Vector4 Hp = new(31f, 1f, 130f, 13f);
            public static readonly Vector4 Mp = new(31f, 15f, 130f, 13f);
            public static readonly Vector4 Sp = new(31f, 29f, 130f, 13f);
            public static readonly Vector4 Exp = new(31f, 43f, 130f, 13f);
            // Centre of the level numeral plate.
            public static readonly Vector2 LevelPlate = new(59f, 15f);
        }

        // Bar colours follow Ep1Theme; CP and ping colours are local.
        static class Palette
        {
            /// <summary>
            /// Fill colours are copied from Ep1Theme once, when the type first initialises.
            /// </summary>
            public static readonly Color Hp = Ep1Theme.HpFill;
            public static readonly Color Mp = Ep1Theme.MpFill;
            public static readonly Color Sp = Ep1Theme.SpFill;
            public static readonly Color Exp = Ep1Theme.ExpFill;
            public static readonly Color Cp = new(0.98f, 0.62f, 0.12f);
            public static readonly Color Gold = Ep1Theme.Gold;
            public static readonly Color PingGood = new(0.35f, 0.95f, 0.35f);
            public static readonly Color PingBad = new(1f, 0.45f, 0.3f);
        }

        // A vital bar: either a filled image, or (when Span is set) a rect whose
        // right anchor tracks the current/max fraction.
        sealed class Bar
        {
            /// <summary>
            /// In Span mode this is only enabled or disabled. Otherwise its fillAmount carries the
            /// value.
            /// </summary>
            public Image Fill;
            public Text Value;
            public Color Normal = UnityEngine.Color.white;
            /// <summary>
            /// When set, the caption colour switches to RanGlass.Enemy at or below 30% and back to
            /// Normal above it.
            /// </summary>
            public bool WarnLow;
            public RectTransform Span;   // when set, the value is a 0..1 fraction of this

            /// <summary>
            /// The fraction is current/max clamped to 0..1, and 0 when max is 0 or less. For
            /// example, 45/150 gives 0.3, which counts as low, and 200/150 clamps to 1. In Span
            /// mode only anchorMax.x changes, and fillAmount is left alone.
            /// </summary>
            public void Set(float current, float max, string caption)
            {
                float fraction = max > 0f ? Mathf.Clamp01(current / max) : 0f;
                if (Span != null)
                {
                    // Scale the span's right anchor by the fraction.
                    Span.anchorMax = new Vector2(fraction, Span.anchorMax.y);
                    // Hide the fill when empty so no degenerate quad is drawn.
                    if (Fill != null) Fill.enabled = fraction > 0.001f;
                }
                else if (Fill != null) Fill.fillAmount = fraction;
                if (Value != null)
                {
                    Value.text = caption;
                    // With max at 0 the fraction is 0, but the colour stays Normal, so an unknown
                    // maximum is not painted as danger.
                    if (WarnLow) Value.color = max > 0f && fraction <= 0.3f ? RanGlass.Enemy : Normal;
                }
            }
        }
    }
}
