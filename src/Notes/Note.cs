using System;
using System.Text.Json.Serialization;

namespace BluePrinceNotes.Notes
{
    public sealed class Note
    {
        /// <summary>
        /// Each new note gets a 32-character hex id with no dashes.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string Text { get; set; } = "";
        public DateTime Created { get; set; }
        public DateTime Edited { get; set; }
        public NoteContext Context { get; set; } = new NoteContext();

        /// <summary>
        /// The first line of the text that isn't blank, trimmed; empty if there is
        /// none.
        /// </summary>
        [JsonIgnore]
        public string Title
        {
            get
            {
                string s = Text ?? "";
                // Lines split on '\n' only; 'TextBuffer.Clean' turns \r into \n.
                for (int start = 0; start < s.Length;)
                {
                    int end = s.IndexOf('\n', start);
                    if (end < 0) end = s.Length;
                    string line = s.Substring(start, end - start).Trim();
                    // Trimmed, so "  \n  Key  \n" gives "Key".
                    if (line.Length > 0) return line;
                    start = end + 1;
                }
                return "";
            }
        }

        /// The text is empty or only whitespace.
        [JsonIgnore] public bool IsBlank { get { return string.IsNullOrWhiteSpace(Text); } }
    }
}
