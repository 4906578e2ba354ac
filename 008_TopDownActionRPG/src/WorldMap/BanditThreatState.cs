/*
 * Holds the saved bandit camp and its single raid on the village, plus the rules that move them
 * along. Ensure creates the camp over a found approach route. Advance runs a readiness timer,
 * launches the raid and moves it through its marching phases, and Resolve applies a finished melee
 * and sends escaped raiders home. Normalize checks loaded data against a headcount identity and
 * throws rather than recreate soldiers. BanditThreatText turns camp, raid and clearing state into
 * localized status lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using TopDownActionRPG.Campaign;
using TopDownActionRPG.Combat;
using TopDownActionRPG.Food;
using TopDownActionRPG.Settlement;

namespace TopDownActionRPG.WorldMap
{
    /// <summary>
    /// Per-raider data while a raid plays out. Cargo holds carried food lots, which a victorious
    /// clearing later takes as recovered; participantId must be nonempty and unique within its
    /// raid.
    /// </summary>
    [Serializable]
    public sealed class BanditRaiderState
    {
        public string participantId;
        public List<FoodLot> cargo = new List<FoodLot>();
        public bool reacting;
        public bool fleeing;
        public Vector2 combatAnchor;
        public Vector2 lootPoint;
        public bool hasLootPoint;
        public float chaseSeconds;
        public float quietSeconds;
        public float loadingSeconds;
    }

    /// <summary>
    /// Raid counts are nested: returnedMembers never exceeds escapedMembers, which never exceeds
    /// members minus casualties.
    /// </summary>
    [Serializable]
    public sealed class BanditRaidState
    {
        public string id;
        public string encounterId;
        public int members;
        public int casualties;
        public BanditRaidPhase phase;
        public WorldArmyJourney journey;
        public bool victory;
        public bool departureAnnounced;
        public bool arrivalAnnounced;
        public bool withdrawing;
        public float localSeconds;
        public Vector2 exit;
        public int escapedMembers;
        public int returnedMembers;
        public int goodsLost;
        public List<BanditRaiderState> raiders = new List<BanditRaiderState>();
        public WorldArmyJourney returnJourney;
    }

    /// <summary>
    /// Headcounts obey originalStrength = garrison + clearingCasualties, plus members minus
    /// returnedMembers while a raid exists. Strength 4 sending 2 leaves garrison 2; one returning
    /// gives garrison 3 and returnedMembers 1, still 2 + 3 − 1 = 4.
    /// </summary>
    [Serializable]
    public sealed class BanditCampState
    {
        public string id;
        public int seed;
        public int garrison;
        public int originalStrength;
        public BanditRaidState raid;
        public BanditClearingState clearing;
        public int clearingCasualties;
        public bool cleared;
        public double clearedMinute;
        /// <summary>
        /// A negative value means the readiness timer is stopped; Advance sets it to the current
        /// minute once the village becomes raidable.
        /// </summary>
        public double readySince = -1d;
        public List<int> approach = new List<int>();
    }

    /// <summary>
    /// Default raid tuning. The rules below floor campStrength, maximumRaiders and readinessMinutes
    /// at 1 and travelMinutes at 60.
    /// </summary>
    [Serializable]
    public sealed class BanditRaidSettings
    {
        public int campStrength = 4;
        public int maximumRaiders = 2;
        public int readinessMinutes = 360;
        public int travelMinutes = 1440;
        public int warningMinutes = 600;
        public float enemyHealth = 65f;
        public float enemySpeed = 1.8f;
        public float enemyDamage = 9f;
        public int carryingCapacity = 8;
        public float loadingSeconds = 4f;
        public float maximumLocalSeconds = 180f;
        public float awarenessRadius = 3.5f;
        public float assistanceRadius = 5f;
        public float pursuitRadius = 4f;
        public float pursuitSeconds = 6f;
        public float quietSeconds = 3f;
        public float fleeHealthFraction = .3f;
        public float retreatLossFraction = .5f;
    }

    public static class BanditThreatRules
    {
        public static bool Active(BanditCampState camp) => !string.IsNullOrEmpty(camp?.raid?.id)
            && camp.raid.phase != BanditRaidPhase.Resolved;
        /// <summary>
        /// Runs Normalize first, so bad saved data throws before anything is made. A camp is
        /// created only when none exists and the approach has at least two entries, with an id
        /// built from the map seed.
        /// </summary>
        public static void Ensure(WorldMapState map, BanditRaidSettings settings)
        {
            Normalize(map);
            if (map.banditCamp != null) return;
            var route = WorldArmyTravel.FindApproach(WorldCaravanTravel.Geography(map));
            if (route.Count < 2) return;
            int strength = Math.Max(1, settings.campStrength); map.banditCamp = new BanditCampState {
                id = "bandit_camp:" + map.seed, seed = map.seed,
                garrison = strength, originalStrength = strength, approach = route };
        }
        public static bool Advance(WorldMapState map, SiegeCampaignState legacy, double now,
            int defendable, bool otherEncounter, BanditRaidSettings settings)
        {
            var camp = map.banditCamp; if (camp == null) return false;
            // Advance reports true whenever it changes camp state; a cleared camp or a running
            // clearing leaves it untouched.
            if (camp.cleared || BanditClearingRules.Active(camp)) return false;
            // A camp keeps one raid. While that raid exists, even when Resolved, only its arrivals
            // advance and no new raid starts.
            if (camp.raid is BanditRaidState raid) {
                if (raid.phase == BanditRaidPhase.Returning
                    && now >= raid.returnJourney.arrivalMinute) {
                    // Escaped raiders rejoin the garrison only on arriving home, and
                    // returnedMembers records them so the headcount identity stays balanced.
                    camp.garrison += raid.escapedMembers; raid.returnedMembers = raid.escapedMembers;
                    raid.phase = BanditRaidPhase.Resolved; return true;
                }
                if (raid.phase == BanditRaidPhase.Inbound && now >= raid.journey.arrivalMinute) {
                    raid.phase = BanditRaidPhase.Arrived; return true;
                }
                return false;
            }
            // Any of these conditions stops the readiness timer; that counts as a change only if
            // the timer was running.
            bool inactive = defendable <= 0 || otherEncounter || legacy?.HasScheduledAttack == true || legacy?.inProgress == true;
            if (inactive) { if (camp.readySince < 0d) return false; camp.readySince = -1d; return true; }
            // The first ready call starts the timer. The raid leaves only after readinessMinutes
            // (at least 1) pass without interruption, and only while the garrison is above zero.
            if (camp.readySince < 0d) { camp.readySince = now; return true; }
            if (now < camp.readySince + Math.Max(1, settings.readinessMinutes) || camp.garrison <= 0) return false;
            // Raid size is the least of garrison, maximumRaiders (at least 1) and defendable;
            // garrison 4, maximumRaiders 2 and defendable 1 send one raider.
            int members = Math.Min(camp.garrison, Math.Min(Math.Max(1, settings.maximumRaiders), defendable));
            // Members leave the garrison at once, so the headcount identity holds while
            // returnedMembers is still 0.
            string id = camp.id + ":raid:1"; camp.garrison -= members;
            camp.raid = new BanditRaidState { id = id, members = members,
                journey = new WorldArmyJourney { id = id, seed = map.seed, departureMinute = now,
                    travelMinutes = Math.Max(60, settings.travelMinutes),
                    arrivalMinute = now + Math.Max(60, settings.travelMinutes),
                    route = new List<int>(camp.approach) } };
            return true;
        }

        /// <summary>
        /// Applies a finished melee only while the raid is Fighting and the melee carries the
        /// raid's encounter id. The raid ends Resolved unless living raiders escaped during a
        /// raiding battle, in which case it turns to Returning.
        /// </summary>
        public static bool Resolve(BanditCampState camp, SettlementMeleeState battle,
            double now = double.NaN)
        {
            var raid = camp?.raid;
            if (raid == null || raid.phase != BanditRaidPhase.Fighting
                || battle == null || !battle.resolved || battle.encounterId != raid.encounterId)
                return false;
            raid.casualties = battle.participants.Count(p =>
                p.team == SettlementMeleeTeam.Raider && p.combat.health <= 0f);
            raid.goodsLost = battle.raidGoodsLost;
            raid.victory = battle.victory;
            raid.phase = BanditRaidPhase.Resolved;
            raid.escapedMembers = battle.participants.Count(p =>
                p.team == SettlementMeleeTeam.Raider && p.combat.health > 0f && p.escaped);
            if (raid.escapedMembers > 0 && battle.raiding) {
                // With no minute supplied, the return leaves at the inbound arrival minute; it
                // reuses the inbound travel time and follows the approach reversed.
                if (!double.IsFinite(now)) now = raid.journey.arrivalMinute;
                raid.returnJourney = new WorldArmyJourney {
                    id = raid.id + ":return", seed = camp.seed, departureMinute = now,
                    travelMinutes = raid.journey.travelMinutes,
                    arrivalMinute = now + raid.journey.travelMinutes,
                    route = camp.approach.AsEnumerable().Reverse().ToList() };
                raid.phase = BanditRaidPhase.Returning;
            }
            return true;
        }

        /// <summary>
        /// Drops placeholders before validating: an unstarted clearing, a camp with every field at
        /// its default, and a raid with no id, encounter, members or route.
        /// </summary>
        public static void Normalize(WorldMapState map)
        {
            var camp = map.banditCamp; if (camp == null) return;
            static bool EmptyRaid(BanditRaidState r) => r == null || (string.IsNullOrEmpty(r.id)
                && string.IsNullOrEmpty(r.encounterId) && r.members == 0 && r.casualties == 0
                && r.phase == BanditRaidPhase.Inbound && (r.journey?.route == null || r.journey.route.Count == 0));
            static bool Route(List<int> route) => route != null && route.Count > 1
                && route.All(c => c >= 0 && c < 98304);
            if (camp.clearing is BanditClearingState trip && string.IsNullOrEmpty(trip.id)
                && trip.journey?.route?.Count is null or 0) camp.clearing = null;
            if (string.IsNullOrEmpty(camp.id) && camp.originalStrength == 0
                && camp.garrison == 0 && (camp.approach == null || camp.approach.Count == 0) && EmptyRaid(camp.raid)) {
                map.banditCamp = null; return;
            }
            if (EmptyRaid(camp.raid)) camp.raid = null;
            var raid = camp.raid;
            if (raid != null) {
                // Null lists are replaced first because the checks below enumerate raiders and
                // their cargo.
                raid.raiders ??= new List<BanditRaiderState>();
                foreach (var looter in raid.raiders) if (looter != null)
                    looter.cargo ??= new List<FoodLot>();
            }
            bool valid = !string.IsNullOrEmpty(camp.id) && camp.seed == map.seed
                && camp.originalStrength > 0 && camp.garrison >= 0
                && double.IsFinite(camp.readySince) && Route(camp.approach);
            if (raid != null) {
                // Besides the headcount identity, the inbound journey must keep the raid id and
                // map seed and follow the approach exactly. Its times must be finite and agree
                // within .01. A Fighting, Resolved or Returning raid must name its encounter.
                valid &= !string.IsNullOrEmpty(raid.id) && raid.members > 0
                    && raid.members + camp.garrison - raid.returnedMembers
                        + camp.clearingCasualties == camp.originalStrength
                    && raid.casualties >= 0 && raid.casualties <= raid.members
                    && Enum.IsDefined(typeof(BanditRaidPhase), raid.phase)
                    && raid.journey != null
                    && raid.journey.id == raid.id && raid.journey.seed == map.seed
                    && Route(raid.journey.route) && double.IsFinite(raid.journey.departureMinute)
                    && double.IsFinite(raid.journey.arrivalMinute)
                    && double.IsFinite(raid.journey.travelMinutes) && raid.journey.travelMinutes > 0
                    && Math.Abs(raid.journey.arrivalMinute - raid.journey.departureMinute
                        - raid.journey.travelMinutes) < .01
                    && raid.journey.route.SequenceEqual(camp.approach)
                    && raid.journey.arrivalMinute > raid.journey.departureMinute
                    && (raid.phase is (not BanditRaidPhase.Fighting
                        and not BanditRaidPhase.Resolved and not BanditRaidPhase.Returning)
                        || !string.IsNullOrEmpty(raid.encounterId));
                valid &= raid.escapedMembers >= 0 && raid.returnedMembers >= 0
                    && raid.returnedMembers <= raid.escapedMembers
                    && raid.escapedMembers <= raid.members - raid.casualties
                    && float.IsFinite(raid.localSeconds) && raid.localSeconds >= 0
                    && float.IsFinite(raid.exit.x) && float.IsFinite(raid.exit.y)
                    && raid.raiders.Count <= raid.members
                    && raid.raiders.All(r => r != null && !string.IsNullOrEmpty(r.participantId)
                        && float.IsFinite(r.loadingSeconds) && r.loadingSeconds >= 0
                        && float.IsFinite(r.chaseSeconds) && r.chaseSeconds >= 0
                        && float.IsFinite(r.quietSeconds) && r.quietSeconds >= 0
                        && float.IsFinite(r.combatAnchor.x) && float.IsFinite(r.combatAnchor.y)
                        && float.IsFinite(r.lootPoint.x) && float.IsFinite(r.lootPoint.y)
                        && r.cargo.All(c => c != null && !string.IsNullOrEmpty(c.itemId)
                            && c.quantity > 0 && c.expiresOnDay >= 0))
                    && raid.raiders.Select(r => r.participantId).Distinct().Count()
                        == raid.raiders.Count;
                // A return journey is required once the raid is Returning or has brought members
                // back, and must follow the approach reversed.
                if (raid.phase is BanditRaidPhase.Returning || raid.returnedMembers > 0)
                    valid &= raid.returnJourney != null
                        && raid.returnJourney.id == raid.id + ":return"
                        && raid.returnJourney.seed == camp.seed && Route(raid.returnJourney.route)
                        && raid.returnJourney.route.SequenceEqual(
                            camp.approach.AsEnumerable().Reverse())
                        && double.IsFinite(raid.returnJourney.departureMinute)
                        && double.IsFinite(raid.returnJourney.arrivalMinute)
                        && raid.returnJourney.travelMinutes > 0
                        && Math.Abs(raid.returnJourney.arrivalMinute
                            - raid.returnJourney.departureMinute
                            - raid.returnJourney.travelMinutes) < .01;
            } else valid &= camp.garrison + camp.clearingCasualties == camp.originalStrength;
            if (!valid) throw new System.IO.InvalidDataException("Invalid saved bandit camp or raid; refusing to recreate soldiers or reroll the journey.");
        }
    }

    [CreateAssetMenu(menuName = "Top-Down RPG/Bandit raid rules")]
    public sealed class BanditThreatSettingsAsset : ScriptableObject
    {
        static readonly BanditRaidSettings fallback = new();
        public BanditRaidSettings rules = new();
        static BanditThreatSettingsAsset configuration;
        /// <summary>
        /// Loads the asset on first use and caches it. If loading yields nothing, the defaults are
        /// returned and the cache stays null, so the next access tries loading again.
        /// </summary>
        public static BanditRaidSettings Rules => (configuration ??=
                Presentation.ArtResources.Load<BanditThreatSettingsAsset>(
                    "Settlement/BanditThreatSettings"))?.rules ?? fallback;
    }

    public static class BanditThreatText
    {
        /// <summary>
        /// Gives an empty string for no camp. A cleared camp shows the cleared text plus any
        /// running clearing notice. Otherwise it shows garrison and raid size, the raid phase, a
        /// result line once Resolved or Returning, and the clearing notice while one runs.
        /// </summary>
        public static string Description(BanditCampState camp, double? now = null)
        {
            if (camp == null) return "";
            if (camp.cleared) return Localization.GameLocalization.Get("bandit.cleared")
                + (BanditClearingRules.Active(camp)
                    ? "\n" + ClearingNotice(camp, now ?? CampaignMinute()) : "");
            var raid = camp.raid;
            string text = Localization.GameLocalization.Format("bandit.camp_details",
                camp.garrison, raid?.members ?? 0) + " · "
                + Localization.GameLocalization.Get(raid == null
                    ? "bandit.dormant" : "bandit.phase." + raid.phase.ToString());
            if (raid is { phase: BanditRaidPhase.Resolved or BanditRaidPhase.Returning })
                text += "\n" + Localization.GameLocalization.Format("bandit.result",
                    raid.casualties, raid.goodsLost);
            if (BanditClearingRules.Active(camp))
                text += "\n" + ClearingNotice(camp, now ?? CampaignMinute());
            return text;
        }
        /// <summary>
        /// Counts minutes from the start of day 1; day 2 at 6:30 gives 1440 + 360 + 30 = 1830.
        /// </summary>
        static double CampaignMinute() => (CampaignSession.Settlement.day - 1) * 1440d
            + CampaignSession.Settlement.hour * 60 + CampaignSession.Settlement.minute;
        /// <summary>
        /// Expects a non-null clearing. The ETA appears only while marching, taken from the return
        /// leg when Returning. 125.2 minutes left rounds up to 126 and reads as 2 h 6 min; a passed
        /// arrival shows 0.
        /// </summary>
        public static string ClearingNotice(BanditCampState camp, double now)
        {
            var trip = camp.clearing;
            string text = Localization.GameLocalization.Get("bandit.clear_phase."
                + trip.phase.ToString());
            var journey = trip.phase == BanditClearingPhase.Returning
                ? trip.returnJourney : trip.journey;
            if (trip.phase is BanditClearingPhase.Outbound or BanditClearingPhase.Returning) {
                int minutes = Mathf.Max(0, Mathf.CeilToInt((float)(journey.arrivalMinute - now)));
                text += " · " + Localization.GameLocalization.Format("bandit.clear_eta",
                    minutes / 60, minutes % 60);
            }
            return text;
        }
        /// <summary>
        /// Outside Inbound it names the escaped count when Returning and the full membership
        /// otherwise.
        /// </summary>
        public static string Notice(BanditRaidState raid, double now)
        {
            if (raid.phase != BanditRaidPhase.Inbound) return Localization.GameLocalization.Format(
                "bandit.notice_local",
                raid.phase == BanditRaidPhase.Returning
                    ? raid.escapedMembers : raid.members,
                Localization.GameLocalization.Get("bandit.phase." + raid.phase));
            int total = Mathf.Max(0, Mathf.CeilToInt((float)(raid.journey.arrivalMinute - now)));
            // Distant raids show whole hours rounded up and closer ones an hour-minute countdown;
            // with warningMinutes 600, 601 minutes shows 11 hours while 600 shows 10 and 0.
            return total > BanditThreatSettingsAsset.Rules.warningMinutes
                ? Localization.GameLocalization.Format("bandit.departure", raid.members,
                    Mathf.CeilToInt(total / 60f))
                : Localization.GameLocalization.Format("bandit.countdown", raid.members,
                    total / 60, total % 60);
        }
    }
}
