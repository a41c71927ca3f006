/*
 * InputField that runs its normal click handling first, then invokes the optional onClick action
 * if set.
 */
using UnityEngine.EventSystems;

namespace VRSketch4.Dialog
{
	public class InputFieldWithClick : UnityEngine.UI.InputField
	{
		public UnityEngine.Events.UnityAction onClick { get; set; }

		public override void OnPointerClick(UnityEngine.EventSystems.PointerEventData eventData)
		{
			base.OnPointerClick(eventData);
			if (onClick != null)
				onClick();
		}
	}
}
