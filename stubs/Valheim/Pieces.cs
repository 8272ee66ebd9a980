// Stand-in for Valheim's build pieces: Piece, crafting stations and extensions, the shield generator, switch, ward, effect areas, effects and highlighting.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public sealed class Piece : MonoBehaviour
{
    public enum PieceCategory
    {
        Misc,
        Crafting,
        BuildingWorkbench,
        BuildingStonecutter,
        Furniture
    }

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public bool m_recover = true;
    }

    public string m_name = "";
    public string m_description = "";
    public PieceCategory m_category;
    public Requirement[] m_resources = Array.Empty<Requirement>();
}

public sealed class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public sealed class WearNTear : MonoBehaviour
{
    /// <summary>Tints the piece while the player looks at it.</summary>
    public void Highlight()
    {
        MaterialMan.instance.SetValue(gameObject, ShaderProps._Color, new Color(0.6f, 0.8f, 1f));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetHighlight()
    {
        MaterialMan.instance.ResetValue(gameObject, ShaderProps._Color);
    }

    /// <summary>The piece is broken down: its object and ZDO go.</summary>
    public void Remove()
    {
        ZNetScene.instance.Destroy(gameObject);
    }
}

public sealed class CraftingStation : MonoBehaviour
{
    public static readonly List<CraftingStation> m_allStations = new List<CraftingStation>();

    public string m_name = "";
    public float m_rangeBuild = 10f;
    public float m_extraRangePerLevel = 4f;

    private void Awake()
    {
        ZNetView view = GetComponent<ZNetView>();
        if (view != null && view.IsValid())
        {
            m_allStations.Add(this);
        }
    }

    private void OnDestroy()
    {
        m_allStations.Remove(this);
    }

    /// <summary>1 plus the number of kinds of extension built within their reach.</summary>
    public int GetLevel()
    {
        var kinds = new HashSet<string>();
        foreach (StationExtension extension in StationExtension.m_allExtensions)
        {
            if (extension.m_craftingStation != null && extension.m_craftingStation.m_name == m_name &&
                Vector3.Distance(extension.transform.position, transform.position) < extension.m_maxStationDistance)
            {
                kinds.Add(Utils.GetPrefabName(extension.gameObject));
            }
        }

        return 1 + kinds.Count;
    }

    public float GetStationBuildRange() => m_rangeBuild + m_extraRangePerLevel * (GetLevel() - 1);

    /// <summary>The first station of that name whose build range holds the point.</summary>
    public static CraftingStation HaveBuildStationInRange(string name, Vector3 point)
    {
        foreach (CraftingStation station in m_allStations)
        {
            if (station.m_name == name && Utils.DistanceXZ(station.transform.position, point) < station.GetStationBuildRange())
            {
                return station;
            }
        }

        return null;
    }
}

public sealed class StationExtension : MonoBehaviour
{
    public static readonly List<StationExtension> m_allExtensions = new List<StationExtension>();

    public CraftingStation m_craftingStation;
    public float m_maxStationDistance = 5f;

    private void Awake()
    {
        ZNetView view = GetComponent<ZNetView>();
        if (view != null && view.IsValid())
        {
            m_allExtensions.Add(this);
        }
    }

    private void OnDestroy()
    {
        m_allExtensions.Remove(this);
    }
}

[Serializable]
public class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public bool m_attach;
    }

    public EffectData[] m_effectPrefabs = Array.Empty<EffectData>();

    /// <summary>An instance of each enabled effect at the point, under the parent when it attaches.</summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
    {
        var created = new List<GameObject>();
        foreach (EffectData effect in m_effectPrefabs)
        {
            if (effect.m_enabled && effect.m_prefab != null)
            {
                // scale and variant are ignored here; the game uses them to size the instances and
                // to pick effects by variant.
                GameObject instance = UnityEngine.Object.Instantiate(effect.m_prefab, basePos, baseRot);
                if (effect.m_attach && baseParent != null)
                {
                    instance.transform.SetParent(baseParent, true);
                }

                created.Add(instance);
            }
        }

        return created.ToArray();
    }
}

