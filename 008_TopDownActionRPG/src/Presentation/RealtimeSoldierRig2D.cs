using TopDownActionRPG.Campaign;
using TopDownActionRPG.Combat;
using TopDownActionRPG.Food;
using TopDownActionRPG.Prototypes.RigMotionLab;
using TopDownActionRPG.Settlement;
using TopDownActionRPG.WorldMap;
using UnityEngine;
using static TopDownActionRPG.Campaign.CampaignEquipmentService;

namespace TopDownActionRPG.Presentation
{
    /// <summary>
    /// Order 200 puts this LateUpdate after lower-ordered scripts, so it reads the position and
    /// state they set in the same frame.
    /// </summary>
    [DefaultExecutionOrder(200)]
    [DisallowMultipleComponent]
    public sealed class RealtimeSoldierRig2D : MonoBehaviour
    {
        RealtimeRigVisuals config; RigLabSprites art; CampaignUnitState unit;
        SpriteRenderer proxy; UnitMotor2D motor; UnitFacing2D facing;
        CombatSpriteAnimator2D legacy; TopDownSpriteSorter sorter; Vector2 lastPosition;
        bool initialized; RigidMeleeUnit2D combat; MilitiaDepotStep shownStep; TurnEquipmentVisuals weaponArt;

        public RigLabActor Actor { get; private set; }
        /// <summary>
        /// Refreshes first so the portrait matches current equipment. Returns null until a
        /// Configure call gets past its null checks, because art is still null.
        /// </summary>
        public Sprite Portrait { get { RefreshAppearance(); return art?.Portrait(Actor.Variant, Actor.HairVariant); } }

        /// <summary>
        /// May be called again. The one-time setup runs only once, but the unit, the legacy
        /// animator, the speed and the pose are re-applied on every call.
        /// </summary>
        public bool Configure(CampaignUnitState state)
        {
            unit = state;
            if (!initialized)
            {
                config = ArtResources.Load<RealtimeRigVisuals>("Characters/RealtimeRigVisuals");
                // Returns before initialized is set, so a failed call retries the load next time.
                combat = GetComponent<RigidMeleeUnit2D>(); if (config == null || state == null) return false;
                art = config.AcquireSprites(false);
                proxy = GetComponent<SpriteRenderer>(); motor = GetComponent<UnitMotor2D>(); facing = GetComponent<UnitFacing2D>();
                sorter = GetComponent<TopDownSpriteSorter>(); legacy = GetComponent<CombatSpriteAnimator2D>();
                Actor = new RigLabActor(art, transform, "Resident equipment layers", transform.position);
                Actor.Root.localPosition = Vector3.zero; Actor.Root.localScale = Vector3.one * config.worldScale;
                // With no build grid one cell counts as 1. For example, cell 1 and worldScale 0.5
                // give 2 rig units per travel cycle.
                float cell = FindAnyObjectByType<SettlementBuildGrid2D>()?.CellSize ?? 1f;
                Actor.TravelCycleDistance = cell / config.worldScale;
                // Seeded from the resident id, falling back to the unit id, so the same resident
                // keeps the same personality.
                Actor.SetPersonality(RealtimeRigVisuals.IdentityHash(string.IsNullOrEmpty(state.residentId) ? state.unitId : state.residentId));
                lastPosition = transform.position; initialized = true;
            }
            if (legacy != null) legacy.enabled = false;
            motor?.SetLocomotionSpeedMultiplier(config.walkingSpeedMultiplier);
            RefreshAppearance();
            Present(0f); return true;
        }

        void RefreshAppearance()
        {
            if (!initialized) return;
            (int outfit, int hair) = SoldierAppearance.Resolve(config, unit);
            Actor.SetAppearance(outfit, hair);
        }

        void LateUpdate() { if (!initialized) return; RefreshAppearance(); Present(Time.deltaTime); }

