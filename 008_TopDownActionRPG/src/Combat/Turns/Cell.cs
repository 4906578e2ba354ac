using System;

namespace TopDownActionRPG.Combat.Turns
{
    /// <summary>
    /// One square of the turn grid, also used as a step or facing offset such as (1,0).
    /// </summary>
    public readonly struct Cell : IEquatable<Cell>
    {
        public Cell(int x, int y) { X = x; Y = y; }
        public int X { get; }
        public int Y { get; }

        /// <summary>
        /// Steps on the four-way grid: (0,0) to (2,1) is 3.
        /// </summary>
        public int Distance(Cell other) => Math.Abs(X - other.X) + Math.Abs(Y - other.Y);

        public static Cell operator +(Cell a, Cell b) => new Cell(a.X + b.X, a.Y + b.Y);
        public static Cell operator -(Cell a, Cell b) => new Cell(a.X - b.X, a.Y - b.Y);
        public static bool operator ==(Cell a, Cell b) => a.X == b.X && a.Y == b.Y;
        public static bool operator !=(Cell a, Cell b) => !(a == b);
        public bool Equals(Cell other) => this == other;
        public override bool Equals(object obj) => obj is Cell other && this == other;
        public override int GetHashCode() => HashCode.Combine(X, Y);
        public override string ToString() => $"({X},{Y})";
    }
}
