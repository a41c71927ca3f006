using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using BaroqueUI;
using UnityEngine;
using UnityEngine.UI;

namespace VRSketch4.Dialog
{
    /* A popup menu (ToolSelectionUI.popupMenuPrefab): one line per PopupMenuItem, made from 'itemPrefab'
     * (a Button with a Text, and an Image named "Icon" used by the items with an icon) and
     * 'separatorPrefab', laid out under the menu's root from its top.  It opens as the temporary popup
     * dialog, in front of the controller, or in front of 'parent' (a dialog, to which it is then
     * attached).  While it is open, the tools are suspended and the menu takes the controllers (slot
     * POPUPDLGTOOL of ToolSelectionUI): a controller that touches it points in it as in a dialog
     * (PopupDialogCanvas), and the trigger clicks.  A click on an item closes the menu, then runs the
     * item's action; the menu button, or the trigger pressed elsewhere, closes it.
     */
    public class PopupMenu : MonoBehaviour
    {
        /// <summary>
        /// Metres from the controller to the menu, away from the head.
        /// </summary>
        const float DISTANCE_FROM_CONTROLLER = 0.08f;
        /// <summary>
        /// Metres the menu sits in front of the parent dialog's plane.
        /// </summary>
        const float DISTANCE_IN_FRONT_OF = 0.03f;
        /// <summary>
        /// Indexed by the item's checkbox value, so that value must stay within 0 to 5.
        /// </summary>
        static readonly string[] CHECKBOX_PREFIX = { "", "☐ ", "✓ ", "○ ", "● ", "" };

        public Button itemPrefab;
        public RectTransform separatorPrefab;
        public float width = 300f, lineHeight = 40f, separatorHeight = 10f;     // in the root's units

        Controller ctrl;
        bool allow_late_bind;
        PopupDialogCanvas canvas;
        object suspended;           // the tools' update events, given back when the menu goes
        bool[] trigger_was_pressed;
        int opened_frame;           // the menu button that opened the menu does not close it

        /* 'align_y': the fraction of the menu's height, from its top, that is at the controller's height.
           Unless 'allow_late_bind', only 'ctrl' can point in the menu, not the other controller. */
        public static void ShowPopup(Controller ctrl, IEnumerable<PopupMenuItem> items, float align_y,
                                     bool allow_late_bind = false, Transform parent = null)
        {
            var menu = Instantiate(SceneLoader.Get<ToolSelectionUI>().popupMenuPrefab);
            var dlg = menu.GetComponent<PopupDialog>();
            if (dlg == null)        // not '??': Unity's missing component is a "fake null" object
                dlg = menu.gameObject.AddComponent<PopupDialog>();
            dlg.SetTemporary();
            menu.canvas = menu.GetComponent<PopupDialogCanvas>();
            if (menu.canvas == null)
                menu.canvas = menu.gameObject.AddComponent<PopupDialogCanvas>();
            menu.ctrl = ctrl;
            menu.allow_late_bind = allow_late_bind;
            menu.Build(items.ToList(), align_y);
            menu.Place(parent);

            var controllers = Baroque.GetControllers();
            // Snapshot of the triggers: a trigger already held when the menu opens is not a press,
            // so it neither clicks nor closes the menu.
            menu.trigger_was_pressed = controllers.Select(c => c.triggerPressed).ToArray();
            menu.opened_frame = Time.frameCount;
            // Must stay the last non-null field set here: OnDisable gives the tools back only when
            // it is non-null.
            menu.suspended = ToolBase.SuspendControllersUpdate();
            SceneLoader.Get<ToolSelectionUI>().SetUpdateEvent(ToolSelectionUI.UpdateEventNum.POPUPDLGTOOL, menu.ControllersUpdate);
        }

        void Build(List<PopupMenuItem> items, float align_y)
        {
            // Example: three lines and one separator at 40 and 10 give a height of 130.
            float height = items.Sum(item => item == PopupMenuItem.separator ? separatorHeight : lineHeight);
            // With align_y = 0.5 and a height of 130, the top is at 65 and the last line ends at
            // -65, so the origin is half way down.
            float top = align_y * height, y = top;
            foreach (var item in items)
            {
                if (item == PopupMenuItem.separator)
                {
                    if (separatorPrefab != null)
                        Layout(Instantiate(separatorPrefab, transform), 0, 1, y, separatorHeight);
                    y -= separatorHeight;
                    continue;
                }
                // One button per column on the same line; a plain item is a single column.
                string[] texts = item.columns ?? new[] { item.text };
                for (int i = 0; i < texts.Length; i++)
                    AddButton(item, i, texts.Length, y);
                y -= lineHeight;
            }

            // what the controller touches: a quad over the lines
            var quad = new Mesh { name = "popup menu" };
            // Spans from the bottom reached by the loop up to 'top', over the full width, so it
            // covers exactly the built lines and gaps.
            quad.vertices = new[] { new Vector3(-width / 2, y, 0f), new Vector3(-width / 2, top, 0f),
                                    new Vector3(width / 2, top, 0f), new Vector3(width / 2, y, 0f) };
            quad.triangles = new[] { 0, 1, 2, 0, 2, 3 };
            var collider = GetComponent<MeshCollider>();
            if (collider == null)
                collider = gameObject.AddComponent<MeshCollider>();
            collider.sharedMesh = quad;
        }

