// Stand-in for the game's vanilla data: just the prefabs, locations and events the plug-in's jobs reach.
using System;
using System.Collections.Generic;
using UnityEngine;

internal static class VanillaData
{
    private static Transform _root;
    private static HashSet<string> _leaveOut;

    public static void Build(Transform root, HashSet<string> leaveOut)
    {
        _root = root;
        _leaveOut = leaveOut;
        Shader.Create("Standard", new[] { "_Color" }, new string[0]);
        Shader.Create("Sprites/Default", new[] { "_Color" }, new string[0]);
        Shader.Create("Custom/ForceField", new[] { "_Color" }, new[] { "_RefractionIntensity" });

        ItemDrop bones = Item("BoneFragments", "$item_bonefragments", ItemDrop.ItemData.ItemType.Material);
        Item("Iron", "$item_iron", ItemDrop.ItemData.ItemType.Material);
        Item("Copper", "$item_copper", ItemDrop.ItemData.ItemType.Material);
        Item("DragonTear", "$item_dragontear", ItemDrop.ItemData.ItemType.Material);
        PieceTable table = Prefab("_HammerPieceTable", typeof(PieceTable)).GetComponent<PieceTable>();
        ItemDrop hammer = Item("Hammer", "$item_hammer", ItemDrop.ItemData.ItemType.Tool);
        hammer.m_itemData.m_shared.m_buildPieces = table;

        CraftingStation workbench = Station("piece_workbench", "$piece_workbench", table, "piece_workbench_ext1", "piece_workbench_ext2", "piece_workbench_ext3", "piece_workbench_ext4");
        Station("forge", "$piece_forge", table, "forge_ext1", "forge_ext2", "forge_ext3");
        Station("piece_stonecutter", "$piece_stonecutter", table);
        Station("piece_artisanstation", "$piece_artisanstation", table);
        Station("blackforge", "$piece_blackforge", table, "blackforge_ext1", "blackforge_ext2");
        Station("piece_magetable", "$piece_magetable", table, "piece_magetable_ext", "piece_magetable_ext2");

        GameObject ward = PiecePrefab("guard_stone", "$piece_guardstone", table);
        ward?.AddComponent<PrivateArea>();

        ShieldGeneratorPrefab(table, bones);
        TraderCamp();
        Monsters();
        Events();
    }

    private static bool Skip(string name) => _leaveOut.Contains(name);

    private static GameObject Prefab(string name, params Type[] components)
    {
        GameObject go = Child(_root.gameObject, name, components);
        ZNetScene.instance.AddPrefab(go);
        return go;
    }

