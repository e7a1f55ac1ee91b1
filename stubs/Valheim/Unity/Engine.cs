// Stand-in for Unity's player loop: Engine.RunFrame runs one frame (Start, FixedUpdate, Update, coroutines and
// Invoke, LateUpdate, due Destroys, then Time advances by Step); Engine.Reset loads a new empty scene. It also keeps
// every GameObject, runs Awake/OnEnable/OnDisable/OnDestroy, and finds those methods by name as Unity does.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Engine
    {
        public const float Step = 0.02f;
        private static readonly List<GameObject> s_objects = new();
        private static readonly List<MonoBehaviour> s_behaviours = new();
        internal static readonly List<Collider> s_colliders = new();
        private static readonly List<Coroutine> s_coroutines = new();
        private static readonly List<(Object obj, double due)> s_destroys = new();
        private static readonly Dictionary<Type, MethodInfo[]> s_methods = new();
        private static readonly string[] s_names = { "Awake", "OnEnable", "Start", "FixedUpdate", "Update", "LateUpdate", "OnDisable", "OnDestroy" };
        private const int AWAKE = 0, ONENABLE = 1, START = 2, FIXEDUPDATE = 3, UPDATE = 4, LATEUPDATE = 5, ONDISABLE = 6, ONDESTROY = 7;
        private static int s_phase; // 0 between frames, 1 in frame before coroutines, 2 fixed coroutine phase, 3 after
        internal sealed class PendingInvoke { public string method; public double due; public float rate; }

        public static void RunFrame()
        {
            Input.BeginFrame();
            s_phase = 1;
            try
            {
                s_behaviours.RemoveAll(b => b.m_destroyed);
                var snapshot = s_behaviours.ToArray();
                foreach (MonoBehaviour b in snapshot)
                    if (!b.m_started && b.m_awoken && Runs(b)) { b.m_started = true; object r = Call(b, START); if (r is IEnumerator e && Runs(b)) b.StartCoroutine(e); }
                // FixedUpdate is called exactly once per frame for each started, running
                // behaviour. Unity's player loop may call FixedUpdate zero, one or several times
                // in a frame, depending on how much time has passed.
                foreach (MonoBehaviour b in snapshot) if (b.m_started && Runs(b)) Call(b, FIXEDUPDATE);
                s_phase = 2;
                RunCoroutines(true);
                s_phase = 1;
                foreach (MonoBehaviour b in snapshot) if (b.m_started && Runs(b)) Call(b, UPDATE);
                s_phase = 3;
                RunCoroutines(false);
                RunInvokes(snapshot);
                foreach (MonoBehaviour b in snapshot) if (b.m_started && Runs(b)) Call(b, LATEUPDATE);
                var due = s_destroys.Where(d => d.due <= Time.s_time + 1e-6).ToList();
                s_destroys.RemoveAll(d => d.due <= Time.s_time + 1e-6);
                foreach (var d in due) if (d.obj) DestroyNow(d.obj);
            }
            finally { s_phase = 0; Input.EndFrame(); Time.Advance(); }
        }
        public static void Run(float seconds) { int n = (int)Math.Round(seconds / Step); if (n < 1 && seconds > 0) n = 1; for (int i = 0; i < n; i++) RunFrame(); }
        public static void Reset()
        {
            // Root objects that are not marked DontDestroyOnLoad are destroyed inside this call,
            // with OnDisable and OnDestroy run before it returns. Unity's SceneManager.LoadScene
            // does not finish loading until the next frame.
            foreach (GameObject go in s_objects.ToArray()) if (go && go.transform.m_parent == null && !go.m_dontDestroyOnLoad) DestroyNow(go);
            s_destroys.RemoveAll(d => !d.obj);
            s_coroutines.RemoveAll(c => c.m_done);
            s_colliders.RemoveAll(c => c.m_destroyed);
            Physics.ForgetDestroyed();
            Input.Clear();
            double now = Time.s_time;
            for (int i = 0; i < s_destroys.Count; i++) s_destroys[i] = (s_destroys[i].obj, s_destroys[i].due - now);
            foreach (MonoBehaviour b in s_behaviours) foreach (PendingInvoke inv in b.m_invokes) inv.due -= now;
            Time.Restart();
        }

        private static bool Runs(MonoBehaviour b) => !b.m_destroyed && b.m_enabled && b.m_gameObject.activeInHierarchy;
        private static MethodInfo[] Methods(Type type)
        {
            if (s_methods.TryGetValue(type, out var found)) return found;
            found = new MethodInfo[s_names.Length];
            for (int i = 0; i < s_names.Length; i++)
                for (Type t = type; t != null && t != typeof(MonoBehaviour) && found[i] == null; t = t.BaseType)
                    found[i] = t.GetMethod(s_names[i], BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return s_methods[type] = found;
        }
        private static object Call(MonoBehaviour b, int which)
        {
            MethodInfo m = Methods(b.GetType())[which];
            return m == null ? null : Invoke(b, m);
        }
        private static object Invoke(MonoBehaviour b, MethodInfo m)
        {
            try { return m.Invoke(b, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); return null; }
        }

        internal static IEnumerable<GameObject> AllGameObjects() => s_objects.Where(g => !g.m_destroyed).ToArray();
        internal static void Register(GameObject go) => s_objects.Add(go);
        internal static void Track(Component c)
        {
            if (c is MonoBehaviour mb) s_behaviours.Add(mb);
            else if (c is Collider col) s_colliders.Add(col);
        }
        internal static void Added(Component c)
        {
            Track(c);
            if (c is MonoBehaviour mb && c.m_gameObject.activeInHierarchy) Wake(mb);
        }
        private static void Wake(MonoBehaviour b)
        {
            if (b.m_destroyed || !b.m_gameObject.activeInHierarchy) return;
            if (!b.m_awoken) { b.m_awoken = true; Call(b, AWAKE); }
            if (b.m_enabled && !b.m_onEnableCalled && !b.m_destroyed && b.m_gameObject.activeInHierarchy) { b.m_onEnableCalled = true; Call(b, ONENABLE); }
        }
        private static void Sleep(MonoBehaviour b)
        {
            if (!b.m_onEnableCalled) return;
            b.m_onEnableCalled = false; Call(b, ONDISABLE);
        }
        internal static void Activate(GameObject root)
        {
            foreach (GameObject go in root.SelfAndChildren(false).ToArray())
                foreach (Component c in go.m_components.ToArray()) if (c is MonoBehaviour mb) Wake(mb);
        }
        internal static void Deactivate(GameObject root)
        {
            foreach (GameObject go in root.SelfAndChildren(true).ToArray())
                foreach (Component c in go.m_components.ToArray())
                    if (c is MonoBehaviour mb) { Sleep(mb); StopAll(mb); }
        }

        internal static void ScheduleDestroy(Object obj, float t)
        {
            if (obj is Transform) { Debug.LogError("Destroying the transform component is not permitted."); return; }
            s_destroys.Add((obj, Time.s_time + Math.Max(0, t)));
        }
        internal static void DestroyNow(Object obj)
        {
            if (obj.m_destroyed) return;
            if (obj is GameObject go)
            {
                if (go.activeInHierarchy) foreach (Component c in go.m_components.ToArray()) if (c is MonoBehaviour mb) Sleep(mb);
                foreach (Transform child in go.transform.m_children.ToArray()) DestroyNow(child.gameObject);
                foreach (Component c in go.m_components.ToArray()) if (!(c is Transform)) DestroyComponent(c, false);
                go.transform.m_parent?.m_children.Remove(go.transform);
                go.transform.m_parent = null;
                go.transform.m_destroyed = true;
                go.m_destroyed = true;
                s_objects.Remove(go);
            }
            else if (obj is Transform) Debug.LogError("Destroying the transform component is not permitted.");
            else if (obj is Component c) DestroyComponent(c, true);
            else obj.m_destroyed = true;
        }
        private static void DestroyComponent(Component c, bool single)
        {
            if (c.m_destroyed) return;
            if (c is MonoBehaviour mb)
            {
                if (single && mb.m_gameObject.activeInHierarchy) Sleep(mb);
                StopAll(mb); mb.m_invokes.Clear();
                if (mb.m_awoken) Call(mb, ONDESTROY);
            }
            c.m_destroyed = true;
            if (single) c.m_gameObject.m_components.Remove(c);
            if (c is Collider col) s_colliders.Remove(col);
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine { m_owner = owner };
            co.m_stack.Push(routine);
            owner.m_coroutines.Add(co); s_coroutines.Add(co);
            Advance(co);
            return co;
        }
        internal static void StopCoroutine(Coroutine co)
        {
            if (co.m_done) return;
            co.m_done = true; co.m_owner.m_coroutines.Remove(co);
            while (co.m_stack.Count > 0) { IEnumerator e = co.m_stack.Pop(); try { (e as IDisposable)?.Dispose(); } catch (Exception ex) { Debug.LogException(ex); } }
        }
        private static void StopAll(MonoBehaviour b) { foreach (Coroutine c in b.m_coroutines.ToArray()) StopCoroutine(c); }
        private static void Advance(Coroutine co)
        {
            while (!co.m_done)
            {
                IEnumerator top = co.m_stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); StopCoroutine(co); return; }
                if (co.m_done) return;
                if (!moved)
                {
                    co.m_stack.Pop();
                    if (co.m_stack.Count == 0) { co.m_done = true; co.m_owner.m_coroutines.Remove(co); return; }
                    continue;
                }
                object cur = top.Current;
                if (cur is IEnumerator nested) { co.m_stack.Push(nested); continue; }
                co.m_wait = cur;
                co.m_resumeFrame = Time.frameCount + (s_phase == 0 || s_phase == 2 ? 0 : 1);
                return;
            }
        }
        private static void RunCoroutines(bool fixedPhase)
        {
            s_coroutines.RemoveAll(c => c.m_done);
            foreach (Coroutine co in s_coroutines.ToArray())
            {
                if (co.m_done || co.m_owner.m_destroyed) continue;
                object w = co.m_wait;
                if (fixedPhase != w is WaitForFixedUpdate) continue;
                if (!fixedPhase && Time.frameCount < co.m_resumeFrame) continue;
                if (w is Coroutine child && !child.m_done) continue;
                Advance(co);
            }
        }
        internal static void AddInvoke(MonoBehaviour b, string method, float time, float rate) => b.m_invokes.Add(new PendingInvoke { method = method, due = Time.s_time + time, rate = rate });
        private static void RunInvokes(MonoBehaviour[] snapshot)
        {
            foreach (MonoBehaviour b in snapshot)
            {
                if (b.m_invokes.Count == 0 || b.m_destroyed) continue;
                foreach (PendingInvoke inv in b.m_invokes.ToArray())
                {
                    if (inv.due > Time.s_time + 1e-6 || !b.m_invokes.Contains(inv)) continue;
                    if (inv.rate >= 0) inv.due += Math.Max(inv.rate, Step); else b.m_invokes.Remove(inv);
                    if (!Runs(b) && inv.rate >= 0) continue;
                    MethodInfo m = null;
                    for (Type t = b.GetType(); t != null && m == null; t = t.BaseType) m = t.GetMethod(inv.method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                    if (m == null) Debug.LogError("Trying to Invoke method: " + b.GetType().Name + "." + inv.method + " couldn't be called.");
                    else Invoke(b, m);
                }
            }
        }
    }
}
