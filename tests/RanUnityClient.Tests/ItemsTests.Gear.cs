using System.Text.RegularExpressions;
using Xunit;

namespace RanUnityClient.Tests
{
    /// <summary>The cards that act on gear, the locks, rebirth and the costume extender, used from the bag: they come in the
    /// trader's Gear Card Case (bought free, opened into the first free cells, from 23: Data/items 240-248).</summary>
    public sealed partial class ItemsTests
    {
        const string Vest = "Cell23", Gloves = "Cell24", Shift = "Cell25", FreshRoll = "Cell26", Keepsake = "Cell27",
                     GearLock = "Cell28", LockReminder = "Cell29", PrivateLock = "Cell30", Clearer = "Cell31", PinChanger = "Cell32",
                     PinReminder = "Cell33", Rework = "Cell34", SetCharm = "Cell36", SetReshuffle = "Cell37",
                     Rebirth = "Cell38", QuickRebirth = "Cell39", Mask = "Cell40", Extender = "Cell41";
        const string LockWin = "Ep7PersonalLockWindow/Frame/Body/", ReworkWin = "Ep7RandomOptionRebuildWindow/Frame/Body/";

        /// <summary>Buys the good in that cell of Trader Penn's shop (before the bag is opened) and closes the shop.</summary>
        internal static void BuyFromTrader(PlayerDriver p, string cell)
        {
            const string Talk = "RanNpcTalkWindow/Frame/Body", Shop = "RanNpcShopWindow/Frame/Body/";
            if (p.Screen("RanRosterDiag") != null) p.Do("click RanRosterDiag/Panel/Close");
            p.TapUntil("Mob_2000111_crow111", Talk, "Show me your goods");
            p.Do($"click {Talk}/Rows/Content/Row");
            p.Until("RanNpcShopWindow", cell);
            p.Do($"click {Shop}Grid/GridContent/{cell}");
            p.Do($"click {Shop}DetailPane/ActionBtn");
            p.Do("frames 30");
            p.Do($"click {Shop}DetailPane/CloseBtn");
            p.Do("frames 20");
        }

        /// <summary>Uses the item in that cell (its info's first button).</summary>
        static void Use(PlayerDriver p, string cell)
        {
            p.Do("click " + cell);
            p.Do("frames 3");
            p.Do("click DetailBtn0");
            p.Do("frames 10");
        }

        /// <summary>Picks the row of that text in the card's list (a tap picks, a second confirms), once the old rows are gone: a list
        /// shown again (Btn_target, Btn_stamp) keeps them beside the new ones, of the same names, until the end of the frame.</summary>
        static void Choose(PlayerDriver p, string text)
        {
            string rows = p.Until("Ep1ChoiceWindow/Frame/Body/List", s => s.Contains($"text=\"{text}\"") && Regex.Matches(s, "(?m)^\\s*Row0$").Count == 1);
            string row = Regex.Match(rows, $"(Row\\d+)\\s*\\n(?:(?!\\s*Row\\d).*\\n)*?\\s*Text  text=\"{Regex.Escape(text)}\"").Groups[1].Value;
            p.Do("click Ep1ChoiceWindow/Frame/Body/List/Content/" + row);
            p.Do("frames 3");
            p.Do("click Ep1ChoiceWindow/Frame/Body/List/Content/" + row);
            p.Do("frames 10");
        }

        static void Confirm(PlayerDriver p)
        {
            p.Until("RanConfirmDialog", "BodyText");
            p.Do("click RanConfirmDialog/Frame/Body/Buttons/Ok");
        }

        /// <summary>Types the PIN on the numpad (its keys move after each press) and presses OK.</summary>
        static void Pin(PlayerDriver p, string pin)
        {
            foreach (char d in pin)
            {
                string pad = p.Until("NumpadModal", "NumOK");
                p.Do("click " + Regex.Match(pad, $"(Key\\d+)[^\\n]*\\n\\s*Label  text=\"{d}\"").Groups[1].Value);
            }
            p.Do("click NumOK");
            p.Do("frames 10");
        }

        /// <summary>Whether the item info shows a random option (a value added after its name: "Defense :+3").</summary>
        static bool HasOption(string detail) => Regex.IsMatch(detail, ":</color><color=#[0-9A-F]+>\\+\\d");

        static string Notice(PlayerDriver p, string text) => p.Until("RanHudMobile/NoticePill", text);

