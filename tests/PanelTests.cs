/*
 * Drives the teleport panel end to end through the Game harness. Each fact runs frames, clicks
 * labels by their text and presses input paths with Do, then checks the drawn GUIHost labels, the
 * log, the player position At and the places file. WithPlaces seeds that file, restarts so the
 * session loads it, then moves the player with a clipboard /tp and F7, so distances are measured
 * from a known spot. The helpers read layout from GUIHost.Labels: rows are ordered by their y, and
 * a place counts as selected when its name is drawn twice. The last three facts call Nav, PadInput
 * and PlaceStore directly, with no running game.
 */
using System.IO;
using System.Linq;
using System.Text;
using Example;
using SpaceCraft;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace CalviRio.PlanetCrafterTeleport.Tests
{
    public class PanelTests
    {
        // Five places (a favourite, one in a group) and a recent one; the player then stands at (10, 10).
        private const string Places = "{\"v\":4,\"saves\":{\"Survival-1\":{\"seed\":12345,\"planets\":{\"prime\":{\"saved\":["
            + "{\"n\":\"Zeta Mine\",\"x\":300,\"z\":0,\"y\":0,\"g\":\"Mines\"},{\"n\":\"Alpha Base\",\"x\":50,\"z\":0,\"y\":0,\"fav\":true},"
            + "{\"n\":\"Delta\",\"x\":200,\"z\":10,\"y\":0},{\"n\":\"Beta Rock\",\"x\":100,\"z\":100,\"y\":20},{\"n\":\"Crater\",\"x\":-1500,\"z\":0,\"y\":0}],"
            + "\"recent\":[{\"n\":\"Quarry\",\"x\":20,\"z\":20,\"y\":0}]}}}}}";

        private static Game WithPlaces()
        {
            var game = new Game();
            // Written before Restart so the restarted session loads these places rather than
            // starting with an empty list.
            File.WriteAllText(game.PlacesPath, Places);
            game.Restart();
            // The clipboard holds a /tp command and F7 runs it; the forty frames let the jump
            // finish before anything is measured from (10, 10).
            return game.Do("frames 30", "clip /tp 10 ~ 10", "key <Keyboard>/f7", "frames 40");
        }

        /// <summary>
        /// Returns the vertical position of the first label with this exact text, and ordering
        /// checks sort names by it. First throws when no label matches, so a missing row fails
        /// loudly rather than being skipped.
        /// </summary>
        private static float Y(string label) { return GUIHost.Labels.First(l => l.Text == label).Rect.y; }
        // A selected place's name shows twice: on its row and above its actions.
        private static bool Selected(string name) { return GUIHost.Labels.Count(l => l.Text == name) == 2; }
        /// <summary>
        /// The panel is taken as open while its Save here label is drawn.
        /// </summary>
        private static bool Open() { return GUIHost.Labels.Any(l => l.Text == "Save here"); }

        [Fact]
        public void OpensInAWorldOnlyHoldsTheGameAndClosesByEscKeyOrClose()
        {
            using (var game = new Game())
            {
                InputActionMap play = World.Player.GetComponent<PlayerInputDispatcher>().inputMap.actionMaps[0];
                // Locking the cursor first lets the later checks see the panel free it on open and
                // lock it again on close.
                Cursor.lockState = CursorLockMode.Locked;
                game.Do("frames 30").Open();
                Assert.True(Open() && Cursor.lockState == CursorLockMode.None && Cursor.visible);
                // While the panel is open, every action in the player's first input map is
                // disabled, so game input cannot fire underneath it.
                Assert.All(play.actions, a => Assert.False(a.enabled));
                game.Do("key <Keyboard>/escape", "frames 2");
                Assert.False(Open());
                Assert.True(Cursor.lockState == CursorLockMode.Locked && play.actions.All(a => a.enabled));
                // The opening key toggles, so pressing F3 again closes the panel, and the log
                // names the route that closed it.
                game.Open().Do("key <Keyboard>/f3", "frames 2");
                Assert.True(game.Logged("Panel closed (the key again)."));
                game.Open().Do("click Settings", "frames 2", "click Close", "frames 2");
                Assert.True(game.Logged("Panel closed (Close)."));

                // With another game window open, the panel refuses to open and shows a message
                // instead. The window is closed again before the next case.
                World.Windows.OpenUi(DataConfig.UiType.Inventory);
                game.Open();
                Assert.True(!Open() && game.Shows(L.T("tp.menuOpen")));
                World.Windows.OpenUi(DataConfig.UiType.None);
                // A null planet makes the panel treat the player as outside a world, and its
                // refusal message names the opening key.
                Managers.GetManager<PlanetLoader>().planet = null;
                game.Open();
                Assert.True(!Open() && game.Shows(L.T("panel.notInWorld", "F3")));
            }
        }

        [Fact]
        public void SaveHereNamesTheSpotSelectsItAndWritesTheFile()
        {
            using (var game = new Game())
            {
                // Save here names the spot after a nearby landmark, and the new place becomes the
                // selected one.
                game.Do("frames 30").Open().Do("click Save here", "frames 2");
                Assert.True(game.Shows(L.T("save.done", "Near Crashed Ranch")) && Selected("Near Crashed Ranch"));
                // Far out at (2000, 2000) no landmark name is used, so the name falls back to the
                // planet name and the x, z coordinates.
                game.Do("key <Keyboard>/escape", "clip /tp 2000 ~ 2000", "key <Keyboard>/f7", "frames 40");
                game.Open().Do("click Save here", "frames 2");
                Assert.True(Selected("Prime 2000, 2000"));
                // The file is read while the panel is still open, so each save has already been
                // written by then.
                string file = File.ReadAllText(game.PlacesPath);
                Assert.True(file.Contains("\"Near Crashed Ranch\"") && file.Contains("\"Prime 2000, 2000\""));
            }
        }

        [Fact]
        public void MyPlacesListsFavouritesGroupsRecentFiltersSortsAndMeasures()
        {
            using (var game = WithPlaces())
            {
                game.Open();
                string[] order = { "FAVOURITES", "Alpha Base", "MY PLACES", "Beta Rock", "Mines", "Zeta Mine", "RECENTLY TRAVELLED", "Quarry" };
                // OrderBy is stable, so the array equals its own sort only when these labels are
                // drawn top to bottom in exactly this order: favourites, then places, then the
                // Mines group, then recent.
                Assert.Equal(order, order.OrderBy(Y));
                // Distance is horizontal, with height shown apart. Beta Rock at (100, 100) from
                // (10, 10) is sqrt(90² + 90²) ≈ 127 m. Crater at x −1500 is 1510 m away, which
                // shows as 1.5 km. Delta, about 190 m away, is drawn above Crater because the list
                // starts sorted by nearest.
                Assert.True(game.Shows("127 m · 20 m above you") && game.Shows("1.5 km") && Y("Delta") < Y("Crater"));
                // The sort button names the current order. Clicking it switches from nearest to
                // A–Z, which puts Crater before Delta.
                game.Do("click Nearest", "frames 2");
                Assert.True(game.Shows("A–Z") && Y("Crater") < Y("Delta"));
                // The search matches parts of names and filters the recent list too: Delta
                // contains "ta", while Crater and Quarry do not.
                game.Do("click Search your places", "type ta", "frames 2");
                Assert.True(game.Shows("Delta") && !game.Shows("Crater") && !game.Shows("Quarry"));
            }
        }

        [Fact]
        public void ClickGoesOrSelectsByRowClickAndRightClickSelects()
        {
            using (var game = WithPlaces())
            {
                // A right-click only selects, so the player stays near x 10.
                game.Open().Do("rclick Delta", "frames 40");
                Assert.True(Selected("Delta") && game.At.x < 11f);
                // With the default behaviour, a plain click on a row teleports.
                game.Do("click Crater", "frames 40");
                Assert.Equal(-1500f, game.At.x, 1);
                // Behaviour's Selects it changes what a row click does. Escape then leaves
                // Settings and returns to the places list.
                game.Open().Do("click Settings", "frames 2", "click Behaviour", "frames 2", "click Selects it", "frames 2", "key <Keyboard>/escape", "frames 2");
                game.Do("click Beta Rock", "frames 40");
                // Now the click selects Beta Rock, and the player stays at Crater's x of −1500.
                Assert.True(Selected("Beta Rock") && game.At.x < -1499f);
            }
        }

        [Fact]
        public void SelectedPlaceNoteFavouriteRenameDeleteUndoAndMap()
        {
            using (var game = WithPlaces())
            {
                // → on the focused row opens its note box: typed, then a preset, then deleted.
                game.Open().Do("rclick Delta", "key <Keyboard>/downArrow", "key <Keyboard>/upArrow", "key <Keyboard>/rightArrow", "frames 2",
                    "type by the cave", "key <Keyboard>/enter", "frames 2");
                // Pressing Enter in the note box writes the note to the file at once, under a note
                // key.
                Assert.Contains("\"note\":\"by the cave\"", File.ReadAllText(game.PlacesPath));
                // Clicking a preset stores that preset's text as the note.
                game.Do("key <Keyboard>/rightArrow", "frames 2", "click " + L.T("note.preset.locked"), "frames 2");
                Assert.Contains(":\"" + L.T("note.preset.locked") + "\"", File.ReadAllText(game.PlacesPath));
                // Down then up brings keyboard focus back to the selected row before → reopens its
                // box. Deleting the note removes the note key from the file entirely.
                game.Do("key <Keyboard>/downArrow", "key <Keyboard>/upArrow", "key <Keyboard>/rightArrow", "frames 2", "click " + L.T("note.delete"), "frames 2");
                Assert.True(game.Shows(L.T("note.deleted", "Delta")));
                Assert.DoesNotContain("\"note\"", File.ReadAllText(game.PlacesPath));

                // Favourite flips to Unfavourite on the same place, so the next click takes it
                // back.
                game.Do("click Favourite", "frames 2");
                Assert.True(game.Shows(L.T("fav.on", "Delta")));
                // Five backspaces erase all of "Delta". An empty name is refused and the rename
                // box stays open, so the "Lake" typed next goes into it.
                game.Do("click Unfavourite", "frames 2", "click Rename", "frames 2", "type \b\b\b\b\b", "key <Keyboard>/enter", "frames 2");
                Assert.True(game.Shows(L.T("rename.empty")));
                game.Do("type Lake", "key <Keyboard>/enter", "frames 2", "click Delete", "frames 2");
                Assert.True(game.Shows(L.T("delete.done", "Lake")));
                Assert.DoesNotContain("Lake", File.ReadAllText(game.PlacesPath));
                // Undo puts the deleted place back in the file and selects it. Show on map then
                // logs a link carrying Delta's old x and z (200, 10), the new name and the planet.
                game.Do("click Undo", "frames 2", "click Show on map", "frames 2");
                Assert.True(Selected("Lake") && game.Logged("#spot=200,10,Lake,,prime"));
                Assert.Contains("\"Lake\"", File.ReadAllText(game.PlacesPath));
            }
        }

        [Fact]
        public void FromClipboardAndThePasteBoxTeleportImportOrKeepTheText()
        {
            using (var game = new Game())
            {
                // Text that is not a single place opens the paste box with a notice instead of
                // acting on it.
                game.Do("frames 30", "clip hello there").Open().Do("click From clipboard", "frames 2");
                Assert.True(game.Shows(L.T("paste.notOne")));
                // A /tp with only two numbers is refused, and its text stays in the box.
                game.Do("type /tp 5 6", "key <Keyboard>/enter", "frames 2");
                Assert.True(game.Shows("/tp 5 6") && game.Shows(L.T("tp.threeValues")));
                // Typing appends to the kept text, so the box reads "/tp 5 6 7" and its third
                // number becomes z.
                game.Do("type  7", "key <Keyboard>/enter", "frames 40");
                Assert.Equal(7f, game.At.z, 1);
                // A valid /tp on the clipboard teleports straight from the button, with no paste
                // box.
                game.Do("clip /tp 120 ~ -30").Open().Do("click From clipboard", "frames 40");
                Assert.Equal(120f, game.At.x, 1);
                string spots = "{\"label\":\"Trip\",\"spots\":[{\"n\":\"Spring\",\"x\":150,\"z\":-40,\"g\":\"Water\"}]}";
                // A map link whose fragment carries a Base64Url-encoded UTF-8 set of spots is read
                // as an import, listing each spot with its group.
                game.Clip = Panel.MapUrl + "#spots=1.b" + SpotSet.Base64Url(Encoding.UTF8.GetBytes(spots));
                game.Open().Do("click From clipboard", "frames 2");
                Assert.True(game.Shows("Spring") && game.Shows("Water"));
            }
        }

        [Fact]
        public void KeyboardAloneAndControllerAloneWithTheirPrompts()
        {
            using (var game = WithPlaces())
            {
                game.Open();
                // Keyboard prompts show while no controller input has been seen.
                Assert.True(game.Shows("Esc / F3"));
                // End moves the selection to the last row, which is the recent Quarry.
                game.Do("key <Keyboard>/end", "frames 2");
                Assert.True(Selected("Quarry"));
                // Home and Enter act on the top control; the Behaviour label shows the page this
                // opens.
                game.Do("key <Keyboard>/home", "key <Keyboard>/enter", "frames 2");
                Assert.True(game.Shows("Behaviour"));
                // Escape returns to the places list. Tab, PageDown and the arrow keys then move
                // the selection down to Delta, and Shift+Tab steps back one row to Beta Rock.
                game.Do("key <Keyboard>/escape", "key <Keyboard>/tab", "key <Keyboard>/tab", "key <Keyboard>/pageDown", "key <Keyboard>/downArrow", "frames 2");
                Assert.True(Selected("Delta"));
                game.Do("key <Keyboard>/leftShift <Keyboard>/tab", "frames 2");
                Assert.True(Selected("Beta Rock"));
                // Enter on a selected row teleports, as the default row click does.
                game.Do("key <Keyboard>/enter", "frames 40");
                Assert.Equal(100f, game.At.x, 1);

                // The press that opens the panel already puts the controller's keys on the prompts.
                game.Do("key <Gamepad>/select", "frames 12");
                Assert.True(game.Shows("D-pad →") && !game.Shows("Esc / F3"));
                // This button sequence ends with the new place, named after a landmark near (100,
                // 100), being favourited.
                game.Do("key <Gamepad>/buttonWest", "frames 2", "key <Gamepad>/buttonNorth", "key <Gamepad>/dpad/down", "key <Gamepad>/buttonSouth", "frames 2");
                Assert.True(game.Shows(L.T("fav.on", "Near Red Rock")));
                // The right shoulder changes the list view, which then draws the NEAREST heading.
                game.Do("key <Gamepad>/rightShoulder", "frames 2");
                Assert.True(game.Shows("NEAREST"));
                // After the left shoulder, the d-pad moves focus down the rows. Right opens the
                // focused row's note box, as → does on the keyboard, and south confirms the note.
                game.Do("key <Gamepad>/leftShoulder", "key <Gamepad>/dpad/down", "key <Gamepad>/dpad/down", "key <Gamepad>/dpad/down", "key <Gamepad>/dpad/down",
                    "key <Gamepad>/dpad/right", "key <Gamepad>/buttonSouth", "frames 2");
                Assert.True(game.Shows(L.T("note.saved", "Near Red Rock")));
                // East backs out and closes the panel.
                game.Do("key <Gamepad>/buttonEast", "frames 2");
                Assert.False(Open());
            }
        }

        [Fact]
        public void NavMovesAVanishedFocusToANeighbourAndPopRestores()
        {
            var nav = new Nav();
            // Nav keeps focus by id across frames; each Begin…End pass lists the ids drawn in that
            // frame.
            nav.Begin(); nav.Add("a"); nav.Add("b"); nav.Add("c"); nav.End();
            nav.Set("b", true);
            // When b vanishes, focus moves to the id after it, c. When c goes too, a, the only id
            // left, takes focus.
            nav.Begin(); nav.Add("a"); nav.Add("c"); nav.End();
            Assert.Equal("c", nav.Focus);
            nav.Begin(); nav.Add("a"); nav.End();
            Assert.Equal("a", nav.Focus);
            // Push saves the current focus and moves focus into a dialog. Pop brings back a, even
            // though focus moved within the dialog.
            nav.Push("d:ok");
            nav.Begin(); nav.Add("d:ok"); nav.Add("d:cancel"); nav.End();
            nav.Move(1);
            Assert.Equal("d:cancel", nav.Focus);
            nav.Pop();
            Assert.Equal("a", nav.Focus);
        }

        [Fact]
        public void PadInputLeavesTextKeysToAFieldBeingTypedIn()
        {
            var input = new PadInput();
            Cmd Read(string key, bool typing)
            {
                // Runs one input frame: the keys are pressed, and the command is read between
                // BeginFrame and EndFrame.
                InputHost.Press(key.Split(' '));
                InputHost.BeginFrame();
                Cmd cmd = input.Read(typing);
                InputHost.EndFrame();
                return cmd;
            }
            // InputHost is static, so keys held from earlier facts are cleared first.
            InputHost.Reset();
            // While a field is being typed in, keys that move a caret give no command, so they
            // stay with the text.
            foreach (string key in new[] { "<Keyboard>/leftArrow", "<Keyboard>/rightArrow", "<Keyboard>/home", "<Keyboard>/end" })
                Assert.Equal(Cmd.None, Read(key, true));
            // The same left key is a command when nothing is being typed.
            Assert.Equal(Cmd.Left, Read("<Keyboard>/leftArrow", false));
            // Keys that a text field has no use for still give commands while typing.
            Assert.Equal(Cmd.Down, Read("<Keyboard>/downArrow", true));
            Assert.Equal(Cmd.Prev, Read("<Keyboard>/leftShift <Keyboard>/tab", true));
            Assert.Equal(Cmd.Activate, Read("<Keyboard>/enter", true));
            Assert.Equal(Cmd.Back, Read("<Keyboard>/escape", true));
        }

        [Fact]
        public void UndoIsRefusedWhenTheNameWasTakenAgain()
        {
            var store = new PlaceStore();
            Place home = store.Save("prime", "Home", 1, 2, 3);
            store.Save("prime", "Shed", 4, 5, 6);
            // Delete hands back a Removed record, which Undo takes later.
            Removed gone = store.Delete("prime", home);
            // "home" differs from "Home" only in case, yet Undo is refused while it exists, so
            // names clash without regard to case.
            store.Save("prime", "home", 7, 8, 9);
            Assert.False(store.Undo(gone));
            Assert.Equal(new[] { "Shed", "home" }, store.For("prime").Saved.Select(p => p.Name));
            // Renaming the clashing place lets the same record be undone. Home returns to its old
            // first position: [Shed, Cabin] becomes [Home, Shed, Cabin].
            store.Rename("prime", store.For("prime").Saved[1], "Cabin");
            Assert.True(store.Undo(gone));
            Assert.Equal(new[] { "Home", "Shed", "Cabin" }, store.For("prime").Saved.Select(p => p.Name));
        }
    }
}
