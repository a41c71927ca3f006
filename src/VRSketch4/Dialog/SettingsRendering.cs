/*
 * Backs the rendering settings page and keeps each rendering option in static fields, so other
 * code can read them through the static getters whether or not the page is shown. PreparePanel
 * rebinds every control to those fields each time the page is prepared, and most handlers then
 * call UpdateOptions, which pushes the options into the Model and refreshes the page. The
 * group-frame, text-label and sun-turns options are read lazily from the registry and written back
 * when toggled. Sky images are requested with a "get_file" operation whose name carries a
 * "skybox:" prefix; GetSkyboxFile strips that prefix, saves the bytes and loads them as a custom
 * skybox. The custom warehouse button picks its mode from the current state and applies the change
 * in the middle of a teleport back to the warehouse.
 */
using static VRSketch4.Model;
using System;
using System.IO;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using BaroqueUI;

namespace VRSketch4.Dialog
{
    public class SettingsRendering : PageDlg
    {
        public Toggle followsToggle;
        public Toggle showEdgesToggle;
        public Toggle hideRestToggle;
        public Toggle turnsWithModelToggle;
        public Toggle groupsFrameToggle;
        public Toggle textLabelsToggle;
        public Toggle useTimeDateToggle;
        public Slider shadowTimeSlider;
        public Slider shadowDateSlider;
        public Button buttonPickSun;
        public Button buttonCustomWarehouse;
        public Slider fogSilder;
        public Slider fogBrightnessSlider;
        public Text noFogText;
        public Button skyboxOrientationButton;

        /// <summary>
        /// While true, UpdateOptions overwrites option_show_edges, option_hide_rest_of_model and
        /// option_fog with the model's values; changing any of these by hand on the page sets it to
        /// false.
        /// </summary>
        static bool options_follows_sketchup = true;
        static bool option_show_edges = true;
        static bool option_hide_rest_of_model = false;
        /// <summary>
        /// For these three nullable fields, null means not yet read from the registry; the matching
        /// getter loads the value on first use and caches it.
        /// </summary>
        static bool? option_sun_turns_with_model = null;
        static bool? option_groups_frame = null;
        static bool? option_text_labels = null;
        /// <summary>
        /// Used when option_use_time_date is true; option_sun_direction_manual is used otherwise,
        /// for instance after the sun is picked by hand.
        /// </summary>
        static Quaternion option_sun_direction;
        static Quaternion option_sun_direction_manual;
        /// <summary>
        /// DateTime.MinValue means no shadow time is known, so the sliders are disabled and show
        /// "n/a".
        /// </summary>
        static DateTime option_shadow_time = DateTime.MinValue;
        static bool option_use_time_date = true;
        /// <summary>
        /// Null means no fog; the fog slider handler also stores null for densities below 0.001.
        /// </summary>
        static FogInfo option_fog = null;

        /// <summary>
        /// Operation objects passed to NetworkConn.ExecuteOperations; time_t is whole seconds since
        /// 1970-01-01, the same origin that SetupShadowTime uses.
        /// </summary>
        [Serializable]
        public class KShadowTime { public string cmd="shadow_time"; public long time_t; }

        [Serializable]
        public class KGetFile { public string cmd="get_file"; public string name; public string filename; }


        /// <summary>
        /// Runs the warehouse change inside the teleport: ChangeLocation applies the selected mode
        /// first and only then lets the base class move the view.
        /// </summary>
        class TeleportingSetCustomWarehouse : Model.TeleportingBackToWarehouse
        {
            internal CWMode target_mode;
            protected override void ChangeLocation(Model model)
            {
                ClickCustomWarehouseNow(target_mode);
                base.ChangeLocation(model);
            }
        }

        /// <summary>
        /// None makes ClickCustomWarehouse return without acting; PreparePanel uses it when the
        /// button is disabled.
        /// </summary>
        enum CWMode
        {
            None, Set, Change, Reset, CancelReset
        }

