/*
 * Composes the localized text for a livestock pen: Setup builds a checklist of requirement rows
 * and Format builds a status summary. Both read a LivestockPenState and work out the species on
 * each use with LivestockSpecies.For. The legacy flag and areaStatus key choose the enclosure
 * message, falling back to "pasture.open".
 */
using System.Linq;
using TopDownActionRPG.Food;
using TopDownActionRPG.Campaign;
using TopDownActionRPG.Localization;
using TopDownActionRPG.UI;

namespace TopDownActionRPG.Settlement
{
    /// <summary>Builds the setup checklist and status text for a livestock pen.</summary>
    static class LivestockPenDetails
    {
        /// <summary>
        /// Grazing species (DailyGrass above 0) are checked on usable cells and others on grass
        /// cells, each needing space for two animals, and the row is met when capacity is at least
        /// 2. The enclosure hint is empty once the pasture is valid. Care progress is labor divided
        /// by minutes per animal, cut to an integer: 15 of 60 minutes shows 25.
        /// </summary>
        public static string Setup(LivestockPenState state, bool legacy, string areaStatus) =>
            string.Join("\n",
                Row(GameLocalization.Get("livestock.setup_research"), ResearchProgression.Unlocked("animal_husbandry")),
                Row(GameLocalization.Get("livestock.setup_enclosure"), state.pastureValid),
                state.pastureValid ? "" : GameLocalization.Get(!legacy ? areaStatus ?? "pasture.open" : "pasture.legacy"),
                Row(LivestockSpecies.For(state).DailyGrass > 0
                        ? GameLocalization.Format("livestock.setup_space", state.usableCells,
                            LivestockSpecies.For(state).SpacePerAnimal * 2)
                        : GameLocalization.Format("livestock.setup_grass", state.grassCells, LivestockSpecies.For(state).GrassPerAnimal * 2),
                    state.pastureCapacity >= 2),
                Row(GameLocalization.Get("livestock.setup_animals"), state.sheep.Count > 0),
                GameLocalization.Get("livestock.setup_help"),
                state.care == null ? "" : GameLocalization.Format("livestock.batch_progress",
                    GameLocalization.Get("resident.work." + state.care.job), state.care.index, state.care.targets.Count,
                    (int)(100f * state.labor / state.care.minutesPerAnimal)));

        public static string Format(LivestockPenState state, bool legacy, string areaStatus)
        {
            string enclosure = !legacy ? areaStatus ?? "pasture.open" : "pasture.legacy";
            // Overcrowding replaces the enclosure message only when the pasture itself is valid.
            if (state.sheep.Count > state.pastureCapacity && state.pastureValid) enclosure = "pasture.overcrowded";
            string pigDetails = ReferenceEquals(LivestockSpecies.For(state), LivestockSpecies.Pig)
                ? "\n" + GameLocalization.Format("pig.feeding", state.feedCargo.Sum(l => l.quantity),
                    state.sheep.Count(a => a.extraMeat > 0))
                : "";
            int grass = LivestockSpecies.For(state).DailyGrass;
            // For grazing species this line replaces the pig feeding line rather than adding to
            // it. Grass eaten counts only animals whose record is from the current settlement day.
            if (grass > 0) pigDetails = "\n" + GameLocalization.Format("livestock.grazing", state.usableCells,
                state.sheep.Sum(a => a.grazingDay == CampaignSession.Settlement.day ? a.grassEaten : 0),
                state.sheep.Count * grass, state.sheep.Count(a => a.hungryDays > 0));
            LivestockGrazingTrip trip = state.grazingTrip;
            // An active grazing trip adds a line keyed by its stage.
            if (trip != null) pigDetails += "\n" + GameLocalization.Get("livestock.trip_" + trip.stage);
            // The details key for the species receives, in order: head count, capacity, grass
            // cells, adults, young, animals ready for the species check, and breeding days.
            return GameLocalization.Format(LivestockSpecies.For(state).DetailsKey,
                state.sheep.Count, state.pastureCapacity, state.grassCells, state.sheep.Count(s => s.Adult),
                state.sheep.Count(s => !s.Adult), state.sheep.Count(s => LivestockSpecies.For(state).Ready(s)),
                state.breedingDays) +
                "\n" + GameLocalization.Get(enclosure) + pigDetails +
                (state.paused ? "\n" + GameLocalization.Get("pasture.paused") : "") +
                (state.storedHay + state.cargoHay > 0 ? "\n" + GameLocalization.Get("pasture.recovery") : "");
        }
        static string Row(string text, bool met) => RequirementChecklist.Row(text, met);
    }
}
