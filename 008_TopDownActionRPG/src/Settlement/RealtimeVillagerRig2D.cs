/*
 * Builds a RigLabActor skeleton for a villager and, every LateUpdate, drives it from the
 * villager's real displacement, cargo, work, meal, leisure and gesture state. Initialize must run
 * first. It loads the shared RealtimeRigVisuals config, gathers the sibling brain, motor, sorter
 * and proxy SpriteRenderer, builds the actor and makes the proxy invisible by zeroing its alpha.
 * The proxy's sorting and enabled flags still decide how and whether the rig draws.
 * RefreshAppearance runs each frame and on Portrait reads: it rebuilds the actor when child status
 * flips and reapplies personality, outfit and hair. Each actor build acquires a shared sprite set
 * that a rebuild or OnDestroy releases.
 */
using TopDownActionRPG.Prototypes.RigMotionLab;
using TopDownActionRPG.Presentation;
using UnityEngine;
using VillagerLaborRole = TopDownActionRPG.Settlement.VillageLaborRole;

namespace TopDownActionRPG.Settlement
{
    /// <summary>
    /// Drives a skeletal rig for a settlement villager from its authoritative
    /// movement and labour state.
    /// </summary>
    [DefaultExecutionOrder(200)]
    public sealed class RealtimeVillagerRig2D : MonoBehaviour
    {
        /// <summary>
        /// Comes from config.AcquireSprites and is matched by a ReleaseSprites call when the actor
        /// is rebuilt or this component is destroyed.
        /// </summary>
        private RigLabSprites sharedArt;
        private RigLabActor actor;
        private VillagerSpriteAnimator2D animator;
        private VillagerBrain2D brain;
        private TopDownActionRPG.Combat.UnitMotor2D motor;
        private VillageWorkforceManager2D workforce;
        private RealtimeRigVisuals config;
        private SpriteRenderer proxy;
        private TopDownSpriteSorter sorter;
        /// <summary>
        /// World position at the previous LateUpdate, used to measure how far the villager really
        /// moved this frame.
        /// </summary>
        private Vector2 lastPosition;
        /// <summary>
        /// ID that personality and natural hair were last derived from; RebuildActor sets it to
        /// null to force them onto the new actor.
        /// </summary>
        private string identity;
        private int naturalHair;
        /// <summary>
        /// config.worldScale; world displacement and speed are divided by it to get rig units, and
        /// it sets the rig root scale.
        /// </summary>
        private float scale;
        private bool initialized;
        private bool usesChildArt;
        private Sprite visitorCargo;
        /// <summary>
        /// -1 means no override; any value of 0 or more replaces the role-based adult outfit.
        /// </summary>
        private int visitorOutfit = -1;
        private VillagerActionPresentation2D gesture;
        public bool UsesChildArt => usesChildArt;

        /// <summary>
        /// Takes effect on the next RefreshAppearance; the cargo sprite is shown only when there is
        /// no brain.
        /// </summary>
        public void SetVisitorAppearance(int outfit, Sprite cargo)
        {
            visitorOutfit = outfit;
            visitorCargo = cargo;
        }

        public RigLabActor Actor => actor;
        public int NaturalHair => naturalHair;
        /// <summary>
        /// Null before Initialize; appearance is refreshed first so the portrait matches the
        /// current variant and hair.
        /// </summary>
        public Sprite Portrait
        {
            get
            {
                if (!initialized) return null;
                RefreshAppearance();
                return sharedArt.Portrait(actor.Variant, actor.HairVariant);
            }
        }

        /// <summary>
        /// Null or unlisted roles get outfit 0; Shepherd and Cook share outfit 1.
        /// </summary>
        public static int OutfitFor(VillagerLaborRole? role)
        {
            return role switch
            {
                VillagerLaborRole.Shepherd or VillagerLaborRole.Cook => 1,
                VillagerLaborRole.Lumberjack => 2,
                VillagerLaborRole.Miner => 3,
                VillagerLaborRole.Blacksmith => 4,
                VillagerLaborRole.Tailor => 5,
                VillagerLaborRole.Carpenter => 6,
                _ => 0
            };
        }

