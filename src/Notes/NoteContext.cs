/*
 * Holds the context values stored with each note in notes.json; Area and Room default to empty
 * strings, DayStartClock to -1.
 */
namespace BluePrinceNotes.Notes
{
    public sealed class NoteContext
    {
        public string Area { get; set; } = "";
        public string Room { get; set; } = "";
        public int Day { get; set; }
        public int Rank { get; set; }
        public int Tile { get; set; }
        public int SaveSlot { get; set; }
        public int Seed { get; set; }

        public double DayStartClock { get; set; } = -1.0;
    }
}
