using UnityEngine;
using UnityEngine.Events;

namespace VRSketch4
{
    /* One line of a PopupMenu: a text with an action (null: shown greyed out), with a checkbox or bullet,
     * an icon or a symbol before it, and a hint shown while hovering; or a title line; or several texts
     * side by side, whose action gets the index of the one clicked; or the separator.
     */
    public class PopupMenuItem
    {
        public enum ECheckbox { None, Unchecked, Checked, NoBullet, Bullet, Centered }

        public static readonly PopupMenuItem separator = new PopupMenuItem((string)null, (UnityAction)null);

        public readonly string text;
        public readonly string[] columns;       // several texts side by side, or null
        public readonly ECheckbox checkbox;
        public readonly UnityAction action;
        public readonly UnityAction<int> column_action;
        public readonly string help;
        public readonly string symbol;          // shown before the text, e.g. "■"
        public readonly Sprite icon;
        public readonly Color icon_color = Color.white;

        public PopupMenuItem(string text, UnityAction action, string help = null)
            : this(text, ECheckbox.None, action, help)
        {
        }

        public PopupMenuItem(string text, ECheckbox checkbox, UnityAction action = null, string help = null)
        {
            this.text = text;
            this.checkbox = checkbox;
            this.action = action;
            this.help = help;
        }

        public PopupMenuItem(string text, string symbol, UnityAction action, string help = null)
            : this(text, ECheckbox.None, action, help)
        {
            this.symbol = symbol;
        }

        public PopupMenuItem(string text, Sprite icon, Color icon_color, UnityAction action, string help = null)
            : this(text, ECheckbox.None, action, help)
        {
            this.icon = icon;
            this.icon_color = icon_color;
        }

        public PopupMenuItem(string[] columns, UnityAction<int> action, string help = null)
        {
            this.columns = columns;
            column_action = action;
            this.help = help;
        }

        public bool HasAction => action != null || column_action != null;

        public void Invoke(int column)
        {
            if (column_action != null)
                column_action(column);
            else
                action?.Invoke();
        }

        public static UnityAction ActionIf(bool condition, UnityAction action)
        {
            return condition ? action : null;
        }

        public static ECheckbox CheckedIf(bool condition)
        {
            return condition ? ECheckbox.Checked : ECheckbox.Unchecked;
        }

        public static ECheckbox BulletIf(bool condition)
        {
            return condition ? ECheckbox.Bullet : ECheckbox.NoBullet;
        }
    }
}
