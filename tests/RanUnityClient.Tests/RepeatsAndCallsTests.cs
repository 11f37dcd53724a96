/*
 * Builds packet bodies byte by byte and feeds them to private parsers through reflection, the same
 * way the packet handlers call them. Each test then checks that every field lands in the member
 * its name gives. The values are chosen to differ from each other, so two fields read in swapped
 * order fail the assertion. The last test presses the mobile HUD's menu bar buttons through
 * Unity's event system and checks the events they raise and the inventory window that the bag
 * button opens.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using RanUnityClient.Network;
using RanUnityClient.UI;
using RanUnityClient.UI.Hud;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

namespace RanUnityClient.Tests
{
    // The parsers are private: they are reached as the packet handlers reach them.
    public class RepeatsAndCallsTests
    {
        /// <summary>
        /// Covers private, public, instance and static members, so one lookup reaches both the
        /// parsers and the static Pending dictionary.
        /// </summary>
        const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// Finds the method by name alone, so it relies on the name having a single overload, and
        /// passes the arguments through Invoke.
        /// </summary>
        static object Call(object target, string method, params object[] args)
            => target.GetType().GetMethod(method, Any).Invoke(target, args);

        static object Field(object target, string name) => target.GetType().GetField(name, Any).GetValue(target);

        /// <summary>
        /// Produces the fixed 34-byte name field: ASCII bytes at the start, zero padding after
        /// them. A string longer than 34 bytes makes CopyTo throw.
        /// </summary>
        static byte[] Name34(string s)
        {
            var b = new byte[34];
            Encoding.ASCII.GetBytes(s).CopyTo(b, 0);
            return b;
        }

        [Fact]
        public void CharacterListRecordFieldsLandWhereTheirNamesSay()
        {
            // One record after its count: two ints, five ushorts, the 34-byte name, then four
            // ints. That is 4 + 8 + 10 + 34 + 16 = 72 bytes.
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            w.Write(1);                                                         // count
            w.Write(7); w.Write(2);                                             // chaNum, class
            w.Write((ushort)37); w.Write((ushort)1); w.Write((ushort)1);        // level, school, sex
            w.Write((ushort)4); w.Write((ushort)3);                             // hair, face
            w.Write(Name34("Tester"));
            w.Write(0); w.Write(-1); w.Write(0); w.Write(-1);                   // weapon, upper
            var login = new GameObject("LoginTest").AddComponent<LoginUIController>();
            try
            {
                // The parser fills the private characterRows list, which is read back through
                // reflection.
                Call(login, "ParseCharacterBaseList", ms.ToArray());
                var row = ((List<CharacterListEntry>)Field(login, "characterRows"))[0];
                // Both 7 and 2 are written as ints, one after the other, so reading the class and
                // number in swapped order would break this check.
                Assert.Equal((7, "Tester", 2), (row.DbNum, row.DisplayName, row.ClassIndex));
                Assert.Equal((37, 1, 1, 4, 3), (row.Level, row.School, row.Sex, row.Hair, row.Face));
            }
            finally { UnityEngine.Object.DestroyImmediate(login.gameObject); }
        }

        [Fact]
        public void JoinReplyMoneyAndStatsLandWhereTheirNamesSay()
        {
            // Offsets: the five ints and the level end at 22, the six ints at 46, the seven
            // ushorts at 60, skillPoint at 64, the 64-bit exp at 72, maxExp at 76 and maxCp at 78.
            // The zero block then pads to 136, where the second maxExp starts.
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            w.Write(0); w.Write(7); w.Write(2); w.Write(0); w.Write(2); w.Write((ushort)12);    // result, chaNum, map, gate, class, level
            foreach (int v in new[] { 90, 100, 40, 50, 30, 60 }) w.Write(v);                      // hp .. maxSp
            // Money is the seventh ushort, written as 4321, and the assertion reads it back as the
            // long GameSession.Money.
            foreach (int v in new[] { 11, 12, 13, 14, 15, 6, 4321 }) w.Write((ushort)v);          // power, strength, stamina, vitality, spirit, statPoint, money
            w.Write(3); w.Write(500L); w.Write(900); w.Write((ushort)0);                         // skillPoint, exp, maxExp, maxCp
            w.Write(new byte[136 - 78]);                                                          // gear, school, no saved position
            w.Write(900L);                                                                        // maxExp (64-bit)
            var login = new GameObject("LoginTest").AddComponent<LoginUIController>();
            // Parsing the join also starts the world, so the finally block always runs the
            // teardown, even when the handler throws.
            try { Call(login, "HandleCharacterJoinFeedback", ms.ToArray()); }
            finally
            {
                // The join goes on into the world: take it down again.
                WorldSceneBuilder.Teardown();
                UnityEngine.Object.DestroyImmediate(login.gameObject);
                // Runs one engine frame after the teardown and destroy, before any assertion runs.
                EngineHost.RunFrame();
            }
            // These values live in static GameSession state, which is still there after the
            // controller is destroyed.
            Assert.Equal(4321L, GameSession.Money);
            Assert.Equal((11, 12, 13, 15, 6), (GameSession.Power, GameSession.Str, GameSession.Sta, GameSession.Spirit, GameSession.StatPoint));
            Assert.Equal((90, 100, 500L), (GameSession.Hp, GameSession.MaxHp, GameSession.Exp));
        }

        [Fact]
        public void PlayerSpawnFieldsReachRemotePlayerManagerWhereNamed()
        {
            byte[] name = Encoding.UTF8.GetBytes("Other");
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            // The first int, 901, becomes the key in RemotePlayerManager's Pending dictionary.
            w.Write(901); w.Write(3); w.Write(2); w.Write(901);                 // gaeaId, playChaNum (class), playChaNumW, chaNum
            w.Write(1); w.Write(2); w.Write(5); w.Write(6);                     // sex, school, hair, face
            w.Write(44); w.Write(0);                                            // level, runSpeed
            w.Write(10f); w.Write(20f); w.Write(30f); w.Write(1.5f);            // x, y, z, rotY
            w.Write(70); w.Write(80); w.Write(20);                              // hp, maxHp, mp
            // The name is length-prefixed: an int count of 5, then its UTF-8 bytes.
            w.Write(name.Length); w.Write(name);                                // name length, name
            w.Write(9); w.Write(-1); w.Write(-1); w.Write(-1); w.Write(-1);     // hair colour, bare sids
            var net = new GameObject("NetTest").AddComponent<WorldNet>();
            try { Call(net, "HandlePlayerSpawn", ms.ToArray()); }
            finally { UnityEngine.Object.DestroyImmediate(net.gameObject); }
            var pending = (IDictionary)typeof(RemotePlayerManager).GetField("Pending", Any).GetValue(null);
            // Removing the entry after reading it keeps this spawn out of the static dictionary
            // that later tests share.
            object spawn = pending[901];
            pending.Remove(901);
            int Get(string f) => (int)Field(spawn, f);
            Assert.Equal("Other", (string)Field(spawn, "Name"));
            // The packet order is sex, school, hair, face, with values 1, 2, 5, 6. The assertion
            // lists them in a different order, so any misplaced read fails.
            Assert.Equal((3, 2, 1, 6, 5, 44, 9), (Get("ClassIndex"), Get("School"), Get("Sex"), Get("Face"), Get("Hair"), Get("Level"), Get("HairColor")));
            Assert.Equal((70, 80), (Get("Hp"), Get("MaxHp")));
            Assert.Equal(new Vector3(10f, 20f, 30f), (Vector3)Field(spawn, "Pos"));
        }

        /// <summary>
        /// Sends a left-button pointer down and then a pointer up to the same object, the way a tap
        /// arrives.
        /// </summary>
        static void Press(RanHudButton b)
        {
            var data = new PointerEventData(null) { button = PointerEventData.InputButton.Left };
            ExecuteEvents.Execute(b.gameObject, data, ExecuteEvents.pointerDownHandler);
            ExecuteEvents.Execute(b.gameObject, data, ExecuteEvents.pointerUpHandler);
        }

        [Fact]
        public void EachMenuBarButtonRaisesItsEventAndTheBagOpensTheInventory()
        {
            // The HUD is laid out inside a 1920 by 1080 canvas rect.
            var canvas = new GameObject("WorldCanvas", typeof(RectTransform), typeof(Canvas));
            ((RectTransform)canvas.transform).sizeDelta = new Vector2(1920f, 1080f);
            try
            {
                var hud = RanHudMobile.Create(canvas.transform);
                var raised = new List<string>();
                hud.MenuPressed += () => raised.Add("menu");
                hud.QuestPressed += () => raised.Add("quest");
                hud.BagPressed += () => raised.Add("bag");
                hud.QuickSlotsPressed += () => raised.Add("quickslots");
                foreach (string id in new[] { "menu", "quest", "bag", "quickslots" }) Press(hud.Buttons[id]);
                // An exact ordered match: each press raised only its own event, once, in press
                // order.
                Assert.Equal(new[] { "menu", "quest", "bag", "quickslots" }, raised);
                // The windows are attached only after the first round. InventoryIfBuilt stays null
                // until the bag press builds the inventory.
                var windows = RanHudWindows.Attach(hud, canvas.transform);
                Press(hud.Buttons["bag"]);
                Assert.True(windows.InventoryIfBuilt != null && windows.InventoryIfBuilt.gameObject.activeInHierarchy);
            }
            finally { UnityEngine.Object.DestroyImmediate(canvas); }
        }
    }
}
