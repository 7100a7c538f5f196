// Stand-in for UnityEngine's Time: frame clock values that move only when a host steps the engine.
namespace UnityEngine
{
    public class Time
    {
        internal static double s_Time;
        internal static float s_DeltaTime;
        internal static int s_FrameCount;
        internal static bool s_InFixedStep;
        internal static float s_FixedDeltaTime = 0.02f;

        /// <summary>
        /// Stays the frame clock inside a fixed step, where Unity gives the fixed-step time, and
        /// with no time scale it always equals unscaledTime.
        /// </summary>
        public static float time
        {
            get { return (float)s_Time; }
        }

        public static float deltaTime
        {
            get { return s_InFixedStep ? s_FixedDeltaTime : s_DeltaTime; }
        }

        public static float unscaledTime
        {
            get { return (float)s_Time; }
        }

        public static float unscaledDeltaTime
        {
            get { return s_DeltaTime; }
        }

        public static float fixedDeltaTime
        {
            get { return s_FixedDeltaTime; }
        }

        public static int frameCount
        {
            get { return s_FrameCount; }
        }
    }
}