/// <summary>A sound: its audio source plays at the base volume times the modifier.</summary>
public sealed class ZSFX : MonoBehaviour
{
    public float m_baseVolume = 1f;

    private float _volumeModifier = 1f;

    private void Awake()
    {
        SetVolumeModifier(_volumeModifier);
    }

    public float GetVolumeModifier() => _volumeModifier;

    public void SetVolumeModifier(float v)
    {
        _volumeModifier = v;
        AudioSource source = GetComponent<AudioSource>();
        if (source != null)
        {
            source.volume = m_baseVolume * v;
        }
    }
}

public static class ShaderProps
{
    public static readonly int _Color = Shader.PropertyToID("_Color");
    public static readonly int _EmissionColor = Shader.PropertyToID("_EmissionColor");
}

/// <summary>Per-object material property blocks, applied to the renderers under the object.</summary>
public sealed class MaterialMan : MonoBehaviour
{
    public sealed class PropertyContainer
    {
        public readonly Dictionary<int, Color> m_shaderProperties = new Dictionary<int, Color>();
        public List<Renderer> m_assignedRenderers = new List<Renderer>();
        public readonly MaterialPropertyBlock m_propertyBlock = new MaterialPropertyBlock();

        public PropertyContainer(GameObject go)
        {
            RefreshRenderers(go);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RefreshRenderers(GameObject go)
        {
            m_assignedRenderers = new List<Renderer>(go.GetComponentsInChildren<Renderer>(true));
        }

        public void UpdateBlock()
        {
            m_propertyBlock.Clear();
            foreach (KeyValuePair<int, Color> property in m_shaderProperties)
            {
                m_propertyBlock.SetColor(property.Key, property.Value);
            }

            foreach (Renderer renderer in m_assignedRenderers)
            {
                if (renderer != null)
                {
                    renderer.SetPropertyBlock(m_shaderProperties.Count > 0 ? m_propertyBlock : null);
                }
            }
        }
    }

    public static MaterialMan instance;

    public readonly Dictionary<int, PropertyContainer> m_blocks = new Dictionary<int, PropertyContainer>();

    private void Awake()
    {
        instance = this;
    }

    public void SetValue(GameObject go, int nameID, Color value)
    {
        if (!m_blocks.TryGetValue(go.GetInstanceID(), out PropertyContainer container))
        {
            container = new PropertyContainer(go);
            m_blocks[go.GetInstanceID()] = container;
        }

        container.m_shaderProperties[nameID] = value;
        container.UpdateBlock();
    }

    public void ResetValue(GameObject go, int nameID)
    {
        if (m_blocks.TryGetValue(go.GetInstanceID(), out PropertyContainer container) && container.m_shaderProperties.Remove(nameID))
        {
            container.UpdateBlock();
            if (container.m_shaderProperties.Count == 0)
            {
                m_blocks.Remove(go.GetInstanceID());
            }
        }
    }
}

/// <summary>The dome effect on the camera, drawn for every shield it is handed each frame.</summary>
public sealed class ShieldDomeImageEffect : MonoBehaviour
{
    public static readonly Dictionary<ShieldGenerator, (Vector3 Position, float Radius)> s_shields =
        new Dictionary<ShieldGenerator, (Vector3, float)>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void SetShieldData(ShieldGenerator shield, Vector3 position, float radius, float lastHitTime)
    {
        // lastHitTime is not stored here, so hits leave no trace in the dome data; the game passes
        // it on to the dome drawing.
        s_shields[shield] = (position, radius);
    }

    public static void RemoveShield(ShieldGenerator shield)
    {
        s_shields.Remove(shield);
    }
}

/// <summary>Something the player can use (E) or alternately use (Shift+E), and hover over.</summary>
public sealed class Switch : MonoBehaviour
{
    public delegate bool Callback(Switch caller, Humanoid user, ItemDrop.ItemData item);

    public delegate string TooltipCallback();

    [NonSerialized]
    public Callback m_onUse;
    [NonSerialized]
    public TooltipCallback m_onHover;
    public string m_hoverText = "";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || m_onUse == null)
        {
            return false;
        }

