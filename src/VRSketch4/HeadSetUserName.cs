/*
 * Shows a user name as 3D text on a headset. The first name that differs from the current one
 * instantiates the dialog prefab and directs its rendering into a new render texture, which this
 * object's renderer shows through a new unlit material. Later names only replace the text and
 * schedule a new render. OnDestroy releases the material, the texture and the dialog created here.
 */
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

namespace VRSketch4 {
    public class HeadSetUserName : MonoBehaviour {
        public BaroqueUI.Dialog dialogPrefab;
        public RenderTexture renderTexturePrefab;
        public Shader unlitUserNameShader;

        private BaroqueUI.Dialog username_dialog;
        private Text username_text;
        private Material username_material;
        private RenderTexture username_rendertexture;
        private string current_text = "";

        public void SetUserName(string username)
        {
            // Because current_text starts empty, an empty name given before any other name returns
            // here and never creates the dialog.
            if (username == current_text)
                return;

            if (username_dialog == null) {
                username_dialog = Instantiate<BaroqueUI.Dialog>(dialogPrefab);

                username_text = username_dialog.GetComponentInChildren<Text>();

                username_rendertexture = new RenderTexture(renderTexturePrefab);
                username_dialog.renderTexture = username_rendertexture;

                username_material = new Material(unlitUserNameShader);
                username_material.mainTexture = username_rendertexture;
                GetComponent<Renderer>().sharedMaterial = username_material;
                gameObject.SetActive(true);
            }

            username_text.text = current_text = username;
            username_dialog.ScheduleRendering();
        }

        void OnDestroy() {
            if (username_dialog != null) {
                Destroy(username_material);
                Destroy(username_rendertexture);
                Destroy(username_dialog.gameObject);
                username_dialog = null;
            }
        }
    }
}
