/*
 * Keeps a static registry of open popup dialogs in the order they were opened, creates new ones
 * from the prefabs set on the scene's PopupDialogsContainer (found through SceneLoader), and
 * positions them. OpenDialog first closes any open dialog carrying the same component T, then
 * instantiates, places and records the new one, so opening through it leaves at most one dialog
 * per type. GetDialog prunes destroyed entries before searching, and MostRecentModal scans from
 * the newest entry backwards. ReplaceMaterialWithTransparent swaps renderers' shared materials and
 * keeps the originals in a second static map, so a later call with false can restore them.
 */
using System.Collections.Generic;
using BaroqueUI;
using UnityEngine;

namespace VRSketch4.Dialog
{
    /* Opens the popup dialogs from their prefabs (one open dialog per type) and places them in front of
     * the user: on a given transform, or where the controller is, facing the head.
     */
    public class PopupDialogsContainer : MonoBehaviour
    {
        public PopupDialog[] dialogPrefabs;          // each with its dialog component (MessageBoxDialog, ...) on the root
        public RectTransform bullePrefab;            // the hint bubble
        public Material transparentMaterial;         // replaces the dialog's materials while a tool is in use

        const float DISTANCE_FROM_CONTROLLER = 0.08f;
        const float DISTANCE_IN_FRONT_OF = 0.03f;
        const float DISTANCE_FROM_HEAD = 0.6f;

        /// <summary>
        /// Opening order matters: newest is last. Entries can be destroyed dialogs until GetDialog
        /// prunes them or Forget removes them.
        /// </summary>
        static readonly List<PopupDialog> open_dialogs = new List<PopupDialog>();
        /// <summary>
        /// Renderer to its original shared material; a renderer is a key exactly while it shows
        /// transparentMaterial through ReplaceMaterialWithTransparent.
        /// </summary>
        static readonly Dictionary<Renderer, Material> replaced_materials = new Dictionary<Renderer, Material>();

        public static T OpenDialog<T>(Controller ctrl, float move_closer = 0f, Transform in_front_of = null,
                                      bool force_non_modal = false, bool temporary = false) where T : MonoBehaviour
        {
            // Closing first keeps one dialog per type and also makes the new dialog the last entry
            // of open_dialogs.
            CloseDialog<T>();
            PopupDialog prefab = null;
            // The loop does not stop at a match, so if several prefabs carry a T, the last one in
            // the array is used.
            foreach (var p in SceneLoader.Get<PopupDialogsContainer>().dialogPrefabs)
                if (p != null && p.GetComponent<T>() != null)
                    prefab = p;
            if (prefab == null)
                throw new System.Exception("no dialog prefab with a " + typeof(T).Name);

            PopupDialog dlg = Instantiate(prefab);
            dlg.name = prefab.name;
            // force_non_modal can only turn modality off, never on for a non-modal prefab.
            dlg.modal = prefab.modal && !force_non_modal;
            PlaceDialog(dlg.transform, ctrl, move_closer, in_front_of);
            // Appended last, so MostRecentModal finds it before any dialog opened earlier.
            open_dialogs.Add(dlg);
            if (temporary)
                dlg.SetTemporary();
            return dlg.GetComponent<T>();
        }

        public static T GetDialog<T>() where T : MonoBehaviour
        {
            // A destroyed Unity object tests false, so this drops dialogs that were destroyed
            // without going through Forget.
            open_dialogs.RemoveAll(d => !d);
            foreach (var dlg in open_dialogs)
            {
                var t = dlg.GetComponent<T>();
                if (t != null)
                    return t;
            }
            return null;
        }

        public static void CloseDialog<T>() where T : MonoBehaviour
        {
            var t = GetDialog<T>();
            if (t != null)
                t.GetComponent<PopupDialog>().DoCloseDialog();
        }

        internal static void Forget(PopupDialog dlg)
        {
            open_dialogs.Remove(dlg);
        }

        internal static PopupDialog MostRecentModal()
        {
            // Walking backwards returns the newest modal dialog; destroyed entries are skipped by
            // the bool test.
            for (int i = open_dialogs.Count - 1; i >= 0; i--)
                if (open_dialogs[i] && open_dialogs[i].modal)
                    return open_dialogs[i];
            return null;
        }

        // shows the open dialog T see-through (or back to normal), e.g. while a tool is used in front of it
        public static void ReplaceMaterialWithTransparent<T>(bool transparent) where T : MonoBehaviour
        {
            var dlg = GetDialog<T>();
            if (dlg == null)
                return;
            var transparent_mat = SceneLoader.Get<PopupDialogsContainer>().transparentMaterial;
            foreach (var rend in dlg.GetComponentsInChildren<Renderer>(true))
            {
                // The original is recorded only the first time, so two calls with true in a row do
                // not overwrite it with the transparent material.
                if (transparent && !replaced_materials.ContainsKey(rend))
                {
                    replaced_materials[rend] = rend.sharedMaterial;
                    rend.sharedMaterial = transparent_mat;
                }
                else if (!transparent && replaced_materials.TryGetValue(rend, out var mat))
                {
                    rend.sharedMaterial = mat;
                    replaced_materials.Remove(rend);
                }
            }
            // Copying the keys lets entries be removed while iterating; renderers destroyed since
            // (for example with their dialog) cannot be restored and are dropped.
            foreach (var rend in new List<Renderer>(replaced_materials.Keys))
                if (!rend)
                    replaced_materials.Remove(rend);
        }

        static void PlaceDialog(Transform tr, Controller ctrl, float move_closer, Transform in_front_of)
        {
            // the canvas' forward points away from the viewer
            if (in_front_of != null)
            {
                // Since forward points away from the viewer, stepping back along it by
                // DISTANCE_IN_FRONT_OF puts the dialog 3 cm on the viewer's side, with the same
                // rotation.
                tr.SetPositionAndRotation(in_front_of.position - in_front_of.forward * DISTANCE_IN_FRONT_OF,
                                          in_front_of.rotation);
                return;
            }
            Transform head = Baroque.GetHeadTransform();
            Vector3 target = ctrl != null ? ctrl.position : head.position + head.forward * DISTANCE_FROM_HEAD;
            Vector3 dir = target - head.position;
            // Limits the upward or downward tilt: dir (0, 1, 1) has magnitude 1.414, so y is
            // clamped to 0.707, giving about 35 degrees of pitch instead of 45.
            dir.y = Mathf.Clamp(dir.y, -0.5f * dir.magnitude, 0.5f * dir.magnitude);
            // When the target is at the head itself, normalizing would give a zero vector;
            // head.forward is used instead.
            if (dir.sqrMagnitude < 1e-8f)
                dir = head.forward;
            dir = dir.normalized;
            // With a controller the dialog goes 8 cm beyond it along the view direction;
            // move_closer is clamped to 0..1 and shrinks that, e.g. 0.5 gives 4 cm. Without one
            // the target is already 0.6 m ahead of the head and no offset is added.
            float behind = ctrl != null ? DISTANCE_FROM_CONTROLLER * (1f - Mathf.Clamp01(move_closer)) : 0f;
            // LookRotation(dir) turns the canvas' forward away from the head, matching the
            // convention noted above.
            tr.SetPositionAndRotation(target + dir * behind, Quaternion.LookRotation(dir, Vector3.up));
        }
    }
}
