// Stand-in for Valheim's networking (assembly_valheim): ZNet, ZNetScene, ZNetView, ZDO, ZDOID. Local only: every view is valid and owned, RPCs call the local handler with their HitData packed and unpacked.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

public class ZNet : MonoBehaviour
{
    public static ZNet instance;

    void Awake() => instance = this;

    public double GetTimeSeconds() => Time.time;
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    internal static readonly Dictionary<ZDOID, ZNetView> s_instances = new Dictionary<ZDOID, ZNetView>();

    void Awake() => instance = this;

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());

    public GameObject GetPrefab(int hash) => m_prefabs.Find(p => p != null && p.name.GetStableHashCode() == hash);

    public GameObject FindInstance(ZDOID id) => s_instances.TryGetValue(id, out ZNetView view) && view != null ? view.gameObject : null!;
}

public class ZNetView : MonoBehaviour
{
    static uint s_nextID;
    ZDO m_zdo;

    void Awake()
    {
        m_zdo = new ZDO(new ZDOID(1L, ++s_nextID), Utils.GetPrefabName(gameObject).GetStableHashCode());
        ZNetScene.s_instances[m_zdo.m_uid] = this;
    }

    void OnDestroy() => ZNetScene.s_instances.Remove(m_zdo.m_uid);

    public bool IsValid() => m_zdo != null;

    public bool IsOwner() => true;

    public ZDO GetZDO() => m_zdo;

    /// <summary>
    /// Handlers are found by reflection: every method on this object's components whose name equals
    /// the RPC name and whose parameter count fits the sender id plus the arguments. All such
    /// methods are called. The game calls only handlers registered under that name through its RPC
    /// routing.
    /// </summary>
    public void InvokeRPC(string method, params object[] parameters)
    {
        object[] args = new object[] { m_zdo.m_uid.UserID }.Concat(parameters.Select(Pack)).ToArray();
        foreach (MonoBehaviour component in GetComponents<MonoBehaviour>())
            foreach (MethodInfo m in component.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                if (m.Name == method && m.GetParameters().Length == args.Length)
                    m.Invoke(component, args);
    }

    // As the game's routed RPCs, local ones included: a HitData travels as a package and the handler gets the unpacked copy.
    static object Pack(object parameter)
    {
        if (!(parameter is HitData hit)) return parameter;
        ZPackage pkg = new ZPackage();
        hit.Serialize(ref pkg);
        ZPackage read = new ZPackage(pkg.GetArray());
        HitData copy = new HitData();
        copy.Deserialize(ref read);
        return copy;
    }
}

public class ZDO
{
    public ZDOID m_uid;
    readonly int m_prefab;
    readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
    readonly Dictionary<int, long> m_longs = new Dictionary<int, long>();

    public ZDO(ZDOID uid, int prefab)
    {
        m_uid = uid;
        m_prefab = prefab;
    }

    public int GetPrefab() => m_prefab;
    public float GetFloat(int hash, float defaultValue = 0f) => m_floats.TryGetValue(hash, out float v) ? v : defaultValue;
    public long GetLong(int hash, long defaultValue = 0L) => m_longs.TryGetValue(hash, out long v) ? v : defaultValue;
    public void Set(int hash, float value) => m_floats[hash] = value;
    public void Set(int hash, long value) => m_longs[hash] = value;
}

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);
    public long UserID;
    public uint ID;

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public bool IsNone() => UserID == 0L && ID == 0u;
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object? obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => UserID.GetHashCode() ^ (int)ID;
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
}
