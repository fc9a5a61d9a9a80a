using UnityEngine;
using UnityEngine.EventSystems;

namespace Squall.UI
{
    /// <summary>
    /// Turns the LobbyStage by dragging across it with the mouse. Needs an EventSystem in
    /// the scene to receive the drag.
    /// </summary>
    public sealed class DragToTurn : MonoBehaviour, IDragHandler
    {
        [Tooltip("Degrees per pixel dragged.")]
        public float Speed = 0.4f;

        public LobbyStage Stage;

        public void OnDrag(PointerEventData eventData)
        {
            // Negated so that dragging right turns the stage the other way; at 0.4, a 100 pixel
            // drag turns it 40 degrees.
            if (Stage != null) Stage.Turn(-eventData.delta.x * Speed);
        }
    }
}