        /// <summary>
        /// Kept static so the picture folder context survives between dialog openings;
        /// SkyboxImageButton creates it on first use.
        /// </summary>
        private static FileOpenDialog.FolderContext _skybox_folder_context = null;

        /// <summary>
        /// Set after a Reset, so that the next time the page is prepared inside the warehouse with
        /// no custom warehouse, the button offers to cancel the reset.
        /// </summary>
        internal static bool cancel_reset_warehouse { get; set; }


        public static bool GetOptionShowEdges()
        {
            return option_show_edges;
        }

        public static bool GetOptionHideRestOfModel()
        {
            return option_hide_rest_of_model;
        }

        public static FogInfo GetOptionFog()
        {
            return option_fog;
        }
        
        /// <summary>
        /// The x Euler angle from Unity lies in [0, 360); values below 270 are lifted by 360 and
        /// the result is clamped to [347.7, 552.3], which allows pitches from 12.3 degrees below 0
        /// up to 12.3 degrees past 180. Example: x=30 becomes 390 and is unchanged; x=300 is
        /// clamped to 347.7 (-12.3); x=200 becomes 560 and is clamped to 552.3 (192.3).
        /// </summary>
        public static Quaternion GetOptionSunDirectionClampedToHorizon()
        {
            var dir = option_use_time_date ? option_sun_direction :
                option_sun_direction_manual;
            var euler = dir.eulerAngles;
            while (euler.x < 270)
                euler.x += 360;
            euler.x = Mathf.Clamp(euler.x, 360 - 12.3f, 360 + 180 + 12.3f);
            return Quaternion.Euler(euler);
        }

        public static bool GetOptionSunTurnsWithModel()
        {
            if (!option_sun_turns_with_model.HasValue)
            {
                // The default "1" makes a missing entry true; any text that does not parse as an
                // integer gives false.
                var txt = MessageBox.ReadRegistry("unity_sun_turns_with_model", "1");
                int value;
                option_sun_turns_with_model = int.TryParse(txt, out value) && value != 0;
            }
            return option_sun_turns_with_model.Value;
        }

        public static bool GetOptionGroupsFrame()
        {
            if (!option_groups_frame.HasValue)
            {
                // The default "0" makes a missing entry false; text that does not parse also gives
                // false.
                var txt = MessageBox.ReadRegistry("unity_groups_frame", "0");
                int value;
                option_groups_frame = int.TryParse(txt, out value) && value != 0;
            }
            return option_groups_frame.Value;
        }

        public static bool GetOptionTextLabels()
        {
            if (!option_text_labels.HasValue)
            {
                var txt = MessageBox.ReadRegistry("unity_text_labels", "1");
                int value;
                // Unlike the two getters above, text that does not parse gives true here, and so
                // does a missing entry.
                option_text_labels = !int.TryParse(txt, out value) || value != 0;
            }
            return option_text_labels.Value;
        }

        public static void SetupSunDirection(Quaternion dir)
        {
            option_sun_direction = dir;
        }

        /// <summary>
        /// With no argument, the manual direction is seeded from the time-based direction only
        /// while it still holds the all-zero default quaternion, so a direction picked earlier is
        /// kept; an argument always overwrites it.
        /// </summary>
        public static void SetupSunDirectionManual(Quaternion? dir = null)
        {
            if (!dir.HasValue)
            {
                if (option_sun_direction_manual == default(Quaternion))
                    option_sun_direction_manual = option_sun_direction;
            }
            else
                option_sun_direction_manual = dir.Value;
        }

        public static void ClearShadowTime()
        {
            option_shadow_time = DateTime.MinValue;
        }

        public static void SetupShadowTime(double time_t)
        {
            // Treats time_t as seconds after 1970-01-01 00:00; for example, 86400 gives 1970-01-02
            // 00:00.
            option_shadow_time = new DateTime(1970, 1, 1).AddSeconds(time_t);
        }

