using System.Linq;
using Example;
using SpaceCraft;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using Object = UnityEngine.Object;

namespace CalviRio.PlanetCrafterTeleport.Tests
{
    // Teleport from the clipboard (F7), Return (F10) and the ready notice, driven as in the example.
    public class TeleportTests
    {
        const string F7 = "key <Keyboard>/f7", F10 = "key <Keyboard>/f10";

        [Fact]
        public void ClipboardTeleportLandsAndIsRemembered()
        {
            using (var game = new Game())
            {
                game.Do("frames 30", "clip /tp 100 ~ 100", F7, "frames 20");
                Assert.Equal(20.08f, game.At.y, 2);
                Assert.True(game.Shows("Teleported to 100, ~, 100."));
                game.Do("clip /tp 300 0 300", F7, "frames 10");
                Assert.Equal(new Vector3(300f, 0.08f, 300f), game.At);
                // Both landings in Recently travelled and the rock as the Return spot, read back
                // in the next session.
                game.Restart();
                game.Do("frames 30").Open();
                Assert.True(game.Shows("300, 0, 300") && game.Shows("100, ~, 100") && game.Shows("Return to Red Rock"));
            }
        }

        [Fact]
        public void ReturnKeepsTheHeightAndSwapsBack()
        {
            using (var game = new Game())
            {
                // A roof from 5 to 7 m over the spot: a return at the exact height lands under it.
                var roof = new GameObject("Roof").AddComponent<BoxCollider>();
                roof.transform.position = new Vector3(200f, 6f, 200f); roof.size = new Vector3(10f, 2f, 10f);
                game.Do("frames 30", "clip /tp 200 0 200", F7, "frames 10", "clip /tp 100 ~ 100", F7, "frames 10");
                game.Do(F10, "frames 10");
                Assert.Equal(new Vector3(200f, 0.08f, 200f), game.At);
                Assert.True(game.Shows("Back where you were."));
                game.Do(F10, "frames 10");
                Assert.Equal(new Vector3(100f, 20.08f, 100f), game.At);
                // The spot belongs to the planet it was left on.
                World.Planet.id = "Humble";
                game.Do(F10, "frames 10");
                Assert.True(game.Shows("Nothing to return to on this planet yet."));
                Assert.Equal(new Vector3(100f, 20.08f, 100f), game.At);
            }
        }

        [Fact]
        public void LandingRules()
        {
            using (var game = new Game())
            {
                // The player's own capsule under the ray is passed, not stood on.
                game.Do("frames 30", "clip /tp 10.2 ~ 10", F7, "frames 10");
                Assert.Equal(0.08f, game.At.y, 2);
                var slope = new GameObject("Slope").AddComponent<BoxCollider>();
                slope.transform.position = new Vector3(200f, 5f, 200f); slope.size = new Vector3(10f, 10f, 10f);
                slope.topNormal = new Vector3(0.8f, 0.6f, 0f);
                Assert.True(game.Do("clip /tp 200 ~ 200", F7, "frames 10").Shows("That ground is too steep to stand on. You have not moved."));
                // Ground beside the rock, but the standing capsule would reach into it.
                Assert.True(game.Do("clip /tp 89.8 ~ 100", F7, "frames 10").Shows("No standing room at this destination. You have not moved."));
                Assert.True(game.Do("clip /tp 100 50 100", F7, "frames 10").Shows("No safe ground at this destination. You have not moved."));
                Assert.Equal(0.08f, game.At.y, 2);
                // Water is neither ground nor a blocker: the player stands on the bed under it.
                var water = new GameObject("Lake").AddComponent<BoxCollider>();
                water.transform.position = new Vector3(250f, 2f, 250f); water.size = new Vector3(10f, 4f, 10f);
                water.gameObject.AddComponent<WaterVolume>();
                game.Do("clip /tp 250 ~ 250", F7, "frames 10");
                Assert.Equal(new Vector3(250f, 0.08f, 250f), game.At);
                // A crate that both forces and refuses contact with the player's layer.
                var crate = new GameObject("Crate").AddComponent<BoxCollider>();
                crate.transform.position = new Vector3(300f, 0.5f, 300f);
                crate.includeLayers = crate.excludeLayers = 1;
                Assert.True(game.Do("clip /tp 300 ~ 300", F7, "frames 10").Shows("This surface has conflicting collision rules. Choose another spot."));
                Assert.Equal(new Vector3(250f, 0.08f, 250f), game.At);
            }
        }

        [Fact]
        public void RefusedBeforeLanding()
        {
            using (var game = new Game())
            {
                game.Do("frames 30");
                World.Windows.OpenUi(DataConfig.UiType.Inventory);
                Assert.True(game.Do("clip /tp 100 ~ 100", F7, "frames 10").Shows("Close the open menu, then try again. You have not moved."));
                World.Windows.OpenUi(DataConfig.UiType.None);
                PlayerCanAct act = World.Player.GetPlayerCanAct();
                act.canMove = false;
                Assert.True(game.Do(F7, "frames 10").Shows("You can't teleport while you can't move. You have not moved."));
                act.canMove = true; act.canMoveAfterStart = false;
                // The first notice runs out (6 s) before the next is read.
                Assert.True(game.Do("frames 400", F7, "frames 10").Shows("You can't teleport while you can't move. You have not moved."));
                act.canMoveAfterStart = true;
                Managers.GetManager<PlanetLoader>().planet = null;
                Assert.True(game.Do(F7, "frames 10").Shows("Load into your world first. You have not moved."));
                Managers.GetManager<PlanetLoader>().planet = World.Planet;
                Assert.Equal(new Vector3(10f, 0f, 10f), game.At);
                // No one /tp line: the paste box, with the empty-clipboard note or the line and its fault.
                Assert.True(game.Do("clip ", F7, "frames 10").Shows("Your clipboard is empty."));
                game.Do("click Close", "frames 3", "clip /tp 785 31", F7, "frames 10");
                Assert.True(game.Shows("/tp 785 31") && game.Shows("Put three values after /tp: x y z, or x ~ z."));
            }
        }

        [Fact]
        public void RefusedTeleportSwitchesTheLedgeOffAndUnloadsTheSector()
        {
            using (var game = new Game())
            {
                game.Do("frames 30", "clip /tp 400 50 400", F7, "frames 30");
                Assert.True(game.Logged("Destination: 1 far-switched objects on") && game.Shows("No safe ground"));
                GameObject ledge = Object.FindObjectsByType<GameObject>(FindObjectsSortMode.None).Single(g => g.name == "Ledge");
                Assert.False(ledge.activeSelf);
                Assert.False(SceneManager.GetSceneByName("Sector-Canyon").isLoaded);
                // Asked again, the sector loads and the ledge wakes for the landing.
                game.Do("clip /tp 400 ~ 400", F7, "frames 30");
                Assert.Equal(new Vector3(400f, 30.08f, 400f), game.At);
            }
        }
    }
}
