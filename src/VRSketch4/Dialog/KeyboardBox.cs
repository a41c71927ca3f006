using UnityEngine;
using UnityEngine.UI;

namespace VRSketch4.Dialog
{
    /* The keys of a keyboard inside a dialog page (the warehouse page's keyboardBox): each button under it
     * types into inputField as TextKeypad's keys do; the button named Enter does only what its onClick is
     * set to in the prefab.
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
                    key.onClick.AddListener(() => TextKeypad.Type(inputField, key));
            }
        }
    }
}
