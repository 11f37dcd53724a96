using System.Text.RegularExpressions;
using Xunit;

namespace RanUnityClient.Tests
{
    /// <summary>The world tap, the lobby and the system jobs, driven through the player against one game server stand-in.</summary>
    public sealed class LobbySystemTests : IClassFixture<Game>
    {
        readonly Game m_game;
        public LobbySystemTests(Game game) { m_game = game; }

        [Fact]
        public void TapOnAPlayerOpensHisCard_TapOnAMobTargetsIt_NoLoadingScreenOrRosterDiagLeft()
        {
            var a = m_game.InWorld("Alicia");
            var b = m_game.InWorld("Bobbin");
            foreach (var p in new[] { a, b })
                p.Until("", s => !s.Contains("LoadingCanvas") && !s.Contains("RanRosterDiag"));

            b.Until("RemotePlayer_*_Alicia", "_Alicia");
            b.Do("tap RemotePlayer_*_Alicia");
            Assert.Contains("Name  text=\"Alicia\"", b.Until("RanPlayerTapWindow", "Alicia"));

            a.Do("tap Mob_*_crow100");
            var mob = PlayerDriver.Ground(a.Screen("Mob_*_crow100"));
            var ring = PlayerDriver.Ground(a.Until("TargetRing", "TargetRing"));
            Assert.Equal(mob, ring);
        }
    
        [Fact]
        public void DeleteACharacter_WithTheAccountsPin_AWrongPinRefused()
        {
            var c = Lobby("carol");
            c.Create("Cordelia");
            c.Create("Cosima");
            Delete(c, "2468");
            Assert.Contains("ลบตัวละครไม่สำเร็จ", c.Until("RanLoginAlert", "Message"));
            c.Do("click RanLoginAlert/Box/Ok");
            Delete(c, "1357");                                           // the PIN the registration form set
            Assert.Contains("ลบตัวละครแล้ว", c.Until("RanLoginAlert", "Message"));
            c.Do("click RanLoginAlert/Box/Ok");
            string cards = c.Until("CharacterCards", s => !s.Contains("Cordelia"));
            Assert.Contains("Cosima", cards);
        }

        [Fact]
        public void UserPanel_ShowsTheAccount_ChangesTheMail_AWrongPasswordRefused()
        {
            var d = Lobby("dora");
            d.Do("click UserPanelButton");
            Assert.Contains("dora1@example.com", d.Until("Ep1UserPanel", "@example.com"));
            d.Do("click Btn_up_Email");
            PanelForm(d, "wrongpass", "1357", "dora@example.org");
            Assert.Contains("ทำรายการไม่สำเร็จ", d.Until("RanLoginAlert", "Message"));
            d.Do("click RanLoginAlert/Box/Ok");
            PanelForm(d, "secret12", "1357", "dora@example.org");
            Assert.Contains("ทำรายการสำเร็จ", d.Until("RanLoginAlert", "Message"));
            d.Do("click RanLoginAlert/Box/Ok");
            d.Until("ServerPanel", "ChannelButton1  button interactable");  // the panel asks for the login again
            d.Do("click ChannelButton1");
            d.Until("CharacterListPanel", "UserPanelButton");
            d.Do("click UserPanelButton");
            Assert.Contains("dora@example.org", d.Until("Ep1UserPanel", "@example.org"));
        }

        [Fact]
        public void LanguageSwitch_RedrawsTheLoginPageFromTheEnglishTable()
        {
            var f = m_game.Player("fay");
            f.Do("click LanguageButton");
            f.Do("click EnglishButton");
            string page = f.Until("LoginPanel", "LoginButton");
            Assert.Contains("Text  text=\"Play\"", page);
            Assert.Contains("UsernameLabel  text=\"ID\"", page);
            f.Do("click LanguageButton");
            f.Do("click ThaiButton");
            Assert.Contains("Text  text=\"เข้าสู่เกม\"", f.Until("LoginPanel", "LoginButton"));
        }

