using UnityEngine;
using UnityEngine.UI;

namespace VRSketchTutorial
{
    /* The stand of a tutorial lesson: the lesson's text, and a small stage where the lesson's video
     * replays the gestures to make.  It stays where the lesson started; teleporting away hides it.
     */
    public class TutorialStand : MonoBehaviour
    {
        public Text lessonText;
        public Transform videoStage;

        static TutorialStand current;

        void Awake()
        {
            current = this;
        }

        public static void HideTutorialStand()
        {
            if (current)
                current.gameObject.SetActive(false);
        }
    }
}
