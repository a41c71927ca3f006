/*
 * Keeps the user's settings options in static fields. Each getter loads its value lazily from
 * MessageBox.ReadRegistry and falls back to a default, so other code can ask for an option before
 * the dialog is ever opened. PreparePanel binds every UI control to those same static fields. For
 * each control it removes old listeners, sets the control's value, then adds a listener. That
 * listener updates the field and writes it back with MessageBox.WriteRegistry. Quality and
 * back-face changes also call AdjustDisplayQuality so materials are rebuilt. LateUpdate copies the
 * current FPS string into the page each frame.
 */
namespace VRSketch4.Dialog {
	using BaroqueUI;
	using System;
	using UnityEngine;
	using UnityEngine.UI;

	public class SettingsOptions : PageDlg {

		public Slider toolboxSizeSlider;
		public Text toolboxSizeText;
		public Toggle toolboxFixedToggle, toolboxScaleOrRotateToggle, toolboxShowAllTools;
		public Toggle toolboxContinuousMovement;
		public Dropdown toolboxTurnAngle;
		public Slider qualitySlider;
		public Text fpsText;
		public Toggle[] backFaceToggles;

		private const string UNITY_QUALITY = "unity_quality1";

		/// <summary>
		/// Zero also means "not loaded yet", so a stored 0 leaves the field at 0 and the registry
		/// is read again on the next call.
		/// </summary>
		static int option_toolbox_size = 0;    // percentage from 0 to 100
		public static float GetToolboxSize() {
			if (option_toolbox_size == 0)
			{
				string value = MessageBox.ReadRegistry("unity_toolbox_size", "");
				// A missing or unparseable value becomes 100%, so the result is 1.0f; a stored 65
				// gives 0.65f.
				if (value == "" || !int.TryParse(value, out option_toolbox_size)) option_toolbox_size = 100;
			}
			return option_toolbox_size * 0.01f;
		}

		static bool? option_toolbox_fixed = null;
		public static bool GetToolboxFixed()
		{
			if (!option_toolbox_fixed.HasValue)
			{
				string value = MessageBox.ReadRegistry("unity_toolbox_fixed", "");
				// Missing or unparseable values give false; any nonzero integer gives true.
				option_toolbox_fixed = (value != "" && int.TryParse(value, out int iv) && iv != 0);
			}
			return option_toolbox_fixed.Value;
		}

		/// <summary>
		/// The value -1 marks "not loaded"; a missing or unparseable value becomes 100, which
		/// enables shadows.
		/// </summary>
		static int option_quality = -1;    // percentage from 0 to 100
		public static int GetOptionQuality()
		{
			if (option_quality < 0)
			{
				string value = MessageBox.ReadRegistry(UNITY_QUALITY, "");
				if (value == "" || !int.TryParse(value, out int iv)) iv = 100;
				option_quality = iv;
			}
			return option_quality;
		}

		public static bool ShadowsAreEnabled() {
			// The quality slider stores only 0 or 100, so in practice this tests whether the
			// slider is at its upper position.
			return GetOptionQuality() > 50;
		}

		public enum DefaultBackFaceMat {
			SameAsFront = 0, Darker = 1, Hidden = 2,
		}
		private static int option_default_back_face_mat = -1;
		public static DefaultBackFaceMat GetDefaultBackFaceOption() {
			if (option_default_back_face_mat < 0)
			{
				string value = MessageBox.ReadRegistry("unity_default_back_face_mat", "");
				// The fallback is Darker; the stored integer is cast straight to the enum on
				// return.
				if (value == "" || !int.TryParse(value, out int iv)) iv = (int)DefaultBackFaceMat.Darker;
				option_default_back_face_mat = iv;
			}
			return (DefaultBackFaceMat)option_default_back_face_mat;
		}

		static bool? option_restrict_scale_or_rotate = null;
		public static bool GetRestrictScaleOrRotateOption()
		{
			if (!option_restrict_scale_or_rotate.HasValue)
			{
				string value = MessageBox.ReadRegistry("unity_restrict_scale_or_rotate", "");
				option_restrict_scale_or_rotate = (value != "" && int.TryParse(value, out int iv) && iv != 0);
			}
			return option_restrict_scale_or_rotate.Value;
		}

