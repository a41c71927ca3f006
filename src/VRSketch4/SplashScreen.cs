/*
 * Tracks and displays model loading progress on a panel. ShowSplashScreen resets every counter and
 * shows the panel. Loading code then reports definitions one by one, closes that stage with the
 * number of textures to come, and reports textures, while the geometry thread writes the tree
 * counters from its own side. Progress and ProgressMessage are computed from these counters on
 * demand, and Update rewrites the text each frame while the panel is visible, until
 * CompleteLoadingModel hides it.
 */
using UnityEngine;
using UnityEngine.UI;
using VRSketchCloud;

namespace VRSketch4
{
    // The panel shown while a model loads, with its progress: the component definitions received,
    // then the textures, then the search tree built by the geometry thread (the Th_ methods are
    // called from that thread).  It also holds the note that asks for a collaboration code.
    public class SplashScreen : MonoBehaviour
    {
        public GameObject splashPanel;
        public Text titleText, progressText;
        public GameObject collabScreenNote;    // with the CollabCode to join a collaboration session

        /// <summary>
        /// A textures_expected of -1 means the texture count is not known yet, which keeps the
        /// progress text in its geometry stage; 0 means there are no textures to wait for.
        /// </summary>
        int cdefs_expected, cdefs_received, textures_expected = -1, textures_received;
        /// <summary>
        /// Volatile because the geometry thread writes these through the Th_ methods while Update
        /// reads them on the main thread.
        /// </summary>
        volatile int tree_done, tree_total;
        volatile bool tree_complete;
        bool collab_session;

        public bool IsShown => splashPanel != null && splashPanel.activeSelf;

        public void ShowSplashScreen(int num_cdef_estimates, MultiPlayerNetworking mp_session)
        {
            // At least 1, so the geometry counter never shows a zero total.
            cdefs_expected = Mathf.Max(num_cdef_estimates, 1);
            cdefs_received = textures_received = 0;
            textures_expected = -1;
            tree_done = tree_total = 0;
            tree_complete = false;
            collab_session = mp_session != null;
            if (titleText != null)
                titleText.text = collab_session ? "Joining the collaboration session" : "Loading the model";
            ShowCollabScreenNote(false);
            if (splashPanel != null)
                splashPanel.SetActive(true);
            UpdateText();
        }

        public void ProgressReceiveCDef()
        {
            cdefs_received++;
        }

        public void CompleteReceivedAllCDefs(int num_textures)
        {
            // Snaps the geometry share to full even if the estimate was higher than the number of
            // definitions actually received.
            cdefs_received = cdefs_expected;
            textures_expected = num_textures;
        }

        public void ProgressReceiveTexture()
        {
            textures_received++;
        }

        public void CompleteReceivedAllTextures()
        {
            // Takes the larger of the two, so the stage ends full either way: 5 expected and 7
            // received gives 7/7, and 5 expected with 3 received gives 5/5.
            textures_received = textures_expected = Mathf.Max(textures_expected, textures_received);
        }

        public void Th_SetBVHTreeEstimate(int done, int total)
        {
            tree_total = total;
            tree_done = done;
        }

        public void Th_BVHTreeComplete()
        {
            tree_complete = true;
        }

        public void CompleteLoadingModel()
        {
            if (splashPanel != null)
                splashPanel.SetActive(false);
        }

        public void ShowCollabScreenNote(bool show)
        {
            if (collabScreenNote != null)
                collabScreenNote.SetActive(show);
        }

        // From 0 to 1: geometry for 60%, textures for 20%, search tree for 20%.
        public float Progress
        {
            get
            {
                // Example: 30 of 40 definitions, texture count unknown, no tree estimate yet: 0.6
                // × 30 / 40 = 0.45.
                float p = 0.6f * Mathf.Min(cdefs_received, cdefs_expected) / Mathf.Max(cdefs_expected, 1);
                if (textures_expected == 0 || (textures_expected > 0 && textures_received >= textures_expected))
                    p += 0.2f;
                else if (textures_expected > 0)
                    p += 0.2f * textures_received / textures_expected;
                // With done 50 and total 200 and the tree not complete, this adds 0.2 × 50 / 200 =
                // 0.05.
                if (tree_complete)
                    p += 0.2f;
                else if (tree_total > 0)
                    p += 0.2f * Mathf.Min(tree_done, tree_total) / tree_total;
                return Mathf.Min(p, 1f);
            }
        }

        public string ProgressMessage
        {
            get
            {
                string stage;
                // The stage label follows the texture counters: an unknown count means geometry,
                // and fewer received than expected means textures; the example above reads "45%
                // (geometry 30/40)".
                if (textures_expected < 0)
                    stage = $"geometry {Mathf.Min(cdefs_received, cdefs_expected)}/{cdefs_expected}";
                else if (textures_received < textures_expected)
                    stage = $"textures {textures_received}/{textures_expected}";
                else
                    stage = tree_complete ? "done" : "preparing";
                return $"{Mathf.RoundToInt(Progress * 100)}% ({stage})";
            }
        }

        void UpdateText()
        {
            if (progressText != null)
                progressText.text = ProgressMessage;
        }

        void Update()
        {
            if (IsShown)
                UpdateText();
        }
    }
}