        return m_onUse(this, character, null);
    }

    public string GetHoverText() => m_onHover != null ? m_onHover() : Localization.instance.Localize(m_hoverText);
}

public sealed class PrivateArea : MonoBehaviour
{
    public static readonly List<PrivateArea> m_allAreas = new List<PrivateArea>();

    public float m_radius = 32f;
    public long m_creator;
    public List<long> m_permitted = new List<long>();

    private void Awake()
    {
        ZNetView view = GetComponent<ZNetView>();
        if (view != null && view.IsValid())
        {
            m_allAreas.Add(this);
        }
    }

    private void OnDestroy()
    {
        m_allAreas.Remove(this);
    }

    private bool HaveLocalAccess()
    {
        long id = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
        return id == m_creator || m_permitted.Contains(id);
    }

    /// <summary>False when the point lies in a ward the local player has no access to.</summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        // flash and wardCheck are ignored here, and every registered ward counts whether or not it
        // is switched on. In the game only enabled wards block, and flash makes the blocking ward
        // flash.
        foreach (PrivateArea area in m_allAreas)
        {
            if (Utils.DistanceXZ(area.transform.position, point) < area.m_radius + radius && !area.HaveLocalAccess())
            {
                return false;
            }
        }

        return true;
    }
}

public sealed class EffectArea : MonoBehaviour
{
    [Flags]
    public enum Type
    {
        None = 0,
        Heat = 1,
        Fire = 2,
        PlayerBase = 4,
        Burning = 8,
        Teleport = 16,
        NoMonsters = 32,
        WarmCozyArea = 64,
        PrivateProperty = 128
    }

    public static readonly List<EffectArea> s_allAreas = new List<EffectArea>();

    public Type m_type = Type.None;

    private void Awake()
    {
        s_allAreas.Add(this);
    }

    private void OnDestroy()
    {
        s_allAreas.Remove(this);
    }

    private float Radius()
    {
        SphereCollider sphere = GetComponent<SphereCollider>();
        return sphere != null ? sphere.radius * transform.lossyScale.x : 0f;
    }

    private static EffectArea Find(Vector3 p, float margin)
    {
        foreach (EffectArea area in s_allAreas)
        {
            if ((area.m_type & Type.NoMonsters) != 0 && area.gameObject.activeInHierarchy &&
                Vector3.Distance(area.transform.position, p) < area.Radius() + margin)
            {
                return area;
            }
        }

        return null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static EffectArea IsPointInsideNoMonsterArea(Vector3 p) => Find(p, 0f);

    /// <summary>Within ten metres of a no-monster area.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static EffectArea IsPointCloseToNoMonsterArea(Vector3 p) => Find(p, 10f);
}

/// <summary>A dome kept up by fuel in its ZDO; hits on the dome burn fuel.</summary>
public sealed class ShieldGenerator : MonoBehaviour
{
    public static readonly List<ShieldGenerator> s_shields = new List<ShieldGenerator>();

    public string m_name = "$piece_shieldgenerator";
    public float m_maxFuel = 10f;
    public float m_defaultFuel;
    public float m_fuelPerDamage = 0.002f;
    public List<ItemDrop> m_fuelItems = new List<ItemDrop>();
    public Switch m_addFuelSwitch;
    public GameObject m_shieldDome;
    public GameObject m_enabledObject;
    public GameObject m_disabledObject;
    public EffectList m_shieldLowLoop = new EffectList();
    public float m_shieldLowLoopFuelStart = 0.2f;
    public EffectList m_shieldHitEffects = new EffectList();
    public float m_minShieldRadius = 10f;
    public float m_maxShieldRadius = 20f;
    public bool m_enableAttack = true;

    [NonSerialized]
    public GameObject[] m_lowLoopInstances;
    [NonSerialized]
    public float m_radius;
    [NonSerialized]
    public float m_lastHitTime = float.NegativeInfinity;

    private ZNetView _nview;
    private readonly MaterialPropertyBlock _glow = new MaterialPropertyBlock();

