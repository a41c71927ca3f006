/*
 * UI graphic that forwards pointer down, enter and exit events to optional UnityAction properties;
 * an event is ignored while its property is null. The handlers are virtual, so subclasses can
 * extend them.
 */
using UnityEngine.EventSystems;

namespace VRSketch4.Dialog
{
	public class GraphicWithClick: UnityEngine.UI.MaskableGraphic,
		IPointerDownHandler, IPointerEnterHandler, IPointerExitHandler
	{
		public UnityEngine.Events.UnityAction onPointerDown { get; set; }

		public virtual void OnPointerDown(PointerEventData eventData)
		{
			if (onPointerDown != null)
				onPointerDown();
		}

		public UnityEngine.Events.UnityAction onPointerEnter { get; set; }
		public UnityEngine.Events.UnityAction onPointerExit { get; set; }

		public virtual void OnPointerEnter(PointerEventData eventData)
		{
			if (onPointerEnter != null)
				onPointerEnter();
		}

		public virtual void OnPointerExit(PointerEventData eventData)
		{
			if (onPointerExit != null)
				onPointerExit();
		}
	}
}
