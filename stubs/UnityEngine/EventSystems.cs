// Stand-in for uGUI's event system (UnityEngine.EventSystems): the current EventSystem and its selected object. Plain state only.
namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
    }

    public class EventSystem : UIBehaviour
    {
        public static EventSystem current { get; set; }

        public GameObject currentSelectedGameObject { get; set; }
    }
}
