using Xunit;

namespace CalviRio.PlanetCrafterTeleport.Tests
{
    public class StartTests
    {
        [Fact]
        public void FirstRunTipThenShortReadyNotice()
        {
            using (var game = new Game())
            {
                game.Do("frames 30");
                Assert.True(game.Shows("CALVIRIO TELEPORT IS READY"));
                Assert.True(game.Shows("F3 opens Places") && game.Shows("press F7"));
                game.Restart();
                game.Do("frames 30");
                Assert.False(game.Shows("CALVIRIO TELEPORT IS READY"));
                Assert.True(game.Shows("Ready. F3 opens Places, F7 teleports to a copied spot."));
            }
        }
    }
}
