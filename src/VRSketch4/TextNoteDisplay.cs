using UnityEngine;
using UnityEngine.UI;

namespace VRSketch4
{
    /* The label of one SketchUp text entity (a note) shown in the model, made and kept by TextNotes.
     * A note can carry a sound recording (played by AudioDlgPlayer); the prefab's sound icon shows it.
     */
    public class TextNoteDisplay : MonoBehaviour
    {
        public Text text;
        public GameObject soundIcon;

        public int entity_id;
        public Vector3d d_textpivot;        // in model coordinates

        bool _has_sound;
        public bool has_sound
        {
            get => _has_sound;
            set
            {
                _has_sound = value;
                if (soundIcon != null)
                    soundIcon.SetActive(value);
            }
        }
    }
}
