using System;
using System.Collections.Generic;
using BluePrinceNotes.Notes;
using BluePrinceNotes.Game;
using MelonLoader.Utils;
using UnityEngine;

namespace BluePrinceNotes.UI;

// The whole notepad: how it works, what it does, and where it writes.
internal sealed class Notebook
{
    // Note length, not file size.
    private const int MaxNoteLength = 10000;
    // Keep the list search short so a fast typo cannot create a useless large string.
    private const int MaxSearch = 60;
    // Two clicks closer together than this count as a double click.
    private const float DoubleClickTime = 0.35f;
    // To select text past the edge, park at that edge this often.
    private const float AutoScrollStep = 0.06f;

    /// <summary>
    /// Wheel notches per row moved; fractional deltas add up in _wheelRest until they reach a whole
    /// step.
    /// </summary>
    private const int WheelPerRow = 1;
    /// <summary>
    /// Seconds a first Delete press stays armed waiting for the second.
    /// </summary>
    private const float DeleteConfirmTime = 4f;

    private readonly NoteStore _store;
    private bool _loaded;

    private Mode _mode;
    private int _selected;
    private string _search = "";

    // The list keeps built rows until they go stale.
    private readonly List<Note> _shown = new();
    private readonly List<ListRow> _rows = new();
    private bool _rowsStale = true;

    // The note open in the editor.
    private readonly TextBuffer _buffer = new(MaxNoteLength);
    private Note? _editing;

    // Whether the note being edited is already in the store.
    private bool _editingAdded;

    /// <summary>
    /// NaN means no remembered column; the next vertical move takes it from the caret.
    /// </summary>
    private float _goalX = float.NaN;
    private float _blinkFrom;

    // A second Delete while the first press is still fresh removes the note.
    private Note? _deleteArmed;
    private float _deleteArmedAt;

    private bool _resetScroll;
    /// <summary>
    /// Captured once per open, so every note started during one open gets the same context.
    /// </summary>
    private NoteContext _openContext = new();

    // The mouse only sets the selection when it has actually moved, or the list would grab every selection the arrows make.
    private Vector2 _lastMouse;

    // Set when coming back from the editor, so the row under the pointer is picked up again.
    private bool _hoverNow;

    private readonly KeyRepeat _repeat = new();

    // Double-click bookkeeping for the editor.
    private float _lastClickAt = -1f;
    private bool _dragging;
    private Vector2 _lastClickPos;

    // The second click of the double click that opened a note from the list must not land in the editor.
    private float _swallowClickUntil = -1f;
    private float _clicksFrom;

    private float _nextAutoScroll;
    private float _wheelRest;

    /// <summary>
    /// Notes are kept under the MelonLoader UserData folder, in a BluePrinceNotes subfolder.
    /// </summary>
    public Notebook()
    {
        string dir = System.IO.Path.Combine(MelonEnvironment.UserDataDirectory, "BluePrinceNotes");
        _store = new NoteStore(dir, m => Core.Log.Msg("[Notepad] " + m), m => Core.Log.Warning("[Notepad] " + m));
    }

    /// <summary>
    /// Unscaled time, so a paused or slowed game does not hold back save timing.
    /// </summary>
    private static double Now => Time.unscaledTimeAsDouble;

    // ---- lifecycle ---------------------------------------------------------

    public void Opened()
    {
        if (!_loaded)
        {
            _loaded = true;
            // First open this run: read the file now.
            _store.Load();
        }

        // The game state may not be readable outside gameplay, so this read can fail.
        try { _openContext = GameContext.Capture(); }
        catch (Exception ex) { _openContext = new NoteContext(); Core.Log.Warning("[Notepad] reading game context: " + ex.Message); }

        // Each open starts in a fresh list view with no search, pending delete or leftover mouse
        // state.
        _mode = Mode.List;
        _search = "";
        _selected = 0;
        _deleteArmed = null;
        _rowsStale = true;
        _repeat.Reset();
        _wheelRest = 0;
        _dragging = false;
        _lastClickAt = -1;
        _swallowClickUntil = -1;
        _nextAutoScroll = 0;
    }

    public void Closed()
    {
        // Leaving the editor first drops a blank note or keeps the edited one, before the flush
        // writes it.
        if (_mode == Mode.Editor) LeaveEditor();
        _deleteArmed = null;
        Flush();
    }

