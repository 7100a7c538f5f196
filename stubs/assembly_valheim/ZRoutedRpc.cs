// Stand-in for the game's ZRoutedRpc: named handlers, parameters packed into a ZPackage and delivered in process.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    public static long Everybody = 0L;

    private readonly bool m_server;
    private long m_id;
    private readonly Dictionary<string, RpcMethodBase> m_functions = new Dictionary<string, RpcMethodBase>();

    internal ZRoutedRpc(bool isServer)
    {
        m_server = isServer;
    }

    internal void SetUID(long uid)
    {
        m_id = uid;
    }

    // The game calls this as a peer joins, to route to it; here every peer is reached in process, so there is nothing to keep.
    public void AddPeer(ZNetPeer peer)
    {
    }

    public long GetServerPeerID()
    {
        return GameHost.ServerPeerId != 0 ? GameHost.ServerPeerId : m_id;
    }

    public void Register(string name, Action<long> f)
    {
        m_functions.Add(name, new RpcMethod(f));
    }

    public void Register<T>(string name, Action<long, T> f)
    {
        m_functions.Add(name, new RpcMethod<T>(f));
    }

    public void Register<T, U>(string name, Action<long, T, U> f)
    {
        m_functions.Add(name, new RpcMethod<T, U>(f));
    }

    public void Register<T, U, V>(string name, Action<long, T, U, V> f)
    {
        m_functions.Add(name, new RpcMethod<T, U, V>(f));
    }

    internal void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f)
    {
        m_functions.Add(name, new RpcMethod<T, U, V, B>(f));
    }

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        Route(targetPeerID, ZDOID.None, methodName, parameters);
    }

    internal void Route(long targetPeerID, ZDOID targetZDO, string methodName, object[] parameters)
    {
        parameters = parameters ?? new object[0];
        byte[] data = RpcArgs.Pack(parameters);
        bool toOthers = targetPeerID != m_id;
        bool toLocal = targetPeerID == Everybody || targetPeerID == m_id;
        if (toOthers)
        {
            GameHost.RecordSent(targetPeerID, methodName, parameters);
        }
        if (toLocal)
        {
            Deliver(m_id, targetZDO, methodName, data);
        }
    }

    internal Type[] GetParameterTypes(string methodName)
    {
        return m_functions.TryGetValue(methodName, out RpcMethodBase method) ? method.ParameterTypes : null;
    }

    internal void Deliver(long sender, ZDOID targetZDO, string methodName, byte[] data)
    {
        if (targetZDO.IsNone())
        {
            if (m_functions.TryGetValue(methodName, out RpcMethodBase method))
            {
                method.Invoke(sender, new ZPackage(data));
            }
            return;
        }
        GameObject go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(targetZDO) : null;
        ZNetView view = go != null ? go.GetComponent<ZNetView>() : null;
        if (view != null)
        {
            view.HandleRPC(sender, methodName, new ZPackage(data));
        }
    }
}

internal abstract class RpcMethodBase
{
    internal Type[] ParameterTypes = Type.EmptyTypes;

    internal abstract void Invoke(long sender, ZPackage pkg);
}

internal sealed class RpcMethod : RpcMethodBase
{
    private readonly Action<long> m_action;

    internal RpcMethod(Action<long> action)
    {
        m_action = action;
    }

    internal override void Invoke(long sender, ZPackage pkg)
    {
        m_action(sender);
    }
}

internal sealed class RpcMethod<T> : RpcMethodBase
{
    private readonly Action<long, T> m_action;

    internal RpcMethod(Action<long, T> action)
    {
        m_action = action;
        ParameterTypes = new[] { typeof(T) };
    }

    internal override void Invoke(long sender, ZPackage pkg)
    {
        T a = (T)RpcArgs.Read(typeof(T), pkg);
        m_action(sender, a);
    }
}

internal sealed class RpcMethod<T, U> : RpcMethodBase
{
    private readonly Action<long, T, U> m_action;

    internal RpcMethod(Action<long, T, U> action)
    {
        m_action = action;
        ParameterTypes = new[] { typeof(T), typeof(U) };
    }

