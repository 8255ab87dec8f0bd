// Stand-in for the Unity engine API, written for this project (not Unity's code).
namespace UnityEngine
{
    /// <summary>Stores its emission rate and whether it plays; no particles are made.</summary>
    public class ParticleSystem : Component
    {
        /// <summary>A view of the system's emission settings: writing through a copy changes the system.</summary>
        public struct EmissionModule
        {
            private readonly ParticleSystem system;

            internal EmissionModule(ParticleSystem system)
            {
                this.system = system;
            }

            public MinMaxCurve rateOverTime
            {
                get { return system.rate; }
                set { system.rate = value; }
            }
        }

        public struct MinMaxCurve
        {
            internal float constant;

            public static implicit operator MinMaxCurve(float constant)
            {
                return new MinMaxCurve { constant = constant };
            }
        }

        internal MinMaxCurve rate = 10f;
        private bool playing;

        public EmissionModule emission => new EmissionModule(this);

        public bool isPlaying => playing;

        /// <summary>Plays this system and the ones below it, as Unity's default does.</summary>
        public void Play()
        {
            foreach (ParticleSystem ps in GetComponentsInChildren<ParticleSystem>(true))
            {
                ps.playing = true;
            }
        }

        public void Stop(bool withChildren)
        {
            Stop(withChildren, ParticleSystemStopBehavior.StopEmitting);
        }

        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            if (!withChildren)
            {
                playing = false;
                return;
            }
            foreach (ParticleSystem ps in GetComponentsInChildren<ParticleSystem>(true))
            {
                ps.playing = false;
            }
        }
    }
}
