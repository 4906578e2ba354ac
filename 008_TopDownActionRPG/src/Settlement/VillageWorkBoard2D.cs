/*
 * Lets villagers find and reserve work from registered providers, and keeps working villagers from
 * standing on top of each other. Scored work comes from a per-worker search. ClaimBestWork starts
 * it and returns Pending, Update advances every open search a few candidates at a time under a
 * shared per-frame budget, and a later ClaimBestWork call rechecks and reserves the winner. Public
 * hauling and farm ambient activities skip that search and are ranked on the spot. Each claim also
 * records a work pose, checked against other workers' poses first. Release, ReleaseAmbient or
 * ForgetWorker drop the pose again.
 */
using System.Collections.Generic;
using TopDownActionRPG.Campaign;
using TopDownActionRPG.Items;
using Unity.Profiling;
using UnityEngine;

namespace TopDownActionRPG.Settlement
{
    /// Small village market for scarce work. Villagers ask for the nearest work
    /// their stockpile can satisfy, then temporarily reserve that work until
    /// successful completion or interruption. One interrupted villager cannot
    /// invalidate the other villagers who are already contributing.
    [DefaultExecutionOrder(-90)]
    [DisallowMultipleComponent]
    public sealed class VillageWorkBoard2D : MonoBehaviour
    {
        /// <summary>
        /// Weight per world unit of distance subtracted from a candidate's score. Each priority
        /// step is worth 100 points, so at 1.5 one step outweighs about 66 units of distance.
        /// </summary>
        [Min(0f)][SerializeField] private float distanceScoreWeight = 1.5f;
        /// <summary>
        /// Smallest allowed gap between two reserved work poses. It is also the grid cell size for
        /// pose lookups, and both uses clamp it to at least .35 again in code.
        /// </summary>
        [Min(.35f)][SerializeField] private float minimumWorkPoseSpacing = .7f;
        [SerializeField] private ItemInventory2D stockpile;
        [SerializeField] private VillageDailyWorkSettlement2D dailySettlement;
        /// <summary>
        /// A provider must still be in this set when its offer is scored or claimed, so Unregister
        /// makes stale search snapshots skip it.
        /// </summary>
        private readonly HashSet<IVillageWorkProvider> providers = new();
        private readonly List<IVillageWorkProvider> staleProviders = new();
        /// <summary>
        /// Each worker holds at most one reserved pose here. ReservePose and RemovePose are the
        /// only writers to this table and to poseCells, which keeps the two in step.
        /// </summary>
        private readonly Dictionary<VillagerBrain2D, Vector2> reservedWorkPoses = new();
        private readonly List<VillagerBrain2D> stalePoseOwners = new();
        /// <summary>
        /// Spatial hash from grid cell to the workers whose pose lies in it. A cell's set is kept
        /// once created, even after it empties.
        /// </summary>
        private readonly Dictionary<Vector2Int,HashSet<VillagerBrain2D>> poseCells=new();
        /// <summary>
        /// Farm providers that can also offer ambient activities, kept apart so ambient claims need
        /// not scan every provider.
        /// </summary>
        private readonly List<FarmPlotWorkProvider2D> ambientProviders = new();
        // Per-worker persistent search state: a frame budget may be exhausted
        // after the winner is known, so the cursor and best score must resume.
        private sealed class Search
        {
            public VillagerBrain2D Worker;
            public VillagerDefinition Definition;
            /// <summary>
            /// Next index into Candidates to evaluate; it carries over between frames.
            /// </summary>
            public int Cursor;
            /// <summary>
            /// True once Cursor has passed every candidate. Update then skips the search, and
            /// ClaimBestWork may try to claim Best.
            /// </summary>
            public bool Ready;
            public VillageWorkOffer Best;
            /// <summary>
            /// BeginSearch starts this at negative infinity, so the first usable offer always
            /// becomes Best.
            /// </summary>
            public float Score;
            public bool ExcludePublic;
            /// <summary>
            /// Set after a successful claim, so the next ClaimBestWork restarts instead of reusing
            /// this result.
            /// </summary>
            public bool Consumed;
            /// <summary>
            /// Snapshot taken by BeginSearch. Providers may be unregistered or destroyed after it,
            /// so each one is rechecked when scanned.
            /// </summary>
            public readonly List<IVillageWorkProvider> Candidates=new();
        }
        /// <summary>
        /// Example at spacing .7: position (1.5, -0.2) maps to cell (2, -1). FloorToInt sends
        /// negative coordinates to the lower cell, so cells stay uniform across zero.
        /// </summary>
        private Vector2Int PoseCell(Vector2 p){float c=Mathf.Max(.35f,minimumWorkPoseSpacing);return new Vector2Int(Mathf.FloorToInt(p.x/c),Mathf.FloorToInt(p.y/c));}
        private void ReservePose(VillagerBrain2D worker,Vector2 position)
        {
            // Dropping the old pose first takes the worker out of its previous cell, so one worker
            // never sits in two cells.
            RemovePose(worker);reservedWorkPoses[worker]=position;
            Vector2Int cell=PoseCell(position);if(!poseCells.TryGetValue(cell,out HashSet<VillagerBrain2D> occupants)){occupants=new HashSet<VillagerBrain2D>();poseCells.Add(cell,occupants);}occupants.Add(worker);
        }
        private void RemovePose(VillagerBrain2D worker)
        {
            // Workers without a reservation return early. The cell is found from the stored
            // position, which is why this must run before a new position overwrites it.
            if(!reservedWorkPoses.Remove(worker,out Vector2 old)) return;if(poseCells.TryGetValue(PoseCell(old),out HashSet<VillagerBrain2D> occupants)) occupants.Remove(worker);
        }
        /// <summary>
        /// Total offers Update may evaluate per frame, across all searches.
        /// </summary>
        private const int ScanBudget=128;
        private readonly VillageWorkIndex workIndex=new();
        private readonly Dictionary<VillagerBrain2D,Search> searches=new();
        private readonly List<Search> searchOrder=new();
        /// <summary>
        /// Reused buffer, so TryClaimPublicWork does not allocate a new list per call.
        /// </summary>
        private readonly List<(IVillageWorkProvider Provider,VillageWorkOffer Offer,double Wait,float Distance)> publicCandidates=new();
        /// <summary>
        /// Counts every candidate visited this frame, including ones later skipped by a filter or
        /// failed check. It is reset each Update, even while paused.
        /// </summary>
        public int OffersEvaluatedLastFrame{get;private set;}
        private static readonly ProfilerMarker ProfileMarker=new("Villagers.WorkSearch");
        private void Update()
        {
            using var profile=ProfileMarker.Auto();OffersEvaluatedLastFrame=0;
            // No scanning while the time scale is zero or when no worker is searching.
            if(Time.timeScale<=0f||searchOrder.Count==0)return;
            // Caps the loop at one visit per search per frame, so the loop ends even when all
            // searches are finished and budget remains.
            int rotation=0;
            while(OffersEvaluatedLastFrame<ScanBudget&&rotation++<searchOrder.Count)
            {
                // searchCursor persists across frames, so the next frame resumes with the search
                // after the last one served and the budget is shared round-robin.
                if(searchCursor>=searchOrder.Count)searchCursor=0;
                Search search=searchOrder[searchCursor++];
                // Finished searches and inactive or destroyed workers are passed over without
                // spending budget.
                if(search.Ready||search.Worker==null||!search.Worker.isActiveAndEnabled)continue;
                // Each visit scans at most 16 candidates, fewer when the frame budget is nearly
                // spent. Example: Cursor 40 with 120 offers already evaluated gives min(16, 8) =
                // 8, so end is 48 unless the list is shorter.
                int end=Mathf.Min(search.Cursor+Mathf.Min(16,ScanBudget-OffersEvaluatedLastFrame),search.Candidates.Count);
                for(;search.Cursor<end;search.Cursor++)
                {
                    var provider=search.Candidates[search.Cursor];OffersEvaluatedLastFrame++;
                    // Candidates filtered out here still count against the budget, because the
                    // counter rose before this check.
                    if(search.ExcludePublic&&(provider is GroundItemPile2D||provider is WildCropSource2D crop&&crop.IsPublicGathering))continue;
                    // Skips destroyed owners, providers unregistered since the snapshot, providers
                    // that give this worker no offer, and offers whose pose another worker holds.
                    if(provider.Owner==null||!providers.Contains(provider)||!provider.TryGetOffer(search.Worker,search.Definition,stockpile,search.Worker.transform.position,out var offer)||!IsWorkPoseAvailable(search.Worker,offer.Position))continue;
                    // Example: priority 2 at 4 units with weight 1.5 scores 200 - 6 = 194.
                    // Priority 1 at distance 0 scores only 100.
                    float score=offer.Priority*100f-Vector2.Distance((Vector2)search.Worker.transform.position,offer.Position)*distanceScoreWeight;
                    // Strict greater-than keeps the earlier candidate on a tie.
                    if(score>search.Score){search.Score=score;search.Best=offer;}
                }
                // Only a full scan marks the search Ready, so a partial scan never publishes a
                // best offer.
                search.Ready=search.Cursor>=search.Candidates.Count;
            }
        }
        public ItemInventory2D Stockpile => stockpile;
        // Idle villagers may absorb cargo that coalition helpers dropped, even
        // when their role could not claim that cargo as its own construction.
        public bool TryClaimPublicWork(VillagerBrain2D worker,out VillageWorkOffer claimed,bool foodOnly=false)
        {
            // Ineligible workers get false and a default offer.
            claimed=default;if(!PublicHauling.Eligible(worker))return false;
            // Compare every eligible pile before dispatch, so that a fixed
            // callback order cannot decide which cargo is taken first.
            publicCandidates.Clear();
            foreach(var provider in providers)
            {
                // With foodOnly, only piles holding food and public-gathering wild crops remain.
                if(foodOnly){if((provider is not GroundItemPile2D food||!PublicHauling.IsFood(food.Item))&&(provider is not WildCropSource2D wild||!wild.IsPublicGathering))continue;}
                var emptyOffer = new VillageWorkOffer();
                // Piles offer through their public path, and wild crops only when marked for
                // public gathering. Any other provider type yields false.
                bool ready = provider is GroundItemPile2D pile
                    ? pile.TryGetPublicOffer(worker, worker.transform.position, out emptyOffer)
                    : provider is WildCropSource2D crop && crop.IsPublicGathering
                        && crop.TryGetOffer(worker, worker.Definition, stockpile, worker.transform.position, out emptyOffer);
                if (ready && IsWorkPoseAvailable(worker, emptyOffer.Position))
                {
                    // Piles supply a wait bucket and their own dispatch distance. Crops get zero
                    // wait and straight-line distance.
                    double wait=(provider is GroundItemPile2D delayed)?delayed.DispatchWaitBucket:0d;
                    float distance=provider is GroundItemPile2D measured?measured.DispatchDistance(worker.transform.position,emptyOffer):Vector2.Distance(worker.transform.position,emptyOffer.Position);
                    publicCandidates.Add((provider,emptyOffer,wait,distance));
                }
            }
            // All piles come before all crops. Among piles, larger wait goes first; among crops,
            // higher priority goes first. Ties go to the nearer one, then to the lower owner
            // entity id, so equal candidates always sort the same way.
            publicCandidates.Sort((a,b)=>{
                bool aPile=a.Provider is GroundItemPile2D;
                bool bPile=b.Provider is GroundItemPile2D;
                if(aPile!=bPile)return aPile?-1:1;
                int order=aPile?b.Wait.CompareTo(a.Wait):b.Offer.Priority.CompareTo(a.Offer.Priority);
                if(order!=0)return order;order=a.Distance.CompareTo(b.Distance);
                return order==0?a.Provider.Owner.GetEntityId().CompareTo(b.Provider.Owner.GetEntityId()):order;
            });
            // A reservation can still be refused, so candidates are tried in rank order and the
            // first accepted one is claimed together with its pose.
            foreach((var provider,var offer,_,_)in publicCandidates)
            {
                if(provider.TryReserve(worker,offer)){claimed=offer;ReservePose(worker,claimed.Position);return true;}
            }
            // Reached when nothing qualified or every reservation was refused.
            claimed=default;return false;
        }
        /// <summary>
        /// Negative weights clamp to zero. The daily settlement is searched for in the scene only
        /// if none is set.
        /// </summary>
        public void Configure(ItemInventory2D villageStockpile, float distanceWeight = 1.5f)
        {
            stockpile = villageStockpile;
            distanceScoreWeight = Mathf.Max(0f, distanceWeight);
            if(dailySettlement==null) dailySettlement=FindAnyObjectByType<VillageDailyWorkSettlement2D>();
        }

