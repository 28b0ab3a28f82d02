// Stand-in for uGUI (UnityEngine.UI): the legacy input field. Plain state only, no layout or drawing.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class Selectable : UIBehaviour
    {
    }

    public class InputField : Selectable
    {
        bool m_HasFocus;

        public bool isFocused => m_HasFocus;

        public void ActivateInputField() => m_HasFocus = true;
    }
}
