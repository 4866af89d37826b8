using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Il2CppTMPro;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.TextCore;
using UnityEngine.UI;
using static BluePrinceNotes.Core;

namespace BluePrinceNotes.UI
{
    // The notepad window: a page of ruled paper over a dimmed screen, showing
    // either the list of notes or the note being edited.
    //
    // A Canvas set to ScreenSpaceOverlay draws it over the finished game frame,
    // laid out in device pixels (`s` per body point) so the text and the
    // rulings stay on whole pixels. Every text is a TextMeshPro component in
    // the game's own font; the paper is a texture drawn on a worker thread,
    // and the highlighter marks are sliced Images.
    internal sealed partial class NotepadView
    {
        private const string RootName = "BluePrinceNotes Notepad";

        // The game's own monospaced face, used when the configured one is missing.
        private const string FallbackFont = "TypeNeat SDF";

        // The most list rows ever drawn.
        private const int MaxRows = 20;

        // The paper's fixed seed, so it looks the same every time.
        private const int PaperSeed = 1912;

        // The highlighter stroke's texture size.
        private const int HilightW = 256, HilightH = 64;

        // The ink colours.
        private static readonly Color Ink = new Color(0.075f, 0.065f, 0.07f, 1f);   // #131112
        private static readonly Color Red = new Color(0.396f, 0.000f, 0.060f, 1f);  // #65000f
        private static readonly Color CaretColor = new Color(0.70f, 0.08f, 0.12f, 1f);

        private static readonly Color Pencil = new Color(0.142f, 0.119f, 0.119f, 0.78f); // #241e1e

        // The page's colour while the paper texture is not ready.
        private static readonly Color PaperFlat = new Color(0.957f, 0.933f, 0.859f, 1f); // #f4eedb

        private static readonly Color DimColor = new Color(0f, 0f, 0f, 0.50f);

        private GameObject _root;
        private RectTransform _panel;
        private RectTransform _listArea;  // the recent notes
        private RectTransform _viewport;  // whatever is being edited, clipped
        private RectTransform _selLayer;
        private RawImage _paper;
        private RawImage _pointer;
        private TextMeshProUGUI _header, _hint, _search, _empty, _body, _marker, _probe;
        private Image _caret;
        private Image _rowMark;   // the highlighter behind the selected row
        private Image _strike;    // struck through the selected row while it is being deleted
        private string _builtFor;
        private float _nextTry;

        private readonly List<Image> _selection = new List<Image>();
        private readonly List<Row> _rows = new List<Row>();

        // The geometry, in device pixels.
        private float _s;       // device pixels per font px
        private float _A;        // ascent: a line's top to its baseline
        private float _L;        // baseline-to-baseline distance
        private float _em;      // a full line's height, descenders and all, as a multiple of s
        private int _W, _H;         // page size
        private int _B;         // the paper's bleed past the page
        private int _n;         // how many ruled lines the page holds
        private float _T;        // the ruled window's top edge
        private float _M;       // left margin, where the row marker goes

        // The text's left and right edges.
        private float _X0, _X1;      // left and right text insets, page-local
        private string _geomKey;

        // The paper, drawn once per geometry on a worker thread and shared by
        // every instance, as is the highlighter stroke.
        private static Texture2D _paperTex;
        private static Texture2D _markTex;
        private static Sprite _markSprite;
        private static string _paperKey;
        private static Task<(byte[] px, int w, int h, string key)> _paperTask;
        private static bool _paperFailed;

        private bool _followCaret = true;

        // ---- the list ----------------------------------------------------
        private int _listTop;     // the row at the top of the window
        private int _listFirst;   // first line a row occupies
        private int _listFit;     // how many rows the ruled lines allow
        private int _listCount;   // how many rows there are at all
        private string _listMarkKey;
        private float _titleWidth;

        // ---- the body text -----------------------------------------------
        private int _charCount, _lines;          // laid characters and lines
        private float _left, _right;       // the body rect's x edges, body-local
        private float _lineH;
        private float _asc0, _desc0;   // an empty text's line

        private float _scroll;           // the text's Y offset
        private float _bodyX;            // the text's anchored X, which is fixed

        // A wheel notch is one ruled line, and the wheel's remainder between
        // ticks is kept apart from the scroll itself. A trackpad turns the
        // wheel a fraction at a time.
        private float _wheelRest;

        // The laid text and its layout, copied out of the body's text info.
        private string _laidText = "";
        private float[] _origin = new float[256];
        private float[] _advance = new float[256];
        private int[] _lineOf = new int[256];
        private int[] _index = new int[256];
        private char[] _char = new char[256];
        private int[] _kAt = new int[257];
        private int[] _lFirst = new int[32];
        private int[] _lLast = new int[32];
        private float[] _lAsc = new float[32];
        private float[] _lDesc = new float[32];

        // ---- reading the laid-out text on the device ---------------------

        // Offsets of each field inside a TMP_CharacterInfo, with the object
        // header subtracted off.
        private static int _oOrigin, _oAdvance, _oLine, _oIndex, _oChar;

        private static int _ciStride = -1;

        // The text and geometry the body was last laid out for.
        private string _layoutKey;

        // Where the mouse was when the notepad opened. The pointer is drawn
        // only once it has moved away from that spot, so the arrow is not
        // sitting there while the menu is being navigated by keyboard.
        private Vector2 _mouseAtOpen;
        private bool _mouseMoved;
        public bool Visible => _root != null && _root.activeSelf;

        private float Baseline(int line) => _T + _A + line * _L;

        public bool Begin(string fontName, float fontScale)
        {
            // Rebuild when the objects are gone or a different font was asked for.
            if (_body == null || _header == null || _body.font == null
                || _builtFor != fontName)
            {
                // Any rebuild starts from nothing, so objects from a font that is no longer wanted
                // never linger beside the new ones.
                Destroy();
                // After a failed build, a new attempt is made at most once a second, so a missing
                // font does not rebuild the whole canvas every frame.
                if (Time.unscaledTime < _nextTry) return false;
                _nextTry = Time.unscaledTime + 1f;
                if (!TryCreate(fontName)) return false;
            }

            if (!_root.activeSelf) _root.SetActive(true);
            Layout(fontScale);
            UpdatePaper();
            return true;
        }

        public void Hide()
        {
            if (_root != null && _root.activeSelf) _root.SetActive(false);
        }

        public void Destroy()
        {
            if (_root != null) UnityEngine.Object.Destroy(_root);
            _root = null; _panel = _listArea = _viewport = _selLayer = null;
            _paper = _pointer = null;
            _header = _hint = _search = _empty = _body = _marker = _probe = null;
            _caret = _rowMark = _strike = null;
            _selection.Clear(); _rows.Clear();
            _builtFor = null;
            _geomKey = null;
            _layoutKey = null;
            _shown.Clear();
        }

        /// <summary>
        /// Rounds to the nearest even number so the page's half-width is a whole pixel. For
        /// example, 1003 gives 1004, and 998.6 gives 998.
        /// </summary>
        static int Even(float v) => Mathf.RoundToInt(v / 2f) * 2;

