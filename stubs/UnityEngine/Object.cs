// Stands in for the Unity engine (UnityEngine): Object, Component, Behaviour, MonoBehaviour and ScriptableObject as an in-memory object model.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1,
        HideInInspector = 2,
        DontSaveInEditor = 4,
        NotEditable = 8,
        DontSaveInBuild = 16,
        DontUnloadUnusedAsset = 32,
        DontSave = 52,
        HideAndDontSave = 61,
    }

    public enum FindObjectsSortMode
    {
        None = 0,
        InstanceID = 1,
    }

    public enum FindObjectsInactive
    {
        Exclude = 0,
        Include = 1,
    }

    public class Object
    {
        private static int s_nextInstanceId = 1;
        internal static readonly List<Object> s_live = new List<Object>();

        internal string m_name = "";
        private int m_instanceId;
        internal bool m_destroyed;

        public Object()
        {
            m_instanceId = s_nextInstanceId++;
            s_live.Add(this);
        }

        public virtual string name
        {
            get => this is Component c && (object)c.m_gameObject != null ? c.m_gameObject.m_name : m_name;
            set
            {
                if (this is Component c && (object)c.m_gameObject != null) c.m_gameObject.m_name = value;
                else m_name = value;
            }
        }

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => m_instanceId;

        public override int GetHashCode() => m_instanceId;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && m_destroyed;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        private static bool IsNull(Object o) => (object)o == null || o.m_destroyed;

        public static bool operator ==(Object x, Object y)
        {
            bool xn = IsNull(x), yn = IsNull(y);
            if (xn || yn) return xn && yn;
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);
        public static implicit operator bool(Object exists) => !IsNull(exists);

        internal static readonly List<Object> s_destroyAtFrameEnd = new List<Object>();

        // As in the engine, the object goes at the end of the frame in which Destroy is called (it answers as live
        // until then); called between frames (the host's part), it goes at once.
        public static void Destroy(Object obj)
        {
            if (!EngineLoop.InFrame) DestroyImmediate(obj);
            else if (!IsNull(obj) && !s_destroyAtFrameEnd.Contains(obj)) s_destroyAtFrameEnd.Add(obj);
        }

        public static void Destroy(Object obj, float t)
        {
            if (t <= 0f) { Destroy(obj); return; }
            MonoBehaviour.Scheduler.After(t, () => Destroy(obj));
        }

        internal static void DestroyFrameEnd()
        {
            while (s_destroyAtFrameEnd.Count > 0)
            {
                Object[] due = s_destroyAtFrameEnd.ToArray();
                s_destroyAtFrameEnd.Clear();
                foreach (Object obj in due) DestroyImmediate(obj);
            }
        }

        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);

        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (IsNull(obj)) return;
            if (obj is GameObject go) go.DestroyGameObject();
            else if (obj is Component c) c.DestroyComponent();
            else obj.MarkDestroyed();
        }

        internal void MarkDestroyed()
        {
            m_destroyed = true;
            s_live.Remove(this);
        }

        public static void DontDestroyOnLoad(Object target) { }

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, false, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent, false, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Clone(original, parent, worldPositionStays, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Clone(original, null, false, new Pose(position, rotation));
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Clone(original, parent, false, new Pose(position, rotation));

        public static AsyncInstantiateOperation<T> InstantiateAsync<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => new AsyncInstantiateOperation<T>(new[] { Instantiate(original, position, rotation) });

        private static Object Clone(Object original, Transform parent, bool worldPositionStays, Pose? pose)
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject sourceGo = original as GameObject ?? (original as Component)?.gameObject;
            if (sourceGo == null)
            {
                Object copy = (Object)original.MemberwiseClone();
                copy.Register(original.name + "(Clone)");
                return copy;
            }
            var map = new Dictionary<Object, Object>();
            GameObject cloneGo = GameObject.CloneHierarchy(sourceGo, map);
            cloneGo.name = sourceGo.name + "(Clone)";
            Transform t = cloneGo.transform;
            if (pose.HasValue)
            {
                if (parent != null) t.SetParent(parent, true);
                t.SetPositionAndRotation(pose.Value.position, pose.Value.rotation);
            }
            else if (parent != null)
            {
                t.SetParent(parent, worldPositionStays);
            }
            cloneGo.AwakeHierarchy();
            return original is GameObject ? (Object)cloneGo : map[original];
        }

        // A MemberwiseClone shares the id and registration of its source; give it its own.
        internal void Register(string newName)
        {
            m_instanceId = s_nextInstanceId++;
            m_destroyed = false;
            m_name = newName;
            s_live.Add(this);
            if (this is Collider c) Collider.s_all.Add(c);
        }

        internal Object ShallowCopy() => (Object)MemberwiseClone();

        public static T FindObjectOfType<T>() where T : Object => FindObjectOfType<T>(false);

        public static T FindObjectOfType<T>(bool includeInactive) where T : Object
        {
            foreach (Object o in s_live)
                if (o is T t && IsFindable(o, includeInactive)) return t;
            return null;
        }

        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);

        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object
        {
            var list = new List<T>();
            foreach (Object o in s_live)
                if (o is T t && IsFindable(o, includeInactive)) list.Add(t);
            return list.ToArray();
        }

        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
            => FindObjectsOfType<T>(findObjectsInactive == FindObjectsInactive.Include);

        private static bool IsFindable(Object o, bool includeInactive)
        {
            if (o.m_destroyed) return false;
            if (includeInactive) return true;
            if (o is GameObject go) return go.activeInHierarchy;
            if (o is Component c)
            {
                if ((object)c.m_gameObject == null || !c.m_gameObject.activeInHierarchy) return false;
                return !(c is Behaviour b) || b.enabled;
            }
            return true;
        }

        private static readonly Dictionary<(Type, string), MethodInfo> s_messages = new Dictionary<(Type, string), MethodInfo>();

        // Finds an instance method by name on the type or its bases, public or not, as the engine does for its messages.
        internal static MethodInfo FindMessage(Type type, string methodName)
        {
            if (s_messages.TryGetValue((type, methodName), out MethodInfo found)) return found;
            MethodInfo best = null;
            for (Type t = type; t != null && t != typeof(Object); t = t.BaseType)
            {
                foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (m.Name != methodName || m.IsGenericMethodDefinition || m.GetParameters().Length > 1) continue;
                    if (best == null || m.GetParameters().Length < best.GetParameters().Length) best = m;
                }
                if (best != null) break;
            }
            s_messages[(type, methodName)] = best;
            return best;
        }

        internal bool InvokeMessage(string methodName, object value, bool passValue)
        {
            MethodInfo m = FindMessage(GetType(), methodName);
            if (m == null) return false;
            object[] args = m.GetParameters().Length == 1 ? new[] { passValue ? value : null } : Array.Empty<object>();
            try
            {
                object result = m.Invoke(this, args);
                if (result is IEnumerator routine && this is MonoBehaviour mb) mb.StartCoroutine(routine);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
            }
            return true;
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;

        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject?.transform;

        public string tag
        {
            get => m_gameObject?.tag;
            set => m_gameObject.tag = value;
        }

        public bool CompareTag(string tag) => m_gameObject != null && m_gameObject.CompareTag(tag);

        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => m_gameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => m_gameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => m_gameObject.GetComponents<T>();
        public void GetComponents<T>(List<T> results) => m_gameObject.GetComponents(results);
        public T GetComponentInChildren<T>() => m_gameObject.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => m_gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => m_gameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_gameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => m_gameObject.GetComponentsInChildren(includeInactive, results);
        public T GetComponentInParent<T>() => m_gameObject.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => m_gameObject.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>(bool includeInactive) => m_gameObject.GetComponentsInParent<T>(includeInactive);

        internal virtual void DestroyComponent()
        {
            if (m_destroyed) return;
            if (this is Transform) { m_gameObject?.DestroyGameObject(); return; }
            if (this is Behaviour b && b.enabled && m_gameObject != null && m_gameObject.activeInHierarchy && b.m_awoken) InvokeMessage("OnDisable", null, false);
            if (this is MonoBehaviour mb)
            {
                if (mb.m_awoken) InvokeMessage("OnDestroy", null, false);
                mb.StopAllCoroutines();
            }
            m_gameObject?.m_components.Remove(this);
            MarkDestroyed();
        }
    }

    public class Behaviour : Component
    {
        private bool m_enabled = true;
        internal bool m_awoken;

        public bool enabled
        {
            get => m_enabled;
            set
            {
                if (m_enabled == value) return;
                m_enabled = value;
                if (m_gameObject == null || !m_gameObject.activeInHierarchy || m_destroyed) return;
                if (value)
                {
                    if (!m_awoken) { m_awoken = true; InvokeMessage("Awake", null, false); }
                    InvokeMessage("OnEnable", null, false);
                }
                else if (m_awoken)
                {
                    InvokeMessage("OnDisable", null, false);
                }
            }
        }

        public bool isActiveAndEnabled => m_enabled && !m_destroyed && m_gameObject != null && m_gameObject.activeInHierarchy;
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            so.InvokeMessage("Awake", null, false);
            so.InvokeMessage("OnEnable", null, false);
            return so;
        }
    }
}
