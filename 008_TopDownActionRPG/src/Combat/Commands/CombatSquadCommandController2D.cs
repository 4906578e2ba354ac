/*
 * Turns mouse and keyboard input into orders for player squads in a 2D fight. Each frame, Update
 * refreshes the selected squad from the unit registry, advances or clears the current order, and
 * animates the markers. It then reads number-key hotkeys, Escape, and left or right clicks, which
 * it maps to world space. A left click picks a squad. A right click sends the selected members to
 * a formation around a point, or to a staging spot in front of an enemy; the director is told
 * about the attack area. Selection brackets, a move diamond and a fading attack bracket are
 * LineRenderer objects built at runtime that share one material. Registry events keep squad
 * membership and the markers in step as units appear or are removed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TopDownActionRPG.GameSave;
using TopDownActionRPG.Localization;
using TopDownActionRPG.Presentation;
using UnityEngine;
using UnityEngine.InputSystem;

namespace TopDownActionRPG.Combat.Commands
{
    /// <summary>
    /// Multi-select squad orders using reusable pointer, camera and navigation services.
    /// </summary>
    [DefaultExecutionOrder(-40)]
    [DisallowMultipleComponent]
    public sealed class CombatSquadCommandController2D : MonoBehaviour
    {
        /// <summary>
        /// Upper bound on selectable squad ids: ids from 0 up to this value minus one can be
        /// chosen. Reads go through UnlockedSquadCount, which never returns less than 1.
        /// </summary>
        [Header("Current Technology Limits")]
        [SerializeField] [Min(1)] private int unlockedSquadCount = 1;

        /// <summary>
        /// World-unit gap between neighbouring slots in the square-ish grid built by
        /// AssignFormationDestinations.
        /// </summary>
        [Header("Formation Movement")]
        [SerializeField] [Min(0.35f)] private float formationSpacing = 0.9f;
        /// <summary>
        /// Passed to each member with its command destination. RefreshCommandState treats a move as
        /// finished once no selected member still has a destination.
        /// </summary>
        [SerializeField] [Min(0.08f)] private float arrivalTolerance = 0.28f;

        /// <summary>
        /// Radius handed to the director as the area the selected members should fight in after an
        /// attack order.
        /// </summary>
        [Header("Attack Area")]
        [SerializeField] [Min(1f)] private float attackAreaRadius = 5f;
        /// <summary>
        /// How far short of the target, along the line from the squad's centre, the attack
        /// formation is placed.
        /// </summary>
        [SerializeField] [Min(0.5f)] private float attackStagingDistance = 1.4f;
        /// <summary>
        /// Seconds of unscaled time the attack marker takes to go from full alpha to zero once any
        /// ordered member is engaged.
        /// </summary>
        [SerializeField] [Min(0.1f)] private float attackMarkerFadeSeconds = 0.55f;

        /// <summary>
        /// Minimum pick radius for left clicks on player units. ResolvePickRadius can widen it at
        /// wide zoom.
        /// </summary>
        [Header("Pointer Picking")]
        [SerializeField] [Min(0.05f)] private float selectionPickRadius = 0.62f;
        /// <summary>
        /// Minimum pick radius for right clicks on enemies. It is smaller than the selection
        /// radius, so a right click near but not on an enemy becomes a move order.
        /// </summary>
        [SerializeField] [Min(0.05f)] private float enemyCommandPickRadius = 0.34f;

        /// <summary>
        /// Serialized references may be left empty: ResolveReferences fills them each frame from
        /// this object's components or the main camera.
        /// </summary>
        [SerializeField] private CombatUnitRegistry2D registry;
        [SerializeField] private TeamCombatDirector2D director;
        [SerializeField] private DynamicNavigationGrid2D navigationGrid;
        [SerializeField] private Camera worldCamera;
        /// <summary>
        /// Found on the world camera, when present, and used to map the pointer through its
        /// low-resolution target.
        /// </summary>
        private PixelPerfectPresentationCamera pixelPresentation;
        /// <summary>
        /// Roster UI that swallows clicks over its screen area, so that clicks there never reach
        /// the world.
        /// </summary>
        [SerializeField] private CombatSquadRosterOverlay2D rosterOverlay;

        /// <summary>
        /// Living player units in the selected squad. The list is rebuilt from the registry on most
        /// calls, so it is a cache and not the source of truth.
        /// </summary>
        private readonly List<SimpleMeleeBrain2D> selectedMembers = new List<SimpleMeleeBrain2D>();
        /// <summary>
        /// Snapshot of who received the last attack order. The marker fade watches these units even
        /// if the selection changes afterwards.
        /// </summary>
        private readonly List<SimpleMeleeBrain2D> attackCommandMembers = new List<SimpleMeleeBrain2D>();
        /// <summary>
        /// One selection bracket per unit, parented to that unit. Entries are destroyed when the
        /// registry reports the unit removed.
        /// </summary>
        private readonly Dictionary<SimpleMeleeBrain2D, GameObject> selectionMarkers = new Dictionary<SimpleMeleeBrain2D, GameObject>();

        private GameObject moveMarker;
        private GameObject attackMarker;
        private Material markerMaterial;
        /// <summary>
        /// World position of the enemy when the last attack order was given; it does not follow the
        /// enemy afterwards.
        /// </summary>
        private Vector2 attackAnchor;
        private bool attackMarkerFadeStarted;
        private float attackMarkerAlpha = 1f;
        /// <summary>
        /// Guards against adding the registry handlers twice when Configure and OnEnable both
        /// subscribe.
        /// </summary>
        private bool subscribed;
        /// <summary>
        /// A value of -1 means no squad is selected. Otherwise it lies between 0 and
        /// UnlockedSquadCount minus 1, because SelectSquad clamps it.
        /// </summary>
        private int selectedSquadId = -1;
        private static readonly Color AttackMarkerColor = new Color(1f, 0.24f, 0.18f, 0.98f);

        public int SelectedSquadId => selectedSquadId;
        /// <summary>
        /// Counts only living cached members, so the count can drop between refreshes as units die.
        /// </summary>
        public int SelectedUnitCount => selectedMembers.Count(IsAlive);
        public int UnlockedSquadCount => Mathf.Max(1, unlockedSquadCount);
        public bool HasSelection => selectedSquadId >= 0 && SelectedUnitCount > 0;
        public SquadCommandOrder CurrentOrder { get; private set; }

        /// <summary>
        /// Localized one-line summary: squad name, living member count, and a word for the current
        /// order. None, and any other order, reads as waiting.
        /// </summary>
        public string StatusText
        {
            get
            {
                if (!HasSelection)
                {
                    return GameLocalization.Get("squad.unselected");
                }

                string order = CurrentOrder switch
                {
                    SquadCommandOrder.Move => GameLocalization.Get("squad.moving"),
                    SquadCommandOrder.Attack => GameLocalization.Get("squad.engaging"),
                    _ => GameLocalization.Get("squad.waiting"),
                };
                return GameLocalization.Format("squad.status", GetSquadDisplayName(selectedSquadId), SelectedUnitCount, order);
            }
        }

        /// <summary>
        /// Squads 0 and 1 have fixed names. Higher ids show a one-based number, so squad 4 is shown
        /// as number 5.
        /// </summary>
        public string GetSquadDisplayName(int squadId) => squadId switch
        {
            0 => GameLocalization.Get("combat.squad.expedition"),
            1 => GameLocalization.Get("combat.squad.reserve"),
            _ => GameLocalization.Format("combat.squad.number", squadId + 1),
        };

        /// <summary>
        /// Setup for code that builds the controller at runtime. The old registry is unsubscribed
        /// before the fields are replaced, because Unsubscribe reads the registry field. Running it
        /// in the other order would leave handlers attached to the old registry.
        /// </summary>
        public void Configure(
            CombatUnitRegistry2D unitRegistry,
            TeamCombatDirector2D battleDirector,
            DynamicNavigationGrid2D grid,
            Camera camera,
            int availableSquads = 1)
        {
            Unsubscribe();
            registry = unitRegistry;
            director = battleDirector;
            navigationGrid = grid;
            worldCamera = camera;
            // Inputs of 0 or below are raised to 1, so at least squad 0 can always be selected.
            unlockedSquadCount = Mathf.Max(1, availableSquads);
            EnsureMarkers();
            // Untagged player units already in the registry go into squad 0 before any selection
            // reads their membership.
            EnsureDefaultSquadMembership();
            EnsureRosterOverlay();
            Subscribe();
        }

        /// <summary>
        /// The markers and the roster overlay are built here, so they exist before the first Update
        /// or before Configure is called.
        /// </summary>
        private void Awake()
        {
            ResolveReferences();
            EnsureMarkers();
            EnsureRosterOverlay();
        }

        private void OnEnable() => Subscribe();

        /// <summary>
        /// Hides the brackets but keeps the selected squad id. When the component is enabled again,
        /// the next SelectSquad or registry event shows them.
        /// </summary>
        private void OnDisable()
        {
            Unsubscribe();
            SetSelectionVisuals(false);
        }

        /// <summary>
        /// The shared marker material is created with new Material at runtime, so it is destroyed
        /// here with the component.
        /// </summary>
        private void OnDestroy()
        {
            if (markerMaterial != null)
            {
                Destroy(markerMaterial);
            }
        }

        /// <summary>
        /// The order of steps matters: state is refreshed before input is read, so clicks act on
        /// the current membership. A hotkey or Escape ends the frame's input early, so the mouse is
        /// not also handled that frame.
        /// </summary>
        private void Update()
        {
            // While the pause menu blocks input, nothing updates, including marker fades and
            // arrival checks.
            if (CampaignPauseMenu.BlocksInput)
            {
                return;
            }

            ResolveReferences();
            RefreshCommandState();
            AnimateCommandMarkers();

            Keyboard keyboard = Keyboard.current;
            if (TryHandleSquadHotkey(keyboard))
            {
                return;
            }
            if (keyboard != null && keyboard.escapeKey.wasPressedThisFrame)
            {
                DeselectSquad();
                return;
            }

            Mouse mouse = Mouse.current;
            if (mouse == null || worldCamera == null)
            {
                return;
            }

            Vector2 screenPoint = mouse.position.ReadValue();
            // A click over the roster UI is dropped before any world picking happens.
            if (rosterOverlay != null && rosterOverlay.ContainsScreenPoint(screenPoint))
            {
                return;
            }

            Vector2 worldPoint;
            if (pixelPresentation != null)
            {
                // Pointer interaction uses the stable low-resolution target, not
                // the engine's final high-resolution pixels.
                if (!pixelPresentation.TryScreenToWorldPoint(screenPoint, out worldPoint))
                {
                    return;
                }
            }
            else
            {
                // For an orthographic camera this drops depth, which is enough for the flat 2D
                // pick and move math.
                worldPoint = (Vector2)worldCamera.ScreenToWorldPoint(screenPoint);
            }

            // Left and right clicks are checked independently. If both are pressed in one frame,
            // the squad is selected first and the right click then commands that new selection.
            if (mouse.leftButton.wasPressedThisFrame)
            {
                HandleSelectionClick(worldPoint);
            }
            if (mouse.rightButton.wasPressedThisFrame && HasSelection)
            {
                HandleCommandClick(worldPoint);
            }
        }

        /// <summary>
        /// A click on nothing, or on anything other than a living player unit, clears the
        /// selection. A click on a unit in a locked squad is ignored and keeps the current
        /// selection.
        /// </summary>
        private void HandleSelectionClick(Vector2 worldPosition)
        {
            SimpleMeleeBrain2D hit = PickUnit(worldPosition, CombatFaction.Player, ResolvePickRadius(selectionPickRadius));
            if (!IsAlive(hit) || hit.Defense.Faction != CombatFaction.Player)
            {
                DeselectSquad();
                return;
            }

            var membership = hit.GetComponent<CombatSquadMember2D>();
            // A unit without a membership component counts as squad 0, which matches how the
            // component is added by default.
            int squadId = membership != null ? membership.SquadId : 0;
            if (squadId >= UnlockedSquadCount)
            {
                return;
            }

            SelectSquad(squadId);
        }

        /// <summary>
        /// An enemy under the smaller enemy pick radius becomes the target. Otherwise the clicked
        /// world point is used as the move destination.
        /// </summary>
        private void HandleCommandClick(Vector2 worldPosition)
        {
            SimpleMeleeBrain2D enemy = PickUnit(worldPosition, CombatFaction.Enemy, ResolvePickRadius(enemyCommandPickRadius));
            if (IsAlive(enemy) && enemy.Defense.Faction == CombatFaction.Enemy)
            {
                IssueAttack(enemy);
            }
            else
            {
                IssueMove(worldPosition);
            }
        }

        /// <summary>
        /// The old brackets are hidden before the id changes, so markers from the previous squad
        /// never stay visible. The id is clamped: with 3 unlocked squads, SelectSquad(7) selects
        /// squad 2 and SelectSquad(-1) selects squad 0.
        /// </summary>
        public void SelectSquad(int squadId)
        {
            SetSelectionVisuals(false);
            selectedSquadId = Mathf.Clamp(squadId, 0, UnlockedSquadCount - 1);
            RefreshSelectedMembers();
            SetSelectionVisuals(true);
        }

        public void DeselectSquad()
        {
            SetSelectionVisuals(false);
            selectedMembers.Clear();
            selectedSquadId = -1;
        }

        /// <summary>
        /// Fills a list supplied by the caller with the living player units of one squad, sorted by
        /// name. The list is cleared first. It stays empty when the registry is missing or the id
        /// is outside the unlocked range.
        /// </summary>
        public void GetSquadMembers(int squadId, List<SimpleMeleeBrain2D> results)
        {
            if (results == null)
            {
                throw new ArgumentNullException(nameof(results));
            }

            results.Clear();
            if (registry == null || squadId < 0 || squadId >= UnlockedSquadCount)
            {
                return;
            }

            foreach (SimpleMeleeBrain2D brain in registry.Units)
            {
                if (!IsAlive(brain) || brain.Defense.Faction != CombatFaction.Player)
                {
                    continue;
                }

                var membership = brain.GetComponent<CombatSquadMember2D>();
                if ((membership != null ? membership.SquadId : 0) == squadId)
                {
                    results.Add(brain);
                }
            }

            // Ordinal name sort gives a stable, culture-independent order for UI listing.
            results.Sort((left, right) => string.Compare(
                left != null ? left.name : string.Empty,
                right != null ? right.name : string.Empty,
                StringComparison.Ordinal));
        }

        /// <summary>
        /// Cancels any attack: the director drops the attack areas of these members and the attack
        /// marker is hidden. The formation is then spread around the destination.
        /// </summary>
        public void IssueMove(Vector2 destination)
        {
            RefreshSelectedMembers();
            if (selectedMembers.Count == 0)
            {
                return;
            }

            director?.ClearCommandAttackAreas(selectedMembers);
            attackCommandMembers.Clear();
            ResetAttackMarkerFade();
            attackMarker.SetActive(false);
            CurrentOrder = SquadCommandOrder.Move;
            AssignFormationDestinations(destination);
            moveMarker.transform.position = destination;
            moveMarker.SetActive(true);
        }

        /// <summary>
        /// Lays living members on a grid centred on the destination and turned to face from the
        /// squad's centre toward it. Example with 5 members: 3 columns and 2 rows. Member 0 sits at
        /// side -0.9 and depth -0.45, so it is 0.45 ahead of the destination. Member 4 sits at side
        /// 0 and depth 0.45, so it is 0.45 behind, with the default spacing of 0.9.
        /// </summary>
        private void AssignFormationDestinations(Vector2 destination)
        {
            Vector2 squadCenter = ResolveSquadCenter();
            Vector2 forward = destination - squadCenter;
            // If the destination is almost the squad's own centre, there is no direction to face,
            // so the formation is arbitrarily oriented along world +X.
            if (forward.sqrMagnitude <= 0.001f)
            {
                forward = Vector2.right;
            }
            forward.Normalize();
            // Perpendicular to forward, turned 90 degrees counter-clockwise; columns spread along
            // this axis.
            Vector2 right = new Vector2(-forward.y, forward.x);

            // Sorting by name keeps each unit's slot the same between repeated orders to the same
            // point.
            SimpleMeleeBrain2D[] ordered = selectedMembers
                .Where(IsAlive)
                .OrderBy(member => member.name, StringComparer.Ordinal)
                .ToArray();
            // Columns are the ceiling of the square root of the count, and rows are whatever that
            // needs: 10 members give 4 columns and 3 rows, with 2 slots unused on the last row.
            int columns = Mathf.CeilToInt(Mathf.Sqrt(ordered.Length));
            int rows = Mathf.CeilToInt(ordered.Length / (float)columns);

            for (int index = 0; index < ordered.Length; index++)
            {
                int column = index % columns;
                int row = index / columns;
                float sideOffset = (column - (columns - 1) * 0.5f) * formationSpacing;
                float depthOffset = (row - (rows - 1) * 0.5f) * formationSpacing;
                Vector2 raw = destination + right * sideOffset - forward * depthOffset;
                // Each slot is moved onto the nearest walkable cell, so two slots can land on the
                // same cell near walls.
                ordered[index].SetCommandDestination(SnapToWalkable(raw), arrivalTolerance);
            }
        }

        /// <summary>
        /// Ignores targets that are dead, disabled or not enemies. Units walk to a formation
        /// centred a short distance before the target on the squad's side, and the director is
        /// given an area around the target to fight in.
        /// </summary>
        public void IssueAttack(SimpleMeleeBrain2D target)
        {
            if (!IsAlive(target) || target.Defense.Faction != CombatFaction.Enemy)
            {
                return;
            }

            RefreshSelectedMembers();
            if (selectedMembers.Count == 0)
            {
                return;
            }

            attackAnchor = target.transform.position;
            Vector2 squadCenter = ResolveSquadCenter();
            Vector2 toSquad = attackAnchor - squadCenter;
            if (toSquad.sqrMagnitude <= 0.001f)
            {
                toSquad = Vector2.right;
            }
            toSquad.Normalize();

            // Example: squad centre (0,0) and target at (5,0) give a direction of (1,0) and, with
            // the default staging distance of 1.4, a staging point of (3.6,0).
            Vector2 staging = attackAnchor - toSquad * attackStagingDistance;
            AssignFormationDestinations(staging);
            // Formation destinations are assigned before the attack area. The snapshot below takes
            // the same living members.
            director?.SetCommandAttackArea(selectedMembers, attackAnchor, attackAreaRadius);

            attackCommandMembers.Clear();
            attackCommandMembers.AddRange(selectedMembers.Where(IsAlive));
            CurrentOrder = SquadCommandOrder.Attack;
            moveMarker.SetActive(false);
            attackMarker.transform.position = attackAnchor;
            ResetAttackMarkerFade();
            attackMarker.SetActive(true);
        }

        /// <summary>
        /// Runs every frame before input. It ends an attack once the director holds no command
        /// attack areas. While attacking, it fades the marker; while moving, it ends the order when
        /// members have arrived.
        /// </summary>
        private void RefreshCommandState()
        {
            if (selectedSquadId >= 0)
            {
                RefreshSelectedMembers();
            }

            if (CurrentOrder == SquadCommandOrder.Attack
                && director != null
                && !director.HasAnyCommandAttackAreas)
            {
                CurrentOrder = SquadCommandOrder.None;
                attackCommandMembers.Clear();
                ResetAttackMarkerFade();
                attackMarker.SetActive(false);
                return;
            }

            if (CurrentOrder == SquadCommandOrder.Attack && attackMarker != null && attackMarker.activeSelf)
            {
                // The fade starts only once any ordered member is actually engaged. Once set, the
                // flag stays on until ResetAttackMarkerFade is called, even if the fighting stops.
                if (!attackMarkerFadeStarted
                    && attackCommandMembers.Any(member => IsAlive(member) && member.EngagementState == MeleeEngagementState.Engaged))
                {
                    attackMarkerFadeStarted = true;
                }
                if (attackMarkerFadeStarted)
                {
                    // Each frame removes frame time divided by the fade duration, so with 0.55 s a
                    // full fade takes 0.55 s of unscaled time. The divisor is held at least 0.1.
                    attackMarkerAlpha = Mathf.MoveTowards(
                        attackMarkerAlpha,
                        0f,
                        Time.unscaledDeltaTime / Mathf.Max(0.1f, attackMarkerFadeSeconds));
                    SetMarkerAlpha(attackMarker, AttackMarkerColor, attackMarkerAlpha);
                    if (attackMarkerAlpha <= 0f)
                    {
                        attackMarker.SetActive(false);
                        return;
                    }
                }
            }
            else if (CurrentOrder == SquadCommandOrder.Move)
            {
                // All() is true for an empty sequence, so if the selection is cleared or its
                // members die, the move order ends and its marker hides on the next frame.
                bool arrived = selectedMembers.Where(IsAlive).All(member => !member.HasCommandDestination);
                if (arrived)
                {
                    CurrentOrder = SquadCommandOrder.None;
                    moveMarker.SetActive(false);
                }
            }
        }

        /// <summary>
        /// Rebuilds the cache from the registry for the selected id. Player units missing a
        /// membership component get one added here, which is a second place besides the registry
        /// handler.
        /// </summary>
        private void RefreshSelectedMembers()
        {
            selectedMembers.Clear();
            if (registry == null || selectedSquadId < 0)
            {
                return;
            }

            foreach (SimpleMeleeBrain2D brain in registry.Units)
            {
                if (!IsAlive(brain) || brain.Defense.Faction != CombatFaction.Player)
                {
                    continue;
                }

                var membership = brain.GetComponent<CombatSquadMember2D>();
                if (membership == null)
                {
                    membership = brain.gameObject.AddComponent<CombatSquadMember2D>();
                }
                if (membership.SquadId == selectedSquadId)
                {
                    selectedMembers.Add(brain);
                }
            }
        }

        /// <summary>
        /// Tags untagged living player units as squad 0 so that later squad queries find them.
        /// </summary>
        private void EnsureDefaultSquadMembership()
        {
            if (registry == null)
            {
                return;
            }

            // Player units without a membership component are assigned to squad 0.
            foreach (SimpleMeleeBrain2D brain in registry.Units)
            {
                if (IsAlive(brain)
                    && brain.Defense.Faction == CombatFaction.Player
                    && brain.GetComponent<CombatSquadMember2D>() == null)
                {
                    brain.gameObject.AddComponent<CombatSquadMember2D>().Configure(0);
                }
            }
        }

        /// <summary>
        /// Returns the nearest living unit of the faction, by squared distance from the pointer to
        /// the unit's transform, or null if none is found. Ties keep the first unit found.
        /// </summary>
        private SimpleMeleeBrain2D PickUnit(Vector2 worldPosition, CombatFaction faction, float radius)
        {
            float pickRadius = Mathf.Max(0.05f, radius);
            Collider2D[] hits = Physics2D.OverlapCircleAll(worldPosition, pickRadius);
            SimpleMeleeBrain2D best = null;
            float bestDistance = float.PositiveInfinity;
            foreach (Collider2D hit in hits)
            {
                SimpleMeleeBrain2D brain = hit.GetComponentInParent<SimpleMeleeBrain2D>();
                if (!IsAlive(brain) || brain.Defense.Faction != faction)
                {
                    continue;
                }
                // Distance is measured to the transform, not the collider, so a big collider under
                // the pointer can still lose to a closer unit.
                float distance = Vector2.SqrMagnitude((Vector2)brain.transform.position - worldPosition);
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = brain;
                }
            }

            // Units can temporarily move away from their idle collider while engaging. Fall back to the
            // registry so right-clicks can retarget them during combat.
            if (registry != null)
            {
                // The registry pass compares squared distances, so the radius is squared once.
                // Units are accepted only when their transform lies within the pick radius.
                float registryRadiusSquared = pickRadius * pickRadius;
                foreach (SimpleMeleeBrain2D brain in registry.Units)
                {
                    if (!IsAlive(brain) || brain.Defense.Faction != faction)
                    {
                        continue;
                    }
                    float distance = Vector2.SqrMagnitude((Vector2)brain.transform.position - worldPosition);
                    if (distance <= registryRadiusSquared && distance < bestDistance)
                    {
                        bestDistance = distance;
                        best = brain;
                    }
                }
            }
            return best;
        }

        /// <summary>
        /// Takes the larger of the configured world radius and a 12-pixel allowance converted to
        /// world units. Example with a 1080-pixel-tall screen: an orthographic size of 5 gives
        /// about 0.11, so 0.62 still wins. A size of 60 gives about 1.33, so picking widens when
        /// zoomed out.
        /// </summary>
        private float ResolvePickRadius(float configuredRadius)
        {
            if (worldCamera == null || Screen.height <= 0)
            {
                return Mathf.Max(0.05f, configuredRadius);
            }
            // Pixel-art sprites and engagement colliders are small at close zoom. A modest, screen-
            // relative pixel allowance keeps close-up clicks forgiving without changing world-space
            // colliders or gameplay range constants.
            float screenForgivenessInWorld = worldCamera.orthographicSize * 2f / Screen.height * 12f;
            return Mathf.Max(configuredRadius, screenForgivenessInWorld);
        }

        /// <summary>
        /// Digit or numpad keys 1 to 9 select squads 0 to 8, and only for unlocked squads. The
        /// first pressed key wins, and true tells Update to skip the rest of the input.
        /// </summary>
        private bool TryHandleSquadHotkey(Keyboard keyboard)
        {
            if (keyboard == null)
            {
                return false;
            }
            for (int index = 0; index < Mathf.Min(UnlockedSquadCount, 9); index++)
            {
                bool pressed = index switch
                {
                    0 => keyboard.digit1Key.wasPressedThisFrame || keyboard.numpad1Key.wasPressedThisFrame,
                    1 => keyboard.digit2Key.wasPressedThisFrame || keyboard.numpad2Key.wasPressedThisFrame,
                    2 => keyboard.digit3Key.wasPressedThisFrame || keyboard.numpad3Key.wasPressedThisFrame,
                    3 => keyboard.digit4Key.wasPressedThisFrame || keyboard.numpad4Key.wasPressedThisFrame,
                    4 => keyboard.digit5Key.wasPressedThisFrame || keyboard.numpad5Key.wasPressedThisFrame,
                    5 => keyboard.digit6Key.wasPressedThisFrame || keyboard.numpad6Key.wasPressedThisFrame,
                    6 => keyboard.digit7Key.wasPressedThisFrame || keyboard.numpad7Key.wasPressedThisFrame,
                    7 => keyboard.digit8Key.wasPressedThisFrame || keyboard.numpad8Key.wasPressedThisFrame,
                    8 => keyboard.digit9Key.wasPressedThisFrame || keyboard.numpad9Key.wasPressedThisFrame,
                    _ => false,
                };
                if (pressed)
                {
                    SelectSquad(index);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Moves a point onto the centre of the nearest walkable grid cell. The point is returned
        /// unchanged when there is no grid or the search finds no cell (a negative index).
        /// </summary>
        private Vector2 SnapToWalkable(Vector2 position)
        {
            if (navigationGrid == null)
            {
                return position;
            }
            int index = navigationGrid.FindNearestWalkableIndex(position, 6);
            return index >= 0 ? navigationGrid.GetCellCenter(index) : position;
        }

        /// <summary>
        /// Mean position of the living cached members. It returns the origin when none are alive,
        /// and callers handle a zero-length direction that this can cause.
        /// </summary>
        private Vector2 ResolveSquadCenter()
        {
            Vector2 sum = Vector2.zero;
            int count = 0;
            foreach (SimpleMeleeBrain2D member in selectedMembers)
            {
                if (IsAlive(member))
                {
                    sum += (Vector2)member.transform.position;
                    count++;
                }
            }
            return count > 0 ? sum / count : Vector2.zero;
        }

        /// <summary>
        /// Every bracket is hidden first, so units that left the selection lose theirs. Then only
        /// living members get theirs shown again.
        /// </summary>
        private void SetSelectionVisuals(bool visible)
        {
            foreach (GameObject marker in selectionMarkers.Values)
            {
                if (marker != null)
                {
                    marker.SetActive(false);
                }
            }

            if (!visible)
            {
                return;
            }

            foreach (SimpleMeleeBrain2D member in selectedMembers)
            {
                if (IsAlive(member))
                {
                    GetOrCreateSelectionMarker(member).SetActive(true);
                }
            }
        }

        /// <summary>
        /// Brackets are made lazily and parented to the unit, so they follow it without per-frame
        /// updates. An entry whose object was destroyed is replaced.
        /// </summary>
        private GameObject GetOrCreateSelectionMarker(SimpleMeleeBrain2D member)
        {
            if (selectionMarkers.TryGetValue(member, out GameObject existing) && existing != null)
            {
                return existing;
            }

            GameObject marker = CreateBracketMarker(
                "Squad Selection Corners",
                member.transform,
                new Color(0.24f, 0.95f, 0.55f, 0.95f),
                halfWidth: 0.46f,
                halfHeight: 0.23f,
                armLength: 0.15f,
                lineWidth: 0.045f,
                includeCross: false);
            selectionMarkers[member] = marker;
            return marker;
        }

        /// <summary>
        /// Returns early only when both markers exist. Both are children of this object and start
        /// hidden.
        /// </summary>
        private void EnsureMarkers()
        {
            if (moveMarker != null && attackMarker != null)
            {
                return;
            }

            // The material is shared by every marker line and destroyed in OnDestroy.
            if (markerMaterial is null)
            {
                markerMaterial = new Material(Shader.Find("Sprites/Default"));
            }

            moveMarker = CreateDiamondMarker("Squad Move Target", transform, new Color(0.98f, 0.8f, 0.25f, 0.95f), 0.46f, 0.28f, 0.055f);
            moveMarker.SetActive(false);

            attackMarker = CreateBracketMarker(
                "Squad Attack Target",
                transform,
                AttackMarkerColor,
                halfWidth: 0.72f,
                halfHeight: 0.42f,
                armLength: 0.22f,
                lineWidth: 0.065f,
                includeCross: true);
            attackMarker.SetActive(false);
        }

        /// <summary>
        /// Restores full alpha and unit scale, and re-arms the engagement check that starts the
        /// fade. Called whenever an attack marker is shown or cancelled.
        /// </summary>
        private void ResetAttackMarkerFade()
        {
            attackMarkerFadeStarted = false;
            attackMarkerAlpha = 1f;
            if (attackMarker != null)
            {
                SetMarkerAlpha(attackMarker, AttackMarkerColor, attackMarkerAlpha);
                attackMarker.transform.localScale = Vector3.one;
            }
        }

        /// <summary>
        /// The base colour's alpha is scaled by the clamped factor, so 0.5 on the attack colour
        /// gives an alpha of about 0.49. Inactive child lines are updated as well.
        /// </summary>
        private static void SetMarkerAlpha(GameObject marker, Color baseColor, float normalizedAlpha)
        {
            if (marker == null)
            {
                return;
            }

            Color color = baseColor;
            color.a *= Mathf.Clamp01(normalizedAlpha);
            foreach (LineRenderer line in marker.GetComponentsInChildren<LineRenderer>(true))
            {
                line.startColor = color;
                line.endColor = color;
            }
        }

        /// <summary>
        /// Draws four L-shaped corner brackets, each a three-point polyline: the end of the
        /// horizontal arm, the corner, and the end of the vertical arm. An optional X sits in the
        /// centre. Its half-size is 0.32 of the smaller half-extent, which is about 0.13 for the
        /// attack marker.
        /// </summary>
        private GameObject CreateBracketMarker(
            string markerName,
            Transform parent,
            Color color,
            float halfWidth,
            float halfHeight,
            float armLength,
            float lineWidth,
            bool includeCross)
        {
            var marker = new GameObject(markerName);
            marker.transform.SetParent(parent, false);

            CreateCorner(marker.transform, "Top Left", new Vector2(-halfWidth + armLength, halfHeight), new Vector2(-halfWidth, halfHeight), new Vector2(-halfWidth, halfHeight - armLength), color, lineWidth);
            CreateCorner(marker.transform, "Top Right", new Vector2(halfWidth - armLength, halfHeight), new Vector2(halfWidth, halfHeight), new Vector2(halfWidth, halfHeight - armLength), color, lineWidth);
            CreateCorner(marker.transform, "Bottom Left", new Vector2(-halfWidth + armLength, -halfHeight), new Vector2(-halfWidth, -halfHeight), new Vector2(-halfWidth, -halfHeight + armLength), color, lineWidth);
            CreateCorner(marker.transform, "Bottom Right", new Vector2(halfWidth - armLength, -halfHeight), new Vector2(halfWidth, -halfHeight), new Vector2(halfWidth, -halfHeight + armLength), color, lineWidth);

            if (includeCross)
            {
                float crossRadius = Mathf.Min(halfWidth, halfHeight) * 0.32f;
                CreateLine(marker.transform, "Cross A", color, lineWidth, new Vector2(-crossRadius, -crossRadius), new Vector2(crossRadius, crossRadius));
                CreateLine(marker.transform, "Cross B", color, lineWidth, new Vector2(-crossRadius, crossRadius), new Vector2(crossRadius, -crossRadius));
            }
            return marker;
        }

        /// <summary>
        /// A closed four-point diamond with a small plus at its centre. The plus half-length is
        /// 0.24 of the smaller half-extent, about 0.067 for the move marker.
        /// </summary>
        private GameObject CreateDiamondMarker(string markerName, Transform parent, Color color, float halfWidth, float halfHeight, float lineWidth)
        {
            var marker = new GameObject(markerName);
            marker.transform.SetParent(parent, false);

            var line = CreateMarkerLine(marker.transform, "Diamond", color, lineWidth, loop: true, positionCount: 4);
            line.SetPosition(0, new Vector2(0f, halfHeight));
            line.SetPosition(1, new Vector2(halfWidth, 0f));
            line.SetPosition(2, new Vector2(0f, -halfHeight));
            line.SetPosition(3, new Vector2(-halfWidth, 0f));

            float centerHalf = Mathf.Min(halfWidth, halfHeight) * 0.24f;
            CreateLine(marker.transform, "Center Vertical", color, lineWidth, new Vector2(0f, -centerHalf), new Vector2(0f, centerHalf));
            CreateLine(marker.transform, "Center Horizontal", color, lineWidth, new Vector2(-centerHalf, 0f), new Vector2(centerHalf, 0f));
            return marker;
        }

        private void CreateCorner(Transform parent, string cornerName, Vector2 first, Vector2 corner, Vector2 last, Color color, float lineWidth)
        {
            var line = CreateMarkerLine(parent, cornerName, color, lineWidth, loop: false, positionCount: 3);
            line.SetPosition(0, first);
            line.SetPosition(1, corner);
            line.SetPosition(2, last);
        }

        private void CreateLine(Transform parent, string lineName, Color color, float lineWidth, Vector2 first, Vector2 last)
        {
            var line = CreateMarkerLine(parent, lineName, color, lineWidth, loop: false, positionCount: 2);
            line.SetPosition(0, first);
            line.SetPosition(1, last);
        }

        /// <summary>
        /// Lines use local space, so they move with their parent unit or marker and scale with the
        /// breathing animation. The high sorting order draws them above lower-ordered sprites.
        /// </summary>
        private LineRenderer CreateMarkerLine(Transform parent, string lineName, Color color, float lineWidth, bool loop, int positionCount)
        {
            if (markerMaterial is null)
            {
                markerMaterial = new Material(Shader.Find("Sprites/Default"));
            }

            var child = new GameObject(lineName);
            child.transform.SetParent(parent, false);
            var line = child.AddComponent<LineRenderer>();
            line.sharedMaterial = markerMaterial;
            line.loop = loop;
            line.useWorldSpace = false;
            line.positionCount = positionCount;
            line.startWidth = lineWidth;
            line.endWidth = lineWidth;
            line.startColor = color;
            line.endColor = color;
            line.numCapVertices = 0;
            line.numCornerVertices = 0;
            line.sortingOrder = 980;
            return line;
        }

        /// <summary>
        /// Pulses each visible command marker with a sine on unscaled time. The move marker scales
        /// between 0.93 and 1.07 and the attack marker between 0.91 and 1.09. While the attack
        /// marker fades, this runs after the fade each frame, and the alpha is left as it is.
        /// </summary>
        private void AnimateCommandMarkers()
        {
            float time = Time.unscaledTime;
            if (moveMarker != null && moveMarker.activeSelf)
            {
                float breath = 1f + Mathf.Sin(time * 7f) * 0.07f;
                moveMarker.transform.localScale = new Vector3(breath, breath, 1f);
            }
            if (attackMarker != null && attackMarker.activeSelf)
            {
                float breath = 1f + Mathf.Sin(time * 9f) * 0.09f;
                attackMarker.transform.localScale = new Vector3(breath, breath, 1f);
            }
        }

        /// <summary>
        /// Newly registered player units default to squad 0. If a squad is selected, the cache and
        /// brackets are rebuilt so that a new member shows up at once.
        /// </summary>
        private void HandleUnitRegistered(SimpleMeleeBrain2D brain)
        {
            if (IsAlive(brain) && brain.Defense.Faction == CombatFaction.Player && brain.GetComponent<CombatSquadMember2D>() == null)
            {
                brain.gameObject.AddComponent<CombatSquadMember2D>().Configure(0);
            }
            if (selectedSquadId >= 0)
            {
                RefreshSelectedMembers();
                SetSelectionVisuals(true);
            }
        }

        /// <summary>
        /// Drops the unit from both member lists and destroys its bracket, so that no dictionary
        /// entry is left pointing at a removed unit.
        /// </summary>
        private void HandleUnitRemoved(SimpleMeleeBrain2D brain)
        {
            selectedMembers.Remove(brain);
            attackCommandMembers.Remove(brain);
            if (selectionMarkers.TryGetValue(brain, out GameObject marker))
            {
                selectionMarkers.Remove(brain);
                if (marker != null)
                {
                    Destroy(marker);
                }
            }
        }

        /// <summary>
        /// Called every frame, so references set to null or cleared later are filled again from
        /// siblings or the main camera. The roster overlay is re-configured with the current
        /// registry each time.
        /// </summary>
        private void ResolveReferences()
        {
            if (registry == null) registry = GetComponent<CombatUnitRegistry2D>();
            if (director == null) director = GetComponent<TeamCombatDirector2D>();
            if (navigationGrid == null) navigationGrid = GetComponent<DynamicNavigationGrid2D>();
            if (worldCamera == null) worldCamera = Camera.main;
            if (pixelPresentation == null)
            {
                pixelPresentation = worldCamera != null ? worldCamera.GetComponent<PixelPerfectPresentationCamera>() : null;
            }
            EnsureRosterOverlay();
        }

        /// <summary>
        /// Ensures a roster overlay exists, adding one to this object if needed, and points it at
        /// this controller and the registry.
        /// </summary>
        private void EnsureRosterOverlay()
        {
            if (rosterOverlay == null)
            {
                rosterOverlay = GetComponent<CombatSquadRosterOverlay2D>();
            }
            if (rosterOverlay == null)
            {
                rosterOverlay = gameObject.AddComponent<CombatSquadRosterOverlay2D>();
            }
            rosterOverlay.Configure(this, registry);
        }

        /// <summary>
        /// Does nothing without a registry. Because Update does not call this again, a registry
        /// found later by ResolveReferences gets no events until OnEnable or Configure runs.
        /// </summary>
        private void Subscribe()
        {
            if (subscribed || registry == null)
            {
                return;
            }
            registry.UnitRegistered += HandleUnitRegistered;
            registry.UnitRemoved += HandleUnitRemoved;
            subscribed = true;
        }

        /// <summary>
        /// The flag is cleared even when the registry has become null, so a later Subscribe can
        /// attach handlers again.
        /// </summary>
        private void Unsubscribe()
        {
            if (subscribed && registry != null)
            {
                registry.UnitRegistered -= HandleUnitRegistered;
                registry.UnitRemoved -= HandleUnitRemoved;
            }
            subscribed = false;
        }

        /// <summary>
        /// A unit counts as alive only when it is not destroyed, is active and enabled, has a
        /// defense component and is not dead. Every selection, pick and command path filters on
        /// this.
        /// </summary>
        private static bool IsAlive(SimpleMeleeBrain2D brain)
            => brain != null && brain.isActiveAndEnabled && brain.Defense != null && !brain.Defense.IsDead;
    }
}