        public void Register(IVillageWorkProvider provider)
        {
            // Null or ownerless providers are ignored. A farm joins the ambient list only when it
            // is newly added to the set, so repeat registration adds no duplicate there; the index
            // registration runs either way.
            if(provider!=null&&provider.Owner!=null){if(providers.Add(provider)&&provider is FarmPlotWorkProvider2D farm)ambientProviders.Add(farm);workIndex.Register(provider);}
        }

        public void Unregister(IVillageWorkProvider provider)
        { if(provider!=null){providers.Remove(provider);if(provider is FarmPlotWorkProvider2D farm)ambientProviders.Remove(farm);workIndex.Remove(provider);} }

        /// <summary>
        /// Returns false if any other worker's reserved pose lies strictly closer than the minimum
        /// spacing. The asking worker's own pose never blocks it.
        /// </summary>
        public bool IsWorkPoseAvailable(VillagerBrain2D worker, Vector2 position)
        {
            // The throttled cleanup runs here, so poses of inactive or destroyed workers stop
            // blocking positions.
            RemoveStaleWorkPoseReservations();
            float minimum = Mathf.Max(0.35f, minimumWorkPoseSpacing);
            float minimumSqr = minimum * minimum;
            // Every occupied pose is registered in its cell and the 3x3 block
            // contains the complete radius. Farm scan order is not pose order.
            Vector2Int cell=PoseCell(position);
            // Example at spacing .7: a pose at (1.4, 0) and a query at (1.39, 0) fall in cells (2,
            // 0) and (1, 0). The two are adjacent, so the 0.01 gap is found and the query is
            // refused.
            for(int y=cell.y-1;y<=cell.y+1;y++)
                for(int x=cell.x-1;x<=cell.x+1;x++)
                    if(poseCells.TryGetValue(new Vector2Int(x,y),out HashSet<VillagerBrain2D> occupants))
                        foreach(VillagerBrain2D owner in occupants)
                            if(owner!=worker&&reservedWorkPoses.TryGetValue(owner,out Vector2 reserved)
                                &&(reserved-position).sqrMagnitude<minimumSqr) return false;
            return true;
        }