        /// <summary>
        /// Returns false without caching anything if the config asset fails to load; initialized
        /// then stays false, so LateUpdate and Portrait do nothing.
        /// </summary>
        public bool Initialize(VillagerSpriteAnimator2D source)
        {
            config = ArtResources.Load<RealtimeRigVisuals>("Characters/RealtimeRigVisuals");
            if (config == null) return false;
            animator = source;
            brain = GetComponent<VillagerBrain2D>();
            proxy = GetComponent<SpriteRenderer>();
            motor = GetComponent<TopDownActionRPG.Combat.UnitMotor2D>();
            workforce = FindAnyObjectByType<VillageWorkforceManager2D>();
            sorter = GetComponent<TopDownSpriteSorter>();
            scale = config.worldScale;
            // The child rig needs a brain, child status and child art in the config, the same test
            // RefreshAppearance repeats each frame.
            RebuildActor(brain != null && VillagePopulation.IsChild(brain) && config.HasChildArt);
            motor?.SetLocomotionSpeedMultiplier(config.walkingSpeedMultiplier);
            if (brain != null) gesture = VillagerActionPresentation2D.For(brain);
            actor.Root.localPosition = animator.FootOffsetFromRoot;
            lastPosition = transform.position;
            initialized = true;
            RefreshAppearance();
            // Zeroing alpha hides the proxy but keeps it enabled, because LateUpdate reads
            // proxy.enabled as the rig's visibility.
            var color = proxy.color;
            color.a = 0f;
            proxy.color = color;
            return true;
        }

        private void RefreshAppearance()
        {
            bool wantsChild = brain != null && VillagePopulation.IsChild(brain) && config.HasChildArt;
            // Rebuilds only on a change, for example when a child villager stops counting as a
            // child.
            if (wantsChild != usesChildArt) RebuildActor(wantsChild);
            // Falls back to the GameObject name when there is no resident component or its ID is
            // null.
            string wantedIdentity = GetComponent<VillageResident2D>()?.ResidentId
                ?? name;
            // Personality and natural hair depend only on identity, so they are recomputed only
            // when it changes.
            if (identity != wantedIdentity)
            {
                identity = wantedIdentity;
                uint hash = RealtimeRigVisuals.IdentityHash(wantedIdentity);
                naturalHair = config.NaturalHairFor(wantedIdentity);
                actor.SetPersonality(hash);
            }
            // Child looks come purely from the identity hash. For example, hash 10 with 3 clothing
            // and 4 hair entries gives clothing 1 and hair 2. Role and visitor outfit are ignored.
            if (usesChildArt)
            {
                uint hash = RealtimeRigVisuals.IdentityHash(wantedIdentity);
                actor.SetAppearance(
                    (int)(hash % (uint)config.childClothing.Length),
                    (int)(hash % (uint)config.childHair.Length));
                return;
            }
            // A role counts only when brain and workforce exist, the villager is not domestic and
            // has an assigned role; otherwise null, which gives outfit 0.
            VillagerLaborRole? role = brain != null && workforce != null && !workforce.IsDomestic(brain)
                && workforce.TryGetAssignedRole(brain, out VillagerLaborRole assignedRole)
                    ? assignedRole : null;
            int outfit = visitorOutfit >= 0 ? visitorOutfit : OutfitFor(role);
            // Farmers show the configured farmer hat in the hair slot when it is 0 or more;
            // everyone else shows their natural hair.
            int hat = role == VillagerLaborRole.Farmer && config.farmerHatIndex >= 0
                ? config.farmerHatIndex : naturalHair;
            var appearance = config.ResolveAppearance(outfit, hat, false, false);
            actor.SetAppearance(appearance.Item1, appearance.Item2);
        }

