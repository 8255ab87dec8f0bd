// Stand-in for the Unity engine API, written for this project (not Unity's code).
namespace UnityEngine
{
    /// <summary>Frames of 1/60 s; scaled and unscaled clocks; fixed steps of 0.02 s on scaled time.</summary>
    public static class Time
    {
        internal const float FrameSeconds = 1f / 60f;
        internal static float timeValue;
        internal static float fixedTimeValue;
        internal static float unscaledTimeValue;
        internal static float deltaTimeValue;
        internal static float unscaledDeltaTimeValue;
        internal static bool inFixedStep;
        private static float timeScaleValue = 1f;

        public static float time => inFixedStep ? fixedTimeValue : timeValue;

        public static float deltaTime => inFixedStep ? fixedDeltaTime : deltaTimeValue;

        /// <summary>
        /// Fixed at 0.02 s with no setter, unlike Unity's settable value.
        /// </summary>
        public static float fixedDeltaTime => 0.02f;

        public static float unscaledTime => unscaledTimeValue;

        public static float unscaledDeltaTime => unscaledDeltaTimeValue;

        public static float timeScale
        {
            get { return timeScaleValue; }
            set { timeScaleValue = value < 0f ? 0f : value; }
        }

        internal static void BeginFrame()
        {
            // Every frame lasts exactly 1/60 s here, while Unity measures real elapsed time.
            unscaledDeltaTimeValue = FrameSeconds;
            unscaledTimeValue += FrameSeconds;
            deltaTimeValue = FrameSeconds * timeScaleValue;
            timeValue += deltaTimeValue;
        }

        internal static void Reset()
        {
            timeValue = 0f;
            fixedTimeValue = 0f;
            unscaledTimeValue = 0f;
            deltaTimeValue = 0f;
            unscaledDeltaTimeValue = 0f;
            inFixedStep = false;
            timeScaleValue = 1f;
        }
    }
}
