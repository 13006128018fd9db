// Stand-in for Unity's coroutines and yield instructions (Coroutine, WaitForSeconds, WaitForFixedUpdate).
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class YieldInstruction
    {
    }

    public sealed partial class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed partial class WaitForFixedUpdate : YieldInstruction
    {
    }

    /// <summary>A running coroutine: a stack of iterators (nested IEnumerators run inside it) and what it waits for.</summary>
    public sealed partial class Coroutine : YieldInstruction
    {
        internal enum Wait
        {
            NextFrame,
            Seconds,
            FixedUpdate,
            Routine
        }

        internal readonly MonoBehaviour owner;
        readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal Wait wait;
        internal float resumeAt;
        internal Coroutine waitingOn;
        internal int yieldFrame;
        internal long yieldTick;
        internal bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            stack.Push(routine);
        }

        internal void Stop() { done = true; }

        /// <summary>Runs the coroutine until it yields something to wait for, or ends.</summary>
        internal void Advance()
        {
            while (!done)
            {
                IEnumerator top = stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (System.Exception e)
                {
                    Debug.LogException(e);
                    done = true;
                    return;
                }
                if (!more)
                {
                    stack.Pop();
                    if (stack.Count == 0) done = true;
                    continue;
                }
                object current = top.Current;
                yieldFrame = Time.frameCount;
                yieldTick = Coroutines.tick;
                if (current is IEnumerator nested)
                {
                    stack.Push(nested);
                    continue;
                }
                if (current is Coroutine other)
                {
                    if (other.done) continue;
                    wait = Wait.Routine;
                    waitingOn = other;
                    return;
                }
                if (current is WaitForSeconds w)
                {
                    wait = Wait.Seconds;
                    resumeAt = Time.time + w.seconds;
                    return;
                }
                if (current is WaitForFixedUpdate)
                {
                    wait = Wait.FixedUpdate;
                    return;
                }
                wait = Wait.NextFrame;
                return;
            }
        }

        /// <summary>Whether the coroutine may resume in the phase that began at phaseTick.</summary>
        internal bool Ready(Wait phase, long phaseTick)
        {
            if (done) return false;
            switch (wait)
            {
                case Wait.FixedUpdate:
                    return phase == Wait.FixedUpdate && yieldTick < phaseTick;
                case Wait.Seconds:
                    return phase == Wait.NextFrame && yieldFrame < Time.frameCount && Time.time >= resumeAt - 1e-4f;
                case Wait.Routine:
                    return phase == Wait.NextFrame && waitingOn.done;
                default:
                    return phase == Wait.NextFrame && yieldFrame < Time.frameCount;
            }
        }
    }

    /// <summary>The list of running coroutines, advanced by Engine's frame phases.</summary>
    static class Coroutines
    {
        internal static long tick;
        static readonly List<Coroutine> running = new List<Coroutine>();

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            Coroutine c = new Coroutine(owner, routine);
            c.Advance();
            if (!c.done) running.Add(c);
            return c;
        }

        internal static void StopAll(MonoBehaviour owner)
        {
            foreach (Coroutine c in running)
            {
                if (ReferenceEquals(c.owner, owner)) c.Stop();
            }
        }

        /// <summary>Resumes the coroutines waiting for this phase.</summary>
        internal static void RunPhase(Coroutine.Wait phase)
        {
            tick++;
            long phaseTick = tick;
            foreach (Coroutine c in running.ToArray())
            {
                if (c.owner.destroyed) c.Stop();
                if (c.Ready(phase, phaseTick)) c.Advance();
            }
            running.RemoveAll(c => c.done);
        }

        internal static void Clear() { running.Clear(); }
    }
}
