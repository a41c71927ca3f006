/*
 * OpenKeypad opens the keypad through PopupDialogsContainer (closing any keypad already open),
 * fills in title and text, and stores the callback. Awake wires every button under keysRoot to
 * KeyPressed, which handles Enter, Cancel and Shift itself and passes all other keys to Type.
 * Shift is one-shot: the Shift key toggles it, and it is reset after any key other than Backspace
 * and Space; it works by rewriting the button labels, so Type simply appends the label as shown.
 */
using BaroqueUI;
using UnityEngine;
using UnityEngine.UI;

namespace VRSketch4.Dialog
{
    /* A keyboard dialog to type a line of text.  Each button under keysRoot types the text of its label,
     * except the buttons named Enter (accept), Cancel, Backspace, Shift and Space.
     */
    public class TextKeypad : MonoBehaviour
    {
        public delegate void TextEntered(string text);

        public Text titleText;
        public InputField inputField;
        public Transform keysRoot;

        TextEntered on_set_text;
        bool shift;

        public static void OpenKeypad(Controller ctrl, string title_text, string initial_text, TextEntered on_set_text,
                                      Transform in_front_of)
        {
            var dlg = PopupDialogsContainer.OpenDialog<TextKeypad>(ctrl, 0f, in_front_of);
            dlg.titleText.text = title_text;
            dlg.inputField.text = initial_text ?? "";
            // Caret at the end so typed keys visibly append to the initial text.
            dlg.inputField.caretPosition = dlg.inputField.text.Length;
            dlg.on_set_text = on_set_text;
        }

        void Awake()
        {
            foreach (var btn in keysRoot.GetComponentsInChildren<Button>(true))
            {
                var key = btn;
                key.onClick.AddListener(() => KeyPressed(key));
            }
        }

        void KeyPressed(Button key)
        {
            string text = inputField.text;
            switch (key.name)
            {
                case "Enter":
                    // The text was read before closing; the callback receives it after the dialog
                    // is closed.
                    GetComponent<PopupDialog>().DoCloseDialog();
                    on_set_text?.Invoke(text);
                    return;
                case "Cancel":
                    GetComponent<PopupDialog>().DoCloseDialog();
                    return;
                case "Shift":
                    SetShift(!shift);
                    return;
            }
            Type(inputField, key);
            // Backspace and Space keep shift on; any key that types a label ends it.
            if (key.name != "Backspace" && key.name != "Space")
                SetShift(false);
        }

        // a key that types into 'field': Backspace, Space, or the text of its label (also KeyboardBox's keys)
        public static void Type(InputField field, Button key)
        {
            string text = field.text;
            switch (key.name)
            {
                case "Backspace":
                    // Backspace on empty text leaves it empty.
                    if (text.Length > 0)
                        text = text.Substring(0, text.Length - 1);
                    break;
                case "Space":
                    text += " ";
                    break;
                default:
                    // The label's current text, so with shift on a key labelled "a" shows and
                    // types "A".
                    text += key.GetComponentInChildren<Text>().text;
                    break;
            }
            field.text = text;
            field.caretPosition = text.Length;
        }

        void SetShift(bool value)
        {
            shift = value;
            foreach (var key in keysRoot.GetComponentsInChildren<Button>(true))
            {
                var label = key.GetComponentInChildren<Text>(true);
                // Only one-character labels change case, so labels such as "Enter" or "Space" stay
                // as they are.
                if (label != null && label.text.Length == 1)
                    label.text = shift ? label.text.ToUpperInvariant() : label.text.ToLowerInvariant();
            }
        }
    }
}