		static bool? option_show_all_tools = null;
		public static bool GetShowAllToolsOption() {
			if (!option_show_all_tools.HasValue)
			{
				string value = MessageBox.ReadRegistry("unity_show_all_tools", "");
				option_show_all_tools = (value != "" && int.TryParse(value, out int iv) && iv != 0);
			}
			return option_show_all_tools.Value;
		}

		static bool? option_continuous_movement = null;
		public static bool GetContinuousMovementOption()
		{
			if (!option_continuous_movement.HasValue)
			{
				// In the tutorial this returns false without caching, so the registry is still
				// read later outside the tutorial.
				if (SceneLoader.Get<Model>().tutorial)
					return false;
				string value = MessageBox.ReadRegistry("unity_continuous_movement", "");
				// First run: movement is turned on in memory and the welcome box is shown; only
				// its dismiss callback persists the choice.
				if (value == "")
				{
					option_continuous_movement = true;
					SceneLoader.Get<NetworkConn>().ShowMessageBox (
						"Welcome to VR Sketch!",
						false,
						"We attempt to give you the most comfortable experience for long sessions.  A notable exception to this rule is 'continuous movements'.  This is an often-requested feature that lets you walk around (joystick up/down, or top/bottom of the touchpad). It is more natural at first try than the alternative: teleporting.\n\n" +
						"However, it is known to cause motion sickness to some people, either quickly or after a while.  In that case, please take a break, and consider disabling this feature for the best experience.  The option 'continuous movement' is in the context menu for the teleport tool (B/Menu button), as well as in the Options page of the settings dialog box.",
						null,
						ctrl => { SetContinuousMovementOption (option_continuous_movement != false); },
						true, "Got it!");
				}
				else
				{
					// An unparseable value counts as 0, and only positive integers enable
					// movement.
					if (!int.TryParse(value, out int iv))
						iv = 0;
					option_continuous_movement = (iv > 0);
				}
			}
			return option_continuous_movement.Value;
		}
		public static void SetContinuousMovementOption(bool value)
		{
			option_continuous_movement = value;
			MessageBox.WriteRegistry("unity_continuous_movement", value ? "1" : "0");
			// The page refresh goes through SceneLoader.OneShotEvent so the toggle shows the value
			// set from elsewhere, such as the welcome box.
			SceneLoader.OneShotEvent(() => SettingsDialog.RefreshPage<SettingsOptions>());
		}

		static int? option_turn_angle = null;
		public static int GetJoystickTurnAngleOption()
		{
			if (!option_turn_angle.HasValue)
			{
				string value = MessageBox.ReadRegistry("unity_joystick_turn_angle", "");
				if (value == "" || !int.TryParse(value, out int iv))
					iv = 30;
				option_turn_angle = iv;
			}
			return option_turn_angle.Value;
		}

