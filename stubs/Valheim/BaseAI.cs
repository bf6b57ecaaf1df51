// Stand-in for Valheim's BaseAI (assembly_valheim): a creature's awareness of the local player, its alert state and movement stop.
#nullable disable
using System.Runtime.CompilerServices;
using UnityEngine;

public class BaseAI : MonoBehaviour
{
    public float m_viewRange = 30f;
    protected Character m_character;
    bool m_alerted;

    protected virtual void Awake() => m_character = GetComponent<Character>();

    void FixedUpdate() => UpdateAI(Time.fixedDeltaTime);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UpdateAI(float dt)
    {
        if (m_character == null || m_character.IsDead()) return false;
        Player player = Player.m_localPlayer;
        // Alerting here needs only distance, unlike the game, whose AI also tests line of sight
        // before noticing a player.
        if (!m_alerted && player != null && !player.IsDead() && Vector3.Distance(player.transform.position, transform.position) < m_viewRange * player.m_stealthFactorTarget) SetAlerted(true);
        return true;
    }

    public bool IsAlerted() => m_alerted;
    public void SetAlerted(bool alert) => m_alerted = alert;

    public void StopMoving()
    {
        m_character.m_moveDir = Vector3.zero;
        m_character.m_run = false;
    }
}
