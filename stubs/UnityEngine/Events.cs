// Stands in for the Unity engine (UnityEngine.Events): UnityEvent with its listener list.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0>(T0 arg0);

    // An event whose listeners were added at run time (Instantiate gives a copy none of them).
    internal interface IRuntimeListeners
    {
    }

    [Serializable]
    public class UnityEvent<T0> : IRuntimeListeners
    {
        private readonly List<UnityAction<T0>> m_listeners = new List<UnityAction<T0>>();

        public void AddListener(UnityAction<T0> call) => m_listeners.Add(call);
        public void RemoveListener(UnityAction<T0> call) => m_listeners.Remove(call);

        // Calls set in the editor are not part of the stand-in's scenes, so there are none.
        public int GetPersistentEventCount() => 0;
        public Object GetPersistentTarget(int index) => null;
        public string GetPersistentMethodName(int index) => "";

        public void Invoke(T0 arg0)
        {
            foreach (UnityAction<T0> l in m_listeners.ToArray()) l(arg0);
        }
    }
}