        private void Layout(float fontScale)
        {
            int screenW = Screen.width, screenH = Screen.height;

            // s comes straight from the window size, so a resize has to
            // re-layout; the paper texture still only redraws when the
            // geometry hash changes.
            string geomKey = $"{screenW}x{screenH}:{fontScale}:{_body.font.name}";
            if (geomKey == _geomKey) return;
            _geomKey = geomKey;

            // A share of the screen height, never below 12 px.
            float s = Mathf.Max(12f, screenH * Mathf.Clamp(fontScale, 0.01f, 0.10f));   // device px per body point
            _s = s;

            // The face's ascent and line height, scaled to the body size.
            FaceInfo face = _body.font.faceInfo;
            // Taken as at least 1, so a face reporting a zero point size cannot divide by zero.
            float scale = Mathf.Max(1f, face.pointSize);
            // The face's metrics are in its own point units, so they are scaled to s. An ascent of
            // 80 on a 100-point face at s = 32.4 gives _A = 25.92.
            _A = face.ascentLine / scale * s;
            _L = face.lineHeight / scale * s;

            // What one full line occupies, ascender to descender, never less
            // than 1.2 em.
            _em = Mathf.Max(1.2f, (face.ascentLine - face.descentLine) / scale) + 0.05f;
            // This has to run after _A and _L take the face's values and before anything below
            // uses them, because it may replace both.
            MeasureLines();
            // The page takes most of the screen's width and 72% of its height;
            // the ruled lines are whatever fits under the header band, at
            // least four.
            _W = Even(Mathf.Min((screenW - 40), Mathf.Max(0.55f * screenW, 24 * s)));
            _T = 2.3f * s;
            // The number of ruled lines is floored, with a small epsilon so an exact fit is not
            // lost to rounding. At 1080 px, s = 32.4 and _L = 40: (777.6 − 74.52 − 48.6) / 40 =
            // 16.36, so 16 lines.
            _n = Mathf.Max(4, Mathf.FloorToInt((0.72f * screenH - _T - 1.5f * s) / _L + 0.001f));
            // The page height is derived from the whole number of lines, so the last ruling sits a
            // fixed 1.5 s above the bottom edge.
            _H = Even(_T + _n * _L + 1.5f * s);
            _B = Mathf.RoundToInt(0.75f * s);

            _M = 2.4f * s;          // left margin
            _X0 = _M + 0.5f * s;
            _X1 = _W - 0.9f * s;

            // an odd leftover is split with a half pixel so the page stays on whole pixels
            _panel.sizeDelta = new Vector2(_W, _H);
            // The panel is centred. When the screen and page sizes differ by an odd amount, a
            // half-pixel shift puts the page's edges back on whole pixels.
            _panel.anchoredPosition = new Vector2((screenW - _W) % 2 != 0 ? 0.5f : 0f, (screenH - _H) % 2 != 0 ? 0.5f : 0f);

            RectTransform pr = _paper.rectTransform;
            pr.anchorMin = Vector2.zero; pr.anchorMax = Vector2.one;

            _header.fontSize = 0.95f * s;
            PlaceText(_header, _X0, _X1, Baseline(-1) - 0.08f * s, 0.95f);
            _hint.fontSize = 0.6f * s;
            PlaceText(_hint, _X0, _X1, _H - 0.55f * s, 0.6f);

            // The ruled lines the recent notes sit between, and the area
            // that clips a note that is being edited.
            PlaceTL(_listArea, _X0, _T, _X1 - _X0, _n * _L);
            // The viewport is 0.3 s wider on each side than the text, so the selection marks,
            // which overhang the text, are not clipped.
            PlaceTL(_viewport, _X0 - 0.3f * s, _T, _X1 - _X0 + 0.6f * s, _n * _L);

            RectTransform bt = _body.rectTransform;
            bt.anchorMin = bt.anchorMax = new Vector2(0f, 1f);
            bt.pivot = new Vector2(0.5f, 1f);
            bt.sizeDelta = new Vector2(_X1 - _X0, _n * _L);
            // The body's pivot is its top centre inside the viewport, so its X is the viewport's
            // 0.3 s inset plus half the text width.
            _bodyX = 0.3f * s + (_X1 - _X0) / 2f;
            bt.anchoredPosition = new Vector2(_bodyX, _scroll);

            // The selection layer copies the body's anchors, size and position, so marks placed in
            // body coordinates line up with the glyphs. ClampScroll keeps the two in step.
            _selLayer.anchorMin = _selLayer.anchorMax = bt.anchorMin;
            _selLayer.pivot = bt.pivot;
            _selLayer.sizeDelta = bt.sizeDelta;
            _selLayer.anchoredPosition = bt.anchoredPosition;

            _body.fontSize = s;

            // The search line and every row title share one size, so one line height serves the
            // heading above and each row below it.
            _search.fontSize = s;
            _empty.fontSize = 0.8f * s;
            _marker.fontSize = s;

            foreach (Row r in _rows)
            {
                r.Title.fontSize = s;
                r.Meta.fontSize = 0.6f * s;
            }

            _caret.rectTransform.sizeDelta = new Vector2(Mathf.Max(2f, 0.08f * s), 1.14f * s);
            _strike.rectTransform.sizeDelta = new Vector2(0f, Mathf.Max(2f, 0.07f * s));

            // The highlighter sprite's 64 px height spans a mark 1.22 lines tall.
            _rowMark.pixelsPerUnitMultiplier = HilightH / (1.22f * s);
            for (int i = 0; i < _selection.Count; i++) _selection[i].pixelsPerUnitMultiplier = HilightH / (1.22f * s);

            // A new geometry invalidates the cached body layout and title width.
            _layoutKey = null;
            _listMarkKey = null;
        }

        // Measures the real first baseline and line pitch from a two-line
        // sample at the body size; where a reading is within half a pixel of
        // the face's own metrics, or missing, the face's values stand.
        private void MeasureLines()
        {
            try
            {
                _probe.fontSize = _s;
                _probe.rectTransform.sizeDelta = new Vector2(10 * _s, 4 * _L);
                _probe.text = "Ag\nAg";
                _probe.ForceMeshUpdate(false, false);
                TMP_TextInfo info = _probe.textInfo;
                // With fewer than two laid lines there is no pitch to read, so the face's values
                // stand.
                if (info.lineCount < 2) return;
                var lines = info.lineInfo;
                // TMP baselines are negative, measured down from the text's top, so the first
                // baseline's negation is the real ascent.
                float asc = -lines[0].baseline;
                float step = lines[0].baseline - lines[1].baseline;
                // Readings within half a pixel of the face's values are ignored, so a rounding
                // difference does not shift the rulings.
                if (asc > 0f && Mathf.Abs(asc - _A) > 0.5f) _A = asc;
                if (step > 0f && Mathf.Abs(step - _L) > 0.5f) _L = step;
            }
            catch (Exception e) { Log.Warning("[Notepad] measuring the font: " + e.Message); }
        }

        // ============================================================
        // UI placement: page-local device-pixel boxes anchored top-left.

        // A box anchored and pivoted at its parent's top-left corner, with y
        // measured downward.
        private static void PlaceTL(RectTransform rt, float x, float y, float w, float h)
        {
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = new Vector2(x, -y);
            rt.sizeDelta = new Vector2(w, h);
        }

