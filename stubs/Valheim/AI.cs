// Stand-in for Valheim's creature AI: BaseAI moves, flees, looks and judges enemies; MonsterAI chases, keeps out of no-monster areas and attacks.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public sealed class StaticTarget : MonoBehaviour
{
}

public class BaseAI : MonoBehaviour
{
    public static readonly List<BaseAI> BaseAIInstances = new List<BaseAI>();

    public float m_walkSpeed = 2f;
    public float m_runSpeed = 6f;

    [NonSerialized]
    public ZNetView m_nview;
    [NonSerialized]
    public Character m_character;
    [NonSerialized]
    public float m_timeSinceHurt = 99999f;
    [NonSerialized]
    public bool m_isTakingOff;

    private bool _alerted;
    private Vector3 _move;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
        BaseAIInstances.Add(this);
    }

    protected virtual void OnDestroy()
    {
        BaseAIInstances.Remove(this);
    }

    /// <summary>The owner runs the AI each physics step.</summary>
    private void FixedUpdate()
    {
        if (m_nview != null && m_nview.IsOwner() && !m_character.IsDead())
        {
            UpdateAI(Time.fixedDeltaTime);
            // The creature walks where the update's last MoveTo, Flee or StopMoving sent it, as the game's move direction does.
            transform.position += _move;
            _move = Vector3.zero;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual bool UpdateAI(float dt)
    {
        m_timeSinceHurt += dt;
        UpdateRegeneration(dt);
        return true;
    }

    public void UpdateRegeneration(float dt)
    {
    }

    public bool IsAlerted() => _alerted;

    public virtual void SetAlerted(bool alert)
    {
        _alerted = alert;
    }

    public bool IsTakingOff() => m_isTakingOff;

    public bool IsEnemy(Character other) => IsEnemy(m_character, other);

    /// <summary>Different sides are enemies; a tamed creature is on the players' side; animals and the Dverger fight no one.</summary>
    public static bool IsEnemy(Character a, Character b)
    {
        if (a == null || b == null || a == b)
        {
            return false;
        }

        Character.Faction fa = a.IsTamed() ? Character.Faction.Players : a.GetFaction();
        Character.Faction fb = b.IsTamed() ? Character.Faction.Players : b.GetFaction();
        if (fa == Character.Faction.AnimalsVeg || fb == Character.Faction.AnimalsVeg ||
            fa == Character.Faction.Dverger || fb == Character.Faction.Dverger)
        {
            return false;
        }

        return fa != fb;
    }

    /// <summary>Whether the creature's health fits the weapon's AI health range.</summary>
    public bool CanUseAttack(ItemDrop.ItemData item)
    {
        float health = m_character.GetHealthPercentage();
        return health >= item.m_shared.m_aiMinHealthPercentage && health <= item.m_shared.m_aiMaxHealthPercentage;
    }

    /// <summary>Sets this update's step towards the point on the ground; true once within dist of it.</summary>
    public bool MoveTo(float dt, Vector3 point, float dist, bool run)
    {
        Vector3 offset = point - transform.position;
        offset.y = 0f;
        if (offset.magnitude <= dist)
        {
            StopMoving();
            return true;
        }

        LookAt(point);
        float step = Mathf.Min((run ? m_runSpeed : m_walkSpeed) * dt, offset.magnitude);
        _move = offset.normalized * step;
        return offset.magnitude - step <= dist;
    }

    /// <summary>Runs straight away from the point.</summary>
    public bool Flee(float dt, Vector3 from)
    {
        Vector3 away = transform.position - from;
        away.y = 0f;
        if (away.sqrMagnitude < 0.0001f)
        {
            away = transform.forward;
        }

        return MoveTo(dt, transform.position + away.normalized * 10f, 0f, true);
    }

    public void StopMoving()
    {
        _move = Vector3.zero;
    }

    public void LookAt(Vector3 point)
    {
        Vector3 direction = point - transform.position;
        direction.y = 0f;
        if (direction.sqrMagnitude > 0.0001f)
        {
            transform.rotation = Quaternion.LookRotation(direction);
        }
    }

    public bool IsLookingAt(Vector3 point, float minAngle, bool inverted)
    {
        Vector3 direction = point - transform.position;
        direction.y = 0f;
        if (inverted)
        {
            direction = -direction;
        }

        return direction.sqrMagnitude < 0.0001f || Quaternion.Angle(transform.rotation, Quaternion.LookRotation(direction)) <= minAngle;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void OnDamaged(float damage, Character attacker)
    {
    }
}

public sealed class MonsterAI : BaseAI
{
    public float m_minAttackInterval;
    public bool m_sleeping;

    [NonSerialized]
    public Character m_targetCreature;
    [NonSerialized]
    public StaticTarget m_targetStatic;
    [NonSerialized]
    public float m_timeSinceSensedTargetCreature;
    [NonSerialized]
    public float m_timeSinceAttacking;

    public bool IsSleeping() => m_sleeping;

    /// <summary>
    /// Chases its target and attacks it in reach. It keeps out of no-monster areas: inside one it flees, and it
    /// does not follow a target that stands in one, holding back once it comes close to it.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool UpdateAI(float dt)
    {
        if (!base.UpdateAI(dt))
        {
            return false;
        }

        m_timeSinceAttacking += dt;
        m_timeSinceSensedTargetCreature += dt;
        if (IsSleeping())
        {
            return true;
        }

        Vector3 position = transform.position;
        if (EffectArea.IsPointInsideNoMonsterArea(position) != null)
        {
            Flee(dt, m_targetCreature != null ? m_targetCreature.transform.position : position + transform.forward);
            return true;
        }

        if (m_targetCreature == null || m_targetCreature.IsDead())
        {
            m_targetCreature = null;
            StopMoving();
            return true;
        }

        m_timeSinceSensedTargetCreature = 0f;
        Vector3 target = m_targetCreature.transform.position;
        if (EffectArea.IsPointInsideNoMonsterArea(target) != null)
        {
            if (EffectArea.IsPointCloseToNoMonsterArea(position) != null)
            {
                StopMoving();
                LookAt(target);
            }
            else
            {
                MoveTo(dt, target, 0f, true);
            }

            return true;
        }

        ItemDrop.ItemData weapon = (m_character as Humanoid)?.GetCurrentWeapon();
        float range = weapon != null ? weapon.m_shared.m_aiAttackRange : 2f;
        if (!MoveTo(dt, target, range * 0.8f, true))
        {
            return true;
        }

        LookAt(target);
        if (weapon != null && Time.time - weapon.m_lastAttackTime > weapon.m_shared.m_aiAttackInterval &&
            m_character.StartAttack(m_targetCreature, false))
        {
            m_timeSinceAttacking = 0f;
        }

        return true;
    }

    /// <summary>A hit wakes and alerts the monster, and an attacker becomes its target when it has none.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnDamaged(float damage, Character attacker)
    {
        m_sleeping = false;
        SetAlerted(true);
        if (m_targetCreature == null && attacker != null && IsEnemy(attacker))
        {
            m_targetCreature = attacker;
        }
    }
}