    internal override void Invoke(long sender, ZPackage pkg)
    {
        T a = (T)RpcArgs.Read(typeof(T), pkg);
        U b = (U)RpcArgs.Read(typeof(U), pkg);
        m_action(sender, a, b);
    }
}

internal sealed class RpcMethod<T, U, V> : RpcMethodBase
{
    private readonly Action<long, T, U, V> m_action;

    internal RpcMethod(Action<long, T, U, V> action)
    {
        m_action = action;
        ParameterTypes = new[] { typeof(T), typeof(U), typeof(V) };
    }

    internal override void Invoke(long sender, ZPackage pkg)
    {
        T a = (T)RpcArgs.Read(typeof(T), pkg);
        U b = (U)RpcArgs.Read(typeof(U), pkg);
        V c = (V)RpcArgs.Read(typeof(V), pkg);
        m_action(sender, a, b, c);
    }
}

internal sealed class RpcMethod<T, U, V, B> : RpcMethodBase
{
    private readonly Action<long, T, U, V, B> m_action;

    internal RpcMethod(Action<long, T, U, V, B> action)
    {
        m_action = action;
        ParameterTypes = new[] { typeof(T), typeof(U), typeof(V), typeof(B) };
    }

    internal override void Invoke(long sender, ZPackage pkg)
    {
        T a = (T)RpcArgs.Read(typeof(T), pkg);
        U b = (U)RpcArgs.Read(typeof(U), pkg);
        V c = (V)RpcArgs.Read(typeof(V), pkg);
        B d = (B)RpcArgs.Read(typeof(B), pkg);
        m_action(sender, a, b, c, d);
    }
}

internal static class RpcArgs
{
    internal static byte[] Pack(object[] parameters)
    {
        ZPackage pkg = new ZPackage();
        foreach (object p in parameters)
        {
            Write(pkg, p);
        }
        return pkg.GetArray();
    }

    private static void Write(ZPackage pkg, object p)
    {
        switch (p)
        {
            case int i: pkg.Write(i); break;
            case uint u: pkg.WriteUInt(u); break;
            case long l: pkg.WriteLong(l); break;
            case float f: pkg.Write(f); break;
            case double d: pkg.WriteLong(BitConverter.DoubleToInt64Bits(d)); break;
            case bool b: pkg.WriteBool(b); break;
            case string s: pkg.WriteString(s); break;
            case Vector3 v: pkg.Write(v); break;
            case Quaternion q: pkg.WriteQuaternion(q); break;
            case ZDOID id: pkg.Write(id); break;
            case ZPackage z: pkg.WritePackage(z); break;
            case byte[] bytes: pkg.WriteBytes(bytes); break;
            case HitData hit: hit.Serialize(pkg); break;
            default: throw new ArgumentException("Unsupported RPC parameter type: " + (p == null ? "null" : p.GetType().Name));
        }
    }

    internal static object Read(Type t, ZPackage pkg)
    {
        if (t == typeof(int)) return pkg.ReadInt();
        if (t == typeof(uint)) return pkg.ReadUInt();
        if (t == typeof(long)) return pkg.ReadLong();
        if (t == typeof(float)) return pkg.ReadSingle();
        if (t == typeof(double)) return BitConverter.Int64BitsToDouble(pkg.ReadLong());
        if (t == typeof(bool)) return pkg.ReadBool();
        if (t == typeof(string)) return pkg.ReadString();
        if (t == typeof(Vector3)) return pkg.ReadVector3();
        if (t == typeof(Quaternion)) return pkg.ReadQuaternion();
        if (t == typeof(ZDOID)) return pkg.ReadZDOID();
        if (t == typeof(ZPackage)) return pkg.ReadPackage();
        if (t == typeof(byte[])) return pkg.ReadBytes();
        if (t == typeof(HitData))
        {
            HitData hit = new HitData();
            hit.Deserialize(pkg);
            return hit;
        }
        throw new ArgumentException("Unsupported RPC parameter type: " + t.Name);
    }
}
