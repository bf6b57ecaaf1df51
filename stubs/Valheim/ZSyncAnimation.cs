// Stand-in for Valheim's ZSyncAnimation (assembly_valheim): animation speed and triggers of a character, kept as values.
#nullable disable
using UnityEngine;

public class ZSyncAnimation : MonoBehaviour
{
    public float m_speed = 1f;
    public string m_lastTrigger = "";
    Animator m_animator;

    void Awake() => m_animator = GetComponentInChildren<Animator>();

    public static int GetHash(string name) => Animator.StringToHash(name);

    public void SetSpeed(float speed)
    {
        m_speed = speed;
        if (m_animator != null) m_animator.speed = speed;
    }

    public void SetTrigger(string name)
    {
        m_lastTrigger = name;
        if (m_animator != null) m_animator.SetTrigger(name);
    }
}
