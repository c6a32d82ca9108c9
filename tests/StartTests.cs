using System;
using System.IO;
using SpaceCraft;
using Xunit;

namespace CalviRio.PlanetCrafterTeleport.Tests
{
    public class StartTests
    {
        [Fact]
        public void TipOnceThenReadyNoticeNamingTheBoundKeys()
        {
            string dir = Path.Combine(Path.GetTempPath(), "cvt-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "calvirio.planetcrafter.teleport.cfg"),
                "[Controls]\nTeleportKey = <Keyboard>/f8\nPanelKey = <Keyboard>/f4\n");
            using (var game = new Game(dir))
            {
                game.Do("frames 30");
                Assert.True(game.Shows("CALVIRIO TELEPORT IS READY") && game.Shows("F4 opens Places") && game.Shows("press F8 to go there"));
                // Another save in the same session gets the short notice, not the tip again.
                Managers.GetManager<SavedDataHandler>().saveName = "Survival-2";
                game.Do("frames 30");
                Assert.False(game.Shows("CALVIRIO TELEPORT IS READY"));
                Assert.True(game.Shows("Ready. F4 opens Places, F8 teleports to a copied spot."));
                // The config keeps that the tip was shown, so the next start has the short notice.
                game.Restart();
                game.Do("frames 30");
                Assert.False(game.Shows("CALVIRIO TELEPORT IS READY"));
                Assert.True(game.Shows("Ready. F4 opens Places, F8 teleports to a copied spot."));
            }
        }
    }
}
