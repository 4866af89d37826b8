// Stand-in for the text library (TextMeshPro, under the interop's Il2CppTMPro namespace). Fonts
// carry a face and have every character; a text is laid out as a monospaced face: each character
// advances a fixed share of the font size, lines break at '\n' and, with wrapping on, at the last
// blank before the rect's width is passed. Positions are in the text rect's own space: x from the
// rect's left edge, y from its top edge, downward negative.
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.TextCore;
using UnityEngine.UI;

namespace Il2CppTMPro
{
    public enum TextWrappingModes { NoWrap, Normal, PreserveWhitespace, PreserveWhitespaceNoWrap }
    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate }
    public enum TextAlignmentOptions { TopLeft, Top, TopRight, Left, Center, Right, BottomLeft, Bottom, BottomRight }

    public sealed class TMP_FontAsset : UnityEngine.Object
    {
        public FaceInfo faceInfo { get; set; }
        public bool HasCharacter(char character, bool searchFallbacks, bool tryAddCharacter) => true;
    }

    public static class TMP_Settings
    {
        public static TMP_FontAsset defaultFontAsset => null;
    }

    public struct TMP_CharacterInfo
    {
        public char character;
        public int index;
        public int lineNumber;
        public float origin;
        public float xAdvance;
    }

    public struct TMP_LineInfo
    {
        public int firstCharacterIndex;
        public int lastCharacterIndex;
        public float ascender;
        public float descender;
        public float baseline;
    }

    public sealed class TMP_TextInfo
    {
        public int characterCount;
        public int lineCount;
        public Il2CppStructArray<TMP_CharacterInfo> characterInfo;
        public Il2CppStructArray<TMP_LineInfo> lineInfo;
    }

    public class TMP_Text : Graphic
    {
        // Each character's advance, as a share of the font size.
        internal const float Advance = 0.5f;

        private string _text = "";
        private TMP_TextInfo _info;
        private string _laidFor;

        public string text { get => _text; set => _text = value ?? ""; }
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public bool richText { get; set; }
        public bool parseCtrlCharacters { get; set; }
        public TextWrappingModes textWrappingMode { get; set; }
        public TextOverflowModes overflowMode { get; set; }
        public TextAlignmentOptions alignment { get; set; }
        public float lineSpacing { get; set; }
        public float paragraphSpacing { get; set; }

        // Everything the layout depends on; a change lays the text out again on the next read.
        private string LayoutKey
        {
            get
            {
                Rect r = rectTransform.rect;
                return $"{_text}|{fontSize}|{r.xMin}|{r.yMax}|{r.width}|{textWrappingMode}";
            }
        }

        public TMP_TextInfo textInfo
        {
            get
            {
                if (LayoutKey != _laidFor) ForceMeshUpdate(false, false);
                return _info;
            }
        }

        public void ForceMeshUpdate(bool ignoreActiveState, bool forceTextReparsing)
        {
            Rect r = rectTransform.rect;
            _laidFor = LayoutKey;
            _info = Lay(_text, textWrappingMode == TextWrappingModes.NoWrap ? float.PositiveInfinity : r.width, r.xMin, r.yMax);
        }

        public Vector2 GetPreferredValues(string s) => GetPreferredValues(s, float.PositiveInfinity, 0f);

        public Vector2 GetPreferredValues(string s, float width, float height)
        {
            bool wrap = textWrappingMode != TextWrappingModes.NoWrap && width > 0f;
            TMP_TextInfo info = Lay(s ?? "", wrap ? width : float.PositiveInfinity, 0f, 0f);
            float w = 0f;
            for (int i = 0; i < info.characterCount; i++)
                if (info.characterInfo[i].character != '\n') w = Math.Max(w, info.characterInfo[i].xAdvance);
            return new Vector2(w, Math.Max(1, info.lineCount) * LineHeight);
        }

        private FaceInfo Face => font != null ? font.faceInfo : new FaceInfo { pointSize = 100, ascentLine = 80, descentLine = -20, lineHeight = 120 };
        private float Scale => fontSize / Math.Max(1f, Face.pointSize);
        internal float LineHeight => Face.lineHeight * Scale;

        private TMP_TextInfo Lay(string s, float width, float left, float top)
        {
            float adv = Advance * fontSize, asc = Face.ascentLine * Scale, desc = Face.descentLine * Scale;
            var chars = new TMP_CharacterInfo[s.Length];
            var lines = new List<TMP_LineInfo>();
            int line = 0, start = 0, col = 0;
            for (int i = 0; i < s.Length; i++)
            {
                // Past the width: break after the last blank of the line, or here when the word
                // alone fills the whole line.
                if (s[i] != '\n' && s[i] != ' ' && (col + 1) * adv > width && col > 0)
                {
                    int blank = s.LastIndexOf(' ', i - 1, i - start);
                    int next = blank >= start ? blank + 1 : i;
                    EndLine(next - 1);
                    for (int k = next; k < i; k++) Place(k);
                }
                Place(i);
                if (s[i] == '\n') EndLine(i);
            }
            if (start < s.Length) EndLine(s.Length - 1);

            void Place(int i)
            {
                chars[i] = new TMP_CharacterInfo
                {
                    character = s[i], index = i, lineNumber = line,
                    origin = left + col * adv, xAdvance = left + (s[i] == '\n' ? col : col + 1) * adv,
                };
                col++;
            }

            void EndLine(int last)
            {
                float baseline = top - asc - line * LineHeight;
                lines.Add(new TMP_LineInfo
                {
                    firstCharacterIndex = start, lastCharacterIndex = last,
                    baseline = baseline, ascender = baseline + asc, descender = baseline + desc,
                });
                line++; start = last + 1; col = 0;
            }

            return new TMP_TextInfo
            {
                characterCount = s.Length, lineCount = lines.Count,
                characterInfo = new Il2CppStructArray<TMP_CharacterInfo>(chars),
                lineInfo = new Il2CppStructArray<TMP_LineInfo>(lines.ToArray()),
            };
        }
    }

    public sealed class TextMeshProUGUI : TMP_Text { }
}