        void Present(float dt)
        {
            Vector2 position = transform.position;
            // The step is measured in rig units, not world units.
            Vector2 step = (position - lastPosition) / config.worldScale; lastPosition = position;
            // More than 2 rig units in one frame is treated as a jump and gives no stride. With
            // worldScale 0.5, a 1.5 world-unit move gives a step of 3 and sqrMagnitude 9, so it is
            // dropped.
            if (step.sqrMagnitude > 4f) step = Vector2.zero;
            // Alpha is forced to 1 because the proxy's own alpha is zeroed below every frame.
            Color tint = proxy != null ? proxy.color : Color.white; tint.a = 1f;
            MilitiaDepotState depot = unit.depot;
            // Depot steps not listed, such as Weapons and ReturnWeapons, play DrawEquipment.
            RigActivity fade = depot?.Active == true && !depot.Walking ? depot.step switch
            {
                MilitiaDepotStep.Helmet => RigActivity.EquipHelmet, MilitiaDepotStep.Armor => RigActivity.EquipArmor,
                MilitiaDepotStep.RemoveHelmet => RigActivity.RemoveHelmet, MilitiaDepotStep.RemoveArmor => RigActivity.RemoveArmor,
                MilitiaDepotStep.ReturnArmor => RigActivity.PutDown, _ => RigActivity.DrawEquipment
            } : RigActivity.None;
            // Having no proxy counts as visible.
            bool showProxy = proxy == null || proxy.enabled && !proxy.forceRenderingOff;
            bool armed = !string.IsNullOrEmpty(unit.equipment?.GetItemId(CampaignEquipmentSlot.MainHand)) && MilitiaDepotService.IsWorn(unit, CampaignEquipmentSlot.MainHand);
            bool shield = HasShield(unit) && MilitiaDepotService.IsWorn(unit, CampaignEquipmentSlot.OffHand);
            bool spearEquipped = HasRequiredEquipment(unit, "equipment_spear_basic");
            bool carryingArmor = depot != null && (depot.step == MilitiaDepotStep.ReturnArmor || depot.step == MilitiaDepotStep.RemoveArmor && depot.contact);
            // Combat drives the soldier directly instead of replaying depot/rest motions.
            if (combat != null)
            {
                int order = sorter?.CurrentSortingOrder ?? 100;
                // When the turn presenter takes the unit, it owns the pose, so only the cargo and
                // the proxy are hidden here.
                if (SettlementMeleeController2D.Active?.Turns?.Present(combat, Actor, config, order,
                    proxy != null ? proxy.sortingLayerName : "Default") == true)
                {
                    Actor.SetCargoVisible(false);
                    if (proxy != null) { var proxyColor = proxy.color; proxyColor.a = 0f; proxy.color = proxyColor; }
                    return;
                }
                // In the middle of a swing (phase 0.34 to 0.66) the attacker draws one order above
                // its target. When deflected, it draws one order below the deflector.
                if (combat.IsAttacking && combat.AttackPhase >= 0.34f && combat.AttackPhase <= 0.66f && combat.Target != null && !combat.IsDeflected)
                    order = Mathf.Max(order, (combat.Target.GetComponent<TopDownSpriteSorter>()?.CurrentSortingOrder ?? order) + 1);
                if (combat.IsDeflected && combat.DeflectedBy != null)
                    order = Mathf.Min(order, (combat.DeflectedBy.GetComponent<TopDownSpriteSorter>()?.CurrentSortingOrder ?? order) - 1);
                // Takes the step and speed in world units, while PresentExternal takes rig units.
                // The hurt flash fades over 0.16: with 0.08 left it is 0.5.
                Actor.PresentCombat(dt, step * config.worldScale, Mathf.Max(0.1f, motor?.Velocity.magnitude ?? 1f), combat.Facing, order,
                    combat.CurrentCombatPose(), IssuedWeapon(combat.Style == RigidWeaponStyle.Spear), combat.Style == RigidWeaponStyle.SwordShield && combat.ShieldEquipped ? config.issuedShield : null,
                    combat.IsAttacking, Mathf.Clamp01((combat.HurtUntil - Time.time) / 0.16f), combat.Health.IsDead ? 1 : 0, -1f,
                    combat.AttackDirection, combat.Style, combat.Style == RigidWeaponStyle.SwordShield ? (Vector2?)combat.ShieldCenter : null,
                    proxy != null ? proxy.sortingLayerName : "Default");
                // A raider shows the food it carries, taken from its own cargo.
                BanditRaiderState raider = combat.Team != 1 ? null
                    : CampaignSession.State.worldMap.banditCamp?.raid?.raiders?.Find(r => r.participantId == unit.unitId);
                // Shows only the first lot that still has quantity and has not expired.
                FoodLot carriedFood = raider?.cargo?.Find(c => c.quantity > 0 && !FoodStorage.Expired(c.expiresOnDay));
                bool showCargo = carriedFood != null && !combat.Health.IsDead && !combat.IsAttacking && !combat.IsBlocking;
                if (showCargo) Actor.SetCargoSprite(CampaignSession.FindItemDefinition(carriedFood.itemId)?.Icon);
                Actor.SetCargoVisible(showCargo);
                Actor.SetAppearanceTint(tint);
                // The proxy stays for colour and sorting but is kept invisible behind the rig.
                if (proxy != null) { Color proxyColor = proxy.color; proxyColor.a = 0f; proxy.color = proxyColor; }
                return;
            }
            // The armed pose is used only when the unit is visible, armed, and either idle at the
            // depot or touching the stock on the Weapons step. Depot progress is elapsed / 1.15,
            // so an elapsed of 0.575 gives 0.5.
            if (!showProxy || !armed || fade != RigActivity.None && (depot == null || depot.step != MilitiaDepotStep.Weapons || !depot.contact))
                Actor.PresentExternal(dt, step, Mathf.Max(0.1f, motor?.Velocity.magnitude ?? 1f) / config.worldScale,
                    carryingArmor, false, false, 0f, -1, facing?.FacingRight ?? true ? 1 : -1,
                    sorter != null ? sorter.CurrentSortingOrder : proxy != null ? proxy.sortingOrder : 100, proxy != null ? proxy.sortingLayerName : "Default",
                    showProxy, fade, depot != null ? depot.elapsed / 1.15f : 0f);
            else
            {
                MilitiaTrainingState training = unit.training;
                // A spear takes priority over a shield for the pose style.
                bool training2h = spearEquipped;
                bool swing = training != null && training.active && training.atStation && !training.returning;
                // The cycle runs over 1.6 phase units: below 1 is a swing, 1 to 1.6 is a pause. At
                // sessionMinute 3 the phase is 0.6 (swing); at 6 it is 1.2 (pause).
                float swingPhase = swing ? Mathf.Repeat(unit.training.sessionMinute / 5f, 1.6f) : 0f;
                Actor.PresentCombat(dt, step * config.worldScale, Mathf.Max(0.1f, motor?.Velocity.magnitude ?? 1f),
                    facing?.FacingRight ?? true ? 1 : -1, sorter?.CurrentSortingOrder ?? 100,
                    RigidMeleeMotion.Sample(training2h ? RigidWeaponStyle.Spear : shield ? RigidWeaponStyle.SwordShield : RigidWeaponStyle.TwoHandSword,
                        swingPhase, swing && swingPhase < 1f),
                    IssuedWeapon(spearEquipped), shield ? config.issuedShield : null, false, 0f, 0f, -1f, default,
                    training2h ? RigidWeaponStyle.Spear : shield ? RigidWeaponStyle.SwordShield : RigidWeaponStyle.TwoHandSword, default,
                    proxy != null ? proxy.sortingLayerName : "Default");
            }
            // Only the sprite assignment is conditional. Cargo visibility is updated on every
            // frame.
            if (carryingArmor) Actor.SetCargoSprite(CampaignSession.FindItemDefinition(CarriedArmor())?.Icon); Actor.SetCargoVisible(carryingArmor);
            // A hand-off plays once per step change. The 0.2 limit keeps a step that was first
            // seen late from replaying it.
            if (depot != null && shownStep != depot.step)
            {
                shownStep = depot.step;
                // Only a freshly started step that is not walking plays the hand-off.
                if (depot.elapsed < 0.2f && !depot.Walking) PlayDepotTransfer(depot);
            }
            Actor.SetAppearanceTint(tint);
            if (proxy != null) { Color proxyColor = proxy.color; proxyColor.a = 0f; proxy.color = proxyColor; }
        }

