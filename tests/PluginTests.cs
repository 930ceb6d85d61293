/*
 * Loads the plug-in as the host does and spawns and opens chests through the stand-ins, so every
 * patch runs through Harmony. Harmony patches are process-wide, so the tests run one at a time.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using SolreTec.WorthwhileTreasures;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// A new instance is built for each test, while ZNetView.s_localPeer, the world singletons, the
/// Random seed and Harmony patches are static and carry over from one test to the next.
/// </summary>
public sealed class PluginTests : IDisposable
{
    /// <summary>
    /// The path is relative to the working directory and matches the one that BaseUnityPlugin
    /// builds from the plug-in's GUID, so Load and the first test control what the plug-in binds.
    /// </summary>
    private static readonly string ConfigPath = Path.Combine("BepInEx", "config", Plugin.Guid + ".cfg");
    private readonly TextWriter console = Console.Out;
    /// <summary>
    /// Collects every console line of this test; Count searches it, so counts start at zero in each
    /// test.
    /// </summary>
    private readonly StringWriter output = new StringWriter();
    private GameObject loader;

    public PluginTests()
    {
        Console.SetOut(output);
        // The jackpot test switches the local peer to 2, so each test resets it here.
        ZNetView.s_localPeer = 1;
    }

    public void Dispose()
    {
        // Destroying the loader sends OnDestroy to the plug-in component, if it defines one. The
        // unload test expects no Harmony patches under Plugin.Guid to remain after this, so the
        // next test starts unpatched. When no test loaded the plug-in, loader is null and Destroy
        // returns at once.
        UnityEngine.Object.Destroy(loader);
        Console.SetOut(console);
    }

    private void Load(bool verbose)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
        // The file is written before the plug-in is added, so Bind finds this entry and does not
        // append the default. bool prints as "True" or "False", which Convert.ChangeType parses
        // back.
        File.WriteAllText(ConfigPath, "[Diagnostics]\nVerboseLogging = " + verbose + "\n");
        loader = new GameObject("BepInEx_Manager");
        // The loader is active, so the plug-in wakes inside AddComponent, before any chest is
        // spawned.
        loader.AddComponent<Plugin>();
    }

    /// <summary>
    /// Builds the world for the line and wakes its chest, as the game spawns one.
    /// </summary>
    private static Container Spawn(string line)
    {
        // The ObjectDB, ZNetScene and Player components wake at once and replace the static
        // instances, and WorldGenerator.instance is replaced, so each spawn starts from a new
        // world.
        Host.CreateWorld(new[] { line });
        // Place leaves the chest inactive, so Container.Awake runs only when Wake activates it.
        return Wake(Host.Place(line, 0), null);
    }

    /// <summary>
    /// Wakes the chest, on the ZDO of an earlier chest when one is given, with its defaults not yet
    /// added, as when another client loads it.
    /// </summary>
    private static Container Wake(GameObject chest, Container earlier)
    {
        if (earlier != null) {
            var zdo = earlier.GetComponent<ZNetView>().GetZDO();
            // Clearing the flag makes Container.Awake add the defaults again, while every other
            // value stored on the shared ZDO by the first wake is still there.
            zdo.Set(ZDOVars.s_addedDefaultItems, false);
            chest.GetComponent<ZNetView>().m_zdo = zdo;
        }
        // Wakes each component that is not yet awake, in the order they were added, so ZNetView
        // and Piece are set up before Container.Awake.
        chest.SetActive(true);
        return chest.GetComponent<Container>();
    }

    private static string Items(Container chest)
    {
        return string.Join(";", chest.GetInventory().GetAllItems().Select(item => item.m_shared.m_name + "x" + item.m_stack));
    }

    private static int PlainCoins(Container chest)
    {
        // Stacks with custom data, such as the marked one in the tier test, never merge in
        // AddItem, so they are left out.
        return chest.GetInventory().GetAllItems()
            .Where(item => item.m_shared.m_name == "$item_coins" && item.m_customData.Count == 0)
            .Sum(item => item.m_stack);
    }

    private int Count(string text)
    {
        // The text is escaped so that characters such as "(" match literally.
        return Regex.Matches(output.ToString(), Regex.Escape(text)).Count;
    }

    [Fact]
    public void AwakeWritesTheConfigEntryAndPatchesTheContainer()
    {
        // With no file, Bind appends the default, which Convert.ToString writes as "False".
        if (File.Exists(ConfigPath))
            File.Delete(ConfigPath);
        loader = new GameObject("BepInEx_Manager");
        loader.AddComponent<Plugin>();

        Assert.Contains("VerboseLogging = False", File.ReadAllText(ConfigPath));
        var patches = Harmony.GetPatchInfo(AccessTools.Method(typeof(Container), "AddDefaultItems"));
        Assert.Contains(Plugin.Guid, patches.Owners);
    }

    [Fact]
    public void TreasureChestGetsItsTierCoinsInFullStacksAndOneBonus()
    {
        Load(false);
        string line = "TreasureChest_forestcrypt Meadows 4x2 Feathers:3 Coins:20";
        Host.CreateWorld(new[] { line });
        // SharedData is shared by Clone, so this max of 10 also applies to the Coins default that
        // Place clones afterwards.
        ObjectDB.instance.GetItemPrefab("Coins").GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize = 10;
        var chest = Host.Place(line, 0);
        var marked = chest.GetComponent<Container>().m_defaultItems[1].Clone();
        marked.m_stack = 5;
        marked.m_customData["mark"] = "kept";
        // Its custom data keeps this stack of 5 apart from the plain coins.
        chest.GetComponent<Container>().m_defaultItems.Add(marked);

        UnityEngine.Random.InitState(1);
        var container = Wake(chest, null);

        // Replays on the same seed the two draws that the test expects the wake to make: a
        // Range(0, 100) result of at least 2, then a Range(0, 201) roll for tier 1 without a
        // jackpot.
        UnityEngine.Random.InitState(1);
        Assert.True(UnityEngine.Random.Range(0, 100) >= 2);
        int coins = RewardPolicy.Coins(1, false, UnityEngine.Random.Range(0, 201));
        var items = container.GetInventory().GetAllItems();
        Assert.Equal(coins, PlainCoins(container));
        Assert.All(items.Where(item => item.m_shared.m_name == "$item_coins"), item => Assert.True(item.m_stack <= 10));
        // Ceiling division: for example 57 coins give (57 + 9) / 10 = 6 stacks of at most 10.
        Assert.Equal((coins + 9) / 10, items.Count(item => item.m_shared.m_name == "$item_coins" && item.m_customData.Count == 0));
        Assert.Contains(items, item => item.m_customData.ContainsKey("mark") && item.m_stack == 5);
        Assert.Contains(items, item => item.m_shared.m_name == "$item_feathers" && item.m_stack == 3);
        Assert.Single(items, item => item.m_shared.m_name == "$item_amber" || item.m_shared.m_name == "$item_amberpearl" ||
            item.m_shared.m_name == "$item_silvernecklace");
    }

    [Fact]
    public void JackpotIsCelebratedOnceOnTheFirstGrantedOpenByItsOwner()
    {
        Load(false);
        UnityEngine.Random.InitState(35);
        var chest = Spawn("TreasureChest_sunkencrypt Swamp 4x2 Guck:2");
        Assert.Equal(RewardPolicy.Coins(2, true, 0), PlainCoins(chest));

        chest.m_inUse = true;
        // A denied open and, below, an open by peer 2 while the ZDO owner stays 1 are expected to
        // celebrate nothing.
        Host.Open(chest.gameObject);
        chest.m_inUse = false;
        ZNetView.s_localPeer = 2;
        Host.Open(chest.gameObject);
        Assert.Equal(0, Count("Treasure jackpot!"));

        ZNetView.s_localPeer = 1;
        Host.Open(chest.gameObject);
        // Two granted opens by the owner give one message and one chime.
        Host.Open(chest.gameObject);
        Assert.Equal(1, Count("Treasure jackpot!"));
        Assert.Equal(1, Count("AudioSource plays 'Worthwhile Treasures chime'"));
    }

    [Fact]
    public void VerboseLoggingAuditsTreasureChestsOnly()
    {
        Load(true);
        Spawn("piece_chest_wood Meadows 5x2 Wood:10");
        Assert.Equal(0, Count("CHEST AUDIT"));

        Spawn("TreasureChest_forestcrypt Meadows 4x2 Feathers:3");
        Assert.Equal(1, Count("CHEST AUDIT stage=defaults-before"));
        Assert.Equal(1, Count("CHEST AUDIT stage=reward-saved"));
        Assert.Equal(1, Count("CHEST AUDIT stage=awake-complete"));
    }

    [Fact]
    public void UnloadedPluginLeavesDefaultLoot()
    {
        Load(false);
        // With no frame loop, the unload takes effect before the next line.
        UnityEngine.Object.Destroy(loader);

        Assert.False(Harmony.HasAnyPatches(Plugin.Guid));
        Assert.Equal("$item_feathersx3", Items(Spawn("TreasureChest_forestcrypt Meadows 4x2 Feathers:3")));
    }

    [Fact]
    public void CoinsFollowTheTierRangeAndJackpotAndRejectOutOfRange()
    {
        // Worked range for tier 4: roll 0 gives 100, roll 100 gives 150 and roll 200 gives 200.
        // Tiers outside 1..7 and rolls outside 0..200 throw.
        Assert.Equal(100, RewardPolicy.Coins(4, false, 0));
        Assert.Equal(150, RewardPolicy.Coins(4, false, 100));
        Assert.Equal(200, RewardPolicy.Coins(4, false, 200));
        Assert.Equal(1500, RewardPolicy.Coins(7, true, 200));
        Assert.Throws<ArgumentOutOfRangeException>(() => RewardPolicy.Coins(0, false, 0));
        Assert.Throws<ArgumentOutOfRangeException>(() => RewardPolicy.Coins(8, true, 0));
        Assert.Throws<ArgumentOutOfRangeException>(() => RewardPolicy.Coins(1, false, -1));
        Assert.Throws<ArgumentOutOfRangeException>(() => RewardPolicy.Coins(1, false, 201));
    }

    [Fact]
    public void TierTakesTheHighestKeywordThenTheClampedBiome()
    {
        // Expected: the highest keyword wins (deepnorth over swamp), case and suffixes do not
        // matter, a name that does not start with TreasureChest gives 0, and an unknown keyword
        // falls back to the biome clamped to 1..7 (9 gives 7, 0 gives 1).
        Assert.Equal(7, ChestPolicy.Tier("TreasureChest_swamp_deepnorth", 1));
        Assert.Equal(3, ChestPolicy.Tier("treasurechest_mountain(Clone) (1)", 1));
        Assert.Equal(0, ChestPolicy.Tier("Chest_TreasureChest_swamp", 2));
        Assert.Equal(7, ChestPolicy.Tier("TreasureChest_fjord", 9));
        Assert.Equal(1, ChestPolicy.Tier("TreasureChest_fjord", 0));
        Assert.Equal(3, ChestPolicy.Tier("TreasureChest_fjord", 3));
    }

    [Fact]
    public void NormalizeStripsCloneAndNumberSuffixesOnly()
    {
        Assert.Equal("TreasureChest_swamp", ChestPolicy.Normalize(" TreasureChest_swamp(Clone) (1) "));
        Assert.Equal("TreasureChest_swamp (x)", ChestPolicy.Normalize("TreasureChest_swamp (x)(Clone)"));
        Assert.Equal("", ChestPolicy.Normalize(null));
    }

    [Fact]
    public void IdentityPrefersThePrefabNameAndFallsBackToTheSceneNameAndBiome()
    {
        Host.CreateWorld(new[] { "TreasureChest_fjord Mistlands 4x2" });
        var chest = Host.Place("TreasureChest_fjord Mistlands 4x2", 0);
        var view = chest.GetComponent<ZNetView>();
        // The ZDO still hashes "TreasureChest_fjord", so while the scene registry is present the
        // prefab name is used and gives 5. With the registry cleared, the renamed scene name is
        // used and gives 2.
        chest.name = "TreasureChest_swamp(Clone)";
        Assert.Equal(5, ChestIdentity.Tier(chest.GetComponent<Container>(), view));

        ZNetScene.instance = null;
        Assert.Equal(2, ChestIdentity.Tier(chest.GetComponent<Container>(), view));
    }

    [Theory]
    [InlineData("TreasureChest_swamp Swamp 4x2 Guck:2 remote", "network-or-owner", "$item_guckx2")]
    [InlineData("TreasureChest_forestcrypt BlackForest 4x2 Feathers:3 placed", "player-created", "$item_feathersx3")]
    [InlineData("Chest_TreasureChest Meadows 5x2 Wood:10", "name-not-allowed", "$item_woodx10")]
    [InlineData("TreasureChest_trollcave BlackForest 1x1 Feathers:3", "reward-capacity-or-prefab", "$item_feathersx3")]
    public void SkippedChestKeepsItsLoot(string line, string reason, string loot)
    {
        // Each row expects its default loot to stay unchanged and the skip reason to be logged
        // once. A 1x1 grid is already filled by Feathers:3, so no reward fits.
        Load(true);
        var chest = Spawn(line);

        Assert.Equal(loot, Items(chest));
        Assert.Equal(1, Count("reason=" + reason));
    }

    [Fact]
    public void OnlyARewardOrAFailedFitMarksTheChestApplied()
    {
        Load(true);
        var small = Spawn("TreasureChest_trollcave BlackForest 1x1 Feathers:3");
        // A second wake on the same ZDO, now with a 4x2 grid, is still skipped, because the failed
        // fit marked the chest.
        var again = Wake(Host.Place("TreasureChest_trollcave BlackForest 4x2 Feathers:3", 0), small);
        Assert.Equal(1, Count("reason=already-applied"));
        Assert.Equal("$item_feathersx3", Items(again));

        string line = "TreasureChest_meadows Meadows 4x2 Feathers:3";
        Host.CreateWorld(new[] { line });
        var coins = ObjectDB.instance.GetItemPrefab("Coins");
        // Without the Coins prefab, the skip must not mark the ZDO: once the prefab is restored, a
        // wake on the same ZDO adds coins.
        ObjectDB.instance.m_items.Remove(coins);
        var missing = Wake(Host.Place(line, 0), null);
        Assert.Equal(1, Count("reason=missing-coins-prefab"));
        Assert.Equal("$item_feathersx3", Items(missing));

        ObjectDB.instance.m_items.Add(coins);
        Assert.True(PlainCoins(Wake(Host.Place(line, 0), missing)) > 0);
    }
}
