using System;
using System.Collections.Generic;
using System.Text;

namespace BluePrinceNotes.Notes
{
    // One note's text, with a caret and a selection, and an editor's worth of keys
    // on it.
    //
    // Everything here takes the time ('now') from the caller, so it has no
    // dependency on the game.

    internal sealed class TextBuffer
    {
        /// The longest text kept: 'Insert' clips what doesn't fit rather than
        /// refusing it.
        public int MaxLength { get; }
        public int Caret { get; private set; }
        /// Where a selection started, or the caret's own place when there isn't one.
        public int Anchor { get; private set; }

        /// <summary>
        /// Goes up whenever the text changes: edits, undo, redo and reset.
        /// </summary>
        public int Version { get; private set; }
        
        public int Length { get { return _sb.Length; } }

        public bool HasSelection { get { return Anchor != Caret; } }

        public int SelectionStart { get { return Math.Min(Anchor, Caret); } }
        public int SelectionEnd { get { return Math.Max(Anchor, Caret); } }

        public string Text
        {
            get
            {
                if (_textStale) { _text = _sb.ToString(); _textStale = false; }
                return _text;
            }
        }

        public string SelectedText
        {
            get { return HasSelection ? _sb.ToString(SelectionStart, SelectionEnd - SelectionStart) : ""; }
        }

        /// <summary>
        /// Edits of the same kind close together share one undo step; 'Other'
        /// edits never do.
        /// </summary>
        private enum EditKind { None, Type, Delete, Other }

        private EditKind _lastKind;
        // 'Text' is rebuilt from the builder only when read after a change.
        private bool _textStale;

        private readonly StringBuilder _sb = new StringBuilder();
        private double _lastEditAt = double.NegativeInfinity;

        /// <summary>
        /// One undo step: the text, the caret and the selection.
        /// </summary>
        private readonly struct Snapshot
        {
            public readonly string Text;
            public readonly int Caret;
            public readonly int Anchor;
            public Snapshot(string text, int caret, int anchor) { Text = text; Caret = caret; Anchor = anchor; }
        }

        private const int MaxUndo = 200;
        private const double UndoGroupTime = 1.0;
        private readonly List<Snapshot> _undo = new List<Snapshot>();
        private readonly List<Snapshot> _redo = new List<Snapshot>();
        private string _text = "";

        public TextBuffer(int maxLength) { MaxLength = maxLength; }

        public void Reset(string text)
        {
            // Cleaned and clipped to 'MaxLength'; the undo history is cleared and the caret goes
            // to the end.
            _sb.Clear().Append(Clean(text ?? "", MaxLength));
            Caret = Anchor = _sb.Length;
            _undo.Clear();
            _redo.Clear();
            _lastKind = EditKind.None;
            Changed();
        }

        public void Insert(string s, double now, bool paste = false)
        {
            s = Clean(s, int.MaxValue);
            // The room counts the selection as already gone, since the insert replaces it.
            int room = MaxLength - (_sb.Length - (SelectionEnd - SelectionStart));
            // Clipped so a surrogate pair is never split at the limit.
            if (s.Length > room) s = TrimToWhole(s, room);
            // Empty input with a selection still goes on, which deletes the selection.
            if (s.Length == 0 && !HasSelection) return;

            // Typing that ends in a blank closes the current undo step.
            bool wsEnd = s.Length > 0 && char.IsWhiteSpace(s[s.Length - 1]);
            // Anything that replaces a selection, and any paste, is its own undo step.
            BeginEdit(HasSelection || paste ? EditKind.Other : EditKind.Type, now);
            DeleteSelectionRaw();
            _sb.Insert(Caret, s);
            Caret = Anchor = Caret + s.Length;
            Changed();
            // Set after 'BeginEdit', so the next keystroke starts a new step: typing "one two "
            // undoes a word at a time.
            if (wsEnd) _lastKind = EditKind.None;
        }

        public void Backspace(bool word, double now)
        {
            if (HasSelection) { DeleteSelection(now); return; }
            if (Caret == 0) return;
            int to = word ? WordLeft(Caret) : StepLeft(Caret);
            BeginEdit(EditKind.Delete, now);
            _sb.Remove(to, Caret - to);
            Caret = Anchor = to;
            Changed();
        }

