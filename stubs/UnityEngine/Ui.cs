// Stand-in for uGUI (UnityEngine.UI): the legacy input field. Plain state only, no layout or drawing.
namespace UnityEngine.UI
{
    // Nothing here types, so the field is never focused.
    public class InputField : MonoBehaviour
    {
        public bool isFocused { get; }
    }
}