        void AddButton(PopupMenuItem item, int column, int columns, float y)
        {
            var button = Instantiate(itemPrefab, transform);
            var tr = (RectTransform)button.transform;
            Layout(tr, column, columns, y, lineHeight);
            var label = button.GetComponentInChildren<Text>(true);
            if (label.rectTransform != null)
                label.rectTransform.sizeDelta = tr.sizeDelta;     // stretched over the line
            // Only column 0 gets the checkbox prefix and the symbol; the other columns show their
            // text as is.
            label.text = column > 0 ? item.columns[column] :
                         CHECKBOX_PREFIX[(int)item.checkbox] + (item.symbol != null ? item.symbol + " " : "") + (item.columns?[0] ?? item.text);
            // Rich text tags are dropped from the name, e.g. "<b>Open</b>" gives "Open".
            button.name = Regex.Replace(label.text, "<[^>]*>", "");
            // Items without an action are still shown but cannot be clicked.
            button.interactable = item.HasAction;
            button.onClick.AddListener(() => Click(item, column));
            if (item.help != null)
                button.gameObject.AddComponent<HintInPopupDialog>().hint = item.help;
            var icon = tr.Find("Icon")?.GetComponent<Image>();
            if (icon != null)
            {
                icon.gameObject.SetActive(item.icon != null);
                icon.sprite = item.icon;
                icon.color = item.icon_color;
            }
        }

        // a line, or its column, whose top is at 'y'
        void Layout(RectTransform tr, int column, int columns, float y, float height)
        {
            tr.gameObject.SetActive(true);      // the prefab's line may be an inactive child of the menu
            float w = width / columns;
            tr.sizeDelta = new Vector2(w, height);
            // Example: width 300 and two columns give w = 150, so column 1 is centred at x = 75;
            // the line's centre is half its height below 'y'.
            tr.localPosition = new Vector3(-width / 2 + w * (column + 0.5f), y - height / 2, 0f);
            tr.localRotation = Quaternion.identity;
        }

        void Place(Transform parent)
        {
            Transform tr = transform;
            if (parent != null)
            {
                // Minus forward brings it toward the viewer. Because the world pose is kept, the
                // menu stays where it is placed here.
                tr.SetPositionAndRotation(parent.position - parent.forward * DISTANCE_IN_FRONT_OF, parent.rotation);
                tr.SetParent(parent, true);
                return;
            }
            // behind the controller, seen from the head; the canvas' forward points away from the viewer
            Vector3 head = Baroque.GetHeadTransform().position;
            Vector3 dir = ctrl.position - head;
            // Flattened so that the menu stays upright; if the controller is straight above or
            // below the head, world forward is used.
            dir.y = 0f;
            dir = dir.sqrMagnitude > 1e-8f ? dir.normalized : Vector3.forward;
            tr.SetPositionAndRotation(ctrl.position + dir * DISTANCE_FROM_CONTROLLER, Quaternion.LookRotation(dir, Vector3.up));
        }

        void ControllersUpdate(Controller[] controllers)
        {
            for (int i = 0; i < controllers.Length; i++)
            {
                var c = controllers[i];
                // A press is a rising edge. A controller beyond the snapshot counts as not held
                // before, and its state is never stored.
                bool press = c.triggerPressed && !(i < trigger_was_pressed.Length && trigger_was_pressed[i]);
                // A release only counts for a controller the canvas records as pressing.
                bool release = !c.triggerPressed && canvas.CurrentlyPressing(c) != null;
                // Stored before a possible early return, so the edge is not seen twice.
                if (i < trigger_was_pressed.Length)
                    trigger_was_pressed[i] = c.triggerPressed;
                bool over = (allow_late_bind || c == ctrl) && LocalTool.CtrlIsOver(c, canvas);
                // The menu button in the frame that opened the menu is ignored. A press outside
                // the menu closes it.
                if ((c.MenuClick && Time.frameCount != opened_frame) || (press && !over))
                {
                    Close();
                    return;
                }
                if (over)
                {
                    canvas.Enter(c);
                    canvas.MouseMove(c);
                }
                else if (canvas.CurrentlyPressing(c) == null)
                    canvas.Leave(c);
                if (press)
                    canvas.MouseDown(c);
                else if (release)
                    canvas.MouseUp(c);
            }
        }

        void Click(PopupMenuItem item, int column)
        {
            // The menu is closed before the action runs.
            Close();
            item.Invoke(column);
        }

        void Close()
        {
            GetComponent<PopupDialog>().DoCloseDialog();
        }

        // however the menu goes (also when another popup opens), the tools get the controllers back
        void OnDisable()
        {
            // OnDisable may run again, e.g. on destroy after disabling; the tools are given back
            // only once.
            if (suspended == null)
                return;
            var tsel_ui = SceneLoader.Get<ToolSelectionUI>();
            // The slot is cleared only if it still holds this menu's handler, since another popup
            // may already own it.
            if (tsel_ui.GetUpdateEvent(ToolSelectionUI.UpdateEventNum.POPUPDLGTOOL) == (ControllersUpdateEvent)ControllersUpdate)
                tsel_ui.SetUpdateEvent(ToolSelectionUI.UpdateEventNum.POPUPDLGTOOL, null);
            ToolBase.RestoreControllersUpdate(suspended);
            suspended = null;
        }
    }
}