        /// <summary>
        /// The pose moves only if the new spot is free. On failure the old reservation stays.
        /// </summary>
        public bool TryMoveWorkPoseReservation(VillagerBrain2D worker, Vector2 position)
        {
            if (worker == null || !IsWorkPoseAvailable(worker, position)) return false;
            ReservePose(worker, position);
            return true;
        }

        /// <summary>
        /// The tolerance is a squared distance of .0001, which means within .01 units.
        /// </summary>
        public bool HasWorkPoseReservation(VillagerBrain2D worker, Vector2 position) =>
            worker != null && reservedWorkPoses.TryGetValue(worker, out Vector2 reserved) && (reserved - position).sqrMagnitude < .0001f;

        public void ReleaseWorkPoseReservation(VillagerBrain2D worker)
        {
            if (worker != null) RemovePose(worker);
        }

        /// <summary>
        /// Only Claimed reads as true. Pending and NoWork both give false, so a caller must keep
        /// polling until a claim arrives.
        /// </summary>
        public bool TryClaimBestWork(VillagerBrain2D worker, VillagerDefinition villager,
            Vector2 workerPosition, out VillageWorkOffer claimed, bool excludePublic = false)
        {
            return ClaimBestWork(worker, villager, workerPosition, out claimed, excludePublic)
                == VillageWorkSearchResult.Claimed;
        }

