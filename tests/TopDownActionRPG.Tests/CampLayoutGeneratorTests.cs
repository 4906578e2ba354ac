/*
 * Checks the camp layout generator against fixed seeds. One seed must reproduce the approach side,
 * yard, walls and marker list. Each archetype must keep its marker counts, openings and spacing on
 * every seed from 0 to SeedCount - 1. All layouts come from Make with default settings. Distances
 * are compared as squared integers (Sq for cells, EdgeSq for edges), so only the supply clearance
 * check uses floating point.
 */
using System;
using System.Linq;
using TopDownActionRPG.Expedition.Generation;
using Xunit;

namespace TopDownActionRPG.Tests
{
    public class CampLayoutGeneratorTests
    {
        /// <summary>
        /// A new generator and default settings are used on each call, so a layout cannot depend on
        /// anything left behind by an earlier call.
        /// </summary>
        private static CampLayout Make(CampArchetype archetype, int seed) =>
            new CampLayoutGenerator().Generate(new CampGenerationSettings(), archetype, seed);

        private static int Count(CampLayout layout, MarkerKind kind) => layout.Markers.Count(m => m.Kind == kind);

        [Fact]
        public void SameSeedGivesSameLayout()
        {
            CampLayout a = Make(CampArchetype.Stockade, 42), b = Make(CampArchetype.Stockade, 42);
            Assert.Equal(a.Approach, b.Approach);
            Assert.True(a.Yard.SetEquals(b.Yard));
            Assert.True(a.Walls.SetEquals(b.Walls));
            // Assert.Equal on sequences compares them in order, so the markers must come out in
            // the same order, not only as the same set.
            Assert.Equal(a.Markers.Select(m => (m.Kind, m.Position)), b.Markers.Select(m => (m.Kind, m.Position)));
            // A neighbouring seed must give a different yard, which catches a generator that
            // ignores its seed.
            Assert.False(a.Yard.SetEquals(Make(CampArchetype.Stockade, 43).Yard));
        }

