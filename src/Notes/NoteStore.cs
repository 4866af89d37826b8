using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BluePrinceNotes.Notes
{
    // All notes in one UTF-8 JSON file, notes.json, in the given folder.
    //
    // Saves are delayed so edits close together share one write. The file is only
    // ever replaced by a fully written copy, so an interrupted write can't leave it
    // half-written; the file as it was before this session's first write is kept
    // as notes.json.bak, and an unreadable one is copied aside before anything is
    // written over it.
    internal sealed class NoteStore
    {
        public string Folder { get; }
        public string FilePath => _path;
        public IReadOnlyList<Note> Notes => _notes;
        public bool Dirty { get; private set; }
        /// <summary>
        /// The notes are shown but won't be saved this session. Unlike
        /// 'SaveFailing', this doesn't clear itself.
        /// </summary>
        public bool ReadOnly { get; private set; }
        /// <summary>
        /// A save has failed and is being retried - it clears once one gets through.
        /// </summary>
        public bool SaveFailing { get; private set; }
        /// <summary>
        /// 'ReadOnly', or 'SaveFailing'.
        /// </summary>
        public bool NotSaving { get { return ReadOnly || SaveFailing; } }

        private const int FormatVersion = 1;
        private const double SaveDelay = 1.5;
        private const double MaxDelay = 5.0;
        private const double RetryDelay = 5.0;

        private readonly string _path;
        private readonly string _tmp;
        private readonly string _bak;
        private readonly Action<string> _log;
        private readonly Action<string> _warn;
        private readonly List<Note> _notes = new List<Note>();
        // Whether notes.json has already been copied aside or written this session;
        // the .bak is only updated before the first write.
        private bool _backedUp; 
        // It's worth saying once, not on every save.
        private bool _warnedBackup;
        /// <summary>
        /// When the pending save is due, or -1 when none is queued.
        /// </summary>
        private double _saveAt = -1;
        // The latest a pending save may be put off to: further changes push the
        // write out, but not past this.
        private double _saveBy = -1;

        private static readonly byte[] Bom = { 0xEF, 0xBB, 0xBF };
        private static readonly JsonSerializerOptions Json = new JsonSerializerOptions
        {
            WriteIndented = true,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            // Non-ASCII characters are written as themselves, not as \u escapes, so
            // the file reads well by hand.
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            PropertyNameCaseInsensitive = true,
            // So a hand edit with "NaN" in it still loads.
            NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
        };

        public NoteStore(string directory, Action<string> log, Action<string> warn)
        {
            Folder = directory;
            _path = Path.Combine(directory, "notes.json");
            _tmp = _path + ".tmp";
            _bak = _path + ".bak";
            _log = log;
            _warn = warn;
        }

        private sealed class NoteFile
        {
            public int Version { get; set; }
            public List<Note> Notes { get; set; } = new List<Note>();
        }

        // Just enough of the file to know which format version wrote it.
        private sealed class VersionProbe
        {
            public int Version { get; set; }
        }

        /// <summary>
        /// Replaces the list in memory; it never writes. It may set 'ReadOnly', which stays set.
        /// </summary>
        public void Load()
        {
            _notes.Clear();
            Dirty = false;

            // No notes.json, but a notes.json.bak: restore that rather than reading
            // the folder as empty.
            if (!File.Exists(_path))
            {
                List<Note> kept;
                string error;
                if (File.Exists(_bak) && TryRead(_bak, out kept, out error))
                {
                    _notes.AddRange(kept);
                    _warn("notes.json is missing; loaded " + _notes.Count + " note(s) from notes.json.bak");
                }
                return;
            }

            List<Note> notes;
            string readError;

            if (TryRead(_path, out notes, out readError))
            {
                _notes.AddRange(notes);
                _log("loaded " + _notes.Count + " note(s) from " + _path);
                return;
            }

            _warn("can't read " + _path + ": " + readError);

            // Keep a copy: saving over an unreadable file would throw the notes away for
            // good.
            string keep = _path + ".corrupt-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
            try
            {
                File.Copy(_path, keep, false);
                _warn("kept a copy as " + Path.GetFileName(keep));
            }
            catch (Exception e)
            {
                // No copy, no saving: otherwise the next write throws the file - and the
                // notes - away for good.
                ReadOnly = true;
                _warn("couldn't keep a copy (" + e.Message + "); notes won't be saved this session");
                return;
            }
            // The unreadable file must not become the .bak on the first save.
            _backedUp = true;

            // A failed .bak read leaves the list empty, and the next save still writes over
            // notes.json.
            if (File.Exists(_bak) && TryRead(_bak, out var back, out _))
            {
                _notes.AddRange(back);
                _warn("loaded " + _notes.Count + " note(s) from notes.json.bak");
            }
        }

        /// <summary>
        /// Never throws: a failure comes back as false, with the reason in
        /// <paramref name="error"/>.
        /// </summary>
        private bool TryRead(string path, out List<Note> notes, out string error)
        {
            notes = null;
            error = null;
            try
            {
                ReadOnlySpan<byte> json = File.ReadAllBytes(path);
                // A leading UTF-8 byte order mark is skipped; the parser would reject it.
                if (json.StartsWith(Bom)) json = json.Slice(3);

                // The version is read first: a file from a newer version is shown but
                // never saved over.
                VersionProbe written = JsonSerializer.Deserialize<VersionProbe>(json, Json);
                if (written == null) { error = "empty file"; return false; }
                NoteFile f;
                if (written.Version > FormatVersion)
                {
                    // Set even when reading the .bak, so the newer file is never saved over.
                    ReadOnly = true;
                    _warn(Path.GetFileName(path) + " was written by a newer version of the mod; notes won't be saved this session");
                    try { f = JsonSerializer.Deserialize<NoteFile>(json, Json) ?? new NoteFile(); }
                    catch (Exception e) { _warn("can't show its notes: " + e.Message); f = new NoteFile(); }
                }
                else
                {
                    f = JsonSerializer.Deserialize<NoteFile>(json, Json);
                    if (f == null) { error = "empty file"; return false; }
                }

                notes = new List<Note>();
                var keep = f.Notes ?? new List<Note>();
                foreach (var n in keep)
                {
                    // Blank notes are dropped, and missing fields are filled so later code needn't
                    // check for null.
                    if (n == null || string.IsNullOrWhiteSpace(n.Text)) continue;
                    if (n.Id == null) n.Id = Guid.NewGuid().ToString("N");
                    if (n.Context == null) n.Context = new NoteContext();
                    if (n.Context.Area == null) n.Context.Area = "";
                    if (n.Context.Room == null) n.Context.Room = "";
                    notes.Add(n);
                }
                return true;
            }
            catch (Exception e)
            {
                error = e.Message;
                return false;
            }
        }

        public void Add(Note n, double now)
        {
            _notes.Add(n);
            Changed(now);
        }

        public void Remove(Note n, double now)
        {
            if (_notes.Remove(n)) Changed(now);
        }

        /// <summary>Queue a save shortly; edits close together share one write.</summary>
        public void Changed(double now)
        {
            // Only the first change of a batch sets the deadline: with changes at 0, 1 and 2 s,
            // the save is due at 3.5 s; with a change every second, it comes at 5 s.
            if (_saveBy < 0) _saveBy = now + MaxDelay;
            Dirty = true;
            _saveAt = Math.Min(now + SaveDelay, _saveBy);
        }

        public void Tick(double now)
        {
            if (!Dirty || _saveAt < 0 || now < _saveAt) return;
            Save(now);
        }

        /// <summary>
        /// Save now if there's anything unsaved. Returns true if nothing is left
        /// unsaved.
        /// </summary>
        public bool Flush(double now)
        {
            return !Dirty || Save(now);
        }

        private bool Save(double now)
        {
            // Whatever the outcome, the next change starts a fresh deadline.
            _saveBy = -1;
            // Returns false, so 'Flush' reports unsaved notes while 'ReadOnly'.
            if (ReadOnly) { _saveAt = -1; return false; }
            try
            {
                Directory.CreateDirectory(Folder);

                // Keep the file as it was before this session's first write. Failing to
                // copy it doesn't stop the save.
                if (!_backedUp && File.Exists(_path))
                {
                    try { File.Copy(_path, _bak, true); _backedUp = true; }
                    catch (Exception e)
                    {
                        if (!_warnedBackup)
                            _warn("couldn't update notes.json.bak (" + e.Message + "); saving anyway");
                        _warnedBackup = true;
                    }
                }
                var outbound = new NoteFile
                {
                    Version = FormatVersion,
                    // Blank notes aren't saved.
                    Notes = _notes.FindAll(n => !n.IsBlank),
                };
                byte[] data = JsonSerializer.SerializeToUtf8Bytes(outbound, Json);

                // Into a new file, flushed, then moved over the old one - an interrupted
                // write leaves the previous file as it was.
                using (var f = new FileStream(_tmp, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    f.Write(data, 0, data.Length);
                    // Flush(true) asks the OS to put the bytes on disk before the move makes them
                    // the live file.
                    f.Flush(true);
                }
                // Overwrites notes.json in one step.
                File.Move(_tmp, _path, true);

                _backedUp = true;
                Dirty = false;
                SaveFailing = false;
                _saveAt = -1;
                return true;
            }
            catch (Exception e)
            {
                SaveFailing = true;
                _warn("saving notes failed, retrying in " + RetryDelay.ToString("0") + " s: " + e.Message);
                // The retry runs through 'Tick', which needs 'Dirty' still true.
                _saveAt = now + RetryDelay;
                return false;
            }
        }
    }
}
