/*
 * Sends a batch of edit operations to the network connection and keeps blinking copies of the
 * affected overlays on screen until removed. ExecuteOperations first checks that a model exists
 * and that edits can be sent. If the batch ends in KApplyGeometry and something is selected, it
 * prepends ops that re-pick and save that selection. It then attaches an ExecuteOp component with
 * a new id to a fresh overlay list, appends a KFeedback carrying that id, and duplicates the
 * current and selection overlays into the list. RemoveBlinkingGameObjects destroys those
 * components by id, and Update pulses the alpha of their material copies.
 */
using System.Collections.Generic;
using UnityEngine;
using BaroqueUI;
using VRSketch4.AffineSpace;
using System;
using System.Linq;

namespace VRSketch4 {

    public class ExecuteOp : MonoBehaviour {

        /// <summary>
        /// Appended as the last description of every batch sent by ExecuteOperations; its id equals
        /// the ExecuteOp component's id, which RemoveBlinkingGameObjects compares against.
        /// </summary>
        [Serializable]
        public class KFeedback {
            public int id;
            public string cmd = "feedback";
        }

        // ------------------------------------------------------------

        Material[] blink_mats = new Material[4];
        /// <summary>
        /// Holds the duplicated overlays; destroyed together with the material copies in Destroy().
        /// </summary>
        OverlayList ovs_blinks;
        /// <summary>
        /// When set, replaces the colour of blink material 1 (surface topology, not for removal) in
        /// UpdateBlink.
        /// </summary>
        Color? use_color;
        /// <summary>
        /// Zero seconds until the first Update, which sets it; blinking phase is measured from it.
        /// </summary>
        Timed.Time time_origin;

        int id;   // id is used by RemoveBlinkingGameObjects()
        /// <summary>
        /// Pre-incremented, so the first id is 1 and ids are never 0; RemoveBlinkingGameObjects
        /// treats 0 as "remove all".
        /// </summary>
        static int _last_id;

        /// <summary>
        /// Ignore leaves selection overlays alone; Blink and ForRemoval both duplicate them as
        /// blinking, and ForRemoval also sets overlay_for_removal on each before duplicating.
        /// </summary>
        public enum BlinkSelected
        {
            Ignore,
            Blink,
            ForRemoval,
        }

        public static void ExecuteOperations(List<object> descriptions,
                                             BlinkSelected blink_selected = BlinkSelected.Ignore,
                                             Color? use_color = null)
        {
            // Without a loaded model nothing is sent and no blink object is created.
            if (!SceneLoader.Get<Model>())
                return;
            if (!SceneLoader.Get<NetworkConn>().IsConnectedForEdits()) {
                // we can't send it!
                SceneLoader.Get<TextOnController>().SetText(
                    TextOnController.Usage.Temporary, "No\nEdits", null, 5);
                return;
            }

            // Last() throws on an empty list, so descriptions must hold at least one op.
            if (descriptions.Last() is KApplyGeometry) {
                Selection sel = SceneLoader.Get<Selection>();
                if (sel.HasSelection()) {
                    // Inserted at index 0 so the selection is re-picked and saved before the rest
                    // of the batch runs.
                    descriptions.InsertRange(0, SaveOldSelectionOps(sel));
                }
            }

            OverlayList ovs = new OverlayList("Wait", null);
            // The blink state lives on the overlay list's parent object, which is where
            // RemoveBlinkingGameObjects later looks for it among the model's children.
            ExecuteOp eop = ovs.GetParent().AddComponent<ExecuteOp>();
            eop.ovs_blinks = ovs;
            eop.use_color = use_color;
            eop.id = ++_last_id;

            // Added after the InsertRange above, so the feedback is the final op even when
            // selection ops were prepended.
            descriptions.Add(new KFeedback { id = eop.id });
            // The wait animation starts only when the connection reports success;
            // RemoveBlinkingGameObjects hides it again.
            if (SceneLoader.Get<NetworkConn>().ExecuteOperations(descriptions, true)) {
                SceneLoader.Get<WaitAnimation>().StartWaitAnimation(true);
            }
            ovs.Start();
            if (ToolBase.GetOverlays() != null) {
                foreach (Overlay o in ToolBase.GetOverlays().EnumCurrentOverlays()) {
                    o.DuplicateToBlinkAfterAccept(ovs, eop);
                }
                // Current overlays are cancelled only after they have been copied into the blink
                // list.
                ToolBase.GetOverlays().CancelCurrentOverlays();
            }
            if (blink_selected != BlinkSelected.Ignore && ToolBase.GetSelectionOverlays() != null) {
                foreach (Overlay o in ToolBase.GetSelectionOverlays().EnumActiveOverlays()) {
                    o.overlay_for_removal = (blink_selected == BlinkSelected.ForRemoval);
                    o.DuplicateToBlinkAfterAccept(ovs, eop);
                }
            }
            ovs.Done();
            // Sets the starting alpha before the first Update: sin(0) = 0 gives 0.55 for even
            // indices, 0.4 for odd ones, 0.75 with use_color.
            eop.UpdateBlink(0);
        }