        /// <summary>
        /// For each control, the old listeners are removed before isOn or value is set, so that
        /// setting the initial state does not fire a handler left from an earlier call, and the
        /// handler is added afterwards.
        /// </summary>
        public override void PreparePanel()
        {
            followsToggle.onValueChanged.RemoveAllListeners();
            followsToggle.isOn = options_follows_sketchup;
            followsToggle.onValueChanged.AddListener(delegate (bool value) {
                options_follows_sketchup = value;
                UpdateOptions();
            });

            showEdgesToggle.onValueChanged.RemoveAllListeners();
            showEdgesToggle.isOn = option_show_edges;
            showEdgesToggle.onValueChanged.AddListener(delegate (bool value) {
                // A manual edge change stops the page from following the model, otherwise
                // UpdateOptions would put the model's value straight back.
                options_follows_sketchup = false;
                option_show_edges = value;
                UpdateOptions();
            });

            hideRestToggle.onValueChanged.RemoveAllListeners();
            hideRestToggle.isOn = option_hide_rest_of_model;
            hideRestToggle.onValueChanged.AddListener(delegate (bool value) {
                options_follows_sketchup = false;
                option_hide_rest_of_model = value;
                UpdateOptions();
                // Unlike the other toggles, this change is also reported through NetworkConn after
                // the model is updated.
                SceneLoader.Get<NetworkConn>().HideRestOfModelSettingChanged();
            });

            groupsFrameToggle.onValueChanged.RemoveAllListeners();
            groupsFrameToggle.isOn = GetOptionGroupsFrame();
            groupsFrameToggle.onValueChanged.AddListener(delegate (bool value) {

                SceneLoader.Get<Model>().frameAroundGroups = value;
                SceneLoader.Get<StaticGroupFrames>().UpdateGroupFrames();

                option_groups_frame = value;
                MessageBox.WriteRegistry("unity_groups_frame", value ? "1" : "0");
            });

            textLabelsToggle.onValueChanged.RemoveAllListeners();
            textLabelsToggle.isOn = GetOptionTextLabels();
            textLabelsToggle.onValueChanged.AddListener(delegate (bool value) {

                option_text_labels = value;
                SceneLoader.Get<TextNotes>().UpdateTextNotes();

                MessageBox.WriteRegistry("unity_text_labels", value ? "1" : "0");
            });

            // Without an edit connection, the time/date mode is shown off and locked, but
            // option_use_time_date itself stays as it was.
            bool no_editing = !SceneLoader.Get<NetworkConn>().IsConnectedForEdits();
            bool use_time_date = option_use_time_date && !no_editing;
            useTimeDateToggle.onValueChanged.RemoveAllListeners();
            useTimeDateToggle.isOn = use_time_date;
            useTimeDateToggle.interactable = !no_editing;
            useTimeDateToggle.onValueChanged.AddListener(delegate (bool value) {

                options_follows_sketchup = false;
                // Seeds the manual direction before switching, so turning time/date off starts
                // from the current sun rather than from a zero rotation.
                SetupSunDirectionManual();

                option_use_time_date = value;
                UpdateOptions();
            });

            turnsWithModelToggle.onValueChanged.RemoveAllListeners();
            turnsWithModelToggle.isOn = GetOptionSunTurnsWithModel();
            turnsWithModelToggle.onValueChanged.AddListener(delegate (bool value) {
                option_sun_turns_with_model = value;
                UpdateOptions();

                SceneLoader.OneShotEvent(delegate {
                    //We must wait for Unity to compute the shadow first, which will require at least one frame drawn.
                    MessageBox.WriteRegistry("unity_sun_turns_with_model", value ? "1" : "0");
                    if (SkyboxPicker.CustomSkybox)
                        // this forces a re-save of the rotation of the skybox in the registry
                        SkyboxPicker.SaveInRegistry();   
                });
            });

            // Shows the time as HH:MM and the date as a short month name and a two-digit day, for
            // example "mar.05".
            UnityAction update_time_and_date_displayed = delegate {
                var tod = option_shadow_time.TimeOfDay;
                shadowTimeSlider.GetComponentInChildren<Text>(true).text = string.Format(
                    "{0:D2}:{1:D2}", tod.Hours, tod.Minutes);
                var months_names = new string[] {"jan", "feb", "mar", "apr", "may", "jun",
                                                 "jul", "aug", "sep", "oct", "nov", "dec"};
                shadowDateSlider.GetComponentInChildren<Text>(true).text = string.Format(
                    "{0}.{1:D2}", months_names[option_shadow_time.Month - 1],
                    option_shadow_time.Day);
            };
            // Rebuilds the shadow time from both sliders within the current year: 1 January, plus
            // the time slider in seconds, plus the date slider in whole days. A result that spills
            // into the next year is stepped back by one day at a time; for example, a day value of
            // 365 in a non-leap year gives 1 January of the next year, which becomes 31 December.
            UnityAction<float> ValueChanged = delegate (float _) {
                int year = option_shadow_time.Year;
                option_shadow_time = new DateTime(year, 1, 1);
                option_shadow_time = option_shadow_time.AddSeconds(shadowTimeSlider.value);
                option_shadow_time = option_shadow_time.AddDays((int)shadowDateSlider.value);
                while (option_shadow_time.Year > year)
                    option_shadow_time = option_shadow_time.AddDays(-1);
                update_time_and_date_displayed();

                // The cast drops fractional seconds before the time is sent with the shadow_time
                // operation.
                var time_t = (long)option_shadow_time.Subtract(
                                new DateTime(1970, 1, 1)).TotalSeconds;
                var ops = new List<object> {
                    new KShadowTime { time_t = time_t },
                };
                SceneLoader.Get<NetworkConn>().ExecuteOperations(ops, report_errors: true);
            };
            shadowTimeSlider.onValueChanged.RemoveAllListeners();
            shadowDateSlider.onValueChanged.RemoveAllListeners();
            // The pick-sun button replaces the time and date sliders when time/date mode is off.
            buttonPickSun.gameObject.SetActive(!use_time_date);
            shadowTimeSlider.gameObject.SetActive(use_time_date);
            shadowDateSlider.gameObject.SetActive(use_time_date);
            // Slider handlers are attached only when a shadow time is known; otherwise the sliders
            // stay inert.
            if (option_shadow_time != DateTime.MinValue)
            {
                shadowTimeSlider.interactable = true;
                shadowTimeSlider.value = (float)option_shadow_time.TimeOfDay.TotalSeconds;
                shadowTimeSlider.onValueChanged.AddListener(ValueChanged);
                shadowDateSlider.interactable = true;
                // DayOfYear counts from 1 but ValueChanged adds the slider value as days after 1
                // January, hence the minus one.
                shadowDateSlider.value = option_shadow_time.DayOfYear - 1;
                shadowDateSlider.onValueChanged.AddListener(ValueChanged);
                update_time_and_date_displayed();
            }
            else
            {
                shadowTimeSlider.interactable = false;
                shadowDateSlider.interactable = false;
                shadowTimeSlider.GetComponentInChildren<Text>(true).text = "n/a";
                shadowDateSlider.GetComponentInChildren<Text>(true).text = "n/a";
            }


            // The button's mode: no custom warehouse while inside the warehouse with
            // cancel_reset_warehouse set gives CancelReset; the same without the flag disables the
            // button; no custom warehouse outside it gives Set; a custom warehouse inside it gives
            // Reset; and outside it gives Change.
            var label = buttonCustomWarehouse.GetComponentInChildren<Text>();
            CWMode target_mode = CWMode.None;
            string hint_reset;
            bool inWarehouse = TableauChanger.currentTableau == TableauChanger.Tableau.Warehouse;
            buttonCustomWarehouse.interactable = true;
            if (!CustomWarehouse.HasGotCustomWarehouse)
            {
                if (inWarehouse && cancel_reset_warehouse)
                {
                    label.text = "Cancel resetting custom warehouse";
                    hint_reset = "Restore the custom background\nmodel that was just removed";
                    target_mode = CWMode.CancelReset;
                }
                else
                {
                    label.text = "Set model as custom background";
                    hint_reset = "Replace the default warehouse background with\n" +
                        "the currently loaded model, at its current position.\n" +
                        "Note that edges are never shown on custom warehouse models";
                    if (inWarehouse)
                    {
                        hint_reset += "\n(You must first exit the warehouse to use this)";
                        buttonCustomWarehouse.interactable = false;
                    }
                    else
                        target_mode = CWMode.Set;
                }
            }
            else
            {
                if (inWarehouse)
                {
                    label.text = "Reset default warehouse";
                    hint_reset = "Remove the custom background model and\n" +
                        "use the default warehouse again";
                    target_mode = CWMode.Reset;
                    
                }
                else
                {
                    label.text = "Change custom background model";
                    hint_reset = "Change the custom background model to the\n" +
                        "currently loaded model at its current position.\n" +
                        "Note that edges are never shown on custom warehouse models";
                    target_mode = CWMode.Change;
                }
            }
            buttonCustomWarehouse.GetComponent<HintInPopupDialog>().hint = hint_reset;

            buttonCustomWarehouse.onClick.RemoveAllListeners();
            // The lambda captures the target_mode chosen here, so a click acts on the state at the
            // time the panel was prepared.
            buttonCustomWarehouse.onClick.AddListener(() => ClickCustomWarehouse(target_mode));

            // Shared by both fog sliders, so a change to either one rebuilds the whole FogInfo
            // from the current values of both.
            UnityAction<float> SliderChanged = delegate (float _) {
                options_follows_sketchup = false;

                FogInfo opt_fog;
                float density = fogSilder.value;
                // The brightness slider produces a grey between black and white; because every
                // channel of that grey is equal, reading back color.g when the panel is prepared
                // restores the slider position.
                Color color = Color.Lerp(Color.black, Color.white, fogBrightnessSlider.value);
                if (density < 0.001f)
                {
                    opt_fog = null;
                    ShowBrightnessSlider(false);
                }
                else
                {
                    opt_fog = new FogInfo { density = density, color = color };
                    ShowBrightnessSlider(true);
                }
                option_fog = opt_fog;
                SceneLoader.Get<Model>().SetFogInfo();
            };
            fogSilder.onValueChanged.RemoveAllListeners();
            // Set before the listener is attached, so this initial value does not call
            // SliderChanged and does not clear options_follows_sketchup.
            fogSilder.value = option_fog == null ? 0f : option_fog.density;
            fogSilder.onValueChanged.AddListener(SliderChanged);
            fogBrightnessSlider.onValueChanged.RemoveAllListeners();
            if (option_fog == null || option_fog.density == 0f)
            { ShowBrightnessSlider(false); }
            else
            {
                fogBrightnessSlider.value = option_fog.color.g;
                ShowBrightnessSlider(true);
            }
            fogBrightnessSlider.onValueChanged.AddListener(SliderChanged);

            skyboxOrientationButton.interactable = SkyboxPicker.CustomSkybox;
        }

