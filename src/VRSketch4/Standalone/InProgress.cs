/*
 * Shows a fading "work in progress" icon on VR controllers and places static copies of the same
 * icon in other UI. Each controller keeps one icon instance in its per-controller data. Calling
 * MARK again resets the fade-out timer, so the icon stays visible while calls keep coming, and it
 * is destroyed once it fades out.
 */
using BaroqueUI;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace VRSketch4.Standalone
{
    [CreateAssetMenu(fileName = "InProgress.asset", menuName = "VRSketch/InProgress", order = 999)]
    public class InProgress : ScriptableObject
    {
        public Sprite inProgressSprite;
        public Transform inProgressPrefab;
        WorkInProgress[] work_in_progress;

        public static void MARKALL(bool longer=false)
        {
            foreach (var c in Baroque.GetControllers())
                MARK(c, longer);
        }

        public static void MARK(Controller ctrl, bool longer = false)
        {
            SceneLoader.Get<InProgress>()._Mark(ctrl, longer);
        }

        /// <summary>
        /// Controllers that are not ready are skipped. The icon is placed 0.03 units behind the
        /// controller along its forward axis.
        /// </summary>
        void _Mark(Controller ctrl, bool longer = false)
        {
            if (!ctrl.isReady)
                return;

            var wp = ctrl.GetAdditionalData(ref work_in_progress);
            if (wp.instance == null)
            {
                wp.instance = Instantiate(inProgressPrefab, ctrl.transform);
                wp.instance.SetPositionAndRotation(
                    ctrl.position - ctrl.rotation * Vector3.forward * 0.03f,
                    ctrl.rotation);

                var image = wp.instance.GetComponentInChildren<Image>();
                wp.fadeout = image.gameObject.AddComponent<FadeOut>();
            }

            // Pushes the fade start later, by 1.5 s when longer is set and 0.05 s otherwise. It
            // then applies the alpha at once rather than waiting for the next physics step.
            wp.fadeout.start_time = Timed.time + (longer ? 1.5f : 0.05f);
            wp.fadeout.FixedUpdate();
        }

        class WorkInProgress
        {
            public Transform instance;
            public FadeOut fadeout;
        }

        class FadeOut : MonoBehaviour
        {
            public Timed.Time start_time;
            public void FixedUpdate()
            {
                // Alpha holds at 0.8 until start_time, then falls as 0.8 - 0.5·t², reaching 0
                // after about 1.26 s. The icon is then destroyed, and the next mark creates a new
                // one.
                float alpha = Mathf.Max(Timed.time - start_time, 0);
                alpha = 0.8f - alpha * alpha * 0.5f;

                if (alpha > 0)
                {
                    Image img = GetComponent<Image>();
                    img.color = Color.white.CustomizeAlpha(alpha);
                }
                else
                    Destroy(transform.parent.gameObject);
            }
        }

        /// <summary>
        /// Copies only the prefab's image, placed in local space under parent, with no fade-out.
        /// </summary>
        public static void AddIcon(Transform parent, Vector3 position, float scale)
        {
            var image = SceneLoader.Get<InProgress>().inProgressPrefab.GetComponentInChildren<Image>();
            image = Instantiate(image, parent);
            image.rectTransform.localPosition = position;
            image.rectTransform.localRotation = Quaternion.identity;
            image.rectTransform.localScale = scale * Vector3.one;
        }
    }
}
