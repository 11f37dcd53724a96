/*
 * Gathers HUD sprites and skinning in one place. Many properties forward to Ep1Theme. Others go
 * through Load, which reads Resources/UI/Hud by name and caches the result. Themed prefers an
 * Ep1Theme HUD icon and falls back to Load. The Skin* helpers wrap Ep1Theme skinning and return
 * false without doing anything when the image is null.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
namespace RanUnityClient.UI.Hud
{
    public static class RanHudSkin
    {
        public static Sprite Button { get => Ep1Theme.HudDiamond; }
        public static Sprite RectButton { get => Ep1Theme.Stone; }
        public static Sprite WindowButton { get => Ep1Theme.Button(Ep1Theme.Kind.Secondary); }
        public static Sprite WindowButtonOn { get => Ep1Theme.Button(Ep1Theme.Kind.Primary); }
        public static Sprite WindowFrame { get => Ep1Theme.Frame; }
        public static Sprite WindowTitle { get => Ep1Theme.Title; }
        public static Sprite CloseButton { get => Ep1Theme.Close; }
        /// <summary>
        /// Leaves the image untouched and returns false if either argument is null. The multiplier
        /// is floored at 0.01, so 0 or a negative value becomes 0.01, and the colour is reset to
        /// white.
        /// </summary>
        public static bool Skin(Image image, Sprite sprite, float multiplier)
        {
            if (image == null || sprite == null) return false;
            image.sprite = sprite; image.type = Image.Type.Sliced;
            image.pixelsPerUnitMultiplier = Mathf.Max(0.01f, multiplier); image.color = Color.white;
            return true;
        }
        public static bool SkinFrame(Image image, float multiplier = 0.8f)
        {
            if (image == null) return false; Ep1Theme.SkinFrame(image, multiplier, 1f); return true;
        }
        public static bool SkinTitle(Image image, float barHeight)
        {
            if (image == null) return false; Ep1Theme.SkinTitle(image, barHeight); return true;
        }
        public static bool SkinButton(Image image, bool on = false, float multiplier = 0.55f)
        {
            // on selects the Primary kind and off selects Secondary.
            if (image == null) return false; Ep1Theme.SkinButton(image, on ? Ep1Theme.Kind.Primary : Ep1Theme.Kind.Secondary, true); return true;
        }
        public static bool SkinTab(Image image, bool on)
        {
            if (image == null) return false; Ep1Theme.SkinTab(image, on); return true;
        }
        public static bool SkinClose(Image image)
        {
            if (image == null) return false; Ep1Theme.SkinClose(image); return true;
        }
        public static Sprite AttackButton { get => Ep1Theme.HudDiamondActive; }
        public static Sprite JoystickBase { get => Load("joy_base"); }
        public static Sprite JoystickKnob { get => Load("joy_knob"); }
        public static Sprite Plate { get => Ep1Theme.HudPlate; }
        public static Sprite PlateFlat { get => Ep1Theme.PlateFlat; }
        public static Sprite CircleMask { get => Load("circle_mask"); }
        public static Sprite Swirl => Themed("skill", "ico_swirl");
        public static Sprite Bolt => Themed("pot_hp", "ico_bolt");
        public static Sprite Star => Themed("attack", "ico_star");
        public static Sprite Grid => Themed("grid", "ico_grid");
        public static Sprite UpDown { get => Load("ico_updown"); }
        public static Sprite Walk { get => Load("ico_walk"); }
        public static Sprite Run { get => Load("ico_run"); }
        public static Sprite Target => Themed("target", "ico_target");
        public static Sprite Card => Themed("card", "ico_card");
        /// <summary>
        /// Slot 1 gives pot_mp, slot 2 gives pot_sp, and any other value, including 0 or a negative
        /// one, gives pot_hp. There is no Load fallback here, unlike Themed.
        /// </summary>
        public static Sprite Potion(int slot) => Ep1Theme.HudIcon(slot == 1 ? "pot_mp" : slot == 2 ? "pot_sp" : "pot_hp");
        static Sprite Themed(string themeKey, string fallback) { var a = Ep1Theme.HudIcon(themeKey); return a != null ? a : Load(fallback); }
        public static Sprite Pickup { get => Load("ico_pickup"); }
        public static Sprite Arrow { get => Load("ico_arrow"); }

        /// <summary>
        /// Keyed by name and never cleared. A null result is stored too, so a missing sprite warns
        /// once and is not looked up again.
        /// </summary>
        static readonly Dictionary<string, Sprite> Cache = new();
        public static Sprite Load(string name)
        {
            if (Cache.TryGetValue(name, out var s)) return s;
            // Resources is tried first, then BladeGlyphs. The warning fires only when both come
            // back empty.
            s = Resources.Load<Sprite>("UI/Hud/" + name);
            if (s == null) s = BladeGlyphs.Get(name);
            if (s == null) Debug.LogWarning("[RanHudSkin] Resources/UI/Hud/" + name + ".png missing or not imported as a Sprite - run Tools/make_hud_sprites.py, then let Unity re-import Assets/Resources/UI/Hud.");
            Cache[name] = s;
            return s;
        }
    }
}
