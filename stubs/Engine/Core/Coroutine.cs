// Stand-in for the Unity engine: coroutines, their yield instructions and AsyncOperation.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction
    {
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        internal readonly IEnumerator routine;
        internal bool finished;
        private readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        private Func<bool> resumeWhen;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            this.routine = routine;
            stack.Push(routine);
        }

        internal void Stop()
        {
            finished = true;
            stack.Clear();
        }

        // Runs the routine (and the routines it yields) until it has to wait or ends.
        internal void Step()
        {
            try
            {
                while (!finished)
                {
                    if (resumeWhen != null)
                    {
                        if (!resumeWhen())
                        {
                            return;
                        }
                        resumeWhen = null;
                    }
                    if (stack.Count == 0)
                    {
                        finished = true;
                        return;
                    }
                    IEnumerator top = stack.Peek();
                    if (!top.MoveNext())
                    {
                        stack.TryPop(out _);
                        continue;
                    }
                    if (!finished)
                    {
                        resumeWhen = WaitFor(top.Current);
                    }
                }
            }
            catch (Exception e)
            {
                Debug.LogException(e, owner);
                Stop();
            }
        }

        private Func<bool> WaitFor(object instruction)
        {
            int frame = Time.frameCount;
            switch (instruction)
            {
                case WaitForSeconds w:
                    float until = Time.time + w.seconds;
                    return () => Time.frameCount > frame && Time.time >= until;
                case CustomYieldInstruction custom:
                    return () => !custom.keepWaiting;
                case IEnumerator nested:
                    stack.Push(nested);
                    return null;
                case Coroutine other:
                    return () => other.finished;
                case AsyncOperation operation:
                    return () => operation.isDone;
                default:
                    return () => Time.frameCount > frame;
            }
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

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }

        public object Current => null;

        public bool MoveNext() => keepWaiting;

        public virtual void Reset()
        {
        }
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        private readonly Func<bool> predicate;

        public WaitUntil(Func<bool> predicate)
        {
            this.predicate = predicate;
        }

        public override bool keepWaiting => !predicate();
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private double until = -1;

        public WaitForSecondsRealtime(float time)
        {
            waitTime = time;
        }

        public float waitTime { get; set; }

        public override bool keepWaiting
        {
            get
            {
                if (until < 0)
                {
                    until = Time.realtimeSinceStartupAsDouble + waitTime;
                }
                bool wait = Time.realtimeSinceStartupAsDouble < until;
                if (!wait)
                {
                    until = -1;
                }
                return wait;
            }
        }

        public override void Reset() => until = -1;
    }

    public class AsyncOperation : YieldInstruction
    {
        public virtual bool isDone => false;

        /// <summary>
        /// Progress is only ever 0 or 1 in this stub, while Unity reports the load's progress in
        /// between.
        /// </summary>
        public virtual float progress => isDone ? 1f : 0f;
    }
}
