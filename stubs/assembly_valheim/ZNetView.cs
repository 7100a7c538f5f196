// Stand-in for the game's ZNetView: ties a GameObject to its ZDO and delivers the object's own RPCs.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZNetView : MonoBehaviour
{
    internal const long Everybody = 0L;

    public bool m_persistent;

    private ZDO m_zdo;
    private readonly Dictionary<string, RpcMethodBase> m_functions = new Dictionary<string, RpcMethodBase>();

    private void Awake()
    {
        if (ZDOMan.instance == null || !gameObject.activeInHierarchy)
        {
            return;
        }
        m_zdo = ZDOMan.instance.CreateNewZDO(transform.position);
        if (ZNetScene.instance != null)
        {
            ZNetScene.instance.AddInstance(m_zdo, this);
        }
    }

    private void OnDestroy()
    {
        if (m_zdo == null)
        {
            return;
        }
        if (ZNetScene.instance != null)
        {
            ZNetScene.instance.RemoveInstance(m_zdo);
        }
        if (ZDOMan.instance != null && !m_persistent)
        {
            ZDOMan.instance.DestroyZDO(m_zdo);
        }
        m_zdo = null;
    }

    public ZDO GetZDO()
    {
        return m_zdo;
    }

    public bool IsValid()
    {
        return m_zdo != null && m_zdo.Valid;
    }

    public bool IsOwner()
    {
        return IsValid() && m_zdo.IsOwner();
    }

    public void ClaimOwnership()
    {
        if (IsValid() && !IsOwner())
        {
            m_zdo.SetOwner(ZNet.GetUID());
        }
    }

    public void Destroy()
    {
        if (ZNetScene.instance != null)
        {
            ZNetScene.instance.Destroy(gameObject);
        }
        else
        {
            UnityEngine.Object.Destroy(gameObject);
        }
    }

    public void Register<T>(string name, Action<long, T> f)
    {
        m_functions.Add(name, new RpcMethod<T>(f));
    }

    public void Register<T, U>(string name, Action<long, T, U> f)
    {
        m_functions.Add(name, new RpcMethod<T, U>(f));
    }

    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (!IsValid() || ZRoutedRpc.instance == null)
        {
            return;
        }
        ZRoutedRpc.instance.Route(targetID, m_zdo.m_uid, method, parameters);
    }

    public void InvokeRPC(string method, params object[] parameters)
    {
        if (!IsValid() || ZRoutedRpc.instance == null)
        {
            return;
        }
        ZRoutedRpc.instance.Route(m_zdo.GetOwner(), m_zdo.m_uid, method, parameters);
    }

    internal void HandleRPC(long sender, string method, ZPackage pkg)
    {
        if (m_functions.TryGetValue(method, out RpcMethodBase f))
        {
            f.Invoke(sender, pkg);
        }
    }
}
