// Stand-in for the Unity engine API, written for this project (not Unity's code).
namespace UnityEngine
{
    public struct LayerMask
    {
        private int mask;

        public int value => mask;

        public static implicit operator int(LayerMask layerMask)
        {
            return layerMask.mask;
        }

        public static implicit operator LayerMask(int intVal)
        {
            LayerMask layerMask;
            layerMask.mask = intVal;
            return layerMask;
        }
    }
}
