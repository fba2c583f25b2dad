// Stand-in for the game's ZRoutedRpc (not the real game code): RPCs by name, routed to a peer id (Everybody = all)
// and optionally to one networked object's ZNetView. This machine is the server of a player-hosted world: a call
// whose target is this machine or everybody is delivered here at once (during the call, as the game delivers its
// own calls); a call to another peer has no machine here to run on and goes nowhere. Arguments are written to a
// ZPackage and read back by the receiver's parameter types.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class ZRoutedRpc
{
    public const long Everybody = 0L;

    static ZRoutedRpc s_instance;
    public static ZRoutedRpc instance => s_instance;

    readonly bool m_server;
    long m_id;
    int m_rpcMsgID = 1;
    readonly Dictionary<int, RoutedMethodBase> m_functions = new Dictionary<int, RoutedMethodBase>();

    public ZRoutedRpc(bool server)
    {
        s_instance = this;
        m_server = server;
    }

    public void SetUID(long uid) => m_id = uid;

    public void Shutdown() { if (s_instance == this) s_instance = null; }

    public void Register<T>(string name, Action<long, T> f) => m_functions.Add(name.GetStableHashCode(), new RoutedMethod<T>(f));
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions.Add(name.GetStableHashCode(), new RoutedMethod<T, U>(f));
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions.Add(name.GetStableHashCode(), new RoutedMethod<T, U, V>(f));

    // Without a target the call goes to the server.
    public void InvokeRoutedRPC(string methodName, params object[] parameters) =>
        InvokeRoutedRPC(GetServerPeerID(), ZDOID.None, methodName, parameters);

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters) =>
        InvokeRoutedRPC(targetPeerID, ZDOID.None, methodName, parameters);

    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters)
    {
        var data = new RoutedRPCData
        {
            m_msgID = m_rpcMsgID++,
            m_senderPeerID = m_id,
            m_targetPeerID = targetPeerID,
            m_targetZDO = targetZDO,
            m_methodHash = methodName.GetStableHashCode(),
            m_parameters = Pack(parameters, out object[] byRef),
            m_byRef = byRef,
        };
        if (targetPeerID == m_id || targetPeerID == Everybody) HandleRoutedRPC(data);
    }

    // ---- stand-in only: a call to this machine arriving from another peer of the session (ZNet.StandInConnect) ----
    public void StandInReceive(long senderPeerID, string methodName, params object[] parameters) =>
        HandleRoutedRPC(new RoutedRPCData
        {
            m_msgID = m_rpcMsgID++, m_senderPeerID = senderPeerID, m_targetPeerID = m_id, m_targetZDO = ZDOID.None,
            m_methodHash = methodName.GetStableHashCode(), m_parameters = Pack(parameters, out object[] byRef), m_byRef = byRef,
        });

    long GetServerPeerID()
    {
        if (m_server) return m_id;
        ZNetPeer server = ZNet.instance != null ? ZNet.instance.GetServerPeer() : null;
        return server != null ? server.m_uid : 0L;
    }

    void HandleRoutedRPC(RoutedRPCData data)
    {
        if (data.m_targetZDO.IsNone())
        {
            if (m_functions.TryGetValue(data.m_methodHash, out RoutedMethodBase method))
                method.Invoke(data.m_senderPeerID, data.m_parameters, data.m_byRef);
            return;
        }
        ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(data.m_targetZDO) : null;
        ZNetView view = zdo != null && ZNetScene.instance != null ? ZNetScene.instance.FindInstance(zdo) : null;
        if (view != null) view.HandleRoutedRPC(data);
    }

    // ---- arguments: each is a tag byte and its value; a value of a type the package cannot hold (or null)
    // ---- travels as an index into the call's own argument array (stand-in: the receiver is this machine).
    internal static ZPackage Pack(object[] parameters, out object[] byRef)
    {
        var pkg = new ZPackage();
        byRef = parameters;
        for (int i = 0; i < parameters.Length; i++)
        {
            object p = parameters[i];
            bool packed = true;
            var body = new ZPackage();
            switch (p)
            {
                case int v: body.Write(v); break;
                case long v: body.Write(v); break;
                case float v: body.Write(v); break;
                case bool v: body.Write(v); break;
                case string v: body.Write(v); break;
                case byte[] v: body.Write(v); break;
                case ZPackage v: body.Write(v); break;
                case Vector3 v: body.Write(v); break;
                case Quaternion v: body.Write(v); break;
                case ZDOID v: body.Write(v); break;
                default: packed = false; break;
            }
            pkg.Write(packed);
            if (packed) { byte[] raw = body.GetArray(); pkg.Write(raw); }
            else pkg.Write(i);
        }
        return new ZPackage(pkg.GetArray());
    }

    internal static object Unpack(Type type, ZPackage pkg, object[] byRef)
    {
        if (!pkg.ReadBool()) return byRef[pkg.ReadInt()];
        var v = new ZPackage(pkg.ReadByteArray());
        if (type == typeof(int)) return v.ReadInt();
        if (type == typeof(long)) return v.ReadLong();
        if (type == typeof(float)) return v.ReadSingle();
        if (type == typeof(bool)) return v.ReadBool();
        if (type == typeof(string)) return v.ReadString();
        if (type == typeof(byte[])) return v.ReadByteArray();
        if (type == typeof(ZPackage)) return v.ReadPackage();
        if (type == typeof(Vector3)) return v.ReadVector3();
        if (type == typeof(Quaternion)) return v.ReadQuaternion();
        if (type == typeof(ZDOID)) return v.ReadZDOID();
        throw new InvalidCastException("An RPC argument does not match the receiver's parameter type " + type.Name + ".");
    }

    public class RoutedRPCData
    {
        public long m_msgID;
        public long m_senderPeerID;
        public long m_targetPeerID;
        public ZDOID m_targetZDO;
        public int m_methodHash;
        public ZPackage m_parameters;
        internal object[] m_byRef;
    }
}

