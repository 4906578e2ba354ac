/*
 * Turns a caravan's outbound manifest into regional consignment lots. Load maps each item to a
 * commodity, sends the lots as JSON to the script's consign call, and writes the returned
 * quantities back into the manifest. Offered finds the lot still on offer for the active trade
 * visit. Settle sends the final lots to the settle call and marks the consignment settled, so a
 * repeat call does nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TopDownActionRPG.Campaign;
using TopDownActionRPG.Settlement;
using UnityEngine;
namespace TopDownActionRPG.WorldMap {
/// <summary>Home merchandise consigned to a frontier house.</summary>
[Serializable] public sealed class RegionalConsignment {
 [Serializable] public sealed class Lot { public string itemId, good; public int quantity; }
 public string origin; public List<Lot> lots = new List<Lot>(); public long proceeds; public bool settled, usesRegionalWeapons;
 /// <summary>
 /// Returns null for anything that is neither a listed resource nor a weapon family member, and
 /// such items are left out of the consignment.
 /// </summary>
 static string Commodity(string id) => id switch { "resource_wood" => "wood", "resource_stone" => "stone", "resource_iron_ore" => "ore", "resource_wool" => "wool", "material_cloth" => "cloth", _ => WeaponFamily.Of(id)==null?null:"weapons" };
 internal static void Load(WorldMapState map, WorldCaravanJourney trip, int now) {
  if (map.generatorVersion<2 || !CampaignSession.IsInitialized || map!=CampaignSession.State.worldMap) return;
  RegionalCampaign.Advance(map,now); var c=new RegionalConsignment{origin=RegionalAtlas.Gateways[trip.site],usesRegionalWeapons=true};
  // Non-weapon goods always ask for 3 units whatever the manifest holds, while weapon lots keep
  // their manifest count.
  foreach(var e in trip.outboundManifest){var g=Commodity(e.itemId);if(g!=null)c.lots.Add(new Lot{itemId=e.itemId,good=g,quantity=g=="weapons"?e.quantity:3});}
  c.lots=JsonUtility.FromJson<RegionalConsignment>(RegionalCampaign.Query(map,"RegionHost.consign(regionalArgument)",JsonUtility.ToJson(c))).lots;
  // Weapons are zeroed first, so after the next loop their manifest quantity equals what the
  // script returned, while other goods get the returned amount added on top.
  foreach(var e in trip.outboundManifest) if(WeaponFamily.Of(e.itemId)!=null) e.quantity=0;
  foreach(var l in c.lots) trip.outboundManifest.Find(e=>e.itemId==l.itemId).quantity+=l.quantity;
  trip.consignment=c; }
 /// <summary>
 /// Yields null unless the trade is the active settlement trade, and skips lots whose quantity has
 /// reached zero.
 /// </summary>
 public static Lot Offered(SettlementTradeState trade,string itemId) =>
  trade!=SettlementTrade.State ? null : CampaignSession.State.worldMap?.caravans?.Find(j=>j.visit==trade.visit)?.consignment?.lots?.Find(l=>l.itemId==itemId&&l.quantity>0);
 internal static void Settle(WorldMapState map, WorldCaravanJourney journey, int now) {
  var consign=journey.consignment; if(consign==null||consign.settled)return;
  RegionalCampaign.Advance(map,now);
  var result=new RegionalConsignment{origin=consign.origin,proceeds=consign.proceeds};
  // When true, the consignment's weapon lots are dropped and replaced by the weapons with positive
  // quantity recorded on the return manifest.
  bool useManifest=consign.usesRegionalWeapons&&journey.returnManifestRecorded;
  result.lots.AddRange(consign.lots.Where(l=>!useManifest||l.good!="weapons"));
  if(useManifest)foreach(var e in journey.returnManifest)if(e.quantity>0&&WeaponFamily.Of(e.itemId)!=null)result.lots.Add(new Lot{itemId=e.itemId,good="weapons",quantity=e.quantity});
  RegionalCampaign.Query(map,"RegionHost.settle(regionalArgument)",JsonUtility.ToJson(result)); consign.settled=true; }
}}
