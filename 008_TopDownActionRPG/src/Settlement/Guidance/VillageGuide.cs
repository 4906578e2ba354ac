/*
 * Runs an ordered onboarding checklist. VillageGuideState picks one of two fixed step lists: the
 * founding list when founding is set, otherwise the standard list. Gameplay reports facts through
 * Record, which keeps only facts that some step in either list requires. Advance then moves to the
 * next step once the current step's requirements are all recorded, or when skip is set. Passing
 * the last step marks the guide finished and disables it. Normalize repairs loaded state: it drops
 * unknown facts and foreign acknowledgements and, if stepId is not in the active list, points it
 * at the first unacknowledged step.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TopDownActionRPG.Settlement.Guidance
{
    public sealed class VillageGuideStep
    {
        public readonly string Id;
        public readonly string Action;
        public readonly string[] Requirements;

        /// <summary>
        /// With no requirements the params array is empty, so All over it is true and a step like
        /// "welcome" is ready at once.
        /// </summary>
        public VillageGuideStep(string id, string action, params string[] requirements)
        {
            Id = id;
            Action = action;
            Requirements = requirements;
        }
    }

    public static partial class VillageGuideRules
    {
        /// <summary>
        /// Array order is progression order. The first argument is the step id, the second its
        /// action, and the rest are the facts the step requires.
        /// </summary>
        public static readonly VillageGuideStep[] Steps = new[]
        {
            new VillageGuideStep("welcome", "home"),
            new VillageGuideStep("camera", "home", "camera_move", "camera_zoom", "select_home"),
            new VillageGuideStep("workers", "work", "lumberjack", "miner", "builder", "hunter"),
            new VillageGuideStep("gather", "orders", "mark_trees", "mark_stone", "mark_berries"),
            new VillageGuideStep("logistics", "stock", "open_stock", "select_villager"),
            new VillageGuideStep("study", "build_study", "study_built", "scholar"),
            new VillageGuideStep("books", "study", "paper_ordered", "paper_ready"),
            new VillageGuideStep("research", "research", "farming_unlocked"),
            new VillageGuideStep("housing", "build_home", "spare_home"),
            new VillageGuideStep("village", "home", "food_reserve")
        };
        /// <summary>
        /// Used instead of Steps when state.founding is set. Both lists start with "welcome", so
        /// the default stepId is valid in either.
        /// </summary>
        static readonly VillageGuideStep[] FoundingSteps = new[]
        {
            new VillageGuideStep("welcome", "home"),
            new VillageGuideStep("opening_work", "work", "builder", "mark_trees", "mark_stone"),
            new VillageGuideStep("opening_store", "build_storehouse", "storehouse_built"),
            new VillageGuideStep("opening_home", "build_home", "first_home"),
            new VillageGuideStep("opening_settle", "build_well", "founders_housed", "well_built"),
            new VillageGuideStep("opening_food", "orders", "food_delivered"),
            new VillageGuideStep("opening_field", "farm", "field_planted"),
            new VillageGuideStep("opening_stable", "home", "founding_stable")
        };
        public static readonly string[] Topics = new[]
        {
            "controls", "families", "labor", "food", "logistics", "building",
            "production", "research", "farming", "livestock", "mood",
            "trade", "military", "saving"
        };
        /// <summary>
        /// A null state gets the standard list.
        /// </summary>
        public static VillageGuideStep[] For(VillageGuideState state) =>
            state != null && state.founding ? FoundingSteps : Steps;
        /// <summary>
        /// Returns -1 when stepId is not in the active list, for example after founding changes
        /// while stepId still names a step from the other list.
        /// </summary>
        public static int Index(VillageGuideState state) =>
            Array.FindIndex(For(state), s => s.Id == state?.stepId);
        /// <summary>
        /// An index of -1 falls back to the first step instead of throwing.
        /// </summary>
        public static VillageGuideStep Current(VillageGuideState state) =>
            For(state)[Math.Max(0, Index(state))];
        public static void Normalize(VillageGuideState state)
        {
            // A null list is replaced with an empty one. Facts are deduplicated and restricted to
            // those some step requires.
            state.facts = (state.facts ?? new List<string>()).Where(IsKnownFact).Distinct().ToList();
            var steps = For(state);
            // Only ids from the active list are kept, so acknowledgements from the other list are
            // dropped.
            state.acknowledgedSteps = (state.acknowledgedSteps ?? new List<string>()).Where(id => steps.Any(s => s.Id == id)).Distinct().ToList();
            if (Index(state) < 0)
                state.stepId = steps.FirstOrDefault(s => !state.acknowledgedSteps.Contains(s.Id))?.Id ?? steps[steps.Length - 1].Id;
            if (state.finished)
                state.enabled = false;
        }
        /// <summary>
        /// A fact is checked against both lists, so facts that only the other list requires are
        /// also kept.
        /// </summary>
        static bool IsKnownFact(string fact) =>
            fact != null && Steps.Concat(FoundingSteps).Any(s => s.Requirements.Contains(fact));
        /// <summary>
        /// Returns false for a null or disabled state, an unknown fact or a duplicate, and Add runs
        /// only after every check passes. state.facts must be non-null; the constructor and
        /// Normalize both guarantee this.
        /// </summary>
        public static bool Record(VillageGuideState state, string fact) =>
            state != null && state.enabled && IsKnownFact(fact) && !state.facts.Contains(fact) && Add(state, fact);
        static bool Add(VillageGuideState state, string fact)
        {
            state.facts.Add(fact);
            return true;
        }
        /// <summary>
        /// The current step is ready once every fact it requires has been recorded.
        /// </summary>
        static bool Ready(VillageGuideState state) => Current(state).Requirements.All(state.facts.Contains);
        public static bool Advance(VillageGuideState state, bool skip = false)
        {
            // Skip bypasses only the readiness check; a disabled or null state never advances.
            if (state == null || !state.enabled || (!skip && !Ready(state)))
                return false;
            var current = Current(state).Id;
            if (!state.acknowledgedSteps.Contains(current))
                state.acknowledgedSteps.Add(current);
            // For example, in the 8-step founding list, index 6 moves to "opening_stable". From
            // index 7, next is 8, which equals the length, so the guide finishes and stepId stays
            // on the last step.
            var next = Math.Max(0, Index(state)) + 1;
            var steps = For(state);
            if (next == steps.Length)
            {
                state.finished = true;
                state.enabled = false;
            }
            else state.stepId = steps[next].Id;
            return true;
        }
    }

    [Serializable]
    public sealed class VillageGuideState
    {
        public bool enabled, collapsed, finished, founding;
        public string stepId = "welcome";
        /// <summary>
        /// A new campaign starts enabled with founding false, so it uses the standard list.
        /// </summary>
        public static VillageGuideState NewCampaign() => new VillageGuideState { enabled = true };
        public List<string> facts = new List<string>(), acknowledgedSteps = new List<string>();
    }
}
