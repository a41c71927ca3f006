/*
 * Extends Unity's Scrollbar so that a press coming from a popup-dialog cursor sets the value from
 * the pressed point's horizontal position, and raises onPointerUp after the base release handling
 * while the scrollbar is interactable.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace VRSketch4.Dialog
{
    // A horizontal scrollbar that jumps to where it is pressed, and reports when the press ends.
    public class ScrollbarWithClick : Scrollbar
    {
        public event Action onPointerUp;

        public override void OnPointerDown(PointerEventData eventData)
        {
            base.OnPointerDown(eventData);
            if (IsInteractable() && eventData is PopupDialogCanvas.PointerData data)
            {
                var rtr = (RectTransform)transform;
                Rect rect = rtr.rect;
                float x = rtr.InverseTransformPoint(data.world_position).x;
                // Fraction of the width from the rect's left edge: with rect.x -50 and width 100,
                // a press at local x 0 gives 0.5.
                value = (x - rect.x) / rect.width;
            }
        }

        public override void OnPointerUp(PointerEventData eventData)
        {
            base.OnPointerUp(eventData);
            if (IsInteractable())
                onPointerUp?.Invoke();
        }
    }
}
