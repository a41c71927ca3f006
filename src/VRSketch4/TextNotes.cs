/*
 * Gathers the texts of every visible group in the model geometry, each paired with that group's
 * matrix, and rebuilds all labels and leader lines whenever that list changes. The polling in
 * Update takes read access only if it is free, while UpdateTextNotes waits for it and
 * ClearTextNotes passes an empty list. Rebuild destroys everything made before, creates new
 * objects under the Model's transform, then places the labels and raises text_notes_updated.
 * LateUpdate places the labels again each frame and drops highlights that were not renewed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using BaroqueUI;

namespace VRSketch4
{
    // The labels of the model's SketchUp texts (when the "text labels" option is on): one
    // TextNoteDisplay per text at each of its places in the model, turned to the head and of a constant
    // size, with a sphere collider to pick it and its leader line as a mesh.  The labels follow
    // the model's texts by themselves (checked twice a second) or at once by UpdateTextNotes().
    public class TextNotes : MonoBehaviour
    {
        public TextNoteDisplay textNotePrefab;
        public Material leaderMaterial;
        /// <summary>
        /// PlaceLabels divides this by the model's scale, so the world size stays constant: with a
        /// model scale of 0.02, localScale becomes 0.05 and one label unit is 0.001 m in the world.
        /// </summary>
        public float labelScale = 0.001f;      // world size of one unit of a label
        /// <summary>
        /// The collider lives in label units, so its radius is pickRadius / labelScale: 0.03 /
        /// 0.001 = 30 units, which is 0.03 m in the world.
        /// </summary>
        public float pickRadius = 0.03f;       // in meters
        public Color normalColor = Color.white;
        public Color highlightColor = new Color(1f, 0.45f, 0.1f);

        public static event Action text_notes_updated;

        /// <summary>
        /// When one text appears in several group instances, the label made last overwrites the
        /// earlier ones under that entity_id.
        /// </summary>
        readonly Dictionary<int, TextNoteDisplay> displays = new Dictionary<int, TextNoteDisplay>();
        readonly List<TextNoteDisplay> labels = new List<TextNoteDisplay>();    // all of them; 'displays' keeps one per text
        readonly List<GameObject> leaders = new List<GameObject>();
        /// <summary>
        /// The TextDefinitions in collection order. Update compares this list with a fresh one; a
        /// change in group matrices alone does not trigger a rebuild.
        /// </summary>
        readonly List<TextDefinition> shown = new List<TextDefinition>();
        /// <summary>
        /// Maps a label to the frame in which its highlight was last asked for.
        /// </summary>
        readonly Dictionary<TextNoteDisplay, int> highlighted = new Dictionary<TextNoteDisplay, int>();
        float next_check;

        public TextNoteDisplay GetTextNoteDisplayById(int entity_id)
        {
            // The Unity bool test also treats an already destroyed label as missing.
            return displays.TryGetValue(entity_id, out var dpy) && dpy ? dpy : null;
        }

        public void ClearTextNotes()
        {
            Rebuild(new List<(TextDefinition, Matrix4x4d)>());
        }

        public void UpdateTextNotes()
        {
            var geometry = SceneLoader.Get<Model>().geometry;
            var found = new List<(TextDefinition, Matrix4x4d)>();
            // With the option off, 'found' stays empty and Rebuild removes every label.
            if (geometry != null && Dialog.SettingsRendering.GetOptionTextLabels())
                using (geometry.WaitReadAccess())
                    Collect(geometry.topggeom, found);
            Rebuild(found);
        }

        static void Collect(GroupGeometry ggeom, List<(TextDefinition, Matrix4x4d)> found)
        {
            // A hidden group skips its whole subtree, children included.
            if (ggeom.visibility == LargeSketch.Visibility.Hidden)
                return;
            var texts = ggeom.gdef.cdef.text_definitions;
            if (texts != null)
                foreach (var tdef in texts)
                    found.Add((tdef, ggeom.matrix));
            foreach (var child in ggeom.children)
                Collect(child, found);
        }

        void Update()
        {
            if (Time.time < next_check)
                return;
            next_check = Time.time + 0.5f;
            var geometry = SceneLoader.Get<Model>().geometry;
            // Nothing to show and nothing shown: no need to lock the geometry.
            if (geometry == null || (!geometry.any_text_note && displays.Count == 0))
                return;
            var found = new List<(TextDefinition, Matrix4x4d)>();
            if (Dialog.SettingsRendering.GetOptionTextLabels())
            {
                var access = geometry.TryReadAccess();
                if (access == null)
                    return;    // being updated: next time
                using (access)
                    Collect(geometry.topggeom, found);
            }
            // Compares the current texts with 'shown' element by element, so a text added, removed
            // or reordered rebuilds everything.
            if (!found.Select(f => f.Item1).SequenceEqual(shown))
                Rebuild(found);
        }

        void Rebuild(List<(TextDefinition tdef, Matrix4x4d matrix)> found)
        {
            foreach (var dpy in labels)
                if (dpy)
                    Destroy(dpy.gameObject);
            foreach (var leader in leaders)
                Destroy(leader);
            displays.Clear();
            labels.Clear();
            leaders.Clear();
            shown.Clear();
            highlighted.Clear();

            Transform model_tr = SceneLoader.Get<Model>().transform;
            foreach (var (tdef, matrix) in found)
            {
                shown.Add(tdef);
                // Without a prefab the label has no Text, so it gets no string or color below.
                var dpy = textNotePrefab != null ? Instantiate(textNotePrefab, model_tr)
                                                 : new GameObject("Text Note").AddComponent<TextNoteDisplay>();
                dpy.transform.SetParent(model_tr, false);
                dpy.entity_id = tdef.entity_id;
                // Text position v2 carried into model coordinates by the group's matrix.
                dpy.d_textpivot = matrix.MultiplyPoint(tdef.v2);
                dpy.has_sound = tdef.has_sound;
                dpy.transform.localPosition = (Vector3)dpy.d_textpivot;
                if (dpy.text != null)
                {
                    dpy.text.text = tdef.text;
                    dpy.text.color = normalColor;
                }
                // A collider from the prefab is kept; one is added only if none exists.
                if (dpy.GetComponentInChildren<Collider>() == null)
                    dpy.gameObject.AddComponent<SphereCollider>().radius = pickRadius / labelScale;
                displays[tdef.entity_id] = dpy;
                labels.Add(dpy);

                if (tdef.style != TextDefinition.Style.NoLeader)
                    leaders.Add(MakeLeader(model_tr, dpy.d_textpivot, matrix.MultiplyPoint(tdef.v1)));
            }
            PlaceLabels();
            text_notes_updated?.Invoke();
        }

        GameObject MakeLeader(Transform parent, Vector3 from, Vector3 to)
        {
            var go = new GameObject("Text Leader");
            go.transform.SetParent(parent, false);
            var mesh = new Mesh();
            // Both ends are in model coordinates, which is valid because the leader sits at the
            // model transform's origin.
            mesh.SetVertices(new[] { from, to });
            mesh.SetIndices(new[] { 0, 1 }, MeshTopology.Lines, 0);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = leaderMaterial;
            return go;
        }

        // this frame only: a highlight ends at the end of a frame where it is not asked again
        public static void Highlight(TextNoteDisplay dpy, bool highlight)
        {
            if (dpy == null)
                return;
            var text_notes = SceneLoader.Get<TextNotes>();
            // LateUpdate drops any entry whose frame is older than the current one.
            if (highlight)
                text_notes.highlighted[dpy] = Time.frameCount;
            else
                text_notes.highlighted.Remove(dpy);
            if (dpy.text != null)
                dpy.text.color = highlight ? text_notes.highlightColor : text_notes.normalColor;
        }

        void PlaceLabels()
        {
            if (displays.Count == 0)
                return;
            Transform head = Baroque.GetHeadTransform();
            foreach (var dpy in labels)
            {
                if (!dpy)
                    continue;
                float model_scale = dpy.transform.parent.lossyScale.y;
                if (model_scale > 0)
                    dpy.transform.localScale = Vector3.one * (labelScale / model_scale);
                if (head != null)
                {
                    Vector3 look = dpy.transform.position - head.position;
                    // Skips the look rotation when the head is at the label, where the direction
                    // would be zero.
                    if (look.sqrMagnitude > 1e-8f)
                        dpy.transform.rotation = Quaternion.LookRotation(look);
                }
            }
        }

        void LateUpdate()
        {
            PlaceLabels();
            // The keys are copied with ToArray because Highlight removes entries from the
            // dictionary.
            foreach (var dpy in highlighted.Where(kv => kv.Value < Time.frameCount).Select(kv => kv.Key).ToArray())
                Highlight(dpy, false);
        }
    }
}
