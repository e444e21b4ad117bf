// Stand-in for the game's networking (ZNet, ZNetView, ZDO, ZDOID, ZDOMan, ZNetScene, ZRoutedRpc): owners
// are kept per object, and every RPC runs a handler registered in this process. Besides the local
// player there is one simulated other player: an RPC sent to it runs a frame later with the session
// switched to that player, so the same handlers answer on both sides. It can be set not to answer.
using System;
using System.Collections.Generic;
using UnityEngine;

public struct ZDOID : IEquatable<ZDOID>
{
    public long UserID;
    public uint ID;
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
    public override string ToString() => UserID + ":" + ID;
}

public static class ZDOVars
{
    public static readonly int s_inUse = 1;
}

public class ZDO
{
    private readonly Dictionary<int, int> m_ints = new();
    private long m_owner;
    public ZDOID m_uid;
    public uint DataRevision { get; set; }

    public long GetOwner() => m_owner;
    public void SetOwner(long owner) => m_owner = owner;
    public int GetInt(int hash, int defaultValue = 0) => m_ints.TryGetValue(hash, out int v) ? v : defaultValue;

    public void Set(int hash, int value)
    {
        m_ints[hash] = value;
        DataRevision++;
    }
}

public class ZDOMan
{
    public static ZDOMan instance;
    private static long s_sessionID = ZNet.LocalPlayer;
    private readonly Dictionary<ZDOID, ZDO> m_objects = new();
    private uint m_nextID;

    public static long GetSessionID() => s_sessionID;

    // Runs an action as the given player, the way that player's own client would.
    public static void RunAs(long session, Action action)
    {
        long previous = s_sessionID;
        s_sessionID = session;
        try { action(); }
        finally { s_sessionID = previous; }
    }

    public ZDO CreateNewZDO(long owner)
    {
        var zdo = new ZDO { m_uid = new ZDOID(ZNet.LocalPlayer, ++m_nextID) };
        zdo.SetOwner(owner);
        m_objects[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => m_objects.TryGetValue(id, out ZDO zdo) ? zdo : null;

    // Both players read the same objects here, so there is nothing to push ahead of the owner change.
    public void ForceSendZDO(long peer, ZDOID id) { }
}

public class ZNetScene
{
    public static ZNetScene instance;
    internal readonly Dictionary<ZDO, ZNetView> m_instances = new();
    public ZNetView FindInstance(ZDO zdo) => zdo != null && m_instances.TryGetValue(zdo, out ZNetView view) && view ? view : null;
}

public class ZNet : MonoBehaviour
{
    public const long LocalPlayer = 1;
    public const long OtherPlayer = 2;
    public static ZNet instance;
    private readonly List<(long Target, Action Call)> m_queue = new();

    // Whether the other player is connected, and whether its client answers what is sent to it.
    public bool m_otherPlayerOnline = true;
    public bool m_otherPlayerAnswers = true;

    public static bool IsSinglePlayer => !instance || !instance.m_otherPlayerOnline;

    private void Awake()
    {
        instance = this;
        ZDOMan.instance = new ZDOMan();
        ZNetScene.instance = new ZNetScene();
        ZRoutedRpc.instance = new ZRoutedRpc();
    }

    // What is sent to our own session runs at once; what goes to the other player runs on the next frame.
    internal void Send(long target, Action call)
    {
        if (target == ZDOMan.GetSessionID()) call();
        else m_queue.Add((target, call));
    }

    private void Update()
    {
        List<(long Target, Action Call)> due = new(m_queue);
        m_queue.Clear();
        foreach ((long target, Action call) in due)
        {
            if (target == OtherPlayer && (!m_otherPlayerOnline || !m_otherPlayerAnswers)) continue;
            ZDOMan.RunAs(target, call);
        }
    }
}

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    private readonly Dictionary<string, Action<long, object[]>> m_handlers = new();

    public void Register<T>(string name, Action<long, T> f) => m_handlers[name] = (sender, args) => f(sender, (T)args[0]);
    public void Register<T, U>(string name, Action<long, T, U> f) => m_handlers[name] = (sender, args) => f(sender, (T)args[0], (U)args[1]);

    public void InvokeRoutedRPC(long target, string name, params object[] args)
    {
        long sender = ZDOMan.GetSessionID();
        if (m_handlers.TryGetValue(name, out Action<long, object[]> handler)) ZNet.instance.Send(target, () => handler(sender, args));
    }
}

public class ZNetView : MonoBehaviour
{
    private readonly Dictionary<string, Action<long, object[]>> m_handlers = new();
    private ZDO m_zdo;

    // A new object belongs to whoever created it.
    private void Awake()
    {
        m_zdo = ZDOMan.instance.CreateNewZDO(ZDOMan.GetSessionID());
        ZNetScene.instance.m_instances[m_zdo] = this;
    }

    public bool IsValid() => m_zdo != null;
    public ZDO GetZDO() => m_zdo;
    public bool IsOwner() => m_zdo.GetOwner() == ZDOMan.GetSessionID();
    public void ClaimOwnership() => m_zdo.SetOwner(ZDOMan.GetSessionID());

    public void Register(string name, Action<long> f) => m_handlers[name] = (sender, _) => f(sender);
    public void Register<T>(string name, Action<long, T> f) => m_handlers[name] = (sender, args) => f(sender, (T)args[0]);

    // Runs on the object's owner.
    public void InvokeRPC(string method, params object[] args)
    {
        long sender = ZDOMan.GetSessionID();
        if (m_handlers.TryGetValue(method, out Action<long, object[]> handler)) ZNet.instance.Send(m_zdo.GetOwner(), () => handler(sender, args));
    }
}