        // One line of text at `size` times the body size, its box one line
        // tall, sitting on `baseline`.
        private void PlaceText(TextMeshProUGUI t, float x0, float x1, float baseline, float size)
        {
            float top = baseline - size * _A;
            float h = size * _em;
            PlaceTL(t.rectTransform, x0, top, x1 - x0, h * _s);
        }

        // ============================================================
        // The paper: drawn once per geometry on a worker thread, uploaded on
        // the main thread and shown on the RawImage, which bleeds past the
        // page by the border. Until it is ready, or if drawing it failed, the
        // page is a flat cream colour.
        // ============================================================
        private void UpdatePaper()
        {
            // The two red rulings sit just below the header's baseline and
            // the first text line's.
            var g = new NotebookPaper.Geometry
            {
                PageW = _W, PageH = _H, Border = _B, S = _s,
                MarginX = _M,
                HeaderRuleY = Baseline(-1) + 0.035f * _s,
                FirstRuleY = Baseline(0) + 0.035f * _s,
                RuleStep = _L, RuleCount = _n,
                Seed = PaperSeed,
            };
            // The key holds every input the drawing depends on, so equal keys mean the same
            // pixels. The seed is a constant and is left out.
            string key = $"{g.PageW}x{g.PageH}:{g.Border}:{g.S}:{g.HeaderRuleY}:{g.FirstRuleY}:{g.RuleStep}:{g.RuleCount}";

            // Complete the pending worker before starting another, so a
            // geometry change (screen resize) re-draws exactly once.
            if (_paperTask != null && _paperTask.IsCompleted)
            {
                var task = _paperTask; _paperTask = null;
                // A failure is logged once and stops all later attempts. The page then stays flat
                // cream.
                if (task.IsFaulted)
                {
                    if (!_paperFailed) Log.Warning("[Notepad] drawing the paper failed: " + task.Exception?.GetBaseException().Message);
                    _paperFailed = true;
                }
                else if (task.Result.key == key) Upload(task.Result.px, task.Result.w, task.Result.h, key);
                // A finished task for a stale geometry is simply dropped.
            }

            if (_paperKey != key && _paperTask == null && !_paperFailed)
            {
                var geom = g;
                // The geometry is copied to a local, so the lambda captures a snapshot and not the
                // mutable field.
                _paperTask = Task.Run(() => (px: NotebookPaper.Build(geom, out int w, out int h), w, h, key));
            }

            bool ready = _paperKey == key && _paperTex != null;
            if (ready && _paper.texture == null) _paper.texture = _paperTex;
            if (!ready && _paper.texture != null) _paper.texture = null;
            _paper.color = ready ? Color.white : PaperFlat;
            // The paper bleeds _B past the page only when the texture is shown. The flat colour
            // fits the page exactly.
            float inset = ready ? _B : 0f;
            RectTransform pr = _paper.rectTransform;
            // The offsets are written only when they change, so the layout is not dirtied every
            // frame.
            if (pr.offsetMax.x != inset || pr.offsetMax.y != inset)
            {
                pr.offsetMin = new Vector2(-inset, -inset);
                pr.offsetMax = new Vector2(inset, inset);
            }
        }

        private static void Upload(byte[] px, int w, int h, string key)
        {
            try
            {
                var tex = new Texture2D(w, h, TextureFormat.RGBA32, mipChain: false);
                tex.LoadRawTextureData(px);
                // makeNoLongerReadable frees the CPU copy once the pixels are on the GPU.
                tex.Apply(updateMipmaps: false, makeNoLongerReadable: true);
                tex.filterMode = FilterMode.Bilinear;
                tex.wrapMode = TextureWrapMode.Clamp;
                // HideAndDontSave keeps the shared texture alive across scene loads, since it is
                // owned by the static fields and not by a scene.
                tex.hideFlags = HideFlags.HideAndDontSave;
                // The previous geometry's texture is destroyed only after the new one uploads, so
                // the page never shows a destroyed texture.
                if (_paperTex != null) UnityEngine.Object.Destroy(_paperTex);
                _paperTex = tex;
                _paperKey = key;
            }
            catch (Exception e)
            {
                _paperFailed = true;
                Log.Warning("[Notepad] uploading the paper failed: " + e.Message);
            }
        }

        // ============================================================
        // The highlighter marks behind the selected row and the selected text.

        private static Sprite Highlighter()
        {
            // One sprite serves every mark in every instance. It is built on first use, on the
            // main thread.
            if (_markSprite != null) return _markSprite;

            // One soft-edged stroke, drawn once and shared; its 32 px ends are
            // the slice borders, so a mark stretches without stretching them.
            var tex = new Texture2D(HilightW, HilightH, TextureFormat.RGBA32, mipChain: false);
            tex.LoadRawTextureData(NotebookPaper.BuildHighlighter(HilightW, HilightH, PaperSeed));
            tex.Apply(updateMipmaps: false, makeNoLongerReadable: true);
            tex.filterMode = FilterMode.Bilinear;
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.hideFlags = HideFlags.HideAndDontSave;
            _markTex = tex;

            _markSprite = Sprite.Create(tex, new Rect(0, 0, HilightW, HilightH), new Vector2(0.5f, 0.5f),
                                        100f, 0u, SpriteMeshType.FullRect, new Vector4(32f, 0f, 32f, 0f));
            _markSprite.hideFlags = HideFlags.HideAndDontSave;
            return _markSprite;
        }

        private Image MakeMark(GameObject parent, string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            var img = go.AddComponent<Image>();
            img.sprite = Highlighter();
            img.type = Image.Type.Sliced;
            img.color = Color.white;
            img.raycastTarget = false;
            // Before the first Layout, _s is 0. The multiplier is then left alone and set by
            // Layout later.
            if (_s > 0) img.pixelsPerUnitMultiplier = HilightH / (1.22f * _s);
            return img;
        }


        // ============================================================
        // The list: one header line, then each row's title with its age
        // written beneath it.