        private void ShowBrightnessSlider(bool active)
        {
            fogBrightnessSlider.gameObject.SetActive(active);
            noFogText.gameObject.SetActive(!active);
        }

        /// <summary>
        /// Switches to manual sun mode, leaves the warehouse, then passes the current controller to
        /// the sun-picking tool, seeded with the manual direction.
        /// </summary>
        public void PickSunDirection()
        {
            // Read before PopupDialogCanvas.Deselect is called further down.
            var controller = PopupDialogCanvas.most_recent_ctrl;
            options_follows_sketchup = false;
            SetupSunDirectionManual();
            option_use_time_date = false;
            UpdateOptions();

            SceneLoader.Get<Model>().TeleportOutOfWarehouseNow();

            var tool = GetComponentInChildren<T_PickSunDirection>();
            tool.Setup(option_sun_direction_manual);
            PopupDialogCanvas.Deselect();
            ToolBase.StartUsingTool(tool, controller, false);
        }

        public static void UpdateOptions()
        {
            var model = SceneLoader.Get<Model>();
            // Only the three model-driven options are overwritten here; sun, shadow, group and
            // label options are untouched.
            if (options_follows_sketchup)
            {
                option_show_edges = !model.allowed_actions[Model.AA_HIDE_EDGES];
                option_hide_rest_of_model = model.allowed_actions[Model.AA_HIDE_REST_OF_MODEL];
                option_fog = model.linear_fog_info;
            }
            // The geometry may be null, in which case the edge style update is skipped while
            // shadow and fog are still applied.
            if (model.geometry != null)
                model.geometry.UpdateEdgeStyle();
            model.SetShadowInfo();
            model.SetFogInfo();

            // Re-prepares this page so the controls show any values that were just taken from the
            // model.
            SettingsDialog.RefreshPage<SettingsRendering>();
        }

