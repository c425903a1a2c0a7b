// Stand-in for TextMeshPro (TMPro): font assets with the characters they can draw, text
// labels that keep what they are given, and the input field's focus, text and keys.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions { MidlineLeft, Center, MidlineRight }
    public enum TextWrappingModes { NoWrap, Normal }
    public enum TextOverflowModes { Overflow, Ellipsis }
    public enum FontStyles { Normal, Bold, Italic }

    public sealed class TMP_FontAsset : Object
    {
        private readonly HashSet<char> characters;

        public TMP_FontAsset(string name, IEnumerable<char> characters)
        {
            this.name = name;
            this.characters = new HashSet<char>(characters);
        }

        /// <summary>
        /// Only the listed characters count: searchFallbacks and tryAddCharacter are ignored,
        /// whereas TextMeshPro can search fallback fonts and add glyphs to a dynamic font.
        /// </summary>
        public bool HasCharacter(char character, bool searchFallbacks = false, bool tryAddCharacter = false) =>
            characters.Contains(character);
    }

    public static class TMP_Settings
    {
        public static TMP_FontAsset defaultFontAsset { get; set; }
    }

    public sealed class TextMeshProUGUI : Graphic
    {
        public string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public bool richText { get; set; } = true;
        public TextAlignmentOptions alignment { get; set; }
        public TextWrappingModes textWrappingMode { get; set; }
        public TextOverflowModes overflowMode { get; set; }
        public FontStyles fontStyle { get; set; }

        /// <summary>An estimate: about half the font size per character, one line high.</summary>
        public Vector2 GetPreferredValues(string text) =>
            new Vector2((text ?? "").Length * fontSize * 0.5f, fontSize * 1.2f);
    }

    public sealed class TMP_InputField : Selectable
    {
        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }

        public sealed class OnChangeEvent : UnityEvent<string> { }
        public sealed class SubmitEvent : UnityEvent<string> { }

        private string value = "";

        public RectTransform textViewport { get; set; }
        public TextMeshProUGUI textComponent { get; set; }
        public Graphic placeholder { get; set; }
        public TMP_FontAsset fontAsset { get; set; }
        public float pointSize { get; set; }
        public LineType lineType { get; set; }
        public int characterLimit { get; set; }
        public bool customCaretColor { get; set; }
        public Color caretColor { get; set; }
        public Color selectionColor { get; set; }
        public bool restoreOriginalTextOnEscape { get; set; }
        public bool resetOnDeActivation { get; set; }
        public OnChangeEvent onValueChanged { get; } = new OnChangeEvent();
        public SubmitEvent onSubmit { get; } = new SubmitEvent();
        public bool isFocused { get; private set; }

        public string text
        {
            get => value;
            set
            {
                string next = value ?? "";
                if (characterLimit > 0 && next.Length > characterLimit) next = next.Substring(0, characterLimit);
                if (next == this.value) return;
                this.value = next;
                // What the field shows: the typed text, or the placeholder while it is empty.
                if (textComponent != null) textComponent.text = next;
                if (placeholder != null) placeholder.enabled = next.Length == 0;
                onValueChanged.Invoke(next);
            }
        }

        public void ActivateInputField()
        {
            // Focus is taken at once here, while TextMeshPro's field becomes focused on its next
            // update.
            isFocused = true;
            EventSystem.current?.SetSelectedGameObject(gameObject);
        }

        public void DeactivateInputField(bool clearSelection = false) => isFocused = false;

        // The field's own key handling while it has focus.
        private void Update()
        {
            if (!isFocused) return;
            Keyboard kb = Keyboard.current;
            // A single-line field ends editing on Enter, after submitting.
            if (kb.enterKey.wasPressedThisFrame) onSubmit.Invoke(value);
            // Escape only ends editing here, while TextMeshPro's field with
            // restoreOriginalTextOnEscape set also puts back the text from when editing began;
            // typed characters are never read, so the text changes only through its setter.
            if (kb.enterKey.wasPressedThisFrame || kb.escapeKey.wasPressedThisFrame) DeactivateInputField();
        }
    }
}