    private static GameObject Child(GameObject parent, string name, params Type[] components)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        // Components are added under the inactive root, so no prefab or child of one wakes; only their copies do.
        Array.ForEach(components, type => go.AddComponent(type));
        return go;
    }

    private static ItemDrop Item(string name, string label, ItemDrop.ItemData.ItemType type)
    {
        if (Skip(name))
        {
            return null;
        }

        ItemDrop item = Prefab(name, typeof(ItemDrop)).GetComponent<ItemDrop>();
        item.m_itemData.m_shared.m_name = label;
        item.m_itemData.m_shared.m_itemType = type;
        return item;
    }

    /// <summary>A piece with a model to highlight, and the Hammer offering it.</summary>
    private static GameObject PiecePrefab(string name, string label, PieceTable table)
    {
        if (Skip(name))
        {
            return null;
        }

        GameObject go = Prefab(name, typeof(ZNetView), typeof(Piece), typeof(WearNTear));
        go.GetComponent<Piece>().m_name = label;
        GameObject model = Child(go, "model", typeof(MeshFilter), typeof(MeshRenderer));
        model.GetComponent<MeshFilter>().sharedMesh = Sphere(0.5f);
        model.GetComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
        table.m_pieces.Add(go);
        return go;
    }

    private static CraftingStation Station(string name, string label, PieceTable table, params string[] extensions)
    {
        GameObject go = PiecePrefab(name, label, table);
        if (go == null)
        {
            return null;
        }

        CraftingStation station = go.AddComponent<CraftingStation>();
        station.m_name = label;
        station.m_rangeBuild = 20f;
        go.GetComponent<Piece>().m_category = Piece.PieceCategory.Crafting;
        foreach (string extension in extensions)
        {
            GameObject ext = PiecePrefab(extension, label + "_ext", table);
            if (ext != null)
            {
                ext.AddComponent<StationExtension>().m_craftingStation = station;
            }
        }

        return station;
    }

    private static void ShieldGeneratorPrefab(PieceTable table, ItemDrop bones)
    {
        GameObject go = PiecePrefab("piece_shieldgenerator", "$piece_shieldgenerator", table);
        if (go == null)
        {
            return;
        }

        ShieldGenerator generator = go.AddComponent<ShieldGenerator>();
        go.GetComponent<Piece>().m_category = Piece.PieceCategory.Misc;
        generator.m_fuelItems.Add(bones);

        GameObject dome = Child(go, "ShieldDome", typeof(MeshFilter), typeof(MeshRenderer));
        dome.transform.localPosition = new Vector3(0f, 1f, 0f);
        dome.GetComponent<MeshFilter>().sharedMesh = Sphere(0.5f);
        dome.GetComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
        generator.m_shieldDome = dome;

        generator.m_enabledObject = Child(go, "enabled", typeof(MeshRenderer), typeof(Light), typeof(AudioSource), typeof(ParticleSystem));
        generator.m_disabledObject = Child(go, "disabled", typeof(Light));
        generator.m_disabledObject.SetActive(false);

        GameObject hum = Child(go, "sfx_shieldgenerator_powered_loop", typeof(AudioSource), typeof(ZSFX));
        hum.GetComponent<AudioSource>().volume = 1f;
        generator.m_addFuelSwitch = Child(go, "add_fuel", typeof(Switch)).GetComponent<Switch>();

        generator.m_shieldLowLoop = Effect("sfx_shieldgenerator_lowfuel_loop", true, typeof(AudioSource), typeof(ZSFX));
        generator.m_shieldHitEffects = Effect("fx_shieldgenerator_hit", false, typeof(ParticleSystem));
    }

    private static EffectList Effect(string name, bool attach, params Type[] components)
    {
        GameObject prefab = Prefab(name, components);
        return new EffectList { m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = prefab, m_attach = attach } } };
    }

    /// <summary>The trader's camp, with its force field dome and its own effect area; also a zone location.</summary>
    private static void TraderCamp()
    {
        if (Skip("Vendor_BlackForest"))
        {
            return;
        }

        GameObject camp = Prefab("Vendor_BlackForest");
        GameObject field = Child(camp, "ForceField", typeof(MeshFilter), typeof(MeshRenderer));
        field.transform.localScale = Vector3.one * 24f;
        field.GetComponent<MeshFilter>().sharedMesh = Sphere(0.5f);
        var material = new Material(Shader.Find("Custom/ForceField"));
        material.SetColor("_Color", new Color(0.8f, 0.7f, 0.3f, 0.5f));
        material.SetFloat("_RefractionIntensity", 0.02f);
        field.GetComponent<MeshRenderer>().sharedMaterial = material;
        GameObject area = Child(field, "PlayerBase", typeof(SphereCollider), typeof(EffectArea));
        area.GetComponent<EffectArea>().m_type = EffectArea.Type.PlayerBase | EffectArea.Type.NoMonsters;
        ZoneSystem.instance.m_locations.Add(new ZoneSystem.ZoneLocation
        {
            m_prefabName = camp.name,
            m_prefab = new SoftReference<GameObject>(camp)
        });
    }

    private static ItemDrop Weapon(string name, ItemDrop.ItemData.ItemType type, float damage, float range, float rangeMin, ItemDrop.ItemData.AiTarget target)
    {
        ItemDrop weapon = Item(name, "$item_" + name.ToLowerInvariant(), type);
        ItemDrop.ItemData.SharedData shared = weapon.m_itemData.m_shared;
        shared.m_damages.m_slash = damage;
        shared.m_aiAttackRange = range;
        shared.m_aiAttackRangeMin = rangeMin;
        shared.m_aiAttackMaxAngle = 15f;
        shared.m_aiTargetType = target;
        shared.m_attack = new Attack
        {
            m_attackType = type == ItemDrop.ItemData.ItemType.Bow ? Attack.AttackType.Projectile : Attack.AttackType.Horizontal,
            m_attackRange = range
        };
        return weapon;
    }

    /// <summary>The Mountains, Plains, Mistlands and Ashlands packs in full; the game has none of the Deep North ones.</summary>
    private static void Monsters()
    {
        GameObject arrow = Prefab("projectile_arrow", typeof(Projectile));
        ItemDrop sword = Weapon("GoblinSword", ItemDrop.ItemData.ItemType.OneHandedWeapon, 40f, 2.5f, 0f, ItemDrop.ItemData.AiTarget.Enemy);
        ItemDrop club = Weapon("GoblinClub", ItemDrop.ItemData.ItemType.TwoHandedWeapon, 80f, 3f, 0f, ItemDrop.ItemData.AiTarget.Enemy);
        ItemDrop bow = Weapon("GoblinBow", ItemDrop.ItemData.ItemType.Bow, 30f, 30f, 4f, ItemDrop.ItemData.AiTarget.Enemy);
        bow.m_itemData.m_shared.m_attack.m_attackProjectile = arrow;
        ItemDrop heal = Weapon("GoblinShamanHeal", ItemDrop.ItemData.ItemType.OneHandedWeapon, 0f, 10f, 0f, ItemDrop.ItemData.AiTarget.FriendHurt);
        ItemDrop bite = Weapon("WolfBite", ItemDrop.ItemData.ItemType.OneHandedWeapon, 20f, 2f, 0f, ItemDrop.ItemData.AiTarget.Enemy);
        ItemDrop slam = Weapon("GolemSlam", ItemDrop.ItemData.ItemType.TwoHandedWeapon, 120f, 4f, 0f, ItemDrop.ItemData.AiTarget.Enemy);

        Monster("Goblin", "$enemy_goblin", Character.Faction.PlainsMonsters, sword);
        Monster("GoblinArcher", "$enemy_goblinarcher", Character.Faction.PlainsMonsters, bow);
        Monster("GoblinBrute", "$enemy_goblinbrute", Character.Faction.PlainsMonsters, club);
        Monster("GoblinShaman", "$enemy_goblinshaman", Character.Faction.PlainsMonsters, heal);
        Monster("Wolf", "$enemy_wolf", Character.Faction.MountainMonsters, bite);
        Monster("Fenring", "$enemy_fenring", Character.Faction.MountainMonsters, bite);
        Monster("StoneGolem", "$enemy_stonegolem", Character.Faction.MountainMonsters, slam);
        Monster("Ulv", "$enemy_ulv", Character.Faction.MountainMonsters, bite);
        Monster("Fenring_Cultist", "$enemy_fenringcultist", Character.Faction.MountainMonsters, bite);
        Monster("Seeker", "$enemy_seeker", Character.Faction.MistlandsMonsters, bite);
        Monster("Tick", "$enemy_tick", Character.Faction.MistlandsMonsters, bite);
        Monster("SeekerBrute", "$enemy_seekerbrute", Character.Faction.MistlandsMonsters, slam);
        Monster("Charred_Melee", "$enemy_charred_melee", Character.Faction.AshlandsMonsters, sword);
        Monster("Charred_Archer", "$enemy_charred_archer", Character.Faction.AshlandsMonsters, bow);
        Monster("Charred_Mage", "$enemy_charred_mage", Character.Faction.AshlandsMonsters, bow);
        Monster("Asksvin", "$enemy_asksvin", Character.Faction.AshlandsMonsters, bite);
        Monster("Morgen_NonSleeping", "$enemy_morgen", Character.Faction.AshlandsMonsters, club);

        GameObject player = Prefab("Player", typeof(ZNetView), typeof(Player));
        player.GetComponent<Player>().m_faction = Character.Faction.Players;
        player.GetComponent<Player>().m_name = "Player";
    }

    private static void Monster(string name, string label, Character.Faction faction, params ItemDrop[] items)
    {
        if (Skip(name))
        {
            return;
        }

        // Each monster gets only a ZNetView, Humanoid and MonsterAI with name, faction and default
        // items. The game's creature prefabs also carry colliders, a rigidbody, drops and
        // animation, none of which are made here.
        GameObject go = Prefab(name, typeof(ZNetView), typeof(Humanoid), typeof(MonsterAI));
        Humanoid humanoid = go.GetComponent<Humanoid>();
        humanoid.m_name = label;
        humanoid.m_faction = faction;
        var prefabs = new List<GameObject>();
        foreach (ItemDrop item in items)
        {
            prefabs.Add(item.gameObject);
        }

        humanoid.m_defaultItems = prefabs.ToArray();
    }

    private static void Events()
    {
        RandEventSystem events = RandEventSystem.instance;
        // Each event gets only a name, biome, required keys, enabled flag and start message. The
        // game's events also hold spawn lists and a duration, which stay empty or default here.
        events.m_events.Add(new RandomEvent { m_name = "army_theelder", m_biome = Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest, m_startMessage = "The ground is shaking" });
        events.m_events.Add(new RandomEvent { m_name = "skeletons", m_biome = Heightmap.Biome.BlackForest, m_startMessage = "Skeleton surprise!" });
        events.m_events.Add(new RandomEvent { m_name = "wolves", m_biome = Heightmap.Biome.Meadows | Heightmap.Biome.Mountain, m_requiredGlobalKeys = { "defeated_bonemass" }, m_startMessage = "You are being hunted" });
        events.m_events.Add(new RandomEvent { m_name = "goblins", m_biome = Heightmap.Biome.Plains, m_enabled = false, m_startMessage = "A horde is attacking" });
    }

    /// <summary>A readable UV sphere of the given radius.</summary>
    public static Mesh Sphere(float radius)
    {
        const int rings = 8;
        const int sectors = 12;
        var vertices = new List<Vector3>();
        var normals = new List<Vector3>();
        var uv = new List<Vector2>();
        for (int ring = 0; ring <= rings; ring++)
        {
            float phi = ring / (float)rings * Mathf.PI;
            for (int sector = 0; sector <= sectors; sector++)
            {
                float theta = sector / (float)sectors * 2f * Mathf.PI;
                var normal = new Vector3(Mathf.Sin(phi) * Mathf.Cos(theta), Mathf.Cos(phi), Mathf.Sin(phi) * Mathf.Sin(theta));
                vertices.Add(normal * radius);
                normals.Add(normal);
                uv.Add(new Vector2(sector / (float)sectors, ring / (float)rings));
            }
        }

        var triangles = new List<int>();
        for (int ring = 0; ring < rings; ring++)
        {
            for (int sector = 0; sector < sectors; sector++)
            {
                int a = ring * (sectors + 1) + sector;
                int b = a + sectors + 1;
                triangles.AddRange(new[] { a, a + 1, b, a + 1, b + 1, b });
            }
        }

        var mesh = new Mesh { name = "sphere" };
        mesh.vertices = vertices.ToArray();
        mesh.normals = normals.ToArray();
        mesh.uv = uv.ToArray();
        mesh.triangles = triangles.ToArray();
        return mesh;
    }
}
