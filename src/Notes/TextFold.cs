/*
 * Maps a string character by character into a lower-case, mostly ASCII form; each input character
 * gives one output character, except ß, ẞ, Æ, æ, Œ and œ, which give two.
 */
using System.Text;

namespace BluePrinceNotes.Notes
{
    // Lower-cases text and folds the common Latin accents and ligatures to plain
    // ASCII letters; other characters are only lower-cased.
    internal static class TextFold
    {
        private const string From = "ÀÁÂÃÄÅàáâãäåÇçÈÉÊËèéêëÌÍÎÏìíîïÐðÑñÒÓÔÕÖØòóôõöøÙÚÛÜùúûüÝýÿŸ";
        private const string To   = "aaaaaaaaaaaacceeeeeeeeiiiiiiiiddnnoooooooooooouuuuuuuuyyyy";

        public static string Fold(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new StringBuilder(s.Length);
            foreach (char c in s)
            {
                if (c < 0x80) sb.Append(c >= 'A' && c <= 'Z' ? (char)(c + 32) : c);
                else if (c == 'ß' || c == 'ẞ') sb.Append("ss");
                else if (c == 'Æ' || c == 'æ') sb.Append("ae");
                else if (c == 'Œ' || c == 'œ') sb.Append("oe");
                else
                {
                    // From and To line up by position, so the index found picks the plain letter:
                    // É, at index 15, gives e.
                    int i = From.IndexOf(c);
                    sb.Append(i >= 0 ? To[i] : char.ToLowerInvariant(c));
                }
            }
            return sb.ToString();
        }
    }
}
