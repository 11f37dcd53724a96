using System;
using Xunit;

namespace RanUnityClient.Tests
{
    /// <summary>
    /// The pet and the vehicle, driven through the player against the game server stand-in: the items used from the bag
    /// (the stand-in gives a new character a pet card at cell 0, two pet foods at 1, a name tag at 2, a pet lesson at 3,
    /// a bike at 4, two batteries at 5, a booster kit at 6, a paint card at 7 and a bike part at 8), the pet window (L)
    /// and the vehicle window (V).
    /// </summary>
    public sealed class PetVehicleTests : IClassFixture<PetVehicleTests.World>
    {
        readonly Game m_game;
        const int StartingBag = 14;   // the cells a new character's starting items take (Session.Items.cs); the pet and vehicle items follow

        public PetVehicleTests(World game) { m_game = game; }

        /// <summary>The area's one Game (a class fixture may have only one public constructor).</summary>
        public sealed class World : Game { public World() : base("") { } }

        [Fact]
        public void PetComesOutIsFedRenamedTaughtFollowsAndGoesBack()
        {
            var a = m_game.InWorld("Alicia");
            var b = m_game.InWorld("Bobbin");
            OpenBag(a);
            UseFromBag(a, StartingBag + 0, "Puppy Card");
            Assert.Contains("40%", a.Until("RanPetBar", "%"));
            b.Until("Pet_2000001_Puppy", "Pet_2000001_Puppy");

            a.Do("key L");
            a.Until("RanPetWindow", "400/1000");
            Assert.Contains("\"2\"", a.Screen("Count" + (StartingBag + 1)));
            a.Do("click Pane/Feed");
            a.Until("RanPetWindow", "700/1000");
            a.Until("Count" + (StartingBag + 1), s => !s.Contains("\"2\""));                       // one food left the bag

            Rename(a, "Bad Dog");                                                  // a space: the client's rule refuses it
            Assert.Contains("ชื่อนี้ใช้ไม่ได้", a.Until("ChatPeek", "ชื่อนี้ใช้ไม่ได้"));
            Rename(a, "Biscuit");
            a.Until("ChatPeek", "The pet is now called Biscuit.");
            a.Until("RanPetWindow", "\"Biscuit\"");

            UseFromBag(a, StartingBag + 3, "Pet Lesson: Fetch");
            a.Until("Pane/Learned", "Fetch Lv1");
            a.Do("click Pane/Slot0");                                             // into skill slot A
            a.Until("RanPetWindow", "Item0");
            a.Do("click Sheet/Item0");
            a.Until("Pane/Slot0", "A: Fetch");

            var from = PlayerDriver.Ground(a.Screen("Pet_2000001_Puppy"));
            a.Do("hold W 2");                                                     // the pet follows: goto, then stop
            a.Until("Pet_2000001_Puppy", s => Apart(PlayerDriver.Ground(s), from) > 20f);
            b.Until("Pet_2000001_Puppy", s => Apart(PlayerDriver.Ground(s), from) > 20f
                                              && Apart(PlayerDriver.Ground(s), PlayerDriver.Ground(a.Screen("Pet_2000001_Puppy"))) < 1f);

            a.Do("click Pane/Unuse");
            a.Until("RanPetWindow/Frame/Body/Empty", "Empty");
            b.Until("RanPetBar", _ => b.Screen("Pet_2000001_Puppy") == null);
        }