        /// <summary>
        /// Opens a picture file dialog with two extra buttons that select built-in skies 0 and 1
        /// instead of a file.
        /// </summary>
        public void SkyboxImageButton()
        {
            var controller = PopupDialogCanvas.most_recent_ctrl;
            FileOpenDialog.ExtraButton[] extra_buttons = {
                new FileOpenDialog.ExtraButton {
                    text = "use default sky",
                    action = delegate { UseDefaultSkybox(0); },
                },
                new FileOpenDialog.ExtraButton {
                    text = "sunny sky",
                    action = delegate { UseDefaultSkybox(1); },
                },
            };
            if (_skybox_folder_context == null)
            {
                _skybox_folder_context = FileOpenDialog.FolderContext.NewPictureContext();
            }
            FileOpenDialog.OpenFileOpenDialog(controller, "Sky 360° image file",
                UseSkyboxFile, _skybox_folder_context,
                transform, extra_buttons);
        }

        private void UseDefaultSkybox(int index)
        {
            SkyboxPicker.SetDefaultSkybox(index);
            // The registry save is deferred through OneShotEvent, as in SelectAndLoadFileInUnity
            // and the sun-turns toggle.
            SceneLoader.OneShotEvent(SkyboxPicker.SaveInRegistry);
            SceneLoader.Get<Model>().TeleportOutOfWarehouseNow();
            SettingsDialog.RefreshPage<SettingsRendering>();
        }

