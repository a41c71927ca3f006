/*
 * Numeric keypad popup for entering a distance. SetClickZone watches a second controller hovering
 * over a text hint's click zone and opens the keypad on click. OpenKeypad preloads the current
 * distance in the model's length format. Typing and the operator buttons switch which button
 * column is visible. The unit buttons parse the text, convert it to meters and pass it, with any
 * leading operator, to the caller's callback before closing. Hover state is one static TimeX
 * shared by every caller.
 */
using BaroqueUI;
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace VRSketch4.Dialog
{
	public class DistanceKeypad : MonoBehaviour
	{
		public InputField inputField;

		public GameObject typingColumn, typingColumnFeet, typingColumnInches, typingColumnNoUnit, operationColumn;

		/// <summary>
		/// Gets the leading operator (' ' if none) and the value in meters; may be null.
		/// </summary>
		private RecognizeNumbers.NumberRecognized on_set_number;

		private Model.LengthFormat length_unit;

		void Start()
		{
			// Resetting the shared hover time keeps ControllerWasOverClickZone from reporting an
			// earlier hover.
			over_click_zone.SetTime((Timed.Time)(-1d));
			typingColumn.SetActive(false);
			typingColumnFeet.SetActive(false);
			typingColumnInches.SetActive(false);
			typingColumnNoUnit.SetActive(false);
			operationColumn.SetActive(true);
			length_unit = SceneLoader.Get<Model>().length_format;
		}

		#region ClickZone

		static TimeX over_click_zone = new TimeX();

		/// <summary>
		/// After SetToFutureFrame, GetTime returns PositiveInfinity while Timed.time is unchanged.
		/// Once Timed.time has moved on, GetTime stores and returns the new time, so a hover marked
		/// in one step reads as current in the next.
		/// </summary>
		class TimeX
		{
			bool next_frame;
			Timed.Time time;

			public void SetTime(Timed.Time t)
			{
				next_frame = false;
				time = t;
			}

			public void SetToFutureFrame()
			{
				next_frame = true;
				time = Timed.time;
			}

			public Timed.Time GetTime()
			{
				if (next_frame)
				{
					if (time < Timed.time)
						SetTime(Timed.time);
					else
						return Timed.Time.PositiveInfinity;
				}
				return time;
			}
		}

		public static bool ControllerWasOverClickZone()
		{
			return over_click_zone.GetTime() == Timed.time;
		}

		/// <summary>
		/// Tests other_ctrl against the hint's zone in the hint's rotated frame: it must be within
		/// 0.05 of the zone's plane and inside the half-size in x and y. Trace: on entry the stored
		/// time is old, so a haptic pulse fires and the hover is marked. At the next time GetTime
		/// converts the mark, so ControllerWasOverClickZone is true, no pulse fires, and a click
		/// opens the keypad. A repeat call at the same time sees PositiveInfinity and just returns
		/// true.
		/// </summary>
		public static bool SetClickZone(Controller other_ctrl, bool click, O_TextHint texthint, double distance, RecognizeNumbers.NumberRecognized on_set_number)
		{
			Vector3 ctrl_posn;
			Quaternion ctrl_rotn;
			Vector2 click_zone_half_size;
			texthint.GetClickZone(out ctrl_posn, out ctrl_rotn, out click_zone_half_size);

			Vector3 delta = other_ctrl.position - ctrl_posn;
			delta = Quaternion.Inverse(ctrl_rotn) * delta;

			if (Mathf.Abs(delta.z) < 0.05f
				&& Mathf.Abs(delta.x) < click_zone_half_size.x
				&& Mathf.Abs(delta.y) < click_zone_half_size.y)
			{
				if (over_click_zone.GetTime() == Timed.Time.PositiveInfinity)
				{
					// Already indicated as pressed
					return true;
				}
				else
				{
					if (ControllerWasOverClickZone())
					{
						if (click)
						{
							// Actually open
							OpenKeypad(other_ctrl, 1f, distance, on_set_number);
							texthint.ChangeText("");
							return true;
						}
					}
					else
					{
						other_ctrl.HapticPulse(400);
					}
					texthint.ChangeColor(0);
					over_click_zone.SetToFutureFrame();
					return true;
				}
			}
			else
				return false;
		}

		#endregion

		public static void OpenKeypad(Controller ctrl, float move_closer, double distance, RecognizeNumbers.NumberRecognized on_set_number)
		{
			DistanceKeypad pdlg = PopupDialogsContainer.OpenDialog<DistanceKeypad>(ctrl, move_closer, null, false, true);
			pdlg.on_set_number = on_set_number;
			pdlg.SetNumericValue(distance);
			ToolBase.TemporarilyHideOverlays();
		}

		public static void _DebugShowDlg()
		{
			Controller ctrl = Baroque.GetControllers()[1];
			OpenKeypad(ctrl, 0f, 1.234f, null);
		}

		public static void CloseKeypad()
		{
			PopupDialogsContainer.CloseDialog<DistanceKeypad>();
		}

		/// <summary>
		/// Converts meters to the display unit and selects all of it, so typing replaces it.
		/// Engineering shows feet, Fractional shows inches, and Architectural shows whole feet plus
		/// the leftover inches. The epsilon stops a value a hair under a whole foot from losing
		/// that foot. Example, Architectural, 1 m: 39.3700787 in gives 3 ft, shown as 3'3.3700787.
		/// </summary>
		void SetNumericValue(double value)
		{
			String extra = "";
			switch (length_unit)
			{
				case Model.LengthFormat.Engineering:
					value /= 0.3048;
					break;
				case Model.LengthFormat.Fractional:
					value /= 0.0254;
					break;
				case Model.LengthFormat.Architectural:
					value /= 0.0254;
					int feet = (int)(value / 12d + 0.000001d);
					extra = String.Format("{0}'", feet);
					value -= feet * 12;
					break;
			}
			if (value < 0.0d)
				value = 0.0d;
			extra += value.ToString("F7");
			// Trailing zeros, then a bare point, are dropped: 2.5000000 becomes 2.5 and 3.0000000
			// becomes 3.
			if (extra.Contains("."))
			{
				while (extra.EndsWith("0"))
					extra = extra.Substring(0, extra.Length - 1);
				if (extra.EndsWith("."))
					extra = extra.Substring(0, extra.Length - 1);
			}
			inputField.text = extra;
			inputField.caretPosition = extra.Length;
			inputField.selectionAnchorPosition = 0;
			inputField.selectionFocusPosition = extra.Length;
			inputField.ForceLabelUpdate();
		}

		/// <summary>
		/// Shows exactly one column. Empty text shows the operators. Text after '*' or '/', or with
		/// a feet mark, shows the unit-less column. Anything else shows the feet, inches or plain
		/// typing column, chosen by length format.
		/// </summary>
		void UpdateColumns()
		{
			int mode;
			if (inputField.text.Length == 0)
				mode = 1;
			else
			{
				char firstchar = inputField.text[0];
				if (firstchar == '*' || firstchar == '/')
					mode = 5;
				else if (inputField.text.Contains("'"))
					mode = 5;
				else
					switch (length_unit)
					{
						case Model.LengthFormat.Engineering:
						case Model.LengthFormat.Architectural:
							mode = 3;
							break;
						case Model.LengthFormat.Fractional:
							mode = 4;
							break;
						default:
							mode = 2;
							break;
					}
			}

			operationColumn.SetActive(mode == 1);
			typingColumn.SetActive(mode == 2);
			typingColumnFeet.SetActive(mode == 3);
			typingColumnInches.SetActive(mode == 4);
			typingColumnNoUnit.SetActive(mode == 5);
		}

		/// <summary>
		/// Keeps only the first decimal point by deleting the last one repeatedly, so 1.2.3 becomes
		/// 1.23.
		/// </summary>
		public void InputFieldChanged(string text)
		{
			bool changed = false;
			while (text.IndexOf(".") != text.LastIndexOf("."))
			{
				int pos = text.LastIndexOf(".");
				text = text.Substring(0, pos) + text.Substring(pos + 1);
				changed = true;
			}
			if (changed)
				inputField.text = text;
			UpdateColumns();
		}

		void ClickOp(char op)
		{
			inputField.text = op.ToString();
			inputField.caretPosition = 1;
			inputField.selectionAnchorPosition = 1;
			inputField.selectionFocusPosition = 1;
			inputField.ForceLabelUpdate();
			UpdateColumns();
		}

		/// <summary>
		/// Keeps the caret and both selection ends after a leading operator, so nothing is typed in
		/// front of it.
		/// </summary>
		void Update()
		{
			String text = inputField.text;
			if (text.Length == 0)
				return;
			char first = text[0];
			if (first == '+'
				|| first == '-'
				|| first == '*'
				|| first == '/')
			{
				if (inputField.caretPosition == 0)
					inputField.caretPosition = 1;
				if (inputField.selectionAnchorPosition == 0)
					inputField.selectionAnchorPosition = 1;
				if (inputField.selectionFocusPosition == 0)
					inputField.selectionFocusPosition = 1;
			}
		}

		public void ClickDiv()
		{
			ClickOp('/');
		}

		public void ClickMul()
		{
			ClickOp('*');
		}

		public void ClickSub()
		{
			ClickOp('-');
		}

		public void ClickAdd()
		{
			ClickOp('+');
		}

		public void ClickM()
		{
			AcceptNumber(1.0f);
		}

		public void ClickMm()
		{
			AcceptNumber(0.001);
		}

		public void ClickFeet()
		{
			AcceptNumber(0.3048);
		}

		public void ClickInches()
		{
			AcceptNumber(0.0254);
		}

		/// <summary>
		/// Splits off a leading operator, then parses the rest. With a feet mark, the text splits
		/// at the first apostrophe, empty parts count as 0, and the unit is forced to inches: 5'6
		/// gives 66 in, which is 1.6764 m. Only parsed, non-negative, finite values are sent on and
		/// close the keypad; others log a warning and leave it open.
		/// </summary>
		private void AcceptNumber(double unit)
		{
			String text = inputField.text;
			double value;
			bool parsed;
			char op;
			if (text.StartsWith("+")
				|| text.StartsWith("-")
				|| text.StartsWith("*")
				|| text.StartsWith("/"))
			{
				op = text[0];
				text = text.Substring(1);
			}
			else
				op = ' ';
			if (text.Contains("'"))
			{
				int pos = text.IndexOf('\'');
				String text2 = text.Substring(0, pos);
				if (text2.Length == 0)
					text2 = "0";
				parsed = double.TryParse(text2, out value);
				if (parsed)
				{
					text2 = text.Substring(pos + 1);
					if (text2.Length == 0)
						text2 = "0";
					double value2;
					parsed = double.TryParse(text2, out value2);
					value = value * 12 + value2;
					unit = 0.0254;
				}
			}
			else
				parsed = double.TryParse(text, out value);
			if (parsed && value >= 0.0d && value < double.PositiveInfinity)
			{
				value *= unit;
				Debug.Log("Accept number from DistanceKeypad: " + op + " " + value);
				if (on_set_number != null)
					on_set_number(op, value);
				CloseKeypad();
			}
			else
				Debug.LogWarning("Invalid number from DistanceKeypad: " + inputField.text);
		}
	}
}