        /// <summary>
        /// Plays nothing if the item has no icon. Return steps move the item from the cargo anchor
        /// to the stock, and removals move it from the worn bone to the cargo anchor.
        /// </summary>
        void PlayDepotTransfer(MilitiaDepotState depot)
        {
            bool accepting = depot.step == MilitiaDepotStep.ReturnWeapons || depot.step == MilitiaDepotStep.ReturnArmor;
            string itemId = depot.step == MilitiaDepotStep.Armor || depot.step is MilitiaDepotStep.RemoveArmor or MilitiaDepotStep.ReturnArmor
                ? CarriedArmor() : unit.equipment?.GetItemId(CampaignEquipmentSlot.MainHand);
            Sprite icon = CampaignSession.FindItemDefinition(itemId)?.Icon; if (icon == null) return;
            Vector2 stock = new(depot.depotX, depot.depotY + 0.35f);
            if (depot.step == MilitiaDepotStep.Weapons || depot.step == MilitiaDepotStep.ReturnWeapons)
            {
                // The shield moves between the free hand and the depot stock.
                Sprite shield = CampaignSession.FindItemDefinition(unit.equipment?.GetItemId(CampaignEquipmentSlot.OffHand))?.Icon;
                // Return steps take the shield from the free hand to the stock. Otherwise it flies
                // to the free hand and is attached there.
                if (shield != null)
                    VillageItemTransferVisual2D.Play(shield, accepting ? (Vector2)Actor.FreeHand.position : stock,
                        accepting ? stock : (Vector2)Actor.FreeHand.position, accepting ? null : Actor.FreeHand,
                        0.7f, false, -1f, -1f, 0f, transform, false);
            }
            bool armorOut = depot.step is MilitiaDepotStep.RemoveHelmet or MilitiaDepotStep.RemoveArmor;
            var wear = depot.step is MilitiaDepotStep.Helmet or MilitiaDepotStep.RemoveHelmet ? Actor.Head
                : depot.step == MilitiaDepotStep.Weapons ? Actor.Grip : Actor.Body;
            if (accepting) VillageItemTransferVisual2D.Play(icon, Actor.CargoAnchor.position, stock, null, 0.7f, false, -1f, -1f, 0f, transform, false);
            else if (armorOut) VillageItemTransferVisual2D.Play(icon, wear.position, Actor.CargoAnchor.position, Actor.CargoAnchor, 0.40249997f, false, -1f, -1f, 0.74749994f, transform, false);
            else
            {
                VillageItemTransferVisual2D.Play(icon, stock, Actor.CargoAnchor.position, Actor.CargoAnchor, 0.35f, false, -1f, -1f, 0f, transform, false);
                // This leg's 0.35 delay equals the first leg's duration, so it starts as the first
                // leg ends.
                VillageItemTransferVisual2D.Play(icon, Actor.CargoAnchor.position, wear.position, wear, 0.4f, false, -1f, -1f, 0.35f, transform, false);
            }
        }

        Sprite IssuedWeapon(bool spear)
        {
            string road = WeaponArtKey(unit.equipment?.GetItemId(CampaignEquipmentSlot.MainHand));
            // A failed load leaves the field null, so the load is tried again on the next call.
            weaponArt ??= ArtResources.Load<TurnEquipmentVisuals>("Characters/TurnEquipmentVisuals");
            // Falls back to the configured weapon: index 1 for a spear, 0 otherwise.
            return (road != null ? weaponArt?.Get(road) : null) ?? config.Weapon(spear ? 1 : 0);
        }

        string CarriedArmor() => unit.equipment?.GetItemId(CampaignEquipmentSlot.Armor);
        void OnEnable() { if (Actor != null) Actor.Root.gameObject.SetActive(true); }
        void OnDisable() { if (Actor != null) Actor.Root.gameObject.SetActive(false); }
        /// <summary>
        /// Releases the sprites only if they were acquired.
        /// </summary>
        void OnDestroy() { if (initialized) config.ReleaseSprites(false); }
    }
}