        public void Delete(bool word, double now)
        {
            if (HasSelection) { DeleteSelection(now); return; }
            if (Caret >= _sb.Length) return;
            int to = word ? WordRight(Caret) : StepRight(Caret);
            BeginEdit(EditKind.Delete, now);
            // The caret stays where it is; the text after it moves in.
            _sb.Remove(Caret, to - Caret);
            Changed();
        }

        public void DeleteSelection(double now)
        {
            if (!HasSelection) return;
            BeginEdit(EditKind.Other, now);
            DeleteSelectionRaw();
            Changed();
        }

        private void DeleteSelectionRaw()
        {
            if (!HasSelection) return;
            int a = SelectionStart;
            _sb.Remove(a, SelectionEnd - a);
            Caret = Anchor = a;
        }

        /// <summary>
        /// The caret's move (clamped to the text, and off any surrogate pair), and
        /// whether the selection is changing with it (Shift).
        /// </summary>
        public void MoveTo(int index, bool extend)
        {
            index = Snap(Math.Clamp(index, 0, _sb.Length));
            Caret = index;
            if (!extend) Anchor = index;
            _lastKind = EditKind.None;
        }

        public void Left(bool word, bool extend)
        {
            if (HasSelection && !extend) { MoveTo(SelectionStart, false); return; }
            MoveTo(word ? WordLeft(Caret) : StepLeft(Caret), extend);
        }

        public void Right(bool word, bool extend)
        {
            if (HasSelection && !extend) { MoveTo(SelectionEnd, false); return; }
            MoveTo(word ? WordRight(Caret) : StepRight(Caret), extend);
        }

        /// <summary>The start of the line at <paramref name="index"/>.</summary>
        public int LineStart(int index)
        {
            for (int i = Math.Min(index, _sb.Length) - 1; i >= 0; i--)
                if (_sb[i] == '\n') return i + 1;
            return 0;
        }

        /// <summary>The end of the line at <paramref name="index"/> (excluding its \n).</summary>
        public int LineEnd(int index)
        {
            for (int i = Math.Max(index, 0); i < _sb.Length; i++)
                if (_sb[i] == '\n') return i;
            return _sb.Length;
        }

        /// <summary>
        /// Double-click: selects the run of word characters or of punctuation at
        /// <paramref name="i"/>, or, on a blank, the run just before it.
        /// </summary>
        public void SelectWordAt(int i)
        {
            i = Snap(Math.Clamp(i, 0, _sb.Length));
            int a = i, b = i;
            if (i < _sb.Length && !char.IsWhiteSpace(_sb[i]))
            {
                bool word = IsWord(_sb[i]);
                while (a > 0 && !char.IsWhiteSpace(_sb[a - 1]) && IsWord(_sb[a - 1]) == word) a--;
                while (b < _sb.Length && !char.IsWhiteSpace(_sb[b]) && IsWord(_sb[b]) == word) b++;
            }
            else if (i > 0 && !char.IsWhiteSpace(_sb[i - 1]))
            {
                bool word = IsWord(_sb[i - 1]);
                while (a > 0 && !char.IsWhiteSpace(_sb[a - 1]) && IsWord(_sb[a - 1]) == word) a--;
            }
            Anchor = a; Caret = b;
            _lastKind = EditKind.None;
        }

        public void SelectAll()
        {
            Anchor = 0; Caret = _sb.Length;
            _lastKind = EditKind.None;
        }

        public bool CanUndo { get { return _undo.Count > 0; } }
        public bool CanRedo { get { return _redo.Count > 0; } }

        public void Undo()
        {
            if (_undo.Count == 0) return;
            _redo.Add(Take());
            Restore(Pop(_undo));
        }

        public void Redo()
        {
            if (_redo.Count == 0) return;
            _undo.Add(Take());
            Restore(Pop(_redo));
        }

        private void BeginEdit(EditKind kind, double now)
        {
            // A snapshot is taken before a new step: a different kind, an 'Other' edit, or a pause
            // of 1 s or more since the last edit.
            if (kind != _lastKind || kind == EditKind.Other || now - _lastEditAt >= UndoGroupTime)
            {
                _undo.Add(Take());
                // Holds at most 200 steps, dropping the oldest.
                if (_undo.Count > MaxUndo) _undo.RemoveAt(0);
            }
            // Any new edit discards what could be redone.
            _redo.Clear();
            _lastKind = kind;
            _lastEditAt = now;
        }

        private Snapshot Take() { return new Snapshot(Text, Caret, Anchor); }

