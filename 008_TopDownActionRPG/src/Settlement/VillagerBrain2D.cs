/*
 * Runs one villager's behaviour each frame as a chain of handlers, tried in priority order. Update
 * tries the evacuation alert, a blocking action presentation, the arrival walk, lunch, household
 * duty, child leisure and after-hours handling, and the first handler that returns true owns the
 * frame. Only when none claims it does the frame reach the work state machine. That machine moves
 * between Idle, Travelling, Working, Wandering and two ambient states: it claims offers from the
 * work board, walks to their pose and commits labor minutes. Most walking targets are poses
 * reserved on the work board, and flags such as domesticHasPose, entranceReserved,
 * leisureReserved, gatheringReserved and lunchDropReserved record which reservation the villager
 * holds so the Release helpers can return it. CancelAllActivities is the shared reset: it runs on
 * disable, on reconfiguration, on day advance, when off-duty begins and when an alert starts or
 * ends.
 */
using System;
using Unity.Profiling;
using System.Collections.Generic;
using System.Linq;
using TopDownActionRPG.Combat;
using TopDownActionRPG.Campaign;
using TopDownActionRPG.Farming;
using TopDownActionRPG.Food;
using TopDownActionRPG.Items;
using TopDownActionRPG.Localization;
using TopDownActionRPG.Prototypes.RigMotionLab;
using TopDownActionRPG.Presentation;
using UnityEngine;

namespace TopDownActionRPG.Settlement
{
    /// <summary>
    /// The navigation agent and sprite animator are required so that the GetComponent fallbacks in
    /// ResolveReferences and ApplyProfile find them on the same object.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(VillagerNavigationAgent2D))]
    [RequireComponent(typeof(VillagerSpriteAnimator2D))]
    public sealed class VillagerBrain2D : MonoBehaviour
    {
        /// <summary>
        /// Time.time before which a blocked arrival walk is not retried; set one second ahead each
        /// time the path reports blocked.
        /// </summary>
        private float arrivalRetryAt;
        /// <summary>
        /// Navigation grid looked up once on first use by TickArrival and kept afterwards.
        /// </summary>
        private DynamicNavigationGrid2D arrivalGrid;
        /// <summary>
        /// Instance id of the building the current domestic pose was resolved for. Together with
        /// domesticOrigin it lets DomesticMove notice a new target or a moved building and resolve
        /// again.
        /// </summary>
        private string domesticTarget;
        /// <summary>
        /// Non-empty only while the villager is hidden inside a home; IsInsideHome reads it, and
        /// LeaveDomesticHome clears it when it restores rendering and physics.
        /// </summary>
        private string domesticInsideHomeId;
        /// <summary>
        /// Home position recorded on entry, so callers can tell that the home has since been moved
        /// and the villager must come out.
        /// </summary>
        private Vector2 domesticInsideOrigin;
        /// <summary>
        /// Sprite renderers collected on the first entry into a home and reused for every later
        /// hide and show.
        /// </summary>
        private SpriteRenderer[] domesticRenderers;
        private Vector2 domesticPoint;
        private Vector2 domesticFacing;
        private Vector2 domesticOrigin;
        /// <summary>
        /// Shared throttle for re-resolving domestic and entrance poses, read by both DomesticMove
        /// and MoveToHomeEntrance.
        /// </summary>
        private float domesticRetryAt;
        /// <summary>
        /// Time.time at which the one-second service pause after reaching a domestic pose ends.
        /// </summary>
        private float domesticServiceAt;
        /// <summary>
        /// True from arrival at a domestic pose until the service pause ends or the villager leaves
        /// the pose; it keeps the pause from restarting every frame.
        /// </summary>
        private bool domesticWaiting;
        /// <summary>
        /// Time.time before which the villager stays home instead of retrying the warehouse, set
        /// five seconds ahead after an empty stockpile or a failed pickup.
        /// </summary>
        private float domesticNoStockUntil;
        private PlacedBuilding2D domesticHome;
        private PlacedBuilding2D domesticWell;
        private PlacedBuilding2D domesticWarehouse;
        private WaterSource2D domesticWaterSource;
        /// <summary>
        /// The id the cached home was looked up for; a different id clears the cache at once.
        /// </summary>
        private string domesticHomeLookupId;
        /// <summary>
        /// These three times throttle scene scans for home, well and warehouse to once per second
        /// of unscaled time.
        /// </summary>
        private float domesticHomeLookupAt;
        private float domesticWellLookupAt;
        private float domesticWarehouseLookupAt;
        private bool domesticHasPose;
        /// <summary>
        /// Created once and reused, so a method-group delegate is not allocated on each perimeter
        /// pose search.
        /// </summary>
        private Func<Vector2, bool> domesticPoseFilter;
        private DynamicNavigationGrid2D domesticNavigationGrid;
        /// <summary>
        /// Ground pile reserved for a direct pickup during the founding camp; it is released and
        /// cleared by CancelAllActivities or when the pickup pose is lost.
        /// </summary>
        private GroundItemPile2D foundingPickup;
        /// <summary>
        /// Time.time after arrival at which CampMove reports success; zero means no arrival pause
        /// is in progress.
        /// </summary>
        private float foundingWait;
        private bool leisureReserved;
        private Vector2 leisurePoint;
        private Vector2 leisureDestination;
        private float leisureRetry;
        /// <summary>
        /// Cached household this villager belongs to, refreshed at most once per second by
        /// ResolveLunchFamily.
        /// </summary>
        private VillageHouseholdState lunchFamily;
        /// <summary>
        /// On the receiving villager, the domestic villager who is bringing their lunch; it is set
        /// from the bringer's TickDomesticLunch.
        /// </summary>
        private VillagerBrain2D lunchVisitor;
        private bool lunchWaiting;
        private bool lunchEating;
        private bool fetchingHomeLunch;
        /// <summary>
        /// Game minute at which a recipient gives up waiting, 25 game minutes after the bringer
        /// came within 3 units.
        /// </summary>
        private float lunchWaitUntil;
        /// <summary>
        /// Game minutes spent on the current delivery target. Once it passes 90, the target is
        /// deferred and another member is chosen.
        /// </summary>
        private float lunchTripMinutes;
        private float lunchLookupAt;
        /// <summary>
        /// Day the trip counter belongs to; a new day resets the counter and drops any drop-point
        /// reservation.
        /// </summary>
        private int lunchTripDay;
        private Vector2 lunchDropPoint;
        private bool lunchDropReserved;
        private VillagerActionPresentation2D mealGesture;
        /// <summary>
        /// True once the working day has ended for this villager and CancelAllActivities has run
        /// for it; TickOffDuty clears it when work time returns.
        /// </summary>
        private bool offDuty;
        /// <summary>
        /// While off duty, whether the villager has reached home or a rest spot and stays there.
        /// </summary>
        private bool restingAtHome;
        private string restHomeId;
        private Vector2 restHomeOrigin;
        /// <summary>
        /// Where resting began; being pushed more than 0.35 units from it makes the villager walk
        /// back to the entrance.
        /// </summary>
        private Vector2 restPosition;
        private bool eveningWalking;
        /// <summary>
        /// True while a pose near the home door is reserved; MoveToHomeEntrance also sets
        /// domesticHasPose with it, so ReleaseDomesticService returns that reservation as well.
        /// </summary>
        private bool entranceReserved;
        private float nextEveningWalk;
        private Vector2 eveningPoint;
        private Vector2 entrancePoint;
        private Vector2 entranceOrigin;
        private string entranceHomeId;
        private bool gatheringReserved;
        /// <summary>
        /// Home chosen as shelter during an alert, or null when none was found; the status key and
        /// other systems read it through AlertHomeId.
        /// </summary>
        private string alertHomeId;
        /// <summary>
        /// Marks that alert setup has run, so both the start-of-alert and end-of-alert resets
        /// happen exactly once.
        /// </summary>
        private bool alertStarted;
        private float nextAlertChoice;

        [SerializeField]
        private VillagerDefinition definition;

        [SerializeField]
        private VillageWorkBoard2D workBoard;

        [SerializeField]
        private SettlementClock2D clock;

        [SerializeField]
        private VillagerNavigationAgent2D navigation;

        [SerializeField]
        private VillagerSpriteAnimator2D animator;

        [SerializeField]
        private VillageWorkforceManager2D workforce;

        [SerializeField]
        private VillageWorkEfficiencyService2D efficiencyService;

        /// <summary>
        /// The claimed work offer, or default when there is none; everything that releases it goes
        /// through the work board with this value.
        /// </summary>
        private VillageWorkOffer currentWork;
        private VillageAmbientActivityOffer ambientActivity;
        private VillagerActivityState state;
        private Vector2 wanderDestination;
        /// <summary>
        /// Labor minutes already committed to the current offer, or loaded from the provider's
        /// stored progress when the claim is made.
        /// </summary>
        private float workProgressMinutes;
        /// <summary>
        /// Labor earned but not yet committed. AdvanceCurrentWork adds to it every frame and
        /// commits it at most ten times a second, and FlushEarnedLabor empties it before any change
        /// of work or position.
        /// </summary>
        private float pendingLaborMinutes;
        private float nextLaborCommitAt;
        /// <summary>
        /// Re-entrancy guard: while FlushEarnedLabor is committing, a nested flush returns at once,
        /// and outside callers can see it through IsCommittingEarnedLabor.
        /// </summary>
        private bool committingEarnedLabor;
        private float nextSearchAt;
        private float nextIdleActivityAt;
        /// <summary>
        /// Time.time at which the current ambient activity ends; it is only meaningful in the
        /// AmbientWorking state.
        /// </summary>
        private float ambientActivityEndsAt;

        /// <summary>
        /// Reads the arrival flag from population traits, so it is false for residents that have no
        /// traits record.
        /// </summary>
        public bool IsArriving
        {
            get
            {
                ResidentPopulationState traits = VillagePopulation.Traits(this);
                return traits != null && traits.arriving;
            }
        }

        /// <summary>
        /// Handles a newly arrived resident walking to their door. It returns true for as long as
        /// the resident is arriving, which keeps Update from running any later handler. While
        /// paused or missing the clock, grid or navigation it holds position without finishing the
        /// arrival.
        /// </summary>
        private bool TickArrival()
        {
            ResidentPopulationState traits = VillagePopulation.Traits(this);
            if (traits == null || !traits.arriving)
            {
                return false;
            }

            if (Time.timeScale <= 0f || clock == null
                || !clock.TimePasses || clock.InternalTimeScale <= 0f)
            {
                return true;
            }

            if (arrivalGrid == null)
            {
                arrivalGrid = FindAnyObjectByType<DynamicNavigationGrid2D>();
            }

            if (arrivalGrid == null || navigation == null)
            {
                return true;
            }

            VillageResident2D resident = GetComponent<VillageResident2D>();
            // The destination is the registered home's door when one resolves, otherwise the
            // arrival coordinates stored in traits.
            PlacedBuilding2D home = ResolveDomesticHome(
                resident?.HomeBuildingInstanceId);
            Vector2 destination = home != null
                ? VillageDailyRoutine.Door(home)
                : new Vector2(
                    traits.arrivalX,
                    traits.arrivalY);
            // Snaps the destination to a walkable grid cell, searching with 8 as the second
            // argument. With no cell the resident stands still but stays arriving, and the search
            // is repeated next frame.
            int goal = arrivalGrid.FindNearestWalkableIndex(
                destination,
                8);
            if (goal < 0)
            {
                navigation.Stop();
                animator?.SetMotion(Vector2.zero, 0f);
                return true;
            }

            Vector2 doorway = arrivalGrid.GetCellCenter(goal);
            // Within 1.2 units of the doorway cell centre counts as arrived. The flag is cleared,
            // the villager goes idle with a 0.2 to 0.8 second delay before its first work search,
            // and housing is refreshed.
            if (Vector2.Distance(transform.position, doorway) <= 1.2f)
            {
                traits.arriving = false;
                navigation.Stop();
                animator?.EndWork();
                animator?.SetMotion(
                    Vector2.zero,
                    0f);
                state = VillagerActivityState.Idle;
                nextSearchAt = Time.time
                    + UnityEngine.Random.Range(0.2f, 0.8f);
                FindAnyObjectByType<VillageHousingLifecycle2D>()
                    ?.RefreshHousing();
                return true;
            }

            // After a blocked path the villager stays where it stopped for one second instead of
            // asking for a path every frame.
            if (Time.time < arrivalRetryAt)
            {
                return true;
            }

            navigation.TickDestination(doorway);
            animator?.EndWork();
            ApplyNavigationMotion();
            if (navigation.IsPathBlocked)
            {
                navigation.Stop();
                animator?.SetMotion(
                    Vector2.zero,
                    0f);
                arrivalRetryAt = Time.time + 1f;
            }

            return true;
        }
        /// <summary>
        /// Derived only from the stored home id, so it stays true until LeaveDomesticHome runs,
        /// even if the home is later removed.
        /// </summary>
        public bool IsInsideHome => !string.IsNullOrEmpty(domesticInsideHomeId);

        /// <summary>
        /// Reverses EnterDomesticHome by turning rendering and physics simulation back on. It does
        /// nothing when the villager is not inside, so callers may call it freely.
        /// </summary>
        private void LeaveDomesticHome()
        {
            if (!IsInsideHome)
            {
                return;
            }

            // The renderer array is null when the villager never entered a home, so an empty array
            // stands in for the loop.
            foreach (SpriteRenderer renderer in domesticRenderers
                     ?? Array.Empty<SpriteRenderer>())
            {
                if (renderer != null)
                {
                    renderer.forceRenderingOff = false;
                }
            }
            domesticInsideHomeId = null;
            if (TryGetComponent(out Rigidbody2D body))
            {
                body.simulated = true;
            }
        }

        /// <summary>
        /// Hides the villager inside a home. Physics simulation is switched off and velocity zeroed
        /// so nothing pushes the hidden body, and every child sprite renderer is forced off. The
        /// home id and position are recorded for the checks that later compare them.
        /// </summary>
        private void EnterDomesticHome(PlacedBuilding2D home)
        {
            domesticInsideHomeId = home.InstanceId;
            domesticInsideOrigin = home.transform.position;
            if (TryGetComponent(out Rigidbody2D body))
            {
                body.simulated = false;
                body.linearVelocity = Vector2.zero;
            }
            if (domesticRenderers == null)
            {
                domesticRenderers = GetComponentsInChildren<SpriteRenderer>();
            }
            foreach (SpriteRenderer renderer in domesticRenderers)
            {
                if (renderer != null)
                {
                    renderer.forceRenderingOff = true;
                }
            }
        }

        /// <summary>
        /// Keeps a domestic villager at home. Outside sleeping time and without an early-rest wish,
        /// it does public work when allowed or else joins evening leisure instead of going in.
        /// Otherwise it walks to the entrance and then hides inside. The status passed in is what
        /// the household shows meanwhile.
        /// </summary>
        private void DomesticStayHome(
            PlacedBuilding2D home,
            HouseholdSupplyState supplies,
            string status)
        {
            if (!VillageDailyRoutine.IsSleepingTime(
                    clock,
                    GetComponent<VillageResident2D>()))
            {
                if (VillageLeisure2D.Active?.WantsEarlyRest(this) != true)
                {
                    // When public work is claimed or continued it owns the frame and the home is
                    // not entered.
                    if (CanWorkNow() && TickDomesticPublicWork(supplies))
                    {
                        return;
                    }
                    ReleaseDomesticService();
                    LeaveDomesticHome();
                    // The given status is set while TickEveningLeisure runs and is then replaced
                    // with the gathering key.
                    supplies.status = status;
                    TickEveningLeisure(home);
                    supplies.status = "village.gathering";
                    return;
                }
            }

            // Being inside a different home, or a home that has moved since entry, forces the
            // villager out so it walks to the right door.
            if (IsInsideHome)
            {
                if (domesticInsideHomeId != home.InstanceId
                    || domesticInsideOrigin != (Vector2)home.transform.position)
                {
                    LeaveDomesticHome();
                }
            }
            supplies.status = status;
            // A villager already inside skips the walk; otherwise it waits until
            // MoveToHomeEntrance reports arrival.
            if (!IsInsideHome && !MoveToHomeEntrance(home))
            {
                return;
            }
            // DomesticStop cancels public work and releases the entrance pose before the villager
            // is hidden.
            DomesticStop(supplies, status);
            EnterDomesticHome(home);
        }

        /// <summary>
        /// Falls back to the plain domestic key when this villager has no domestic household or no
        /// status has been set.
        /// </summary>
        public string DomesticStatus =>
            VillageHouseholds.FindDomestic(
                    GetComponent<VillageResident2D>()?.ResidentId)?
                .supplies?.status
            ?? "household.domestic";

