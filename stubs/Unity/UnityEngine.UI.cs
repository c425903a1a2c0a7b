// Stand-in for Unity's UGUI (UnityEngine.UI) and its Canvas. Graphics, masks, scalers and
// raycasters only keep the values they are given; nothing is drawn. Canvas.Dump is what a
// player would see of a window: its active texts, in tree order.
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine.Events;
using UnityEngine.UI;

namespace UnityEngine
{
    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
        public float scaleFactor { get; set; } = 1f;

        /// <summary>
        /// The active texts under root in tree order, indented by depth; a button with no text of
        /// its own shows as [its GameObject's name].
        /// </summary>
        public static string Dump(GameObject root)
        {
            var sb = new StringBuilder();
            foreach (var (t, depth) in Transform.Walk(root.transform))
            {
                string indent = new string(' ', depth);
                foreach (TextMeshProUGUI text in t.gameObject.Components.OfType<TextMeshProUGUI>())
                    if (text.enabled && !string.IsNullOrEmpty(text.text)) sb.Append(indent).AppendLine(Shown(text));
                if (t.gameObject.GetComponent<Button>() != null && !t.GetComponentsInChildren<TextMeshProUGUI>().Any())
                    sb.Append(indent).Append('[').Append(t.gameObject.name).AppendLine("]");
            }
            return sb.ToString();
        }

        /// <summary>A text as drawn: with rich text on, its tags are not shown.</summary>
        internal static string Shown(TextMeshProUGUI text) =>
            text.richText ? Regex.Replace(text.text, "<[^>]*>", "") : text.text;
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => (RectTransform)transform;
    }

    public sealed class Image : Graphic
    {
        public Sprite sprite { get; set; }
        public bool preserveAspect { get; set; }
    }

    public struct ColorBlock
    {
        public Color normalColor, highlightedColor, pressedColor, selectedColor, disabledColor;
        public float colorMultiplier, fadeDuration;
    }

    public struct Navigation
    {
        public enum Mode { None, Horizontal, Vertical, Automatic, Explicit }

        public Mode mode;
    }

    public class Selectable : MonoBehaviour
    {
        public Graphic targetGraphic { get; set; }
        public ColorBlock colors { get; set; }
        public Navigation navigation { get; set; }
    }

    public sealed class Button : Selectable
    {
        public sealed class ButtonClickedEvent : UnityEvent { }

        public ButtonClickedEvent onClick { get; } = new ButtonClickedEvent();
    }

    public sealed class ScrollRect : MonoBehaviour
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }

        public sealed class ScrollRectEvent : UnityEvent<Vector2> { }

        public RectTransform viewport { get; set; }
        public RectTransform content { get; set; }
        public bool horizontal { get; set; }
        public bool vertical { get; set; }
        public MovementType movementType { get; set; }
        public float scrollSensitivity { get; set; }
        public bool inertia { get; set; }
        public ScrollRectEvent onValueChanged { get; } = new ScrollRectEvent();
    }

    public sealed class RectMask2D : MonoBehaviour { }

    public sealed class GraphicRaycaster : MonoBehaviour { }

    public sealed class CanvasScaler : MonoBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }

        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; }
        public float matchWidthOrHeight { get; set; }
    }
}
