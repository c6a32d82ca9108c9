/*
 * Checks the Map places tab and the links exchanged with the web map, mostly by scripting a Game:
 * it teleports through clipboard /tp commands and F7, then clicks or keys through the tree. Each
 * test then asserts on shown text, label positions, the player's position and the places file. The
 * helpers encode spot links as JSON, either deflated or raw, in base64url after a version number
 * and a format letter, the form SpotSet.TryRead parses. The last four tests call PoiWorld, SpotSet
 * and FoundSet directly to pin query order, refusal of damaged map data and links, and reading
 * both parts of a combined link.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using Xunit;

namespace CalviRio.PlanetCrafterTeleport.Tests
{
    // The map's places (Places › Map places) and the links to and from the web map.
    public class MapTests
    {
        /// <summary>
        /// The web map's base address and the prefix of a found-marks link; the code after the
        /// prefix is used as given.
        /// </summary>
        const string Url = "https://calvirio.example/planet-crafter-map/", Found = Url + "#foundset=pc.sj64sw.";
        /// <summary>
        /// Script steps reused throughout; F7 acts on whatever the clipboard holds.
        /// </summary>
        const string F2 = "frames 2", F7 = "key <Keyboard>/f7", Down = "key <Keyboard>/downArrow", Enter = "key <Keyboard>/enter", End = "key <Keyboard>/end";

        // Teleports to a spot, then opens Places on the Map places tab.
        static Game Map(Game g, string tp) { return g.Do("frames 30", "clip " + tp, F7, "frames 30").Open().Do("click Map places", F2); }
        /// <summary>
        /// Vertical position of the first label with exactly this text, used to check row order on
        /// screen; First throws if no such label is drawn.
        /// </summary>
        static float Y(string text) { return GUIHost.Labels.First(l => l.Text == text).Rect.y; }
        // The places file holds this JSON (written with ' for ").
        static void Saved(Game g, string json) { Assert.Contains(json.Replace('\'', '"'), File.ReadAllText(g.PlacesPath)); }
        /// <summary>
        /// One map spot as the link JSON holds it: world, name, x, z and an optional pin id; the
        /// world may be left empty.
        /// </summary>
        static Dictionary<string, object> Spot(string w, string n, double x, double z, string pin = "")
        { return new Dictionary<string, object> { ["w"] = w, ["n"] = n, ["x"] = x, ["z"] = z, ["pin"] = pin }; }
        static string Spots(string label, params Dictionary<string, object>[] spots)
        {
            // The label becomes the owner named in the import message, as in "…'s spots.".
            string json = MiniJson.Write(new Dictionary<string, object> { ["label"] = label, ["spots"] = spots });
            // 1 is the link version and z marks a deflated body; Raw below uses b with plain
            // bytes.
            return Url + "#spots=1.z" + SpotSet.Base64Url(SpotSet.Deflate(Encoding.UTF8.GetBytes(json)));
        }
        /// <summary>
        /// Lets a test hand-write JSON that Spots would never produce, such as spots with missing
        /// fields.
        /// </summary>
        static string Raw(string json) { return Url + "#spots=1.b" + SpotSet.Base64Url(Encoding.UTF8.GetBytes(json.Replace('\'', '"'))); }

        [Fact]
        public void TreeShowsNearestGroupsLayersCountsDistanceHeightMoreAndTicks()
        {
            using var game = new Game();
            Map(game, "/tp 88 ~ 100");
            // Nearest starts on the ticked layers only, so the wreck 88 m away shows and the
            // landmark 12 m away does not.
            Assert.True(game.Shows("Wrecks · 88 m") && game.Shows("on your ticked layer") && !game.Shows("Landmarks · 12 m"));
            game.Do("click NEAREST", F2, "click TERRAIN", F2, "click Landmarks", F2);
            Assert.True(game.Shows("Caves") && game.Shows("65") && game.Shows("12 m · 20 m above you") && game.Shows("Show 25 more · 50 left"));
            // The tick box follows its layer's row; ticking puts the layer in Nearest.
            game.Do("click Landmarks", F2, Down, F2, Enter, F2, "click NEAREST", F2);
            Assert.True(game.Shows("on your 2 ticked layers") && game.Shows("Landmarks · 12 m"));
            // End scrolls to the bottom row, where the Show more button sits.
            game.Do(End, F2, "click Show 25 more", F2, End, F2);
            Assert.True(game.Shows("Show 25 more · 25 left"));
        }

        [Fact]
        public void SearchListsNotFoundFirstThenFoundWithItsNotes()
        {
            using var game = new Game();
            // Found by a link, so no row is selected and the list keeps its height.
            Map(game, "/tp 10 ~ 5").Do("clip " + Found + "bAQ", "click From clipboard", F2, "click Search:", F2, "type c", F2);
            // Compares label heights: an unfound match sits above the FOUND header and a found one
            // below it.
            Assert.True(Y("Cargo Crate") < Y("FOUND") && Y("FOUND") < Y("Crashed Ranch") && game.Shows("1 matching"));
            game.Do("type zz", F2);
            Assert.True(game.Shows(L.T("tree.noMatch")));
            // Three backspaces remove c and zz before the new query is typed.
            game.Do("type \b\b\blandmarks", F2, "key <Keyboard>/escape", F2, End, F2);
            Assert.True(game.Shows(L.T("tree.nearestOf", 60, 62)));
        }

        [Fact]
        public void ClickOrEnterGoesToTheLandingAndAPlaceWithoutOneStays()
        {
            using var game = new Game();
            // A left click on a map place teleports to its landing spot, here 260, 185.
            Map(game, "/tp 10 ~ 5").Do("click Cargo Crate", "frames 30");
            Assert.True(game.At.x == 260 && game.At.z == 185);
            game.Open().Do("rclick Escape Pod", F2, Enter, F2, Enter, "frames 30");
            Assert.True(game.At.x == -178 && game.At.z == 140);
            game.Open().Do("click TERRAIN", F2, "click Landmarks", F2, "click Blue Lake", F2, "click Blue Lake", "frames 30");
            // Blue Lake has no checked landing, so the second click leaves the player where Escape
            // Pod put them and says so.
            Assert.True(game.At.x == -178 && game.Shows("no checked landing yet"));
        }

        [Fact]
        public void MarkAndUnmarkFoundWithTheDrawerAndHideFound()
        {
            using var game = new Game();
            Map(game, "/tp 10 ~ 5").Do("rclick Crashed Ranch", F2, "click Mark found", F2);
            Assert.True(game.Shows("Found: Crashed Ranch") && game.Shows("1/5 found"));
            // Marks Escape Pod through the keyboard instead of a click.
            game.Do("rclick Escape Pod", F2, Down, F2, Enter, F2, "click FOUND", F2);
            Assert.True(game.Shows("2/5 found") && Y("FOUND") < Y("Crashed Ranch") && Y("FOUND") < Y("Escape Pod"));
            // Found marks are stored as pin ids in sorted order, not in the order they were
            // marked.
            Saved(game, "'visited':['wreck-pod','wreck-ranch']");
            game.Do("click Hide found", F2);
            // Hide found removes both the header and its rows.
            Assert.False(game.Shows("FOUND") || game.Shows("Crashed Ranch"));
            // Clicking Hide found again brings them back, so Crashed Ranch can be right-clicked
            // and unmarked.
            game.Do("click Hide found", F2, "rclick Crashed Ranch", F2, "click Unmark", F2);
            Assert.True(game.Shows("Back in the list: Crashed Ranch") && game.Shows("1/5 found"));
        }

        [Fact]
        public void SaveToMineKeepsThePinNotesAndShowOnMap()
        {
            using var game = new Game();
            // Saves Cargo Crate to My places and shows it on the web map, then writes a note on
            // Escape Pod through the keyboard.
            Map(game, "/tp 10 ~ 5").Do("rclick Cargo Crate", F2, "click Save to My places", F2, "click Show on map", F2,
                "rclick Escape Pod", F2, Down, F2, "key <Keyboard>/upArrow", F2, "key <Keyboard>/rightArrow", F2,
                "type Come back", F2, Enter, F2);
            // Show on map is checked through its logged [open] line, which carries the place's
            // pin.
            Assert.True(game.Logged("[open] " + Url + "#pin=wreck-crate") && game.Shows("Come back"));
            // The saved copy keeps the pin and is a favourite; y is 0 because map spots carry only
            // x and z.
            Saved(game, "{'n':'Cargo Crate','x':260,'z':185,'y':0,'pin':'wreck-crate','fav':true}");
            Saved(game, "'notes':{'wreck-pod':'Come back'}");
        }

        [Fact]
        public void ReturnIsNamedAfterTheMapPlaceItLeft()
        {
            // Save here's "Near …" name is the panel's own test; this is the Return spot's name.
            using var game = new Game();
            // Teleports near Crashed Ranch first, then far away, so Return leads back to the spot
            // that was left.
            game.Do("frames 30", "clip /tp 45 ~ 28", F7, "frames 30", "clip /tp 300 ~ -100", F7, "frames 30").Open();
            Assert.True(game.Shows("Return to Crashed Ranch"));
        }

        [Fact]
        public void SpotLinkByKeyClipboardOrPasteBoxAddsPlaces()
        {
            using var game = new Game();
            // Three spots: one on prime with a pin, one with an empty world that lands on Prime,
            // and one on Toxic.
            string link = Spots("Ana", Spot("prime", "Ranch", 40, 25, "wreck-ranch"), Spot("", "Lake", 820, 240, "landmark-lake"), Spot("Toxic", "Far", 1, 2));
            // F7 with a spot link on the clipboard offers to import it, and Go accepts.
            game.Do("frames 30", "clip " + link, F7, "frames 15", "click Go", F2);
            Assert.True(game.Shows("Ana's spots. Added 3 places from the map (Prime 2, Toxic 1)."));
            Saved(game, "{'n':'Ranch','x':42,'z':25,'y':0,'pin':'wreck-ranch'}");
            // Only the spot sent without a world is stored with auto set.
            Saved(game, "{'n':'Lake','x':820,'z':240,'auto':true,'pin':'landmark-lake'}");
            // Reading the same link again adds nothing.
            game.Do("click From clipboard", F2);
            Assert.True(game.Shows(L.T("import.nothingNew")));
            // The clipboard now holds text that is not a link, and the link is typed instead; it
            // holds Lake again and a new Arch.
            game.Do("clip x", "click From clipboard", F2, "type " + Spots("", Spot("", "Lake", 1, 1), Spot("", "Arch", 5, 5)), Enter, F2);
            // Lake counts as already here by its name, even at another spot.
            Assert.True(game.Shows("Added 1 place from the map (Prime 1). Already here: Lake."));
        }

        [Fact]
        public void FoundLinkMarksPlacesAndRefusesAnotherList()
        {
            using var game = new Game().Open();
            // Each step applies one found link and checks its message; the last two change the
            // list name or the hash part and are refused.
            foreach (var (code, said) in new[] { ("pc.sj64sw.bBQ", "Marked 2 places found from the map (Prime 2)."),
                ("pc.sj64sw.bBw", "Marked 1 place found from the map (Prime 1). 2 were already marked."), ("pc.sj64sw.bBw", L.T("found.allAlready")),
                ("other.sj64sw.bBw", L.T("found.otherList")), ("pc.abc12.bBw", L.T("found.otherHash")) })
            {
                game.Do("clip " + Url + "#foundset=" + code, "click From clipboard", F2);
                Assert.True(game.Shows(said), said);
            }
            Saved(game, "'visited':['wreck-crate','wreck-pod','wreck-ranch']");
        }

        [Fact]
        public void CopiedFoundMarksPastedBackMarkTheSamePlaces()
        {
            using var game = new Game();
            Map(game, "/tp 10 ~ 5").Do("rclick Drone Wreck", F2, "click Mark found", F2, "rclick Escape Pod", F2,
                "click Mark found", F2, "click Copy found marks for the map", F2);
            // Keeps the link copied from the tree to compare with the one Settings › Data copies.
            string link = game.Clip;
            game.Do("clip x", "click Settings", F2, "click Data", F2, "click Copy found marks for the map", F2);
            Assert.True(link.StartsWith(Found, StringComparison.Ordinal) && game.Clip == link);
            // Pasted into another game's folder.
            using var other = new Game();
            other.Open().Do("clip " + link, "click From clipboard", F2);
            Assert.True(other.Shows("Marked 2 places found from the map (Prime 2)."));
            Saved(other, "'visited':['wreck-drone','wreck-pod']");
        }

        // A two-layer list around the given places (written with ' for ").
        static PoiWorld World(string pins)
        {
            // Layer a has a name and layer b has none; v 1 and this map id are accepted by Read.
            string json = "{'v':1,'map':'pcmap-test','cats':[{'key':'a','name':'Rocks'},{'key':'b'}],'pins':[" + pins + "]}";
            // Read takes deflated bytes, so the JSON is compressed first.
            return PoiWorld.Read(SpotSet.Deflate(Encoding.UTF8.GetBytes(json.Replace('\'', '"'))));
        }

        [Fact]
        public void QueryCapsCountsLeavesOutKeepsOnlyAndSortsByName()
        {
            PoiWorld pw = World("{'id':'p1','cat':'a','n':'Zed','p':[10,0,0]},{'id':'p2','cat':'a','n':'Bee','p':[30,0,0]},"
                + "{'id':'p3','cat':'a','p':[20,0,0]},{'id':'p4','cat':'b','n':'Bee cave','p':[5,0,0]}");
            int n;
            Func<List<Poi>, string> ids = list => string.Join(",", list.Select(p => p.Id));
            // Layer 0 only, capped at 2 by distance from 0,0: p1 at 10 and p3 at 20 come back, p2
            // at 30 is cut, and n counts all 3 matches.
            Assert.Equal("p1,p3 3", ids(pw.Query(new HashSet<int> { 0 }, "", 0, 0, 2, null, out n)) + " " + n);
            // Search ignores case and crosses layers: Bee cave at 5 sorts before Bee at 30.
            Assert.Equal("p4,p2", ids(pw.Query(null, "bEE", 0, 0, 9, null, out n)));
            // InLayer leaves out p1, keeps p3 and p2 in distance order, and n counts the 2 kept.
            Assert.Equal("p3,p2 2", ids(pw.InLayer(0, 0, 0, 9, new HashSet<string> { "p1" }, out n)) + " " + n);
            // With a keep-only set, p4 is dropped for being in layer b, leaving p1 and p2.
            Assert.Equal("p1,p2", ids(pw.InLayer(0, 0, 0, 9, null, out n, false, new HashSet<string> { "p1", "p2", "p4" })));
            // By name; the unnamed third place of its layer is "Rocks 3".
            Assert.Equal("p2,p3,p1", ids(pw.Query(new HashSet<int> { 0 }, "", 0, 0, 9, null, out n, true)));
            Assert.Equal("Rocks 3", pw.NameOf(pw.ById["p3"]));
        }

        [Fact]
        public void DamagedMapDataIsAFormatErrorForPanelsNoData()
        {
            string good = "{'id':'p1','cat':'a','p':[1,2,3]}";
            // Each pin list breaks one rule: an unknown layer key, a position with two numbers, a
            // repeated id, an l array holding text, or a bare number.
            foreach (string pins in new[] { good.Replace("'a'", "'x'"), good.Replace(",3]", "]"), good + "," + good, good.Replace("]}", "],'l':[1,'2',3]}"), "3" })
                Assert.Throws<FormatException>(() => World(pins));
            // Header checks: a newer version, a map id Read refuses, an empty layer list, and
            // bytes that are not JSON.
            foreach (string json in new[] { "{\"v\":2}", "{\"v\":1,\"map\":\"short\"}", "{\"v\":1,\"map\":\"pcmap-test\",\"cats\":[]}", "{\xff}" })
                Assert.Throws<FormatException>(() => PoiWorld.Read(SpotSet.Deflate(Encoding.Latin1.GetBytes(json))));
            // Bytes that do not inflate also end as a FormatException.
            Assert.Throws<FormatException>(() => PoiWorld.Read(new byte[] { 1, 2, 3, 4, 5 }));
        }

        [Fact]
        public void TryReadRefusesWhatIsNotAWholeSpotLink()
        {
            // Over a million spaces deflate to a short link; it is refused as damaged rather than
            // as noSpots, so reading must stop at some size below that.
            string bomb = SpotSet.Base64Url(SpotSet.Deflate(Encoding.UTF8.GetBytes("{\"spots\":[]}" + new string(' ', 1100000))));
            var cases = new Dictionary<string, string>
            {
                ["/tp 1 2 3"] = "link.notSpots", [Url + "#spots=2.bAA"] = "link.newer", [Url + "#spots=1.xAAAA"] = "link.damaged",
                [Url + "#spots=1.zAAAA"] = "link.damaged", [Url + "#spots=1.z" + bomb] = "link.damaged", [Raw("{'label':'A'}")] = "link.damaged",
                [Raw("{'spots':[{'x':1}]}")] = "link.damaged", [Raw("{'spots':[{'x':1,'z':2e6}]}")] = "link.damaged",
                [Raw("{'spots':[]}")] = "link.noSpots",
            };
            foreach (var c in cases)
            {
                // TryRead returns false, with the localized text for each case's key as the
                // reason.
                Assert.False(SpotSet.TryRead(c.Key, out _, out _, out string why), c.Key);
                Assert.Equal(L.T(c.Value), why);
            }
        }

        [Fact]
        public void LinkWithSpotsAndFoundMarksReadsBackBothParts()
        {
            FoundSet fs;
            // The found set is read from a deflated resource embedded in the assembly that holds
            // PoiWorld.
            using (var s = typeof(PoiWorld).Assembly.GetManifestResourceStream("foundset-pc.json.z"))
            using (var m = new MemoryStream()) { s.CopyTo(m); fs = FoundSet.Read(m.ToArray()); }
            var spot = Spot("Prime", "", 12.5, -40, "wreck-pod");
            spot["c"] = "blue"; spot["g"] = "Loot";
            // Appends the found part of a second link after &, dropping its base address and #, so
            // one fragment carries both parts.
            string link = Spots("Ana", spot) + "&" + fs.LinkOf(i => i == 1 || i == 4).Substring(Url.Length + 1);
            Assert.True(SpotSet.TryRead(link, out var spots, out string label, out _));
            Assert.True(fs.TryRead(link, out var ticked, out _));
            MapSpot got = spots.Single();
            // The world comes back lower-cased as prime, and the empty name becomes Spot.
            Assert.Equal("Ana|prime|Spot|blue|Loot|wreck-pod", string.Join("|", label, got.World, got.Name, got.Colour, got.Group, got.Pin));
            Assert.True(got.X == 12.5f && got.Z == -40f);
            // Only the indices the predicate chose, 1 and 4, read back as ticked.
            Assert.Equal(new[] { 1, 4 }, ticked);
        }
    }
}