        /// <summary>
        /// Runs the household's domestic worker. It returns false only when this villager is not a
        /// household's domestic resident, which lets Update go on to the ordinary handlers.
        /// Otherwise it always returns true and picks one duty per frame in a fixed order: founding
        /// camp, a carried haul, delivering cargo, relocating stored goods, sleep, evening, lunch,
        /// public gathering, water, warehouse supplies, and finally housework.
        /// </summary>
        private bool TickDomestic()
        {
            using var region = DomesticMarker.Auto();
            // Without a workforce manager no household is looked up, so the villager is treated as
            // non-domestic.
            VillageHouseholdState family = workforce != null
                ? VillageHouseholds.FindDomestic(
                    GetComponent<VillageResident2D>()?.ResidentId)
                : null;
            if (family == null)
            {
                // Reservations are released only when not off duty, since an off-duty villager's
                // resting pose is handled by TickOffDuty.
                if (!offDuty)
                {
                    ReleaseDomesticService();
                }
                LeaveDomesticHome();
                return false;
            }

            // While game time is paused the villager stands still and the service pause is reset,
            // but the frame is still claimed so no other handler moves it.
            if (clock == null || !clock.TimePasses
                || clock.InternalTimeScale <= 0f || Time.timeScale <= 0f)
            {
                navigation?.Stop();
                domesticWaiting = false;
                return true;
            }

            if (family.supplies?.initialized != true)
            {
                HouseholdSupplies.Initialize(family);
            }
            // Clothing is equipped every frame against the settlement's current day.
            HouseholdClothing.Equip(
                family,
                CampaignSession.Settlement.day);
            HouseholdSupplyState supplies = family.supplies;
            PlacedBuilding2D home = ResolveDomesticHome(
                family.homeBuildingInstanceId);

            // During the founding camp its own routine runs first, and this routine continues only
            // when that one returns false.
            if (SettlementFoundingCamp.Active
                && TickFoundingDomestic(family, home))
            {
                return true;
            }
            if (home == null)
            {
                LeaveDomesticHome();
                DomesticStop(supplies, "household.delivery.no_home");
                return true;
            }

            // A pile this villager is already carrying is finished first. Outside work time
            // TickOffDuty still carries it to delivery rather than dropping it.
            if (currentWork.Provider is GroundItemPile2D carriedPile
                && carriedPile.IsCarriedBy(this)
                && IsCurrentWorkValid())
            {
                if (!CanWorkNow())
                {
                    return TickOffDuty();
                }
                if (state == VillagerActivityState.Working)
                {
                    TickWorking();
                }
                else
                {
                    TickTravelling();
                }
                return true;
            }
            // Carried cargo is unloaded at home before any new errand. The delivered food and
            // water are added to the running totals at that moment.
            if (HouseholdSupplies.HasCargo(family))
            {
                LeaveDomesticHome();
                supplies.status = "household.delivery.home";
                if (DomesticMove(home, supplies))
                {
                    int delivered = HouseholdSupplies.FoodCount(
                        supplies.carriedFood);
                    DomesticFoodDelivered += delivered;
                    DomesticWaterDelivered += supplies.carriedWater;
                    HouseholdSupplies.Unload(family, transform.position);
                }
                return true;
            }

            // The household's stored goods sit at a different building from its current home. If
            // anything is there, including garments that have no resident id, the villager walks
            // to the old storage point and moves all of it into the carried fields. The cargo
            // branch above then brings it home on a later frame.
            if (supplies.storageHomeId != family.homeBuildingInstanceId)
            {
                bool keepsStored = supplies.drinks > 0
                    || supplies.books > 0
                    || supplies.furniture > 0
                    || supplies.food.Count > 0
                    || supplies.wood > 0
                    || supplies.water > 0
                    || supplies.clothes > 0
                    || supplies.garments.Any(
                        g => string.IsNullOrEmpty(g.residentId));
                // With nothing left at the old storage point this step is skipped.
                if (keepsStored)
                {
                    LeaveDomesticHome();
                    ReleaseDomesticService();
                    supplies.status = "household.delivery.relocating";
                    bool reached = navigation.TickDestination(
                        new Vector2(supplies.storageX, supplies.storageY));
                    DomesticAnimate();
                    if (navigation.IsPathBlocked)
                    {
                        supplies.status = "household.delivery.blocked";
                    }
                    if (reached)
                    {
                        // Food and garments are appended to what is already carried, while
                        // furniture, drinks, books, clothes, water and wood are assigned to their
                        // carried fields.
                        supplies.carriedFood.AddRange(supplies.food);
                        supplies.food.Clear();
                        supplies.carriedFurniture = supplies.furniture;
                        supplies.furniture = 0;
                        supplies.carriedDrinks = supplies.drinks;
                        supplies.drinks = 0;
                        supplies.carriedBooks = supplies.books;
                        supplies.books = 0;
                        supplies.carriedClothes = supplies.clothes;
                        supplies.clothes = 0;
                        HouseholdGarment[] carriedGarments = supplies.garments
                            .Where(g => string.IsNullOrEmpty(g.residentId))
                            .ToArray();
                        supplies.carriedGarments.AddRange(carriedGarments);
                        supplies.garments.RemoveAll(
                            g => string.IsNullOrEmpty(g.residentId));
                        supplies.carriedWater = supplies.water;
                        supplies.carriedWood = supplies.wood;
                        supplies.water = 0;
                        supplies.wood = 0;
                    }
                    return true;
                }
            }

            // At sleeping time, or when leisure wants an early rest, any public work is dropped
            // and the villager goes home.
            if (VillageDailyRoutine.IsSleepingTime(
                    clock,
                    GetComponent<VillageResident2D>())
                || VillageLeisure2D.Active?.WantsEarlyRest(this) == true)
            {
                if (IsDoingPublicWork)
                {
                    CancelCurrentWork();
                }
                DomesticStayHome(home, supplies, "household.delivery.rest");
                return true;
            }
            // From hour 18 the domestic worker stops errands and joins the evening gathering.
            // Clearing entranceReserved means a later trip home resolves a fresh door pose.
            if (clock.Hour >= 18)
            {
                if (IsDoingPublicWork)
                {
                    CancelCurrentWork();
                }
                LeaveDomesticHome();
                ReleaseDomesticService();
                entranceReserved = false;
                supplies.status = "village.gathering";
                TickEveningLeisure(home);
                return true;
            }
            // Hauling a pile outranks lunch and errands, so a carried load is always delivered
            // first.
            if (currentWork.Provider is GroundItemPile2D pile
                && pile.IsCarriedBy(this))
            {
                TickDomesticPublicWork(supplies);
                return true;
            }

            // Lunch cooking and delivery take over the day from their start minute until the meal
            // is complete.
            if (TickDomesticLunch(family, home))
            {
                return true;
            }

            // Public berry gathering that is already claimed continues while it stays valid and
            // within work time.
            if (currentWork.Provider is WildCropSource2D crops
                && crops.IsPublicGathering && IsCurrentWorkValid() && CanWorkNow())
            {
                TickDomesticPublicWork(supplies);
                return true;
            }
            int todayFoodNeed = FamilyFoodBudget.Required(
                family,
                clock.CurrentDay);
            // When the pantry holds less than today's requirement and the stockpile has no food at
            // all, the villager looks for food-only public work. The final argument to
            // TickDomesticPublicWork asks for food-related offers only.
            if (HouseholdSupplies.FoodCount(supplies.food) < todayFoodNeed
                && TopDownActionRPG.Food.FoodInventoryService
                    .GetTotalFood(workBoard.Stockpile) == 0
                && CanWorkNow()
                && TickDomesticPublicWork(supplies, true))
            {
                return true;
            }
            // After a failed warehouse trip the villager stays home for the rest of the backoff
            // instead of walking back and forth.
            if (Time.time < domesticNoStockUntil)
            {
                DomesticStayHome(home, supplies, "household.delivery.no_stock");
                return true;
            }

            // Water target is two per member: a family of 3 wants 6, so holding 2 means fetching
            // 4. Without a usable well the villager waits at home with the no-water status.
            if (supplies.water < family.memberIds.Count * 2)
            {
                PlacedBuilding2D well = ResolveDomesticWell();
                if (well == null)
                {
                    DomesticStayHome(
                        home,
                        supplies,
                        "household.delivery.no_water");
                    return true;
                }
                LeaveDomesticHome();
                supplies.status = "household.delivery.water";
                if (DomesticMove(well, supplies))
                {
                    // The carried amount is computed on arrival from the target minus what is
                    // already stored.
                    supplies.carriedWater
                        = family.memberIds.Count * 2 - supplies.water;
                    DomesticWaterCollected += supplies.carriedWater;
                    // The well cache is cleared so the next water trip picks the nearest well
                    // again.
                    domesticWell = null;
                }
                return true;
            }

            // Fuel target is twice the heating fuel per home, with the per-home value raised to at
            // least 1. A value of 0 gives 2, and a value of 3 gives 6.
            int fuelNeed = Mathf.Max(
                1,
                SettlementHeating.FuelPerHome(
                    CampaignSession.Settlement,
                    clock.CurrentDay)) * 2;
            // Clothing counts as a need only when the household lacks some and the stockpile holds
            // basic clothing.
            bool needsClothing = HouseholdClothing
                .Need(family, CampaignSession.Settlement.day) > 0
                && workBoard.Stockpile.GetCount(CampaignSession.FindItemDefinition(
                    "goods_basic_clothing")) > 0;
            // Luxuries are wanted only at supply level 4 or more. Either drinks fall below two per
            // started group of three members while wine is stocked, or there is no book while
            // books are stocked. For 4 members, (4 + 2) / 3 = 2, so the drink target is 4.
            bool needsLuxury = family.living.SupplyLevel >= 4
                && (supplies.drinks < 2 * ((family.memberIds.Count + 2) / 3)
                    && workBoard.Stockpile.GetCount(
                        CampaignSession.FindItemDefinition("drink_strawberry_wine")) > 0
                    || supplies.books < 1
                    && workBoard.Stockpile.GetCount(
                        CampaignSession.FindItemDefinition("goods_cultural_volume")) > 0);
            // Because && binds tighter than ||, only furniture is tied to stock here; low pantry
            // food or wood counts as a need even when the stockpile is empty. That is rechecked
            // against stock below.
            bool needsHousehold =
                HouseholdSupplies.FoodCount(supplies.food)
                    < FamilyFoodBudget.PantryTarget(family, clock.CurrentDay)
                || supplies.wood < fuelNeed
                || needsClothing
                || HouseholdLiving.FurnitureNeeded(family) > 0
                && workBoard.Stockpile.GetCount(
                    CampaignSession.FindItemDefinition("goods_household_furniture")) > 0;
            if (needsHousehold || needsLuxury)
            {
                PlacedBuilding2D storehouse = ResolveDomesticWarehouse();
                // A missing, unregistered or non-operational storehouse makes the villager stay
                // home.
                if (storehouse == null
                    || !storehouse.IsRegistered
                    || !storehouse.IsOperational)
                {
                    DomesticStayHome(
                        home,
                        supplies,
                        "household.delivery.no_stock");
                    return true;
                }
                // Each need is rechecked against what the stockpile actually holds. When none of
                // them can be met, the five-second backoff is set so the storehouse is not visited
                // for nothing.
                bool needsFood =
                    HouseholdSupplies.FoodCount(supplies.food)
                        < FamilyFoodBudget.PantryTarget(family, clock.CurrentDay)
                    && FoodInventoryService.GetTotalFood(workBoard.Stockpile) > 0;
                bool needsFuel = supplies.wood < fuelNeed
                                 && workBoard.Stockpile.GetCount(
                                     CampaignSession.FindItemDefinition(
                                         "resource_wood")) > 0;
                bool needsFurniture = HouseholdLiving.FurnitureNeeded(family) > 0
                    && workBoard.Stockpile.GetCount(
                        CampaignSession.FindItemDefinition("goods_household_furniture")) > 0;
                if (!needsLuxury && !needsClothing && !needsFood && !needsFuel
                    && !needsFurniture)
                {
                    domesticNoStockUntil = Time.time + 5f;
                    DomesticStayHome(
                        home,
                        supplies,
                        "household.delivery.no_stock");
                    return true;
                }
                LeaveDomesticHome();
                supplies.status = "household.delivery.warehouse";
                // Pickup runs only once DomesticMove reports the service pause finished. A failed
                // pickup sets the no-stock status and the same five-second backoff.
                if (DomesticMove(storehouse, supplies)
                    && !HouseholdSupplies.Pickup(
                        family,
                        workBoard.Stockpile))
                {
                    supplies.status = "household.delivery.no_stock";
                    domesticNoStockUntil = Time.time + 5f;
                }
                return true;
            }

            // With every supply met, the villager stays home doing housework.
            DomesticStayHome(home, supplies, "household.delivery.housework");
            return true;
        }

        /// <summary>
        /// Lets a domestic villager take public work such as hauling or berry gathering. It
        /// searches for a claim at most once per gathering delay (or one second), and returns false
        /// when no public work is held so the caller can pick another duty. With public work held
        /// it drives travel or work for this frame and returns true.
        /// </summary>
        private bool TickDomesticPublicWork(
            HouseholdSupplyState supplies,
            bool foodOnly = false)
        {
            if (!IsDoingPublicWork && Time.time >= nextSearchAt)
            {
                nextSearchAt = Time.time
                    + (VillageGatheringPoint2D.Active?.Delay(0.7f, 1.4f) ?? 1f);
                // foodOnly is passed through to the board so the pantry branch of TickDomestic can
                // ask for food-related offers only.
                if (workBoard.TryClaimPublicWork(this, out currentWork, foodOnly))
                {
                    // A fresh claim drops the domestic pose, leaves the home and the gathering,
                    // and resumes any progress the provider stored for this work type.
                    domesticHasPose = false;
                    ReleaseDomesticService();
                    LeaveDomesticHome();
                    LeaveGatheringForClaimedWork();
                    state = VillagerActivityState.Travelling;
                    workProgressMinutes = GetStoredWorkProgress();
                }
            }
            if (!IsDoingPublicWork)
            {
                return false;
            }
            // Public work cancels evening leisure. The status shows hauling for ground piles and
            // berry gathering for anything else.
            IsEveningLeisure = false;
            supplies.status = currentWork.Provider is GroundItemPile2D
                ? "resident.work.haul"
                : "village.gather_berries";
            if (state == VillagerActivityState.Working)
            {
                TickWorking();
            }
            else
            {
                TickTravelling();
            }
            return true;
        }

        /// <summary>
        /// A building counts only when it exists, is active and enabled, is registered and is
        /// operational; a building failing any of these is treated as absent.
        /// </summary>
        private static bool UsableDomesticBuilding(PlacedBuilding2D building)
        {
            return building != null
                && building.isActiveAndEnabled
                && building.IsRegistered
                && building.IsOperational;
        }

        /// <summary>
        /// Returns the cached home if it is still usable and has the asked id. Otherwise it rescans
        /// the scene's buildings at most once per second of unscaled time and returns null between
        /// scans. A home that has just become usable can therefore go unseen for up to a second.
        /// </summary>
        private PlacedBuilding2D ResolveDomesticHome(string id)
        {
            // Asking for a different id drops the cache and the throttle, so a change of home is
            // looked up on the same frame.
            if (domesticHomeLookupId != id)
            {
                domesticHomeLookupId = id;
                domesticHome = null;
                domesticHomeLookupAt = 0f;
            }
            if (UsableDomesticBuilding(domesticHome)
                && domesticHome.InstanceId == id)
            {
                return domesticHome;
            }
            if (Time.unscaledTime < domesticHomeLookupAt)
            {
                return null;
            }
            domesticHomeLookupAt = Time.unscaledTime + 1f;
            foreach (PlacedBuilding2D building
                     in SettlementSceneIndex.Buildings)
            {
                if (building.InstanceId == id
                    && UsableDomesticBuilding(building))
                {
                    return domesticHome = building;
                }
            }
            return null;
        }

        /// <summary>
        /// Finds the nearest usable building that has an active water source by comparing squared
        /// distances. The result is cached until the building stops being usable or the source is
        /// disabled.
        /// </summary>
        private PlacedBuilding2D ResolveDomesticWell()
        {
            if (UsableDomesticBuilding(domesticWell) && domesticWaterSource != null
                && domesticWaterSource.isActiveAndEnabled)
            {
                return domesticWell;
            }
            // Both cache fields are cleared before the throttle check, so an unusable well is
            // never returned while waiting for the next scan.
            domesticWell = null;
            domesticWaterSource = null;
            if (Time.unscaledTime < domesticWellLookupAt)
            {
                return null;
            }
            domesticWellLookupAt = Time.unscaledTime + 1f;
            float bestDistance = float.PositiveInfinity;
            foreach (WaterSource2D source
                     in FindObjectsByType<WaterSource2D>())
            {
                if (!source.isActiveAndEnabled)
                {
                    continue;
                }
                PlacedBuilding2D building
                    = source.GetComponentInParent<PlacedBuilding2D>();
                if (!UsableDomesticBuilding(building))
                {
                    continue;
                }
                float distance = (
                                     (Vector2)building.transform.position
                                     - (Vector2)transform.position).sqrMagnitude;
                if (distance >= bestDistance)
                {
                    continue;
                }
                bestDistance = distance;
                domesticWell = building;
                domesticWaterSource = source;
            }
            return UsableDomesticBuilding(domesticWell) ? domesticWell : null;
        }

