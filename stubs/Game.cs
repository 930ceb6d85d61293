/*
 * Stand-in for the game's own types, which can't be had here: only the members that the plug-in
 * calls, plus the little that the host's flow needs to wake and open a chest. There is no network,
 * so a ZDO is a local key/value store with an owner, and an RPC is a plain call.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// The methods that the plug-in patches are never inlined, so that Harmony's patches always run.
/// </summary>
public class Container : MonoBehaviour
{
    public int m_width = 3;
    public int m_height = 2;
    /// <summary>
    /// While set, every open is denied.
    /// </summary>
    public bool m_inUse;
    public List<ItemDrop.ItemData> m_defaultItems = new List<ItemDrop.ItemData>();

    private ZNetView m_nview;
    private Inventory m_inventory;

    public Inventory GetInventory()
    {
        return m_inventory;
    }

    /// <summary>
    /// A chest whose ZDO has no default items yet gets them, on every client, and the ZDO records
    /// that they were added.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_inventory = new Inventory(gameObject.name, null, m_width, m_height);
        var zdo = m_nview ? m_nview.GetZDO() : null;
        if (zdo != null && !zdo.GetBool(ZDOVars.s_addedDefaultItems, false)) {
            AddDefaultItems();
            zdo.Set(ZDOVars.s_addedDefaultItems, true);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void AddDefaultItems()
    {
        foreach (var item in m_defaultItems)
            m_inventory.AddItem(item.Clone());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Save()
    {
        m_nview.GetZDO().Set("items", Contents());
    }

    /// <summary>
    /// Answers the peer that asked: the open is granted unless the chest is in use.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_RequestOpen(long uid)
    {
        RPC_OpenResponse(uid, !m_inUse);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_OpenResponse(long uid, bool granted)
    {
        if (granted)
            Console.WriteLine(gameObject.name + " opened: " + Contents() + " weight=" + m_inventory.GetTotalWeight());
        else
            Console.WriteLine(gameObject.name + " is in use");
    }

    private string Contents()
    {
        string contents = "";
        foreach (var item in m_inventory.GetAllItems())
            contents += item.m_shared.m_name + "x" + item.m_stack + (item.m_customData.Count > 0 ? "(custom)" : "") + ";";
        return contents;
    }
}

public class ZNetView : MonoBehaviour
{
    /// <summary>
    /// The peer id of this client.
    /// </summary>
    public static long s_localPeer = 1;
    public ZDO m_zdo;

    public ZDO GetZDO()
    {
        return m_zdo;
    }

    public bool IsOwner()
    {
        return m_zdo != null && m_zdo.m_owner == s_localPeer;
    }
}

public class ZDO
{
    private static long lastUid;
    private readonly Dictionary<string, object> values = new Dictionary<string, object>();

    public readonly long m_uid = ++lastUid;
    public int m_prefab;
    public long m_owner;

    public ZDO(string prefab, long owner)
    {
        m_prefab = StableHash(prefab);
        m_owner = owner;
    }

    /// <summary>
    /// A hash of the name that is the same in every run.
    /// </summary>
    public static int StableHash(string text)
    {
        int hash = 17;
        foreach (char c in text)
            hash = unchecked(hash * 31 + c);
        return hash;
    }

    public int GetPrefab()
    {
        return m_prefab;
    }

    public bool GetBool(string name, bool defaultValue)
    {
        object value;
        return values.TryGetValue(name, out value) ? (bool)value : defaultValue;
    }

    public void Set(string name, object value)
    {
        values[name] = value;
    }
}

public static class ZDOVars
{
    public static readonly string s_addedDefaultItems = "addedDefaultItems";
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();

    private void Awake()
    {
        instance = this;
    }

    public GameObject GetPrefab(int hash)
    {
        return m_prefabs.Find(prefab => ZDO.StableHash(prefab.name) == hash);
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    /// <summary>
    /// Item prefabs, each with an ItemDrop.
    /// </summary>
    public List<GameObject> m_items = new List<GameObject>();

    private void Awake()
    {
        instance = this;
    }

    public GameObject GetItemPrefab(string name)
    {
        return m_items.Find(item => item.name == name);
    }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public GameObject m_dropPrefab;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();

        /// <summary>
        /// The copy shares the item's SharedData and has its own custom data.
        /// </summary>
        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }
    }

    public class SharedData
    {
        public string m_name = "";
        public int m_maxStackSize = 1;
        public float m_weight = 1f;
    }
}

/// <summary>
/// A grid of width x height slots, each holding one stack.
/// </summary>
public class Inventory
{
    private readonly int m_width;
    private readonly int m_height;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private float m_totalWeight;

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_width = w;
        m_height = h;
    }

    public List<ItemDrop.ItemData> GetAllItems()
    {
        return m_inventory;
    }

    public int GetWidth()
    {
        return m_width;
    }

    public int GetHeight()
    {
        return m_height;
    }

    public float GetTotalWeight()
    {
        return m_totalWeight;
    }

    /// <summary>
    /// Fills the stacks of the same item, where neither carries custom data, up to the max stack
    /// size, then free slots. Nothing changes when the whole amount does not fit.
    /// </summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        int max = Math.Max(1, item.m_shared.m_maxStackSize);
        var stacks = m_inventory.FindAll(other => other.m_shared.m_name == item.m_shared.m_name &&
            other.m_customData.Count == 0 && item.m_customData.Count == 0 && other.m_stack < max);
        int room = 0;
        foreach (var stack in stacks)
            room += max - stack.m_stack;
        int rest = Math.Max(0, item.m_stack - room);
        if (m_inventory.Count + (rest + max - 1) / max > m_width * m_height)
            return false;

        int left = item.m_stack;
        foreach (var stack in stacks) {
            int add = Math.Min(left, max - stack.m_stack);
            stack.m_stack += add;
            left -= add;
        }
        while (left > 0) {
            var stack = item.Clone();
            stack.m_stack = Math.Min(max, left);
            m_inventory.Add(stack);
            left -= stack.m_stack;
        }
        UpdateTotalWeight();
        return true;
    }

    public bool AddItem(GameObject prefab, int amount)
    {
        var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = amount;
        return AddItem(item);
    }

    private void UpdateTotalWeight()
    {
        m_totalWeight = 0f;
        foreach (var item in m_inventory)
            m_totalWeight += item.m_stack * item.m_shared.m_weight;
    }
}

public class Piece : MonoBehaviour
{
    /// <summary>
    /// The id of the player who built the piece, or 0 for a piece the world generated.
    /// </summary>
    public long m_creator;

    public long GetCreator()
    {
        return m_creator;
    }

    public bool IsPlacedByPlayer()
    {
        return m_creator != 0;
    }
}

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;

    private void Awake()
    {
        m_localPlayer = this;
    }

    /// <summary>
    /// There is no HUD here: the message goes to the console.
    /// </summary>
    public void Message(MessageHud.MessageType type, string msg)
    {
        Console.WriteLine("Message (" + type + "): " + msg);
    }
}

public class MessageHud
{
    public enum MessageType { Center }
}

public class WorldGenerator
{
    public static WorldGenerator instance;
    /// <summary>
    /// The biome of each spot, keyed by its x and z; any other spot has none.
    /// </summary>
    public Dictionary<(float, float), Heightmap.Biome> m_biomes = new Dictionary<(float, float), Heightmap.Biome>();

    public Heightmap.Biome GetBiome(float x, float z)
    {
        return m_biomes.GetValueOrDefault((x, z));
    }
}

public class Heightmap
{
    public enum Biome { None, Meadows, BlackForest, Swamp, Mountain, Plains, Mistlands, AshLands, DeepNorth, Ocean }
}

public static class Utils
{
    public static string GetPrefabName(GameObject gameObject)
    {
        string name = gameObject.name;
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return clone < 0 ? name : name.Substring(0, clone);
    }
}
