using System;
using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace WheresMyLoot.Unity
{
    // Plain UGUI helpers: every element is a RectTransform with an explicit size.
    internal static class Ui
    {
        public static TMP_FontAsset Font, FontBold;

        public static RectTransform Rect(string name, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform));
            // 5 = the UI layer.
            go.layer = 5;
            go.transform.SetParent(parent, false);
            return (RectTransform)go.transform;
        }

        // Pin a rect's top-left corner in its parent's space (y measured down).
        public static RectTransform Place(RectTransform rt, float x, float y, float w, float h)
        {
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            // y is negated because UI y points up. A y of 20 puts the top edge 20 units below the
            // parent's top.
            rt.anchoredPosition = new Vector2(x, -y);
            rt.sizeDelta = new Vector2(w, h);
            return rt;
        }

        // Stretch to the parent minus margins (this overwrites the anchors, so
        // .Place() would stop working on the same rect).
        public static RectTransform Fill(RectTransform rt, float l = 0, float t = 0, float r = 0, float b = 0)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.offsetMin = new Vector2(l, b);
            // t and r are negated so that positive margins shrink the rect inward on every side.
            rt.offsetMax = new Vector2(-r, -t);
            return rt;
        }

        public static Image Image(RectTransform rt, Color color, bool raycast = false)
        {
            var img = rt.gameObject.AddComponent<Image>();
            img.color = color;
            img.raycastTarget = raycast;
            return img;
        }

        public static TextMeshProUGUI Text(RectTransform parent, string text, float size, Color color,
                                           bool bold = false, TextAlignmentOptions align = TextAlignmentOptions.MidlineLeft)
        {
            var t = Fill(Rect("Text", parent)).gameObject.AddComponent<TextMeshProUGUI>();
            Style(t, text, size, color, bold, align);
            return t;
        }

        public static TextMeshProUGUI Label(RectTransform parent, string name, string text, float size, Color color,
                                            bool bold = false, TextAlignmentOptions align = TextAlignmentOptions.MidlineLeft)
        {
            var t = Rect(name, parent).gameObject.AddComponent<TextMeshProUGUI>();
            Style(t, text, size, color, bold, align);
            return t;
        }

        public static void Style(TextMeshProUGUI t, string text, float size, Color color, bool bold,
                                 TextAlignmentOptions align)
        {
            // Bold falls back to the regular font when no bold font is set. A null font leaves
            // TMP's default in place.
            TMP_FontAsset font = bold ? (FontBold ?? Font) : Font;
            if (font != null) t.font = font;
            t.fontSize = size;
            t.color = color;
            // With rich text off, a '<' in an item name is shown as written and not read as a tag.
            t.richText = false;
            t.raycastTarget = false;
            t.alignment = align;
            t.textWrappingMode = TextWrappingModes.NoWrap;
            t.overflowMode = TextOverflowModes.Ellipsis;
            SetText(t, text);
        }

        static readonly Dictionary<char, string> Fallbacks = new Dictionary<char, string>
        {
            ['×'] = "x", ['·'] = "-", ['−'] = "-", ['–'] = "-", ['—'] = "-", ['»'] = ">", ['…'] = "...", ['•'] = "-",
        };

        // Whether a font has a character, cached per (font, character).
        static readonly Dictionary<(TMP_FontAsset, char), bool> hasChar =
            new Dictionary<(TMP_FontAsset, char), bool>();
        // Characters already logged as missing, so each is reported once.
        static readonly HashSet<char> reported = new HashSet<char>();

        public static void SetText(TextMeshProUGUI t, string text)
        {
            // Safe checks against t.font, so the font must be assigned before the text (Style does
            // this).
            t.text = Safe(text, t.font);
        }

        // Replaces characters the font can't draw with a fallback or "?".
        // Returns the input untouched when there is nothing to fix, keeping the
        // per-repaint cost at a single scan.
        public static string Safe(string text, TMP_FontAsset font)
        {
            // A null string comes back as "", never as null.
            if (string.IsNullOrEmpty(text)) return text ?? "";

            StringBuilder sb = null;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                // ASCII and any character the font has pass through.
                if (c < 128 || font == null || Has(font, c)) { sb?.Append(c); continue; }

                // The builder is made at the first bad character and copies everything before it.
                // The 8 spare slots cover expansions such as '…' becoming "...".
                if (sb == null) sb = new StringBuilder(text, 0, i, text.Length + 8);
                sb.Append(Fallbacks.TryGetValue(c, out string f) ? f : "?");
                // reported is shared by all fonts, so each character is logged once per session
                // whichever font lacked it.
                if (reported.Add(c))
                    Plugin.Log?.LogInfo($"Font has no '{c}' (U+{(int)c:X4}), drawing \"" +
                                        (Fallbacks.TryGetValue(c, out string r) ? r : "?") + "\" instead.");
            }
            return sb != null ? sb.ToString() : text;
        }

        static bool Has(TMP_FontAsset font, char c)
        {
            if (hasChar.TryGetValue((font, c), out bool has)) return has;
            // tryAddCharacter can add the glyph to a dynamic font. Any exception counts as
            // missing, and that result is cached too.
            try { has = font.HasCharacter(c, searchFallbacks: true, tryAddCharacter: true); }
            catch (Exception) { has = false; }
            hasChar[(font, c)] = has;
            return has;
        }

        // A rect with a 1px border and a fill inside it.
        public static RectTransform Frame(RectTransform rt, Color border, Color fill, float width = 1f)
        {
            Edge(rt, "Top",    new Vector2(0, 1), new Vector2(1, 1), new Vector2(0, -width), Vector2.zero, border);
            Edge(rt, "Bottom", new Vector2(0, 0), new Vector2(1, 0), Vector2.zero, new Vector2(0, width), border);
            // The left and right edges are inset by the border width at top and bottom, so they
            // start and stop where the top and bottom strips meet them.
            Edge(rt, "Left",   new Vector2(0, 0), new Vector2(0, 1), new Vector2(0, width), new Vector2(width, -width), border);
            Edge(rt, "Right",  new Vector2(1, 0), new Vector2(1, 1), new Vector2(-width, width), new Vector2(0, -width), border);
            // The fill is inset by the border width on all four sides, so it never covers the
            // edges.
            var inner = Fill(Rect("Fill", rt), width, width, width, width);
            Image(inner, fill);
            return inner;
        }

        static void Edge(RectTransform parent, string name, Vector2 aMin, Vector2 aMax, Vector2 offMin, Vector2 offMax, Color c)
        {
            var r = Rect(name, parent);
            r.anchorMin = aMin; r.anchorMax = aMax;
            r.pivot = new Vector2(0.5f, 0.5f);
            r.offsetMin = offMin; r.offsetMax = offMax;
            Image(r, c);
        }

        // An X drawn from two crossed bars.
        public static void Cross(RectTransform parent, Color color, float size, float thickness = 2f)
        {
            foreach (float angle in new[] { 45f, -45f })
            {
                var bar = Rect("Bar", parent);
                bar.anchorMin = bar.anchorMax = new Vector2(0.5f, 0.5f);
                bar.pivot = new Vector2(0.5f, 0.5f);
                bar.anchoredPosition = Vector2.zero;
                bar.sizeDelta = new Vector2(size, thickness);
                bar.localRotation = Quaternion.Euler(0f, 0f, angle);
                Image(bar, color);
            }
        }

        // Exceptions out of a UI action, one message not one screenful.
        internal static void Guarded(Action a)
        {
            try { a(); }
            catch (Exception e) { Plugin.Log?.LogError("Where's My Loot?!?! button: " + e); }
        }

        // A clickable area on an image (Primary / Ghost build the visible button;
        // this is the input half, usable on its own too).
        public static Button Button(RectTransform rt, Action onClick, Color normal, Color hover)
        {
            var image = rt.GetComponent<Image>() ?? Image(rt, normal);
            // The Button's colour tint is multiplied by the image colour, so the image is set to
            // white and the tint colours show exactly.
            image.color = Color.white;
            image.raycastTarget = true;
            var button = rt.gameObject.AddComponent<Button>();
            button.targetGraphic = image;
            var b = button.colors;
            b.normalColor = normal;
            b.highlightedColor = hover;
            b.pressedColor = hover;
            b.selectedColor = normal;
            b.disabledColor = new Color(normal.r, normal.g, normal.b, normal.a * 0.4f);
            b.colorMultiplier = 1f;
            b.fadeDuration = 0.05f;
            button.colors = b;
            // With navigation off, the keyboard and gamepad can't move selection onto these
            // buttons.
            button.navigation = new Navigation { mode = Navigation.Mode.None };
            // Handler exceptions are logged here and don't reach the EventSystem.
            button.onClick.AddListener(() => Guarded(onClick));
            return button;
        }

        // The game's main button: solid amber, dark text.
        public static Button Primary(RectTransform rt, string label, float size, Action onClick)
        {
            var b = Button(rt, onClick, Theme.Amber, Theme.Hex(0xFF_C867));
            Text(rt, label, size, Theme.Ink, bold: true, align: TextAlignmentOptions.Center);
            return b;
        }

        // Outline button on its own panel.
        public static Button Ghost(RectTransform rt, string label, float size, Action onClick)
        {
            var frame = Frame(rt, Theme.Line, Theme.Clear);
            // The button sits on the inner fill, so the clickable area lies inside the border.
            var b = Button(frame, onClick, Theme.Clear, Theme.Hover);
            Text(frame, label, size, Theme.Amber, align: TextAlignmentOptions.Center);
            return b;
        }

        // A tab: solid amber block with dark text, sized to its label.
        public static void Tab(RectTransform parent, string label, float x, float y)
        {
            var txt = Label(parent, "Tab", label, 13, Theme.Ink, bold: true);
            // The label is measured before it is moved into the block. 22 covers the 7 and 4
            // padding plus slack: a 40-unit label gives a 62-unit tab.
            float w = txt.GetPreferredValues(label).x + 22;
            var block = Place(Rect("TabBg", parent), x, y, w, 19);
            Image(block, Theme.Amber);
            txt.transform.SetParent(block, false);
            Fill(txt.rectTransform, 7f, 0f, 4f, 0f);
        }

        public static float Width(TextMeshProUGUI t)
        {
            return t.GetPreferredValues(t.text).x;
        }
    }

    // Lets the window be dragged by its header bar and remembers where it was left.
    internal sealed class DragHandle : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        public RectTransform Target;
        public Action OnMoved;
        Canvas canvas;

        public void OnBeginDrag(PointerEventData e) => canvas = GetComponentInParent<Canvas>();

        public void OnDrag(PointerEventData e)
        {
            if (Target == null) return;
            float scale = canvas != null ? canvas.scaleFactor : 1f;
            // The pointer delta is in screen pixels and is divided by the canvas scale. At scale
            // 2, a 10-pixel move shifts the window 5 units. The 0.01 floor avoids dividing by
            // zero.
            Target.anchoredPosition += e.delta / Mathf.Max(0.01f, scale);
        }

        /// <summary>
        /// Called only when the drag ends, so the position is reported once per drag and not on
        /// every frame.
        /// </summary>
        public void OnEndDrag(PointerEventData e) => OnMoved?.Invoke();
    }
}