        public VillageWorkSearchResult ClaimBestWork(VillagerBrain2D worker, VillagerDefinition villager,
            Vector2 workerPosition, out VillageWorkOffer claimed, bool excludePublic = false)
        {
            // A missing worker, definition or stockpile yields NoWork and creates no search.
            claimed = default;if(worker==null||villager==null||stockpile==null)return VillageWorkSearchResult.NoWork;
            if(!searches.TryGetValue(worker,out Search state))
            {
                // The first request only starts a search, and Update fills it over later frames,
                // so this path always returns Pending.
                state=new Search{Worker=worker,ExcludePublic=excludePublic};searches.Add(worker,state);searchOrder.Add(state);BeginSearch(state,villager,workerPosition);return VillageWorkSearchResult.Pending;
            }
            // Caller context changed mid-search: the captured snapshot is
            // stale, so start over rather than reuse old rankings.
            // A consumed search must also restart: otherwise a later scarce
            // claim would keep reusing the frame-old proximity anchor.
            if(state.Definition!=villager||state.ExcludePublic!=excludePublic||state.Consumed)
            {state.ExcludePublic=excludePublic;BeginSearch(state,villager,workerPosition);return VillageWorkSearchResult.Pending;}
            // Still scanning.
            if(!state.Ready)return VillageWorkSearchResult.Pending;
            VillageWorkOffer best=state.Best;
            // The winner was scored at an older position and time, so it is rechecked in full. The
            // provider must still exist and be registered, give a fresh offer from the current
            // position, have a free pose for it, and accept the reservation.
            if(best.IsValid&&best.Provider.Owner!=null&&providers.Contains(best.Provider)
                &&best.Provider.TryGetOffer(worker,villager,stockpile,workerPosition,out VillageWorkOffer fresh)
                &&IsWorkPoseAvailable(worker,fresh.Position)&&best.Provider.TryReserve(worker,fresh))
            {
                // Ready stays true while Best is cleared and Consumed is set. Update therefore
                // skips the search, and the next call restarts it.
                ReservePose(worker,fresh.Position);
                claimed=fresh;state.Ready=true;state.Best=default;state.Consumed=true;return VillageWorkSearchResult.Claimed;
            }
            // A new scan starts either way. The result is Pending when a winner existed but was
            // lost, so the caller retries, and NoWork when the finished scan found nothing.
            BeginSearch(state,villager,workerPosition);
            return best.IsValid ? VillageWorkSearchResult.Pending : VillageWorkSearchResult.NoWork;
        }