        private void UseSkyboxFile(string path)
        {
            // The "skybox:" prefix on the name is what GetSkyboxFile strips to recover the
            // original path for messages.
            var ops = new List<object> {
                new KGetFile { name = "skybox:" + path, filename = path },
            };
            SceneLoader.Get<NetworkConn>().ExecuteOperations(ops, report_errors: true);
        }

        public static void GetSkyboxFile(QCommand cmd)
        {
            var path = cmd.name.Substring("skybox:".Length);
            // Empty raw data is reported as an unreadable file, and nothing is written.
            if (cmd._rawdata.Length == 0)
            {
                ShowError(path, "This file could not be opened.");
                return;
            }

            var ppath = Application.persistentDataPath;
            string generic_filename = Path.Combine(ppath, "skybox.png");
            string generic_filename_jpeg = Path.Combine(ppath, "skybox.jpg");

            // A lowercased path ending in "png" is stored as skybox.png, and anything else as
            // skybox.jpg. Both files are deleted first, with failures ignored, so only the new
            // image remains.
            var destpath = path.ToLowerInvariant().EndsWith("png") ? generic_filename
                                                                   : generic_filename_jpeg;
            try { File.Delete(generic_filename); } catch { }
            try { File.Delete(generic_filename_jpeg); } catch { }
            File.WriteAllBytes(destpath, cmd._rawdata);
            SelectAndLoadFileInUnity(path, destpath);
        }

