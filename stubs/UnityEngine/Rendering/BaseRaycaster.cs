// Stand-in for UnityEngine.EventSystems.BaseRaycaster: a UI raycaster component.
namespace UnityEngine.EventSystems
{
    public abstract class BaseRaycaster : MonoBehaviour { }
}