        public void ShowList(string header, string hint, string search,
                             IReadOnlyList<ListRow> rows, int selected, string empty)
        {
            _viewport.gameObject.SetActive(false);
            _listArea.gameObject.SetActive(true);

            Set(_header, header);
            Set(_hint, hint);

            bool searching = !string.IsNullOrEmpty(search);
            if (_search.gameObject.activeSelf != searching) _search.gameObject.SetActive(searching);
            int consumed = searching ? 1 : 0;
            if (searching)
            {
                Set(_search, search);
                PlaceText(_search, 0f, _X1 - _X0, _A, 1f);
            }

            // Two lines to a note: the title, and its age below it.
            int fit = Mathf.Clamp((_n - consumed) / 2, 1, MaxRows);
            int total = rows != null ? rows.Count : 0;
            _listFirst = consumed; _listFit = fit; _listCount = total;

            // Keep the selected row on screen.
            if (selected >= 0 && selected < _listTop) _listTop = selected;
            if (selected >= _listTop + fit) _listTop = selected - fit + 1;
            _listTop = Mathf.Clamp(_listTop, 0, Mathf.Max(0, total - fit));

            bool marked = false, struck = false;
            for (int i = 0; i < _rows.Count; i++)
            {
                Row r = _rows[i];
                int idx = _listTop + i;
                // Only pooled rows inside the window and backed by an entry are shown; the rest
                // are hidden.
                bool on = i < fit && idx < total;
                if (r.Title.gameObject.activeSelf != on)
                {
                    r.Title.gameObject.SetActive(on);
                    r.Meta.gameObject.SetActive(on);
                }
                if (!on) continue;

                // The title sits on its line and the age on the next. Line and baseline are
                // list-local, measured from the list area's top.
                int line = consumed + 2 * i;            // title; the age below it
                float title = _A + line * _L;           // baseline on that ruling
                PlaceText(r.Title, 0f, _X1 - _X0, title, 1f);
                // The age's baseline is 0.98 s under the title's, at 0.6 size, so it fits above
                // the next ruling.
                PlaceText(r.Meta, 0f, _X1 - _X0, title + 0.98f * _s, 0.6f);
                Set(r.Title, rows[idx].Title);
                Set(r.Meta, rows[idx].Meta);

                if (idx != selected) continue;

                // The highlighter behind the selected title, the marker in
                // the margin, and a strike through it while it is being deleted.
                float width = TitleWidth(r.Title, rows[idx].Title, idx, selected);
                PlaceTL(_rowMark.rectTransform, -0.22f * _s, title - 0.92f * _s,
                        width + 0.50f * _s, 1.22f * _s);
                marked = true;
                // The list area starts at _T, so the marker, which sits on the page, adds _T to
                // the list-local baseline.
                PlaceTextRight(_marker, _M - 0.28f * _s, _T + title);

                if (rows[idx].Deleting)
                {
                    PlaceTL(_strike.rectTransform, 0f, title - 0.30f * _s, width,
                            _strike.rectTransform.sizeDelta.y);
                    struck = true;
                }
            }

            if (_rowMark.gameObject.activeSelf != marked) _rowMark.gameObject.SetActive(marked);
            if (_marker.gameObject.activeSelf != marked) _marker.gameObject.SetActive(marked);
            if (_strike.gameObject.activeSelf != struck) _strike.gameObject.SetActive(struck);

            if (_empty.gameObject.activeSelf != (total == 0)) _empty.gameObject.SetActive(total == 0);
            if (total == 0)
            {
                Set(_empty, empty);
                // Without notes, the empty message is centred near the middle ruled line, raised
                // by 0.8 of an ascent.
                float mid = _A + (_n / 2) * _L - 0.8f * _A;
                PlaceTL(_empty.rectTransform, 0f, mid, _X1 - _X0, 2 * _L);
            }
        }

        // The selected title's width, measured once per title, selection and
        // size, clamped to the text area.
        private float TitleWidth(TextMeshProUGUI t, string text, int index, int selected)
        {
            string key = $"{selected}:{text}:{_s}";
            if (key != _listMarkKey)
            {
                _listMarkKey = key;
                // Clamped to the text area, so a long, ellipsised title's mark and strike stop at
                // the right inset.
                _titleWidth = Mathf.Min(t.GetPreferredValues(text ?? "").x, _X1 - _X0);
            }
            return _titleWidth;
        }

        // A short text ending at `x`, two body sizes wide, sitting on `baseline`.
        private void PlaceTextRight(TextMeshProUGUI t, float x, float baseline)
        {
            float top = baseline - _A;
            PlaceTL(t.rectTransform, x - 2f * _s, top, 2f * _s, _em * _s);
        }

        public void ShowEditor(string header, string hint, string text, int caret, int anchor, bool caretOn, string composing)
        {
            _listArea.gameObject.SetActive(false);
            _viewport.gameObject.SetActive(true);
            if (_marker.gameObject.activeSelf) _marker.gameObject.SetActive(false);

            Set(_header, header);
            Set(_hint, hint);

            // -----------------------------------------------------------
            // The composing text is laid out as part of the body, at the
            // caret. The stored note is untouched until it is committed.

            text ??= "";
            // The caret and anchor are clamped first, so a stale index from a longer text cannot
            // break the Substring below.
            caret = Math.Clamp(caret, 0, text.Length);
            anchor = Math.Clamp(anchor, 0, text.Length);

            if (!string.IsNullOrEmpty(composing))
            {
                // The uncommitted input is spliced in at the caret for display only. The caret
                // moves past it and any selection collapses.
                text = text.Substring(0, caret) + composing + text.Substring(caret);
                caret += composing.Length;
                anchor = caret;
            }

            // -----------------------------------------------------------
            // Everything below reads the copied layout, which is only
            // redone when the text or the geometry changed.

            Relayout(text);

            (float caretX, int caretLine) = Pos(caret);
            // A caret at the far right edge is pulled in by its own width, so it stays inside the
            // clip.
            caretX = Mathf.Min(caretX, _right - _caret.rectTransform.sizeDelta.x);
            float caretBase = LineBase(caretLine);

            _caret.enabled = caretOn;
            _caret.rectTransform.anchoredPosition =
                new Vector2(caretX - _caret.rectTransform.sizeDelta.x / 2f, caretBase - 0.22f * _s);

            DrawSelection(Math.Min(caret, anchor), Math.Max(caret, anchor));

            // Unless the wheel took over, scroll just enough to keep the
            // caret's line in view.
            if (_followCaret)
            {
                var (lineTop, lineBottom) = LineY(caretLine);
                float view = _n * _L;
                // _scroll is the body's upward offset and the line edges are negative going down.
                // The view covers −_scroll to −_scroll − view, and the scroll moves just far
                // enough to bring the caret's line inside it.
                if (lineTop > -_scroll) _scroll = -lineTop;
                if (lineBottom < -_scroll - view) _scroll = -lineBottom - view;
            }

            // This runs even when the caret is not followed, so an edit that shortens the text
            // pulls the scroll back in range.
            ClampScroll();
        }

        public void FollowCaret()
        {
            _followCaret = true;
            _wheelRest = 0f;
        }

        /// <summary>
        /// Scroll by whole lines: one wheel notch shifts one ruled line, and
        /// fractions are kept until they add up to a notch. Stops following
        /// the caret.
        /// </summary>
        public void ScrollLines(float lines)
        {
            if (_body == null || _lineH <= 0f) return;

            _wheelRest += lines;
            // Truncation rounds toward zero in both directions. 0.4 + 0.7 gives one tick with 0.1
            // kept; −1.3 gives −1 with −0.3 kept.
            float ticks = (float)Math.Truncate(_wheelRest);
            _wheelRest -= ticks;
            // Any wheel input, even a fraction, hands scrolling to the wheel until FollowCaret or
            // ResetScroll.
            _followCaret = false;
            if (ticks == 0f) return;

            _scroll += ticks * _lineH;
            ClampScroll();
        }

        public void ResetScroll()
        {
            _scroll = 0f;
            _wheelRest = 0f;
            _followCaret = true;
        }

