/*
 * Swaps every renderer material under a GameObject for a grayed-out copy, or back again. Each copy
 * is made once per source material and cached in two static dictionaries that map in both
 * directions. Graying out again reuses the same copy, and reversing looks each copy up to find its
 * source. Materials that were never grayed pass through the reverse step unchanged.
 */
using System.Collections.Generic;
using UnityEngine;

namespace VRSketch4 {

    public static class ColorizePointer {
        static Dictionary<Material, Material> normal2grayed = new Dictionary<Material, Material>();
        static Dictionary<Material, Material> grayed2normal = new Dictionary<Material, Material>();

        public static void SetGrayedOutMaterials(GameObject go, bool grayed) {
            if (grayed)
                GrayOutMaterials(go);
            else
                ReverseGrayOutMaterials(go);
        }

        static void GrayOutMaterials(GameObject go) {
            foreach (var ro in go.GetComponentsInChildren<Renderer>()) {
                var mats = ro.sharedMaterials;

                for (int i = 0; i < mats.Length; i++) {
                    Material mat = mats[i];
                    if (!normal2grayed.TryGetValue(mat, out var gmat)) {
                        // A material that is already a gray copy is left as it is, so graying out
                        // twice does not make a copy of a copy.
                        if (grayed2normal.ContainsKey(mat))   // it is itself a grayed-out one:
                            continue;                         // skip it
                        gmat = new Material(mat);
                        gmat.name += " (GrayedOut)";
                        if (mat.HasProperty("_Color"))
                            gmat.color = Color.Lerp(mat.color, Color.gray, 0.8f);
                        normal2grayed[mat] = gmat;
                        grayed2normal[gmat] = mat;
                    }
                    mats[i] = gmat;
                }
                // sharedMaterials gives back a copy of the array, so the edits only take effect
                // once the array is assigned back.
                ro.sharedMaterials = mats;
            }
        }

        static void ReverseGrayOutMaterials(GameObject go) {
            foreach (var ro in go.GetComponentsInChildren<Renderer>()) {
                var mats = ro.sharedMaterials;

                for (int i = 0; i < mats.Length; i++)
                    if (grayed2normal.TryGetValue(mats[i], out var mat))
                        mats[i] = mat;

                ro.sharedMaterials = mats;
            }
        }
    }
}
