/*
 * Chooses the skybox assigned to RenderSettings, and saves or restores that choice as a registry
 * string. A custom panoramic image takes priority, then a uniform tint colour, then one of the
 * built-in default modes; _UpdateSkybox reapplies that priority after every change. A custom
 * skybox carries a yaw angle and a vertical start offset in its material, and when the matching
 * setting is on, FixCustomSkyboxOrientation adds each frame's change in model yaw to that angle.
 * The skybox found at the first update is remembered as the default and restored when nothing
 * overrides it.
 */
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Globalization;
using System;
using UnityEngine;
using Debug = UnityEngine.Debug;


namespace VRSketch4 {
    public static class SkyboxPicker {

        static Material default_skybox_material;
        static Color? uniform_color;
        static Material uniform_skybox_material;

        static Material overridden_skybox_material;
        static string custom_skybox_filename;
        static int default_skybox_mode;
        static double custom_skybox_rotation;
        static double prev_model_transform_y;

        private static void _UpdateSkybox() {
            // Captured only once, on the first update, so it records whatever skybox the scene had
            // before this class changed anything.
            if (default_skybox_material == null)
                default_skybox_material = RenderSettings.skybox;

            if (overridden_skybox_material != null) {
                RenderSettings.skybox = overridden_skybox_material;
            }
            else if (uniform_color != null) {
                // A fresh material is built each time the colour is set, and the previous one is
                // destroyed so they do not pile up.
                if (uniform_skybox_material != null)
                    UnityEngine.Object.Destroy(uniform_skybox_material);
                Material m = uniform_skybox_material = new Material(default_skybox_material.shader);
                m.SetColor("_Tint", uniform_color.Value);
                RenderSettings.skybox = m;
            }
            else {
                switch (default_skybox_mode) {
                    case 1:
                        RenderSettings.skybox = SceneLoader.Get<Materials>().skyboxNoCloudsMat;
                        break;
                    default:
                        RenderSettings.skybox = default_skybox_material;
                        break;
                }
            }
        }

        public static void SetUniformColor(Color? uniform=null) {
            uniform_color = uniform;
            _UpdateSkybox();
        }

        public static bool CustomSkybox {
            get {
                return overridden_skybox_material != null;
            }
        }

        public static bool CustomSkyboxTurnsWithModel {
            get => VRSketch4.Dialog.SettingsRendering.GetOptionSunTurnsWithModel();
        }

        public static string CustomSkyboxFilename {
            get {
                return custom_skybox_filename;
            }
        }

        public static int DefaultSkyboxMode {
            get {
                return default_skybox_mode;
            }
        }

        /// <summary>
        /// Destroys both the custom material and its texture, since that texture belongs only to
        /// this material.
        /// </summary>
        static void FreeSkybox() {
            if (overridden_skybox_material != null) {
                var tex = overridden_skybox_material.GetTexture("_MainTex");
                if (tex)
                    UnityEngine.Object.Destroy(tex);
                UnityEngine.Object.Destroy(overridden_skybox_material);
                overridden_skybox_material = null;
            }
        }

        public static void SetDefaultSkybox(int skymode) {
            // Freeing the custom skybox is needed here, because while it exists _UpdateSkybox
            // ignores the default mode.
            FreeSkybox();
            default_skybox_mode = skymode;
            _UpdateSkybox();
        }

        static Color MeanColor(Texture2D tex, int y) {
            Color c = new Color(0, 0, 0, 0);
            int texture_width = tex.width;
            for (int x = 0; x < texture_width; x++)
                c += tex.GetPixel(x, y);
            // Averages one texel row and forces full opacity; it reads pixels, so it must run
            // before the texture is made unreadable below.
            c *= 1.0f / texture_width;
            c.a = 1;
            return c;
        }

        public static bool SetCustomSkybox(string filename) {

            // LoadImage resizes this 1x1 texture to the image's size; an unreadable file or
            // undecodable data yields false.
            Texture2D newTex = new Texture2D(1, 1, TextureFormat.ARGB32, false);
            bool success;
            try {
                success = newTex.LoadImage(File.ReadAllBytes(filename));
            }
            catch {
                success = false;
            }
            // Images with both sides 8 pixels or fewer are rejected; the previous custom skybox is
            // freed only after the new image has passed this check.
            if (!success || (newTex.width <= 8 && newTex.height <= 8)) {
                UnityEngine.Object.Destroy(newTex);
                return false;
            }

            custom_skybox_filename = filename;
            FreeSkybox();
            overridden_skybox_material = new Material(
                SceneLoader.Get<Materials>().panoramicShader);

            overridden_skybox_material.SetColor("_TopColor", MeanColor(newTex, 0));
            overridden_skybox_material.SetColor("_BottomColor", MeanColor(newTex, newTex.height - 1));
            // For a 2:1 image such as 4096x2048, extrascale is 1 and _YStart is 0; for 4096x1024
            // it is 2 and _YStart is (1 - 0.5) * 0.5 = 0.25.
            float extrascale = (newTex.width * 0.5f) / newTex.height;
            overridden_skybox_material.SetFloat("_YScale", extrascale);
            overridden_skybox_material.SetFloat("_YStart", (1 - 1 / extrascale) * 0.5f);    // normally 0

            newTex.wrapModeU = TextureWrapMode.Repeat;
            newTex.wrapModeV = TextureWrapMode.Clamp;
            // Apply with makeNoLongerReadable drops the CPU copy, so no pixel reads are possible
            // after this point.
            newTex.Apply(updateMipmaps: false, makeNoLongerReadable: true);
            overridden_skybox_material.SetTexture("_MainTex", newTex);

            _UpdateSkybox();
            return true;
        }

