/*
 * Defines where a farm animal may stand and renders it each frame. AnimalHabitat chooses between
 * three areas: a fixed square yard around Home, an enclosed set of build-grid cells, or any
 * walkable cell. It checks an animal's footprint against that area, water and the navigation grid,
 * and it picks spawn and wander points from it. AnimalMotionDefinition holds per-species sprites
 * and gait tuning. AnimalRig2D builds one animal's GameObject hierarchy, and Present turns ground
 * movement and activity into the sprite, facing, sort order and bob or tilt. It uses either an
 * authored livestock profile or the procedural definition path.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using TopDownActionRPG.Combat;
using TopDownActionRPG.World.Navigation;

namespace TopDownActionRPG.Settlement
{
    /// <summary>
    /// As an INavigationGrid it passes coordinate calls straight to the dynamic grid, but
    /// IsWalkable also requires the footprint to fit. SearchRadius and SearchFollowing must
    /// therefore be set before a path search reads it.
    /// </summary>
    public sealed class AnimalHabitat : INavigationGrid
    {
        /// <summary>
        /// Holds the build-grid cells of the enclosure, without duplicates; centers holds each
        /// cell's placement center in the order the cells were first given.
        /// </summary>
        readonly HashSet<Vector2Int> interior = new HashSet<Vector2Int>();
        readonly List<Vector2> centers = new List<Vector2>();

        /// <summary>
        /// Starts at int.MinValue so that a first Configure normally rebuilds the cell sets.
        /// </summary>
        int revision = int.MinValue;
        DynamicNavigationGrid2D navigation;
        SettlementBuildGrid2D buildingGrid;
        /// <summary>
        /// Enclosed is true only when cells are given and the legacy flag is off; legacyYard is
        /// tested first in Contains, so it overrides both other modes.
        /// </summary>
        bool enclosed;
        bool legacyYard;

        /// <summary>
        /// Only IsWalkable reads these, so the navigation-grid view filters cells by this
        /// footprint.
        /// </summary>
        internal Vector2 SearchRadius;
        internal bool SearchFollowing;

        public Vector2 Home { get; private set; }

        public IReadOnlyList<Vector2> Centers => centers;
        public DynamicNavigationGrid2D Navigation => navigation;
        public bool IsAlive => navigation != null;
        public int CellCount => navigation.CellCount;
        public int NavigationVersion => navigation.NavigationVersion;

        /// <summary>
        /// References and flags are replaced on every call, but the cell sets are rebuilt only when
        /// the revision changes. With an equal revision and centers already filled, newly passed
        /// cells are ignored. With a new revision and null cells, both sets are cleared.
        /// </summary>
        public void Configure(Vector2 home, DynamicNavigationGrid2D nav,
            SettlementBuildGrid2D grid, List<Vector2Int> cells = null,
            int areaRevision = 0, bool legacy = false)
        {
            Home = home;
            navigation = nav;
            buildingGrid = grid;
            legacyYard = legacy;
            enclosed = cells != null && !legacy;

            if (revision == areaRevision && (centers.Count > 0 || cells == null)) return;
            revision = areaRevision;
            interior.Clear();
            centers.Clear();
            // If cells were given but the build grid is null, the sets stay empty while enclosed
            // may be true, so Contains returns false everywhere.
            if (cells == null || grid == null) return;

            foreach (var cell in cells)
                if (interior.Add(cell))
                    centers.Add(grid.GetPlacementCenter(cell, Vector2Int.one));
        }

        public bool Contains(Vector2 p)
        {
            // Uses an open square of half-width 5 around Home: with Home at (0,0), (4.9,-3) is
            // inside and (5,0) is not.
            if (legacyYard) return Mathf.Abs(p.x - Home.x) < 5f && Mathf.Abs(p.y - Home.y) < 5f;
            // Without an enclosure every point counts as inside, so only walkability and water
            // restrict it.
            if (!enclosed) return true;
            // Snaps the point to the one-cell anchor that contains it and looks that anchor up in
            // the enclosure set.
            return buildingGrid != null && interior.Contains(buildingGrid.SnapAnchor(p, Vector2Int.one));
        }

        /// <summary>
        /// Requires a walkable navigation cell at p, no water, and membership in the habitat; a
        /// following animal skips the habitat test.
        /// </summary>
        public bool Open(Vector2 p, bool following = false)
        {
            return navigation != null && navigation.TryWorldToIndex(p, out var i)
                && navigation.IsWalkable(i) && !WaterFootprint.Contains(p)
                && (following || Contains(p));
        }

        /// <summary>
        /// Probes the center and four axis points. Walkability probes are pulled in by the grid's
        /// AgentClearance, clamped at zero, while containment probes use the full radius. Example:
        /// radius (1, 0.5) and clearance 0.3 give walk probes at ±0.7 x and ±0.2 y, and containment
        /// probes at ±1 x and ±0.5 y.
        /// </summary>
        public bool Fits(Vector2 p, Vector2 radius, bool following = false)
        {
            var b = new Vector2(
                Mathf.Max(0f, radius.x - (navigation != null ? navigation.AgentClearance : 0f)),
                Mathf.Max(0f, radius.y - (navigation != null ? navigation.AgentClearance : 0f)));
            return Open(p, following) && Open(p + Vector2.right * b.x, following)
                && Open(p - Vector2.right * b.x, following)
                && Open(p + Vector2.up * b.y, following)
                && Open(p - Vector2.up * b.y, following)
                && (following || (Contains(p + Vector2.right * radius.x)
                                && Contains(p - Vector2.right * radius.x)
                                && Contains(p + Vector2.up * radius.y)
                                && Contains(p - Vector2.up * radius.y)));
        }

        /// <summary>
        /// Scans every build cell under the footprint padded by 0.4 on each side. It returns true
        /// as soon as an occupant carries a gate whose BlocksFootprint reports a block. Without a
        /// build grid nothing can block.
        /// </summary>
        internal bool BlockedByGate(Vector2 point, Vector2 radius)
        {
            if (buildingGrid == null) return false;
            var a = buildingGrid.SnapAnchor(point - radius - Vector2.one * 0.4f, Vector2Int.one);
            var b = buildingGrid.SnapAnchor(point + radius + Vector2.one * 0.4f, Vector2Int.one);
            for (int y = a.y; y <= b.y; y++)
                for (int x = a.x; x <= b.x; x++)
                    if (buildingGrid.TryGetOccupant(new Vector2Int(x, y), out var o)
                     && o.TryGetComponent<LivestockGate2D>(out var gate)
                     && gate.BlocksFootprint(point, radius))
                        return true;
            return false;
        }

        /// <summary>
        /// Works in three stages: the requested point itself, then the nearest enclosure center
        /// that fits (skipped while following), then a ring search on the navigation grid. The ring
        /// search runs only when the habitat is not enclosed or the animal is following. When false
        /// is returned, point is still near.
        /// </summary>
        public bool TrySpawn(Vector2 near, Vector2 radius, out Vector2 point, bool following = false)
        {
            point = near;
            if (Fits(near, radius, following)) return true;
            float best = float.PositiveInfinity;
            foreach (var c in centers)
                if (!following && Fits(c, radius) && (c - near).sqrMagnitude < best)
                {
                    best = (c - near).sqrMagnitude;
                    point = c;
                }
            if (best < float.PositiveInfinity) return true;
            if ((enclosed && !following) || navigation == null || !navigation.TryWorldToIndex(near, out int index)) return false;
            navigation.GetCoordinates(index, out int mx, out int my);
            // Visits only the border cells of a square of Chebyshev radius r, 8 cells at r=1 and
            // 16 at r=2, row by row from dy=-r. It stops at the first cell center that fits, out
            // to 12 cells.
            for (int r = 1; r <= 12; r++)
                for (int dy = -r; dy <= r; dy++)
                    for (int dx = -r; dx <= r; dx++)
                        if (Mathf.Abs(dx) != r && Mathf.Abs(dy) != r) continue;
                        else if (navigation.TryCoordinatesToIndex(mx + dx, my + dy, out var i) && Fits(navigation.GetCellCenter(i), radius, following))
                        {
                            point = navigation.GetCellCenter(i);
                            return true;
                        }
            return false;
        }

        /// <summary>
        /// In an enclosure it draws up to 8 random centers and returns the first one within radius
        /// of around, otherwise the last draw. Elsewhere it picks a random direction at a distance
        /// from 0.6 up to radius, or up to 5 in a legacy yard.
        /// </summary>
        public Vector2 Sample(AnimalBehaviorState state, Vector2 around, float radius)
        {
            if (enclosed && centers.Count > 0)
            {
                var last = centers[0];
                for (int attempt = 0; attempt < 8; attempt++)
                {
                    // The Min clamps the index so that a draw at the upper bound still maps to the
                    // last center.
                    var candidate = centers[Mathf.Min(centers.Count - 1, (int)state.Range(0f, centers.Count))];
                    last = candidate;
                    if ((candidate - around).sqrMagnitude < radius * radius) return candidate;
                }
                return last;
            }
            float a = state.Range(0f, Mathf.PI * 2f);
            return around + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * state.Range(0.6f, legacyYard ? 5f : radius);
        }

        /// <summary>
        /// Makes pathfinding treat a cell as open only if the whole search footprint fits at its
        /// center.
        /// </summary>
        public bool IsWalkable(int index) => navigation.IsWalkable(index) && Fits(navigation.GetCellCenter(index), SearchRadius, SearchFollowing);
        public Vector2 GetCellCenter(int index) => navigation.GetCellCenter(index);
        public bool TryCoordinatesToIndex(int x, int y, out int index) => navigation.TryCoordinatesToIndex(x, y, out index);
        public void GetCoordinates(int index, out int x, out int y) => navigation.GetCoordinates(index, out x, out y);
        public bool IsPathDirty(List<int> pathCells, int fromIndex, int pathVersion)
            => navigation.IsPathDirty(pathCells, fromIndex, pathVersion);
    }

    /// <summary>
    /// Per-species tuning for the procedural rig. Lift values are in sprite pixels and are
    /// converted to world units with the pose's pixels per unit.
    /// </summary>
    [CreateAssetMenu(menuName = "Settlement/Animal Motion")]
    public sealed class AnimalMotionDefinition : ScriptableObject
    {
        [Min(0.1f)] public float cycleDistance = 1.2f;
        [Range(0f, 3f)] public float walkLiftPixels = 0.65f;
        [Range(0f, 4f)] public float runLiftPixels = 1.6f;
        [Range(0f, 6f)] public float walkTilt = 1.5f;
        [Range(0f, 6f)] public float runTilt = 3f;
        public bool nativeFacesLeft = true;
        public Sprite idle; public Sprite graze; public Sprite rest; public Sprite hurt; public Sprite dead;
        public Sprite shadow;
        public Material material;

        /// <summary>
        /// Caches one loaded asset per species. Unity's object truthiness makes a destroyed asset
        /// load again.
        /// </summary>
        static AnimalMotionDefinition sheep, pig, cow;

        /// <summary>
        /// Any species other than the three listed returns null, and the rig then falls back to its
        /// plain sprite.
        /// </summary>
        public static AnimalMotionDefinition ForSpecies(string species)
        {
            return species switch
            {
                "sheep" => sheep ? sheep : sheep = Presentation.ArtResources.Load<AnimalMotionDefinition>("Animals/Sheep"),
                "pig" => pig ? pig : pig = Presentation.ArtResources.Load<AnimalMotionDefinition>("Animals/Pig"),
                "cow" => cow ? cow : cow = Presentation.ArtResources.Load<AnimalMotionDefinition>("Animals/Cow"),
                _ => null
            };
        }

        /// <summary>
        /// A missing pose sprite falls back to idle, so only idle must be assigned for every
        /// activity to show something.
        /// </summary>
        public Sprite Pose(AnimalActivity action) => action switch
        {
            AnimalActivity.Graze => graze != null ? graze : idle,
            AnimalActivity.Rest => rest != null ? rest : idle,
            AnimalActivity.Hurt => hurt != null ? hurt : idle,
            AnimalActivity.Dead => dead != null ? dead : idle,
            _ => idle
        };
    }

    /// <summary>
    /// One animal's visuals. Root carries the sorting group and shadow; Visual is tilted and lifted
    /// under it, and Image holds the sprite. With a livestock profile, frames come from the
    /// profile; otherwise the definition or fallback sprite is bobbed and tilted procedurally.
    /// </summary>
    public sealed class AnimalRig2D : IDisposable
    {
        public Transform Root { get; }
        public Transform Visual { get; }
        public SpriteRenderer Image { get; }
        public SpriteRenderer Shadow { get; }
        public AnimalMotionDefinition Definition { get; }
        public float GaitPhase { get; private set; }
        public bool FacingRight { get; private set; }
        public float Elapsed { get; private set; }

        readonly SortingGroup sorting;
        readonly float offset;
        readonly float fallbackFoot;
        readonly LivestockAnimationProfile livestockArt;
        internal LivestockCoat Coat { get; set; }
        LivestockFacing livestockFacing, pendingFacing;
        AnimalActivity renderedActivity;
        float directionTravel, poseSeconds, stoppedSeconds;
        bool positioned;
        Vector2 previousGround;
        float movementBlend, lateralTravel;

        public AnimalRig2D(Transform parent, string id, AnimalMotionDefinition definition, Sprite fallback = null)
            : this(parent, id, definition, fallback, null)
        {
        }

        internal AnimalRig2D(Transform parent, string id, AnimalMotionDefinition definition, Sprite fallback,
            LivestockAnimationProfile livestockArt)
        {
            Definition = definition;
            this.livestockArt = livestockArt;
            // FNV-1a hash of the id, reduced to a phase in [0, 2π), so that animals with different
            // ids sway and bob out of step. A null id hashes like an empty one.
            uint hash = 2166136261u;
            foreach (char c in id ?? "") hash = (hash ^ c) * 16777619u;
            offset = (hash % 997u) / 997f * Mathf.PI * 2f;

            Root = new GameObject("Animal " + id).transform;
            Root.SetParent(parent, false);
            sorting = Root.gameObject.AddComponent<SortingGroup>();
            Visual = new GameObject("Rigid visual").transform;
            Visual.SetParent(Root, false);

            Image = new GameObject("Original pixels").AddComponent<SpriteRenderer>();
            Image.transform.SetParent(Visual, false);
            Image.sprite = definition != null ? definition.idle : fallback;
            Root.gameObject.AddComponent<TopDownActionRPG.Presentation.VillageOcclusionActor2D>()
                .Configure(sorting, new[] { Image });
            // Only on the plain fallback path is the visual raised by half the sprite's bounds
            // height.
            if (livestockArt == null && definition == null && fallback != null) fallbackFoot = fallback.bounds.extents.y;

            Shadow = new GameObject("Ground shadow").AddComponent<SpriteRenderer>();
            Shadow.transform.SetParent(Root, false);
            Shadow.sortingOrder = -1;
            Shadow.sprite = definition != null ? definition.shadow : null;
            Shadow.color = new Color(0, 0, 0, 0.17f);

            if (definition != null && definition.material != null)
                Image.sharedMaterial = definition.material;

            // A profile without a definition borrows the sheep shadow and, if it loads, the
            // SettlementLit material.
            if (livestockArt != null && definition == null)
            {
                Shadow.sprite = AnimalMotionDefinition.ForSpecies("sheep")?.shadow;
                var scene = Presentation.ArtResources.Load<Material>("Environment/SettlementLit");
                if (scene != null) Image.sharedMaterial = scene;
            }
        }

        public void SetVisible(bool visible)
        {
            if (Root != null) Root.gameObject.SetActive(visible);
        }

        /// <summary>
        /// Meant to be called once per frame with the animal's ground position. It compares the
        /// position with the previous call to get the step that drives gait and facing.
        /// </summary>
        public void Present(Vector2 position, AnimalActivity action, float dt,
            float scale = 1f, Color? tint = null, Vector2? lookAt = null)
        {
            // Clamping to 0.25 s keeps a long frame from overshooting the blends and timers.
            dt = Mathf.Clamp(dt, 0f, 0.25f);
            // The first call has no previous position, so it counts as no movement.
            var step = positioned ? position - previousGround : Vector2.zero;
            previousGround = position;
            // A jump of more than 2 units counts as a teleport and does not advance the gait or
            // change facing.
            bool teleported = step.magnitude > 2f;
            Root.position = position;
            Root.localScale = Vector3.one * scale;
            // Higher ground y gives a lower order, so animals further up draw behind: y=3 gives
            // 470 and y=-2 gives 520.
            sorting.sortingOrder = 500 - Mathf.RoundToInt(position.y * 10f);
            positioned = true;
            // The gait advances only for a real, non-teleport step while walking, running or
            // following.
            bool legacyGait = !teleported && step.sqrMagnitude > 0.0000001f
                && (action == AnimalActivity.Walk || action == AnimalActivity.Run || action == AnimalActivity.Follow);
            if (dt > 0f)
            {
                Elapsed += dt;
                if (legacyGait)
                {
                    float cycle = livestockArt != null
                        ? livestockArt.CycleDistance(Coat)
                        : Definition != null ? Definition.cycleDistance : 1.2f;
                    // Advances one full cycle per cycle distance travelled: a 0.3 step with cycle
                    // 1.2 adds π/2.
                    GaitPhase = Mathf.Repeat(GaitPhase + step.magnitude / cycle * Mathf.PI * 2f, Mathf.PI * 2f);
                    if (livestockArt != null)
                    {
                        TrackHeading(step);
                    }
                    else if (Mathf.Abs(step.x) > Mathf.Abs(step.y) * 0.22f)
                    {
                        // Sums x travel while its sign holds and restarts on a reversal; facing
                        // flips only after 0.06 units of travel. A mostly vertical step, with |x|
                        // at most 0.22|y|, resets the sum.
                        lateralTravel = Mathf.Sign(lateralTravel) == Mathf.Sign(step.x) ? lateralTravel + step.x : step.x;
                        if (Mathf.Abs(lateralTravel) > 0.06f) FacingRight = lateralTravel > 0f;
                    }
                    else lateralTravel = 0f;
                }
                if (livestockArt == null)
                {
                    // Fades the bob and tilt in or out over 0.16 s of frame time.
                    movementBlend = Mathf.MoveTowards(movementBlend, legacyGait ? 1f : 0f, dt / 0.16f);
                }
                else
                {
                    // Counts how long the animal has been still, so that the authored path can
                    // switch to idle after a short pause.
                    stoppedSeconds = legacyGait ? 0f : stoppedSeconds + dt;
                }
            }

            if (livestockArt != null)
            {
                PresentAuthored(action, dt, tint ?? Color.white, lookAt.HasValue ? lookAt.Value - position : Vector2.zero);
                return;
            }

            var pose = Definition != null ? Definition.Pose(action) : Image.sprite;
            // While tended or grazing, the animal turns toward lookAt only when it is more than
            // 0.12 units away horizontally.
            if (action == AnimalActivity.Tended || action == AnimalActivity.Graze)
                if (lookAt.HasValue && Mathf.Abs(lookAt.Value.x - position.x) > 0.12f)
                    FacingRight = lookAt.Value.x > position.x;
            Image.sprite = pose;
            Image.color = tint ?? Color.white;
            // Sprites face left natively unless the definition says otherwise, so flipping shows
            // them facing right.
            Image.flipX = Definition == null || Definition.nativeFacesLeft ? FacingRight : !FacingRight;

            float ppu = pose != null ? pose.pixelsPerUnit : 16f;
            bool run = action == AnimalActivity.Run;
            float lift = Definition != null ? run ? Definition.runLiftPixels : Definition.walkLiftPixels : 0.4f;
            float tilt = Definition != null ? run ? Definition.runTilt : Definition.walkTilt : 1f;
            float wave = Mathf.Sin(GaitPhase);
            float rotation = wave * tilt * movementBlend;
            // Converts the lift from pixels to units: a walk lift of 0.65 at 16 ppu, at the wave
            // peak with full blend, raises the visual by about 0.041.
            float vertical = Mathf.Abs(wave) * lift / ppu * movementBlend;
            if (action == AnimalActivity.Graze) rotation += Mathf.Sin(Elapsed * 2.2f + offset) * 0.7f;
            if (action == AnimalActivity.Alert) rotation -= 0.6f;
            if (action == AnimalActivity.Idle || action == AnimalActivity.Tended)
                vertical += (Mathf.Sin(Elapsed * 1.7f + offset) + 1f) * 0.06f / ppu;
            if (action == AnimalActivity.Dead || action == AnimalActivity.Rest)
            {
                // A dead animal without a definition lies tilted 75 degrees; otherwise dead and
                // resting animals stay upright and flat.
                rotation = action == AnimalActivity.Dead && Definition == null ? 75f : 0f;
                vertical = 0f;
            }
            // Raises the visual by half the sprite width times |sin(rotation)| so a tilted sprite
            // does not sink: at 75 degrees with half-width 0.5 that is about 0.48.
            float silhouette = pose != null
                ? pose.bounds.extents.x * Mathf.Abs(Mathf.Sin(rotation * Mathf.Deg2Rad))
                : 0f;
            Visual.localPosition = new Vector3(0f, vertical + silhouette + fallbackFoot);
            Visual.localRotation = Quaternion.Euler(0, 0, rotation);
            Visual.localScale = Vector3.one;
            Shadow.transform.localScale = new Vector3(0.8f, 0.8f, 1f);
        }

        /// <summary>
        /// Ties go to the horizontal direction, so a zero delta yields Right.
        /// </summary>
        static LivestockFacing Heading(Vector2 delta)
        {
            if (Mathf.Abs(delta.x) >= Mathf.Abs(delta.y))
                return delta.x >= 0f ? LivestockFacing.Right : LivestockFacing.Left;
            return delta.y >= 0f ? LivestockFacing.Back : LivestockFacing.Front;
        }

        /// <summary>
        /// A new heading is adopted only after 0.07 units of travel in that direction, which damps
        /// jitter. Front and back headings keep the last left/right flag.
        /// </summary>
        void TrackHeading(Vector2 delta)
        {
            var candidate = Heading(delta);
            if (candidate != pendingFacing)
            {
                pendingFacing = candidate;
                directionTravel = 0f;
            }
            directionTravel += delta.magnitude;
            if (directionTravel < 0.07f) return;
            livestockFacing = candidate;
            if (candidate == LivestockFacing.Right || candidate == LivestockFacing.Left)
                FacingRight = candidate == LivestockFacing.Right;
        }

        /// <summary>
        /// A moving activity shown after more than 0.14 s stopped is drawn as idle. Pose time
        /// restarts whenever the drawn activity changes.
        /// </summary>
        void PresentAuthored(AnimalActivity action, float dt, Color tint, Vector2 target)
        {
            if ((action == AnimalActivity.Walk || action == AnimalActivity.Follow || action == AnimalActivity.Run)
                && stoppedSeconds > 0.14f) action = AnimalActivity.Idle;
            if (action != renderedActivity)
            {
                renderedActivity = action;
                poseSeconds = 0f;
            }
            else poseSeconds += dt;
            var facing = livestockFacing;
            // Grazing or tended animals face the target when it is more than 0.2 units away
            // (squared 0.04).
            if ((action == AnimalActivity.Graze || action == AnimalActivity.Tended) && target.sqrMagnitude > 0.04f)
                facing = Heading(target);
            float phase = poseSeconds + (action == AnimalActivity.Idle ? offset : 0f);
            Image.sprite = livestockArt.Frame(Coat, action, facing, FacingRight, phase,
                GaitPhase / (Mathf.PI * 2f), out bool reversed);
            // The profile reports whether the chosen frame must be mirrored.
            Image.flipX = reversed;
            Image.color = action == AnimalActivity.Hurt
                ? tint * new Color(1f, 0.68f, 0.68f) : tint;
            Shadow.transform.localScale = livestockArt.ShadowScale(Coat);
            // The shadow fades with the tint's alpha.
            Shadow.color = new Color(0, 0, 0, 0.17f * tint.a);
        }

        /// <summary>
        /// Destroying Root also removes the visual, image and shadow children.
        /// </summary>
        public void Dispose()
        {
            if (Root != null) UnityEngine.Object.Destroy(Root.gameObject);
        }
    }
}
