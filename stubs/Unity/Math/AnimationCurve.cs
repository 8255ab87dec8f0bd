// Stand-in for the Unity engine API, written for this project (not Unity's code).
namespace UnityEngine
{
    /// <summary>Only the two-key ease curve that EaseInOut makes (flat tangents at both keys).</summary>
    public class AnimationCurve
    {
        private readonly float timeStart;
        private readonly float valueStart;
        private readonly float timeEnd;
        private readonly float valueEnd;

        private AnimationCurve(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            this.timeStart = timeStart;
            this.valueStart = valueStart;
            this.timeEnd = timeEnd;
            this.valueEnd = valueEnd;
        }

        public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            return new AnimationCurve(timeStart, valueStart, timeEnd, valueEnd);
        }

        /// <summary>Value at time; held at the end keys outside their range.</summary>
        public float Evaluate(float time)
        {
            if (timeEnd == timeStart)
            {
                return valueStart;
            }
            float s = Mathf.Clamp01((time - timeStart) / (timeEnd - timeStart));
            return valueStart + (valueEnd - valueStart) * s * s * (3f - 2f * s);
        }
    }
}
