/*
 * Keeps map.army in line with the siege schedule. Synchronize builds a journey keyed by Id when
 * none exists or the stored one is stale, and clears it when no attack is scheduled. Normalize
 * only clears a mismatched journey and never rebuilds. FindApproach picks a start cell by
 * breadth-first search from home, and Position interpolates the army along that route toward home.
 */
using System;
using System.Collections.Generic;
using TopDownActionRPG.Campaign;
using UnityEngine;
namespace TopDownActionRPG.WorldMap {
/// <summary>Visible approach of a scheduled siege army toward Home.</summary>
[Serializable]
public sealed class WorldArmyJourney {
 public string id;
 public List<int> route=new();
 public int seed;
 /// <summary>
 /// Derived as (nextSiegeDay-1)*1440, so siege day 3 arrives at minute 2880.
 /// </summary>
 public double arrivalMinute;
 public double departureMinute;
 public double travelMinutes;
}

public static class WorldArmyTravel {
 /// <summary>
 /// Any change to cycle, day or retaliation tier gives a new id, which forces a rebuild in
 /// Synchronize.
 /// </summary>
 public static string Id(SiegeCampaignState siege)=>$"siege:{siege.cycleIndex}:{siege.nextSiegeDay}:{siege.pendingRetaliationTier}";
 public static void Synchronize(WorldMapState map,SiegeCampaignState siege){
  if(map==null)return;
  if(siege==null||!siege.HasScheduledAttack){map.army=null;return;}
  string id=Id(siege); if(map.army?.id==id&&map.army.seed==map.seed&&ValidRoute(map.army.route))return;
  var terrain=WorldCaravanTravel.Geography(map);
  map.army=new WorldArmyJourney{id=id,seed=map.seed,arrivalMinute=(siege.nextSiegeDay-1)*1440.0,route=FindApproach(terrain)};
 }
 public static void Normalize(WorldMapState map,SiegeCampaignState siege){
  if(map.army==null)return;
  // Unlike Synchronize, this also checks the arrival minute, and a mismatch just leaves the army
  // null.
  if(siege==null||!siege.HasScheduledAttack||map.army.id!=Id(siege)||map.army.seed!=map.seed||!ValidRoute(map.army.route)||map.army.arrivalMinute!=(siege.nextSiegeDay-1)*1440.0)map.army=null;
 }
 static bool ValidRoute(List<int> route){if(route==null||route.Count==0)return false;foreach(int c in route)if(c<0||c>=384*256)return false;return true;}

 internal static List<int> FindApproach(WorldMapData map){
  int home=RegionalRoadNetwork.Cell(map.sites[0]),width=384;
  int[] parent=new int[map.elevation.Length]; Array.Fill(parent,-1);
  var queue=new Queue<int>(); queue.Enqueue(home); parent[home]=home;
  // The arrival is the farthest non-river cell within .30 of home that lies at least .08 from
  // every site. The exit is a fallback used only when no such cell exists.
  int arrival=home,exit=home; float best=0,bestGateScore=float.NegativeInfinity;
  int[] steps={-1,1,-width,width};
  while(queue.Count>0){
   int c=queue.Dequeue(); var p=RegionalRoadNetwork.Point(c); float d=Vector2.Distance(p,map.sites[0]);
   bool clear=true; foreach(var s in map.sites)if(Vector2.Distance(p,s)<.08f)clear=false;
   if(clear&&!map.IsRiver(c)&&d>best&&d<.30f){best=d;arrival=c;}
   if(c!=home&&!map.IsRiver(c)){
    float nearest=float.MaxValue;foreach(var s in map.sites)nearest=Mathf.Min(nearest,Vector2.Distance(p,s));
    // The score peaks at .8 when the nearest site is at least .08 away and d = .25. For example,
    // nearest .05 and d .20 gives .5 - .05 = .45.
    float score=Mathf.Min(nearest,.08f)*10-Mathf.Abs(d-.25f);
    if(score>bestGateScore){bestGateScore=score;exit=c;}
   }
   // Search covers land above elevation .38 that is not lake, and crosses rivers only on bridge
   // cells of map.roads.
   foreach(int s in steps){int n=c+s;if(n<0||n>=parent.Length||parent[n]>=0||Mathf.Abs(n%width-c%width)+Mathf.Abs(n/width-c/width)!=1||map.elevation[n]<=.38f||map.IsLake(n))continue;if(map.IsRiver(n)&&!(map.roads?.bridges.Contains(n)??false))continue;parent[n]=c;queue.Enqueue(n);}
  }
  var route=new List<int>();
  var origin=arrival==home?exit:arrival;
  // Walking parents makes the route run from the start cell to home, ending at home.
  for(int c=origin;;c=parent[c]){route.Add(c);if(c==home)break;}return route;
 }
 public static Vector2 Position(WorldArmyJourney army,double now){
  // Without travelMinutes, the army takes one day and reaches the route's end exactly at
  // arrivalMinute.
  double len=army.travelMinutes>0?army.travelMinutes:24*60.0;
  double depart=army.travelMinutes>0?army.departureMinute:army.arrivalMinute-len;
  float f=Mathf.Clamp01((float)((now-depart)/len))*(army.route.Count-1);int i=(int)f;
  return Vector2.Lerp(RegionalRoadNetwork.Point(army.route[i]),RegionalRoadNetwork.Point(army.route[Mathf.Min(i+1,army.route.Count-1)]),f-i);
 }
}
}
