using System;
using System.Collections.Generic;

namespace TopDownActionRPG.Expedition.Generation
{
    /// A position on the integer node lattice. A logical tile is keyed by its
    /// bottom-left (southwest) node.
    public readonly struct GridPoint : IEquatable<GridPoint>
    {
        public GridPoint(int x, int y)
        {
            X = x;
            Y = y;
        }

        public int X { get; }
        public int Y { get; }

        public static GridPoint operator +(GridPoint point, GridPoint offset)
            => new GridPoint(point.X + offset.X, point.Y + offset.Y);

        public bool Equals(GridPoint other) => X == other.X && Y == other.Y;

        public override bool Equals(object? obj) => obj is GridPoint other && Equals(other);

        public override int GetHashCode() => HashCode.Combine(X, Y);

        public static bool operator ==(GridPoint left, GridPoint right) => left.Equals(right);

        public static bool operator !=(GridPoint left, GridPoint right) => !left.Equals(right);
    }

    /// One full wall segment on the lattice: between NODES that differ by exactly
    /// one on a single axis. The pair is normalized on construction (smaller
    /// coordinate first) so one edge has one canonical identity regardless of
    /// traversal order.
    public readonly struct WallEdge : IEquatable<WallEdge>
    {
        public WallEdge(GridPoint first, GridPoint second)
        {
            // Rejects same-node, diagonal and longer pairs: the Manhattan distance must be exactly
            // 1.
            if (Math.Abs(first.X - second.X) + Math.Abs(first.Y - second.Y) != 1)
            {
                throw new ArgumentException("A wall edge must connect adjacent grid nodes.");
            }

            // Orders by X, then Y, so (3,5),(2,5) and (2,5),(3,5) both give A=(2,5), B=(3,5) and
            // compare and hash equal.
            if (first.X < second.X || (first.X == second.X && first.Y < second.Y))
            {
                A = first;
                B = second;
            }
            else
            {
                A = second;
                B = first;
            }
        }

        public GridPoint A { get; }

        public GridPoint B { get; }

        /// <summary>
        /// True when the segment runs along x, such as (2,5)-(3,5).
        /// </summary>
        public bool IsHorizontal => A.Y == B.Y;

        public bool Equals(WallEdge other) => A == other.A && B == other.B;

        public override bool Equals(object? obj) => obj is WallEdge other && Equals(other);

        public override int GetHashCode() => HashCode.Combine(A, B);

        public static bool operator ==(WallEdge left, WallEdge right) => left.Equals(right);

        public static bool operator !=(WallEdge left, WallEdge right) => !left.Equals(right);
    }

    /// One authored gap, stored as the run of wall edges it removes plus the
    /// cell on each side of it.
    public sealed class CampOpening
    {
        public CampOpening(
            OpeningKind kind,
            ApproachSide side,
            IReadOnlyList<WallEdge> edges,
            GridPoint interiorCell,
            GridPoint exteriorCell)
        {
            Kind = kind;
            Side = side;
            Edges = edges;
            InteriorCell = interiorCell;
            ExteriorCell = exteriorCell;
        }

        public OpeningKind Kind { get; }

        public ApproachSide Side { get; }

        /// Removed wall edges.
        public IReadOnlyList<WallEdge> Edges { get; }

        public GridPoint InteriorCell { get; }

        public GridPoint ExteriorCell { get; }
    }

    /// A functional anchor on a node.
    public sealed class CampMarker
    {
        public CampMarker(MarkerKind kind, GridPoint position)
        {
            Kind = kind;
            Position = position;
        }

        public MarkerKind Kind { get; }

        public GridPoint Position { get; }
    }

    /// A named region anchor, as a node ellipse.
    public sealed class CampZone
    {
        public CampZone(CampZoneKind kind, GridPoint center, int radiusX, int radiusY)
        {
            Kind = kind;
            Center = center;
            RadiusX = radiusX;
            RadiusY = radiusY;
        }

        public CampZoneKind Kind { get; }

        /// Ellipse node center (cx, cy).
        public GridPoint Center { get; }

        /// Ellipse node radius along x (rx).
        public int RadiusX { get; }

        /// Ellipse node radius along y (ry).
        public int RadiusY { get; }
    }

    /// Camp sizing inputs for the functional generator. Every property is an
    /// integer node quantity.
    public sealed class CampGenerationSettings
    {
        public int Width { get; set; } = 80;
        public int Height { get; set; } = 56;

        public int Margin { get; set; } = 12;

        public int MainGateWidth { get; set; } = 2;

        public int PlayerAssemblyDistance { get; set; } = 9;
    }

    /// One coherent camp layout.
    public sealed class CampLayout
    {
        public CampLayout(
            CampGenerationSettings settings,
            CampArchetype archetype,
            int seed,
            ApproachSide approach)
        {
            // The settings object is kept by reference, so later changes to Width or Height also
            // change IsMapCell.
            Settings = settings;
            Archetype = archetype;
            Seed = seed;
            Approach = approach;
        }