    public void Tick() => _store.Tick(Now);

    public void Flush()
    {
        // Nothing is written before the first load, so an empty store cannot overwrite the file.
        if (_loaded) _store.Flush(Now);
    }

    // Clicks are ignored for a moment after the game gets focus back,
    // so the click that brings the window back does not also select a row.
    public void FocusGained() => _clicksFrom = Time.unscaledTime + 0.3f;

    // Key releases are not seen while another window has focus, so a held key has to stop repeating.
    public void FocusLost()
    {
        _repeat.Reset();
        Flush();
    }

    // ---- input -------------------------------------------------------------

    /// <summary>True if the notepad should close.</summary>
    public bool HandleInput(NotepadView view)
    {
        // A click outside the page closes the notepad.
        if (ClickDown && !view.InsidePage(Input.mousePosition)) return true;

        // Esc is read once here and handed down, so the list and the editor each decide what it
        // means.
        return _mode == Mode.List ? ListInput(view, Input.GetKeyDown(KeyCode.Escape))
                                  : EditorInput(view, Input.GetKeyDown(KeyCode.Escape));
    }

    // Clicks shortly after the game gets focus back are ignored.
    private bool ClickDown => Input.GetMouseButtonDown(0) && Application.isFocused && Time.unscaledTime >= _clicksFrom;

