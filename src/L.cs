/*
 * Holds every player-facing English sentence in one static catalogue keyed by dotted ids, and
 * turns an id plus optional arguments into display text. T is the core lookup: it falls back to
 * the id itself when no entry exists, and fills numbered placeholders with the invariant culture
 * only when arguments are passed. N sits on top of T for counts: it puts the count first in the
 * argument list and picks between an id's ".1" and ".n" entries. Has and IdOf go the other way,
 * asking whether an id exists and which id a raw English template came from. Ids exposes the full
 * key set.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace CalviRio.PlanetCrafterTeleport
{
    /// <summary>
    /// Every player-facing word the mod prints, keyed by a stable id.
    ///
    /// {0} {1} {2} are numbered placeholders, filled in by T(id, args).
    /// </summary>
    internal static class L
    {
        /// <summary>
        /// The catalogue itself, filled once when the class is first used and only read by the
        /// methods below. Keys are compared ordinally, so a lookup must match case exactly:
        /// "tp.PasteFirst" misses, and T returns that id unchanged. Entries that pluralise come in
        /// pairs ending ".1" and ".n", which N chooses between; a counted id has no plain form, so
        /// T on "import.added" alone misses. Placeholder numbers give argument positions, not
        /// reading order: "data.clearHead" is "{1} on {0}" and "reset.done.n" puts {1} before {0},
        /// so callers pass arguments in number order. Several sentences use typographic quotes
        /// around {0}, which matters to IdOf's exact comparison.
        /// </summary>
        private static readonly Dictionary<string, string> En = new(StringComparer.Ordinal)
        {
            // Reasons a pasted /tp line is refused
            ["tp.pasteFirst"] = "Paste a /tp line first (Ctrl+V).",
            ["tp.tooLong"] = "That is too long for one /tp line.",
            ["tp.oneLine"] = "Paste one line only.",
            ["tp.startsWith"] = "A teleport line starts with /tp, like /tp 785 31 795.",
            ["tp.threeValues"] = "Put three values after /tp: x y z, or x ~ z.",
            ["tp.tildeHeight"] = "~ only works for the height, the middle value.",
            ["tp.plainNumbers"] = "x, y and z must be plain numbers, with a dot for decimals: /tp 785.5 31 795.",
            ["tp.outside"] = "That spot is far outside any world.",

            // Landing refusals
            ["land.noGround"] = "No safe ground at this destination. You have not moved.",
            ["land.onFoot"] = "Stand on foot before teleporting.",
            ["land.conflicting"] = "This surface has conflicting collision rules. Choose another spot.",
            ["land.steep"] = "That ground is too steep to stand on. You have not moved.",
            ["land.shape"] = "The player's collision shape could not be checked. You have not moved.",
            ["land.noRoom"] = "No standing room at this destination. You have not moved.",
            ["land.tooManySectors"] = "Too many sectors meet at that spot. Choose another landing.",

            // Links and found marks
            ["link.notSpots"] = "That is not a map link with spots in it.",
            ["link.damaged"] = "The link is damaged. Copy it again from the map.",
            ["link.newer"] = "That link is from a newer map. Update the mod.",
            ["link.spot"] = "Spot",
            ["link.noSpots"] = "That link has no spots in it.",
            ["found.notLink"] = "That is not a map link with found marks in it.",
            ["found.damaged"] = "The found marks in that link are damaged. Copy it again from the map.",
            ["found.otherList"] = "That link is for another list on the map, not Planet Crafter's found pins.",
            ["found.otherHash"] = "The map's pins and this version of the mod differ, so those found marks can't be matched. Update the mod, then copy a fresh link.",

            // Places file, opening it
            ["file.keptBad"] = "Your places file could not be read. It is kept as {0}; starting a new one.",
            ["file.blockedWhy"] = "your places file could not be read or copied aside, so it is left as it is",
            ["file.blocked"] = "Your places file could not be read or copied aside. It is left as it is: nothing will be saved this session.",
            ["file.someUnreadable.1"] = "{0} entry in your places file could not be read and is left out. The whole file is kept as {1}.",
            ["file.someUnreadable.n"] = "{0} entries in your places file could not be read and are left out. The whole file is kept as {1}.",
            ["file.newer"] = "Your places file is from a newer version of this mod. You can use it, but nothing will be saved over it this session: update the mod to keep changes.",
            ["file.newerWhy"] = "your places file is from a newer version of this mod",
            ["file.notSavedBecause"] = "Places not saved: {0}.",
            ["file.notSaved"] = "Places not saved ({0}). The last saved file is kept; this session's changes stay until you quit.",

            // Which world places belong to
            ["store.followedRename"] = "Your places followed this save from its old name, “{0}”.",
            ["store.legacyMoved"] = "Your places from the earlier version of the mod are now on this save only ({0}).",
            ["store.thisGame"] = "this game",
            ["store.newWorld"] = "“{0}” is a new world with an old save's name. The old world's places are kept as “{1}” (Settings > Data can export them).",
            ["store.asideName"] = "{0} (old world {1})",

            // A place with nothing worth being called
            ["place.default"] = "Place {0}",
            ["place.autoNear"] = "Near {0}",

            // Importing a link
            ["import.nothingNew"] = "Nothing new: every spot in that link is already here.",
            ["import.nothingAdded"] = "Nothing added.",
            ["import.added.1"] = "Added {0} place from the map ({1}).",
            ["import.added.n"] = "Added {0} places from the map ({1}).",
            ["import.alreadyHere"] = "Already here: {0}.",
            ["import.noRoom"] = "No room left on that planet's list for: {0}.",

            // Name lists and the browse tree
            ["names.andMore"] = "{0} and {1} more",
            ["tree.noMatch"] = "Nothing on this planet by that name.",
            ["tree.nearestOf"] = "The nearest {0} of {1}. A longer name narrows it.",
            ["tree.tickLayer"] = "Tick a layer below and its nearest places show here.",
            ["tree.allFoundTicked"] = "Every place on your ticked layers is marked found.",

            // World transfer preview and import
            ["xfer.empty"] = "That file is empty. Nothing changed.",
            ["xfer.damaged"] = "That file is damaged. Nothing changed.",
            ["xfer.notOurs"] = "That is not a CalviRio Teleport export. Nothing changed.",
            ["xfer.otherGame"] = "That export is from another game's mod. Nothing changed.",
            ["xfer.newer"] = "That export is from a newer version of the mod. Update the mod first. Nothing changed.",
            ["xfer.noSaves"] = "That export has no places in it. Nothing changed.",
            ["xfer.noSuchSave"] = "That save is not in the export file.",
            ["xfer.cantOpen"] = "That file could not be opened. Nothing changed.",

            // Backups
            ["lib.migrationBackupFailed"] = "Your places from the earlier version could not be backed up ({0}), so nothing will be written over them this session.",
            ["lib.backupFailed"] = "A backup could not be written first ({0}), so nothing changed.",
            ["lib.backupUnreadable"] = "That backup could not be read. Nothing changed.",
            ["lib.backupNewer"] = "That backup is from a newer version of this mod. Nothing changed.",
            ["lib.summary"] = "{0} saves, {1} places, {2} found marks",
            ["lib.exportFailed"] = "The export could not be written ({0}).",

            // Key and button names
            ["key.none"] = "not set",
            ["key.dpadUp"] = "D-pad up",
            ["key.dpadDown"] = "D-pad down",
            ["key.dpadLeft"] = "D-pad left",
            ["key.dpadRight"] = "D-pad right",
            ["key.space"] = "Space",

            // Rebindable actions
            ["act.Places"] = "Open Places",
            ["act.Places.note"] = "Opens and closes this panel.",
            ["act.Teleport"] = "Teleport from clipboard",
            ["act.Teleport.note"] = "Goes to a /tp line you copied from the map. Nothing copied: a box to paste into.",
            ["act.Return"] = "Return to previous spot",
            ["act.Return.note"] = "Back to where you stood before your last teleport. Again swaps back.",
            ["act.PadPlaces"] = "Open Places (controller)",
            ["act.PadPlaces.note"] = "View on Xbox, Share on PlayStation: the one button the game leaves free in play.",
            ["act.PadReturn"] = "Return (controller)",
            ["act.PadReturn.note"] = "Not set: every other button already does something in the game.",

            // Row actions shown to the player
            ["act.fromClipboard"] = "From clipboard",
            ["act.saveHere"] = "Save here",
            ["act.return"] = "Return to previous spot",
            ["act.returnTo"] = "Return to {0}",
            ["act.teleport"] = "Teleport",
            ["act.fav"] = "Favourite",
            ["act.unfav"] = "Unfavourite",
            ["act.rename"] = "Rename",
            ["act.markFound"] = "Mark found",
            ["act.unmark"] = "Unmark",
            ["act.saveToMine"] = "Save to My places",
            ["act.showOnMap"] = "Show on map",
            ["act.delete"] = "Delete",
            ["act.undo"] = "Undo",

            // Panel chrome
            ["panel.title"] = "Places",
            ["panel.close"] = "Close",
            ["panel.notInWorld"] = "Load into your world first, then press {0}.",
            ["panel.cantOpen"] = "Places could not open in this game version. Copy a /tp line, then press {0}.",

            // Settings' own screen
            ["set.title"] = "Settings",
            ["set.open"] = "Settings",
            ["set.back"] = "Back to Places",

            // Save here and Return to previous spot
            ["save.unknown"] = "this game",
            ["save.coop"] = "co-op world",
            ["save.full"] = "This planet's list is full. Delete a place first.",
            ["save.done"] = "Saved “{0}”. Rename it any time.",
            ["return.none"] = "Nothing yet: a teleport here remembers where you stood.",
            ["return.swaps"] = "Swaps between two spots, not a history. Key: {0}",
            ["return.nothing"] = "Nothing to return to on this planet yet. A teleport remembers where you stood.",
            ["return.done"] = "Back where you were.",
            ["return.doneTo"] = "Back at {0}.",

            // Browse tree rows and badges
            ["tab.mine"] = "My places",
            ["tab.map"] = "Map places",
            ["search.mine"] = "Search your places",
            ["search.map"] = "Search: golden crate, iridium, a log…",
            ["filter.hideFound"] = "Hide found",
            ["sort.near"] = "Nearest",
            ["sort.az"] = "A–Z",
            ["head.favourites"] = "Favourites",
            ["head.mine"] = "My places",
            ["head.recent"] = "Recently travelled",
            ["mine.empty"] = "Nothing saved yet. Save here keeps where you stand; a map link adds the map's spots. {0} closes this.",
            ["mine.noMatch"] = "None of your places on this planet has that in its name.",
            ["meta.above"] = "{0} m above you",
            ["meta.below"] = "{0} m below you",
            ["meta.ground"] = "lands on the ground",
            ["map.noData"] = "No map data for this planet in this version of the mod.",
            ["poi.noLanding"] = "This place has no checked landing yet, so no teleport. Pick one nearby.",
            ["poi.noLandingShort"] = "no checked landing yet",
            ["tree.nearest"] = "Nearest",
            ["tree.onLayers.1"] = "on your ticked layer",
            ["tree.onLayers.n"] = "on your {0} ticked layers",
            ["tree.other"] = "Other",
            ["tree.foundOf"] = "{0}/{1} found",
            ["tree.more"] = "Show {0} more · {1} left",
            ["tree.found"] = "Found",
            ["tree.matching"] = "{0} matching",
            ["recent.teleport"] = "Teleport",

            // Favourites, found, notes, delete, rename
            ["fav.on"] = "“{0}” is a favourite now.",
            ["fav.off"] = "“{0}” is not a favourite any more.",
            ["fav.saved"] = "“{0}” is in My places, as a favourite.",
            ["found.marked"] = "Found: {0}",
            ["found.unmarked"] = "Back in the list: {0}",
            ["note.placeholder"] = "A short note (Enter saves, Esc cancels)",
            ["note.preset.later"] = "Come back later",
            ["note.preset.locked"] = "Locked",
            ["note.delete"] = "Delete note",
            ["note.saved"] = "Note kept on “{0}”.",
            ["note.deleted"] = "Note deleted from “{0}”.",
            ["delete.done"] = "Deleted “{0}”.",
            ["undo.done"] = "“{0}” is back.",
            ["undo.taken"] = "“{0}” can't come back: that name is in use again. Nothing changed.",
            ["rename.title"] = "Rename",
            ["rename.placeholder"] = "A name for this place",
            ["rename.save"] = "Save name",
            ["rename.empty"] = "A name needs at least one letter.",
            ["rename.done"] = "Renamed to “{0}”.",
            ["map.opened"] = "Opened the CalviRio map in your browser.",
            ["map.failed"] = "Your browser did not open. The map is at calvirio.example/planet-crafter-map.",
            ["map.youWereHere"] = "You were here",

            ["type.needKeyboard"] = "Typing needs a keyboard. Places are named for you, so you can skip it.",

            ["clip.refused"] = "The clipboard would not take it.",
            ["import.from"] = "{0}'s spots.",

            // Paste a link or a /tp line
            ["paste.title"] = "Paste a teleport",
            ["paste.body"] = "On the CalviRio map, press Copy teleport on a pin, then press {0} in game. Or paste a /tp line or a map link here (Ctrl+V).",
            ["paste.empty"] = "Your clipboard is empty.",
            ["paste.notOne"] = "Your clipboard doesn't hold a /tp line or a map link.",
            ["paste.go"] = "Go",
            ["paste.linkHow"] = "Paste a link from the map's Send to game: it adds the map's spots and found marks here. It only adds.",

            // Teleport progress, completion, failure
            ["tp.preparing"] = "Preparing destination…",
            ["tp.notInWorld"] = "Load into your world first. You have not moved.",
            ["tp.menuOpen"] = "Close the open menu, then try again. You have not moved.",
            ["tp.cantMove"] = "You can't teleport while you can't move. You have not moved.",
            ["tp.cantLoad"] = "The destination could not be loaded. You have not moved.",
            ["tp.cantCheck"] = "The landing could not be checked. You have not moved.",
            ["tp.cancelled"] = "Teleport cancelled: the player or world changed.",
            ["tp.stillLoading"] = "The destination is still loading. You have not moved.",
            ["tp.done"] = "Teleported to {0}.",
            ["tp.copiedSpot"] = "the copied spot",
            ["tp.incomplete"] = "Teleport did not complete. Check your position before trying again.",

            ["ready.short"] = "Ready. {0} opens Places, {1} teleports to a copied spot.",

            // First-run tip
            ["tip.head"] = "CALVIRIO TELEPORT IS READY",
            ["tip.first"] = "{0} opens Places: save where you stand, go back, or pick a crate, wreck or key from the map. Copy a spot on the CalviRio map, then press {1} to go there.",
            ["tip.pad"] = "On a controller, {0} opens Places.",

            // Found marks, import and copy back
            ["found.cantRead"] = "This version of the mod can't read found marks.",
            ["found.cantWrite"] = "This version of the mod can't write found marks.",
            ["found.none"] = "That link has no found marks in it.",
            ["found.allAlready"] = "Every found mark in that link is already here.",
            ["found.added.1"] = "Marked {0} place found from the map ({1}).",
            ["found.added.n"] = "Marked {0} places found from the map ({1}).",
            ["found.someAlready"] = "{0} were already marked.",
            ["found.copiedNone"] = "Copied a map link, but none of the collectibles it carries are marked found yet. Crate and ore marks stay in game.",
            ["found.copied.1"] = "Copied a link with {0} found mark. Open it in your browser and press Add to mine. Crate and ore marks stay in game.",
            ["found.copied.n"] = "Copied a link with {0} found marks. Open it in your browser and press Add to mine. Crate and ore marks stay in game.",
            ["found.copyForMap"] = "Copy found marks for the map",
            ["found.copyForMapSub"] = "A transfer, not a sync: it only adds",

            // Settings sections
            ["sec.Controls"] = "Controls",
            ["sec.Appearance"] = "Appearance",
            ["sec.Behaviour"] = "Behaviour",
            ["sec.Data"] = "Data",
            ["sec.Help"] = "Help",

            ["controls.intro"] = "Change a key or button, then press the new one. Clashes with the game's own controls show here.",
            ["controls.otherMods"] = "Another mod can still use the same key; the mod can't see those. If a key does two things, change one here.",
            ["bind.change"] = "Change",
            ["bind.clear"] = "Clear",
            ["bind.cleared"] = "{0}: not set.",
            ["bind.title"] = "{0}",
            ["bind.pressKey"] = "Press the new key. Esc cancels.",
            ["bind.pressButton"] = "Press the new button on your controller.",
            ["bind.waiting"] = "Waiting {0} s…",
            ["bind.cancelled"] = "Nothing changed.",
            ["bind.wantKey"] = "That one needs a keyboard key. Nothing changed.",
            ["bind.wantButton"] = "That one needs a controller button. Nothing changed.",
            ["bind.set"] = "{0} is now {1}.",
            ["bind.taken"] = "That's already {0}. Change that one first. Nothing changed.",
            ["bind.takenGame"] = "The game uses that for {0}. Pick another. Nothing changed.",
            ["clash.game"] = "The game also uses this for {0}.",
            ["clash.ours"] = "Also set for {0}.",
            ["reset.controls"] = "Restore control defaults",
            ["reset.controlsBody"] = "F3, F7 and F10, and View / Share on a controller. Your places and found marks are not touched.",
            ["reset.yes"] = "Restore",
            ["reset.look"] = "Restore appearance defaults",
            ["reset.beh"] = "Restore behaviour defaults",
            ["reset.done.1"] = "{1}: {0} setting back to its default. Places untouched.",
            ["reset.done.n"] = "{1}: {0} settings back to their defaults. Places untouched.",

            ["look.intro"] = "Changes show at once. Undo is in the line below; Restore appearance defaults is always at the end.",
            ["look.size"] = "Text and panel size",
            ["look.sizeNote"] = "Bigger is easier to read on a TV.",
            ["look.side"] = "Panel side",
            ["look.left"] = "Left",
            ["look.right"] = "Right",
            ["look.rows"] = "Rows",
            ["look.rowsNote"] = "Compact fits more places on screen.",
            ["look.comfortable"] = "Comfortable",
            ["look.compact"] = "Compact",
            ["look.bg"] = "Background",
            ["look.bgNote"] = "Lower shows more of the game behind it. Text always stays solid.",
            ["look.motion"] = "Reduced motion",
            ["look.motionNote"] = "No slide-in.",
            ["look.changed"] = "Changed.",
            ["look.undone"] = "Put back.",

            ["beh.click"] = "Clicking a place",
            ["beh.clickNote"] = "Enter or A always teleports. Right-click a place to select it without going.",
            ["beh.select"] = "Selects it",
            ["beh.quick"] = "Teleports at once",
            ["beh.close"] = "Close after a teleport",
            ["beh.closeNote"] = "Off: Places opens again where you land.",
            ["beh.sounds"] = "Sounds",
            ["beh.soundsNote"] = "A short tone for done and refused. The text line always shows too.",
            ["beh.tip"] = "Show the first-run tip again",

            ["data.intro"] = "Your places save by themselves. These are for moving them, and for getting them back.",
            ["data.backupHead"] = "Backup file",
            ["data.withSettings"] = "Include my settings",
            ["data.withSettingsNote"] = "Off: only places and found marks, so a friend's file never changes your keys.",
            ["data.export"] = "Export a backup file",
            ["data.exported"] = "Saved {0} in the mod's exports folder. Copy it to another PC, then Import it there.",
            ["data.import"] = "Import a backup file…",
            ["data.restore"] = "Restore an automatic backup…",
            ["data.openFolder"] = "Open the mod's folder",
            ["data.folderOpened"] = "Opened the folder.",
            ["data.folderFailed"] = "The folder did not open. It is {0}",
            ["data.linksHead"] = "Map links",
            ["data.linksNote"] = "For sharing a few places, or moving found marks to and from the map. A transfer, not a sync: both ways only add.",
            ["data.pasteLink"] = "Paste a map link…",
            ["data.clearHead"] = "{1} on {0}",
            ["data.clearRecent"] = "Clear recently travelled in {0} on {1}",
            ["data.clearRecentBody"] = "Clears the Recently travelled list in {0} on {1}. Your saved places stay.",
            ["data.clearFound"] = "Clear found marks in {0} on {1}",
            ["data.clearFoundBody"] = "Unmarks every found place in {0} on {1}. Other planets and saves keep theirs.",
            ["data.clearSaved"] = "Delete my places in {0} on {1}",
            ["data.clearSavedBody"] = "Deletes every place you saved in {0} on {1}. Other planets and saves keep theirs.",
            ["data.clearCount.1"] = "{0} entry.",
            ["data.clearCount.n"] = "{0} entries.",
            ["data.clearYes"] = "Clear them",
            ["data.cleared.1"] = "Cleared {0}. A backup was taken first: Restore an automatic backup brings it back.",
            ["data.cleared.n"] = "Cleared {0}. A backup was taken first: Restore an automatic backup brings them back.",
            ["data.nothing"] = "nothing to clear",
            ["dlg.cancel"] = "Cancel",
            ["dlg.backupFirst"] = "A backup is taken first.",

            ["imp.title"] = "Import a backup file",
            ["imp.body"] = "Put the file in {0}, and it shows here. Nothing changes until you choose Merge or Replace.",
            ["imp.none"] = "No export files in that folder yet.",
            ["imp.playing"] = "{0} (playing now)",
            ["prev.title"] = "Before you import",
            ["prev.from"] = "{0} · made {1} · mod {2}",
            ["prev.source"] = "From this save in the file",
            ["prev.dest"] = "Into this save here",
            ["prev.worlds"] = "Planets in it: {0}",
            ["prev.add.1"] = "{0} new place",
            ["prev.add.n"] = "{0} new places",
            ["prev.dup.1"] = "{0} already here",
            ["prev.dup.n"] = "{0} already here",
            ["prev.conflict.1"] = "{0} with your name somewhere else: yours stays",
            ["prev.conflict.n"] = "{0} with your names somewhere else: yours stay",
            ["prev.noRoom.1"] = "{0} won't fit: that planet's list is full",
            ["prev.noRoom.n"] = "{0} won't fit: that planet's list is full",
            ["prev.found.1"] = "{0} new found mark",
            ["prev.found.n"] = "{0} new found marks",
            ["prev.favs.1"] = "{0} more favourite",
            ["prev.favs.n"] = "{0} more favourites",
            ["prev.notes.1"] = "{0} note on a map place",
            ["prev.notes.n"] = "{0} notes on map places",
            ["prev.settings"] = "Also use its settings",
            ["prev.settingsNote"] = "Its keys and look replace yours.",
            ["prev.merge"] = "Merge into {0}",
            ["prev.merged.1"] = "Merged into {1}: {0} new place. A backup was taken first.",
            ["prev.merged.n"] = "Merged into {1}: {0} new places. A backup was taken first.",
            ["prev.settingsTaken.1"] = "{0} setting taken from the file.",
            ["prev.settingsTaken.n"] = "{0} settings taken from the file.",
            ["prev.replace"] = "Replace {0}…",
            ["prev.replaceTitle"] = "Replace everything in {0}?",
            ["prev.replaceBody"] = "Every place, found mark and Return spot in {0} becomes the file's {1}: {2} places, {3} found marks. Other saves are not touched.",
            ["prev.replaceYes"] = "Replace",
            ["prev.replaced"] = "{0} now holds the file's places. A backup was taken first.",

            ["bk.title"] = "Automatic backups",
            ["bk.body"] = "Taken before every import, restore, clear and upgrade. The newest {0} are kept.",
            ["bk.none"] = "None yet. One is taken before the first change that can't be undone in one click.",
            ["bk.confirm"] = "Restore the backup from {0}?",
            ["bk.confirmBody"] = "Taken {0}. What you have now is backed up first, so this can be undone the same way.",
            ["bk.yes"] = "Restore",
            ["bk.done"] = "Restored the backup from {0}: {1}.",

            // Why a backup was taken
            ["reason.before-migration"] = "before the upgrade to 0.3",
            ["reason.before-clear-found"] = "before found marks were cleared",
            ["reason.before-clear-recent"] = "before Recently travelled was cleared",
            ["reason.before-clear-saved"] = "before places were deleted",
            ["reason.before-import"] = "before an import (merge)",
            ["reason.before-import-replace"] = "before an import (replace)",
            ["reason.before-restore"] = "before a restore",

            // Prompt bar actions
            ["prompt.teleport"] = "Teleport",
            ["prompt.close"] = "Close",
            ["prompt.back"] = "Back",
            ["prompt.move"] = "Move",
            ["prompt.tabs"] = "Tabs",
            ["prompt.sections"] = "Sections",
            ["prompt.actions"] = "Actions",
            ["prompt.choose"] = "Choose",
            ["prompt.cancel"] = "Cancel",
            ["prompt.wait"] = "Wait",
            ["prompt.note"] = "Note",
            ["prompt.save"] = "Save",
            ["prompt.select"] = "Select",
            ["prompt.rightClick"] = "Right-click",

            // Help
            ["help.keysHead"] = "Your keys",
            ["help.panelKeys"] = "In Places: arrows or the D-pad move, Enter or A teleports, Esc or B goes back, Tab moves on, LB/RB switch tabs.",
            ["help.howHead"] = "How it works",
            ["help.how"] = "On the CalviRio map, pick the planet you're on, press Copy teleport on a pin, come back and press {0}. You land beside it, after a check for a floor and room to stand.",
            ["help.startModded"] = "Installed with a mod manager? Start the game with its Start modded button: a normal Steam launch skips every mod it installed.",
            ["help.honestHead"] = "Good to know",
            ["help.notPaused"] = "An open panel doesn't pause the game. In co-op the world keeps going and you can still be hurt.",
            ["help.samePlanet"] = "A /tp line has no planet in it: copy from the planet you're on. It never moves you to another planet.",
            ["help.tilde"] = "~ as the height finds the ground from above, so it can't reach inside a cave.",
            ["help.transfer"] = "Map links are a transfer, not a sync: both ways only add. A backup file is the whole thing.",
            ["help.found"] = "Mark found is yours to set. Teleporting somewhere never marks it found, and a note (the + on a place) never moves it to Found.",
            ["help.landing"] = "It checks the landing, not the neighbourhood: oxygen, toxic water, heat and enemies are still your problem. Under water is allowed.",
            ["help.noNetwork"] = "The mod makes no network calls. Show on map opens your browser only when you press it. The clipboard is read only when you ask.",
            ["help.aboutHead"] = "About",
            ["help.version"] = "CalviRio Teleport {0} · tested on game build {1}",
            ["help.data"] = "Places file: {0}",
            ["help.backups"] = "Backups: {0}",
            ["help.copyDiag"] = "Copy diagnostics",
            ["help.diagCopied"] = "Copied: versions, settings and recent errors. No clipboard text, place names or positions.",
            ["help.site"] = "Open the CalviRio map",
            ["help.credit"] = "Free, from calvirio.example. Not made or endorsed by Miju Games.",
        };

        /// <summary>English with any arguments dropped in. Unknown ids come back as
        /// the id itself, which reads as a missed translation rather than as broken UI.</summary>
        public static string T(string id, params object[] args)
        {
            // An unknown id comes back as itself, unformatted, so its arguments are dropped rather
            // than shown. The id must not be null, because Dictionary.TryGetValue throws on a null
            // key. An empty id is simply not found and returns empty.
            if (!En.TryGetValue(id, out string text)) return id;
            // When no arguments come in, whether the params array is null or empty, the template
            // comes back unchanged, and any placeholders such as "{0}" stay in the text as
            // written. With arguments, string.Format fills them using the invariant culture, so a
            // float such as 785.5 prints with a dot on every system locale. string.Format throws a
            // FormatException if a template names a higher placeholder than the arguments cover:
            // "data.clearHead" needs at least two. Extra arguments beyond those a template uses
            // are ignored. For example, T("fav.on", "Crater") gives “Crater” is a favourite now.
            return args == null || args.Length == 0 ? text : string.Format(CultureInfo.InvariantCulture, text, args);
        }

        /// <summary>The "1" / "n" form, for counts that pluralise ("1 entry" / "3 entries").
        /// The count becomes {0}; any further arguments follow it.</summary>
        public static string N(string id, int count, params object[] args)
        {
            // Builds a new array one longer than the caller's arguments, so the count can take
            // slot {0} while everything else shifts up by one. A null params array, as from N(id,
            // n, null), counts as zero extra arguments and gives an array of length one.
            var all = new object[(args == null ? 0 : args.Length) + 1];
            // The count is boxed into slot 0, so every counted template reads its number from {0}.
            // Templates that show the count after other text still refer to it by that index:
            // "reset.done.n" is "{1}: {0} settings…".
            all[0] = count;
            // The caller's arguments are copied after the count, keeping their order, so the
            // caller's first argument becomes {1}. Example: N("import.added", 3, "Mars") gives the
            // array [3, "Mars"] here.
            if (args != null) Array.Copy(args, 0, all, 1, args.Length);
            // Exactly 1 selects the ".1" entry; every other value, including 0 and negatives,
            // selects ".n". Tracing N("data.clearCount", 0) gives "data.clearCount.n" and "0
            // entries.", while N("import.added", 1, "Mars") reaches "import.added.1" and "Added 1
            // place from the map (Mars)." If the id has no counted pair, T returns the built key
            // itself, such as "foo.n", because the lookup misses. The array is always non-empty,
            // so T always reaches string.Format on a hit.
            return T(id + (count == 1 ? ".1" : ".n"), all);
        }

        /// <summary>True when an id has a catalogue entry, either plain or in its counted form.</summary>
        public static bool Has(string id) => id != null && (En.ContainsKey(id) || En.ContainsKey(id + ".1"));

        /// <summary>The id whose English text this is, or null when the text is not ours.</summary>
        public static string IdOf(string text)
        {
            // Null and empty text both return null before any scan. That also means an empty
            // string is never matched to an entry, whatever the catalogue holds.
            if (string.IsNullOrEmpty(text)) return null;
            // A linear scan over all entries with ordinal string equality, so the cost grows with
            // the catalogue size on every call. Only raw templates match. Filled-in text such as
            // "Teleported to Mars." finds nothing, because the stored value still holds "{0}".
            // Several ids share the same text: "Teleport" is stored under "act.teleport",
            // "recent.teleport" and "prompt.teleport", and "Settings", "Close", "Restore",
            // "Cancel", "My places" and "this game" each appear under more than one id. For these
            // the result is whichever matching key the dictionary enumerates first, not a unique
            // answer.
            foreach (var kv in En) if (kv.Value == text) return kv.Key;
            // Reached when no value equals the text exactly, including differences in case,
            // whitespace or quote style.
            return null;
        }

        /// <summary>Every id in the catalogue.</summary>
        public static IEnumerable<string> Ids => En.Keys;
    }
}
