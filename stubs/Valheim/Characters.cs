// Stand-in for Valheim's characters: Character, Humanoid, Player, their items, inventory and status effects.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class Game
{
    public static float m_foodRate = 1f;
    public static float m_enemyDamageRate = 1f;
}

public sealed class HitData
{
    [Serializable]
    public struct DamageTypes
    {
        public float m_damage;
        public float m_blunt;
        public float m_slash;
        public float m_pierce;
        public float m_fire;
        public float m_frost;
        public float m_poison;
        public float m_spirit;

        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_fire + m_frost + m_poison + m_spirit;
    }

    public DamageTypes m_damage;
    public Vector3 m_point;
    public Character m_attacker;

    public Character GetAttacker() => m_attacker;
}

[Serializable]
public class Attack
{
    public enum AttackType
    {
        Horizontal,
        Vertical,
        Projectile,
        None,
        Area
    }

    public AttackType m_attackType;
    public float m_attackRange = 2f;
    public GameObject m_attackProjectile;
    public float m_projectileVel = 30f;
}

public class ItemDrop : MonoBehaviour
{
    [Serializable]
    public class ItemData
    {
        public enum ItemType
        {
            None,
            Material,
            Consumable,
            OneHandedWeapon,
            Bow,
            TwoHandedWeapon,
            Tool,
            Torch
        }

        public enum AiTarget
        {
            Enemy,
            FriendHurt,
            Friend
        }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType = ItemType.Material;
            public HitData.DamageTypes m_damages;
            public Attack m_attack = new Attack();
            public float m_aiAttackRange = 2f;
            public float m_aiAttackRangeMin;
            public float m_aiAttackInterval = 2f;
            public float m_aiAttackMaxAngle = 5f;
            public bool m_aiPrioritized;
            public float m_aiMinHealthPercentage;
            public float m_aiMaxHealthPercentage = 1f;
            public AiTarget m_aiTargetType = AiTarget.Enemy;
            public PieceTable m_buildPieces;
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;

        [NonSerialized]
        public float m_lastAttackTime = float.NegativeInfinity;

        public bool IsWeapon() => m_shared.m_itemType == ItemType.OneHandedWeapon || m_shared.m_itemType == ItemType.TwoHandedWeapon ||
                                  m_shared.m_itemType == ItemType.Bow || m_shared.m_itemType == ItemType.Torch;

        public HitData.DamageTypes GetDamage() => m_shared.m_damages;

        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_lastAttackTime = float.NegativeInfinity;
            return copy;
        }
    }

    public ItemData m_itemData = new ItemData();
}

public sealed class Inventory
{
    private readonly List<ItemDrop.ItemData> _items = new List<ItemDrop.ItemData>();

    public List<ItemDrop.ItemData> GetAllItems() => _items;

    /// <summary>
    /// The item is appended as one more entry, with no merging into a matching stack and no space
    /// check; Valheim's inventory fills matching stacks first and returns false when its grid has
    /// no room.
    /// </summary>
    public void AddItem(ItemDrop.ItemData item) => _items.Add(item);

    public int CountItems(string name)
    {
        int count = 0;
        foreach (ItemDrop.ItemData item in _items)
        {
            if (item.m_shared.m_name == name)
            {
                count += item.m_stack;
            }
        }

        return count;
    }

    /// <summary>Takes up to amount of the named item out of its stacks.</summary>
    public void RemoveItem(string name, int amount)
    {
        for (int i = _items.Count - 1; i >= 0 && amount > 0; i--)
        {
            if (_items[i].m_shared.m_name != name)
            {
                continue;
            }

            int taken = Math.Min(amount, _items[i].m_stack);
            _items[i].m_stack -= taken;
            amount -= taken;
            if (_items[i].m_stack <= 0)
            {
                _items.RemoveAt(i);
            }
        }
    }
}

public class StatusEffect
{
    public string m_name = "";
    public float m_ttl;
    public float m_time;
    public Character m_character;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void UpdateStatusEffect(float dt)
    {
        m_time += dt;
    }

    public bool IsDone() => m_ttl > 0f && m_time > m_ttl;
}

public class SE_Rested : StatusEffect
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
    }
}

/// <summary>A character's status effects, ticked each frame and dropped once done.</summary>
public sealed class SEMan
{
    private readonly Character _character;

