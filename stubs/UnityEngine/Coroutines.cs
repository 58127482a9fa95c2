// Stand-in for the Unity engine's yield instructions: Coroutine, WaitForSeconds and AsyncOperation,
// which Engine's coroutine loop waits on.
using System.Collections;

namespace UnityEngine
{
    public class YieldInstruction
    {
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        internal readonly IEnumerator routine;
        internal object wait;
        internal Coroutine waiter;
        internal int yieldFrame;
        internal float resumeTime;
        internal bool finished;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            this.routine = routine;
        }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

    public class AsyncOperation : YieldInstruction
    {
        internal volatile bool done;

        /// <summary>
        /// isDone only reads done; unlike Unity's AsyncOperation, this stub has no progress,
        /// priority or completed event.
        /// </summary>
        public bool isDone { get { return done; } }
    }
}
