/*
 * Shows one short message in a badge near the bottom of the screen. Show builds the objects on
 * first use, sizes the strip and sets the hide time. Tick, called repeatedly, fades the badge and
 * then hides it, on unscaled time so a zero time scale doesn't stop it.
 */
using UnityEngine;
using UnityEngine.UI;
using Il2CppTMPro;

namespace BluePrinceNotes.UI
{
    // A small message badge that fades out near the bottom of the screen. Built
    // lazily, on its own screen-space overlay canvas.
    internal sealed class Toast
    {
        private const float ShowTime = 1.8f;
        private const float FadeTime = 0.4f;

        private static readonly Color Back = new Color(0.02f, 0.03f, 0.06f, 0.72f);
        private static readonly Color Text = new Color(1.0f, 0.97f, 0.88f, 1.0f);

        private GameObject _root;
        private RectTransform _strip;
        private Image _bg;
        private TextMeshProUGUI _text;
        private CanvasGroup _group;
        private float _until = -1f;

        public void Show(string message, string fontName)
        {
            if (!Ensure(fontName)) return;

            // Font size follows the screen: 2.6% of its height, never below 12; on a 1080-pixel
            // screen that is about 28.
            float h = Mathf.Max(12f, Screen.height * 0.026f);
            _text.fontSize = h;
            _text.text = message;
            Vector2 p = _text.GetPreferredValues(message, Screen.width * 0.8f, 0);
            // Padding is one font size on each side and 0.3 of it above and below, around the
            // text's size measured within 80% of the screen width.
            _strip.sizeDelta = new Vector2(p.x + h * 2f, p.y + h * 0.6f);
            // The strip is anchored at the bottom centre, so this puts its middle 18% of the
            // screen height up.
            _strip.anchoredPosition = new Vector2(0f, Screen.height * 0.18f);
            _group.alpha = 1f;
            _root.SetActive(true);
            _until = Time.unscaledTime + ShowTime;
        }

        public void Tick()
        {
            if (_root == null || !_root.activeSelf) return;
            float left = _until - Time.unscaledTime;
            if (left <= 0f) Hide();
            else _group.alpha = Mathf.Clamp01(left / FadeTime);
        }

        public void Hide()
        {
            if (_root != null && _root.activeSelf) _root.SetActive(false);
        }

        public void Destroy()
        {
            if (_root != null) Object.Destroy(_root);
            _root = null;
            _text = null;
        }

        private bool Ensure(string fontName)
        {
            // A destroyed Unity object compares equal to null, so a lost text or font triggers a
            // full rebuild.
            if (_root != null && _text != null && _text.font != null) return true;
            Destroy();

            TMP_FontAsset font = NotepadView.FindFont(fontName, out _);
            // With no font, Show shows nothing; the next call tries again.
            if (font == null) return false;

            _root = new GameObject("BluePrinceNotes Toast");
            Object.DontDestroyOnLoad(_root);
            var canvas = _root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 601;
            _group = _root.AddComponent<CanvasGroup>();
            _group.interactable = false;
            _group.blocksRaycasts = false;

            var strip = new GameObject("Strip");
            strip.transform.SetParent(_root.transform, false);
            _strip = strip.AddComponent<RectTransform>();
            _strip.anchorMin = _strip.anchorMax = new Vector2(0.5f, 0f);
            _strip.pivot = new Vector2(0.5f, 0.5f);
            _bg = strip.AddComponent<Image>();
            _bg.color = Back;
            _bg.raycastTarget = false;

            var textGo = new GameObject("Text");
            textGo.transform.SetParent(strip.transform, false);
            _text = textGo.AddComponent<TextMeshProUGUI>();
            _text.font = font;
            _text.color = Text;
            // Rich text is off, so tags in a message show as typed.
            _text.richText = false;
            _text.alignment = TextAlignmentOptions.Center;
            _text.textWrappingMode = TextWrappingModes.NoWrap;
            _text.overflowMode = TextOverflowModes.Overflow;
            _text.raycastTarget = false;
            RectTransform tr = _text.rectTransform;
            tr.anchorMin = Vector2.zero;
            tr.anchorMax = Vector2.one;
            tr.offsetMax = tr.offsetMin = Vector2.zero;

            _root.SetActive(false);
            return true;
        }
    }
}