        private void BeginSearch(Search search,VillagerDefinition villager,Vector2 origin)
        {
            // Resets all progress. The candidate list is refilled from the index around the given
            // origin, and the worker's public-hauling eligibility is passed on.
            search.Definition=villager;search.Cursor=0;search.Ready=false;search.Consumed=false;search.Best=default;search.Score=float.NegativeInfinity;
            workIndex.Collect(villager,origin,search.Candidates,PublicHauling.Eligible(search.Worker));
        }
        // Drop all search state for a worker whose behaviour context is
        // retiring (a new commission, leaving Working): a stale snapshot must
        // never satisfy a later sign-on.
        public void ForgetWorker(VillagerBrain2D worker)
        {if(searches.Remove(worker,out Search search))searchOrder.Remove(search);RemovePose(worker);}

        /// <summary>
        /// Picks the single nearest ambient offer by squared distance. If that pose is taken or the
        /// reservation fails, no other candidate is tried.
        /// </summary>
        public bool TryClaimAmbientActivity(VillagerBrain2D worker,VillagerDefinition villager,
            Vector2 workerPosition,out VillageAmbientActivityOffer claimed)
        {
            claimed = default;
            if (worker == null || villager == null || stockpile == null) return false;

            staleProviders.Clear();
            var best = default(VillageAmbientActivityOffer);
            float bestDistanceSqr = float.PositiveInfinity;
            foreach (IVillageWorkProvider candidate in ambientProviders)
            {
                // Unity's null comparison also matches destroyed owners.
                if (candidate == null || candidate.Owner == null)
                {
                    // Providers whose owner was destroyed must not stay
                    // claimable; remove them in a second pass so enumeration
                    // remains stable.
                    staleProviders.Add(candidate);
                    continue;
                }
                if (candidate is not FarmPlotWorkProvider2D farm ||
                    !farm.TryGetAmbientOffer(worker, villager, stockpile, workerPosition, out var offer)) continue;
                float distanceSqr = (offer.Position - workerPosition).sqrMagnitude;
                if (distanceSqr < bestDistanceSqr) { bestDistanceSqr = distanceSqr; best = offer; }
            }
            // Unregister removes from ambientProviders, which must not change while the loop above
            // enumerates it.
            foreach (var stale in staleProviders) Unregister(stale);

            if (!best.IsValid || !IsWorkPoseAvailable(worker, best.Position)
                || !best.Provider.TryReserveAmbient(worker, best)) return false;
            ReservePose(worker, best.Position);
            claimed = best;
            return true;
        }

