// Stand-in for the engine's UI assembly UnityEngine.UI: UI components as plain state holders.
using UnityEngine.Events;

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour { }
    /// <summary>
    /// Selecting here only stores the object and raises no events, unlike Unity's EventSystem,
    /// which also sends deselect to the old selection and select to the new one.
    /// </summary>
    public class EventSystem : UIBehaviour { public static EventSystem current { get; set; } public GameObject currentSelectedGameObject { get; private set; } public void SetSelectedGameObject(GameObject go) => currentSelectedGameObject = go; }
    public class EventTrigger : MonoBehaviour { }
}

namespace UnityEngine.UI
{
    using UnityEngine.EventSystems;

    public abstract class Graphic : UIBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
    }
    public abstract class MaskableGraphic : Graphic { public bool maskable { get; set; } = true; }
    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public Sprite sprite { get; set; }
        public Type type { get; set; }
    }
    public class RawImage : MaskableGraphic { public Texture texture { get; set; } public Rect uvRect { get; set; } }
    public class Text : MaskableGraphic
    {
        public string text { get; set; } = "";
        public Font font { get; set; }
        public FontStyle fontStyle { get; set; }
        public int fontSize { get; set; } = 14;
        public TextAnchor alignment { get; set; }
        public bool supportRichText { get; set; } = true;
    }
    public abstract class BaseMeshEffect : UIBehaviour { }
    public class Shadow : BaseMeshEffect
    {
        public Color effectColor { get; set; } = new Color(0, 0, 0, .5f);
        public Vector2 effectDistance { get; set; } = new Vector2(1, -1);
        public bool useGraphicAlpha { get; set; } = true;
    }
    public class Outline : Shadow { }
    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; } = new Vector2(800, 600);
        public float matchWidthOrHeight { get; set; }
    }
    public class Selectable : UIBehaviour { public bool interactable { get; set; } = true; }
    public class Button : Selectable { public class ButtonClickedEvent : UnityEvent { } public ButtonClickedEvent onClick { get; } = new ButtonClickedEvent(); }
    /// <summary>
    /// Setting isOn here, or value on the classes below, only stores it: there is no range
    /// clamping, no onValueChanged event and no toggle group, unlike Unity's controls.
    /// </summary>
    public class Toggle : Selectable { public bool isOn { get; set; } }
    public class Slider : Selectable { public float value { get; set; } }
    public class Scrollbar : Selectable { public float value { get; set; } }
    public class Dropdown : Selectable { public int value { get; set; } }
    public class ScrollRect : UIBehaviour { }
    public class ContentSizeFitter : UIBehaviour { }
    public class GraphicRaycaster : UIBehaviour { }
    public abstract class LayoutGroup : UIBehaviour { }
    public class HorizontalLayoutGroup : LayoutGroup { }
    public class VerticalLayoutGroup : LayoutGroup { }
    public class LayoutElement : UIBehaviour { }
    public class Mask : UIBehaviour { }
}
