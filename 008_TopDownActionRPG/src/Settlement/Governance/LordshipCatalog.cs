/*
 * Serializable data shapes for the lordship system. LordshipCatalog holds authored definitions:
 * recipes, law groups, laws and court case templates with their choices. LordshipState and its
 * slot, case and relationship entries hold the mutable runtime progress. A freshly constructed
 * instance has empty, non-null arrays and lists, so a new catalog or state can be iterated without
 * null checks.
 */
using System;
using System.Linq;

namespace TopDownActionRPG.Settlement.Governance
{
    [Serializable]
    public sealed class LordshipCatalog
    {
        public int version = 1;
        public RecipeDefinition[] recipes = Array.Empty<RecipeDefinition>();
        public LawGroupDefinition[] groups = Array.Empty<LawGroupDefinition>();
        public LawDefinition[] laws = Array.Empty<LawDefinition>();
        public CaseDefinition[] cases = Array.Empty<CaseDefinition>();
        /// <summary>
        /// Returns the first law with a matching id, or null when none matches.
        /// </summary>
        public LawDefinition Law(string id) => laws.FirstOrDefault(x => x.id == id);
    }
    [Serializable]
    public sealed class RecipeRequirement
    {
        public string[] items = System.Array.Empty<string>();
        public float minimumFraction;
        public int distinctItems = 1;
    }
    [Serializable]
    public sealed class RecipeDefinition
    {
        public string id, nameKey, descriptionKey, soupColor, garnishColor, spriteResource;
        public int priority, quality;
        public RecipeRequirement[] requirements = System.Array.Empty<RecipeRequirement>();
    }
    [Serializable]
    public sealed class LawGroupDefinition { public string id, nameKey, defaultLaw; }
    [Serializable]
    public sealed class LawDefinition
    {
        public string id, group, nameKey, descriptionKey;
        /// <summary>
        /// A law defaults to a minimum of 3 days, and its work-end offset defaults to 0 hours.
        /// </summary>
        public int minimumDays = 3, workEndOffsetHours;
        /// <summary>
        /// The training multiplier defaults to 1, so a law that leaves it unset does not scale
        /// training.
        /// </summary>
        public float birthBonus, trainingMultiplier = 1f;
        public int familyFoodPerDay;
    }
    [Serializable]
    public sealed class CaseDefinition
    {
        public string id, titleKey, bodyKey, requiredLaw;
        /// <summary>
        /// Each case definition gets a default weight of 1.
        /// </summary>
        public int weight = 1;
        public CaseChoiceDefinition[] choices = System.Array.Empty<CaseChoiceDefinition>();
    }
    [Serializable]
    public sealed class CaseChoiceDefinition
    {
        public string id, nameKey, descriptionKey, queueLaw;
        public int foodA, foodB, moodA, moodB, relation;
        /// <summary>
        /// MemberwiseClone makes a shallow copy. Every field here is a string or an int, so
        /// changing the copy does not touch the catalog entry.
        /// </summary>
        public CaseChoiceDefinition Copy() { return (CaseChoiceDefinition)MemberwiseClone(); }
    }
    [Serializable]
    public sealed class LawSlotState { public string group, active, pending; public int activeDay, lockedUntil, pendingDay; }
    [Serializable]
    public sealed class CourtCaseState
    {
        public string id, definitionId, titleKey, bodyKey, partyA, partyB, partyAName, partyBName, choiceId;
        public int issuedDay, resolvedDay;
        public bool read, cancelled, announced;
        /// <summary>
        /// A resolvedDay of 0 means the case has not been resolved, so the resolution day must be
        /// non-zero to close a case. A cancelled case is never pending.
        /// </summary>
        public bool Pending => resolvedDay == 0 && !cancelled;
        public CaseChoiceDefinition[] choices = System.Array.Empty<CaseChoiceDefinition>();
    }
    [Serializable]
    public sealed class CivicRelationship { public string a, b; public int value; }
    [Serializable]
    public sealed class LordshipState
    {
        public bool initialized;
        /// <summary>
        /// The counter fields all start at 0 except sequence, which starts at 1.
        /// </summary>
        public int sequence = 1, lastRollDay, quietDays, lastResolvedDay, aidDay;
        public System.Collections.Generic.List<LawSlotState> laws = new System.Collections.Generic.List<LawSlotState>();
        public System.Collections.Generic.List<CourtCaseState> cases = new System.Collections.Generic.List<CourtCaseState>();
        public System.Collections.Generic.List<CivicRelationship> relationships = new System.Collections.Generic.List<CivicRelationship>();
        public System.Collections.Generic.List<string> aidedFamilies = new System.Collections.Generic.List<string>();
        /// <summary>
        /// Returns the first pending case in list order, or null when every case is resolved or
        /// cancelled.
        /// </summary>
        public CourtCaseState Pending => cases.FirstOrDefault(c => c.Pending);
    }
}
