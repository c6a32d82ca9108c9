/*
 * Drives the settings pages through the Game harness and checks what lands in the config file, the
 * log and the clipboard. Settings opens the panel and picks a tab by clicking; WithCfg prepares a
 * fresh folder whose config exists before the plug-in starts; Cfg reads the file back after each
 * change. Several facts reach a control by counting Down presses from a tab, so the order of
 * controls on each page is part of what they check. The last facts call Plugin.SetBinding,
 * Prefs.Reset and Prefs.Migrate directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace CalviRio.PlanetCrafterTeleport.Tests
{
    public class SettingsTests
    {
        const string Down = "key <Keyboard>/downArrow", Enter = "key <Keyboard>/enter";

        /// <summary>
        /// Reads the config the plug-in keeps in the game's folder. Its lines take the form Name =
        /// value.
        /// </summary>
        static string Cfg(Game game) { return File.ReadAllText(Path.Combine(game.Dir, "calvirio.planetcrafter.teleport.cfg")); }

        // A folder whose config file is written before the plug-in starts.
        static string WithCfg(string text)
        {
            // Each call gets a new folder named by a GUID, so a config written for one fact never
            // carries into another.
            string dir = Path.Combine(Path.GetTempPath(), "cvt-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "calvirio.planetcrafter.teleport.cfg"), text);
            return dir;
        }

        static Game Settings(Game game, string section)
        {
            // Every settings check starts from the places page, so the panel is opened first and
            // Settings is reached from there.
            return game.Open().Do("click Settings", "frames 2", "click " + section, "frames 2");
        }

        [Fact]
        public void ControlsChangeBindsAtOnceThenClearAndRestore()
        {
            using (var game = new Game())
            {
                // The seventh control down from the Controls tab is Return's Change.
                Settings(game.Do("frames 30"), "Controls").Do(Down, Down, Down, Down, Down, Down, Down, Enter, "frames 2",
                    "key <Keyboard>/k", "frames 2");
                // The key is bound and written to the file as soon as it is pressed, with no
                // separate confirm step.
                Assert.True(game.Shows("Return to previous spot is now K."));
                Assert.Contains("BackKey = <Keyboard>/k", Cfg(game));
                // F3 closes the panel first, so that the K press reaches the game as the Return
                // action.
                game.Do("key <Keyboard>/f3", "frames 2", "key <Keyboard>/k", "frames 2");
                Assert.True(game.Logged("Return pressed (action)."));
                // The eighth is Return's Clear.
                Settings(game, "Controls").Do(Down, Down, Down, Down, Down, Down, Down, Down, Enter, "frames 2");
                Assert.True(game.Shows("Return to previous spot: not set."));
                // Clearing stores an empty value, so the line ends right after the equals sign.
                Assert.Contains("BackKey = \n", Cfg(game));
                // The first click only asks for confirmation and changes nothing; clicking Restore
                // carries it out.
                game.Do("click Restore control defaults", "frames 2");
                Assert.Contains("BackKey = \n", Cfg(game));
                game.Do("click Restore", "frames 2");
                // Only Return had moved from its default, so one setting is reported.
                Assert.True(game.Shows("Controls: 1 setting back to its default."));
                Assert.Contains("BackKey = <Keyboard>/f10", Cfg(game));
            }
        }

        [Fact]
        public void AppearanceShowsAtOnceWithinItsLimitsWithUndoAndRestore()
        {
            using (var game = new Game())
            {
                // Down five from the Appearance tab is the size stepper; right steps it up.
                Settings(game.Do("frames 30"), "Appearance").Do(Down, Down, Down, Down, Down);
                for (int i = 0; i < 7; i++) game.Do("key <Keyboard>/rightArrow", "frames 2");
                Assert.True(game.Shows("160%"));
                // Each change applies at once, while the page is still open.
                game.Do("click Left", "frames 2", "click Comfortable", "frames 2", "click −", "frames 2");
                Assert.True(game.Shows("91%") && game.Shows("Changed."));
                // Panel side Left moves the panel's labels near the left edge of the screen.
                Assert.True(GUIHost.Labels.First(l => l.Text == "Panel side").Rect.x < 100);
                Assert.Contains("Rows = Comfortable", Cfg(game));
                // Undo takes back only the last change, the − step. Left and Comfortable stay in
                // place.
                game.Do("click Undo", "frames 2");
                Assert.True(game.Shows("96%"));
                // At 160% the last control is scrolled out of sight; End reaches it.
                game.Do("key <Keyboard>/end", Enter, "frames 2");
                // Size, side and rows all differ from their defaults, hence three. Afterwards the
                // size reads 100% and the panel is back on the right.
                Assert.True(game.Shows("Appearance: 3 settings back to their defaults."));
                Assert.True(game.Shows("100%") && GUIHost.Labels.First(l => l.Text == "Panel side").Rect.x > 960);
            }
        }

        [Fact]
        public void BehaviourCloseAfterReopensSoundsTipAndRestore()
        {
            using (var game = new Game())
            {
                // Saves a place at the start point, then teleports away to (100, 100), so there is
                // somewhere to go back to.
                game.Do("frames 30").Open().Do("click Save here", "frames 3", "key <Keyboard>/f3", "frames 2",
                    "clip /tp 100 ~ 100", "key <Keyboard>/f7", "frames 30");
                // A new session, so no place is selected and the row's name is the only such label.
                game.Restart();
                // Down five is Close after a teleport (off), one more is Sounds (on, with a tone).
                Settings(game.Do("frames 30"), "Behaviour").Do(Down, Down, Down, Down, Down, Enter, "frames 2", Down, Enter, "frames 2");
                // Turning Sounds on plays a confirming tone, which is recorded in the log.
                Assert.True(game.Logged("[sound] pritavia-ok"));
                // The openings counted so far. The jump below must add exactly one, because the
                // panel reopens after a teleport.
                int opened = game.Log.Count(l => l.Contains("Panel opened"));
                game.Do("click Back to Places", "frames 2", "click Near Crashed Ranch", "frames 60");
                Assert.Equal(10f, game.At.x, 2);
                Assert.Equal(opened + 1, game.Log.Count(l => l.Contains("Panel opened")));
                // A landing at height 5 is refused, and the refusal plays the other tone.
                game.Do("key <Keyboard>/f3", "frames 2", "clip /tp 100 5 100", "key <Keyboard>/f7", "frames 30");
                Assert.True(game.Logged("[sound] pritavia-no"));
                Settings(game, "Behaviour").Do("click Show the first-run tip again", "frames 3");
                Assert.True(game.Shows("CALVIRIO TELEPORT IS READY"));
                Settings(game, "Behaviour").Do("click Restore behaviour defaults", "frames 2");
                // Only Close after a teleport and Sounds were changed, so two settings are
                // reported.
                Assert.True(game.Shows("Behaviour: 2 settings back to their defaults."));
            }
        }

        [Fact]
        public void HelpShowsKeysAndPathsCopiesDiagnosticsAndOpensTheMap()
        {
            using (var game = new Game())
            {
                game.Do("frames 30").Open().Do("click Save here", "frames 3", "key <Keyboard>/f3", "frames 2",
                    "clip /tp 100 5 100", "key <Keyboard>/f7", "frames 30");
                Settings(game, "Help");
                // Help lists the Return key, the mod's name and the path of the places file.
                Assert.True(game.Shows("F10") && game.Shows("CalviRio Teleport 0.3.3") && game.Shows(game.PlacesPath));
                // Copy diagnostics puts a report on the clipboard. End and Enter then act on the
                // page's last control, which opens the map and is logged as an open request.
                game.Do("click Copy diagnostics", "frames 2", "key <Keyboard>/end", Enter, "frames 2");
                Assert.Contains("Mod: CalviRio Teleport 0.3.3", game.Clip);
                Assert.Contains("Appearance.TextSize: 100", game.Clip);
                Assert.Contains("Key Return: <Keyboard>/f10", game.Clip);
                Assert.Contains("1 saves, 1 places", game.Clip);
                // The refused landing from earlier is listed by its message key.
                Assert.Contains("Recent refusals/failures: land.noRoom @", game.Clip);
                // The report carries settings and counts but no place names or coordinates.
                Assert.DoesNotContain("Near Crashed Ranch", game.Clip);
                Assert.DoesNotContain("100, 5, 100", game.Clip);
                Assert.True(game.Logged("[open] https://calvirio.example/planet-crafter-map/"));
            }
        }

        [Fact]
        public void StartMovesAnOlderConfigOntoTheNewDefaults()
        {
            // A version 1 config that still holds the old defaults.
            string dir = WithCfg("[Appearance]\nRows = Comfortable\n[Behaviour]\nRowClick = Select\n[State]\nConfigVersion = 1\n");
            using (var game = new Game(dir))
            {
                // Each setting still on an old default is moved to the new one and logged, and the
                // stored version becomes 2.
                Assert.True(game.Logged("Settings: Appearance.Rows is now Compact"));
                Assert.True(game.Logged("Settings: Behaviour.RowClick is now Teleport"));
                Assert.Contains("Rows = Compact", Cfg(game));
                Assert.Contains("ConfigVersion = 2", Cfg(game));
            }
        }

        [Fact]
        public void SetBindingRefusesTakenKeysAndCaptureRefusesTheWrongDevice()
        {
            // Teleport already shares the game's inventory key, as an edited file may leave it.
            using (var game = new Game(WithCfg("[Controls]\nTeleportKey = <Keyboard>/tab\n")))
            {
                // The single Plugin instance that the game created.
                var plugin = UnityEngine.Object.FindObjectsByType<Plugin>(FindObjectsSortMode.None)[0];
                // SetBinding returns null on success and a refusal message otherwise. M is refused
                // because the game's map action holds it.
                Assert.Equal(L.T("bind.takenGame", "open map"), plugin.SetBinding("Return", "<Keyboard>/m"));
                // The path is matched after trimming and without regard to case, so "
                // <keyboard>/F3 " still hits the panel's own key.
                Assert.Equal(L.T("bind.taken", L.T("act.Places")), plugin.SetBinding("Return", " <keyboard>/F3 "));
                // Ours wins over the game's when both hold the key.
                Assert.Equal(L.T("bind.taken", L.T("act.Teleport")), plugin.SetBinding("Return", "<Keyboard>/tab"));
                // Another pad family reaches the same button as the game's <Gamepad> jump.
                Assert.Equal(L.T("bind.takenGame", "jump"), plugin.SetBinding("PadReturn", "<XInputController>/buttonSouth"));
                // The refusals leave Return on its F10 default. Setting a key to the one it
                // already holds succeeds.
                Assert.Equal("<Keyboard>/f10", plugin.Binding("Return"));
                Assert.Null(plugin.SetBinding("Return", "<Keyboard>/f10"));
                Settings(game.Do("frames 30"), "Controls");
                // The Controls page flags the overlap between the Teleport key and the game's
                // inventory key.
                Assert.True(game.Shows("The game also uses this for open inventory."));
                // The last Change is the controller Return's: a key is refused and it keeps waiting.
                game.Do("click Change", "frames 2", "key <Keyboard>/k", "frames 2");
                Assert.True(game.Shows(L.T("bind.wantButton")) && game.Shows("Press the new button"));
                // With no button pressed, the wait runs out, nothing is bound, and PadReturn stays
                // empty.
                game.Do("frames 480");
                Assert.True(game.Shows("Nothing changed.") && !game.Shows("Press the new button"));
                Assert.Equal("", plugin.Binding("PadReturn"));
            }
        }

        [Fact]
        public void ResetCountsOnlySettingsThatReallyMoved()
        {
            // A already equals its default, so resetting it moves nothing. B goes from "changed"
            // to "b" and counts. C's setter ignores the write, so it stays at 7 and is not
            // counted. D sits in section T, and its throwing setter shows that Reset("S") never
            // touches it. That makes 1, and a second reset finds nothing left to move.
            string a = "a", b = "changed", c = "7";
            var prefs = new Prefs();
            prefs.Add("S", "A", "a", () => a, v => a = v);
            prefs.Add("S", "B", "b", () => b, v => b = v);
            prefs.Add("S", "C", "5", () => c, v => { });
            prefs.Add("T", "D", "d", () => "other", v => throw new InvalidOperationException());
            Assert.Equal(1, prefs.Reset("S"));
            Assert.Equal("b", b);
            Assert.Equal(0, prefs.Reset("S"));
        }

        [Fact]
        public void MigrateLeavesACurrentConfigAlone()
        {
            var values = new Dictionary<string, string> { ["Appearance.Rows"] = "Comfortable", ["Behaviour.RowClick"] = "Select" };
            // At version 2 nothing is migrated, even for old values, and the throwing setter shows
            // that nothing is written.
            Assert.Empty(Prefs.Migrate(2, id => values[id], (id, v) => throw new InvalidOperationException()));
            var current = new Dictionary<string, string> { ["Appearance.Rows"] = "Compact", ["Behaviour.RowClick"] = "Teleport" };
            // From version 1, values already on the new defaults need no change, so no changes are
            // listed.
            Assert.Empty(Prefs.Migrate(1, id => current[id], (id, v) => throw new InvalidOperationException()));
        }
    }
}
