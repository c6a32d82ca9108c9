/*
 * Drives a scripted Game through its panel to check that saved places survive a restart, and that
 * Settings › Data can export, import, restore and clear them. After each step the test reads the
 * places file or the backup folder directly, to confirm what the screen reports. The helpers build
 * paths under the game folder's mod subfolder, count backups by their reason suffix, and parse the
 * places file fresh so assertions see what is on disk. The last four tests leave the game aside
 * and call PlaceFile, Library, Transfer and Backups directly to pin load rules, export checks,
 * import planning and replace behaviour.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace CalviRio.PlanetCrafterTeleport.Tests
{
    // Places persist per save (the places file and its load rules) and Settings › Data: export,
    // import, automatic backups, clearing a list.
    public class DataTests
    {
        /// <summary>
        /// Joins the game folder, the mod's folder and a subfolder such as exports or backups;
        /// every file check in this class builds its path here.
        /// </summary>
        static string Sub(Game game, string folder) { return Path.Combine(game.Dir, "calvirio-teleport", folder); }
        /// <summary>
        /// True only when exactly one backup file ends in -reason.json, so a second backup with the
        /// same reason fails the check just as a missing one does; GetFiles throws if the folder
        /// does not exist yet.
        /// </summary>
        static bool BackedUp(Game game, string why) { return Directory.GetFiles(Sub(game, "backups"), "*-" + why + ".json").Length == 1; }
        // Prime in Survival-1 as the places file holds it.
        static PlanetPlaces Prime(Game game)
        {
            // Parses the file on disk instead of asking the running game, so the assertion checks
            // what was actually written.
            PlaceStore store = PlaceStore.FromJson(File.ReadAllText(game.PlacesPath));
            // Makes Survival-1 the save in use so that For then looks up prime inside it.
            store.Use("Survival-1", 0u, null);
            return store.For("prime");
        }
        /// <summary>
        /// Clicks Settings, then its Data page, and waits three frames after each click so the next
        /// click finds the new labels; it returns what Do returns so calls can chain.
        /// </summary>
        static Game Data(Game game) { return game.Do("click Settings", "frames 3", "click Data", "frames 3"); }

        [Fact]
        public void SavedPlaceIsBackOnItsSaveAndWorldAfterARestart()
        {
            using (var game = new Game())
            {
                // Thirty frames let the game settle before the panel opens; Save here then stores
                // one place at the player's spot.
                game.Do("frames 30").Open().Do("click Save here", "frames 3");
                game.Restart();
                // Clearing the log after the restart means the next Logged check can only match a
                // line from the restarted game.
                game.Log.Clear();
                game.Do("frames 30").Open();
                Assert.True(game.Logged("Panel opened on prime: 1 places"));
                Assert.Single(Prime(game).Saved);
            }
        }

        [Fact]
        public void ExportWritesABackupFileWithOrWithoutSettings()
        {
            using (var game = new Game())
            {
                // The first export runs with the settings toggle at its default, which the
                // assertion below shows leaves settings out.
                Data(game.Do("frames 30").Open().Do("click Save here", "frames 3")).Do("click Export a backup file", "frames 3");
                // The toggle has no label of its own: it is reached from the Export button.
                game.Do("key <Keyboard>/upArrow", "frames 2", "key <Keyboard>/enter", "frames 3", "click Export a backup file", "frames 3");
                // Ordering by last write time makes files[0] the first export, the one without
                // settings, and files[1] the second.
                var files = Directory.GetFiles(Sub(game, "exports")).OrderBy(File.GetLastWriteTimeUtc).ToArray();
                Assert.Equal(2, files.Length);
                // The status line names only the file just written.
                Assert.True(game.Shows("Saved " + Path.GetFileName(files[1]) + " in the mod's exports folder"));
                Assert.Null(Transfer.Read(File.ReadAllText(files[0])).Settings);
                // The second export carries settings, among them the teleport key bound to F7, the
                // key other tests press to teleport.
                Assert.Equal("<Keyboard>/f7", Transfer.Read(File.ReadAllText(files[1])).Settings["Controls.TeleportKey"]);
            }
        }

        [Fact]
        public void ImportRefusesADamagedFileThenMergesAndReplaces()
        {
            using (var game = new Game())
            {
                game.Do("frames 30").Open().Do("click Save here", "frames 3");
                // Exports first so that a good file exists, then empties the save so the merge
                // later has something new to add.
                Data(game).Do("click Export a backup file", "frames 3", "click Delete my places in", "frames 3", "click Clear them", "frames 3");
                // Writes a file that ends mid-object, so reading it has to fail.
                File.WriteAllText(Path.Combine(Sub(game, "exports"), "zz-damaged.json"), "{\"format\":");
                // Snapshot of the places file, to prove that a refused import writes nothing.
                string before = File.ReadAllText(game.PlacesPath);
                game.Do("click Import a backup file", "frames 3", "click zz-damaged.json", "frames 3");
                Assert.True(game.Shows(L.T("xfer.damaged")));
                Assert.Equal(before, File.ReadAllText(game.PlacesPath));
                // Picks the real export by the fixed start of its file name.
                game.Do("click CalviRio-Teleport-PlanetCrafter-", "frames 3");
                // The preview names the target save and counts the one place the file has that the
                // emptied save lacks.
                Assert.True(game.Shows("Survival-1 (playing now)") && game.Shows("1 new place"));
                game.Do("click Merge into", "frames 3");
                Assert.True(game.Shows("Merged into Survival-1 (playing now): 1 new place."));
                Assert.Single(Prime(game).Saved);
                // Opens the same file again, this time on the replace path; Replace Survival-1
                // only asks for confirmation.
                game.Do("click Import a backup file", "frames 3", "click CalviRio-Teleport-PlanetCrafter-", "frames 3", "click Replace Survival-1", "frames 3");
                Assert.True(game.Shows("Replace everything in Survival-1"));
                game.Do("click Replace", "frames 3");
                Assert.True(game.Shows("now holds the file's places"));
                // Replacing must leave exactly one backup tagged before-import-replace.
                Assert.True(BackedUp(game, "before-import-replace"));
            }
        }

        [Fact]
        public void RestoreBringsBackABackupAfterBackingUpTheCurrentFile()
        {
            using (var game = new Game())
            {
                game.Do("frames 30").Open().Do("click Save here", "frames 3");
                // Clearing takes an automatic backup, and Restore then lists that backup by its
                // reason.
                Data(game).Do("click Delete my places in", "frames 3", "click Clear them", "frames 3", "click Restore an automatic backup", "frames 3");
                Assert.True(game.Shows("before places were deleted"));
                game.Do("click before places were deleted", "frames 3");
                Assert.True(game.Shows("Restore the backup from"));
                game.Do("click Restore", "frames 3");
                Assert.True(game.Shows("Restored the backup from") && game.Shows("1 saves, 1 places"));
                Assert.Single(Prime(game).Saved);
                // Restoring first backs up the current file, so the restore itself can be undone.
                Assert.True(BackedUp(game, "before-restore"));

                // A reason that starts with digits keeps them: they are not read as the same-second counter.
                var backups = new Backups(Sub(game, "more"), () => new DateTime(2026, 1, 2, 3, 4, 5));
                // Take returns null when it succeeds.
                foreach (string why in new[] { "2 places moved", "12345678901 moved" }) Assert.Null(backups.Take("{}", why, out _));
                // Spaces become hyphens in the stored reason, and List returns the backups in the
                // order they were taken here.
                Assert.Equal(new[] { "2-places-moved", "12345678901-moved" }, backups.List().Select(b => b.Reason));
            }
        }

        [Fact]
        public void ClearAfterAConfirmWithABackupFirstAndOpenTheFolder()
        {
            using (var game = new Game())
            {
                // Teleports by putting a /tp command on the clipboard and pressing F7, which
                // records one recent trip on prime.
                game.Do("frames 30", "clip /tp 100 ~ 100", "key <Keyboard>/f7", "frames 30");
                Data(game.Open()).Do("click Clear recently travelled in", "frames 3");
                // The confirm step warns first, and the recent list still holds its one entry
                // until Clear them is clicked.
                Assert.True(game.Shows("A backup is taken first."));
                Assert.Single(Prime(game).Recent);
                game.Do("click Clear them", "frames 3");
                Assert.True(game.Shows("Cleared 1."));
                Assert.Empty(Prime(game).Recent);
                Assert.True(BackedUp(game, "before-clear-recent"));
                game.Do("click Open the mod's folder", "frames 3");
                // Opening the folder is checked through the logged [open] line, which carries the
                // mod folder as a file URI.
                Assert.True(game.Logged("[open] " + new Uri(Path.Combine(game.Dir, "calvirio-teleport")).AbsoluteUri));
            }
        }

        // JSON with single quotes, for readability.
        static string J(string text) { return text.Replace('\'', '"'); }

        [Fact]
        public void LoadKeepsAsideReadsNewerOnlyCountsBadRowsAndMovesAnOldFile()
        {
            // Uses a fresh temp folder so these file checks never touch a game folder; the finally
            // block deletes it even when an assertion fails.
            string dir = Path.Combine(Path.GetTempPath(), "cvt-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, "places.json");
            try
            {
                // Unreadable: kept aside as .bad, starting empty, and the next save writes.
                File.WriteAllText(path, J("{'v':4,'saves':{"));
                var file = new PlaceFile(path, null);
                // ReadVersion 0 marks a file that could not be read at all, and Note reports that
                // the file was moved to places.json.bad.
                Assert.Equal(0, file.Load().ReadVersion);
                Assert.Equal(L.T("file.keptBad", "places.json.bad"), file.Note);
                // Save returns null on success, so the empty store is written in place of the file
                // that was set aside.
                Assert.Null(file.Save(new PlaceStore()));

                // Newer: read, but never written.
                string newer = J("{'v':5,'saves':{'S':{'planets':{'prime':{'saved':[{'n':'A','x':1,'y':2,'z':3}]}}}}}");
                File.WriteAllText(path, newer);
                PlaceStore store = file.Load();
                Assert.Equal("A", store.SaveOf("S").Planets["prime"].Saved[0].Name);
                Assert.Equal(L.T("file.newer"), file.Note);
                // A non-null result means Save refused, and the newer file keeps its text exactly.
                Assert.NotNull(file.Save(store));
                Assert.Equal(newer, File.ReadAllText(path));

                // Partly unreadable: the bad row and the bad found mark are counted, the rest kept.
                File.WriteAllText(path, J("{'v':4,'saves':{'S':{'planets':{'prime':{'saved':[{'n':'A','x':1,'y':2,'z':3},{'n':'B','x':'a','y':2,'z':3}],'visited':[7]}}}}}"));
                store = file.Load();
                // There are two unreadable items: the row whose x is text, and the found mark
                // given as the number 7 instead of a name.
                Assert.Equal(2, store.Unreadable);
                Assert.Single(store.SaveOf("S").Planets["prime"].Saved);
                // The copy is named .bad2 because .bad already exists in this folder from the
                // first case.
                Assert.Equal(L.N("file.someUnreadable", 2, "places.json.bad2"), file.Note);

                // Version 1: backed up before its first write, its places moved to the first save used.
                File.WriteAllText(path, J("{'planets':{'prime':{'saved':[{'n':'Old','x':1,'y':2,'z':3}]}}}"));
                var lib = new Library(path, dir, null, null);
                // Binding save S with seed 7 moves the old planets into it and returns the note
                // saying so; the predicate passed here accepts everything.
                Assert.Equal(L.T("store.legacyMoved", "S"), lib.Bind("S", 7u, n => true, out _));
                // Exactly one backup exists, taken before the migrated file was first written.
                Assert.Equal("before-migration", lib.ListBackups().Single().Reason);
                Assert.Equal("Old", PlaceStore.FromJson(File.ReadAllText(path)).SaveOf("S").Planets["prime"].Saved[0].Name);
            }
            finally { Directory.Delete(dir, true); }
        }

        [Fact]
        public void ReadRefusesWhatIsNotAWholeExportOfOurs()
        {
            // The export header; each refusal below changes one piece of it or of the places
            // inside it.
            string ours = "'format':'calvirio-teleport-export','game':'planet-crafter','schema':1";
            string places = "{'v':4,'saves':{'S':{'planets':{'prime':{'saved':[{'n':'A','x':1,'y':2,'z':3}]}}}}}";
            Func<string, string, string> file = (head, body) => J("{" + head + ",'places':" + body + "}");
            // Each refusal must throw a FormatException whose message is the localized text for
            // its key.
            Action<string, string> refused = (key, text) => Assert.Equal(L.T(key), Assert.Throws<FormatException>(() => Transfer.Read(text)).Message);
            refused("xfer.empty", " ");
            // Dropping the first ten characters breaks the JSON.
            refused("xfer.damaged", file(ours, places).Substring(10));
            // Valid JSON with one bad coordinate still counts as damaged here, whereas the places
            // file drops the bad row and loads the rest.
            refused("xfer.damaged", file(ours, places.Replace("'x':1", "'x':'a'")));
            // A settings value given as a number instead of text makes the whole file damaged.
            refused("xfer.damaged", file(ours + ",'settings':{'K':1}", places));
            refused("xfer.notOurs", file(ours.Replace("calvirio-teleport-export", "other"), places));
            refused("xfer.otherGame", file(ours.Replace("planet-crafter", "other"), places));
            // A newer export schema and a newer places version are both refused as newer.
            refused("xfer.newer", file(ours.Replace("'schema':1", "'schema':2"), places));
            refused("xfer.newer", file(ours, places.Replace("'v':4", "'v':5")));
            // A file without saves has nothing to import.
            refused("xfer.noSaves", file(ours, "{'v':4,'saves':{}}"));
            Assert.Equal("A", Transfer.Read(file(ours, places)).Store.SaveOf("S").Planets["prime"].Saved[0].Name);
        }

        [Fact]
        public void PlanSortsEachPlaceIntoOneClassAndMergeAddsOnlyTheAdditions()
        {
            // The file side: save T holds Base, a lower-case camp at another spot and New on
            // prime, plus Extra on the planet named full.
            var theirs = new PlaceStore();
            theirs.Use("T", 1u, null);
            theirs.Save("prime", "Base", 1, 0, 1);
            theirs.Save("prime", "camp", 9, 0, 9);
            theirs.Save("prime", "New", 3, 0, 3);
            theirs.Save("full", "Extra", 4, 0, 4);
            ExportFile file = Transfer.Read(Transfer.Export(theirs, "0.3.3", DateTime.UtcNow, null));

            var store = new PlaceStore();
            store.Use("S", 2u, null);
            store.Save("prime", "Base", 1, 0, 1);
            // Same name as camp apart from case but at a different spot, so the pair becomes a
            // conflict rather than a duplicate.
            store.Save("prime", "Camp", 5, 0, 5);
            // Fills the full planet up to SavedMax so the file's Extra has no room there.
            for (int i = 0; i < PlaceStore.SavedMax; i++) store.Save("full", "p" + i, i, 0, 0);

            // Plan sorts each of the file's places into exactly one of four classes.
            ImportPlan plan = Transfer.Plan(file, "T", store, "S");
            // Base matches both name and spot, so it is a duplicate.
            Assert.Equal("Base", plan.Duplicates.Single().Value.Name);
            Assert.Equal("Camp", plan.Conflicts.Single().Yours.Name);
            Assert.Equal("New", plan.Additions.Single().Value.Name);
            Assert.Equal("Extra", plan.NoRoom.Single().Value.Name);
            // Asking for a save the file does not hold throws with the noSuchSave message.
            Assert.Equal(L.T("xfer.noSuchSave"), Assert.Throws<FormatException>(() => Transfer.Plan(file, "X", store, "S")).Message);

            // Merge: yours stays where the names clash.
            Transfer.Apply(plan, store, false);
            // New is appended after the existing places; Extra was not added because its planet
            // was full, and camp did not overwrite Camp.
            Assert.Equal(new[] { "Base", "Camp", "New" }, store.For("prime").Saved.Select(p => p.Name));
            // Camp keeps its own X of 5, not the file's 9.
            Assert.Equal(5f, store.For("prime").Saved[1].X);
        }

        [Fact]
        public void ReplaceMakesOneSaveTheFilesAndLeavesOtherSavesAlone()
        {
            // The file's save T carries seed 9, a Back position, one saved place and a note on a
            // map place.
            ExportFile file = Transfer.Read(Transfer.Export(PlaceStore.FromJson(J("{'v':4,'saves':{'T':{'seed':9,'back':{'w':'prime','x':1,'y':2,'z':3}," +
                "'planets':{'prime':{'saved':[{'n':'Theirs','x':1,'y':2,'z':3}],'notes':{'wreck-pod':'hi'}}}}}}")), "0.3.3", DateTime.UtcNow, null));
            PlaceStore store = PlaceStore.FromJson(J("{'v':4,'saves':{'A':{'seed':5,'planets':{'prime':{'saved':[{'n':'Mine','x':7,'y':0,'z':7}],'recent':[{'n':'R','x':7,'y':0,'z':7}]}}}," +
                "'B':{'seed':6,'planets':{'prime':{'saved':[{'n':'Other','x':8,'y':0,'z':8}]}}}}}"));
            // Keeps the B instance to prove that replace leaves it untouched, down to the same
            // object.
            SaveData b = store.SaveOf("B");

            // true selects replace, aimed at save A.
            Transfer.Apply(Transfer.Plan(file, "T", store, "A"), store, true);
            SaveData a = store.SaveOf("A");
            Assert.Equal("Theirs", a.Planets["prime"].Saved.Single().Name);
            // Replace also empties A's recent list, since the file has none.
            Assert.Empty(a.Planets["prime"].Recent);
            Assert.Equal("hi", a.Planets["prime"].Notes["wreck-pod"]);
            // The Back position comes from the file.
            Assert.Equal(2f, a.Back.Y);
            // The seed stays this save's: the file's would set these places aside next time.
            Assert.Equal(5u, a.Seed);
            Assert.Same(b, store.SaveOf("B"));
            Assert.Equal("Other", b.Planets["prime"].Saved.Single().Name);
        }
    }
}
