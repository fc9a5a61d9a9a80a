// Stand-in for Unity: TextMesh Pro text and input fields (plain state; text is kept, not drawn).
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    /// <summary>
    /// Text components only hold their settings; nothing measures, wraps or draws glyphs.
    /// </summary>
    [Flags]
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2 }

    public enum TextAlignmentOptions { TopLeft, Top, TopRight, Left, Center, Right, MidlineRight, BottomLeft, Bottom, BottomRight }
    public enum TextOverflowModes { Ellipsis }
    public enum TextWrappingModes { Normal, NoWrap }

    public class TMP_Text : MaskableGraphic
    {
        public Color32 outlineColor { get; set; } = new Color32(0, 0, 0, 255);
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; }
        public TextOverflowModes overflowMode { get; set; }
        public TextWrappingModes textWrappingMode { get; set; }
        public bool enableAutoSizing { get; set; }
        public bool richText { get; set; } = true;
        public float characterSpacing { get; set; }
        public float fontSize { get; set; } = 36f;
        public float fontSizeMax { get; set; } = 72f;
        public float fontSizeMin { get; set; } = 18f;
        public float lineSpacing { get; set; }
        public float outlineWidth { get; set; }
        public virtual string text { get; set; } = "";

        public float alpha
        {
            get => color.a;
            set { Color c = color; c.a = value; color = c; }
        }

        /// <summary>
        /// Size is half the font size per character wide and one font size high, so "Hi" at 36
        /// gives 36 by 36; TextMesh Pro measures real glyphs.
        /// </summary>
        public Vector2 GetPreferredValues(string text) => new Vector2((text ?? "").Length * fontSize * 0.5f, fontSize);
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : Selectable
    {
        public enum ContentType { Password }
        public delegate char OnValidateInput(string text, int charIndex, char addedChar);
        public class OnChangeEvent : UnityEvent<string> { }
        public class SubmitEvent : UnityEvent<string> { }

        private string _text = "";

        public Color caretColor { get; set; } = Color.white;
        public Graphic placeholder { get; set; }
        public RectTransform textViewport { get; set; }
        public ContentType contentType { get; set; }
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public OnValidateInput onValidateInput { get; set; }
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        public SubmitEvent onSubmit { get; set; } = new SubmitEvent();
        public TMP_Text textComponent { get; set; }
        public bool customCaretColor { get; set; }
        public bool richText { get; set; } = true;
        public char asteriskChar { get; set; } = '*';
        public int characterLimit { get; set; }

        public string text
        {
            get => _text;
            set
            {
                string before = _text;
                _text = value ?? "";
                if (_text != before) onValueChanged.Invoke(_text);
            }
        }

        public void ActivateInputField() { }
    }
}
