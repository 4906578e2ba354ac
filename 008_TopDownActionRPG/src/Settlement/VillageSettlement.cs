/*
 * Decides which village residents may serve as soldiers and moves them between civilian life, the
 * militia reserve, training and roster units. VillagePopulation keeps an id lookup over the
 * campaign save's resident list and derives household and village counts. VillageMilitaryService
 * relies on those lookups for every eligibility check. Recruiting copies the resident's labor role
 * and experience onto a new roster unit. Demobilizing returns the unit's equipment to the work
 * board stockpile, restores the saved role and updates the actors, all inside one change batch.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;
using UnityEngine.InputSystem;
using UnityEngine.Tilemaps;
using TopDownActionRPG.Campaign;
using TopDownActionRPG.Items;
using TopDownActionRPG.Localization;
using TopDownActionRPG.Settlement.Governance;

namespace TopDownActionRPG.Settlement
{
/// <summary>
/// Serializable so Unity can store it in inspector data; IsValid holds only when both the prefab
/// and the definition are assigned.
/// </summary>
[Serializable]
public struct VillageResidentProfile
{
    [SerializeField] GameObject prefab;
    [SerializeField] VillagerDefinition definition;
    public VillageResidentProfile(GameObject residentPrefab, VillagerDefinition residentDefinition)
    {
        prefab = residentPrefab;
        definition = residentDefinition;
    }
    public GameObject Prefab => prefab;
    public VillagerDefinition Definition => definition;
    public bool IsValid => prefab != null && definition != null;
}

public static class VillageMilitaryService
{
    /// <summary>
    /// A null definition yields null, which matches neither pattern, so the result is false.
    /// </summary>
    public static bool IsMilitiaArchetype(CampaignUnitArchetypeDefinition definition)
        => definition?.ArchetypeId is "ally_soldier" or "ally_spear_militia";
    /// <summary>
    /// Besides CanWork, Find must return this same instance, so a resident no longer indexed under
    /// its id fails. The resident also must not already back a roster unit, must belong to a
    /// household, and must not be that household's domestic or pregnant member. Outside an
    /// emergency, the household also needs Recruitable above zero.
    /// </summary>
    public static bool Eligible(VillageResidentState person, bool emergency = false)
    {
        if (person?.population?.CanWork != true || VillagePopulation.Find(person.residentId) != person ||
            CampaignSession.State.roster.Any(u => u.residentId == person.residentId))
            return false;
        var home = VillageHouseholds.FindMember(person.residentId);
        return home != null && person.residentId != home.domesticResidentId &&
               person.residentId != home.growth?.pregnantResidentId &&
               (emergency || VillagePopulation.Counts(home).Recruitable > 0);
    }
    public static int Recruitable => VillageHouseholds.All.Sum(SafeRecruitable);
    /// <summary>
    /// Caps by the household's Recruitable count: with Recruitable 2 and three eligible members
    /// this gives 2.
    /// </summary>
    public static int SafeRecruitable(VillageHouseholdState home) =>
        Math.Min(VillagePopulation.Counts(home).Recruitable, home.memberIds.Count(id => Eligible(VillagePopulation.Find(id))));
    /// <summary>
    /// Counts every living reserve-flagged resident, whether or not they are currently eligible.
    /// </summary>
    public static int Reserves => VillagePopulation.Living.Count(r => r.population.militiaReserve);
    /// <summary>
    /// Same cap as SafeRecruitable but counts only reserve-flagged eligible members, then adds the
    /// residents the training service reports as safe to mobilize.
    /// </summary>
    public static int RegisteredEligible => VillageHouseholds.All.Sum(h =>
        Math.Min(VillagePopulation.Counts(h).Recruitable, h.memberIds.Count(id =>
            (VillagePopulation.Find(id)?.population.militiaReserve ?? false) &&
            Eligible(VillagePopulation.Find(id))))) + MilitiaTrainingService.SafeToMobilize;
    /// <summary>
    /// Flips the reserve flag on one chosen resident and returns false if none qualifies. Adding
    /// requires CanWork and Eligible. Removing matches the archetype, and residents with no stored
    /// archetype count as ally_soldier.
    /// </summary>
    public static bool ChangeReserve(bool increase, string archetype = "ally_soldier")
    {
        var person = VillagePopulation.Living.Where(r => r.population.militiaReserve != increase &&
            (increase ? r.population.CanWork : (string.IsNullOrEmpty(r.population.reserveArchetype)
                ? archetype == "ally_soldier"
                : r.population.reserveArchetype == archetype)))
            .Where(r => !increase || Eligible(r))
            .OrderBy(r =>
            {
                // When removing, every candidate gets the same key, so the labor-role and id
                // orderings decide.
                if (!increase) return 0;
                var home = VillageHouseholds.FindMember(r.residentId);
                // Households whose reserve members already reach their Recruitable count sort
                // last, which spreads new reserves across households.
                return home != null && home.memberIds.Count(id => VillagePopulation.Find(id)?.population.militiaReserve ?? false) >=
                    VillagePopulation.Counts(home).Recruitable ? 1 : 0;
            })
            .ThenBy(r => string.IsNullOrEmpty(r.laborRole) ? 0 : (r.laborRole is "Scholar" or "Blacksmith" or "Builder" ? 2 : 1))
            .ThenBy(r => r.residentId, StringComparer.Ordinal).FirstOrDefault();
        if (person == null) return false;
        person.population.militiaReserve = increase;
        person.population.reserveArchetype = archetype;
        // Leaving the reserve drops any unfinished training and cancels the training service's
        // record for this resident.
        if (!increase) person.population.trainingRemainingMinutes = 0;
        if (!increase) MilitiaTrainingService.Cancel(person.residentId);
        CampaignSession.RecordPopulationChanged();
        return true;
    }
    /// <summary>
    /// Eligibility is checked before recruiting, so an ineligible resident never consumes a
    /// recruit.
    /// </summary>
    internal static bool TryCreateUnit(VillageResidentState person, CampaignUnitArchetypeDefinition definition,
        bool regular, out CampaignUnitState unit, bool emergency = false)
    {
        unit = null;
        if (!Eligible(person, emergency) || !CampaignSession.TryRecruitUnit(definition, out unit)) return false;
        unit.residentId = person.residentId;
        // Saves the current role for Demobilize. The reserved flag tells it whether there was a
        // role to restore.
        person.population.returnProfession = person.laborRole;
        person.population.returnProfessionReserved = !string.IsNullOrEmpty(person.laborRole);
        person.population.service = regular ? ResidentServiceState.Regular : ResidentServiceState.Militia;
        person.population.alertShelterId = null;
        // Militia recruits also join the reserve; regulars keep their flag unchanged.
        if (!regular) person.population.militiaReserve = true;
        unit.homeBuildingInstanceId = person.homeBuildingInstanceId;
        // Unapplied training adds one point per whole 120 minutes. Example: unit 1, resident 3,
        // trained 360, applied 120 gives max(1,3) + 240/120 = 5. The integer division means up to
        // 119 leftover minutes add nothing.
        unit.experience = Math.Max(unit.experience, person.population.militaryExperience) +
            Math.Max(0, person.population.trainingMinutes - person.population.appliedTrainingMinutes) / 120;
        // Marks the minutes as used so a later recruitment does not count them again.
        person.population.appliedTrainingMinutes = person.population.trainingMinutes;
        return true;
    }
    public static bool Demobilize(string unitId) => Demobilize(unitId, out _);
    public static bool CanDemobilize(string unitId, out string reason)
    {
        // Starts as the generic failure message. It is replaced only for the deployed and injured
        // cases, so a missing, dead or civilian resident reports the generic reason.
        reason = GameLocalization.Get("population.return_failed");
        var unit = CampaignSession.State.FindUnit(unitId);
        if (unit == null || string.IsNullOrEmpty(unit.residentId)) return false;
        if (unit.inLocalCombat) { reason = GameLocalization.Get("population.return_deployed"); return false; }
        if (unit.condition != CampaignUnitCondition.Normal)
        { reason = GameLocalization.Get("population.return_injured"); return false; }
        // Any siege in progress blocks every unit, not only those taking part. An uncommitted
        // expedition blocks only its squad members.
        if ((CampaignSession.State.siege?.inProgress ?? false) ||
            CampaignSession.State.pendingExpedition is { resultCommitted: false } pending && pending.squadUnitIds.Contains(unitId))
        { reason = GameLocalization.Get("population.return_deployed"); return false; }
        var person = VillagePopulation.Find(unit.residentId);
        return person?.population?.IsAlive == true &&
            person.population.service != ResidentServiceState.Civilian;
    }
    public static bool Demobilize(string unitId, out string reason)
    {
        if (!CanDemobilize(unitId, out reason)) return false;
        var unit = CampaignSession.State.FindUnit(unitId);
        var person = VillagePopulation.Find(unit.residentId);
        var stockpile = UnityEngine.Object.FindAnyObjectByType<VillageWorkBoard2D>()?.Stockpile;
        // Each equipped slot becomes one item of amount 1. If there is no work board stockpile or
        // any item id fails to resolve, the method returns before changing anything.
        var armor = (unit.equipment?.slots ?? new List<CampaignEquipmentSlotState>())
            .Where(s => s != null && !string.IsNullOrEmpty(s.itemId))
            .Select(s => new ItemAmount(CampaignSession.FindItemDefinition(s.itemId), 1)).ToArray();
        if (stockpile == null || armor.Any(x => x.item == null)) return false;
        // The finally block ends the batch on every exit, including the early false returns.
        CampaignSession.BeginChangeBatch();
        try
        {
            // Receives the equipment and gives nothing. The lambda carries the resident and roster
            // changes; if the exchange returns false, no actor sync or population record follows.
            if (!stockpile.TryExchangeTransaction(Array.Empty<ItemAmount>(), armor, () =>
            {
                person.population.militaryExperience = unit.experience;
                person.population.service = ResidentServiceState.Civilian;
                // The saved role is restored only when one was reserved; otherwise the resident
                // returns jobless.
                person.laborRole = person.population.returnProfessionReserved
                    ? (person.population.returnProfession ?? string.Empty) : string.Empty;
                person.population.returnProfessionReserved = false;
                person.population.returnProfession = string.Empty;
                unit.equipment?.slots?.Clear();
                CampaignSession.State.roster.Remove(unit);
                CampaignSession.State.expeditionSquadUnitIds.Remove(unitId);
                return true;
            })) return false;
            // A unit stopped at the armor-return depot step passes that depot position as the
            // actor recovery point; other units pass null.
            Vector2? recovery = unit.depot?.step == MilitiaDepotStep.ReturnArmor
                ? new Vector2(unit.depot.x, unit.depot.y) : null;
            UnityEngine.Object.FindAnyObjectByType<VillagePopulationManager2D>()
                ?.SynchronizeActors(person.residentId, recovery);
            CampaignSession.RecordPopulationChanged();
            reason = string.Empty;
            return true;
        }
        finally { CampaignSession.EndChangeBatch(); }
    }
    /// <summary>
    /// For each eligible reserve member with no session running, a session starts when they have
    /// never trained (lastTrainingDay 0) or the interval has passed. Example: interval 3, last day
    /// 5, day 8 gives 3 &gt;= 3, so a session starts. Planned and remaining minutes both get the
    /// duration scaled by the lordship multiplier.
    /// </summary>
    public static void SettleTraining(int day)
    {
        var rules = PopulationSettingsAsset.Rules;
        foreach (var person in VillagePopulation.Living)
        {
            if (!person.population.militiaReserve || !Eligible(person)) continue;
            if (person.population.lastTrainingDay == 0 || day - person.population.lastTrainingDay >= rules.trainingIntervalDays)
                if (person.population.trainingRemainingMinutes <= 0f)
                    person.population.trainingPlannedMinutes = person.population.trainingRemainingMinutes =
                        rules.trainingDurationMinutes * LordshipService.TrainingMultiplier;
        }
    }
    public static void RecordTraining(ResidentPopulationState person, float minutes, int day)
    {
        if (person == null || person.trainingRemainingMinutes <= 0f) return;
        // Negative input is clamped to zero, so it cannot extend a session.
        person.trainingRemainingMinutes = Mathf.Max(0f, person.trainingRemainingMinutes - Mathf.Max(0f, minutes));
        if (person.trainingRemainingMinutes <= 0f)
        {
            // On completion the planned length is credited, not the minutes actually recorded.
            // Example: planned 90, remaining 30, record 45 gives 0 remaining and adds 90. A zero
            // plan falls back to the default duration.
            person.trainingMinutes += Mathf.RoundToInt(person.trainingPlannedMinutes > 0f
                ? person.trainingPlannedMinutes : PopulationSettingsAsset.Rules.trainingDurationMinutes);
            person.trainingPlannedMinutes = 0f;
            person.lastTrainingDay = day;
            person.militiaTrained = true;
        }
    }
}

/// <summary>Durable resident index over the authoritative, already-serialized save graph.</summary>
public static class VillagePopulation
{
    /// <summary>
    /// Maps resident id to resident; Find rebuilds it from the save list.
    /// </summary>
    static readonly Dictionary<string, VillageResidentState> people =
        new Dictionary<string, VillageResidentState>();
    /// <summary>
    /// The list instance and its size at the last rebuild; -1 forces the next Find to rebuild.
    /// </summary>
    static List<VillageResidentState> indexed;
    static int count = -1;

    public static void Invalidate()
    {
        indexed = null;
        count = -1;
    }

    /// <summary>
    /// Returns null for an empty id or an uninitialized session. A rebuild happens when the list
    /// instance or its count differs. On rebuild, a missing population record is created so callers
    /// can read population directly, and with duplicate ids the later entry wins.
    /// </summary>
    public static VillageResidentState Find(string id)
    {
        if (string.IsNullOrEmpty(id) || !CampaignSession.IsInitialized) return null;
        var residents = CampaignSession.State.villagePopulation.residents;
        if (!ReferenceEquals(indexed, residents) || count != residents.Count)
        {
            people.Clear();
            indexed = residents;
            count = residents.Count;
            foreach (var person in residents)
                if (person != null && !string.IsNullOrEmpty(person.residentId))
                {
                    person.population ??= new ResidentPopulationState();
                    people[person.residentId] = person;
                }
        }
        return people.TryGetValue(id, out var value) ? value : null;
    }

    public static ResidentPopulationState Traits(VillagerBrain2D worker) =>
        Find(worker != null ? worker.GetComponent<VillageResident2D>()?.ResidentId : null)?.population;
    /// <summary>
    /// A worker with no resolvable resident record counts as able to work.
    /// </summary>
    public static bool CanWork(VillagerBrain2D worker) => worker != null && (Traits(worker)?.CanWork ?? true);
    public static bool IsChild(VillagerBrain2D worker) => Traits(worker)?.age == ResidentAgeStage.Child;
    /// <summary>
    /// A resident without a population record counts as alive.
    /// </summary>
    public static bool IsLiving(VillageResidentState person) => person != null && (person.population?.IsAlive ?? true);
    /// <summary>
    /// Skips dead and unresolved members. Workers are the adults whose CanWork holds, so workers
    /// never exceed adults.
    /// </summary>
    public static FamilyPopulationCounts Counts(VillageHouseholdState home)
    {
        int adults = 0, children = 0, workers = 0;
        foreach (string id in home.memberIds)
        {
            var person = Find(id);
            if (!IsLiving(person)) continue;
            if (person.population.age == ResidentAgeStage.Child) children++;
            else { adults++; if (person.population.CanWork) workers++; }
        }
        return new FamilyPopulationCounts(adults, children, workers);
    }

    public static IEnumerable<VillageResidentState> Living =>
        CampaignSession.State.villagePopulation.residents.Where(IsLiving);
    /// <summary>
    /// Adds roster units with no linked resident, so soldiers not drawn from the village still
    /// count toward the total.
    /// </summary>
    public static int Total => Living.Count() + CampaignSession.State.roster.Count(u => u != null && string.IsNullOrEmpty(u.residentId));
    public static int Children => Living.Count(r => r.population.age == ResidentAgeStage.Child);
    /// <summary>
    /// Residents still in training are subtracted, using the training service's active count.
    /// </summary>
    public static int Serving => Living.Count(r => r.population.service != ResidentServiceState.Civilian) +
        CampaignSession.State.roster.Count(u => u != null && string.IsNullOrEmpty(u.residentId)) -
        MilitiaTrainingService.ActiveCount;
    public static int Adults => Total - Children;
    public static int Arriving => Living.Count(r => r.population.arriving);
    /// <summary>
    /// Domestic and ExternalLabor split the living working residents by whether each is a
    /// household's domestic member.
    /// </summary>
    public static int Domestic => Living.Count(r => r.population.CanWork && VillageHouseholds.IsDomestic(r.residentId));
    public static int ExternalLabor => Living.Count(r => r.population.CanWork && !VillageHouseholds.IsDomestic(r.residentId));
}
}