        private static Snapshot Pop(List<Snapshot> list)
        {
            var s = list[list.Count - 1];
            list.RemoveAt(list.Count - 1);
            return s;
        }

        private void Restore(Snapshot s)
        {
            _sb.Clear().Append(s.Text);
            // Clamped, though a snapshot's caret was in range when it was taken.
            Caret = Math.Clamp(s.Caret, 0, _sb.Length);
            Anchor = Math.Clamp(s.Anchor, 0, _sb.Length);
            _lastKind = EditKind.None;
            Changed();
        }

        private void Changed()
        {
            _textStale = true;
            Version++;
        }

        private int StepLeft(int i)
        {
            if (i <= 0) return 0;
            i--;
            // Steps over a whole surrogate pair, so the caret never lands between its halves.
            if (i > 0 && char.IsLowSurrogate(_sb[i]) && char.IsHighSurrogate(_sb[i - 1])) i--;
            return i;
        }

        private int StepRight(int i)
        {
            if (i >= _sb.Length) return _sb.Length;
            i++;
            if (i < _sb.Length && char.IsLowSurrogate(_sb[i]) && char.IsHighSurrogate(_sb[i - 1])) i++;
            return i;
        }

        private static bool IsWord(char c)
        {
            // A surrogate half counts as a word character, so characters outside the BMP join the
            // word next to them.
            return char.IsLetterOrDigit(c) || c == '_' || char.IsSurrogate(c);
        }

        /// <summary>
        /// Steps back over the blanks within the line, then over a newline, or
        /// over one run of word characters or of punctuation.
        /// </summary>
        private int WordLeft(int i)
        {
            while (i > 0 && char.IsWhiteSpace(_sb[i - 1]) && _sb[i - 1] != '\n') i--;
            // The caret lands before the newline, so a word move crosses one line break at a time.
            if (i > 0 && _sb[i - 1] == '\n') return i - 1;
            if (i == 0) return 0;
            bool word = IsWord(_sb[i - 1]);
            while (i > 0 && !char.IsWhiteSpace(_sb[i - 1]) && IsWord(_sb[i - 1]) == word) i--;
            return i;
        }

        /// <summary>
        /// Steps over a newline, or over one run of word characters or of
        /// punctuation and the blanks after it within the line.
        /// </summary>
        private int WordRight(int i)
        {
            int n = _sb.Length;
            if (i < n && _sb[i] == '\n') return i + 1;
            if (i < n && !char.IsWhiteSpace(_sb[i]))
            {
                bool word = IsWord(_sb[i]);
                while (i < n && !char.IsWhiteSpace(_sb[i]) && IsWord(_sb[i]) == word) i++;
            }
            while (i < n && char.IsWhiteSpace(_sb[i]) && _sb[i] != '\n') i++;
            return i;
        }

        private int Snap(int i)
        {
            // An index between a surrogate pair's halves moves back to before the pair.
            if (i > 0 && i < _sb.Length && char.IsLowSurrogate(_sb[i]) && char.IsHighSurrogate(_sb[i - 1])) return i - 1;
            return i;
        }

        /// <summary>
        /// Cleans incoming text: newlines kept, \r\n and \r turned into \n, a tab as
        /// four spaces, the rest of the C0 and C1 control codes dropped - and no
        /// more than <paramref name="max"/> characters.
        /// </summary>
        internal static string Clean(string s, int max)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new StringBuilder(s.Length);
            // Collects up to one character past 'max', so 'TrimToWhole' can see whether a pair is
            // cut.
            for (int i = 0; i < s.Length && sb.Length <= max; i++)
            {
                char c = s[i];
                if (c == '\r') { sb.Append('\n'); if (i + 1 < s.Length && s[i + 1] == '\n') i++; }
                else if (c == '\n') sb.Append('\n');
                else if (c == '\t') sb.Append("    ");
                else if (c >= ' ' && c != 127 && (c < 128 || c >= 160)) sb.Append(c);
            }
            return TrimToWhole(sb.ToString(), max);
        }

        private static string TrimToWhole(string s, int max)
        {
            if (max <= 0) return "";
            if (s.Length <= max) return s;
            // The cut would fall inside a surrogate pair, so the high half goes too: max 5 over
            // "abcd" plus a pair gives "abcd".
            if (char.IsHighSurrogate(s[max - 1])) max--;
            return s.Substring(0, max);
        }
    }
}