// The receivers, one per number of arguments.
public abstract class RoutedMethodBase
{
    internal abstract void Invoke(long sender, ZPackage pkg, object[] byRef);
    protected static T Arg<T>(ZPackage pkg, object[] byRef) => (T)ZRoutedRpc.Unpack(typeof(T), pkg, byRef);
}

public class RoutedMethod : RoutedMethodBase
{
    readonly Action<long> m_action;
    public RoutedMethod(Action<long> action) => m_action = action;
    internal override void Invoke(long sender, ZPackage pkg, object[] byRef) => m_action(sender);
}

public class RoutedMethod<T> : RoutedMethodBase
{
    readonly Action<long, T> m_action;
    public RoutedMethod(Action<long, T> action) => m_action = action;
    internal override void Invoke(long sender, ZPackage pkg, object[] byRef) => m_action(sender, Arg<T>(pkg, byRef));
}

public class RoutedMethod<T, U> : RoutedMethodBase
{
    readonly Action<long, T, U> m_action;
    public RoutedMethod(Action<long, T, U> action) => m_action = action;
    internal override void Invoke(long sender, ZPackage pkg, object[] byRef)
    {
        T a = Arg<T>(pkg, byRef); U b = Arg<U>(pkg, byRef);
        m_action(sender, a, b);
    }
}

public class RoutedMethod<T, U, V> : RoutedMethodBase
{
    readonly Action<long, T, U, V> m_action;
    public RoutedMethod(Action<long, T, U, V> action) => m_action = action;
    internal override void Invoke(long sender, ZPackage pkg, object[] byRef)
    {
        T a = Arg<T>(pkg, byRef); U b = Arg<U>(pkg, byRef); V c = Arg<V>(pkg, byRef);
        m_action(sender, a, b, c);
    }
}
