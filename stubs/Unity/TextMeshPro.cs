// Stand-in for TextMesh Pro (TMPro): texts that hold their string and font settings, and an input
// field that takes the keyboard while focused and tells its listeners of changes.
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    /// <summary>
    /// Text components only hold their string and settings. Typed keys reach the one focused input
    /// field through the frame hook registered in the static constructor, so typing affects a field
    /// only from ActivateInputField until it submits, leaves, or stops being active and enabled.
    /// </summary>
    public enum TextAlignmentOptions { TopLeft, Center, MidlineLeft }
    public enum FontStyles { Normal, Bold }
    public enum TextOverflowModes { Overflow, Ellipsis }

    public class TMP_FontAsset : ScriptableObject { }

    public class TMP_Text : Graphic
    {
        public string text = "";
        public TMP_FontAsset font;
        public Material fontSharedMaterial;
        public bool enableAutoSizing;
        public float fontSize = 16f, fontSizeMin, fontSizeMax;
        public TextAlignmentOptions alignment;
        public FontStyles fontStyle;
        public bool richText = true;
        public bool enableWordWrapping;
        public TextOverflowModes overflowMode;
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : Selectable
    {
        public class OnChangeEvent : UnityEvent<string> { }
        public class SubmitEvent : UnityEvent<string> { }
        public class SelectionEvent : UnityEvent<string> { }

        // The field that holds the keyboard, if any.
        private static TMP_InputField s_focused;

        public OnChangeEvent onValueChanged = new OnChangeEvent();
        public SubmitEvent onSubmit = new SubmitEvent();
        public SubmitEvent onEndEdit = new SubmitEvent();
        public SelectionEvent onSelect = new SelectionEvent();
        public SelectionEvent onDeselect = new SelectionEvent();
        public bool restoreOriginalTextOnEscape = true;
        public Graphic placeholder;
        public TMP_Text textComponent;
        public RectTransform textViewport;
        private string m_text = "";
        private string m_before = "";

        static TMP_InputField() { Frames.BeforeUpdate += TakeKeys; }

        public string text
        {
            get => m_text;
            set
            {
                if (m_text == (value ?? "")) return;
                SetTextWithoutNotify(value);
                onValueChanged.Invoke(m_text);
            }
        }

        public bool isFocused => s_focused == this && this != null;

        public void SetTextWithoutNotify(string value)
        {
            m_text = value ?? "";
            if (textComponent != null) textComponent.text = m_text;
        }

        public void ActivateInputField()
        {
            if (isFocused || !isActiveAndEnabled) return;
            s_focused?.DeactivateInputField();
            s_focused = this;
            m_before = m_text;
            EventSystem.current?.SetSelectedGameObject(gameObject);
            onSelect.Invoke(m_text);
        }

        public void DeactivateInputField()
        {
            if (!isFocused) return;
            s_focused = null;
            onEndEdit.Invoke(m_text);
            if (EventSystem.current != null && EventSystem.current.currentSelectedGameObject == gameObject)
            {
                EventSystem.current.SetSelectedGameObject(null);
                onDeselect.Invoke(m_text);
            }
        }

        // The focused field reads the frame's keys: characters are typed in, Backspace deletes,
        // Return submits and Escape leaves.
        private static void TakeKeys()
        {
            TMP_InputField field = s_focused;
            if (field == null) return;
            if (!field.isActiveAndEnabled) { field.DeactivateInputField(); return; }
            if (Input.inputString.Length > 0) field.text += Input.inputString;
            if (Input.GetKeyDown(KeyCode.Backspace) && field.m_text.Length > 0) field.text = field.m_text.Substring(0, field.m_text.Length - 1);
            if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
            {
                field.onSubmit.Invoke(field.m_text);
                field.DeactivateInputField();
            }
            else if (Input.GetKeyDown(KeyCode.Escape))
            {
                if (field.restoreOriginalTextOnEscape) field.text = field.m_before;
                field.DeactivateInputField();
            }
        }
    }
}
