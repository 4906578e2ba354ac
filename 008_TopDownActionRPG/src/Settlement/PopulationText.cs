/*
 * Builds localized display strings for population screens from static village, household, training
 * and campaign state. ResidentName labels a resident, Family describes one household, and Summary
 * describes the whole village.
 */
using System.Linq;
using TopDownActionRPG.Campaign;
using TopDownActionRPG.Localization;
using UnityEngine;

namespace TopDownActionRPG.Settlement {
public static class PopulationText {
 /// <summary>
 /// Uses the scene resident's display name when there is one. Otherwise it uses a 1-based member
 /// number: index 2 gives "3", a missing household gives 1, and an id absent from its household
 /// gives 0.
 /// </summary>
 public static string ResidentName(string id){var r=SettlementSceneIndex.FindResident(id);var f=VillageHouseholds.FindMember(id);return r?.IdleDefinition?.DisplayName?? GameLocalization.Format("population.member_number",(f==null?0:f.memberIds.IndexOf(id))+1);}
 /// <summary>
 /// The status key is the first match in this order: pending birth, care, isolation, fewer than 2
 /// adults, full house, bereavement, birth cooldown, otherwise unstable. The next line gives
 /// pregnancy details with days left clamped at 0. If there is no pregnancy, it says nights are
 /// pending when lastNight is 0, or else shows stable nights and the birth chance as a rounded
 /// percent (0.237 gives 24), followed by any block reason. Arriving members and each child's days
 /// to adulthood are appended last.
 /// </summary>
 public static string Family(VillageHouseholdState family,int capacity){var counts=VillagePopulation.Counts(family);var growth=family.growth??new FamilyGrowthState();int day=CampaignSession.Settlement.day;string key=growth.pendingBirthDay>0?"population.expected":counts.NeedsCare?"population.care":counts.IsIsolated?"population.isolated":counts.Adults<2?"population.growing":counts.Members>=capacity?"population.full":day<=growth.bereavedUntilDay?"population.bereaved":growth.lastBirthDay>0&&day-growth.lastBirthDay<PopulationSettingsAsset.Rules.birthCooldownDays?"population.cooldown":growth.pendingBirthDay>0?"population.expected":"population.unstable";string text=GameLocalization.Format("population.family",counts.Adults,counts.Children,counts.Members,capacity,VillageMilitaryService.SafeRecruitable(family))+"\n"+GameLocalization.Get(key);if(growth.pendingBirthDay>0)text+="\n"+GameLocalization.Format("population.pregnancy",ResidentName(growth.pregnantResidentId),growth.pendingBirthDay,Mathf.Max(0,growth.pendingBirthDay-day));else if(growth.lastNight==0)text+="\n"+GameLocalization.Get("population.nights_pending");else text+="\n"+GameLocalization.Format("population.nights",growth.stableDays,(int)System.Math.Round(PopulationRules.BirthChance(growth.stableDays,PopulationSettingsAsset.Rules)*100d))+(string.IsNullOrEmpty(growth.blockedReason)?"":"\n"+GameLocalization.Get("population.block."+growth.blockedReason));int moving=family.memberIds.Count(id=>VillagePopulation.Find(id)?.population.arriving==true);if(moving>0)text+="\n"+GameLocalization.Format("population.transit",moving);foreach(string id in family.memberIds){var p=VillagePopulation.Find(id);if(p?.population?.age==ResidentAgeStage.Child)text+="\n"+GameLocalization.Format("population.matures",ResidentName(id),Mathf.Max(0,p.population.adultOnDay-day));}return text;}
 /// <summary>
 /// Two lines: village totals, then workforce counts joined to the count of residents absent for
 /// training.
 /// </summary>
 public static string Summary(int idle)=>GameLocalization.Format("population.summary",VillagePopulation.Total,VillagePopulation.Adults,VillagePopulation.Children,idle,VillagePopulation.Serving)+"\n"+GameLocalization.Format("population.workforce",VillagePopulation.Domestic,VillagePopulation.ExternalLabor,VillagePopulation.Arriving)+" · "+GameLocalization.Format("training.absent",MilitiaTrainingService.ActiveCount);}
}
