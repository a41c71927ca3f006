using UnityEngine;
using UnityEngine.UI;

namespace VRSketch4.Dialog
{
    /* The keys of a keyboard inside a dialog page (the warehouse page's keyboardBox): each button under it
     * types the text of its label into inputField, except the buttons named Backspace and Space; the
     * button named Enter does only what its onClick is set to in the prefab.
     */
    public class KeyboardBox : MonoBehaviour
    {
        public InputField inputField;

        void Awake()
        {
            foreach (var btn in GetComponentsInChildren<Button>(true))
            {
                var key = btn;
                if (key.name != "Enter")
                    key.onClick.AddListener(() => KeyPressed(key));
            }
        }

        void KeyPressed(Button key)
        {
            string text = inputField.text;
            switch (key.name)
            {
                case "Backspace":
                    if (text.Length > 0)
                        text = text.Substring(0, text.Length - 1);
                    break;
                case "Space":
                    text += " ";
                    break;
                default:
                    text += key.GetComponentInChildren<Text>().text;
                    break;
            }
            inputField.text = text;
            inputField.caretPosition = text.Length;
        }
    }
}
