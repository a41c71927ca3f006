using UnityEngine;
using UnityEngine.UI;
using VRSketchCloud;

namespace VRSketch4
{
    /* The panel where the user types the 9-digit code of a collaboration session shown by SketchUp:
     * buttons under keysRoot named "0".."9" and "Backspace".  With 9 digits it joins the session
     * (MultiPlayerNetworking).  NetworkConn also gives it the code of a "multiedit:<code>" URL.
     */
    public class CollabCode : MonoBehaviour
    {
        public const int CODE_LENGTH = 9;

        public Text codeText;
        public Text statusText;
        public Transform keysRoot;

        string code = "";
        static MultiPlayerNetworking session;

        void Awake()
        {
            foreach (var btn in keysRoot.GetComponentsInChildren<Button>(true))
            {
                string key = btn.name;
                // key is declared inside the loop, so each listener captures its own button name.
                btn.onClick.AddListener(() => KeyPressed(key));
            }
            ShowCode();
        }

        void KeyPressed(string key)
        {
            int old_length = code.Length;
            if (key == "Backspace")
            {
                if (code.Length > 0)
                    code = code.Substring(0, code.Length - 1);
            }
            else if (key.Length == 1 && char.IsDigit(key[0]) && code.Length < CODE_LENGTH)
                code += key;
            ShowCode();
            if (code.Length == CODE_LENGTH && old_length < CODE_LENGTH)     // not again for a key that changes nothing
                Join();
        }

        void ShowCode()
        {
            // "123 456 7__"
            string shown = code.PadRight(CODE_LENGTH, '_');
            // Padding guarantees at least 9 characters for the substrings; a longer code sent by
            // NetworkConn shows its extra characters in the last group.
            codeText.text = shown.Substring(0, 3) + " " + shown.Substring(3, 3) + " " + shown.Substring(6);
        }

        public void SendCodeFromNetworkConn(string new_code)
        {
            // Joins with whatever code is given, without the keypad's length and digit checks.
            code = new_code.Trim();
            ShowCode();
            Join();
        }

        void Join()
        {
            // session is static, so it is shared by every panel; the old one is shut down before a
            // new one starts.
            session?.Shutdown();
            statusText.text = "connecting...";
            session = new MultiPlayerNetworking(code, status =>
            {
                // Unity's null test: the status may arrive after this panel is destroyed.
                if (this)
                    statusText.text = status;
            });
        }
    }
}
