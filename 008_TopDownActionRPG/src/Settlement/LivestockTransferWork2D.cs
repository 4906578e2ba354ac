/*
 * Defines per-species livestock rules and the serializable state for animals, pens, grazing trips
 * and transfers. It also defines a per-pen work provider that has a shepherd lead one animal from
 * one pen to another. Transfers are queued into the shared LivestockHusbandry.State.transfers
 * list, and each source pen's LivestockTransferWork2D then offers them to shepherds through the
 * village work board. A job moves through offer, reservation, a leading stage that sets started,
 * and completion, where LivestockTransfers.Complete moves the animal between pen lists and removes
 * the task. Cancelling a started task turns it into a return, so the same provider leads the
 * animal back to its source pen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TopDownActionRPG.Combat;
using TopDownActionRPG.Food;
using TopDownActionRPG.Items;
using UnityEngine;
using UnityEngine.Tilemaps;

namespace TopDownActionRPG.Settlement
{
    /// <summary>
    /// Immutable rule set for one species, exposed as four shared instances and reached from pen
    /// state through For.
    /// </summary>
    public sealed class LivestockSpecies
    {
        public const string SheepId = "sheep"; public const string ChickenId = "chicken"; public const string CowId = "cow"; public const string PigId = "pig";
        public const string Eggs = "food_eggs"; public const string ChickenMeat = "food_chicken"; public const string Pork = "food_pork";
        public const string Milk = "food_milk"; public const string Beef = "food_beef"; public const string Leather = "resource_leather";
        /// <summary>
        /// Arguments follow the constructor order: sheep need 8 grass, have 6 breeding days, yield
        /// 2 wool after 3 product days, and give 8 meat as adults and 4 when young. They also take
        /// the defaults of 4 maturity days, no byproduct and 120 slaughter minutes.
        /// </summary>
        public static readonly LivestockSpecies Sheep = new LivestockSpecies("sheep", 8, 6, 3, false, "shear", "resource_wool", 2, "food_mutton", 8, 4);
        public static readonly LivestockSpecies Chicken = new LivestockSpecies("chicken", 2, 4, 2, true, "eggs", Eggs, 1, ChickenMeat, 3, 1);
        public static readonly LivestockSpecies Cow = new LivestockSpecies("cow", 16, 8, 2, true, "milk", Milk, 3, Beef, 16, 6, 8, Leather, 2, 1, 180);
        /// <summary>
        /// Pigs pass a null product, so Produces and Ready are false for every pig.
        /// </summary>
        public static readonly LivestockSpecies Pig = new LivestockSpecies("pig", 6, 4, 0, false, null, null, 0, Pork, 10, 3, 6, null, 0, 0, 120);
        public static readonly LivestockSpecies[] All = { Sheep, Chicken, Cow, Pig };
        public readonly string Id; public readonly int GrassPerAnimal, BreedingDays, MaturityDays, ProductDays, ProductYield, AdultMeat, YoungMeat;
        public readonly int AdultByproduct, YoungByproduct, SlaughterMinutes;
        public readonly bool FemaleProductOnly; public readonly string CollectionJob, Product, Meat, Byproduct;
        /// <summary>
        /// Sheep reuse the generic pasture.rules and pasture.details keys, while the other species
        /// get id-prefixed keys such as cow.rules.
        /// </summary>
        public string TitleKey => Id + ".title"; public string RulesKey => Id == SheepId ? "pasture.rules" : Id + ".rules"; public string DetailsKey => Id == SheepId ? "pasture.details" : Id + ".details"; public string ClaimKey => Id + ".claim"; public string SwitchKey => "livestock.choose_" + Id;
        /// <summary>
        /// Only sheep (1) and cows (2) eat grass daily. SpacePerAnimal is fixed at 2 and 4 for
        /// those two and otherwise falls back to GrassPerAnimal, giving 2 for chickens and 6 for
        /// pigs.
        /// </summary>
        public int DailyGrass => Id == SheepId ? 1 : Id == CowId ? 2 : 0; public int SpacePerAnimal => Id == SheepId ? 2 : Id == CowId ? 4 : GrassPerAnimal;
        private LivestockSpecies(string id, int grass, int breeding, int days, bool femaleOnly, string job, string product, int yield, string meat, int adultMeat, int youngMeat, int maturityDays=4, string byproduct=null, int adultByproduct=0, int youngByproduct=0, int slaughterMinutes=120) { Id=id; GrassPerAnimal=grass; BreedingDays=breeding; MaturityDays=maturityDays; ProductDays=days; FemaleProductOnly=femaleOnly; CollectionJob=job; Product=product; ProductYield=yield; Meat=meat; Byproduct=byproduct; AdultMeat=adultMeat; AdultByproduct=adultByproduct; YoungMeat=youngMeat; YoungByproduct=youngByproduct; SlaughterMinutes=slaughterMinutes; }
        /// <summary>
        /// Any speciesId other than pig, cow or chicken, including null, resolves to Sheep.
        /// </summary>
        public static LivestockSpecies For(LivestockPenState pen) => pen.speciesId == PigId ? Pig : pen.speciesId == CowId ? Cow : pen.speciesId == ChickenId ? Chicken : Sheep;
        public bool Produces(LivestockAnimalState animal) => Product != null && animal.Adult && (!FemaleProductOnly || animal.female);
        /// <summary>
        /// woolDays counts days toward whatever the species produces, not only wool; an adult hen
        /// becomes ready once it reaches 2.
        /// </summary>
        public bool Ready(LivestockAnimalState animal) => Produces(animal) && animal.woolDays >= ProductDays;
    }

    [Serializable] public sealed class LivestockAnimalState
    {
        public string id; public bool female; public int age; public int woolDays, hungryDays, fedOnDay, extraMeat;
        /// <summary>
        /// A maturityDays of zero or less falls back to four days, matching the constructor
        /// default.
        /// </summary>
        public int maturityDays; public bool Adult => age >= (maturityDays > 0 ? maturityDays : 4);
        public int grazingDay; public int grassEaten; public float grazingMinutes; public bool grazingTarget; public Vector2Int grazingCell;
        public AnimalBehaviorState motion = new AnimalBehaviorState();
    }
    /// <summary>
    /// The list named sheep holds the pen's animals of whatever species the pen keeps.
    /// </summary>
    [Serializable] public sealed class LivestockPenState
    {
        public string buildingId; public string speciesId; public int lastDay, fedDay, breedingDays, forageDay, forageBatches, deaths;
        public string slaughterId; public string job; public float labor; public LivestockCareBatch care; public bool paused;
        public bool fatteningEnabled; public bool automaticSlaughter; public bool automaticSlaughterTarget;
        public string feedTargetId; public float feedX; public float feedY; public float feedLabor;
        public int storedHay; public int cargoHay; public float cargoX; public float cargoY;
        public bool pastureInitialized; public bool pastureValid; public int pastureCapacity; public int grassCells, usableCells;
        public int grazingStartDay;
        public LivestockGrazingTrip grazingTrip;
        public List<LivestockAnimalState> sheep = new List<LivestockAnimalState>(); public int retainedAnimals=2;
        public List<FoodLot> feedCargo = new List<FoodLot>();
        public bool outdoorGrazing=true; public List<Vector2Int> pastureCells=new List<Vector2Int>();
    }
    [Serializable] public sealed class LivestockState
    {
        public bool starterClaimed, chickenStarterClaimed, cowStarterClaimed, pigStarterClaimed; public float grassRecoveryMinutes;
        public List<LivestockPenState> pens = new List<LivestockPenState>();
        public List<LivestockTransferState> transfers = new List<LivestockTransferState>();
        public List<TopDownActionRPG.World.GrazedGroundCell> grazedGround = new List<TopDownActionRPG.World.GrazedGroundCell>();
    }
    /// <summary>
    /// UpdateReturn acts only on a trip already past stage 0. It forces stage 3 once the trip's day
    /// has passed, the hour reaches 17, grazing is not allowed or the pen is paused.
    /// </summary>
    [Serializable] public sealed class LivestockGrazingTrip { public int stage, day, initialGrass; public Vector2 target; public List<string> animals=new List<string>(); public List<Vector2Int> cells=new List<Vector2Int>(); public void UpdateReturn(int currentDay,int hour,bool allowed,bool paused){ if(stage>0 && (currentDay>day || hour>=17 || !allowed || paused)) stage=3; } }

    /// <summary>
    /// Holds at most one job at a time: the worker, the active task and whether that worker has
    /// moved on to leading.
    /// </summary>
    public sealed class LivestockTransferWork2D : MonoBehaviour, IVillageWorkProvider, IStagedVillageWorkProvider, ITrackingVillageWorkProvider, ICompanionVillageWorkProvider, IAnimalWorkPresentation
    {
        /// <summary>
        /// access is a reachability map cached against navigationVersion; retryAt holds back new
        /// offers after a stalled lead has been released.
        /// </summary>
        private LivestockPen2D pen; private VillageWorkBoard2D board; private VillagerBrain2D worker; private LivestockTransferState active; private bool leading, returning; private Vector2 destination; private ProductionAccessMap access; private int navigationVersion=-1; private bool waiting; private float waitSince, retryAt;
        public UnityEngine.Object Owner => this; public bool IsLeading => worker != null && leading && worker.IsExecutingWork && worker.CurrentWorkProvider == this; public LivestockTransferState Active => active; public Vector2 GuideDestination => destination; public Vector2 LeaderPosition => worker != null ? LivestockInteractionPose.Ground(worker) : active?.Position ?? Vector2.zero; public Vector2 LeaderWaypoint => worker != null ? worker.GetComponent<VillagerNavigationAgent2D>().NavigationWaypoint : destination; public string InteractionKind => leading ? "lead" : "animal_greet"; public string TargetAnimalId => active?.sheepId; public Vector2? InteractionPosition => active?.Position;
        /// <summary>
        /// True only while a reserved worker is still walking to this animal, before leading
        /// starts.
        /// </summary>
        public bool Holds(string id) => worker != null && worker.IsExecutingWork && !worker.IsOnMealBreak && !leading && active?.sheepId == id;
        /// <summary>
        /// No waiting while the animal is ahead of the leader toward his next waypoint. Waiting
        /// starts when the gap exceeds 2.4 and ends below 1.25, so it does not flicker. After 12 s
        /// the work is released and new offers are held back for 3 s through retryAt.
        /// </summary>
        public bool WaitForCompanion(VillagerBrain2D person) { if(!leading || worker!=person || active==null) return false; if(Vector2.Dot(active.Position-LeaderPosition,LeaderWaypoint-LeaderPosition)>0.05f) { waiting=false; return false; } var gap=Vector2.Distance(LeaderPosition,active.Position); if(!waiting && gap>2.4f){ waiting=true; waitSince=Time.time; } if(waiting && gap<1.25f) waiting=false; if(waiting && Time.time-waitSince>12f){ retryAt=Time.time+3f; Release(person); return true; } return waiting; }
        /// <summary>
        /// Validates every id against the live scene before handing the batch to
        /// LivestockTransfers.Queue for the state-level checks.
        /// </summary>
        public static bool Queue(LivestockPen2D source, LivestockPen2D target, string[] ids)
        {
            if (ids == null || ids.Length == 0 || source == null || target == null || !source.Ready || !target.Ready || source == target) return false;
            source.Synchronize(); target.Synchronize(); var work = source.GetComponent<LivestockTransferWork2D>(); if (work == null) return false;
            // Each id gets a throwaway task at the animal's current position, which must resolve a
            // destination that is reachable from there. One failure rejects the whole batch.
            // Destination counts only tasks already queued, so the batch size is checked later
            // through Free.
            foreach (var id in ids) { var task = new LivestockTransferState { sourceId = source.State.buildingId, targetId = target.State.buildingId, Position = source.AnimalPosition(id) }; if (!Destination(task, out var point) || !work.CanReach(task.Position, point)) return false; }
            return LivestockTransfers.Queue(source.State, target.State, ids, id => source.AnimalPosition(id));
        }
        /// <summary>
        /// OnEnable re-registers only after Start has found the board. OnDisable writes the
        /// animal's last position into the task, then drops the worker and active task; the task
        /// itself stays in the shared list.
        /// </summary>
        private void Start() { pen = GetComponent<LivestockPen2D>(); board = FindAnyObjectByType<VillageWorkBoard2D>(); board?.Register(this); } private void OnEnable() { if (board != null) board.Register(this); } private void OnDisable() { CapturePosition(); board?.Unregister(this); worker = null; active = null; leading = false; } private void Update() { CapturePosition(); }
        /// <summary>
        /// Copies the active animal's live motion position into the task, so Available, TryComplete
        /// and saved state see where it really stands; this is skipped until motion is initialized.
        /// </summary>
        public void CapturePosition() { if (active == null || pen == null || !pen.Ready) return; var motion=pen.State.sheep.FirstOrDefault(s=>s.id==active.sheepId)?.motion; if(motion!=null && motion.initialized) active.Position=motion.position; }
        public static LivestockPen2D FindPen(string id) => FindObjectsByType<LivestockPen2D>().FirstOrDefault(p => p.Ready && p.State.buildingId == id);
        public bool CanReach(Vector2 from, Vector2 to)
        {
            var navigation=FindAnyObjectByType<DynamicNavigationGrid2D>();
            if(navigation==null || !navigation.TryWorldToIndex(to,out var target) || !navigation.IsWalkable(target)) return false;
            // The access map is rebuilt only when the navigation grid reports a new version.
            if(access==null || navigationVersion!=navigation.NavigationVersion) { access=new ProductionAccessMap(navigation); navigationVersion=navigation.NavigationVersion; }
            return access.CanReach(from,to);
        }
        /// <summary>
        /// Leads to the target pen, or to the source pen when returning. Forward trips fail on an
        /// invalid pasture or when animals plus queued incoming exceed capacity: capacity 4 with 3
        /// animals and this task incoming gives 4, which still passes. Legacy pens use a perimeter
        /// pose around a 3 by 3 area at the pen's position.
        /// </summary>
        public static bool Destination(LivestockTransferState task, out Vector2 point) { point = default; var pen = FindPen(task.returning ? task.sourceId : task.targetId); if (pen == null) return false; pen.Synchronize(); if (!task.returning && (!pen.State.pastureValid || pen.State.sheep.Count + LivestockTransfers.Incoming(pen.State.buildingId) > pen.State.pastureCapacity)) return false; if (pen.IsLegacy) return VillageWorkPoseUtility.TryResolvePerimeterPose(pen.transform.position, new Vector2(3f, 3f), .65f, 1f, task.Position, FindAnyObjectByType<DynamicNavigationGrid2D>(), 2, out point, out _);
            // For enclosures the point defaults to WorkPoint. The first walkable cell whose centre
            // lies inside the pen and 1.5 to 2.5 units from WorkPoint replaces it.
            var enclosure = pen.GetComponent<PastureEnclosure2D>(); if (enclosure == null || !enclosure.Valid) return false; var grid=FindAnyObjectByType<SettlementBuildGrid2D>(); point=enclosure.WorkPoint; foreach(var c in enclosure.WalkableCells){ var p=grid.GetPlacementCenter(c,Vector2Int.one); if(pen.ContainsAnimal(p) && Vector2.Distance(p,enclosure.WorkPoint)>=1.5f && Vector2.Distance(p,enclosure.WorkPoint)<=2.5f){point=p;break;}} return true; }
        /// <summary>
        /// Returns the first queued transfer out of this pen, in list order, whose destination
        /// resolves, whose animal can reach it and which the villager can reach. Nothing is
        /// returned during the retryAt cooldown.
        /// </summary>
        private LivestockTransferState Available(Vector2 from)
        {
            if (pen == null || !pen.Ready || Time.time < retryAt) return null;
            foreach (var task in LivestockHusbandry.State.transfers.Where(t => t.sourceId == pen.State.buildingId)) if (Destination(task, out var point) && CanReach(task.Position, point) && CanReach(from, task.Position)) return task;
            return null;
        }
        private VillageWorkOffer Offer(Vector2 point) => new VillageWorkOffer(this, VillageWorkType.TendLivestock, point, Vector2.down, 95, 2f);
        /// <summary>
        /// Offers work only when no worker holds this provider and the person is a shepherd. The
        /// search starts from the position shifted by the person's interaction offset, and the pose
        /// is resolved beside the animal.
        /// </summary>
        public bool TryGetOffer(VillagerBrain2D person, VillagerDefinition definition, ItemInventory2D stock, Vector2 position, out VillageWorkOffer offer)
        {
            offer = default;
            if (worker != null || person == null || !person.IsAssignedTo(VillageLaborRole.Shepherd)) return false;
            var task=Available(position+LivestockInteractionPose.Offset(person)); if(task==null) return false;
            if(!LivestockInteractionPose.Resolve(pen,task.sheepId,person,position,board,out var groundPose,out var workPose)) return false;
            offer = new VillageWorkOffer(this, VillageWorkType.TendLivestock, groundPose, workPose, 95, 2f); return true;
        }
        /// <summary>
        /// Re-runs Available from the person's ground point and accepts only a task whose animal
        /// lies within 1.5 of the offered pose plus offset, so an offer for a moved or different
        /// animal fails. It snapshots the returning flag and stores the destination for
        /// IsReservationValid to compare.
        /// </summary>
        public bool TryReserve(VillagerBrain2D person, VillageWorkOffer offer) { if (worker != null || person == null || !person.IsAssignedTo(VillageLaborRole.Shepherd) || offer.Provider != this) return false; var task=Available(LivestockInteractionPose.Ground(person)); if (task==null || Vector2.Distance(task.Position,offer.Position+LivestockInteractionPose.Offset(person))>1.5f) return false; active=task; worker=person; leading=false; waiting=false; returning=task.returning; return Destination(task,out destination); }
        /// <summary>
        /// Becomes invalid once the task leaves the shared list, its returning flag flips as Cancel
        /// does for a started task, or the destination no longer resolves or has moved 0.1 or more.
        /// </summary>
        public bool IsReservationValid(VillagerBrain2D person, VillageWorkOffer offer, ItemInventory2D stock) => worker == person && person != null && person.IsAssignedTo(VillageLaborRole.Shepherd) && offer.Provider == this && active != null && LivestockHusbandry.State.transfers.Contains(active) && active.returning == returning && Destination(active, out var current) && Vector2.Distance(current, destination) < .1f;
        /// <summary>
        /// Switches from reaching the animal to leading it, and fails if already leading or if the
        /// destination is out of reach.
        /// </summary>
        public bool TryAdvanceStage(VillagerBrain2D person, VillageWorkOffer offer, ItemInventory2D stock, out VillageWorkOffer next)
        { next = default; if (leading || !IsReservationValid(person, offer, stock) || !CanReach(person.transform.position, destination)) return false;
            // Searches a small perimeter around the destination on the animal's habitat
            // navigation. Candidates whose direction from the destination lies within about 49
            // degrees (|cos| of 0.65 or more) of the animal's line of approach, on either side,
            // are rejected. Each candidate must also be reachable and free on the board.
            var navigation = pen.Agent(active.sheepId)?.Habitat.Navigation; var offset=LivestockInteractionPose.Offset(person); if (!VillageWorkPoseUtility.TryResolvePerimeterPose(destination, new Vector2(.3f,.3f), .55f, .5f, LivestockInteractionPose.Ground(person), navigation, 2, out var workPose, out var facing, candidate => Mathf.Abs(Vector2.Dot((candidate-destination).normalized,(destination-active.Position).normalized))<.65f && CanReach(LivestockInteractionPose.Ground(person),candidate) && (board==null || board.IsWorkPoseAvailable(person,candidate-offset)))) return false;
            // Setting started makes a later Cancel turn the task into a return instead of deleting
            // it. The offset is subtracted again to turn the ground pose into an offer position.
            active.started=true; leading=true; CapturePosition(); next=Offer(workPose-offset); return true; }
        /// <summary>
        /// Needs both the leader's ground point and the animal within 1.2 of the destination, with
        /// the animal inside the pen it is bound for. If LivestockTransfers.Complete refuses, the
        /// job stays held.
        /// </summary>
        public bool TryComplete(VillagerBrain2D person, VillageWorkOffer offer, ItemInventory2D stock) { if (!leading || !IsReservationValid(person, offer, stock) || Vector2.Distance(LivestockInteractionPose.Ground(person), destination) > 1.2f) return false; CapturePosition(); if(Vector2.Distance(active.Position,destination)>1.2f) return false; var penTarget=FindPen(active.returning?active.sourceId:active.targetId); if(penTarget==null || !penTarget.ContainsAnimal(active.Position)) return false; if(!LivestockTransfers.Complete(active)) return false; Release(person); return true; }
        public void Release(VillagerBrain2D person) { if (worker != person) return; CapturePosition(); worker = null; active = null; leading = false; waiting=false; }
        /// <summary>
        /// Before leading, re-resolves the pose once the animal has drifted 1.4 or more from the
        /// offered point; while leading, the offer is left unchanged.
        /// </summary>
        public bool TryRefreshWorkOffer(VillagerBrain2D person,VillageWorkOffer current,out VillageWorkOffer updated){updated=current;if(leading || worker!=person || active==null || Vector2.Distance(current.Position+LivestockInteractionPose.Offset(person),active.Position)<1.4f)return false;if(!LivestockInteractionPose.Resolve(pen,active.sheepId,person,person.transform.position,board,out var groundPose,out _))return false;updated=Offer(groundPose);return true;}
    }
    /// <summary>
    /// Position is stored as separate x and y floats, which Normalize checks for finite values.
    /// </summary>
    [Serializable] public sealed class LivestockTransferState { public string sheepId, sourceId, targetId; public float x,y; public bool started, returning; public Vector2 Position { get=>new(x,y); set{x=value.x;y=value.y;} } }
    public static class LivestockTransfers
    {
        public static LivestockTransferState Find(string sheepId) => LivestockHusbandry.State.transfers.FirstOrDefault(t=>t.sheepId==sheepId);
        /// <summary>
        /// An animal counts as reserved when it has a transfer task or belongs to any pen's grazing
        /// trip.
        /// </summary>
        public static bool Reserved(string sheepId) => Find(sheepId)!=null || LivestockHusbandry.State.pens.Any(p=>p.grazingTrip?.animals.Contains(sheepId)==true);
        /// <summary>
        /// Returning tasks are not counted, because their animal is headed back to its source pen.
        /// </summary>
        public static int Incoming(string penId) => LivestockHusbandry.State.transfers.Count(t=>t.targetId==penId && !t.returning);
        /// <summary>
        /// With capacity 6, 4 animals and 1 incoming, this gives 1; an overfull pen gives 0 instead
        /// of a negative number.
        /// </summary>
        public static int Free(LivestockPenState pen) => Mathf.Max(0,pen.pastureCapacity-pen.sheep.Count-Incoming(pen.buildingId));
        public static bool Involved(string penId)=>LivestockHusbandry.State.transfers.Any(t=>t.sourceId==penId||t.targetId==penId);
        public static bool Queue(LivestockPenState source,LivestockPenState target,string[] ids,Func<string,Vector2> position)
        {
            // Species are compared through For, so unknown ids count as sheep. Duplicate ids and
            // batches larger than the target's free space are rejected.
            if(source==null||target==null||source==target||ids==null||ids.Length==0||LivestockSpecies.For(source)!=LivestockSpecies.For(target)||ids.Distinct().Count()!=ids.Length||!target.pastureValid||Free(target)<ids.Length)return false;
            // Each animal must be in the source pen and not held by care, pig fattening, another
            // transfer or a grazing trip, nor be marked for slaughter.
            foreach(var id in ids)if(LivestockCare.Reserved(source,id)||PigFattening.Reserved(source,id)||Reserved(id)||source.slaughterId==id||!source.sheep.Any(s=>s.id==id))return false;
            // Tasks are appended only after every check passes, so a batch is queued whole or not
            // at all.
            var tasks=ids.Select(id=>new LivestockTransferState{sheepId=id,sourceId=source.buildingId,targetId=target.buildingId,Position=position(id)}).ToArray();LivestockHusbandry.State.transfers.AddRange(tasks);return true;
        }
        /// <summary>
        /// An unstarted task is simply removed. A started one becomes a return, and the provider
        /// then leads the animal back.
        /// </summary>
        public static void Cancel(LivestockTransferState task){ if(task==null)return; if(!task.started){LivestockHusbandry.State.transfers.Remove(task);return;} task.returning=true; }
        public static bool Complete(LivestockTransferState task)
        {
            // Only started tasks still in the shared list can complete, and an animal that is no
            // longer in the source pen fails.
            if(task==null||!LivestockHusbandry.State.transfers.Contains(task)||!task.started)return false;
            var source=LivestockHusbandry.State.pens.FirstOrDefault(p=>p.buildingId==task.sourceId);
            var target=LivestockHusbandry.State.pens.FirstOrDefault(p=>p.buildingId==task.targetId);
            var animal=source?.sheep.FirstOrDefault(s=>s.id==task.sheepId);
            if(animal==null)return false;
            if(!task.returning)
            {
                // Capacity is rechecked with this task still counted in Incoming, so animals plus
                // incoming equal to capacity still passes.
                if(target==null||LivestockSpecies.For(source)!=LivestockSpecies.For(target)||!target.pastureValid||target.sheep.Count+Incoming(target.buildingId)>target.pastureCapacity)return false;
                source.sheep.Remove(animal);target.sheep.Add(animal);
            }
            // A returning task moves nothing because the animal never left the source pen's list;
            // the task is just removed.
            LivestockHusbandry.State.transfers.Remove(task);return true;
        }
        public static void Normalize(LivestockState state)
        {
            // Repairs loaded state; the set keeps one task per animal.
            state.transfers??=new List<LivestockTransferState>();var animals=new HashSet<string>();
            // Drops tasks that are null, have no animal id, point to the same pen, carry
            // non-finite coordinates, have a source pen that no longer holds the animal or a
            // target pen that is gone. animals.Add runs last and RemoveAll tests items in order,
            // so the first surviving task per animal is kept.
            state.transfers.RemoveAll(t=>t==null||string.IsNullOrEmpty(t.sheepId)||t.sourceId==t.targetId||!float.IsFinite(t.x)||!float.IsFinite(t.y)||!state.pens.Any(p=>p.buildingId==t.sourceId&&p.sheep.Any(s=>s.id==t.sheepId))||!state.pens.Any(p=>p.buildingId==t.targetId)||!animals.Add(t.sheepId));
            // An animal still under transfer is unmarked for slaughter in its source pen, matching
            // Queue's rule that slaughter and transfer exclude each other.
            foreach(var task in state.transfers){var pen=state.pens.First(p=>p.buildingId==task.sourceId);if(pen.slaughterId==task.sheepId)pen.slaughterId=null;}
        }
    }
}
