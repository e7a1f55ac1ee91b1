// Stand-in for Unity's GameObject: a named, layered, tagged holder of components (its Transform first) that can be
// active or inactive; component lookups search itself, its children or its parents as Unity does.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0, m_Type1, m_Type2;
        public RequireComponent(Type requiredComponent) => m_Type0 = requiredComponent;
        public RequireComponent(Type requiredComponent, Type requiredComponent2) : this(requiredComponent) => m_Type1 = requiredComponent2;
        public RequireComponent(Type requiredComponent, Type requiredComponent2, Type requiredComponent3) : this(requiredComponent, requiredComponent2) => m_Type2 = requiredComponent3;
    }

    public sealed partial class GameObject : Object
    {
        internal readonly List<Component> m_components = new();
        internal bool m_activeSelf = true, m_dontDestroyOnLoad;
        private Transform m_transform;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, true) { }
        public GameObject(string name, params Type[] components) : this(name, true) { foreach (Type t in components) AddComponent(t); }
        internal GameObject(string name, bool register)
        {
            this.name = name;
            m_transform = new Transform { m_gameObject = this };
            m_components.Add(m_transform);
            if (register) Engine.Register(this);
        }
        public Transform transform => m_transform;
        public GameObject gameObject => this;
        public bool activeSelf => m_activeSelf;
        public bool activeInHierarchy => !m_destroyed && m_activeSelf && (m_transform.m_parent == null || m_transform.m_parent.gameObject.activeInHierarchy);
        public bool CompareTag(string t) => tag == t;
        public void SetActive(bool value)
        {
            if (m_activeSelf == value || m_destroyed) return;
            bool was = activeInHierarchy; m_activeSelf = value;
            if (!was && activeInHierarchy) Engine.Activate(this);
            else if (was && !activeInHierarchy) Engine.Deactivate(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type)) return type.IsInstanceOfType(m_transform) ? m_transform : ReplaceTransform(type);
            foreach (RequireComponent r in type.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (Type need in new[] { r.m_Type0, r.m_Type1, r.m_Type2 }) if (need != null && GetComponent(need) == null) AddComponent(need);
            var c = (Component)Activator.CreateInstance(type, true);
            c.m_gameObject = this; m_components.Add(c);
            Engine.Added(c);
            return c;
        }

        private Transform ReplaceTransform(Type type)
        {
            var t = (Transform)Activator.CreateInstance(type, true); Transform old = m_transform;
            t.m_gameObject = this; t.m_localPosition = old.m_localPosition; t.m_localRotation = old.m_localRotation; t.m_localScale = old.m_localScale;
            t.m_parent = old.m_parent; t.m_children.AddRange(old.m_children);
            foreach (Transform child in t.m_children) child.m_parent = t;
            if (t.m_parent != null) t.m_parent.m_children[t.m_parent.m_children.IndexOf(old)] = t;
            m_components[m_components.IndexOf(old)] = t; m_transform = t; old.m_destroyed = true;
            return t;
        }

        private static bool Alive(Component c) => !c.m_destroyed;
        public T GetComponent<T>() { foreach (Component c in m_components) if (c is T t && Alive(c)) return t; return default; }
        public Component GetComponent(Type type) { foreach (Component c in m_components) if (type.IsInstanceOfType(c) && Alive(c)) return c; return null; }
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public bool TryGetComponent(Type type, out Component component) { component = GetComponent(type); return component != null; }
        public T[] GetComponents<T>() => m_components.Where(Alive).OfType<T>().ToArray();
        public Component[] GetComponents(Type type) => m_components.Where(c => Alive(c) && type.IsInstanceOfType(c)).ToArray();

        internal IEnumerable<GameObject> SelfAndChildren(bool includeInactive)
        {
            if (!includeInactive && !m_activeSelf) yield break;
            yield return this;
            foreach (Transform child in m_transform.m_children.ToArray())
                if (!child.m_destroyed) foreach (GameObject g in child.gameObject.SelfAndChildren(includeInactive)) yield return g;
        }
        internal IEnumerable<GameObject> SelfAndParents(bool includeInactive)
        {
            for (Transform t = m_transform; t != null; t = t.m_parent)
                if (includeInactive || t.gameObject.m_activeSelf) yield return t.gameObject;
        }
        private static IEnumerable<T> Each<T>(IEnumerable<GameObject> objects) => objects.SelectMany(g => g.m_components.Where(Alive).OfType<T>());
        private static IEnumerable<Component> Each(IEnumerable<GameObject> objects, Type type) => objects.SelectMany(g => g.m_components.Where(c => Alive(c) && type.IsInstanceOfType(c)));
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => Each<T>(SelfAndChildren(includeInactive)).FirstOrDefault();
        public Component GetComponentInChildren(Type type, bool includeInactive = false) => Each(SelfAndChildren(includeInactive), type).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => Each<T>(SelfAndChildren(includeInactive)).ToArray();
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => Each(SelfAndChildren(includeInactive), type).ToArray();
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => Each<T>(SelfAndParents(includeInactive)).FirstOrDefault();
        public Component GetComponentInParent(Type type, bool includeInactive = false) => Each(SelfAndParents(includeInactive), type).FirstOrDefault();

    }
}
