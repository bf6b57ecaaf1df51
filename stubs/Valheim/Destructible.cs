// Stand-in for Valheim's destructible world objects (assembly_valheim): WearNTear, TreeBase, TreeLog, Destructible, MineRock, MineRock5, DropTable. Hits lower health; at zero the object drops its loot and is destroyed.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public enum DestructibleType { None = 0, Default = 1, Tree = 2, Character = 4, Everything = 7 }

public class DropTable
{
    public struct DropData
    {
        public GameObject m_item;
        public int m_stackMin;
        public int m_stackMax;
    }

    public List<DropData> m_drops = new List<DropData>();
    public int m_dropMin = 1;
    public int m_dropMax = 1;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<GameObject> GetDropList() => GetDropList(Random.Range(m_dropMin, m_dropMax + 1));

    public List<GameObject> GetDropList(int amount)
    {
        var list = new List<GameObject>();
        for (int i = 0; i < amount && m_drops.Count > 0; i++)
        {
            // Entries are picked with equal odds here, while the game's DropTable weights each
            // entry and applies a drop chance.
            DropData drop = m_drops[Random.Range(0, m_drops.Count)];
            int stack = Random.Range(drop.m_stackMin, drop.m_stackMax + 1);
            for (int j = 0; j < stack; j++) list.Add(drop.m_item);
        }
        return list;
    }

    internal static void ApplyHit(Component target, ref float health, HitData hit, HitData.DamageModifiers modifiers, DropTable? drops)
    {
        if (health <= 0f) return;
        // No tool tier is checked here, unlike the game's trees and rocks, which ignore hits from
        // tools below their minimum tier.
        hit.ApplyResistance(modifiers, out HitData.DamageModifier _);
        health -= hit.GetTotalDamage();
        if (health > 0f) return;
        if (drops != null)
            foreach (GameObject item in drops.GetDropList())
                Object.Instantiate(item, target.transform.position, Quaternion.identity);
        // Removed with Object.Destroy, unlike the game, which destroys networked objects through
        // ZNetScene.
        Object.Destroy(target.gameObject);
    }
}

public class WearNTear : MonoBehaviour, IDestructible
{
    public HitData.DamageModifiers m_damages;
    public float m_health = 100f;

    /// <summary>
    /// Applies the hit at once with sender 0, unlike the game, where Damage sends the hit as an RPC
    /// through the object's network view.
    /// </summary>
    public void Damage(HitData hit) => RPC_Damage(0L, hit);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit) => DropTable.ApplyHit(this, ref m_health, hit, m_damages, null);
}

public class TreeBase : MonoBehaviour, IDestructible
{
    public HitData.DamageModifiers m_damageModifiers;
    public float m_health = 100f;
    public DropTable m_dropWhenDestroyed = new DropTable();

    public void Damage(HitData hit) => RPC_Damage(0L, hit);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit) => DropTable.ApplyHit(this, ref m_health, hit, m_damageModifiers, m_dropWhenDestroyed);
}

public class TreeLog : MonoBehaviour, IDestructible
{
    public HitData.DamageModifiers m_damages;
    public float m_health = 60f;
    public DropTable m_dropWhenDestroyed = new DropTable();

    public void Damage(HitData hit) => RPC_Damage(0L, hit);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit) => DropTable.ApplyHit(this, ref m_health, hit, m_damages, m_dropWhenDestroyed);
}

public class Destructible : MonoBehaviour, IDestructible
{
    public HitData.DamageModifiers m_damages;
    public DestructibleType m_destructibleType = DestructibleType.Default;
    public float m_health = 10f;
    public DropTable m_dropWhenDestroyed = new DropTable();

    public void Damage(HitData hit) => RPC_Damage(0L, hit);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit) => DropTable.ApplyHit(this, ref m_health, hit, m_damages, m_dropWhenDestroyed);
}

public class MineRock : MonoBehaviour, IDestructible
{
    public HitData.DamageModifiers m_damageModifiers;
    public string m_name = "";
    public float m_health = 100f;
    public DropTable m_dropItems = new DropTable();

    public void Damage(HitData hit) => RPC_Hit(0L, hit, 0);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Hit(long sender, HitData hit, int hitAreaIndex) => DropTable.ApplyHit(this, ref m_health, hit, m_damageModifiers, m_dropItems);
}

public class MineRock5 : MonoBehaviour, IDestructible
{
    public HitData.DamageModifiers m_damageModifiers;
    public string m_name = "";
    public float m_health = 100f;
    public DropTable m_dropItems = new DropTable();

    public void Damage(HitData hit) => RPC_Damage(0L, hit, 0);
    public string GetHoverText() => Localization.instance.Localize(m_name);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit, int hitAreaIndex) => DropTable.ApplyHit(this, ref m_health, hit, m_damageModifiers, m_dropItems);
}
