// Stand-in for the Unity engine API, written for this project (not Unity's code).
namespace UnityEngine
{
    /// <summary>Inert: no states, no animation.</summary>
    public class Animator : Behaviour
    {
        public void Play(int stateNameHash, int layer, float normalizedTime)
        {
        }

        public void Play(string stateName, int layer, float normalizedTime)
        {
        }

        public void Rebind()
        {
        }

        public void Update(float deltaTime)
        {
        }
    }
}