        public CampGenerationSettings Settings { get; }

        public CampArchetype Archetype { get; }

        public int Seed { get; }

        public ApproachSide Approach { get; }

        public HashSet<GridPoint> Yard { get; } = new HashSet<GridPoint>();

        public HashSet<GridPoint> Roads { get; } = new HashSet<GridPoint>();

        /// The outer camp perimeter as wall edges.
        public HashSet<WallEdge> OuterBoundary { get; } = new HashSet<WallEdge>();

        /// Wall edges currently in the layout. Nodes and full node-edges only.
        public HashSet<WallEdge> Walls { get; } = new HashSet<WallEdge>();

        /// Inner enclosure wall edges.
        public HashSet<WallEdge> InnerWalls { get; } = new HashSet<WallEdge>();

        public List<CampOpening> Openings { get; } = new List<CampOpening>();

        public List<CampMarker> Markers { get; } = new List<CampMarker>();

        public List<CampZone> Zones { get; } = new List<CampZone>();

        public int PreEnvelopeYardCellCount { get; internal set; }

        public int DefensiveEnvelopeAddedCells { get; internal set; }

        public int PreEnvelopePerimeter { get; internal set; }

        public int DefensiveEnvelopePerimeter { get; internal set; }

        public int PreEnvelopeConcaveCorners { get; internal set; }

        public int DefensiveEnvelopeConcaveCorners { get; internal set; }

        public int DefensiveEnvelopeGapWidth { get; internal set; }

        /// <summary>
        /// Half-open bounds: with the default 80 by 56, valid X is 0 to 79 and valid Y is 0 to 55.
        /// </summary>
        public bool IsMapCell(GridPoint point)
            => point.X >= 0 && point.X < Settings.Width
               && point.Y >= 0 && point.Y < Settings.Height;

        /// Whether movement between two adjacent nodes is blocked by a wall edge.
        public bool BlocksMovement(GridPoint from, GridPoint to)
        {
            // This reads only Walls and does not check map bounds, so a step off the map is
            // blocked only if a wall edge is there.
            int dx = to.X - from.X;
            int dy = to.Y - from.Y;
            if (Math.Abs(dx) + Math.Abs(dy) != 1)
            {
                // A step to the same node, a diagonal neighbour or a farther node always counts as
                // blocked.
                return true;
            }

            // The from node is read as the southwest corner of its tile, and the side crossed is
            // picked. Stepping from (4,2) to (5,2) tests (5,2)-(5,3). Stepping back from (5,2) to
            // (4,2) tests the west side of (5,2), which is the same edge, so the result is the
            // same both ways.
            WallEdge edge = dx != 0
                ? dx < 0
                    ? new WallEdge(new GridPoint(from.X, from.Y), new GridPoint(from.X, from.Y + 1))
                    : new WallEdge(new GridPoint(from.X + 1, from.Y), new GridPoint(from.X + 1, from.Y + 1))
                : dy > 0
                    ? new WallEdge(new GridPoint(from.X, from.Y + 1), new GridPoint(from.X + 1, from.Y + 1))
                    : new WallEdge(new GridPoint(from.X, from.Y), new GridPoint(from.X + 1, from.Y));

            return Walls.Contains(edge);
        }
    }

    /// Resolves per-node connection bitmasks from wall edges so every segment
    /// connects consistently from both ends.
    public static class FenceMask
    {
        public const int North = 1;
        public const int East = 2;
        public const int South = 4;
        public const int West = 8;

        /// <summary>
        /// Each edge sets a bit at both of its ends. Edge (2,3)-(3,3) gives (2,3) East=2 and (3,3)
        /// West=8. A node walled on all four sides gets 15. Nodes with no edge are absent, so empty
        /// input gives an empty map.
        /// </summary>
        public static IReadOnlyDictionary<GridPoint, int> Build(IEnumerable<WallEdge> walls)
        {
            var masks = new Dictionary<GridPoint, int>();
            foreach (WallEdge edge in walls)
            {
                AddConnection(masks, edge.A, DirectionFrom(edge.A, edge.B));
                AddConnection(masks, edge.B, DirectionFrom(edge.B, edge.A));
            }

            return masks;
        }

        /// <summary>
        /// A missing key leaves existing at 0. The OR makes repeated or duplicate edges leave the
        /// mask unchanged.
        /// </summary>
        private static void AddConnection(IDictionary<GridPoint, int> masks, GridPoint point, int connection)
        {
            masks.TryGetValue(point, out int existing);
            masks[point] = existing | connection;
        }

        /// <summary>
        /// This assumes the nodes are adjacent, which WallEdge enforces. Any pair not caught by the
        /// first three checks, including equal nodes, returns West.
        /// </summary>
        private static int DirectionFrom(GridPoint from, GridPoint to)
        {
            if (to.Y > from.Y) return North;
            if (to.X > from.X) return East;
            if (to.Y < from.Y) return South;
            return West;
        }
    }
}
