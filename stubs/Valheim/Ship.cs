// Stand-in for Valheim's Ship, ShipControlls, Vagon and Sadle (assembly_valheim): sail and rudder forces, cart mass from its load, and mount stamina while ridden.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Ship : MonoBehaviour
{
    public float m_sailForceFactor = 0.1f;
    public float m_backwardForce = 0.5f;
    public float m_rudderSpeed = 0.5f;
    public ShipControlls m_shipControlls;
    public float m_sail;
    public float m_forwardSpeed;
    public float m_rudderValue;

    void FixedUpdate() => CustomFixedUpdate(Time.fixedDeltaTime);

    /// <summary>
    /// Forward speed only grows with m_sail each step, with no wind, water or drag. The game's Ship
    /// turns sail, wind direction and buoyancy into forces on its rigidbody.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomFixedUpdate(float fixedDeltaTime) =>
        m_forwardSpeed += m_sail * (m_sail >= 0f ? m_sailForceFactor : m_backwardForce) * fixedDeltaTime;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyControlls(Vector3 dir) =>
        m_rudderValue = Mathf.Clamp(m_rudderValue + dir.x * m_rudderSpeed * Time.fixedDeltaTime, -1f, 1f);
}

public class ShipControlls : MonoBehaviour
{
    public long m_userID;

    public long GetUser() => m_userID;
}

public class Vagon : MonoBehaviour
{
    public GameObject m_attachedObject;
    public float m_baseMass = 20f;
    public float m_itemWeightMassFactor = 1f;
    public float m_itemWeight;
    public float m_mass;

    void FixedUpdate() => UpdateMass();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateMass() => m_mass = m_baseMass + m_itemWeight * m_itemWeightMassFactor;
}

public class Sadle : MonoBehaviour
{
    public long m_userID;
    public float m_stamina = 100f;
    public float m_runStaminaDrain = 10f;
    public float m_riderSkill;
    public bool m_run;

    void FixedUpdate() => UpdateRiding(Time.fixedDeltaTime);

    public bool HaveValidUser() => m_userID != 0L && Player.GetPlayer(m_userID) != null;

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (!(character is Player player) || HaveValidUser()) return false;
        player.m_doodadController = this;
        m_userID = player.GetPlayerID();
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block)
    {
        m_riderSkill = Player.m_localPlayer.GetSkills().GetSkillFactor(Skills.SkillType.Ride);
        m_run = (run || autoRun) && !block && m_stamina > 0f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateRiding(float dt)
    {
        if (!m_run || !HaveValidUser()) return;
        m_stamina = Mathf.Max(0f, m_stamina - m_runStaminaDrain * Mathf.Lerp(1f, 0.5f, m_riderSkill) * dt);
    }
}
