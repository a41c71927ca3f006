/*
 * Declares an internal hover callback that receives Unity event-system pointer data.
 */
using UnityEngine.EventSystems;

namespace VRSketch4.Dialog {
  interface ICustomPointerHoverHandler {
    void OnHover(PointerEventData eventData);
  }

}
