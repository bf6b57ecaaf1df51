// Stand-in for Valheim's Pickable, CookingStation, FishingFloat and Piece (assembly_valheim): picking, taking cooked food, hooked-fish stamina drain and harvest radius, each scaled by the user's skill.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Pickable : MonoBehaviour
{
    public GameObject m_itemPrefab;
    public int m_amount = 1;
    public int m_bonusYieldAmount = 1;
    public float m_maxLevelBonusChance = 0.25f;
    public bool m_picked;

    /// <summary>
    /// Picks at once by calling RPC_Pick with sender 0, with no network view; the game's Pickable
    /// sends the pick as an RPC through its network view.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (m_picked) return false;
        float skillFactor = character.GetSkillFactor(Skills.SkillType.Farming);
        int bonus = Random.value < m_maxLevelBonusChance * skillFactor ? m_bonusYieldAmount : 0;
        RPC_Pick(0L, bonus);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Pick(long sender, int bonus)
    {
        if (m_picked) return;
        m_picked = true;
        for (int i = 0; i < m_amount + bonus; i++)
            Instantiate(m_itemPrefab, transform.position, Quaternion.identity);
    }
}

public class CookingStation : MonoBehaviour
{
    public List<GameObject> m_doneItems = new List<GameObject>();

    /// <summary>
    /// Hands out the item at once through RPC_RemoveDoneItem with sender 0; the game's
    /// CookingStation sends this as an RPC through its network view and keeps its cooking slots in
    /// the object's ZDO.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool OnInteract(Humanoid user)
    {
        if (m_doneItems.Count == 0) return false;
        float skillFactor = user.GetSkillFactor(Skills.SkillType.Cooking);
        int amount = Random.value < skillFactor * 0.25f ? 2 : 1;
        RPC_RemoveDoneItem(0L, user.transform.position, amount);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_RemoveDoneItem(long sender, Vector3 userPoint, int amount)
    {
        GameObject item = m_doneItems[0];
        m_doneItems.RemoveAt(0);
        for (int i = 0; i < amount; i++)
            Instantiate(item, userPoint, Quaternion.identity);
    }
}

public class FishingFloat : MonoBehaviour
{
    public float m_hookedStaminaPerSec = 1f;
    public float m_hookedStaminaPerSecMaxSkill = 0.2f;
    public Character m_owner;
    public bool m_hooked;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FixedUpdate()
    {
        if (!m_hooked || m_owner == null) return;
        float skillFactor = m_owner.GetSkillFactor(Skills.SkillType.Fishing);
        float drain = Mathf.Lerp(m_hookedStaminaPerSec, m_hookedStaminaPerSecMaxSkill, skillFactor);
        m_owner.UseStamina(drain * Time.fixedDeltaTime);
    }
}

public class Piece : MonoBehaviour
{
    public float m_harvestRadius = 1f;
    public float m_harvestRadiusMaxLevel = 2f;
    public float m_currentHarvestRadius;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        float skillFactor = Player.m_localPlayer != null ? Player.m_localPlayer.GetSkillFactor(Skills.SkillType.Farming) : 0f;
        m_currentHarvestRadius = Mathf.Lerp(m_harvestRadius, m_harvestRadiusMaxLevel, skillFactor);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPlaced()
    {
        float skillFactor = Player.m_localPlayer != null ? Player.m_localPlayer.GetSkillFactor(Skills.SkillType.Farming) : 0f;
        m_currentHarvestRadius = Mathf.Lerp(m_harvestRadius, m_harvestRadiusMaxLevel, skillFactor);
    }
}
