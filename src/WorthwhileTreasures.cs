/*
 * Adds a one-time reward to generated treasure chests when the game fills their default loot. A
 * postfix on AddDefaultItems works out a tier from 1 to 7 from the chest's prefab name, or from
 * its biome when the name has no keyword. On the owning client it then copies the original items,
 * a tier-scaled coin amount and one gem or necklace bonus into a staging inventory, and swaps that
 * in only if everything fits. Flags on the chest's ZDO record that the reward ran, whether it was
 * a jackpot and whether the jackpot was celebrated, so later calls skip. The other patches only
 * feed the optional audit log.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;

namespace SolreTec.WorthwhileTreasures
{
    /// <summary>
    /// Turns a live chest into a tier by combining its resolved prefab name with the biome under
    /// its position.
    /// </summary>
    internal static class ChestIdentity
    {
        internal static int Tier(Container chest, ZNetView view)
        {
            // The registered prefab's name, looked up by the ZDO's prefab hash, is preferred; the
            // scene object's own name is used only when the scene, view or ZDO is missing.
            GameObject source = ZNetScene.instance && view && view.GetZDO() != null
                ? ZNetScene.instance.GetPrefab(view.GetZDO().GetPrefab())
                : null;
            string name = source ? source.name : chest.gameObject.name;
            // Any biome not in the switch, or a missing world generator, leaves the tier at 1.
            int biomeTier = 1;
            if (WorldGenerator.instance != null) {
                var biome = WorldGenerator.instance.GetBiome(chest.transform.position.x, chest.transform.position.z);
                switch (biome) {
                    case Heightmap.Biome.Swamp: biomeTier = 2; break;
                    case Heightmap.Biome.Mountain: biomeTier = 3; break;
                    case Heightmap.Biome.Plains: biomeTier = 4; break;
                    case Heightmap.Biome.Mistlands: biomeTier = 5; break;
                    case Heightmap.Biome.AshLands: biomeTier = 6; break;
                    case Heightmap.Biome.DeepNorth: biomeTier = 7; break;
                }
            }
            // The biome tier matters only when the name starts with the treasure prefix but has
            // no known keyword.
            return ChestPolicy.Tier(name, biomeTier);
        }
    }

    internal static class ChestPolicy
    {
        /// <summary>
        /// Strips trailing "(Clone)" or "(number)" groups until none remain. Example:
        /// "TreasureChest_swamp(Clone) (1)" loses "(1)" and then "(Clone)", leaving
        /// "TreasureChest_swamp". Null or empty input gives an empty string.
        /// </summary>
        internal static string Normalize(string name)
        {
            if (string.IsNullOrEmpty(name))
                return "";

            name = name.Trim();
            while (name.EndsWith(")", StringComparison.Ordinal)) {
                int open = name.LastIndexOf('(');
                if (open < 0)
                    break;

                // Takes the text between the last '(' and the closing ')'; any other text, such as
                // "(x)", stops the loop and keeps the name as it is.
                string suffix = name.Substring(open + 1, name.Length - open - 2);
                if (suffix != "Clone" && !int.TryParse(suffix, out _))
                    break;

                name = name.Substring(0, open).TrimEnd();
            }

            return name;
        }

        /// <summary>
        /// Returns 0, meaning not eligible, unless the lowercased name starts with
        /// "treasurechest_". Keywords are checked from the highest tier down, so a name holding two
        /// keywords gets the higher tier.
        /// </summary>
        internal static int Tier(string name, int biomeTier)
        {
            name = Normalize(name).ToLowerInvariant();
            if (!name.StartsWith("treasurechest_", StringComparison.Ordinal))
                return 0;

            if (name.Contains("deepnorth"))
                return 7;
            if (name.Contains("charred") || name.Contains("ashland"))
                return 6;
            if (name.Contains("dvergr") || name.Contains("mistland"))
                return 5;
            if (name.Contains("plains") || name.Contains("heath"))
                return 4;
            if (name.Contains("mountain"))
                return 3;
            if (name.Contains("sunkencrypt") || name.Contains("swamp"))
                return 2;
            if (name.Contains("forestcrypt") || name.Contains("fcrypt") ||
                name.Contains("trollcave") || name.Contains("blackforest") ||
                name.Contains("meadows"))
                return 1;

            // A name with no keyword uses the biome tier clamped to 1..7, so 9 becomes 7 and 0
            // becomes 1.
            return Math.Max(1, Math.Min(7, biomeTier));
        }

        /// <summary>
        /// True only when unlocked, the tier is within 1..7, the roll is within 0..99 and the roll
        /// is below the tier. For tier 3 only the rolls 0, 1 and 2 win.
        /// </summary>
        internal static bool PatchWins(int tier, int roll, bool unlocked)
        {
            return unlocked && tier >= 1 && tier <= 7 &&
                roll >= 0 && roll < 100 && roll < tier;
        }
    }

    public static class RewardPolicy
    {
        /// <summary>
        /// Throws for a tier outside 1..7 or a roll outside 0..200. A jackpot returns that tier's
        /// fixed amount and ignores the roll. Otherwise the roll spreads the result linearly from
        /// the minimum to the maximum with integer division: tier 4 with roll 100 gives 100 +
        /// 100*100/200 = 150, and roll 200 gives exactly 200.
        /// </summary>
        public static int Coins(int tier, bool jackpot, int roll)
        {
            if (tier < 1 || tier > 7 || roll < 0 || roll > 200)
                throw new ArgumentOutOfRangeException();

            // Index 0 of each table is never read, because the check above rejects tier 0.
            int[] baseMin = { 0, 25, 50, 75, 100, 100, 150, 200 };
            int[] baseMax = { 0, 75, 100, 150, 200, 300, 350, 400 };
            int[] jackpotMin = { 0, 250, 400, 600, 800, 1000, 1250, 1500 };

            if (jackpot)
                return jackpotMin[tier];

            return baseMin[tier] + roll * (baseMax[tier] - baseMin[tier]) / 200;
        }
    }

    /// <summary>
    /// The soft dependency makes the mod load after the Epic Loot plugin when it is present. The
    /// network attribute requires every peer to run this mod with a matching version.
    /// </summary>
    [BepInPlugin(Guid, "Worthwhile Treasures", "1.1.0")]
    [BepInDependency("randyknapp.mods.epicloot", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(Jotunn.Main.ModGuid, "2.30.2")]
    [NetworkCompatibility(
        Jotunn.Utils.CompatibilityLevel.EveryoneMustHaveMod,
        Jotunn.Utils.VersionStrictness.Patch)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "SolreTec.WorthwhileTreasures";
        /// <summary>
        /// Bound in Awake; the static Audit reads it through the instance field.
        /// </summary>
        private ConfigEntry<bool> diagnosticLogging;

        /// <summary>
        /// Set in Awake so that the static methods and the nested patch classes can reach the
        /// logger and the config.
        /// </summary>
        private static Plugin instance;
        /// <summary>
        /// Invoked after the inventory swap so that the container stores its new contents.
        /// </summary>
        private static readonly MethodInfo Save = AccessTools.Method(typeof(Container), "Save");

        // Container fields are not public in the Valheim API. Cache the single
        // field instance and continue through the normal game API.
        private static readonly FieldInfo InventoryField = AccessTools.Field(typeof(Container), "m_inventory");

        private Harmony harmony;
        /// <summary>
        /// ZDO key that stops a chest from being rewarded twice. It is also set when the reward
        /// does not fit, so that the attempt is not repeated.
        /// </summary>
        private const string Applied = "oct_treasure_reward_v1";
        /// <summary>
        /// Read by Celebrate to decide whether the chest held a jackpot.
        /// </summary>
        private const string Jackpot = "oct_treasure_jackpot_v1";
        /// <summary>
        /// Marks a jackpot as already celebrated, so that the message and chime play only once per
        /// chest.
        /// </summary>
        private const string Heard = "oct_treasure_heard_v1";
        /// <summary>
        /// Built on the first jackpot, shared by later ones, and destroyed in OnDestroy.
        /// </summary>
        private static AudioClip chime;
        private void Awake()
        {
            instance = this;
            diagnosticLogging = Config.Bind(
                "Diagnostics", "VerboseLogging", false,
                "Log chest identities and contents for troubleshooting. Disabled by default.");

            // Keying Harmony by the plugin GUID lets UnpatchSelf remove only this mod's patches.
            // PatchAll picks up the nested patch classes below.
            harmony = new Harmony(Guid);
            harmony.PatchAll();
            Logger.LogInfo("Worthwhile Treasures 1.1.0 loaded.");
        }

        /// <summary>
        /// Does nothing unless verbose logging is on, and logs only objects whose scene name or
        /// prefab name contains "TreasureChest". Errors are caught, so auditing cannot break the
        /// game method it runs in.
        /// </summary>
        private static void Audit(Container chest, ZNetView view, string stage, string reason)
        {
            if (instance == null || !instance.diagnosticLogging.Value) return;
            try {
                string raw = chest.gameObject.name;
                string canonical = view ? Utils.GetPrefabName(view.gameObject) : string.Empty;
                if (raw.IndexOf("TreasureChest", StringComparison.OrdinalIgnoreCase) < 0 &&
                    canonical.IndexOf("TreasureChest", StringComparison.OrdinalIgnoreCase) < 0)
                    return;

                var zdo = view ? view.GetZDO() : null;
                var inv = (Inventory)InventoryField.GetValue(chest);
                int coins = 0;
                int itemCount = 0;
                string contents = "";
                if (inv != null) {
                    foreach (var item in inv.GetAllItems()) {
                        itemCount++;
                        string itemName = item.m_dropPrefab ? item.m_dropPrefab.name : item.m_shared.m_name;
                        // Coins are matched by drop-prefab name or by their shared name token,
                        // whichever the item exposes.
                        if (itemName == "Coins" || item.m_shared.m_name == "$item_coins")
                            coins += item.m_stack;
                        contents += itemName + "x" + item.m_stack + ";";
                    }
                }

                var piece = chest.GetComponent<Piece>();
                instance.Logger.LogInfo("CHEST AUDIT stage=" + stage + " reason=" + reason +
                    " raw=" + raw + " canonical=" + canonical + " position=" + chest.transform.position +
                    " id=" + (zdo == null ? "none" : zdo.m_uid.ToString()) +
                    " prefab=" + (zdo == null ? 0 : zdo.GetPrefab()) +
                    " owner=" + (view && view.IsOwner()) +
                    " creator=" + (piece ? piece.GetCreator() : 0L) +
                    " applied=" + (zdo != null && zdo.GetBool(Applied, false)) +
                    " defaults=" + (zdo != null && zdo.GetBool(ZDOVars.s_addedDefaultItems, false)) +
                    " db=" + (ObjectDB.instance != null) +
                    " slots=" + (inv == null ? "none" : inv.GetWidth() + "x" + inv.GetHeight()) +
                    " coins=" + coins + " items=" + itemCount +
                    " contents=" + contents);
            } catch (Exception e) {
                instance.Logger.LogWarning("Chest audit failed: " + e.Message);
            }
        }

        /// <summary>
        /// The checks run in a fixed order: network ownership, the applied flag, player placement,
        /// tier, then inventory and object database. Each early exit leaves the chest's loot
        /// untouched.
        /// </summary>
        private static void Reward(Container chest, ZNetView view)
        {
            // Every client executes the postfix; roll once and let its owner write the result.
            if (view == null || !view.IsOwner() || view.GetZDO() == null) {
                Audit(chest, view, "reward-skip", "network-or-owner");
                return;
            }

            var zdo = view.GetZDO();
            // This guard makes the reward happen at most once for each chest ZDO.
            if (zdo.GetBool(Applied, false)) {
                Audit(chest, view, "reward-skip", "already-applied");
                return;
            }

            // Preserve a chest placed by a player. Treasure chests are
            // generated world objects and remain eligible.
            var piece = chest.GetComponent<Piece>();
            if (piece != null && piece.IsPlacedByPlayer()) {
                Audit(chest, view, "reward-skip", "player-created");
                return;
            }

            int tier = ChestIdentity.Tier(chest, view);
            if (tier == 0) {
                Audit(chest, view, "reward-skip", "name-not-allowed");
                return;
            }

            var inv = (Inventory)InventoryField.GetValue(chest);
            if (inv == null || ObjectDB.instance == null) {
                Audit(chest, view, "reward-skip", "inventory-or-db");
                return;
            }

            // The staging inventory has the chest's own size, so a fit test against it matches the
            // real chest. The real inventory is not changed until every add has succeeded.
            var stage = new Inventory("Treasure staging", null, inv.GetWidth(), inv.GetHeight());
            var coinPrefab = ObjectDB.instance.GetItemPrefab("Coins");
            if (coinPrefab == null) {
                Audit(chest, view, "reward-skip", "missing-coins-prefab");
                return;
            }

            string coinName = coinPrefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
            // Plain coin stacks are dropped so that the chest ends up with only the new coin
            // amount; coin stacks carrying custom data are kept. If an original item fails to
            // restage, the method returns without setting Applied.
            foreach (var existing in inv.GetAllItems()) {
                if (existing.m_shared.m_name == coinName && existing.m_customData.Count == 0)
                    continue;
                if (!stage.AddItem(existing.Clone())) {
                    Audit(chest, view, "reward-skip", "staging-original-item-failed");
                    return;
                }
            }

            // Range with ints excludes the upper bound, so this draws 0..99 and gives a 2 percent
            // jackpot chance.
            bool jackpot = UnityEngine.Random.Range(0, 100) < 2;
            // Range(0, 201) yields 0..200, the exact range Coins accepts.
            int coins = RewardPolicy.Coins(tier, jackpot,
                UnityEngine.Random.Range(0, 201));
            string[] names = { "Amber", "AmberPearl", "SilverNecklace" };
            int index = UnityEngine.Random.Range(0, names.Length);
            var bonus = ObjectDB.instance.GetItemPrefab(names[index]);
            // SilverNecklace, index 2, is always given as one item; Amber and AmberPearl come as 1
            // to 3.
            int extra = index == 2 ? 1 : UnityEngine.Random.Range(1, 4);

            // A missing bonus prefab short-circuits before any coins are staged. On any failure
            // the staged items are thrown away, and Applied is set so that the attempt is not
            // repeated.
            if (!(bonus != null && AddFullAmount(stage, coinPrefab, coins) &&
                  AddFullAmount(stage, bonus, extra))) {
                zdo.Set(Applied, true);
                instance.Logger.LogWarning("Treasure bonus skipped: insufficient space or missing item. Original loot preserved.");
                Audit(chest, view, "reward-skip", "reward-capacity-or-prefab");
                return;
            }

            // The chest keeps its inventory object; only its item list is replaced with the staged
            // items.
            inv.GetAllItems().Clear();
            inv.GetAllItems().AddRange(stage.GetAllItems());
            // UpdateTotalWeight is private; use the single invalidation method
            // Valheim provides after bulk modifying an inventory.
            AccessTools.Method(typeof(Inventory), "UpdateTotalWeight").Invoke(inv, null);
            // Contents are saved before the flags are set, and Jackpot is written before Applied.
            Save.Invoke(chest, null);
            zdo.Set(Jackpot, jackpot);
            zdo.Set(Applied, true);
            instance.Logger.LogInfo("Treasure generated: " + chest.gameObject.name +
                ", coins=" + coins + ", jackpot=" + jackpot);
            Audit(chest, view, "reward-saved", "success");
        }

        // Split very large rewards into vanilla stacks while refusing anything
        // that cannot fit at all.
        private static bool AddFullAmount(Inventory inv, GameObject prefab, int count)
        {
            int max = prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize;
            if (max < 1)
                return false;

            while (count > 0) {
                int stack = Math.Min(max, count);
                if (!inv.AddItem(prefab, stack))
                    return false;
                count -= stack;
            }
            return true;
        }

        private static void Celebrate(Container chest, ZNetView view, bool granted)
        {
            // Runs only for a granted open on the owning client while a local player exists.
            if (!granted || Player.m_localPlayer == null || view == null || !view.IsOwner())
                return;

            var zdo = view.GetZDO();
            if (zdo == null || !zdo.GetBool(Jackpot, false) || zdo.GetBool(Heard, false))
                return;

            // Heard is set before the message and sound, so a failure in the audio code cannot
            // make the jackpot play again.
            zdo.Set(Heard, true);
            Player.m_localPlayer.Message(MessageHud.MessageType.Center,
                "Treasure jackpot!");

            // Use Unity's AudioSource directly.
            if (chime == null) {
                // One second of mono audio at 22050 Hz. The envelope rises linearly to full over
                // the first 10 ms and then decays as e^(-5t), ending near 0.0067. It mixes 880 Hz
                // with 1320 Hz at half strength, so the peak stays below 0.22 * 1.5 = 0.33.
                int rate = 22050;
                float[] samples = new float[rate];
                for (int i = 0; i < samples.Length; ++i) {
                    double time = i / (double)rate;
                    double envelope = Math.Min(1.0, time * 100.0) *
                        Math.Exp(-5.0 * time);
                    samples[i] = (float)(0.22 * envelope *
                        (Math.Sin(2.0 * Math.PI * 880.0 * time) +
                         0.5 * Math.Sin(2.0 * Math.PI * 1320.0 * time)));
                }
                chime = AudioClip.Create("Worthwhile Treasures chime",
                    samples.Length, 1, rate, false);
                chime.SetData(samples, 0);
            }

            // A temporary non-spatial source plays the sound at the same level wherever the
            // listener is. It is destroyed after 1.2 s, once the 1 s clip has ended.
            var sound = new GameObject("Treasure chime");
            var source = sound.AddComponent<AudioSource>();
            source.spatialBlend = 0f;
            source.volume = 1f;
            source.clip = chime;
            source.Play();
            UnityEngine.Object.Destroy(sound, 1.2f);
        }

        /// <summary>
        /// Removes this mod's patches and frees the created clip when the plugin is destroyed.
        /// </summary>
        private void OnDestroy()
        {
            if (harmony != null)
                harmony.UnpatchSelf();

            if (chime != null)
                UnityEngine.Object.Destroy(chime);
        }

        /// <summary>
        /// The prefix only logs. The reward postfix runs last, after the Epic Loot plugin, so the
        /// staged copy includes loot added by other postfixes. Exceptions are logged rather than
        /// passed on into the game's call.
        /// </summary>
        [HarmonyPatch(typeof(Container), "AddDefaultItems")]
        static class GeneratePatch
        {
            [HarmonyPrefix]
            static void Prefix(Container __instance, ZNetView ___m_nview) { Plugin.Audit(__instance, ___m_nview, "defaults-before", "entry"); }
            [HarmonyPriority(Priority.Last)]
            [HarmonyAfter("randyknapp.mods.epicloot")]
            [HarmonyPostfix]
            private static void Postfix(Container __instance, ZNetView ___m_nview)
            {
                try {
                    Plugin.Reward(__instance, ___m_nview);
                } catch (Exception e) {
                    Plugin.instance.Logger.LogError("Treasure generation failed: " + e);
                }
            }
        }

        /// <summary>
        /// __1 is the second argument of the open response, the flag that says whether the open was
        /// granted.
        /// </summary>
        [HarmonyPatch(typeof(Container), "RPC_OpenResponse")]
        static class OpenPatch
        {
            [HarmonyPostfix]
            static void Postfix(Container __instance, ZNetView ___m_nview, bool __1)
            {
                Plugin.Audit(__instance, ___m_nview, "open-response", __1 ? "granted" : "denied");

                try {
                    Plugin.Celebrate(__instance, ___m_nview, __1);
                } catch (Exception e) {
                    Plugin.instance.Logger.LogWarning("Treasure chime failed: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Logs each chest once it has finished waking; this patch has no other effect.
        /// </summary>
        [HarmonyPatch(typeof(Container), "Awake")]
        static class AwakeAudit
        {
            [HarmonyPriority(Priority.Last)]
            [HarmonyPostfix]
            static void Postfix(Container __instance, ZNetView ___m_nview)
            {
                Plugin.Audit(__instance, ___m_nview, "awake-complete", "observed");
            }
        }

        /// <summary>
        /// Logs incoming open requests; this patch has no other effect.
        /// </summary>
        [HarmonyPatch(typeof(Container), "RPC_RequestOpen")]
        static class RequestAudit
        {
            [HarmonyPrefix]
            static void Prefix(Container __instance, ZNetView ___m_nview)
            {
                Plugin.Audit(__instance, ___m_nview, "open-request", "observed");
            }
        }
    }
}