    public SEMan(Character character)
    {
        _character = character;
    }

    public readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public StatusEffect AddStatusEffect(StatusEffect effect)
    {
        effect.m_character = _character;
        m_statusEffects.Add(effect);
        return effect;
    }

    public void Update(float dt)
    {
        foreach (StatusEffect effect in m_statusEffects.ToArray())
        {
            effect.UpdateStatusEffect(dt);
            if (effect.IsDone())
            {
                m_statusEffects.Remove(effect);
            }
        }
    }
}

public class Character : MonoBehaviour
{
    public enum Faction
    {
        Players,
        AnimalsVeg,
        ForestMonsters,
        Undead,
        Demon,
        MountainMonsters,
        SeaMonsters,
        PlainsMonsters,
        Boss,
        MistlandsMonsters,
        AshlandsMonsters,
        Dverger
    }

    public static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public string m_group = "";
    public Faction m_faction = Faction.ForestMonsters;
    public int m_level = 1;
    public float m_health = 100f;
    public bool m_tamed;
    public bool m_flying;
    public float m_attackDuration = 1f;

    [NonSerialized]
    public ZNetView m_nview;
    [NonSerialized]
    public BaseAI m_baseAI;
    [NonSerialized]
    public SEMan m_seman;

    private float _attackEnds = float.NegativeInfinity;
    private float _lastAttack = float.NegativeInfinity;
    private float _hp = -1f;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_baseAI = GetComponent<BaseAI>();
        m_seman = new SEMan(this);
        _hp = m_health;
        s_characters.Add(this);
    }

    protected virtual void OnDestroy()
    {
        s_characters.Remove(this);
    }

    public bool IsTamed() => m_tamed;

    public Faction GetFaction() => m_faction;

    public bool IsFlying() => m_flying;

    public bool IsDead() => _hp <= 0f;

    public virtual bool IsPlayer() => false;

    public int GetLevel() => m_level;

    public float GetHealthPercentage() => _hp / m_health;

    public Vector3 GetCenterPoint() => transform.position + Vector3.up;

    public bool InAttack() => Time.time < _attackEnds;

    public float GetTimeSinceLastAttack() => Time.time - _lastAttack;

    /// <summary>Begins a swing of the drawn weapon; false when there is none or one is under way.</summary>
    public virtual bool StartAttack(Character target, bool secondaryAttack)
    {
        return false;
    }

    protected void BeginAttack()
    {
        _lastAttack = Time.time;
        _attackEnds = Time.time + m_attackDuration;
    }

    /// <summary>Takes the hit off the health; a monster's AI hears who hit it.</summary>
    public void Damage(HitData hit)
    {
        if (IsDead())
        {
            return;
        }

        // This stub takes the raw total of all damage kinds off the health, with no resistances or
        // weaknesses; Valheim first applies the target's damage modifiers. For example, a 30 slash
        // plus 10 fire hit always costs 40 health here.
        _hp -= hit.m_damage.GetTotalDamage();
        m_baseAI?.OnDamaged(hit.m_damage.GetTotalDamage(), hit.GetAttacker());
        if (IsDead())
        {
            OnDeath();
        }
    }

    protected virtual void OnDeath()
    {
        ZNetScene.instance.Destroy(gameObject);
    }

    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, object icon = null)
    {
    }

    /// <summary>Starts the looping effect when enabled and none runs, stops it when disabled.</summary>
    public static void SetupContinuousEffect(Transform transform, Vector3 point, bool enabledEffect, EffectList effects, ref GameObject[] instances)
    {
        if (enabledEffect && instances == null)
        {
            instances = effects.Create(point, Quaternion.identity, transform);
        }
        else if (!enabledEffect && instances != null)
        {
            foreach (GameObject instance in instances)
            {
                if (instance != null)
                {
                    UnityEngine.Object.Destroy(instance);
                }
            }

            instances = null;
        }
    }
}

public class Humanoid : Character
{
    public GameObject[] m_defaultItems = Array.Empty<GameObject>();

    [NonSerialized]
    public Inventory m_inventory;
    [NonSerialized]
    public ItemDrop.ItemData m_rightItem;

