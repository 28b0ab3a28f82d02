// Stand-in for uGUI (UnityEngine.UI): graphics, images, text and the legacy input field. Plain state only, no layout or drawing.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public abstract class Graphic : UIBehaviour
    {
        public virtual Color color { get; set; } = Color.white;
    }

    public abstract class MaskableGraphic : Graphic
    {
    }

    public class Image : MaskableGraphic
    {
    }

    public class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
    }

    public class Text : MaskableGraphic
    {
        public virtual string text { get; set; } = "";
        public int fontSize { get; set; } = 14;
    }

    public class Selectable : UIBehaviour
    {
        public bool interactable { get; set; } = true;
    }

    public class InputField : Selectable
    {
        bool m_HasFocus;

        public string text { get; set; } = "";

        public bool isFocused => m_HasFocus;

        public void ActivateInputField() => m_HasFocus = true;

        public void DeactivateInputField() => m_HasFocus = false;
    }
}
