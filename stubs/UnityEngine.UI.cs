// Stand-in for Unity's uGUI (canvas, rect layout maths, images, text), IMGUI (GUI, Event) and
// UI Toolkit (UIDocument, VisualElement). Nothing is drawn; layouts and hit tests are computed.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Imitates the Unity UI types the plug-in touches: rect layouts and screen-point hit tests are
    /// computed from anchors, pivots and the scaler factor, and IMGUI labels are recorded as text
    /// with a position rather than drawn.
    /// </summary>
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }

    public class Font : Object
    {
        /// <summary>
        /// The size argument is ignored and no OS font is loaded, while Unity returns a font built
        /// from the named system font.
        /// </summary>
        public static Font CreateDynamicFontFromOSFont(string fontname, int size) => new Font { name = fontname };
    }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);

        /// <summary>The rectangle in the root canvas's units, bottom-left origin.</summary>
        internal Rect CanvasRect
        {
            get
            {
                if (GetComponent<Canvas>() != null || !(parent is RectTransform p))
                {
                    float s = UI.CanvasScaler.Factor(GetComponent<UI.CanvasScaler>());
                    return new Rect(0, 0, Screen.width / s, Screen.height / s);
                }
                var pr = p.CanvasRect;
                float w = pr.width * (anchorMax.x - anchorMin.x) + sizeDelta.x, h = pr.height * (anchorMax.y - anchorMin.y) + sizeDelta.y;
                float px = pr.x + pr.width * (anchorMin.x + (anchorMax.x - anchorMin.x) * pivot.x) + anchoredPosition.x;
                float py = pr.y + pr.height * (anchorMin.y + (anchorMax.y - anchorMin.y) * pivot.y) + anchoredPosition.y;
                return new Rect(px - pivot.x * w, py - pivot.y * h, w, h);
            }
        }
        public Rect rect { get { var r = CanvasRect; return new Rect(-pivot.x * r.width, -pivot.y * r.height, r.width, r.height); } }
    }

    public static class RectTransformUtility
    {
        /// <summary>
        /// The camera argument is ignored and canvas rotation and scale play no part, while Unity
        /// maps the point through the camera for non-overlay canvases.
        /// </summary>
        public static bool RectangleContainsScreenPoint(RectTransform rt, Vector2 screenPoint, Camera cam)
        {
            var root = rt.transform;
            while (root.parent != null) root = root.parent;
            float s = UI.CanvasScaler.Factor(root.GetComponent<UI.CanvasScaler>());
            return rt.CanvasRect.Contains(new Vector2(screenPoint.x / s, screenPoint.y / s));
        }
    }

    // ---- IMGUI ----
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseDrag = 3, Repaint = 7 }

    public class Event
    {
        public static Event current { get; internal set; }
        public EventType type { get; set; }
        /// <summary>GUI coordinates: top-left origin.</summary>
        public Vector2 mousePosition { get; set; }
    }

    public class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; }
    }

    public class GUIStyle
    {
        public GUIStyleState normal { get; } = new GUIStyleState();
        public int fontSize { get; set; }
    }

    public class GUIContent
    {
        public static GUIContent none { get; } = new GUIContent();
    }

    public static class GUI
    {
        /// <summary>The labels drawn since the host last read them (text and rect), in draw order.</summary>
        public static readonly List<string> Drawn = new List<string>();
        public static Color color { get; set; } = Color.white;
        /// <summary>
        /// Unity draws the label; this stub draws nothing and only appends the text and rounded
        /// position to Drawn during a Repaint event.
        /// </summary>
        public static void Label(Rect r, string text, GUIStyle style) { if (Event.current?.type == EventType.Repaint) Drawn.Add($"{text} @({r.x:F0},{r.y:F0})"); }
        /// <summary>
        /// Empty body: unlike Unity, nothing is drawn or recorded.
        /// </summary>
        public static void Label(Rect r, GUIContent content, GUIStyle style) { }
    }
}

namespace UnityEngine.UI
{
    public class CanvasScaler : Behaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize }
        public enum ScreenMatchMode { MatchWidthOrHeight }
        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; } = new Vector2(800, 600);
        public ScreenMatchMode screenMatchMode { get; set; }
        public float matchWidthOrHeight { get; set; }

        /// <summary>Canvas units per screen pixel: the log-space blend of width and height ratios.</summary>
        internal static float Factor(CanvasScaler s)
        {
            if (s == null || s.uiScaleMode != ScaleMode.ScaleWithScreenSize) return 1f;
            float lw = MathF.Log2(Screen.width / s.referenceResolution.x), lh = MathF.Log2(Screen.height / s.referenceResolution.y);
            return MathF.Pow(2f, lw + (lh - lw) * s.matchWidthOrHeight);
        }
    }

    public class Graphic : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public RectTransform rectTransform => (RectTransform)transform;
    }

    public class Image : Graphic { }

    public class RawImage : Graphic
    {
        public Texture texture { get; set; }
        public Rect uvRect { get; set; } = new Rect(0, 0, 1, 1);
    }

    public class Text : Graphic
    {
        public Font font { get; set; }
        public int fontSize { get; set; }
        public TextAnchor alignment { get; set; }
        public FontStyle fontStyle { get; set; }
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }
        public string text { get; set; } = "";
    }
}

namespace UnityEngine.UIElements
{
    public class Panel { }

    public class VisualElement : Il2CppSystem.Object
    {
        private readonly List<VisualElement> _children = new List<VisualElement>();
        private VisualElement _parent;
        internal Panel OwnPanel;
        public Panel panel => _parent != null ? _parent.panel : OwnPanel;
        public Hierarchy hierarchy => new Hierarchy(this);
        public void Add(VisualElement child) { child._parent = this; _children.Add(child); }

        public readonly struct Hierarchy
        {
            private readonly VisualElement _owner;
            internal Hierarchy(VisualElement owner) { _owner = owner; }
            public int childCount => _owner._children.Count;
            public VisualElement ElementAt(int i) => _owner._children[i];
        }
    }

    public class TextElement : VisualElement
    {
        public string text { get; set; }
    }

    public class UIDocument : MonoBehaviour
    {
        public VisualElement rootVisualElement { get; } = new VisualElement { OwnPanel = new Panel() };
    }
}

namespace UnityEngine.EventSystems
{
    /// <summary>The uGUI event system; the plug-in imports the namespace and does its own hit tests.</summary>
    public class EventSystem : Behaviour { }
}

namespace UnityEngine.SceneManagement
{
    /// <summary>Scene management; the plug-in imports the namespace only.</summary>
    public static class SceneManager { }
}
