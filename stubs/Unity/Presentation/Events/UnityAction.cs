// Stand-in for the Unity engine API, written for this project (not Unity's code).
namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public delegate void UnityAction<T0>(T0 arg0);
}
