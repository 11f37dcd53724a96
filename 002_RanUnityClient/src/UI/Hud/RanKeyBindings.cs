/*
 * Maps each HUD action to a keyboard key, stores rebinds in PlayerPrefs under "Ran_Key_" plus the
 * action name, and answers whether an action's key went down this frame. Get reads a binding once,
 * falls back to Default, and caches it; Set and ResetAll write both the cache and PlayerPrefs.
 * Rows sets the order that ResetAll, ConflictOf and ClearMovementConflicts walk. Outside classic
 * control mode, WASD and arrow keys are kept for movement, so they are refused as bindings. Digit
 * and numpad bindings can also be muted by an option or by holding Alt.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using System;
using System.Collections.Generic;
using RanUnityClient.World;

namespace RanUnityClient.UI.Hud
{
    public static class RanKeyBindings {
        /// <summary>
        /// Saved bindings are keyed by the action's name, not its number. SkillTabAction still
        /// relies on SkillTab0 through SkillTab3 staying next to each other.
        /// </summary>
        public enum Action {
            Skill0, Skill1, Skill2, Skill3, Skill4, Skill5, Skill6, Skill7, Skill8, Skill9,
            SkillTab0, SkillTab1, SkillTab2, SkillTab3,
            Potion0, Potion1, Potion2,
            Inventory, Status, Skills, Party, Quest, Club, Friend, Minimap, LargeMap, ItemMall,
            Pet, Vehicle, Mail, Emote,
            Menu,
            PickUp,
            RunToggle,
            Cancel,
            SkillTab4, SkillTab5,
            PeaceToggle
        }

        const string PrefPrefix = "Ran_Key_";
        const string PrefNumberKeys = "Ran_Opt_NumberKeys";
        /// <summary>
        /// Filled lazily by Get and overwritten by Set and ResetAll. ClearMovementConflicts changes
        /// only PlayerPrefs and leaves entries already here as they are.
        /// </summary>
        static readonly Dictionary<Action, Key> cache = new Dictionary<Action, Key>();

        /// <summary>
        /// Tabs 0 to 3 are reached by offset from SkillTab0; 4 and above map to the two later
        /// members. For example, t = 2 gives SkillTab2, t = 4 gives SkillTab4, and t = 7 gives
        /// SkillTab5.
        /// </summary>
        public static Action SkillTabAction(int t)
            => t == 4 ? Action.SkillTab4 : t > 4 ? Action.SkillTab5 : (Action)(int)(Action.SkillTab0 + t);

        /// <summary>
        /// Rebuilt on each read, so labels are fetched again every time. Each Action member appears
        /// exactly once, and that order is the display order and the search order of ConflictOf.
        /// </summary>
        public static (Action action, string label, string group)[] Rows {
            get {
                var list = new List<(Action, string, string)> {
                    (Action.Skill0, Tr.T("สกิลช่อง 1"), Tr.T("สกิล")),
                    (Action.Skill1, Tr.T("สกิลช่อง 2"), Tr.T("สกิล")),
                    (Action.Skill2, Tr.T("สกิลช่อง 3"), Tr.T("สกิล")),
                    (Action.Skill3, Tr.T("สกิลช่อง 4"), Tr.T("สกิล")),
                    (Action.Skill4, Tr.T("สกิลช่อง 5"), Tr.T("สกิล")),
                    (Action.Skill5, Tr.T("สกิลช่อง 6"), Tr.T("สกิล")),
                    (Action.Skill6, Tr.T("สกิลช่อง 7"), Tr.T("สกิล")),
                    (Action.Skill7, Tr.T("สกิลช่อง 8"), Tr.T("สกิล")),
                    (Action.Skill8, Tr.T("สกิลช่อง 9"), Tr.T("สกิล")),
                    (Action.Skill9, Tr.T("สกิลช่อง 10"), Tr.T("สกิล")),
                    (Action.SkillTab0, Tr.T("หน้าสกิล 1"), Tr.T("สกิล")),
                    (Action.SkillTab1, Tr.T("หน้าสกิล 2"), Tr.T("สกิล")),
                    (Action.SkillTab2, Tr.T("หน้าสกิล 3"), Tr.T("สกิล")),
                    (Action.SkillTab3, Tr.T("หน้าสกิล 4"), Tr.T("สกิล")),
                    (Action.SkillTab4, Tr.Pick("หน้าสกิล 5", "Skill page 5"), Tr.T("สกิล")),
                    (Action.SkillTab5, Tr.Pick("หน้าสกิล 6", "Skill page 6"), Tr.T("สกิล")),
                    (Action.Potion0, Tr.T("กินยา HP"), Tr.T("ของใช้")),
                    (Action.Potion1, Tr.T("กินยา MP"), Tr.T("ของใช้")),
                    (Action.Potion2, Tr.T("กินยา SP"), Tr.T("ของใช้")),
                    (Action.PickUp, Tr.T("เก็บของที่พื้น"), Tr.T("ของใช้")),
                };
                list.Add((Action.Inventory, Tr.T("กระเป๋า"), Tr.T("หน้าต่าง")));
                list.Add((Action.Status, Tr.T("สถานะตัวละคร"), Tr.T("หน้าต่าง")));
                list.Add((Action.Skills, Tr.T("หน้าต่างสกิล"), Tr.T("หน้าต่าง")));
                list.Add((Action.Party, Tr.T("ปาร์ตี้"), Tr.T("หน้าต่าง")));
                list.Add((Action.Quest, Tr.T("เควส"), Tr.T("หน้าต่าง")));
                list.Add((Action.Club, Tr.T("คลับ"), Tr.T("หน้าต่าง")));
                list.Add((Action.Friend, Tr.T("เพื่อน"), Tr.T("หน้าต่าง")));
                list.Add((Action.Minimap, Tr.T("มินิแมพ"), Tr.T("หน้าต่าง")));
                list.Add((Action.LargeMap, Tr.T("แผนที่ใหญ่"), Tr.T("หน้าต่าง")));
                list.Add((Action.ItemMall, Tr.T("ไอเทมมอลล์"), Tr.T("หน้าต่าง")));
                list.Add((Action.Pet, Tr.T("สัตว์เลี้ยง"), Tr.T("หน้าต่าง")));
                list.Add((Action.Vehicle, Tr.T("ยานพาหนะ"), Tr.T("หน้าต่าง")));
                list.Add((Action.Mail, Tr.T("จดหมาย"), Tr.T("หน้าต่าง")));
                list.Add((Action.Emote, Tr.T("อีโมต"), Tr.T("หน้าต่าง")));
                list.Add((Action.Menu, Tr.T("เมนูรวม"), Tr.T("หน้าต่าง")));
                list.Add((Action.RunToggle, Tr.T("สลับเดิน/วิ่ง"), Tr.T("อื่น ๆ")));
                list.Add((Action.PeaceToggle, Tr.Pick("สลับโหมดสงบ", "Peace mode"), Tr.T("อื่น ๆ")));
                list.Add((Action.Cancel, Tr.T("ยกเลิก / ปิดหน้าต่าง"), Tr.T("อื่น ๆ")));
                return list.ToArray();
            }
        }

        public static Key Default(Action a) {
            return a switch {
                Action.Skill0 => Key.Digit1,
                Action.Skill1 => Key.Digit2,
                Action.Skill2 => Key.Digit3,
                Action.Skill3 => Key.Digit4,
                Action.Skill4 => Key.Digit5,
                Action.Skill5 => Key.Digit6,
                Action.Skill6 => Key.Digit7,
                Action.Skill7 => Key.Digit8,
                Action.Skill8 => Key.Digit9,
                Action.Skill9 => Key.Digit0,
                Action.SkillTab0 => Key.F1,
                Action.SkillTab1 => Key.F2,
                Action.SkillTab2 => Key.F3,
                Action.SkillTab3 => Key.F4,
                Action.SkillTab4 => Key.F5,
                Action.SkillTab5 => Key.F6,
                Action.Potion0 => Key.Q,
                Action.Potion1 => Key.E,
                Action.Potion2 => Key.X,
                Action.PickUp => Key.Space,
                Action.Inventory => Key.I,
                Action.Status => Key.C,
                Action.Skills => Key.K,
                Action.Party => Key.P,
                Action.Quest => Key.T,
                Action.Club => Key.G,
                Action.Friend => Key.F,
                Action.Minimap => Key.M,
                Action.LargeMap => Key.N,
                Action.ItemMall => Key.Backslash,
                Action.Pet => Key.L,
                Action.Vehicle => Key.V,
                Action.Mail => Key.O,
                Action.Emote => Key.J,
                Action.Menu => Key.Backquote,
                Action.RunToggle => Key.R,
                Action.PeaceToggle => Key.Y,
                Action.Cancel => Key.Escape,
                _ => Key.None
            };
        }

        /// <summary>
        /// Returns false for every key while RanControlMode.IsClassic is true, so in classic mode
        /// Set and Get accept WASD and arrows as bindings.
        /// </summary>
        public static bool IsMovementKey(Key key) {
            if (RanControlMode.IsClassic) return false;
            switch (key) {
                case Key.W: case Key.A: case Key.S: case Key.D:
                case Key.UpArrow: case Key.DownArrow: case Key.LeftArrow: case Key.RightArrow:
                    return true;
                default: return false;
            }
        }

        /// <summary>
        /// Tests stored strings against its own fixed key list rather than IsMovementKey, so it
        /// clears them whatever the control mode. Empty and unparsable entries are left alone. It
        /// saves only when at least one entry was deleted and returns the affected actions, in Rows
        /// order.
        /// </summary>
        public static List<Action> ClearMovementConflicts() {
            var cleared = new List<Action>();
            foreach (var (a, _, _) in Rows) {
                var raw = PlayerPrefs.GetString(PrefPrefix + a.ToString(), "");
                if (raw.Length == 0) continue;
                if (Enum.TryParse(raw, out Key k) &&
                    (k == Key.W || k == Key.A || k == Key.S || k == Key.D ||
                     k == Key.UpArrow || k == Key.DownArrow || k == Key.LeftArrow || k == Key.RightArrow)) {
                    PlayerPrefs.DeleteKey(PrefPrefix + a.ToString());
                    cleared.Add(a);
                }
            }
            if (cleared.Count > 0) PlayerPrefs.Save();
            return cleared;
        }

        public static bool NumberKeysEnabled {
            // A missing pref reads as 1, so number keys are enabled until the player turns them
            // off.
            get => PlayerPrefs.GetInt(PrefNumberKeys, 1) != 0;
            // Saved at once, so the choice persists even if the game exits without a later save.
            set { PlayerPrefs.SetInt(PrefNumberKeys, value ? 1 : 0); PlayerPrefs.Save(); }
        }

        public static bool AltHeld() {
            var kb = Keyboard.current;
            return kb != null && (kb.leftAltKey.isPressed || kb.rightAltKey.isPressed);
        }

        public static bool IsNumberKey(Key key) {
            // The range test depends on the Input System's Key enum placing Digit1 through Digit9
            // and then Digit0 in one run, and Numpad0 through Numpad9 in another.
            return (key >= Key.Digit1 && key <= Key.Digit0) ||
                   (key >= Key.Numpad0 && key <= Key.Numpad9);
        }

        /// <summary>
        /// Example: "Ran_Key_Inventory" stored as "B" gives B. Stored as "W" outside classic mode,
        /// or as text that does not parse, it gives the default I. The first result is cached, so
        /// later mode switches or outside pref edits go unseen until Set or ResetAll.
        /// </summary>
        public static Key Get(Action a) {
            if (cache.TryGetValue(a, out var cached)) return cached;
            var s = PlayerPrefs.GetString(PrefPrefix + a.ToString(), string.Empty);
            var k = Default(a);
            if (s.Length > 0 && Enum.TryParse(s, out Key parsed) && !IsMovementKey(parsed)) k = parsed;
            cache[a] = k;
            return k;
        }

        public static void Set(Action a, Key key) {
            // A refused movement key leaves both the cache and the stored pref unchanged, with no
            // signal to the caller. Duplicates are not checked here; ConflictOf does that.
            if (IsMovementKey(key)) return;
            cache[a] = key;
            PlayerPrefs.SetString(PrefPrefix + a.ToString(), key.ToString());
            PlayerPrefs.Save();
        }

        public static void ResetAll() {
            // The cache gets the default directly, so Get needs no fresh PlayerPrefs read after a
            // reset.
            foreach (var row in Rows) {
                PlayerPrefs.DeleteKey(PrefPrefix + row.action.ToString());
                cache[row.action] = Default(row.action);
            }
            PlayerPrefs.Save();
        }

        /// <summary>
        /// Returns the first other action in Rows order bound to the key, or null if none is.
        /// Key.None is skipped first, so any number of unbound actions never clash. Calling Get for
        /// each row also fills the cache.
        /// </summary>
        public static Action? ConflictOf(Action changing, Key key) {
            if (key == Key.None) return null;
            foreach (var (action, _, _) in Rows) {
                if (action == changing) continue;
                if (Get(action) == key) return action;
            }
            return null;
        }

        /// <summary>
        /// Unlisted keys fall back to their enum name in upper case, for example F1 gives "F1" and
        /// Numpad5 gives "NUMPAD5". Key.None and Key.Minus both show "-".
        /// </summary>
        public static string Label(Key key) => key switch {
            Key.None => "-",
            Key.Digit0 => "0", Key.Digit1 => "1", Key.Digit2 => "2", Key.Digit3 => "3", Key.Digit4 => "4",
            Key.Digit5 => "5", Key.Digit6 => "6", Key.Digit7 => "7", Key.Digit8 => "8", Key.Digit9 => "9",
            Key.Space => "SPACE", Key.Escape => "ESC", Key.Backquote => "`", Key.Backslash => "\\",
            Key.Semicolon => ";", Key.Slash => "/", Key.LeftBracket => "[", Key.RightBracket => "]",
            Key.Minus => "-", Key.Equals => "=", Key.Comma => ",", Key.Period => ".", Key.Quote => "'",
            _ => key.ToString().ToUpperInvariant()
        };

        public static string LabelOf(Action a) => Label(Get(a));

        /// <summary>
        /// The checks run in order: no keyboard, an unbound action, number keys turned off, then a
        /// digit pressed with Alt held. The last means Alt plus a digit, numpad included, never
        /// fires a bound action.
        /// </summary>
        public static bool Pressed(Action a) {
            var kb = Keyboard.current;
            if (kb == null) return false;
            var key = Get(a);
            if (key == Key.None) return false;
            if (IsNumberKey(key) && !NumberKeysEnabled) return false;
            if (IsNumberKey(key) && AltHeld()) return false;
            return kb[key] != null && kb[key].wasPressedThisFrame;
        }
    }
}
