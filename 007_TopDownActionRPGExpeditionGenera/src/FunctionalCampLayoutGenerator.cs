/*
 * Builds a seeded, grid-based camp map in a fixed sequence of stages that all draw from one
 * Random. The stages are: a plan of eight anchor points, yard blobs carved around them, one-cell
 * roads linking them through a square plaza ring, dilation of the yard, a gap-filling pass that
 * smooths its outline, wall edges on every exposed yard side, a main gate on the approach side,
 * archetype-specific fence gaps or an inner ward, and finally markers. Stages share the CampLayout
 * sets Yard, Roads, Walls, OuterBoundary and InnerWalls, and each later stage reads them as
 * earlier ones left them. Walls are lattice edges between cell corners, where cell (x, y) spans
 * corners (x, y) to (x + 1, y + 1). Because every stage consumes the same random stream, adding or
 * removing any draw shifts every later choice for a given seed.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TopDownActionRPG.Expedition.Generation
{
    internal sealed class FunctionalCampLayoutGenerator
    {
        /// <summary>
        /// The four edge-sharing neighbour offsets (+y, +x, -y, -x); the notch and perimeter tests
        /// that use them never count diagonal contact.
        /// </summary>
        private static readonly GridPoint[] CardinalDirections =
        {
            new GridPoint(0, 1), new GridPoint(1, 0), new GridPoint(0, -1), new GridPoint(-1, 0)
        };

        /// <summary>
        /// Runs each stage once, in order, and returns the filled layout. Validation throws
        /// ArgumentOutOfRangeException before any work. InvalidOperationException comes from later
        /// stages when no gate side exists or a marker cannot be placed.
        /// </summary>
        public CampLayout Generate(
            CampGenerationSettings settings,
            CampArchetype archetype,
            int seed)
        {
            ValidateSettings(settings);
            // Multiplication binds tighter than XOR, so this is (seed * 397) XOR (archetype *
            // 7919) XOR a constant. The archetype term makes one seed give different streams for
            // different archetypes. Large seeds wrap in the default unchecked int arithmetic.
            var random = new Random(seed * 397 ^ (int)archetype * 7919 ^ 20903);
            // Approach is only ever Left or Right here. CreatePlan mirrors x coordinates for
            // Right, and the main gate, inner gate and player point are all placed on this side.
            var approach = random.Next(2) == 0
                ? ApproachSide.Left
                : ApproachSide.Right;
            var layout = new CampLayout(settings, archetype, seed, approach);
            var plan = CreatePlan(layout, random);
            CarveFunctionalAreas(layout, plan, random);
            CarveRoadNetwork(layout, plan, random);
            // Dilation runs after roads are merged into Yard, so road cells also widen the ground
            // around them.
            ExpandCampGround(layout, ExpansionFor(archetype));
            ApplyDefensiveEnvelope(layout);
            // Walls are traced from the yard as it stands at this point, so any later yard change
            // would leave them out of step.
            BuildOuterBoundary(layout);
            var gate = CreateMainGate(layout, plan.Entry);
            // OpenOutpost gets extra fence gaps and FortifiedHold gets a walled ward around the
            // leader; any other archetype gets neither.
            if (archetype == CampArchetype.OpenOutpost)
                CreateScatteredFenceGaps(layout, gate, random);
            if (archetype == CampArchetype.FortifiedHold)
                BuildLeaderWard(layout, plan.Leader);
            // Content comes last because placement checks Yard, Roads and Walls, including any
            // ward walls just added.
            PlaceCampContent(layout, plan, gate, random);
            return layout;
        }

        /// <summary>
        /// The inner-area test is the binding size rule: with Margin 5 the map must be at least 44
        /// by 36 cells. PlayerAssemblyDistance must be at least 4 and below Margin, so any Margin
        /// under 5 always fails the last check.
        /// </summary>
        private static void ValidateSettings(CampGenerationSettings settings)
        {
            if (settings.Width < 34 || settings.Height < 26)
            {
                throw new ArgumentOutOfRangeException(nameof(settings),
                    "The functional camp generator requires at least 34x26 cells.");
            }
            if (settings.Margin < 2)
                throw new ArgumentOutOfRangeException(nameof(settings), "The camp margin must be at least two cells.");
            var innerWidth = settings.Width - settings.Margin * 2;
            var innerHeight = settings.Height - settings.Margin * 2;
            if (innerWidth < 34 || innerHeight < 26)
            {
                throw new ArgumentOutOfRangeException(nameof(settings),
                    "The playable camp area inside the map margin must be at least 34x26 cells.");
            }
            if (settings.PlayerAssemblyDistance < 4 ||
                settings.PlayerAssemblyDistance >= settings.Margin)
            {
                throw new ArgumentOutOfRangeException(nameof(settings),
                    "The player assembly distance must be at least four cells and smaller than the camp margin.");
            }
        }

        /// <summary>
        /// Immutable bundle of the eight anchor points chosen by CreatePlan. The same points drive
        /// zone carving, road routing, the gate search and marker placement.
        /// </summary>
        private readonly struct CampPlan
        {
            public CampPlan(GridPoint entry, GridPoint center, GridPoint leader,
                GridPoint storage, GridPoint tentsA, GridPoint tentsB,
                GridPoint guardA, GridPoint guardB)
            {
                Entry = entry; Center = center; Leader = leader; Storage = storage;
                TentsA = tentsA; TentsB = tentsB; GuardA = guardA; GuardB = guardB;
            }
            public GridPoint Entry { get; }
            public GridPoint Center { get; }
            public GridPoint Leader { get; }
            public GridPoint Storage { get; }
            public GridPoint TentsA { get; }
            public GridPoint TentsB { get; }
            public GridPoint GuardA { get; }
            public GridPoint GuardB { get; }
        }

        /// <summary>
        /// Picks anchors in an approach-neutral frame: x counts inward from the approach edge of
        /// the margin and y is absolute, so one set of offsets serves both sides. Entry sits near
        /// the approach edge, the plaza near the middle and the leader near the far edge. Storage
        /// lands on the opposite side of the centre row from both tent groups, because direction
        /// flips their y offsets together.
        /// </summary>
        private static CampPlan CreatePlan(CampLayout layout, Random random)
        {
            int width = layout.Settings.Width;
            int height = layout.Settings.Height;
            int innerWidth = width - layout.Settings.Margin * 2;
            int campLeft = layout.Settings.Margin;
            int campRight = width - layout.Settings.Margin - 1;
            // Example with Width 40 and Margin 3: campLeft is 3 and campRight 36, so Canonical(4,
            // y) gives x 7 for a Left approach and 32 for Right. Results are clamped to at least
            // Margin + 3 from every map edge, here x in 6..33.
            GridPoint Canonical(int x, int y)
            {
                var point = new GridPoint(
                    layout.Approach == ApproachSide.Left ? campLeft + x : campRight - x, y);
                return ClampPoint(layout, point, layout.Settings.Margin + 3);
            }

            // Random.Next upper bounds are exclusive, so Next(-2, 3) yields -2 to 2. The centre
            // row therefore lies within two rows of the map's middle.
            int center = height / 2 + random.Next(-2, 3);
            int direction = random.Next(2) == 0 ? -1 : 1;
            var entry = Canonical(4, center + random.Next(-2, 3));
            var centerPlaza = Canonical(innerWidth / 2 - 1 + random.Next(-2, 3), center + random.Next(-1, 2));
            var leader = Canonical(innerWidth - 7 + random.Next(-1, 2), center + random.Next(-5, 6));
            var storage = Canonical(innerWidth / 2 + random.Next(4, 8), center + direction * random.Next(5, 8));
            var tentsA = Canonical(innerWidth / 2 + random.Next(-5, 1), center - direction * random.Next(6, 9));
            var tentsB = Canonical(innerWidth / 2 + random.Next(5, 10), center - direction * random.Next(5, 8));
            // Guards use the clamped entry row, so they sit 4 to 6 rows either side of the real
            // entry and 8 to 11 cells inward from the approach edge, before their own clamp.
            var guardA = Canonical(random.Next(8, 12), entry.Y - random.Next(4, 7));
            var guardB = Canonical(random.Next(8, 12), entry.Y + random.Next(4, 7));

            return new CampPlan(
                entry, centerPlaza, leader, storage, tentsA, tentsB, guardA, guardB);
        }

        /// <summary>
        /// Adds the eight zones to layout.Zones in a fixed order and carves each into Yard;
        /// overlapping blobs simply merge. Larger archetypes widen the plaza, leader, storage and
        /// tent zones by one cell, and the default branch also adds one lobe to the plaza, leader
        /// and tent zones. Entry and guard zones keep the same size everywhere.
        /// </summary>
        private static void CarveFunctionalAreas(
            CampLayout layout,
            CampPlan plan,
            Random random)
        {
            var (extraRadius, extraLobes) = layout.Archetype switch
            {
                CampArchetype.OpenOutpost => (0, 0),
                CampArchetype.Stockade => (1, 0),
                _ => (1, 1)
            };

            AddZone(layout, random, CampZoneKind.Entry, plan.Entry, 3, 2, 2);
            AddZone(layout, random, CampZoneKind.CentralPlaza,
                plan.Center, 5 + extraRadius, 4 + extraLobes, 5);
            AddZone(layout, random, CampZoneKind.LeaderWard,
                plan.Leader, 4 + extraRadius, 3 + extraLobes, 4);
            AddZone(layout, random, CampZoneKind.Storage, plan.Storage,
                4 + extraRadius, 3, 3);
            AddZone(layout, random, CampZoneKind.Tents, plan.TentsA,
                5 + extraRadius, 3 + extraLobes, 4);
            AddZone(layout, random, CampZoneKind.Tents, plan.TentsB,
                4 + extraRadius, 3 + extraLobes, 3);
            AddZone(layout, random, CampZoneKind.GuardPost, plan.GuardA, 3, 2, 2);
            AddZone(layout, random, CampZoneKind.GuardPost, plan.GuardB, 3, 2, 2);
        }

        /// <summary>
        /// The zone records only its base ellipse radii, while CarveBlob may carve lobes beyond
        /// them. Zones therefore give an area's anchor and nominal size, not its exact cell set.
        /// </summary>
        private static void AddZone(
            CampLayout layout,
            Random random,
            CampZoneKind kind,
            GridPoint center,
            int radiusX,
            int radiusY,
            int lobes)
        {
            var zone = new CampZone(kind, center, radiusX, radiusY);
            layout.Zones.Add(zone);
            CarveBlob(layout, random, zone, lobes);
        }

        /// <summary>
        /// Each lobe is an ellipse whose centre shifts by up to half the base radius (at least one
        /// cell). Its radii run from half the base radius (at least 2) to the base radius (at least
        /// 3). For a guard zone with radii 3 and 2, offsets are -1..1 on both axes and both lobe
        /// radii are 2..3, so lobes can be taller than the base ellipse.
        /// </summary>
        private static void CarveBlob(
            CampLayout layout,
            Random random,
            CampZone zone,
            int lobes)
        {
            FillEllipse(layout, layout.Yard, zone.Center, zone.RadiusX, zone.RadiusY);
            for (int i = 0; i < lobes; i++)
            {
                var offset = new GridPoint(
                    zone.Center.X + random.Next(-Math.Max(1, zone.RadiusX / 2), Math.Max(1, zone.RadiusX / 2) + 1),
                    zone.Center.Y + random.Next(-Math.Max(1, zone.RadiusY / 2), Math.Max(1, zone.RadiusY / 2) + 1));
                int lobeX = random.Next(Math.Max(2, zone.RadiusX / 2), Math.Max(3, zone.RadiusX) + 1);
                int lobeY = random.Next(Math.Max(2, zone.RadiusY / 2), Math.Max(3, zone.RadiusY) + 1);
                FillEllipse(layout, layout.Yard, offset, lobeX, lobeY);
            }
        }

        /// <summary>
        /// Builds a hub-and-spoke network of one-cell-wide roads. Each area gets an anchor four
        /// steps from the plaza centre toward it, and a noisy path joins that anchor to the area;
        /// the entry path starts at the entry, while the others start at their anchor. A 7 by 7
        /// square ring outlines the plaza, and a short L-path joins each anchor to its nearest ring
        /// cell. Guard posts branch from the entry, not the plaza.
        /// </summary>
        private static void CarveRoadNetwork(
            CampLayout layout,
            CampPlan plan,
            Random random)
        {
            var entryAnchor = AreaAnchor(layout, plan.Center, plan.Entry, 4);
            var leaderAnchor = AreaAnchor(layout, plan.Center, plan.Leader, 4);
            var storageAnchor = AreaAnchor(layout, plan.Center, plan.Storage, 4);
            var tentAAnchor = AreaAnchor(layout, plan.Center, plan.TentsA, 4);
            var tentBAnchor = AreaAnchor(layout, plan.Center, plan.TentsB, 4);

            CarveNoisyPath(layout, random, plan.Entry, entryAnchor, 0);
            CarveNoisyPath(layout, random, leaderAnchor, plan.Leader, 0);
            CarveNoisyPath(layout, random, storageAnchor, plan.Storage, 0);
            CarveNoisyPath(layout, random, tentAAnchor, plan.TentsA, 0);
            CarveNoisyPath(layout, random, tentBAnchor, plan.TentsB, 0);

            CarvePlazaRing(layout, plan.Center, 3);
            foreach (var anchor in new[] { entryAnchor, leaderAnchor, storageAnchor, tentAAnchor, tentBAnchor })
            {
                var target = NearestPlazaPoint(plan.Center, anchor, 3);
                CarveManhattanPath(layout, random, anchor, target, 0);
            }

            CarveNoisyPath(layout, random, plan.Entry, plan.GuardA, 0);
            CarveNoisyPath(layout, random, plan.Entry, plan.GuardB, 0);
            // Merging makes every road cell part of the yard even where a path leaves the carved
            // blobs. Roads are still kept as a separate set so that placement can avoid them.
            layout.Yard.UnionWith(layout.Roads);
        }

        /// <summary>
        /// Paths shorter than 10 in Manhattan distance get a single L. Longer ones pass through one
        /// bend placed 35–65% of the way along each axis independently, with an extra -2..2 row
        /// jitter, clamped inside the margin. Example: start (5, 10), end (25, 14), both fractions
        /// 0.5 and no jitter give bend (15, 12), carved as two L-shaped legs.
        /// </summary>
        private static void CarveNoisyPath(
            CampLayout layout,
            Random random,
            GridPoint start,
            GridPoint end,
            int radius)
        {
            if (ManhattanDistance(start, end) < 10)
            {
                CarveManhattanPath(layout, random, start, end, radius);
                return;
            }

            double fraction = 0.35 + random.NextDouble() * 0.30;
            var bend = new GridPoint(
                (int)Math.Round(start.X + (end.X - start.X) * fraction),
                (int)Math.Round(start.Y + (end.Y - start.Y) * (0.35 + random.NextDouble() * 0.30)) +
                random.Next(-2, 3));
            bend = ClampPoint(layout, bend, 2);
            CarveManhattanPath(layout, random, start, bend, radius);
            CarveManhattanPath(layout, random, bend, end, radius);
        }

        /// <summary>
        /// A coin flip chooses whether the L runs along x first (corner at end.X, start.Y) or along
        /// y first. Either corner shares a row or column with both endpoints, which CarveAxisPath
        /// needs.
        /// </summary>
        private static void CarveManhattanPath(
            CampLayout layout,
            Random random,
            GridPoint start,
            GridPoint end,
            int radius)
        {
            var corner = random.Next(2) == 0
                ? new GridPoint(end.X, start.Y)
                : new GridPoint(start.X, end.Y);
            CarveAxisPath(layout, start, corner, radius);
            CarveAxisPath(layout, corner, end, radius);
        }

        /// <summary>
        /// Steps one cell at a time from start to end, both included, stamping a disk at each cell.
        /// It expects start and end on the same row or column.
        /// </summary>
        private static void CarveAxisPath(
            CampLayout layout,
            GridPoint start,
            GridPoint end,
            int radius)
        {
            int stepX = Math.Sign(end.X - start.X);
            int stepY = Math.Sign(end.Y - start.Y);
            var current = start;
            AddRoadDisk(layout, current, radius);
            while (current != end)
            {
                current = new GridPoint(current.X + stepX, current.Y + stepY);
                AddRoadDisk(layout, current, radius);
            }
        }

        /// <summary>
        /// Radius 0 marks only the centre cell, because FillEllipse divides by at least 1. Cells
        /// outside the margin are dropped without notice.
        /// </summary>
        private static void AddRoadDisk(CampLayout layout, GridPoint center, int radius)
        {
            FillEllipse(layout, layout.Roads, center, radius, radius);
        }

        /// <summary>
        /// Marks the outline of a (2r + 1)-square around the plaza centre: full top and bottom
        /// rows, then side columns without their end cells so corners are not added twice. Radius 3
        /// gives 24 cells.
        /// </summary>
        private static void CarvePlazaRing(CampLayout layout, GridPoint center, int radius)
        {
            for (int x = center.X - radius; x <= center.X + radius; x++)
            {
                AddRoadDisk(layout, new GridPoint(x, center.Y - radius), 0);
                AddRoadDisk(layout, new GridPoint(x, center.Y + radius), 0);
            }
            for (int y = center.Y - radius + 1; y < center.Y + radius; y++)
            {
                AddRoadDisk(layout, new GridPoint(center.X - radius, y), 0);
                AddRoadDisk(layout, new GridPoint(center.X + radius, y), 0);
            }
        }

        /// <summary>
        /// Lists the same outline cells as CarvePlazaRing, without the margin check, and returns
        /// the one with least squared distance to source. OrderBy is stable, so ties go to the
        /// earlier listed cell: top before bottom at each x, then the side columns.
        /// </summary>
        private static GridPoint NearestPlazaPoint(
            GridPoint center,
            GridPoint source,
            int radius)
        {
            var points = new List<GridPoint>();
            for (int x = center.X - radius; x <= center.X + radius; x++)
            {
                points.Add(new GridPoint(x, center.Y - radius));
                points.Add(new GridPoint(x, center.Y + radius));
            }
            for (int y = center.Y - radius + 1; y < center.Y + radius; y++)
            {
                points.Add(new GridPoint(center.X - radius, y));
                points.Add(new GridPoint(center.X + radius, y));
            }
            return points.OrderBy(point => DistanceSquared(point, source)).First();
        }

        /// <summary>
        /// Each iteration grows Yard by one cell in all eight directions, clipped to the margin.
        /// The new set is built only from cells present at the start of the iteration, so growth
        /// does not cascade within one pass and two iterations widen the yard by exactly two cells.
        /// </summary>
        private static void ExpandCampGround(CampLayout layout, int iterations)
        {
            for (int iteration = 0; iteration < iterations; iteration++)
            {
                var expanded = new HashSet<GridPoint>(layout.Yard);
                foreach (var point in layout.Yard)
                {
                    for (int y = -1; y <= 1; y++)
                    {
                        for (int x = -1; x <= 1; x++)
                        {
                            var candidate = new GridPoint(point.X + x, point.Y + y);
                            if (IsInsideMargin(layout, candidate))
                                expanded.Add(candidate);
                        }
                    }
                }

                layout.Yard.Clear();
                layout.Yard.UnionWith(expanded);
            }
        }

        /// <summary>
        /// One ring of growth for OpenOutpost and two for every other archetype.
        /// </summary>
        private static int ExpansionFor(CampArchetype archetype)
        {
            return archetype == CampArchetype.OpenOutpost ? 1 : 2;
        }

        /// <summary>
        /// Searches for a smoother yard outline by filling narrow bays and notches. For each gap
        /// width from 2 up to an archetype cap (5, 7 or 9), it restarts from the original shape,
        /// runs up to four fill passes until nothing changes, and scores the result. The lowest
        /// score wins. The unmodified shape is the starting best, so the yard changes only when a
        /// candidate beats it.
        /// </summary>
        private static void ApplyDefensiveEnvelope(CampLayout layout)
        {
            // A copy is needed because Yard is cleared at the end, and this set becomes the final
            // cells when no candidate wins.
            var original = new HashSet<GridPoint>(layout.Yard);
            int originalPerimeter = CountPerimeterEdges(original);
            int originalConcaveCorners = CountConcaveCorners(original);
            int originalBoundaryCorners = CountBoundaryCorners(original);
            int maximumGapWidth = layout.Archetype == CampArchetype.OpenOutpost
                ? 5
                : layout.Archetype == CampArchetype.Stockade
                    ? 7
                    : 9;
            double minimumAddedRatio = layout.Archetype == CampArchetype.OpenOutpost
                ? 0.12
                : layout.Archetype == CampArchetype.Stockade
                    ? 0.18
                    : 0.22;
            // The ratio caps the number of added cells, with a floor of 32. Example: a 400-cell
            // Stockade yard allows round(400 * 0.18) = 72 added cells, while a 100-cell yard gets
            // 18, raised to 32.
            int maximumAddedCells = Math.Max(32, (int)Math.Round(original.Count * minimumAddedRatio));
            var best = new DefensiveEnvelopeCandidate(
                original,
                0,
                originalPerimeter,
                originalConcaveCorners,
                originalBoundaryCorners,
                ScoreDefensiveEnvelope(
                    originalPerimeter,
                    originalConcaveCorners,
                    originalBoundaryCorners,
                    0));

            for (int gapWidth = 2; gapWidth <= maximumGapWidth; gapWidth++)
            {
                var candidateCells = new HashSet<GridPoint>(original);
                for (int pass = 0; pass < 4; pass++)
                {
                    int beforePass = candidateCells.Count;
                    FillNarrowHorizontalBays(layout, candidateCells, gapWidth);
                    FillNarrowVerticalBays(layout, candidateCells, gapWidth);
                    FillSingleCellNotches(layout, candidateCells);
                    if (candidateCells.Count == beforePass)
                        break;
                }

                int addedCells = candidateCells.Count - original.Count;
                // Candidates that add nothing, add too many cells or lengthen the outline are
                // skipped without scoring.
                if (addedCells <= 0 || addedCells > maximumAddedCells)
                    continue;
                int perimeter = CountPerimeterEdges(candidateCells);
                if (perimeter > originalPerimeter)
                    continue;
                int concaveCorners = CountConcaveCorners(candidateCells);
                int boundaryCorners = CountBoundaryCorners(candidateCells);
                double score = ScoreDefensiveEnvelope(
                    perimeter,
                    concaveCorners,
                    boundaryCorners,
                    addedCells);
                // A strict win must beat the best by more than 0.001, which absorbs floating-point
                // noise. Near-equal scores go to the smaller perimeter; otherwise an equal later
                // candidate never replaces the earlier one.
                if (score < best.Score - 0.001 ||
                    (Math.Abs(score - best.Score) < 0.001 && perimeter < best.Perimeter))
                {
                    best = new DefensiveEnvelopeCandidate(
                        candidateCells,
                        gapWidth,
                        perimeter,
                        concaveCorners,
                        boundaryCorners,
                        score);
                }
            }

            // These metrics are kept on the layout. AddedCells and GapWidth stay 0 when the
            // original shape wins.
            layout.PreEnvelopeYardCellCount = original.Count;
            layout.PreEnvelopePerimeter = originalPerimeter;
            layout.PreEnvelopeConcaveCorners = originalConcaveCorners;
            layout.DefensiveEnvelopeAddedCells = best.Cells.Count - original.Count;
            layout.DefensiveEnvelopePerimeter = best.Perimeter;
            layout.DefensiveEnvelopeConcaveCorners = best.ConcaveCorners;
            layout.DefensiveEnvelopeGapWidth = best.GapWidth;
            layout.Yard.Clear();
            layout.Yard.UnionWith(best.Cells);
        }

        /// <summary>
        /// One envelope trial: the cell set, the gap width that produced it, and the metrics that
        /// were scored. Corners holds the outward-plus-inward total passed to the score.
        /// </summary>
        private sealed class DefensiveEnvelopeCandidate
        {
            public DefensiveEnvelopeCandidate(
                HashSet<GridPoint> cells,
                int gapWidth,
                int perimeter,
                int concaveCorners,
                int corners,
                double score)
            {
                Cells = cells;
                GapWidth = gapWidth;
                Perimeter = perimeter;
                ConcaveCorners = concaveCorners;
                Corners = corners;
                Score = score;
            }

            public HashSet<GridPoint> Cells { get; }
            public int GapWidth { get; }
            public int Perimeter { get; }
            public int ConcaveCorners { get; }
            public int Corners { get; }
            public double Score { get; }
        }

        /// <summary>
        /// Lower is better. Each exposed side costs 10, each concave corner 6, each boundary corner
        /// 1.5 and each added cell 1.2; a concave corner is also counted among boundary corners, so
        /// it costs 7.5 in all. Example: adding 20 cells costs 24, so such a fill wins only if it
        /// also removes at least three perimeter sides (30) with corner counts unchanged.
        /// </summary>
        private static double ScoreDefensiveEnvelope(
            int perimeter,
            int concaveCorners,
            int corners,
            int addedCells)
        {
            return perimeter * 10.0 + concaveCorners * 6.0 +
                corners * 1.5 + addedCells * 1.2;
        }

        /// <summary>
        /// In each row of the margin area, fills any run of empty cells lying between two yard
        /// cells that is no wider than maximumGapWidth. Empty runs before the first or after the
        /// last yard cell in the row are left alone. Example: yard at x 10 and 14 leaves a 3-cell
        /// gap, filled for widths of 3 and up but not for 2. Additions are applied after the scan.
        /// </summary>
        private static void FillNarrowHorizontalBays(
            CampLayout layout,
            ISet<GridPoint> cells,
            int maximumGapWidth)
        {
            var additions = new List<GridPoint>();
            for (int y = layout.Settings.Margin; y < layout.Settings.Height - layout.Settings.Margin; y++)
            {
                // -1 means no yard cell has been seen in this row yet; it cannot clash with a real
                // x, because the scan starts at Margin, which is at least 2.
                int lastFilled = -1;
                for (int x = layout.Settings.Margin; x < layout.Settings.Width - layout.Settings.Margin; x++)
                {
                    if (!cells.Contains(new GridPoint(x, y)))
                        continue;
                    int gapWidth = lastFilled < 0 ? 0 : x - lastFilled - 1;
                    if (gapWidth > 0 && gapWidth <= maximumGapWidth)
                    {
                        for (int fill = lastFilled + 1; fill < x; fill++)
                            additions.Add(new GridPoint(fill, y));
                    }
                    lastFilled = x;
                }
            }
            foreach (var cell in additions)
                cells.Add(cell);
        }

        /// <summary>
        /// Column-wise twin of the horizontal fill. It runs after that fill in each pass, so it
        /// sees the cells just added there.
        /// </summary>
        private static void FillNarrowVerticalBays(
            CampLayout layout,
            ISet<GridPoint> cells,
            int maximumGapWidth)
        {
            var additions = new List<GridPoint>();
            for (int x = layout.Settings.Margin; x < layout.Settings.Width - layout.Settings.Margin; x++)
            {
                int lastFilled = -1;
                for (int y = layout.Settings.Margin; y < layout.Settings.Height - layout.Settings.Margin; y++)
                {
                    if (!cells.Contains(new GridPoint(x, y)))
                        continue;
                    int gapWidth = lastFilled < 0 ? 0 : y - lastFilled - 1;
                    if (gapWidth > 0 && gapWidth <= maximumGapWidth)
                    {
                        for (int fill = lastFilled + 1; fill < y; fill++)
                            additions.Add(new GridPoint(x, fill));
                    }
                    lastFilled = y;
                }
            }
            foreach (var cell in additions)
                cells.Add(cell);
        }

        /// <summary>
        /// Fills any empty cell in the margin area that has yard on at least three of its four
        /// sides, such as a one-cell dent in a straight edge. Decisions use the set as it was
        /// before this call, so one fill cannot trigger another in the same call; the outer pass
        /// loop handles such chains.
        /// </summary>
        private static void FillSingleCellNotches(
            CampLayout layout,
            ISet<GridPoint> cells)
        {
            var additions = new List<GridPoint>();
            for (int y = layout.Settings.Margin; y < layout.Settings.Height - layout.Settings.Margin; y++)
            {
                for (int x = layout.Settings.Margin; x < layout.Settings.Width - layout.Settings.Margin; x++)
                {
                    var candidate = new GridPoint(x, y);
                    if (cells.Contains(candidate))
                        continue;
                    int occupiedSides = CardinalDirections.Count(direction =>
                        cells.Contains(candidate + direction));
                    if (occupiedSides >= 3)
                        additions.Add(candidate);
                }
            }
            foreach (var cell in additions)
                cells.Add(cell);
        }

        /// <summary>
        /// Counts member sides that face a non-member, including sides around interior holes. A
        /// single cell gives 4 and a 2 by 1 pair gives 6.
        /// </summary>
        private static int CountPerimeterEdges(ISet<GridPoint> cells)
        {
            return cells.Sum(cell => CardinalDirections.Count(direction =>
                !cells.Contains(cell + direction)));
        }

        /// <summary>
        /// A lattice corner touched by exactly three member cells is an inward corner of the
        /// outline.
        /// </summary>
        private static int CountConcaveCorners(ISet<GridPoint> cells)
        {
            return CountCornerNodes(cells, occupiedQuadrants: 3);
        }

        /// <summary>
        /// Corners touched by one member cell are outward and those touched by three are inward;
        /// corners where only two diagonal cells meet count as neither. A single cell has 4
        /// boundary corners, and an L of three cells has 5 outward and 1 inward, 6 in total.
        /// </summary>
        private static int CountBoundaryCorners(ISet<GridPoint> cells)
        {
            return CountCornerNodes(cells, 1) + CountCornerNodes(cells, 3);
        }

        /// <summary>
        /// Scans every lattice vertex of the bounding box, whose right and bottom bounds lie one
        /// past the last cell. It counts vertices where exactly occupiedQuadrants of the four
        /// surrounding cells are members. Vertex (x, y) is shared by cells (x-1, y-1), (x, y-1),
        /// (x-1, y) and (x, y). An empty set returns 0 before Min and Max, which throw on an empty
        /// sequence.
        /// </summary>
        private static int CountCornerNodes(ISet<GridPoint> cells, int occupiedQuadrants)
        {
            if (cells.Count == 0)
                return 0;
            int left = cells.Min(cell => cell.X);
            int right = cells.Max(cell => cell.X) + 1;
            int top = cells.Min(cell => cell.Y);
            int bottom = cells.Max(cell => cell.Y) + 1;
            int count = 0;
            for (int y = top; y <= bottom; y++)
            {
                for (int x = left; x <= right; x++)
                {
                    int occupied = 0;
                    if (cells.Contains(new GridPoint(x - 1, y - 1)))
                        occupied++;
                    if (cells.Contains(new GridPoint(x, y - 1)))
                        occupied++;
                    if (cells.Contains(new GridPoint(x - 1, y)))
                        occupied++;
                    if (cells.Contains(new GridPoint(x, y)))
                        occupied++;
                    if (occupied == occupiedQuadrants)
                        count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Adds one edge for every yard side whose neighbour is not yard, so any interior holes are
        /// ringed too, then copies the whole boundary into Walls. OuterBoundary keeps these edges
        /// even after gates remove some of them from Walls.
        /// </summary>
        private static void BuildOuterBoundary(CampLayout layout)
        {
            foreach (var cell in layout.Yard)
            {
                AddBoundaryEdgeIfExposed(layout, cell, new GridPoint(-1, 0));
                AddBoundaryEdgeIfExposed(layout, cell, new GridPoint(1, 0));
                AddBoundaryEdgeIfExposed(layout, cell, new GridPoint(0, -1));
                AddBoundaryEdgeIfExposed(layout, cell, new GridPoint(0, 1));
            }
            layout.Walls.UnionWith(layout.OuterBoundary);
        }

        /// <summary>
        /// Turns a cell side into a lattice edge. Every edge is built with A at the smaller
        /// coordinate, as are the ward and EdgeOnSide edges; the clamp in HasPropClearance relies
        /// on this. Each yard/non-yard edge comes from exactly one yard cell side, so none is
        /// produced twice.
        /// </summary>
        private static void AddBoundaryEdgeIfExposed(
            CampLayout layout,
            GridPoint cell,
            GridPoint direction)
        {
            var neighbour = cell + direction;
            if (layout.Yard.Contains(neighbour))
                return;
            var edge = direction.X == -1
                ? new WallEdge(new GridPoint(cell.X, cell.Y), new GridPoint(cell.X, cell.Y + 1))
                : direction.X == 1
                    ? new WallEdge(new GridPoint(cell.X + 1, cell.Y), new GridPoint(cell.X + 1, cell.Y + 1))
                    : direction.Y == -1
                        ? new WallEdge(new GridPoint(cell.X, cell.Y), new GridPoint(cell.X + 1, cell.Y))
                        : new WallEdge(new GridPoint(cell.X, cell.Y + 1), new GridPoint(cell.X + 1, cell.Y + 1));
            layout.OuterBoundary.Add(edge);
        }

        /// <summary>
        /// Finds the stretch of approach-facing boundary nearest the planned entry and opens it.
        /// Candidates are yard cells whose outward neighbour is not yard, including cells on inner
        /// hollows facing that way. Each candidate starts a vertical run of MainGateWidth such
        /// cells toward larger y. Only complete runs are kept, and the run with least summed
        /// squared distance to entry wins. If no run is complete, the single nearest boundary cell
        /// becomes a one-edge gate.
        /// </summary>
        private static CampOpening CreateMainGate(CampLayout layout, GridPoint entry)
        {
            var outward = layout.Approach == ApproachSide.Left
                ? new GridPoint(-1, 0)
                : new GridPoint(1, 0);
            var boundaryCells = layout.Yard
                .Where(cell => !layout.Yard.Contains(cell + outward))
                .Select(cell => new BoundaryCell(EdgeOnSide(cell, layout.Approach), cell, cell + outward))
                .OrderBy(candidate => DistanceSquared(candidate.Interior, entry))
                .ToList();
            if (boundaryCells.Count == 0)
            {
                throw new InvalidOperationException(
                    "The generated camp has no boundary facing its approach.");
            }

            // Keyed by interior cell so each run can look up the cells below its start.
            var byInterior = boundaryCells.ToDictionary(candidate => candidate.Interior);
            var bestRun = boundaryCells
                .Select(candidate => Enumerable.Range(0, layout.Settings.MainGateWidth)
                    .Select(offset => new GridPoint(candidate.Interior.X, candidate.Interior.Y + offset))
                    .Where(byInterior.ContainsKey)
                    .Select(point => byInterior[point])
                    .ToList())
                .Where(run => run.Count == layout.Settings.MainGateWidth)
                .OrderBy(run => run.Sum(candidate => DistanceSquared(candidate.Interior, entry)))
                .FirstOrDefault() ?? new List<BoundaryCell> { boundaryCells[0] };
            // Within the chosen run, the cell nearest the entry supplies the gate's interior and
            // exterior cells; the exterior later anchors the player assembly point.
            var gateCell = bestRun
                .OrderBy(candidate => DistanceSquared(candidate.Interior, entry))
                .First();

            var gateEdges = bestRun.Select(candidate => candidate.Edge).ToList();
            // Gate edges leave Walls but stay in OuterBoundary, so the boundary count used for
            // fence gaps still includes them.
            foreach (var edge in gateEdges)
                layout.Walls.Remove(edge);
            var gate = new CampOpening(
                OpeningKind.MainGate,
                layout.Approach,
                gateEdges,
                gateCell.Interior,
                gateCell.Exterior);
            layout.Openings.Add(gate);
            return gate;
        }

        /// <summary>
        /// Opens single-edge gaps at random wall edges. The number of gaps is clamp(boundary edges
        /// / 30, 3, 6): 60 edges allow 3, 150 allow 5, 300 allow 6. EdgeDistanceSquared works on
        /// doubled midpoints, so 36 keeps gaps at least 3 cells from every gate edge and 16 keeps
        /// gaps at least 2 cells apart.
        /// </summary>
        private static void CreateScatteredFenceGaps(
            CampLayout layout,
            CampOpening gate,
            Random random)
        {
            int maximum = Math.Clamp(layout.OuterBoundary.Count / 30, 3, 6);
            var candidates = layout.Walls
                .Where(edge => gate.Edges.All(gateEdge =>
                    EdgeDistanceSquared(edge, gateEdge) >= 36))
                .OrderBy(_ => random.Next())
                .ToList();
            var selected = new List<WallEdge>();
            foreach (var edge in candidates)
            {
                if (maximum <= 0)
                    break;
                if (selected.Any(other => EdgeDistanceSquared(edge, other) < 16))
                    continue;
                // Edges with yard on both sides or on neither side are skipped, because they have
                // no inside cell to record.
                if (!TryDescribeBoundary(layout, edge, out var boundary))
                    continue;
                if (!layout.Walls.Remove(edge))
                    continue;
                layout.Openings.Add(new CampOpening(
                    OpeningKind.UnfencedGap,
                    SideFromBoundary(boundary),
                    new[] { edge },
                    boundary.Interior,
                    boundary.Exterior));
                selected.Add(edge);
                maximum--;
            }
        }

        /// <summary>
        /// Builds a fixed rectangle of inner walls around the leader anchor without consulting
        /// Yard. Its corners run from leader - (4, 3) to leader + (5, 4), enclosing a 9 by 7 block
        /// of cells centred on the leader: 32 edges, less the two removed for the inner gate. The
        /// gate spans rows leader.Y - 1 and leader.Y on the side facing the approach. Its interior
        /// cell is the block's edge cell on the leader's row.
        /// </summary>
        private static void BuildLeaderWard(CampLayout layout, GridPoint leader)
        {
            int left = leader.X - 4;
            int right = leader.X + 5;
            int top = leader.Y - 3;
            int bottom = leader.Y + 4;
            var ring = new HashSet<WallEdge>();
            for (int x = left; x < right; x++)
            {
                ring.Add(new WallEdge(new GridPoint(x, top), new GridPoint(x + 1, top)));
                ring.Add(new WallEdge(new GridPoint(x, bottom), new GridPoint(x + 1, bottom)));
            }
            for (int y = top; y < bottom; y++)
            {
                ring.Add(new WallEdge(new GridPoint(left, y), new GridPoint(left, y + 1)));
                ring.Add(new WallEdge(new GridPoint(right, y), new GridPoint(right, y + 1)));
            }

            var gateSide = layout.Approach;
            int gateX = gateSide == ApproachSide.Left ? left : right;
            var gateEdges = new List<WallEdge>
            {
                new WallEdge(new GridPoint(gateX, leader.Y - 1), new GridPoint(gateX, leader.Y)),
                new WallEdge(new GridPoint(gateX, leader.Y), new GridPoint(gateX, leader.Y + 1))
            };
            ring.ExceptWith(gateEdges);
            // Ward edges go into both InnerWalls and Walls, so prop clearance treats them like the
            // outer fence.
            layout.InnerWalls.UnionWith(ring);
            layout.Walls.UnionWith(ring);
            var interior = new GridPoint(
                gateSide == ApproachSide.Left ? left : right - 1,
                leader.Y);
            var exterior = new GridPoint(
                gateSide == ApproachSide.Left ? left - 1 : right,
                leader.Y);
            layout.Openings.Add(new CampOpening(
                OpeningKind.InnerGate,
                gateSide,
                gateEdges,
                interior,
                exterior));
        }

        /// <summary>
        /// Places markers in a fixed order that shares one occupied set, so earlier markers
        /// constrain later ones through spacing. The player, campfire and leader markers go
        /// straight onto their points without checks. The archetype tuple gives counts of guards,
        /// tents, supplies, patrols, retainers and idle figures. Tents split between the two tent
        /// areas as (n + 1) / 2 and n / 2, so 7 gives 4 and 3.
        /// </summary>
        private static void PlaceCampContent(
            CampLayout layout,
            CampPlan plan,
            CampOpening gate,
            Random random)
        {
            var occupied = new HashSet<GridPoint>();
            var playerPoint = FindPlayerAssemblyPoint(layout, gate.ExteriorCell);
            AddMarker(layout, occupied, MarkerKind.PlayerEntry, playerPoint);
            AddMarker(layout, occupied, MarkerKind.Campfire, plan.Center);
            AddMarker(layout, occupied, MarkerKind.Leader, plan.Leader);
            var (guardCount, tents, supplies, patrols, retainers, idle) = layout.Archetype switch
            {
                CampArchetype.OpenOutpost => (0, 3, 3, 2, 1, 2),
                CampArchetype.Stockade => (1, 5, 5, 2, 2, 4),
                _ => (2, 7, 7, 3, 3, 6)
            };

            PlaceMarkersNear(layout, random, occupied, MarkerKind.LeaderRetainer,
                plan.Leader, retainers, 2, 3, false, 2);
            PlaceMarkersNear(layout, random, occupied, MarkerKind.Tent, plan.TentsA,
                (tents + 1) / 2, 2, 18, true, minimumSpacing: 4,
                requiresTentFootprint: true);
            PlaceMarkersNear(layout, random, occupied, MarkerKind.Tent, plan.TentsB,
                tents / 2, 2, 18, true, minimumSpacing: 4,
                requiresTentFootprint: true);
            // Once all tents exist, their 3 by 4 footprint cells join occupied, so later spacing
            // checks keep other markers off every tent cell, not just its anchor.
            ReserveTentFootprints(layout, occupied);
            // Spacing 1 forbids only the occupied cells themselves, which lets supplies cluster.
            // Clearance 2 asks for a 5 by 5 yard block with no wall within 2.5 of the centre.
            PlaceMarkersNear(layout, random, occupied, MarkerKind.Supplies, plan.Storage,
                supplies, 1, 5, true, minimumSpacing: 1, requiredYardClearance: 2);
            if (guardCount > 0)
            {
                AddMarker(layout, occupied, MarkerKind.Guard,
                    FindFreeNear(layout, random, occupied, plan.GuardA, 1, 3, false, 1));
            }
            if (guardCount > 1)
            {
                AddMarker(layout, occupied, MarkerKind.Guard,
                    FindFreeNear(layout, random, occupied, plan.GuardB, 1, 3, false, 1));
            }

            // Outer patrols remain outside the local player entry marker.
            PlaceMarkersNear(layout, random, occupied, MarkerKind.Patrol,
                plan.Entry, patrols, 3, 9, false, minimumSpacing: 2,
                forbiddenCenter: playerPoint, minimumForbiddenDistance: 9);
            // Idle figures cycle through the five anchors; with 6 idle figures the first anchor,
            // TentsA, is used twice.
            var idleAnchors = new[] { plan.TentsA, plan.TentsB, plan.Storage, plan.Center, plan.Leader };
            for (int i = 0; i < idle; i++)
            {
                var anchor = idleAnchors[i % idleAnchors.Length];
                var point = FindFreeNear(layout, random, occupied, anchor, 1, 6, false,
                    minimumSpacing: 2);
                AddMarker(layout, occupied, MarkerKind.Idle, point);
            }
        }

        /// <summary>
        /// Places count markers one at a time. Each marker is added to occupied before the next
        /// search, so markers in one batch also keep minimumSpacing from each other. A failed
        /// search throws from FindFreeNear and stops generation.
        /// </summary>
        private static void PlaceMarkersNear(
            CampLayout layout,
            Random random,
            HashSet<GridPoint> occupied,
            MarkerKind kind,
            GridPoint center,
            int count,
            int minimumRadius,
            int maximumRadius,
            bool avoidRoads,
            int minimumSpacing = 3,
            bool requiresTentFootprint = false,
            int requiredYardClearance = 0,
            GridPoint? forbiddenCenter = null,
            int minimumForbiddenDistance = 0)
        {
            for (int i = 0; i < count; i++)
            {
                var point = FindFreeNear(layout, random, occupied, center,
                    minimumRadius, maximumRadius, avoidRoads, minimumSpacing,
                    requiresTentFootprint, requiredYardClearance,
                    forbiddenCenter, minimumForbiddenDistance);
                AddMarker(layout, occupied, kind, point);
            }
        }

        /// <summary>
        /// First makes 160 random tries in the square around center. A try is kept only if its
        /// Manhattan distance is within the radius band and it passes every filter. If all tries
        /// fail, it scans the whole yard with the same filters and returns the cell nearest center.
        /// Spacing uses straight-line distance while the band uses Manhattan distance: spacing 4
        /// rejects any cell less than 4 from an occupied one.
        /// </summary>
        private static GridPoint FindFreeNear(
            CampLayout layout,
            Random random,
            ISet<GridPoint> occupied,
            GridPoint center,
            int minimumRadius,
            int maximumRadius,
            bool avoidRoads,
            int minimumSpacing,
            bool requiresTentFootprint = false,
            int requiredYardClearance = 0,
            GridPoint? forbiddenCenter = null,
            int minimumForbiddenDistance = 0)
        {
            int minimumDistanceSquared = minimumSpacing * minimumSpacing;
            int forbiddenDistanceSquared = minimumForbiddenDistance * minimumForbiddenDistance;
            for (int attempt = 0; attempt < 160; attempt++)
            {
                int x = center.X + random.Next(-maximumRadius, maximumRadius + 1);
                int y = center.Y + random.Next(-maximumRadius, maximumRadius + 1);
                var candidate = new GridPoint(x, y);
                int distance = ManhattanDistance(candidate, center);
                if (distance < minimumRadius || distance > maximumRadius)
                    continue;
                if (!layout.Yard.Contains(candidate))
                    continue;
                if (avoidRoads && layout.Roads.Contains(candidate))
                    continue;
                if (requiresTentFootprint && !HasClearTentFootprint(layout, candidate))
                    continue;
                if (requiredYardClearance > 0 &&
                    !HasPropClearance(layout, candidate, requiredYardClearance))
                    continue;
                if (forbiddenCenter.HasValue &&
                    DistanceSquared(candidate, forbiddenCenter.Value) < forbiddenDistanceSquared)
                    continue;
                if (occupied.Any(other =>
                    DistanceSquared(other, candidate) < minimumDistanceSquared))
                    continue;
                return candidate;
            }

            // The fallback drops the radius band for tents, so a tent may land anywhere in the
            // yard with a clear footprint. Casting to nullable makes an empty result null instead
            // of the default point (0, 0).
            var fallback = layout.Yard
                .Where(candidate => requiresTentFootprint ||
                    (ManhattanDistance(candidate, center) >= minimumRadius &&
                     ManhattanDistance(candidate, center) <= maximumRadius))
                .Where(candidate => !avoidRoads || !layout.Roads.Contains(candidate))
                .Where(candidate => !requiresTentFootprint ||
                    HasClearTentFootprint(layout, candidate))
                .Where(candidate => requiredYardClearance <= 0 ||
                    HasPropClearance(layout, candidate, requiredYardClearance))
                .Where(candidate => !forbiddenCenter.HasValue ||
                    DistanceSquared(candidate, forbiddenCenter.Value) >= forbiddenDistanceSquared)
                .Where(candidate => occupied.All(other =>
                    DistanceSquared(other, candidate) >= minimumDistanceSquared))
                .OrderBy(candidate => DistanceSquared(candidate, center))
                .Cast<GridPoint?>()
                .FirstOrDefault();
            if (fallback.HasValue)
                return fallback.Value;
            // Reached only when no yard cell satisfies every filter.
            throw new InvalidOperationException(
                $"Unable to place camp content near ({center.X},{center.Y}).");
        }

        /// <summary>
        /// Requires a 5 by 6 block of yard from (x - 2, y - 1) to (x + 2, y + 4). The inner 3 by 4
        /// block from (x - 1, y) to (x + 1, y + 3) must be free of road; this matches the block
        /// ReserveTentFootprints later marks as occupied.
        /// </summary>
        private static bool HasClearTentFootprint(CampLayout layout, GridPoint anchor)
        {
            for (int dy = -1; dy <= 4; dy++)
            {
                for (int dx = -2; dx <= 2; dx++)
                {
                    var cell = new GridPoint(anchor.X + dx, anchor.Y + dy);
                    if (!layout.Yard.Contains(cell))
                        return false;
                    if (dx >= -1 && dx <= 1 && dy >= 0 && dy <= 3 &&
                        layout.Roads.Contains(cell))
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Reserves columns x - 1 to x + 1 and rows y to y + 3 around each tent anchor, the same
        /// block HasClearTentFootprint keeps free of road.
        /// </summary>
        private static void ReserveTentFootprints(
            CampLayout layout,
            ISet<GridPoint> occupied)
        {
            foreach (var tent in layout.Markers.Where(marker => marker.Kind == MarkerKind.Tent))
            {
                for (int footprintY = 0; footprintY <= 3; footprintY++)
                {
                    for (int footprintX = -1; footprintX <= 1; footprintX++)
                    {
                        var cell = new GridPoint(
                            tent.Position.X + footprintX,
                            tent.Position.Y + footprintY);
                        occupied.Add(cell);
                    }
                }
            }
        }

        /// <summary>
        /// A prop needs a full (2r + 1)-square of yard around it and no wall edge within r + 0.5 of
        /// its cell's centre. With radius 2 that means a 5 by 5 yard block and every wall at least
        /// 2.5 from the centre point, which leaves at least two whole cells between the prop and
        /// any fence. Every wall is checked, ward walls included.
        /// </summary>
        private static bool HasPropClearance(CampLayout layout, GridPoint center, int radius)
        {
            for (int dy = -radius; dy <= radius; dy++)
            {
                for (int dx = -radius; dx <= radius; dx++)
                {
                    if (!layout.Yard.Contains(new GridPoint(center.X + dx, center.Y + dy)))
                        return false;
                }
            }

            double centreX = center.X + 0.5;
            double centreY = center.Y + 0.5;
            double radiusSquared = (radius + 0.5) * (radius + 0.5);
            foreach (var wall in layout.Walls)
            {
                // Clamping the centre to the edge's span gives the nearest point on an
                // axis-aligned segment. This needs A.X <= B.X and A.Y <= B.Y, which every edge
                // built in this class satisfies.
                double nearestX = Math.Max(wall.A.X, Math.Min(centreX, wall.B.X));
                double nearestY = Math.Max(wall.A.Y, Math.Min(centreY, wall.B.Y));
                double dx = centreX - nearestX;
                double dy = centreY - nearestY;
                if (dx * dx + dy * dy < radiusSquared)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Records the marker and marks its cell occupied without checking for clashes, so the
        /// chosen point must already be free.
        /// </summary>
        private static void AddMarker(
            CampLayout layout,
            ISet<GridPoint> occupied,
            MarkerKind kind,
            GridPoint position)
        {
            layout.Markers.Add(new CampMarker(kind, position));
            occupied.Add(position);
        }

        /// <summary>
        /// Returns the point distance steps from center toward target along the dominant axis, with
        /// the other axis scaled in proportion, then clamps it inside the margin. Example: center
        /// (20, 13) and target (30, 18) give dx 10 and dy 5, so the anchor is (24, 13 + round(0.5 *
        /// 4)) = (24, 15). Math.Round rounds halves to even, so a scaled 2.5 becomes 2. Identical
        /// points return center.
        /// </summary>
        private static GridPoint AreaAnchor(
            CampLayout layout,
            GridPoint center,
            GridPoint target,
            int distance)
        {
            int dx = target.X - center.X;
            int dy = target.Y - center.Y;
            if (dx == 0 && dy == 0)
                return center;
            GridPoint anchor;
            if (Math.Abs(dx) >= Math.Abs(dy))
            {
                anchor = new GridPoint(
                    center.X + Math.Sign(dx) * distance,
                    center.Y + (int)Math.Round((double)dy / Math.Max(1, Math.Abs(dx)) * distance));
            }
            else
            {
                anchor = new GridPoint(
                    center.X + (int)Math.Round((double)dx / Math.Max(1, Math.Abs(dy)) * distance),
                    center.Y + Math.Sign(dy) * distance);
            }
            return ClampPoint(layout, anchor, 2);
        }

        /// <summary>
        /// Adds every margin-interior cell in the bounding box where (dx / rx)^2 + (dy / ry)^2
        /// &lt;= 1. Dividing by at least 1 makes a zero radius collapse to the centre cell instead
        /// of dividing by zero; radii 1 and 1 give a five-cell plus.
        /// </summary>
        private static void FillEllipse(
            CampLayout layout,
            ISet<GridPoint> cells,
            GridPoint center,
            int radiusX,
            int radiusY)
        {
            for (int y = center.Y - radiusY; y <= center.Y + radiusY; y++)
            {
                for (int x = center.X - radiusX; x <= center.X + radiusX; x++)
                {
                    var cell = new GridPoint(x, y);
                    double normalisedX = (double)(x - center.X) / Math.Max(1, radiusX);
                    double normalisedY = (double)(y - center.Y) / Math.Max(1, radiusY);
                    if (IsInsideMargin(layout, cell) &&
                        normalisedX * normalisedX + normalisedY * normalisedY <= 1.0)
                    {
                        cells.Add(cell);
                    }
                }
            }
        }

        /// <summary>
        /// Keeps a point at least max(margin, Settings.Margin) cells from every map edge. Since
        /// Margin is at least 2, an argument of 2 just clamps into the playable area. Example:
        /// Width 40 and a minimum of 6 allow x from 6 to 33.
        /// </summary>
        private static GridPoint ClampPoint(CampLayout layout, GridPoint point, int margin)
        {
            int minimum = Math.Max(margin, layout.Settings.Margin);
            return new GridPoint(
                Math.Clamp(point.X, minimum, layout.Settings.Width - minimum - 1),
                Math.Clamp(point.Y, minimum, layout.Settings.Height - minimum - 1));
        }

        /// <summary>
        /// Uses half-open bounds: the playable area spans columns Margin to Width - Margin - 1, and
        /// rows the same way.
        /// </summary>
        private static bool IsInsideMargin(CampLayout layout, GridPoint point)
        {
            return point.X >= layout.Settings.Margin &&
                point.X < layout.Settings.Width - layout.Settings.Margin &&
                point.Y >= layout.Settings.Margin &&
                point.Y < layout.Settings.Height - layout.Settings.Margin;
        }

        /// <summary>
        /// Moves PlayerAssemblyDistance cells outward from the gate's exterior cell on the approach
        /// side, keeping the row, and keeps the result two cells inside the map edge. Example: a
        /// Left approach with exterior (8, 13) and distance 4 gives (4, 13).
        /// </summary>
        private static GridPoint FindPlayerAssemblyPoint(
            CampLayout layout,
            GridPoint point)
        {
            int distance = layout.Settings.PlayerAssemblyDistance;
            int x = layout.Approach == ApproachSide.Left
                ? point.X - distance
                : point.X + distance;
            return new GridPoint(
                Math.Clamp(x, 2, layout.Settings.Width - 3),
                Math.Clamp(point.Y, 2, layout.Settings.Height - 3));
        }

        /// <summary>
        /// Pairs a boundary edge with the yard cell inside it and the non-yard cell across it;
        /// gates and gaps store both cells.
        /// </summary>
        private readonly struct BoundaryCell
        {
            public BoundaryCell(WallEdge edge, GridPoint interior, GridPoint exterior)
            {
                Edge = edge;
                Interior = interior;
                Exterior = exterior;
            }

            public WallEdge Edge { get; }
            public GridPoint Interior { get; }
            public GridPoint Exterior { get; }
        }

        /// <summary>
        /// Returns the edge on the named side of a cell: Left at x, Right at x + 1, Bottom along y,
        /// and any other value, Top included, along y + 1. CreateMainGate passes only Left or Right
        /// here.
        /// </summary>
        private static WallEdge EdgeOnSide(GridPoint cell, ApproachSide side)
        {
            return side switch
            {
                ApproachSide.Left => new WallEdge(new GridPoint(cell.X, cell.Y), new GridPoint(cell.X, cell.Y + 1)),
                ApproachSide.Right => new WallEdge(new GridPoint(cell.X + 1, cell.Y), new GridPoint(cell.X + 1, cell.Y + 1)),
                ApproachSide.Bottom => new WallEdge(new GridPoint(cell.X, cell.Y), new GridPoint(cell.X + 1, cell.Y)),
                _ => new WallEdge(new GridPoint(cell.X, cell.Y + 1), new GridPoint(cell.X + 1, cell.Y + 1))
            };
        }

        /// <summary>
        /// For a horizontal edge, the two cells share A.X and lie in rows A.Y - 1 and A.Y. For a
        /// vertical edge, they share A.Y and lie in columns A.X - 1 and A.X. Succeeds only when
        /// exactly one of them is yard and returns that one as interior; otherwise result is
        /// default.
        /// </summary>
        private static bool TryDescribeBoundary(
            CampLayout layout,
            WallEdge edge,
            out BoundaryCell result)
        {
            if (edge.IsHorizontal)
            {
                var northY = edge.A.Y - 1;
                var north = new GridPoint(edge.A.X, northY);
                var south = new GridPoint(edge.A.X, northY + 1);
                if (layout.Yard.Contains(north) && !layout.Yard.Contains(south))
                {
                    result = new BoundaryCell(edge, north, south);
                    return true;
                }
                if (layout.Yard.Contains(south) && !layout.Yard.Contains(north))
                {
                    result = new BoundaryCell(edge, south, north);
                    return true;
                }
            }
            else
            {
                var westX = edge.A.X - 1;
                var west = new GridPoint(westX, edge.A.Y);
                var east = new GridPoint(westX + 1, edge.A.Y);
                if (layout.Yard.Contains(west) && !layout.Yard.Contains(east))
                {
                    result = new BoundaryCell(edge, west, east);
                    return true;
                }
                if (layout.Yard.Contains(east) && !layout.Yard.Contains(west))
                {
                    result = new BoundaryCell(edge, east, west);
                    return true;
                }
            }
            result = default;
            return false;
        }

        /// <summary>
        /// Maps the step from interior to exterior onto a side: negative x is Left and positive x
        /// is Right. With no x step, a non-negative y step is Top and a negative one is Bottom.
        /// </summary>
        private static ApproachSide SideFromBoundary(BoundaryCell boundary)
        {
            int dx = boundary.Exterior.X - boundary.Interior.X;
            int dy = boundary.Exterior.Y - boundary.Interior.Y;
            if (dx < 0) return ApproachSide.Left;
            if (dx > 0) return ApproachSide.Right;
            return dy >= 0 ? ApproachSide.Top : ApproachSide.Bottom;
        }

        /// <summary>
        /// Compares endpoint sums, which are doubled midpoints, so the result is four times the
        /// squared midpoint distance and stays an integer. Two parallel edges one cell apart give
        /// 4.
        /// </summary>
        private static int EdgeDistanceSquared(WallEdge first, WallEdge second)
        {
            int firstX = first.A.X + first.B.X;
            int firstY = first.A.Y + first.B.Y;
            int secondX = second.A.X + second.B.X;
            int secondY = second.A.Y + second.B.Y;
            int dx = firstX - secondX;
            int dy = firstY - secondY;
            return dx * dx + dy * dy;
        }

        private static int ManhattanDistance(GridPoint first, GridPoint second)
        {
            return Math.Abs(first.X - second.X) + Math.Abs(first.Y - second.Y);
        }

        /// <summary>
        /// Squared distance avoids a square root where only ordering or a squared threshold is
        /// needed.
        /// </summary>
        private static int DistanceSquared(GridPoint first, GridPoint second)
        {
            int dx = first.X - second.X;
            int dy = first.Y - second.Y;
            return dx * dx + dy * dy;
        }
    }
}
