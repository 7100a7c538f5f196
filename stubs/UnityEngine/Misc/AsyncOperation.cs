// Stand-in for UnityEngine's AsyncOperation: an operation a coroutine can yield on; the stand-in's operations are done at once.
namespace UnityEngine
{
    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; internal set; } = true;

        public float progress => isDone ? 1f : 0f;

        internal override bool KeepWaiting => !isDone;
    }
}
