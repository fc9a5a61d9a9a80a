using UnityEngine;
using UnityEngine.EventSystems;

namespace Squall.UI
{
    /// <summary>Carries a slot's number from the list to the hover it is dropped on.</summary>
    internal sealed class SlotDrag : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler, IDropHandler
    {
        public InventoryHud Hud;
        public int Slot;
        /// <summary>
        /// Each event hands InventoryHud the slot this component was set up with, or the pointer
        /// position; Hud must be set before any drag begins.
        /// </summary>
        public void OnBeginDrag(PointerEventData eventData) { Hud.BeginDrag(Slot); }
        public void OnDrag(PointerEventData eventData) { Hud.Drag(eventData.position); }
        public void OnDrop(PointerEventData eventData) { Hud.Drop(Slot); }
        public void OnEndDrag(PointerEventData eventData) { Hud.Release(eventData.position); }
    }
}
