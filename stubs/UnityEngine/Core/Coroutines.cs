// Stand-in for Unity's coroutines and yield instructions, written here from the game's callers; not the maker's code.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Base of the engine's yield instructions.</summary>
    public class YieldInstruction
    {
    }

    /// <summary>Resumes after the given seconds of scaled game time.</summary>
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds) => this.seconds = seconds;
    }

    /// <summary>Resumes after the next fixed step's physics.</summary>
    public sealed class WaitForFixedUpdate : YieldInstruction
    {
    }

    /// <summary>Resumes at the end of the frame, after LateUpdate.</summary>
    public sealed class WaitForEndOfFrame : YieldInstruction
    {
    }

    /// <summary>A yield that waits while keepWaiting is true (checked once a frame).</summary>
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }

        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    /// <summary>Resumes after the given seconds of unscaled time.</summary>
    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        double until = -1;

        public WaitForSecondsRealtime(float time) => waitTime = time;

        public float waitTime { get; set; }

        public override bool keepWaiting
        {
            get
            {
                if (until < 0) until = Time.realtimeSinceStartupAsDouble + waitTime;
                bool wait = Time.realtimeSinceStartupAsDouble < until - 1e-7;
                if (!wait) until = -1;   // reusable, as Unity's is
                return wait;
            }
        }
    }

    /// <summary>Resumes once the predicate is true.</summary>
    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> predicate;

        public WaitUntil(Func<bool> predicate) => this.predicate = predicate;

        public override bool keepWaiting => !predicate();
    }

    /// <summary>Resumes once the predicate is false.</summary>
    public sealed class WaitWhile : CustomYieldInstruction
    {
        readonly Func<bool> predicate;

        public WaitWhile(Func<bool> predicate) => this.predicate = predicate;

        public override bool keepWaiting => predicate();
    }

    /// <summary>A running coroutine; yielding it waits for it to finish.</summary>
    public sealed class Coroutine : YieldInstruction
    {
        internal enum Wait { Frame, FixedUpdate, EndOfFrame }

        internal readonly MonoBehaviour owner;
        readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal bool done;
        internal Wait wait;
        // What the Frame wait is for: a frame number, a game time, a custom yield or another coroutine.
        int afterFrame;
        double untilTime = -1;
        CustomYieldInstruction custom;
        Coroutine other;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            stack.Push(routine);
        }

        internal bool Ready()
        {
            if (done) return false;
            if (wait != Wait.Frame) return true;
            if (Time.frameCount <= afterFrame) return false;
            if (untilTime >= 0) return Time.timeD >= untilTime - 1e-7;
            if (custom != null) return !custom.keepWaiting;
            if (other != null) return other.done;
            return true;
        }

        // As in Unity, a coroutine waiting on this one goes on at once when it ends.
        void Finish()
        {
            done = true;
            foreach (var w in EngineLoop.Coroutines.ToArray())
                if (w.other == this && !w.done) w.Step();
        }

        // Runs the routine up to its next yield and records what it waits for.
        internal void Step()
        {
            untilTime = -1;
            custom = null;
            other = null;
            while (!done)
            {
                if (!owner) { done = true; return; }
                var top = stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception e)
                {
                    // As in Unity: the exception is logged and the coroutine ends.
                    Debug.LogException(e);
                    done = true;
                    return;
                }
                if (!more)
                {
                    stack.Pop();
                    if (stack.Count == 0) Finish();
                    continue;
                }
                object y = top.Current;
                wait = Wait.Frame;
                afterFrame = Time.frameCount;
                switch (y)
                {
                    case WaitForSeconds s:
                        untilTime = Time.timeD + s.seconds;
                        return;
                    case WaitForFixedUpdate _:
                        wait = Wait.FixedUpdate;
                        return;
                    case WaitForEndOfFrame _:
                        wait = Wait.EndOfFrame;
                        return;
                    case Coroutine c:
                        if (c.done) continue;
                        other = c;
                        return;
                    case CustomYieldInstruction cy:
                        if (!cy.keepWaiting) continue;
                        custom = cy;
                        return;
                    case IEnumerator nested:
                        stack.Push(nested);
                        continue;
                    default:
                        return;   // null and anything else: next frame
                }
            }
        }
    }
}
