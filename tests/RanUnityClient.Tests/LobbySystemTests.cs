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

            b.Until("RemotePlayer_1_Alicia", "RemotePlayer_1_Alicia");
            b.Do("tap RemotePlayer_1_Alicia");
            Assert.Contains("Name  text=\"Alicia\"", b.Until("RanPlayerTapWindow", "Alicia"));

            a.Do("tap Mob_1000001_crow1");
            var mob = PlayerDriver.Ground(a.Screen("Mob_1000001_crow1"));
            var ring = PlayerDriver.Ground(a.Until("TargetRing", "TargetRing"));
            Assert.Equal(mob, ring);
        }
    }
}
