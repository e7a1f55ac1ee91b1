// Stand-in for Unity's GameObject: a named, layered, tagged holder of components (its Transform first) that can be
// active or inactive; component lookups search itself, its children or its parents as Unity does.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Only one required type is held here. Unity's RequireComponent also has constructors that
    /// take two or three types, stored in m_Type1 and m_Type2.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0;
        public RequireComponent(Type requiredComponent) => m_Type0 = requiredComponent;
    }

    public sealed partial class GameObject : Object
    {
        internal readonly List<Component> m_components = new();
        internal bool m_activeSelf = true, m_dontDestroyOnLoad;
        private Transform m_transform;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public GameObject(string name) : this(name, true) { }
        internal GameObject(string name, bool register)
        {
            this.name = name;
            m_transform = new Transform { m_gameObject = this };
            m_components.Add(m_transform);
            if (register) Engine.Register(this);
        }
        public Transform transform => m_transform;
        public bool activeSelf => m_activeSelf;
        public bool activeInHierarchy => !m_destroyed && m_activeSelf && (m_transform.m_parent == null || m_transform.m_parent.gameObject.activeInHierarchy);
        public bool CompareTag(string t) => tag == t;
        /// <summary>
        /// On a destroyed GameObject this returns without doing anything. Unity throws
        /// MissingReferenceException when a destroyed GameObject is used.
        /// </summary>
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
                if (r.m_Type0 != null && GetComponent(r.m_Type0) == null) AddComponent(r.m_Type0);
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
        public T[] GetComponents<T>() => m_components.Where(Alive).OfType<T>().ToArray();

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
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => Each<T>(SelfAndChildren(includeInactive)).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => Each<T>(SelfAndChildren(includeInactive)).ToArray();
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => Each<T>(SelfAndParents(includeInactive)).FirstOrDefault();

    }
}
