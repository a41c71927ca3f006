/*
 * Draws outline boxes around each subgroup of the current top-level definition, using two
 * O_InstancedBoxEdges components on this object: the first for plain groups and the second for
 * component instances. UpdateGroupFrames opens both overlays for adding, collects boxes while
 * holding read access to the geometry, and afterwards enables only the overlays that received at
 * least one box. TryGetNABounds supplies each box from a group's stored bounds and transform.
 */
using UnityEngine;

namespace VRSketch4
{
    public class StaticGroupFrames : MonoBehaviour
    {
        public static bool TryGetNABounds(GroupDefinition gdef, out NotAlignedBounds nabounds, float expand_extra=0f)
        {
            // Without stored bounds there is nothing to frame, so the caller gets false and a
            // default value.
            Bounds? b = gdef.cdef.external_cdef_bounds;
            if (b == null)
            {
                nabounds = default(NotAlignedBounds);
                return false;
            }
            // A fixed margin of 0.01 plus the caller's extra keeps the box slightly larger than
            // the content.
            nabounds = new NotAlignedBounds(b.Value, gdef.matrix, 0.01f + expand_extra);
            return true;
        }

        public void UpdateGroupFrames()
        {
            // The code indexes [0] and [1], so at least two of these components must be on the
            // same GameObject.
            var overlays = GetComponents<O_InstancedBoxEdges>();
            // Both overlays are restarted even when framing is off, so boxes from an earlier call
            // do not stay visible.
            overlays[0].StartAdding();
            overlays[1].StartAdding();

            bool activated_0 = false;
            bool activated_1 = false;
            Model model = SceneLoader.Get<Model>();
            if (model.frameAroundGroups && model.geometry != null)
            {
                // The using block releases the read access even if drawing a box throws.
                using (Geometry.ReadAccess geometry = model.geometry.WaitReadAccess())
                {
                    ComponentDefinition top_cdef = geometry.CurrentCDef();

                    if (top_cdef.subgroups != null)
                    {
                        foreach (GroupDefinition gdef in top_cdef.subgroups.Values)
                        {
                            NotAlignedBounds nabounds;
                            if (TryGetNABounds(gdef, out nabounds))
                            {
                                O_InstancedBoxEdges overlay;
                                if (gdef.cdef.is_component_instance)
                                {
                                    overlay = overlays[1];
                                    activated_1 = true;
                                }
                                else
                                {
                                    overlay = overlays[0];
                                    activated_0 = true;
                                }
                                ToolBase.OverlayBoxEdges(overlay, nabounds);
                            }
                        }
                    }
                }
            }
            // An overlay that got no box this time is disabled rather than left showing stale
            // edges.
            overlays[0].enabled = activated_0;
            overlays[1].enabled = activated_1;
        }
    }
}
