// Stand-in for the Unity engine API, written for this project (not Unity's code).
namespace UnityEngine.UI
{
    public abstract class MaskableGraphic : Graphic
    {
    }
}
