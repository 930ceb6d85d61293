/*
 * Plays the host's part with the stand-ins from stubs/: loads the plug-in as BepInEx does, sets up
 * the world that it reads, spawns each chest of the input file and opens it twice, then unloads
 * the plug-in. Usage: dotnet run --project example -- example/chests.txt [seed]
 */
using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using SolreTec.WorthwhileTreasures;
using UnityEngine;

string[] lines = File.ReadAllLines(args[0]).Where(line => line.Trim().Length > 0 && !line.StartsWith("#")).ToArray();
if (args.Length > 1)
    UnityEngine.Random.InitState(int.Parse(args[1]));

var loader = new GameObject("BepInEx_Manager");
loader.AddComponent<Plugin>();
Host.CreateWorld(lines);
for (int i = 0; i < lines.Length; i++) {
    var chest = Host.Place(lines[i], i);
    chest.SetActive(true);
    Host.Open(chest);
    Host.Open(chest);
}

UnityEngine.Object.Destroy(loader);
Console.WriteLine("Harmony patches left for " + Plugin.Guid + ": " + Harmony.HasAnyPatches(Plugin.Guid));

/// <summary>
/// The world that the plug-in reads, and the chests of the input file. A line holds the chest's
/// prefab name, its biome, its size and its default loot, such as
/// "TreasureChest_forestcrypt Meadows 4x2 Feathers:3 Coins:20", then any of the words "placed" (built by
/// a player), "remote" (owned by another peer) and "inuse" (every open is denied).
/// </summary>
public static class Host
{
    /// <summary>
    /// Registers the reward items and every item and chest prefab that the lines name, a world
    /// generator and the local player.
    /// </summary>
    public static void CreateWorld(string[] lines)
    {
        var world = new GameObject("World");
        var db = world.AddComponent<ObjectDB>();
        var items = lines.SelectMany(line => line.Split(' ').Where(word => word.Contains(':')))
            .Select(word => word.Split(':')[0]);
        foreach (string name in new[] { "Coins", "Amber", "AmberPearl", "SilverNecklace" }.Concat(items).Distinct()) {
            var prefab = new GameObject(name);
            var data = prefab.AddComponent<ItemDrop>().m_itemData;
            data.m_shared.m_name = name == "Coins" ? "$item_coins" : "$item_" + name.ToLowerInvariant();
            data.m_shared.m_maxStackSize = name == "Coins" ? 999 : 20;
            data.m_dropPrefab = prefab;
            db.m_items.Add(prefab);
        }

        var scene = world.AddComponent<ZNetScene>();
        foreach (string line in lines)
            scene.m_prefabs.Add(new GameObject(line.Split(' ')[0]));
        WorldGenerator.instance = new WorldGenerator();
        world.AddComponent<Player>();
    }

    /// <summary>
    /// Returns the chest of the line, not yet active, at x = 10 * index.
    /// </summary>
    public static GameObject Place(string line, int index)
    {
        string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var chest = new GameObject(words[0] + "(Clone)");
        chest.SetActive(false);
        chest.transform.position = new Vector3(index * 10f, 0f, 0f);
        WorldGenerator.instance.m_biomes[(index * 10f, 0f)] = Enum.Parse<Heightmap.Biome>(words[1]);
        chest.AddComponent<ZNetView>().m_zdo = new ZDO(words[0], words.Contains("remote") ? 2 : ZNetView.s_localPeer);
        chest.AddComponent<Piece>().m_creator = words.Contains("placed") ? 1 : 0;
        var container = chest.AddComponent<Container>();
        string[] size = words[2].Split('x');
        container.m_width = int.Parse(size[0]);
        container.m_height = int.Parse(size[1]);
        container.m_inUse = words.Contains("inuse");
        foreach (string word in words.Where(word => word.Contains(':'))) {
            string[] pair = word.Split(':');
            var item = ObjectDB.instance.GetItemPrefab(pair[0]).GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_stack = int.Parse(pair[1]);
            container.m_defaultItems.Add(item);
        }
        return chest;
    }

    /// <summary>
    /// The local player asks to open the chest.
    /// </summary>
    public static void Open(GameObject chest)
    {
        chest.GetComponent<Container>().RPC_RequestOpen(ZNetView.s_localPeer);
    }
}