        /// <summary>
        /// Keeps the scroll between the top and the last line, snapped to
        /// whole lines, and moves the body and the selection with it.
        /// </summary>
        private void ClampScroll()
        {
            float view = _n * _L;
            // The scroll is kept between 0 and content minus view. Content shorter than the view
            // never scrolls.
            _scroll = Mathf.Clamp(_scroll, 0f, Mathf.Max(0f, ContentHeight() - view));
            // The scroll is snapped to whole lines, so the rulings and the text stay in register.
            if (_lineH > 0f) _scroll = Mathf.Round(_scroll / _lineH) * _lineH;
            _body.rectTransform.anchoredPosition = new Vector2(_bodyX, _scroll);
            _selLayer.anchoredPosition = new Vector2(_bodyX, _scroll);
        }

        /// <summary>
        /// Lays the text out on the body and copies the per-character and
        /// per-line layout into managed arrays, once per text and geometry.
        /// </summary>
        private void Relayout(string text)
        {
            // Length, hash and geometry decide whether the layout is reused.
            string relayoutKey = $"{text.Length}:{text.GetHashCode()}:{_geomKey}";
            if (relayoutKey == _layoutKey) return;
            _layoutKey = relayoutKey;

            _laidText = text;

            RectTransform clip = _body.rectTransform;
            // ForceMeshUpdate lays the text out now, so textInfo is current in this same call.
            _body.text = text;
            _body.ForceMeshUpdate(false, false);
            TMP_TextInfo info = _body.textInfo;

            _charCount = Math.Max(0, info.characterCount);
            _lines = Math.Max(0, info.lineCount);

            // The arrays only ever grow.
            Grow(ref _origin, _charCount);
            Grow(ref _advance, _charCount);
            Grow(ref _lineOf, _charCount);
            Grow(ref _index, _charCount);
            Grow(ref _char, _charCount);
            Grow(ref _kAt, text.Length + 1);
            Grow(ref _lFirst, _lines);
            Grow(ref _lLast, _lines);
            Grow(ref _lAsc, _lines);
            Grow(ref _lDesc, _lines);

            var glyphs = info.characterInfo;

            // The character count is limited to the array TMP actually returned.
            if (glyphs == null) _charCount = 0;
            else if (_charCount > glyphs.Length) _charCount = glyphs.Length;

            // When ReadDirect does not fill the copies, each field is read through the interop
            // structs one character at a time.
            if (!ReadDirect(glyphs))
            {
                for (int i = 0; i < _charCount; i++)
                {
                    var c = glyphs[i];
                    _origin[i] = c.origin;
                    _advance[i] = c.xAdvance;
                    _lineOf[i] = c.lineNumber;
                    _index[i] = c.index;
                    _char[i] = c.character;
                }
            }

            var lines = info.lineInfo;
            for (int l = 0; l < _lines; l++)
            {
                var li = lines[l];
                _lFirst[l] = li.firstCharacterIndex;
                _lLast[l] = li.lastCharacterIndex;
                _lAsc[l] = li.ascender;
                _lDesc[l] = li.descender;
            }

            // _kAt maps a text index to its laid character. Indices with no glyph stay at −1, and
            // KAt skips forward past them.
            for (int i = 0; i <= text.Length; i++) _kAt[i] = -1;
            for (int i = 0; i < _charCount; i++)
                if (_index[i] >= 0 && _index[i] < text.Length) _kAt[_index[i]] = i;

            _left = clip.rect.xMin; _right = clip.rect.xMax;
            // An empty text still gets one line: top at 0 and bottom one full line down, without
            // the 0.05 padding in _em.
            _asc0 = 0f; _desc0 = -(_em - 0.05f) * _s;
            _lineH = _L;
        }

        // Whether `c` matches what was copied for character `k`, field for field.
        private bool Same(TMP_CharacterInfo c, int k) =>
            c.origin == _origin[k] && c.xAdvance == _advance[k]
            && c.lineNumber == _lineOf[k] && c.index == _index[k] && c.character == _char[k];

        // Copies the first _charCount characters' fields straight from the array's
        // native memory; false when the direct read is unavailable or the copy
        // disagrees with the interop read, and the caller then reads them.
        private bool ReadDirect(Il2CppStructArray<TMP_CharacterInfo> glyphs)
        {
            if (!DirectLayout()) return false;
            if (_charCount == 0) return true;
            // An IL2CPP array's elements start after its four-pointer header: class, monitor,
            // bounds and length.
            IntPtr first = glyphs.Pointer + 4 * IntPtr.Size;
            for (int i = 0; i < _charCount; i++)
            {
                IntPtr c = first + i * _ciStride;
                _origin[i] = BitConverter.Int32BitsToSingle(Marshal.ReadInt32(c, _oOrigin));
                _advance[i] = BitConverter.Int32BitsToSingle(Marshal.ReadInt32(c, _oAdvance));
                _lineOf[i] = Marshal.ReadInt32(c, _oLine);
                _index[i] = Marshal.ReadInt32(c, _oIndex);
                _char[i] = (char)Marshal.ReadInt16(c, _oChar);
            }
            // The first and the last character are checked against the interop read; on a
            // mismatch the direct read is turned off for good, so this logs once.
            if (Same(glyphs[0], 0) && Same(glyphs[_charCount - 1], _charCount - 1)) return true;
            Log.Warning("[Notepad] fast text layout disagrees with the interop read; turning it off");
            _ciStride = 0;
            return false;
        }

        // Finds the native offsets of the fields Relayout copies; false when
        // the class or any field is missing or out of range.
        private static bool DirectLayout()
        {
            // _ciStride is −1 until checked, 0 when the direct read is unavailable, and the struct
            // size when it is available. The check runs once per process.
            if (_ciStride >= 0) return _ciStride > 0;
            _ciStride = 0;
            try
            {
                IntPtr cls = Il2CppClassPointerStore<TMP_CharacterInfo>.NativeClassPtr;
                if (cls == IntPtr.Zero) return false;
                uint align = 0;
                int stride = IL2CPP.il2cpp_class_value_size(cls, ref align);
                // il2cpp reports field offsets as if for a boxed object, so the object header of
                // two pointers is subtracted to get offsets within the bare struct.
                int header = 2 * IntPtr.Size;
                int Off(string name)
                {
                    IntPtr f = IL2CPP.GetIl2CppField(cls, name);
                    return f == IntPtr.Zero ? -1 : (int)IL2CPP.il2cpp_field_get_offset(f) - header;
                }
                // A field counts only if it lies wholly within one struct: 4 bytes for the floats
                // and ints, 2 for the char.
                bool Fits(int o, int size) => o >= 0 && o <= stride - size;
                _oOrigin = Off("origin"); _oAdvance = Off("xAdvance"); _oLine = Off("lineNumber");
                _oIndex = Off("index"); _oChar = Off("character");

                if (stride > 0 && Fits(_oOrigin, 4) && Fits(_oAdvance, 4) && Fits(_oLine, 4) && Fits(_oIndex, 4) && Fits(_oChar, 2))
                    _ciStride = stride;
            }
            catch (Exception e) { Log.Warning("[Notepad] fast text layout unavailable: " + e.Message); }
            return _ciStride > 0;
        }

        /// <summary>
        /// Grows <paramref name="a"/> (at least doubling) so it can hold
        /// <paramref name="n"/> entries; it never shrinks.
        /// </summary>
        private static void Grow<T>(ref T[] a, int n) { if (a.Length < n) a = new T[Math.Max(n, a.Length * 2)]; }