        /// <summary>
        /// Releases the old sprite set before usesChildArt is overwritten, so the release uses the
        /// flag the set was acquired with.
        /// </summary>
        private void RebuildActor(bool child)
        {
            if (actor != null)
            {
                // Deactivating first hides the old rig at once, since Destroy only takes effect
                // later in the frame.
                actor.Root.gameObject.SetActive(false);
                Destroy(actor.Root.gameObject);
                config.ReleaseSprites(usesChildArt);
            }
            usesChildArt = child;
            sharedArt = config.AcquireSprites(child);
            actor = new RigLabActor(sharedArt, transform,
                "Alternating hop and work presentation", transform.position);
            // One build-grid cell per travel cycle, in rig units. For example, cell 1 and scale
            // 0.5 give 2. Uses 1 when no grid exists.
            float gridStride = FindAnyObjectByType<SettlementBuildGrid2D>()?.CellSize ?? 1f;
            float travelCycle = gridStride / scale;
            actor.TravelCycleDistance = travelCycle;
            if (child) RigChildProfile.Apply(actor, travelCycle);
            else
            {
                // Bow sprites are set only on adult rigs, and only if the hunting tool asset
                // loads.
                HuntingToolVisuals tools = ArtResources.Load<HuntingToolVisuals>("Characters/HuntingTools");
                if (tools != null) actor.SetBowSprites(tools.bow, tools.drawnBow, tools.arrow, tools.bowNock, tools.drawnBowNock);
            }
            // For children the scale is divided by 0.72, the same factor as
            // VillageResident2D.ChildFootprintScale. Scale 1 gives a child root of about 1.39.
            actor.Root.localScale = Vector3.one * (scale / (child ? 0.72f : 1f));
            actor.Root.localPosition = animator.FootOffsetFromRoot;
            identity = null;
        }

        /// <summary>
        /// Runs in LateUpdate, so position changes made during Update this frame are already in
        /// transform.position.
        /// </summary>
        private void LateUpdate()
        {
            if (!initialized) return;
            RefreshAppearance();
            Vector2 current = transform.position;
            Vector2 worldDelta = (current - lastPosition) / scale;
            lastPosition = current;
            // More than 2 rig units in one frame is treated as a teleport and dropped, so the rig
            // does not animate the jump.
            if (worldDelta.sqrMagnitude > 4f) worldDelta = Vector2.zero;
            actor.Root.localPosition = animator.FootOffsetFromRoot;
            bool carrying = brain != null ? brain.HasVisualCargo : animator.IsCarrying;
            // Slows children's locomotion to about 77% of the adult rate.
            float childSpeedMultiplier = usesChildArt ? 0.7692308f : 1f;
            // For example, walk 0.8 and carry 0.75 for a child give 0.8 × 0.75 × 0.769 ≈ 0.46.
            float speed = config.walkingSpeedMultiplier * (carrying ? config.carryingSpeedMultiplier : 1f)
                * childSpeedMultiplier;
            motor?.SetLocomotionSpeedMultiplier(speed);
            bool travelling = brain != null && (brain.State == VillagerActivityState.Travelling ||
                brain.State == VillagerActivityState.AmbientTravelling);
            // Any displacement above 0.001 rig units counts as real movement, which suppresses
            // work poses and gestures.
            bool authoritativeMovement = worldDelta.sqrMagnitude > 0.000001f;
            bool working = animator.VisualWorking && !travelling && !authoritativeMovement;
            // Work at a hunting ground whose target is still alive is not shown as a work pose.
            bool presentsWork = working && !(brain?.CurrentWorkProvider is HuntingGround2D h && h.IsAlive);
            // Priority order: work pose, eating, carrying, relaxing at a gathering point or
            // leisure stop, then none.
            RigActivity activity = presentsWork ? ActivityFor(animator.VisualWorkType)
                : brain?.IsEatingLunch == true ? RigActivity.Eat
                : carrying ? RigActivity.Carry
                : brain?.IsAtGatheringPoint == true || brain?.IsAtLeisureStop == true
                    ? RigActivity.Relax : RigActivity.None;
            // The meal phase loops over time, slower for children, and is offset by natural hair
            // so villagers do not chew in sync. For example, hair 2 at 1 second for an adult gives
            // 0.75 + 0.34 = 1.09, wrapped to 0.09.
            float repeatingMealPhase = brain?.IsEatingLunch == true
                ? Mathf.Repeat(Time.time * (usesChildArt ? 0.45f : 0.75f)
                    + naturalHair * 0.17f, 1f)
                : animator.VisualWorkPhase;
            // An animal work provider overrides the activity by its interaction kind; unknown
            // kinds fall back to TendLivestock.
            if (presentsWork
                && brain?.CurrentWorkProvider is IAnimalWorkPresentation animalWork)
            {
                activity = animalWork.InteractionKind switch
                {
                    "shear" => RigActivity.Shear,
                    "milk" => RigActivity.Milk,
                    "eggs" => RigActivity.CollectEggs,
                    "pig_feed" => RigActivity.FeedAnimal,
                    "feed_pickup" => RigActivity.PickUp,
                    "slaughter" => RigActivity.ButcherAnimal,
                    _ => RigActivity.TendLivestock
                };
            }
            // Contact point sits a quarter unit above the animal's interaction position; null
            // clears it whenever no animal work is shown.
            actor.SetAnimalContact(presentsWork
                && brain?.CurrentWorkProvider is IAnimalWorkPresentation animal
                    ? animal.InteractionPosition + Vector2.up * 0.25f : (Vector2?)null);
            float workPhase = repeatingMealPhase;
            // A busy gesture overrides activity and phase only while the villager stands still and
            // is not travelling.
            if (gesture != null && gesture.IsBusy && !authoritativeMovement && !travelling)
            {
                activity = gesture.Activity;
                workPhase = gesture.Phase;
            }
            actor.SetBowDirection(gesture != null ? gesture.AimDirection : Vector2.zero);
            // Facing follows the gesture aim when its horizontal part exceeds 0.05; otherwise it
            // follows the animator.
            float facing = gesture != null && Mathf.Abs(gesture.AimDirection.x) > 0.05f
                ? Mathf.Sign(gesture.AimDirection.x)
                : (animator.VisualFacingRight ? 1f : -1f);
            // Base speed falls back to 2.65 without a definition and is converted to rig units.
            // Disabling the proxy renderer or the animator hides the rig.
            actor.PresentExternal(Time.deltaTime, worldDelta,
                (brain?.Definition?.MovementSpeed ?? 2.65f) * speed / scale, carrying, false, presentsWork,
                animator.VisualWorkPhase,
                ToolFor(animator.VisualWorkType, presentsWork), facing,
                sorter != null ? sorter.CurrentSortingOrder : proxy.sortingOrder,
                proxy.sortingLayerName,
                proxy.enabled && !proxy.forceRenderingOff && animator.enabled,
                activity, workPhase);
            // Villagers with no brain, such as visitors, show the cargo given to
            // SetVisitorAppearance.
            actor.SetCargoSprite(brain != null ? brain.VisualCargoSprite : visitorCargo);
            actor.SetCargoVisible(gesture == null || !gesture.HideCargo);
        }

