// Stand-in for the engine's UI: rect placement on a screen-space overlay canvas, the UI graphics
// (Image, RawImage) and the conversion of a screen point into a rect's own space. Rects are
// computed from their parent's rect, as the engine does; nothing is drawn.

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
        internal override void Awake() => gameObject.AddComponent<RectTransform>();
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new(100f, 100f);
        public Vector2 anchoredPosition { get; set; }

        // Setting one corner keeps the other where it was.
        public Vector2 offsetMin
        {
            get => anchoredPosition - sizeDelta * pivot;
            set { Vector2 max = offsetMax; sizeDelta = max - value; anchoredPosition = value + sizeDelta * pivot; }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + sizeDelta * (Vector2.one - pivot);
            set { Vector2 min = offsetMin; sizeDelta = value - min; anchoredPosition = min + sizeDelta * pivot; }
        }

        // An overlay canvas fills the screen, its origin at the screen's centre.
        private bool IsCanvas => gameObject.GetComponent<Canvas>() != null;
        private Rect ParentRect => parent is RectTransform p ? p.rect : new Rect(0, 0, 0, 0);

        /// <summary>The rect in its own space, the pivot at the origin.</summary>
        public Rect rect
        {
            get
            {
                if (IsCanvas) return new Rect(-Screen.width / 2f, -Screen.height / 2f, Screen.width, Screen.height);
                Rect p = ParentRect;
                float w = (anchorMax.x - anchorMin.x) * p.width + sizeDelta.x;
                float h = (anchorMax.y - anchorMin.y) * p.height + sizeDelta.y;
                return new Rect(-pivot.x * w, -pivot.y * h, w, h);
            }
        }

        // Where the pivot sits in the parent's space (on the screen, for the canvas).
        private Vector2 PivotInParent()
        {
            if (IsCanvas) return new Vector2(Screen.width / 2f, Screen.height / 2f);
            Rect p = ParentRect;
            float ax0 = p.xMin + anchorMin.x * p.width, ax1 = p.xMin + anchorMax.x * p.width;
            float ay0 = p.yMin + anchorMin.y * p.height, ay1 = p.yMin + anchorMax.y * p.height;
            return new Vector2(ax0 + (ax1 - ax0) * pivot.x, ay0 + (ay1 - ay0) * pivot.y) + anchoredPosition;
        }

        /// <summary>A point in this rect's space, on the screen (origin at the bottom left).</summary>
        internal Vector2 ToScreen(Vector2 local)
        {
            Vector2 p = local + PivotInParent();
            return IsCanvas || parent is not RectTransform up ? p : up.ToScreen(p);
        }
    }

    public static class RectTransformUtility
    {
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            // Overlay canvases only, unscaled: the screen point less where this rect's origin lies.
            localPoint = screenPoint - rect.ToScreen(Vector2.zero);
            return true;
        }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => (RectTransform)transform;
        internal override void Awake() => gameObject.AddComponent<RectTransform>();
    }

    public sealed class Image : Graphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public float pixelsPerUnitMultiplier { get; set; } = 1f;
    }

    public sealed class RawImage : Graphic
    {
        public Texture texture { get; set; }
    }

    public sealed class RectMask2D : Behaviour
    {
        internal override void Awake() => gameObject.AddComponent<RectTransform>();
    }
}

namespace UnityEngine.TextCore
{
    public struct FaceInfo
    {
        public float pointSize { get; set; }
        public float ascentLine { get; set; }
        public float descentLine { get; set; }
        public float lineHeight { get; set; }
    }
}