        [Fact]
        public void GearCards_OptionsDrawnMovedRebuiltAndShown_GearBoundAndLocked_LocksChanged_RebornOnce_CostumeLonger()
        {
            var p = m_game.InWorld("Tinker");
            BuyFromTrader(p, "BuyCell_7");
            Bag(p);
            p.Until("RanInventoryWindow/Frame/Body/Detail", s => { p.Do("click Cell23"); return s.Contains("Gear Card Case"); });
            Use(p, "Cell23");                                                               // open it
            Assert.False(HasOption(Detail(p, Vest, "Drill Vest")));

            Use(p, FreshRoll);                                                              // random values on the vest
            Choose(p, "Drill Vest");
            p.Until("RanInventoryWindow/Frame/Body/Detail", s => { p.Do("click " + Vest); return HasOption(s); });
            p.Do("click DetailBtn4");                                                       // its possible options
            Assert.Contains("Defense", p.Until("Ep7MaxRvPreviewWindow/Frame/Body/List", "Damage"));
            p.Do("click Btn_maxrvtab1");                                                    // those of a rebuild
            p.Until("Ep7MaxRvPreviewWindow/Frame/Body/List", "HP");
            p.Do("click Btn_close");

            Use(p, Keepsake);                                                               // bound to her
            Choose(p, "Drill Vest");
            p.Until("RanInventoryWindow/Frame/Body/Detail", s => { p.Do("click " + Vest); return s.Contains("ผูกติดตัว"); });

            Use(p, Shift);                                                                  // the vest's options go to the gloves
            Choose(p, "Drill Vest");
            Choose(p, "Drill Gloves");
            p.Until("RanInventoryWindow/Frame/Body/Detail", s => { p.Do("click " + Gloves); return s.Contains("Drill Gloves") && HasOption(s); });
            Assert.False(HasOption(Detail(p, Vest, "Drill Vest")));

            Use(p, Rework);                                                                 // rebuild the gloves, the first option kept
            p.Do("click Btn_target");
            Choose(p, "Drill Gloves");
            p.Do("click Btn_stamp");
            Choose(p, "Option Keeper Seal");
            string kept = Regex.Match(p.Until(ReworkWin + "List", "Btn_lock0"), "Row2\\s*\\n(?:.*\\n)*?\\s*Text  text=\"([^\"]*)\"").Groups[1].Value;
            p.Do("click Btn_lock0");
            p.Do($"click {ReworkWin}Footer/Btn_ok");
            Confirm(p);
            Notice(p, "The item is rebuilt.");
            p.Until(ReworkWin + "List", s => s.Contains("ไม่ใช้การ์ดผนึก") && s.Contains($"text=\"{kept}\""));   // the seal is spent too
            Assert.Contains("การ์ดรีบิลด์ในกระเป๋า: 0", p.Screen(ReworkWin + "Header"));
            p.Do($"click {ReworkWin}Footer/Btn_close");

            Use(p, SetCharm);                                                               // a set option, then another
            Choose(p, "Drill Vest");
            Confirm(p);
            Notice(p, "The set option is added.");
            Use(p, SetReshuffle);
            Choose(p, "Drill Vest");
            Confirm(p);
            Notice(p, "The set option is rolled again.");

            Use(p, GearLock);                                                               // the equip lock: a PIN twice
            Pin(p, "2468");
            Pin(p, "2468");
            p.Until("EquipLock/Caption", "ล็อค\\nอุปกรณ์");
            p.Do("click EquipLock");
            Pin(p, "1111");                                                                 // a wrong PIN: still open
            p.Do("frames 30");
            Assert.Contains("ล็อค\\nอุปกรณ์", p.Screen("EquipLock/Caption"));
            p.Do("click EquipLock");
            Pin(p, "2468");
            p.Until("EquipLock/Caption", "ปลด\\nล็อค");
            Use(p, Gloves);                                                                 // locked: nothing goes on
            Notice(p, "ใส่ในช่องนี้ไม่ได้");
            Use(p, LockReminder);
            Confirm(p);
            p.Do("click Button_chat");
            p.Do("click Button_chattab_system");
            p.Until("ChatScroll", "Equipment lock PIN: 2468");
            p.Do("click Button_chat");

            Use(p, PrivateLock);                                                            // a private lock's PIN, changed, told, cleared
            p.Do("click Btn_pin0");
            Pin(p, "1357");
            p.Do("click Btn_pin1");
            Pin(p, "1357");
            p.Do($"click {LockWin}Footer/Btn_ok");
            Notice(p, "PIN set.");
            Use(p, PinChanger);
            p.Do($"click {LockWin}List/Content/Row0");
            foreach (var (pin, button) in new[] { ("1357", "Btn_pin0"), ("2580", "Btn_pin1"), ("2580", "Btn_pin2") })
            {
                p.Do("click " + button);
                Pin(p, pin);
            }
            p.Do($"click {LockWin}Footer/Btn_ok");
            Notice(p, "is changed.");
            Use(p, PinReminder);
            p.Do($"click {LockWin}List/Content/Row0");
            p.Do($"click {LockWin}Footer/Btn_ok");
            p.Until(LockWin + "List", "คือ 2580");
            p.Do($"click {LockWin}Footer/Btn_close");
            Use(p, Clearer);
            p.Do($"click {LockWin}List/Content/Row3");                                         // all
            p.Do($"click {LockWin}Footer/Btn_ok");
            Notice(p, "All locks are off and the PINs are cleared.");

            Use(p, Rebirth);                                                                // reborn once (Data/reborn's first row)
            p.Until("Ep7RebornWindow", "Btn_ok");
            p.Do("click Ep7RebornWindow/Frame/Body/Footer/Btn_ok");
            Notice(p, "You are reborn.");
            Use(p, QuickRebirth);                                                           // the second asks level 10
            Notice(p, "The rebirth failed.");

            Assert.Contains("คงเหลือ 23 ชม.", Detail(p, Mask, "Lantern Mask"));
            Use(p, Extender);
            Choose(p, "Lantern Mask");
            Confirm(p);
            p.Until("RanInventoryWindow/Frame/Body/Detail", s => { p.Do("click " + Mask); return s.Contains("คงเหลือ 7 วัน"); });
        }
    }
}
