// Stands in for the Unity engine's player loop (UnityEngine): the host's part runs it one frame at a time.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public static class EngineLoop
    {
        private static readonly Dictionary<(Type, string), MethodInfo> s_messages = new Dictionary<(Type, string), MethodInfo>();
        private static float s_fixedDebt;

        // One frame, in the engine's order: the clock, Start for behaviours not yet started, the fixed steps that the
        // time owes, Update, coroutines and timed calls, the nav-mesh agents' moves, LateUpdate, then what was destroyed during the frame.
        // Only behaviours that exist when the frame begins take part, so one added during the frame starts on the next.
        public static void RunFrame(float deltaTime)
        {
            InFrame = true;
            try
            {
                RunFrameSteps(deltaTime);
            }
            finally
            {
                InFrame = false;
                Object.DestroyFrameEnd();
            }
        }

        /// <summary>True while a frame runs (Destroy then waits for the frame's end).</summary>
        internal static bool InFrame { get; private set; }

        private static void RunFrameSteps(float deltaTime)
        {
            Time.MoveClock(deltaTime);
            var frame = new List<MonoBehaviour>();
            foreach (Object o in Object.s_live) if (o is MonoBehaviour mb) frame.Add(mb);

            foreach (MonoBehaviour mb in frame)
            {
                if (mb.m_started || !mb.isActiveAndEnabled) continue;
                mb.m_started = true;
                Send(mb, "Start");
            }

            float frameDelta = Time.deltaTime;
            s_fixedDebt = Math.Min(s_fixedDebt + frameDelta, 1f / 3f);
            for (; Time.fixedDeltaTime > 0f && s_fixedDebt >= Time.fixedDeltaTime; s_fixedDebt -= Time.fixedDeltaTime)
            {
                Time.deltaTime = Time.fixedDeltaTime;
                SendToStarted(frame, "FixedUpdate");
            }
            Time.deltaTime = frameDelta;

            SendToStarted(frame, "Update");
            MonoBehaviour.Scheduler.Tick();
            foreach (Object o in Object.s_live.ToArray())
                if (o is AI.NavMeshAgent agent && agent.isActiveAndEnabled) agent.Step(Time.deltaTime);
            SendToStarted(frame, "LateUpdate");
        }

        private static void SendToStarted(List<MonoBehaviour> frame, string message)
        {
            foreach (MonoBehaviour mb in frame)
                if (mb.m_started && mb.isActiveAndEnabled) Send(mb, message);
        }

        // The engine calls its messages by name: an instance method without parameters, public or not, on the type or a base.
        private static void Send(MonoBehaviour mb, string message)
        {
            Type type = mb.GetType();
            if (!s_messages.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; t != null && method == null; t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                s_messages[(type, message)] = method;
            }
            if (method == null) return;
            try
            {
                if (method.Invoke(mb, null) is IEnumerator routine) mb.StartCoroutine(routine);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
            }
        }
    }
}
