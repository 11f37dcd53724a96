/*
 * Registers, logs in, creates and enters the world with two clients of one Game, then checks that
 * the second client sees the first one move and chat. Each player is driven by text commands
 * through Do and read through Screen and Until, which poll its screen text. The login is first
 * refused with a wrong password, and a too-short character name is refused before a valid one is
 * accepted.
 */
using System;
using Xunit;

namespace RanUnityClient.Tests
{
    /// <summary>The client's start, driven through the player's commands against the game server stand-in.</summary>
    public sealed class EndToEndTests : IDisposable
    {
        /// <summary>
        /// xunit builds a new instance for each fact, so every run of this test gets its own Game,
        /// torn down in Dispose.
        /// </summary>
        readonly Game m_game = new Game();

        [Fact]
        public void RegisterLoginCreateAndEnter_SecondClientSeesMoveAndChat()
        {
            var a = m_game.Player("a");
            var b = m_game.Player("b");

            a.Register("alice1");
            a.Do("type PasswordField wrongpass1");
            a.Do("click LoginButton");
            Assert.Contains("ไอดีหรือรหัสผ่านไม่ถูกต้อง", a.Until("RanLoginAlert", "Message"));
            a.Do("click RanLoginAlert/Box/Ok");
            a.Do("wait 2");                                             // the input lock after a refusal
            a.Login("secret12");
            a.Do("click CreateButton");
            a.Until("CharacterPanel", "SelectSchoolClassStep");
            a.Do("click PrimaryButton");
            a.Until("CharacterPanel", "CharacterNameField");
            a.Do("type CharacterNameField Ali");
            a.Do("click PrimaryButton");
            // Three letters is under the minimum, so creation is refused and the name field must
            // still be on screen once the alert is closed.
            Assert.Contains("ชื่อต้องยาวอย่างน้อย 4", a.Until("RanLoginAlert", "Message"));
            a.Do("click RanLoginAlert/Box/Ok");
            Assert.Contains("CharacterNameField", a.Screen("CharacterPanel"));
            a.Do("type CharacterNameField Alicia");
            a.Do("click PrimaryButton");
            a.Until("CharacterListPanel/CharacterCards", "Name  text=\"Alicia\"");
            a.Enter("Alicia");

            b.Register("bobby2");
            b.Login("secret12");
            b.Create("Bobbin");
            b.Enter("Bobbin");

            // The text of the remote player when it first appears is kept as the starting point
            // for the distance check below.
            string spawned = b.Until("RemotePlayer_1_Alicia", "RemotePlayer_1_Alicia");
            a.Do("hold W 1");
            a.Do("frames 90");
            // Passes once b sees Alicia's ground position more than one unit from where she
            // spawned, after a has held W for a second.
            b.Until("RemotePlayer_1_Alicia", s => Apart(PlayerDriver.Ground(s), PlayerDriver.Ground(spawned)) > 1f);

            a.Do("click Button_chat");
            a.Do("type ChatInput hello from alicia");
            a.Do("click Button_chatsend");
            b.Do("click Button_chat");
            Assert.Contains("Alicia", b.Until("ChatScroll", "hello from alicia"));
        }

        /// <summary>
        /// Distance on the ground plane only, so height is ignored: (0, 0) and (3, 4) are 5 apart.
        /// </summary>
        static float Apart((float x, float z) a, (float x, float z) b) => MathF.Sqrt((a.x - b.x) * (a.x - b.x) + (a.z - b.z) * (a.z - b.z));

        public void Dispose() => m_game.Dispose();
    }
}
