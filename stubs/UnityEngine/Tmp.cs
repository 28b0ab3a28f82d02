// Stand-in for TextMeshPro (TMPro): the input field. Plain state only, no text layout or drawing.
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_InputField : Selectable
    {
        bool m_HasFocus;

        public bool isFocused => m_HasFocus;

        public void ActivateInputField() => m_HasFocus = true;
    }
}