        [Fact]
        public void SystemMenu_OptionsKeysCharacterSelectServerSelectAndQuit()
        {
            var e = m_game.InWorld("Erin");
            var a = m_game.InWorld("Alicia");
            e.Until("", s => !s.Contains("LoadingCanvas"));
            Menu(e, "ตัวเลือกBtn");
            Assert.Contains("การควบคุมBtn", e.Until("RanOptionWindow", "Options"));
            e.Do("click XBtn");
            Menu(e, "ตั้งปุ่มลัดBtn");
            Assert.Contains("เก็บของที่พื้น", e.Until("RanOptionWindow", "SPACE"));   // the key bindings page
            e.Do("click XBtn");

            a.Until("RemotePlayer_*_Erin", "Erin");
            Menu(e, "เลือกตัวละครBtn");
            e.Until("CharacterListPanel/CharacterCards", "Name  text=\"Erin\"");
            a.Until("Player", _ => a.Screen("RemotePlayer_*_Erin") == null);              // out of the world at the character list
            e.Do("click UserPanelButton");
            Assert.Contains("พอยต์: <b>500</b>", e.Until("Ep1UserPanel", "@example.com"));   // the mall's welcome points, held for the account
            e.Do("click Ep1UserPanel/Frame/Body/Footer/Btn_close");
            e.Enter("Erin");
            Menu(e, "เลือกเซิร์ฟเวอร์Btn");
            e.Until("ServerPanel", "ServerButton1");
            e.Do("click ServerButton1");
            e.Until("ServerPanel", "ChannelButton1  button interactable");
            e.Do("click ChannelButton1");
            e.Until("CharacterListPanel/CharacterCards", "Name  text=\"Erin\"");
            e.Enter("Erin");

            e.Do("key Escape");
            e.Until("RanEscMenu", "ออกจากเกมBtn");
            e.Process.Send("click ออกจากเกมBtn");
            e.Process.WaitFor("^player: quit$");
        }

        /// <summary>The stand-in with two channels, on the port the client takes at its word (on another port it keeps the
        /// login port for every channel).</summary>
        sealed class TwoChannels : Game { public TwoChannels() : base("--channels 2", 29001) { } }

        [Fact]
        public void ChannelChangeThereAndBack_AndAReconnectAfterTheServerRestarts()
        {
            using var game = new TwoChannels();
            var g = game.InWorld("Gina");
            foreach (string channel in new[] { "2", "1" })
            {
                g.Until("", s => !s.Contains("LoadingCanvas"));
                g.Do("click Button_minimapchannel");
                g.Until("ChannelDropdown", "Button_channel" + channel);
                g.Do("click Button_channel" + channel);
                g.Until("Button_minimapchannel", "CH" + channel);
                game.Server.WaitFor("'Gina' joins");
            }

            game.Server.Dispose();                                          // the stand-in stops ...
            g.Do("wait 1");
            game.StartServer();                                             // ... and starts again
            game.Server.WaitFor("'Gina' joins", 90);                        // the client came back by itself
            g.Until("Mob_*", "Mob_");
            Assert.Null(g.Screen("RanLoginAlert"));                         // the drop's alert went with the reconnect
        }

        /// <summary>Esc, and the system menu's button once the menu is up.</summary>
        static void Menu(PlayerDriver p, string button)
        {
            p.Do("key Escape");
            p.Until("RanEscMenu", button);
            p.Do("click " + button);
        }

        /// <summary>A client at its character list, its account registered (PIN 1357) and logged in.</summary>
        PlayerDriver Lobby(string name)
        {
            var p = m_game.Player(name);
            p.Register(name + "1");
            p.Login("secret12");
            return p;
        }

        /// <summary>Fills the user panel's open page (its fields in order, then the code it shows) and sends it.</summary>
        static void PanelForm(PlayerDriver p, params string[] values)
        {
            string code = Regex.Match(p.Until("Ep1UserPanel", "Btn_ok"), ": (\\d+)\"").Groups[1].Value;
            for (int i = 0; i <= values.Length; i++) p.Do($"type Row{i}/Field {(i < values.Length ? values[i] : code)}");
            p.Do("click Btn_ok");
        }

        /// <summary>Delete on the selected character, its confirmation (after the countdown), and the PIN on the pad.</summary>
        static void Delete(PlayerDriver p, string pin)
        {
            p.Do("click DeleteButton");
            p.Until("ConfirmDialog", "ลบ  button interactable");
            p.Do("click ConfirmDialog/Box/ลบ");
            foreach (char digit in pin)
            {
                // the pad shuffles its keys after every press
                string key = Regex.Match(p.Until("PinPanel", "NumOK"), "(Key\\d+)\\n\\s+Label  text=\"" + digit + "\"").Groups[1].Value;
                p.Do("click PinPanel/NumpadModal/NumpadCard/" + key);
                p.Do("frames 2");
            }
            p.Do("click PinPanel/NumpadModal/NumpadCard/NumOK");
        }
    }
}
