/*
 * Draws and drives the teleport panel, an immediate-mode GUI that lists saved places and a
 * planet's points of interest, teleports to them, and holds settings, import, backup and
 * key-binding dialogs. Unity calls OnGUI several times per frame: only the Layout event rebuilds
 * the navigator order and the acts, lefts and rights tables through Reg, and Repaint records
 * screen rects and scroll positions. A click or a control's action does not run inside OnGUI; it
 * is stored as one Action in pending, and Update runs it after reading input. Show and Hide
 * bracket an input hold, dialogs push and pop the navigator's focus, and selPlace and selPoi hold
 * the selection every view shares.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using SpaceCraft;
using UnityEngine;
using UnityEngine.InputSystem;

namespace CalviRio.PlanetCrafterTeleport
{
    // The places panel. The layout pass registers every control with the navigator; commands and
    // clicks queue an action that runs in the next Update.
    internal sealed class Panel
    {
        /// <summary>
        /// Every bindable action, in the order DrawControls and DrawHelp list them; the two pad
        /// actions take gamepad buttons and the rest take keyboard keys, which Capture enforces.
        /// </summary>
        public static readonly string[] Actions = { ActPlaces, ActTeleport, ActReturn, ActPadPlaces, ActPadReturn };
        public const string ActPlaces = "Places", ActTeleport = "Teleport", ActReturn = "Return",
            ActPadPlaces = "PadPlaces", ActPadReturn = "PadReturn";
        /// <summary>
        /// Mine shows the player's saved and recent places; Places shows the planet's
        /// point-of-interest tree from the embedded data.
        /// </summary>
        public enum Tab { Mine, Places }
        public const string MapUrl = "https://calvirio.example/planet-crafter-map/";

        private enum View { Places, Settings }
        /// <summary>
        /// The declaration order matters: tab cycling wraps with modulo 5, and DrawSettings starts
        /// a second line of section tabs after the third one.
        /// </summary>
        private enum Section { Controls, Appearance, Behaviour, Data, Help }
        /// <summary>
        /// Which dialog, if any, replaces the list or settings body; any value but None also blocks
        /// the tab keys, save-here and the Actions command.
        /// </summary>
        private enum Dlg { None, Paste, Rename, Confirm, ImportList, ImportPreview, Backups, Capture }

        /// <summary>
        /// One entry for FlowButtons: navigator id, label, icon and action. A disabled entry is
        /// drawn muted and is neither registered with the navigator nor clickable.
        /// </summary>
        private sealed class ActionButton
        {
            public readonly string Id, Label;
            public readonly Icon Icon;
            public readonly Action Act;
            public readonly bool Enabled;

            public ActionButton(string id, string label, Icon icon, Action act, bool enabled = true)
            {
                Id = id; Label = label; Icon = icon; Act = act; Enabled = enabled;
            }
        }

        private readonly ManualLogSource log;
        public readonly Library Lib;
        /// <summary>
        /// Holds the player's input while the panel is open; Show fails when Begin refuses, and
        /// Update closes the panel with whatever reason Check returns.
        /// </summary>
        private readonly InputHold hold;
        private readonly IPanelHost host;
        private readonly Theme theme;
        /// <summary>
        /// Owns the focus ring: an ordered list of string ids rebuilt on each Layout pass. Other
        /// code tests id prefixes: Show looks for the r that starts every row id, and row-attached
        /// boxes put x, p or o in front of their row's id.
        /// </summary>
        private readonly Nav nav = new Nav();
        /// <summary>
        /// Reads keyboard and gamepad commands and reports which device was used last, which
        /// decides prompts, whether fields get focus, and whether the ring shows.
        /// </summary>
        private readonly PadInput input = new PadInput();

        private Tab tab = Tab.Mine;
        private View view = View.Places;
        private Section section = Section.Controls;
        private Dlg dlg = Dlg.None;
        /// <summary>
        /// The places list, the settings body and the dialog body each keep their own scroll;
        /// Update adjusts whichever one is on screen after the ring moves.
        /// </summary>
        private Vector2 scroll, setScroll, dlgScroll;

        public bool Open { get; private set; }
        /// <summary>
        /// Open amount from 0 to 1; Update eases it toward 1 and OnGUI turns it into the slide-in
        /// offset.
        /// </summary>
        private float slide;
        private string world = "", planetName = "";
        /// <summary>
        /// Viewport heights measured on Repaint and handed to nav.ScrollFor; dialogs read and write
        /// setViewHeight as well. 300 only stands until the first Repaint.
        /// </summary>
        private float listViewHeight = 300f, setViewHeight = 300f;

        /// <summary>
        /// The one action the next Update runs; a later click or command in the same frame
        /// overwrites an earlier one, so only the last takes effect.
        /// </summary>
        private Action pending;
        /// <summary>
        /// Activate handlers by navigator id, cleared and refilled on every Layout pass by Reg, so
        /// they match the controls drawn in that frame.
        /// </summary>
        private readonly Dictionary<string, Action> acts = new Dictionary<string, Action>(StringComparer.Ordinal);
        /// <summary>
        /// Left and Right side actions by id, rebuilt the same way; Command uses them only while
        /// the ring is visible.
        /// </summary>
        private readonly Dictionary<string, Action> lefts = new Dictionary<string, Action>(StringComparer.Ordinal), rights = new Dictionary<string, Action>(StringComparer.Ordinal);
        /// <summary>
        /// layoutPass is true only while the current event is Layout; inScroll is true while
        /// drawing inside a scroll view, so Ring records positions for scrolling.
        /// </summary>
        private bool layoutPass, inScroll;
        /// <summary>
        /// Width of the panel's content area from the last OnGUI, used to wrap the selection's
        /// action buttons and the footer prompts.
        /// </summary>
        private float innerWidth = 380f;
        /// <summary>
        /// focusField names a control to receive keyboard focus at the next Repaint and is then
        /// cleared; focusedNow is the name of the focused control as read at the start of each
        /// OnGUI call.
        /// </summary>
        private string focusField, focusedNow = "";
        /// <summary>
        /// searchUsed is search copied on the Layout pass, so the rows filtered in Layout and those
        /// drawn in later events agree even if typing changes search in between.
        /// </summary>
        private string search = "", rename = "", paste = "", searchUsed = "";
        /// <summary>
        /// Id and realtime of the last row click, compared on the next click for the 0.4 second
        /// double click that teleports.
        /// </summary>
        private string lastClickId; private float lastClickAt;
        /// <summary>
        /// Note editor state: noteRow is the id of the row it is open under and null when closed,
        /// noteItem the Place or Poi being edited, noteText the field's buffer.
        /// </summary>
        private string noteRow; private object noteItem; private string noteText = "";
        /// <summary>
        /// The selected saved place or point of interest; selection code clears one when it sets
        /// the other, and SelectedActions looks at selPlace first.
        /// </summary>
        private Place selPlace; private Poi selPoi;

        /// <summary>
        /// Per-world point-of-interest data filled on first request; a null result is cached too,
        /// so a missing resource is looked up only once per session.
        /// </summary>
        private readonly Dictionary<string, PoiWorld> pois = new Dictionary<string, PoiWorld>(StringComparer.Ordinal);
        /// <summary>
        /// One PlacesTree per world, so fold and show-more state survive redraws and tab switches.
        /// </summary>
        private readonly Dictionary<string, PlacesTree> trees = new Dictionary<string, PlacesTree>(StringComparer.Ordinal);
        /// <summary>
        /// The tree's visible rows, recomputed only on Layout and reused by the Repaint and input
        /// events that follow in the same frame.
        /// </summary>
        private List<TreeRow> rows = new List<TreeRow>();
        /// <summary>
        /// Row id to its Place or Poi, refilled on Layout; SelectFocused and the Actions command
        /// use it to turn the ring's id back into a selection.
        /// </summary>
        private readonly Dictionary<string, object> rowItems = new Dictionary<string, object>(StringComparer.Ordinal);
        /// <summary>
        /// Screen rectangle of each drawn clickable by id, emptied and refilled every Repaint;
        /// internal, so code outside the panel can read where controls are.
        /// </summary>
        internal readonly Dictionary<string, Rect> Drawn = new Dictionary<string, Rect>(StringComparer.Ordinal);
        /// <summary>
        /// byName sorts lists alphabetically instead of by distance; hideFound drops found points
        /// from the tree.
        /// </summary>
        private bool byName, hideFound;
        private FoundSet foundSet;
        /// <summary>
        /// Found() tries the embedded resource once; after that it returns whatever the first
        /// attempt left in foundSet, null included.
        /// </summary>
        private bool foundTried;
        /// <summary>
        /// The footer message, whether it is a problem, and whether it was still due on the last
        /// Layout pass.
        /// </summary>
        private string status; private bool statusBad, statusShown;
        private float statusUntil;
        /// <summary>
        /// What the footer's Undo button does: undo is a removed-place record, undoLook reverts an
        /// appearance change, and each Say call replaces both.
        /// </summary>
        private Removed undo; private Action undoLook;
        /// <summary>
        /// Reason or help text shown in the bad-status style under the paste field.
        /// </summary>
        private string pasteWhy;

        /// <summary>
        /// Texts and action of the open confirm dialog; a danger confirm uses the red button and
        /// starts the ring on Cancel.
        /// </summary>
        private string confirmTitle, confirmBody, confirmYes;
        private Action confirmAct;
        private bool confirmDanger;

        /// <summary>
        /// The action being rebound and the realtime after which the capture gives up.
        /// </summary>
        private string captureFor;
        private float captureUntil;

        /// <summary>
        /// The export file chosen for import and its path, kept while the preview dialog is open.
        /// </summary>
        private ExportFile importFile; private string importPath;
        private List<string> importFiles = new List<string>();
        /// <summary>
        /// Source saves from the file and destination saves; srcAt and dstAt index the current
        /// choice in each.
        /// </summary>
        private List<string> srcSaves = new List<string>(), dstSaves = new List<string>();
        private int srcAt, dstAt;
        /// <summary>
        /// Preview of importing the chosen source into the chosen destination, rebuilt whenever
        /// either choice changes; null when reading the preview failed.
        /// </summary>
        private ImportPlan plan;
        private bool importSettings, exportSettings;
        private List<BackupInfo> backupList = new List<BackupInfo>();

        /// <summary>
        /// Set when keyboard focus must leave a text field; OnGUI keeps clearing focus until a
        /// Repaint passes, so every event of that frame sees the field unfocused.
        /// </summary>
        private bool dropFocus;

        public Panel(ManualLogSource log, Library lib, IPanelHost host, string cacheDir)
        {
            this.log = log; Lib = lib; this.host = host;
            // The theme writes its log lines through the plugin's log source.
            theme = new Theme(cacheDir, line => log.LogInfo(line));
            hold = new InputHold(log);
        }
        public PlaceStore Store { get { return Lib.Store; } }
        public string TakeLoadNote() { return Lib.TakeLoadNote(); }
        public bool UsingPad { get { return input.UsingPad; } }
        public bool PlayStation { get { return input.PlayStation; } }
        public Theme Theme { get { return theme; } }
        /// <summary>
        /// Writes the library to disk and reports whether it worked. On failure the error goes to
        /// the footer, and the failure sound plays only while the panel is closed.
        /// </summary>
        public bool SaveStore()
        {
            string err = Lib.Save();
            if (err == null) return true;
            Say(err, true);
            if (!Open) host.Sound(false);
            return false;
        }

        /// <summary>
        /// Opens the panel for a player on a planet. It fails without a loaded store or when the
        /// input hold is refused. A prefill opens the paste dialog with note as its reason, and the
        /// note is then cleared so it is not repeated in the footer.
        /// </summary>
        public bool Show(PlayerMainController player, PlanetData planet, string prefill, string note, bool noteBad)
        {
            if (Lib.Store == null || !hold.Begin(player)) return false;
            Open = true;
            // Seed from the open value the first frame; Update eases it from there.
            slide = host.Look.ReducedMotion() ? 1 : 0;
            planetName = planet.id;
            // planetName keeps the planet's raw id for display, while world is the store's form of
            // it used for every lookup.
            world = PlaceStore.WorldOf(planet.id);
            // A POI stays selected only if this world's data still has its id; missing POI data
            // counts as not found, because the null-conditional comparison with true fails.
            if (selPoi != null && (PoisFor(world)?.ById.ContainsKey(selPoi.Id)) != true) selPoi = null;
            // A place stays selected only when it is still among this world's saved or recent
            // places, which drops a selection made on another planet.
            if (selPlace != null && !Store.For(world).Saved.Contains(selPlace) && !Store.For(world).Recent.Contains(selPlace)) selPlace = null;
            if (prefill != null) { paste = prefill; pasteWhy = note; OpenDialog(Dlg.Paste, "d:pastefield"); note = null; }
            if (note != null) Say(note, noteBad);
            // The ring goes to the clipboard button when nothing is focused, or when the plain
            // places list is showing and the ring is not on a row; dialogs and the settings view
            // keep their focus.
            if (string.IsNullOrEmpty(nav.Focus) || dlg == Dlg.None && view == View.Places && !nav.Focus.StartsWith("r", StringComparison.Ordinal))
                nav.Set("a:clip", false);
            // The ring is shown only when the last input came from a gamepad.
            nav.Visible = input.UsingPad;
            host.Opened("Panel opened on " + world + ": " + Store.For(world).Saved.Count + " places, " + Store.For(world).Recent.Count + " recent.");
            return true;
        }
        /// <summary>
        /// Closes the panel and releases the input hold; when already closed it does nothing.
        /// Pending work, focus requests and the note editor are dropped. A capture dialog ends
        /// here, but other dialogs and the view stay as they were, so the next Show opens on them.
        /// </summary>
        public void Hide(string why)
        {
            if (!Open) return;
            Open = false; pending = null; focusField = null; noteRow = null; noteItem = null;
            if (dlg == Dlg.Capture) dlg = Dlg.None;
            hold.End(why);
            log.LogInfo("Panel closed (" + why + ").");
        }

        public void Refused(string why) { Say(why, true); }

        /// <summary>
        /// Runs once per frame while open, in a fixed order: close if the hold was lost, ease the
        /// slide, hand the frame to a key capture, handle the close key, read one command, run the
        /// queued action, then keep the focused control in view.
        /// </summary>
        public void Update(bool closeKey)
        {
            string lost = hold.Check();
            if (lost != null) { Hide(lost); return; }
            // Ease the slide toward being open. Reduced motion opens at once.
            slide = host.Look.ReducedMotion() ? 1f : Mathf.MoveTowards(slide, 1f, Time.unscaledDeltaTime * 7f);

            // A capture reads its own input, so the close key does not end it.
            if (dlg == Dlg.Capture) { Capture(); return; }

            // Typing needs both IMGUI keyboard focus and a named focused control; focusedNow comes
            // from the last OnGUI call, so it reflects the previous event.
            bool typing = GUIUtility.keyboardControl != 0 && focusedNow.Length > 0;

            // The game's key is a non-modal toggle. While a field is being typed in it must not steal
            // typing; otherwise it closes even the confirm dialog.
            if (closeKey && !typing) { Hide("the key again"); return; }

            // Command also receives typing, so Activate and Back act on the field rather than the
            // list while a field has focus.
            Cmd cmd = input.Read(typing);
            if (cmd != Cmd.None) Command(cmd, typing);

            // pending is taken and cleared before running, so an action that queues another leaves
            // it for the next frame instead of losing it.
            Action go = pending; pending = null;
            if (go != null) go();
            // After the ring moves, the scroll view on screen is adjusted so the focused control's
            // recorded position fits inside with a margin of 8 scaled pixels; a dialog uses
            // setViewHeight because DrawDialog stores its viewport there.
            if (nav.Moved)
            {
                nav.Moved = false;
                float pad = theme.Px(8);
                if (dlg == Dlg.None && view == View.Places) scroll.y = nav.ScrollFor(scroll.y, listViewHeight, pad);
                else if (dlg == Dlg.None) setScroll.y = nav.ScrollFor(setScroll.y, setViewHeight, pad);
                else dlgScroll.y = nav.ScrollFor(dlgScroll.y, setViewHeight, pad);
                FocusMoved();
            }
        }

        /// <summary>
        /// Turns one command into a navigator move, a view change or a queued action. Moves, tab
        /// changes and Back take effect at once; what a control does is queued in pending.
        /// </summary>
        private void Command(Cmd cmd, bool typing)
        {
            switch (cmd)
            {
                case Cmd.Back: Back(typing); break;
                case Cmd.Activate:
                    // Activate depends on the field being typed in: in search it ends typing and
                    // steps to the next control; in the rename and paste fields it submits; in the
                    // note field it saves a copy of the text taken now. With no field, the focused
                    // control's action runs only while the ring is visible, and otherwise the
                    // navigator is asked to move by zero steps.
                    if (typing && focusedNow == "f:search") { GUIUtility.keyboardControl = 0; dropFocus = true; nav.Move(1); }
                    else if (typing && focusedNow == "d:renamefield") pending = DoRename;
                    else if (typing && focusedNow == "d:pastefield") pending = SubmitPaste;
                    else if (typing && focusedNow == "ne:field") { string t = noteText; pending = () => SaveNote(t); }
                    else if (nav.Visible || typing)
                    {
                        var act = Act(nav.Focus);
                        if (act != null) pending = act; else nav.Move(0);
                    }
                    else nav.Move(0);
                    break;
                case Cmd.Up: LeaveField(); nav.Move(-1); break;
                case Cmd.Down: LeaveField(); nav.Move(1); break;
                // A page is eight single steps, each leaving any field first.
                case Cmd.PageUp: LeaveField(); for (int i = 0; i < 8; i++) nav.Move(-1); break;
                case Cmd.PageDown: LeaveField(); for (int i = 0; i < 8; i++) nav.Move(1); break;
                case Cmd.Home: nav.First(); break;
                case Cmd.End: nav.Last(); break;
                case Cmd.Next: LeaveField(); nav.Move(1); break;
                case Cmd.Prev: LeaveField(); nav.Move(-1); break;
                case Cmd.Left:
                    // Left and Right run a control's side action, such as switching a tab or
                    // opening a row's note, only while the ring is visible; otherwise they step
                    // like Up and Down.
                    if (lefts.TryGetValue(nav.Focus, out var l) && nav.Visible) pending = l; else nav.Move(-1); break;
                case Cmd.Right:
                    if (rights.TryGetValue(nav.Focus, out var r) && nav.Visible) pending = r; else nav.Move(1); break;
                case Cmd.TabLeft:
                case Cmd.TabRight:
                    // The tab keys do nothing while a dialog is open.
                    if (dlg != Dlg.None) break;
                    // On the places view either tab key flips between the two tabs; on settings
                    // step wraps round the five sections, so TabLeft from Controls gives (0 - 1 +
                    // 5) % 5 = 4, which is Help.
                    int step = cmd == Cmd.TabRight ? 1 : -1;
                    if (view == View.Places) { SetTab(tab == Tab.Mine ? Tab.Places : Tab.Mine); nav.Set(tab == Tab.Mine ? "t:mine" : "t:places", true); }
                    else { section = (Section)(((int)section + step + 5) % 5); setScroll = Vector2.zero; nav.Set("set:" + section, true); }
                    break;
                // Save-here works only on the plain places view, not inside a dialog or settings.
                case Cmd.SaveHere: if (dlg == Dlg.None && view == View.Places) pending = SaveHere; break;
                // Actions selects the row under the ring and, if that gave a selection, moves the
                // ring visibly to the Teleport button.
                case Cmd.Actions: if (dlg == Dlg.None && view == View.Places) { SelectFocused(); if (HasSelection) nav.Set("s:go", true); } break;
            }
        }

        /// <summary>
        /// Looks up the registered Activate handler for an id; a null or unregistered id gives
        /// null.
        /// </summary>
        private Action Act(string id)
        {
            Action a; return id != null && acts.TryGetValue(id, out a) ? a : null;
        }
        /// <summary>
        /// Drops keyboard focus now and asks OnGUI to keep it dropped until the next Repaint.
        /// </summary>
        private void LeaveField()
        {
            if (GUIUtility.keyboardControl != 0) GUIUtility.keyboardControl = 0;
            dropFocus = true;
        }
        /// <summary>
        /// Back unwinds one layer per press, in this order: the note editor, typing in a field, an
        /// open dialog, the settings view, and finally the panel, whose close reason names the
        /// button or key.
        /// </summary>
        private void Back(bool typing)
        {
            if (noteRow != null) { CancelNote(); return; }
            if (typing) { GUIUtility.keyboardControl = 0; focusField = null; dropFocus = true; return; }
            if (dlg != Dlg.None) { CloseDialog(); return; }
            // Leaving settings puts the ring back on the gear that opened it.
            if (view == View.Settings) { view = View.Places; nav.Set("h:settings", nav.Visible); return; }
            Hide(input.UsingPad ? "B" : "Esc");
        }
        /// <summary>
        /// Runs after each ring move. Landing on a filter control or one of the text fields queues
        /// keyboard focus only for keyboard users, because a gamepad cannot type; landing anywhere
        /// else ends typing. On the plain places list the selection follows the ring.
        /// </summary>
        private void FocusMoved()
        {
            string id = nav.Focus;
            if (id.StartsWith("f:", StringComparison.Ordinal) || id == "d:renamefield" || id == "d:pastefield" || id == "ne:field")
            { if (!input.UsingPad) focusField = id; }
            else LeaveField();
            if (dlg == Dlg.None && view == View.Places) SelectFocused();
        }
        /// <summary>
        /// Selects the item behind the focused row; ids that are not rows leave the selection as it
        /// was.
        /// </summary>
        private void SelectFocused()
        {
            object item; if (!rowItems.TryGetValue(nav.Focus, out item)) return;
            if (item is Place) { selPlace = (Place)item; selPoi = null; }
            else if (item is Poi) { selPoi = (Poi)item; selPlace = null; }
        }
        private bool HasSelection { get { return selPlace != null || selPoi != null; } }

        /// <summary>
        /// Shows a footer message for 8 seconds, or 12 when an undo is offered. Every call replaces
        /// the previous undo, so the Undo button only ever undoes the action its own message
        /// reports.
        /// </summary>
        private void Say(string text, bool problem = false, Removed undoable = null, Action undoAppearance = null)
        {
            status = text; statusBad = problem;
            statusUntil = Time.realtimeSinceStartup + ((undoable != null || undoAppearance != null) ? 12f : 8f);
            undo = undoable; undoLook = undoAppearance;
        }

        /// <summary>
        /// Switching tab starts the list at the top; choosing the tab already shown keeps the
        /// scroll.
        /// </summary>
        private void SetTab(Tab t) { if (tab == t) return; tab = t; scroll = Vector2.zero; }
        /// <summary>
        /// Acts on whatever the clipboard holds, trying in order: a complete teleport command goes
        /// at once; a spot or found-set link up to 60000 characters is imported; a single line of
        /// at most 300 characters starting with /tp opens the paste dialog filled in with an
        /// explanation; anything else opens it empty with a reason. An unreadable clipboard counts
        /// as empty.
        /// </summary>
        private void FromClipboard()
        {
            string text = null;
            try { text = GUIUtility.systemCopyBuffer; } catch (Exception e) { log.LogWarning("Clipboard unavailable: " + e.GetType().Name); }
            string b = (text ?? "").Trim();
            TeleportRequest req;
            if (TeleportRequest.TryParse(b, out req)) { host.Go(req, Coords(req)); return; }
            if (b.Length <= 60000 && (SpotSet.LooksLikeLink(b) || FoundSet.LooksLikeLink(b))) { ImportLink(b); return; }
            bool prefilled = b.Length > 0 && b.Length <= 300 && b.IndexOf('\n') < 0 && b.StartsWith("/tp", StringComparison.Ordinal);
            paste = prefilled ? b : "";
            pasteWhy = b.Length == 0 ? L.T("paste.empty") : prefilled ? TeleportRequest.Explain(b) : L.T("paste.notOne");
            OpenDialog(Dlg.Paste, "d:pastefield");
        }
        /// <summary>
        /// Formats a request's target in whole metres, with ~ for automatic height: X 785.4,
        /// automatic height and Z 795.6 give "785, ~, 796".
        /// </summary>
        private static string Coords(TeleportRequest r)
        {
            return Mathf.RoundToInt(r.X) + ", " + (r.AutomaticHeight ? "~" : Mathf.RoundToInt(r.Y).ToString()) + ", " + Mathf.RoundToInt(r.Z);
        }
        /// <summary>
        /// Submits the paste dialog: a link is imported; otherwise the text must parse as a
        /// teleport, and a parse failure keeps the dialog open with the reason and the failure
        /// sound.
        /// </summary>
        private void SubmitPaste()
        {
            string b = (paste ?? "").Trim();
            if (SpotSet.LooksLikeLink(b) || FoundSet.LooksLikeLink(b)) { CloseDialog(); ImportLink(b); return; }
            TeleportRequest req; string why;
            if (!TeleportRequest.Parse(b, out req, out why)) { pasteWhy = why; host.Sound(false); return; }
            CloseDialog(); host.Go(req, Coords(req));
        }
        /// <summary>
        /// Saves the player's feet as a new place on this world, named from the planet and the
        /// nearest POI within 60 metres if there is one. The new place is selected, the Mine tab
        /// shown and the ring moved to its row; the success message and sound need the disk write
        /// to succeed.
        /// </summary>
        public void SaveHere()
        {
            PlayerMainController p = hold.Player;
            // p == null tests the reference; !p is Unity's test for a destroyed object.
            if (p == null || !p) return;
            Vector3 feet = Feet(p);
            PoiWorld pw = PoisFor(world);
            string name = PlaceStore.AutoName(planetName, feet.x, feet.z,
                (x, z) => { var pt = pw?.Closest(x, z, 60); return pt == null ? null : pw.NameOf(pt); });
            Place made = Store.Save(world, name, feet.x, feet.y, feet.z);
            // A null place from the store means no room is left, which is reported with the
            // failure sound.
            if (made == null) { Say(L.T("save.full"), true); host.Sound(false); return; }
            selPlace = made; selPoi = null;
            SetTab(Tab.Mine);
            if (SaveStore()) { Say(L.T("save.done", made.Name)); host.Sound(true); }
            // The ring is placed on the new row but shown only if it was already visible.
            nav.Set(RowId(made, "m"), nav.Visible);
            log.LogInfo("Panel: saved a place on " + world + ".");
        }

        // The bottom of the character capsule, so a saved place lands at the feet rather than at the
        // transform's pose.
        public static Vector3 Feet(PlayerMainController player)
        {
            // A player without a CharacterController saves its transform position. Otherwise the
            // capsule centre is taken to world space and half the height, scaled by the absolute
            // vertical scale, is subtracted: a centre at world y 11, height 2 and scale 1 give
            // feet at y 10, keeping the transform's x and z.
            CharacterController cc = player.GetComponent<CharacterController>();
            Vector3 at = player.transform.position;
            if (cc == null) return at;
            Vector3 centre = player.transform.TransformPoint(cc.center);
            return new Vector3(at.x, centre.y - cc.height * 0.5f * Mathf.Abs(player.transform.lossyScale.y), at.z);
        }

        /// <summary>
        /// Names a spot for display: the closest saved place within 30 metres on the ground plane,
        /// else the closest POI within 30 metres, else an empty string.
        /// </summary>
        public string NameForSpot(string w, float x, float z)
        {
            Place near = null; float bestD = 30f;
            // Because the test is <=, of two places at exactly the same distance the later one in
            // the list wins.
            foreach (var p in Store.For(w).Saved) { float d = p.Distance2D(x, z); if (d <= bestD) { near = p; bestD = d; } }
            if (near != null) return near.Name;
            var pw = PoisFor(w);
            var pt = pw?.Closest(x, z, 30f);
            return pt == null ? "" : pw.NameOf(pt);
        }

        /// <summary>
        /// Imports a text that may be a spot-set link, a found-set link or both; each part runs on
        /// its own and their messages are joined with spaces.
        /// </summary>
        private void ImportLink(string text)
        {
            List<string> said = new List<string>();
            bool any = false, bad = false;
            if (SpotSet.LooksLikeLink(text)) { string m; if (ImportSpots(text, out m)) any = true; else bad = true; said.Add(m); }
            if (FoundSet.LooksLikeLink(text)) { string m; if (ImportFound(text, out m)) any = true; else bad = true; said.Add(m); }
            // The message counts as a problem only when something failed and nothing succeeded;
            // the success sound plays when anything succeeded or nothing failed.
            Say(string.Join(" ", said.ToArray()), bad && !any);
            host.Sound(!bad || any);
        }

        /// <summary>
        /// Marks as found each pin the link names, in the world the found set gives for that pin.
        /// With 5 pins of which 3 are new on one world, the message reports 3 added on that world
        /// and 2 already marked. Returns false when the found set or link cannot be read, or when
        /// the save fails.
        /// </summary>
        private bool ImportFound(string text, out string said)
        {
            FoundSet fs = Found();
            if (fs == null) { said = L.T("found.cantRead"); return false; }
            List<int> idxs; string why;
            if (!fs.TryRead(text, out idxs, out why)) { said = why; log.LogInfo("Panel: a found-set link refused."); return false; }
            int added = 0; var perWorld = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (int i in idxs)
            {
                string w = fs.Worlds[fs.WorldIndex[i]];
                // Add returns false for a pin already marked, so repeats are neither counted nor
                // saved.
                if (Store.For(w).Visited.Add(fs.Ids[i]))
                { added++; int c; perWorld[w] = perWorld.TryGetValue(w, out c) ? c + 1 : 1; }
            }
            // The store is written only when at least one mark was added.
            string err = added > 0 ? Lib.Save() : null;
            var parts = new List<string>();
            foreach (var kv in perWorld) parts.Add(Title(kv.Key) + " " + kv.Value);
            said = idxs.Count == 0 ? L.T("found.none")
                 : added == 0 ? L.T("found.allAlready")
                 : L.N("found.added", added, string.Join(", ", parts.ToArray())) + (idxs.Count > added ? " " + L.T("found.someAlready", idxs.Count - added) : "");
            if (err != null) said += " " + err;
            log.LogInfo("Panel: imported a found-set link: " + added + " marked, " + (idxs.Count - added) + " already.");
            return err == null;
        }
        private bool ImportSpots(string text, out string said)
        {
            List<MapSpot> spots; string label, why;
            if (!SpotSet.TryRead(text, out spots, out label, out why)) { said = why; return false; }
            // Each imported spot may name a pin; the resolver gives that POI's landing coordinates
            // in the spot's world, or null when the world data, the pin or its landing is missing.
            ImportResult result = Store.Import(spots, world,
                (w, pin) =>
                {
                    PoiWorld pw = PoisFor(w); Poi p;
                    return pw != null && pw.ById.TryGetValue(pin, out p) && p.HasLanding ? new[] { p.LX, p.LY, p.LZ } : null;
                });
            // The store is written only when spots were added, and the link's label prefixes the
            // message only in that case too.
            string err = result.Added > 0 ? Lib.Save() : null;
            said = PlaceStore.Describe(result, Title);
            if (label.Length > 0 && result.Added > 0) said = L.T("import.from", label) + " " + said;
            if (err != null) said += " " + err;
            log.LogInfo("Panel: imported a spot-set (" + spots.Count + " spots): " + result.Added + " added, " + result.Skipped + " skipped.");
            return err == null;
        }
        /// <summary>
        /// Puts on the clipboard a found-set link that marks every pin, on any world, the player
        /// has found; n counts them for the message.
        /// </summary>
        private void CopyForMap()
        {
            FoundSet fs = Found();
            if (fs == null) { Say(L.T("found.cantWrite"), true); return; }
            int n = 0;
            string link = fs.LinkOf(i => { bool f = Store.For(fs.Worlds[fs.WorldIndex[i]]).Visited.Contains(fs.Ids[i]); if (f) n++; return f; });
            // A clipboard that refuses the text shows a problem and stops before the success
            // sound.
            try { GUIUtility.systemCopyBuffer = link; }
            catch (Exception e) { log.LogWarning("Clipboard unavailable: " + e.GetType().Name); Say(L.T("clip.refused"), true); return; }
            Say(n == 0 ? L.T("found.copiedNone") : L.N("found.copied", n));
            host.Sound(true);
            log.LogInfo("Panel: copied a found-set link for the map (" + n + " marks).");
        }

        // The found-set for map links, read once from the embedded resource; null when the resource
        // is missing or unreadable.
        public FoundSet Found()
        {
            // Only the first call reads anything; later calls return the cached result, null
            // included.
            if (foundTried) return foundSet;
            foundTried = true;
            try
            {
                using (var s = typeof(Panel).Assembly.GetManifestResourceStream("foundset-pc.json.z"))
                {
                    if (s == null) return null;
                    byte[] zipped = new byte[s.Length];
                    // Read may return fewer bytes than asked, so it repeats until the buffer is
                    // full or the stream ends.
                    for (int got = 0; got < zipped.Length;) { int n = s.Read(zipped, got, zipped.Length - got); if (n <= 0) break; got += n; }
                    foundSet = FoundSet.Read(zipped);
                    log.LogInfo("Found list: " + foundSet.Ids.Count + " pins over " + foundSet.Worlds.Count + " planets (map " + foundSet.Map.Substring(0, PoiWorld.MapMin) + ", hash " + foundSet.Hash + ").");
                }
            }
            catch (Exception e) { log.LogWarning("Found list unreadable: " + e.GetType().Name); }
            return foundSet;
        }

        // One world's POIs, unpacked on first use and kept for the session.
        public PoiWorld PoisFor(string w)
        {
            // The name goes through PlaceStore.WorldOf first, so the cache key and the resource
            // name use the same form whatever form the caller passed.
            w = PlaceStore.WorldOf(w);
            PoiWorld pw;
            if (pois.TryGetValue(w, out pw)) return pw;
            pw = null;
            try
            {
                using (var s = typeof(Panel).Assembly.GetManifestResourceStream("pois-" + w + ".json.z"))
                {
                    if (s != null)
                    {
                        byte[] zipped = new byte[s.Length];
                        for (int got = 0; got < zipped.Length;)
                        {
                            int n = s.Read(zipped, got, zipped.Length - got);
                            if (n <= 0) break;
                            got += n;
                        }
                        pw = PoiWorld.Read(zipped);
                        log.LogInfo("Places: " + w + " has " + pw.Pins.Count + " POIs (map " + pw.Map.Substring(0, PoiWorld.MapMin) + ", build " + pw.Build + ").");
                    }
                }
            }
            catch (Exception e) { log.LogWarning("Places list for " + w + " unreadable: " + e.GetType().Name); }
            // Null is stored as well, so a world without data is not looked up again and every
            // caller must handle null.
            return pois[w] = pw;
        }

        /// <summary>
        /// Keeps one tree for the current world, built from the data's starting layers on first
        /// use; the sort chip's state is copied in on every call.
        /// </summary>
        private PlacesTree TreeFor(PoiWorld pw)
        {
            PlacesTree t;
            if (!trees.TryGetValue(world, out t)) trees[world] = t = new PlacesTree(pw.StartLayers());
            t.ByName = byName;
            return t;
        }
        /// <summary>
        /// Capitalises the first character for display: "alpha" becomes "Alpha", and an empty
        /// string stays empty.
        /// </summary>
        private static string Title(string w){ return w.Length == 0 ? w : char.ToUpperInvariant(w[0]) + w.Substring(1); }
        /// <summary>
        /// The save's name for headings: a placeholder when unknown, a generic co-op label for
        /// names starting with "co-op ", otherwise the name itself.
        /// </summary>
        private string SaveLabel
        {
            get { return Store.Current.Length == 0 ? L.T("save.unknown") : (Store.Current.StartsWith("co-op ", StringComparison.Ordinal) ? L.T("save.coop") : Store.Current); }
        }

        /// <summary>
        /// Teleports to the selection: refused while the host is busy; a place goes by its stored
        /// request, a POI by its landing, and a POI without a landing only reports why.
        /// </summary>
        private void Teleport()
        {
            if (host.Busy) { Say(L.T("tp.preparing"), true); return; }
            if (selPlace != null) host.Go(selPlace.Request, selPlace.Name);
            else if (selPoi != null && selPoi.HasLanding) host.Go(selPoi.Landing, PoisFor(world).NameOf(selPoi));
            else if (selPoi != null) { Say(L.T("poi.noLanding"), true); host.Sound(false); }
        }
        /// <summary>
        /// Favourite handling. For a place it flips the flag. For a POI it only ever adds: a saved
        /// place already pointing at the pin becomes a favourite, otherwise the POI's landing is
        /// saved as a new favourite place.
        /// </summary>
        private void ToggleFav()
        {
            if (selPlace != null)
            {
                selPlace.Fav = !selPlace.Fav;
                if (SaveStore()) Say(L.T(selPlace.Fav ? "fav.on" : "fav.off", selPlace.Name));
                return;
            }
            if (selPoi == null) return;
            string name = PoisFor(world).NameOf(selPoi);
            // The match is by Pin, so a POI saved earlier is favourited in place rather than saved
            // a second time.
            Place existing = Store.For(world).Saved.Find(p => p.Pin == selPoi.Id);
            if (existing != null) { existing.Fav = true; if (SaveStore()) Say(L.T("fav.on", existing.Name)); return; }
            if (!selPoi.HasLanding) { Say(L.T("poi.noLanding"), true); return; }
            Place made = Store.Save(world, name, selPoi.LX, selPoi.LY, selPoi.LZ);
            if (made == null) { Say(L.T("save.full"), true); return; }
            // The new place keeps the POI's id in Pin, which links it back for the map and for
            // later favouriting.
            made.Pin = selPoi.Id; made.Fav = true;
            if (SaveStore()) { Say(L.T("fav.saved", made.Name)); host.Sound(true); }
        }
        /// <summary>
        /// Flips the found mark of the selected POI, only for findable categories: Remove succeeds
        /// when it was marked, and otherwise the id is added back.
        /// </summary>
        private void ToggleFound()
        {
            if (selPoi == null || !PoisFor(world).Cats[selPoi.Cat].Findable) return;
            var set = Store.For(world).Visited;
            bool added = !set.Remove(selPoi.Id);
            if (added) set.Add(selPoi.Id);
            if (SaveStore()) Say(L.T(added ? "found.marked" : "found.unmarked", PoisFor(world).NameOf(selPoi)));
        }

        // Opens the web map on the selection: a POI, or the POI a place was saved from, by its pin;
        // any other place by its coordinates. With nothing selected it opens where the player stands.
        private void ShowOnMap()
        {
            string url;
            // A place's pin is used only when this world's POI data knows that pin; otherwise the
            // place is sent by rounded x and z, its escaped name and the world.
            if (selPoi != null) url = MapUrl + "#pin=" + selPoi.Id;
            else if (selPlace != null && !string.IsNullOrEmpty(selPlace.Pin) && (PoisFor(world)?.ById.ContainsKey(selPlace.Pin)) == true) url = MapUrl + "#pin=" + selPlace.Pin;
            else if (selPlace != null) url = MapUrl + "#spot=" + Math.Round(selPlace.X) + "," + Math.Round(selPlace.Z) + "," + Uri.EscapeDataString(selPlace.Name) + ",," + world;
            else
            {
                PlayerMainController p = hold.Player;
                if (p == null || !p) return;
                Vector3 at = p.transform.position;
                // With no selection the spot is the player's transform position, not the feet,
                // since only x and z are sent.
                url = MapUrl + "#spot=" + Math.Round(at.x) + "," + Math.Round(at.z) + "," + Uri.EscapeDataString(L.T("map.youWereHere")) + ",," + world;
            }
            try { Application.OpenURL(url); Say(L.T("map.opened")); }
            catch (Exception e) { log.LogWarning("Browser did not open: " + e.GetType().Name); Say(L.T("map.failed"), true); }
        }
        /// <summary>
        /// Deletes the selected place through the library, which returns a removal record or null.
        /// A record with an error shows the error as a problem and offers no undo; a clean delete
        /// offers undo for 12 seconds.
        /// </summary>
        private void DeleteSelected()
        {
            if (selPlace == null) return;
            string err; Removed rec = Lib.Delete(world, selPlace, out err);
            if (rec == null) return;
            Say(err ?? L.T("delete.done", rec.Place.Name), err != null, err == null ? rec : null);
            selPlace = null;
        }
        /// <summary>
        /// Undo serves whichever undo the current message carries: an appearance revert first,
        /// otherwise the removed place, which is restored and selected. When the library reports it
        /// cannot put it back, a problem message says so.
        /// </summary>
        private void Undo()
        {
            if (undoLook != null) { Action a = undoLook; undoLook = null; a(); Say(L.T("look.undone")); return; }
            if (undo == null) return;
            Removed rec = undo; undo = null;
            string err;
            if (Lib.Undo(rec, out err)) { selPlace = rec.Place; Say(err ?? L.T("undo.done", rec.Place.Name), err != null); }
            else Say(L.T("undo.taken", rec.Place.Name), true);
        }
        /// <summary>
        /// Renames the selected place. A null result from the store means the name was refused as
        /// empty, and the dialog stays open; with no selection the dialog just closes.
        /// </summary>
        private void DoRename()
        {
            if (selPlace == null) { CloseDialog(); return; }
            string done = Store.Rename(world, selPlace, rename);
            if (done == null) { Say(L.T("rename.empty"), true); return; }
            CloseDialog();
            if (SaveStore()) Say(L.T("rename.done", done));
        }

        // ---- notes ----
        private string NoteOf(object item)
        {
            // Places keep their own note; a POI's note lives in the store under its id for this
            // world; anything else has an empty note.
            if (item is Place) return ((Place)item).Note;
            if (item is Poi) return Store.NoteOf(world, ((Poi)item).Id);
            return "";
        }
        /// <summary>
        /// Display name of a place or POI; a POI whose world has no data, or any other object,
        /// gives an empty string.
        /// </summary>
        private string NameOf(object item)
        {
            if (item is Place) return ((Place)item).Name;
            var pw = item is Poi ? PoisFor(world) : null;
            return pw == null ? "" : pw.NameOf((Poi)item);
        }
        /// <summary>
        /// Opens the note editor under a row and selects its item. A gamepad user starts on the
        /// first preset, ne:p0, because the text field needs a keyboard; a keyboard user gets the
        /// field focused.
        /// </summary>
        private void OpenNote(string rowId, object item)
        {
            if (item is Place) { selPlace = (Place)item; selPoi = null; }
            else if (item is Poi) { selPoi = (Poi)item; selPlace = null; }
            noteRow = rowId; noteItem = item; noteText = NoteOf(item);
            string field = input.UsingPad ? "ne:p0" : "ne:field";
            nav.Set(field, nav.Visible || input.UsingPad);
            if (!input.UsingPad) focusField = field;
        }
        /// <summary>
        /// Closes the editor without saving and returns the ring to the row it was opened from.
        /// </summary>
        private void CancelNote()
        {
            if (noteRow == null) return;
            string back = noteRow;
            noteRow = null; noteItem = null;
            GUIUtility.keyboardControl = 0; focusField = null; dropFocus = true;
            nav.Set(back, nav.Visible);
        }
        /// <summary>
        /// Stores the note and closes the editor back onto its row; each setter returns the text it
        /// kept. Nothing is written or reported when the kept text equals the old note, and an
        /// empty result reports the note as deleted.
        /// </summary>
        private void SaveNote(string text)
        {
            object item = noteItem; string back = noteRow;
            if (item == null) return;
            // The old note is read before storing, since the log line needs it to tell added from
            // changed.
            string was = NoteOf(item);
            string now = item is Place ? PlaceStore.SetNote((Place)item, text)
                       : item is Poi ? Store.SetNote(world, ((Poi)item).Id, text) : was;
            noteRow = null; noteItem = null;
            GUIUtility.keyboardControl = 0; focusField = null; dropFocus = true;
            nav.Set(back, nav.Visible);
            if (now == was) return;
            if (SaveStore()) Say(now.Length == 0 ? L.T("note.deleted", NameOf(item)) : L.T("note.saved", NameOf(item)));
            log.LogInfo("Panel: a note " + (now.Length == 0 ? "deleted" : was.Length == 0 ? "added" : "changed") + " on " + world + ".");
        }

        // ---- Dialogs ----
        private void OpenDialog(Dlg d, string focus)
        {
            // The first dialog pushes the current focus, so CloseDialog's Pop returns to where the
            // user was; a dialog opened over another only moves focus, leaving a single entry to
            // pop.
            if (dlg == Dlg.None) nav.Push(focus); else nav.Set(focus, false);
            dlg = d; dlgScroll = Vector2.zero;
            if (focus == "d:pastefield" || focus == "d:renamefield") { if (!input.UsingPad) focusField = focus; }
            nav.Visible = nav.Visible || input.UsingPad;
        }
        /// <summary>
        /// Closes whatever dialog is open, ends typing and restores the focus pushed by OpenDialog;
        /// with no dialog it returns early, so nothing is popped twice.
        /// </summary>
        private void CloseDialog()
        {
            if (dlg == Dlg.None) return;
            dlg = Dlg.None;
            focusField = null; GUIUtility.keyboardControl = 0; dropFocus = true;
            nav.Pop();
        }
        /// <summary>
        /// A danger confirm starts on Cancel, so a stray Activate does not run it.
        /// </summary>
        private void Confirm(string title, string body, string yes, bool danger, Action act)
        {
            confirmTitle = title; confirmBody = body; confirmYes = yes; confirmDanger = danger; confirmAct = act;
            OpenDialog(Dlg.Confirm, danger ? "d:no" : "d:yes");
        }

        /// <summary>
        /// Runs instead of normal input while a binding is captured. An abort or the 8 second
        /// deadline cancels. A pad action accepts only a gamepad input and a keyboard action only a
        /// key; the wrong kind keeps waiting with a hint.
        /// </summary>
        private void Capture()
        {
            bool aborted; string hit = PadInput.Captured(out aborted);
            if (aborted || Time.realtimeSinceStartup > captureUntil) { CloseDialog(); Say(L.T("bind.cancelled")); return; }
            if (hit == null) return;
            bool wasPad = KeyCheck.IsPad(hit);
            bool padAction = captureFor == ActPadPlaces || captureFor == ActPadReturn;
            if (wasPad != padAction) { Say(L.T(padAction ? "bind.wantButton" : "bind.wantKey"), true); return; }
            // The host stores the binding and returns an error, or null on success; the dialog
            // closes either way.
            string err = host.SetBinding(captureFor, hit);
            CloseDialog();
            if (err != null) { Say(err, true); host.Sound(false); return; }
            Say(L.T("bind.set", ActionName(captureFor), KeyCheck.Label(hit, input.PlayStation)));
        }
        private static string ActionName(string action) { return L.T("act." + action); }

        /// <summary>
        /// Draws the panel for each IMGUI event. The Layout event rebuilds the navigator and
        /// handler tables, takes the status and search snapshots and fixes the tree rows, so the
        /// Repaint and input events that follow see the same controls in the same order, as IMGUI
        /// requires.
        /// </summary>
        public void OnGUI()
        {
            if (!Open) return;
            Event e = Event.current;
            layoutPass = e.type == EventType.Layout;
            // dropFocus is cleared only on Repaint, so focus is also cleared in the Layout and
            // input events of that frame.
            if (dropFocus) { GUI.FocusControl(null); GUIUtility.keyboardControl = 0; if (e.type == EventType.Repaint) dropFocus = false; }

            Look look = host.Look;
            // The look's text size, density and opacity are handed to the theme on every event, so
            // a changed setting shows on the next draw.
            theme.Build(look.TextSize(), look.Compact(), look.Opacity());
            // Drawn is emptied at the start of each Repaint and refilled as the controls draw.
            if (e.type == EventType.Repaint) Drawn.Clear();
            focusedNow = GUI.GetNameOfFocusedControl() ?? "";
            if (layoutPass)
            {
                nav.Begin(); acts.Clear(); lefts.Clear(); rights.Clear();
                rowItems.Clear();
                // Whether the status shows is decided once per Layout, so the footer keeps the
                // same controls for the rest of the frame.
                statusShown = !string.IsNullOrEmpty(status) && Time.realtimeSinceStartup < statusUntil;
                searchUsed = search ?? "";
            }

            float edge = theme.Px(16);
            // Panel width is 360 pixels at the theme's scale, but never more than the screen less
            // both margins.
            float width = Mathf.Min(Mathf.Round(360f * theme.S), Screen.width - edge * 2);
            // The panel slides in from its screen edge, easing out as it arrives.
            float eased = 1f - (1f - slide) * (1f - slide);
            // With slide 0.5, eased is 1 - 0.5 * 0.5 = 0.75, so the panel sits a quarter of its
            // width plus margin away from its final place; at slide 0 it is fully off screen.
            float pull = (1f - eased) * (width + edge);
            // A left-side panel moves in from the left edge and a right-side one from the right.
            float x = host.Look.Left() ? edge - pull : Screen.width - width - edge + pull;
            Rect panel = new Rect(x, edge, width, Screen.height - edge * 2);
            theme.Plate(panel, Theme.A(Theme.Panel, theme.Opacity), theme.Px(14));
            theme.Fill(new Rect(panel.x + theme.Px(14), panel.y, panel.width - theme.Px(28), Mathf.Max(2, theme.Px(2.5f))), Theme.Orange);
            Rect inner = new Rect(panel.x + theme.Px(16), panel.y + theme.Px(14), panel.width - theme.Px(32), panel.height - theme.Px(28));
            // innerWidth is refreshed every event for FlowButtons and Prompts.
            innerWidth = inner.width;
            GUILayout.BeginArea(inner);
            Header();
            if (dlg != Dlg.None) DrawDialog();
            else if (view == View.Settings) DrawSettings();
            else DrawPlaces();
            Footer();
            GUILayout.EndArea();
            // nav.End closes the list of ids registered during this Layout pass.
            if (layoutPass) nav.End();

            // Requested focus is applied on Repaint, once the named control has been drawn.
            if (focusField != null && e.type == EventType.Repaint)
            {
                GUI.FocusControl(focusField);
                focusField = null;
            }
        }

        /// <summary>
        /// Registers a control for keyboard and gamepad navigation, only on the Layout pass. The
        /// order of calls is the order the ring moves in, and registering an id again replaces its
        /// handlers.
        /// </summary>
        private void Reg(string id, Action act, Action left = null, Action right = null)
        {
            if (!layoutPass) return;
            nav.Add(id);
            if (act != null) acts[id] = act;
            if (left != null) lefts[id] = left;
            if (right != null) rights[id] = right;
        }

        /// <summary>
        /// An invisible button over a drawn control. On Repaint it records the screen rect; on a
        /// click it moves the ring there without showing it, queues the action and returns true.
        /// </summary>
        private bool Hit(string id, Rect r, Action act)
        {
            if (Event.current.type == EventType.Repaint) Drawn[id] = GUIUtility.GUIToScreenRect(r);
            if (GUI.Button(r, GUIContent.none, GUIStyle.none))
            {
                nav.Set(id, false);
                if (act != null) pending = act;
                return true;
            }
            return false;
        }

        private void Ring(string id, Rect r, float radius)
        {
            // Only controls inside a scroll view record a position, in the view's content
            // coordinates, which ScrollFor uses to bring the focused one into view.
            if (Event.current.type == EventType.Repaint && inScroll) nav.Place(id, r.y, r.height);
            // The focus outline sits 2 pixels outside the control, with the corner radius grown to
            // match.
            if (nav.Visible && nav.Is(id)) theme.Outline(new Rect(r.x - 2f, r.y - 2f, r.width + 4f, r.height + 4f), Theme.Blue, Mathf.Max(2, theme.Px(2)), radius + 2f);
        }
        private void Text(Rect r, string text, GUIStyle style, bool strong = false)
        {
            style.font = theme.FontFor(text, strong);
            GUI.Label(r, text, style);
        }
        private void LayoutText(string text, GUIStyle style, bool strong, params GUILayoutOption[] opts)
        {
            style.font = theme.FontFor(text, strong);
            GUILayout.Label(text, style, opts);
        }

        // ---- Controls ----------------------------------------------------

        private bool Button(string id, string label, Icon? icon, int kind, Action act, float width = -1, bool enabled = true, string sub = null)
        {
            // A general button. kind 1 is the orange primary, 2 the red danger, 3 flat until
            // hovered, anything else the raised default. sub adds a second small line and a taller
            // height; a width above zero fixes the width, otherwise it stretches.
            float h = sub != null ? theme.ButtonSubH : theme.ButtonH;
            Rect r = width > 0 ? GUILayoutUtility.GetRect(width, h, GUILayout.Width(width)) : GUILayoutUtility.GetRect(10, h, GUILayout.ExpandWidth(true));
            // A disabled button is not registered and, below, not clickable, so the ring skips it.
            if (enabled) Reg(id, act);
            bool hover = enabled && r.Contains(Event.current.mousePosition);
            Color fill = kind == 1 ? (!enabled ? Theme.Raised : hover ? Theme.Hex(0xFF9A2E) : Theme.Orange) :
                         kind == 2 ? (hover ? Theme.Hex(0xFF8A80) : Theme.A(Theme.Bad, 0.9f)) :
                         kind == 3 ? (hover ? Theme.Raised : Theme.A(Theme.Raised, 0)) :
                         hover ? Theme.Hex(0x2A313C) : Theme.Raised;
            theme.Plate(r, fill, theme.Px(8));
            // Dark ink on the orange and red fills, normal ink elsewhere, muted when disabled.
            Color ink = !enabled ? Theme.Muted : kind == 1 || kind == 2 ? Theme.Hex(0x15100A) : Theme.Ink;
            GUIStyle st = kind == 1 || kind == 2 ? theme.TextStrong : theme.Text;
            // Theme styles are shared objects, so the text colour is saved here and put back after
            // the label.
            Color was = st.normal.textColor; st.normal.textColor = ink;
            float isz = theme.Px(18), gap = theme.Px(10);
            st.font = theme.FontFor(label, kind == 1);
            Vector2 span = st.CalcSize(new GUIContent(label));
            // The label centres on the button, with the icon flush against it.
            float block = Mathf.Min(r.width - gap * 2, span.x + (icon != null ? isz + theme.Px(8) : 0));
            float left = r.x + (r.width - block) / 2;
            if (icon != null)
            {
                // With a sub line the icon moves up beside the main line instead of centring on
                // the whole button.
                theme.DrawIcon(new Rect(left, r.y + (sub != null ? theme.Px(theme.Compact ? 4 : 7) : (r.height - isz) / 2), isz, isz), icon.Value, ink);
                left += isz + theme.Px(8);
            }
            Rect lr = new Rect(left, sub != null ? r.y + theme.Px(theme.Compact ? 2 : 4) : r.y, r.xMax - gap - left, sub != null ? theme.Px(22) : r.height);
            st.alignment = TextAnchor.MiddleLeft;
            GUI.Label(lr, label, st);
            st.normal.textColor = was;
            if (sub != null)
            {
                Rect sr = new Rect(r.x + gap, r.y + theme.Px(theme.Compact ? 23 : 25), r.width - gap * 2, theme.Px(16));
                theme.Small.alignment = TextAnchor.MiddleCenter;
                Text(sr, sub, theme.Small);
                theme.Small.alignment = TextAnchor.UpperLeft;
            }
            Ring(id, r, theme.Px(8));
            return enabled && Hit(id, r, act);
        }

        // A 34px icon button with a tooltip, for the header's settings and close.
        private void IconButton(string id, Icon icon, string tip, Action act)
        {
            // A fixed square of 34 scaled pixels whose icon brightens on hover.
            float b = theme.Px(34);
            Rect r = GUILayoutUtility.GetRect(b, b, GUILayout.Width(b), GUILayout.Height(b));
            Reg(id, act);
            bool hover = r.Contains(Event.current.mousePosition);
            theme.Plate(r, hover ? Theme.Raised : Theme.A(Theme.Raised, 0), theme.Px(8));
            float isz = theme.Px(18);
            theme.DrawIcon(new Rect(r.x + (b - isz) / 2, r.y + (b - isz) / 2, isz, isz), icon, hover ? Theme.Ink : Theme.Muted);
            // An empty label over the button carries the tooltip text.
            GUI.Label(r, new GUIContent("", tip), GUIStyle.none);
            Ring(id, r, theme.Px(8));
            Hit(id, r, act);
        }

        /// <summary>
        /// A capitalised section heading with a little space above and below.
        /// </summary>
        private void Heading(string text)
        {
            GUILayout.Space(theme.Px(8));
            LayoutText(text.ToUpperInvariant(), theme.Head, true);
            GUILayout.Space(theme.Px(2));
        }

        // A text field with a placeholder.
        private string Field(string id, string value, int max, string placeholder, float width = -1)
        {
            Rect r = width > 0 ? GUILayoutUtility.GetRect(width, theme.Field.fixedHeight, GUILayout.Width(width)) : GUILayoutUtility.GetRect(10, theme.Field.fixedHeight, GUILayout.ExpandWidth(true));
            return FieldAt(r, id, value, max, placeholder);
        }
        /// <summary>
        /// Draws a named text field and returns its text, limited to max characters. Activating it
        /// from the ring focuses it for keyboard users and tells gamepad users a keyboard is
        /// needed.
        /// </summary>
        private string FieldAt(Rect r, string id, string value, int max, string placeholder)
        {
            Reg(id, () =>
            {
                if (input.UsingPad) Say(L.T("type.needKeyboard"));
                else focusField = id;
            });
            theme.Plate(r, focusedNow == id ? Theme.Raised : Theme.Surface, theme.Px(8));
            GUIStyle fs = theme.Field;
            // The style's own backgrounds are cleared so the theme's plate shows through in every
            // state.
            fs.normal.background = fs.hover.background = fs.focused.background = fs.active.background = null;
            fs.font = theme.FontFor(value, false);
            // The control name equals the navigator id, which is how focusedNow and FocusControl
            // tie the field to the ring.
            GUI.SetNextControlName(id);
            string result = GUI.TextField(r, value ?? "", max, fs);
            // The placeholder draws only on Repaint, while the field is empty and not focused.
            if (string.IsNullOrEmpty(result) && focusedNow != id && Event.current.type == EventType.Repaint)
                Text(r, placeholder, theme.Placeholder);
            if (focusedNow == id) theme.Outline(r, Theme.A(Theme.Blue, 0.9f), Mathf.Max(1, theme.Px(1.5f)), theme.Px(8));
            Ring(id, r, theme.Px(8));
            return result;
        }

        // ---- Header + tabs -----------------------------------------------

        private void Header()
        {
            // The header: mark, title, planet and save, then the settings and close buttons.
            GUILayout.BeginHorizontal();
            float markSize = theme.Px(32);
            Rect m = GUILayoutUtility.GetRect(markSize, markSize, GUILayout.Width(markSize), GUILayout.Height(markSize));
            if (theme.Mark != null && Event.current.type == EventType.Repaint) GUI.DrawTexture(m, theme.Mark, ScaleMode.ScaleToFit);
            GUILayout.Space(theme.Px(10));
            GUILayout.BeginVertical();
            LayoutText(view == View.Settings ? L.T("set.title") : L.T("panel.title"), theme.Title, true);
            LayoutText(Title(planetName) + " · " + SaveLabel, theme.Sub, false);
            GUILayout.EndVertical();
            GUILayout.FlexibleSpace();
            // On Places the gear opens settings; on Settings the same spot backs out and clears any
            // open dialog.
            if (view == View.Settings)
            {
                // The gear and the back button share the id h:settings, so the ring stays on the
                // same spot when the view flips.
                IconButton("h:settings", Icon.Close, L.T("set.back"),
                    () => { view = View.Places; CloseDialog(); });
            }
            else
            {
                IconButton("h:settings", Icon.Gear, L.T("set.open"),
                    () => { view = View.Settings; setScroll = Vector2.zero; CloseDialog(); nav.Set("set:" + section, nav.Visible); });
            }
            GUILayout.Space(theme.Px(4));
            IconButton("h:close", Icon.Close, L.T("panel.close"), () => Hide("Close"));
            GUILayout.EndHorizontal();
            GUILayout.Space(theme.Px(12));
        }

        /// <summary>
        /// Lays out the places view from top to bottom: clipboard and save-here, return, tabs,
        /// search and filter chips, the scrolling list, then actions for the selection.
        /// </summary>
        private void DrawPlaces()
        {
            GUILayout.BeginHorizontal();
            Button("a:clip", L.T("act.fromClipboard"), Icon.Clipboard, 0, FromClipboard);
            GUILayout.Space(theme.Px(8));
            Button("a:save", L.T("act.saveHere"), Icon.Save, 0, SaveHere);
            GUILayout.EndHorizontal();

            GUILayout.Space(theme.Px(8));
            BackSpot back = Store.Back(world);
            // An unnamed back spot is shown by its rounded x and z.
            string backName = back == null ? null : (back.Name.Length > 0 ? back.Name : Mathf.RoundToInt(back.X) + ", " + Mathf.RoundToInt(back.Z));
            // Return is disabled without a back spot; its sub line names the key bound to the
            // return action.
            Button("a:return", back == null ? L.T("act.return") : L.T("act.returnTo", backName), Icon.Return, 0, host.GoBack,
                -1, back != null, back == null ? L.T("return.none") : L.T("return.swaps", KeyCheck.Label(host.Binding(ActReturn), false)));

            GUILayout.Space(theme.Px(12));
            GUILayout.BeginHorizontal();
            TabButton("t:mine", L.T("tab.mine"), tab == Tab.Mine, () => SetTab(Tab.Mine));
            GUILayout.Space(theme.Px(4));
            TabButton("t:places", L.T("tab.map"), tab == Tab.Places, () => SetTab(Tab.Places));
            GUILayout.EndHorizontal();

            GUILayout.Space(theme.Px(8));
            GUILayout.BeginHorizontal();
            search = Field("f:search", search, 60, tab == Tab.Places ? L.T("search.map") : L.T("search.mine"));
            GUILayout.Space(theme.Px(6));
            // The hide-found chip exists only on the map tab, where found marks apply.
            if (tab == Tab.Places) { Chip("f:hide", hideFound ? Icon.Check : (Icon?)null, L.T("filter.hideFound"), hideFound, () => hideFound = !hideFound); GUILayout.Space(theme.Px(6)); }
            // The sort chip never shows as on; its label names the current order instead.
            Chip("f:sort", null, byName ? L.T("sort.az") : L.T("sort.near"), false, () => byName = !byName);
            GUILayout.EndHorizontal();
            GUILayout.Space(theme.Px(6));

            inScroll = true;
            // Last frame's positions are cleared on Repaint, before the rows inside record fresh
            // ones.
            if (Event.current.type == EventType.Repaint) nav.ClearPlaces();
            scroll = GUILayout.BeginScrollView(scroll, false, false, GUIStyle.none, GUI.skin.verticalScrollbar, GUIStyle.none, GUILayout.ExpandHeight(true));
            if (tab == Tab.Mine) DrawMine(); else DrawMap();
            GUILayout.EndScrollView();
            inScroll = false;
            // GetLastRect here is the scroll view's own rect, so its height is the visible list
            // height.
            if (Event.current.type == EventType.Repaint)
                listViewHeight = GUILayoutUtility.GetLastRect().height;

            SelectedActions();
        }

        /// <summary>
        /// A tab that fills half the row; Left always picks Mine and Right always picks Places,
        /// whichever tab is focused.
        /// </summary>
        private void TabButton(string id, string label, bool on, Action act)
        {
            Rect r = GUILayoutUtility.GetRect(10, theme.TabH, GUILayout.ExpandWidth(true));
            // Both tabs register the same side actions, so Left and Right behave alike on either
            // tab.
            Reg(id, act, () => SetTab(Tab.Mine), () => SetTab(Tab.Places));
            bool hover = r.Contains(Event.current.mousePosition);
            theme.Plate(r, on ? Theme.Surface : (hover ? Theme.A(Theme.Raised, 0.6f) : Theme.A(Theme.Raised, 0)), theme.Px(8));
            if (on) theme.Fill(new Rect(r.x + theme.Px(12), r.yMax - theme.Px(3), r.width - theme.Px(24), theme.Px(3)), Theme.Orange);
            GUIStyle st = on ? theme.TextStrong : theme.Text;
            Color was = st.normal.textColor;
            st.normal.textColor = on ? Theme.Ink : Theme.Muted;
            st.alignment = TextAnchor.MiddleCenter;
            Text(r, label, st, on);
            st.alignment = TextAnchor.MiddleLeft;
            st.normal.textColor = was;
            Ring(id, r, theme.Px(8));
            Hit(id, r, act);
        }

        private void Chip(string id, Icon? icon, string label, bool on, Action act)
        {
            GUIStyle sty = theme.Small;
            sty.font = theme.FontFor(label, false);
            // A chip's width is its label plus 22 scaled pixels, or 40 with an icon, which leaves
            // room for the 14 pixel icon and its 5 pixel gap.
            float w = sty.CalcSize(new GUIContent(label)).x + theme.Px(icon != null ? 40 : 22);
            Rect r = GUILayoutUtility.GetRect(w, theme.Field.fixedHeight, GUILayout.Width(w));
            Reg(id, act);
            bool hover = r.Contains(Event.current.mousePosition);
            theme.Plate(r, on ? Theme.A(Theme.Orange, 0.22f) : (hover ? Theme.Raised : Theme.Surface), theme.Px(8));
            float x = r.x + theme.Px(11);
            if (icon != null)
            {
                float ic = theme.Px(14);
                theme.DrawIcon(new Rect(x, r.y + (r.height - ic) / 2, ic, ic), icon.Value, on ? Theme.Orange : Theme.Muted);
                x += ic + theme.Px(5);
            }
            Color was = sty.normal.textColor;
            sty.normal.textColor = on ? Theme.Ink : Theme.Muted;
            sty.alignment = TextAnchor.MiddleLeft;
            GUI.Label(new Rect(x, r.y, r.xMax - x, r.height), label, sty);
            sty.normal.textColor = was;
            sty.alignment = TextAnchor.UpperLeft;
            Ring(id, r, theme.Px(8));
            Hit(id, r, act);
        }

        // ---- Lists -------------------------------------------------------

        // A row's id from its object's identity, stable while the object lives.
        private static string RowId(object item, string kind) { return "r" + kind + ":" + RuntimeHelpers.GetHashCode(item).ToString("x"); }

        // Where the player stands right now, or the zero vector when there is no player. Both the
        // Mine rows and the Places rows measure from here.
        private Vector3 Me()
        {
            // A missing or destroyed player gives the zero vector, which callers treat as an
            // unknown position.
            PlayerMainController p = hold.Player;
            return p != null && p ? Feet(p) : Vector3.zero;
        }

        // The row's location line: `first` (a layer name, or nothing) and the distance; `tail` gets
        // the height above or below when it matters, or a ground note when the height is automatic.
        private string Meta(float x, float z, float? y, Vector3 me, string first, bool underground, out string tail)
        {
            tail = null;
            string meta = first ?? "";
            // With no player position there is no distance or height, only first.
            if (me == Vector3.zero) return meta;
            // Distance is horizontal only: a place at x 300, z 400 seen from x 0, z 0 gives d =
            // 500 and reads 500 m; a stored y of 25 against feet at 5 gives u = 20, shown as above
            // when RowMeta.ShowsHeight agrees.
            float d = Mathf.Sqrt((x - me.x) * (x - me.x) + (z - me.z) * (z - me.z));
            meta = RowMeta.Join(meta, Distance(d));
            if (y != null)
            {
                // Above or below you, measured from your feet.
                float u = y.Value - me.y;
                if (RowMeta.ShowsHeight(d, u, underground)) tail = L.T(u > 0 ? "meta.above" : "meta.below", Mathf.RoundToInt(Mathf.Abs(u)));
            }
            else tail = L.T("meta.ground");
            return meta;
        }

        // Metres under a kilometre, then kilometres with one decimal place: "840 m", "1.2 km".
        private static string Distance(float metres)
        {
            // 1840 metres reads "1.8 km"; the invariant culture keeps a point as the decimal
            // separator.
            return metres < 1000 ? Mathf.RoundToInt(metres) + " m" : (metres / 1000).ToString("0.0", CultureInfo.InvariantCulture) + " km";
        }

        /// <summary>
        /// Case-insensitive substring match against the trimmed search snapshot; an empty search
        /// matches everything.
        /// </summary>
        private bool Matches(string name)
        {
            string q = searchUsed.Trim();
            return q.Length == 0 || name.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Draws the Mine tab: saved places filtered by the search, sorted, split into favourites
        /// and the rest, followed by recent teleports.
        /// </summary>
        private void DrawMine()
        {
            PlanetPlaces mine = Store.For(world);
            Vector3 me = Me();

            var shown = mine.Saved.FindAll(p => Matches(p.Name));
            // Without a player position and with name sort off, the places keep their stored
            // order.
            if (byName) shown.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
            else if (me != Vector3.zero) shown.Sort((a, b) => a.Distance2D(me.x, me.z).CompareTo(b.Distance2D(me.x, me.z)));
            var favs = shown.FindAll(p => p.Fav);
            var rest = shown.FindAll(p => !p.Fav);

            // The empty message names the places key when nothing is saved at all; when only the
            // filter hid everything it says nothing matches.
            if (mine.Saved.Count == 0)
            {
                GUILayout.Space(theme.Px(6));
                LayoutText(L.T("mine.empty", KeyCheck.Label(host.Binding(ActPlaces), false)), theme.SmallWrap, false);
            }
            else if (shown.Count == 0) LayoutText(L.T("mine.noMatch"), theme.SmallWrap, false);

            if (favs.Count > 0)
            {
                Heading(L.T("head.favourites"));
                foreach (Place p in favs) PlaceRow(p, me, false);
            }
            if (rest.Count > 0)
            {
                Heading(L.T("head.mine"));
                // Ungrouped places come first, then each group in the order it first appears among
                // the non-favourites.
                var groups = new List<string> { "" };
                foreach (var p in rest) if (!groups.Contains(p.Group)) groups.Add(p.Group);
                foreach (string g in groups)
                {
                    bool heading = false;
                    foreach (var p in rest) if (p.Group == g)
                    {
                        // A group's caption is drawn once, above its first row, and never for the
                        // ungrouped ones.
                        if (!heading && g.Length > 0) LayoutText(g, theme.Small, false);
                        heading = true;
                        PlaceRow(p, me, false);
                    }
                }
            }

            // Recent entries are filtered by the search but keep their stored order.
            var recent = mine.Recent.FindAll(p => Matches(p.Name));
            if (recent.Count > 0)
            {
                Heading(L.T("head.recent"));
                foreach (Place p in recent) PlaceRow(p, me, true);
            }
        }

        private void PlaceRow(Place p, Vector3 me, bool recent)
        {
            // RowId joins r, a kind letter and the object's identity hash, so a place's recent row
            // and saved row get different ids; Show relies on the leading r to tell rows from
            // other controls.
            string id = RowId(p, recent ? "t" : "m");
            // An automatic-height place passes no y, so its meta notes a ground landing instead of
            // above or below.
            float x = p.X, z = p.Z; float? y = p.AutoHeight ? (float?)null : p.Y;
            string tail;
            string meta = Meta(x, z, y, me, null, RowMeta.Underground(p.Name, null), out tail);
            // Recent rows get a clock, a faint tint and no note; saved rows show a filled star
            // when favourite and otherwise a dot in their spot colour.
            Row(id, p, p.Name, meta, recent ? Icon.Clock : (p.Fav ? (Icon?)Icon.StarFilled : (Icon?)null),
                recent ? Theme.Faint : p.Fav ? Theme.Orange : SpotTint(p),
                selPlace == p, false, true, 0, () => host.Go(p.Request, p.Name),
                null, null, null, false, !recent, tail);
        }
        // A place's spot colour, or orange when its colour is not known.
        private static Color SpotTint(Place p){ Color c; return Theme.SpotColour.TryGetValue(p.Colour, out c) ? c : Theme.Orange; }

        // A list row: a found box, icon or dot on the left, the name with its meta line, the Enter
        // prompt while the ring is on it, and for noteable rows the note button, the note line or
        // the note editor.
        private void Row(string id, object item, string name, string meta, Icon? icon, Color iconTint,
                         bool selected, bool muted, bool canGo,
                         float indent, Action go, Action left, Action right,
                         string foundId, bool found, bool noteable, string metaTail = null)
        {
            // A list row with its note area. Its height is the theme's row height plus room for
            // the note: nothing, one note line, or the editor's field, preset buttons and padding
            // when open.
            float h = theme.Row;
            string was = noteable ? (NoteOf(item) ?? "") : "";
            bool open = noteable && noteRow == id;
            bool noted = was.Length > 0 && !open;
            // An open row grows by the edit box and its presets; a noted row by one line.
            float noteH = open ? theme.Field.fixedHeight + theme.Px(26) + theme.Px(12) : (noted ? theme.Px(13) : 0);
            Rect r = GUILayoutUtility.GetRect(10, h + noteH, GUILayout.ExpandWidth(true));
            Event e = Event.current;
            // The row's item is recorded only on Layout, in step with the navigator's rebuild.
            if (layoutPass) rowItems[id] = item;
            Action openNote = noteable ? () => OpenNote(id, item) : (Action)null;
            // A row always registers an Activate handler, an empty one when it cannot go, so
            // Activate on a row never falls back to a move; Right opens the note unless the caller
            // passed its own right action.
            Reg(id, (canGo ? go : null) ?? (() => { }), left, right ?? openNote);
            bool hover = r.Contains(e.mousePosition);
            if (selected)
            {
                theme.Plate(r, Theme.A(Theme.Orange, 0.16f), theme.Px(8));
                theme.Fill(new Rect(r.x, r.y + theme.Px(6), theme.Px(3), r.height - theme.Px(12)), Theme.Orange);
            }
            else if (hover) theme.Plate(r, Theme.A(Theme.Raised, 0.8f), theme.Px(8));
            else if (noted) theme.Plate(r, Theme.A(Theme.Note, 0.07f), theme.Px(8));
            if (noted && !selected)
                theme.Fill(new Rect(r.x, r.y + theme.Px(5), theme.Px(3), r.height - theme.Px(10)), Theme.Note);

            // Noteable rows keep their last 30 scaled pixels free for the note button.
            float textRight = noteable ? r.xMax - theme.Px(30) : r.xMax;
            float nx = r.x + theme.Px(10) + indent;
            float iconSize = theme.Px(16);

            // The found tick is its own box, apart from the row's click area.
            if (foundId != null)
            {
                // The found box is a 26 pixel square registered under x plus the row id, so it can
                // be ringed and activated apart from the row.
                Rect box = new Rect(nx - theme.Px(4), r.y + (h - theme.Px(26)) / 2, theme.Px(26), theme.Px(26));
                string hid = "x" + id;
                Reg(hid, () => { selPoi = item as Poi; selPlace = null; ToggleFound(); });
                theme.Plate(box, found ? Theme.A(Theme.Good, 0.22f) : (box.Contains(e.mousePosition) ? Theme.Raised : Theme.Surface), theme.Px(6));
                if (found) theme.DrawIcon(new Rect(box.x + theme.Px(5), box.y + theme.Px(5), theme.Px(16), theme.Px(16)), Icon.Check, Theme.Good);
                Ring(hid, box, theme.Px(6));
                // A click queues the toggle with the POI taken now, not read when the action runs.
                if (GUI.Button(box, GUIContent.none, GUIStyle.none))
                {
                    nav.Set(hid, false);
                    var pt = item as Poi;
                    pending = () => { selPoi = pt; selPlace = null; ToggleFound(); };
                }
                // Text after the found box starts 28 scaled pixels further right.
                nx += theme.Px(28);
            }
            else if (icon != null)
            {
                theme.DrawIcon(new Rect(nx, r.y + (h - iconSize) / 2, iconSize, iconSize), icon.Value, iconTint);
                nx += iconSize + theme.Px(10);
            }
            else
            {
                // No icon: a small dot in the row's tint.
                float dot = theme.Px(9);
                theme.Plate(new Rect(nx + (iconSize - dot) / 2, r.y + (h - dot) / 2, dot, dot), iconTint, dot / 2);
                nx += iconSize + theme.Px(10);
            }

            GUIStyle nameStyle = muted ? theme.RowNameMuted : theme.RowName;
            // Comfortable mode with meta uses two lines; compact mode or no meta gives one line.
            if (!theme.Compact && !string.IsNullOrEmpty(meta))
            {
                // Two lines: the name on top, its meta on the line below.
                Text(new Rect(nx, r.y + theme.Px(4), textRight - nx - theme.Px(8), theme.Px(22)), name, nameStyle, !muted);
                Text(new Rect(nx, r.y + theme.Px(23), textRight - nx - theme.Px(8), theme.Px(17)), RowMeta.Join(meta, metaTail), theme.Meta);
            }
            else
            {
                // Compact (or no meta): one line, the name beside a right-aligned meta capped at
                // about half the row.
                float mw = 0;
                // In one-line mode the meta may take at most 55 percent of the text width;
                // RowMeta.Fit receives the measuring function and that limit, and the name gets
                // what remains.
                float mavail = (textRight - nx) * 0.55f;
                if (!string.IsNullOrEmpty(meta))
                {
                    theme.Meta.font = theme.FontFor(meta, false);
                    meta = RowMeta.Fit(meta, metaTail, m => theme.Meta.CalcSize(new GUIContent(m)).x, mavail);
                    mw = Mathf.Min(theme.Meta.CalcSize(new GUIContent(meta)).x, mavail);
                }
                nameStyle.alignment = TextAnchor.MiddleLeft;
                Text(new Rect(nx, r.y, textRight - nx - mw - theme.Px(12), h), name, nameStyle, !muted);
                nameStyle.alignment = TextAnchor.UpperLeft;
                if (mw > 0)
                {
                    theme.Meta.alignment = TextAnchor.MiddleRight;
                    Text(new Rect(textRight - mw - theme.Px(4), r.y, mw, h), meta, theme.Meta);
                    theme.Meta.alignment = TextAnchor.UpperLeft;
                }
            }

            // The Enter or south-button prompt shows only on a row that can go, while the ring is
            // on it, and only on Repaint.
            if (nav.Visible && nav.Is(id) && canGo && e.type == EventType.Repaint)
            {
                string prompt = input.UsingPad ? KeyCheck.Label("<Gamepad>/buttonSouth", input.PlayStation) : "Enter";
                GUIStyle k = theme.Key; k.font = theme.FontFor(prompt, true);
                float pw = k.CalcSize(new GUIContent(prompt)).x + theme.Px(4);
                Rect pr = new Rect(textRight - pw - theme.Px(4), r.y + theme.Px(3), pw, theme.Px(16));
                theme.Plate(pr, Theme.A(Theme.Blue, 0.25f), theme.Px(4));
                GUI.Label(pr, prompt, k);
            }
            // The ring covers the row's first line, not the note area below it.
            Ring(id, new Rect(r.x, r.y, r.width, h), theme.Px(8));

            if (noteable)
            {
                float bx = theme.Px(24);
                // The note button draws a pencil when a note exists and a plus made of two bars
                // otherwise. It is clickable but not registered; the ring reaches notes through
                // Right.
                Rect box = new Rect(r.xMax - theme.Px(28), r.y + (h - bx) / 2, bx, bx);
                string nid = "p" + id;
                bool hoverBox = box.Contains(e.mousePosition);
                theme.Plate(box, hoverBox || open ? Theme.Raised : Theme.A(Theme.Raised, 0.45f), theme.Px(6));
                Color ink = hoverBox || open ? Theme.Ink : (was.Length > 0 ? Theme.Note : Theme.Muted);
                if (was.Length > 0)
                {
                    theme.DrawIcon(new Rect(box.x + theme.Px(5), box.y + theme.Px(5), theme.Px(14), theme.Px(14)), Icon.Pencil, ink);
                }
                else
                {
                    // A plus drawn from two strokes.
                    float arm = theme.Px(12), t = Mathf.Max(2, theme.Px(2));
                    theme.Fill(new Rect(box.center.x - arm / 2, box.center.y - t / 2, arm, t), ink);
                    theme.Fill(new Rect(box.center.x - t / 2, box.center.y - arm / 2, t, arm), ink);
                }
                // The note button's rect is recorded under p plus the row id.
                if (e.type == EventType.Repaint) Drawn[nid] = GUIUtility.GUIToScreenRect(box);
                // Clicking the button closes the editor when it is open here, or opens it.
                if (GUI.Button(box, GUIContent.none, GUIStyle.none)) { nav.Set(id, false); pending = open ? (Action)CancelNote : openNote; }
            }
            if (noted)
            {
                // The note line hangs in the extra height below the first line, starting at the
                // name's x; clicking it opens the editor.
                Rect nr = new Rect(nx, r.y + h - theme.Px(5), textRight - nx - theme.Px(4), theme.Px(16));
                theme.DrawIcon(new Rect(nr.x, nr.y + theme.Px(2), theme.Px(12), theme.Px(12)), Icon.Pencil, Theme.Note);
                theme.NoteText.alignment = TextAnchor.MiddleLeft;
                Text(new Rect(nr.x + theme.Px(16), nr.y, nr.width - theme.Px(16), nr.height), was, theme.NoteText);
                if (GUI.Button(nr, GUIContent.none, GUIStyle.none)) { nav.Set(id, false); pending = openNote; }
            }
            // The editor fills the extra height below the row, slightly left of the name.
            if (open) NoteBox(new Rect(nx - theme.Px(4), r.y + h, r.xMax - nx - theme.Px(4), noteH), was);

            // The row's click area leaves out the found box and the note column. A click selects;
            // a second click on the same row, or quick teleport, goes.
            Rect clickable = foundId != null ? new Rect(r.x + theme.Px(36) + indent, r.y, textRight - r.x - theme.Px(36) - indent, h)
                                             : new Rect(r.x, r.y, textRight - r.x, h);
            // A right-click only selects.
            object clickSubject = item;
            // A right-click is handled on MouseDown and used up, so the invisible row button below
            // does not also react; it only selects.
            if (e.type == EventType.MouseDown && e.button == 1 && clickable.Contains(e.mousePosition))
            {
                nav.Set(id, false);
                pending = () => { if (clickSubject is Place) { selPlace = (Place)clickSubject; selPoi = null; } else if (clickSubject is Poi) { selPoi = (Poi)clickSubject; selPlace = null; } };
                e.Use();
            }
            // Drawn records the click area under row plus the id, which is smaller than the full
            // row.
            if (Event.current.type == EventType.Repaint) Drawn["row" + id] = GUIUtility.GUIToScreenRect(clickable);
            if (GUI.Button(clickable, GUIContent.none, GUIStyle.none))
            {
                nav.Set(id, false);
                // Two clicks on the same row under 0.4 seconds apart count as a double click:
                // clicks at 10.00 and 10.30 seconds give again = true, at 10.00 and 10.50 false.
                bool again = lastClickId == id && Time.realtimeSinceStartup - lastClickAt < 0.4f;
                lastClickId = id; lastClickAt = Time.realtimeSinceStartup;
                pending = () =>
                {
                    if (clickSubject is Place) { selPlace = (Place)clickSubject; selPoi = null; }
                    else if (clickSubject is Poi) { selPoi = (Poi)clickSubject; selPlace = null; }
                    // A click always selects; it goes only when the row can go and it was a double
                    // click or quick teleport is on.
                    if (canGo && (again || host.Look.QuickTeleport())) go();
                };
            }
        }

        // The note editor under an open row: the field, preset notes, and delete when there was one.
        private void NoteBox(Rect r, string had)
        {
            // The field is limited to the store's note length and uses the ne:field id that
            // Command watches for Enter.
            Rect fr = new Rect(r.x, r.y + theme.Px(2), r.width, theme.Field.fixedHeight);
            noteText = FieldAt(fr, "ne:field", noteText, PlaceStore.NoteMax, L.T("note.placeholder"));

            float y = fr.yMax + theme.Px(6), x = r.x, bh = theme.Px(26);
            string[] presets = { L.T("note.preset.later"), L.T("note.preset.locked") };
            for (int i = 0; i < presets.Length; i++)
            {
                string text = presets[i];
                // Each preset saves at once; ids ne:p0 and ne:p1 follow the preset order, and
                // OpenNote starts gamepad users on ne:p0.
                x += MiniButton("ne:p" + i, x, y, bh, text, false, () => SaveNote(text)) + theme.Px(6);
            }
            // Delete is offered only when the row had a note before the editor opened, and it
            // saves an empty note.
            if (had.Length > 0) MiniButton("ne:del", x, y, bh, L.T("note.delete"), true, () => SaveNote(""));
        }
        // A button whose width is the words it holds.
        private float MiniButton(string id, float x, float y, float h, string label, bool danger, Action act)
        {
            // Sized to its label plus 16 scaled pixels and placed at an absolute position; the
            // returned width lets the caller lay buttons out left to right.
            GUIStyle st = theme.Small;
            st.font = theme.FontFor(label, false);
            float w = st.CalcSize(new GUIContent(label)).x + theme.Px(16);
            Rect r = new Rect(x, y, w, h);
            Reg(id, act);
            bool hover = r.Contains(Event.current.mousePosition);
            theme.Plate(r, hover ? Theme.Raised : Theme.Surface, theme.Px(6));
            Color was = st.normal.textColor;
            st.normal.textColor = danger ? Theme.BadText : Theme.Ink;
            st.alignment = TextAnchor.MiddleCenter;
            GUI.Label(r, label, st);
            st.alignment = TextAnchor.UpperLeft;
            st.normal.textColor = was;
            Ring(id, r, theme.Px(6));
            Hit(id, r, act);
            return w;
        }

        /// <summary>
        /// A collapsible heading row with an optional tick box. Activate toggles; Left is
        /// registered only while open and Right only while closed, so one closes and the other
        /// opens.
        /// </summary>
        private void FoldRow(string id, string label, bool open, string count, float indent, Action toggle, bool strong, Action tick = null, bool on = false)
        {
            // 36 pixels tall, or 30 in compact mode, at the theme's scale.
            float h = Mathf.Round((theme.Compact ? 30 : 36) * theme.S);
            Rect r = GUILayoutUtility.GetRect(10, h, GUILayout.ExpandWidth(true));
            Reg(id, toggle, open ? toggle : (Action)null, open ? (Action)null : toggle);
            if (r.Contains(Event.current.mousePosition)) theme.Plate(r, Theme.A(Theme.Raised, 0.7f), theme.Px(8));
            float nx = r.x + theme.Px(8) + indent;
            // The tick and the fold are separate boxes, because one click may not mean two things.
            if (tick != null)
            {
                Rect box = new Rect(nx, r.y + (h - theme.Px(22)) / 2, theme.Px(22), theme.Px(22));
                // The tick box is registered as o plus the row id with its own action.
                string bid = "o" + id;
                Reg(bid, tick);
                theme.Plate(box, on ? Theme.A(Theme.Orange, 0.3f) : Theme.Surface, theme.Px(5));
                if (on) theme.DrawIcon(new Rect(box.x + theme.Px(4), box.y + theme.Px(4), theme.Px(14), theme.Px(14)), Icon.Check, Theme.Orange);
                Ring(bid, box, theme.Px(5));
                if (GUI.Button(box, GUIContent.none, GUIStyle.none)) { nav.Set(bid, false); pending = tick; }
                nx += theme.Px(30);
            }
            float isz = theme.Px(14);
            theme.DrawIcon(new Rect(nx, r.y + (h - isz) / 2, isz, isz), open ? Icon.Down : Icon.Right, Theme.Muted);
            nx += isz + theme.Px(8);
            GUIStyle st = strong ? theme.Head : theme.Text;
            st.alignment = TextAnchor.MiddleLeft;
            float cw = 0;
            if (!string.IsNullOrEmpty(count)) { theme.Meta.font = theme.FontFor(count, false); cw = theme.Meta.CalcSize(new GUIContent(count)).x; }
            Text(new Rect(nx, r.y, r.xMax - nx - cw - theme.Px(16), h), strong ? label.ToUpperInvariant() : label, st, strong);
            st.alignment = TextAnchor.UpperLeft;
            if (cw > 0)
            {
                theme.Meta.alignment = TextAnchor.MiddleRight;
                Text(new Rect(r.xMax - cw - theme.Px(10), r.y, cw, h), count, theme.Meta);
                theme.Meta.alignment = TextAnchor.UpperLeft;
            }
            Ring(id, r, theme.Px(8));
            // With a tick box, the fold's click area starts 38 scaled pixels later, so one click
            // never both ticks and folds.
            Rect clickable = tick != null ? new Rect(r.x + theme.Px(38) + indent, r.y, r.width - theme.Px(38) - indent, r.height) : r;
            Hit(id, clickable, toggle);
        }

        // ---- The map's POI tree ------------------------------------------

        private void DrawMap()
        {
            // Without POI data for this world the tab shows a message and nothing else.
            PoiWorld pw = PoisFor(world);
            if (pw == null) { LayoutText(L.T("map.noData"), theme.SmallWrap, false); return; }
            PlacesTree tree = TreeFor(pw);
            PlanetPlaces saved = Store.For(world);
            Vector3 me = Me();
            // Rows are built only on Layout from the search snapshot, the player's position and
            // the found marks; later events in the frame draw the same list.
            if (layoutPass) rows = tree.Rows(pw, searchUsed, me.x, me.z, saved.Visited, hideFound);

            foreach (TreeRow row in rows) switch (row.Kind)
            {
                case RowKind.Nearest:
                    // The nearest drawer's count is the number of layers it spans, left blank when
                    // zero.
                    FoldRow("n:near", L.T("tree.nearest"), row.Open, row.Count == 0 ? "" : L.N("tree.onLayers", row.Count), 0, () => tree.NearestOpen = !tree.NearestOpen, true);
                    break;
                case RowKind.Found:
                    GUILayout.Space(theme.Px(10));
                    // Inside the found drawer the count reads as matches while a search is active.
                    FoldRow("n:found", L.T("tree.found"), row.Open, searchUsed.Trim().Length > 0 ? L.T("tree.matching", row.Count) : "" + row.Count, 0, tree.ToggleDrawer, true);
                    break;
                case RowKind.Group:
                {
                    string g = row.Group;
                    // Groups and layers inside the found drawer use fg: and fl: ids, apart from
                    // the main tree's g: and l: rows; an empty group name is shown as other.
                    if (row.InFound) FoldRow("fg:" + g, g.Length > 0 ? g : L.T("tree.other"), row.Open, "" + row.Count, theme.Px(12), () => tree.ToggleFoundGroup(g), true);
                    else FoldRow("g:" + g, g.Length > 0 ? g : L.T("tree.other"), row.Open, row.Visited > 0 ? L.T("tree.foundOf", row.Visited, row.Count) : "", 0, () => tree.ToggleGroup(g), true);
                    break;
                }
                case RowKind.Layer:
                {
                    int layer = row.Cat; PoiCat cat = pw.Cats[layer];
                    // Main-tree layers carry a tick box that turns the layer on or off; findable
                    // layers with finds show found of total.
                    if (row.InFound) FoldRow("fl:" + cat.Key, cat.Name, row.Open, "" + row.Count, theme.Px(24), () => tree.ToggleFoundLayer(pw, layer), false);
                    else FoldRow("l:" + cat.Key, cat.Name, row.Open, cat.Findable && row.Visited > 0 ? L.T("tree.foundOf", row.Visited, row.Count) : "" + row.Count,
                                 theme.Px(12), () => tree.ToggleLayer(pw, layer), false, () => tree.ToggleOn(pw, layer), row.On);
                    break;
                }
                case RowKind.Place:
                {
                    PoiCat cat = pw.Cats[row.Poi.Cat];
                    bool visited = saved.Visited.Contains(row.Poi.Id);
                    string name = pw.NameOf(row.Poi);
                    // A POI without a landing shows a short notice instead of distance; the layer
                    // name joins the meta only for rows shallower than depth 2.
                    string tail = null, meta = row.Poi.HasLanding ? Meta(row.Poi.LX, row.Poi.LZ, row.Poi.LY, me, row.Depth >= 2 ? null : cat.Name, RowMeta.Underground(name, cat.Name), out tail) : L.T("poi.noLandingShort");
                    // The kind letter gives the same POI a different row id in the found drawer
                    // and at each depth; the indent grows 0, 12, 30 and 42 pixels by depth.
                    string rid = row.InFound ? "d" : (row.Depth == 0 ? "f" : row.Depth == 1 ? "n" : "l");
                    // Only POIs with a landing can go, and non-findable categories get no found
                    // box.
                    Row(RowId(row.Poi, rid), row.Poi, name, meta, null, Theme.Faint, selPoi == row.Poi,
                        !row.Poi.HasLanding, row.Poi.HasLanding, theme.Px(row.Depth == 3 ? 42 : row.Depth == 2 ? 30 : row.Depth == 1 ? 12 : 0),
                        () => host.Go(row.Poi.Landing, name), null, null,
                        cat.Findable ? row.Poi.Id : null, visited, true, tail);
                    break;
                }
                case RowKind.More:
                    GUILayout.BeginHorizontal();
                    GUILayout.Space(theme.Px(row.InFound ? 42 : 30));
                    // The show-more button offers at most PlacesTree.LayerMore further rows out of
                    // the remaining count.
                    if (row.InFound) Button("fm:" + pw.Cats[row.Cat].Key, L.T("tree.more", Math.Min(PlacesTree.LayerMore, row.Left), row.Left), null, 3, () => tree.ShowMoreFound(pw, row.Cat), -1);
                    else Button("m:" + pw.Cats[row.Cat].Key, L.T("tree.more", Math.Min(PlacesTree.LayerMore, row.Left), row.Left), null, 3, () => tree.ShowMore(pw, row.Cat), -1);
                    GUILayout.EndHorizontal();
                    break;
                default:
                    GUILayout.BeginHorizontal();
                    GUILayout.Space(theme.Px(row.Depth > 0 ? 30 : 4));
                    LayoutText(row.Text, theme.SmallWrap, false);
                    GUILayout.EndHorizontal();
                    break;
            }

            // Copy for map appears only when the found set loaded.
            if (Found() != null) { GUILayout.Space(theme.Px(10)); Button("m:copyformap", L.T("found.copyForMap"), Icon.Map, 3, CopyForMap, -1, true, L.T("found.copyForMapSub")); }
        }

        // ---- Selected-row actions ----------------------------------------

        private void SelectedActions()
        {
            // Nothing is drawn below the list without a selection.
            if (!HasSelection) return;
            PoiWorld pw = PoisFor(world);
            // A selected POI on a world without data shows an empty name.
            string name = selPlace != null ? selPlace.Name : (pw == null ? "" : pw.NameOf(selPoi));
            GUILayout.Space(theme.Px(8));
            theme.Fill(GUILayoutUtility.GetRect(10, 1, GUILayout.ExpandWidth(true)), Theme.Line);
            GUILayout.Space(theme.Px(8));
            LayoutText(name, theme.TextStrong, true);
            GUILayout.Space(theme.Px(6));

            // A saved place can always be teleported to; a POI needs a landing. The button is also
            // disabled while the host is busy.
            bool canGo = selPlace != null || (selPoi != null && selPoi.HasLanding);
            GUILayout.BeginHorizontal();
            Button("s:go", host.Busy ? L.T("tp.preparing") : L.T("act.teleport"), Icon.Go, 1, Teleport, -1, canGo && !host.Busy);
            GUILayout.EndHorizontal();
            GUILayout.Space(theme.Px(6));

            var list = new List<ActionButton>();
            if (selPlace != null)
            {
                // Recent entries get no favourite or rename.
                if (!IsRecent(selPlace))
                {
                    list.Add(new ActionButton("s:fav", selPlace.Fav ? L.T("act.unfav") : L.T("act.fav"), selPlace.Fav ? Icon.StarFilled : Icon.Star, ToggleFav));
                    list.Add(new ActionButton("s:rename", L.T("act.rename"), Icon.Pencil, () => { rename = selPlace.Name; OpenDialog(Dlg.Rename, "d:renamefield"); }));
                }
            }
            else
            {
                PoiWorld poiWorld = PoisFor(world);
                // The found toggle appears only for findable categories; saving a POI to Mine is
                // disabled without a landing.
                if (poiWorld != null && poiWorld.Cats[selPoi.Cat].Findable)
                {
                    bool visited = Store.For(world).Visited.Contains(selPoi.Id);
                    list.Add(new ActionButton("s:found", visited ? L.T("act.unmark") : L.T("act.markFound"), Icon.Found, ToggleFound));
                }
                list.Add(new ActionButton("s:fav", L.T("act.saveToMine"), Icon.Star, ToggleFav, selPoi.HasLanding));
            }
            list.Add(new ActionButton("s:map", L.T("act.showOnMap"), Icon.Map, ShowOnMap));
            // Delete is offered for any selected place, recent ones included.
            if (selPlace != null) list.Add(new ActionButton("s:delete", L.T("act.delete"), Icon.Trash, DeleteSelected));
            FlowButtons(list);
        }

        // Fills each line with as many buttons as fit and shares out the slack.
        private void FlowButtons(List<ActionButton> list)
        {
            // Each width is the label plus 18 for the icon, 8 for its gap and 24 of padding, in
            // scaled pixels. With a row of 348, a gap of 6 and widths 120, 110 and 130, the first
            // line takes 120 + 6 + 110 = 236 because 130 more would pass 348, so each gets (348 -
            // 236) / 2 = 56 extra: 176 and 166; the last button fills its own line at 348.
            float gap = theme.Px(6);
            float rowW = innerWidth;
            var width = new List<float>();
            foreach (var b in list)
            {
                theme.Text.font = theme.FontFor(b.Label, false);
                width.Add(theme.Text.CalcSize(new GUIContent(b.Label)).x + theme.Px(18) + theme.Px(8) + theme.Px(24));
            }
            for (int i = 0; i < list.Count;)
            {
                int last = i; float sum = width[i];
                while (last + 1 < list.Count && sum + gap + width[last + 1] <= rowW) { last++; sum += gap + width[last]; }
                // A single button wider than the row still gets a line, and the negative slack
                // shrinks it to the row width.
                float extra = (rowW - sum) / (last - i + 1);
                GUILayout.BeginHorizontal();
                for (int j = i; j <= last; j++) { var b = list[j]; Button(b.Id, b.Label, b.Icon, 0, b.Act, Mathf.Floor(width[j] + extra), b.Enabled); if (j < last) GUILayout.Space(gap); }
                GUILayout.EndHorizontal();
                if (last + 1 < list.Count) GUILayout.Space(gap);
                i = last + 1;
            }
        }

        /// <summary>
        /// Whether a place is one of this world's recent entries.
        /// </summary>
        private bool IsRecent(Place p) { PlanetPlaces mine = Store.For(world); return mine.Recent.Contains(p); }

        // ---- Footer: status, prompts -------------------------------------

        private void Footer()
        {
            // The status line shows only while the Layout pass judged it due; the Undo button
            // joins it while either kind of undo is held.
            GUILayout.Space(theme.Px(8));
            if (statusShown)
            {
                GUILayout.BeginHorizontal();
                GUIStyle st = statusBad ? theme.StatusBad : theme.Status;
                LayoutText(status, st, false, GUILayout.ExpandWidth(true));
                if (undo != null || undoLook != null) { GUILayout.Space(theme.Px(6)); Button("u:undo", L.T("act.undo"), Icon.Undo, 0, Undo, theme.Px(96)); }
                GUILayout.EndHorizontal();
                GUILayout.Space(theme.Px(6));
            }
            Prompts();
        }

        /// <summary>
        /// Builds key and meaning pairs for the footer by state, first match wins: key capture, the
        /// note editor, any dialog, then gamepad or keyboard hints for the current view. Gamepad
        /// labels come from KeyCheck so they follow the controller family.
        /// </summary>
        private void Prompts()
        {
            var keys = new List<KeyValuePair<string, string>>();
            bool pad = input.UsingPad, ps = input.PlayStation;
            string south = KeyCheck.Label("<Gamepad>/buttonSouth", ps);
            if (dlg == Dlg.Capture) { keys.Add(new KeyValuePair<string, string>(pad ? L.T("prompt.wait") : "Esc", L.T("prompt.cancel"))); }
            else if (noteRow != null && dlg == Dlg.None && view == View.Places)
            {
                keys.Add(new KeyValuePair<string, string>(pad ? south : "Enter", pad ? L.T("prompt.choose") : L.T("prompt.save")));
                keys.Add(new KeyValuePair<string, string>(pad ? KeyCheck.Label("<Gamepad>/buttonEast", ps) : "Esc", L.T("prompt.cancel")));
            }
            else if (dlg != Dlg.None)
            {
                keys.Add(new KeyValuePair<string, string>(pad ? south : "Enter", L.T("prompt.choose")));
                keys.Add(new KeyValuePair<string, string>(pad ? KeyCheck.Label("<Gamepad>/buttonEast", ps) : "Esc", L.T("prompt.cancel")));
            }
            else if (pad)
            {
                keys.Add(new KeyValuePair<string, string>(south, view == View.Places ? L.T("prompt.teleport") : L.T("prompt.choose")));
                keys.Add(new KeyValuePair<string, string>(KeyCheck.Label("<Gamepad>/buttonEast", ps), view == View.Places ? L.T("prompt.close") : L.T("prompt.back")));
                keys.Add(new KeyValuePair<string, string>(KeyCheck.Label("<Gamepad>/leftShoulder", ps) + "/" + KeyCheck.Label("<Gamepad>/rightShoulder", ps), view == View.Places ? L.T("prompt.tabs") : L.T("prompt.sections")));
                if (view == View.Places)
                {
                    keys.Add(new KeyValuePair<string, string>("D-pad →", L.T("prompt.note")));
                    keys.Add(new KeyValuePair<string, string>(KeyCheck.Label("<Gamepad>/buttonWest", ps), L.T("act.saveHere")));
                    keys.Add(new KeyValuePair<string, string>(KeyCheck.Label("<Gamepad>/buttonNorth", ps), L.T("prompt.actions")));
                }
            }
            else
            {
                keys.Add(new KeyValuePair<string, string>("Enter", view == View.Places ? L.T("prompt.teleport") : L.T("prompt.choose")));
                keys.Add(new KeyValuePair<string, string>("↑↓", L.T("prompt.move")));
                if (view == View.Places) keys.Add(new KeyValuePair<string, string>("→", L.T("prompt.note")));
                // On the places view Esc and the bound places key both close, so both are named.
                keys.Add(new KeyValuePair<string, string>(view == View.Places ? "Esc / " + KeyCheck.Label(host.Binding(ActPlaces), false) : "Esc", view == View.Places ? L.T("prompt.close") : L.T("prompt.back")));
                // The right-click hint appears only with quick teleport on, since a plain click
                // then teleports.
                if (view == View.Places && host.Look.QuickTeleport()) keys.Add(new KeyValuePair<string, string>(L.T("prompt.rightClick"), L.T("prompt.select")));
            }

            // The prompts stay inside the panel's width and wrap onto a new line when it runs out.
            float rowW = innerWidth;
            float used = 0;
            GUILayout.BeginHorizontal();
            foreach (var k in keys)
            {
                GUIStyle ks = theme.Key; ks.font = theme.FontFor(k.Key, true);
                float kw = ks.CalcSize(new GUIContent(k.Key)).x + theme.Px(4);
                theme.Prompt.font = theme.FontFor(k.Value, false);
                float dw = theme.Prompt.CalcSize(new GUIContent(k.Value)).x;
                float width = kw + theme.Px(5) + dw + theme.Px(12);
                // A prompt starts a new line only if something is already on the line, so one
                // wider than the panel still draws.
                if (used > 0 && used + width > rowW)
                {
                    GUILayout.FlexibleSpace();
                    GUILayout.EndHorizontal();
                    GUILayout.BeginHorizontal();
                    used = 0;
                }
                Rect kr = GUILayoutUtility.GetRect(kw, theme.Px(18), GUILayout.Width(kw));
                theme.Plate(kr, Theme.Raised, theme.Px(4)); GUI.Label(kr, k.Key, ks);
                GUILayout.Space(theme.Px(5));
                Rect dr = GUILayoutUtility.GetRect(dw, theme.Px(18), GUILayout.Width(dw));
                theme.Prompt.alignment = TextAnchor.MiddleLeft; GUI.Label(dr, k.Value, theme.Prompt);
                GUILayout.Space(theme.Px(12));
                used += width;
            }
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
        }

        // ---- Settings ----------------------------------------------------

        private void DrawSettings()
        {
            // Five section tabs on two lines, three then two, over the chosen section's scrolling
            // body.
            GUILayout.BeginHorizontal();
            int drawn = 0;
            foreach (Section sec in Enum.GetValues(typeof(Section)))
            {
                // drawn++ == 3 breaks the line just before the fourth tab.
                if (drawn++ == 3) { GUILayout.EndHorizontal(); GUILayout.Space(theme.Px(4)); GUILayout.BeginHorizontal(); }
                Section s = sec;
                SectionTab("set:" + sec, L.T("sec." + sec), section == sec, () => { section = s; setScroll = Vector2.zero; });
                GUILayout.Space(theme.Px(4));
            }
            GUILayout.EndHorizontal();
            GUILayout.Space(theme.Px(10));

            inScroll = true;
            if (Event.current.type == EventType.Repaint) nav.ClearPlaces();
            setScroll = GUILayout.BeginScrollView(setScroll, false, false, GUIStyle.none, GUI.skin.verticalScrollbar, GUIStyle.none, GUILayout.ExpandHeight(true));
            switch (section)
            {
                case Section.Controls: DrawControls(); break;
                case Section.Appearance: DrawAppearance(); break;
                case Section.Behaviour: DrawBehaviour(); break;
                case Section.Data: DrawData(); break;
                default: DrawHelp(); break;
            }
            GUILayout.Space(theme.Px(8));
            GUILayout.EndScrollView();
            inScroll = false;
            if (Event.current.type == EventType.Repaint)
                setViewHeight = GUILayoutUtility.GetLastRect().height;
        }

        // A settings section tab; left and right step through the sections.
        private void SectionTab(string id, string label, bool on, Action act)
        {
            // A tab sized to its label; Left and Right step through sections with wraparound,
            // where adding 4 modulo 5 is one step back, so Left from Controls reaches Help.
            GUIStyle st = on ? theme.TextStrong : theme.Text;
            st.font = theme.FontFor(label, on);
            float w = st.CalcSize(new GUIContent(label)).x + theme.Px(20);
            Rect r = GUILayoutUtility.GetRect(w, theme.Px(32), GUILayout.MinWidth(w), GUILayout.ExpandWidth(true));
            Reg(id, act, () => { section = (Section)(((int)section + 4) % 5); nav.Set("set:" + section, true); },
                     () => { section = (Section)(((int)section + 1) % 5); nav.Set("set:" + section, true); });
            bool hover = r.Contains(Event.current.mousePosition);
            theme.Plate(r, on ? Theme.Surface : (hover ? Theme.A(Theme.Raised, 0.6f) : Theme.A(Theme.Raised, 0)), theme.Px(8));
            if (on) theme.Fill(new Rect(r.x + theme.Px(10), r.yMax - theme.Px(3), r.width - theme.Px(20), theme.Px(3)), Theme.Orange);
            Color was = st.normal.textColor;
            st.normal.textColor = on ? Theme.Ink : Theme.Muted;
            st.alignment = TextAnchor.MiddleCenter;
            GUI.Label(r, label, st);
            st.alignment = TextAnchor.UpperLeft;
            st.normal.textColor = was;
            Ring(id, r, theme.Px(8));
            Hit(id, r, act);
        }

        private void SettingLabel(string name, string note)
        {
            GUILayout.BeginVertical();
            LayoutText(name, theme.TextStrong, true);
            if (!string.IsNullOrEmpty(note)) LayoutText(note, theme.SmallWrap, false);
            GUILayout.EndVertical();
        }

        /// <summary>
        /// Left and Right move from the selected segment, not the focused one, and stop at the ends
        /// instead of wrapping.
        /// </summary>
        private void Segmented(string id, string[] labels, int at, Action<int> set)
        {
            GUILayout.BeginHorizontal();
            for (int i = 0; i < labels.Length; i++)
            {
                int index = i;
                Rect r = GUILayoutUtility.GetRect(10, theme.Px(34), GUILayout.ExpandWidth(true));
                string sid = id + ":" + i;
                Reg(sid, () => set(index), () => set(Math.Max(0, at - 1)), () => set(Math.Min(labels.Length - 1, at + 1)));
                bool on = i == at, hover = r.Contains(Event.current.mousePosition);
                theme.Plate(r, on ? Theme.A(Theme.Orange, 0.9f) : (hover ? Theme.Raised : Theme.Surface), theme.Px(8));
                GUIStyle st = on ? theme.TextStrong : theme.Text;
                Color was = st.normal.textColor;
                st.normal.textColor = on ? Theme.Hex(0x15100A) : Theme.Ink;
                st.alignment = TextAnchor.MiddleCenter;
                Text(r, labels[i], st, on);
                st.alignment = TextAnchor.UpperLeft;
                st.normal.textColor = was;
                Ring(sid, r, theme.Px(8));
                Hit(sid, r, () => set(index));
                if (i < labels.Length - 1) GUILayout.Space(theme.Px(4));
            }
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// The middle value is registered with only Left and Right, so a gamepad can step it in
        /// place; the minus and plus buttons are separate ring stops.
        /// </summary>
        private void Stepper(string id, string value, Action down, Action up)
        {
            GUILayout.BeginHorizontal();
            Button(id + ":down", "−", null, 0, down, theme.Px(44));
            GUILayout.Space(theme.Px(6));
            Rect r = GUILayoutUtility.GetRect(theme.Px(70), theme.Px(38), GUILayout.ExpandWidth(true));
            Reg(id, null, down, up);
            theme.Plate(r, Theme.Surface, theme.Px(8));
            theme.TextStrong.alignment = TextAnchor.MiddleCenter;
            Text(r, value, theme.TextStrong, true);
            theme.TextStrong.alignment = TextAnchor.UpperLeft;
            Ring(id, r, theme.Px(8));
            GUILayout.Space(theme.Px(6));
            Button(id + ":up", "+", null, 0, up, theme.Px(44));
            GUILayout.EndHorizontal();
        }

        // An on/off switch beside its label.
        private void Toggle(string id, string name, string note, bool on, Action flip)
        {
            // An on/off switch; Left is registered only while on and Right only while off, so Left
            // turns it off and Right turns it on.
            GUILayout.BeginHorizontal();
            SettingLabel(name, note);
            GUILayout.Space(theme.Px(8));
            Rect r = GUILayoutUtility.GetRect(theme.Px(52), theme.Px(30), GUILayout.Width(theme.Px(52)));
            Reg(id, flip, on ? flip : (Action)null, on ? (Action)null : flip);
            theme.Plate(r, on ? Theme.Orange : Theme.Raised, r.height / 2);
            float k = r.height - theme.Px(6);
            theme.Plate(new Rect(on ? r.xMax - k - theme.Px(3) : r.x + theme.Px(3), r.y + theme.Px(3), k, k), on ? Theme.Hex(0x15100A) : Theme.Muted, k / 2);
            Ring(id, r, r.height / 2);
            Hit(id, r, flip);
            GUILayout.EndHorizontal();
            GUILayout.Space(theme.Px(10));
        }

        private void Gap() { GUILayout.Space(theme.Px(12)); }

        /// <summary>
        /// Lists each action with its current key, a change button that opens an 8 second capture,
        /// and a clear button for all but the places and teleport actions.
        /// </summary>
        private void DrawControls()
        {
            LayoutText(L.T("controls.intro"), theme.SmallWrap, false);
            Gap();

            var current = new List<KeyValuePair<string, string>>();
            foreach (string a in Actions) current.Add(new KeyValuePair<string, string>(a, host.Binding(a)));
            // Clashes are found once per draw for all current bindings against the game's own.
            List<Clash> clashes = KeyCheck.Find(current, host.GameBindings());

            foreach (string action in Actions)
            {
                string a = action;
                bool padAction = action == ActPadPlaces || action == ActPadReturn;
                GUILayout.BeginHorizontal();
                SettingLabel(ActionName(action), L.T("act." + action + ".note"));
                GUILayout.Space(theme.Px(8));
                GUIStyle keyStyle = theme.Key; string shown = KeyCheck.Label(host.Binding(action), input.PlayStation); keyStyle.font = theme.FontFor(shown, true);
                // The key plate is at least 54 scaled pixels wide and grows with its label.
                float kw = Mathf.Max(theme.Px(54), keyStyle.CalcSize(new GUIContent(shown)).x + theme.Px(16));
                Rect kr = GUILayoutUtility.GetRect(kw, theme.Px(30), GUILayout.Width(kw));
                theme.Plate(kr, Theme.Raised, theme.Px(6)); GUI.Label(kr, shown, keyStyle);
                GUILayout.EndHorizontal();
                GUILayout.Space(theme.Px(4));
                GUILayout.BeginHorizontal();
                Button("c:" + action, L.T("bind.change"), padAction ? Icon.Gamepad : Icon.Keyboard, 0, () =>
                {
                    // The lambdas capture a, this pass's copy of the action.
                    captureFor = a; captureUntil = Time.realtimeSinceStartup + 8f;
                    OpenDialog(Dlg.Capture, "d:capture");
                });
                if (action != ActPlaces && action != ActTeleport)
                {
                    GUILayout.Space(theme.Px(6));
                    // Clear is disabled when nothing is bound; a host error is shown with the
                    // failure sound.
                    Button("c:" + action + ":clear", L.T("bind.clear"), Icon.Close, 0, () => { string err = host.SetBinding(a, ""); if (err != null) { Say(err, true); host.Sound(false); return; } Say(L.T("bind.cleared", ActionName(a))); },
                        -1, !KeyCheck.Empty(host.Binding(action)));
                }
                GUILayout.EndHorizontal();
                // Clashes show beside the action they belong to.
                foreach (Clash c in clashes) if (c.Ours == action)
                {
                    GUILayout.Space(theme.Px(4));
                    GUILayout.BeginHorizontal();
                    Rect ir = GUILayoutUtility.GetRect(theme.Px(16), theme.Px(16), GUILayout.Width(theme.Px(16)));
                    theme.DrawIcon(ir, Icon.Warn, Theme.Orange);
                    GUILayout.Space(theme.Px(6));
                    LayoutText(c.Game ? L.T("clash.game", KeyCheck.Words(c.With)) : L.T("clash.ours", ActionName(c.With)), theme.SmallWrap, false);
                    GUILayout.EndHorizontal();
                }
                Gap();
            }
            LayoutText(L.T("controls.otherMods"), theme.SmallWrap, false);
            Gap();
            // Resetting the controls asks first.
            Button("set:resetControls", L.T("reset.controls"), Icon.Undo, 0, () => Confirm(
                L.T("reset.controls"), L.T("reset.controlsBody"), L.T("reset.yes"), false,
                () => { int n = Lib.ResetPrefs("Controls"); Say(L.N("reset.done", n, L.T("sec.Controls"))); }));
        }

        /// <summary>
        /// Each appearance change goes through LookChange with the old value, so the footer offers
        /// to undo it. Text size steps by 10 between 70 and 160 percent, opacity by 5 between
        /// Theme.MinOpacity and 100.
        /// </summary>
        private void DrawAppearance()
        {
            Look look = host.Look;
            LayoutText(L.T("look.intro"), theme.SmallWrap, false);
            Gap();
            int size = look.TextSize();
            SettingLabel(L.T("look.size"), L.T("look.sizeNote"));
            GUILayout.Space(theme.Px(6));
            // At 70 percent, minus gives Math.Max(70, 60) = 70, equal to the old value, so
            // LookChange does nothing and no message appears.
            Stepper("v:size", size + "%", () => LookChange("Appearance.TextSize", Math.Max(70, size - 10).ToString(), size.ToString()),
                () => LookChange("Appearance.TextSize", Math.Min(160, size + 10).ToString(), size.ToString()));
            Gap();
            bool left = look.Left();
            SettingLabel(L.T("look.side"), null);
            GUILayout.Space(theme.Px(6));
            // Segment 0 is left and 1 is right; the current side is passed as the old value for
            // undo.
            Segmented("v:side", new[] { L.T("look.left"), L.T("look.right") }, left ? 0 : 1,
                k => LookChange("Appearance.Side", k == 0 ? "Left" : "Right", left ? "Left" : "Right"));
            Gap();
            bool compact = look.Compact();
            SettingLabel(L.T("look.rows"), L.T("look.rowsNote"));
            GUILayout.Space(theme.Px(6));
            Segmented("v:rows", new[] { L.T("look.comfortable"), L.T("look.compact") }, compact ? 1 : 0,
                k => LookChange("Appearance.Rows", k == 1 ? "Compact" : "Comfortable", compact ? "Compact" : "Comfortable"));
            Gap();
            int op = look.Opacity();
            SettingLabel(L.T("look.bg"), L.T("look.bgNote"));
            GUILayout.Space(theme.Px(6));
            Stepper("v:bg", op + "%", () => LookChange("Appearance.BackgroundOpacity", Math.Max(Theme.MinOpacity, op - 5).ToString(), op.ToString()),
                () => LookChange("Appearance.BackgroundOpacity", Math.Min(100, op + 5).ToString(), op.ToString()));
            Gap();
            bool rm = look.ReducedMotion();
            // The switch stores the opposite of the current value as text.
            Toggle("v:motion", L.T("look.motion"), L.T("look.motionNote"), rm,
                () => LookChange("Appearance.ReducedMotion", rm ? "false" : "true", rm ? "true" : "false"));
            // Resetting appearance reports how many preferences the library reset.
            Button("set:resetLook", L.T("reset.look"), Icon.Undo, 0, () =>
            {
                int n = Lib.ResetPrefs("Appearance"); Say(L.N("reset.done", n, L.T("sec.Appearance")));
            });
        }
        /// <summary>
        /// Applies one appearance preference, ignoring a value equal to the current one, and offers
        /// an undo that sets the old value back.
        /// </summary>
        private void LookChange(string id, string value, string was)
        {
            if (value == was) return;
            host.Look.Set(id, value);
            Say(L.T("look.changed"), false, null, () => host.Look.Set(id, was));
        }

        // How a row click behaves, whether the panel closes after a teleport, and sounds.
        private void DrawBehaviour()
        {
            // These preferences are set directly, with no undo in the footer.
            Look look = host.Look;
            bool quick = look.QuickTeleport();
            SettingLabel(L.T("beh.click"), L.T("beh.clickNote"));
            GUILayout.Space(theme.Px(6));
            // Quick teleport stores the teleport action's name as the row click setting; the other
            // segment stores Select.
            Segmented("b:click", new[] { L.T("beh.select"), L.T("beh.quick") }, quick ? 1 : 0,
                k => look.Set("Behaviour.RowClick", k == 1 ? ActTeleport : "Select"));
            Gap();
            bool close = look.CloseAfter();
            Toggle("b:close", L.T("beh.close"), L.T("beh.closeNote"), close, () => look.Set("Behaviour.CloseAfterTeleport", close ? "false" : "true"));
            bool snd = look.Sounds();
            // Turning sounds on plays the success sound as a sample; turning them off stays
            // silent.
            Toggle("b:sound", L.T("beh.sounds"), L.T("beh.soundsNote"), snd, () => { look.Set("Behaviour.Sounds", snd ? "false" : "true"); if (!snd) host.Sound(true); });
            // Replaying the first-run tip closes the panel.
            Button("b:tip", L.T("beh.tip"), Icon.Help, 0, () => { host.ReplayFirstRun(); Hide("first-run tip"); });
            Gap();
            Button("set:resetBeh", L.T("reset.beh"), Icon.Undo, 0, () =>
            {
                int n = Lib.ResetPrefs("Behaviour"); Say(L.N("reset.done", n, L.T("sec.Behaviour")));
            });
        }

        // ---- Data + Help -------------------------------------------------

        private void DrawData()
        {
            // Backup and restore, link sharing, and clearing this planet's data in the current
            // save.
            string us = Title(planetName);
            string save = SaveLabel;

            LayoutText(L.T("data.intro"), theme.SmallWrap, false);
            Heading(L.T("data.backupHead"));
            Toggle("d:withSettings", L.T("data.withSettings"), L.T("data.withSettingsNote"), exportSettings, () => exportSettings = !exportSettings);
            Button("d:export", L.T("data.export"), Icon.Save, 1, () =>
            {
                // Export writes a file, including settings when the toggle is on, and reports its
                // file name.
                string err = Lib.Export(host.Version, exportSettings, out string path);
                if (err != null) { Say(err, true); host.Sound(false); return; }
                Say(L.T("data.exported", Path.GetFileName(path))); host.Sound(true);
            });
            GUILayout.Space(theme.Px(6));
            Button("d:import", L.T("data.import"), Icon.Folder, 0, () =>
            {
                // Import and restore lists are read when their dialogs open; focus starts on the
                // first entry, or on the folder or cancel button when the list is empty.
                importFiles = Lib.ImportCandidates();
                OpenDialog(Dlg.ImportList, importFiles.Count > 0 ? "d:file:0" : "d:openfolder");
            });
            GUILayout.Space(theme.Px(6));
            Button("d:restore", L.T("data.restore"), Icon.Undo, 0, () =>
            {
                backupList = Lib.ListBackups();
                OpenDialog(Dlg.Backups, backupList.Count > 0 ? "d:bk:0" : "d:cancel");
            });
            GUILayout.Space(theme.Px(6));
            Button("d:folder", L.T("data.openFolder"), Icon.Folder, 3, () => OpenFolder(Lib.DataDir));

            Heading(L.T("data.linksHead"));
            LayoutText(L.T("data.linksNote"), theme.SmallWrap, false);
            GUILayout.Space(theme.Px(6));
            Button("d:copyformap", L.T("found.copyForMap"), Icon.Map, 0, CopyForMap);
            GUILayout.Space(theme.Px(6));
            Button("d:paste", L.T("data.pasteLink"), Icon.Clipboard, 0, () => { paste = ""; pasteWhy = L.T("paste.linkHow"); OpenDialog(Dlg.Paste, "d:pastefield"); });

            // Clear actions name both the planet and the save, because they touch only this world
            // in the current save.
            Heading(L.T("data.clearHead", us, save));
            Bulk("d:clearRecent", Library.Bulk.Recent, L.T("data.clearRecent", save, us), L.T("data.clearRecentBody", save, us));
            Bulk("d:clearFound", Library.Bulk.Found, L.T("data.clearFound", save, us), L.T("data.clearFoundBody", save, us));
            Bulk("d:clearSaved", Library.Bulk.Saved, L.T("data.clearSaved", save, us), L.T("data.clearSavedBody", save, us));
        }
        private void Bulk(string id, Library.Bulk what, string label, string body)
        {
            // A clear button for one kind of data, disabled when the count is zero.
            int n = Lib.CountOf(what, world);
            // The confirm body shows the count taken when the button was drawn. Clearing saved or
            // recent places drops the place selection, which may be among them.
            Button(id, label, Icon.Trash, 0, () => Confirm(label, L.N("data.clearCount", n) + " " + body, L.T("data.clearYes"), true,
                () => { int deleted; string err = Lib.Clear(what, world, out deleted); if (err != null) { Say(err, true); host.Sound(false); return; } if (what == Library.Bulk.Saved || what == Library.Bulk.Recent) selPlace = null; Say(L.N("data.cleared", deleted)); }),
                -1, n > 0, n == 0 ? L.T("data.nothing") : L.N("data.clearCount", n));
            GUILayout.Space(theme.Px(6));
        }

        private void OpenFolder(string dir)
        {
            try
            {
                // The folder is created first so opening it does not fail on a fresh install.
                Directory.CreateDirectory(dir);
                // The path goes to the system as a file URI; failures show the path in the footer.
                Application.OpenURL(new Uri(dir).AbsoluteUri);
                Say(L.T("data.folderOpened"));
            }
            catch (Exception e) { log.LogWarning("Folder did not open: " + e.GetType().Name); Say(L.T("data.folderFailed", dir), true); }
        }

        /// <summary>
        /// Lists each action with its binding, then how-to and caveat texts, paths for data and
        /// backups, a diagnostics copy and a button that opens the map site.
        /// </summary>
        private void DrawHelp()
        {
            Heading(L.T("help.keysHead"));
            foreach (string a in Actions)
            {
                GUILayout.BeginHorizontal();
                LayoutText(ActionName(a), theme.Text, false, GUILayout.ExpandWidth(true));
                LayoutText(KeyCheck.Label(host.Binding(a), input.PlayStation), theme.TextStrong, true);
                GUILayout.EndHorizontal();
            }
            GUILayout.Space(theme.Px(4));
            LayoutText(L.T("help.panelKeys"), theme.SmallWrap, false);

            Heading(L.T("help.howHead"));
            LayoutText(L.T("help.how", KeyCheck.Label(host.Binding(ActTeleport), false)), theme.Wrap, false);

            GUILayout.Space(theme.Px(6));
            LayoutText(L.T("help.startModded"), theme.Wrap, false);

            Heading(L.T("help.honestHead"));
            foreach (string k in new[] { "help.notPaused", "help.samePlanet", "help.tilde", "help.transfer", "help.found", "help.landing", "help.noNetwork" })
            {
                LayoutText("• " + L.T(k), theme.SmallWrap, false);
                GUILayout.Space(theme.Px(3));
            }

            Heading(L.T("help.aboutHead"));
            LayoutText(L.T("help.version", host.Version, "26411416 (v2.104)"), theme.SmallWrap, false);
            LayoutText(L.T("help.data", Lib.PlacesPath), theme.SmallWrap, false);
            LayoutText(L.T("help.backups", Lib.BackupsDir), theme.SmallWrap, false);
            GUILayout.Space(theme.Px(8));
            // A clipboard that refuses the diagnostics reports a problem.
            Button("h:diag", L.T("help.copyDiag"), Icon.Clipboard, 0, () =>
            {
                try { GUIUtility.systemCopyBuffer = host.Diagnostics(); Say(L.T("help.diagCopied")); }
                catch (Exception) { Say(L.T("clip.refused"), true); }
            });
            GUILayout.Space(theme.Px(6));
            Button("h:site", L.T("help.site"), Icon.Map, 0, () =>
            {
                try { Application.OpenURL(MapUrl); Say(L.T("map.opened")); }
                catch (Exception) { Say(L.T("map.failed"), true); }
            });
            GUILayout.Space(theme.Px(6));
            LayoutText(L.T("help.credit"), theme.SmallWrap, false);
        }

        /// <summary>
        /// Draws the open dialog in its own scroll view and stores its height in setViewHeight,
        /// which Update uses for dialog scrolling.
        /// </summary>
        private void DrawDialog()
        {
            inScroll = true;
            if (Event.current.type == EventType.Repaint) nav.ClearPlaces();
            dlgScroll = GUILayout.BeginScrollView(dlgScroll, false, false, GUIStyle.none, GUI.skin.verticalScrollbar, GUIStyle.none, GUILayout.ExpandHeight(true));
            switch (dlg)
            {
                case Dlg.Paste: DrawPaste(); break;
                case Dlg.Rename: DrawRename(); break;
                case Dlg.Confirm: DrawConfirm(); break;
                case Dlg.ImportList: DrawImportList(); break;
                case Dlg.ImportPreview: DrawImportPreview(); break;
                case Dlg.Backups: DrawBackups(); break;
                case Dlg.Capture: DrawCapture(); break;
            }
            GUILayout.EndScrollView();
            inScroll = false;
            if (Event.current.type == EventType.Repaint)
                setViewHeight = GUILayoutUtility.GetLastRect().height;
        }
        /// <summary>
        /// Dialog heading with an optional wrapped body and space below.
        /// </summary>
        private void DialogTitle(string text, string body)
        {
            LayoutText(text, theme.Title, true);
            if (!string.IsNullOrEmpty(body)) { GUILayout.Space(theme.Px(6)); LayoutText(body, theme.Wrap, false); }
            GUILayout.Space(theme.Px(12));
        }
        /// <summary>
        /// Gamepad users are told a keyboard is needed to type.
        /// </summary>
        private void TypingNote()
        {
            if (!input.UsingPad) return;
            GUILayout.Space(theme.Px(6));
            LayoutText(L.T("type.needKeyboard"), theme.SmallWrap, false);
        }

        private void DrawPaste()
        {
            DialogTitle(L.T("paste.title"), L.T("paste.body", KeyCheck.Label(host.Binding(ActTeleport), false)));
            // The paste field takes up to 60000 characters, the same limit FromClipboard applies
            // to links.
            paste = Field("d:pastefield", paste, 60000, "/tp 785 31 795");
            if (!string.IsNullOrEmpty(pasteWhy))
            { GUILayout.Space(theme.Px(6)); LayoutText(pasteWhy, theme.StatusBad, false); }
            TypingNote();
            GUILayout.Space(theme.Px(10));
            GUILayout.BeginHorizontal();
            Button("d:go", L.T("paste.go"), Icon.Go, 1, SubmitPaste);
            GUILayout.Space(theme.Px(6));
            Button("d:cancel", L.T("dlg.cancel"), null, 0, CloseDialog);
            GUILayout.EndHorizontal();
        }
        private void DrawRename()
        {
            DialogTitle(L.T("rename.title"), null);
            // The rename field is limited to the store's name length.
            rename = Field("d:renamefield", rename, PlaceStore.NameMax, L.T("rename.placeholder"));
            TypingNote();
            GUILayout.Space(theme.Px(10));
            GUILayout.BeginHorizontal();
            Button("d:ok", L.T("rename.save"), Icon.Check, 1, DoRename);
            GUILayout.Space(theme.Px(6));
            Button("d:cancel", L.T("dlg.cancel"), null, 0, CloseDialog);
            GUILayout.EndHorizontal();
        }
        /// <summary>
        /// A generic yes or cancel dialog, with a reminder to back up first.
        /// </summary>
        private void DrawConfirm()
        {
            DialogTitle(confirmTitle, confirmBody);
            LayoutText(L.T("dlg.backupFirst"), theme.SmallWrap, false);
            GUILayout.Space(theme.Px(10));
            GUILayout.BeginHorizontal();
            // Yes takes the action out, closes the dialog, then runs it, so the action can set a
            // status or open another dialog without the close undoing it.
            Button("d:yes", confirmYes, confirmDanger ? Icon.Trash : Icon.Check, confirmDanger ? 2 : 1, () => { Action a = confirmAct; CloseDialog(); if (a != null) a(); });
            GUILayout.Space(theme.Px(6));
            Button("d:no", L.T("dlg.cancel"), null, 0, CloseDialog);
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Shows the seconds left, rounded up: 7.2 seconds remaining shows 8.
        /// </summary>
        private void DrawCapture()
        {
            bool pad = captureFor == ActPadPlaces || captureFor == ActPadReturn;
            DialogTitle(L.T("bind.title", ActionName(captureFor)), L.T(pad ? "bind.pressButton" : "bind.pressKey"));
            float s = Mathf.Max(0, captureUntil - Time.realtimeSinceStartup);
            LayoutText(L.T("bind.waiting", Mathf.CeilToInt(s)), theme.SmallWrap, false);
            // d:capture is registered without an action so the ring has somewhere to rest while
            // Capture reads input.
            Reg("d:capture", null);
        }

        private void DrawImportList()
        {
            DialogTitle(L.T("imp.title"), L.T("imp.body", Lib.ExportsDir));
            if (importFiles.Count == 0) LayoutText(L.T("imp.none"), theme.SmallWrap, false);
            // At most 30 files are listed.
            for (int i = 0; i < importFiles.Count && i < 30; i++)
            {
                string path = importFiles[i];
                string when = "";
                // A file whose time cannot be read shows no date.
                try { when = File.GetLastWriteTime(path).ToString("d MMM yyyy HH:mm", CultureInfo.InvariantCulture); } catch (Exception) { }
                Button("d:file:" + i, Path.GetFileName(path), Icon.Folder, 0, () => PickImport(path), -1, true, when);
                GUILayout.Space(theme.Px(4));
            }
            GUILayout.Space(theme.Px(8));
            GUILayout.BeginHorizontal();
            Button("d:openfolder", L.T("data.openFolder"), Icon.Folder, 0, () => OpenFolder(Lib.ExportsDir));
            GUILayout.Space(theme.Px(6));
            Button("d:cancel", L.T("dlg.cancel"), null, 0, CloseDialog);
            GUILayout.EndHorizontal();
        }
        /// <summary>
        /// Reads the chosen export file; a format error is shown and the list stays open.
        /// </summary>
        private void PickImport(string path)
        {
            try { importFile = Lib.ReadImport(path); }
            catch (FormatException bad) { Say(bad.Message, true); host.Sound(false); return; }
            importPath = path; srcSaves = importFile.Saves;
            srcAt = 0;
            // Destinations are the current save first, then saves the store knows, then the game's
            // saves, with no repeats.
            dstSaves = new List<string> { Store.Current };
            foreach (string s in Store.SaveNames) if (!dstSaves.Contains(s)) dstSaves.Add(s);
            foreach (string s in host.GameSaves()) if (!dstSaves.Contains(s)) dstSaves.Add(s);
            dstAt = 0;
            importSettings = false;
            RePlan();
            // The preview replaces the list directly rather than through OpenDialog, so the focus
            // pushed for the list is still the one restored on close.
            dlg = Dlg.ImportPreview; nav.Set("d:src", nav.Visible);
        }
        private void RePlan()
        {
            // A format error in the preview leaves plan null, which hides everything below the
            // choosers.
            try { plan = Lib.Preview(importFile, srcSaves[srcAt], dstSaves[dstAt]); }
            catch (FormatException bad) { plan = null; Say(bad.Message, true); }
        }

        // The save being played is labelled as such.
        private string SaveName(string s) { return s == Store.Current ? L.T("imp.playing", s.Length == 0 ? L.T("save.unknown") : s) : s; }

        /// <summary>
        /// A chooser that wraps both ways: with 3 items at index 0, previous gives (0 + 3 - 1) % 3
        /// = 2. The arrows are disabled for a single item, and the middle value takes Left and
        /// Right from the ring.
        /// </summary>
        private void Cycle(string id, string label, List<string> items, int at, Action<int> set, bool dest)
        {
            LayoutText(label, theme.Small, false);
            GUILayout.Space(theme.Px(4));
            GUILayout.BeginHorizontal();
            Button(id + ":prev", "‹", null, 0, () => set((at + items.Count - 1) % items.Count), theme.Px(40), items.Count > 1);
            GUILayout.Space(theme.Px(6));
            Rect r = GUILayoutUtility.GetRect(10, theme.Px(38), GUILayout.ExpandWidth(true));
            Reg(id, null, () => set((at + items.Count - 1) % items.Count), () => set((at + 1) % items.Count));
            theme.Plate(r, Theme.Surface, theme.Px(8));
            string shown = dest ? SaveName(items[at]) : items[at];
            theme.TextStrong.alignment = TextAnchor.MiddleCenter;
            Text(r, shown, theme.TextStrong, true);
            theme.TextStrong.alignment = TextAnchor.UpperLeft;
            Ring(id, r, theme.Px(8));
            GUILayout.Space(theme.Px(6));
            Button(id + ":next", "›", null, 0, () => set((at + 1) % items.Count), theme.Px(40), items.Count > 1);
            GUILayout.EndHorizontal();
            GUILayout.Space(theme.Px(8));
        }

        /// <summary>
        /// Shows what merging the chosen source into the chosen destination would do, then offers
        /// merge, replace after a confirm, or cancel; changing either chooser rebuilds the plan.
        /// </summary>
        private void DrawImportPreview()
        {
            // The export's date is its first 10 characters, or all of it when shorter.
            DialogTitle(L.T("prev.title"), L.T("prev.from", Path.GetFileName(importPath), importFile.Made.Length >= 10 ? importFile.Made.Substring(0, 10) : importFile.Made, importFile.Mod));
            Cycle("d:src", L.T("prev.source"), srcSaves, srcAt, k => { srcAt = k; RePlan(); }, false);
            Cycle("d:dst", L.T("prev.dest"), dstSaves, dstAt, k => { dstAt = k; RePlan(); }, true);
            if (plan == null) return;

            var named = new List<string>();
            foreach (string w in plan.SourceWorlds) named.Add(Title(w));
            LayoutText(L.T("prev.worlds", named.Count == 0 ? "—" : string.Join(", ", named.ToArray())), theme.SmallWrap, false);
            GUILayout.Space(theme.Px(6));
            Line(Icon.Save, L.N("prev.add", plan.Additions.Count), Theme.Good, Names(plan.Additions));
            Line(Icon.Check, L.N("prev.dup", plan.Duplicates.Count), Theme.Muted, null);
            if (plan.Conflicts.Count > 0)
            {
                var which = new List<string>();
                foreach (var c in plan.Conflicts) which.Add(c.Name);
                // Conflicts list at most six names, then an ellipsis.
                Line(Icon.Warn, L.N("prev.conflict", plan.Conflicts.Count), Theme.Orange, string.Join(", ", which.GetRange(0, Math.Min(6, which.Count)).ToArray()) + (which.Count > 6 ? "…" : ""));
            }
            if (plan.NoRoom.Count > 0) Line(Icon.Warn, L.N("prev.noRoom", plan.NoRoom.Count), Theme.Bad, null);
            Line(Icon.Found, L.N("prev.found", plan.NewFound), Theme.Good, null);
            if (plan.NewFavs > 0) Line(Icon.StarFilled, L.N("prev.favs", plan.NewFavs), Theme.Orange, null);
            if (plan.NewNotes > 0) Line(Icon.Pencil, L.N("prev.notes", plan.NewNotes), Theme.Note, null);
            // The settings toggle appears only when the file carries settings.
            if (importFile.Settings != null)
            {
                GUILayout.Space(theme.Px(6));
                Toggle("d:impSettings", L.T("prev.settings"), L.T("prev.settingsNote"), importSettings, () => importSettings = !importSettings);
            }
            GUILayout.Space(theme.Px(10));
            string dest = SaveName(dstSaves[dstAt]);
            // Merge adds; replace asks first.
            Button("d:merge", L.T("prev.merge", dest), Icon.Check, 1, () =>
            {
                // Merge reports how many places were added and how many settings were taken.
                string err = Lib.Import(plan, false, importFile, importSettings, out int settings);
                CloseDialog();
                if (err != null) { Say(err, true); host.Sound(false); return; }
                Say(L.N("prev.merged", plan.Additions.Count, dest) + (settings > 0 ? " " + L.N("prev.settingsTaken", settings) : "")); host.Sound(true);
            });
            GUILayout.Space(theme.Px(6));
            Button("d:replace", L.T("prev.replace", dest), Icon.Warn, 0, () =>
            {
                // Replace captures the plan, file and settings choice when clicked, for the
                // confirm action to apply.
                var p = plan; var f = importFile; bool st = importSettings;
                Confirm(L.T("prev.replaceTitle", dest), L.T("prev.replaceBody", dest, p.SourceSave, p.TheirPlaces, p.TheirFound), L.T("prev.replaceYes"), true,
                    () => { string err = Lib.Import(p, true, f, st, out _); if (err != null) { Say(err, true); host.Sound(false); return; } selPlace = null; Say(L.T("prev.replaced", dest)); host.Sound(true); });
            });
            GUILayout.Space(theme.Px(6));
            Button("d:cancel", L.T("dlg.cancel"), null, 0, CloseDialog);
        }
        /// <summary>
        /// The first six place names, with an ellipsis when there are more; null when there are
        /// none, so Line draws no detail.
        /// </summary>
        private static string Names(List<KeyValuePair<string, Place>> list)
        {
            if (list.Count == 0) return null;
            var names = new List<string>();
            for (int i = 0; i < list.Count && i < 6; i++) names.Add(list[i].Value.Name);
            return string.Join(", ", names.ToArray()) + (list.Count > 6 ? "…" : "");
        }

        /// <summary>
        /// One preview line: a tinted icon, the text and an optional wrapped detail.
        /// </summary>
        private void Line(Icon icon, string text, Color tint, string detail)
        {
            GUILayout.BeginHorizontal();
            Rect ir = GUILayoutUtility.GetRect(theme.Px(16), theme.Px(20), GUILayout.Width(theme.Px(16)));
            theme.DrawIcon(new Rect(ir.x, ir.y + theme.Px(2), theme.Px(16), theme.Px(16)), icon, tint);
            GUILayout.Space(theme.Px(8));
            GUILayout.BeginVertical();
            LayoutText(text, theme.Text, false);
            if (!string.IsNullOrEmpty(detail)) LayoutText(detail, theme.SmallWrap, false);
            GUILayout.EndVertical();
            GUILayout.EndHorizontal();
            GUILayout.Space(theme.Px(4));
        }

        /// <summary>
        /// Each backup shows its time and reason; choosing one asks to confirm, and restoring
        /// clears both selections because the places they point at are replaced.
        /// </summary>
        private void DrawBackups()
        {
            DialogTitle(L.T("bk.title"), L.T("bk.body", Backups.Keep));
            if (backupList.Count == 0) LayoutText(L.T("bk.none"), theme.SmallWrap, false);
            for (int i = 0; i < backupList.Count; i++)
            {
                BackupInfo b = backupList[i];
                // The time includes seconds, so backups made in the same minute are told apart.
                string when = b.When.ToString("d MMM yyyy HH:mm:ss", CultureInfo.InvariantCulture);
                Button("d:bk:" + i, when, Icon.Clock, 0, () => Confirm(L.T("bk.confirm", when), L.T("bk.confirmBody", Reason(b.Reason)), L.T("bk.yes"), false,
                    () => { string err = Lib.Restore(b, out string made); if (err != null) { Say(err, true); host.Sound(false); return; } selPlace = null; selPoi = null; Say(L.T("bk.done", when, made)); host.Sound(true); }),
                    -1, true, Reason(b.Reason));
                GUILayout.Space(theme.Px(4));
            }
            GUILayout.Space(theme.Px(8));
            Button("d:cancel", L.T("dlg.cancel"), null, 0, CloseDialog);
        }

        // Backups carry an English slug in their file name; show the player the sentence for it.
        private static string Reason(string slug)
        {
            string key = "reason." + slug;
            // Without a translation, the slug's hyphens become spaces: "a-b" reads "a b".
            return L.Has(key) ? L.T(key) : slug.Replace('-', ' ');
        }
    }
}
