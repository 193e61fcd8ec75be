// Stands in for the Unity engine (UnityEngine): GameObject with its components, active state, tags and layers, in memory.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public enum PrimitiveType
    {
        Sphere = 0,
        Capsule = 1,
        Cylinder = 2,
        Cube = 3,
        Plane = 4,
        Quad = 5,
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        private Transform m_transform;
        private bool m_activeSelf = true;
        private string m_tag = "Untagged";
        // A prefab loaded from a bundle: in no scene, so never active in the hierarchy; its clones are.
        internal bool m_asset;

        public GameObject(string name)
        {
            m_name = name;
            m_transform = new Transform();
            Attach(m_transform);
        }

        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (Type t in components) AddComponent(t);
        }

        private GameObject(string name, bool bare) { m_name = name; }

        public Transform transform => m_transform;
        public GameObject gameObject => this;
        /// <summary>
        /// Any int is accepted here, whereas Unity only accepts layers 0 to 31.
        /// </summary>
        public int layer { get; set; }
        public bool isStatic { get; set; }

        public string tag
        {
            get => m_tag;
            // Any non-empty string is stored as the tag here, and an empty or null one becomes
            // "Untagged", whereas Unity rejects a tag not defined in the project.
            set => m_tag = string.IsNullOrEmpty(value) ? "Untagged" : value;
        }

        /// <summary>
        /// This is a plain string comparison here, so an undefined tag just gives false, whereas
        /// Unity reports an error for a tag not defined in the project.
        /// </summary>
        public bool CompareTag(string tag) => m_tag == tag;

        public bool activeSelf => m_activeSelf;

        public bool activeInHierarchy
        {
            get
            {
                if (!m_activeSelf || m_destroyed || m_asset) return false;
                Transform p = m_transform?.m_parent;
                return (object)p == null || p.m_gameObject.activeInHierarchy;
            }
        }

        /// <summary>
        /// Every object reports the active scene here, whereas Unity gives the scene the object
        /// belongs to.
        /// </summary>
        public SceneManagement.Scene scene => SceneManagement.SceneManager.GetActiveScene();

        public void SetActive(bool value)
        {
            if (m_activeSelf == value) return;
            var before = new Dictionary<GameObject, bool>();
            CollectActive(this, before);
            m_activeSelf = value;
            foreach (var pair in before)
            {
                bool now = pair.Key.activeInHierarchy;
                if (now == pair.Value) continue;
                if (now) pair.Key.WakeComponents();
                else pair.Key.SleepComponents();
            }
        }

        private static void CollectActive(GameObject go, Dictionary<GameObject, bool> into)
        {
            into[go] = go.activeInHierarchy;
            foreach (Transform child in go.m_transform.m_children.ToArray()) CollectActive(child.m_gameObject, into);
        }

        private void WakeComponents()
        {
            foreach (Component c in m_components.ToArray())
            {
                if (c.m_destroyed || !(c is Behaviour b)) continue;
                if (!b.m_awoken) { b.m_awoken = true; b.InvokeMessage("Awake", null, false); }
                if (b.enabled && !b.m_destroyed && activeInHierarchy) b.InvokeMessage("OnEnable", null, false);
            }
        }

        private void SleepComponents()
        {
            foreach (Component c in m_components.ToArray())
            {
                if (c.m_destroyed || !(c is Behaviour b) || !b.m_awoken || !b.enabled) continue;
                b.InvokeMessage("OnDisable", null, false);
                if (b is MonoBehaviour mb) mb.StopAllCoroutines();
            }
        }

        internal void AwakeHierarchy()
        {
            if (!activeInHierarchy) return;
            WakeComponents();
            foreach (Transform child in m_transform.m_children.ToArray()) child.m_gameObject.AwakeHierarchy();
        }

        private void Attach(Component c)
        {
            c.m_gameObject = this;
            m_components.Add(c);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                if (componentType.IsInstanceOfType(m_transform)) return m_transform;
                var replacement = (Transform)Activator.CreateInstance(componentType, true);
                replacement.CopyFrom(m_transform, true);
                int index = m_components.IndexOf(m_transform);
                m_transform.MarkDestroyed();
                replacement.m_gameObject = this;
                m_components[index] = replacement;
                m_transform = replacement;
                return replacement;
            }
            // RequireComponent and DisallowMultipleComponent are not checked here, whereas Unity
            // first adds the components a type requires and refuses a second instance of a type
            // that disallows multiples.
            var c = (Component)Activator.CreateInstance(componentType, true);
            Attach(c);
            // A particle system comes with the renderer that draws it, as in the engine.
            if (c is ParticleSystem && GetComponent<ParticleSystemRenderer>() == null) Attach(new ParticleSystemRenderer());
            if (c is Behaviour b && activeInHierarchy)
            {
                b.m_awoken = true;
                b.InvokeMessage("Awake", null, false);
                if (b.enabled && !b.m_destroyed && activeInHierarchy) b.InvokeMessage("OnEnable", null, false);
            }
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in m_components) if (c is T t) return t;
            return default;
        }

        public Component GetComponent(Type type)
        {
            foreach (Component c in m_components) if (type.IsInstanceOfType(c)) return c;
            return null;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            GetComponents(list);
            return list.ToArray();
        }

        public void GetComponents<T>(List<T> results)
        {
            results.Clear();
            foreach (Component c in m_components) if (c is T t) results.Add(t);
        }

        public void GetComponents(Type type, List<Component> results)
        {
            results.Clear();
            foreach (Component c in m_components) if (type.IsInstanceOfType(c)) results.Add(c);
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return default;
            T own = GetComponent<T>();
            if (own != null) return own;
            foreach (Transform child in m_transform.m_children)
            {
                T found = child.m_gameObject.GetComponentInChildren<T>(includeInactive);
                if (found != null) return found;
            }
            return default;
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            GetComponentsInChildren(includeInactive, list);
            return list.ToArray();
        }

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            CollectInChildren(includeInactive, results);
        }

        private void CollectInChildren<T>(bool includeInactive, List<T> results)
        {
            if (!includeInactive && !activeInHierarchy) return;
            foreach (Component c in m_components) if (c is T t) results.Add(t);
            foreach (Transform child in m_transform.m_children) child.m_gameObject.CollectInChildren(includeInactive, results);
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);

        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = m_transform; (object)t != null; t = t.m_parent)
            {
                if (!includeInactive && !t.m_gameObject.activeInHierarchy) continue;
                T found = t.m_gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        public T[] GetComponentsInParent<T>(bool includeInactive)
        {
            var list = new List<T>();
            for (Transform t = m_transform; (object)t != null; t = t.m_parent)
            {
                if (!includeInactive && !t.m_gameObject.activeInHierarchy) continue;
                foreach (Component c in t.m_gameObject.m_components) if (c is T found) list.Add(found);
            }
            return list.ToArray();
        }

        public static GameObject Find(string name)
        {
            if (name.IndexOf('/') >= 0)
            {
                string path = name.TrimStart('/');
                int slash = path.IndexOf('/');
                string rootName = slash < 0 ? path : path.Substring(0, slash);
                foreach (GameObject root in AllGameObjects())
                {
                    if ((object)root.m_transform.m_parent != null || root.name != rootName || !root.activeInHierarchy) continue;
                    if (slash < 0) return root;
                    Transform found = root.m_transform.Find(path.Substring(slash + 1));
                    if (found != null && found.gameObject.activeInHierarchy) return found.gameObject;
                }
                return null;
            }
            foreach (GameObject go in AllGameObjects())
                if (go.activeInHierarchy && go.name == name) return go;
            return null;
        }

        public static GameObject FindGameObjectWithTag(string tag)
        {
            foreach (GameObject go in AllGameObjects())
                if (go.activeInHierarchy && go.m_tag == tag) return go;
            return null;
        }

        public static GameObject[] FindGameObjectsWithTag(string tag)
        {
            var list = new List<GameObject>();
            foreach (GameObject go in AllGameObjects())
                if (go.activeInHierarchy && go.m_tag == tag) list.Add(go);
            return list.ToArray();
        }

        internal static List<GameObject> AllGameObjects()
        {
            var list = new List<GameObject>();
            foreach (Object o in s_live) if (o is GameObject go) list.Add(go);
            return list;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            // No mesh is given to the filter here, and a Cylinder gets a MeshCollider through the
            // default case, whereas Unity gives each primitive its built-in mesh and gives a
            // Cylinder a CapsuleCollider.
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>();
            go.AddComponent<MeshRenderer>();
            switch (type)
            {
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: go.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
                default: go.AddComponent<MeshCollider>(); break;
            }
            return go;
        }

        internal void DestroyGameObject()
        {
            if (m_destroyed) return;
            foreach (Transform child in m_transform.m_children.ToArray()) child.m_gameObject.DestroyGameObject();
            foreach (Component c in m_components.ToArray())
                if (!(c is Transform)) c.DestroyComponent();
            m_transform.DetachFromParent();
            m_transform.MarkDestroyed();
            MarkDestroyed();
        }

        internal static GameObject CloneHierarchy(GameObject source, Dictionary<Object, Object> map)
        {
            var clone = new GameObject(source.m_name, true);
            clone.m_activeSelf = source.m_activeSelf;
            clone.m_tag = source.m_tag;
            clone.layer = source.layer;
            map[source] = clone;
            foreach (Component c in source.m_components)
            {
                Component copy;
                if (c is Transform t)
                {
                    var nt = (Transform)Activator.CreateInstance(t.GetType(), true);
                    nt.CopyFrom(t, false);
                    clone.m_transform = nt;
                    copy = nt;
                }
                else
                {
                    copy = (Component)c.ShallowCopy();
                    ResetUnserializedFields(copy);
                    copy.Register(c.m_name);
                    if (copy is Behaviour b) b.m_awoken = false;
                    if (copy is MonoBehaviour mb) mb.ResetRoutines();
                    if (copy is Animator animator) animator.ResetParameters();
                }
                copy.m_gameObject = clone;
                clone.m_components.Add(copy);
                map[c] = copy;
            }
            foreach (Transform child in source.m_transform.m_children)
            {
                GameObject childClone = CloneHierarchy(child.m_gameObject, map);
                childClone.m_transform.AttachTo(clone.m_transform);
            }
            if ((object)source.m_transform.m_parent == null || !map.ContainsKey(source.m_transform.m_parent))
                foreach (Object copy in map.Values) RemapReferences(copy, map);
            return clone;
        }

        // A script's fields the engine does not serialize (neither public nor [SerializeField], readonly or
        // [NonSerialized]) are not copied: the copy holds what a new instance of the script starts with.
        private static void ResetUnserializedFields(Component copy)
        {
            Assembly engine = typeof(GameObject).Assembly;
            if (copy.GetType().Assembly == engine) return;
            var fresh = (Object)Activator.CreateInstance(copy.GetType(), true);
            fresh.MarkDestroyed();
            for (Type t = copy.GetType(); t != null && t.Assembly != engine; t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (f.IsInitOnly || f.IsNotSerialized || !(f.IsPublic || f.IsDefined(typeof(SerializeField), false)))
                        f.SetValue(copy, f.GetValue(fresh));
        }

        // References inside the copied hierarchy point at the copies, as in the engine.
        private static void RemapReferences(Object copy, Dictionary<Object, Object> map)
        {
            if (copy is GameObject || copy is Transform) return;
            for (Type t = copy.GetType(); t != null && t != typeof(Component); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly) continue;
                    object value = f.GetValue(copy);
                    if (value is Object o && map.TryGetValue(o, out Object mapped)) f.SetValue(copy, mapped);
                    // Listeners added at run time are not copied: the copy's events start with none of them.
                    else if (value is Events.IRuntimeListeners) f.SetValue(copy, Activator.CreateInstance(value.GetType()));
                    else if (value is Object[] arr && arr.Length > 0)
                    {
                        var newArr = (Object[])arr.Clone();
                        for (int i = 0; i < newArr.Length; i++)
                            if ((object)newArr[i] != null && map.TryGetValue(newArr[i], out Object m)) newArr[i] = m;
                        f.SetValue(copy, newArr);
                    }
                }
            }
        }
    }
}
