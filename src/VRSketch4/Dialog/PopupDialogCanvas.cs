using System.Collections.Generic;
using BaroqueUI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace VRSketch4.Dialog
{
    /* The canvas of a popup dialog.  A controller (or a hand's index tip) over it is a cursor: Enter,
     * MouseMove, MouseDown, MouseUp and Leave turn it into the pointer events of the UI element under it,
     * like Unity's EventSystem does for a mouse.  The caller decides when a controller is over the canvas
     * (PopupDialogTool, QuestHands).  Hints (HintInPopupDialog) show after a short hover.
     */
    public class PopupDialogCanvas : MonoBehaviour
    {
        const float HINT_DELAY = 0.6f;

        public static Controller most_recent_ctrl { get; private set; }

        // the event data sent to the UI elements: also says which controller and where on the canvas
        public class PointerData : PointerEventData
        {
            public Controller ctrl;
            public Vector3 world_position;
        }

        class Cursor
        {
            internal PointerData data;
            internal List<GameObject> hovered = new List<GameObject>();    // the element under the cursor and its parents
            internal GameObject pressed, click_target;
            internal float hover_since;
            internal GameObject hint;
        }

        readonly Dictionary<Controller, Cursor> cursors = new Dictionary<Controller, Cursor>();

        void OnDisable()
        {
            foreach (var ctrl in new List<Controller>(cursors.Keys))
                Leave(ctrl);
        }

        bool AcceptsInput()
        {
            var exclusive = PopupDialog.ExclusiveCanvas();
            return exclusive == null || exclusive == this;
        }

        public void Enter(Controller ctrl)
        {
            if (!AcceptsInput() || cursors.ContainsKey(ctrl))
                return;
            cursors[ctrl] = new Cursor { data = new PointerData { ctrl = ctrl } };
            most_recent_ctrl = ctrl;
            MouseMove(ctrl);
        }

        public void Leave(Controller ctrl)
        {
            if (ctrl == null || !cursors.TryGetValue(ctrl, out var cursor))
                return;
            cursors.Remove(ctrl);
            if (cursor.pressed != null)
                Send<IPointerUpHandler>(cursor.pressed, h => h.OnPointerUp(cursor.data));
            SetHovered(cursor, null);
        }

        // hides the cursor of 'ctrl', e.g. when a menu or keypad opens in front of the dialog
        public void HideCursor(Controller ctrl)
        {
            Leave(ctrl);
        }

        public void MouseMove(Controller ctrl)
        {
            if (!cursors.TryGetValue(ctrl, out var cursor))
                return;
            Vector3 world = ctrl.position;
            cursor.data.world_position = world;
            Vector3 local = transform.InverseTransformPoint(world);
            cursor.data.position = new Vector2(local.x, local.y);
            SetHovered(cursor, Raycast(world));
            if (cursor.hovered.Count > 0)
                Send<ICustomPointerHoverHandler>(cursor.hovered[0], h => h.OnHover(cursor.data));
        }

        public void MouseDown(Controller ctrl)
        {
            if (!cursors.TryGetValue(ctrl, out var cursor))
                return;
            most_recent_ctrl = ctrl;
            MouseMove(ctrl);
            DestroyHint(cursor);
            if (cursor.hovered.Count == 0)
                return;
            GameObject target = cursor.hovered[0];
            cursor.pressed = Send<IPointerDownHandler>(target, h => h.OnPointerDown(cursor.data)) ?? target;
            cursor.click_target = Find<IPointerClickHandler>(target);
        }

        public void MouseUp(Controller ctrl)
        {
            if (!cursors.TryGetValue(ctrl, out var cursor) || cursor.pressed == null)
                return;
            most_recent_ctrl = ctrl;
            GameObject pressed = cursor.pressed, click_target = cursor.click_target;
            cursor.pressed = cursor.click_target = null;
            Send<IPointerUpHandler>(pressed, h => h.OnPointerUp(cursor.data));
            if (click_target != null && cursor.hovered.Contains(click_target))
                Send<IPointerClickHandler>(click_target, h => h.OnPointerClick(cursor.data));
        }

        // the element that 'ctrl' is pressing on, or null
        public GameObject CurrentlyPressing(Controller ctrl)
        {
            return cursors.TryGetValue(ctrl, out var cursor) ? cursor.pressed : null;
        }

        // where the cursor of 'ctrl' is, in the canvas' local coordinates; null if not over it
        public Vector2? CursorPosition(Controller ctrl)
        {
            return cursors.TryGetValue(ctrl, out var cursor) ? cursor.data.position : (Vector2?)null;
        }

        // nothing selected any more
        public static void Deselect()
        {
            foreach (var selectable in FindObjectsOfType<Selectable>())
                selectable.OnDeselect(null);
        }

        // the topmost UI graphic under 'world', like Unity's GraphicRaycaster: later in the hierarchy is drawn on top
        GameObject Raycast(Vector3 world)
        {
            GameObject best = null;
            foreach (var graphic in GetComponentsInChildren<Graphic>())
            {
                var rtr = graphic.rectTransform;
                if (rtr == null || !graphic.IsActive() || !graphic.raycastTarget || InHint(rtr))
                    continue;
                Vector3 p = rtr.InverseTransformPoint(world);
                if (rtr.rect.Contains(new Vector2(p.x, p.y)))
                    best = graphic.gameObject;
            }
            return best;
        }

        bool InHint(Transform tr)
        {
            for (; tr != null && tr != transform; tr = tr.parent)
                foreach (var cursor in cursors.Values)
                    if (cursor.hint && cursor.hint.transform == tr)
                        return true;
            return false;
        }

        void SetHovered(Cursor cursor, GameObject target)
        {
            var chain = new List<GameObject>();
            for (var tr = target != null ? target.transform : null; tr != null; tr = tr.parent)
            {
                chain.Add(tr.gameObject);
                if (tr == transform)
                    break;
            }
            if (chain.Count == cursor.hovered.Count && (chain.Count == 0 || chain[0] == cursor.hovered[0]))
                return;

            DestroyHint(cursor);
            var old_chain = cursor.hovered;
            cursor.hovered = chain;
            cursor.hover_since = Time.unscaledTime;
            foreach (var go in old_chain)
                if (go && go.activeInHierarchy && !chain.Contains(go))     // as ExecuteEvents: not to an object made inactive since
                    foreach (var h in go.GetComponents<IPointerExitHandler>())
                        h.OnPointerExit(cursor.data);
            foreach (var go in chain)
                if (!old_chain.Contains(go))
                    foreach (var h in go.GetComponents<IPointerEnterHandler>())
                        h.OnPointerEnter(cursor.data);
        }

        // the first of 'go' and its parents that handles T
        GameObject Find<T>(GameObject go) where T : class
        {
            for (var tr = go.transform; tr != null; tr = tr.parent)
            {
                if (tr.GetComponent<T>() != null)
                    return tr.gameObject;
                if (tr == transform)
                    break;
            }
            return null;
        }

        // sends to the first of 'go' and its parents that handles T, like ExecuteEvents.ExecuteHierarchy
        GameObject Send<T>(GameObject go, System.Action<T> call) where T : class
        {
            var handler_go = go ? Find<T>(go) : null;
            if (handler_go != null)
                foreach (var h in handler_go.GetComponents<T>())
                    call(h);
            return handler_go;
        }

        void DestroyHint(Cursor cursor)
        {
            if (cursor.hint)
                Destroy(cursor.hint);
            cursor.hint = null;
        }

        void Update()
        {
            foreach (var kv in cursors)
            {
                var cursor = kv.Value;
                if (cursor.hint != null || cursor.pressed != null || cursor.hovered.Count == 0 ||
                        Time.unscaledTime - cursor.hover_since < HINT_DELAY)
                    continue;
                var hint = cursor.hovered[0].GetComponentInParent<HintInPopupDialog>();
                while (hint != null && hint.delegateTo != null && hint.delegateTo != hint)
                    hint = hint.delegateTo;
                if (hint != null && !string.IsNullOrEmpty(hint.hint))
                    cursor.hint = hint.CreateHint(kv.Key);
                cursor.hover_since = float.PositiveInfinity;   // once per hover
            }
        }
    }
}
