// Stand-in for Unity: canvases and UnityEngine.UI (plain state; nothing is laid out or drawn, events keep real listener lists).
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    /// <summary>
    /// UI types keep their settings as plain properties; nothing lays out, draws or raycasts, and
    /// events fire only from an explicit setter or Invoke.
    /// </summary>
    public class Canvas : Behaviour
    {
        public static event Action willRenderCanvases;
        /// <summary>
        /// The event fires only through this call, never from any canvas rendering.
        /// </summary>
        internal static void RaiseWillRenderCanvases() => willRenderCanvases?.Invoke();

        public RenderMode renderMode { get; set; }
        public bool isRootCanvas => transform.parent == null || transform.parent.GetComponentInParent<Canvas>() == null;
        public float scaleFactor { get; set; } = 1f;
        public int sortingOrder { get; set; }
    }

    public class CanvasGroup : Behaviour
    {
        public bool blocksRaycasts { get; set; } = true;
        public bool interactable { get; set; } = true;
        public float alpha { get; set; } = 1f;
    }

    public static class RectTransformUtility
    {
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out Vector2 local);
            Rect r = rect.rect;
            float x = local.x + rect.pivot.x * r.width, y = local.y + rect.pivot.y * r.height;
            return x >= 0f && x <= r.width && y >= 0f && y <= r.height;
        }

        /// <summary>
        /// The camera is ignored and the screen point goes straight through InverseTransformPoint
        /// as a world position; Unity casts it through the camera onto the rect's plane and can
        /// return false.
        /// </summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = rect.InverseTransformPoint(screenPoint);
            return true;
        }
    }
}

namespace UnityEngine.UI
{
    public struct ColorBlock
    {
        public Color highlightedColor { get; set; }
        public Color normalColor { get; set; }
        public Color pressedColor { get; set; }
        public Color selectedColor { get; set; }
    }

    public abstract class Graphic : UIBehaviour
    {
        public RectTransform rectTransform => transform as RectTransform;
        public virtual Color color { get; set; } = Color.white;
        public virtual bool raycastTarget { get; set; } = true;
    }

    public abstract class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        public enum FillMethod { Horizontal }
        public enum Type { Filled, Sliced }

        public FillMethod fillMethod { get; set; }
        public Type type { get; set; }
        public Sprite sprite { get; set; }
        public bool preserveAspect { get; set; }
        public float fillAmount { get; set; } = 1f;
    }

    public class RawImage : MaskableGraphic
    {
        public Rect uvRect { get; set; } = new Rect(0f, 0f, 1f, 1f);
        public Texture texture { get; set; }
    }

    public class RectMask2D : UIBehaviour { }
    public class GraphicRaycaster : BaseRaycaster { }

    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ScaleWithScreenSize }

        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);
        public float matchWidthOrHeight { get; set; }
    }

    public class Selectable : UIBehaviour
    {
        public enum Transition { None }

        public ColorBlock colors { get; set; }
        public Graphic targetGraphic { get; set; }
        public Transition transition { get; set; }
        public bool interactable { get; set; } = true;
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    }

    public class Slider : Selectable
    {
        public class SliderEvent : UnityEvent<float> { }

        private float _value;

        public RectTransform fillRect { get; set; }
        public RectTransform handleRect { get; set; }
        public SliderEvent onValueChanged { get; set; } = new SliderEvent();
        public float maxValue { get; set; } = 1f;
        public float minValue { get; set; }

        public float value
        {
            get => _value;
            set
            {
                float before = _value;
                SetValueWithoutNotify(value);
                if (_value != before) onValueChanged.Invoke(_value);
            }
        }

        public void SetValueWithoutNotify(float input) => _value = Mathf.Clamp(input, minValue, maxValue);
    }

    public class Toggle : Selectable
    {
        public class ToggleEvent : UnityEvent<bool> { }

        private bool _isOn;

        public Graphic graphic;
        public ToggleEvent onValueChanged = new ToggleEvent();

        public void SetIsOnWithoutNotify(bool value) => _isOn = value;
    }
}