    protected override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory();
        foreach (GameObject prefab in m_defaultItems)
        {
            m_inventory.AddItem(prefab.GetComponent<ItemDrop>().m_itemData.Clone());
        }

        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems())
        {
            if (item.IsWeapon())
            {
                m_rightItem = item;
                break;
            }
        }
    }

    public Inventory GetInventory() => m_inventory;

    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem;

    /// <summary>
    /// Any item goes into the right hand and the call always succeeds; Valheim's equip sorts items
    /// by type into hands and armour slots.
    /// </summary>
    public bool EquipItem(ItemDrop.ItemData item)
    {
        m_rightItem = item;
        return true;
    }

    /// <summary>A melee swing hits the nearest enemy in reach in front; a ranged one looses a projectile along the facing.</summary>
    public override bool StartAttack(Character target, bool secondaryAttack)
    {
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null || InAttack())
        {
            return false;
        }

        BeginAttack();
        weapon.m_lastAttackTime = Time.time;
        Attack attack = weapon.m_shared.m_attack;
        var hit = new HitData { m_damage = weapon.GetDamage(), m_attacker = this };
        if (attack.m_attackType == Attack.AttackType.Projectile)
        {
            if (attack.m_attackProjectile != null)
            {
                GameObject shot = UnityEngine.Object.Instantiate(attack.m_attackProjectile, GetCenterPoint(), transform.rotation);
                shot.GetComponent<Projectile>().Setup(this, transform.forward * attack.m_projectileVel, hit);
            }

            return true;
        }

        // At most one character is damaged: the first in s_characters that is a live enemy within
        // m_attackRange and within 60 degrees of the facing (a dot product over 0.5), not the
        // nearest. Valheim's melee attacks can hit several targets in their arc.
        foreach (Character other in s_characters.ToArray())
        {
            Vector3 offset = other.transform.position - transform.position;
            if (other != this && !other.IsDead() && BaseAI.IsEnemy(this, other) && offset.magnitude <= attack.m_attackRange &&
                Vector3.Dot(offset.normalized, transform.forward) > 0.5f)
            {
                hit.m_point = other.GetCenterPoint();
                other.Damage(hit);
                break;
            }
        }

        return true;
    }
}

/// <summary>A shot that flies straight; it stops on the first shield dome it crosses into, or on an enemy it reaches.</summary>
public sealed class Projectile : MonoBehaviour
{
    public float m_ttl = 4f;

    private Character _owner;
    private Vector3 _velocity;
    private HitData _hit;
    private float _age;

    public void Setup(Character owner, Vector3 velocity, HitData hit)
    {
        _owner = owner;
        _velocity = velocity;
        _hit = hit;
    }

    private void Update()
    {
        Vector3 from = transform.position;
        Vector3 to = from + _velocity * Time.deltaTime;
        _age += Time.deltaTime;
        foreach (ShieldGenerator shield in ShieldGenerator.s_shields)
        {
            if (shield.m_radius > 0f && shield.m_shieldDome != null)
            {
                Vector3 centre = shield.m_shieldDome.transform.position;
                if (Vector3.Distance(from, centre) > shield.m_radius && Vector3.Distance(to, centre) <= shield.m_radius)
                {
                    shield.OnProjectileHit(to, _hit.m_damage.GetTotalDamage());
                    ZNetScene.instance.Destroy(gameObject);
                    return;
                }
            }
        }

        transform.position = to;
        // A hit is found by distance alone: a target counts once its centre point, one unit above
        // its position, is less than 1 unit from the shot's new position. This stub casts no
        // physics rays along the path, unlike Valheim's projectile.
        foreach (Character other in Character.s_characters)
        {
            if (other != _owner && !other.IsDead() && BaseAI.IsEnemy(_owner, other) && Vector3.Distance(other.GetCenterPoint(), to) < 1f)
            {
                _hit.m_point = to;
                other.Damage(_hit);
                ZNetScene.instance.Destroy(gameObject);
                return;
            }
        }

        if (_age > m_ttl)
        {
            ZNetScene.instance.Destroy(gameObject);
        }
    }
}

public sealed class Player : Humanoid
{
    public enum PlacementStatus
    {
        Valid,
        Invalid,
        BlockedbyPlayer,
        NoBuildZone,
        PrivateZone,
        MoreSpace,
        NoTeleportArea,
        ExtensiveWork,
        NotInDungeon,
        NeedCultivated,
        NeedDirt,
        NotInBiome,
        ExtensionMissingStation
    }