        [Fact]
        public void VehicleIsChargedRiddenBoostedPaintedFittedAndLeft()
        {
            var a = m_game.InWorld("Alicia");
            OpenBag(a);
            a.Do("key V");
            a.Until("RanVehicleWindow", "200/1000");
            UseFromBag(a, StartingBag + 5, "Bike Battery");
            a.Until("RanVehicleWindow", "450/1000");
            a.Until("Count" + (StartingBag + 5), s => !s.Contains("\"2\""));                       // one battery left the bag

            float afoot = Walk(a);
            a.Do("click RanVehicleWindow/Frame/Body/Pane/Ride");
            a.Until("RanVehicleWindow", "กำลังขี่");
            float walked = Walk(a);
            Assert.True(walked > afoot * 1.3f, "the bike is faster than walking");
            UseFromBag(a, StartingBag + 6, "Bike Booster Kit");
            a.Until("RanVehicleWindow", "Booster ready");
            a.Do("click RanVehicleWindow/Frame/Body/Pane/Boost");
            a.Until("RanVehicleWindow", "กำลังบูสต์");
            Assert.True(Walk(a) > walked * 1.3f, "the boost speeds the ride up");

            UseFromBag(a, StartingBag + 7, "Bike Paint Card");
            Assert.Contains("Bike paint", a.Until("Ep1VehicleColorWindow", "Btn_color_save"));
            a.Do("click Btn_c0p4");
            SaveColours(a);
            a.Until("ChatPeek", "The bike has new colours.");
            Assert.Null(a.Screen("Ep1VehicleColorWindow"));

            UseFromBag(a, StartingBag + 8, "Bike Headlight");                                   // its button is Wear: the part goes on the bike
            a.Until("RanVehicleWindow", _ => PartOn(a));
            a.Do("click RanVehicleWindow/Frame/Body/Pane/Part1");
            a.Until("RanConfirmDialog", "BodyText");
            a.Do("click RanConfirmDialog/Frame/Body/Buttons/Ok");                  // take it off
            a.Until("RanVehicleWindow", _ => !PartOn(a));

            a.Do("click RanVehicleWindow/Frame/Body/Pane/Ride");
            a.Until("RanVehicleWindow", "ไม่ได้ขี่");
            Assert.True(Walk(a) < walked / 1.3f, "off the bike the walk is plain again");
        }

        [Fact]
        public void PetCardsChangeItsSlotsLookAndDress_CarCardsBoostTheBikeButPaintOnlyACar_TheLockerTakesTheRiddenCarThenTheBike()
        {
            var a = m_game.InWorld("Petra");
            ItemsTests.BuyFromTrader(a, "BuyCell_8");                             // the Pet Card Case (Data/items 250-253)
            OpenBag(a);
            UseFromBag(a, StartingBag + 0, "Puppy Card");
            UseFromBag(a, 23, "Pet Card Case");                                   // twin skill 23, costume 24, dye 25, trim 26,
            a.Do("key L");                                                        // ribbon 27, car booster 28, car paint 29
            a.Until("Pane/Slot1", "ยังไม่เปิด");
            a.Do("key L");
            UseFromBag(a, 23, "Pet Twin Skill Card");
            a.Do("key L");
            a.Until("Pane/Slot1", s => s.Contains("B: ") && !s.Contains("ยังไม่เปิด"));
            a.Do("key L");
            UseFromBag(a, 24, "Pet Costume Pack");
            a.Do("key L");
            a.Until("RanPetWindow", "(เหลือ ");                                    // dressed as a crow for an hour
            a.Do("key L");
            UseFromBag(a, 26, "Pet Trim Card");
            a.Until("Sheet", "Style3");
            a.Do("click Sheet/Style2");
            a.Until("RanHudMobile/NoticePill", "เปลี่ยนทรงสัตว์เลี้ยงแล้ว");
            a.Do("key L");
            UseFromBag(a, 25, "Pet Dye Card");
            a.Until("Sheet", "Swatch5");
            a.Do("click Sheet/Swatch5");
            a.Until("RanHudMobile/NoticePill", "เปลี่ยนสีสัตว์เลี้ยงแล้ว");
            a.Do("key L");
            UseFromBag(a, 27, "Pet Ribbon");                                      // its button is Wear: on the pet
            a.Do("key L");
            a.Until("Pane/Acc0", "Pet Ribbon");
            a.Do("click Pane/Acc0/Off");
            a.Until("Pane/Acc0", "ว่าง");
            a.Do("key L");

            UseFromBag(a, 28, "Car Booster Card");                                // the bike takes the booster
            a.Until("RanHudMobile/NoticePill", "Booster fitted.");
            UseFromBag(a, 29, "Car Paint Card");
            a.Until("Ep1VehicleColorWindow", "Btn_color_save");
            SaveColours(a);
            a.Until("RanHudMobile/NoticePill", "Only cars can be painted with this.");
            a.Do("click Btn_color_close");
            a.Do("click Button_bag");                                             // the bag closed: it would cover the trader

            ItemsTests.BuyFromTrader(a, "BuyCell_31");                            // the Town Car: the vehicle come last is the one held
            a.Do("key V");
            Assert.Contains("รถยนต์", a.Until("RanVehicleWindow", "Town Car"));
            a.Do("key V");
            OpenBag(a);
            UseFromBag(a, 29, "Car Paint Card");                                  // kept after the refusal: it paints the car
            a.Until("Ep1VehicleColorWindow", "Btn_color_save");
            a.Do("click Btn_c0p4");                                               // colour 1 R 4, colour 2 G 4
            a.Do("click Btn_sw1");
            a.Do("click Btn_c1p4");
            SaveColours(a);
            a.Until("ChatPeek", "The car is painted.");
            UseFromBag(a, StartingBag + 7, "Bike Paint Card");                    // its editor starts from the colours the answer brought
            a.Until("Ep1VehicleColorWindow/Frame/Body/Footer", "ช่องที่ 1  R 4  G 0  B 0");
            a.Do("click Btn_sw1");
            a.Until("Ep1VehicleColorWindow/Frame/Body/Footer", "ช่องที่ 2  R 0  G 4  B 0");
            SaveColours(a);
            a.Until("RanHudMobile/NoticePill", "Only bikes can be painted.");
            a.Do("click Btn_color_close");
            a.Do("click Button_bag");

            const string Box = "RanStorageWindow/Frame/Body", Bag = Box + "/Right/storebagView/Content/";
            a.Do("key V");
            a.Do("click RanVehicleWindow/Frame/Body/Pane/Ride");
            a.Until("RanVehicleWindow", "กำลังขี่");                              // on the car
            a.Do("key V");
            NpcTests.OpenLocker(a);
            NpcTests.Pick(a, Bag + "Cell24", Box + "/Right/SaveItems", "ฝากของ (1)");   // the car, ridden, into the locker: off it, the bike held
            a.Do($"click {Box}/Right/SaveItems");
            a.Do("key V");
            Assert.Contains("ไม่ได้ขี่", a.Until("RanVehicleWindow", "Street Bike"));
            a.Do("key V");
            NpcTests.Pick(a, Bag + "Cell18", Box + "/Right/SaveItems", "ฝากของ (1)");   // the bike too: no vehicle
            a.Do($"click {Box}/Right/SaveItems");
            a.Do("key V");
            a.Until("RanVehicleWindow/Frame/Body/Empty", "Empty");
            a.Do("key V");
            NpcTests.Pick(a, Box + "/Left/Cell1", Box + "/Left/DrawItems", "ถอนของ (1)");  // the bike back out
            a.Do($"click {Box}/Left/DrawItems");
            a.Do("key V");
            a.Until("RanVehicleWindow", "Street Bike");
        }

