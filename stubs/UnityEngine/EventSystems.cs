// Stand-in for uGUI's event system (UnityEngine.EventSystems): the current EventSystem and its selected object. Plain state only.
namespace UnityEngine.EventSystems
{
    public class EventSystem : MonoBehaviour
    {
        public static EventSystem current { get; set; }

        public GameObject currentSelectedGameObject { get; set; }
    }
}
