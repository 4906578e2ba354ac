/*
 * Keeps a multi-animal care job on a livestock pen as a batch: one job, an ordinal-sorted list of
 * animal ids, and a cursor into that list. Ensure either moves an existing batch past animals that
 * are no longer eligible or starts a new one from the job LivestockHusbandry picks, splitting that
 * job's minutes evenly over the targets. Output reports what the current target would yield, and
 * Commit applies it and advances the cursor, dropping the batch once the cursor passes the last
 * id. Normalize repairs or discards a batch loaded with inconsistent data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TopDownActionRPG.Campaign;
using TopDownActionRPG.Items;
using UnityEngine;

namespace TopDownActionRPG.Settlement
{
    /// <summary>Persisted, simulation-owned multi-animal care ledger.</summary>
    [Serializable] public sealed class LivestockCareBatch
    {
        public string job; public int index; public List<string> targets = new List<string>();
        public float minutesPerAnimal, legacyCredit;
        /// <summary>
        /// Null once index is outside the list, which is how Ensure, Commit and Normalize recognise
        /// a finished batch.
        /// </summary>
        public string Target => targets is { } t && index >= 0 && index < t.Count ? t[index] : null;
    }

    /// <summary>Owns the career-long continuity contract for multi-animal care.</summary>
    public static class LivestockCare
    {
        public static bool Reserved(LivestockPenState pen, string id) => id != null && pen.care?.Target == id;

        public static void Normalize(LivestockPenState pen)
        {
            var care = pen.care; if (care == null) return; care.targets ??= new List<string>();
            // Count itself is allowed, so a batch that was already exhausted stays exhausted; the
            // validity check below then discards it because Target is null.
            care.index = Math.Clamp(care.index, 0, care.targets.Count);
            if (string.IsNullOrEmpty(care.job) && care.targets.Count == 0) pen.care = null;
            else
            {
                care.legacyCredit = float.IsFinite(care.legacyCredit) ? Math.Max(0, care.legacyCredit) : 0;
                // An unknown job, non-positive or non-finite minutes, an exhausted cursor, a blank
                // id or a repeated id discards the batch and also resets the pen's job and labor.
                if (care.job is not ("shear" or "milk" or "eggs" or "slaughter") ||
                    (!float.IsFinite(care.minutesPerAnimal) || care.minutesPerAnimal <= 0 ||
                        care.Target == null || care.targets.Any(string.IsNullOrEmpty) ||
                        care.targets.Distinct().Count() != care.targets.Count)) { pen.care = null; pen.labor = 0f; pen.job = null; }
            }
        }

        public static LivestockAnimalState Target(LivestockPenState pen) =>
            pen.sheep.FirstOrDefault(a => a.id == pen.care?.Target);

        public static bool Eligible(LivestockPenState pen, LivestockAnimalState animal, string job)
        {
            if (animal == null || LivestockTransfers.Reserved(animal.id) || PigFattening.Reserved(pen, animal.id)) return false;
            // Slaughter accepts only the pen's chosen slaughter animal; every other job excludes
            // that animal and leaves readiness to the species.
            return job == "slaughter" ? animal.id == pen.slaughterId : animal.id != pen.slaughterId && LivestockSpecies.For(pen).Ready(animal);
        }

        public static bool Ensure(LivestockPenState pen, ItemInventory2D inventory, int day)
        {
            if (pen.paused || inventory == null) return false;
            if (pen.care != null)
            {
                // A skipped animal costs only the labor in progress, which restarts at zero for
                // the next target.
                while (pen.care.Target != null && !Eligible(pen, Target(pen), pen.care.job)) { pen.care.index++; pen.labor = 0f; }
                if (pen.care.Target != null) return true; pen.care = null; pen.job = null; pen.labor = 0f;
            }
            string job = LivestockHusbandry.NextJob(pen, inventory, day); if (job == null) return false;
            var targets = pen.sheep.Where(a => Eligible(pen, a, job)).Select(a => a.id).OrderBy(id => id, StringComparer.Ordinal).ToList();
            if (targets.Count == 0) return false;
            // Labor already spent on this job before batching carries over as legacyCredit, capped
            // at the job's full minutes; a 60-minute job over 3 animals gives 20 minutes per
            // animal.
            float done = pen.job == job ? Mathf.Min(LivestockHusbandry.Minutes(job, pen), pen.labor) : 0f;
            pen.care = new LivestockCareBatch { job = job, targets = targets,
                minutesPerAnimal = (float)LivestockHusbandry.Minutes(job, pen) / targets.Count, legacyCredit = done };
            pen.job = job; pen.labor = 0f; return true;
        }

        public static ItemAmount[] Output(LivestockPenState pen)
        {
            var animal = Target(pen); var species = LivestockSpecies.For(pen); string job = pen.care?.job;
            if (!Eligible(pen, animal, job)) return Array.Empty<ItemAmount>();
            if (job != "slaughter") return new[] { new ItemAmount(CampaignSession.FindItemDefinition(species.Product), species.ProductYield) };
            var result = new List<ItemAmount> { new ItemAmount(CampaignSession.FindItemDefinition(species.Meat),
                animal.Adult ? species.AdultMeat + animal.extraMeat : species.YoungMeat) };
            if (species.Byproduct != null) result.Add(new ItemAmount(CampaignSession.FindItemDefinition(species.Byproduct),
                animal.Adult ? species.AdultByproduct : species.YoungByproduct));
            return result.ToArray();
        }

        public static void Commit(LivestockPenState pen)
        {
            // Assumes pen.care is set and its target animal is still in the pen; neither is
            // checked here.
            var animal = Target(pen);
            if (pen.care.job == "slaughter") { pen.sheep.Remove(animal); pen.slaughterId = null; pen.automaticSlaughterTarget = false; }
            else animal.woolDays = 0;
            pen.care.index++; pen.labor = 0f;
            if (pen.care.Target == null) { pen.care = null; pen.job = null; }
        }
    }
}
