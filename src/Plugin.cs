/*
 * Adds extra coins and a bonus item to allow-listed treasure chests the first time their default
 * loot is generated, and announces rare jackpots with a message and a chime. A postfix on
 * `Container.AddDefaultItems` calls `Reward`. On the owning peer, `Reward` rebuilds the chest's
 * items in a staging inventory, swaps them into the real one, saves it, and records flags on the
 * chest's ZDO. A postfix on `RPC_OpenResponse` reads those flags in `Celebrate` when the chest is
 * opened. The other patches only feed `Audit`, which logs chest state when verbose logging is
 * enabled.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;
namespace SolreTec.WorthwhileTreasures;
[BepInPlugin(Guid,"Worthwhile Treasures","1.0.0")][NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod,VersionStrictness.Patch)][BepInDependency("com.jotunn.jotunn","2.30.2")][BepInDependency("randyknapp.mods.epicloot",BepInDependency.DependencyFlags.SoftDependency)]
public sealed class Plugin:BaseUnityPlugin{
 /// <summary>
 /// The three ZDO keys hold per-chest state shared by every peer. `Applied` stops a second reward,
 /// `Jackpot` records the roll, and `Heard` limits the celebration to once. `Save` and
 /// `m_inventory` are reached through reflection.
 /// </summary>
 public const string Guid="SolreTec.WorthwhileTreasures";const string Applied="oct_treasure_reward_v1",Jackpot="oct_treasure_jackpot_v1",Heard="oct_treasure_heard_v1";static readonly MethodInfo Save=AccessTools.Method(typeof(Container),"Save");static readonly FieldInfo InventoryField=AccessTools.Field(typeof(Container),"m_inventory");ConfigEntry<bool> diagnosticLogging;static Plugin instance;Harmony harmony;static AudioClip chime;
 /// <summary>
 /// Returns at once unless verbose logging is on and either the object name or the prefab name
 /// contains `TreasureChest`. Any exception becomes a warning, so an audit never breaks the patched
 /// method.
 /// </summary>
 static void Audit(Container chest,ZNetView view,string stage,string reason){if(instance==null||!instance.diagnosticLogging.Value)return;try{string raw=chest.gameObject.name;string canonical=view?Utils.GetPrefabName(view.gameObject):"";if(raw.IndexOf("TreasureChest",StringComparison.OrdinalIgnoreCase)<0&&canonical.IndexOf("TreasureChest",StringComparison.OrdinalIgnoreCase)<0)return;ZDO zdo=view?view.GetZDO():null;var inv=(Inventory)InventoryField.GetValue(chest);int coins=0;int slots=0;string contents="";if(inv!=null)foreach(var item in inv.GetAllItems()){slots++;string prefab=item.m_dropPrefab?item.m_dropPrefab.name:item.m_shared.m_name;if(prefab=="Coins"||item.m_shared.m_name=="$item_coins")coins+=item.m_stack;contents+=prefab+"x"+item.m_stack+";";}var piece=chest.GetComponent<Piece>();instance.Logger.LogInfo("CHEST AUDIT stage="+stage+" reason="+reason+" raw="+raw+" canonical="+canonical+" position="+chest.transform.position+" id="+(zdo==null?"none":zdo.m_uid.ToString())+" prefab="+(zdo==null?0:zdo.GetPrefab())+" owner="+(view&&view.IsOwner())+" creator="+(piece?piece.GetCreator():0L)+" applied="+(zdo!=null&&zdo.GetBool(Applied,false))+" defaults="+(zdo!=null&&zdo.GetBool(ZDOVars.s_addedDefaultItems,false))+" db="+(ObjectDB.instance!=null)+" slots="+(inv==null?"none":inv.GetWidth()+"x"+inv.GetHeight())+" coins="+coins+" items="+slots+" contents="+contents);}catch(Exception ex){instance.Logger.LogWarning("Chest audit failed: "+ex.Message);}}
 /// <summary>
 /// `instance` is set before `PatchAll`, because the static patch bodies read it.
 /// </summary>
 void Awake(){instance=this;diagnosticLogging=Config.Bind("Diagnostics","VerboseLogging",false,"Log chest identities and contents for troubleshooting. Disabled by default.");harmony=new Harmony(Guid);harmony.PatchAll();Logger.LogInfo("Worthwhile Treasures 1.0.0 loaded.");}
 void OnDestroy(){if(harmony!=null)harmony.UnpatchSelf();if(chime)Destroy(chime);}
 static void Reward(Container chest,ZNetView view){
  // Only the ZDO owner writes the reward. The name is normalized before the tier lookup:
  // `TreasureChest_charredfortress(Clone)` becomes `TreasureChest_charredfortress`, which is tier
  // 1.
  if(!view||!view.IsOwner()||view.GetZDO()==null){Audit(chest,view,"reward-skip","network-or-owner");return;}var zdo=view.GetZDO();if(zdo.GetBool(Applied,false)){Audit(chest,view,"reward-skip","already-applied");return;}var piece=chest.GetComponent<Piece>();if(piece&&piece.IsPlacedByPlayer()){Audit(chest,view,"reward-skip","player-created");return;}int tier=RewardPolicy.Tier(chest.gameObject.name.Replace("(Clone)","").Trim());if(tier<0){Audit(chest,view,"reward-skip","name-not-allowed");return;}
  var inv=(Inventory)InventoryField.GetValue(chest);if(inv==null||!ObjectDB.instance){Audit(chest,view,"reward-skip","inventory-or-db");return;}
  // The staging inventory has the chest's own width and height, so failed adds show a real lack of
  // space. Every early return up to the swap leaves the chest unchanged.
  var merged=new Inventory("Treasure staging",null,inv.GetWidth(),inv.GetHeight());var coinPrefab=ObjectDB.instance.GetItemPrefab("Coins");if(!coinPrefab){Audit(chest,view,"reward-skip","missing-coins-prefab");return;}var coinName=coinPrefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
  foreach(var item in inv.GetAllItems()){
   // Plain coins, meaning those with no custom data, are dropped, so the computed amount replaces
   // the default coins instead of adding to them.
   if(item.m_shared.m_name==coinName&&item.m_customData.Count==0)continue;
   if(!merged.AddItem(item.Clone())){Audit(chest,view,"reward-skip","staging-original-item-failed");return;}
  }
  // The jackpot chance is 2 in 100. The roll runs from 0 to 200. `SilverNecklace` always gives one
  // item, and the other bonuses give 1 to 3. For example, tier 1 with roll 30 gives 100+50+30=180
  // coins, and a tier 2 jackpot gives 1500.
  bool jackpot=UnityEngine.Random.Range(0,100)<2;int coins=RewardPolicy.Coins(tier,jackpot,UnityEngine.Random.Range(0,201));var bonusNames=new[]{"Amber","AmberPearl","SilverNecklace"};int b=UnityEngine.Random.Range(0,bonusNames.Length);var bonus=ObjectDB.instance.GetItemPrefab(bonusNames[b]);int count=b==2?1:UnityEngine.Random.Range(1,4);
  // `Applied` is still set on failure, so the chest keeps its original loot and is never retried.
  // `Jackpot` stays unset.
  if(!bonus||!AddFullAmount(merged,coinPrefab,coins)||!AddFullAmount(merged,bonus,count)){zdo.Set(Applied,true);instance.Logger.LogWarning("Treasure bonus skipped: insufficient space or missing item. Original loot preserved.");Audit(chest,view,"reward-skip","reward-capacity-or-prefab");return;}
  // The existing item list is refilled in place, and the weight is recomputed. `Save` writes the
  // inventory to the ZDO before `Applied` marks completion.
  inv.GetAllItems().Clear();inv.GetAllItems().AddRange(merged.GetAllItems());AccessTools.Method(typeof(Inventory),"UpdateTotalWeight").Invoke(inv,null);Save.Invoke(chest,null);zdo.Set(Jackpot,jackpot);zdo.Set(Applied,true);instance.Logger.LogInfo("Treasure generated: "+chest.gameObject.name+", coins="+coins+", jackpot="+jackpot);Audit(chest,view,"reward-saved","success");
 }
 /// <summary>
 /// Splits the amount into stacks no larger than the item's maximum. With a maximum of 999, an
 /// amount of 1500 becomes 999 plus 501. It returns false on the first failed add, and any stacks
 /// already added stay in the caller's staging inventory.
 /// </summary>
 static bool AddFullAmount(Inventory inv,GameObject prefab,int count){int max=prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize;if(max<1)return false;while(count>0){int n=Math.Min(max,count);if(!inv.AddItem(prefab,n))return false;count-=n;}return true;}
 /// <summary>
 /// Runs only for a granted open on the owning client. `Heard` is set before the message, so a
 /// jackpot chest celebrates once per ZDO.
 /// </summary>
 static void Celebrate(Container chest,ZNetView view,bool granted){if(!granted||!Player.m_localPlayer||!view||!view.IsOwner())return;var zdo=view.GetZDO();if(zdo==null||!zdo.GetBool(Jackpot,false)||zdo.GetBool(Heard,false))return;zdo.Set(Heard,true);Player.m_localPlayer.Message(MessageHud.MessageType.Center,"Treasure jackpot!");
  // Short additive chime. Created lazily and cached for this client only.
  if(!chime){var s=new float[22050];for(int i=0;i<s.Length;i++){double t=i/22050.0;double env=Math.Min(1,t*100)*Math.Exp(-5*t);s[i]=(float)(0.22*env*(Math.Sin(2*Math.PI*880*t)+0.5*Math.Sin(2*Math.PI*1320*t)));}chime=AudioClip.Create("Worthwhile Treasures chime",s.Length,1,22050,false);chime.SetData(s,0);}
  // The clip is 22050 samples at 22050 Hz, which is one second. The non-spatial source is
  // destroyed after 1.2 seconds.
  var audio=new GameObject("Treasure chime").AddComponent<AudioSource>();audio.spatialBlend=0;audio.volume=1;audio.clip=chime;audio.Play();Destroy(audio.gameObject,1.2f);
 }
 /// <summary>
 /// The postfix runs last, and after the listed loot mod, so `Reward` sees that mod's items.
 /// Exceptions are logged and never escape into chest setup.
 /// </summary>
 [HarmonyPatch(typeof(Container),"AddDefaultItems")] static class GeneratePatch{[HarmonyPrefix] static void Prefix(Container __instance,ZNetView ___m_nview){Audit(__instance,___m_nview,"defaults-before","entry");}[HarmonyAfter(new[]{"randyknapp.mods.epicloot"})][HarmonyPriority(Priority.Last)][HarmonyPostfix] static void Postfix(Container __instance,ZNetView ___m_nview){try{Reward(__instance,___m_nview);}catch(Exception ex){instance.Logger.LogError("Treasure generation failed: "+ex);}}}
 /// <summary>
 /// `__1` is the method's second argument, which tells whether the open was granted.
 /// </summary>
 [HarmonyPatch(typeof(Container),"RPC_OpenResponse")] static class OpenPatch{[HarmonyPostfix] static void Postfix(Container __instance,ZNetView ___m_nview,bool __1){Audit(__instance,___m_nview,"open-response",__1?"granted":"denied");try{Celebrate(__instance,___m_nview,__1);}catch(Exception ex){instance.Logger.LogWarning("Treasure chime failed: "+ex.Message);}}}
 [HarmonyPatch(typeof(Container),"Awake")] static class AwakeAudit{[HarmonyPostfix][HarmonyPriority(Priority.Last)] static void Postfix(Container __instance,ZNetView ___m_nview){Audit(__instance,___m_nview,"awake-complete","observed");}}
 [HarmonyPatch(typeof(Container),"RPC_RequestOpen")] static class RequestAudit{[HarmonyPrefix] static void Prefix(Container __instance,ZNetView ___m_nview){Audit(__instance,___m_nview,"open-request","observed");}}
}
/// <summary>
/// `Tier` matches exact names only and returns -1 for any other name. `Coins` throws when the tier
/// is outside 0–2 or the roll is outside 0–200.
/// </summary>
public static class RewardPolicy{public static int Tier(string name){switch(name){case "TreasureChest_dvergrtown":case "TreasureChest_dvergrtower":case "TreasureChest_dvergr_loose_stone":return 0;case "TreasureChest_charredfortress":return 1;case "TreasureChest_deepnorth_village":return 2;default:return -1;}}public static int Coins(int tier,bool jackpot,int roll){if(tier<0||tier>2||roll<0||roll>200) throw new ArgumentOutOfRangeException();return jackpot?1000+250*tier:100+50*tier+roll;}}