        static List<object> SaveOldSelectionOps(Selection selection)
        {
            List<object> result = new List<object>();
            foreach (Selection.Select s in selection.currently_selected)
                T_Select.AddPickMsg(result, s, false);
            result.Add(new KSimpleCommand("edit_save_old_selection"));
            return result;
        }

        public static void RemoveBlinkingGameObjects(int remove_id)
        {
            Model model = SceneLoader.Get<Model>();
            bool still_something = false;
            for (int i = model.transform.childCount - 1; i >= 0; i--) {
                Transform child = model.transform.GetChild(i);
                ExecuteOp eop = child.GetComponent<ExecuteOp>();
                if (eop != null) {
                    // With remove_id 3, components with ids 1..3 are destroyed and id 4 is kept;
                    // remove_id 0 destroys every one.
                    if (eop.id <= remove_id || remove_id == 0) {
                        eop.Destroy();
                    }
                    else
                        still_something = true;
                }
            }
            // The wait animation is hidden only when no newer operation is still pending.
            if (!still_something)
                SceneLoader.Get<WaitAnimation>().HideWaitAnimation();
        }

        internal Material GetBlinkMat(MeshTopology topology, bool for_removal = false)
        {
            // Bit 0 marks surface topology (Triangles or Quads), bit 1 marks removal: Lines for
            // removal gives 2, Quads not for removal gives 1.
            int index = ((topology == MeshTopology.Triangles ||
                          topology == MeshTopology.Quads) ? 1 : 0)
                        + (for_removal ? 2 : 0);
            if (blink_mats[index] == null)
                blink_mats[index] = new Material(SceneLoader.Get<Selection>().blinkMaterials[index]);
            return blink_mats[index];
        }

        void Update()
        {
            if (time_origin.seconds == 0) {
                time_origin = Timed.time - 0.012f;   // to be out of phase with ControllerCursor
            }
            UpdateBlink(Timed.time - time_origin);
        }

        void UpdateBlink(float t)
        {
            // Period is 2π/5, about 1.26 s.
            float a = Mathf.Sin(t * 5);

            for (int i = 0; i < blink_mats.Length; i++) {
                if (blink_mats[i] != null) {
                    Color c;
                    // Even indices (line topology) pulse alpha between 0.15 and 0.95, odd ones
                    // between 0.1 and 0.7; index 1 with use_color takes that colour and pulses
                    // between 0.55 and 0.95.
                    if (!use_color.HasValue || i != 1) {
                        c = blink_mats[i].color;
                        if ((i & 1) == 0)
                            c.a = a * 0.4f + 0.55f;
                        else
                            c.a = a * 0.3f + 0.4f;
                    }
                    else {
                        c = use_color.Value;
                        c.a = a * 0.2f + 0.75f;
                    }
                    blink_mats[i].color = c;
                }
            }
        }

        /// <summary>
        /// Releases the overlay list and the material copies; the inner Destroy(m) resolves to
        /// Unity's Object.Destroy overload, not to this method.
        /// </summary>
        void Destroy()
        {
            ovs_blinks.Destroy();
            foreach (var m in blink_mats) {
                if (m)
                    Destroy(m);
            }
        }
    }
}