        /// <summary>
        /// An invalid offer or a missing stockpile is never valid.
        /// </summary>
        public bool IsClaimValid(VillagerBrain2D worker, VillageWorkOffer offer)
        {
            return offer.IsValid && stockpile != null &&
                   offer.Provider.IsReservationValid(worker, offer, stockpile);
        }

        /// <summary>
        /// Checks run in order and stop at the first failure: the worker can contribute at the
        /// spot, the claim is still valid, the daily settlement allows this work type now, and the
        /// provider completes. With no settlement found, the time gate and the recording are both
        /// skipped.
        /// </summary>
        public bool TryComplete(VillagerBrain2D worker, VillageWorkOffer offer)
        {
            if (dailySettlement == null) dailySettlement = FindAnyObjectByType<VillageDailyWorkSettlement2D>();
            if (!VillageWorkEligibility.CanContribute(worker, offer.Position) ||
                !IsClaimValid(worker, offer) ||
                (dailySettlement != null && !dailySettlement.CanPerformRealtime(offer.WorkType)) ||
                !offer.Provider.TryComplete(worker, offer, stockpile)) return false;
            // Record only a real earned contribution, so hand-assignment and a
            // work target that simply vanished cannot finish a project daily.
            dailySettlement?.RecordCompletedWork(offer.WorkType);
            return true;
        }

        /// <summary>
        /// The pose is dropped even when the offer is invalid, so the worker still frees its spot.
        /// </summary>
        public void Release(VillagerBrain2D worker, VillageWorkOffer offer)
        {
            if (worker != null) RemovePose(worker);
            if (offer.IsValid) offer.Provider.Release(worker);
        }

        public bool IsAmbientClaimValid(VillagerBrain2D worker, VillageAmbientActivityOffer offer)
        {
            return offer.IsValid && offer.Provider.IsAmbientReservationValid(worker, offer);
        }

        public void ReleaseAmbient(VillagerBrain2D worker, VillageAmbientActivityOffer offer)
        {
            if (worker != null) RemovePose(worker);
            if (offer.IsValid) offer.Provider.ReleaseAmbient(worker);
        }

        private float nextPoseCleanupAt;
        private int searchCursor;
        /// <summary>
        /// Runs at most once per unscaled second, so frequent availability checks stay cheap, and
        /// unscaled time lets it run while paused. Stale owners are collected first because the
        /// dictionary cannot change while it is enumerated.
        /// </summary>
        private void RemoveStaleWorkPoseReservations()
        {
            if (Time.unscaledTime < nextPoseCleanupAt) return;
            nextPoseCleanupAt = Time.unscaledTime + 1f;
            stalePoseOwners.Clear();
            foreach (var pair in reservedWorkPoses)
                if (pair.Key == null || !pair.Key.isActiveAndEnabled) stalePoseOwners.Add(pair.Key);
            foreach (var stale in stalePoseOwners) RemovePose(stale);
        }
    }
}
