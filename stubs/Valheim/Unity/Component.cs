// Stand-in for Unity's Component, Behaviour and MonoBehaviour: components live on a GameObject; a MonoBehaviour's
// Awake/OnEnable/Start/Update/... are found by name and called by the Engine; coroutines and Invoke are run by it.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Component : Object
    {
        internal GameObject m_gameObject;
        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject?.transform;
        internal override string GetName() => m_gameObject != null ? m_gameObject.name : base.GetName();
        internal override void SetName(string value) { if (m_gameObject != null) m_gameObject.name = value; else base.SetName(value); }
        public bool CompareTag(string t) => m_gameObject.CompareTag(t);
        /// <summary>
        /// These calls still reach the GameObject after the component has been destroyed, because
        /// m_gameObject is left set; in Unity, using a destroyed component throws
        /// MissingReferenceException instead.
        /// </summary>
        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => m_gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => m_gameObject.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => m_gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => m_gameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => m_gameObject.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => m_gameObject.GetComponentInParent<T>(includeInactive);
    }

    public partial class Behaviour : Component
    {
        internal bool m_enabled = true;
        /// <summary>
        /// Only a getter is given here, so a behaviour can never be switched off from outside.
        /// Unity's Behaviour.enabled can also be set, and setting it runs OnEnable or OnDisable.
        /// </summary>
        public bool enabled
        {
            get => m_enabled;
        }
        public bool isActiveAndEnabled => m_enabled && !m_destroyed && m_gameObject != null && m_gameObject.activeInHierarchy;
    }

    public partial class MonoBehaviour : Behaviour
    {
        internal bool m_awoken, m_started, m_onEnableCalled;
        internal readonly List<Coroutine> m_coroutines = new();
        internal readonly List<Engine.PendingInvoke> m_invokes = new();
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (m_destroyed || !m_gameObject.activeInHierarchy) { Debug.LogError("Coroutine couldn't be started because the game object '" + name + "' is inactive!"); return null; }
            return Engine.StartCoroutine(this, routine);
        }
        public void StopAllCoroutines() { foreach (Coroutine c in m_coroutines.ToArray()) Engine.StopCoroutine(c); }
        public void Invoke(string methodName, float time) => Engine.AddInvoke(this, methodName, time, -1f);
        public bool IsInvoking(string methodName) => m_invokes.Exists(i => i.method == methodName);
    }

    public class YieldInstruction { }
    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour m_owner;
        internal readonly Stack<IEnumerator> m_stack = new();
        internal object m_wait;
        internal int m_resumeFrame;
        internal bool m_done;
    }
    public sealed class WaitForFixedUpdate : YieldInstruction { }
}
