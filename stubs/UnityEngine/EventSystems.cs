// Stand-in for uGUI's event system (UnityEngine.EventSystems): the current EventSystem and its selected object. Plain state only.
namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
    }

    public class EventSystem : UIBehaviour
    {
        GameObject m_CurrentSelected;

        public static EventSystem current { get; set; }

        public GameObject currentSelectedGameObject => m_CurrentSelected;

        public void SetSelectedGameObject(GameObject selected) => m_CurrentSelected = selected;
    }
}