		public override void PreparePanel()
		{
			toolboxContinuousMovement.onValueChanged.RemoveAllListeners ();
			toolboxContinuousMovement.isOn = GetContinuousMovementOption ();
			toolboxContinuousMovement.onValueChanged.AddListener (SetContinuousMovementOption);

			{
				// Dropdown entries are assumed to follow this order; the loop picks the last index
				// whose angle is not below the current one. For example, 30 or 20 select index 2
				// (30), 0 selects index 5, and 100 stays at index 0 (90).
				int[] ANGLES = new int[] { 90, 45, 30, 15, 1, 0 };
				toolboxTurnAngle.onValueChanged.RemoveAllListeners();
				int current = GetJoystickTurnAngleOption();
				int selected = 0;
				for (int i = 1; i < ANGLES.Length; i++)
					if (!(current > ANGLES[i]))
						selected = i;
				toolboxTurnAngle.value = selected;
				toolboxTurnAngle.onValueChanged.AddListener(value => {
					option_turn_angle = ANGLES[value];
					MessageBox.WriteRegistry("unity_joystick_turn_angle", option_turn_angle.Value.ToString());
				});
			}

			// Called only to load option_toolbox_size before the lambda and slider read the field
			// directly.
			GetToolboxSize();
			Action update_toolbox_size_text = () => {
				toolboxSizeText.text = option_toolbox_size + "%";
			};
			update_toolbox_size_text();
			toolboxSizeSlider.onValueChanged.RemoveAllListeners ();
			// The slider works in steps of 5%: 100% becomes 20, and a slider value of 13 is saved
			// as 65%.
			toolboxSizeSlider.value = Mathf.RoundToInt(option_toolbox_size / 5f);
			toolboxSizeSlider.onValueChanged.AddListener (value => {
				option_toolbox_size = Mathf.RoundToInt(value * 5);
				update_toolbox_size_text();
				MessageBox.WriteRegistry("unity_toolbox_size", option_toolbox_size.ToString());
			});

			toolboxFixedToggle.onValueChanged.RemoveAllListeners ();
			toolboxFixedToggle.isOn = GetToolboxFixed ();
			toolboxFixedToggle.onValueChanged.AddListener (value => {
				option_toolbox_fixed = value;
				MessageBox.WriteRegistry("unity_toolbox_fixed", value ? "1" : "0");
			});

			toolboxScaleOrRotateToggle.onValueChanged.RemoveAllListeners ();
			toolboxScaleOrRotateToggle.isOn = GetRestrictScaleOrRotateOption ();
			toolboxScaleOrRotateToggle.onValueChanged.AddListener (value => {
				option_restrict_scale_or_rotate = value;
				MessageBox.WriteRegistry("unity_restrict_scale_or_rotate", value ? "1" : "0");
			});

			toolboxShowAllTools.onValueChanged.RemoveAllListeners ();
			toolboxShowAllTools.isOn = GetShowAllToolsOption ();
			toolboxShowAllTools.onValueChanged.AddListener (value => {
				option_show_all_tools = value;
				MessageBox.WriteRegistry("unity_show_all_tools", value ? "1" : "0");
			});

			qualitySlider.onValueChanged.RemoveAllListeners ();
			// The slider is treated as two-state; 0 or 1 maps to quality 0 or 100 in the listener.
			qualitySlider.value = ShadowsAreEnabled() ? 1 : 0;
			qualitySlider.onValueChanged.AddListener (value => {
				option_quality = Mathf.RoundToInt(value * 100);
				AdjustDisplayQuality();
				MessageBox.WriteRegistry(UNITY_QUALITY, option_quality.ToString());
			});

			var defaultBackFaceOption = GetDefaultBackFaceOption();
			for (int i = 0; i < backFaceToggles.Length; i++) {
				var uiToggle = backFaceToggles[i];
				uiToggle.onValueChanged.RemoveAllListeners ();
				uiToggle.isOn = (int)defaultBackFaceOption == i;
				// The for-loop variable is shared across iterations, so each lambda needs its own
				// copy of the index.
				int indexToBind = i;
				uiToggle.onValueChanged.AddListener (chk => {
					// Unchecked events are ignored, so only the toggle being turned on stores its
					// index.
					if (chk) {
						option_default_back_face_mat = indexToBind;
						AdjustDisplayQuality ();
						MessageBox.WriteRegistry("unity_default_back_face_mat", indexToBind.ToString ());
					}
				});
			}
		}

		/// <summary>
		/// Rebuilds shader quality and default colours, then invalidates large-sketch materials;
		/// this step is skipped when the model has no geometry.
		/// </summary>
		public static void AdjustDisplayQuality() {
			SceneLoader.Get<Materials> ().AdjustShadersForQuality ();
			SceneLoader.Get<Materials> ().AdjustDefaultMaterialColors ();
			SceneLoader.Get<Model> ().geometry?.InvalidateBuildMaterialsLargeSketches();
		}

		private void LateUpdate()
		{
			// Assigns only when the string differs, which avoids resetting the text every frame.
			if (fpsText.text != FPSDisplay.current_fps)
				fpsText.text = FPSDisplay.current_fps;
		}
	}
}