        /// <summary>
        /// Unlike the well lookup, this returns the first usable storehouse building found rather
        /// than the nearest. The result is kept until it stops being usable.
        /// </summary>
        private PlacedBuilding2D ResolveDomesticWarehouse()
        {
            if (UsableDomesticBuilding(domesticWarehouse))
            {
                return domesticWarehouse;
            }
            if (Time.unscaledTime < domesticWarehouseLookupAt)
            {
                return null;
            }
            domesticWarehouseLookupAt = Time.unscaledTime + 1f;
            foreach (VillageStorehouse2D storehouse
                     in FindObjectsByType<VillageStorehouse2D>())
            {
                PlacedBuilding2D building
                    = storehouse.GetComponentInParent<PlacedBuilding2D>();
                if (UsableDomesticBuilding(building))
                {
                    return domesticWarehouse = building;
                }
            }
            return null;
        }

        /// <summary>
        /// Passes the navigation agent's current direction and speed to the animator; callers use
        /// it after TickDestination while walking a domestic errand.
        /// </summary>
        private void DomesticAnimate()
        {
            animator?.SetMotion(
                navigation.PresentationDirection,
                navigation.CurrentSpeed);
        }

        /// <summary>
        /// Brings a domestic villager to a halt with the given status. Public work is cancelled and
        /// the domestic pose released before stopping, so nothing stays reserved while standing.
        /// </summary>
        private void DomesticStop(
            HouseholdSupplyState s,
            string status)
        {
            if (IsDoingPublicWork)
            {
                CancelCurrentWork();
            }
            ReleaseDomesticService();
            navigation?.Stop();
            animator?.SetMotion(Vector2.zero, 0f);
            s.status = status;
        }

        /// <summary>
        /// These three counters only grow. They count water drawn at wells, water unloaded at home
        /// and food units unloaded at home.
        /// </summary>
        internal int DomesticWaterCollected { get; private set; }
        internal int DomesticWaterDelivered { get; private set; }
        internal int DomesticFoodDelivered { get; private set; }
        /// <summary>
        /// Exposes the reserved domestic pose, or null when none is held.
        /// </summary>
        internal Vector2? DomesticServicePosition =>
            domesticHasPose ? domesticPoint : null;

        /// <summary>
        /// Filter for the perimeter pose search: a candidate is acceptable only if the board
        /// reports it free for this villager.
        /// </summary>
        private bool DomesticPoseAvailable(Vector2 point)
        {
            return workBoard.IsWorkPoseAvailable(this, point);
        }

        /// <summary>
        /// Returns the board reservation only when a domestic pose is held, but always clears the
        /// waiting flag so the next arrival restarts the one-second service pause.
        /// </summary>
        private void ReleaseDomesticPose()
        {
            if (domesticHasPose)
            {
                workBoard?.ReleaseWorkPoseReservation(this);
            }
            domesticHasPose = false;
            domesticWaiting = false;
        }

        /// <summary>
        /// Also forgets the target building, so the next DomesticMove resolves a new pose even for
        /// the same building.
        /// </summary>
        private void ReleaseDomesticService()
        {
            ReleaseDomesticPose();
            domesticTarget = null;
        }

        /// <summary>
        /// Walks to a service pose on the perimeter of a building. It returns true once, after
        /// standing there for one second; other calls return false while resolving, walking or
        /// waiting, with a status explaining why. Any public work and gathering are given up first,
        /// because the board reservation moves to the new pose.
        /// </summary>
        private bool DomesticMove(
            PlacedBuilding2D target,
            HouseholdSupplyState supplies)
        {
            if (IsDoingPublicWork)
            {
                CancelCurrentWork();
            }
            ReleaseGathering();
            // A missing navigator, missing board or unusable target releases the pose and reports
            // blocked.
            if (navigation == null || workBoard == null
                || !UsableDomesticBuilding(target))
            {
                ReleaseDomesticService();
                navigation?.Stop();
                supplies.status = "household.delivery.blocked";
                return false;
            }

            Vector2? preferred = null;
            // A new target id or a moved building resets the pose and the retry throttle.
            if (domesticTarget != target.InstanceId
                || domesticOrigin != (Vector2)target.transform.position)
            {
                ReleaseDomesticService();
                domesticTarget = target.InstanceId;
                domesticOrigin = target.transform.position;
                domesticRetryAt = 0f;
            }
            else if (domesticHasPose)
            {
                // The held pose is abandoned when the board no longer confirms it, or when the
                // path is blocked and the retry time has passed. The old point is kept as the
                // preferred point for the next search.
                bool reserved = workBoard.HasWorkPoseReservation(
                    this,
                    domesticPoint);
                if (!reserved
                    || navigation.IsPathBlocked && Time.time >= domesticRetryAt)
                {
                    preferred = domesticPoint;
                    ReleaseDomesticPose();
                }
            }

            if (!domesticHasPose)
            {
                navigation.Stop();
                animator?.SetMotion(Vector2.zero, 0f);
                if (Time.time < domesticRetryAt)
                {
                    supplies.status = "household.delivery.waiting_place";
                    return false;
                }
                // Pose searches are throttled to 0.5 seconds plus a per-villager stagger of (hash
                // % 17) times 0.025 seconds, so villagers sent to one building spread out. A
                // remainder of 8 gives 0.7 seconds. Mathf.Abs is needed because C# % keeps the
                // sign of a negative hash.
                domesticRetryAt = Time.time + 0.5f
                    + Mathf.Abs(GetEntityId().GetHashCode() % 17) * 0.025f;
                if (domesticNavigationGrid == null)
                {
                    domesticNavigationGrid = FindAnyObjectByType<DynamicNavigationGrid2D>();
                }
                if (domesticPoseFilter == null)
                {
                    domesticPoseFilter = DomesticPoseAvailable;
                }
                // The search uses the building's centre, half its footprint and the villager's
                // position, then moves the board reservation to the found point. Failing either
                // step leaves the villager waiting for a place.
                if (!VillageWorkPoseUtility.TryResolvePerimeterPose(
                        target.transform.position,
                        (Vector2)target.Definition.Footprint * 0.5f,
                        0.65f,
                        1f,
                        transform.position,
                        domesticNavigationGrid,
                        2,
                        out domesticPoint,
                        out domesticFacing,
                        domesticPoseFilter,
                        preferred)
                    || !workBoard.TryMoveWorkPoseReservation(this, domesticPoint))
                {
                    supplies.status = "household.delivery.waiting_place";
                    return false;
                }
                // After a pose is taken, a blocked path cannot trigger another search for two
                // seconds.
                domesticHasPose = true;
                domesticRetryAt = Time.time + 2f;
            }
            bool arrived = navigation.TickDestination(domesticPoint);
            DomesticAnimate();
            if (!arrived)
            {
                domesticWaiting = false;
                if (navigation.IsPathBlocked)
                {
                    supplies.status = "household.delivery.blocked";
                }
                return false;
            }
            // The first arrival frame starts the one-second service pause; later frames just face
            // the building and wait.
            if (!domesticWaiting)
            {
                domesticWaiting = true;
                domesticServiceAt = Time.time + 1f;
            }
            animator?.SetMotion(domesticFacing, 0f);
            if (Time.time < domesticServiceAt)
            {
                return false;
            }
            // Releasing the pose here means the next call for the same building resolves a new
            // one, which keeps this method reporting true only once per visit.
            ReleaseDomesticService();
            return true;
        }

        /// <summary>
        /// Moves to a founding-camp point with no pose reservation and returns true after 0.6
        /// seconds of standing there. Leaving the point resets the pause. Callers set foundingWait
        /// back to zero after using an arrival so the next trip pauses again.
        /// </summary>
        private bool CampMove(Vector2 point)
        {
            if (IsDoingPublicWork)
            {
                CancelCurrentWork();
            }
            LeaveDomesticHome();
            ReleaseDomesticService();
            bool arrived = navigation != null && navigation.TickDestination(point);
            ApplyNavigationMotion();
            if (!arrived)
            {
                foundingWait = 0f;
                return false;
            }
            if (foundingWait <= 0f)
            {
                foundingWait = Time.time + 0.6f;
            }
            animator?.SetMotion(Vector2.zero, 0f);
            return Time.time >= foundingWait;
        }

        /// <summary>
        /// Household routine during the founding camp. It returns false to hand control back to the
        /// normal domestic routine once a home has a working storehouse and water, at bedtime when
        /// a home exists, and when a home exists but nothing here needs doing. Otherwise it claims
        /// the frame for hauling, moving stored goods, delivering cargo, collecting piles, fetching
        /// water or camp work.
        /// </summary>
        private bool TickFoundingDomestic(
            VillageHouseholdState family,
            PlacedBuilding2D home)
        {
            HouseholdSupplyState s = family.supplies;
            if (currentWork.Provider is GroundItemPile2D carriedPile
                && carriedPile.IsCarriedBy(this)
                && IsCurrentWorkValid())
            {
                if (!CanWorkNow())
                {
                    return TickOffDuty();
                }
                if (state == VillagerActivityState.Working)
                {
                    TickWorking();
                }
                else
                {
                    TickTravelling();
                }
                return true;
            }
            // Stored goods are in the right place when they sit in the current home, or, while
            // there is no home, when no storage home is recorded.
            bool shelterReady = home == null
                ? string.IsNullOrEmpty(s.storageHomeId)
                : s.storageHomeId == home.InstanceId;
            if (!shelterReady)
            {
                // Only food, water and wood are moved from the old storage point. Here they are
                // added to the carried amounts rather than replacing them.
                if (s.food.Count > 0 || s.water > 0 || s.wood > 0)
                {
                    if (!CampMove(new Vector2(s.storageX, s.storageY)))
                    {
                        return true;
                    }
                    s.carriedFood.AddRange(s.food);
                    s.food.Clear();
                    s.carriedWater += s.water;
                    s.water = 0;
                    s.carriedWood += s.wood;
                    s.wood = 0;
                    foundingWait = 0f;
                }
            }

            if (HouseholdSupplies.HasCargo(family))
            {
                // Without a home, cargo goes to a slot below the camp that depends on the
                // household id length. A length of 7 gives 7 % 3 = 1, so the slot is 0.8 + 0.3 =
                // 1.1 units down.
                bool arrived = home != null
                    ? DomesticMove(home, s)
                    : CampMove(
                        SettlementFoundingCamp.Position
                        + Vector2.down * (0.8f + (family.householdId.Length % 3) * 0.3f));
                if (arrived)
                {
                    // After unloading, the daily ration is ensured and the harvested amount
                    // carried in is credited to the camp and to the settlement totals before being
                    // cleared.
                    HouseholdSupplies.Unload(
                        family,
                        home != null
                            ? (Vector2)home.transform.position
                            : SettlementFoundingCamp.Position);
                    HouseholdSupplies.EnsureDailyRation(
                        family,
                        clock.CurrentDay,
                        true);
                    SettlementFoundingCamp.FoodDelivered(s.foundingHarvestCargo);
                    CampaignSession.Settlement.harvestedFoodDelivered
                        += s.foundingHarvestCargo;
                    s.foundingHarvestCargo = 0;
                    foundingWait = 0f;
                }
                return true;
            }

            // A reserved pile is walked to and taken directly. Food goes into carried food lots,
            // wood into carried wood, and anything else is not stored. If the pickup pose can no
            // longer be found, the reservation is released.
            if (foundingPickup != null)
            {
                Vector2 pickupDestination = Vector2.zero;
                Vector2 pickupFacing = Vector2.down;
                if (!foundingPickup.TryDirectPickupPose(
                        this,
                        out pickupDestination,
                        out pickupFacing))
                {
                    foundingPickup.Release(this);
                    foundingPickup = null;
                    return true;
                }
                if (CampMove(pickupDestination))
                {
                    if (foundingPickup.TryTakeDirect(
                            this,
                            out ItemAmount taken,
                            out int harvestAmount))
                    {
                        if (FoodCatalog.Load().Contains(taken.item))
                        {
                            s.carriedFood.Add(new FoodLot
                            {
                                itemId = taken.item.ItemId,
                                quantity = taken.quantity,
                                expiresOnDay = taken.expiresOnDay
                            });
                        }
                        else if (taken.item.ItemId == "resource_wood")
                        {
                            s.carriedWood += taken.quantity;
                        }
                        s.foundingHarvestCargo += harvestAmount;
                    }
                    foundingPickup = null;
                    foundingWait = 0f;
                }
                return true;
            }

            if (home != null)
            {
                VillageLogisticsService2D logistics
                    = FindAnyObjectByType<VillageLogisticsService2D>();
                // Once a home exists, a working storehouse is available and water is settled (camp
                // water used up or a well found), the normal domestic routine takes over.
                if (logistics != null
                    && logistics.HasOperationalStorehouse
                    && (SettlementFoundingCamp.State.waterRemaining == 0
                        || ResolveDomesticWell() != null))
                {
                    return false;
                }
            }

            if (VillageDailyRoutine.IsSleepingTime(
                    clock,
                    GetComponent<VillageResident2D>()))
            {
                // At night a homeless household rests where TickOffDuty puts it, while a household
                // with a home is handed back to the normal routine.
                if (home == null)
                {
                    TickOffDuty();
                    s.status = "household.delivery.rest";
                    return true;
                }
                return false;
            }

            // Water need is two per member minus stock. A well is preferred; otherwise water is
            // drawn from the camp's remaining supply, which hands out at most what it still has.
            int waterNeed = family.memberIds.Count * 2 - s.water;
            if (waterNeed > 0)
            {
                PlacedBuilding2D well = ResolveDomesticWell();
                if (well != null)
                {
                    if (DomesticMove(well, s))
                    {
                        s.carriedWater = waterNeed;
                    }
                    return true;
                }
                if (SettlementFoundingCamp.State.waterRemaining > 0)
                {
                    s.status = "household.delivery.water";
                    if (CampMove(SettlementFoundingCamp.Position))
                    {
                        s.carriedWater = SettlementFoundingCamp.TakeWater(waterNeed);
                        foundingWait = 0f;
                    }
                    return true;
                }
            }

            // Food need is today's requirement minus pantry stock, and fuel need is twice the
            // per-home fuel minus stored wood. Both are clamped at zero, and fuel counts only when
            // there is a home to heat.
            int foodNeed = Mathf.Max(
                0,
                FamilyFoodBudget.Required(family, clock.CurrentDay)
                - HouseholdSupplies.FoodCount(s.food));
            int fuelNeed = home == null ? 0
                : Mathf.Max(
                    0,
                    SettlementHeating.FuelPerHome(
                        CampaignSession.Settlement,
                        clock.CurrentDay) * 2 - s.wood);
            // Candidate piles are unreserved, mergeable, unexpired and hold something needed. Food
            // sorts before wood, then nearer piles come first.
            GroundItemPile2D best = FindAnyObjectByType<VillageLogisticsService2D>()
                ?.Piles
                .Where(p => p.IsReserved == false
                            && p.CanMerge
                            && !FoodStorage.Expired(p.ExpiresOnDay)
                            && ((foodNeed > 0
                                 && FoodCatalog.Load().Contains(p.Item))
                                || (fuelNeed > 0
                                    && p.Item.ItemId == "resource_wood")))
                .OrderBy(p => FoodCatalog.Load().Contains(p.Item) ? 0 : 1)
                .ThenBy(p => ((Vector2)p.transform.position - (Vector2)transform.position).sqrMagnitude)
                .FirstOrDefault();
            PlacedBuilding2D storehouse = ResolveDomesticWarehouse();
            // The storehouse is used for food only when it has food and is closer than the best
            // pile, or when there is no pile. The meals planned for the need are then taken out in
            // one stockpile transaction.
            if (foodNeed > 0
                && CanWorkNow()
                && storehouse != null
                && FoodInventoryService.GetTotalFood(workBoard.Stockpile) > 0
                && (best == null
                    || ((Vector2)storehouse.transform.position
                        - (Vector2)transform.position).sqrMagnitude
                    < ((Vector2)best.transform.position
                       - (Vector2)transform.position).sqrMagnitude))
            {
                s.status = "household.delivery.warehouse";
                if (DomesticMove(storehouse, s))
                {
                    ItemAmount[] meals = HouseholdDiet.Plan(
                        family,
                        workBoard.Stockpile,
                        foodNeed);
                    if (meals.Length > 0)
                    {
                        workBoard.Stockpile.TryExchangeTransaction(
                            meals,
                            Array.Empty<ItemAmount>(),
                            () =>
                            {
                                s.carriedFood.AddRange(
                                    meals.Select(l => new FoodLot
                                    {
                                        itemId = l.item.ItemId,
                                        quantity = l.quantity,
                                        expiresOnDay = l.expiresOnDay
                                    }));
                                return true;
                            });
                    }
                }
                return true;
            }
            // The reservation asks for the full food need from a food pile, but at most 5 wood
            // from a wood pile.
            if (best != null && CanWorkNow()
                && best.TryReserveDirect(
                    this,
                    FoodCatalog.Load().Contains(best.Item)
                        ? foodNeed
                        : Mathf.Min(fuelNeed, 5)))
            {
                foundingPickup = best;
                foundingWait = 0f;
                s.status = "opening.status.collecting";
                return true;
            }

            // A household with a home and nothing to collect returns to the normal routine. A
            // homeless one gets its daily ration, then does public work or rests with the
            // housework status.
            if (home != null)
            {
                return false;
            }
            HouseholdSupplies.EnsureDailyRation(
                family,
                clock.CurrentDay,
                true);
            if (CanWorkNow() && TickDomesticPublicWork(s))
            {
                return true;
            }
            TickOffDuty();
            s.status = "household.delivery.housework";
            return true;
        }

