// Stand-in for Unity's Object: the base of every engine object. A destroyed object equals null and tests false;
// Instantiate clones a whole GameObject hierarchy (fields copied as Unity serialization does, references inside the
// clone remapped) and runs Awake on it; Destroy is deferred to the end of the frame (or its delay).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    [Flags] public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    public enum FindObjectsSortMode { None, InstanceID }
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }

    public partial class Object
    {
        private static int s_nextId;
        private int m_instanceId;
        internal bool m_destroyed;
        private string m_name = "";
        public HideFlags hideFlags { get; set; }
        public string name { get => GetName(); set => SetName(value); }
        internal virtual string GetName() => m_name;
        internal virtual void SetName(string value) => m_name = value ?? "";
        public int GetInstanceID() => m_instanceId != 0 ? m_instanceId : (m_instanceId = ++s_nextId);
        public override int GetHashCode() => GetInstanceID();
        public override bool Equals(object other) => ReferenceEquals(this, other) || (other == null && m_destroyed);
        public override string ToString() => m_destroyed ? "null" : name + " (" + GetType().FullName + ")";
        public static implicit operator bool(Object o) => o is not null && !o.m_destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a.m_destroyed, bn = b is null || b.m_destroyed;
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t) { if (obj) Engine.ScheduleDestroy(obj, t); }
        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);
        /// <summary>
        /// allowDestroyingAssets is ignored; Unity refuses to destroy an asset unless it is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets) { if (obj) Engine.DestroyNow(obj); }
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go) go.transform.root.gameObject.m_dontDestroyOnLoad = true;
        }
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            var found = new List<T>();
            foreach (GameObject go in Engine.AllGameObjects())
            {
                if (!go.activeInHierarchy) continue;
                if (go is T g) found.Add(g);
                foreach (Component c in go.m_components) if (c is T t && !c.m_destroyed) found.Add(t);
            }
            if (sortMode == FindObjectsSortMode.InstanceID) found.Sort((a, b) => a.GetInstanceID().CompareTo(b.GetInstanceID()));
            return found.ToArray();
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, false, default, default, true);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Clone(original, null, true, position, rotation, true);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Clone(original, parent, false, default, default, worldPositionStays);

        private static Object Clone(Object original, Transform parent, bool posed, Vector3 position, Quaternion rotation, bool worldStays)
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            if (source == null)
            {
                Object copy = (Object)NewInstance(original.GetType());
                map[original] = copy;
                CopyFields(original, copy, map, 0);
                copy.m_instanceId = 0; copy.m_destroyed = false; copy.hideFlags = original.hideFlags; copy.name = original.name + "(Clone)";
                return copy;
            }
            var pairs = new List<(Component src, Component dst)>();
            GameObject root = CloneTree(source, null, map, pairs);
            foreach (var (src, dst) in pairs) CopyFields(src, dst, map, 0);
            root.name = source.name + "(Clone)";
            Transform st = source.transform, rt = root.transform;
            rt.m_localScale = st.localScale;
            if (parent != null)
            {
                if (worldStays || posed) { rt.m_localPosition = st.position; rt.m_localRotation = st.rotation; rt.SetParentRaw(parent, true); }
                else { rt.m_localPosition = st.localPosition; rt.m_localRotation = st.localRotation; rt.SetParentRaw(parent, false); }
            }
            else { rt.m_localPosition = st.position; rt.m_localRotation = st.rotation; }
            if (posed) rt.SetPositionAndRotation(position, rotation);
            if (root.activeInHierarchy) Engine.Activate(root);
            return map[original] as Object;
        }

        private static GameObject CloneTree(GameObject src, Transform parent, Dictionary<object, object> map, List<(Component, Component)> pairs)
        {
            var go = new GameObject(src.name, true) { layer = src.layer, tag = src.tag, hideFlags = src.hideFlags };
            go.m_activeSelf = src.m_activeSelf;
            if (src.transform.GetType() != typeof(Transform)) { go.AddComponent(src.transform.GetType()); pairs.Add((src.transform, go.transform)); }
            map[src] = go; map[src.transform] = go.transform;
            Transform t = go.transform, s = src.transform;
            t.m_localPosition = s.m_localPosition; t.m_localRotation = s.m_localRotation; t.m_localScale = s.m_localScale;
            if (parent != null) t.SetParentRaw(parent, false);
            foreach (Component c in src.m_components)
            {
                if (c is Transform || c.m_destroyed) continue;
                var copy = (Component)NewInstance(c.GetType());
                copy.m_gameObject = go; go.m_components.Add(copy); Engine.Track(copy);
                map[c] = copy; pairs.Add((c, copy));
            }
            foreach (Transform child in s.m_children.ToArray()) if (!child.m_destroyed) CloneTree(child.gameObject, t, map, pairs);
            return go;
        }

        private static object NewInstance(Type type)
        {
            try { return Activator.CreateInstance(type, true); }
            catch (MissingMethodException) { return RuntimeHelpers.GetUninitializedObject(type); }
        }

        private static readonly Dictionary<Type, FieldInfo[]> s_fields = new();
        private static bool IsEngineType(Type t) => t.Namespace != null && (t.Namespace.StartsWith("UnityEngine", StringComparison.Ordinal) || t.Namespace.StartsWith("TMPro", StringComparison.Ordinal));
        private static FieldInfo[] ClonedFields(Type type)
        {
            lock (s_fields)
            {
                if (s_fields.TryGetValue(type, out var cached)) return cached;
                var list = new List<FieldInfo>();
                for (Type t = type; t != null && t != typeof(object) && t != typeof(Object) && t != typeof(Component) && t != typeof(Behaviour) && t != typeof(MonoBehaviour) && t != typeof(Transform) && t != typeof(GameObject); t = t.BaseType)
                {
                    bool engine = IsEngineType(t);
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (engine) { list.Add(f); continue; }
                        if (f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute), false) || !(f.IsPublic || f.IsDefined(typeof(SerializeField), true))) continue;
                        if (IsSerializableType(f.FieldType, 0)) list.Add(f);
                    }
                }
                return s_fields[type] = list.ToArray();
            }
        }
        private static bool IsSerializableType(Type t, int depth)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
            if (t.IsArray) return depth == 0 && t.GetArrayRank() == 1 && IsSerializableType(t.GetElementType(), 1);
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return depth == 0 && IsSerializableType(t.GetGenericArguments()[0], 1);
            if (t.IsInterface || t.IsAbstract || typeof(Delegate).IsAssignableFrom(t) || t == typeof(object)) return false;
            if (IsEngineType(t)) return true;
            return t.IsDefined(typeof(SerializableAttribute), false) && !(t.IsGenericType && t.Namespace != null && t.Namespace.StartsWith("System", StringComparison.Ordinal));
        }

        private static void CopyFields(object src, object dst, Dictionary<object, object> map, int depth)
        {
            Type type = src.GetType();
            foreach (FieldInfo f in ClonedFields(type))
            {
                bool engine = IsEngineType(f.DeclaringType);
                f.SetValue(dst, CloneValue(f.GetValue(src), f.FieldType, map, depth, engine));
            }
            if (src is Behaviour sb) ((Behaviour)dst).m_enabled = sb.m_enabled;
            if (src is Object so && dst is Object d) { d.m_name = so.m_name; d.hideFlags = so.hideFlags; }
        }

        private static object CloneValue(object v, Type fieldType, Dictionary<object, object> map, int depth, bool engine)
        {
            if (v == null)
            {
                if (engine || depth > 7) return null;
                if (fieldType.IsArray) return Array.CreateInstance(fieldType.GetElementType(), 0);
                if (fieldType.IsGenericType && fieldType.GetGenericTypeDefinition() == typeof(List<>)) return Activator.CreateInstance(fieldType);
                if (fieldType.IsClass && fieldType != typeof(string) && !typeof(Object).IsAssignableFrom(fieldType) && fieldType.IsDefined(typeof(SerializableAttribute), false) && fieldType.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null)
                    return Activator.CreateInstance(fieldType, true);
                return null;
            }
            if (v is Object o) return map.TryGetValue(o, out object m) ? m : o;
            Type t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || v is string) return v;
            if (map.TryGetValue(v, out object seen)) return seen;
            if (v is Array a)
            {
                Type el = t.GetElementType();
                if (el.IsPrimitive || el.IsEnum || el == typeof(string) || (el.IsValueType && IsEngineType(el))) return a.Clone();
                Array copy = Array.CreateInstance(t.GetElementType(), a.Length);
                for (int i = 0; i < a.Length; i++) copy.SetValue(CloneValue(a.GetValue(i), t.GetElementType(), map, depth + 1, engine), i);
                return copy;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(t); Type e = t.GetGenericArguments()[0];
                foreach (object item in (IList)v) list.Add(CloneValue(item, e, map, depth + 1, engine));
                return list;
            }
            if (engine && v is IDictionary dict && t.GetConstructor(Type.EmptyTypes) != null)
            {
                var copy = (IDictionary)Activator.CreateInstance(t);
                foreach (DictionaryEntry entry in dict) copy[entry.Key] = entry.Value;
                return copy;
            }
            if (IsEngineType(t) || !t.IsDefined(typeof(SerializableAttribute), false) || typeof(Delegate).IsAssignableFrom(t) || depth > 7) return v;
            object clone = t.IsValueType ? v : NewInstance(t);
            // Recording the copy lets every field that shared one serializable instance share one
            // copy; Unity's serialization (without SerializeReference) gives each such field its
            // own copy instead.
            if (!t.IsValueType) map[v] = clone;
            foreach (FieldInfo f in ClonedFields(t)) f.SetValue(clone, CloneValue(f.GetValue(v), f.FieldType, map, depth + 1, IsEngineType(f.DeclaringType)));
            return clone;
        }
    }
}
