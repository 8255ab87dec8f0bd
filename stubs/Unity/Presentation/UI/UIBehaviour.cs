// Stand-in for the Unity engine API, written for this project (not Unity's code).
namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
    }
}
