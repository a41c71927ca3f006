using UnityEngine;
using BaroqueUI;
using UnityEngine.UI;

namespace VRSketch4.Dialog
{
	public class HintInPopupDialog : MonoBehaviour
	{
		[Multiline]
		public string hint;
		public HintInPopupDialog delegateTo;

		const float SCALE = 0.00024f;

		/// <summary>
		/// Creates a hint bubble next to this element, showing the hint text.
		/// </summary>
		/// <param name="ctrl">Controller for which the hint is shown.</param>
		/// <returns>The bubble GameObject, or null if this element is gone.</returns>
		public GameObject CreateHint(Controller ctrl)
		{
			// The !this check catches a destroyed Unity object.
			if (!this || !gameObject)
				return null;
			else
			{
				RectTransform src = (UnityEngine.RectTransform)transform;
				Vector3[] corners = new Vector3[4];
				src.GetLocalCorners(corners);

				RectTransform prefab = SceneLoader.Get<PopupDialogsContainer>().bullePrefab;
				RectTransform bulle = Instantiate(prefab, transform);
				// Places the bubble on the left edge, a little below its middle, between the
				// bottom-left and top-left corners.
				bulle.localPosition = corners[0]*0.55f + corners[1]*0.45f;
				bulle.localRotation = Quaternion.identity;
				// Dividing by the parent's lossy scale keeps the bubble's world size fixed.
				bulle.localScale = SCALE/src.lossyScale.y * Vector3.one;

				bulle.GetComponentInChildren<Text>().text = hint;
				src.SendMessageUpwards("HintInPopupDialogShowing", SendMessageOptions.DontRequireReceiver);
				return bulle.gameObject;
			}
		}
	}
}
