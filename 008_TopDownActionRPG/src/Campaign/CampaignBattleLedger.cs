/*
 * Keeps a roster for each encounter of who fights in a campaign battle, stored in the state's
 * battles list and looked up by encounter id. Begin creates the record once. SealParticipants
 * swaps the planned unit roster for the units actually deployed. JoinActiveRaid lets extra units
 * enter an ongoing settlement raid. CanCommit checks battle results against the roster without
 * changing anything. A participant is either a unit, with an optional linked resident, or a
 * civilian, marked by an empty unitId.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TopDownActionRPG.Expedition;
using TopDownActionRPG.Settlement;
namespace TopDownActionRPG.Campaign
{
    [Serializable] public sealed class CampaignBattleParticipant { public string unitId, residentId; }
    /// <summary>
    /// sealedParticipants is set once SealParticipants has rebuilt the roster, after which it is
    /// not rebuilt again; committed and cancelled are only read by this ledger.
    /// </summary>
    [Serializable] public sealed class CampaignBattleRecord { public string encounterId, sourceId; public bool committed, cancelled, sealedParticipants; public List<CampaignBattleParticipant> participants = new(); }
    public static class CampaignBattleLedger
    {
        /// <summary>
        /// Returns the first non-null record with a matching encounter id, or null when none
        /// matches or the list itself is null.
        /// </summary>
        public static CampaignBattleRecord Find(CampaignState state, string id) => state.battles?.Find(b => b != null && b.encounterId == id);
        public static CampaignBattleRecord Begin(CampaignState state, string id, IEnumerable<string> unitIds, IEnumerable<string> civilianIds = null, string sourceId = null)
        {
            if (string.IsNullOrWhiteSpace(id)) throw new ArgumentException(nameof(id));
            // A second call with the same id returns the stored record untouched and ignores the
            // new unit and civilian lists.
            state.battles ??= new(); var existing = Find(state, id); if (existing != null) return existing;
            var record = new CampaignBattleRecord { encounterId = id, sourceId = sourceId ?? "" };
            // Duplicate ids are collapsed and ids with no matching unit are skipped; a null
            // residentId is stored as an empty string so later equality checks compare strings.
            foreach (var unitId in (unitIds ?? Array.Empty<string>()).Distinct(StringComparer.Ordinal)) { var unit = state.FindUnit(unitId); if (unit != null) record.participants.Add(new CampaignBattleParticipant { unitId = unit.unitId, residentId = unit.residentId ?? "" }); }
            foreach (var residentId in (civilianIds ?? Array.Empty<string>()).Distinct(StringComparer.Ordinal))
            {
                var resident = state.villagePopulation?.residents?.Find(r => r.residentId == residentId);
                // A civilian is added only if alive, in Civilian service and not already on the
                // roster; for example, unit u1 linked to resident r1 plus civilians r1 and r2
                // yields u1/r1 and civilian r2.
                if (resident?.population?.IsAlive == true && resident.population.service == ResidentServiceState.Civilian && !record.participants.Any(p => p.residentId == residentId)) record.participants.Add(new CampaignBattleParticipant { unitId = "", residentId = residentId });
            }
            state.battles.Add(record); return record;
        }
        public static void SealParticipants(CampaignState state, string id, IEnumerable<string> deployedUnits)
        {
            // Sealing happens at most once, and never on a committed or cancelled record.
            var record = Find(state, id); if (record == null || record.committed || record.cancelled || record.sealedParticipants) return;
            // The rebuilt roster starts from the civilians only, so units listed at Begin but
            // absent from deployedUnits are dropped.
            var civilians = record.participants.Where(p => p != null && string.IsNullOrEmpty(p.unitId)).ToList();
            foreach (var unitId in deployedUnits.Distinct(StringComparer.Ordinal))
            {
                var unit = state.FindUnit(unitId); if (unit == null) continue;
                // A deployed unit replaces any civilian entry for the same resident, so one
                // resident does not appear twice.
                if (!string.IsNullOrEmpty(unit.residentId)) civilians.RemoveAll(p => p.residentId == unit.residentId);
                civilians.Add(new CampaignBattleParticipant { unitId = unit.unitId, residentId = unit.residentId ?? "" });
            }
            record.participants = civilians; record.sealedParticipants = true;
        }
        public static bool JoinActiveRaid(CampaignState state, string id, string unitId)
        {
            var melee = state.settlementMelee; var record = Find(state, id); var unit = state.FindUnit(unitId);
            // Joining works only while the settlement melee is an active raid for this same
            // encounter; a sealed roster does not block it.
            if (melee == null || !melee.active || !melee.raiding || melee.encounterId != id || record == null || record.committed || record.cancelled || unit == null) return false;
            var existing = record.participants.Find(p => p.unitId == unitId);
            // Joining again counts as success only if the unit still links to the resident
            // recorded earlier.
            if (existing != null) return existing.residentId == (unit.residentId ?? "");
            // Refuses a unit whose resident is already on the roster, for example as a civilian.
            if (!string.IsNullOrEmpty(unit.residentId) && record.participants.Any(p => p.residentId == unit.residentId)) return false;
            record.participants.Add(new CampaignBattleParticipant { unitId = unitId, residentId = unit.residentId ?? "" }); return true;
        }
        /// <summary>
        /// Validation only: each report must name a distinct unit participant with an unchanged
        /// resident link and finite health, and each civilian loss must be a distinct living
        /// civilian participant. Null lists count as empty.
        /// </summary>
        public static bool CanCommit(CampaignState state, string id, IReadOnlyList<ExpeditionUnitReport> reports, IReadOnlyList<string> civilianLosses = null)
        {
            var record = Find(state, id); if (record == null || record.committed || record.cancelled || record.participants == null) return false;
            var seenUnits = new HashSet<string>(StringComparer.Ordinal); var seenResidents = new HashSet<string>(StringComparer.Ordinal);
            foreach (var report in reports ?? Array.Empty<ExpeditionUnitReport>())
            {
                var participant = record.participants.Find(p => p != null && p.unitId == report.UnitId && !string.IsNullOrEmpty(p.unitId));
                var unit = state.FindUnit(report.UnitId);
                if (participant == null || unit == null || !seenUnits.Add(unit.unitId) || (unit.residentId ?? "") != participant.residentId || float.IsNaN(report.HealthNormalized) || float.IsInfinity(report.HealthNormalized)) return false;
                if (!string.IsNullOrEmpty(participant.residentId))
                {
                    // seenResidents carries over into the loss loop below, so a resident reported
                    // through a unit cannot also be listed as a civilian loss.
                    if (!seenResidents.Add(participant.residentId) || state.villagePopulation?.residents?.Find(r => r.residentId == participant.residentId)?.population?.IsAlive != true) return false;
                    continue;
                }
            }
            // seenUnits is reused here to catch duplicate ids within civilianLosses.
            seenUnits.Clear();
            foreach (var residentId in civilianLosses ?? Array.Empty<string>())
            {
                if (string.IsNullOrEmpty(residentId) || !seenUnits.Add(residentId) || !seenResidents.Add(residentId) || !record.participants.Any(p => p != null && string.IsNullOrEmpty(p.unitId) && p.residentId == residentId)) return false;
                var resident = state.villagePopulation?.residents?.Find(r => r.residentId == residentId);
                if (resident == null || resident.population?.IsAlive != true) return false;
            }
            return true;
        }
    }
}
