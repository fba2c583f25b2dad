// Stand-in for the game's ZNetView (not the real game code): binds an object in the world to its ZDO. When a
// prefab instance wakes in the world, a ZDO is created for it (this session its owner, the prefab's name hash its
// prefab) and ZNetScene lists the pair; RPCs registered here are reached through ZRoutedRpc with the ZDO's id,
// and InvokeRPC without a target goes to the ZDO's owner.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class ZNetView : MonoBehaviour
{
    // Set while cloning prefabs so the clones stay unbound.
    public static bool m_forceDisableInit;

    public bool m_persistent = true;
    public bool m_distant;

    [NonSerialized] ZDO m_zdo;
    [NonSerialized] Dictionary<int, RoutedMethodBase> m_functions;

    void Awake()
    {
        m_zdo = null;
        m_functions = new Dictionary<int, RoutedMethodBase>();
        if (m_forceDisableInit || ZDOMan.instance == null) return;
        m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, GetPrefabName().GetStableHashCode());
        m_zdo.Persistent = m_persistent;
        m_zdo.Distant = m_distant;
        m_zdo.SetRotation(transform.rotation);
        ZNetScene.instance?.AddInstance(m_zdo, this);
    }

    void OnDestroy() => ZNetScene.instance?.RemoveInstance(this);

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public void ClaimOwnership() { if (IsValid() && !IsOwner()) m_zdo.SetOwner(ZDOMan.GetSessionID()); }
    public void ResetZDO() => m_zdo = null;

    // The prefab's name: the object's name without the "(Clone)" Instantiate gives it.
    public string GetPrefabName()
    {
        string n = gameObject.name;
        int cut = n.IndexOf("(Clone)", StringComparison.Ordinal);
        return (cut >= 0 ? n.Substring(0, cut) : n).Trim();
    }

    // ---- RPCs on this object ----
    Dictionary<int, RoutedMethodBase> Functions => m_functions ?? (m_functions = new Dictionary<int, RoutedMethodBase>());
    public void Register(string name, Action<long> f) => Functions.Add(name.GetStableHashCode(), new RoutedMethod(f));
    public void Register<T>(string name, Action<long, T> f) => Functions.Add(name.GetStableHashCode(), new RoutedMethod<T>(f));
    public void Register<T, U>(string name, Action<long, T, U> f) => Functions.Add(name.GetStableHashCode(), new RoutedMethod<T, U>(f));
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => Functions.Add(name.GetStableHashCode(), new RoutedMethod<T, U, V>(f));

    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (!IsValid() || ZRoutedRpc.instance == null) return;
        ZRoutedRpc.instance.InvokeRoutedRPC(targetID, m_zdo.m_uid, method, parameters);
    }

    public void InvokeRPC(string method, params object[] parameters)
    {
        if (!IsValid()) return;
        InvokeRPC(m_zdo.GetOwner(), method, parameters);
    }

    internal void HandleRoutedRPC(ZRoutedRpc.RoutedRPCData data)
    {
        if (Functions.TryGetValue(data.m_methodHash, out RoutedMethodBase method))
            method.Invoke(data.m_senderPeerID, data.m_parameters, data.m_byRef);
    }
}
