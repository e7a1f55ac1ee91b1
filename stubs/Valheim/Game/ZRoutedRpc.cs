// Stand-in for the game's ZRoutedRpc: RPCs routed by peer id. In single player every target is this process, so
// InvokeRoutedRPC calls the registered handler at once with the sender set to ZNet.GetUID().
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using UnityEngine;

public partial class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance;
    public Action<long> m_onNewPeer;
    private readonly Dictionary<string, Delegate> m_functions = new();

    public ZRoutedRpc() { instance = this; }
    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = f;
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name] = f;
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions[name] = f;

    public void InvokeRoutedRPC(string methodName, params object[] parameters) => InvokeRoutedRPC(Everybody, methodName, parameters);
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        if ((targetPeerID == Everybody || targetPeerID == ZNet.GetUID()) && m_functions.TryGetValue(methodName, out Delegate f))
            RpcDispatch.Call(methodName, f, ZNet.GetUID(), parameters);
    }
}

// Calls an RPC handler with the sender and the arguments, converting plain numbers to the handler's parameter types
// as the game's packages would; a handler's exception is logged and does not reach the caller (it ran "remotely").
internal static class RpcDispatch
{
    internal static void Call(string name, Delegate handler, long sender, object[] args)
    {
        ParameterInfo[] ps = handler.GetType().GetMethod("Invoke").GetParameters();
        var call = new object[ps.Length];
        call[0] = sender;
        for (int i = 1; i < ps.Length; i++)
        {
            object a = args != null && i - 1 < args.Length ? args[i - 1] : null;
            Type t = ps[i].ParameterType;
            if (a != null && !t.IsInstanceOfType(a) && a is IConvertible && typeof(IConvertible).IsAssignableFrom(t)) a = Convert.ChangeType(a, t, CultureInfo.InvariantCulture);
            call[i] = a ?? (t.IsValueType ? Activator.CreateInstance(t) : null);
        }
        try { handler.DynamicInvoke(call); }
        catch (TargetInvocationException e) { Debug.LogError("RPC " + name + " failed: " + e.InnerException); }
    }
}