    /// <summary>
    /// Right Alt or AltGr together with Ctrl is how some layouts type characters, so that is not
    /// taken as Ctrl.
    /// </summary>
    private static bool Ctrl
        => (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl))
           && !Input.GetKey(KeyCode.RightAlt) && !Input.GetKey(KeyCode.AltGr);

    private static bool Shift => Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);

    // ---- list --------------------------------------------------------------

    private bool ListInput(NotepadView view, bool esc)
    {
        if (esc)
        {
            // Esc first clears the search, and only closes once the search is already empty.
            if (_search.Length == 0) return true;
            SetSearch("");
            return false;
        }

        bool ctrl = Ctrl;

        if (ctrl && Input.GetKeyDown(KeyCode.N)) { NewNote(""); return false; }

        if (!ctrl)
        {
            // inputString sends Backspace as '\b'; it removes a whole surrogate pair so no half
            // character is left.
            var typed = Input.inputString;
            if (!string.IsNullOrEmpty(typed))
            {
                var s = _search;
                foreach (char c in typed)
                {
                    if (c == '\b')
                    {
                        if (s.Length > 0)
                            s = s.Substring(0, s.Length - (s.Length >= 2 && char.IsLowSurrogate(s[s.Length - 1]) ? 2 : 1));
                    }
                    else if (c >= ' ' && c != 127 && s.Length < MaxSearch)
                        s += c;
                }
                // Only a real change resets the selection and rebuilds the rows.
                if (s != _search) SetSearch(s);
            }
        }

        // Reading Shown rebuilds the rows if they are stale, so count matches the rows about to be
        // shown.
        int count = Shown.Count;

        // The click goes to the row rather than the page.
        if (ClickDown)
        {
            int at = view.RowAt(Input.mousePosition);
            if (at >= 0 && at < count)
            {
                _selected = at;
                // If this is the first click of a double click, the second one must not land in the editor.
                _swallowClickUntil = Time.unscaledTime + DoubleClickTime;
                _lastClickPos = Input.mousePosition;
                OpenNote(Shown[at]);
                return false;
            }
        }

        int selectedBefore = _selected;

        // The row under the pointer is selected only when the mouse actually moved,
        // or right after coming back from the editor.
        Vector2 mouse = Input.mousePosition;
        // 0.25 is half a pixel squared, so tiny jitter does not count as moving.
        bool moved = (mouse - _lastMouse).sqrMagnitude > 0.25f;
        _lastMouse = mouse;

        if ((moved || _hoverNow) && view.PointerShown)
        {
            int under = view.RowAt(mouse);
            if (under >= 0 && under < count) _selected = under;
        }
        _hoverNow = false;

        _wheelRest += Input.mouseScrollDelta.y;
        // Scrolling up moves the selection toward the top, which is the newest note.
        while (_wheelRest >= WheelPerRow) { _selected--; _wheelRest -= WheelPerRow; }
        while (_wheelRest <= -WheelPerRow) { _selected++; _wheelRest += WheelPerRow; }

        if (_repeat.Fire(KeyCode.UpArrow)) _selected--;
        if (_repeat.Fire(KeyCode.DownArrow)) _selected++;
        if (_repeat.Fire(KeyCode.PageUp)) _selected -= 8;
        if (_repeat.Fire(KeyCode.PageDown)) _selected += 8;
        if (Input.GetKeyDown(KeyCode.Home)) _selected = 0;
        // With no notes this gives -1, which the clamp below raises to 0.
        if (Input.GetKeyDown(KeyCode.End)) _selected = count - 1;
        // Holds the selection in range even when the list is empty, so Shown[_selected] is valid
        // once count > 0.
        _selected = Mathf.Clamp(_selected, 0, Mathf.Max(0, count - 1));

        // Deleting is confirmed by selection. Moving away cancels it.
        if (_selected != selectedBefore && _deleteArmed != null)
        {
            _deleteArmed = null;
            _rowsStale = true;
        }

        if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
        {
            // With no match, Enter starts a note from the trimmed search text.
            if (count > 0) OpenNote(Shown[_selected]);
            else if (_search.Trim().Length > 0) NewNote(_search.Trim());
            return false;
        }

        if (Input.GetKeyDown(KeyCode.Delete) && count > 0)
        {
            Note? n = Shown[_selected];
            // The second press has to hit the same note within the confirm time; otherwise it just
            // arms that note again.
            if (ReferenceEquals(_deleteArmed, n) && Time.unscaledTime - _deleteArmedAt < DeleteConfirmTime)
            {
                _store.Remove(n, Now);
                _deleteArmed = null;
                _rowsStale = true;
                Core.Log.Msg($"[Notepad] deleted a note ({_store.Notes.Count} left)");
            }
            else
            {
                _deleteArmed = n;
                _deleteArmedAt = Time.unscaledTime;
                _rowsStale = true;
            }
            return false;
        }

        // Stop waiting for the confirmation after a while.
        if (_deleteArmed != null && Time.unscaledTime - _deleteArmedAt >= DeleteConfirmTime)
        {
            _deleteArmed = null;
            _rowsStale = true;
        }

        return false;
    }

    private void SetSearch(string s)
    {
        _search = s;
        _selected = 0;
        _deleteArmed = null;
        _rowsStale = true;
    }

    // ---- editor ------------------------------------------------------------

    private bool EditorInput(NotepadView view, bool esc)
    {
        // Esc in the editor goes back to the list; it never closes the notepad.
        if (esc) { LeaveEditor(); return false; }

        double now = Now;
        // These snapshots show whether this frame edited, moved or selected, which decides saving,
        // caret blink and scroll.
        int versionBefore = _buffer.Version;
        int caretBefore = _buffer.Caret, anchorBefore = _buffer.Anchor;

        bool ctrl = Ctrl;
        bool shift = Shift;
        // While the keyboard is producing an IME composition, these keys operate that composition
        // rather than the text box.
        bool composing = !string.IsNullOrEmpty(Input.compositionString);

        // ---- commands ----
        if (ctrl)
        {
            if (Input.GetKeyDown(KeyCode.A)) _buffer.SelectAll();
            if (Input.GetKeyDown(KeyCode.C) && _buffer.HasSelection) Copy(_buffer.SelectedText);
            if (Input.GetKeyDown(KeyCode.X) && _buffer.HasSelection) { Copy(_buffer.SelectedText); _buffer.DeleteSelection(now); }
            if (Input.GetKeyDown(KeyCode.V)) Paste(now);
            // Ctrl+Shift+Z and Ctrl+Y both redo.
            if (Input.GetKeyDown(KeyCode.Z)) { if (shift) _buffer.Redo(); else _buffer.Undo(); }
            if (Input.GetKeyDown(KeyCode.Y)) _buffer.Redo();
        }

        // ---- movement and deletion, repeating ----
        // Never fire these while the keyboard is composing: they would edit the half-typed
        // composition directly, splitting the phrase between them.
        if (!composing)
        {
            bool moveGoal = false;
            if (_repeat.Fire(KeyCode.LeftArrow)) _buffer.Left(ctrl, shift);
            if (_repeat.Fire(KeyCode.RightArrow)) _buffer.Right(ctrl, shift);

            // Up, Down and page moves share _goalX, so passing through short lines keeps the
            // starting column.
            if (_repeat.Fire(KeyCode.UpArrow)) { _buffer.MoveTo(view.Vertical(_buffer.Caret, -1, ref _goalX), shift); moveGoal = true; }
            if (_repeat.Fire(KeyCode.DownArrow)) { _buffer.MoveTo(view.Vertical(_buffer.Caret, 1, ref _goalX), shift); moveGoal = true; }
            if (_repeat.Fire(KeyCode.PageUp)) { _buffer.MoveTo(view.Page(_buffer.Caret, -1, ref _goalX), shift); moveGoal = true; }
            if (_repeat.Fire(KeyCode.PageDown)) { _buffer.MoveTo(view.Page(_buffer.Caret, 1, ref _goalX), shift); moveGoal = true; }

            if (Input.GetKeyDown(KeyCode.Home)) _buffer.MoveTo(ctrl ? 0 : view.Home(_buffer.Caret), shift);
            if (Input.GetKeyDown(KeyCode.End)) _buffer.MoveTo(ctrl ? _buffer.Length : view.End(_buffer.Caret), shift);

            if (_repeat.Fire(KeyCode.Delete)) _buffer.Delete(ctrl, now);
            // A plain Backspace comes through inputString as '\b' below; only Ctrl+Backspace is
            // handled here.
            if (ctrl && _repeat.Fire(KeyCode.Backspace)) _buffer.Backspace(word: true, now);

            // Tab types four spaces, but not while Ctrl or Alt is held.
            bool altHeld = Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
            if (!ctrl && !altHeld && _repeat.Fire(KeyCode.Tab)) _buffer.Insert("    ", now, false);

            // Any other move or edit drops the remembered column.
            if (!moveGoal && (_buffer.Caret != caretBefore || _buffer.Version != versionBefore))
                _goalX = float.NaN;
        }

        // ---- typed text ----
        // Text is inserted in runs. Backspace, delete and tab characters split the runs,
        // and with Ctrl held only line breaks get through.
        string typed = Input.inputString;
        if (!string.IsNullOrEmpty(typed))
        {
            int run = 0;
            // Loops one past the end, so the last run is flushed at the virtual separator.
            for (int i = 0; i <= typed.Length; i++)
            {
                char c = i < typed.Length ? typed[i] : '\0';
                // With Ctrl held, only line breaks are inserted, so the letters of shortcuts like
                // Ctrl+C are not typed.
                bool sep = i == typed.Length || c == '\b' || c == 127 || c == '\t'
                           || (ctrl && c != '\r' && c != '\n');
                if (!sep) continue;

                if (i > run) _buffer.Insert(typed.Substring(run, i - run), now, false);
                // Under Ctrl the '\b' is dropped here, since the repeating Ctrl+Backspace above
                // already deleted a word.
                if (c == '\b' && !ctrl) _buffer.Backspace(false, now);
                run = i + 1;
            }
            _goalX = float.NaN;
        }

        // ---- wheel ----
        float wheel = Input.mouseScrollDelta.y;
        // One notch scrolls three lines; the sign is flipped because a positive wheel delta means
        // up.
        if (wheel != 0) view.ScrollLines(-wheel * 3);

        // ---- mouse ----
        if (!composing)
        {
        Vector2 mouse = Input.mousePosition;

        // Within DoubleClickTime and 10 pixels (100 squared) of the opening click counts as its
        // second click and is dropped.
        if (ClickDown && Time.unscaledTime < _swallowClickUntil && (mouse - _lastClickPos).sqrMagnitude < 100f)
            _swallowClickUntil = -1; // the second click of the double click that opened this note
        else
        if (ClickDown && view.InsideText(mouse))
        {
            int at = view.IndexAt(mouse, 0);
            if (at >= 0)
            {
                // A quick second click within 10 pixels of the first selects a word, and resets
                // the timer so a third click is not read as another double.
                if (Time.unscaledTime - _lastClickAt < DoubleClickTime && (mouse - _lastClickPos).sqrMagnitude < 100f)
                {
                    // Select the word under the pointer, falling back to the caret position.
                    int wordAt = view.CharAt(mouse);
                    _buffer.SelectWordAt(wordAt >= 0 ? wordAt : at);
                    _dragging = false;
                    _lastClickAt = -1;
                }
                else
                {
                    _buffer.MoveTo(at, shift);
                    _dragging = true;
                    _lastClickAt = Time.unscaledTime;
                    _lastClickPos = mouse;
                }
                _goalX = float.NaN;
            }
        }
        else if (_dragging && Input.GetMouseButton(0))
        {
            // The pointer went past the edge of the page.
            // Park it there and come back for the rest.
            bool edge = Time.unscaledTime >= _nextAutoScroll;
            // Only every AutoScrollStep seconds may the hit test reach past the edge, which keeps
            // selecting by scrolling at a steady pace.
            int at = view.IndexAt(mouse, edge ? 1 : 0);
            if (edge) _nextAutoScroll = Time.unscaledTime + AutoScrollStep;

            if (at >= 0 && at != _buffer.Caret)
            {
                _buffer.MoveTo(at, extend: true);
                _goalX = float.NaN;
            }
        }

        if (!Input.GetMouseButton(0)) _dragging = false;
        }

        // ---- persist ----
        if (_buffer.Version != versionBefore)
        {
            // _editing is always set in editor mode, by NewNote or OpenNote, before input gets
            // here.
            _editing!.Text = _buffer.Text;
            _editing.Edited = DateTime.UtcNow;

            // A new note enters the store only once it has content; a note still blank stays
            // unstored.
            if (!_editingAdded && !_editing.IsBlank)
            {
                _store.Add(_editing, now);
                _editingAdded = true;
            }
            else if (_editingAdded)
            {
                _store.Changed(now);
            }
            _rowsStale = true;
        }

        // Any change restarts the blink so the caret shows while typing, and keeps it in view.
        if (_buffer.Version != versionBefore || _buffer.Caret != caretBefore || _buffer.Anchor != anchorBefore)
        {
            _blinkFrom = Time.unscaledTime;
            view.FollowCaret();
        }
        return false;
    }

    private static void Copy(string s)
    {
        try { GUIUtility.systemCopyBuffer = s; }
        catch (Exception ex) { Core.Log.Warning("[Notepad] copy failed: " + ex.Message); }
    }

    /// <summary>
    /// A clipboard that cannot be read is logged and the paste is dropped.
    /// </summary>
    private void Paste(double now)
    {
        string clip;
        try { clip = GUIUtility.systemCopyBuffer; }
        catch (Exception ex) { Core.Log.Warning("[Notepad] paste failed: " + ex.Message); return; }

        if (!string.IsNullOrEmpty(clip)) _buffer.Insert(clip, now, true);
    }

    // ---- notes -------------------------------------------------------------

    private void NewNote(string text)
    {
        var now = DateTime.UtcNow;
        // The context is copied so later edits to _openContext never change a note already made.
        var n = new Note { Created = now, Edited = now, Text = text, Context = Copy(_openContext) };
        _editing = n;
        _editingAdded = false;

        // A note started with text is stored right away.
        if (!n.IsBlank) { _store.Add(n, Now); _editingAdded = true; }

        Edit(n);
    }

    private void OpenNote(Note note)
    {
        _editing = note;
        // Notes opened from the list already come from the store.
        _editingAdded = true;
        Edit(note);
    }

    private void Edit(Note note)
    {
        // A note over the limit is loaded as written so it is not lost.
        // Editing it keeps the first MaxNoteLength characters.
        if (TextBuffer.Clean(note.Text, int.MaxValue).Length > MaxNoteLength)
            Core.Log.Warning($"[Notepad] this note is longer than {MaxNoteLength} characters; editing it keeps the first {MaxNoteLength}");

        _buffer.Reset(note.Text);
        _mode = Mode.Editor;
        _dragging = false;
        _goalX = float.NaN;
        _blinkFrom = Time.unscaledTime;
        _deleteArmed = null;
        _resetScroll = true;
    }

    private void LeaveEditor()
    {
        if (_editing != null)
        {
            // A note left blank is removed, and one never stored is simply dropped.
            if (_editing.IsBlank)
            {
                // Nothing worth keeping. Drop any earlier version too.
                if (_editingAdded) _store.Remove(_editing, Now);
            }
            else
            {
                // Bring the note being left into view.
                SetSearch("");
                // IndexOf gives -1 if the note is not shown; Max turns that into the top row.
                _selected = Math.Max(0, Shown.IndexOf(_editing));
            }
        }
        _editing = null;
        _mode = Mode.List;
        _rowsStale = true;
        _hoverNow = true;
        Flush();
    }

    /// <summary>
    /// Field by field, so the note gets its own copy of the context.
    /// </summary>
    private static NoteContext Copy(NoteContext c) => new()
    {
        Day = c.Day, Area = c.Area, Room = c.Room, Rank = c.Rank,
        Tile = c.Tile, SaveSlot = c.SaveSlot, Seed = c.Seed, DayStartClock = c.DayStartClock,
    };

    // ---- rendering ---------------------------------------------------------

    // Shown and its rows are rebuilt together when they are stale.
    private List<Note> Shown
    {
        get
        {
            if (!_rowsStale) return _shown;
            _rowsStale = false;

            _shown.Clear();
            // Search matches folded text or the room name; an empty or blank search shows every
            // note.
            string q = TextFold.Fold(_search.Trim());
            foreach (Note n in _store.Notes)
            {
                if (q.Length > 0 && !TextFold.Fold(n.Text).Contains(q) && !TextFold.Fold(n.Context?.Room).Contains(q))
                    continue;
                _shown.Add(n);
            }
            // Newest edit first.
            _shown.Sort((a, b) => b.Edited.CompareTo(a.Edited));

            _rows.Clear();
            foreach (Note n in _shown)
            {
                string topic = n.Title;
                if (topic.Length == 0) topic = "(empty)";
                bool confirming = ReferenceEquals(n, _deleteArmed);
                // An armed row shows the delete prompt in place of its context, so arming has to
                // mark the rows stale.
                string detail = confirming ? "Press Delete again to delete this note" : GameContext.Describe(n.Context);
                _rows.Add(new ListRow(topic, detail, confirming));
            }
            return _shown;
        }
    }

    // A storage problem has to be visible for as long as it lasts. Nobody reads the log while playing.
    private string SaveWarning => _loaded && _store.NotSaving ? " · NOT SAVED (see the MelonLoader log)" : "";

    public void Render(NotepadView view, string closeKey)
    {
        if (_mode == Mode.List)
        {
            var rows = Shown;

            string head = (_store.Notes.Count == 0 ? "Notes" : $"Notes ({_store.Notes.Count})") + SaveWarning;
            string foot = "Enter open · Ctrl+N new · Delete delete · type to search · Esc or " + closeKey + " close";

            string? search = _search.Length > 0 ? "Search: " + _search : null;
            string none = _search.Trim().Length > 0
                ? "No notes match. Press Enter to start one with this text."
                : "No notes yet. Press Ctrl+N to start one.";

            view.ShowList(head, foot, search, _rows, rows.Count > 0 ? _selected : -1, none);
            return;
        }

        if (_resetScroll) { _resetScroll = false; view.ResetScroll(); }

        string meta = GameContext.Describe(_editing?.Context);
        // On for the first 0.55 s of every second, counted from the last change.
        bool blink = (Time.unscaledTime - _blinkFrom) % 1f < 0.55f;
        string composing = "";
        // compositionString can throw outside a text context; then nothing is shown as composing.
        try { composing = Input.compositionString ?? ""; } catch { }
        view.ShowEditor((meta.Length > 0 ? meta : "New note") + SaveWarning,
            "Esc back to the list · " + closeKey + " close",
            _buffer.Text, _buffer.Caret, _buffer.Anchor, blink, composing);
    }

    private enum Mode { List, Editor }

    /// <summary>
    /// One key, and its auto-repeat. Every key is polled direct rather than through the
    /// event stream, so this is what gives an editor its held keys: a first gap, then a steady
    /// rate. It also stops when the window loses focus, since no key-up arrives then.
    /// </summary>
    private sealed class KeyRepeat
    {
        /// <summary>
        /// First repeat after 0.4 s, then every 0.2/6 s, about 30 per second.
        /// </summary>
        private const float First = 0.4f, Every = 0.2f / 6f;

        private KeyCode _held;
        private float _next;

        public void Reset() => _held = KeyCode.None;

        public bool Fire(KeyCode k)
        {
            // Without focus no key-up arrives, so the held key is dropped here.
            if (!Application.isFocused) { _held = KeyCode.None; return false; }

            float now = Time.unscaledTime;
            if (Input.GetKeyDown(k)) { _held = k; _next = now + First; return true; }
            // Only one key repeats at a time; pressing another takes over.
            if (_held != k) return false;
            if (!Input.GetKey(k)) { _held = KeyCode.None; return false; }
            if (now < _next) return false;
            _next = now + Every;
            return true;
        }
    }
}
