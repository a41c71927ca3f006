/*
 * Finds the LocalTool whose collider is nearest a controller and gives it the controller. A small
 * sphere at the controller position is overlapped against colliders on layer 0 only, ignoring
 * triggers. Among colliders that carry a LocalTool, the one with the highest priority that also
 * accepts the controller wins. Priority is the tool's base value plus how far the controller sits
 * in front of the tool along its forward axis.
 */
using System.Linq;
using UnityEngine;
using BaroqueUI;
using UnityEngine.Assertions;
using VRSketch4.Dialog;

namespace VRSketch4
{
    public class LocalTool : MonoBehaviour
    {
        public float localToolPriority;
        const int default_layer_mask = 1 << 0;

        ToolBase local_tool;
        public virtual ToolBase FetchLocalToolBase(Controller ctrl)
        {
            if (local_tool == null)
            {
                // The lookup runs once and is cached. GetComponentInParent also checks this object
                // itself.
                local_tool = this.GetComponentInParent<ToolBase>();
                Debug.Assert(local_tool != null, "no ToolBase from LocalTool in " + this.gameObject.name);
            }
            return local_tool;
        }

        static Collider[] FindColliders(Controller ctrl)
        {
            return FindColliders(ctrl.position);
        }

        public static Collider[] FindColliders(Vector3 position)
        {
            // The radius is 0.035 in world units.
            return Physics.OverlapSphere(position, 0.035f,
                                         default_layer_mask,
                                         QueryTriggerInteraction.Ignore);
        }

        public static bool CtrlIsOver(Controller ctrl, PopupDialogCanvas pdc)
        {
            foreach (var collider in FindColliders(ctrl))
            {
                // Returns true as soon as any overlapped collider belongs to the given dialog.
                if (collider.GetComponentInParent<PopupDialogCanvas>() == pdc)
                    return true;
            }
            return false;
        }

        public static LocalTool FromController(Controller ctrl)
        {
            LocalTool result = null;
            var colliders = FindColliders(ctrl);
            if (colliders.Length > 0)
            {
                var max_pri = float.NegativeInfinity;
                foreach (var c in colliders)
                {
                    // Only the collider's own object is checked, not its parents.
                    var ltool = c.GetComponent<LocalTool>();
                    if (ltool != null)
                    {
                        var pri = ltool.GetLocalToolPriority(ctrl.position);
                        // AcceptController is asked only when the priority would win. On a tie,
                        // the earlier collider stays. Example: two tools with priority 1, where
                        // the controller is 0.02 in front of one, give 1.02 and 1, so the first
                        // wins.
                        if (pri > max_pri && ltool.AcceptController(ctrl))
                        {
                            max_pri = pri;
                            result = ltool;
                        }
                    }
                }
            }
            return result;
        }

        float GetLocalToolPriority(Vector3 ctrl_pos)
        {
            // The signed offset along forward is negative behind the tool.
            var delta_pri = Vector3.Dot(ctrl_pos - transform.position, transform.forward);
            return localToolPriority + delta_pri;
        }

        /// <summary>
        /// Subclasses override this to refuse a controller.
        /// </summary>
        protected virtual bool AcceptController(Controller ctrl)
        {
            return true;
        }
    }
}
