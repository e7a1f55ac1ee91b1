// Stand-in for the game's ZNetView: ties a GameObject to its ZDO. Awake adopts ZNetView.m_initZDO when
// m_useInitZDO is set, else creates a new ZDO for the object's prefab; applies ZDO field overrides ("HasFields");
// registers the object with ZNetScene. RPCs go to the registered handler at once (sender = ZNet.GetUID()). An
// owned view writes its transform into its ZDO each frame. A non-persistent ZDO dies with its object.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

public partial class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;
    public static bool m_useInitZDO;
    public static ZDO m_initZDO;
    public bool m_persistent;
    public bool m_distant;
    public ZDO.ObjectType m_type;
    private ZDO m_zdo;
    private readonly Dictionary<string, Delegate> m_functions = new();

    private void Awake()
    {
        if (m_useInitZDO && m_initZDO != null) { m_zdo = m_initZDO; m_initZDO = null; }
        else if (ZDOMan.instance != null)
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
            m_zdo.Persistent = m_persistent; m_zdo.Type = m_type; m_zdo.Distant = m_distant; m_zdo.SetRotation(transform.rotation);
        }
        if (m_zdo == null) return;
        if (ZNetScene.instance) ZNetScene.instance.AddInstance(m_zdo, this);
        LoadFields();
    }
    private void LoadFields()
    {
        if (m_zdo.GetInt("HasFields") == 0) return;
        foreach (MonoBehaviour c in GetComponents<MonoBehaviour>())
        {
            string type = c.GetType().Name;
            if (m_zdo.GetInt("HasFields" + type) == 0) continue;
            foreach (FieldInfo f in c.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                int key = (type + "." + f.Name).GetStableHashCode();
                if (f.FieldType == typeof(float) && m_zdo.m_floats.TryGetValue(key, out float fv)) f.SetValue(c, fv);
                else if (f.FieldType == typeof(int) && m_zdo.m_ints.TryGetValue(key, out int iv)) f.SetValue(c, iv);
                else if (f.FieldType == typeof(bool) && m_zdo.m_ints.TryGetValue(key, out int bv)) f.SetValue(c, bv != 0);
                else if (f.FieldType == typeof(string) && m_zdo.m_strings.TryGetValue(key, out string sv)) f.SetValue(c, sv);
            }
        }
    }
    private void LateUpdate()
    {
        if (!IsOwner()) return;
        m_zdo.SetPosition(transform.position);
        m_zdo.SetRotation(transform.rotation);
    }
    private void OnDestroy()
    {
        ZDO zdo = m_zdo;
        if (zdo == null) return;
        m_zdo = null;
        if (ZNetScene.instance) ZNetScene.instance.RemoveInstance(zdo, this);
        if (!zdo.Persistent && zdo.IsOwner()) ZDOMan.instance?.DestroyZDO(zdo);
    }
    internal void ResetZDO() => m_zdo = null;

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public bool HasOwner() => IsValid() && m_zdo.HasOwner();
    public void ClaimOwnership() { if (IsValid()) m_zdo.SetOwner(ZNet.GetUID()); }
    public void Destroy() { if (ZNetScene.instance) ZNetScene.instance.Destroy(gameObject); else UnityEngine.Object.Destroy(gameObject); }

    public void Register(string name, Action<long> f) => m_functions[name] = f;
    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = f;
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name] = f;
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions[name] = f;
    public void InvokeRPC(string method, params object[] parameters) => InvokeRPC(Everybody, method, parameters);
    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        // Targets other than Everybody or this peer's UID are dropped, and the handler runs at
        // once inside this call, whereas the game sends the call through ZRoutedRpc to the target
        // peers.
        if (targetID == Everybody || targetID == ZNet.GetUID()) Deliver(method, ZNet.GetUID(), parameters);
    }
    internal void Deliver(string method, long sender, object[] parameters)
    {
        if (IsValid() && m_functions.TryGetValue(method, out Delegate f)) RpcDispatch.Call(method, f, sender, parameters);
    }
}
