/*
 * Serializable record of one caravan: route cells, cargo lists, consignment, phase and minute
 * timestamps. RegionalConsignment.Load fills consignment and rewrites outboundManifest, and Settle
 * reads returnManifest only once returnManifestRecorded is set.
 */
using System;
using System.Collections.Generic;
using TopDownActionRPG.Campaign;
using UnityEngine;
namespace TopDownActionRPG.WorldMap {
/// <summary>One outbound contract caravan's journey.</summary>
[Serializable]
public sealed class WorldCaravanJourney {
 public string id;
 public string factionId;
 /// <summary>
 /// Matched against the trade's visit when looking up offered lots.
 /// </summary>
 public int visit;
 public int site;
 public List<int> route=new List<int>();
 public int seed;
 public List<CampaignItemState> contractCargo=new List<CampaignItemState>();
 public RegionalConsignment consignment;
 public List<CampaignItemState> outboundManifest=new List<CampaignItemState>();
 public List<CampaignItemState> returnManifest=new List<CampaignItemState>();
 public bool outboundPacked, approachAnnounced;
 public WorldCaravanPhase phase;
 public double departureMinute, arrivalMinute, returnMinute, travelMinutes;
 public bool returnManifestRecorded;
}
}
