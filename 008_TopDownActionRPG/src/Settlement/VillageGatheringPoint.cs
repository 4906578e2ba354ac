/*
 * Coordinates villagers' evening leisure through two scene singletons. VillageGatheringPoint2D is
 * a campfire placed once near the settlement centre. TryChoosePlace seats a villager in one of
 * several small social groups ringed around the fire. While the villager stays there,
 * ShouldRegroup is polled to pick a conversation partner and to end the visit after a random span
 * of its own SocialTime. VillageLeisure2D derives a per-resident daily schedule from
 * HouseholdLunch.Hash of resident id and day, and Tick uses it to send each resident to stay near
 * home, chat with a housemate, or walk with a small group between landmarks. Both keep membership
 * that Leave must clear, and Synchronize copies today's schedules into CampaignSession.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TopDownActionRPG.Campaign;
using TopDownActionRPG.Combat;
using TopDownActionRPG.Localization;
using TopDownActionRPG.Presentation;
using UnityEngine;

namespace TopDownActionRPG.Settlement {
    public sealed class VillageGatheringPoint2D : MonoBehaviour {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy; Create does nothing while this is set, so there
        /// is at most one campfire.
        /// </summary>
        public static VillageGatheringPoint2D Active { get; private set; }
        private Sprite[] frames;
        private SpriteRenderer visual;
        /// <summary>
        /// The centre lies on a ring around the fire; capacity comes from Next(2,6), so it is 2 to
        /// 5 seats.
        /// </summary>
        private sealed class SocialGroup { public Vector2 center; public readonly List<VillagerBrain2D> members = new List<VillagerBrain2D>(); public int capacity; }
        /// <summary>
        /// until and nextLook are SocialTime values: the visit's end and the next partner re-pick.
        /// </summary>
        private sealed class Visit { public float until; public float nextLook; public VillagerBrain2D partner; }
        private readonly System.Random socialRandom=new System.Random();
        private readonly List<SocialGroup> groups=new List<SocialGroup>();
        /// <summary>
        /// An entry is created the first time ShouldRegroup sees an arrived worker, and Leave
        /// removes it.
        /// </summary>
        private readonly Dictionary<VillagerBrain2D,Visit> visits=new Dictionary<VillagerBrain2D,Visit>();
        /// <summary>
        /// Counts unscaled seconds, but only while the settlement clock runs and neither time scale
        /// is zero; each frame adds at most 0.1 s, so a hitch cannot end visits early.
        /// </summary>
        public float SocialTime{get;private set;}
        public int RegroupDecisions{get;private set;}
        /// <summary>
        /// Uniform value in [minimum, maximum), drawn from the shared socialRandom.
        /// </summary>
        public float Delay(float minimum,float maximum){return minimum+(float)socialRandom.NextDouble()*(maximum-minimum);}
        public int SocialGroupCount=>groups.Count;
        /// <summary>
        /// Drops empty groups afterwards so that open-group selection never picks an abandoned
        /// circle.
        /// </summary>
        public void Leave(VillagerBrain2D worker){visits.Remove(worker);foreach(var group in groups)group.members.Remove(worker);groups.RemoveAll(g=>g.members.Count==0);}
        /// <summary>
        /// Returns true only for an arrived worker whose visit has expired; otherwise it refreshes
        /// the partner and facing and returns false.
        /// </summary>
        public bool ShouldRegroup(VillagerBrain2D worker,bool arrived){
            if(!arrived)return false;
            // Visit length is 8 s plus an exponential draw with mean 12 s, -12·ln(1-u); Max keeps
            // the log away from zero. Example: u = 0.5 gives 8 + 8.32 ≈ 16.3 s. Because expiry is
            // checked only in the else branch, the call that creates the visit never returns true.
            if(!visits.TryGetValue(worker,out var visit))visits[worker]=visit=new Visit{until=SocialTime+8f-12f*Mathf.Log(Mathf.Max(.00001f,1f-(float)socialRandom.NextDouble()))};
            else if(SocialTime>=visit.until){RegroupDecisions++;return true;}
            // Null when the worker was seated by the fallback ring in TryChoosePlace; options is
            // then null and the partner stays null.
            var group=groups.FirstOrDefault(g=>g.members.Contains(worker));
            // Re-pick on the timer, when there is no partner, or when the partner has left the
            // fire.
            if(SocialTime>=visit.nextLook||visit.partner==null||!visit.partner.IsAtGatheringPoint){
                var options=group?.members.Where(w=>w!=null&&w!=worker&&w.IsAtGatheringPoint).ToArray();
                // The property pattern matches only a non-null, non-empty array.
                visit.partner=options is{Length:>0}?options[socialRandom.Next(options.Length)]:null;
                visit.nextLook=SocialTime+Delay(3,9);
            }
            if(visit.partner!=null)worker.GetComponent<VillagerSpriteAnimator2D>()?.FaceSocialTowards(visit.partner.transform.position-worker.transform.position);
            return false;
        }
        public string Title => GameLocalization.Get("village.campfire");
        public string Details => GameLocalization.Get("village.campfire_details");

        /// <summary>
        /// Walks reachable cells ordered by distance to a point offset (4, 4) from the build-grid
        /// centre, with cell value as a deterministic tie-break. It skips occupied cells and any
        /// cell within 1 unit of a placement blocker. Nothing is created if the grids are missing
        /// or no cell passes.
        /// </summary>
        public static void Create(Transform parent) {
            if (Active != null) return;
            var grid = FindAnyObjectByType<SettlementBuildGrid2D>();
            var navigation = FindAnyObjectByType<DynamicNavigationGrid2D>();
            if (grid == null || navigation == null) return;
            var target = grid.WorldBounds.center + new Vector2(4f, 4f);
            foreach (var cell in WildCropSourceService2D.Reachable(navigation, grid.WorldBounds.center).OrderBy(c => (navigation.GetCellCenter(c) - target).sqrMagnitude).ThenBy(c => c)) {
                var candidate = navigation.GetCellCenter(cell);
                if (grid.TryGetOccupantAtWorld(candidate, out _)) continue;
                if (Physics2D.OverlapCircleAll(candidate, 1f).Any(c => c.GetComponentInParent<BuildPlacementBlocker2D>() != null)) continue;
                var point = new GameObject("Village Campfire");
                point.transform.SetParent(parent, false);
                point.transform.position = candidate;
                // AddComponent runs Awake at once, which sets Active.
                point.AddComponent<VillageGatheringPoint2D>();
                return;
            }
        }

        private void Awake() {
            Active = this;
            // Sorting by sprite name fixes the animation frame order.
            frames = ArtResources.LoadAll<Sprite>("VillageCampfire").OrderBy(s => s.name).ToArray();
            visual = gameObject.AddComponent<SpriteRenderer>();
            if (frames.Length > 0) visual.sprite = frames[0];
            gameObject.AddComponent<TopDownSpriteSorter>().Configure(visual, transform);
            transform.localScale=Vector3.one;
            var collider=gameObject.AddComponent<BoxCollider2D>();
            collider.offset=new Vector2(0f,.2f);
            // The obstacle makes villagers path around the fire, and the blocker stops buildings
            // and a later campfire search from using this spot.
            gameObject.AddComponent<NavigationObstacle2D>().Configure(FindAnyObjectByType<DynamicNavigationGrid2D>(),new Vector2(.8f,.35f));
            gameObject.AddComponent<BuildPlacementBlocker2D>();
        }
        private SettlementClock2D clock;
        private void Update() {
            // Scaled Time.time at 7 frames per second, so the flames freeze while the game is
            // paused.
            if (frames.Length > 0) visual.sprite = frames[(int)(Time.time * 7f) % frames.Length];
            // `is null` skips Unity's null overload, so the lookup repeats only while nothing has
            // been assigned; a clock destroyed later fails the next check and SocialTime stops.
            if(clock is null)clock=FindAnyObjectByType<SettlementClock2D>();
            if(clock!=null&&clock.TimePasses&&clock.InternalTimeScale>0f&&Time.timeScale>0f)SocialTime+=Mathf.Min(Time.unscaledDeltaTime,.1f);
        }
        private void OnDestroy() {
            if (Active == this) Active = null;
        }
        /// <summary>
        /// Clears the worker's old seat, prunes members no longer in evening leisure, then picks a
        /// random group with room. A new group is made when none has room, or with 1-in-5 odds
        /// while there are fewer than 8 groups.
        /// </summary>
        public bool TryChoosePlace(VillagerBrain2D worker, VillageWorkBoard2D board, DynamicNavigationGrid2D navigation, out Vector2 position) {
            position = default;
            Leave(worker);
            foreach(var stale in groups)stale.members.RemoveAll(w=>w==null||!w.isActiveAndEnabled||!w.IsEveningLeisure);
            groups.RemoveAll(g=>g.members.Count==0);
            var open=groups.Where(g=>g.members.Count<g.capacity).ToArray();
            var group=open.Length>0?open[socialRandom.Next(open.Length)]:null;
            if(group==null||(groups.Count<8&&socialRandom.Next(5)==0)){
                // Golden-angle spacing (about 137.5°) plus up to 0.35 rad of jitter spreads the
                // centres out. The radius grows by 3 for each full set of 8 groups. Example: 3
                // groups gives an angle of about 7.2 rad at radius 4.2, and 8 groups gives radius
                // 7.2.
                var angle=groups.Count*2.39996f+(float)socialRandom.NextDouble()*.35f;group=new SocialGroup{center=(Vector2)transform.position+new Vector2(Mathf.Cos(angle),Mathf.Sin(angle))*(4.2f+groups.Count/8*3),capacity=socialRandom.Next(2,6)};groups.Add(group);
            }
            // Tries 12 points at radius 1.35, spaced 2π/capacity apart and starting at the current
            // member count. Example: capacity 4 with 1 member tries 90°, 180°, 270° and so on. A
            // seat must lie within 2.5 of the centre, at least 1.8 from the fire, and win a board
            // reservation.
            for(var step=0;step<12;step++){
                var angle=(group.members.Count+step)*Mathf.PI*2f/group.capacity;
                var candidate=group.center+new Vector2(Mathf.Cos(angle),Mathf.Sin(angle))*1.35f;
                var walkable=navigation.FindNearestWalkableIndex(candidate,1);
                if(walkable<0)continue;
                var seat=navigation.GetCellCenter(walkable);
                if(Vector2.Distance(seat,group.center)>2.5f||Vector2.Distance(seat,transform.position)<1.8f)continue;
                if(!board.TryMoveWorkPoseReservation(worker,seat))continue;
                group.members.Add(worker);position=seat;return true;
            }
            // Removes a group created above that got no seat.
            if(group.members.Count==0)groups.Remove(group);
            // Fallback of 192 spots: 32 angles on 6 rings of radius 3, 4.5 … 10.5. Abs keeps the
            // id-based start in 0..31, spreading workers. Example: option 70 uses angle index 6 on
            // ring 2, radius 6.
            var start=Mathf.Abs(worker.GetEntityId().GetHashCode()%32);
            for(var radius=0;radius<192;radius++){
                var option=(start+radius)%192;
                var angle=option%32*Mathf.PI*2f/32;
                var candidate=(Vector2)transform.position+new Vector2(Mathf.Cos(angle),Mathf.Sin(angle))*(3f+option/32*1.5f);
                var walkable=navigation.FindNearestWalkableIndex(candidate,1);
                if(walkable<0)continue;
                candidate=navigation.GetCellCenter(walkable);
                if(Vector2.Distance(candidate,transform.position)<1.8f||!board.TryMoveWorkPoseReservation(worker,candidate))continue;
                position=candidate;return true;
            }
            return false;
        }
    }

    /// <summary>
    /// starts and ends are minutes of the day; choice is 0–99 and selects the activity in Tick;
    /// visit counts follow-up visits that day.
    /// </summary>
    [Serializable] public sealed class VillageLeisureVisitState { public string residentId; public int day; public int choice; public int visit; public float starts; public float ends; }
    public sealed class VillageLeisure2D : MonoBehaviour {
        public static VillageLeisure2D Active { get; private set; }
        private readonly Dictionary<VillagerBrain2D, WalkGroup> membership = new Dictionary<VillagerBrain2D, WalkGroup>();
        private readonly Dictionary<string,VillageLeisureVisitState> schedules=new Dictionary<string,VillageLeisureVisitState>();
        private readonly List<WalkGroup> groups = new List<WalkGroup>();
        private readonly List<Vector2> landmarks = new List<Vector2>();
        /// <summary>
        /// Reused buffer, because Leave cannot modify membership while it is being enumerated.
        /// </summary>
        private readonly List<VillagerBrain2D> staleMembers = new List<VillagerBrain2D>();
        private DynamicNavigationGrid2D grid;
        private SettlementClock2D clock;
        private float nextLandmarks;
        /// <summary>
        /// stop salts the hash for each landmark pick; identity is the creating resident's id;
        /// leaveAt and travelUntil are minutes of the day.
        /// </summary>
        private sealed class WalkGroup { public Vector2 origin, destination; public readonly List<VillagerBrain2D> members = new List<VillagerBrain2D>(); public int capacity, stop, day; public float leaveAt,travelUntil; public bool resting; public string identity; }
        private void Start() {
            Active=this;clock=FindAnyObjectByType<SettlementClock2D>();grid=FindAnyObjectByType<DynamicNavigationGrid2D>();
            // Restores saved schedules only for the current day and with finite times; this reads
            // clock, so a SettlementClock2D must exist at Start.
            foreach(var value in CampaignSession.Settlement.leisureVisits??new List<VillageLeisureVisitState>())if(value!=null&&!string.IsNullOrEmpty(value.residentId)&&value.day==clock.CurrentDay&&float.IsFinite(value.starts)&&float.IsFinite(value.ends))schedules[value.residentId]=value;
            RefreshLandmarks();
        }
        private void Update() {
            if(Time.unscaledTime>=nextLandmarks)RefreshLandmarks();
            staleMembers.Clear();
            foreach(var item in membership)if(item.Key==null||!item.Key.isActiveAndEnabled||!item.Key.IsEveningLeisure||item.Value.day!=clock.CurrentDay)staleMembers.Add(item.Key);
            foreach(var worker in staleMembers)Leave(worker);
            // Reverse order keeps RemoveAt valid; groups from earlier days are dropped along with
            // their membership entries.
            for(var i=groups.Count-1;i>=0;i--){
                var group=groups[i];
                group.members.RemoveAll(w=>w==null||!w.isActiveAndEnabled||!w.IsEveningLeisure);
                if(group.members.Count==0||group.day!=clock.CurrentDay){foreach(var member in group.members)membership.Remove(member);groups.RemoveAt(i);}
            }
        }
        private void RefreshLandmarks() {
            nextLandmarks=Time.unscaledTime+2f;landmarks.Clear();
            // Landmarks are the doors of operational housing, water and storehouse buildings, a
            // point 1.5 below each farm zone's bottom edge, and 5 below the campfire. They are
            // rebuilt every 2 s of unscaled time.
            foreach(var building in SettlementSceneIndex.Buildings)if(building.IsOperational&&building.Definition!=null&&(building.HousingCapacity>0||building.GetComponentInChildren<TopDownActionRPG.Farming.WaterSource2D>()!=null||building.GetComponentInChildren<VillageStorehouse2D>()!=null))landmarks.Add(VillageDailyRoutine.Door(building));
            foreach(var zone in FindObjectsByType<TopDownActionRPG.Farming.FarmZone2D>())landmarks.Add((Vector2)zone.WorldBounds.center+Vector2.down*(zone.WorldBounds.extents.y+1.5f));
            if(VillageGatheringPoint2D.Active!=null)landmarks.Add((Vector2)VillageGatheringPoint2D.Active.transform.position+Vector2.down*5f);
        }
        private VillageLeisureVisitState Schedule(VillagerBrain2D worker){
            var resident=worker.GetComponent<VillageResident2D>()?.ResidentId;if(string.IsNullOrEmpty(resident))return null;
            // A new day's schedule starts at minute 1080 + 0..35 and lasts 35 + 0..65 minutes.
            // Example: hash remainders 10 and 20 give starts 1090 and ends 1145.
            if(!schedules.TryGetValue(resident,out var value)||value.day!=clock.CurrentDay){value=new VillageLeisureVisitState{residentId=resident,day=clock.CurrentDay,choice=(int)(HouseholdLunch.Hash(resident,clock.CurrentDay,42)%100),starts=1080+HouseholdLunch.Hash(resident,clock.CurrentDay,53)%36u};value.ends=value.starts+35+HouseholdLunch.Hash(resident,clock.CurrentDay,19)%66u;schedules[resident]=value;}
            if(clock.MinuteOfDay>=value.ends){
                // After a visit ends, the worker leaves its group, gets a fresh choice salted by
                // the visit count, and starts again 2–10 minutes later for 25–75 minutes.
                Leave(worker);value.visit++;value.choice=(int)(HouseholdLunch.Hash(resident,clock.CurrentDay,42+value.visit*71)%100);
                value.starts=clock.MinuteOfDay+2f+HouseholdLunch.Hash(resident,clock.CurrentDay,value.visit)%9;value.ends=value.starts+25f+HouseholdLunch.Hash(resident,clock.CurrentDay,19+value.visit)%51;
            }
            return value;
        }
        public bool WantsEarlyRest(VillagerBrain2D worker){
            var resident=worker.GetComponent<VillageResident2D>()?.ResidentId;
            // For about a tenth of hash values per day, true from a minute between 1155 and 1200.
            return clock!=null&&HouseholdLunch.Hash(resident,clock.CurrentDay,7)%10==0&&clock.MinuteOfDay>=1155f+HouseholdLunch.Hash(resident,clock.CurrentDay,3)%46;
        }
        /// <summary>
        /// Returns false when the worker is not handled: before hour 18, during a siege, or with
        /// choice &lt; 35. Choice 65–89 waits at home with a nearby housemate; 90–99 walks alone;
        /// 35–64 joins or forms a walking group.
        /// </summary>
        public bool Tick(VillagerBrain2D worker,PlacedBuilding2D home) {
            if(clock==null||grid==null||home==null||clock.Hour<18||(CampaignSession.State.siege?.inProgress??false))return false;
            var visit=Schedule(worker);if(visit==null)return false;
            // Before the visit starts, the worker waits at its home point with no partner.
            if(clock.MinuteOfDay<visit.starts)return worker.TickLeisurePoint(HomePoint(worker,home),null);
            if(visit.choice<35){Leave(worker);return false;}
            if(visit.choice>=65&&visit.choice<90){
                Leave(worker);return worker.TickLeisurePoint(HomePoint(worker,home),FindNearbyPartner(worker,home));
            }
            if(!membership.TryGetValue(worker,out var group)){
                var family=VillageHouseholds.All.FirstOrDefault(h=>h.memberIds.Contains(visit.residentId));
                // Joinable groups are from today, have room, hold more than one member and start
                // within 15 units (225 = 15²) of home. Groups containing a household member come
                // first, then the nearest.
                group=visit.choice>=90?null:groups.Where(g=>g.day==clock.CurrentDay&&g.members.Count<g.capacity&&g.capacity>1&&(g.origin-(Vector2)home.transform.position).sqrMagnitude<225f).OrderBy(g=>family!=null&&g.members.Any(w=>family.memberIds.Contains(w.GetComponent<VillageResident2D>()?.ResidentId))?0:1).ThenBy(g=>(g.origin-(Vector2)home.transform.position).sqrMagnitude).FirstOrDefault();
                // Capacity is 1 for solo walkers, otherwise 2 or 3; ChooseNextStop sets the first
                // destination.
                if(group==null){group=new WalkGroup{origin=home.transform.position,day=clock.CurrentDay,identity=visit.residentId,capacity=(int)(visit.choice>=90?1u:2+HouseholdLunch.Hash(visit.residentId,clock.CurrentDay,21)%2)};groups.Add(group);ChooseNextStop(group);}
                group.members.Add(worker);membership[worker]=group;
            }
            var slot=group.members.IndexOf(worker);
            // Members stand 1 unit apart, centred on the destination and alternating 0.4 below and
            // above. Example: with 3 members, slots get x −1, 0, 1 and y −0.4, 0.4, −0.4.
            var seat=new Vector2((slot-(group.members.Count-1)*.5f)*1f,slot%2==0?-0.4f:0.4f);
            var walkable=grid.FindNearestWalkableIndex(group.destination+seat,2);
            var destination=walkable>=0?grid.GetCellCenter(walkable):group.destination;
            var partner=group.members.FirstOrDefault(w=>w!=worker&&w!=null&&w.IsAtLeisureStop);
            worker.TickLeisurePoint(destination,partner);
            // Only the first member advances the group: it rests once everyone arrives or the
            // 50-minute travel budget runs out, stays 8–23 minutes, then moves on.
            if(group.members[0]==worker){
                if(!group.resting&&(group.members.All(w=>w.IsAtLeisureStop)||clock.MinuteOfDay>=group.travelUntil)){group.resting=true;group.leaveAt=clock.MinuteOfDay+8+HouseholdLunch.Hash(group.identity,group.day,group.stop+61)%16;}
                if(group.resting&&clock.MinuteOfDay>=group.leaveAt)ChooseNextStop(group);
            }
            return true;
        }
        private Vector2 HomePoint(VillagerBrain2D worker,PlacedBuilding2D home){
            var hash=HouseholdLunch.Hash(worker.GetComponent<VillageResident2D>()?.ResidentId,clock.CurrentDay,33);
            // Offsets x from −1.8 to 1.8 in steps of 0.6 and y 1, 1.5 or 2 below the door, fixed
            // per resident and day.
            var candidate=VillageDailyRoutine.Door(home)+new Vector2(((float)(hash%7)-3)*.6f,-1-((hash>>8)%3)*.5f);
            var walkable=grid.FindNearestWalkableIndex(candidate,2);
            return walkable<0?candidate:grid.GetCellCenter(walkable);
        }
        private VillagerBrain2D FindNearbyPartner(VillagerBrain2D worker,PlacedBuilding2D home){
            var family=VillageHouseholds.All.FirstOrDefault(h=>h.homeBuildingInstanceId==home.InstanceId);
            if(family==null)return null;
            foreach(var relation in family.memberIds){
                var other=VillageLifeController2D.Active?.FindResident(relation);
                // sqrMagnitude < 12 means within about 3.46 units.
                if(other!=null&&other!=worker&&other.IsAtLeisureStop&&((Vector2)other.transform.position-(Vector2)worker.transform.position).sqrMagnitude<12f)return other;
            }
            return null;
        }
        private void ChooseNextStop(WalkGroup group){
            group.stop++;
            // Candidates lie within 30 units of the origin and more than 4 from the current stop;
            // with none, the group returns to its origin.
            var destinations=landmarks.Where(p=>(p-group.origin).sqrMagnitude<900&&(p-group.destination).sqrMagnitude>16).ToArray();
            var target=destinations.Length>0?destinations[HouseholdLunch.Hash(group.identity,group.day,group.stop)%destinations.Length]:group.origin;
            var walkable=grid.FindNearestWalkableIndex(target,3);group.destination=walkable>=0?grid.GetCellCenter(walkable):target;group.resting=false;group.travelUntil=clock.MinuteOfDay+50;
        }
        public void Leave(VillagerBrain2D worker){
            // `is null` guards the dictionary key without Unity's overload, so destroyed villagers
            // are still removed.
            if(worker is null||!membership.Remove(worker,out var group))return;
            group.members.Remove(worker);
            if(group.members.Count==0)groups.Remove(group);
        }
        /// <summary>
        /// Saves today's schedules in ordinal resident-id order and returns the same list that was
        /// stored.
        /// </summary>
        public List<VillageLeisureVisitState> Synchronize(){return CampaignSession.Settlement.leisureVisits=schedules.Values.Where(v=>v.day==clock.CurrentDay).OrderBy(v=>v.residentId,StringComparer.Ordinal).ToList();}
        private void OnDestroy() {
            if (Active == this) Active = null;
        }
        public int WalkingGroupCount => groups.Count; public int WalkingResidentCount => membership.Count;
    }
}
