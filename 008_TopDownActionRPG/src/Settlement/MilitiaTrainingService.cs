/*
 * Runs daytime militia drill for reserve residents. Dispatch receives the settlement clock,
 * enlists eligible residents as units, and gives each one a free, walkable and reachable slot on a
 * ready training ground. Tick then moves each training unit to its slot and adds training minutes
 * while it stands there. When a stop condition holds, Tick sends the unit back through Return. The
 * clock handed to Dispatch is cached in a static field that Tick reads. TryMobilizeTraining pulls
 * a non-returning trainee out of drill by clearing its training state.
 */
using System;
using System.Linq;
using TopDownActionRPG.Buildings.Defense;
using TopDownActionRPG.Campaign;
using TopDownActionRPG.Combat;
using UnityEngine;

namespace TopDownActionRPG.Settlement
{
    public static class MilitiaTrainingService
    {
        /// <summary>
        /// Set on every Dispatch call, including calls that return early. Tick reuses it, and
        /// searches the scene only while it is null.
        /// </summary>
        private static SettlementClock2D clock;
        public const string ResearchId="militia_training";
        /// <summary>
        /// Counts returning trainees too; Practicing counts only those standing at their slot and
        /// not returning.
        /// </summary>
        public static int ActiveCount=>CampaignSession.Roster.Count(u=>u.training?.active==true);
        public static int Practicing=>CampaignSession.Roster.Count(u=>u.training is{active:true,atStation:true,returning:false});
        /// <summary>
        /// For example, 2 ready grounds times 4 slots gives 8.
        /// </summary>
        public static int Capacity=>TrainingGround2D.Ready.Count()*TrainingGround2D.SlotCount;
        /// <summary>
        /// Counts active, non-returning trainees whose household could spare them without the
        /// emergency override.
        /// </summary>
        public static int SafeToMobilize=>CampaignSession.Roster.Count(u=>u.training is{active:true,returning:false}&&CanKeep(u,false));
        /// <summary>
        /// True for minutes 540 up to 1020, except 720 up to 810. For example, minute 750 gives
        /// false and minute 810 gives true.
        /// </summary>
        private static bool TrainingTime(SettlementClock2D time)=>time!=null&&time.MinuteOfDay>=540f&&time.MinuteOfDay<1020f&&(time.MinuteOfDay<720f||time.MinuteOfDay>=810f);
        public static void Dispatch(SettlementClock2D time)
        {
            clock=time;
            // Nothing is enlisted while time is paused or not advancing, outside the window,
            // without the research, or during a siege.
            if(time==null||!time.TimePasses||time.InternalTimeScale<=0f||time.DeltaGameMinutesThisFrame<=0f||!TrainingTime(time)||!SettlementResearch.Has(ResearchId)||CampaignSession.State.siege?.inProgress==true)return;
            VillageMilitaryService.SettleTraining(time.CurrentDay);
            var manager=UnityEngine.Object.FindAnyObjectByType<VillageCompanyManager2D>();
            var grid=UnityEngine.Object.FindAnyObjectByType<DynamicNavigationGrid2D>();
            if(manager==null)return;
            // Residents with the oldest lastTrainingDay go first, and ties break by ordinal id so
            // the order is deterministic. ToArray snapshots the list before enlistment changes
            // population state.
            foreach(var resident in VillagePopulation.Living.Where(p=>p.population.militiaReserve&&p.population.trainingRemainingMinutes>0f&&VillageMilitaryService.Eligible(p,false)).OrderBy(p=>p.population.lastTrainingDay).ThenBy(p=>p.residentId,StringComparer.Ordinal).ToArray())
            {
                // Staggers start times across minutes 540 to 659 by a stable hash of the id. For
                // example, a hash remainder of 37 gives due 577, so the resident waits until
                // minute 577.
                int due=540+(int)(PopulationRules.StableHash(resident.residentId)%120u);
                if(time.MinuteOfDay<due)continue;
                var actor=SettlementSceneIndex.FindResident(resident.residentId);
                var brain=actor!=null?actor.GetComponent<VillagerBrain2D>():null;
                var household=VillageHouseholds.FindMember(resident.residentId);
                if(brain==null||brain.IsEatingLunch||brain.IsDeliveringLunch||brain.HasVisualCargo||household==null||NeedsFamilyCare(household,time.CurrentDay))continue;
                TrainingGround2D ground=null;
                int slot=-1;
                // Grounds come in ordinal id order and slots in 0 to 3 order. The first slot that
                // no active non-returning unit holds, that is walkable when a grid exists, and
                // that is reachable wins. Returning units do not block a slot.
                foreach(var candidateGround in TrainingGround2D.Ready)
                {
                    for(int candidate=0;candidate<TrainingGround2D.SlotCount;candidate++)
                    {
                        // Adds the agent's body offset, matching the target Tick checks against
                        // the grid.
                        Vector2 position=candidateGround.Position(candidate)+actor.GetComponent<VillagerNavigationAgent2D>().NavigationBodyOffset;
                        if(CampaignSession.Roster.Any(u=>u.training is{active:true,returning:false}&&u.training.groundId==candidateGround.Id&&u.training.slot==candidate))continue;
                        if(grid!=null&&(!grid.TryWorldToIndex(position,out var index)||!grid.IsWalkable(index)))continue;
                        if(!HaulRouting.CanReach(grid,(Vector2)actor.transform.position+actor.GetComponent<VillagerNavigationAgent2D>().NavigationBodyOffset,position))continue;
                        ground=candidateGround;
                        slot=candidate;
                        break;
                    }
                    if(ground!=null)break;
                }
                // When this resident finds no usable slot, it is skipped for this call and the
                // rest are still tried.
                if(ground==null)continue;
                // Falls back to ally_soldier when no reserve archetype is set.
                string archetype=string.IsNullOrEmpty(resident.population.reserveArchetype)?"ally_soldier":resident.population.reserveArchetype;
                var definition=manager.RecruitDefinitions.FirstOrDefault(d=>d.ArchetypeId==archetype);
                // Saved before enlisting and written back after a successful TryEnlist, so the
                // resident keeps the minutes it had before enlisting.
                float reservedMinutes=resident.population.trainingRemainingMinutes;
                // The finally block ends the batch even if TryEnlist throws.
                CampaignSession.BeginChangeBatch();
                try
                {
                    if(definition!=null&&manager.TryEnlist(definition,out var unit,out var error,true,false,true,resident.residentId))
                    {
                        resident.population.trainingRemainingMinutes=reservedMinutes;
                        // Training begins at the unit's depot coordinates.
                        unit.training=new MilitiaTrainingState{active=true,groundId=ground.Id,slot=slot,x=unit.depot.x,y=unit.depot.y};
                        CampaignSession.RecordPopulationChanged();
                    }
                }
                finally{CampaignSession.EndChangeBatch();}
            }
        }
        /// <summary>
        /// Returns false only when the unit has no active training. Otherwise it returns true after
        /// handling the unit this frame.
        /// </summary>
        public static bool Tick(CampaignUnitState unit,VillagerNavigationAgent2D navigation,DynamicNavigationGrid2D grid,UnitFacing2D facing,Transform actor)
        {
            var session=unit.training;if(session?.active!=true)return false;
            // atStation is cleared each call and set again only when the unit is at its slot.
            session.x=actor.position.x;session.y=actor.position.y;session.atStation=false;
            if(clock==null)clock=UnityEngine.Object.FindAnyObjectByType<SettlementClock2D>();
            // While time is paused, the unit stops but stays in training.
            if(clock==null||!clock.TimePasses||clock.InternalTimeScale<=0f||clock.DeltaGameMinutesThisFrame<=0f){navigation.Stop();return true;}
            var resident=VillagePopulation.Find(unit.residentId);
            var household=VillageHouseholds.FindMember(unit.residentId);
            var ground=TrainingGround2D.Ready.FirstOrDefault(g=>g.Id==session.groundId);
            bool armed=!string.IsNullOrEmpty(unit.equipment?.GetItemId(CampaignEquipmentSlot.MainHand));
            // A siege halts the unit without ending its training.
            if(CampaignSession.State.siege?.inProgress==true){navigation.Stop();return true;}
            // Any of these ends drill. Adding 1 to AvailableAdults counts the trainee as home, so
            // the family must still have a recruitable adult. A unit already returning reaches
            // Return again on every tick.
            if(session.returning||resident?.population.militiaReserve!=true||!TrainingTime(clock)||ground==null||household==null
               ||household.domesticResidentId==unit.residentId||household.growth?.pregnantResidentId==unit.residentId
               ||new FamilyPopulationCounts(VillagePopulation.Counts(household).Adults,VillagePopulation.Counts(household).Children,VillagePopulation.Counts(household).AvailableAdults+1).Recruitable<=0||NeedsFamilyCare(household,clock.CurrentDay)
               ||!armed||resident.population.trainingRemainingMinutes<=0f)
            {
                Return(unit);navigation.Stop();return true;
            }
            var target=ground.Position(session.slot);
            var agentTarget=target+navigation.NavigationBodyOffset;
            // A slot that has become unwalkable sends the unit back.
            if(grid!=null&&(!grid.TryWorldToIndex(agentTarget,out var index)||!grid.IsWalkable(index))){Return(unit);navigation.Stop();return true;}
            // While not yet at the slot, the unit keeps moving and faces its direction of travel.
            if(!navigation.IsAtWorkPosition(target)){navigation.TickDestination(target);facing?.SetAimDirection(navigation.MotionDirection);return true;}
            navigation.Stop();facing?.SetAimDirection(Vector2.right);
            // sessionMinute grows only by game minutes spent at the station.
            session.atStation=true;session.sessionMinute+=clock.DeltaGameMinutesThisFrame;
            VillageMilitaryService.RecordTraining(resident.population,clock.DeltaGameMinutesThisFrame,clock.CurrentDay);
            if(resident.population.trainingRemainingMinutes<=0f)Return(unit);
            return true;
        }
        /// <summary>
        /// Asks for a depot return only when the unit's depot state is not active.
        /// </summary>
        private static void Return(CampaignUnitState unit){unit.training.returning=true;unit.training.atStation=false;if(unit.depot?.Active!=true)MilitiaDepotService.RequestReturn(unit.unitId,out _);}
        /// <summary>
        /// Only marks the unit as returning. The depot request comes on the next Tick, through the
        /// returning check.
        /// </summary>
        public static void Cancel(string residentId){var unit=CampaignSession.Roster.FirstOrDefault(u=>u.residentId==residentId&&u.training?.active==true);if(unit!=null){unit.training.returning=true;unit.training.atStation=false;}}
        /// <summary>
        /// Takes the first matching trainee that is not returning, not in the depot, in normal
        /// condition and spareable. Clearing training makes Tick return false for it afterwards.
        /// </summary>
        public static bool TryMobilizeTraining(CampaignUnitArchetypeDefinition definition,bool emergency,out CampaignUnitState unit)
        {
            unit=CampaignSession.Roster.FirstOrDefault(u=>u.archetypeId==definition?.ArchetypeId&&u.training is{active:true,returning:false}
                &&u.depot?.Active!=true&&u.condition==CampaignUnitCondition.Normal&&CanKeep(u,emergency));
            if(unit==null)return false;
            unit.training=null;CampaignSession.RecordPopulationChanged();return true;
        }
        private static bool CanKeep(CampaignUnitState unit,bool emergency)
        {
            var family=VillageHouseholds.FindMember(unit.residentId);
            // Even in an emergency, a unit without a household, or one that is its household's
            // domestic or pregnant member, is never kept.
            if(family==null||family.domesticResidentId==unit.residentId||family.growth?.pregnantResidentId==unit.residentId)return false;
            var counts=VillagePopulation.Counts(family);
            return emergency||new FamilyPopulationCounts(counts.Adults,counts.Children,counts.AvailableAdults+1).Recruitable>0;
        }
        /// <summary>
        /// Only today's records count. For example, 4 members with rationServed 3 on the current
        /// day gives true.
        /// </summary>
        private static bool NeedsFamilyCare(VillageHouseholdState family,int day)=>(family.supplies.rationDay==day&&family.supplies.rationServed<family.memberIds.Count)||(family.supplies.fuelDay==day&&family.supplies.fuelPaid<family.supplies.fuelRequired);
    }
}
