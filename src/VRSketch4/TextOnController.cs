using BaroqueUI;
using UnityEngine;
using UnityEngine.UI;
using Time = BaroqueUI.Timed.Time;

namespace VRSketch4
{
    /* The text shown on the controllers: what the tool says (e.g. a length), the scale while the user
     * scales the model, short messages ("saved", errors).  One text per Usage; of those set, the one that
     * comes last in Usage is shown (ToolOverride with no text hides the tool's text while a menu is open).
     * A text can come with a scroll handler, which the joystick then drives: 'scroll_y' accumulates the
     * movement and the handler takes what it uses out of it.  It runs each frame in the slot TEXTONCTRL of
     * ToolSelectionUI.
     */
    public class TextOnController : MonoBehaviour
    {
        /// <summary>
        /// Order matters: Current() shows the set entry with the highest value, so a later Usage
        /// covers the earlier ones.
        /// </summary>
        public enum Usage { Tool, ToolOverride, Scale, Temporary }
        public delegate void ScrollWheelMoved(Controller controller, ref float scroll_y, float from_joystick);

        const float JOYSTICK_DEAD_ZONE = 0.1f;
        const float JOYSTICK_SPEED = 1.5f;      // scroll units per second at full tilt

        public Text labelPrefab;        // the label put on each controller; null: a plain Text
        public Vector3 labelPosition = new Vector3(0f, 0.035f, 0.01f);
        public float labelScale = 0.0008f;

        class Entry
        {
            internal string text;
            internal ScrollWheelMoved scroll;
            internal Time end;
        }
        readonly Entry[] entries = new Entry[4];
        Text[] labels = new Text[0];
        ScrollWheelMoved current_scroll;
        float scroll_y;

        // 'timeout' > 0: the text goes that many seconds after this call, unless set again
        public void SetText(Usage usage, string text, ScrollWheelMoved scroll = null, float timeout = 0f)
        {
            // Replaces any earlier entry for this usage, including its handler and timeout.
            entries[(int)usage] = new Entry
            {
                text = text,
                scroll = scroll,
                end = timeout > 0f ? Timed.time + timeout : Time.PositiveInfinity,
            };
        }

        public void Deactivate(Usage usage)
        {
            entries[(int)usage] = null;
        }

        Entry Current()
        {
            // Walks from the last Usage down, so the latest Usage that is set wins. An entry
            // counts even when its text is null, which is how ToolOverride hides the tool's text.
            // Expired entries are dropped as they are met, so a timed-out Temporary text reveals
            // the one below it.
            for (int i = entries.Length - 1; i >= 0; i--)
            {
                if (entries[i] != null && entries[i].end <= Timed.time)
                    entries[i] = null;
                if (entries[i] != null)
                    return entries[i];
            }
            return null;
        }

        public bool ScrollWheelEnabled()
        {
            return Current()?.scroll != null;
        }

        void Start()
        {
            SceneLoader.Get<ToolSelectionUI>().SetUpdateEvent(ToolSelectionUI.UpdateEventNum.TEXTONCTRL, ControllersUpdate);
        }

        void ControllersUpdate(Controller[] controllers)
        {
            var current = Current();
            // Resize keeps the labels already made at the lower indices.
            if (labels.Length != controllers.Length)
                System.Array.Resize(ref labels, controllers.Length);
            for (int i = 0; i < controllers.Length; i++)
                ShowLabel(i, controllers[i], current?.text);

            var scroll = current?.scroll;
            // Any change of handler, to or from none included, clears the accumulated movement, so
            // leftover scroll never reaches a different handler.
            if (scroll != current_scroll)
                scroll_y = 0f;
            current_scroll = scroll;
            if (scroll == null)
                return;
            foreach (var ctrl in controllers)
            {
                float y = ctrl.touchpadPosition.y;
                // Tilt inside the dead zone neither adds to scroll_y nor calls the handler for
                // that controller.
                if (Mathf.Abs(y) < JOYSTICK_DEAD_ZONE)
                    continue;
                // Independent of frame rate: full tilt (y = 1) at 90 frames per second adds 1.5 /
                // 90, about 0.017, per frame.
                scroll_y += y * JOYSTICK_SPEED * UnityEngine.Time.deltaTime;
                // All controllers feed the same scroll_y, so the handler sees their movement
                // combined.
                scroll(ctrl, ref scroll_y, y);
            }
        }

        void ShowLabel(int index, Controller ctrl, string text)
        {
            var label = labels[index];
            // Null or empty text hides the label but keeps it for reuse.
            if (string.IsNullOrEmpty(text))
            {
                if (label)
                    label.gameObject.SetActive(false);
                return;
            }
            if (!label)
            {
                if (labelPrefab != null)
                    label = Instantiate(labelPrefab, ctrl.transform);
                else
                {
                    // Built here when there is no prefab. SetParent with false keeps local values,
                    // so labelScale is the size relative to the controller.
                    label = new GameObject("TextOnController").AddComponent<Text>();
                    label.transform.SetParent(ctrl.transform, false);
                    label.transform.localScale = Vector3.one * labelScale;
                }
                label.transform.localPosition = labelPosition;
                labels[index] = label;
            }
            label.gameObject.SetActive(true);
            label.text = text;
        }
    }
}
