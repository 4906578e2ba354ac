/*
 * Keeps the settlement's livestock pens consistent and moves them through time. Normalize repairs
 * loaded state in place: it removes duplicate pens and animals, clamps counters and drops broken
 * grazing trips. Pen, SetSpecies and Claim set up a pen and its starter pair. Advance replays
 * every elapsed day for feeding, ageing, product growth and breeding. NextJob and Minutes pick a
 * villager's next task and its duration, and most calls read the shared campaign state through
 * State.
 */
using System.Collections.Generic;
using System.Linq;
using TopDownActionRPG.Campaign;

namespace TopDownActionRPG.Settlement
{
    public static class LivestockHusbandry
    {
        /// <summary>
        /// Fixed capacity for legacy pens, which have no enclosure to measure.
        /// </summary>
        public const int Capacity = 4;
        public const string Hay = "resource_hay";
        public const string Wool = "resource_wool";
        public const string Meat = "food_mutton";
        public static LivestockState State => CampaignSession.State.livestock;
        /// <summary>
        /// Afterwards later code can rely on non-null lists and in-range values. Pens with a null
        /// or empty building id are removed, and only the first pen for each building id is kept.
        /// </summary>
        public static void Normalize(LivestockState state)
        {
            state.pens ??= new();
            state.grazedGround ??= new();
            TopDownActionRPG.World.GrassRegrowth.Normalize(state.grazedGround);
            // A non-finite value falls back to 0, and a finite one is held between 0 and just
            // below 15.
            state.grassRecoveryMinutes = float.IsFinite(state.grassRecoveryMinutes) ? System.Math.Clamp(state.grassRecoveryMinutes, 0f, 14.999f) : 0f;
            // The animal id set spans all pens, so an id already seen in an earlier pen is removed
            // from every later pen.
            var pens = new HashSet<string>(); var animals = new HashSet<string>();
            state.pens.RemoveAll(p => p == null || string.IsNullOrEmpty(p.buildingId) || !pens.Add(p.buildingId));
            foreach (var p in state.pens)
            {
                // Fattening is normalized before the retained count is recomputed. The species id
                // is rewritten to the one LivestockSpecies.For resolves, so the stored id matches
                // the species the rest of the code uses.
                PigFattening.Normalize(p); p.retainedAnimals = LivestockSlaughterPolicy.Retained(p); p.speciesId = LivestockSpecies.For(p).Id; p.sheep ??= new();
                p.sheep.RemoveAll(s => s == null || string.IsNullOrEmpty(s.id) || !animals.Add(s.id)); p.labor = float.IsFinite(p.labor) ? System.Math.Max(0f, p.labor) : 0f;
                p.pastureCells ??= new(); p.pastureCapacity = System.Math.Max(0, p.pastureCapacity); p.usableCells = System.Math.Max(0, p.usableCells);
                p.grazingStartDay = System.Math.Max(0, p.grazingStartDay);
                p.storedHay = System.Math.Max(0, p.storedHay); p.cargoHay = System.Math.Max(0, p.cargoHay);
                // A pending slaughter whose target is no longer in the pen is cancelled.
                if (!p.sheep.Any(s => s.id == p.slaughterId)) LivestockSlaughterPolicy.Cancel(p);
                foreach (var animal in p.sheep)
                {
                    (animal.motion ??= new()).Normalize(); animal.maturityDays = LivestockSpecies.For(p).MaturityDays; animal.age = System.Math.Max(0, animal.age); animal.woolDays = System.Math.Clamp(animal.woolDays, 0, LivestockSpecies.For(p).ProductDays);
                    // Grass eaten is capped at one day's need, so FedOnDay never sees more than a
                    // full ration.
                    animal.hungryDays = System.Math.Max(0, animal.hungryDays); animal.grazingDay = System.Math.Max(0, animal.grazingDay); animal.grassEaten = System.Math.Clamp(animal.grassEaten, 0, LivestockSpecies.For(p).DailyGrass);
                    animal.grazingMinutes = float.IsFinite(animal.grazingMinutes) ? System.Math.Clamp(animal.grazingMinutes, 0f, 45f) : 0f;
                }
                LivestockCare.Normalize(p);
                var trip = p.grazingTrip;
                if (trip != null)
                {
                    // Trip membership is limited to animals still in this pen, with no repeats.
                    trip.animals = (trip.animals ?? new()).Where(id => p.sheep.Any(a => a.id == id)).Distinct().ToList();
                    trip.cells ??= new(); trip.stage = System.Math.Clamp(trip.stage, 0, 3);
                    trip.day = System.Math.Max(1, trip.day); trip.initialGrass = System.Math.Max(1, trip.initialGrass);
                    // A trip with no animals or a non-finite target is discarded; a trip with no
                    // cells left moves straight to its last stage, 3.
                    if (trip.animals.Count == 0 || !float.IsFinite(trip.target.x) || !float.IsFinite(trip.target.y)) p.grazingTrip = null;
                    else if (trip.cells.Count == 0) trip.stage = 3;
                }
            }
            // Transfers are normalized after every pen has been repaired.
            LivestockTransfers.Normalize(state);
        }
        /// <summary>
        /// Creates and registers a pen on its first request, with lastDay set to today, so Advance
        /// does not replay days before the pen existed.
        /// </summary>
        public static LivestockPenState Pen(string id, string defaultSpeciesId = "sheep")
        {
            var pen = State.pens.FirstOrDefault(p => p.buildingId == id); if (pen != null) return pen;
            pen = new LivestockPenState { buildingId = id, speciesId = defaultSpeciesId, lastDay = CampaignSession.Settlement.day }; State.pens.Add(pen); return pen;
        }
        /// <summary>
        /// Starter flags are kept per species; sheep and any unlisted species share the general
        /// flag.
        /// </summary>
        public static bool StarterClaimed(LivestockPenState p) => LivestockSpecies.For(p).Id switch { "pig" => State.pigStarterClaimed, "cow" => State.cowStarterClaimed, "chicken" => State.chickenStarterClaimed, _ => State.starterClaimed };
        /// <summary>
        /// Refused unless the species id is known and the pen is empty, not on a grazing trip and
        /// not part of a transfer. On success it resets slaughter, fattening, breeding, care and
        /// job state, and recomputes capacity with the new species' rule.
        /// </summary>
        public static bool SetSpecies(LivestockPenState p, string speciesId)
        {
            if (!LivestockSpecies.All.Any(s => s.Id == speciesId) || p.sheep.Count > 0 || p.grazingTrip != null || LivestockTransfers.Involved(p.buildingId)) return false;
            p.automaticSlaughter = p.automaticSlaughterTarget = false; p.retainedAnimals = 2; p.fatteningEnabled = false;
            p.speciesId = speciesId; p.breedingDays = 0; p.slaughterId = null; p.care = null; p.job = null; p.labor = 0; p.pastureCapacity = LivestockSpecies.For(p).DailyGrass > 0 ? p.usableCells / LivestockSpecies.For(p).SpacePerAnimal : p.grassCells / LivestockSpecies.For(p).GrassPerAnimal; return true;
        }
        /// <summary>
        /// Grants a one-time starter pair per species and requires the research, an empty valid
        /// pasture and room for at least two animals. The pair are one female and one male, created
        /// already adult because their age equals MaturityDays.
        /// </summary>
        public static bool Claim(LivestockPenState p)
        {
            if (!ResearchProgression.Unlocked("animal_husbandry") || StarterClaimed(p) || p.sheep.Count != 0 || !p.pastureValid || p.pastureCapacity < 2) return false;
            if (LivestockSpecies.For(p) == LivestockSpecies.Pig) State.pigStarterClaimed = true;
            else if (LivestockSpecies.For(p) == LivestockSpecies.Cow) State.cowStarterClaimed = true;
            else if (LivestockSpecies.For(p) == LivestockSpecies.Chicken) State.chickenStarterClaimed = true;
            else State.starterClaimed = true;
            p.sheep.Add(NewAnimal(p, true, LivestockSpecies.For(p).MaturityDays)); p.sheep.Add(NewAnimal(p, false, LivestockSpecies.For(p).MaturityDays));
            return true;
        }
        static LivestockAnimalState NewAnimal(LivestockPenState pen, bool female, int age = 0) => new() { id = CampaignSession.AllocateRuntimeId(LivestockSpecies.For(pen).Id, true), female = female, age = age, maturityDays = LivestockSpecies.For(pen).MaturityDays };
        /// <summary>
        /// A species with no daily grass need counts as fed only while the pasture is valid and not
        /// over capacity. A grazer counts as fed on the day grazing started, and otherwise only if
        /// it grazed on that exact day and ate the full need.
        /// </summary>
        public static bool FedOnDay(LivestockPenState pen, LivestockAnimalState animal, int day)
        {
            int need = LivestockSpecies.For(pen).DailyGrass;
            if (need == 0) return pen.pastureValid && pen.sheep.Count <= pen.pastureCapacity;
            return day == pen.grazingStartDay || (animal.grazingDay == day && animal.grassEaten >= need);
        }
        /// <summary>
        /// Simulates each missed day one at a time. For example, with lastDay 5 and day 7 it
        /// evaluates days 5 and 6 and leaves lastDay at 7.
        /// </summary>
        public static void Advance(LivestockPenState p, int day)
        {
            var species = LivestockSpecies.For(p);
            while (p.lastDay < day)
            {
                p.lastDay++; int completedDay = p.lastDay - 1;
                // Breeding needs every animal in the pen fed on the completed day, not just the
                // parents.
                bool partners = p.pastureValid && p.sheep.All(s => FedOnDay(p, s, completedDay));
                // Hunger resets on a fed day and grows otherwise. Only fed animals that are not
                // reserved for a transfer age and gain product days, capped at ProductDays.
                foreach (var s in p.sheep)
                { bool fed = FedOnDay(p, s, completedDay); s.hungryDays = fed ? 0 : s.hungryDays + 1; if (fed && !LivestockTransfers.Reserved(s.id)) { s.age++; if (species.Produces(s)) s.woolDays = System.Math.Min(species.ProductDays, s.woolDays + 1); } }
                // A parent must be adult and must be neither the slaughter target nor reserved for
                // a transfer.
                bool female = p.sheep.Any(s => s.Adult && s.female && s.id != p.slaughterId && !LivestockTransfers.Reserved(s.id));
                bool male = p.sheep.Any(s => s.Adult && !s.female && s.id != p.slaughterId && !LivestockTransfers.Reserved(s.id));
                // The counter grows only while there is free room, so a full pen pauses breeding
                // but keeps its progress; losing either parent resets it.
                if (partners && female && male && LivestockTransfers.Free(p) > 0) p.breedingDays++; if (!(female && male)) p.breedingDays = 0;
                // The newborn's sex alternates with herd size: an even count before the birth
                // gives a female.
                if (partners && p.breedingDays >= ResearchProgression.BreedingDays(species.BreedingDays) && LivestockTransfers.Free(p) > 0)
                { p.sheep.Add(NewAnimal(p, p.sheep.Count % 2 == 0)); p.breedingDays = 0; }
                if (!p.sheep.Any(s => s.id == p.slaughterId)) LivestockSlaughterPolicy.Cancel(p);
            }
        }
        public static bool IsWinter(int day) => SettlementSeasons.At(CampaignSession.Settlement, day) == SettlementSeason.Winter;
        public static string NextJob(LivestockPenState p, TopDownActionRPG.Items.ItemInventory2D inventory, int day)
        {
            // Refresh runs before the checks so the slaughter target is current, and slaughter
            // takes priority over collecting products.
            if (p.paused || inventory == null) return null; LivestockSlaughterPolicy.Refresh(p);
            if (p.slaughterId != null && p.sheep.Any(s => s.id == p.slaughterId && !PigFattening.Reserved(p, s.id) && !LivestockTransfers.Reserved(s.id))) return "slaughter";
            if (p.sheep.Any(s => LivestockSpecies.For(p).Ready(s) && !LivestockTransfers.Reserved(s.id))) return LivestockSpecies.For(p).CollectionJob;
            return null;
        }
        /// <summary>
        /// Moves hay held in storedHay and cargoHay into the inventory and returns true when there
        /// is none. Otherwise the fields are cleared only inside the transaction callback, so a
        /// failed exchange keeps them for the next call.
        /// </summary>
        public static bool RecoverLegacyHay(LivestockPenState p, TopDownActionRPG.Items.ItemInventory2D inventory)
        {
            int amount = p.storedHay + p.cargoHay; if (amount == 0) return true;
            return inventory != null && inventory.TryExchangeTransaction(System.Array.Empty<TopDownActionRPG.Items.ItemAmount>(), new[] { new TopDownActionRPG.Items.ItemAmount(CampaignSession.FindItemDefinition(Hay), amount, 0) }, () =>
            { p.storedHay = p.cargoHay = 0; return true; });
        }
        /// <summary>
        /// Slaughter uses the species value, or 120 when no pen is given; eggs take 30 and every
        /// other job 60.
        /// </summary>
        public static int Minutes(string job, LivestockPenState pen = null) => job switch
        {
            "slaughter" => pen == null ? 120 : LivestockSpecies.For(pen).SlaughterMinutes,
            "eggs" => 30,
            _ => 60
        };
    }
}