    private void Awake()
    {
        _nview = GetComponentInParent<ZNetView>();
        if (_nview == null || !_nview.IsValid())
        {
            return;
        }

        if (m_addFuelSwitch != null)
        {
            m_addFuelSwitch.m_onUse = OnAddFuel;
            m_addFuelSwitch.m_onHover = OnHoverAddFuel;
        }

        s_shields.Add(this);
    }

    private void OnDestroy()
    {
        s_shields.Remove(this);
        ShieldDomeImageEffect.RemoveShield(this);
    }

    private void Update()
    {
        if (_nview != null && _nview.IsValid())
        {
            UpdateShield();
        }
    }

    public float GetFuel() => _nview != null && _nview.IsValid() ? _nview.GetZDO().GetFloat(ZDOVars.s_fuel, m_defaultFuel) : 0f;

    public void SetFuel(float fuel) => _nview.GetZDO().Set(ZDOVars.s_fuel, Mathf.Clamp(fuel, 0f, m_maxFuel));

    public float GetFuelRatio() => Mathf.Clamp01(GetFuel() / m_maxFuel);

    /// <summary>One fuel item from the user's inventory into the generator, while there is room.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool OnAddFuel(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        if (GetFuel() > m_maxFuel - 1f)
        {
            user.Message(MessageHud.MessageType.Center, "$msg_itsfull");
            return false;
        }

        foreach (ItemDrop fuel in m_fuelItems)
        {
            string name = fuel.m_itemData.m_shared.m_name;
            if (user.GetInventory().CountItems(name) > 0)
            {
                user.GetInventory().RemoveItem(name, 1);
                SetFuel(GetFuel() + 1f);
                user.Message(MessageHud.MessageType.Center, Localization.instance.Localize("$msg_added " + name));
                return true;
            }
        }

        user.Message(MessageHud.MessageType.Center, "$msg_donthaveany");
        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string OnHoverAddFuel()
    {
        string fuel = Mathf.CeilToInt(GetFuel()).ToString(System.Globalization.CultureInfo.InvariantCulture);
        string max = Mathf.CeilToInt(m_maxFuel).ToString(System.Globalization.CultureInfo.InvariantCulture);
        return Localization.instance.Localize(m_name + " ( " + fuel + "/" + max + " )\n[<color=yellow><b>$KEY_Use</b></color>] $piece_shieldgenerator_add");
    }

    /// <summary>Sizes the dome by fuel between the min and max radius (none when empty), lights the glow, runs the low-fuel loop, and hands the dome to the image effect.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateShield()
    {
        float ratio = GetFuelRatio();
        bool powered = GetFuel() > 0f;
        m_radius = powered ? Mathf.Lerp(m_minShieldRadius, m_maxShieldRadius, ratio) : 0f;
        if (m_shieldDome != null)
        {
            m_shieldDome.SetActive(powered);
            m_shieldDome.transform.localScale = Vector3.one * (m_radius * 2f);
        }

        m_enabledObject?.SetActive(powered);
        m_disabledObject?.SetActive(!powered);
        if (m_enabledObject != null)
        {
            // The lit part glows by the fuel, through a block of its own that replaces any other on its renderers.
            _glow.SetColor(ShaderProps._EmissionColor, new Color(ratio, ratio, ratio));
            foreach (Renderer renderer in m_enabledObject.GetComponentsInChildren<Renderer>(true))
            {
                renderer.SetPropertyBlock(_glow);
            }
        }

        Character.SetupContinuousEffect(transform, transform.position, powered && ratio < m_shieldLowLoopFuelStart, m_shieldLowLoop, ref m_lowLoopInstances);
        if (m_shieldDome != null)
        {
            ShieldDomeImageEffect.SetShieldData(this, m_shieldDome.transform.position, m_radius, m_lastHitTime);
        }
    }

    /// <summary>A projectile stopped by the dome burns fuel by its damage.</summary>
    public void OnProjectileHit(Vector3 point, float damage)
    {
        m_lastHitTime = Time.time;
        m_shieldHitEffects.Create(point, Quaternion.identity);
        SetFuel(GetFuel() - damage * m_fuelPerDamage);
    }
}