        public static Vector2 GetCustomSkyboxOrientation(bool save_reg=false) {
            // returns the x and y rotation angles, in degrees.
            if (!CustomSkybox)
                return Vector2.zero;

            float x = (float)custom_skybox_rotation;

            float y = overridden_skybox_material.GetFloat("_YStart");

            // When the sky turns with the model, the model's yaw is removed so the saved angle is
            // relative to the model; loading later sets it back as an absolute angle.
            if (save_reg && CustomSkyboxTurnsWithModel)
                x -= SceneLoader.Get<Model>().transform.localEulerAngles.y;

            // Maps _YStart from 0..1 onto -90..90 degrees, so _YStart 0.25 gives -45;
            // SetCustomSkyboxOrientation applies the inverse.
            return new Vector2(x, y * 180.0f - 90.0f);
        }

        public static void SetCustomSkyboxOrientation(Vector2 v) {
            if (!CustomSkybox)
                return;

            custom_skybox_rotation = v.x;
            _UpdateRotationInMaterial();

            // This replaces the _YStart derived from the image's aspect ratio in SetCustomSkybox.
            overridden_skybox_material.SetFloat("_YStart", (v.y + 90.0f) / 180.0f);
        }

        private static void _UpdateRotationInMaterial() {
            overridden_skybox_material.SetFloat("_Rotation", 
                                                 -(float)custom_skybox_rotation);
        }

        public static void FixCustomSkyboxOrientation(bool screen_is_black) {
            /* Call this every frame, so that the custom skybox turns with the model if asked.
             */
            double y = SceneLoader.Get<Model>().transform.localEulerAngles.y;
            if (CustomSkybox && CustomSkyboxTurnsWithModel) {
                // localEulerAngles wraps within 0..360, so crossing that boundary gives a delta
                // near ±360, which is about one full turn.
                double delta = y - prev_model_transform_y;
                custom_skybox_rotation += delta;
                _UpdateRotationInMaterial();
            }
            // Updated even when the sky is not turning, so switching the option on later does not
            // apply the yaw change accumulated meanwhile.
            prev_model_transform_y = y;
        }

        public static void LoadFromRegistry() {
            // Expected forms are "x,y filename", for example "12.5,-45 sky.png", or a bare mode
            // number such as "1"; the filename is everything after the first space, so it may
            // contain spaces.
            string str = MessageBox.ReadRegistry("unity_skybox", "");

            int defmode = 0;
            var p = str.IndexOf(' ');
            if (p > 0) {
                string filename = str.Substring(p + 1);
                float[] rot;
                try {
                    rot = str.Substring(0, p).Split(',').Select(
                           s1 => float.Parse(s1, NumberStyles.Float,
                                             CultureInfo.InvariantCulture)).ToArray();
                }
                catch {
                    // A number that fails to parse leaves the skybox state unchanged, unlike the
                    // other failures, which fall through to default mode 0.
                    return;  // maybe not our value? silently ignored
                }

                if (rot.Length >= 2 && filename != "") {
                    if (SetCustomSkybox(filename)) {
                        SetCustomSkyboxOrientation(new Vector2(rot[0], rot[1]));
                        return;
                    }
                }
            }
            else if (str != "") {
                // If this fails to parse, TryParse sets defmode to 0, so the plain default skybox
                // is used.
                int.TryParse(str, out defmode);
            }

            SetDefaultSkybox(defmode);
        }

        public static void SaveInRegistry() {
            string str = "";

            if (CustomSkybox) {
                Vector2 v = GetCustomSkyboxOrientation(save_reg: true);
                // Invariant culture keeps the decimal point as ".", matching the invariant parsing
                // in LoadFromRegistry.
                string s1 = v.x.ToString(CultureInfo.InvariantCulture);
                string s2 = v.y.ToString(CultureInfo.InvariantCulture);
                str = string.Format("{0},{1} {2}", s1, s2, custom_skybox_filename);
            }
            else if (default_skybox_mode != 0)
                str = string.Format("{0}", default_skybox_mode);

            // Mode 0 with no custom image is stored as an empty string, which LoadFromRegistry
            // reads back as mode 0.
            MessageBox.WriteRegistry("unity_skybox", str);
        }
    }
}