        private static void ShowError(string display_path, string text)
        {
            // Keeps only the file name: "C:\pics\sky.jpg" gives "sky.jpg"; with no separator,
            // delim is -1 and the whole string is kept.
            int delim = display_path.LastIndexOfAny(new char[] { '/', '\\' });
            display_path = display_path.Substring(delim + 1);    // without directory

            var dlg1 = PopupDialogsContainer.GetDialog<SettingsDialog>();
            var transform = dlg1 != null ? dlg1.transform : null;
            var controller = PopupDialogCanvas.most_recent_ctrl;
            MessageBoxDialog.OpenMessageBoxDialog(
                controller, "Error", MessageBoxDialog.RED,
                "'" + display_path + "'\n" + text,
                transform, null, null, false);
        }

        private static void SelectAndLoadFileInUnity(string display_path, string path)
        {
            // A false result from SetCustomSkybox stops here, so nothing is saved to the registry
            // and the view is not moved.
            if (!SkyboxPicker.SetCustomSkybox(path))
            {
                ShowError(display_path, "This file could not be opened." +
                    "  Check the file.  Note that its size must be between" +
                    " 10 x 10 and 16384 x 16384 pixels.");
                return;
            }
            SceneLoader.OneShotEvent(SkyboxPicker.SaveInRegistry);
            SceneLoader.Get<Model>().TeleportOutOfWarehouseNow();
            SettingsDialog.RefreshPage<SettingsRendering>();
        }


        /// <summary>
        /// Hides the settings dialog while the orientation tool runs; the tool's reenable callback
        /// shows it again. Nothing happens unless a custom skybox is active.
        /// </summary>
        public void ChangeSkyOrientation()
        {
            var controller = PopupDialogCanvas.most_recent_ctrl;
            if (!SkyboxPicker.CustomSkybox)
                return;

            SceneLoader.Get<Model>().TeleportOutOfWarehouseNow();

            var dlg = GetComponentInParent<PopupDialogCanvas>().gameObject;
            var tool = GetComponentInChildren<T_PickSkyOrientation>();
            tool.Setup();
            tool.reenable = () => dlg.SetActive(true);
            PopupDialogCanvas.Deselect();
            ToolBase.StartUsingTool(tool, controller, false);
            dlg.SetActive(false);
        }

        /// <summary>
        /// Called from TeleportingSetCustomWarehouse.ChangeLocation. Exceptions are logged rather
        /// than rethrown, so the base teleport still runs after a failure.
        /// </summary>
        static void ClickCustomWarehouseNow(CWMode target_mode)
        {
            try
            {
                switch (target_mode)
                {
                    case CWMode.Set:
                    case CWMode.Change:
                        CustomWarehouse.Dump();
                        CustomWarehouse.Reload();
                        break;
                    case CWMode.Reset:
                        CustomWarehouse.ResetStandardWarehouse();
                        // Lets the next PreparePanel inside the warehouse offer CancelReset, which
                        // reloads the warehouse.
                        cancel_reset_warehouse = true;
                        break;
                    case CWMode.CancelReset:
                        CustomWarehouse.Reload();
                        break;
                }
                // The registry is stored after any of the modes has been applied.
                CustomWarehouse.StoreUpdatedRegistry();

                // The page refresh is deferred through OneShotEvent.
                SceneLoader.OneShotEvent(SettingsDialog.RefreshCurrentPage);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }

        private void ClickCustomWarehouse(CWMode target_mode)
        {
            // None is the disabled-button mode, so no teleport is started.
            if (target_mode == CWMode.None) return;

            // The idea is to be back in the warehouse at the end.  This works,
            // except for CWMode.Reset, where back into the warehouse is disabled
            var tp = new TeleportingSetCustomWarehouse { target_mode = target_mode };
            // The selected change is applied by TeleportingSetCustomWarehouse during the teleport,
            // not here.
            tp.Start();
        }
    }
}