        /// <summary>
        /// The columns follow the parameter order: guards, tents, supplies, patrols, leader
        /// retainers, idle.
        /// </summary>
        [Theory]
        [InlineData(CampArchetype.OpenOutpost, 0, 3, 3, 2, 1, 2)]
        [InlineData(CampArchetype.Stockade, 1, 5, 5, 2, 2, 4)]
        [InlineData(CampArchetype.FortifiedHold, 2, 7, 7, 3, 3, 6)]
        public void ArchetypeKeepsItsRules(CampArchetype archetype, int guards, int tents, int supplies, int patrols, int retainers, int idle)
        {
            for (int seed = 0; seed < SeedCount; seed++)
            {
                CampLayout layout = Make(archetype, seed);
                // The counts and kinds are paired by index, so the three trailing 1s require
                // exactly one player entry, one campfire and one leader.
                Assert.Equal(new[] { guards, tents, supplies, patrols, retainers, idle, 1, 1, 1 },
                    new[] { MarkerKind.Guard, MarkerKind.Tent, MarkerKind.Supplies, MarkerKind.Patrol, MarkerKind.LeaderRetainer,
                        MarkerKind.Idle, MarkerKind.PlayerEntry, MarkerKind.Campfire, MarkerKind.Leader }.Select(k => Count(layout, k)));
                // The player assembles outside the fence; every other marker stands in the yard.
                GridPoint player = layout.Markers.Single(m => m.Kind == MarkerKind.PlayerEntry).Position;
                Assert.DoesNotContain(player, layout.Yard);
                Assert.All(layout.Markers.Where(m => m.Kind != MarkerKind.PlayerEntry), m => Assert.Contains(m.Position, layout.Yard));
                // A squared distance of 81 puts each patrol at least 9 cells from the player
                // entry: an offset of (6, 7) gives 85 and passes, while (5, 7) gives 74 and fails.
                Assert.All(layout.Markers.Where(m => m.Kind == MarkerKind.Patrol), m =>
                    Assert.True(Sq(m.Position, player) >= 81));
                // The main gate: MainGateWidth edges on the approach side, gone from Walls, still on the boundary.
                CampOpening gate = layout.Openings.Single(o => o.Kind == OpeningKind.MainGate);
                Assert.Equal(layout.Approach, gate.Side);
                // With default settings the gate width is two edges.
                Assert.Equal(2, gate.Edges.Count);
                Assert.All(gate.Edges, e => { Assert.DoesNotContain(e, layout.Walls); Assert.Contains(e, layout.OuterBoundary); });
                Assert.Contains(gate.InteriorCell, layout.Yard);
                Assert.DoesNotContain(gate.ExteriorCell, layout.Yard);
                var gaps = layout.Openings.Where(o => o.Kind == OpeningKind.UnfencedGap).ToList();
                var inner = layout.Openings.Where(o => o.Kind == OpeningKind.InnerGate).ToList();
                if (archetype == CampArchetype.OpenOutpost)
                {
                    // 3 to 6 single-edge gaps, 3 cells from the gate and 2 from each other.
                    Assert.InRange(gaps.Count, 3, 6);
                    Assert.All(gaps, g => Assert.DoesNotContain(g.Edges[0], layout.Walls));
                    // EdgeSq measures doubled midpoint distances, so 36 means 3 cells and 16 means
                    // 2 cells.
                    Assert.All(gaps, g => Assert.All(gate.Edges, e => Assert.True(EdgeSq(g.Edges[0], e) >= 36)));
                    Assert.All(gaps, g => Assert.All(gaps.Where(o => o != g), o => Assert.True(EdgeSq(g.Edges[0], o.Edges[0]) >= 16)));
                }
                else Assert.Empty(gaps);
                if (archetype == CampArchetype.FortifiedHold)
                {
                    // A 9x7 ward ring (32 edges) less its two gate edges, facing the main gate.
                    Assert.Equal(30, layout.InnerWalls.Count);
                    Assert.Equal(layout.Approach, Assert.Single(inner).Side);
                    // Inner walls are part of Walls, so the supply clearance check below also
                    // applies to them.
                    Assert.True(layout.InnerWalls.IsSubsetOf(layout.Walls));
                }
                else { Assert.Empty(inner); Assert.Empty(layout.InnerWalls); }
                // Supplies stand on a 5x5 yard square with no wall within 2.5 cells of the centre.
                foreach (var supply in layout.Markers.Where(m => m.Kind == MarkerKind.Supplies))
                {
                    // Distances are measured from the centre of the supply cell.
                    double cx = supply.Position.X + 0.5, cy = supply.Position.Y + 0.5;
                    Assert.All(layout.Walls, w =>
                    {
                        // Clamping the centre into the edge's box gives the nearest point on an
                        // axis-aligned edge. Math.Clamp throws when min exceeds max, so edges must
                        // store A no greater than B on each axis.
                        double nx = Math.Clamp(cx, w.A.X, w.B.X) - cx, ny = Math.Clamp(cy, w.A.Y, w.B.Y) - cy;
                        // 6.25 is 2.5 squared. For a centre at x = 10.5, a vertical wall at x = 13
                        // gives exactly 6.25 and just passes.
                        Assert.True(nx * nx + ny * ny >= 6.25);
                    });
                }
                // Tent footprints (3x4) are road-free and nothing else is placed on them.
                foreach (var tent in layout.Markers.Where(m => m.Kind == MarkerKind.Tent))
                    for (int dy = 0; dy <= 3; dy++)
                        for (int dx = -1; dx <= 1; dx++)
                        {
                            // The footprint is three cells wide (dx from -1 to 1) and four deep
                            // (dy from 0 to 3), with the marker at the middle of its first row.
                            var cell = new GridPoint(tent.Position.X + dx, tent.Position.Y + dy);
                            Assert.DoesNotContain(cell, layout.Roads);
                            // The tent's own marker is excluded; any other marker on the footprint
                            // fails the test.
                            Assert.DoesNotContain(layout.Markers, m => m != tent && m.Position == cell);
                        }
            }
        }

        private const int SeedCount = 3;

        [Fact]
        public void RejectsAnAssemblyDistanceNotBelowTheMargin()
        {
            // 12 is expected to fall outside the allowed range and throw before any layout is
            // built.
            var settings = new CampGenerationSettings { PlayerAssemblyDistance = 12 };
            Assert.Throws<ArgumentOutOfRangeException>(() => new CampLayoutGenerator().Generate(settings, CampArchetype.Stockade, 1));
        }

        /// <summary>
        /// The squared distance avoids square roots, so the threshold comparisons stay exact.
        /// </summary>
        private static int Sq(GridPoint a, GridPoint b) => (a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y);

        private static int EdgeSq(WallEdge a, WallEdge b)
        {
            // Summing both endpoints gives twice each midpoint, so the result is four times the
            // squared midpoint distance. Edges whose midpoints are 3 cells apart give a difference
            // of 6 and return 36.
            int dx = a.A.X + a.B.X - b.A.X - b.B.X, dy = a.A.Y + a.B.Y - b.A.Y - b.B.Y;
            return dx * dx + dy * dy;
        }
    }
}