        // ---- helpers -----------------------------------------------------

        /// <summary>
        /// The first character index mapped to or after <paramref name="i"/>,
        /// or -1 when there is none.
        /// </summary>
        private int KAt(int i)
        {
            // Returns the laid character at i or the next one that has one, so an index on a
            // character with no glyph still finds a position.
            for (; i < _laidText.Length; i++)
                if (_kAt[i] >= 0) return _kAt[i];
            return -1;
        }

        // Start of character i (_laidText.Length: end of text): its origin, or
        // where a new line would; plus the line it is or would be on.
        private (float x, int line) Pos(int i)
        {
            // With nothing laid out, every index sits at the text's left edge on line 0.
            if (_charCount == 0) return (_left, 0);

            int k = i < _laidText.Length ? KAt(i) : -1;

            return k >= 0 ? (_origin[k], _lineOf[k]) : CaretAtEnd();

            (float x, int line) CaretAtEnd()
            {
                int last = _charCount - 1;
                // After a final newline the caret is at the start of the next, blank line;
                // otherwise it sits at the last glyph's right edge.
                bool afterNewline = _char[last] == '\n';
                return afterNewline ? (_left, _lineOf[last] + 1) : (_advance[last], _lineOf[last]);
            }
        }

        // Line `line`'s top and bottom edges, below the text's origin; lines
        // past the laid text continue at the line height.
        private (float top, float bottom) LineY(int line)
        {
            // Lines past the laid text continue at the line pitch below the last laid line, so the
            // caret on a trailing blank line can still be scrolled into view.
            if (_lines == 0) return (_asc0 - line * _lineH, _desc0 - line * _lineH);
            if (line < _lines) return (_lAsc[line], _lDesc[line]);
            float extra = (line - _lines + 1) * _lineH;
            return (_lAsc[_lines - 1] - extra, _lDesc[_lines - 1] - extra);
        }

        // A line's baseline in the body's anchored space.
        private float LineBase(int line)
        {
            return -(_A + line * _L);
        }

        /// <summary>
        /// How many lines the content has, counting the blank line a final
        /// newline (and an empty note) leaves.
        /// </summary>
        private int LineCount
        {
            get
            {
                // A trailing newline adds a blank line the layout does not count, and an empty
                // note still has one line.
                if (_charCount <= 0) return Math.Max(1, _lines);
                return _char[_charCount - 1] == '\n' ? _lines + 1 : Math.Max(1, _lines);
            }
        }

        private float ContentHeight() => LineCount * _lineH;

        // The highlighter behind the selected text, one mark per line it covers.
        private void DrawSelection(int start, int end)
        {
            int spans = 0;
            if (end > start && _charCount > 0)
            {
                var (x0, l0) = Pos(start);
                var (x1, l1) = Pos(end);
                // Only laid lines get marks; the blank line after a trailing newline gets none.
                for (int l = l0; l <= l1 && l < _lines; l++)
                {
                    float lx0 = l == l0 ? x0 : _origin[_lFirst[l]];
                    // A line covered to its end is extended by 0.3 s, so the selected line break
                    // shows. The mark never reaches more than 0.25 s past the right edge.
                    float lx1 = l == l1 ? x1 : _advance[_lLast[l]] + _s * 0.3f;
                    lx1 = Mathf.Min(lx1, _right + 0.25f * _s);

                    // Zero-width spans, such as selecting from the end of one line into the next,
                    // draw no mark.
                    if (lx1 <= lx0) continue;
                    var d = SelectionImage(spans++);
                    d.rectTransform.anchoredPosition = new Vector2(lx0 - 0.08f * _s, LineBase(l) - 0.30f * _s);
                    d.rectTransform.sizeDelta = new Vector2(lx1 - lx0 + 0.16f * _s, 1.22f * _s);
                }
            }

            // Pooled marks beyond this frame's spans are disabled, not destroyed.
            for (int i = 0; i < _selection.Count; i++)
                if (_selection[i].enabled != i < spans) _selection[i].enabled = i < spans;
        }

        // Pooled selection marks, made as needed.
        private Image SelectionImage(int i)
        {
            while (_selection.Count <= i)
            {
                var d = MakeMark(_selLayer.gameObject, "Selection");
                Anchor(d.rectTransform);

                _selection.Add(d);
            }
            return _selection[i];
        }

        private static void Anchor(RectTransform rt)        // top-centre anchor, bottom-left pivot
        {
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 1f);
            rt.pivot = Vector2.zero;
        }

        // ---- navigation --------------------------------------------------
        // Up and Down land in the neighbouring laid line at the position
        // nearest the x the caret had when vertical movement began; past the
        // first line is the start of the text, past the last its end.

        public int Vertical(int caret, int dir, ref float goalX)
        {
            if (_charCount == 0) return caret;
            var (x, line) = Pos(caret);
            // A NaN goal means vertical movement is just starting, so it is taken from the caret.
            // Later Up and Down keep the column across short lines.
            if (float.IsNaN(goalX)) goalX = x;

            int lines = LineCount;
            int to = line + dir;
            if (to < 0) return 0;
            // Moving past the first or last line goes to the text's start or end.
            if (to >= lines) return _laidText.Length;
            return AtX(to, goalX);
        }

        // Page Up/Down moves one line short of a window, stopping early at
        // either end.
        public int Page(int caret, int dir, ref float goalX)
        {
            // Page moves one line short of a window, at least 1, and stops as soon as a step no
            // longer moves the caret.
            int step = Mathf.Max(1, _n - 1);
            for (int i = 0; i < step; i++)
            {
                int next = Vertical(caret, dir, ref goalX);
                if (next == caret) break;
                caret = next;
            }
            return caret;
        }

        /// <summary>
        /// Home and End move to the start and the end of the caret's laid
        /// (wrapped) line.
        /// </summary>
        public int Home(int caret)
        {
            int line = Pos(caret).line;
            // On the blank line after a trailing newline there is no laid line, so the caret
            // stays.
            if (_charCount == 0 || line >= _lines) return caret;
            return _index[_lFirst[line]];
        }

        public int End(int caret)
        {
            int line = Pos(caret).line;
            if (_charCount == 0 || line >= _lines) return caret;

            int k = LineEndIndex(line);

            // When the line's end index lays out on the next line, as with a wrapped line, End
            // stops on the last character instead.
            if (Pos(k).line != line) return _index[_lLast[line]];
            return k;
        }


        // The document index after a line's last character: at its newline,
        // at the document's end for the final line, or after the last
        // character of a wrapped line unless that is whitespace.
        private int LineEndIndex(int line)
        {
            int last = _lLast[line];
            char ch = _char[last];
            if (ch == '\n')
                return _index[last];
            if (line == _lines - 1)
                return _laidText.Length;

            // A wrapped line ending in a letter ends after it. One ending in a space ends before
            // the space, so the caret does not jump to the next line's start.
            if (!char.IsWhiteSpace(ch))
                return _index[last] + 1;
            return _index[last];
        }