        /// <summary>
        /// Tries to save a haul whose route has failed. It returns false only when the villager is
        /// not carrying a pile; otherwise it stops in place and returns true, even when neither
        /// recovery nor cancellation happened, so callers wait another frame.
        /// </summary>
        private bool TryRecoverHaulRoute()
        {
            if (currentWork.Provider is not GroundItemPile2D pile
                || !pile.IsCarriedBy(this))
            {
                return false;
            }
            navigation?.Stop();
            animator?.SetMotion(Vector2.zero, 0f);
            // A rerouted offer replaces the current one only if the pose reservation can move to
            // its position, and progress restarts from zero.
            if (pile.TryReroute(this, currentWork, out VillageWorkOffer recovered)
                && workBoard.TryMoveWorkPoseReservation(this, recovered.Position))
            {
                currentWork = recovered;
                workProgressMinutes = pendingLaborMinutes = 0f;
                state = VillagerActivityState.Travelling;
            }
            else if (pile.RouteRecoveryExhausted)
            {
                pile.DelayDispatch(5f);
                CancelCurrentWork();
                nextSearchAt = Time.time + 2f;
            }
            return true;
        }

        /// <summary>
        /// True only when the villager holds a leisure pose and stands on it; IsOnEveningWalk
        /// covers the time spent walking to it.
        /// </summary>
        public bool IsAtLeisureStop
            => IsEveningLeisure && leisureReserved && IsAtWorkPosition(leisurePoint);
        public bool IsOnEveningWalk
            => IsEveningLeisure && leisureReserved && !IsAtLeisureStop;

        /// <summary>
        /// Walks the villager to a reserved spot near a destination chosen by the leisure system,
        /// and turns it toward a partner on arrival. Any gathering-point reservation is given up
        /// first, because both use the villager's board reservation. It always returns true.
        /// </summary>
        internal bool TickLeisurePoint(Vector2 destination, VillagerBrain2D partner)
        {
            if (gatheringReserved)
            {
                VillageGatheringPoint2D.Active?.Leave(this);
                workBoard?.ReleaseWorkPoseReservation(this);
                gatheringReserved = false;
            }
            IsEveningLeisure = true;
            restingAtHome = false;
            animator?.EndWork();
            if (workBoard == null || navigation == null)
            {
                return true;
            }
            // The spot is re-picked if the destination moved by more than sqrt(0.1), about 0.32
            // units, if the board no longer confirms the reservation, or if the path is blocked.
            if (leisureReserved
                && ((leisureDestination - destination).sqrMagnitude > 0.1f
                    || !workBoard.HasWorkPoseReservation(this, leisurePoint)
                    || navigation.IsPathBlocked))
            {
                ReleaseLeisurePose();
            }
            // Searches are throttled to one every 0.6 seconds of unscaled time.
            if (!leisureReserved && Time.unscaledTime >= leisureRetry)
            {
                leisureRetry = Time.unscaledTime + 0.6f;
                if (domesticNavigationGrid == null)
                {
                    domesticNavigationGrid = FindAnyObjectByType<DynamicNavigationGrid2D>();
                }
                // Tries a 3 by 3 grid of points 0.5 units apart around the destination: attempt 0
                // is offset (-0.5, -0.5), attempt 4 is the centre and attempt 8 is (0.5, 0.5). The
                // first walkable cell whose reservation succeeds is kept.
                for (int attempt = 0; attempt < 9; attempt++)
                {
                    Vector2 wanted = destination + new Vector2(
                                                         attempt % 3 - 1,
                                                         attempt / 3 - 1)
                                                     * 0.5f;
                    int cell = domesticNavigationGrid != null
                        ? domesticNavigationGrid.FindNearestWalkableIndex(wanted, 1)
                        : -1;
                    if (cell < 0)
                    {
                        continue;
                    }
                    Vector2 point = domesticNavigationGrid.GetCellCenter(cell);
                    if (workBoard.TryMoveWorkPoseReservation(this, point))
                    {
                        leisurePoint = point;
                        leisureDestination = destination;
                        leisureReserved = true;
                        break;
                    }
                }
            }
            // With no spot reserved the villager stands still rather than walking to an unreserved
            // point.
            if (!leisureReserved)
            {
                navigation.Stop();
                animator?.SetMotion(Vector2.zero, 0f);
                return true;
            }
            bool arrived = navigation.TickDestination(leisurePoint);
            ApplyNavigationMotion();
            if (arrived)
            {
                navigation.Stop();
                animator?.SetMotion(
                    Vector2.zero,
                    0f);
                if (partner != null)
                {
                    animator?.FaceSocialTowards(
                        partner.transform.position - transform.position);
                }
            }
            return true;
        }
        /// <summary>
        /// Returns the board reservation only when the leisure flag says one is held.
        /// </summary>
        private void ReleaseLeisurePose()
        {
            if (leisureReserved)
            {
                workBoard?.ReleaseWorkPoseReservation(this);
            }
            leisureReserved = false;
        }

        public bool IsEatingLunch => lunchEating;
        public bool IsWaitingForLunch => lunchWaiting;
        public bool IsCollectingHomeLunch => fetchingHomeLunch;
        /// <summary>
        /// Cooking is shown only between hours 9 and 18 while the household's lunch is in phase 1
        /// and the villager is inside a home.
        /// </summary>
        public bool IsPreparingLunch =>
            clock != null && clock.Hour is >= 9 and < 18
                          && lunchFamily?.supplies.lunch is
                              { phase: 1 }
                          && IsInsideHome;
        /// <summary>
        /// Delivering is shown for the household's domestic resident while lunch is in phase 2,
        /// unless that villager is eating.
        /// </summary>
        public bool IsDeliveringLunch =>
            lunchFamily?.supplies.lunch is { phase: 2 }
                                           && lunchFamily.domesticResidentId
                                           == GetComponent<VillageResident2D>()?.ResidentId
                                           && !lunchEating;
        internal float LunchLaborMinutes =>
            lunchFamily?.supplies.lunch?.cookingMinutes ?? 0f;
        internal float CurrentLaborProgress => workProgressMinutes;
        /// <summary>
        /// Picks a lunch key in a fixed priority: fetching, packing, eating, cooking, delivering,
        /// and otherwise receiving.
        /// </summary>
        public string LunchStatus =>
            IsCollectingHomeLunch ? "life.fetching_lunch"
            : IsPackingLunchBowl ? "life.packing_bowl"
            : IsEatingLunch ? "life.eating"
            : IsPreparingLunch ? "life.cooking"
            : IsDeliveringLunch ? "life.delivering" : "life.receiving";
        /// <summary>
        /// A villager can be handed lunch only while active, outside any home, not sheltered, and
        /// not carrying a ground pile.
        /// </summary>
        internal bool CanReceiveLunch =>
            isActiveAndEnabled && !IsInsideHome
                               && GetComponent<VillageResident2D>()?.IsSheltered != true
                               && !(currentWork.Provider is GroundItemPile2D pile
                                    && pile.IsCarriedBy(this));

        /// <summary>
        /// Reuses the cached household while the throttle holds and this resident is still a
        /// member. Otherwise it looks the member up again, at most once per second; before the
        /// campaign is initialized the result is null.
        /// </summary>
        private VillageHouseholdState ResolveLunchFamily()
        {
            if (Time.unscaledTime < lunchLookupAt && lunchFamily != null
                                                  && lunchFamily.memberIds.Contains(
                                                      GetComponent<VillageResident2D>()
                                                          ?.ResidentId))
            {
                return lunchFamily;
            }
            lunchLookupAt = Time.unscaledTime + 1f;
            string id = GetComponent<VillageResident2D>()?.ResidentId;
            return lunchFamily = CampaignSession.IsInitialized
                ? VillageHouseholds.FindMember(id)
                : null;
        }