    [Serializable]
    public class Food
    {
        public string m_name = "";
        public float m_time;
        public float m_health;
    }

    public static Player m_localPlayer;

    public long m_playerID = 1L;
    [NonSerialized]
    public GameObject m_placementGhost;
    [NonSerialized]
    public PlacementStatus m_placementStatus = PlacementStatus.Invalid;
    [NonSerialized]
    public Piece m_selectedPiece;
    [NonSerialized]
    public List<Food> m_foods = new List<Food>();
    [NonSerialized]
    public float m_foodUpdateTimer;

    /// <summary>How far ahead of the player the ghost stands.</summary>
    public float m_placeDistance = 4f;

    public override bool IsPlayer() => true;

    public long GetPlayerID() => m_playerID;

    public static bool IsPlacementGhost(GameObject go) => m_localPlayer != null && m_localPlayer.m_placementGhost == go && go != null;

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, object icon = null)
    {
        MessageHud.instance?.ShowMessage(type, msg);
    }

    private void Update()
    {
        float dt = Time.deltaTime;
        UpdateFood(dt, false);
        m_seman.Update(dt);
        if (this == m_localPlayer)
        {
            UpdatePlacementGhost(false);
        }
    }

    /// <summary>Picks a piece from the build table; its ghost follows the player from the next frame.</summary>
    public void SetSelectedPiece(Piece piece)
    {
        if (m_placementGhost != null)
        {
            UnityEngine.Object.Destroy(m_placementGhost);
            m_placementGhost = null;
        }

        m_selectedPiece = piece;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePlacementGhost(bool flashGuardStone)
    {
        if (m_selectedPiece == null)
        {
            return;
        }

        if (m_placementGhost == null)
        {
            ZNetView.m_forceDisableInit = true;
            m_placementGhost = UnityEngine.Object.Instantiate(m_selectedPiece.gameObject);
            ZNetView.m_forceDisableInit = false;
            m_placementGhost.name = m_selectedPiece.gameObject.name;
        }

        // The ghost stands a fixed m_placeDistance ahead at the player's height, and only private
        // areas are checked. Valheim places it where the player's aim meets the ground and weighs
        // many more placement rules.
        m_placementGhost.transform.position = transform.position + transform.forward * m_placeDistance;
        m_placementGhost.transform.rotation = transform.rotation;
        m_placementStatus = PrivateArea.CheckAccess(m_placementGhost.transform.position, 0f, flashGuardStone)
            ? PlacementStatus.Valid
            : PlacementStatus.PrivateZone;
        SetPlacementGhostValid(m_placementStatus == PlacementStatus.Valid);
    }

    /// <summary>An invalid ghost is drawn red.</summary>
    public void SetPlacementGhostValid(bool valid)
    {
        if (valid)
        {
            MaterialMan.instance.ResetValue(m_placementGhost, ShaderProps._Color);
        }
        else
        {
            MaterialMan.instance.SetValue(m_placementGhost, ShaderProps._Color, Color.red);
        }
    }

    /// <summary>A click: places the selected piece where the ghost stands when its status is valid.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryPlacePiece(Piece piece)
    {
        if (piece == null || m_placementGhost == null)
        {
            return false;
        }

        if (m_placementStatus != PlacementStatus.Valid)
        {
            if (m_placementStatus == PlacementStatus.PrivateZone)
            {
                Message(MessageHud.MessageType.Center, "$msg_privatezone");
            }

            return false;
        }

        // The piece is placed with no resource cost; Valheim takes the piece's build resources
        // from the player's inventory.
        UnityEngine.Object.Instantiate(piece.gameObject, m_placementGhost.transform.position, m_placementGhost.transform.rotation);
        return true;
    }

    /// <summary>Each second of food time (at the game's food rate) comes off every food; eaten-up food goes.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateFood(float dt, bool forceUpdate)
    {
        m_foodUpdateTimer += dt * Game.m_foodRate;
        if (m_foodUpdateTimer < 1f && !forceUpdate)
        {
            return;
        }

        m_foodUpdateTimer = Math.Max(0f, m_foodUpdateTimer - 1f);
        foreach (Food food in m_foods.ToArray())
        {
            food.m_time -= 1f;
            if (food.m_time <= 0f)
            {
                m_foods.Remove(food);
            }
        }
    }
}