        // The position in a laid line whose left edge is nearest `x`,
        // counting the line's end; ties go to the earlier position.
        private int AtX(int line, float x)
        {
            if (line >= _lines) return _laidText.Length;

            int first = _lFirst[line], last = _lLast[line];
            int best = _index[first];
            float bestDistance = Mathf.Abs(_origin[first] - x);
            for (int i = first + 1; i <= last; i++)
            {
                // A newline ends the line, and positions after it belong to the next line.
                if (_char[i - 1] == '\n') break;
                float d = Mathf.Abs(_origin[i] - x);
                if (d < bestDistance) { bestDistance = d; best = _index[i]; }
            }

            int end = LineEndIndex(line);
            var (endX, endLine) = Pos(end);
            // The line's end is taken only if it is strictly nearer and lays out on this same
            // line.
            if (endLine == line && Mathf.Abs(endX - x) < bestDistance) best = end;
            return best;
        }

        /// <summary>
        /// Whether the game's pointer is drawn over the page: only once the
        /// mouse has moved away from where it was when the notepad opened.
        /// </summary>
        public bool PointerShown => _mouseMoved;

        public void ResetPointer()
        {
            _mouseAtOpen = Input.mousePosition;
            _mouseMoved = false;
        }

        public void UpdatePointer()
        {
            if (_pointer == null) return;

            Vector2 m = Input.mousePosition;
            // The mouse must travel more than 2 px (4 is the squared distance), so a jitter does
            // not count as moving it.
            if (!_mouseMoved && (m - _mouseAtOpen).sqrMagnitude > 4f) _mouseMoved = true;

            var tex = _mouseMoved ? Game.GamePointer.Texture : null;
            bool on = tex != null;
            if (_pointer.gameObject.activeSelf != on) _pointer.gameObject.SetActive(on);
            if (!on) return;

            // The texture is set once, the first time the pointer shows.
            if (_pointer.texture == null) _pointer.texture = tex;

            // 9% of the screen's height across.
            float diameter = 0.09f * Screen.height;
            RectTransform rt = _pointer.rectTransform;
            rt.sizeDelta = new Vector2(diameter, diameter);
            rt.anchoredPosition = m;
            // Moved to the end every frame, so the pointer stays over anything added to the root
            // later.
            rt.SetAsLastSibling();           // above the page and its drawings
        }

        // A screen position in page pixels, from the page's top-left corner
        // with y downward.
        private bool PagePoint(Vector2 screen, out Vector2 p)
        {
            p = default;
            if (_panel == null || !RectTransformUtility.ScreenPointToLocalPointInRectangle(_panel, screen, null, out Vector2 local))
                return false;
            // The panel's pivot is its centre with y up. Adding half the size and flipping y gives
            // page pixels from the top-left, y down.
            p = new Vector2(local.x + _W / 2f, _H / 2f - local.y);
            return true;
        }

        /// <summary>
        /// Whether a screen position is on the page at all, as opposed to on
        /// the screen around it.
        /// </summary>
        public bool InsidePage(Vector2 screen)
        {
            return PagePoint(screen, out Vector2 p) && p.x >= 0f && p.x <= _W && p.y >= 0f && p.y <= _H;
        }

        // Whether a screen position is in the body's text area, with a little
        // slack around it.
        public bool InsideText(Vector2 screen)
        {
            return PagePoint(screen, out Vector2 p)
                && p.x >= _X0 - 0.5f * _s && p.x <= _X1 + 0.5f * _s
                && p.y >= _T - 0.30f * _s && p.y <= _T + _n * _L;
        }

        // The list row under a screen position, or -1. Each row takes its
        // title's line and the line its age sits on.
        public int RowAt(Vector2 screen)
        {
            if (!PagePoint(screen, out Vector2 p)) return -1;

            // Clicks count from 1.5 s left of the margin, so the marker's area selects a row.
            if (p.x < _M - 1.5f * _s || p.x > _X1 || p.y < _T || p.y >= _T + _n * _L) return -1;

            // Lines used by the search heading come off first; two lines then make one row.
            int line = Mathf.FloorToInt((p.y - _T) / _L) - _listFirst;
            if (line < 0) return -1;

            int i = line / 2;               // two lines to a note
            if (i >= _listFit) return -1;

            int e = _listTop + i;
            return e < _listCount ? e : -1;
        }

        // The text position nearest a screen position, or -1 when it cannot
        // be mapped; lines up to `beyond` past the visible ones are reachable.
        public int IndexAt(Vector2 screen, int beyond = 0)
        {
            if (!BodyLine(screen, beyond, out int line, out float x)) return -1;
            return _charCount == 0 ? 0 : AtX(line, x);
        }

        // The character under a screen position: the first one on its line
        // whose right edge lies past the point, or the line's end.
        public int CharAt(Vector2 screen)
        {
            if (!BodyLine(screen, beyond: 0, out int line, out float x)) return -1;
            if (_charCount == 0) return 0;


            if (line >= _lines)
                return _laidText.Length;

            for (int i = _lFirst[line]; i <= _lLast[line]; i++)
                if (_char[i] == '\n' || x < _advance[i]) return _index[i];
            return LineEndIndex(line);
        }

        // The body line under a screen position, clamped to the visible lines
        // (give or take `beyond`) and to the content, and the x within the body.
        private bool BodyLine(Vector2 screen, int beyond, out int line, out float x)
        {
            line = 0; x = 0f;
            if (_body == null || !RectTransformUtility.ScreenPointToLocalPointInRectangle(_body.rectTransform, screen, null, out Vector2 p))
                return false;

            // The line at the window's top, from the scroll, which is snapped to whole lines.
            int top = Mathf.RoundToInt(_scroll / _L);
            line = Mathf.FloorToInt(-p.y / _L);
            // Dragging up to `beyond` lines past the window reaches lines just out of view. The
            // line is then kept within the content.
            line = Mathf.Clamp(line, top - beyond, top + _n - 1 + beyond);
            line = Mathf.Clamp(line, 0, LineCount - 1);
            x = p.x;
            return true;
        }

        // ============================================================

        private readonly Dictionary<nint, string> _shown = new Dictionary<nint, string>();

        private void Set(TextMeshProUGUI t, string s)
        {
            if (s == null) s = "";
            // The cache is keyed by the component's native pointer, so an unchanged string never
            // re-assigns text and triggers a new TMP layout. Destroy clears it along with the
            // components.
            nint k = t.Pointer;
            if (_shown.TryGetValue(k, out string prev) && prev == s) return;
            _shown[k] = s;
            t.text = s;
        }

        // ============================================================