        /// <summary>
        /// Lunch handling for the receiving side. It claims the frame while eating, while waiting
        /// for the bringer, while fetching a portion from home, or while picking up a dish served
        /// on the ground. Outside hours 9 to 18, during a siege, or without a household it cancels
        /// any visit and returns false.
        /// </summary>
        private bool TickLunch()
        {
            // Cleared every frame and set again only by the fetch branch, so the status never
            // sticks after fetching stops.
            fetchingHomeLunch = false;
            if (clock == null || !CampaignSession.IsInitialized)
            {
                return false;
            }
            VillageHouseholdState family = ResolveLunchFamily();
            if (family == null)
            {
                CancelLunchVisit();
                return false;
            }
            HouseholdLunchState meal = family.supplies.lunch;
            // During lunch hours a missing or stale meal state is replaced with today's meal.
            if (clock.Hour >= 9 && clock.Hour < 18
                                && (meal == null || meal.day != clock.CurrentDay))
            {
                meal = HouseholdLunch.Today(family, clock.CurrentDay);
            }
            string id = GetComponent<VillageResident2D>()?.ResidentId;
            if (meal == null || meal.day != clock.CurrentDay
                             || clock.Hour < 9 || clock.Hour >= 18
                             || CampaignSession.State.siege?.inProgress == true)
            {
                CancelLunchVisit();
                return false;
            }
            // A dish already put on the ground for this resident is walked to and picked up before
            // anything else.
            if (HouseholdLunch.GroundServing(meal, id) is { } waiting)
            {
                return TickGroundLunch(family, waiting, id);
            }
            // Eating holds the villager still with labor flushed. It starts when the portion was
            // delivered but not yet eaten, and ends at the minute HouseholdLunch allows.
            if (lunchEating
                || meal.delivered.Contains(id) && !meal.eaten.Contains(id))
            {
                lunchEating = true;
                if (!clock.TimePasses || clock.InternalTimeScale <= 0f
                                      || Time.timeScale <= 0f)
                {
                    return true;
                }
                FlushEarnedLabor();
                animator?.EndWork();
                navigation?.Stop();
                animator?.SetMotion(Vector2.zero, 0f);
                if (clock.MinuteOfDay >= HouseholdLunch.EatingUntil(meal, id))
                {
                    // Finish may start the bowl-packing gesture. The return value then equals
                    // IsPackingLunchBowl, so the gesture keeps the frame while it plays and
                    // ordinary work resumes after.
                    if (HouseholdLunch.Finish(meal, id))
                    {
                        PackFinishedLunch(id);
                    }
                    CampaignSession.State.revision++;
                    lunchEating = false;
                    lunchWaiting = false;
                    lunchVisitor = null;
                    // Existing work is resumed by travelling back to it; otherwise the villager
                    // goes idle.
                    if (currentWork.IsValid)
                    {
                        state = VillagerActivityState.Travelling;
                    }
                    else
                    {
                        ReturnToIdle();
                    }
                    return IsPackingLunchBowl;
                }
                if (lunchVisitor != null)
                {
                    animator?.FaceSocialTowards(
                        lunchVisitor.transform.position - transform.position);
                }
                return true;
            }
            if (lunchWaiting)
            {
                if (!clock.TimePasses || clock.InternalTimeScale <= 0f
                                      || Time.timeScale <= 0f)
                {
                    return true;
                }
                // Waiting ends when the bringer is gone, the meal now targets someone else, the
                // 25-minute wait set by the bringer has passed, or this villager can no longer
                // receive lunch.
                if (lunchVisitor == null || !lunchVisitor.isActiveAndEnabled
                                         || meal.targetId != id
                                         || clock.MinuteOfDay >= lunchWaitUntil
                                         || !CanReceiveLunch)
                {
                    CancelLunchVisit();
                    return false;
                }
                FlushEarnedLabor();
                animator?.EndWork();
                navigation?.Stop();
                animator?.SetMotion(Vector2.zero, 0f);
                animator?.FaceSocialTowards(
                    lunchVisitor.transform.position - transform.position);
                return true;
            }
            // From minute 900 of the day, a member who is not the cook and still has an
            // undelivered portion walks to the home entrance to collect it. A missing home counts
            // as arrival.
            if (clock.MinuteOfDay >= 900f
                && family.domesticResidentId != id
                && meal.portions.Contains(id) && !meal.delivered.Contains(id)
                && CanReceiveLunch)
            {
                fetchingHomeLunch = true;
                PlacedBuilding2D serviceHome = ResolveDomesticHome(
                    family.homeBuildingInstanceId);
                if (!clock.TimePasses || clock.InternalTimeScale <= 0f
                                      || Time.timeScale <= 0f)
                {
                    return false;
                }
                FlushEarnedLabor();
                animator?.EndWork();
                if (serviceHome == null || MoveToHomeEntrance(serviceHome))
                {
                    // Collecting at home moves the meal to at least phase 2, so the cook stops
                    // cooking, and the member starts eating at once.
                    meal.phase = Mathf.Max(
                        2,
                        meal.phase);
                    HouseholdLunch.Deliver(meal, id, clock.MinuteOfDay);
                    lunchEating = true;
                    fetchingHomeLunch = false;
                    ReleaseDomesticService();
                    entranceReserved = false;
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Ends the receiving side of a visit. The early return leaves current work state untouched
        /// when the villager was neither eating nor waiting.
        /// </summary>
        private void CancelLunchVisit()
        {
            fetchingHomeLunch = false;
            if (!lunchEating && !lunchWaiting)
            {
                return;
            }
            lunchEating = lunchWaiting = false;
            lunchVisitor = null;
            animator?.EndWork();
            if (currentWork.IsValid)
            {
                state = VillagerActivityState.Travelling;
            }
        }

        /// <summary>
        /// Lunch handling for the household's domestic worker. Phase 0 walks home and goes in,
        /// phase 1 cooks inside, phase 2 carries portions to members, and phase 3 means done. It
        /// returns false outside hours 9 to 18, during a siege, before the meal's start minute,
        /// when there are no portions, and once the meal is complete.
        /// </summary>
        private bool TickDomesticLunch(
            VillageHouseholdState family,
            PlacedBuilding2D home)
        {
            if (clock.Hour < 9 || clock.Hour >= 18
                || CampaignSession.State.siege?.inProgress == true)
            {
                return false;
            }
            HouseholdLunchState meal =
                HouseholdLunch.Today(family, clock.CurrentDay);
            if (clock.MinuteOfDay < meal.startMinute
                || meal.phase == 3)
            {
                return false;
            }
            if (meal.phase == 0)
            {
                // The daily ration is ensured before cooking, and the meal is read again because
                // that call can change today's portions.
                HouseholdSupplies.EnsureDailyRation(
                    family,
                    clock.CurrentDay,
                    true);
                meal = HouseholdLunch.Today(family, clock.CurrentDay);
                if (meal.portions.Count == 0)
                {
                    return false;
                }
                if (IsDoingPublicWork)
                {
                    CancelCurrentWork();
                }
                ReleaseGathering();
                LeaveDomesticHome();
                // Phase 1 begins only once the villager stands at the entrance and goes in; until
                // then the frame is spent walking there.
                if (!MoveToHomeEntrance(home))
                {
                    return true;
                }
                meal.phase = 1;
                entranceReserved = false;
                ReleaseDomesticService();
                EnterDomesticHome(home);
            }
            if (meal.phase == 1)
            {
                // If the villager is not inside the right home, or the home moved, it walks back
                // and goes in again before cooking continues.
                if (!IsInsideHome
                    || domesticInsideHomeId != home.InstanceId
                    || domesticInsideOrigin != (Vector2)home.transform.position)
                {
                    LeaveDomesticHome();
                    if (!MoveToHomeEntrance(home))
                    {
                        return true;
                    }
                    entranceReserved = false;
                    ReleaseDomesticService();
                    EnterDomesticHome(home);
                }
                family.supplies.status = "life.cooking";
                navigation?.Stop();
                animator?.EndWork();
                // Cooking progress is game minutes scaled by the mood multiplier for cooking.
                // Negative frame deltas are clamped to zero, and cooking time is recorded toward
                // mood.
                float delta = Mathf.Max(
                    0f,
                    clock.DeltaGameMinutesThisFrame);
                meal.cookingMinutes += delta
                                       * VillageMood.WorkMultiplier(
                                           this,
                                           VillageWorkType.Cook,
                                           delta);
                VillageMood.RecordWork(
                    this,
                    VillageWorkType.Cook,
                    delta);
                if (meal.cookingMinutes < meal.preparationMinutes)
                {
                    return true;
                }
                // Cooking done: the worker leaves the home and the revision counter is bumped so
                // other systems see the phase change.
                meal.phase = 2;
                LeaveDomesticHome();
                CampaignSession.State.revision++;
            }
            if (HouseholdLunch.IsComplete(meal))
            {
                meal.phase = 3;
                ReleaseLunchDrop();
                return false;
            }
            LeaveDomesticHome();
            family.supplies.status = "life.delivering";
            // After a member picks up their dish the cook may linger beside them until
            // companionUntil, facing them.
            if (meal.companionUntil > clock.MinuteOfDay)
            {
                VillagerBrain2D companion
                    = VillageLifeController2D.Active?.FindResident(meal.targetId);
                navigation?.Stop();
                animator?.EndWork();
                animator?.SetMotion(Vector2.zero, 0f);
                if (companion != null)
                {
                    animator?.FaceSocialTowards(
                        companion.transform.position - transform.position);
                }
                return true;
            }
            if (!string.IsNullOrEmpty(meal.targetId)
                && meal.delivered.Contains(meal.targetId))
            {
                meal.targetId = null;
                ReleaseLunchDrop();
            }
            // The first delivery frame of a new day resets the trip counter and drops any reserved
            // drop point.
            if (lunchTripDay != clock.CurrentDay)
            {
                lunchTripDay = clock.CurrentDay;
                lunchTripMinutes = 0f;
                ReleaseLunchDrop();
            }
            if (string.IsNullOrEmpty(meal.targetId))
            {
                // The next recipient is the nearest member, other than the cook, who has an
                // undelivered portion, was not deferred, and can currently receive lunch.
                VillagerBrain2D[] waiting = family.memberIds
                    .Where(memberId =>
                        memberId != family.domesticResidentId
                        && meal.portions.Contains(memberId)
                        && !meal.delivered.Contains(memberId)
                        && !meal.deferred.Contains(memberId))
                    .Select(memberId =>
                        VillageLifeController2D.Active?.FindResident(memberId))
                    .Where(worker => worker != null && worker.CanReceiveLunch)
                    .OrderBy(worker =>
                        ((Vector2)worker.transform.position
                         - (Vector2)transform.position).sqrMagnitude)
                    .ToArray();
                // With nobody to carry to, the cook serves their own portion at the home entrance.
                // If the cook has no portion, the meal is marked complete.
                if (waiting.Length == 0)
                {
                    if (meal.portions.Contains(family.domesticResidentId)
                        && !meal.delivered.Contains(
                            family.domesticResidentId))
                    {
                        ReleaseLunchDrop();
                        if (!MoveToHomeEntrance(home))
                        {
                            return true;
                        }
                        ReleaseDomesticService();
                        entranceReserved = false;
                        HouseholdLunch.Deliver(
                            meal,
                            family.domesticResidentId,
                            clock.MinuteOfDay);
                        lunchEating = true;
                        return true;
                    }
                    meal.phase = 3;
                    ReleaseLunchDrop();
                    return false;
                }
                meal.targetId = waiting[0]
                    .GetComponent<VillageResident2D>()
                    .ResidentId;
                lunchTripMinutes = 0f;
            }
            VillagerBrain2D lunchRecipient
                = VillageLifeController2D.Active?.FindResident(meal.targetId);
            // Simulated travel-and-return minutes, not the real seconds this
            // method runs every frame.
            lunchTripMinutes += Mathf.Max(0f, clock.DeltaGameMinutesThisFrame);
            // A recipient who vanished, cannot receive lunch, or took more than 90 game minutes to
            // reach is deferred. Their waiting state is cleared if this cook was the one they
            // waited for, and the next member is tried.
            if (lunchRecipient == null || !lunchRecipient.CanReceiveLunch
                                || lunchTripMinutes > 90f)
            {
                if (lunchRecipient != null && lunchRecipient.lunchVisitor == this)
                {
                    lunchRecipient.CancelLunchVisit();
                }
                if (!meal.deferred.Contains(meal.targetId))
                {
                    meal.deferred.Add(meal.targetId);
                }
                meal.targetId = null;
                ReleaseLunchDrop();
                return true;
            }
            if (domesticNavigationGrid == null)
            {
                domesticNavigationGrid
                    = FindAnyObjectByType<DynamicNavigationGrid2D>();
            }
            // The drop point is chosen again when none is held, the path is blocked, or the
            // recipient moved more than 4 units from it (squared distance 16).
            if (!lunchDropReserved || navigation.IsPathBlocked
                || ((Vector2)lunchRecipient.transform.position - lunchDropPoint).sqrMagnitude > 16f)
            {
                ReleaseLunchDrop();
                Vector2 anchor = lunchRecipient.CurrentWorkPosition
                                 ?? (Vector2)lunchRecipient.transform.position;
                // Tries 12 directions 30 degrees apart on a ring of radius 1.1 around the
                // recipient's work position, or around the recipient when they have no work. A
                // cell counts only within sqrt(5), about 2.24 units, of that anchor. Attempt 3
                // aims straight above the anchor.
                for (int attempt = 0; attempt < 12; attempt++)
                {
                    float ring = attempt * Mathf.PI / 6f;
                    Vector2 wanted = anchor + new Vector2(
                               Mathf.Cos(ring),
                               Mathf.Sin(ring)) * 1.1f;
                    int cell = domesticNavigationGrid != null
                        ? domesticNavigationGrid.FindNearestWalkableIndex(wanted, 1)
                        : -1;
                    if (cell < 0)
                    {
                        continue;
                    }
                    Vector2 point = domesticNavigationGrid.GetCellCenter(cell);
                    if ((point - anchor).sqrMagnitude <= 5f
                        && workBoard.TryMoveWorkPoseReservation(this, point))
                    {
                        lunchDropPoint = point;
                        lunchDropReserved = true;
                        break;
                    }
                }
                // Without a drop point the cook stays where they are and retries next frame.
                if (!lunchDropReserved)
                {
                    return true;
                }
            }
            // Within 3 units the recipient is stopped with labor flushed, and is told to wait 25
            // game minutes for this cook.
            if (Vector2.Distance(
                    transform.position,
                    lunchRecipient.transform.position) < 3f
                && !lunchRecipient.lunchWaiting)
            {
                lunchRecipient.FlushEarnedLabor();
                lunchRecipient.animator?.EndWork();
                lunchRecipient.lunchVisitor = this;
                lunchRecipient.lunchWaiting = true;
                lunchRecipient.lunchWaitUntil = clock.MinuteOfDay + 25f;
            }
            bool arrived = navigation.TickDestination(lunchDropPoint);
            ApplyNavigationMotion();
            animator?.EndWork();
            // The hand-over starts only when the cook has arrived, the recipient is waiting, and
            // the two stand within 2.4 units.
            if (!arrived || !lunchRecipient.lunchWaiting
                         || Vector2.Distance(
                             transform.position,
                             lunchRecipient.transform.position) > 2.4f)
            {
                return true;
            }
            navigation.Stop();
            animator?.SetMotion(Vector2.zero, 0f);
            string key = HouseholdMealGround2D.MealKey(family, meal.targetId);
            // Once a dish is on the ground for the recipient the cook does nothing more; the
            // recipient's TickGroundLunch takes over.
            if (HouseholdLunch.GroundServing(meal, meal.targetId) != null)
            {
                return true;
            }
            // The offer gesture is started once, keyed by the meal, and the dish is placed only
            // when the gesture reaches its contact moment.
            if (!MealGesture.IsFor(RigActivity.OfferMeal, key))
            {
                MealGesture.Play(RigActivity.OfferMeal, key, 0.7f, false, false);
                return true;
            }
            if (!MealGesture.ReachedContact)
            {
                return true;
            }
            // The dish lands 0.4 units in front of the recipient toward the cook, moved from the
            // navigation root to the recipient's feet.
            Vector2 direction = transform.position - lunchRecipient.transform.position;
            Vector2 face = direction.normalized;
            Vector2 dropPoint
                = lunchRecipient.navigation.InteractionRootPoint(
                      (Vector2)lunchRecipient.transform.position + face * 0.4f)
                  + (lunchRecipient.animator != null
                      ? lunchRecipient.animator.FootOffsetFromRoot
                      : Vector2.zero);
            if (HouseholdLunch.OfferOnGround(
                    meal,
                    meal.targetId,
                    dropPoint))
            {
                // The visible dish travels from the cook's cargo anchor to the drop point, and the
                // gesture tracks it.
                MealGesture.Track(HouseholdMealGround2D.Active?.Drop(
                    key,
                    HouseholdMealArt.Dish(meal.recipeId),
                    CargoPosition,
                    dropPoint,
                    transform));
                CampaignSession.State.revision++;
            }
            return true;
        }

        /// <summary>
        /// Returns the board reservation only when a drop point was held.
        /// </summary>
        private void ReleaseLunchDrop()
        {
            if (lunchDropReserved)
            {
                workBoard?.ReleaseWorkPoseReservation(this);
            }
            lunchDropReserved = false;
        }

        /// <summary>
        /// Matches the key prefix used by PackFinishedLunch, so only the bowl-packing gesture
        /// counts.
        /// </summary>
        public bool IsPackingLunchBowl =>
            mealGesture != null && mealGesture.IsBusy
                                && mealGesture.Key?.StartsWith("pack-lunch:") == true;

        private Vector2 VisualFeet =>
            (Vector2)transform.position
            + (animator != null ? animator.FootOffsetFromRoot : Vector2.zero);

        /// <summary>
        /// Uses the rig actor's cargo anchor when present, otherwise a point 0.42 units above the
        /// visual feet.
        /// </summary>
        private Vector2 CargoPosition =>
            (Vector2)(GetComponent<RealtimeVillagerRig2D>()?.Actor?.CargoAnchor.position
                      ?? VisualFeet + Vector2.up * 0.42f);

        /// <summary>
        /// Created on first use and cached afterwards.
        /// </summary>
        private VillagerActionPresentation2D MealGesture => mealGesture != null
            ? mealGesture
            : mealGesture = VillagerActionPresentation2D.For(this);

        /// <summary>
        /// Receiving side of a ground-served lunch: walk onto the dish, wait until it has settled,
        /// play the pick-up gesture, and take the meal at contact. It returns false only when this
        /// villager cannot receive lunch; while paused it holds the frame without moving.
        /// </summary>
        private bool TickGroundLunch(
            VillageHouseholdState family,
            HouseholdLunchServing serving,
            string id)
        {
            if (!CanReceiveLunch)
            {
                return false;
            }
            if (!clock.TimePasses || clock.InternalTimeScale <= 0f
                || Time.timeScale <= 0f)
            {
                return true;
            }
            FlushEarnedLabor();
            animator?.EndWork();
            Vector2 dish = new(serving.x, serving.y);
            Vector2 feet = animator != null
                ? animator.FootOffsetFromRoot
                : Vector2.zero;
            // The destination is the navigation root point that puts the villager's feet on the
            // dish.
            Vector2 destination = navigation.InteractionRootPoint(dish - feet);
            if (!navigation.TickDestination(destination))
            {
                ApplyNavigationMotion();
                return true;
            }
            navigation.Stop();
            animator?.SetMotion(Vector2.zero, 0f);
            string serveKey = HouseholdMealGround2D.MealKey(family, id);
            if (HouseholdMealGround2D.Active?.Settled(serveKey) == false)
            {
                return true;
            }
            if (!MealGesture.IsFor(RigActivity.PickUp, serveKey))
            {
                MealGesture.Play(RigActivity.PickUp, serveKey, 0.6f, false, true);
                return true;
            }
            if (!MealGesture.ReachedContact)
            {
                return true;
            }
            // A successful take shows the villager's own dish in hand and starts eating.
            if (HouseholdLunch.TakeOffered(
                family.supplies.lunch,
                id,
                clock.MinuteOfDay))
            {
                HouseholdMealGround2D.Active?.PickUp(
                    HouseholdMealArt.ForResident(
                        GetComponent<VillageResident2D>()?.ResidentId),
                    dish,
                    this,
                    0.27f);
                lunchEating = true;
                lunchWaiting = false;
                HouseholdLunchState meal = family.supplies.lunch;
                // When this resident was the cook's current target, the cook lingers in one case
                // out of three by hash. The linger lasts 6 plus (hash % 11) game minutes, so a
                // remainder of 4 keeps the cook nearby for 10 minutes.
                if (meal.targetId == id)
                {
                    meal.companionUntil = HouseholdLunch.Hash(
                                              id,
                                              clock.CurrentDay,
                                              29) % 3 == 0
                        ? clock.MinuteOfDay
                        + 6f
                        + HouseholdLunch.Hash(
                            id,
                            clock.CurrentDay,
                            11) % 11
                        : 0f;
                }
                CampaignSession.State.revision++;
            }
            return true;
        }

        /// <summary>
        /// Starts the bowl-packing gesture after eating and animates an empty bowl from beside the
        /// feet into the cargo anchor. The bowl starts 0.22 units to the side the villager faces.
        /// The gesture key includes resident and day, which makes IsPackingLunchBowl true while it
        /// plays.
        /// </summary>
        private void PackFinishedLunch(string id)
        {
            RigLabActor actor = GetComponent<RealtimeVillagerRig2D>()?.Actor;
            float side = animator?.VisualFacingRight == false ? -1 : 1;
            Vector2 plate = VisualFeet + Vector2.right * side * 0.22f;
            MealGesture.Play(
                RigActivity.CollectDish,
                "pack-lunch:" + id + ":" + clock.CurrentDay,
                0.6f,
                true,
                true);
            MealGesture.Track(VillageItemTransferVisual2D.Play(
                HouseholdMealArt.EmptyBowl,
                plate,
                CargoPosition,
                actor?.CargoAnchor,
                0.3f,
                false,
                -1f,
                -1f,
                0f,
                transform,
                false));
        }

        public bool IsEveningLeisure { get; private set; }
        /// <summary>
        /// Returning home covers the off-duty time before the villager starts resting and outside
        /// evening leisure.
        /// </summary>
        public bool IsReturningHome => offDuty && !restingAtHome && !IsEveningLeisure;
        public bool IsRestingAtHome => offDuty && restingAtHome;
        public bool IsAtGatheringPoint =>
            IsEveningLeisure && gatheringReserved && IsAtWorkPosition(eveningPoint);
        internal Vector2? GatheringPosition =>
            gatheringReserved ? eveningPoint : null;

        /// <summary>
        /// Clears leisure and gathering state when work is claimed. Unlike ReleaseGathering, it
        /// does not release the board's work-pose reservation; both of its callers run just after a
        /// work claim succeeds.
        /// </summary>
        private void LeaveGatheringForClaimedWork()
        {
            VillageGatheringPoint2D.Active?.Leave(this);
            VillageLeisure2D.Active?.Leave(this);
            leisureReserved = false;
            gatheringReserved = eveningWalking = IsEveningLeisure = false;
        }

        /// <summary>
        /// Leaves the leisure system and the gathering point and returns any leisure or gathering
        /// reservation. It ends evening leisure entirely.
        /// </summary>
        private void ReleaseGathering()
        {
            VillageLeisure2D.Active?.Leave(this);
            ReleaseLeisurePose();
            VillageGatheringPoint2D.Active?.Leave(this);
            if (gatheringReserved)
            {
                workBoard?.ReleaseWorkPoseReservation(this);
            }
            gatheringReserved = false;
            eveningWalking = false;
            IsEveningLeisure = false;
        }

        /// <summary>
        /// Evening behaviour: the leisure system may take over first. Otherwise the villager
        /// reserves places at the gathering point, or with no gathering point strolls around its
        /// home. With neither a gathering point nor a home the villager does nothing.
        /// </summary>
        private void TickEveningLeisure(PlacedBuilding2D home)
        {
            VillageGatheringPoint2D gathering = VillageGatheringPoint2D.Active;
            float social = gathering != null ? gathering.SocialTime : Time.time;
            // Entering leisure schedules the first move 0.15 to 2.8 seconds ahead, on the
            // gathering point's social clock when one exists.
            if (!IsEveningLeisure)
            {
                nextEveningWalk = social
                                  + (gathering != null
                                      ? gathering.Delay(0.15f, 2.8f)
                                      : UnityEngine.Random.Range(0.15f, 2.8f));
            }
            IsEveningLeisure = true;
            restingAtHome = false;
            if (domesticNavigationGrid == null)
            {
                domesticNavigationGrid
                    = FindAnyObjectByType<DynamicNavigationGrid2D>();
            }
            if (VillageLeisure2D.Active?.Tick(this, home) == true)
            {
                return;
            }
            // When the leisure system does not take the villager, any leisure pose is returned so
            // it does not block the gathering.
            ReleaseLeisurePose();
            if (gathering != null && workBoard != null
                                  && domesticNavigationGrid != null)
            {
                // A gathering place whose reservation was lost or whose path is blocked is given
                // up and chosen again.
                if (gatheringReserved
                    && (!workBoard.HasWorkPoseReservation(this, eveningPoint)
                        || navigation.IsPathBlocked))
                {
                    ReleaseGathering();
                }
                // Places are tried at most every 0.45 to 1.6 social seconds, whether or not a
                // place was found.
                if (!gatheringReserved && social >= nextEveningWalk)
                {
                    gatheringReserved = gathering.TryChoosePlace(
                        this,
                        workBoard,
                        domesticNavigationGrid,
                        out eveningPoint);
                    nextEveningWalk = social + gathering.Delay(0.45f, 1.6f);
                }
                IsEveningLeisure = true;
                if (gatheringReserved)
                {
                    bool arrived = navigation.TickDestination(eveningPoint);
                    ApplyNavigationMotion();
                    if (arrived)
                    {
                        navigation.Stop();
                        animator?.SetMotion(Vector2.zero, 0f);
                        // On arrival the gathering may ask the villager to regroup. The place is
                        // then released and a new one chosen after 0.2 to 2.2 social seconds.
                        if (gathering.ShouldRegroup(this, true))
                        {
                            ReleaseGathering();
                            nextEveningWalk = social
                                              + gathering.Delay(0.2f, 2.2f);
                            IsEveningLeisure = true;
                        }
                    }
                }
                else
                {
                    navigation?.Stop();
                    animator?.SetMotion(Vector2.zero, 0f);
                }
                animator?.EndWork();
                return;
            }
            if (home == null) return; // no meeting point, no home: nothing to walk to.
            if (Time.time >= nextEveningWalk && !eveningWalking)
            {
                // Walk targets lie between the margin and the margin plus 6 units from the home
                // centre. The margin is half the footprint's diagonal plus 1.5, so a 2 by 2
                // footprint gives about 2.91.
                float margin = home.Definition.Footprint.magnitude * 0.5f + 1.5f;
                eveningWalking = navigation != null
                                 && navigation.TryChooseRandomWalkableDestination(
                                     home.transform.position,
                                     margin,
                                     margin + 6f,
                                     out eveningPoint);
                nextEveningWalk = Time.time + 3f;
            }
            if (eveningWalking)
            {
                // Arriving or a blocked path ends the stroll and waits 2 to 5 seconds before the
                // next one.
                if (navigation.TickDestination(eveningPoint)
                    || navigation.IsPathBlocked)
                {
                    eveningWalking = false;
                    nextEveningWalk = Time.time
                                      + UnityEngine.Random.Range(2f, 5f);
                }
                ApplyNavigationMotion();
            }
            else
            {
                navigation?.Stop();
                animator?.SetMotion(Vector2.zero, 0f);
            }
            animator?.EndWork();
        }

        /// <summary>
        /// Walks to a reserved point beside the home's door and returns true on arrival. Gathering
        /// and evening leisure are left first. The reservation is also recorded as the domestic
        /// pose so ReleaseDomesticService returns it.
        /// </summary>
        private bool MoveToHomeEntrance(PlacedBuilding2D home)
        {
            ReleaseGathering();
            IsEveningLeisure = false;
            eveningWalking = false;
            if (navigation == null || workBoard == null)
            {
                return false;
            }
            if (domesticNavigationGrid == null)
            {
                domesticNavigationGrid = FindAnyObjectByType<DynamicNavigationGrid2D>();
            }
            // A blocked path remembers the old point so the search below skips it.
            Vector2? preferred = entranceReserved && navigation.IsPathBlocked
                ? entrancePoint
                : (Vector2?)null;
            // A different or moved home, a lost reservation or a blocked path drops the
            // reservation and searches again.
            if (entranceHomeId != home.InstanceId
                || entranceOrigin != (Vector2)home.transform.position
                || entranceReserved
                && (!workBoard.HasWorkPoseReservation(this, entrancePoint)
                    || navigation.IsPathBlocked))
            {
                ReleaseDomesticService();
                entranceReserved = false;
            }
            if (!entranceReserved)
            {
                // Searches share the domestic retry throttle and run at most every 0.5 seconds.
                if (Time.time < domesticRetryAt)
                {
                    return false;
                }
                domesticRetryAt = Time.time + 0.5f;
                Vector2 door = VillageDailyRoutine.Door(home);
                // Candidates step along the home's local x axis from the door: offsets 0, -1, +1,
                // -2, +2 for attempts 0 to 4. Each is snapped to a walkable cell, and a cell is
                // skipped if it lies within 0.5 of the blocked point or more than 3 units from the
                // door.
                for (int attempt = 0; attempt < 5; attempt++)
                {
                    Vector2 wanted = door + (Vector2)(
                                                  home.transform.rotation
                                                  * new Vector3((attempt % 2 == 0 ? 1 : -1) * ((attempt + 1) / 2),
                                                      0f,
                                                      0f));
                    int cell = domesticNavigationGrid != null
                        ? domesticNavigationGrid
                            .FindNearestWalkableIndex(wanted, 2)
                        : -1;
                    if (cell < 0)
                    {
                        continue;
                    }
                    Vector2 point
                        = domesticNavigationGrid.GetCellCenter(cell);
                    if (preferred.HasValue
                        && Vector2.Distance(point, preferred.Value) < 0.5f)
                    {
                        continue;
                    }
                    if (Vector2.Distance(point, door) > 3f)
                    {
                        continue;
                    }
                    if (!workBoard.TryMoveWorkPoseReservation(this, point))
                    {
                        continue;
                    }
                    domesticHasPose = true;
                    domesticPoint = point;
                    entrancePoint = point;
                    entranceReserved = true;
                    entranceHomeId = home.InstanceId;
                    entranceOrigin = (Vector2)home.transform.position;
                    break;
                }
            }
            if (!entranceReserved)
            {
                navigation.Stop();
                animator?.SetMotion(Vector2.zero, 0f);
                return false;
            }

            bool arrived = navigation.TickDestination(entrancePoint);
            ApplyNavigationMotion();
            animator?.EndWork();
            return arrived;
        }

        internal string AlertHomeId => alertHomeId;

        /// <summary>
        /// Evacuation during a housing alert. It returns true for the whole alert, keeping every
        /// other handler from running. It returns false once the alert is over.
        /// </summary>
        private bool TickAlert()
        {
            VillageHousingLifecycle2D housing = VillageHousingLifecycle2D.Active;
            if (housing?.AlertActive != true)
            {
                // The frame after the alert ends, all work and reservations are cleared once and
                // after-hours flags reset, so the normal routine starts fresh.
                if (alertStarted)
                {
                    alertStarted = false;
                    alertHomeId = null;
                    CancelAllActivities();
                    offDuty = restingAtHome = entranceReserved = false;
                }
                return false;
            }
            // On the first alert frame the villager drops everything, leaves any home and chooses
            // a shelter at once.
            if (!alertStarted)
            {
                alertStarted = true;
                CancelAllActivities();
                LeaveDomesticHome();
                offDuty = restingAtHome = entranceReserved = false;
                nextAlertChoice = 0f;
            }
            VillageResident2D resident = GetComponent<VillageResident2D>();
            PlacedBuilding2D home = ResolveDomesticHome(alertHomeId);
            if (Time.time >= nextAlertChoice || home == null)
            {
                if (Time.time >= nextAlertChoice)
                {
                    // The shelter is re-chosen every 1.5 seconds plus a per-resident stagger of
                    // (hash % 11) times 0.03 seconds. A remainder of 5 gives 1.65 seconds.
                    nextAlertChoice = Time.time + 1.5f
                        + (PopulationRules.StableHash(resident.ResidentId) % 11) * 0.03f;
                    if (!housing.TryAlertHome(this, resident.HomeBuildingInstanceId, out home))
                    {
                        home = null;
                    }
                    string alternative = home?.InstanceId;
                    // A changed shelter drops the entrance pose so the walk targets the new door.
                    if (alternative != alertHomeId)
                    {
                        ReleaseDomesticService();
                        entranceReserved = false;
                        alertHomeId = alternative;
                    }
                }
            }
            if (home == null)
            {
                navigation?.Stop();
                animator?.SetMotion(Vector2.zero, 0f);
                return true;
            }
            // Reaching the entrance records the shelter on the population entry and marks the
            // resident sheltered at the current position.
            if (MoveToHomeEntrance(home))
            {
                VillagePopulation.Find(resident.ResidentId).population.alertShelterId = home.InstanceId;
                resident.SetSheltered(true, transform.position);
            }
            return true;
        }

        /// <summary>
        /// After-hours handling. It returns false during work time, on a siege day, or when clock
        /// or efficiency service is missing, clearing the off-duty flags once if they were set.
        /// After hours it claims the frame: it finishes any carried delivery, then sends the
        /// villager to leisure, home rest, or a rest spot in the square.
        /// </summary>
        private bool TickOffDuty()
        {
            if (clock == null || efficiencyService == null
                || CampaignSession.IsSiegeDay(clock.CurrentDay)
                || efficiencyService.IsWorkTime(clock))
            {
                if (offDuty)
                {
                    ReleaseDomesticService();
                    ReleaseGathering();
                    IsEveningLeisure = eveningWalking = entranceReserved = restingAtHome = offDuty = false;
                }
                return false;
            }

            if (Time.timeScale <= 0f || !clock.TimePasses
                                     || clock.InternalTimeScale <= 0f)
            {
                return true;
            }

            GroundItemPile2D carriedPile = currentWork.Provider as GroundItemPile2D;
            ConstructionSupplyTrip2D carriedSupplyTrip = carriedPile == null
                ? currentWork.Provider as ConstructionSupplyTrip2D
                : null;
            // Overtime applies to a carried ground pile or a construction supply trip this
            // villager is carrying.
            bool carryingOvertimeCargo = (carriedPile != null
                                          && carriedPile.IsCarriedBy(this))
                                         || (carriedSupplyTrip != null
                                             && carriedSupplyTrip.IsCarrying(this));
            // A hauler carrying cargo must not be stranded by the end of the
            // working day: they finish delivering, then head home, instead of
            // idling with the goods in hand.
            if (carryingOvertimeCargo && IsCurrentWorkValid())
            {
                if (currentWork.Provider is GroundItemPile2D availablePile
                    && availablePile.NeedsRouteRecovery
                    && TryRecoverHaulRoute())
                {
                    return true;
                }
                // A supply trip whose delivery pose cannot be reserved waits in place rather than
                // walking there.
                if (currentWork.Provider is ConstructionSupplyTrip2D
                    && !workBoard.HasWorkPoseReservation(this, currentWork.Position)
                    && !workBoard.TryMoveWorkPoseReservation(
                        this,
                        currentWork.Position))
                {
                    navigation?.Stop();
                    animator?.SetMotion(Vector2.zero, 0f);
                    return true;
                }
                bool arrivedAtDelivery = navigation != null
                                         && navigation.TickDestination(
                                             currentWork.Position);
                ApplyNavigationMotion();
                if (arrivedAtDelivery)
                {
                    navigation.AlignAt(currentWork.Position);
                    state = VillagerActivityState.Working;
                    // Arriving completes the delivery right away instead of working through its
                    // duration.
                    if (workBoard.TryComplete(this, currentWork))
                    {
                        FinishCurrentWork();
                    }
                }
                else if (navigation == null || navigation.IsPathBlocked)
                {
                    if (!TryRecoverHaulRoute())
                    {
                        CancelCurrentWork();
                    }
                }
                return true;
            }

            if (!offDuty)
            {
                // Credit labor earned up to the closing time.
                if (state == VillagerActivityState.Working)
                {
                    // Passing false credits earned labor but does not let the work complete.
                    AdvanceCurrentWork(false);
                }
                // Leave nothing the villager holds or reserved behind.
                CancelAllActivities();
                offDuty = true;
            }

            VillageResident2D resident = GetComponent<VillageResident2D>();
            PlacedBuilding2D home = ResolveDomesticHome(
                resident?.HomeBuildingInstanceId);
            // With a home: before sleeping time the villager takes evening leisure, and from
            // sleeping time, or on an early-rest wish, it goes to the entrance to rest.
            if (home != null)
            {
                if (!VillageDailyRoutine.IsSleepingTime(clock, resident)
                    && VillageLeisure2D.Active?.WantsEarlyRest(this) != true)
                {
                    ReleaseDomesticService();
                    entranceReserved = false;
                    TickEveningLeisure(home);
                    return true;
                }
                // A new or moved home, or a resting villager pushed more than 0.35 units from its
                // rest position, makes it walk back to the entrance.
                if (restHomeId != home.InstanceId
                    || restHomeOrigin != (Vector2)home.transform.position
                    || restingAtHome
                    && Vector2.Distance(transform.position, restPosition)
                    > 0.35f)
                {
                    ReleaseDomesticService();
                    restingAtHome = false;
                    restHomeId = home.InstanceId;
                    restHomeOrigin = home.transform.position;
                }
                // Reaching the entrance starts resting and marks the resident sheltered there.
                if (!restingAtHome && MoveToHomeEntrance(home))
                {
                    restingAtHome = true;
                    restPosition = transform.position;
                    resident.SetSheltered(true, restPosition);
                }
                if (restingAtHome)
                {
                    navigation?.Stop();
                    animator?.SetMotion(Vector2.zero, 0f);
                }
                animator?.EndWork();
                return true;
            }

            restingAtHome = false;
            restHomeId = null;
            IsEveningLeisure = false;
            Vector2 rest = FindAnyObjectByType<VillageLogisticsService2D>()
                ?.DeliveryPosition ?? (Vector2)transform.position;
            // A worker without a home still does not occupy the hauler's
            // service counter after hours: rest at a personal offset in the
            // square.
            rest += Vector2.down * 2f;
            // The x offset is (|hash % 5| - 2) times 0.22, one of five slots from -0.44 to 0.44; a
            // remainder of 4 gives +0.44.
            rest.x += (Mathf.Abs(GetEntityId().GetHashCode() % 5) - 2) * 0.22f;
            // Without a home, resting simply means having reached that point.
            restingAtHome = navigation != null
                            && navigation.TickDestination(
                                rest);
            ApplyNavigationMotion();
            animator?.EndWork();
            if (restingAtHome)
            {
                navigation.Stop();
                animator?.SetMotion(Vector2.zero, 0f);
            }
            return true;
        }

        /// <summary>
        /// Lets a tracking provider move the current offer while the villager travels to it or
        /// works. If the position changes by more than 0.05 units (squared 0.0025), earned labor is
        /// flushed and the reservation moved, and the villager walks again. When the reservation
        /// cannot move, the work is dropped.
        /// </summary>
        private void RefreshTrackingWork()
        {
            // The local copy shadows the field, so the final state change writes through
            // this.state.
            VillagerActivityState state = this.state;
            if (state != VillagerActivityState.Travelling
                && state != VillagerActivityState.Working)
            {
                return;
            }

            if (currentWork.Provider is not ITrackingVillageWorkProvider provider
                || !CanWorkNow()
                || !IsCurrentWorkValid()
                || !provider.TryRefreshWorkOffer(this, currentWork, out VillageWorkOffer refreshed))
            {
                return;
            }

            if ((refreshed.Position - currentWork.Position).sqrMagnitude > 0.0025f)
            {
                FlushEarnedLabor();
                if (!workBoard.TryMoveWorkPoseReservation(
                    this,
                    refreshed.Position))
                {
                    CancelCurrentWork();
                    return;
                }
                navigation?.Stop();
                animator?.EndWork();
                this.state = VillagerActivityState.Travelling;
            }
            currentWork = refreshed;
        }

        /// <summary>
        /// Decides whether a carried item is drawn: any lunch being eaten or delivered, a carried
        /// pile or supply load, pig feed, or household cargo for a domestic worker.
        /// </summary>
        public bool HasVisualCargo
        {
            get
            {
                if (IsEatingLunch || IsDeliveringLunch)
                {
                    return true;
                }
                if (currentWork.Provider is GroundItemPile2D pile && pile.IsCarriedBy(this))
                {
                    return true;
                }
                if (currentWork.Provider is ConstructionSupplyTrip2D supply
                    && supply.IsCarrying(this))
                {
                    return true;
                }
                if (currentWork.Provider is PigFeedingWork2D pigs && pigs.IsCarrying)
                {
                    return true;
                }
                if (workforce == null || !workforce.IsDomestic(this))
                {
                    return false;
                }
                VillageHouseholdState household = VillageHouseholds.FindDomestic(
                    GetComponent<VillageResident2D>()?.ResidentId);
                return household != null && HouseholdSupplies.HasCargo(household);
            }
        }

        /// <summary>
        /// Chooses the carried item's sprite in the same spirit as HasVisualCargo. Household cargo
        /// shows the first carried food, else wood, then clothes, then books, and otherwise
        /// nothing.
        /// </summary>
        public Sprite VisualCargoSprite
        {
            get
            {
                if (IsEatingLunch)
                {
                    return HouseholdMealArt.ForResident(
                        GetComponent<VillageResident2D>()?.ResidentId);
                }
                if (currentWork.Provider is GroundItemPile2D pile && pile.IsCarriedBy(this))
                {
                    return pile.Item?.Icon;
                }
                if (currentWork.Provider is ConstructionSupplyTrip2D supply
                    && supply.IsCarrying(this))
                {
                    return supply.CargoSprite(this);
                }
                if (currentWork.Provider is PigFeedingWork2D pigs && pigs.IsCarrying)
                {
                    return pigs.CargoSprite;
                }
                VillageHouseholdState household = VillageHouseholds.FindDomestic(
                    GetComponent<VillageResident2D>()?.ResidentId);
                if (IsDeliveringLunch)
                {
                    return HouseholdMealArt.Basket;
                }
                if (household == null)
                {
                    return null;
                }
                HouseholdSupplyState supplies = household.supplies;
                string itemId =
                    supplies.carriedFood.FirstOrDefault()?.itemId
                    ?? (supplies.carriedWood > 0 ? "resource_wood"
                        : supplies.carriedClothes > 0 ? "goods_basic_clothing"
                        : supplies.carriedBooks > 0 ? "goods_cultural_volume" : null);
                return itemId == null ? null
                    : CampaignSession.FindItemDefinition(itemId)?.Icon;
            }
        }

        internal bool IsCommittingEarnedLabor => committingEarnedLabor;

        /// <summary>
        /// Starts true so a villager without a workforce manager can work; ConfigureWorkforce can
        /// set it false.
        /// </summary>
        private bool laborAssigned = true;

        public VillagerDefinition Definition => definition;

        /// <summary>
        /// Public work is public wild-crop gathering or any ground-pile haul; the domestic routine
        /// drops both when other duties come first.
        /// </summary>
        public bool IsDoingPublicWork
        {
            get
            {
                return currentWork.Provider is WildCropSource2D crops && crops.IsPublicGathering
                    || currentWork.Provider is GroundItemPile2D;
            }
        }

        public VillagerActivityState State => state;

        public VillageWorkforceManager2D Workforce => workforce;

        /// <summary>
        /// Without a workforce manager every villager counts as assigned.
        /// </summary>
        public bool IsLaborAssigned
        {
            get => workforce == null || laborAssigned && workforce.CanWork(this);
        }

        public VillageWorkType? CurrentWorkType
        {
            get
            {
                return currentWork.IsValid ? currentWork.WorkType : null;
            }
        }

        public Vector2? CurrentWorkPosition
        {
            get
            {
                return currentWork.IsValid ? currentWork.Position : null;
            }
        }

        public IVillageWorkProvider CurrentWorkProvider => currentWork.Provider;

        public bool IsOnMealBreak =>
            IsCollectingHomeLunch || IsEatingLunch || IsPackingLunchBowl
                                  || IsPreparingLunch || IsDeliveringLunch || IsWaitingForLunch;

        /// <summary>
        /// Empty during any meal break. A production workstation shows its queued recipe name;
        /// other work shows the localized work key, and no key gives empty text.
        /// </summary>
        public string CurrentWorkDisplayName
        {
            get
            {
                if (IsOnMealBreak)
                {
                    return string.Empty;
                }
                if (currentWork.Provider is ProductionWorkstation2D workstation
                    && workstation.QueuedRecipe != null)
                {
                    return workstation.QueuedRecipe.DisplayName;
                }

                return string.IsNullOrEmpty(CurrentWorkLocalizationKey)
                    ? string.Empty
                    : GameLocalization.Get(CurrentWorkLocalizationKey);
            }
        }

        /// <summary>
        /// Falls back to the status key when there is no work name, and wraps the work name in the
        /// "going" format while travelling.
        /// </summary>
        public string StatusText
        {
            get
            {
                string work = CurrentWorkDisplayName;
                if (string.IsNullOrEmpty(work))
                {
                    return GameLocalization.Get(StatusLocalizationKey);
                }

                return state == VillagerActivityState.Travelling
                       || state == VillagerActivityState.AmbientTravelling
                    ? GameLocalization.Format("resident.badge.going", work)
                    : work;
            }
        }

        /// <summary>
        /// Chooses the badge key by priority: alert, arrival, a pile's waiting reason, lunch,
        /// evening walk and leisure stop, paused labor, domestic status, evening leisure, after
        /// hours, and finally the activity state.
        /// </summary>
        public string StatusLocalizationKey
        {
            get
            {
                if (VillageHousingLifecycle2D.Active?.AlertActive == true)
                {
                    return string.IsNullOrEmpty(alertHomeId)
                        ? "alert.no_shelter"
                        : "alert.evacuating";
                }
                if (IsArriving) return "arrival.walking";
                if (currentWork.Provider is GroundItemPile2D { WaitingStatus: { } reason })
                {
                    return reason;
                }
                if (IsCollectingHomeLunch || IsEatingLunch || IsPackingLunchBowl
                    || IsPreparingLunch || IsDeliveringLunch || IsWaitingForLunch)
                {
                    return LunchStatus;
                }
                if (IsOnEveningWalk) return "life.strolling";
                if (IsAtLeisureStop) return "life.home_leisure";
                if (workforce != null && workforce.IsAssigned(this)
                                      && !workforce.CanWork(this))
                {
                    return "living.paused";
                }
                if (workforce != null && workforce.IsDomestic(this))
                {
                    return DomesticStatus;
                }
                if (IsEveningLeisure)
                {
                    return VillageGatheringPoint2D.Active != null
                        ? "village.gathering"
                        : "resident.status.evening";
                }
                if (IsReturningHome) return "resident.status.to_home";
                if (IsRestingAtHome) return "resident.status.resting";
                return state switch
                {
                    VillagerActivityState.Travelling =>
                        navigation != null && navigation.IsWaitingForPath
                            ? "resident.status.path_wait"
                            : "resident.status.travelling",
                    VillagerActivityState.Working => "resident.status.working",
                    VillagerActivityState.Wandering => "resident.status.wandering",
                    VillagerActivityState.AmbientTravelling =>
                        "resident.status.travelling",
                    VillagerActivityState.AmbientWorking => "resident.status.ambient",
                    _ => IsLaborAssigned ? "resident.status.idle" : "resident.status.unassigned",
                };
            }
        }

        public string CurrentWorkLocalizationKey
        {
            get
            {
                // Livestock work takes its key from the provider's interaction kind. Seed
                // collection shows the hunting ground's own key, berry gathering for public work,
                // and seed collection otherwise. Unlisted types give an empty key.
                return CurrentWorkType switch
                {
                    VillageWorkType.TillSoil => "resident.work.till",
                    VillageWorkType.Plant => "resident.work.plant",
                    VillageWorkType.Water => "resident.work.water",
                    VillageWorkType.Harvest => "resident.work.harvest",
                    VillageWorkType.ChopWood => "resident.work.chop",
                    VillageWorkType.SawWood => "resident.work.saw",
                    VillageWorkType.PlantTree => "resident.work.plant_tree",
                    VillageWorkType.MineStone => "resident.work.mine",
                    VillageWorkType.SmeltMetal => "resident.work.smelt",
                    VillageWorkType.ForgeEquipment => "resident.work.forge",
                    VillageWorkType.Build => "resident.work.build",
                    VillageWorkType.Haul => "resident.work.haul",
                    VillageWorkType.Research => "resident.work.research",
                    VillageWorkType.Cook => "resident.work.cook",
                    VillageWorkType.TendLivestock => currentWork.Provider is IAnimalWorkPresentation presentation
                        ? "resident.work." + presentation.InteractionKind
                        : "resident.work.sheep",
                    VillageWorkType.MakeFurniture => "resident.work.furniture",
                    VillageWorkType.MakeClothing => "resident.work.clothing",
                    VillageWorkType.CollectSeeds => currentWork.Provider is HuntingGround2D hunting
                        ? hunting.WorkLocalizationKey
                        : IsDoingPublicWork ? "village.gather_berries" : "resident.work.seeds",
                    _ => string.Empty,
                };
            }
        }

        /// <summary>
        /// True only when the workforce assigns exactly this role and currently lets the villager
        /// work.
        /// </summary>
        public bool IsAssignedTo(VillageLaborRole role)
        {
            return workforce != null
                   && workforce.TryGetAssignedRole(this, out VillageLaborRole assigned)
                   && assigned == role && workforce.CanWork(this);
        }

        private void Awake()
        {
            ResolveReferences();
            state = VillagerActivityState.Idle;
        }

        /// <summary>
        /// A random 0.05 to 0.3 second delay keeps newly enabled villagers from searching on the
        /// same frame.
        /// </summary>
        private void OnEnable()
        {
            nextSearchAt = Time.time + UnityEngine.Random.Range(0.05f, 0.3f);
            ScheduleNextIdleActivity();
        }

        /// <summary>
        /// The board forgets the worker, the villager is made visible again and every claim and
        /// reservation is returned, so disabled villagers hold nothing.
        /// </summary>
        private void OnDisable()
        {
            workBoard?.ForgetWorker(this);
            LeaveDomesticHome();
            CancelAllActivities();
        }

        private static readonly ProfilerMarker DomesticMarker =
            new ProfilerMarker("Villagers.Domestic");

        /// <summary>
        /// Time spent moving faster than 0.04 with visible cargo, except while eating, counts as
        /// hauling work for mood.
        /// </summary>
        private void LateUpdate()
        {
            if (clock != null && clock.DeltaGameMinutesThisFrame > 0f)
            {
                if (navigation?.CurrentSpeed > 0.04f && HasVisualCargo
                                                     && !IsEatingLunch)
                {
                    VillageMood.RecordWork(
                        this,
                        VillageWorkType.Haul,
                        clock.DeltaGameMinutesThisFrame);
                }
            }
        }

        private static readonly ProfilerMarker ProfileMarker = new ProfilerMarker("Villagers.Brain");

        /// <summary>
        /// Each handler gets a chance in a fixed order, and the first that returns true ends the
        /// frame. The work state machine runs only when none of them did.
        /// </summary>
        private void Update()
        {
            using var profileScope = ProfileMarker.Auto();
            // Reset every frame; only TickTravelling and TickWorking set it again.
            IsExecutingWork = false;
            if (TickAlert())
            {
                return;
            }
            // A playing action that blocks ordinary work freezes movement and work animation until
            // it ends.
            VillagerActionPresentation2D action = GetComponent<VillagerActionPresentation2D>();
            if (action != null && action.BlocksOrdinaryWork)
            {
                navigation?.Stop();
                animator?.EndWork();
                animator?.SetMotion(Vector2.zero, 0f);
                return;
            }

            if (TickArrival())
            {
                return;
            }

            if (TickLunch())
            {
                return;
            }

            if (TickDomestic())
            {
                return;
            }

            // Children run the after-hours routine, ignoring its result, then their own leisure,
            // and never take work.
            if (VillagePopulation.IsChild(this))
            {
                TickOffDuty();
                TickChildLeisure();
                return;
            }
            if (TickOffDuty())
            {
                return;
            }

            // A villager whose assigned labor is paused drops everything every frame.
            if (workforce != null && workforce.IsAssigned(this) && !workforce.CanWork(this))
            {
                CancelAllActivities();
                return;
            }

            // While on public work, but not carrying a pile, the villager checks once a second for
            // better real work. On a claim, labor is flushed and the old claim released before
            // switching. The final argument asks the board to claim the best offer.
            if (IsDoingPublicWork && Time.time >= nextSearchAt)
            {
                if (currentWork.Provider is not GroundItemPile2D carriedPile
                    || !carriedPile.IsCarriedBy(this))
                {
                    nextSearchAt = Time.time + 1f;
                    if (workBoard.TryClaimBestWork(
                            this,
                            definition,
                            transform.position,
                            out VillageWorkOffer better,
                            true))
                    {
                        FlushEarnedLabor();
                        workBoard.Release(this, currentWork);
                        currentWork = better;
                        workBoard.TryMoveWorkPoseReservation(
                            this,
                            better.Position);
                        workProgressMinutes = GetStoredWorkProgress();
                        pendingLaborMinutes = 0f;
                        state = VillagerActivityState.Travelling;
                    }
                }
            }

            // Holding valid work ends evening leisure for this villager.
            if (currentWork.IsValid)
            {
                IsEveningLeisure = false;
            }

            RefreshTrackingWork();

            switch (state)
            {
                case VillagerActivityState.Idle:
                    TickIdle();
                    break;
                case VillagerActivityState.Travelling:
                    TickTravelling();
                    break;
                case VillagerActivityState.Working:
                    TickWorking();
                    break;
                case VillagerActivityState.Wandering:
                    TickWandering();
                    break;
                case VillagerActivityState.AmbientTravelling:
                    TickAmbientTravelling();
                    break;
                case VillagerActivityState.AmbientWorking:
                    TickAmbientWorking();
                    break;
            }
        }

        /// <summary>
        /// Sets up the villager's data and scene services. Earlier work is cancelled before the
        /// references change, so releases go to the old board. The first search is staggered by
        /// (hash % 97) / 97 times 0.5 seconds plus 0.05; a remainder of 48 gives about 0.30
        /// seconds.
        /// </summary>
        public void Configure(
            VillagerDefinition villager,
            VillageWorkBoard2D board,
            SettlementClock2D settlementClock,
            VillagerNavigationAgent2D navigationAgent,
            VillagerSpriteAnimator2D spriteAnimator)
        {
            CancelAllActivities();
            definition = villager;
            workBoard = board;
            clock = settlementClock;
            navigation = navigationAgent;
            animator = spriteAnimator;
            ResolveEfficiencyService();
            state = VillagerActivityState.Idle;
            nextSearchAt = Time.time + 0.05f
                                      + Mathf.Abs(GetEntityId().GetHashCode() % 97) / 97f * 0.5f;
            ScheduleNextIdleActivity();
        }

        /// <summary>
        /// Assigns the workforce manager and resets after-hours flags. When labor is not ready yet
        /// everything is cancelled and no search is scheduled. Otherwise the search uses the same
        /// hash stagger as Configure.
        /// </summary>
        public void ConfigureWorkforce(
            VillageWorkforceManager2D manager,
            bool immediatelyReady = true)
        {
            workforce = manager;
            laborAssigned = manager == null || immediatelyReady;
            IsEveningLeisure = eveningWalking = entranceReserved
                             = restingAtHome = offDuty = false;
            if (!laborAssigned)
            {
                CancelAllActivities();
                return;
            }
            nextSearchAt = Time.time + 0.05f
                + Mathf.Abs(GetEntityId().GetHashCode() % 97) / 97f
                * 0.5f;
        }

        /// <summary>
        /// Applies a new definition and animation set; either one null leaves everything unchanged.
        /// Work is cancelled, the motor gets the new movement speed and the next search waits one
        /// search interval.
        /// </summary>
        public void ApplyProfile(
            VillagerDefinition villager,
            VillagerAnimationSet animationSet)
        {
            if (villager == null || animationSet == null)
            {
                return;
            }

            CancelAllActivities();
            definition = villager;
            if (animator == null)
            {
                animator = GetComponent<VillagerSpriteAnimator2D>();
            }
            animator.ApplyAnimationSet(animationSet);

            UnitMotor2D motor = GetComponent<UnitMotor2D>();
            Rigidbody2D body = GetComponent<Rigidbody2D>();
            if (motor != null && body != null)
            {
                motor.Configure(body, villager.MovementSpeed);
            }

            nextSearchAt = Time.time + villager.WorkSearchInterval;
            ScheduleNextIdleActivity();
        }

        /// <summary>
        /// Children idle until their next activity time. TickEveningLeisure is then called with no
        /// home to pick eveningPoint, and the child wanders toward whatever point that leaves.
        /// </summary>
        private void TickChildLeisure()
        {
            if (IsRestingAtHome || IsReturningHome || IsEatingLunch)
            {
                return;
            }
            if (Time.time >= nextIdleActivityAt)
            {
                ScheduleNextIdleActivity();
                TickEveningLeisure(null);
                state = VillagerActivityState.Wandering;
                wanderDestination = eveningPoint;
            }
            if (state == VillagerActivityState.Wandering)
            {
                TickWandering();
            }
        }

        /// <summary>
        /// Stands still and, once each search interval within work time, tries to claim work. When
        /// the idle timer expires and a gathering point exists, the villager wanders to a gathering
        /// place.
        /// </summary>
        private void TickIdle()
        {
            navigation?.Stop();
            animator?.EndWork();
            animator?.SetMotion(Vector2.zero, 0f);

            if (definition == null || workBoard == null)
            {
                return;
            }

            if (CanWorkNow() && Time.time >= nextSearchAt)
            {
                nextSearchAt = Time.time + definition.WorkSearchInterval;
                if (TryClaimRealWork())
                {
                    return;
                }
            }

            if (Time.time < nextIdleActivityAt)
            {
                return;
            }
            ScheduleNextIdleActivity();

            if (VillageGatheringPoint2D.Active != null)
            {
                TickEveningLeisure(null);
                state = VillagerActivityState.Wandering;
                wanderDestination = eveningPoint;
            }
        }

        public bool IsExecutingWork { get; private set; }

        /// <summary>
        /// Walks to the claimed offer. Route recovery comes first, then validity, then work time,
        /// any companion wait and the pose reservation. Only then does the villager move, switching
        /// to Working on arrival.
        /// </summary>
        private void TickTravelling()
        {
            if (currentWork.Provider is GroundItemPile2D pile && pile.NeedsRouteRecovery
                                                              && TryRecoverHaulRoute())
            {
                return;
            }

            animator?.EndWork();
            if (!IsCurrentWorkValid())
            {
                CancelCurrentWork();
                return;
            }
            // Outside work time the claim is kept while the villager stands still, so it resumes
            // when work time returns.
            if (!CanWorkNow())
            {
                navigation?.Stop();
                animator?.SetMotion(Vector2.zero, 0f);
                return;
            }

            IsExecutingWork = true;
            if (currentWork.Provider is ICompanionVillageWorkProvider companion
                && companion.WaitForCompanion(this))
            {
                navigation?.Stop();
                animator?.SetMotion(Vector2.zero, 0f);
                return;
            }

            // A pose that cannot be reserved stops the villager; a carried pile first tries a new
            // route.
            if (!workBoard.HasWorkPoseReservation(this, currentWork.Position)
                && !workBoard.TryMoveWorkPoseReservation(
                    this,
                    currentWork.Position))
            {
                if (TryRecoverHaulRoute())
                {
                    return;
                }
                navigation?.Stop();
                animator?.SetMotion(Vector2.zero, 0f);
                return;
            }

            bool arrived = navigation != null
                           && navigation.TickDestination(currentWork.Position);
            // A blocked path drops the work, unless a carried pile can be rerouted, and delays the
            // next search by one second.
            if (navigation != null && navigation.IsPathBlocked)
            {
                if (TryRecoverHaulRoute())
                {
                    return;
                }
                CancelCurrentWork();
                nextSearchAt = Time.time + 1f;
                return;
            }
            animator?.SetMotion(
                navigation != null ? navigation.PresentationDirection : Vector2.zero,
                navigation != null ? navigation.CurrentSpeed : 0f);
            if (!arrived)
            {
                return;
            }

            // Arrival aligns the villager on the work position, then starts the work animation
            // facing the offer's direction.
            navigation?.AlignAt(currentWork.Position);
            state = VillagerActivityState.Working;
            animator?.BeginWork(
                currentWork.WorkType,
                currentWork.FacingDirection);
        }

        public bool IsAtWorkPosition(Vector2 position)
        {
            return isActiveAndEnabled && navigation != null
                                      && navigation.IsAtWorkPosition(position);
        }

        /// <summary>
        /// Advances work while standing at the offer. Being moved off the position sends the
        /// villager back to Travelling after flushing labor. An invalid claim is dropped. Outside
        /// work time, labor earned so far is credited without completion.
        /// </summary>
        private void TickWorking()
        {
            // A pile whose pickup timed out is dropped, and the next search waits one second.
            if (currentWork.Provider is GroundItemPile2D stalePile && stalePile.PickupTimedOut)
            {
                CancelCurrentWork();
                nextSearchAt = Time.time + 1f;
                return;
            }

            if (!IsAtWorkPosition(currentWork.Position))
            {
                FlushEarnedLabor();
                animator?.EndWork();
                state = VillagerActivityState.Travelling;
                return;
            }
            if (!IsCurrentWorkValid())
            {
                CancelCurrentWork();
                return;
            }
            if (!CanWorkNow())
            {
                if (efficiencyService != null)
                {
                    AdvanceCurrentWork(false);
                }
                FlushEarnedLabor();
                animator?.EndWork();
                return;
            }

            IsExecutingWork = true;
            animator?.BeginWork(
                currentWork.WorkType,
                currentWork.FacingDirection);
            AdvanceCurrentWork();
        }

        /// <summary>
        /// Keeps searching for real work while wandering. Evening leisure takes over the walk while
        /// it is active. Arriving ends the wander; a blocked path also ends it and allows a new
        /// idle activity after 0.45 to 0.8 seconds.
        /// </summary>
        private void TickWandering()
        {
            if (Time.time >= nextSearchAt)
            {
                nextSearchAt = Time.time
                               + (definition != null ? definition.WorkSearchInterval : 0.5f);
                if (TryClaimRealWork())
                {
                    return;
                }
            }

            if (IsEveningLeisure)
            {
                TickEveningLeisure(null);
                return;
            }

            bool arrived = navigation != null
                           && navigation.TickDestination(wanderDestination);
            ApplyNavigationMotion();
            if (arrived)
            {
                ReturnToIdle();
                return;
            }
            if (navigation != null && navigation.IsPathBlocked)
            {
                ReturnToIdle();
                nextIdleActivityAt = Time.time + UnityEngine.Random.Range(0.45f, 0.8f);
            }
        }

        /// <summary>
        /// Walks to an ambient activity and, on arrival, starts its timed duration with the
        /// planting animation. An invalid claim or a blocked path cancels it.
        /// </summary>
        private void TickAmbientTravelling()
        {
            if (!IsAmbientActivityValid())
            {
                CancelAmbientActivity();
                return;
            }

            bool arrived = navigation != null
                           && navigation.TickDestination(ambientActivity.Position);
            ApplyNavigationMotion();
            if (navigation != null && navigation.IsPathBlocked)
            {
                CancelAmbientActivity();
                return;
            }
            if (!arrived)
            {
                return;
            }

            navigation?.AlignAt(ambientActivity.Position);
            state = VillagerActivityState.AmbientWorking;
            ambientActivityEndsAt = Time.time + ambientActivity.DurationSeconds;
            animator?.BeginWork(
                VillageWorkType.Plant,
                ambientActivity.FacingDirection);
        }

        /// <summary>
        /// Waits out the ambient duration, then returns the claim to the board and goes idle.
        /// </summary>
        private void TickAmbientWorking()
        {
            if (!IsAmbientActivityValid())
            {
                CancelAmbientActivity();
                return;
            }
            if (Time.time < ambientActivityEndsAt)
            {
                return;
            }

            workBoard?.ReleaseAmbient(this, ambientActivity);
            ambientActivity = default;
            ambientActivityEndsAt = 0f;
            ReturnToIdle();
        }

        /// <summary>
        /// Claims the best real work and falls back to public work only when the board reports no
        /// work at all, not for other failures. A claim leaves the gathering, resumes any stored
        /// progress and starts travelling.
        /// </summary>
        private bool TryClaimRealWork()
        {
            if (!CanWorkNow() || definition == null || workBoard == null)
            {
                return false;
            }

            VillageWorkSearchResult searchResult = workBoard.ClaimBestWork(
                this,
                definition,
                transform.position,
                out VillageWorkOffer offer,
                true);
            if (searchResult != VillageWorkSearchResult.Claimed
                && (searchResult != VillageWorkSearchResult.NoWork
                    || !workBoard.TryClaimPublicWork(
                        this,
                        out offer,
                        false)))
            {
                return false;
            }

            currentWork = offer;
            LeaveGatheringForClaimedWork();
            navigation?.Stop();
            animator?.EndWork();
            workProgressMinutes = GetStoredWorkProgress();
            state = VillagerActivityState.Travelling;
            return true;
        }

        /// <summary>
        /// Commits pending labor right away without allowing completion, for use before the
        /// villager moves, changes work or stops. With an invalid claim the pending minutes are
        /// discarded, and a call made while already committing is ignored.
        /// </summary>
        public void FlushEarnedLabor()
        {
            if (committingEarnedLabor || pendingLaborMinutes <= 0f)
            {
                return;
            }
            if (!IsCurrentWorkValid())
            {
                pendingLaborMinutes = 0f;
                return;
            }

            float amount = pendingLaborMinutes;
            pendingLaborMinutes = 0f;
            committingEarnedLabor = true;
            try
            {
                CommitLabor(amount, false);
            }
            finally
            {
                committingEarnedLabor = false;
            }
        }

        /// <summary>
        /// Adds this frame's labor, using game minutes from the clock or real seconds without one.
        /// The labor comes from the efficiency service or the fallback rate. Pending labor is
        /// committed at most every 0.1 seconds, and only a committed chunk can report completion.
        /// </summary>
        private bool AdvanceCurrentWork(bool allowCompletion = true)
        {
            float elapsed = clock != null
                ? clock.DeltaGameMinutesThisFrame
                : Time.deltaTime;
            pendingLaborMinutes += efficiencyService != null
                ? efficiencyService.CalculateLaborMinutes(
                    this,
                    currentWork.WorkType,
                    clock,
                    elapsed)
                : CalculateFallbackLaborMinutes(elapsed);
            // Mood records observed work time, which can differ from the labor credited.
            VillageMood.RecordWork(
                this,
                currentWork.WorkType,
                efficiencyService != null
                    ? efficiencyService.ObservedWorkMinutes(clock, elapsed)
                    : elapsed);
            if (Time.time < nextLaborCommitAt)
            {
                return false;
            }
            // Commit accumulated labor 10 times a second rather than every
            // frame.
            nextLaborCommitAt = Time.time + 0.1f;
            float amount = pendingLaborMinutes;
            pendingLaborMinutes = 0f;
            return CommitLabor(amount, allowCompletion);
        }

        /// <summary>
        /// Applies labor to the provider in one of three ways. Construction sites and continuous
        /// providers keep their own totals. Other work keeps the total here and saves it to
        /// persistent providers. When completion is allowed and progress reaches the offer's
        /// duration, a staged provider moves to its next stage, otherwise the board completes the
        /// work. For example, duration 30 with progress 28 plus 3 reaches 31 and completes.
        /// </summary>
        private bool CommitLabor(float laborMinutes, bool allowCompletion)
        {
            if (laborMinutes <= 0f)
            {
                return false;
            }
            // The site may refuse labor, and its accumulated total replaces the local count; a
            // finished site ends the work before the duration check.
            if (currentWork.Provider is ConstructionSite2D site)
            {
                if (!site.TryAddLabor(
                        this,
                        laborMinutes,
                        allowCompletion))
                {
                    return false;
                }
                workProgressMinutes = site.AccumulatedLaborMinutes;
                if (site.IsComplete)
                {
                    FinishCurrentWork();
                    return true;
                }
            }
            else if (currentWork.Provider is IContinuousVillageWorkProvider continuous)
            {
                if (!continuous.TryAddLabor(
                        this,
                        currentWork,
                        laborMinutes,
                        allowCompletion,
                        out bool completed))
                {
                    return false;
                }
                workProgressMinutes = GetStoredWorkProgress();
                if (completed)
                {
                    FinishCurrentWork();
                    return true;
                }
                return false;
            }
            else
            {
                workProgressMinutes += laborMinutes;
                StoreWorkProgress(workProgressMinutes);
            }

            if (!allowCompletion || workProgressMinutes < currentWork.DurationGameMinutes)
            {
                return false;
            }

            // The next stage keeps the villager on the job: the reservation moves to its position,
            // progress restarts and the villager walks there. If the reservation fails, the work
            // is dropped.
            if (currentWork.Provider is IStagedVillageWorkProvider staged && staged.TryAdvanceStage(
                    this, currentWork, workBoard.Stockpile, out VillageWorkOffer nextOffer))
            {
                if (!workBoard.TryMoveWorkPoseReservation(
                        this,
                        nextOffer.Position))
                {
                    CancelCurrentWork();
                    return true;
                }
                currentWork = nextOffer;
                workProgressMinutes = pendingLaborMinutes = 0f;
                state = VillagerActivityState.Travelling;
                navigation?.Stop();
                animator?.EndWork();
                return true;
            }

            // When the board refuses completion, progress stays as it is and the next commit tries
            // again.
            if (!workBoard.TryComplete(this, currentWork))
            {
                return false;
            }

            ClearStoredWorkProgress();
            FinishCurrentWork();
            return true;
        }

        private void ApplyNavigationMotion()
        {
            animator?.SetMotion(
                navigation != null ? navigation.PresentationDirection : Vector2.zero,
                navigation != null ? navigation.CurrentSpeed : 0f);
        }

        private bool IsCurrentWorkValid()
        {
            return workBoard != null && workBoard.IsClaimValid(this, currentWork);
        }

        private bool IsAmbientActivityValid()
        {
            return workBoard != null
                   && workBoard.IsAmbientClaimValid(this, ambientActivity);
        }

        /// <summary>
        /// Ends finished work: the claim is released, progress cleared, the next search delayed one
        /// search interval and a new idle activity scheduled.
        /// </summary>
        private void FinishCurrentWork()
        {
            workBoard?.Release(this, currentWork);
            currentWork = default;
            workProgressMinutes = 0f;
            pendingLaborMinutes = 0f;
            state = VillagerActivityState.Idle;
            nextSearchAt = Time.time
                           + (definition != null ? definition.WorkSearchInterval : 0.5f);
            navigation?.Stop();
            animator?.EndWork();
            ScheduleNextIdleActivity();
        }

        /// <summary>
        /// Drops work without finishing it. Labor is flushed first while the claim is still valid,
        /// and no search delay is set, so a new claim can happen at once.
        /// </summary>
        private void CancelCurrentWork()
        {
            FlushEarnedLabor();
            if (currentWork.IsValid)
            {
                workBoard?.Release(this, currentWork);
            }

            currentWork = default;
            workProgressMinutes = 0f;
            pendingLaborMinutes = 0f;
            state = VillagerActivityState.Idle;
            navigation?.Stop();
            animator?.EndWork();
        }

        private void CancelAmbientActivity()
        {
            if (ambientActivity.IsValid)
            {
                workBoard?.ReleaseAmbient(this, ambientActivity);
            }
            ambientActivity = default;
            ambientActivityEndsAt = 0f;
            ReturnToIdle();
        }

        /// <summary>
        /// Returns everything the villager holds or has reserved. Earned labor is flushed before
        /// the claim is released, because flushing needs a valid claim.
        /// </summary>
        private void CancelAllActivities()
        {
            foundingPickup?.Release(this);
            foundingPickup = null;
            foundingWait = 0f;
            GetComponent<VillagerActionPresentation2D>()?.Cancel();
            ReleaseLunchDrop();
            CancelLunchVisit();
            ReleaseGathering();
            ReleaseDomesticService();
            FlushEarnedLabor();
            if (currentWork.IsValid)
            {
                workBoard?.Release(this, currentWork);
            }
            if (ambientActivity.IsValid)
            {
                workBoard?.ReleaseAmbient(this, ambientActivity);
            }

            currentWork = default;
            ambientActivity = default;
            workProgressMinutes = 0f;
            pendingLaborMinutes = 0f;
            ambientActivityEndsAt = 0f;
            state = VillagerActivityState.Idle;
            navigation?.Stop();
            animator?.EndWork();
        }

        public void ResetForDayAdvance()
        {
            CancelAllActivities();
        }

        /// <summary>
        /// Goes idle with a fresh search delay and a newly scheduled idle activity.
        /// </summary>
        private void ReturnToIdle()
        {
            state = VillagerActivityState.Idle;
            navigation?.Stop();
            animator?.EndWork();
            nextSearchAt = Time.time
                           + (definition != null ? definition.WorkSearchInterval : 0.5f);
            ScheduleNextIdleActivity();
        }

        /// <summary>
        /// Picks a random time within the definition's idle range, or 1.5 to 3.5 seconds without a
        /// definition.
        /// </summary>
        private void ScheduleNextIdleActivity()
        {
            Vector2 delay = definition != null
                ? definition.IdleDecisionDelaySeconds
                : new Vector2(1.5f, 3.5f);
            nextIdleActivityAt = Time.time + UnityEngine.Random.Range(
                delay.x,
                delay.y);
        }

        private void ResolveReferences()
        {
            if (navigation == null)
            {
                navigation = GetComponent<VillagerNavigationAgent2D>();
            }

            if (animator == null)
            {
                animator = GetComponent<VillagerSpriteAnimator2D>();
            }

            if (workBoard == null)
            {
                workBoard = FindAnyObjectByType<VillageWorkBoard2D>();
            }

            if (clock == null)
            {
                clock = FindAnyObjectByType<SettlementClock2D>();
            }

            ResolveEfficiencyService();
        }

        /// <summary>
        /// Uses any efficiency service in the scene, otherwise one on the work board's object,
        /// adding one there when none exists.
        /// </summary>
        private void ResolveEfficiencyService()
        {
            if (efficiencyService == null)
            {
                efficiencyService = FindAnyObjectByType<VillageWorkEfficiencyService2D>();
            }

            if (efficiencyService == null && workBoard != null)
            {
                efficiencyService = workBoard.GetComponent<VillageWorkEfficiencyService2D>();
                if (efficiencyService == null)
                {
                    efficiencyService = workBoard.gameObject.AddComponent<VillageWorkEfficiencyService2D>();
                }
            }
        }

        /// <summary>
        /// Without an efficiency service work is always allowed.
        /// </summary>
        private bool CanWorkNow()
        {
            return efficiencyService == null || efficiencyService.IsWorkTime(clock);
        }

        /// <summary>
        /// Divides elapsed game minutes by the role's duration multiplier, clamped to at least 0.1.
        /// Two minutes with a multiplier of 1.25 gives 1.6 labor minutes; a multiplier of 0 becomes
        /// 0.1, giving 20.
        /// </summary>
        private float CalculateFallbackLaborMinutes(float elapsedGameMinutes)
        {
            float speedMultiplier = definition?.Role != null
                ? definition.Role.WorkDurationMultiplier
                : 1f;
            float safeSpeedMultiplier = Mathf.Max(0.1f, speedMultiplier);
            return Mathf.Max(0f, elapsedGameMinutes) / safeSpeedMultiplier;
        }

        /// <summary>
        /// Stored progress is used only when the provider tracks the same work type as the current
        /// offer; otherwise work starts from zero.
        /// </summary>
        private float GetStoredWorkProgress()
        {
            return currentWork.Provider is IVillageWorkProgressSource progressSource
                   && progressSource.ProgressWorkType == currentWork.WorkType
                ? progressSource.AccumulatedLaborMinutes
                : 0f;
        }

        private void StoreWorkProgress(float laborMinutes)
        {
            if (currentWork.Provider is IPersistentVillageWorkProvider persistentWork)
            {
                persistentWork.SetWorkProgress(
                    currentWork.WorkType,
                    laborMinutes);
            }
        }

        private void ClearStoredWorkProgress()
        {
            if (currentWork.Provider is IPersistentVillageWorkProvider persistentWork)
            {
                persistentWork.ClearWorkProgress();
            }
        }
    }
}
