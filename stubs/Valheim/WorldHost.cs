// Stand-in for the game starting a world: the scene with its vanilla prefabs and locations, the game's systems and a local player.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public static class WorldHost
{
    private static GameObject _prefabs;

    /// <summary>
    /// Starts a world: the vanilla prefabs and locations (less those named in leaveOut), a server ZNet,
    /// ZDOMan, ZoneSystem, Localization, MessageHud, Minimap, RandEventSystem, MaterialMan, the console,
    /// and a local Player with a Hammer and bones at the world's centre.
    /// </summary>
    public static Player Start(params string[] leaveOut)
    {
        Localization.instance = new Localization();
        foreach (KeyValuePair<string, string> word in GameWords)
        {
            Localization.instance.AddWord(word.Key, word.Value);
        }

        ZDOMan.instance = new ZDOMan();
        var main = new GameObject("_GameMain", typeof(ZNet), typeof(ZNetScene), typeof(ZoneSystem), typeof(MessageHud),
            typeof(RandEventSystem), typeof(MaterialMan), typeof(Console));
        ZNet.instance.m_serverSyncedPlayerData["baseValue"] = "0";
        ZNet.instance.m_serverSyncedPlayerData["possibleEvents"] = "";

        _prefabs = new GameObject("_VanillaPrefabs");
        _prefabs.SetActive(false);
        VanillaData.Build(_prefabs.transform, new HashSet<string>(leaveOut));
        BuildMinimap();

        GameObject player = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Player"), Vector3.zero, Quaternion.identity);
        Player.m_localPlayer = player.GetComponent<Player>();
        Humanoid humanoid = Player.m_localPlayer;
        humanoid.GetInventory().AddItem(ZNetScene.instance.GetPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.Clone());
        ItemDrop.ItemData bones = ZNetScene.instance.GetPrefab("BoneFragments").GetComponent<ItemDrop>().m_itemData.Clone();
        bones.m_stack = 50;
        humanoid.GetInventory().AddItem(bones);
        return Player.m_localPlayer;
    }

    private static void BuildMinimap()
    {
        var canvas = new GameObject("Minimap", typeof(RectTransform), typeof(Minimap));
        Minimap map = canvas.GetComponent<Minimap>();
        map.m_mapImageSmall = MapImage("map_small", canvas.transform, 256f);
        map.m_mapImageLarge = MapImage("map_large", canvas.transform, 1024f);
    }

    private static RawImage MapImage(string name, Transform parent, float size)
    {
        var go = new GameObject(name, typeof(RectTransform), typeof(RawImage));
        go.transform.SetParent(parent, false);
        var rect = (RectTransform)go.transform;
        rect.sizeDelta = new Vector2(size, size);
        RawImage image = go.GetComponent<RawImage>();
        image.uvRect = new Rect(0.45f, 0.45f, 0.1f, 0.1f);
        return image;
    }

    /// <summary>Ends the world: every object and the game's systems go.</summary>
    public static void Stop()
    {
        PlayerLoop.Reset();
        Player.m_localPlayer = null;
        ZNet.instance = null;
        ZNetScene.instance = null;
        ZDOMan.instance = null;
        ZoneSystem.instance = null;
        MessageHud.instance = null;
        Minimap.instance = null;
        RandEventSystem.instance = null;
        MaterialMan.instance = null;
        Console.instance = null;
        Localization.instance = null;
        ShieldDomeImageEffect.s_shields.Clear();
        SystemInfo.graphicsDeviceType = UnityEngine.Rendering.GraphicsDeviceType.Vulkan;
    }

    /// <summary>The game's own words that the plug-in's texts and the stand-in's use.</summary>
    private static readonly Dictionary<string, string> GameWords = new Dictionary<string, string>
    {
        ["piece_workbench"] = "Workbench",
        ["piece_forge"] = "Forge",
        ["piece_stonecutter"] = "Stonecutter",
        ["piece_artisanstation"] = "Artisan table",
        ["piece_shieldgenerator"] = "Shield generator",
        ["piece_shieldgenerator_add"] = "Add bones",
        ["KEY_Use"] = "E",
        ["KEY_AltPlace"] = "Shift",
        ["msg_itsfull"] = "It's full",
        ["msg_donthaveany"] = "You don't have any",
        ["msg_added"] = "Added",
        ["msg_privatezone"] = "This area is private",
        ["item_bonefragments"] = "Bone fragments",
    };
}
