// Stand-in for TextMeshPro (TMPro): the input field. Plain state only, no text layout or drawing.
using UnityEngine;

namespace TMPro
{
    // Nothing here types, so the field is never focused.
    public class TMP_InputField : MonoBehaviour
    {
        public bool isFocused { get; }
    }
}
