// Stands in for the Unity engine (UnityEngine): MonoBehaviour with coroutines and timed calls, and the yield instructions, stepped by the frame loop.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        private List<Coroutine> m_routines = new List<Coroutine>();
        internal bool m_started;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            var co = new Coroutine(this, routine);
            m_routines.Add(co);
            co.Step();
            return co;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine == null) return;
            routine.Stop();
            m_routines.Remove(routine);
        }

        public void StopAllCoroutines()
        {
            foreach (Coroutine co in m_routines.ToArray()) co.Stop();
            m_routines.Clear();
        }

        internal void ResetRoutines()
        {
            m_routines = new List<Coroutine>();
            m_started = false;
        }
        internal void Forget(Coroutine co) => m_routines.Remove(co);

        // Coroutines and timed calls, moved on once a frame by the frame loop (EngineLoop) after Update.
        internal static class Scheduler
        {
            private struct Pending
            {
                public float due;
                public Action action;
            }

            private static readonly List<Pending> s_pending = new List<Pending>();
            internal static readonly List<Coroutine> s_running = new List<Coroutine>();

            internal static void After(float delay, Action action) => s_pending.Add(new Pending { due = Time.time + delay, action = action });

            internal static void Tick()
            {
                foreach (Coroutine co in s_running.ToArray()) co.Step();
                var due = s_pending.FindAll(p => p.due <= Time.time);
                s_pending.RemoveAll(p => p.due <= Time.time);
                foreach (Pending p in due) p.action();
            }
        }
    }

    public class YieldInstruction
    {
    }

    public sealed class Coroutine : YieldInstruction
    {
        private readonly MonoBehaviour m_owner;
        private readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
        private object m_waitingOn;
        private float m_resumeAt;
        private int m_waitFrame = -1;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            m_owner = owner;
            m_stack.Push(routine);
            MonoBehaviour.Scheduler.s_running.Add(this);
        }

        internal bool Done { get; private set; }

        internal void Stop()
        {
            Done = true;
            m_stack.Clear();
            MonoBehaviour.Scheduler.s_running.Remove(this);
        }

        // Runs the routine until it yields something to wait on or ends.
        internal void Step()
        {
            if (Done) return;
            if (!m_owner) { Stop(); return; }
            if (m_waitFrame == Time.frameCount || !Ready()) return;
            m_waitingOn = null;
            while (m_stack.Count > 0)
            {
                IEnumerator top = m_stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    Stop(); m_owner.Forget(this);
                    return;
                }
                if (Done) return;
                if (!more) { m_stack.Pop(); continue; }
                object current = top.Current;
                if (current is IEnumerator nested) { m_stack.Push(nested); continue; }
                Wait(current);
                return;
            }
            Stop();
            m_owner.Forget(this);
        }

        private void Wait(object current)
        {
            m_waitingOn = current;
            m_waitFrame = Time.frameCount;
            if (current is WaitForSeconds wfs) m_resumeAt = Time.time + wfs.m_Seconds;
        }

        private bool Ready()
        {
            switch (m_waitingOn)
            {
                case null: return true;
                case WaitForSeconds _: return Time.time >= m_resumeAt;
                case Coroutine other: return other.Done;
                case CustomYieldInstruction custom: return !custom.keepWaiting;
                case AsyncOperation op: return op.isDone;
                default: return true;
            }
        }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction
    {
    }

    public sealed class WaitForFixedUpdate : YieldInstruction
    {
    }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private float m_WaitUntilTime = -1f;

        public WaitForSecondsRealtime(float time) { waitTime = time; }

        public float waitTime { get; set; }

        public override bool keepWaiting
        {
            get
            {
                if (m_WaitUntilTime < 0f) m_WaitUntilTime = Time.realtimeSinceStartup + waitTime;
                bool wait = Time.realtimeSinceStartup < m_WaitUntilTime;
                if (!wait) m_WaitUntilTime = -1f;
                return wait;
            }
        }
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        private readonly Func<bool> m_Predicate;
        public WaitUntil(Func<bool> predicate) { m_Predicate = predicate; }
        public override bool keepWaiting => !m_Predicate();
    }

    public sealed class WaitWhile : CustomYieldInstruction
    {
        private readonly Func<bool> m_Predicate;
        public WaitWhile(Func<bool> predicate) { m_Predicate = predicate; }
        public override bool keepWaiting => m_Predicate();
    }

    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; internal set; } = true;
    }

    // The stand-in instantiates at once, so the operation is finished when it is handed out.
    public class AsyncInstantiateOperation<T> : AsyncOperation where T : Object
    {
        internal AsyncInstantiateOperation(T[] result) { Result = result; }

        public T[] Result { get; }

        public void Cancel() { }
    }
}
