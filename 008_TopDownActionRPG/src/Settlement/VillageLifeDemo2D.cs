/*
 * Builds a demo village once per save, using CampaignSession.Settlement.villageLifeDemoVersion to
 * decide how much to do. At version 2 or above it returns at once. At version 1 it only makes sure
 * a carpenter is working. Otherwise it pauses the simulation, adds families, clears every work
 * assignment and restocks each household. It then sets up carrot fields, places a carpenter and a
 * sawmill near the storehouse, marks trees for felling and assigns five workers. Finally it stamps
 * version 2, resets the clock, camera and speed, and saves.
 */
using System;
using System.Linq;
using TopDownActionRPG.Campaign;
using TopDownActionRPG.Commander;
using TopDownActionRPG.Farming;
using UnityEngine;
using Object = UnityEngine.Object;

namespace TopDownActionRPG.Settlement
{
    public static class VillageLifeDemo2D
    {
        public static void Prepare(VisualSandbox2D sandbox)
        {
            if (CampaignSession.Settlement.villageLifeDemoVersion >= 2)
            {
                return;
            }

            var commander = Object.FindAnyObjectByType<CommanderController2D>();
            var workforce = Object.FindAnyObjectByType<VillageWorkforceManager2D>();
            // A version-1 save counts an existing carpenter, or else tries to add one; if neither
            // works it throws and leaves the version unchanged.
            if (CampaignSession.Settlement.villageLifeDemoVersion == 1)
            {
                var repaired = workforce.GetAssignedCount(VillageLaborRole.Carpenter) > 0 ||
                    workforce.TryIncrease(VillageLaborRole.Carpenter);
                Debug.Log($"[VillageLifeDemo] carpenter repair={repaired} assigned={workforce.GetAssignedCount(VillageLaborRole.Carpenter)}");
                if (!repaired)
                {
                    throw new InvalidOperationException("Village life demo needs a working carpenter");
                }

                CampaignSession.Settlement.villageLifeDemoVersion = 2;
                sandbox.Save();
                return;
            }

            // Speed 0 holds the simulation while the village is rebuilt; it is set back to 1 at
            // the end.
            commander.SetSimulationSpeed(0f);
            sandbox.AddFamilies(4, 2);

            // Every assignment is cleared so the role list below can only pick from unassigned
            // workers.
            foreach (var worker in workforce.GetWorkersSnapshot())
            {
                workforce.TryClearAssignment(worker);
            }

            foreach (var family in VillageHouseholds.All)
            {
                HouseholdSupplies.Initialize(family);
                var supplies = family.supplies;
                supplies.food.Clear();
                supplies.carriedFood.Clear();
                // Stock scales with family size: a family of 4 gets 12 carrots and 12 water, and
                // every family gets 5 wood.
                supplies.food.Add(new Food.FoodLot { itemId = "produce_carrot", quantity = family.memberIds.Count * 3 });
                supplies.water = family.memberIds.Count * 3;
                supplies.wood = 5;
                supplies.storageHomeId = family.homeBuildingInstanceId;
                // If no placed building has the family's home id, storageX and storageY keep their
                // earlier values.
                var home = Object.FindObjectsByType<PlacedBuilding2D>().FirstOrDefault(h => h.InstanceId == family.homeBuildingInstanceId);
                if (home != null)
                {
                    supplies.storageX = home.transform.position.x;
                    supplies.storageY = home.transform.position.y;
                }
            }

            var controller = Object.FindAnyObjectByType<BuildingPlacementController2D>();
            var placement = controller.PlacementService;
            var grid = placement.BuildGrid;
            var storehouse = Object.FindAnyObjectByType<VillageStorehouse2D>();
            // Without a storehouse, the middle of the build grid's world bounds serves as the
            // village center.
            var center = storehouse is not null ? (Vector2)storehouse.transform.position : grid.WorldBounds.center;
            var farmZones = Object.FindAnyObjectByType<FarmZoneManager2D>();
            foreach (var zone in farmZones.Zones)
            {
                zone.SetPlannedCrop(Farming.CropCatalog.Load().Find("crop_carrot"));
                zone.SetWorkPaused(false);
            }

            // If all zones together cover fewer than 16 cells, a carrot field is planned between
            // offsets (9,-6) and (13,-3) from the center.
            if (farmZones.Zones.Sum(z => z.CellCount) < 16)
            {
                farmZones.PlanField(center + new Vector2(9, -6), center + new Vector2(13, -3), Farming.CropCatalog.Load().Find("crop_carrot"), null, out _);
            }

            foreach (var id in new[] { "building_carpenter", "building_sawmill" })
            {
                var definition = controller.FindDefinition(id);
                if (definition == null)
                {
                    continue;
                }

                PlacedBuilding2D placed = null;
                // Every grid cell is a candidate anchor, tried nearest first by the distance from
                // its placement center to the village center.
                foreach (var anchor in Enumerable.Range(0, grid.GridSize.x)
                    .SelectMany(x => Enumerable.Range(0, grid.GridSize.y).Select(y => new Vector2Int(x, y)))
                    .OrderBy(a => (grid.GetPlacementCenter(a, definition.Footprint) - center).sqrMagnitude))
                {
                    var candidateCenter = grid.GetPlacementCenter(anchor, definition.Footprint);
                    // Only anchors in a ring 8 to 25 units from the center are kept; the test uses
                    // squared distances, 64 and 625.
                    if ((candidateCenter - center).sqrMagnitude < 8 * 8 || (candidateCenter - center).sqrMagnitude > 25 * 25)
                    {
                        continue;
                    }

                    var clearedDemoLot = false;
                    // clearedDemoLot turns true when any cell within 3 rows above or below, or 2
                    // columns left or right of, the footprint is occupied. The break only leaves
                    // the x loop, and the flag in the y condition then ends the outer loop.
                    for (var y = anchor.y - 3; y < anchor.y + definition.Footprint.y + 3 && !clearedDemoLot; y++)
                    for (var x = anchor.x - 2; x < anchor.x + definition.Footprint.x + 2; x++)
                    {
                        if (grid.TryGetOccupant(new Vector2Int(x, y), out _))
                        {
                            clearedDemoLot = true;
                            break;
                        }
                    }

                    // The first anchor that passes both the grid check and the restore wins; if
                    // none does, placed stays null.
                    if (!clearedDemoLot && grid.CanPlace(definition, anchor, out _) &&
                        placement.TryRestore(definition, anchor, out placed, out _))
                    {
                        break;
                    }
                }

                // A building missing from the catalog, or with no free lot, is skipped without an
                // error.
                if (placed == null)
                {
                    continue;
                }

                foreach (var station in placed.GetComponentsInChildren<ProductionWorkstation2D>())
                {
                    if (station.Recipes.Count > 0)
                    {
                        // Each station that has recipes gets its first recipe queued with a count
                        // of 24 against the sandbox warehouse.
                        station.TryQueue(station.Recipes[0], 24, sandbox.Warehouse);
                    }
                }
            }

            // The 16 automatable trees nearest the center get fell orders.
            foreach (var tree in Object.FindObjectsByType<TreeResource2D>()
                .Where(t => t.CanAutomatedWorkerHarvest)
                .OrderBy(t => ((Vector2)t.transform.position - center).sqrMagnitude)
                .Take(16))
            {
                tree.SetWorkOrder(ResourceWorkOrder.Fell);
            }

            // Roles are filled in this order, which gives two farmers, two lumberjacks and one
            // carpenter.
            var roles = new[]
            {
                VillageLaborRole.Farmer,
                VillageLaborRole.Farmer,
                VillageLaborRole.Lumberjack,
                VillageLaborRole.Carpenter,
                VillageLaborRole.Lumberjack
            };
            foreach (var role in roles)
            {
                // Domestic workers, already assigned workers and the one excluded resident id are
                // passed over.
                var worker = workforce.GetWorkersSnapshot().FirstOrDefault(w =>
                    !workforce.IsDomestic(w) && !workforce.IsAssigned(w) &&
                    w.GetComponent<VillageResident2D>()?.ResidentId != "founder_brandt");
                var assigned = workforce.TryAssignWorker(worker, role);
                Debug.Log($"[VillageLifeDemo] assigned {role}={assigned} resident={worker?.GetComponent<VillageResident2D>()?.ResidentId}");
                // Any role that cannot be filled aborts the setup before the version is stamped.
                if (!assigned)
                {
                    throw new InvalidOperationException($"Village life demo role unavailable: {role}");
                }
            }

            // The version is stamped before saving, so a reloaded save returns early from Prepare.
            CampaignSession.Settlement.villageLifeDemoVersion = 2;
            // The clock stays on the current day and is set back to 8:00.
            commander.Clock.RestoreTime(commander.Clock.CurrentDay, 8, 0, 0f);
            commander.SetCamera(center, 1.35f);
            commander.SetSimulationSpeed(1f);
            sandbox.Save();
        }
    }
}