        /// <summary>The paint editor's save, confirmed.</summary>
        static void SaveColours(PlayerDriver p)
        {
            p.Do("click Btn_color_save");
            p.Until("RanConfirmDialog", "BodyText");
            p.Do("click RanConfirmDialog/Frame/Body/Buttons/Ok");
        }

        /// <summary>Whether the vehicle window's part slot A holds a part: a tap on it asks to take it off.</summary>
        static bool PartOn(PlayerDriver p)
        {
            p.Do("click RanVehicleWindow/Frame/Body/Pane/Part1");
            p.Do("frames 3");
            if (p.Screen("RanConfirmDialog") == null) return false;
            p.Do("click RanConfirmDialog/Frame/Body/Buttons/Cancel");
            p.Do("frames 3");
            return true;
        }

        /// <summary>How far the character goes on one second of W.</summary>
        static float Walk(PlayerDriver p)
        {
            var from = PlayerDriver.Ground(p.Screen("Player"));
            p.Do("hold W 1");
            p.Do("wait 1.5");                                                    // the hold is over
            p.Do("frames 1");
            return Apart(PlayerDriver.Ground(p.Screen("Player")), from);
        }

        static void OpenBag(PlayerDriver p)
        {
            if (p.Screen("invView") == null) p.Do("click Button_bag");
            p.Until("invView", "Cell0");
        }

        static float Apart((float x, float z) a, (float x, float z) b) => MathF.Sqrt((a.x - b.x) * (a.x - b.x) + (a.z - b.z) * (a.z - b.z));

        static void UseFromBag(PlayerDriver p, int cell, string name)
        {
            p.Do("click Cell" + cell);
            p.Until("Detail/Name", name);
            p.Do("click DetailBtn0");
            p.Do("frames 10");
        }

        static void Rename(PlayerDriver p, string name)
        {
            UseFromBag(p, StartingBag + 2, "Pet Name Tag");
            p.Until("RanPetRenameWindow", "Field");
            p.Do("type RanPetRenameWindow/Frame/Body/Field " + name);
            p.Do("click RanPetRenameWindow/Frame/Body/Ok");
        }
    }
}