        private bool TryCreate(string fontName)
        {
            TMP_FontAsset font = FindFont(fontName, out bool fellBack);
            if (font == null) { Log.Warning("[Notepad] no usable font found"); return false; }
            if (fellBack) Log.Warning($"[Notepad] font '{fontName}' not found, using '{font.name}'");

            _root = new GameObject(RootName);
            // The window survives scene loads. Destroy removes it explicitly.
            UnityEngine.Object.DontDestroyOnLoad(_root);

            var canvas = _root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A sorting order of 600 draws it above overlay canvases with a lower order.
            canvas.sortingOrder = 600;

            var dim = new GameObject("Dim");
            dim.transform.SetParent(_root.transform, false);
            var dimImage = dim.AddComponent<Image>();
            dimImage.color = DimColor;
            dimImage.raycastTarget = false;
            RectTransform dimRt = dimImage.rectTransform;
            dimRt.anchorMin = Vector2.zero; dimRt.anchorMax = Vector2.one;
            dimRt.offsetMin = dimRt.offsetMax = Vector2.zero;

            var panelGo = new GameObject("Panel");
            panelGo.transform.SetParent(_root.transform, false);
            _panel = panelGo.AddComponent<RectTransform>();
            _panel.anchorMin = _panel.anchorMax = _panel.pivot = new Vector2(0.5f, 0.5f);

            var paperGo = new GameObject("Paper");
            paperGo.transform.SetParent(panelGo.transform, false);
            _paper = paperGo.AddComponent<RawImage>();
            _paper.color = PaperFlat;
            _paper.raycastTarget = false;

            // A hidden text in the body's font, used by MeasureLines to read
            // the real line metrics.
            _probe = MakeText(panelGo, "Probe", font, Color.clear, TextWrappingModes.NoWrap, TextOverflowModes.Overflow);
            _probe.rectTransform.anchorMin = _probe.rectTransform.anchorMax = new Vector2(0f, 1f);
            _probe.rectTransform.pivot = new Vector2(0f, 1f);

            _header = MakeText(panelGo, "Header", font, Red, TextWrappingModes.NoWrap, TextOverflowModes.Ellipsis);
            _hint = MakeText(panelGo, "Hint", font, Pencil, TextWrappingModes.NoWrap, TextOverflowModes.Ellipsis);

            _marker = MakeText(panelGo, "Marker", font, Red, TextWrappingModes.NoWrap, TextOverflowModes.Overflow);
            _marker.alignment = TextAlignmentOptions.TopRight;
            // The » marker is used only when the font has that glyph; otherwise it is ASCII.
            _marker.text = font.HasCharacter('»', false, false) ? "»" : ">";
            _marker.gameObject.SetActive(false);

            var listGo = new GameObject("List");
            listGo.transform.SetParent(panelGo.transform, false);
            _listArea = listGo.AddComponent<RectTransform>();
            _rowMark = MakeMark(listGo, "Selected");
            _rowMark.gameObject.SetActive(false);
            _search = MakeText(listGo, "Search", font, Ink, TextWrappingModes.NoWrap, TextOverflowModes.Ellipsis);
            _empty = MakeText(listGo, "Empty", font, Pencil, TextWrappingModes.Normal, TextOverflowModes.Overflow);
            _empty.alignment = TextAlignmentOptions.Top;

            for (int k = 0; k < MaxRows; k++)
            {
                var r = new Row
                {
                    Title = MakeText(listGo, "Title", font, Ink, TextWrappingModes.NoWrap, TextOverflowModes.Ellipsis),
                    Meta = MakeText(listGo, "Meta", font, Pencil, TextWrappingModes.NoWrap, TextOverflowModes.Ellipsis)
                };
                r.Title.gameObject.SetActive(false);
                r.Meta.gameObject.SetActive(false);
                _rows.Add(r);
            }

            var strikeGo = new GameObject("Strike");
            strikeGo.transform.SetParent(listGo.transform, false);
            _strike = strikeGo.AddComponent<Image>();
            _strike.color = Red;
            _strike.raycastTarget = false;
            strikeGo.SetActive(false);

            // The viewport clips the body and the selection marks behind it.

            var viewportGo = new GameObject("Viewport");
            viewportGo.transform.SetParent(panelGo.transform, false);
            _viewport = viewportGo.AddComponent<RectTransform>();
            // RectMask2D clips the body, its caret and the selection layer to the ruled window.
            viewportGo.AddComponent<RectMask2D>();

            var layerGo = new GameObject("SelectionLayer");
            layerGo.transform.SetParent(viewportGo.transform, false);
            _selLayer = layerGo.AddComponent<RectTransform>();

            _body = MakeText(viewportGo, "Body", font, Ink, TextWrappingModes.Normal, TextOverflowModes.Overflow);
            // Extra spacing is zeroed, so TMP's line pitch matches the measured _L the rulings are
            // drawn at.
            _body.lineSpacing = 0f;
            _body.paragraphSpacing = 0f;

            var caretGo = new GameObject("Caret");
            // The caret is a child of the body, so it scrolls with the text.
            caretGo.transform.SetParent(_body.transform, false);
            _caret = caretGo.AddComponent<Image>();
            _caret.color = CaretColor;
            _caret.raycastTarget = false;
            Anchor(_caret.rectTransform);

            viewportGo.SetActive(false);

            // The pointer hangs off the root, so it draws above the whole
            // page rather than under the clip and the caret.
            var pointerGo = new GameObject("Pointer");
            pointerGo.transform.SetParent(_root.transform, false);
            _pointer = pointerGo.AddComponent<RawImage>();
            _pointer.raycastTarget = false;
            RectTransform pointerRt = _pointer.rectTransform;
            pointerRt.anchorMin = pointerRt.anchorMax = Vector2.zero;
            // The pivot sits on the arrow's tip, so the tip lands at the mouse position.
            pointerRt.pivot = new Vector2(0.492f, 0.651f);   // the arrow's own tip
            pointerGo.SetActive(false);

            _builtFor = fontName;
            _geomKey = null;
            Log.Msg("[Notepad] using game font '" + font.name + "'");

            return true;
        }

        private static TextMeshProUGUI MakeText(GameObject parent, string name, TMP_FontAsset font, Color color,
                                                TextWrappingModes wrap, TextOverflowModes overflow)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);

            var t = go.AddComponent<TextMeshProUGUI>();
            t.font = font;
            t.color = color;
            t.richText = false;
            t.parseCtrlCharacters = false;   // a typed backslash sequence stays as typed
            t.textWrappingMode = wrap;
            t.overflowMode = overflow;
            t.alignment = TextAlignmentOptions.TopLeft;
            t.raycastTarget = false;
            return t;
        }

        /// <summary>
        /// The font asked for by name, else the game's own TypeNeat SDF, else
        /// TMP's default; <paramref name="fallback"/> is set when the named
        /// one was not found.
        /// </summary>
        internal static TMP_FontAsset FindFont(string want, out bool fallback)
        {
            TMP_FontAsset byName = null, byFallbackName = null;
            foreach (TMP_FontAsset f in Resources.FindObjectsOfTypeAll<TMP_FontAsset>())
            {
                if (f == null) continue;
                // The asked-for name matches ignoring case; the fallback name must match exactly.
                // The first match of each wins.
                if (byName == null && f.name.Equals(want, StringComparison.OrdinalIgnoreCase)) byName = f;
                if (byFallbackName == null && f.name == FallbackFont) byFallbackName = f;
            }
            fallback = byName == null;
            if (byName != null) return byName;
            if (byFallbackName != null) return byFallbackName;
            // Reading the TMP default can throw when its settings are not loaded; that counts as
            // no font.
            try { return TMP_Settings.defaultFontAsset; } catch { return null; }
        }

        private sealed class Row
        {
            public TextMeshProUGUI Title;
            public TextMeshProUGUI Meta;
        }
    }
}