        /// <summary>
        /// Unlisted work types map to RigActivity.None.
        /// </summary>
        public static RigActivity ActivityFor(VillageWorkType type)
        {
            return type switch
            {
                VillageWorkType.TillSoil => RigActivity.Till,
                VillageWorkType.Plant => RigActivity.Sow,
                VillageWorkType.Water => RigActivity.Water,
                VillageWorkType.Harvest => RigActivity.Harvest,
                VillageWorkType.ChopWood => RigActivity.Chop,
                VillageWorkType.PlantTree => RigActivity.PlantTree,
                VillageWorkType.MineStone => RigActivity.Mine,
                VillageWorkType.SmeltMetal => RigActivity.Smelt,
                VillageWorkType.ForgeEquipment => RigActivity.Forge,
                VillageWorkType.Build => RigActivity.Build,
                VillageWorkType.Haul => RigActivity.Haul,
                VillageWorkType.Research => RigActivity.Research,
                VillageWorkType.Cook => RigActivity.Cook,
                VillageWorkType.SawWood => RigActivity.Saw,
                VillageWorkType.BurnCharcoal => RigActivity.BurnCharcoal,
                VillageWorkType.TendLivestock => RigActivity.TendLivestock,
                VillageWorkType.MakeClothing => RigActivity.Sew,
                VillageWorkType.CollectSeeds => RigActivity.Gather,
                VillageWorkType.MakeFurniture => RigActivity.MakeFurniture,
                _ => RigActivity.None
            };
        }

        /// <summary>
        /// -1 means no tool. Only these four work types hold one, and only while working.
        /// </summary>
        public static int ToolFor(VillageWorkType type, bool working)
        {
            if (!working) return -1;
            return type switch
            {
                VillageWorkType.ChopWood => 0,
                VillageWorkType.TillSoil => 1,
                VillageWorkType.Water => 2,
                VillageWorkType.MineStone => 3,
                _ => -1
            };
        }

        /// <summary>
        /// Restores the motor's normal speed and releases the current sprite set, balancing the
        /// last AcquireSprites.
        /// </summary>
        private void OnDestroy()
        {
            if (!initialized) return;
            motor?.SetLocomotionSpeedMultiplier(1f);
            config.ReleaseSprites(usesChildArt);
        }
    }
}
