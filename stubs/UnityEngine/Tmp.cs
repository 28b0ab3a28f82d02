// Stand-in for TextMeshPro (TMPro): text components and the input field. Plain state only, no text layout or drawing.
using UnityEngine.UI;

namespace TMPro
{
    public abstract class TMP_Text : MaskableGraphic
    {
        public virtual string text { get; set; } = "";
        public float fontSize { get; set; } = 36f;
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }

    public class TMP_InputField : Selectable
    {
        bool m_HasFocus;

        public string text { get; set; } = "";

        public bool isFocused => m_HasFocus;

        public void ActivateInputField() => m_HasFocus = true;

        public void DeactivateInputField() => m_HasFocus = false;
    }
}
