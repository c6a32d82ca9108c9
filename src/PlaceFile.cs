using System;
using System.IO;

namespace CalviRio.PlanetCrafterTeleport
{
    internal sealed class PlaceFile
    {
        // How many .bad names a file that would not read may be kept under. A copy already
        // in place with the same content is reused.
        public const int AsideMax = 20;

        private readonly string path;
        private readonly Action<string> log;
        private string blocked;
        public string Note { get; private set; }
        // The raw text the last Load() read back.
        public string LastText { get; private set; }

        public PlaceFile(string path, Action<string> log)
        {
            this.path = path;
            // A null log becomes a no-op, so every later call can log without a null check.
            this.log = log ?? delegate { };
        }

        // A file that will not read is copied aside before anything is written over it. If
        // it cannot be copied, or it was written by a newer version, nothing is written this
        // session.
        public PlaceStore Load()
        {
            // Each Load starts clean: a block or note from an earlier Load does not carry over, so
            // loading again can lift a block.
            Note = null;
            blocked = null;
            LastText = null;
            // A missing file is not an error. The store starts empty and the first Save creates
            // the file.
            if (!File.Exists(path)) return new PlaceStore();
            string text; PlaceStore store;
            try
            {
                text = File.ReadAllText(path);
                store = PlaceStore.FromJson(text);
            }
            catch (Exception e)
            {
                log("Places file unreadable (" + e.GetType().Name + ").");
                string aside = KeepAside();
                if (aside != null) { Note = L.T("file.keptBad", aside); log("Places file kept as " + aside + "; starting empty."); }
                else Block("Places file could not be copied aside: nothing will be written over it.");
                return new PlaceStore();
            }
            // Set only when the text parsed, so it stays null after an unreadable file.
            LastText = text;
            // FileVersion is the newest schema this code writes. A newer file is still returned for
            // reading, but every Save this session is refused.
            if (store.ReadVersion > PlaceStore.FileVersion)
            {
                // A file newer than this version: the next save could lose what it holds.
                blocked = L.T("file.newerWhy");
                Note = L.T("file.newer");
                log("Places file is schema v" + store.ReadVersion + ", newer than this version's v" + PlaceStore.FileVersion + ": read only, nothing written this session.");
            }
            else if (store.Unreadable > 0)
            {
                log("Places file: " + store.Unreadable + " entries could not be read.");
                // A partly unreadable file still returns its readable entries. It is copied aside
                // first, because the next Save would drop the rest.
                string aside = KeepAside();
                if (aside != null)
                {
                    Note = L.N("file.someUnreadable", store.Unreadable, aside);
                    log("Places file kept as " + aside + " before anything is written over it.");
                }
                else Block("Places file could not be copied aside: nothing will be written over it.");
            }
            return store;
        }

        private void Block(string why)
        {
            blocked = L.T("file.blockedWhy");
            Note = L.T("file.blocked");
            log(why);
        }

        // Copies the file to the first free .bad name, or reuses one that already holds the
        // same bytes. Returns null when no name up to AsideMax could be used.
        private string KeepAside()
        {
            try
            {
                byte[] bytes = File.ReadAllBytes(path);
                for (int i = 1; i <= AsideMax; i++)
                {
                    // Names run .bad, .bad2 … .bad20.
                    string aside = path + (i == 1 ? ".bad" : ".bad" + i);
                    if (File.Exists(aside))
                    {
                        // Matching bytes reuse the name, so loading the same broken file again
                        // does not use up a new name each time.
                        if (Same(File.ReadAllBytes(aside), bytes)) return Path.GetFileName(aside);
                        continue;
                    }
                    // No overwrite: if the name was taken after the check, this throws, returns
                    // null and the file is blocked.
                    File.Copy(path, aside, false);
                    return Path.GetFileName(aside);
                }
                log("Places file: every .bad name up to .bad" + AsideMax + " is taken.");
            }
            catch (Exception e) { log("Places file copy failed (" + e.GetType().Name + ")."); }
            return null;
        }

        private static bool Same(byte[] a, byte[] b)
        {
            if (a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
            return true;
        }

        // Returns null when the file was written, otherwise a message saying why it was not.
        public string Save(PlaceStore store)
        {
            // The block lasts until the next Load.
            if (blocked != null) return L.T("file.notSavedBecause", blocked);
            // Writing to .tmp first and then swapping it in leaves the old file whole if the write
            // fails partway.
            string tmp = path + ".tmp";
            try
            {
                File.WriteAllText(tmp, store.ToJson());
                if (File.Exists(path)) File.Replace(tmp, path, null);
                else File.Move(tmp, path);
                return null;
            }
            catch (Exception e)
            {
                log("Places file not written: " + e.GetType().Name);
                // A failed cleanup is ignored, so the message reports the first error.
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch (Exception) { }
                return L.T("file.notSaved", e.GetType().Name);
            }
        }
    }
}
