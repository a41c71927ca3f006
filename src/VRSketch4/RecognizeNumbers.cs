/*
 * Combines an operation character and recognized values with current distances to produce new
 * fixed distances, either for a single distance or for a pair, with results clamped at zero.
 */
using UnityEngine;
using BaroqueUI;


namespace VRSketch4
{
	[CreateAssetMenu(fileName = "RecognizeNumbers.asset", menuName = "VRSketch/RecognizeNumbers", order = 999)]
	public class RecognizeNumbers : ScriptableObject, IResourceWithStart
	{
		void IResourceWithStart.Start() { }

		public delegate void NumberRecognized(char operation, double value);
		public delegate void NumbersRecognized(char operation, double value1, double value2);

		public void StartListening(NumbersRecognized new_callback)
		{
		}
		public void StopListening()
		{
		}


		/// <summary>
		/// Any character other than + - * / replaces the distance with value, and a zero or
		/// negative divisor is replaced by 1. Results at or below zero become 0; for example, 2 - 5
		/// gives 0.
		/// </summary>
		public static void Apply(char operation, double current_distance, double value, out double fixed_distance)
		{
			switch (operation)
			{
				case '+':
					fixed_distance = current_distance + value;
					break;
				case '-':
					fixed_distance = current_distance - value;
					break;
				case '*':
					fixed_distance = current_distance * value;
					break;
				case '/':
					fixed_distance = current_distance / (value > 0.0 ? value : 1.0);
					break;
				default:
					fixed_distance = value;
					break;
			}

			if (fixed_distance <= -0.0)
				fixed_distance = 0.0;
		}

		public static void Apply(char operation, double current_distance_1, double current_distance_2,
			double value1, double value2, ref double fixed_distance_1, ref double fixed_distance_2)
		{
			// With no operation (' '), value2 zero and only the first fixed distance set, value1
			// goes to the second distance. With an operation, value2 zero and the second distance
			// set, value1 also applies to the second. Otherwise value1 updates the first distance,
			// and the second is updated only for ' ' or when it is already nonzero.
			if (operation == ' ' && value2 == 0 && fixed_distance_1 != 0 && fixed_distance_2 == 0
				  || operation != ' ' && value2 == 0 && fixed_distance_2 != 0)
			{
				Apply(operation, current_distance_2, value1, out fixed_distance_2);
			}
			else
			{
				Apply(operation, current_distance_1, value1, out fixed_distance_1);
				if (operation == ' ' || fixed_distance_2 != 0)
					Apply(operation, current_distance_2, value2, out fixed_distance_2);
			}
		}
	}
}
